// Stand-in for the Windows CE point-to-point message queues (System.MessagingCE), which exist only
// on the device. Only the members that TransportManager, PackageManager and CustomMessage call.
// A queue is one folder per name under the temp folder, shared by every process on the machine:
// a message is a file written whole and then renamed, read oldest first and removed. Each open
// queue leaves an entry in the folder's "open" list, so readers in live processes can be counted.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.MessagingCE
{
	public class Message
	{
		private byte[] messageBytes;

		public virtual byte[] MessageBytes
		{
			get { return messageBytes; }
			set { messageBytes = value; }
		}
	}

	public enum ReadWriteResult
	{
		Success,
		BufferOverflow,
		Disconnected,
		InvalidHandle,
		OutOfMemory,
		Timeout
	}

	public class P2PMessageQueue
	{
		private static long lastHandle;
		private static long lastMessage;
		private static readonly int processId = Process.GetCurrentProcess().Id;

		private readonly string queueName;
		private readonly string folder;
		private readonly string openEntry;
		private readonly int maxMessageLength;
		private readonly int maxMessages;
		private IntPtr handle;

		/// <summary>
		/// Raised from a background thread of a reading queue while messages wait.
		/// </summary>
		public event EventHandler DataOnQueueChanged;

		public P2PMessageQueue(bool forReading, string name, int maxMessageLength, int maxMessages, out bool createdNew)
		{
			queueName = name;
			this.maxMessageLength = maxMessageLength;
			this.maxMessages = maxMessages;
			folder = Path.Combine(Path.Combine(Path.GetTempPath(), "MessagingCE"), name);
			Directory.CreateDirectory(Path.Combine(folder, "open"));

			// A queue lives while some process holds it open: the first handle starts it empty.
			createdNew = OpenEntries().Length == 0;
			if (createdNew)
			{
				foreach (string old in Directory.GetFiles(folder))
					File.Delete(old);
			}

			handle = new IntPtr(Interlocked.Increment(ref lastHandle));
			openEntry = Path.Combine(Path.Combine(folder, "open"), string.Format("{0}.{1}.{2}", processId, handle, forReading ? "r" : "w"));
			File.WriteAllText(openEntry, "");

			if (forReading)
			{
				Thread watcher = new Thread(WatchQueue);
				watcher.IsBackground = true;
				watcher.Start();
			}
		}

		public IntPtr Handle
		{
			get { return handle; }
		}

		public string QueueName
		{
			get { return queueName; }
		}

		/// <summary>
		/// The number of reading queues of this name open in live processes.
		/// </summary>
		public int CurrentReaders
		{
			get
			{
				int readers = 0;
				foreach (string entry in OpenEntries())
				{
					if (entry.EndsWith(".r"))
						readers++;
				}
				return readers;
			}
		}

		public ReadWriteResult Send(Message message, int timeoutMs)
		{
			if (handle == IntPtr.Zero)
				return ReadWriteResult.InvalidHandle;
			byte[] bytes = message.MessageBytes;
			if (bytes.Length > maxMessageLength)
				return ReadWriteResult.BufferOverflow;

			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (WaitingMessages().Length >= maxMessages)
			{
				if (DateTime.UtcNow >= end)
					return ReadWriteResult.Timeout;
				Thread.Sleep(20);
			}

			string name = Path.Combine(folder, string.Format("{0:D19}-{1}-{2}", DateTime.UtcNow.Ticks, processId, Interlocked.Increment(ref lastMessage)));
			File.WriteAllBytes(name + ".tmp", bytes);
			File.Move(name + ".tmp", name + ".msg");
			return ReadWriteResult.Success;
		}

		public ReadWriteResult Receive(Message message, int timeoutMs)
		{
			if (handle == IntPtr.Zero)
				return ReadWriteResult.InvalidHandle;

			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (true)
			{
				foreach (string file in WaitingMessages())
				{
					// The rename takes the message; it fails when another reader took it first.
					string taken = Path.ChangeExtension(file, ".taken" + processId);
					try
					{
						File.Move(file, taken);
					}
					catch (IOException)
					{
						continue;
					}
					byte[] bytes = File.ReadAllBytes(taken);
					File.Delete(taken);
					message.MessageBytes = bytes;
					return ReadWriteResult.Success;
				}
				if (DateTime.UtcNow >= end)
					return ReadWriteResult.Timeout;
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Does not wait for the reading thread: the programs close their queues from inside the
		/// DataOnQueueChanged handler chain. The thread ends once it sees the zero handle.
		/// </summary>
		public void Close()
		{
			if (handle == IntPtr.Zero)
				return;
			handle = IntPtr.Zero;
			File.Delete(openEntry);
		}

		private void WatchQueue()
		{
			while (handle != IntPtr.Zero)
			{
				EventHandler handler = DataOnQueueChanged;
				if (handler != null && WaitingMessages().Length > 0)
					handler(this, EventArgs.Empty);
				Thread.Sleep(50);
			}
		}

		private string[] WaitingMessages()
		{
			string[] files = Directory.GetFiles(folder, "*.msg");
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}

		/// <summary>
		/// The open entries of live processes; entries left by ended processes are removed.
		/// </summary>
		private string[] OpenEntries()
		{
			string[] entries = Directory.GetFiles(Path.Combine(folder, "open"));
			int live = 0;
			foreach (string entry in entries)
			{
				int pid = int.Parse(Path.GetFileName(entry).Split('.')[0]);
				if (IsRunning(pid))
					entries[live++] = entry;
				else
					File.Delete(entry);
			}
			Array.Resize(ref entries, live);
			return entries;
		}

		private static bool IsRunning(int pid)
		{
			try
			{
				Process.GetProcessById(pid).Dispose();
				return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}
	}
}
