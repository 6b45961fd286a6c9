/*
 * Checks whether a TCP port is reachable by asking a remote web page, optionally starting a local
 * helper server on that port first. Arguments give the port, then an optional host and output
 * file. When the host is the loopback literal, TCPServer.exe from the program's own folder is
 * started before the check and killed afterwards. The verdict is written to the file or printed to
 * the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PortChecker
{
    class Program
    {
        static void Main(string[] args)
        {
            int port;
            string serverHost;
            string outputFile;
            Process serverProcess = null;

            if (args.Length == 3)
            {
                port = int.Parse(args[0]);
                serverHost = args[1];
                outputFile = args[2];
            }
            else if (args.Length == 2)
            {
                port = Convert.ToInt32(args[0]);
                serverHost = args[1];
                outputFile = "";
            }
            else if (args.Length == 1)
            {
                port = Convert.ToInt32(args[0]);
                serverHost = "127.0.0.1";
                outputFile = "";
            }
            else
            {
                Console.WriteLine("USAGE : PortChecker <port> [host_name] [outputfile]");
                return;
            }

            // Only this exact string starts the helper; "localhost" does not.
            if (serverHost == "127.0.0.1")
            {
                var serverProcessPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\TCPServer.exe";

                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = serverProcessPath,
                    Arguments = port.ToString()
                };

                serverProcess = Process.Start(startInfo);
                // Gives the helper a moment to begin listening before the remote check runs.
                Thread.Sleep(100);
            }

            try
            {
                // A failed lookup prints the error and exits.
                var hostaddr = Dns.GetHostEntry(serverHost).AddressList[0];
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                string htmlCode = wc.DownloadString("http://portcheck.example/test.php?port="+port);
                Console.WriteLine(htmlCode);
                // True when the response text contains "opened" anywhere.
                var result = htmlCode.Contains("opened");
                if (outputFile != "")
                {
                    // Saved as lowercase "true" or "false".
                    File.WriteAllText(outputFile, result.ToString().ToLower());
                }
                else
                {
                    Console.WriteLine(result.ToString());
                    // Blocks until a line is entered, so the helper keeps running meanwhile.
                    Console.ReadLine();
                }
            }

            // Only a helper started above and still running is killed.
            if (serverProcess != null && !serverProcess.HasExited)
            {
                serverProcess.Kill();
            }
        }
    }
}
