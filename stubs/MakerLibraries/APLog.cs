// Stand-in for the maker's application log library: each call writes one timestamped line to
// standard output.
using System;

namespace Lorvolin.Bus.Asx.FW.APLogLib
{
    public static class APLog
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Information,
            Warning
        }

        public static void Print(string module, LogLevel level, string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, level, module, text);
        }
    }
}
