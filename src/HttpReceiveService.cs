/*
 * Writes access-log lines for HTTP and TCP events to a size-capped file, and holds a disposable
 * bundle of a task, its cancellation source, a creation time and one attached object. PrintHttp
 * and PrintTcp replace null fields, build one text line and pass it to Print. Print is the only
 * writer and holds a static lock while it opens the file, rotates it and appends. When the next
 * line would bring the file to the MB limit, Print closes the file, deletes the oldest renamed
 * copy through DeleteOldLogFile, renames the current file with a timestamp and reopens a fresh
 * one. Errors are sent to Trace and never reach callers.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HttpReceiveService
{
    //==========================================================
    // Task管理クラス
    //==========================================================
    class TaskManageClass : IDisposable
    {
        /// <summary>
        /// After Dispose the cts property returns null, so callers must read the token before
        /// disposal or check for null.
        /// </summary>
        CancellationTokenSource _cts = new CancellationTokenSource();

        Task _t=null;
        DateTime _create = DateTime.UtcNow;

        public object _o = null;
        public TaskManageClass(object obj = null)
        {
            // The field initializer already set a UTC time; this constructor value is the one
            // create returns.
            _create = DateTime.UtcNow;
            _o = obj;
        }
        // IDisposableの実装
        public void Dispose()
        {
            // Each disposal step has its own catch, so a failure disposing the token source does
            // not stop the task step.
            try
            {
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
            }
            catch (Exception)
            { }

            try
            {
                if (_t != null)
                {
                    // The field is cleared before Task.Dispose runs. That call throws for a task
                    // that has not finished; the exception is discarded here and the task is
                    // simply released.
                    Task task = _t;
                    _t = null;
                    task.Dispose();
                }
            }
            catch (Exception)
            { }

            _o = null;
        }

        /// <summary>
        /// Write-only: nothing in this class reads the task except Dispose.
        /// </summary>
        public Task t
        {
            set
            {
                _t = value;
            }
        }
        public CancellationTokenSource cts
        {
            get
            {
                return _cts;
            }
        }
        public DateTime create
        {
            get
            {
                return _create;
            }
        }
        public object o
        {
            get
            {
                return _o;
            }
        }



    }

    //==========================================================
    // アクセスログ管理クラス
    //==========================================================
    public sealed class AccessLog
    {
        /// <summary>
        /// Guards the stream, the size counter and the file names, which all writers share through
        /// static state.
        /// </summary>
        static private object _lock = new object();

        static private System.IO.StreamWriter _logStream = null;    // ログファイルストリーム
        /// <summary>
        /// Bytes in the current file as this class counts them: seeded from the file length when
        /// opened, then increased by each line's estimate.
        /// </summary>
        static private long _fileSize = 0;                          // 現在のファイルサイズ
        static private int _CrLfLen = 0;                            // CRLF長

        static private bool _enableLogOut = false;                  // ログ出力許可フラグ
        /// <summary>
        /// Compared in whole megabytes after integer division, so the limit is reached only when
        /// the total crosses a full MB boundary.
        /// </summary>
        static private int _eachFileSize = 0;                       // ファイルの最大サイズ(MB)
        static private int _maxRecentLogCnt = 0;                    // 履歴ファイル数

        static private string _logPathName = String.Empty;                  // ログファイル保存場所
        static private string _logFileName = "access_log";                  // ログファイル名
        static private string _logFileExt = "log";                          // ログファイル拡張子
        static private string _logPathFileName = String.Empty;              // カレントログファイル名
        /// <summary>
        /// Keeps a literal {0} placeholder that the rename step later fills with a timestamp.
        /// </summary>
        static private string _logRenameFileForm = String.Empty;            // 退避ファイル名形式

        // ログ出力許可フラグ
        static public bool EnableOutput
        {
            set
            {
                _enableLogOut = value;
            }
        }
        // ファイルの最大サイズ(MB)
        static public int EachFileSize
        {
            set
            {
                _eachFileSize = value;
            }
        }
        // 履歴ファイル数
        static public int MaxRecentLogCnt
        {
            set
            {
                _maxRecentLogCnt = value;
            }
        }
        // ログファイル保存場所
        static public string LogPathName
        {
            set
            {
                _logPathName = value;
            }
        }

        //-----------------------------------------------------
        // 出力
        //-----------------------------------------------------
        static public void PrintHttp(
            string client,      // クライアントIP
            string method,      // メソッド
            string path,        // PATH
            string httpver,     // HTTPバージョン
            string respstatus,  // レスポンスステータス
            string useragent,   // ユーザエージェント
            string resultcode)  // 結果コード
        {
            try
            {
                // NULLを編集
                if (client == null)
                {
                    client = String.Empty;
                }
                if (method == null)
                {
                    method = String.Empty;
                }
                if (path == null)
                {
                    path = String.Empty;
                }
                if (httpver == null)
                {
                    httpver = String.Empty;
                }
                if (respstatus == null)
                {
                    respstatus = String.Empty;
                }
                if (useragent == null)
                {
                    useragent = String.Empty;
                }
                if (String.IsNullOrWhiteSpace(resultcode))
                {
                    // A null or whitespace result code becomes five commas, so the last quoted
                    // field is never empty.
                    resultcode = ",,,,,";
                }

                // ログ出力
                Print(String.Format("{0}-\"{1}\"-{2} \"{3} {4} {5}\" \"{6}\" \"{7}\" \"{8}\"", 
                    "HTTP", 
                    client,
                    DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                    method, path, httpver,
                    respstatus, useragent, resultcode));
            }
            catch (Exception ex)
            {
                // Formatting or writing errors are only traced; the caller always returns
                // normally.
                Trace.Write(ex.ToString());
            }

        }

        //-----------------------------------------------------
        // 出力
        //-----------------------------------------------------
        static public void PrintTcp(
            string client,      // クライアントIP
            string log)         // 情報
        {
            try
            {
                // NULLを編集
                if (client == null)
                {
                    client = String.Empty;
                }
                if (log == null)
                {
                    log = String.Empty;
                }

                // ログ出力
                Print(String.Format("{0}-\"{1}\"-{2} \"{3}\"",
                    "TCP",
                    client,
                    DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                    log));
            }
            catch (Exception ex)
            {
                Trace.Write(ex.ToString());
            }
        }

        // ログ出力
        static private void Print(string logText)
        {
            // The flag is read outside the lock, so changing it affects only calls that start
            // afterwards.
            if (!_enableLogOut)
            {
                // ログ出力対象外
                return;
            }

            try
            {
                lock (_lock)
                {
                    // Names and the stream are set up only while no stream is open. A changed
                    // LogPathName therefore takes effect only on a reopen. If LogPathName is still
                    // empty, CreateDirectory throws; the exception is traced, the stream stays
                    // null and the next call tries again.
                    if (_logStream == null)
                    {
                        // カレントファイル名
                        _logPathFileName = String.Format("{0}\\{1}.{2}", _logPathName, _logFileName, _logFileExt);

                        // 退避ファイル名形式
                        _logRenameFileForm = String.Format("{0}\\{1}_{2}.{3}", _logPathName, _logFileName, @"{0}", _logFileExt);

                        // ログ出力フォルダの有無を確認し、無ければ作る。
                        System.IO.Directory.CreateDirectory(_logPathName);

                        // ファイルを開く
                        _logStream = System.IO.File.AppendText(_logPathFileName);

                        // サイズ取得
                        System.IO.FileInfo fileinfo = new System.IO.FileInfo(_logPathFileName);
                        // AppendText continues an existing file, so counting starts from its
                        // current length.
                        _fileSize = fileinfo.Length;

                        // CRLFの長さを得る
                        _CrLfLen = _logStream.NewLine.Length;
                    }

                    // ログ出力予想サイズを計算
                    int byte_size = Encoding.UTF8.GetBytes(logText).Length + _CrLfLen;
                    // Example: with a limit of 10, a file of 10,485,700 bytes plus a 100-byte line
                    // gives 10,485,800 bytes, which is 10 after two divisions by 1024, so the file
                    // rotates first. A limit of 0 makes the test true for every line.
                    if (_eachFileSize <= (_fileSize + byte_size) / 1024 / 1024)
                    {
                        // オーバーライト防止
                        _fileSize = 0;

                        // 現在のファイルを閉じる
                        // The closed stream is dropped at once, so a failed rotation or reopen is
                        // retried by the next write instead of writing to a closed stream.
                        _logStream.Close();
                        _logStream = null;

                        // 古い履歴ファイルを削除
                        DeleteOldLogFile();

                        // 退避ファイル名変更
                        for (int j = 0; j < 2; j++)
                        {
                            try
                            {
                                // The timestamp has one-second resolution, so two rotations in the
                                // same second give the same name. The second attempt rebuilds the
                                // name after the pause and gets a new one once the clock has moved
                                // on.
                                string logRenameFile = String.Format(_logRenameFileForm, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                                System.IO.FileInfo fileinfo = new System.IO.FileInfo(_logPathFileName);
                                fileinfo.MoveTo(logRenameFile);
                                break;
                            }
                            catch (Exception)
                            {
                                // The pause gives the clock and the file system time before the
                                // single retry.
                                System.Threading.Thread.Sleep(500);
                            }
                        }
                        // ファイルを開く
                        _logStream = System.IO.File.AppendText(_logPathFileName);
                    }

                    // ログ出力
                    _logStream.WriteLine(logText);

                    // ファイルサイズ更新
                    _fileSize += byte_size;

                    // フラッシュ
                    _logStream.Flush();
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex.ToString());
            }
        }

        // 古い履歴ファイルを削除
        static private void DeleteOldLogFile()
        {
            // Matches only the renamed copies, such as access_log_<timestamp>.log, and never the
            // current access_log.log.
            string mask = String.Format("{0}_*.{1}", _logFileName, _logFileExt);
            string[] files = System.IO.Directory.GetFiles(_logPathName, mask);
            // Only one file is deleted per rotation, so lowering MaxRecentLogCnt shrinks the set
            // one file at a time. With no copies there is nothing to delete, whatever the count.
            if (files.Length > 0 && _maxRecentLogCnt <= files.Length)
            {
                // All matches share one prefix and a fixed-width yyyy-MM-dd HH-mm-ss stamp, so the
                // first name after sorting is the oldest copy. Example: with MaxRecentLogCnt 3 and
                // three copies, one is deleted and the rename adds one, leaving three.
                System.Array.Sort(files);
                System.IO.File.Delete(files[0]);
            }
        }
    }
}
