/*
 * Checks how PackageManager handles packages in the device inbox after TransportManager's inbox
 * message. Each test builds a zip in the inbox with Package, sends the message through
 * PmTest.Sends, and reads the reply from the other end of a queue. A VRA package is unpacked into
 * RxMaps and an INSTALL package into the package folder, and the field computer is told on
 * TmPmToFcQueue. A package of unknown type, or a file that is not a package, stays in the inbox
 * and TransportManager gets an error on PmFcToTmQueue. KeyValueFile's parsing, defaults and saving
 * are tested as well.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using GalviVia;
using PeltaDex.Core.ProgramServices;
using Xunit;

public class PackageTests : PmTest
{
	private static string Inbox
	{
		get { return Device.At("D:/Viper/MailBox/Inbox"); }
	}

	/// <summary>
	/// Puts a zip package into the inbox, with a manifest when one is given.
	/// </summary>
	private static string Package(string name, string manifest, string file)
	{
		// Emptying the inbox first leaves this package as the only file PackageManager finds
		// there.
		string package = Path.Combine(Device.Empty("D:/Viper/MailBox/Inbox"), name);
		using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
		{
			if (manifest != null)
				Write(zip, "manifest.txt", manifest);
			// The entry's content is its own name, so a test can check an unpacked file by
			// comparing its text with its name.
			Write(zip, file, file);
		}
		return package;
	}

	private static void Write(ZipArchive zip, string name, string text)
	{
		using (Stream entry = zip.CreateEntry(name).Open())
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			entry.Write(bytes, 0, bytes.Length);
		}
	}

	/// <summary>
	/// Returns the text of the ready message, which for a VRA package is the manifest's OutputName.
	/// It also checks that the package left the inbox and that no manifest.txt was left in the
	/// destination.
	/// </summary>
	private string Unpacks(string package, uint readyMessage, string destination)
	{
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			Sends(GlobalInfo.WM_RECEIVE_INBOX_TM_PM, "", "Received Message Received");
			MessageQueueCustomMessage.CustomMessage ready = fieldComputer.Receive();
			Assert.Equal(readyMessage, ready.MessageNumber);
			Assert.False(File.Exists(package));
			Assert.False(File.Exists(Path.Combine(destination, "manifest.txt")));
			return ready.Message;
		}
	}

	[Fact]
	public void VraPackageIsUnpackedIntoRxMaps()
	{
		string package = Package("field7.zip", "PackageType=VRA\r\nOutputName=field7\r\nPackageSizeInBytes=100\r\n", "field7.shp");
		string rxMaps = Device.At("D:/Viper/RxMaps");
		Assert.Equal("field7", Unpacks(package, GlobalInfo.WM_STATUS_VRAPACKAGEREADY_PM_FCA, rxMaps));
		Assert.Equal("field7.shp", File.ReadAllText(Path.Combine(rxMaps, "field7.shp")));

		// A package that can't be unpacked stays in the inbox, and the field computer is not told.
		package = Package("field8.zip", "PackageType=VRA\r\nOutputName=field8\r\n", "field8.shp");
		// A folder in the place of the package's file makes writing that entry fail, so unpacking
		// fails.
		Directory.CreateDirectory(Path.Combine(rxMaps, "field8.shp"));
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			Sends(GlobalInfo.WM_RECEIVE_INBOX_TM_PM, "", "Unzip Failed:");
			// With a 1000 ms wait, Receive returns null when no message came.
			Assert.Null(fieldComputer.Receive(1000));
		}
		Assert.True(File.Exists(package));
	}

	[Fact]
	public void InstallPackageIsUnpackedIntoThePackageFolder()
	{
		string package = Package("update.zip", "PackageType=INSTALL\r\n", "setup.ini");
		string packageFolder = Device.At("D:/Viper/package");
		Unpacks(package, GlobalInfo.WM_STATUS_INSTALLPACKAGEREADY_PM_FCA, packageFolder);
		Assert.Equal("setup.ini", File.ReadAllText(Path.Combine(packageFolder, "setup.ini")));
	}

	[Fact]
	public void UnreadableOrUnknownPackagesStayAndTransportManagerIsTold()
	{
		string unknown = Package("odd.zip", "PackageType=OTHER\r\n", "odd.txt");
		string plain = Path.Combine(Inbox, "notes.txt");
		File.WriteAllText(plain, "not a package");
		using (Peer transportManager = new Peer(true, "PmFcToTmQueue"))
		{
			Sends(GlobalInfo.WM_RECEIVE_INBOX_TM_PM, "", "Received Message Received");
			// There is one error message for each of the two files that stay in the inbox.
			Assert.Equal(GlobalInfo.WM_STATUS_ERROR_PM_FCA, transportManager.Receive().MessageNumber);
			Assert.Equal(GlobalInfo.WM_STATUS_ERROR_PM_FCA, transportManager.Receive().MessageNumber);
		}
		Assert.True(File.Exists(unknown));
		Assert.True(File.Exists(plain));
	}

	[Fact]
	public void KeyValueFileReadsKeyValueLinesAndFallsBackToDefaults()
	{
		string file = Path.Combine(Device.Run, "values.txt");
		// Each line tests a parsing case: "Size = 42" gives 42 with the spaces trimmed, a leading
		// '#' or space hides a key, a second '=' drops the line, and a line with no '=' is
		// skipped.
		File.WriteAllText(file, "Size = 42\r\n#Comment=1\r\n Indented=1\r\nTwo=a=b\r\nFlag=yes\r\nOff=off\r\nBad=x\r\nNoValue\r\n");
		KeyValueFile values = new KeyValueFile(file);

		Assert.Equal("42", values.GetString("Size", null));
		Assert.Equal(42, values.GetInt("Size", 0));
		Assert.Null(values.GetString("#Comment", null));
		Assert.Null(values.GetString("Indented", null));
		Assert.Null(values.GetString("Two", null));
		Assert.Equal("fallback", values.GetString("Missing", "fallback"));
		// The earlier lookup stored its default, so a null default now returns "fallback".
		Assert.Equal("fallback", values.GetString("Missing", null));
		Assert.True(values.GetBool("Flag", false));
		Assert.False(values.GetBool("Off", true));
		Assert.True(values.GetBool("Bad", true));
		Assert.Equal(7, values.GetInt("Bad", 7));

		// Saving writes the stored defaults, so "Bad", whose value x could not be parsed, is saved
		// as 7.
		values.Save();
		KeyValueFile saved = new KeyValueFile(file);
		Assert.Equal("fallback", saved.GetString("Missing", null));
		Assert.Equal("7", saved.GetString("Bad", null));

		// A file that could not be read is not written back when the object is collected.
		string before = File.ReadAllText(file);
		// The file is held with no sharing, so the KeyValueFile made inside cannot read it.
		using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
			LoadAndDrop(file);
		GC.Collect();
		GC.WaitForPendingFinalizers();
		Assert.Equal(before, File.ReadAllText(file));
	}

	/// <summary>
	/// In a separate method no variable of the test holds the object, so GC.Collect can finalize
	/// it.
	/// </summary>
	private static void LoadAndDrop(string file)
	{
		new KeyValueFile(file).GetString("Size", "0");
	}
}
