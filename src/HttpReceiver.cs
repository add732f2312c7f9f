/*
 * Runs a small HTTP/1.1 server inside a Windows service. It accepts GET and HEAD requests, over
 * plain TCP or TLS 1.2, checks Basic or Digest credentials, and forwards the request path over IPC
 * to a remote object whose per-monitor results become the HTML reply. Start launches a watchdog
 * task and a polling accept loop, and each accepted client gets its own task that runs
 * receiveClient and then receiveRequest, which checks the request line and headers in a fixed
 * order before CheckAuth and forwardCommand. The accept loop, the watchdog and Stop share the list
 * of live receive tasks under one lock; connections beyond eight at once get 503, and tasks older
 * than 60 seconds are closed. The server certificate, the Digest nonce table and a global
 * consecutive-failure counter are also shared across connections, each behind its own lock, and
 * LocalAddress and Port are read only by Start while the other settings are read per request.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Lorvolin.Bus.Asx.FW.ExternalCommandLib.Manager;
using Lorvolin.Bus.Asx.Gui.AsmExternalRemoteObject;
using Lorvolin.Bus.Asx.FW.APLogLib;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Security;
using Lorvolin.Bus.Asx.FW;

namespace HttpReceiveService
{
    public class HttpReceiver
    {
        /// <summary>
        /// Per-nonce Digest state kept in _digestAuthInfo, keyed by nonce. realm and qop go into
        /// both the challenge and the expected-response hash, nc holds the last accepted nonce
        /// count as hex text, and lastaccess drives the sliding expiry in getDigestAuthInfo.
        /// </summary>
        public class ClsDigestAuthInfo
        {
            public string realm { get; set; }
            public string stale { get; set; }
            public string nonce { get; set; }
            public string qop { get; set; }
            public string nc { get; set; }
            public DateTime lastaccess { get; set; }
        }

        /// <summary>
        /// Selects the checks CheckAuth runs: None lets every request through, Basic and Digest
        /// each use only their own scheme, and DigestOrBasic tries Digest first, falls back to
        /// Basic and sends both challenges on failure.
        /// </summary>
        public enum AuthenticationTypes
        {
            None = 0,
            Basic = 1,
            Digest = 2,
            DigestOrBasic = 3
        }
        /// <summary>
        /// Flag set consulted by HashString and by the challenge builder in CheckAuth_Digest; MD5
        /// is its only member, and hashing is MD5 whatever the flags hold.
        /// </summary>
        [Flags]
        public enum DigestAlgorithmType
        {
            MD5 = 1
        }
        /// <summary>
        /// Condition found before the request is read and carried into receiveRequest, so it can
        /// answer with an HTTP status once the request line is known; ReceiveTaskOver means more
        /// than _recvTaskMax tasks were registered when this one registered.
        /// </summary>
        private enum InnerErrType
        {
            None = 0,
            ReceiveTaskOver = 1
        }
        /// <summary>
        /// Hosting service stopped by serviceStop when Start fails; it is null when the object is
        /// built without a service, and then a failed Start only logs.
        /// </summary>
        private ServiceBase _svcbase = null;
        /// <summary>
        /// Listener created by Start and released by Stop; whether it is set is what IsRunning
        /// reports.
        /// </summary>
        private TcpListener _tl = null;
        /// <summary>
        /// Wrapper for the accept loop task; Stop cancels its token to end receiveProcess and every
        /// handler started by it.
        /// </summary>
        private TaskManageClass _tm = null;
        /// <summary>
        /// Wrapper for the watchdogProcess task; Start creates it only while this field is null.
        /// </summary>
        private TaskManageClass _tmWatchDog = null;
        /// <summary>
        /// Server certificate loaded lazily on the first TLS connection and cached until Stop
        /// clears it; a failed load leaves it null, so the next connection tries again.
        /// </summary>
        private X509Certificate _cert = null;
        /// <summary>
        /// Consecutive authentication failures across all clients, read and written only inside
        /// contAuthErrCount under _contAuthErr_lockobj.
        /// </summary>
        private int _contAuthErrCounter = 0;
        /// <summary>
        /// Proxy created by ipcClient on first use and reused for every later request.
        /// </summary>
        private AsmExternalRemoteObject _remoteobj = null;

        /// <summary>
        /// Milliseconds the accept loop sleeps between Pending checks, so a new connection waits up
        /// to about 100 ms before it is accepted.
        /// </summary>
        private const int _loopInterval = 100;
        /// <summary>
        /// Receive tasks allowed at once; a ninth concurrent connection is still read but answered
        /// with 503.
        /// </summary>
        private const int _recvTaskMax = 8;
        /// <summary>
        /// Pending-connection queue length passed to TcpListener.Start.
        /// </summary>
        private const int _tcplistenerbacklog = 8;
        private const SslProtocols _sslProtocols = SslProtocols.Tls12;
        /// <summary>
        /// Length in characters of each generated nonce.
        /// </summary>
        private const int _nonceWidth = 32;
        /// <summary>
        /// Milliseconds a nonce stays valid after its last use; 180000 ms is 3 minutes.
        /// </summary>
        private const int _nonceEffectiveDuration = 180000;
        /// <summary>
        /// Stream read timeout in milliseconds, also used by receiveClient, multiplied by 1000, as
        /// the socket Poll wait in microseconds.
        /// </summary>
        private const int _readTimeout = 2000;
        private const int _writeTimeout = 2000;
        /// <summary>
        /// Milliseconds between watchdog scans of the receive task list.
        /// </summary>
        private const int _parallelTaskWatchingInterval = 10000;
        /// <summary>
        /// Age in milliseconds after which the watchdog cancels a receive task and closes its
        /// client; with the 10-second scan interval a stuck connection lasts between 60 and 70
        /// seconds.
        /// </summary>
        private const int _recvTaskLifeSpan = 60000;
        /// <summary>
        /// Milliseconds after the last counted failure before a lockout lifts.
        /// </summary>
        private const int _contAuthErrPauseSpan = 60000;
        /// <summary>
        /// Consecutive failures that turn on the lockout in contAuthErrCount.
        /// </summary>
        private const int _contAuthErrLimit = 10;
        /// <summary>
        /// Maximum request path length in characters, checked against the second part of the
        /// request line.
        /// </summary>
        private const int _cgiMaxLength = 1024;
        /// <summary>
        /// Header size limit: receiveHeader stops reading past it, and receiveRequest answers 400
        /// when the request line plus headers, each counted with one Environment.NewLine, exceed
        /// it.
        /// </summary>
        private const int _httpheaderMaxLength = 4096;

        public HttpReceiver(ServiceBase svcbase)
        {
            _svcbase = svcbase;
        }

        /// <summary>
        /// Digest state by nonce, changed under _digestAuthInfo_lockobj by getDigestAuthInfo and
        /// Stop; CheckAuth_Digest only writes nc on an entry it was handed.
        /// </summary>
        private Dictionary<string, ClsDigestAuthInfo> _digestAuthInfo = new Dictionary<string, ClsDigestAuthInfo>();
        /// <summary>
        /// Encoding that turns strings into bytes before MD5 hashing.
        /// </summary>
        private Encoding _hashEncoding = Encoding.UTF8;

        /// <summary>
        /// Receive tasks now registered; each task adds itself when it begins and its continuation
        /// removes it, while the watchdog and Stop can remove entries earlier.
        /// </summary>
        private List<TaskManageClass> _recvTaskList = new List<TaskManageClass>();
        /// <summary>
        /// Time of the last counted authentication failure, from which the lockout pause is
        /// measured.
        /// </summary>
        private DateTime _contAuthErrDateTime = DateTime.MinValue;
        /// <summary>
        /// Cleared after the first expired-certificate warning, so the expiry is logged once for
        /// the life of this object rather than per connection.
        /// </summary>
        private bool _ConfirmExpirationDate = true;

        private object _cert_lockobj = new object();
        private object _recvTaskList_lockobj = new object();
        private object _digestAuthInfo_lockobj = new object();
        private object _contAuthErr_lockobj = new object();
        /// <summary>
        /// Static because channel registration through ChannelServices is process-wide, not per
        /// instance.
        /// </summary>
        private static object _ipc_lockobj = new object();

        public void Start()
        {
            try
            {
                // Calling Stop first lets Start be called again: it drops any old listener,
                // cancels old tasks and clears the certificate and nonce caches.
                this.Stop();

                // Stop has just set the watchdog field to null, so this block runs on every Start;
                // the check keeps a second watchdog from starting if one is still recorded.
                if (_tmWatchDog == null)
                {
                    TaskManageClass tm = new TaskManageClass(null);
                    //監視スレッド起動
                    tm.t = Task.Factory.StartNew(() =>
                    {
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("Start Watchdog"));

                        watchdogProcess(tm.cts.Token);

                    }, tm.cts.Token).ContinueWith((t) =>
                    {
                        // A ContinueWith without options runs on any outcome, so the wrapper is
                        // disposed whether the watchdog returns, faults or is cancelled.
                        tm.Dispose();

                        APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("End Watchdog"));
                    });

                    _tmWatchDog = tm;
                }


                // LocalAddress and Port are read only here, so a change takes effect on the next
                // Start.
                TcpListener tl = new TcpListener(this.LocalAddress, this.Port);
                if (tl != null)
                {
                    APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("Start TCP Listen"));

                    //受信待ち開始
                    tl.Start(_tcplistenerbacklog);

                    // Stored only after Start on the listener succeeded, so IsRunning stays false
                    // when binding throws.
                    _tl = tl;

                    //受信スレッド起動
                    TaskManageClass tm = new TaskManageClass(null);

                    // The loop gets the listener instance itself rather than the field, so Stop
                    // nulling _tl does not change the object a running iteration uses.
                    tm.t = Task.Factory.StartNew(() =>
                    {
                        receiveProcess(tl, tm.cts.Token);

                    }, tm.cts.Token).ContinueWith((t) =>
                    {
                        // Disposes the wrapper and logs the end whether the loop returned or
                        // threw.
                        tm.Dispose();

                        APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("End TCP Listen"));
                    });

                    _tm = tm;
                }
            }
            catch (SocketException exs)
            {
                // A socket error here, such as the port already being in use, is traced, written
                // to the access log without a client address, and the hosting service is stopped.
                System.Diagnostics.Trace.WriteLine(exs.ToString());

                //起動エラー時はサービス自体を終了
                string strerr = exs.Message;
                AccessLog.PrintTcp(string.Empty, strerr);
                serviceStop();
            }
            catch (Exception ex)
            {
                // Any other startup failure is logged at Information with full detail at Debug,
                // and also stops the service.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("{0} in Start()", ex.GetType().ToString()));
                APLog.Print("HttpReceiveService", APLog.LogLevel.Debug, string.Format("{0}", ex.ToString()));
                //起動エラー時はサービス自体を終了
                serviceStop();
            }
        }

        /// <summary>
        /// Each handle is copied and its field nulled before it is stopped or cancelled, so a
        /// second Stop finds nothing to release and IsRunning turns false at once.
        /// </summary>
        public void Stop()
        {
            //TCPリスナー停止
            if (_tl != null)
            {
                try
                {
                    var tl = _tl;
                    _tl = null;
                    //停止
                    tl.Stop();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
            }

            //受信スレッド停止
            if (_tm != null)
            {
                try
                {
                    // Cancelling this token ends the accept loop, and because receive handlers
                    // check this same token through ThrowIfCancellationRequested, in-flight
                    // requests stop at their next check.
                    var tm = _tm;
                    _tm = null;
                    if (tm.cts != null)
                        tm.cts.Cancel();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
            }

            if (_tmWatchDog != null)
            {
                try
                {
                    var tm = _tmWatchDog;
                    _tmWatchDog = null;
                    if (tm.cts != null)
                        tm.cts.Cancel();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.ToString());
                }
            }


            // Empties the task list and cancels each token; unlike the watchdog it does not close
            // the clients here.
            lock (_recvTaskList_lockobj)
            {
                while (_recvTaskList.Count > 0)
                {
                    var tm = _recvTaskList[0];
                    _recvTaskList.Remove(tm);
                    if (tm.cts != null)
                        tm.cts.Cancel();
                }
            }

            //サーバ証明書をクリア
            lock (_cert_lockobj)
            {
                // The next TLS connection reloads the certificate from CertFilePath, so a replaced
                // file is used after a restart.
                _cert = null;
            }


            lock (_digestAuthInfo_lockobj)
            {
                // Dropping all nonces means every Digest client gets a fresh challenge after a
                // restart.
                _digestAuthInfo.Clear();
            }

        }

        /// <summary>
        /// Stops the hosting service only when one was given and it accepts stop requests;
        /// otherwise it does nothing.
        /// </summary>
        private void serviceStop()
        {
            //サービスが停止可能なら停止させる
            //15waytestaから呼ばれた場合はこの処理が入るとエラーがでてプロセスが生き残るのでそれを防ぐ
            if (_svcbase != null && _svcbase.CanStop)
                _svcbase.Stop();
        }

        #region receive thread

        /// <summary>
        /// Polls Pending instead of blocking in AcceptTcpClient, so cancellation is noticed every
        /// _loopInterval ms. Any exception, such as Pending throwing once Stop has stopped the
        /// listener, ends the loop and is only logged.
        /// </summary>
        private void receiveProcess(TcpListener tl, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    //受信ありの場合
                    if (tl.Pending())
                    {
                        //受信する
                        // 受信待ち
                        // 該当機器からの受信が発生するとブロック解除される
                        var client = tl.AcceptTcpClient();
                        if (client != null && client.Connected)
                        {
                            // The client is passed to the wrapper's constructor; the watchdog
                            // later closes a wrapper's o member when it is a TcpClient.
                            TaskManageClass tm = new TaskManageClass(client);
                            tm.t = Task.Factory.StartNew(() =>
                            {
                                APLog.Print("HttpReceiveService", APLog.LogLevel.Debug, string.Format("Start Receive Task"));
                                try
                                {
                                    InnerErrType err = InnerErrType.None;
                                    // Registration happens inside the task under the list lock,
                                    // and the count includes this task: with eight already active
                                    // the ninth sees nine and is flagged ReceiveTaskOver rather
                                    // than refused, so it still gets a 503 reply.
                                    lock (_recvTaskList_lockobj)
                                    {
                                        _recvTaskList.Add(tm);
                                        if (_recvTaskList.Count > _recvTaskMax)
                                        {
                                            err = InnerErrType.ReceiveTaskOver;
                                        }
                                    }
                                    //受信処理
                                    receiveClient(client, ct, err);
                                }
                                finally
                                {
                                    // Closing in finally releases the socket even when the handler
                                    // throws or is cancelled.
                                    client.Close();
                                    client = null;
                                }

                            }, tm.cts.Token).ContinueWith((t) =>
                            {
                                // List.Remove returns false and does nothing when the watchdog or
                                // Stop already took this task out.
                                lock (_recvTaskList_lockobj)
                                {
                                    _recvTaskList.Remove(tm);
                                    tm.Dispose();
                                }

                                APLog.Print("HttpReceiveService", APLog.LogLevel.Debug, string.Format("End Receive Task"));
                            });
                        }
                        else
                        {
                            // Reached when the accepted client is not connected; reading its
                            // endpoint can throw, and then the entry is logged without an address.
                            string strerr = "Client accept failed.";
                            try
                            {
                                AccessLog.PrintTcp(getAddrPort((IPEndPoint)client.Client.RemoteEndPoint), strerr);
                            }
                            catch (Exception)
                            {
                                AccessLog.PrintTcp(string.Empty, strerr);
                            }
                        }
                    }

                    // The sleep follows every iteration, including one that accepted a client, so
                    // at most about ten connections are accepted per second.
                    Thread.Sleep(_loopInterval);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("{0} in receiveProcess()", ex.GetType().ToString()));
                APLog.Print("HttpReceiveService", APLog.LogLevel.Debug, string.Format("{0}", ex.ToString()));
            }
        }
        /// <summary>
        /// Chooses plain or TLS transport for one accepted connection and hands a reader and writer
        /// over it to receiveRequest; the token is the listener's, so Stop cancels it.
        /// </summary>
        private void receiveClient(TcpClient client, CancellationToken ct, InnerErrType err)
        {
            // A cancelled token throws here before any stream is opened, and the task's finally
            // still closes the client.
            ct.ThrowIfCancellationRequested();
            using (var ns = client.GetStream())
            {
                if (ns != null)
                {
                    if (SecureEnable == true)
                    {
                        using (var ssl = new SslStream(ns))
                        {
                            // The certificate is loaded under the lock so concurrent first
                            // connections read the file once.
                            lock (_cert_lockobj)
                            {
                                //サーバ証明書取得
                                if (_cert == null)
                                    _cert = getServerCert();
                            }

                            if (_cert != null)
                            {
                                // Expiry is only logged; the expired certificate is still used for
                                // the handshake.
                                if (_ConfirmExpirationDate)
                                {
                                    var cert = _cert as X509Certificate2;
                                    if (cert != null)
                                    {
                                        var dt = cert.NotAfter;
                                        if (dt < DateTime.Now)
                                        {
                                            _ConfirmExpirationDate = false;
                                            APLog.Print("HttpReceiveService", APLog.LogLevel.Warning, string.Format("Certificate is expired[{0}].", dt));
                                        }
                                    }
                                }

                                // Only TLS 1.2 is offered, no client certificate is requested and
                                // revocation is not checked; a failed handshake throws out of
                                // receiveClient, and the task's finally closes the client.
                                ssl.AuthenticateAsServer(_cert, clientCertificateRequired: false, enabledSslProtocols: _sslProtocols, checkCertificateRevocation: false);

                                ct.ThrowIfCancellationRequested();
                                //上記のAuthenticateAsServerを通るとClientプロパティがnullになるケースがある
                                //その場合サーバ証明書エラーと判断し以下は割愛する
                                if (client.Client != null)
                                {
                                    // Five bytes are peeked, but only the first, the TLS record
                                    // content type, is examined.
                                    byte[] peek = new byte[5];
                                    // Two waits of up to the read timeout for data, with a 10 ms
                                    // sleep after each one that finds nothing, as the request
                                    // arrives a round trip after the handshake. If neither wait
                                    // sees data, the method returns without a reply.
                                    for (int trycount = 0; trycount < 2; trycount++)
                                    {
                                        // Poll takes microseconds, so 2000 * 1000 is a two-second
                                        // wait.
                                        if (client.Client.Poll(_readTimeout * 1000, SelectMode.SelectRead))
                                        {
                                            //Handshake( = 22 )または受信なしの場合は終了
                                            if (client.Client.Receive(peek, SocketFlags.Peek) <= 0 || peek[0] == 22)
                                            {
                                                break;
                                            }

                                            // leaveOpen is true for both, so disposing them leaves
                                            // the SslStream to its own using; disposing the writer
                                            // flushes the reply, and its encoder writes no BOM and
                                            // throws on invalid characters.
                                            using (var sr = new StreamReader(ssl, Encoding.UTF8, true, 1024, true))
                                            using (var sw = new StreamWriter(ssl, new UTF8Encoding(false, true), 1024, true))
                                            {
                                                receiveRequest((IPEndPoint)client.Client.RemoteEndPoint, sr, sw, ct, err);
                                                ct.ThrowIfCancellationRequested();
                                                break;
                                            }
                                        }

                                        Thread.Sleep(10);
                                    }

                                    //リトライしても未通信であるとき
                                    //何も返さない
                                    //それまで閉塞しているとCLOSE権が解放されないためセッション数解放のため直ぐに切る

                                }
                            }
                            else
                            {
                                //サーバ証明書エラーの場合
                                string strerr = "Server certificate invalid.";
                                // Without a certificate no handshake is attempted; the event is
                                // logged and the connection is closed when the task ends.
                                try
                                {
                                    AccessLog.PrintTcp(getAddrPort((IPEndPoint)client.Client.RemoteEndPoint), strerr);
                                }
                                catch (Exception)
                                {
                                    AccessLog.PrintTcp(string.Empty, strerr);
                                }
                            }
                        }
                    }
                    else
                    {
                        // In plain HTTP the reader and writer own the network stream, and
                        // disposing the writer at the end of the using sends the buffered reply.
                        using (var sr = new StreamReader(ns))
                        using (var sw = new StreamWriter(ns))
                        {
                            receiveRequest((IPEndPoint)client.Client.RemoteEndPoint, sr, sw, ct, err);
                        }
                    }
                }
                else
                {
                    //ストリームが取れなかったとき
                    string strerr = "Could not get client stream.";
                    try
                    {
                        AccessLog.PrintTcp(getAddrPort((IPEndPoint)client.Client.RemoteEndPoint), strerr);
                    }
                    catch (Exception)
                    {
                        AccessLog.PrintTcp(string.Empty, strerr);
                    }
                }
            }
        }

        /// <summary>
        /// Checks one request in a fixed order and answers the first failing check: a malformed
        /// request line gets no reply, then 501 for methods other than GET and HEAD, 505 for
        /// versions other than HTTP/1.1, 414 for long paths, 503 when over the task limit, 403
        /// during a lockout, 400 for oversized headers and 401 for failed credentials. IOException
        /// becomes an access-log entry, cancellation propagates to the task, and other errors are
        /// only traced.
        /// </summary>
        private void receiveRequest(IPEndPoint ep, StreamReader sr, StreamWriter sw, CancellationToken ct, InnerErrType err)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                //読み込み・書き込みタイムアウト設定
                sr.BaseStream.ReadTimeout = _readTimeout;
                sw.BaseStream.WriteTimeout = _writeTimeout;

                var method = string.Empty;
                var path = string.Empty;
                var ver = string.Empty;
                //HTTPヘッダ先頭行
                var command = sr.ReadLine();
                //1行目の解析
                if (!string.IsNullOrWhiteSpace(command))
                {
                    // Splitting on spaces with empty parts removed turns "GET /x HTTP/1.1" into
                    // method GET, path /x and version HTTP/1.1; any fourth part is ignored.
                    var commands = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (commands.Length >= 3)
                    {
                        method = commands[0];
                        path = commands[1];
                        ver = commands[2];
                    }
                }

                //1行目が不正ならバッドリクエスト
                if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(ver))
                {
                    // No response is sent for a missing or short request line; the connection is
                    // simply closed.
                    AccessLog.PrintTcp(getAddrPort(ep), "HTTP header not found.");
                    return;
                }

                ct.ThrowIfCancellationRequested();

                //実装しているのはGET、HEADのメソッドのみ
                //それ以外は実装なしエラーを返す
                if (method != "GET" && method != "HEAD")
                {
                    sendHttpResponse(sw, HttpStatusCode.NotImplemented,
                        null, null, ep,
                        method, path, ver, string.Empty);
                    return;
                }

                //バージョンが違う場合はバージョンエラーを返す
                if (ver != "HTTP/1.1")
                {
                    sendHttpResponse(sw, HttpStatusCode.HttpVersionNotSupported,
                        null, null, ep,
                        method, path, ver, string.Empty);
                    return;
                }

                //CGIリクエスト文字列の長さが1024バイトを超えた場合、414を返す
                if (path.Length > _cgiMaxLength)
                {
                    // Length counts characters of the decoded path, so a 1025-character path gets
                    // 414.
                    sendHttpResponse(sw, HttpStatusCode.RequestUriTooLong,
                        null, null, ep,
                        method, path, ver, string.Empty);
                    return;
                }

                //同時受信過多を警告
                if (err == InnerErrType.ReceiveTaskOver)
                {
                    sendHttpResponse(sw, HttpStatusCode.ServiceUnavailable,
                        null, "Session exceeded", ep,
                        method, path, ver, string.Empty);
                    return;
                }

                //認証エラーカウント超過をチェック
                if (contAuthErrCount())
                {
                    // Called with no arguments, contAuthErrCount only queries the lockout, though
                    // it may reset one whose pause has passed; the lockout is decided before any
                    // header is read.
                    sendHttpResponse(sw, HttpStatusCode.Forbidden,
                        null, null, ep,
                        method, path, ver, string.Empty);
                    return;
                }

                //受信処理
                List<string> headers = receiveHeader(sr);

                // The user agent is used only in the access log.
                string ua = getUA(headers);

                ct.ThrowIfCancellationRequested();

                //ヘッダのサイズをトータルで確認
                int len = command.Length + Environment.NewLine.Length;
                // Example with a two-character newline: a 30-character request line plus headers
                // of 40 characters and the blank terminator counts 32 + 42 + 2 = 76. If
                // receiveHeader stopped early at its own limit, this sum is already over 4096 and
                // the request gets 400.
                foreach (var header in headers)
                {
                    len += header.Length + Environment.NewLine.Length;
                }
                //ヘッダが長い場合は400を返す
                if (len > _httpheaderMaxLength)
                {
                    sendHttpResponse(sw, HttpStatusCode.BadRequest,
                        null, null, ep,
                        method, path, ver, ua);
                    return;
                }

                //認証チェック
                string user = string.Empty;
                string response_header_auth = string.Empty;
                // CheckAuth also updates the global failure counter whenever an Authorization
                // header was sent.
                if (CheckAuth(ep, method, path, headers, out response_header_auth, out user) == false)
                {
                    // The 401 carries the challenge built by CheckAuth, one WWW-Authenticate
                    // header or, for DigestOrBasic, two of them on separate lines.
                    sendHttpResponse(sw, HttpStatusCode.Unauthorized,
                        response_header_auth, null, ep,
                        method, path, ver, ua);
                    return;
                }

                ct.ThrowIfCancellationRequested();

                try
                {
                    // forwardCommand writes the 200 reply itself; when no remote object is
                    // available it writes nothing.
                    forwardCommand(ep, sw, ct, method, path, ver, ua);
                }
                catch (OperationCanceledException opcanex)
                {
                    // Cancellation and I/O failures skip the 500 reply: the first ends the task
                    // and the second is logged by the outer catch.
                    throw opcanex;
                }
                catch (IOException ioex)
                {
                    throw ioex;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);

                    // Any other failure, such as the IPC call throwing, becomes a 500 with a short
                    // body.
                    sendHttpResponse(sw, HttpStatusCode.InternalServerError,
                        null, "Operation failed", ep,
                        method, path, ver, ua);
                }
            }
            catch (OperationCanceledException opcanex)
            {
                throw opcanex;
            }
            catch (IOException)
            {
                AccessLog.PrintTcp(getAddrPort(ep), "IO Exception occuered.");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            return;
        }

        /// <summary>
        /// Sends the request path as it arrived to the remote object and turns the returned
        /// per-monitor results into two strings: an HTML body for the client and a comma-separated
        /// result code for the access log. When _remoteobj is null after ipcClient, no response is
        /// written and the connection closes empty.
        /// </summary>
        private void forwardCommand(IPEndPoint ep, StreamWriter sw, CancellationToken ct, string method, string path, string ver, string ua)
        {
            ct.ThrowIfCancellationRequested();

            // プロセス間通信実施
            //    リモートオブジェクトの用意
            ipcClient();
            if (_remoteobj != null)
            {
                List<ExternalControlProcessingResult> respList;
                // メッセージ送信と受信
                respList = _remoteobj.SendMessage(path);

                #region ホーム画面向け判定結果返却
                // The body always begins with OK and a break, whatever the results are; each
                // result then adds a line such as ope=Result(n), where n is the result's integer
                // value, and HTML-encoded error text on its own line.
                var ret_strhome = "OK";
                ret_strhome += "<br>";


                foreach (var rsp in respList)
                {
                    ret_strhome += "<br>";
                    // Results whose MonId has no case here, Global among them, are listed with no
                    // label.
                    switch (rsp.MonId)
                    {
                        case MoniterId.Operation:
                            ret_strhome += "ope=";
                            break;
                        case MoniterId.LiveMonitor1:
                            ret_strhome += "live1=";
                            break;
                        case MoniterId.LiveMonitor2:
                            ret_strhome += "live2=";
                            break;
                        case MoniterId.LiveMonitor3:
                            ret_strhome += "live3=";
                            break;
                        case MoniterId.LiveMonitor4:
                            ret_strhome += "live4=";
                            break;
                        default:
                            break;
                    }

                    ret_strhome += rsp.Result + "(" + (int)rsp.Result + ")";
                    ret_strhome += "<br>";
                    if (!string.IsNullOrWhiteSpace(rsp.ErrorMessage))
                    {
                        ret_strhome += WebUtility.HtmlEncode(rsp.ErrorMessage);
                        ret_strhome += "<br>";
                    }
                }
                #endregion

                // 結果。
                string ret_str = string.Empty;

                #region 処理判定結果返却
                //* 先頭が『Global. $H:Mode』ならば。
                // リクエスト: http://0.0.0.1/cgi-bin/asmform.cgi?MSG=Global.+%24H%3aMode

                foreach (var rsp in respList)
                {
                    // Six fields joined by five commas are built in the fixed order Global,
                    // Operation, live 1 to live 4; a monitor missing from the list leaves its
                    // field empty and the first matching entry wins. Example: only an Operation
                    // result X gives ",X,,,,".
                    if (rsp.MonId == MoniterId.Global)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                ret_str += ",";

                // 『Global. $H:Mode』である場合、 『$H:ope』の処理判定結果を返す。
                foreach (var rsp in respList)
                {
                    if (rsp.MonId == MoniterId.Operation)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                ret_str += ",";


                // 『$H:liveN』も連結する

                foreach (var rsp in respList)
                {
                    if (rsp.MonId == MoniterId.LiveMonitor1)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                ret_str += ",";

                foreach (var rsp in respList)
                {
                    if (rsp.MonId == MoniterId.LiveMonitor2)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                ret_str += ",";

                foreach (var rsp in respList)
                {
                    if (rsp.MonId == MoniterId.LiveMonitor3)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                ret_str += ",";

                foreach (var rsp in respList)
                {
                    if (rsp.MonId == MoniterId.LiveMonitor4)
                    {
                        ret_str += rsp.Result;
                        break;
                    }
                }
                #endregion

                // ret_strhome becomes the body, while ret_str reaches only the access log as the
                // result code.
                sendHttpResponse(sw, HttpStatusCode.OK,
                    null, ret_strhome, ep,
                    method, path, ver, ua, ret_str);
            }
        }

        /// <summary>
        /// Reads header lines until a blank line, end of stream, or more than 4096 characters in
        /// total. The blank terminator is kept in the list and line endings are not counted.
        /// Example: lines of 41 characters stop after the 100th, at 4100 characters.
        /// </summary>
        private List<string> receiveHeader(StreamReader sr)
        {
            //受信処理
            List<string> headers = new List<string>();

            //headerループ防止のため長さも確認
            int size = 0;
            string header = null;
            do
            {
                //Readlineは改行コード単位であるとは限らないためその明示指定は必要
                //Readlineは改行コードとしては参照せずコード0xD(\r)、0xA(\n)のみ参照
                header = sr.ReadLine();

                // Null means end of stream; IsNullOrWhiteSpace treats null as blank, so the loop
                // then ends.
                if (header != null)
                {
                    headers.Add(header);
                    size += header.Length;
                    if (size > _httpheaderMaxLength)
                        break;
                }
            } while (!string.IsNullOrWhiteSpace(header));
            //異常受信(改行なし)の場合はstring.IsNullOrWhiteSpace(header)でループをぬけるがsizeが過大で _httpheaderMaxLength判定でnullのままぬけるためnullはきり

            return headers;
        }

        /// <summary>
        /// Writes the status line, CommonHeader, the optional extra header, fixed headers, a blank
        /// line and, for GET only, the body; HEAD gets the same Content-Length with no body.
        /// Nothing is flushed here, as the caller's writer disposal sends it, and each reply is
        /// logged with its status and optional result code.
        /// </summary>
        private void sendHttpResponse(StreamWriter sw, HttpStatusCode statusCode, string header, string content, IPEndPoint ep, string method, string path, string httpver, string ua, string resultcode = null)
        {
            // scode reads like "401 Unauthorized"; a code missing from getStatusString leaves just
            // the number and a space.
            int ncode = (int)statusCode;
            string scode = ncode.ToString() + " " + getStatusString(statusCode);
            sw.WriteLine("HTTP/1.1 " + scode);
            //TS-App向けに共通ヘッダをレスポンスに含める
            sw.WriteLine(CommonHeader);
            // The extra header may hold several lines joined by Environment.NewLine and is written
            // with one WriteLine.
            if (!string.IsNullOrEmpty(header))
                sw.WriteLine(header);
            // Each reply says Connection: Close because each connection serves one request.
            sw.WriteLine("Connection: Close");
            // Format "r" gives the RFC 1123 date form used by HTTP, taken from UTC time.
            sw.WriteLine("Date: " + ((DateTime.UtcNow).ToString("r")));
            sw.WriteLine("Content-Type: text/html; charset=" + sw.Encoding.WebName);
            int len = 0;
            if (!string.IsNullOrEmpty(content))
            {
                // Content-Length counts the encoded body plus the newline WriteLine appends:
                // "OK<br>" in UTF-8 is 6 bytes, plus 2 for CR LF, giving 8.
                len = sw.Encoding.GetByteCount(content);
                len += Environment.NewLine.Length;
            }
            sw.WriteLine("Content-Length: " + len);
            sw.WriteLine("");
            if (!string.IsNullOrEmpty(content))
            {
                if (method == "GET")
                    sw.WriteLine(content);
            }
            AccessLog.PrintHttp(getAddrPort(ep), method, path, httpver, scode, ua, resultcode);
        }
        #endregion

        /// <summary>
        /// ipc通信向けチャネル・リモートオブジェクトの用意
        /// </summary>
        private void ipcClient()
        {
            // A new client channel object is made on each call but registered only while no
            // channel with its name exists; the proxy is created once and cached in _remoteobj.
            IChannel channel = new IpcClientChannel();
            // Concurrent first requests would both find no channel and register it twice.
            lock (_ipc_lockobj)
            {
                if (ChannelServices.GetChannel(channel.ChannelName) == null)
                {
                    // Security is requested only when the channel type supports it.
                    ChannelServices.RegisterChannel(channel, channel is ISecurableChannel);
                }
            }

            if (_remoteobj == null)
            {
                // Activator.GetObject builds a proxy without contacting the server, so an
                // unreachable server shows up only when SendMessage is called.
                _remoteobj = Activator.GetObject(typeof(AsmExternalRemoteObject), "ipc://asmExternalRemote/asmExternalMessage") as AsmExternalRemoteObject;
            }
        }

        // SSLサーバ証明書関連処理 -////////

        /// <summary>
        /// サーバ証明書をパスとパスワードから取得
        /// </summary>
        /// <returns></returns>
        private X509Certificate getServerCert()
        {
            // Any failure, such as a missing file or a wrong password, is traced and gives null,
            // which receiveClient logs as an invalid certificate.
            try
            {
                return getServerCertFromPFX(CertFilePath, CertFilePassword);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
            return null;
        }

        private static X509Certificate getServerCertFromPFX(string file, string pass)
        {
            // An X509Certificate2 is returned so receiveClient can read NotAfter for the expiry
            // warning.
            return new X509Certificate2(file, pass);
        }

        #region basic/digest認証
        /// <summary>
        /// Collects Authorization values, runs the configured scheme checks and returns the
        /// challenge to send on failure together with the accepted user name; with
        /// AuthenticationType None it passes every request without reading headers.
        /// </summary>
        private bool CheckAuth(IPEndPoint ep, string method, string path, List<string> headers, out string response_header_auth, out string passed_user)
        {
            bool ret = false;
            //Digest認証結果取得
            passed_user = string.Empty;
            response_header_auth = string.Empty;
            if (AuthenticationType == AuthenticationTypes.None)
            {
                ret = true;
            }
            else
            {
                List<string> authorizations = new List<string>();
                foreach (var header in headers)
                {
                    // Only lines that start with exactly "Authorization: " after trimming count; a
                    // differently cased name or no space after the colon is ignored.
                    var prefix = "Authorization: ";
                    var line = header.Trim();
                    if (line.StartsWith(prefix))
                    {
                        authorizations.Add(line.Substring(prefix.Length));
                    }
                }

                if (AuthenticationType == AuthenticationTypes.DigestOrBasic)
                {
                    string dghd = string.Empty;
                    string bshd = string.Empty;

                    // Digest runs first and builds its challenge even when Basic then succeeds;
                    // response_header_auth is only sent on failure.
                    ret = CheckAuth_Digest(ep, method, authorizations, out passed_user, out dghd);

                    if (!ret)
                        ret = CheckAuth_Basic(authorizations, out passed_user, out bshd);

                    // On failure both challenges go out, Digest first, joined by a newline.
                    response_header_auth = dghd;
                    response_header_auth += Environment.NewLine;
                    response_header_auth += bshd;
                }
                else if (AuthenticationType == AuthenticationTypes.Basic)
                {
                    ret = CheckAuth_Basic(authorizations, out passed_user, out response_header_auth);
                }
                else
                {
                    ret = CheckAuth_Digest(ep, method, authorizations, out passed_user, out response_header_auth);
                }

                // Requests without any Authorization header are not counted, so the first
                // unauthenticated request that draws a challenge leaves the counter alone; a
                // failure with credentials increments it and a success resets it.
                if (authorizations.Count > 0)
                    contAuthErrCount(true, !ret);
            }

            return ret;
        }
        /// <summary>
        /// Accepts the first Authorization value of the form "Basic &lt;base64&gt;", scheme name
        /// case-sensitive, whose decoded user and password match UsernameAndPassword; on failure it
        /// returns a Basic challenge carrying the current realm.
        /// </summary>
        private bool CheckAuth_Basic(List<string> authorizations, out string passed_user, out string response_header_auth)
        {
            bool ret = false;
            passed_user = string.Empty;
            response_header_auth = string.Empty;
            //以下ルールに従った受信データがあれば良しとする
            //１つでも良しを発見したら終わり

            foreach (var auth in authorizations)
            {
                if (!string.IsNullOrEmpty(auth))
                {
                    try
                    {
                        var items = auth.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length >= 2)
                        {
                            if (items[0] == "Basic")
                            {
                                //ユーザ名、パスワードはUTF-8、BASE64エンコードのはず
                                var encoding = Encoding.UTF8;
                                var encodedbytes = Convert.FromBase64String(items[1]);
                                // The decoded Base64 text is expected as user:password in UTF-8,
                                // split at the first colon, since a password may hold colons.
                                // Fewer than two parts means no match. Invalid Base64 throws and
                                // is caught as a mismatch.
                                var usernameandpassword = encoding.GetString(encodedbytes).Split(new[] { ':' }, 2);
                                if (usernameandpassword.Length >= 2)
                                {
                                    var username = usernameandpassword[0];
                                    var password = usernameandpassword[1];
                                    // The user lookup uses the dictionary's comparer, and the
                                    // password match is an exact ordinal string comparison.
                                    if (UsernameAndPassword != null && UsernameAndPassword.ContainsKey(username) &&
                                        UsernameAndPassword[username] == password)
                                    {
                                        ret = true;
                                        passed_user = username;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }

                //良し判定の場合は残りは無視
                if (ret == true)
                    break;
            }
            if (ret == false)
            {
                response_header_auth = "WWW-Authenticate: Basic ";
                response_header_auth += "realm=" + AuthenticationRealm;
            }
            return ret;
        }

        /// <summary>
        /// Checks a qop=auth Digest response: HA1 = MD5(user:realm:password), HA2 = MD5(method:uri)
        /// and response = MD5(HA1:nonce:nc:cnonce:qop:HA2), with realm and qop taken from the
        /// stored nonce entry. On failure it builds a challenge whose stale flag is true only when
        /// the hash matched and nc advanced but the nonce was unknown or expired, letting the
        /// client retry with the new nonce.
        /// </summary>
        private bool CheckAuth_Digest(IPEndPoint ep, string methodtext, List<string> authorizations, out string passed_user, out string response_header_auth)
        {
            bool ret = false;
            //Digest認証結果取得
            passed_user = string.Empty;
            response_header_auth = string.Empty;

            bool stale = false;
            ClsDigestAuthInfo info = null;

            //以下ルールに従った受信データがあれば良しとする
            //１つでも良しを発見したら終わり
            foreach (var auth in authorizations)
            {
                if (!string.IsNullOrEmpty(auth))
                {
                    try
                    {
                        // A missing parameter makes the dictionary indexer throw
                        // KeyNotFoundException, caught below, so that Authorization value counts
                        // as a mismatch.
                        var values = getDigestInfos(auth);
                        if (values.Count > 0)
                        {
                            // The lookup refreshes the nonce's expiry, or replaces an unknown or
                            // expired nonce with a new entry whose nonce differs from the one
                            // received.
                            info = getDigestAuthInfo(values["nonce"]);
                            //良し判定するためのデータ作成
                            //リクエストヘッダからユーザ名とnonceを解析
                            string username = string.Empty;
                            string password = string.Empty;
                            username = values["username"];
                            // An unknown user skips the checks and leaves info as looked up, so
                            // the challenge uses that entry.
                            if (UsernameAndPassword != null && UsernameAndPassword.ContainsKey(username))
                            {
                                password = UsernameAndPassword[username];
                                //"username:realm:password"のMD5.。
                                var hash1 = username + ":" + info.realm + ":" + password;
                                //メソッド(GET等):urlのMD5
                                var methodandurl = methodtext + ":" + values["uri"];
                                //ハッシュ値取得
                                var ha1 = HashString(values["algorithm"], hash1);
                                var ha2 = HashString(values["algorithm"], methodandurl);
                                //クライアントレスポンス生成
                                var hashtext = ha1 + ":" + values["nonce"] + ":" + values["nc"] + ":" + values["cnonce"] + ":" + info.qop + ":" + ha2;
                                var hash = HashString(values["algorithm"], hashtext);

                                uint ncnow = 0;
                                //前回保存したncの方が今回受信したncより大きい場合は
                                //再送要求Nonceを返す
                                uint nclast = 0;
                                bool ncresult = false;
                                // nc is parsed as hex, so "0000000a" is 10; both the received and
                                // the stored value must parse or the request is rejected.
                                if (uint.TryParse(values["nc"], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ncnow) &&
                                    uint.TryParse(info.nc, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out nclast))
                                {
                                    ncresult = true;
                                }

                                // A wrong response discards info, so the challenge below carries a
                                // brand-new nonce with stale false.
                                if (hash != values["response"])
                                {
                                    //MD5レスポンスの照合エラー
                                    info = null;
                                }
                                else if (ncresult == false || ncnow <= nclast)
                                {
                                    //二度と使われないnonceのときの挙動
                                    //再度認証要求を返し、認証のやり直しをさせる
                                    info = null;
                                }
                                else if (values["nonce"] != info.nonce)
                                {
                                    //Nonceが古いとのエラー
                                    //Nonce再送要求を返す
                                    stale = true;
                                }
                                else
                                {
                                    ret = true;
                                    passed_user = username;
                                    // Storing the accepted nc rejects a replay with the same or
                                    // lower count: after "00000001" is accepted, resending it
                                    // gives 1 <= 1 and a fresh challenge.
                                    info.nc = values["nc"];
                                    break;
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                }

                //良し判定の場合は残りは無視
                if (ret == true)
                    break;
            }


            //良し判定でなかった場合はここでレスポンス認証ヘッダを生成
            if (ret == false)
            {
                // info is null after a hash or nc failure, or when no Authorization value reached
                // the lookup; a new nonce entry is then made for the challenge.
                if (info == null)
                {
                    info = getDigestAuthInfo(string.Empty);
                }
                response_header_auth = string.Empty;
                string algorithmText = "MD5";
                // With the MD5 flag set the challenge is built here; without it the block below
                // writes the same text, so the challenge always offers MD5.
                if ((DigestAlgorithm & DigestAlgorithmType.MD5) > 0)
                {
                    if (!string.IsNullOrEmpty(response_header_auth)) response_header_auth += Environment.NewLine;

                    response_header_auth += "WWW-Authenticate: Digest ";
                    response_header_auth += "realm=\"" + info.realm + "\"";
                    response_header_auth += ", nonce=\"" + info.nonce + "\"";
                    response_header_auth += ", stale=\"" + (stale == true ? "true" : "false") + "\"";
                    response_header_auth += ", algorithm=" + algorithmText;
                    response_header_auth += ", qop=\"" + info.qop + "\"";
                }

                //ヘッダが未生成の場合は定型文からレスポンスを発行
                if (string.IsNullOrEmpty(response_header_auth))
                {
                    response_header_auth += "WWW-Authenticate: Digest ";
                    response_header_auth += "realm=\"" + info.realm + "\"";
                    response_header_auth += ", nonce=\"" + info.nonce + "\"";
                    response_header_auth += ", stale=\"" + (stale == true ? "true" : "false") + "\"";
                    response_header_auth += ", algorithm=" + algorithmText;
                    response_header_auth += ", qop=\"" + info.qop + "\"";
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the stored state for a nonce, refreshing its lastaccess, or creates a new entry
        /// with a fresh nonce. It creates one when the key is empty, unknown, or idle for 180000 ms
        /// (3 minutes, a sliding window). A replaced nonce is removed, so each nonce maps to at
        /// most one entry. Entries idle that long are removed whenever a new one is created, and
        /// Stop clears the table.
        /// </summary>
        private ClsDigestAuthInfo getDigestAuthInfo(string key)
        {
            ClsDigestAuthInfo ret = null;
            lock (_digestAuthInfo_lockobj)
            {
                bool isnew = true;
                if (!string.IsNullOrEmpty(key))
                {
                    if (_digestAuthInfo.ContainsKey(key))
                    {
                        // Age is measured from the last access, so a nonce used at least every
                        // three minutes never expires.
                        if (DateTime.UtcNow - _digestAuthInfo[key].lastaccess < TimeSpan.FromMilliseconds(_nonceEffectiveDuration))
                        {
                            isnew = false;
                        }
                    }
                }
                if (isnew)
                {
                    // Keys are copied first because removing from a Dictionary while enumerating
                    // it throws.
                    foreach (var oldkey in new List<string>(_digestAuthInfo.Keys))
                    {
                        if (DateTime.UtcNow - _digestAuthInfo[oldkey].lastaccess >= TimeSpan.FromMilliseconds(_nonceEffectiveDuration))
                            _digestAuthInfo.Remove(oldkey);
                    }

                    // New entries start with nc "00000000", so the first accepted request must
                    // send an nc of at least 00000001.
                    ClsDigestAuthInfo info = new ClsDigestAuthInfo();
                    info.realm = AuthenticationRealm;
                    info.stale = "false";
                    info.nonce = genNonce();
                    info.qop = "auth";
                    info.nc = "00000000";
                    info.lastaccess = DateTime.UtcNow;

                    _digestAuthInfo[info.nonce] = info;
                    ret = info;

                    //Nonceの再利用はNO、古いものは消す
                    if (!string.IsNullOrEmpty(key) && _digestAuthInfo.ContainsKey(key))
                        _digestAuthInfo.Remove(key);
                }
                else
                {
                    _digestAuthInfo[key].lastaccess = DateTime.UtcNow;
                    ret = _digestAuthInfo[key];
                }
            }

            return ret;
        }
        /// <summary>
        /// Draws _nonceWidth random bytes from the system cryptographic generator and maps each to
        /// one of the 22 symbols by remainder, giving a 32-character nonce; for example byte 200
        /// gives index 200 % 22 = 2, the symbol "2".
        /// </summary>
        private string genNonce()
        {
            string ret = string.Empty;

            var r = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D", "E", "F", "a", "b", "c", "d", "e", "f" };
            var buf = new byte[_nonceWidth];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            for (int i = 0; i < _nonceWidth; i++)
            {
                ret = ret + r[buf[i] % r.Length];
            }
            return ret;
        }

        /// <summary>
        /// Parses "Digest k=v, k=v" into a dictionary: text after the exact "Digest " prefix is
        /// split on commas, each part at its first '=', and quotes are stripped from both ends of
        /// the value. Example: username="u1", nc=00000001 gives username to u1 and nc to 00000001.
        /// Parts without '=' or with an empty value are skipped, a repeated key keeps the last
        /// value, and any other prefix gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> getDigestInfos(string auth)
        {
            var ret = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(auth))
                return ret;

            string text;
            text = "Digest ";
            //大文字小文字無視の場合はaを受けて追いだす際にどの文字に変換して吐けばよいか悩む場合があるから

            if (auth.StartsWith(text))
            {
                var vs = auth.Substring(text.Length).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var v in vs)
                {
                    var vv = v.Trim();
                    var index = vv.IndexOf("=");
                    if (index >= 0)
                    {
                        var key = vv.Substring(0, index);
                        // value still starts with '=', so Length > 1 means at least one character
                        // follows it.
                        var value = vv.Substring(index);
                        if (value.Length > 1)
                        {
                            ret[key] = value.Substring(1).Trim(new[] { '"' });
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the MD5 hex digest in every case; the algorithm text and flags only pick between
        /// two branches that make the same call.
        /// </summary>
        private string HashString(string algorithm, string src)
        {
            if (algorithm == "MD5")
            {
                if ((DigestAlgorithm & DigestAlgorithmType.MD5) > 0)
                {
                    return MD5String(src);
                }
            }
            //SHA256は実現しない
            return MD5String(src);
        }
        /// <summary>
        /// Encodes with _hashEncoding and returns the 16-byte digest as 32 lowercase hex
        /// characters, the form Digest clients send in response.
        /// </summary>
        private string MD5String(string src)
        {
            var bytes = _hashEncoding.GetBytes(src);
            StringBuilder sb = new StringBuilder();
            using (MD5 md = MD5.Create())
            {
                foreach (var b in md.ComputeHash(bytes))
                {
                    sb.Append(b.ToString("x2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Single gate for the global lockout: with no arguments it only reports whether the
        /// lockout is on, and with set true it first records a failure (err true) or a success.
        /// Once the counter has reached 10 and more than 60 s have passed since the last failure,
        /// the counter returns to 0. Example: the 10th failed attempt makes the counter 10 and
        /// later requests get 403 until 60 s after it; blocked requests never reach CheckAuth, so
        /// the pause is not extended.
        /// </summary>
        private bool contAuthErrCount(bool set = false, bool err = false)
        {
            lock (_contAuthErr_lockobj)
            {
                if (_contAuthErrCounter >= _contAuthErrLimit)
                {
                    if (DateTime.UtcNow - _contAuthErrDateTime > TimeSpan.FromMilliseconds(_contAuthErrPauseSpan))
                    {
                        _contAuthErrCounter = 0;
                    }
                    else
                    {
                        return true;
                    }
                }
                if (set)
                {
                    if (err)
                    {
                        _contAuthErrCounter++;
                        _contAuthErrDateTime = DateTime.UtcNow;
                    }
                    else
                    {
                        // One success clears the count, so only failures in a row, from any mix of
                        // clients, lead to a lockout.
                        _contAuthErrCounter = 0;
                    }
                }
                if (_contAuthErrCounter >= _contAuthErrLimit)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        // vv 継続受信関連処理 -////////
        #region 監視スレッド実装

        /// <summary>
        /// 待ち受けスレッド監視用プロセス
        /// </summary>
        /// <param name="ct"></param>
        private void watchdogProcess(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // WaitOne returns true as soon as the token is cancelled, so Stop ends the
                    // watchdog without waiting out the interval.
                    if (ct.WaitHandle.WaitOne(_parallelTaskWatchingInterval))
                    {
                        //ここにきた場合はキャンセルされた場合なので何もしない
                    }
                    else
                    {
                        //1分経過したタスクを終了させる
                        lock (_recvTaskList_lockobj)
                        {
                            // Old tasks are collected first and removed afterwards because the
                            // list cannot change while it is enumerated.
                            var removelist = new List<TaskManageClass>();
                            foreach (var recv_task in _recvTaskList)
                            {
                                if (DateTime.UtcNow - recv_task.create > TimeSpan.FromMilliseconds(_recvTaskLifeSpan))
                                {
                                    removelist.Add(recv_task);
                                }
                            }

                            foreach (var task in removelist)
                            {
                                _recvTaskList.Remove(task);
                                // Cancel(true) throws the first exception from a registered
                                // callback at once instead of collecting them.
                                task.cts.Cancel(true);

                                if (task.o != null)
                                {
                                    if (task.o is TcpClient)
                                    {
                                        // Errors from closing a client that is already closed are
                                        // ignored.
                                        try
                                        {
                                            ((TcpClient)task.o).Close();
                                        }
                                        catch { }
                                    }
                                }
                                task.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                APLog.Print("HttpReceiveService", APLog.LogLevel.Information, string.Format("{0} in watchdogProcess()", ex.GetType().ToString()));
                APLog.Print("HttpReceiveService", APLog.LogLevel.Debug, string.Format("{0}", ex.ToString()));
            }
        }
        #endregion

        // ^^ 継続受信関連処理 -////////

        /// <summary>
        /// HttpStatusCodeから文字列を取得
        /// </summary>
        /// <param name="statuscode"></param>
        /// <returns></returns>
        private string getStatusString(HttpStatusCode statuscode)
        {
            //RFC7231を参照して記載
            string ret = string.Empty;
            switch (statuscode)
            {
                case HttpStatusCode.Continue:
                    ret = "Continue";
                    break;
                case HttpStatusCode.SwitchingProtocols:
                    ret = "Switching Protocols";
                    break;
                case HttpStatusCode.OK:
                    ret = "OK";
                    break;
                case HttpStatusCode.Created:
                    ret = "Created";
                    break;
                case HttpStatusCode.Accepted:
                    ret = "Accepted";
                    break;
                case HttpStatusCode.NonAuthoritativeInformation:
                    ret = "Non-Authoritative Information";
                    break;
                case HttpStatusCode.NoContent:
                    ret = "No Content";
                    break;
                case HttpStatusCode.ResetContent:
                    ret = "Reset Content";
                    break;
                case HttpStatusCode.PartialContent:
                    ret = "Partial Content";
                    break;
                case HttpStatusCode.MultipleChoices:
                    ret = "Multiple Choices";
                    break;
                case HttpStatusCode.MovedPermanently:
                    ret = "Moved Permanently";
                    break;
                case HttpStatusCode.Found:
                    ret = "Found";
                    break;
                case HttpStatusCode.SeeOther:
                    ret = "See Other";
                    break;
                case HttpStatusCode.NotModified:
                    ret = "Not Modified";
                    break;
                case HttpStatusCode.UseProxy:
                    ret = "Use Proxy";
                    break;
                case HttpStatusCode.Unused:
                    ret = "Unused";
                    break;
                case HttpStatusCode.TemporaryRedirect:
                    ret = "Temporary Redirect";
                    break;
                case HttpStatusCode.BadRequest:
                    ret = "Bad Request";
                    break;
                case HttpStatusCode.Unauthorized:
                    ret = "Unauthorized";
                    break;
                case HttpStatusCode.PaymentRequired:
                    ret = "PaymentRequired";
                    break;
                case HttpStatusCode.Forbidden:
                    ret = "Forbidden";
                    break;
                case HttpStatusCode.NotFound:
                    ret = "Not Found";
                    break;
                case HttpStatusCode.MethodNotAllowed:
                    ret = "Method Not Allowed";
                    break;
                case HttpStatusCode.NotAcceptable:
                    ret = "Not Acceptable";
                    break;
                case HttpStatusCode.ProxyAuthenticationRequired:
                    ret = "Proxy Authentication Required";
                    break;
                case HttpStatusCode.RequestTimeout:
                    ret = "Request Time-out";
                    break;
                case HttpStatusCode.Conflict:
                    ret = "Conflict";
                    break;
                case HttpStatusCode.Gone:
                    ret = "Gone";
                    break;
                case HttpStatusCode.LengthRequired:
                    ret = "Length Required";
                    break;
                case HttpStatusCode.PreconditionFailed:
                    ret = "Precondition Failed";
                    break;
                case HttpStatusCode.RequestEntityTooLarge:
                    ret = "Request Entity Too Large";
                    break;
                case HttpStatusCode.RequestUriTooLong:
                    ret = "URI Too Long";
                    break;
                case HttpStatusCode.UnsupportedMediaType:
                    ret = "Unsupported Media Type";
                    break;
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    ret = "Requested range not satisfiable";
                    break;
                case HttpStatusCode.ExpectationFailed:
                    ret = "Expectation Failed";
                    break;
                case HttpStatusCode.UpgradeRequired:
                    ret = "Upgrade Required";
                    break;
                case HttpStatusCode.InternalServerError:
                    ret = "Internal Server Error";
                    break;
                case HttpStatusCode.NotImplemented:
                    ret = "Not Implemented";
                    break;
                case HttpStatusCode.BadGateway:
                    ret = "Bad Gateway";
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    ret = "Service Unavailable";
                    break;
                case HttpStatusCode.GatewayTimeout:
                    ret = "Gateway Time-out";
                    break;
                case HttpStatusCode.HttpVersionNotSupported:
                    ret = "HTTP Version not supported";
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Returns the trimmed value of the first header starting with "User-Agent:" in exactly
        /// that case, or an empty string when none matches or headers is null.
        /// </summary>
        private string getUA(List<string> headers)
        {
            try
            {
                string ret = string.Empty;
                if (headers != null)
                {
                    const string strUA = "User-Agent:";
                    foreach (var header in headers)
                    {
                        if (header.StartsWith(strUA))
                        {
                            ret = header.Substring(strUA.Length).Trim();
                            break;
                        }
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Formats an endpoint as address:port for log entries; a null endpoint gives an empty
        /// string through the catch.
        /// </summary>
        private string getAddrPort(IPEndPoint ep)
        {
            try
            {
                return ep.Address + ":" + ep.Port;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Address bound by Start; the default IPAddress.Any listens on all interfaces.
        /// </summary>
        public IPAddress LocalAddress
        {
            get { return _LocalAddress; }
            set { _LocalAddress = value; }
        }
        private IPAddress _LocalAddress = IPAddress.Any;

        /// <summary>
        /// Read only in Start; the default stays 80 even when SecureEnable is set.
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
        private int _Port = 80;

        /// <summary>
        /// Read per connection in receiveClient; when true the certificate from CertFilePath and
        /// CertFilePassword must load, or connections are logged and closed without a reply.
        /// </summary>
        public bool SecureEnable
        {
            get { return _SecureEnable; }
            set { _SecureEnable = value; }
        }
        private bool _SecureEnable = false;

        /// <summary>
        /// Returns the live dictionary used by both the Basic and Digest checks, so changes made
        /// through it apply from the next request.
        /// </summary>
        public Dictionary<string, string> UsernameAndPassword
        {
            get { return _UsernameAndPassword; }
        }
        private Dictionary<string, string> _UsernameAndPassword = new Dictionary<string, string>();

        /// <summary>
        /// Replaces the entries in place rather than swapping the instance, so the getter keeps
        /// returning the same object; a null argument just empties it.
        /// </summary>
        public void UsernameAndPasswordSetNewDictionary(Dictionary<string, string> newDictionary)
        {
            UsernameAndPassword.Clear();
            if (newDictionary != null)
            {
                foreach (var item in newDictionary)
                {
                    UsernameAndPassword.Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Read on every request by CheckAuth, so a change applies from the next request.
        /// </summary>
        public AuthenticationTypes AuthenticationType
        {
            get { return _AuthenticationType; }
            set { _AuthenticationType = value; }
        }
        private AuthenticationTypes _AuthenticationType = AuthenticationTypes.Digest;

        /// <summary>
        /// Used directly in Basic challenges; a Digest entry copies it when created, so a change
        /// reaches Digest clients only with new nonces.
        /// </summary>
        public string AuthenticationRealm
        {
            get { return _AuthenticationRealm; }
            set { _AuthenticationRealm = value; }
        }
        private string _AuthenticationRealm = "WV-ASM300";

        /// <summary>
        /// Flag set read by HashString and the Digest challenge builder.
        /// </summary>
        public DigestAlgorithmType DigestAlgorithm
        {
            get { return _DigestAlgorithm; }
            set { _DigestAlgorithm = value; }
        }
        private DigestAlgorithmType _DigestAlgorithm = DigestAlgorithmType.MD5;

        /// <summary>
        /// Read only when the certificate is loaded, which happens while the cache is empty, after
        /// Start or Stop has cleared it.
        /// </summary>
        public string CertFilePath
        {
            get { return _CertFilePath; }
            set { _CertFilePath = value; }
        }
        private string _CertFilePath = string.Empty;

        public string CertFilePassword
        {
            get { return _CertFilePassword; }
            set { _CertFilePassword = value; }
        }
        private string _CertFilePassword = string.Empty;


        /// <summary>
        /// True from a successful Start until Stop; it does not show whether the accept task is
        /// still running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return _tl != null;
            }
        }

        /// <summary>
        /// Three response headers joined by Environment.NewLine with no trailing newline, because
        /// sendHttpResponse writes them with WriteLine.
        /// </summary>
        public string CommonHeader
        {
            get
            {
                return ("X-Frame-Options: DENY" + Environment.NewLine) +
                       ("X-XSS-Protection: 1; mode=block" + Environment.NewLine) +
                       ("X-Content-Type-Options: nosniff");
            }
        }
    }
}
