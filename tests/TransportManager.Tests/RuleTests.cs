/*
 * Tests the split helpers, transfer history, settings storage and inbox moving directly, without a
 * form. xUnit builds a new instance per test, so the constructor sets the current directory to the
 * device folder and the global settings and history paths before each test.
 */
using System.IO;
using System.Xml;
using CompactFrameworkHelperFunctions;
using CompactFrameworkTransportManager;
using GalviVia;
using Xunit;

public class RuleTests
{
	public RuleTests()
	{
		Directory.SetCurrentDirectory(Device.Folder);
		GlobalInfo.xmlFilePath = "D:\\Viper\\Wireless\\settings.xml";
		GlobalInfo.xmlFileTransferHistoryPath = "D:\\Viper\\Wireless\\fileTransferHistory.xml";
	}

	[Fact]
	public void SplitStringSplitsOnTheWholeSeparatorAndCanDropEmptyEntries()
	{
		// The split uses the whole "\r\n". With true, empty pieces are dropped, including anything
		// after the trailing separator.
		Assert.Equal(new string[] { "key", "DEV1", "code" }, CF_HelperFunctions.CF_SplitString("key\r\nDEV1\r\ncode\r\n", "\r\n", true));
		// With false, the leading empty piece and the one between the two separators stay. The
		// trailing separator adds no final piece, so "\r\na\r\n\r\nb\r\n" gives four elements.
		Assert.Equal(new string[] { "", "a", "", "b" }, CF_HelperFunctions.CF_SplitString("\r\na\r\n\r\nb\r\n", "\r\n", false));
		Assert.Equal(new string[] { "a", "b" }, CF_HelperFunctions.CF_SplitString("\r\na\r\n\r\nb", "\r\n", true));
		// A string without the separator comes back whole as one element.
		Assert.Equal(new string[] { "map.shp?12" }, CF_HelperFunctions.CF_SplitString("map.shp?12", "\r\n", true));
		// Null input, or an empty separator, gives an empty array rather than an exception.
		Assert.Empty(CF_HelperFunctions.CF_SplitString(null, "\r\n", true));
		Assert.Empty(CF_HelperFunctions.CF_SplitString("a", "", true));
		// RemoveEmptyEntries returns null, not an empty array, when nothing is left.
		Assert.Null(CF_HelperFunctions.CF_RemoveEmptyEntries(new string[] { "", "" }));
		Assert.Equal(new string[] { "a" }, CF_HelperFunctions.CF_RemoveEmptyEntries(new string[] { "", "a" }));
	}

	[Fact]
	public void TransferHistoryKeepsTheNewest25First()
	{
		TransferHistoryXML history = TransferHistoryXML.InitTxRcvHistoryFile();
		// Thirty entries are added but only 25 are kept, newest first: index 0 is file30 and index
		// 24 is file6 (30 − 24), so file1 to file5 are dropped.
		for (int i = 1; i <= 30; i++)
			TransferHistoryXML.AddFileToList("file" + i, "12/14/2026 10:00:00", i.ToString(), "Unknown", "upload");
		TransferHistoryXML.SaveTxRcvHistoryFile();

		Assert.Equal(25, history.GetFileList().Length);
		XmlDocument saved = new XmlDocument();
		saved.Load(Device.At("D:/Viper/Wireless/fileTransferHistory.xml"));
		XmlNodeList names = saved.SelectNodes("/fileTransferHistory/file/name");
		Assert.Equal(25, names.Count);
		Assert.Equal("file30", names[0].InnerText);
		Assert.Equal("file6", names[24].InnerText);
	}

	[Fact]
	public void SettingsAreSavedAndReadBackAndAnEmptyValueClearsOne()
	{
		SettingsXML settings = new SettingsXML();
		settings.DeviceID = "DEV42";
		settings.PollTime = "7";
		settings.VPNCode = "secret";
		settings.SaveSettings();
		// Setting an empty string clears the value to null. After saving, vpn-code is left out of
		// the file, and a new SettingsXML reads the other values back.
		settings.VPNCode = "";
		Assert.Null(settings.VPNCode);
		settings.SaveSettings();

		SettingsXML readBack = new SettingsXML();
		Assert.Equal("DEV42", readBack.DeviceID);
		Assert.Equal("7", readBack.PollTime);
		Assert.Null(readBack.VPNCode);
		Assert.DoesNotContain("vpn-code", File.ReadAllText(Device.At("D:/Viper/Wireless/settings.xml")));
	}

	[Fact]
	public void MoveInboxKeepsFilesOnViperProAndMovesThemToRxMapsOnNone()
	{
		string viperInbox = Device.At("D:/Viper/MailBox/Inbox");
		File.WriteAllText(Path.Combine(viperInbox, "kept.shp"), "kept");
		// On the normal platform, MoveInbox leaves files in the inbox.
		new MailboxManager().MoveInbox();
		Assert.True(File.Exists(Path.Combine(viperInbox, "kept.shp")));

		string fieldComputer = Device.At("D:/Viper/Bin/zulu.exe");
		string noneInbox = Directory.CreateDirectory(Device.At("c:/temp/MailBox/Inbox")).FullName;
		string rxMaps = Directory.CreateDirectory(Device.At("C:/ePro/WorkOrders/rxMaps")).FullName;
		File.WriteAllText(Path.Combine(noneInbox, "moved.shp"), "moved");
		// Moving zulu.exe away makes GetPlatformID return NONE, as asserted. MoveInbox then moves
		// c:/temp/MailBox/Inbox files into rxMaps, and the finally block restores the file even if
		// a check fails.
		File.Move(fieldComputer, fieldComputer + ".away");
		try
		{
			Assert.Equal((int)GlobalInfo.PLATFORMID.NONE, GlobalInfo.GetPlatformID());
			new MailboxManager().MoveInbox();
		}
		finally
		{
			File.Move(fieldComputer + ".away", fieldComputer);
		}
		Assert.False(File.Exists(Path.Combine(noneInbox, "moved.shp")));
		Assert.Equal("moved", File.ReadAllText(Path.Combine(rxMaps, "moved.shp")));
	}
}
