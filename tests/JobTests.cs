/*
 * Runs the built programs under mono as child processes and checks their console output, result
 * files and listening ports. Each test instance picks a free loopback port, starts
 * PortCheckService on it in the constructor, waits until it accepts connections and kills it in
 * Dispose. Start redirects both standard streams, closes input at once, and routes PortChecker's
 * HTTP requests to that service through http_proxy. Run blocks until the program's output ends and
 * returns it whole.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    // Runs the built programs as a user does, each test with its own port-check stand-in.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the port is fixed before the
        /// service starts and before Start builds http_proxy from it.
        /// </summary>
        readonly int servicePort = FreePort();
        readonly Process service;

        public JobTests()
        {
            service = Start("PortCheckService.exe", servicePort.ToString());
            WaitUntilAccepted(servicePort);
        }

        public void Dispose()
        {
            service.Kill();
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port; it is released before returning, so
        /// something else could take it before the test uses it.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Accepts(int port)
        {
            try
            {
                // Returns true only if a connection completes; a refused connection throws
                // SocketException and gives false.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static void WaitUntilAccepted(int port)
        {
            // Polls up to 50 times with 100 ms sleeps, about 5 seconds, and returns silently on
            // timeout, so callers still assert the port themselves.
            for (var i = 0; i < 50 && !Accepts(port); i++)
                Thread.Sleep(100);
        }

        Process Start(string exe, string args)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Mono writes TCPServer's Japanese messages as UTF-8 only under a UTF-8 locale.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            if (exe == "PortChecker.exe")
                info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + servicePort;
            var process = Process.Start(info);
            process.StandardInput.Close();
            return process;
        }

        string Run(string exe, string args)
        {
            // ReadToEnd returns only when the child closes its output, normally on exit.
            return Start(exe, args).StandardOutput.ReadToEnd();
        }

        [Fact]
        public void TCPServerListensOnThePort()
        {
            var port = FreePort();
            var server = Start("TCPServer.exe", port.ToString());
            WaitUntilAccepted(port);
            Assert.True(Accepts(port));
            // Killing first ends the output stream, so ReadToEnd gets what was printed before the
            // kill instead of blocking.
            server.Kill();
            Assert.Contains("ポート[" + port + "] のListenを開始しました....", server.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void TCPServerReportsBadArguments()
        {
            Assert.Contains("ポート番号がおかしいかも？", Run("TCPServer.exe", "abc"));
            Assert.Contains("エラー:", Run("TCPServer.exe", "70000"));
            Assert.Equal("", Run("TCPServer.exe", ""));
        }

        [Fact]
        public void PortCheckerWithoutArgumentsPrintsUsage()
        {
            Assert.Equal("USAGE : PortChecker <port> [host_name] [outputfile]", Run("PortChecker.exe", "").Trim());
        }

        [Fact]
        public void LocalCheckWritesTrueAndKillsTheHelper()
        {
            var port = FreePort();
            var file = Path.GetTempFileName();
            Run("PortChecker.exe", port + " 127.0.0.1 " + file);
            Assert.Equal("true", File.ReadAllText(file));
            Assert.False(Accepts(port));
        }

        [Fact]
        public void ClosedPortOnAHostWritesFalse()
        {
            var file = Path.GetTempFileName();
            Run("PortChecker.exe", FreePort() + " localhost " + file);
            Assert.Equal("false", File.ReadAllText(file));
        }

        [Fact]
        public void ConsoleModePrintsTheAnswerAndTheVerdict()
        {
            // The test opens no listener, so "opened" can only come from a listener on that port
            // while the service probes it.
            var output = Run("PortChecker.exe", FreePort().ToString());
            Assert.Contains("opened", output);
            Assert.Contains("True", output);
        }

        [Fact]
        public void UnresolvableHostPrintsTheErrorAndWritesNoFile()
        {
            // A fresh GUID name is certain not to exist yet, unlike GetTempFileName, which creates
            // the file.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.NotEqual("", Run("PortChecker.exe", FreePort() + " no-such-host.invalid " + file).Trim());
            Assert.False(File.Exists(file));
        }
    }
}
