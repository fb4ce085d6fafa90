/*
 * Runs the launcher start.exe under mono as a separate process in a new temporary folder, then
 * checks what it did through files. Each started executable is expected to add a line to
 * clients.log, and the launcher writes start.log and crash.log. Lay copies in the launcher, its
 * JSON library, the chosen device libraries and a client binary renamed to the client name. Serve
 * optionally starts a python update server that reports a given version, and its port reaches the
 * launcher through http_proxy. Start blocks until the launcher exits. Clients polls, because
 * clients keep running after that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace tests {
    /// <summary>
    /// Runs mono start.exe in a new folder, with the stand-ins that tests.csproj builds beside this assembly.
    /// </summary>
    public class LauncherTests : IDisposable {

        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string[] dlls = { "libIEV957M1.so", "libIEQRM1.so" };
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private Process server;
        /// <summary>
        /// Without a Serve call this proxy is not expected to answer, which is the case
        /// UnreachableServerStartsTheClient tests.
        /// </summary>
        private string proxy = "http://127.0.0.1:1";

        private void Lay(string client, params string[] files) {
            foreach (string file in files.Concat(new[] { "start.exe", "Newtonsoft.Json.dll" })) {
                File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
            }
            // The rename makes the client log a line with the name the assertions expect.
            File.Copy(Path.Combine(bin, "client"), Path.Combine(dir, client + ".exe"));
        }

        private void Serve(string version) {
            server = Process.Start(new ProcessStartInfo("python3", "server.py 0 " + version + " installer.exe") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its port as the first line of standard output, and ReadLine blocks
            // until that line arrives.
            proxy = "http://127.0.0.1:" + server.StandardOutput.ReadLine();
        }

        private void Start() {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "start.exe") { WorkingDirectory = dir, UseShellExecute = false };
            psi.EnvironmentVariables["http_proxy"] = proxy;
            // If the launcher runs past 60 s the test fails, but the process is left running.
            Assert.True(Process.Start(psi).WaitForExit(60000));
        }

        private string Read(string file) {
            return File.Exists(Path.Combine(dir, file)) ? File.ReadAllText(Path.Combine(dir, file)) : "";
        }

        /// <summary>
        /// clients.log once it has the given number of lines, or after 10 s
        /// </summary>
        private string Clients(int lines) {
            // 100 polls of 100 ms give the 10 s limit. Counting '\n' counts lines because every
            // expected line ends with one.
            for (int i = 0; i < 100 && Read("clients.log").Count(c => c == '\n') < lines; i++) { Thread.Sleep(100); }
            return Read("clients.log");
        }

        public void Dispose() {
            server?.Kill();
            foreach (string name in new[] { "client_qrmaster", "client_tordenex", "client_agent" }) {
                foreach (Process p in Process.GetProcessesByName(name)) { p.Kill(); }
            }
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("client_qrmaster", "1.0.2.3")]
        [InlineData("client_tordenex", "1.0.1.4")]
        [InlineData("client_agent", "1.0.1.3")]
        public void UpToDateClientStarts(string client, string version) {
            Lay(client, dlls);
            Serve(version);
            Start();
            Assert.Equal(client + ".exe started\n", Clients(1));
        }

        [Fact]
        public void NewerVersionIsDownloadedAndStartedInsteadOfTheClient() {
            Lay("client_qrmaster", dlls);
            Serve("1.0.2.4");
            // The client is already running before the launcher starts. The test expects the
            // launcher to end it and start the download, saved under 32 hex digits.
            Process client = Process.Start(new ProcessStartInfo(Path.Combine(dir, "client_qrmaster.exe")) { WorkingDirectory = dir, UseShellExecute = false });
            Clients(1);
            Start();
            Assert.True(client.WaitForExit(5000));
            Assert.Matches("^client_qrmaster.exe started\n[0-9a-f]{32}.exe started\n$", Clients(2));
            Assert.Contains("exit start", Read("start.log"));

            // A second run must start the saved file again without downloading it, so "complete
            // download" appears only once.
            Start();
            Assert.Matches("^client_qrmaster.exe started\n([0-9a-f]{32}.exe started\n){2}$", Clients(3));
            Assert.Single(Regex.Matches(Read("start.log"), "complete download"));
        }

        [Fact]
        public void UnreachableServerStartsTheClient() {
            Lay("client_qrmaster", dlls);
            Start();
            Assert.Equal("client_qrmaster.exe started\n", Clients(1));
        }

        [Fact]
        public void MissingDeviceDllGoesToCrashLog() {
            // IEQRM1 is left out, so the launcher is expected to report it in crash.log and start
            // no client.
            Lay("client_qrmaster", "libIEV957M1.so");
            Start();
            Assert.Contains("IEQRM1.dll", Read("crash.log"));
            Assert.Equal("", Read("clients.log"));
        }

        [Fact]
        public void GetJsonGivesNullForAnAnswerThatIsNotJson() {
            Serve("1.0.2.4");
            Newtonsoft.Json.Linq.JObject jo = braronix.Common.GetJson(proxy + "/Home/WindowsClient/version");
            Assert.Equal("1.0.2.4", jo["new"]["version"].ToString());
            // The test expects the url that the version answer points to to return content that
            // GetJson cannot parse as an object.
            Assert.Null(braronix.Common.GetJson(jo["new"]["url"].ToString()));
        }
    }
}
