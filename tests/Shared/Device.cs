// Helpers shared by the test projects: the prepared device folder that a test run works in (the
// current folder, as for the programs), the server stand-in, the other ends of the message queues,
// and the message pump for the forms. The programs' statics are shared, so tests run one at a time.
using System;
using System.Diagnostics;
using System.IO;
using System.MessagingCE;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LoggingFacilities;
using MessageQueueCustomMessage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Device
{
	public static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);
	public static readonly string Run = Path.Combine(Path.GetTempPath(), "device-tests");
	public static readonly string Folder = Path.Combine(Run, "device");
	public static readonly string ServerData = Path.Combine(Run, "server");
	public static readonly int Port = FreePort();
	private static Process server;

	static Device()
	{
		if (Directory.Exists(Run))
			Directory.Delete(Run, true);
		Prepare();
		Directory.SetCurrentDirectory(Folder);
		AppDomain.CurrentDomain.DomainUnload += delegate { StopServer(); };
		AppDomain.CurrentDomain.ProcessExit += delegate { StopServer(); };
	}

	/// <summary>
	/// A path under the device folder, such as "D:/Viper/MailBox/Inbox".
	/// </summary>
	public static string At(string devicePath)
	{
		return Path.Combine(Folder, devicePath);
	}

	/// <summary>
	/// Empties a folder of the device, such as "D:/Viper/MailBox/Outbox", and returns its path.
	/// </summary>
	public static string Empty(string devicePath)
	{
		string folder = At(devicePath);
		foreach (string file in Directory.GetFiles(folder))
			File.Delete(file);
		return folder;
	}

	public static void Prepare()
	{
		Process prepare = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}/stubs/device/prepare.sh\" \"{1}\" {2}", Top, Folder, Port)) { UseShellExecute = false });
		prepare.WaitForExit();
		Assert.Equal(0, prepare.ExitCode);
	}

	public static void StartServer()
	{
		if (server != null)
			return;
		ManualResetEvent ready = new ManualResetEvent(false);
		server = new Process();
		server.StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}/stubs/SellelinServer/bin/Debug/net48/SellelinServer.exe\" 127.0.0.1 {1} \"{2}\"", Top, Port, ServerData));
		server.StartInfo.UseShellExecute = false;
		server.StartInfo.RedirectStandardOutput = true;
		server.OutputDataReceived += delegate { ready.Set(); };
		server.Start();
		server.BeginOutputReadLine();
		Assert.True(ready.WaitOne(30000), "the server stand-in did not start");
	}

	public static void StopServer()
	{
		if (server == null)
			return;
		server.Kill();
		server.WaitForExit();
		server = null;
	}

	/// <summary>
	/// A device's folder on the server stand-in, such as its INBOX, made when missing.
	/// </summary>
	public static string ServerFolder(string deviceId, string name)
	{
		return Directory.CreateDirectory(Path.Combine(Path.Combine(ServerData, deviceId), name)).FullName;
	}

	private static string FindTop(string folder)
	{
		while (!File.Exists(Path.Combine(folder, "FieldPrograms.sln")))
			folder = Path.GetDirectoryName(folder.TrimEnd('/'));
		return folder;
	}

	private static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}

/// <summary>
/// One end of a message queue, as the field computer or another program holds it.
/// </summary>
internal sealed class Peer : IDisposable
{
	private readonly P2PMessageQueue queue;

	public Peer(bool forReading, string name)
	{
		bool createdNew;
		queue = new P2PMessageQueue(forReading, name, 1024, 10, out createdNew);
	}

	public int Readers
	{
		get { return queue.CurrentReaders; }
	}

	public void Send(uint number, string text)
	{
		CustomMessage message = new CustomMessage();
		message.MessageNumber = number;
		message.Message = text;
		message.Serialize();
		Assert.Equal(ReadWriteResult.Success, queue.Send(message, 1000));
	}

	/// <summary>
	/// Pumps the forms until a message comes; null when none came in time.
	/// </summary>
	public CustomMessage Receive(int timeoutMs = 20000)
	{
		CustomMessage received = null;
		Ui.Until(delegate
		{
			CustomMessage message = new CustomMessage();
			if (queue.Receive(message, 0) != ReadWriteResult.Success)
				return false;
			message.DeSerialize();
			received = message;
			return true;
		}, timeoutMs);
		return received;
	}

	/// <summary>
	/// The numbers received until none came for quietMs.
	/// </summary>
	public string ReceiveAll(int quietMs = 3000)
	{
		string numbers = "";
		for (CustomMessage message = Receive(quietMs); message != null; message = Receive(quietMs))
			numbers += string.Format("{0:X4} ", message.MessageNumber);
		return numbers.Trim();
	}

	public void Dispose()
	{
		queue.Close();
	}
}

internal static class Ui
{
	public static bool Until(Func<bool> done, int timeoutMs = 20000)
	{
		DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
		while (!done())
		{
			if (DateTime.UtcNow > end)
				return false;
			Application.DoEvents();
			Thread.Sleep(20);
		}
		return true;
	}

	public static object Field(object owner, string name)
	{
		return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}

	/// <summary>
	/// Clicks a button of the form through the handler that the form wired to it.
	/// </summary>
	public static void Click(Form form, string button)
	{
		typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field(form, button), new object[] { EventArgs.Empty });
	}

	public static string Display(Form form)
	{
		return ((TextBox)Field(form, "txtDisplay")).Text;
	}

	/// <summary>
	/// Closes the form as the program would; the program's log, which closing ends for good, is
	/// opened again for the next test's form.
	/// </summary>
	public static void Close(Form form)
	{
		if (!form.IsDisposed)
			form.Close();
		FieldInfo logFile = typeof(Log).GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static);
		if (logFile.GetValue(null) == null)
			logFile.SetValue(null, Activator.CreateInstance(typeof(Log).GetNestedType("LogFile", BindingFlags.NonPublic), true));
	}
}
