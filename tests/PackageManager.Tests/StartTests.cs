/*
 * Deletes PackageManager's File Transfer temp folder, starts the form, and checks that the folder
 * is made again, that TmFcToPmQueue has exactly one reader, and that the log names the platform.
 */
using System.IO;
using CompactFrameworkPackageManager;
using LoggingFacilities;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartCreatesTempFolderAndReadsItsQueue()
	{
		string temp = Device.At("D:/Viper/Bin/File Transfer/temp");
		Directory.Delete(temp, true);
		Form1 pm = new Form1();
		try
		{
			pm.Show();
			Assert.True(Directory.Exists(temp));
			using (Peer tm = new Peer(false, "TmFcToPmQueue"))
				Assert.Equal(1, tm.Readers);
			string logFile = Log.FullyQualifiedName;
			Ui.Close(pm);
			Assert.Contains("Platform:zulu.exe", File.ReadAllText(logFile));
		}
		finally
		{
			// Closing a second time is harmless, because Ui.Close skips a disposed form.
			Ui.Close(pm);
		}
	}
}
