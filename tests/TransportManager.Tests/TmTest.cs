using System;
using System.IO;
using System.Xml;
using CompactFrameworkTransportManager;
using GalviVia;
using Xunit;

/// <summary>
/// A TransportManager started in the test device, with the server stand-in running, and closed
/// after the test.
/// </summary>
public abstract class TmTest : IDisposable
{
	protected readonly Form1 tm;

	protected TmTest()
	{
		Device.StartServer();
		tm = new Form1();
		tm.Show();
	}

	public void Dispose()
	{
		Ui.Close(tm);
		Device.StartServer();
	}

	protected string Display
	{
		get { return Ui.Display(tm); }
	}

	protected void Click(string button)
	{
		Ui.Click(tm, button);
	}

	protected string Register()
	{
		Click("btnRegister");
		Assert.NotNull(GlobalInfo.settings.DeviceID);
		return GlobalInfo.settings.DeviceID;
	}

	/// <summary>
	/// Empties a folder of the device, such as "D:/Viper/MailBox/Outbox", and returns its path.
	/// </summary>
	protected static string Empty(string devicePath)
	{
		string folder = Device.At(devicePath);
		foreach (string file in Directory.GetFiles(folder))
			File.Delete(file);
		return folder;
	}

	protected static XmlDocument Xml(string devicePath)
	{
		XmlDocument document = new XmlDocument();
		document.Load(Device.At(devicePath));
		return document;
	}
}
