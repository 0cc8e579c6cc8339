/*
 * Tests how the shown form reacts to numbered messages a Peer sends on "PmFcToTmQueue", and which
 * numbers it writes to "TmPmToFcQueue". Every test gets a freshly shown form from TmTest with the
 * server running. FieldComputerSends opens a sending Peer, sends one message, disposes the Peer
 * and then waits for an expected display line. A test that checks outgoing numbers opens a reading
 * Peer before the action, since a send without a reader only logs "Queue has no readers".
 * Device.StopServer sets up the out-of-reach branches, and TmTest.Dispose starts the server again.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CompactFrameworkTransportManager;
using GalviVia;
using LoggingFacilities;
using Xunit;

public class MessageTests : TmTest
{
	/// <summary>
	/// The sender is disposed before the wait, so the check depends only on the form handling the
	/// queued message. Ui.Until polls the display, and a failure names the line that never
	/// appeared.
	/// </summary>
	private void FieldComputerSends(uint number, string text, string shownLine)
	{
		using (Peer fieldComputer = new Peer(false, "PmFcToTmQueue"))
			fieldComputer.Send(number, text);
		Assert.True(Ui.Until(delegate { return Display.Contains(shownLine); }), "not shown: " + shownLine);
	}

	[Fact]
	public void TestMessageIsShownAndTheTestButtonSendsOne()
	{
		// 0xAAAA is 43690 in decimal, the number the display prints.
		FieldComputerSends(0xAAAA, "hello", "Received Message 43690: hello\r\n");
		// A 1100-character text is cut to its first 1020 characters before the line break rather
		// than rejected.
		FieldComputerSends(0xAAAA, new string('x', 1100), "Received Message 43690: " + new string('x', 1020) + "\r\n");
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			Click("btnMsgsToOthers");
			Assert.Equal("Test Custom Message", fieldComputer.Receive().Message);
		}
	}

	[Fact]
	public void ConnectDoesNotDialWhileTheEthernetIsInUse()
	{
		Register();
		Device.StopServer();
		// Message 44289 marks the Ethernet as in use. While it is, Connect reports the failure,
		// and the missing "Connection Status" shows that no dial was made even though the stopped
		// server would need one.
		FieldComputerSends(44289, "", "Ethernet in use");
		Click("btnConnect");
		Assert.Contains("VPN failed to connect\r\nEthernet is being used", Display);
		Assert.DoesNotContain("Connection Status", Display);

		// Message 44288 clears that state, so the same click now dials and gets status 0.
		FieldComputerSends(44288, "", "Ethernet free");
		Click("btnConnect");
		Assert.Contains("Connection Status: 0\r\nVPN connected", Display);
	}

	[Fact]
	public void TransferNowUploadsThenDownloadsInOrder()
	{
		string deviceId = Register();
		File.WriteAllText(Path.Combine(Device.Empty("D:/Viper/MailBox/Outbox"), "applied.zip"), "as applied");
		File.WriteAllText(Path.Combine(Device.ServerFolder(deviceId, "INBOX"), "map.shp"), "shape");
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			// Message 44297 runs a whole transfer whose last display line is "VPN disconnected".
			// The reader is already open, so all five replies are caught in order.
			FieldComputerSends(44297, "", "VPN disconnected");
			// test message and VPN connected, upload completed, new inbox, VPN disconnected
			Assert.Equal("AAAA DA04 DA0E DA02 DA05", fieldComputer.ReceiveAll());
		}
		string shown = Display;
		int localOutbox = shown.IndexOf("Checking for files in Outbox...\r\napplied.zip");
		int serverOutbox = shown.IndexOf("Checking for files on server...\r\nmap.shp");
		// A missing line gives -1 from IndexOf and breaks a comparison. The order VPN check, local
		// outbox, server listing means the upload runs before the download.
		Assert.True(shown.IndexOf("VPN is already connected") < localOutbox && localOutbox < serverOutbox);
		Assert.True(File.Exists(Path.Combine(Device.ServerFolder(deviceId, "OUTBOX"), "applied.zip")));
		Assert.True(File.Exists(Device.At("D:/Viper/MailBox/Inbox/map.shp")));
	}

	[Fact]
	public void RegisterNowRegistersAndTellsTheFieldComputer()
	{
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			// Message 44298 registers the device, shows the ids now held in the global settings
			// and sends exactly four numbers in this order.
			FieldComputerSends(44298, "", "Registration Complete");
			Assert.Contains(string.Format("RegID: {0} DevID: {1}", GlobalInfo.settings.RegistrationID, GlobalInfo.settings.DeviceID), Display);
			Assert.Equal("AAAA DA04 DA0B DA05", fieldComputer.ReceiveAll());

			// With the server stopped and the display cleared, the same message still ends with
			// "Registration Complete" but shows empty ids, and DA1B is among the replies.
			Device.StopServer();
			Click("btnClear");
			FieldComputerSends(44298, "", "Registration Complete");
			Assert.Contains("RegID:  DevID: ", Display);
			Assert.Contains("DA1B", fieldComputer.ReceiveAll());
		}
	}

	[Fact]
	public void RegistrationStatusAnswersOnlyARegisteredDevice()
	{
		// Without a DeviceID, message 44300 only prints a line. After Register the same message
		// sends WM_MACHINE_IS_REGISTERED_TM_FCA as the first reply.
		GlobalInfo.settings.DeviceID = null;
		FieldComputerSends(44300, "", "Does not have registration info...");

		Register();
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			FieldComputerSends(44300, "", "Message to Field Computer: have registration info...");
			Assert.Equal(GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, fieldComputer.Receive().MessageNumber);
		}
	}

	[Fact]
	public void ShutdownClosesUnlessATransferRuns()
	{
		// Reflection reads the private poll timer and writes the private transferInProgress flag.
		Timer poll = (Timer)Ui.Field(tm, "pollTelteToServerTimer");
		FieldInfo transferInProgress = typeof(Form1).GetField("transferInProgress", BindingFlags.NonPublic | BindingFlags.Instance);
		// While a transfer is flagged, shutdown message 44800 stops polling and sets
		// exitTransportManager but leaves the form open.
		transferInProgress.SetValue(tm, true);
		FieldComputerSends(44800, "", "WM_STATUS_SHUTDOWN_FCA_ALL");
		Assert.False(poll.Enabled);
		Assert.False(tm.IsDisposed);
		Assert.True((bool)Ui.Field(tm, "exitTransportManager"));

		// With the flag cleared, the same message closes the form. The test therefore waits on
		// IsDisposed rather than on a display line.
		transferInProgress.SetValue(tm, false);
		using (Peer fieldComputer = new Peer(false, "PmFcToTmQueue"))
			fieldComputer.Send(44800, "");
		Assert.True(Ui.Until(delegate { return tm.IsDisposed; }));
	}

	[Fact]
	public void StatusButtonsSendTheirNumbersAndNeedAReader()
	{
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			foreach (string button in new string[] { "btnSendMsg", "btnMSGFCA", "btnIsRegistered", "btnVPNFailed", "btnUploadFailed", "btnDownloadFailed" })
				Click(button);
			// ReceiveAll(1000) collects one number per button in click order, which the expected
			// string fixes.
			Assert.Equal("DA02 DA0C DA0D DA06 DA0F DA10", fieldComputer.ReceiveAll(1000));
		}
		// This click has no reader on the queue. The form is closed before the log is read, and
		// the search starts at the last "Enter btnSendMsg_Click()" so earlier clicks are skipped.
		Click("btnSendMsg");
		string logFile = Log.FullyQualifiedName;
		Ui.Close(tm);
		string log = File.ReadAllText(logFile);
		Assert.Contains("Sending Message: WM_RECEIVE_INBOX_TM_FCA\r\nQueue has no readers\r\n", log.Substring(log.LastIndexOf("Enter btnSendMsg_Click()")));
	}

	[Fact]
	public void ClearEmptiesTheDisplayAndCloseDisconnectsAndStoresTheSettings()
	{
		// The outbox check puts text on the display so that Clear has something to empty.
		Click("btnCheckLocalOutbox");
		Click("btnClear");
		Assert.Equal("", Display);

		string settings = Device.At("D:/Viper/Wireless/settings.xml");
		// The settings file is deleted first, so its reappearance proves that Close wrote it.
		File.Delete(settings);
		Click("btnClose");
		Assert.True(tm.IsDisposed);
		Assert.True(File.Exists(settings));
	}
}
