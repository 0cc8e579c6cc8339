// Stand-in for the device's \WINDOWS\Ping.exe, which ConnectionManager.IsConnected runs as
// "Ping.exe ADDRESS -n 1 -w MS". ADDRESS is a URL: this tries a TCP connection to its host and
// port (80 when it names none) within MS milliseconds and prints a reply line on success, or a
// timeout with error 11010, which IsConnected reads as "not connected".
using System;
using System.Net.Sockets;

namespace Ping
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			int timeoutMs = 4000;
			for (int i = 1; i + 1 < args.Length; i++)
			{
				if (args[i] == "-w")
					timeoutMs = int.Parse(args[i + 1]);
			}

			Uri address;
			if (!Uri.TryCreate(args[0], UriKind.Absolute, out address) || address.Host.Length == 0)
				address = new Uri("http://" + args[0]);

			using (TcpClient client = new TcpClient())
			{
				try
				{
					if (client.ConnectAsync(address.Host, address.Port).Wait(timeoutMs))
					{
						Console.WriteLine("Reply from {0}:{1}", address.Host, address.Port);
						return 0;
					}
				}
				catch (AggregateException)
				{
				}
			}
			Console.WriteLine("Request timed out. error 11010");
			return 1;
		}
	}
}
