/*
 * Sends messages into PackageManager through PmTest.Sends and checks the display line each gets,
 * that the Send button writes a test message to TmPmToFcQueue, and that a shutdown message
 * disposes the form.
 */
using GalviVia;
using Xunit;

public class MessageTests : PmTest
{
	[Fact]
	public void TestVpnAndStatusMessagesAreShownAndOthersAreNotHandled()
	{
		// 0xAAAA is 43690, so the display shows the number in decimal.
		Sends(0xAAAA, "hello", "Received Message 43690: hello");
		Sends(GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA, "", "Message Rcvd: WM_VPN_DISCONNECTED_TM_FCA");
		Sends(0xAF01, "", "Status Message Received");
		Sends(0x1234, "", "Currently Not Handled BY PM");
	}

	[Fact]
	public void SendButtonSendsATestMessage()
	{
		using (Peer fieldComputer = new Peer(true, "TmPmToFcQueue"))
		{
			Ui.Click(pm, "cmdSend");
			Assert.Equal("Test Custom Message", fieldComputer.Receive().Message);
		}
	}

	[Fact]
	public void ShutdownClosesPackageManager()
	{
		Sends(GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL, "", "Message Rcvd: WM_STATUS_SHUTDOWN_FCA_ALL");
		Assert.True(Ui.Until(delegate { return pm.IsDisposed; }));
	}
}
