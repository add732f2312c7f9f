// Stand-in for the maker's settings database: the tables are read from the plain data file
// ExternalSettings.txt beside the running program, one "Name=Value" line a column.
using System;
using System.Globalization;
using System.IO;
using Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel;

namespace Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel
{
    public class ExternalConnInfoSettingModel
    {
        public int ExternalConnectionFlg;
        public int Port;
        public int Ssl;
        public int UserAuthenticationFlg;
        public int Authentication;
        public string UserId;
        public string Password;
    }

    public class ExternalAccessLogModel
    {
        public int ExternalAccessLogFlg;
        public int Size;
        public int FileNumber;
    }
}

namespace Lorvolin.Bus.Asx.Logic.AsDB
{
    public class ExternalConnInfoSetting : IDisposable
    {
        public void GetExternalConnectionInfo(ref ExternalConnInfoSettingModel info)
        {
            SettingsFile.Read(info);
        }

        public void Dispose()
        {
        }
    }

    public class ExternalAccessLog : IDisposable
    {
        public void GetExternalAccessLog(ref ExternalAccessLogModel info)
        {
            SettingsFile.Read(info);
        }

        public void Dispose()
        {
        }
    }

    internal static class SettingsFile
    {
        /// <summary>
        /// Sets each field of the model that the file names. A missing file throws.
        /// </summary>
        public static void Read(object model)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalSettings.txt");
            foreach (var line in File.ReadAllLines(path))
            {
                int index = line.IndexOf('=');
                if (line.StartsWith("#") || index < 0)
                {
                    continue;
                }
                var field = model.GetType().GetField(line.Substring(0, index).Trim());
                if (field != null)
                {
                    field.SetValue(model, Convert.ChangeType(line.Substring(index + 1).Trim(), field.FieldType, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
