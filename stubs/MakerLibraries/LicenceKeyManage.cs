// Stand-in for the maker's licence key manager. It holds no key and always refuses: it lists no
// registered option, no period is valid and the trial never starts, whatever is on the machine.
using System;
using System.Collections.Generic;

namespace Lorvolin.Bus.Asx.FW.Common
{
    public class LicenceKeyManage
    {
        public enum OptionFunction
        {
            DeviceControl = 1
        }

        public class RegistKeyInfo
        {
            public int Category { get; private set; }
            public int Function { get; private set; }
            public DateTime RegistrationDate { get; private set; }
        }

        private static readonly LicenceKeyManage _instance = new LicenceKeyManage();

        public static LicenceKeyManage Instance
        {
            get { return _instance; }
        }

        public static LicenceKeyManage InstanceDirect
        {
            get { return _instance; }
        }

        /// <summary>
        /// There is no key to read.
        /// </summary>
        public void GetRegistryDirect(bool write)
        {
        }

        public RegistKeyInfo[] RegistKeyInfoOption
        {
            get { return new RegistKeyInfo[0]; }
        }

        public bool CheckRegistKeyPeriod(DateTime registrationDate, ref int day)
        {
            day = 0;
            return false;
        }

        public DateTime StartDate
        {
            get { return DateTime.MaxValue; }
        }
    }

    public static class ConstantManager
    {
        public static List<LicenceKeyManage.OptionFunction> OptionList = new List<LicenceKeyManage.OptionFunction>();
    }
}
