/*
 * Drives the service class and its installer from outside. OnStart is invoked by reflection with
 * the console captured, installutil is run under mono, and HttpReceiverProc's private readers are
 * called against ExternalSettings.txt and a registry value. The licence manager used here never
 * validates, so a start is expected to end by itself. The tests that change the registry value or
 * move the settings file restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CertificateTool.AsEKC;
using Microsoft.Win32;
using Xunit;

namespace HttpReceiveService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartEndsAtTheLicenceAndStopsTheService()
        {
            var service = new Service();
            var console = Console.Out;
            var output = new StringWriter();
            // Synchronized, because the service writes from its own threads while this thread
            // polls the text.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // OnStart is not public, so it is invoked by reflection with an empty argument
                // array.
                typeof(Service).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
                // Waits up to 10 s (100 × 100 ms) for the service to report that it stopped.
                for (int i = 0; i < 100 && !output.ToString().Contains("Stop HttpReceiveService"); i++)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // The console is restored even when the wait throws, so later tests still print
                // normally.
                Console.SetOut(console);
            }

            Assert.Contains("License is invalid. End service.", output.ToString());
            Assert.Contains("Stop HttpReceiveService", output.ToString());
            // After the stop, the proc's server field is left null.
            Assert.Null(TestSupport.Member(TestSupport.Member(service, "_proc"), "_httpserver"));
        }

        [Fact]
        public void InstallUtilRunsTheProjectInstaller()
        {
            // InstallUtil checks the exit code; the output names the installer hooks that ran.
            Assert.Contains("M: OnCommitted", InstallUtil("HttpReceiveService.exe"));
            Assert.Contains("M: OnAfterUninstall", InstallUtil("/uninstall HttpReceiveService.exe"));
        }

        [Fact]
        public void SettingsAndCertificatePasswordAreRead()
        {
            var proc = new HttpReceiverProc(null);
            // The values checked below come from ExternalSettings.txt beside the test assembly.
            Assert.True((bool)TestSupport.Call(proc, "getSetting"));
            var setting = TestSupport.Member(proc, "_setting");
            Assert.Equal(true, TestSupport.Member(setting, "EnableExternalConnection"));
            Assert.Equal(8080, TestSupport.Member(setting, "Port"));
            Assert.Equal(false, TestSupport.Member(setting, "SecureEnable"));
            Assert.Equal(HttpReceiver.AuthenticationTypes.Digest, TestSupport.Member(setting, "AuthenticationType"));
            Assert.Equal("password", ((Dictionary<string, string>)TestSupport.Member(setting, "UsernameAndPassword"))["admin"]);
            Assert.Equal(true, TestSupport.Member(setting, "AccessLogOut"));
            Assert.Equal(10, TestSupport.Member(setting, "AccessLogSize"));
            Assert.Equal(5, TestSupport.Member(setting, "AccessLogFileNumber"));

            // The registry value holds the password encrypted with the key library's key and
            // Base64-encoded, the form that TdesConverter.Decode reads.
            SetPassword(Encrypt("test-password"));
            try
            {
                Assert.True((bool)TestSupport.Call(proc, "getCertInfo"));
                Assert.Equal("test-password", TestSupport.Member(setting, "CertFilePassword"));
                // The certificate path is expected to end in a fixed folder and file name.
                Assert.EndsWith(@"\Lorvolin\ASM300\cert\ase333.pfx", (string)TestSupport.Member(setting, "CertFilePath"));
            }
            finally
            {
                SetPassword(null);
            }
            // No value: read, with no password, which ends the service.
            Assert.True((bool)TestSupport.Call(proc, "getCertInfo"));
            Assert.Null(TestSupport.Member(setting, "CertFilePassword"));
        }

        [Fact]
        public void FailedReadsAreReportedForARetry()
        {
            var proc = new HttpReceiverProc(null);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalSettings.txt");
            // With the settings file moved aside, reading it throws, which getSetting reports as
            // false.
            File.Move(file, file + ".moved");
            try
            {
                Assert.False((bool)TestSupport.Call(proc, "getSetting"));
            }
            finally
            {
                File.Move(file + ".moved", file);
            }

            // A value that does not decode makes getCertInfo report false.
            SetPassword("not a TripleDES value");
            try
            {
                Assert.False((bool)TestSupport.Call(proc, "getCertInfo"));
            }
            finally
            {
                SetPassword(null);
            }
        }

        private static string InstallUtil(string arguments)
        {
            // Runs mono's installutil in the test output folder, where HttpReceiveService.exe
            // lies.
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static void SetPassword(string value)
        {
            // CreateSubKey opens the key, creating it if missing; a null value deletes the
            // password value without throwing if it is absent, so clearing twice is harmless.
            using (var key = Registry.LocalMachine.CreateSubKey(HttpReceiverProc._regKey))
            {
                if (value == null)
                {
                    key.DeleteValue(HttpReceiverProc._regNamePfx, false);
                }
                else
                {
                    key.SetValue(HttpReceiverProc._regNamePfx, value);
                }
            }
        }

        private static string Encrypt(string password)
        {
            using (var tdes = TripleDES.Create())
            {
                tdes.Key = Encoding.ASCII.GetBytes(AsEKManager.getAsEK());
                // ECB with TripleDES's default PKCS7 padding, matching the mode and padding that
                // Decode sets.
                tdes.Mode = CipherMode.ECB;
                byte[] data = Encoding.UTF8.GetBytes(password);
                return Convert.ToBase64String(tdes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
