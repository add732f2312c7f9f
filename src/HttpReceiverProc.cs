/*
 * Brings up the HTTP receiver on a background task once three conditions hold: a licence that
 * includes the DeviceControl option, database settings with external connection enabled, and, when
 * SSL is on, a certificate password read from the registry. Run starts startHttpServer on a
 * cancellable task, which retries a failed read for up to ten passes, thirty seconds apart. A
 * definite refusal, such as a missing option, a disabled connection or an empty password, ends the
 * whole service through serviceStop instead of retrying. Stop halts the receiver and cancels the
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.Logic.AsDB;
using Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel;
using CertificateTool.AsEKC;

namespace HttpReceiveService
{
    class HttpReceiverProc
    {
        /// <summary>
        /// Values gathered by getSetting and getCertInfo; startHttpServer copies them onto the
        /// receiver and the static AccessLog options before starting it.
        /// </summary>
        private class SettingInfo
        {
            public bool EnableExternalConnection { get; set; }
            public int Port { get; set; }
            public bool SecureEnable { get; set; }
            /// <summary>
            /// Built with one entry that maps the configured user id to its password.
            /// </summary>
            public Dictionary<string, string> UsernameAndPassword { get; set; }
            public HttpReceiver.AuthenticationTypes AuthenticationType { get; set; }
            /// <summary>
            /// Filled by getCertInfo only when SecureEnable is on; otherwise these keep their
            /// default null.
            /// </summary>
            public string CertFilePath { get; set; }
            public string CertFilePassword { get; set; }
            public bool AccessLogOut { get; set; }
            public int AccessLogSize { get; set; }
            public int AccessLogFileNumber { get; set; }
        }

        /// <summary>
        /// The hosting service, used by serviceStop to end the service and passed to the receiver.
        /// </summary>
        private ServiceBase _svcbase;
        /// <summary>
        /// Holds the background task and its cancellation source; while it is non-null, Run does
        /// nothing.
        /// </summary>
        private TaskManageClass _tm;
        private SettingInfo _setting = new SettingInfo();
        private HttpReceiver _httpserver;
        /// <summary>
        /// Wait between passes in milliseconds: 30 000 ms is 30 s.
        /// </summary>
        private int _loopInterval = 30 * 1000;
        /// <summary>
        /// At most ten passes, so at most nine waits of 30 s, about 270 s in all, before
        /// startHttpServer gives up.
        /// </summary>
        private int _loopMaxCount = 10;

        /// <summary>
        /// Registry subkey under HKEY_LOCAL_MACHINE where getCertInfo looks for the encrypted
        /// certificate password.
        /// </summary>
        public const string _regKey = @"SOFTWARE\Lorvolin\ASM300\CertificateTool";
        public const string _regNamePfx = "Pfxpass";

        public HttpReceiverProc(ServiceBase svcbase)
        {
            this._svcbase = svcbase;
        }

        //-----------------------------------------------------------------
        // 開始
        //-----------------------------------------------------------------
        /// <summary>
        /// サービス処理開始
        /// </summary>
        public void Run()
        {
            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Start HttpReceiveService");

            // Stop clears _tm, so a later Run can start a fresh task.
            if (this._tm == null)
            {
                TaskManageClass tm = new TaskManageClass(null);
                // The token also goes to StartNew, so a cancel that comes before the task begins
                // keeps it from running at all.
                tm.t = Task.Factory.StartNew(() =>
                {
                    startHttpServer(tm.cts.Token);
                }, tm.cts.Token)
                .ContinueWith((t) =>
                {
                    // Runs however startHttpServer ends (started, gave up, service stopped or
                    // cancelled) and releases the task's resources.
                    tm.Dispose();
                });
                this._tm = tm;
            }
        }

        //-----------------------------------------------------------------
        // 終了
        //-----------------------------------------------------------------
        /// <summary>
        /// サービス終了
        /// </summary>
        public void Stop()
        {
            try
            {
                // Halts the receiver first, because startHttpServer may already have started it
                // and returned.
                if (this._httpserver != null)
                {
                    this._httpserver.Stop();
                }

                if (this._tm != null)
                {
                    // _tm is detached before cancelling, so a repeated Stop or a later Run sees no
                    // task.
                    var tm = this._tm;
                    this._tm = null;
                    if (tm.cts != null)
                    {
                        // Cancelling also wakes the WaitOne in the retry delay, so a waiting start
                        // ends at once instead of after up to 30 s.
                        tm.cts.Cancel();
                    }
                    tm.t = null;
                }
            }
            finally
            {
                // Logged in finally, so the stop is recorded even when stopping the receiver
                // throws.
                APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Stop HttpReceiveService");
            }
        }

        /// <summary>
        /// Ends the hosting service from the worker task; ServiceBase.Stop runs OnStop, which comes
        /// back to Stop here. It does nothing when the service cannot be stopped.
        /// </summary>
        private void serviceStop()
        {
            if (this._svcbase != null)
            {
                if (this._svcbase.CanStop)
                {
                    this._svcbase.Stop();
                }
            }
        }

        //-----------------------------------------------------------------
        // サーバ初期化
        //-----------------------------------------------------------------
        private void startHttpServer(CancellationToken ct)
        {
            // Counts passes, not failures: the loop ends after ten passes, whichever stage each
            // pass stopped at.
            int retryCount = 0;

            // These flags mark stages already passed, so a retry resumes at the stage that failed.
            bool validLicense = false;
            bool gettedSetting = false;
            bool gettedCert = false;

            // If all ten passes fail, or a cancel is seen, the method returns without starting the
            // receiver and without stopping the service.
            while (!ct.IsCancellationRequested && retryCount < this._loopMaxCount)
            {
                // The first pass runs at once; each later pass waits 30 s first and returns early
                // when cancelled.
                if (retryCount > 0)
                {
                    ct.WaitHandle.WaitOne(this._loopInterval);
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                }
                retryCount++;

                // ライセンスチェック
                if (!validLicense)
                {
                    // Only a failure to read the licence is retried; once it is read, a missing
                    // DeviceControl option is final.
                    if (this.initLicense())
                    {
                        validLicense = true;
                        if (!this.checkLicense())
                        {
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "License is invalid. End service.");
                            serviceStop();
                            return;
                        }
                    }
                    else
                    {
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get license info. Retry after a while.");
                        continue;
                    }
                }
                // 設定情報をDBから取得
                if (!gettedSetting)
                {
                    // As with the licence, a read error is retried, but a disabled external
                    // connection is final.
                    if (this.getSetting())
                    {
                        gettedSetting = true;
                        if (!this._setting.EnableExternalConnection)
                        {
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "External connection function is disabled. End service.");
                            serviceStop();
                            return;
                        }
                    }
                    else
                    {
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get setting info. Retry after a while.");
                        continue;
                    }
                }
                // 証明書情報取得
                if (this._setting.SecureEnable)
                {
                    if (!gettedCert)
                    {
                        // A missing registry value gives true with a null password, so that case
                        // reaches the empty-password check and stops the service; only an
                        // exception leads to a retry.
                        if (this.getCertInfo())
                        {
                            gettedCert = true;
                            if (string.IsNullOrEmpty(this._setting.CertFilePassword))
                            {
                                APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Certificte password is empty. End service.");
                                serviceStop();
                                return;
                            }
                        }
                        else
                        {
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get certficate info. Retry after a while.");
                            continue;
                        }
                    }
                }

                // AccessLog is static, so its options are set before the receiver is created or
                // started.
                AccessLog.EnableOutput = this._setting.AccessLogOut;
                AccessLog.EachFileSize = this._setting.AccessLogSize;
                AccessLog.MaxRecentLogCnt = this._setting.AccessLogFileNumber;
                AccessLog.LogPathName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lorvolin\ASM300\http\";

                if (this._httpserver == null)
                {
                    this._httpserver = new HttpReceiver(this._svcbase);
                }
                else
                {
                    this._httpserver.Stop();
                }

                // 設定情報をセット
                this._httpserver.Port = this._setting.Port;
                this._httpserver.SecureEnable = this._setting.SecureEnable;
                this._httpserver.AuthenticationType = this._setting.AuthenticationType;
                // The receiver gets the one-entry dictionary built by getSetting.
                this._httpserver.UsernameAndPasswordSetNewDictionary(this._setting.UsernameAndPassword);
                this._httpserver.CertFilePath = this._setting.CertFilePath;
                this._httpserver.CertFilePassword = this._setting.CertFilePassword;

                // A stop during this pass found no receiver to stop, so none is started after it.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // A successful start ends the loop and the task, whose continuation then disposes
                // the task resources.
                this._httpserver.Start();
                break;
            }
        }

        //-----------------------------------------------------------------
        // 契約情報初期化
        //-----------------------------------------------------------------
        /// <summary>
        /// 契約情報を初期化する
        /// </summary>
        /// <returns></returns>
        private bool initLicense()
        {
            // Category 1 keys always enable their function; category 2 keys do so only while their
            // registration period is valid and after StartDate; other categories are ignored. Any
            // exception gives false, so startHttpServer retries.
            try
            {
                LicenceKeyManage.InstanceDirect.GetRegistryDirect(false);
                var keys = LicenceKeyManage.Instance.RegistKeyInfoOption;
                var oList = new List<LicenceKeyManage.OptionFunction>();
                foreach (var key in keys)
                {
                    if (key.Category == 1)
                    {
                        oList.Add((LicenceKeyManage.OptionFunction)key.Function);
                    }
                    else if (key.Category == 2)
                    {
                        int day = 0;
                        // 契約期間内かつ体験開始済み
                        if (LicenceKeyManage.Instance.CheckRegistKeyPeriod(key.RegistrationDate, ref day) &&
                            DateTime.Now > LicenceKeyManage.Instance.StartDate)
                        {
                            oList.Add((LicenceKeyManage.OptionFunction)key.Function);
                        }
                    }
                }

                // An empty list leaves ConstantManager.OptionList as it was, so checkLicense then
                // judges the earlier list.
                if (oList.Count != 0)
                {
                    ConstantManager.OptionList = oList;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
            return true;
        }

        //-----------------------------------------------------------------
        // 契約情報取得
        //-----------------------------------------------------------------
        /// <summary>
        /// デバイス制御契約情報取得
        /// </summary>
        /// <returns></returns>
        private bool checkLicense()
        {
            // initLicense must run first, so that the option list reflects the current keys.
            return (ConstantManager.OptionList.Contains(LicenceKeyManage.OptionFunction.DeviceControl))
                ;
        }

        //-----------------------------------------------------------------
        // DB設定取得
        //-----------------------------------------------------------------
        /// <summary>
        /// DBから設定情報取得
        /// </summary>
        /// <returns></returns>
        private bool getSetting()
        {
            ExternalConnInfoSetting setting = null;
            ExternalAccessLog ealSetting = null;
            try
            {
                // Both database reads finish before any field of _setting changes.
                var info = new ExternalConnInfoSettingModel();
                setting = new ExternalConnInfoSetting();
                setting.GetExternalConnectionInfo(ref info);

                var eal = new ExternalAccessLogModel();
                ealSetting = new ExternalAccessLog();
                ealSetting.GetExternalAccessLog(ref eal);

                this._setting.EnableExternalConnection = info.ExternalConnectionFlg == 1;
                this._setting.Port = info.Port;
                this._setting.SecureEnable = info.Ssl == 1;
                // A user authentication flag other than 1 gives None. Otherwise Authentication 1
                // gives Basic and any other value gives Digest; for example, flags 1 and 2 give
                // Digest.
                this._setting.AuthenticationType = info.UserAuthenticationFlg != 1 ? HttpReceiver.AuthenticationTypes.None : info.Authentication == 1 ? HttpReceiver.AuthenticationTypes.Basic : HttpReceiver.AuthenticationTypes.Digest;
                this._setting.UsernameAndPassword = new Dictionary<string, string>();
                // A null UserId makes the dictionary indexer throw; the catch turns that into
                // false and a retry, with the fields above already updated.
                this._setting.UsernameAndPassword[info.UserId] = info.Password;

                this._setting.AccessLogOut = eal.ExternalAccessLogFlg == 1;
                this._setting.AccessLogSize = eal.Size;
                this._setting.AccessLogFileNumber = eal.FileNumber;

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
            finally
            {
                // Both database objects are disposed whether the reads succeeded or threw.
                if (ealSetting != null)
                {
                    ealSetting.Dispose();
                    ealSetting = null;
                }
                if (setting != null)
                {
                    setting.Dispose();
                    setting = null;
                }
            }
        }

        //-----------------------------------------------------------------
        // 証明書情報取得
        //-----------------------------------------------------------------
        /// <summary>
        /// 証明書情報取得
        /// </summary>
        /// <returns></returns>
        private bool getCertInfo()
        {
            try
            {
                // The certificate file path is fixed under the common application data folder;
                // whether the file exists is not checked here.
                this._setting.CertFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Lorvolin\ASM300\cert\ase333.pfx";
                string encPass;
                // A missing key or value is not an error here: the password becomes null and the
                // empty-password check in startHttpServer then ends the service.
                if (!getRegist(_regKey, _regNamePfx, out encPass))
                {
                    this._setting.CertFilePassword = null;
                    return true;
                }

                // A decoding failure throws and is caught below, which gives false and a retry.
                string password = TdesConverter.Decode(AsEKManager.getAsEK(), encPass);
                this._setting.CertFilePassword = password;
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Opens the subkey read-only. It returns false with value null when the subkey or value is
        /// missing, or when the value is not a string, since the cast exception is swallowed. An
        /// opened subkey is always closed.
        /// </summary>
        public bool getRegist(string key, string name, out string value)
        {
            bool ret = false;
            value = null;
            var regkey = Microsoft.Win32.Registry.LocalMachine;
            regkey = regkey.OpenSubKey(key);
            if (regkey != null)
            {
                try
                {
                    var getval = regkey.GetValue(name);
                    if (getval != null)
                    {
                        value = (string)getval;
                        ret = true;
                    }
                }
                catch
                { }
                finally
                { regkey.Close(); }
            }
            return ret;
        }

    }
}
