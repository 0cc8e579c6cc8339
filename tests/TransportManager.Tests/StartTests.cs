/*
 * Starts the form with no WirelessDNS.xml, no settings.xml and no cached settings. It checks that
 * startup writes both files with their defaults and logs the program name and platform.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using CompactFrameworkTransportManager;
using LoggingFacilities;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartCreatesWirelessDnsSettingsAndLog()
	{
		string dns = Device.At("D:/Viper/Wireless/WirelessDNS.xml");
		string settings = Device.At("D:/Viper/Wireless/settings.xml");
		File.Delete(dns);
		File.Delete(settings);
		// The private static "xml" field of SettingsXML is set to null, so startup can't reuse
		// settings from an earlier test in the same process.
		typeof(SettingsXML).GetField("xml", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		Form1 tm = new Form1();
		try
		{
			tm.Show();
			XmlDocument sites = new XmlDocument();
			sites.Load(dns);
			// Startup writes nine site entries.
			Assert.Equal(9, sites.SelectNodes("/WirelessDNSNames/site").Count);
			Assert.Equal("http://p00003.fieldhost.example/", sites.SelectSingleNode("//site[name='WIRELESS_FILE_TRANSFER']/address").InnerText);

			XmlDocument stored = new XmlDocument();
			stored.Load(settings);
			// A new settings file gets a poll time of "5" and debug mode "false".
			Assert.Equal("5", stored.SelectSingleNode("/settings/poll-time-min").InnerText);
			Assert.Equal("false", stored.SelectSingleNode("/settings/debug-mode").InnerText);

			string logFile = Log.FullyQualifiedName;
			// The form is closed before the log file is read.
			Ui.Close(tm);
			string log = File.ReadAllText(logFile);
			Assert.Contains("Name:TransportManager", log);
			Assert.Contains("Platform:zulu.exe", log);
		}
		finally
		{
			// The finally block closes the form, deletes the DNS file and calls Device.Prepare
			// even if a check failed.
			Ui.Close(tm);
			File.Delete(dns);
			Device.Prepare();
		}
	}
}
