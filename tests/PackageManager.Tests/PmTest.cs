using System;
using System.IO;
using CompactFrameworkPackageManager;
using Xunit;

/// <summary>
/// A PackageManager started in the test device and closed after the test.
/// </summary>
public abstract class PmTest : IDisposable
{
	protected readonly Form1 pm;

	protected PmTest()
	{
		Directory.SetCurrentDirectory(Device.Folder);
		pm = new Form1();
		pm.Show();
	}

	public void Dispose()
	{
		Ui.Close(pm);
	}

	protected void Sends(uint number, string text, string shownLine)
	{
		using (Peer sender = new Peer(false, "TmFcToPmQueue"))
			sender.Send(number, text);
		Assert.True(Ui.Until(delegate { return Ui.Display(pm).Contains(shownLine); }), "not shown: " + shownLine);
	}
}
