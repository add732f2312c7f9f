/*
 * Helpers shared by the receiver tests. The static constructor points the static AccessLog at a
 * new temporary folder; StartReceiver builds and starts a receiver on a free port; Send and Get
 * write raw HTTP and read until the receiver closes; DigestHeader and BasicHeader build client
 * credentials; Call and Member read private state by reflection. GuiStandInProcess runs the IPC
 * target as a child process for as long as a test class uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The receivers share the static access log, the IPC channel and the GUI stand-in's port name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpReceiveService.Tests
{
    static class TestSupport
    {
        /// <summary>
        /// A Guid in the folder name gives each run its own log folder.
        /// </summary>
        public static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "HttpReceiveServiceTests-" + Guid.NewGuid().ToString("N"));

        static TestSupport()
        {
            // The access log opens its file on the first write and keeps that folder from then on.
            AccessLog.LogPathName = LogFolder;
            AccessLog.EnableOutput = true;
            AccessLog.EachFileSize = 10;
            AccessLog.MaxRecentLogCnt = 5;
        }

        /// <summary>
        /// A receiver set up as HttpReceiverProc.startHttpServer sets it up, on a free port of
        /// 127.0.0.1, with the one user admin / password.
        /// </summary>
        public static HttpReceiver StartReceiver(HttpReceiver.AuthenticationTypes authentication, bool secure = false)
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // receiver can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var receiver = new HttpReceiver(null);
            receiver.LocalAddress = IPAddress.Loopback;
            receiver.Port = port;
            receiver.SecureEnable = secure;
            receiver.AuthenticationType = authentication;
            // Every receiver gets the same single user, so the credential helpers below can fix
            // the user name.
            receiver.UsernameAndPasswordSetNewDictionary(new Dictionary<string, string> { { "admin", "password" } });
            receiver.CertFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx");
            receiver.CertFilePassword = "test-password";
            receiver.Start();
            return receiver;
        }

        public static string Send(HttpReceiver receiver, string request)
        {
            using (var client = new TcpClient("127.0.0.1", receiver.Port))
            {
                var stream = client.GetStream();
                // A 10 s read timeout makes a receiver that never closes fail the test with an
                // exception instead of hanging it.
                stream.ReadTimeout = 10000;
                var bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the receiver closes, so a request that gets no
                // answer yields an empty string.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static string Get(HttpReceiver receiver, string path, params string[] headers)
        {
            // Each header gets CRLF and a blank line ends the block: Get(r, "/", "X: y") sends
            // "GET / HTTP/1.1\r\nX: y\r\n\r\n".
            return Send(receiver, "GET " + path + " HTTP/1.1\r\n" + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n");
        }

        /// <summary>
        /// The Digest Authorization header that a client computes for the challenge's nonce.
        /// </summary>
        public static string DigestHeader(string challenge, string path, string nc, string password = "password")
        {
            // The first nonce="..." in the text is used, so either a whole 401 answer or a bare
            // nonce fragment works as the challenge.
            string nonce = Regex.Match(challenge, "nonce=\"([^\"]+)\"").Groups[1].Value;
            // HA1 hashes user, realm and password, HA2 hashes method and path, and the response
            // hashes both with the nonce, nc, a fixed cnonce and qop auth.
            string ha1 = Md5("admin:WV-ASM300:" + password);
            string ha2 = Md5("GET:" + path);
            string response = Md5(ha1 + ":" + nonce + ":" + nc + ":0a4f113b:auth:" + ha2);
            return "Authorization: Digest username=\"admin\", realm=\"WV-ASM300\", nonce=\"" + nonce + "\", uri=\"" + path +
                "\", algorithm=MD5, qop=auth, nc=" + nc + ", cnonce=\"0a4f113b\", response=\"" + response + "\"";
        }

        public static string BasicHeader(string user, string password)
        {
            return "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                // Lowercase hex, two digits a byte, 32 characters in all.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public static string[] LogLines()
        {
            // Shared read, write and delete access lets the file be read while the access log
            // holds it open and may rotate it.
            using (var stream = new FileStream(Path.Combine(LogFolder, "access_log.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Splitting on '\n' with RemoveEmptyEntries drops the empty piece after the final
                // newline.
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static object Call(object target, string method)
        {
            // Only non-public instance methods taking no arguments can be called this way.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
        }

        public static object Member(object target, string name)
        {
            // A non-public instance field is looked up first; failing that, a public property of
            // the same name is read.
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return field != null ? field.GetValue(target) : target.GetType().GetProperty(name).GetValue(target);
        }
    }

    /// <summary>
    /// The GUI stand-in program, started as its own process for the tests of a class.
    /// </summary>
    public sealed class GuiStandInProcess : IDisposable
    {
        private readonly Process _process;

        public GuiStandInProcess()
        {
            _process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GuiStandIn.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the program prints its ready line, after its channel and object are
            // registered, so no test sends before the IPC server listens.
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Waits for the exit after the kill, so the process is gone before another class
            // starts its own on the same channel name.
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
