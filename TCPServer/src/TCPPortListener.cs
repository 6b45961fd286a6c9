/*
 * Binds a TCP listener on every local address to the port given as the sole argument, holds it
 * open ten seconds without accepting connections, then stops it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TCPServer
{
	class TCPPortListener
	{
		public static void Main(string[] args)
		{
			// Any other argument count exits before printing anything.
			if(args.Length != 1)
				return;

			Console.WriteLine("指定したTCPポート番号で待機します。[ESC]キーで終了します。");

			try
			{
				int iPort = 0;
				
				if(Int32.TryParse(args[0],out iPort))
				{
					
					// A number outside 0 to 65535 parses but makes this constructor throw, which
					// the catch below reports.
					TcpListener TcpL = new TcpListener(IPAddress.Any,iPort);
			
					TcpL.Start(); 
					
					Console.WriteLine();
					Console.WriteLine("ポート[{0}] のListenを開始しました....",iPort);
					Thread.Sleep(10000);
					
					TcpL.Stop(); 
					Console.WriteLine("Listenerを閉じました。");
				}
				else
				{
					Console.WriteLine("ポート番号がおかしいかも？");
				}
				Console.WriteLine();
			}
			catch(Exception ex)
			{
				Console.Write("エラー:" + ex.Message);
			}

		}
	}
}
