using System;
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

	protected static XmlDocument Xml(string devicePath)
	{
		XmlDocument document = new XmlDocument();
		document.Load(Device.At(devicePath));
		return document;
	}
}
