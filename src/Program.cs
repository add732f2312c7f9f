/*
 * Hosts one Service instance under the service control manager; ServiceBase.Run blocks until the
 * service ends, and any exception is rethrown unchanged.
 */
using System.ServiceProcess;

namespace HttpReceiveService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            try
            {
                ServiceBase[] servicesToRun = new ServiceBase[]
                {
                    new Service()
                };
                ServiceBase.Run(servicesToRun);
            }
            catch
            {
                throw;
            }
        }
    }
}
