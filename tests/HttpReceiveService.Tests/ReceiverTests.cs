/*
 * Checks the receiver's request rules, limits and background tasks with no GUI program running.
 * Each test starts a receiver on a free loopback port, drives it over raw TCP or TLS, and reads
 * the answer or the access log. Some tests reach private state by reflection: the session list, to
 * wait until it is full, and the nonce table, to age its entries. The access log test changes the
 * static AccessLog limits and restores the values that TestSupport sets, because the other tests
 * share them.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Xunit;

namespace HttpReceiveService.Tests
{
    public class ReceiverTests
    {
        [Fact]
        public void RequestRules()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            try
            {
                // Only GET is served, so POST gets 501.
                Assert.StartsWith("HTTP/1.1 501 Not Implemented", TestSupport.Send(receiver, "POST / HTTP/1.1\r\n\r\n"));
                // Only HTTP/1.1 is accepted, so a 1.0 request gets 505.
                Assert.StartsWith("HTTP/1.1 505 HTTP Version not supported", TestSupport.Send(receiver, "GET / HTTP/1.0\r\n\r\n"));
                // A path of 1025 characters, a slash and 1024 letters, is too long and gets 414.
                Assert.StartsWith("HTTP/1.1 414 URI Too Long", TestSupport.Get(receiver, "/" + new string('a', 1024)));
                // A single header line of over 4100 characters gets 400.
                Assert.StartsWith("HTTP/1.1 400 Bad Request", TestSupport.Get(receiver, "/", "X-Long: " + new string('a', 4100)));
                // A bad request line gets no answer, only a TCP line in the access log.
                Assert.Equal(string.Empty, TestSupport.Send(receiver, "GET /\r\n\r\n"));
                // A TCP line holds the client's address and port, a 17-digit time stamp and then
                // the reason.
                Assert.Matches("^TCP-\"127.0.0.1:\\d+\"-\\d{17} \"HTTP header not found.\"$", TestSupport.LogLines().Last());
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void NinthSessionGets503()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            // Each of the eight connections sends only a request line and no blank line, so none
            // of their requests ever completes.
            var sessions = Enumerable.Range(0, 8).Select(i => new TcpClient("127.0.0.1", receiver.Port)).ToList();
            var writers = sessions.Select(c => new StreamWriter(c.GetStream()) { AutoFlush = true }).ToList();
            writers.ForEach(w => w.Write("GET / HTTP/1.1\r\n"));
            // The eight sessions stay open with a header line each half second (within the 2 s
            // read timeout) while Mono's thread pool takes them up one by one.
            bool done = false;
            // Keeps adding header lines so the open requests never end and never time out.
            var keeper = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    writers.ForEach(w => w.Write("X-A: b\r\n"));
                    Thread.Sleep(500);
                }
            });
            keeper.Start();
            try
            {
                // The receiver's private session list; the loop waits up to 30 s (300 × 100 ms)
                // for it to hold eight before the ninth request is sent.
                var taken = (ICollection)TestSupport.Member(receiver, "_recvTaskList");
                for (int i = 0; i < 300 && taken.Count < 8; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.StartsWith("HTTP/1.1 503 Service Unavailable", TestSupport.Get(receiver, "/"));
            }
            finally
            {
                // The keeper is stopped and joined before the clients close, so it never writes to
                // a closed stream.
                Volatile.Write(ref done, true);
                keeper.Join();
                sessions.ForEach(c => c.Close());
                receiver.Stop();
            }
        }

        [Fact]
        public void DigestChallengeAndLockoutAfterTenFailures()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.Digest);
            try
            {
                string challenge = TestSupport.Get(receiver, "/cgi-bin/asmform.cgi");
                Assert.StartsWith("HTTP/1.1 401 Unauthorized", challenge);
                // The challenge carries a 32 hex digit nonce, stale false, MD5 and qop auth.
                Assert.Matches("WWW-Authenticate: Digest realm=\"WV-ASM300\", nonce=\"[0-9A-Fa-f]{32}\", stale=\"false\", algorithm=MD5, qop=\"auth\"", challenge);

                // A right response to a nonce the receiver does not hold: stale, with a new nonce.
                string unknown = TestSupport.DigestHeader("nonce=\"0123456789abcdef0123456789abcdef\"", "/cgi-bin/asmform.cgi", "00000001");
                string stale = TestSupport.Get(receiver, "/cgi-bin/asmform.cgi", unknown);
                Assert.StartsWith("HTTP/1.1 401 Unauthorized", stale);
                Assert.Contains("stale=\"true\"", stale);
                // The nonce that was sent is not echoed back in the new challenge.
                Assert.DoesNotContain("0123456789abcdef0123456789abcdef", stale);

                // Nonces idle past three minutes leave the table when the next challenge is made.
                var table = (IDictionary)TestSupport.Member(receiver, "_digestAuthInfo");
                // Ages both nonces held so far, the first challenge's and the stale answer's;
                // making the next challenge removes them, so only the new nonce is left.
                foreach (HttpReceiver.ClsDigestAuthInfo info in table.Values)
                    info.lastaccess = DateTime.UtcNow.AddMinutes(-3);
                challenge = TestSupport.Get(receiver, "/cgi-bin/asmform.cgi");
                Assert.Single(table);

                // That was the first failure in a row; nine more, then even the right one gets 403.
                for (int i = 0; i < 9; i++)
                {
                    // A wrong password on the current nonce is answered with 401 and counts as a
                    // failure.
                    string wrong = TestSupport.Get(receiver, "/cgi-bin/asmform.cgi", TestSupport.DigestHeader(challenge, "/cgi-bin/asmform.cgi", "00000001", "wrong"));
                    Assert.StartsWith("HTTP/1.1 401 Unauthorized", wrong);
                }
                string right = TestSupport.DigestHeader(challenge, "/cgi-bin/asmform.cgi", "00000001");
                // After ten failures in a row, even a right response gets 403 rather than 401.
                Assert.StartsWith("HTTP/1.1 403 Forbidden", TestSupport.Get(receiver, "/cgi-bin/asmform.cgi", right));
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void UnreachableGuiGets500()
        {
            // This class takes no GuiStandInProcess fixture, so nothing listens on the IPC channel
            // and forwarding the command fails with 500.
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            try
            {
                Assert.StartsWith("HTTP/1.1 500 Internal Server Error", TestSupport.Get(receiver, "/cgi-bin/asmform.cgi?MSG=Global"));
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void HttpsAnswersOverTls12()
        {
            // secure: true makes the receiver use server.pfx with the test password that
            // StartReceiver sets.
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None, secure: true);
            try
            {
                byte[] request = Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\n\r\n");
                using (var client = new TcpClient("127.0.0.1", receiver.Port))
                using (var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
                {
                    // Only TLS 1.2 is offered, and the next line checks that it was the protocol
                    // negotiated.
                    ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                    Assert.Equal(SslProtocols.Tls12, ssl.SslProtocol);
                    // A request that comes a while after the handshake, as over a slower link.
                    Thread.Sleep(300);
                    ssl.Write(request, 0, request.Length);
                    // ReadToEnd returns when the receiver closes the connection after its answer.
                    Assert.StartsWith("HTTP/1.1 501 Not Implemented", new StreamReader(ssl).ReadToEnd());
                }
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void AccessLogHttpLineAndRotation()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            try
            {
                TestSupport.Send(receiver, "HEAD /x HTTP/1.0\r\n\r\n");
                // An HTTP line holds the request line, the status, the User-Agent (empty here) and
                // the six results, all empty, joined by five commas.
                Assert.Matches("^HTTP-\"127.0.0.1:\\d+\"-\\d{17} \"HEAD /x HTTP/1.0\" \"505 HTTP Version not supported\" \"\" \",,,,,\"$", TestSupport.LogLines().Last());
            }
            finally
            {
                receiver.Stop();
            }

            // Size 0 rotates on every line; copies are named by the second, so the lines are a
            // second apart. Past two copies the oldest is deleted.
            AccessLog.EachFileSize = 0;
            AccessLog.MaxRecentLogCnt = 2;
            try
            {
                // Trace: "first" moves the old file, with the HEAD line, to copy A; "second" moves
                // "first" to copy B; "third" moves "second" to copy C and deletes A, leaving B and
                // C.
                foreach (var line in new[] { "first", "second", "third" })
                {
                    Thread.Sleep(1100);
                    AccessLog.PrintTcp("client", line);
                }
                // The copy names sort in time order, so copies[0] is the older of the two copies
                // left.
                var copies = Directory.GetFiles(TestSupport.LogFolder, "access_log_*.log").OrderBy(f => f).Select(File.ReadAllText).ToArray();
                Assert.Equal(2, copies.Length);
                Assert.Contains("\"first\"", copies[0]);
                Assert.Contains("\"second\"", copies[1]);
                Assert.Contains("\"third\"", TestSupport.LogLines().Single());

                // A count of 0 with no copies left still moves the current file aside for the line.
                Array.ForEach(Directory.GetFiles(TestSupport.LogFolder, "access_log_*.log"), File.Delete);
                AccessLog.MaxRecentLogCnt = 0;
                // The current file holds "third"; after it is moved aside, "fourth" is alone in
                // access_log.log.
                AccessLog.PrintTcp("client", "fourth");
                Assert.Contains("\"fourth\"", TestSupport.LogLines().Single());
            }
            finally
            {
                // Restores the limits that the TestSupport constructor sets.
                AccessLog.EachFileSize = 10;
                AccessLog.MaxRecentLogCnt = 5;
            }
        }

        [Fact]
        public void WatchdogCutsSessionsOlderThanAMinute()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            try
            {
                using (var client = new TcpClient("127.0.0.1", receiver.Port))
                {
                    // Timing starts before the request line, so the measured time covers the whole
                    // session.
                    var started = DateTime.UtcNow;
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    writer.Write("GET / HTTP/1.1\r\n");
                    // Each header line comes within the 2 s read timeout, so only the watchdog
                    // ends the session.
                    while (!client.Client.Poll(1500000, SelectMode.SelectRead) && DateTime.UtcNow - started < TimeSpan.FromSeconds(90))
                    {
                        // Poll waits 1.5 s for the connection to close; while it stays open,
                        // another header line keeps the request going.
                        writer.Write("X-A: b\r\n");
                    }
                    // The watchdog is expected to cut the session between 60 and 75 s after it
                    // began.
                    Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 60, 75);
                    // The session is closed with no data waiting: the cut gets no answer.
                    Assert.Equal(0, client.Client.Available);
                }
            }
            finally
            {
                receiver.Stop();
            }
        }
    }
}
