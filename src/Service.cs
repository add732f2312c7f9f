/*
 * Connects the Windows service lifecycle to HttpReceiverProc: OnStart creates a processor and
 * calls Run, and OnStop asks it to stop. The processor receives this service instance, so it can
 * end the service itself when a prerequisite is refused.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace HttpReceiveService
{
    public class Service : ServiceBase
    {
        private HttpReceiverProc _proc = null;
        private System.ComponentModel.IContainer components;

        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OnStart
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            this.procStart(args);
        }

        /// <summary>
        /// OnStop
        /// </summary>
        protected override void OnStop()
        {
            this.procStop();
        }

        /// <summary>
        /// スレッド開始処理
        /// </summary>
        private void procStart(string[] args)
        {
            // Exceptions are logged and passed on, so a start-up error fails OnStart and a later
            // start creates the processor again.
            try
            {
                // Run only queues the background start and returns, so OnStart does not wait for
                // the receiver to come up.
                if (this._proc == null)
                {
                    this._proc = new HttpReceiverProc(this);
                    this._proc.Run();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                this._proc = null;
                throw;
            }
        }
        /// <summary>
        /// スレッド終了処理
        /// </summary>
        private void procStop()
        {
            try
            {
                // Errors while stopping are only traced, so OnStop always returns normally.
                if (this._proc != null)
                {
                    this._proc.Stop();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ASM300HTTPReceiveService";
        }
    }
}
