// Stand-in for the online port-check web service (portcheck.example/test.php), which can't be had here.
// Usage: PortCheckService <port>; PortChecker reaches it through http_proxy=http://127.0.0.1:<port>.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PortCheckService
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                var port = int.Parse(context.Request.QueryString["port"]);
                // Probes the port on the address the request came from, as the online service does.
                var address = context.Request.RemoteEndPoint.Address;
                string state;
                try
                {
                    using (var client = new TcpClient(address.AddressFamily))
                    {
                        client.Connect(address, port);
                    }
                    state = "opened";
                }
                catch (SocketException)
                {
                    state = "closed";
                }
                var body = Encoding.UTF8.GetBytes("Port " + port + " is " + state + ".");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
