// Stand-in for the maker's external command library and for the remote object that the operator
// GUI program publishes over IPC. SendMessage runs in the GUI stand-in's process: with a MSG value
// in the path's query every screen reports success, without one every screen reports failure.
using System;
using System.Collections.Generic;
using System.Net;
using Lorvolin.Bus.Asx.FW.ExternalCommandLib.Manager;

namespace Lorvolin.Bus.Asx.FW.ExternalCommandLib.Manager
{
    public enum MoniterId
    {
        Global,
        Operation,
        LiveMonitor1,
        LiveMonitor2,
        LiveMonitor3,
        LiveMonitor4
    }

    public enum ProcessingResult
    {
        Succeeded,
        Failed
    }

    [Serializable]
    public class ExternalControlProcessingResult
    {
        public MoniterId MonId { get; set; }
        public ProcessingResult Result { get; set; }
        public string ErrorMessage { get; set; }
    }
}

namespace Lorvolin.Bus.Asx.Gui.AsmExternalRemoteObject
{
    public class AsmExternalRemoteObject : MarshalByRefObject
    {
        public List<ExternalControlProcessingResult> SendMessage(string path)
        {
            string msg = null;
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                foreach (var item in path.Substring(query + 1).Split('&'))
                {
                    if (item.StartsWith("MSG="))
                    {
                        msg = WebUtility.UrlDecode(item.Substring(4));
                    }
                }
            }

            bool failed = string.IsNullOrEmpty(msg);
            var results = new List<ExternalControlProcessingResult>();
            foreach (MoniterId id in Enum.GetValues(typeof(MoniterId)))
            {
                results.Add(new ExternalControlProcessingResult
                {
                    MonId = id,
                    Result = failed ? ProcessingResult.Failed : ProcessingResult.Succeeded,
                    ErrorMessage = failed ? "No MSG in " + path : null
                });
            }
            return results;
        }

        /// <summary>
        /// The published object lives as long as the program.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
