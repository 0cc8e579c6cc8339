/*
 * Checks the form's poll timer. The form is built by hand rather than through TmTest because
 * PollTime must be in the settings file before the form is constructed. Dispose closes the form
 * and sets the global PollTime back to "5".
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CompactFrameworkTransportManager;
using GalviVia;
using Xunit;

public class PollTests : IDisposable
{
	private Form1 tm;

	public void Dispose()
	{
		Ui.Close(tm);
		GlobalInfo.settings.PollTime = "5";
	}

	[Fact]
	public void PollTimerTransfersOnlyForARegisteredDevice()
	{
		Device.StartServer();
		GlobalInfo.xmlFilePath = "D:\\Viper\\Wireless\\settings.xml";
		// A poll time of "2" minutes gives 2 × 60 000 = 120000 ms, the interval checked below.
		SettingsXML.GetSettingsFile().PollTime = "2";
		tm = new Form1();
		tm.Show();
		Timer poll = (Timer)Ui.Field(tm, "pollTelteToServerTimer");
		// OnTick is invoked through reflection, so a tick fires without waiting for the interval.
		MethodInfo tick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
		Assert.Equal(120000, poll.Interval);

		GlobalInfo.settings.DeviceID = null;
		tick.Invoke(poll, new object[] { EventArgs.Empty });
		Assert.DoesNotContain("Polling For Files To Transfer...", Ui.Display(tm));

		// After registering, a file placed in the server inbox arrives locally on the next tick,
		// and the timer stays enabled.
		Ui.Click(tm, "btnRegister");
		File.WriteAllText(Path.Combine(Device.ServerFolder(GlobalInfo.settings.DeviceID, "INBOX"), "polled.shp"), "shape");
		tick.Invoke(poll, new object[] { EventArgs.Empty });
		Assert.Contains("Polling Complete...", Ui.Display(tm));
		Assert.True(File.Exists(Device.At("D:/Viper/MailBox/Inbox/polled.shp")));
		Assert.True(poll.Enabled);
	}
}
