// Stand-in for the field computer application (zulu.exe on Viper Pro), the third party of the
// message queues. Run with no arguments, it holds TmPmToFcQueue open for reading and prints every
// message it receives until it is stopped. Run as
//   FieldComputer.exe tm|pm NUMBER [TEXT]
// it sends NUMBER (decimal, or hex with 0x) and TEXT as a CustomMessage to TransportManager
// (PmFcToTmQueue) or PackageManager (TmFcToPmQueue) and ends.
using System;
using System.Globalization;
using System.MessagingCE;
using MessageQueueCustomMessage;

namespace FieldComputer
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			bool createdNew;
			if (args.Length == 0)
			{
				P2PMessageQueue incoming = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out createdNew);
				Console.WriteLine("Field computer reading TmPmToFcQueue");
				while (true)
				{
					CustomMessage message = new CustomMessage();
					if (incoming.Receive(message, 1000) == ReadWriteResult.Success)
					{
						message.DeSerialize();
						Console.WriteLine("Received 0x{0:X4} ({0}): {1}", message.MessageNumber, message.Message);
					}
				}
			}

			string queueName = args[0] == "tm" ? "PmFcToTmQueue" : args[0] == "pm" ? "TmFcToPmQueue" : null;
			if (queueName == null || args.Length < 2)
			{
				Console.WriteLine("usage: FieldComputer.exe [tm|pm NUMBER [TEXT]]");
				return 2;
			}
			CustomMessage outgoing = new CustomMessage();
			outgoing.MessageNumber = args[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? uint.Parse(args[1].Substring(2), NumberStyles.HexNumber)
				: uint.Parse(args[1]);
			outgoing.Message = args.Length > 2 ? args[2] : "";
			outgoing.Serialize();

			P2PMessageQueue queue = new P2PMessageQueue(false, queueName, 1024, 10, out createdNew);
			if (queue.CurrentReaders == 0)
				Console.WriteLine("{0} has no reader", queueName);
			ReadWriteResult result = queue.Send(outgoing, 1000);
			Console.WriteLine("Sent 0x{0:X4} ({0}) to {1}: {2}", outgoing.MessageNumber, queueName, result);
			queue.Close();
			return result == ReadWriteResult.Success ? 0 : 1;
		}
	}
}
