/*
 * Drives each server-related button of the form and checks the display, the device and server
 * folders, the transfer history XML and messages to queue readers. TmTest supplies a shown form
 * and a started server. Register returns the device id used to find the server folders, and
 * Device.StopServer puts the server out of reach for the failure branches.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using GalviVia;
using Xunit;

public class ServerJobTests : TmTest
{
	[Fact]
	public void ConnectDialsOnlyWhenTheServerIsOutOfReach()
	{
		// Reachability decides the branch: with the server reachable, Connect reports "already
		// connected" without dialing. Once it is stopped, Connect dials and gets status 0, and
		// Disconnect says "already disconnected".
		Register();
		Click("btnConnect");
		Assert.Contains("VPN is already connected", Display);
		Click("btnDisconnect");
		Assert.Contains("VPN disconnected", Display);

		Device.StopServer();
		Click("btnConnect");
		Assert.Contains("Connection Status: 0\r\nVPN connected", Display);
		Click("btnDisconnect");
		Assert.Contains("VPN is already disconnected", Display);
	}

	[Fact]
	public void RegisterStoresTheServersIdsAndClearsThemWhenItIsOutOfReach()
	{
		string deviceId = Register();
		// The first two lines of the server's registration.txt must be stored as registration-id
		// and vpn-code, next to the device id.
		string[] registration = File.ReadAllLines(Path.Combine(Path.Combine(Device.ServerData, deviceId), "registration.txt"));
		XmlDocument settings = Xml("D:/Viper/Wireless/settings.xml");
		Assert.Equal(registration[0], settings.SelectSingleNode("/settings/registration-id").InnerText);
		Assert.Equal(registration[1], settings.SelectSingleNode("/settings/vpn-code").InnerText);
		Assert.Equal(deviceId, settings.SelectSingleNode("/settings/device-id").InnerText);

		Device.StopServer();
		// A registration that can't reach the server clears DeviceID both in memory and in the
		// saved file.
		Click("btnRegister");
		Assert.Contains("Registration, could not reach server.", Display);
		Assert.Null(GlobalInfo.settings.DeviceID);
		Assert.Null(Xml("D:/Viper/Wireless/settings.xml").SelectSingleNode("/settings/device-id"));
	}

	[Fact]
	public void LocalOutboxListsItsFiles()
	{
		string outbox = Device.Empty("D:/Viper/MailBox/Outbox");
		// The outbox was emptied first, so the first click must report no content.
		Click("btnCheckLocalOutbox");
		Assert.Contains("No content in outbox", Display);
		File.WriteAllText(Path.Combine(outbox, "field1.zip"), "as applied");
		Click("btnCheckLocalOutbox");
		Assert.Contains("Checking for files in Outbox...\r\nfield1.zip\r\n", Display);
	}

	[Fact]
	public void ServerOutboxListsTheDownloadFolder()
	{
		string inbox = Device.ServerFolder(Register(), "INBOX");
		Click("btnCheckServerOutbox");
		Assert.Contains("No files on server", Display);
		File.WriteAllText(Path.Combine(inbox, "map.shp"), "shape");
		Click("btnCheckServerOutbox");
		Assert.Contains("Checking for files on server...\r\nmap.shp\r\n", Display);

		// With the server stopped, the listing reports the missing VPN instead of an empty server.
		Device.StopServer();
		Click("btnCheckServerOutbox");
		Assert.Contains("VPN is not connected", Display);

		// A restarted server no longer knows the session: the failed listing is no empty one.
		Device.StartServer();
		// Clearing first means only the listing after the restart is checked.
		Click("btnClear");
		Click("btnCheckServerOutbox");
		Assert.DoesNotContain("No files on server", Display);
	}

	[Fact]
	public void UploadSendsTheOutboxAndRecordsIt()
	{
		string uploads = Device.ServerFolder(Register(), "OUTBOX");
		string outbox = Device.Empty("D:/Viper/MailBox/Outbox");
		File.WriteAllText(Path.Combine(outbox, "applied.zip"), "as applied");
		File.WriteAllText(Path.Combine(outbox, "notes.txt"), "notes");
		File.WriteAllText(Path.Combine(outbox, "status.log"), "status");
		using (FileStream big = File.Create(Path.Combine(outbox, "big.zip")))
			big.SetLength(20000001);
		File.WriteAllText(Path.Combine(outbox, "rejected.zip"), "refused by the server");
		// A directory named rejected.zip on the server keeps that file from being written, so its
		// upload fails.
		Directory.CreateDirectory(Path.Combine(uploads, "rejected.zip"));
		// A file that the field computer writes while the upload runs is kept for the next one.
		string late = Path.Combine(outbox, "late.zip");
		ManualResetEvent written = new ManualResetEvent(false);
		// The watcher fires when applied.zip lands on the server, which is during the upload, and
		// writes late.zip into the outbox then.
		FileSystemWatcher watcher = new FileSystemWatcher(uploads, "applied.zip");
		watcher.Created += delegate { File.WriteAllText(late, "late"); written.Set(); };
		watcher.EnableRaisingEvents = true;

		Stopwatch upload = Stopwatch.StartNew();
		Click("btnUpload");
		// The refused file is closed at once, so its removal does not wait for it to be released.
		Assert.True(upload.ElapsedMilliseconds < 8000);
		Assert.True(written.WaitOne(5000));
		watcher.Dispose();

		// Uploaded and failed files all leave the outbox, and only the file written mid-upload
		// remains. status.log is uploaded but gets no history entry.
		Assert.Equal("as applied", File.ReadAllText(Path.Combine(uploads, "applied.zip")));
		Assert.Equal("notes", File.ReadAllText(Path.Combine(uploads, "notes.txt")));
		Assert.True(File.Exists(Path.Combine(uploads, "status.log")));
		Assert.False(File.Exists(Path.Combine(uploads, "big.zip")));
		Assert.Equal(new string[] { late }, Directory.GetFiles(outbox));
		XmlDocument history = Xml("D:/Viper/Wireless/fileTransferHistory.xml");
		// A .zip is recorded as As-Applied and other uploads as Unknown. Failed uploads get a
		// "FAILED: " prefix and the reason as their type.
		Assert.Equal("As-Applied", history.SelectSingleNode("//file[name='applied.zip']/fileType").InnerText);
		Assert.Equal("Unknown", history.SelectSingleNode("//file[name='notes.txt']/fileType").InnerText);
		Assert.Equal("Exceeds Size Limit", history.SelectSingleNode("//file[name='FAILED: big.zip']/fileType").InnerText);
		Assert.Null(history.SelectSingleNode("//file[name='status.log']"));
		Assert.Equal("System Upload Timeout", history.SelectSingleNode("//file[name='FAILED: rejected.zip']/fileType").InnerText);
	}

	[Fact]
	public void DownloadFetchesTheServerInboxAndTellsPackageManager()
	{
		string serverInbox = Device.ServerFolder(Register(), "INBOX");
		string inbox = Device.Empty("D:/Viper/MailBox/Inbox");
		// After the download the server inbox is empty. The file without an extension isn't kept
		// locally, and features.ini is kept but not recorded in the history.
		foreach (string name in new string[] { "map.shp", "package.zip", "features.ini", "other.dat", "noextension" })
			File.WriteAllText(Path.Combine(serverInbox, name), name);

		using (Peer packageManager = new Peer(true, "TmFcToPmQueue"))
		{
			Click("btnDownload");
			// The package manager reader receives message 56834 once the download ends.
			Assert.Equal(56834u, packageManager.Receive().MessageNumber);
		}

		Assert.Empty(Directory.GetFiles(serverInbox));
		Assert.Equal("map.shp", File.ReadAllText(Path.Combine(inbox, "map.shp")));
		Assert.True(File.Exists(Path.Combine(inbox, "package.zip")));
		Assert.True(File.Exists(Path.Combine(inbox, "features.ini")));
		Assert.True(File.Exists(Path.Combine(inbox, "other.dat")));
		Assert.False(File.Exists(Path.Combine(inbox, "noextension")));
		XmlDocument history = Xml("D:/Viper/Wireless/fileTransferHistory.xml");
		Assert.Equal("Prescription Map", history.SelectSingleNode("//file[name='map.shp']/fileType").InnerText);
		Assert.Equal("Package File", history.SelectSingleNode("//file[name='package.zip']/fileType").InnerText);
		Assert.Equal("Unknown", history.SelectSingleNode("//file[name='other.dat']/fileType").InnerText);
		Assert.Null(history.SelectSingleNode("//file[name='features.ini']"));

		// A file that can't be written into the inbox stays on the server.
		File.WriteAllText(Path.Combine(serverInbox, "map.shp"), "new shape");
		// Holding the local map.shp open with FileShare.None makes the write fail, and the field
		// computer reader then receives the download-failed number.
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		using (File.Open(Path.Combine(inbox, "map.shp"), FileMode.Open, FileAccess.Read, FileShare.None))
		{
			Click("btnDownload");
			Assert.Equal(GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, fieldComputer.Receive().MessageNumber);
		}
		Assert.Equal("new shape", File.ReadAllText(Path.Combine(serverInbox, "map.shp")));
	}
}
