/*
 * Runs the receive path end to end against a GuiStandIn process, which xUnit starts once for this
 * class through IClassFixture and shares among its tests. Each test starts its own receiver on a
 * free loopback port, sends raw HTTP requests and checks the status line, the body that lists each
 * screen's result and the newest access log line. The remote object answers with one result per
 * MoniterId value, six in all, so every expected body and log field lists six results. Each
 * receiver is stopped in finally, so a failing assertion does not leave it listening.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HttpReceiveService.Tests
{
    public class ForwardingTests : IClassFixture<GuiStandInProcess>
    {
        /// <summary>
        /// The query carries a non-empty MSG value, so the remote object reports Succeeded for
        /// every screen.
        /// </summary>
        private const string Path = "/cgi-bin/asmform.cgi?MSG=Global.+%24H%3aMode";

        [Fact]
        public void CommandsGetEachScreensResult()
        {
            // With no authentication, a request needs no Authorization header to reach the GUI
            // program.
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.None);
            try
            {
                string ok = TestSupport.Get(receiver, Path, "User-Agent: tester");
                Assert.StartsWith("HTTP/1.1 200 OK", ok);
                // The Global screen's result comes first and unnamed, then ope and live1 to live4,
                // in MoniterId order; the number in parentheses is the ProcessingResult value, 0
                // for Succeeded and 1 for Failed.
                Assert.EndsWith("\nOK<br><br>Succeeded(0)<br><br>ope=Succeeded(0)<br><br>live1=Succeeded(0)<br><br>live2=Succeeded(0)<br><br>live3=Succeeded(0)<br><br>live4=Succeeded(0)<br>\n", ok);
                // The log line ends with the request line, the status, the User-Agent value and
                // the six results joined by commas.
                Assert.EndsWith(" \"GET " + Path + " HTTP/1.1\" \"200 OK\" \"tester\" \"Succeeded,Succeeded,Succeeded,Succeeded,Succeeded,Succeeded\"", TestSupport.LogLines().Last());

                // Without MSG every screen fails, yet the status stays 200; the error text echoes
                // the path, and the test expects it HTML-escaped in the body.
                string failed = TestSupport.Get(receiver, "/cgi-bin/asmform.cgi?A=<b>");
                Assert.StartsWith("HTTP/1.1 200 OK", failed);
                Assert.Contains("<br>live4=Failed(1)<br>No MSG in /cgi-bin/asmform.cgi?A=&lt;b&gt;<br>", failed);
                Assert.EndsWith("\"Failed,Failed,Failed,Failed,Failed,Failed\"", TestSupport.LogLines().Last());
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void DigestExchangeReachesTheGuiOnceForEachNc()
        {
            var receiver = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.Digest);
            try
            {
                // The first request has no credentials, so its answer is the 401 challenge whose
                // nonce the Digest headers below use.
                string challenge = TestSupport.Get(receiver, Path);
                string authorization = TestSupport.DigestHeader(challenge, Path, "00000001");
                Assert.StartsWith("HTTP/1.1 200 OK", TestSupport.Get(receiver, Path, authorization));
                // Sending the same header again, with the same nc, is refused; a new nc on the
                // same nonce is accepted again.
                Assert.StartsWith("HTTP/1.1 401 Unauthorized", TestSupport.Get(receiver, Path, authorization));
                Assert.StartsWith("HTTP/1.1 200 OK", TestSupport.Get(receiver, Path, TestSupport.DigestHeader(challenge, Path, "00000002")));
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void BasicModesCheckBasicCredentials()
        {
            var basic = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.Basic);
            var either = TestSupport.StartReceiver(HttpReceiver.AuthenticationTypes.DigestOrBasic);
            try
            {
                Assert.StartsWith("HTTP/1.1 200 OK", TestSupport.Get(basic, Path, TestSupport.BasicHeader("admin", "password")));
                string wrong = TestSupport.Get(basic, Path, TestSupport.BasicHeader("admin", "wrong"));
                Assert.StartsWith("HTTP/1.1 401 Unauthorized", wrong);
                // Under Basic alone the challenge offers only the Basic scheme, with no Digest
                // challenge beside it.
                Assert.Contains("\nWWW-Authenticate: Basic realm=WV-ASM300\n", wrong);
                Assert.DoesNotContain("Digest", wrong);
                // A new user table takes effect on the running receiver, and a password that holds
                // a colon must still match.
                basic.UsernameAndPasswordSetNewDictionary(new Dictionary<string, string> { { "admin", "pass:word" } });
                Assert.StartsWith("HTTP/1.1 200 OK", TestSupport.Get(basic, Path, TestSupport.BasicHeader("admin", "pass:word")));

                // DigestOrBasic also accepts Basic credentials.
                Assert.StartsWith("HTTP/1.1 200 OK", TestSupport.Get(either, Path, TestSupport.BasicHeader("admin", "password")));
            }
            finally
            {
                basic.Stop();
                either.Stop();
            }
        }
    }
}
