/*
 * Moves files between the device's local mailbox and a server over a VPN link, and reports each
 * step to a field computer process and a package manager process through point-to-point message
 * queues. The constructor loads settings and registration state from XML. Form1_Load then opens
 * the queues, so nothing can be sent before the form has loaded. Incoming queue messages are
 * marshalled onto the UI thread, decoded in ProcessIncomingMessage and mapped onto the same click
 * handlers the buttons use. A timer runs a similar connect–transfer–disconnect chain on its own,
 * and both paths refuse to start while transferInProgress is set.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using GalviVia;
using LoggingFacilities;
using System.Threading;
using System.IO;

using RegistrationManager;
using MessageQueueCustomMessage;
using System.MessagingCE;



namespace CompactFrameworkTransportManager
{
	public class Form1 : System.Windows.Forms.Form
	{
		//Members
		private bool exitTransportManager = false;
		public int timeStr;
		/// <summary>
		/// Filled through the out parameter of ConnectionManager.Connect and handed back to
		/// Disconnect by btnDisconnect_Click and btnClose_Click.
		/// </summary>
		private IntPtr _RasConnection = IntPtr.Zero;
		/// <summary>
		/// True for the whole chain started by WM_TRANSFER_NOW_FCA_TM or by the poll tick; while
		/// set, a second request is refused and a shutdown is deferred.
		/// </summary>
		private bool transferInProgress = false;
		/// <summary>
		/// Result of the last server poll, passed to MailboxManager.CompareContent to build the
		/// status lines.
		/// </summary>
		private SellelinFile[] serverFiles;
		private SellelinClient myClient;
		/// <summary>
		/// Receiver name of the field computer process; SendMessage compares its receiver argument
		/// against this value to pick _tmToFieldComputerQue.
		/// </summary>
		private string fieldComputer = "";

		private MailboxManager myMailbox;
		private ConnectionManager myVPNConnection;
		private RegistrationManager.DeviceRegistrator myDeviceRegistrator;
		private WirelessDNS myWirelessDNS;

		/// <summary>
		/// True only when the DebugMode setting is exactly "true"; in debug mode the form stays
		/// visible on focus and uploaded outbox files are kept.
		/// </summary>
		public static bool debugMode;
		public static bool isRegistered;
		public static string registrationID;
		public static string deviceID;
		/// <summary>
		/// Cleared and set only by ETHERNET messages from the field computer; btnConnect_Click will
		/// not open the VPN while it is false.
		/// </summary>
		public static bool ethernetFree;
		/// <summary>
		/// In milliseconds; the settings hold the interval in minutes.
		/// </summary>
		public static int pollInterval;

		/// <summary>
		/// The two outgoing queues are opened for writing (first argument false) on the read queues
		/// named for the field computer and the package manager; the incoming queue is opened for
		/// reading.
		/// </summary>
		private P2PMessageQueue _tmToFieldComputerQue;
		private P2PMessageQueue _tmToPackageManagerQue;
		private P2PMessageQueue _incomingMessageQueue;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox txtDisplay;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnDisconnect;
		private System.Windows.Forms.Button btnCheckLocalOutbox;
		private System.Windows.Forms.Button btnCheckServerOutbox;
		private System.Windows.Forms.Button btnUpload;
		private System.Windows.Forms.Button btnDownload;
		private System.Windows.Forms.Button btnSendMsg;
		private System.Windows.Forms.Button btnMSGFCA;
		private System.Windows.Forms.Button btnMsgsToOthers;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnProcessQueueMsg;
		private System.Windows.Forms.Button btnRegister;
		private System.Windows.Forms.Button btnIsRegistered;
		private System.Windows.Forms.Timer readQueTimer;
		/// <summary>
		/// Enabled from construction with 300000 ms; the constructor replaces the interval when
		/// PollTime is set.
		/// </summary>
		private System.Windows.Forms.Timer pollTelteToServerTimer;
		private Button btnClear;
		private Button btnVPNFailed;
		private Button btnUploadFailed;
		private Button btnDownloadFailed;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The same platform index selects both the receiver name here and the mailbox root
			// used for the XML paths and the inbox.
			int index = GlobalInfo.GetPlatformID();
			fieldComputer = GlobalInfo.PlatformProcess[index]; 

			// set the log file - delete any older log files
			string processName = ProgramInfo.GetInstance().Name + " logs";
			// Old logs in this process's log folder are deleted before the new path is set, and
			// then a uniquely named file is created for this run.
			Log.DeleteLogs( Log.LogFilePath + processName );
			Log.setLogFilePath( Log.LogFilePath + processName, true);
			Log.createUniqueLogFileName();
            Log.WriteLogHeader();
            Log.MessageLine( "    Platform:{0}", fieldComputer );
			Log.MessageLine( "******************************" );


			GlobalInfo.xmlFilePath = (GlobalInfo.MailboxRoot[index] + "\\Wireless\\settings.xml");
			GlobalInfo.xmlFileTransferHistoryPath = (GlobalInfo.MailboxRoot[index] + "\\Wireless\\fileTransferHistory.xml");

			
			myWirelessDNS = new WirelessDNS();
			myClient = new SellelinClient();

			myMailbox = new MailboxManager();
			myDeviceRegistrator = new DeviceRegistrator();

			// load configuration from file
			GlobalInfo.settings = SettingsXML.GetSettingsFile();
			myClient.LoadConfigXML(); // set Xml Path and test if one exists-load registration and password info into GlobalInfo variables
			// The VPN login is the device ID itself; both credentials are copied before
			// ConnectionManager is constructed.
			GlobalInfo.VPNLogin = GlobalInfo.settings.DeviceID;
			GlobalInfo.VPNPassword = GlobalInfo.settings.VPNCode;
			myVPNConnection = new ConnectionManager();

			// setup debug mode
			if (GlobalInfo.settings.DebugMode == "true")
				debugMode = true;
			else
				debugMode = false;

			// Check registration
			if (GlobalInfo.settings.DeviceID == null || GlobalInfo.settings.DeviceID.IndexOf("ERROR") != -1)
			{
				// A missing device ID, or one containing "ERROR" (which GetRegistration writes
				// after a failed attempt), counts as unregistered.
				isRegistered = false;
			}
			else
			{
				// The registration notice is sent from Form1_Load, once the queues exist.
				isRegistered = true;
			}

			// Load polling
			if (GlobalInfo.settings.PollTime == null)
			{
				// Without PollTime the default is 300000 ms (5 × 60000) and "5" is written back,
				// so StoreConfigXML below persists it; the timer keeps its designer interval,
				// which is the same 300000.
				pollInterval = 300000;
				GlobalInfo.settings.PollTime = "5";
			}
			else
			{
				// Minutes to milliseconds: a PollTime of "10" gives 10 × 60000 = 600000 ms. A
				// non-numeric value makes Convert.ToInt32 throw inside the constructor.
				pollInterval = Convert.ToInt32(GlobalInfo.settings.PollTime) * 60000;
				pollTelteToServerTimer.Interval = pollInterval;
			}

			// Load registration and deviceID strings
			registrationID = GlobalInfo.settings.RegistrationID;
			deviceID = GlobalInfo.settings.DeviceID;

			// Ethernet is treated as free at start until the field computer reports otherwise.
			ethernetFree = true;

			// Persists the settings as loaded, including a PollTime defaulted above.
			myClient.StoreConfigXML();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.txtDisplay = new System.Windows.Forms.TextBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnDisconnect = new System.Windows.Forms.Button();
			this.btnCheckLocalOutbox = new System.Windows.Forms.Button();
			this.btnCheckServerOutbox = new System.Windows.Forms.Button();
			this.btnUpload = new System.Windows.Forms.Button();
			this.btnDownload = new System.Windows.Forms.Button();
			this.btnSendMsg = new System.Windows.Forms.Button();
			this.btnMSGFCA = new System.Windows.Forms.Button();
			this.btnMsgsToOthers = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnProcessQueueMsg = new System.Windows.Forms.Button();
			this.btnRegister = new System.Windows.Forms.Button();
			this.btnIsRegistered = new System.Windows.Forms.Button();
			this.readQueTimer = new System.Windows.Forms.Timer();
			this.pollTelteToServerTimer = new System.Windows.Forms.Timer();
			this.btnClear = new System.Windows.Forms.Button();
			this.btnVPNFailed = new System.Windows.Forms.Button();
			this.btnUploadFailed = new System.Windows.Forms.Button();
			this.btnDownloadFailed = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtDisplay
			// 
			this.txtDisplay.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtDisplay.Location = new System.Drawing.Point(3, 15);
			this.txtDisplay.Multiline = true;
			this.txtDisplay.Name = "txtDisplay";
			this.txtDisplay.ReadOnly = true;
			this.txtDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtDisplay.Size = new System.Drawing.Size(448, 304);
			this.txtDisplay.TabIndex = 0;
			// 
			// btnConnect
			// 
			this.btnConnect.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnConnect.Location = new System.Drawing.Point(457, 15);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(67, 23);
			this.btnConnect.TabIndex = 0;
			this.btnConnect.Text = "Connect";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// 
			// btnDisconnect
			// 
			this.btnDisconnect.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnDisconnect.Location = new System.Drawing.Point(457, 44);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Size = new System.Drawing.Size(67, 23);
			this.btnDisconnect.TabIndex = 1;
			this.btnDisconnect.Text = "Disconnect";
			this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
			// 
			// btnCheckLocalOutbox
			// 
			this.btnCheckLocalOutbox.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnCheckLocalOutbox.Location = new System.Drawing.Point(530, 133);
			this.btnCheckLocalOutbox.Name = "btnCheckLocalOutbox";
			this.btnCheckLocalOutbox.Size = new System.Drawing.Size(85, 23);
			this.btnCheckLocalOutbox.TabIndex = 10;
			this.btnCheckLocalOutbox.Text = "Local Outbox";
			this.btnCheckLocalOutbox.Click += new System.EventHandler(this.btnCheckLocalOutbox_Click);
			// 
			// btnCheckServerOutbox
			// 
			this.btnCheckServerOutbox.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnCheckServerOutbox.Location = new System.Drawing.Point(530, 162);
			this.btnCheckServerOutbox.Name = "btnCheckServerOutbox";
			this.btnCheckServerOutbox.Size = new System.Drawing.Size(85, 23);
			this.btnCheckServerOutbox.TabIndex = 11;
			this.btnCheckServerOutbox.Text = "Server Outbox";
			this.btnCheckServerOutbox.Click += new System.EventHandler(this.btnCheckServerOutbox_Click);
			// 
			// btnUpload
			// 
			this.btnUpload.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnUpload.Location = new System.Drawing.Point(457, 162);
			this.btnUpload.Name = "btnUpload";
			this.btnUpload.Size = new System.Drawing.Size(67, 23);
			this.btnUpload.TabIndex = 5;
			this.btnUpload.Text = "Upload";
			this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
			// 
			// btnDownload
			// 
			this.btnDownload.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnDownload.Location = new System.Drawing.Point(457, 133);
			this.btnDownload.Name = "btnDownload";
			this.btnDownload.Size = new System.Drawing.Size(67, 23);
			this.btnDownload.TabIndex = 4;
			this.btnDownload.Text = "Download";
			this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
			// 
			// btnSendMsg
			// 
			this.btnSendMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnSendMsg.Location = new System.Drawing.Point(530, 15);
			this.btnSendMsg.Name = "btnSendMsg";
			this.btnSendMsg.Size = new System.Drawing.Size(85, 23);
			this.btnSendMsg.TabIndex = 6;
			this.btnSendMsg.Text = "New Inbox";
			this.btnSendMsg.Click += new System.EventHandler(this.btnSendMsg_Click);
			// 
			// btnMSGFCA
			// 
			this.btnMSGFCA.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnMSGFCA.Location = new System.Drawing.Point(530, 44);
			this.btnMSGFCA.Name = "btnMSGFCA";
			this.btnMSGFCA.Size = new System.Drawing.Size(85, 23);
			this.btnMSGFCA.TabIndex = 7;
			this.btnMSGFCA.Text = "Transfer Done";
			this.btnMSGFCA.Click += new System.EventHandler(this.btnMSGFCA_Click);
			// 
			// btnMsgsToOthers
			// 
			this.btnMsgsToOthers.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnMsgsToOthers.Location = new System.Drawing.Point(530, 104);
			this.btnMsgsToOthers.Name = "btnMsgsToOthers";
			this.btnMsgsToOthers.Size = new System.Drawing.Size(85, 23);
			this.btnMsgsToOthers.TabIndex = 9;
			this.btnMsgsToOthers.Text = "Test Message";
			this.btnMsgsToOthers.Click += new System.EventHandler(this.btnMsgToEpro_Click);
			// 
			// btnClose
			// 
			this.btnClose.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnClose.Location = new System.Drawing.Point(544, 272);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(71, 47);
			this.btnClose.TabIndex = 13;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnProcessQueueMsg
			// 
			this.btnProcessQueueMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnProcessQueueMsg.Location = new System.Drawing.Point(457, 216);
			this.btnProcessQueueMsg.Name = "btnProcessQueueMsg";
			this.btnProcessQueueMsg.Size = new System.Drawing.Size(47, 23);
			this.btnProcessQueueMsg.TabIndex = 12;
			this.btnProcessQueueMsg.Text = "Control.Invoke Button";
			this.btnProcessQueueMsg.Visible = false;
			this.btnProcessQueueMsg.Click += new System.EventHandler(this.btnProcessQueueMsg_Click);
			// 
			// btnRegister
			// 
			this.btnRegister.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnRegister.Location = new System.Drawing.Point(457, 104);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Size = new System.Drawing.Size(67, 23);
			this.btnRegister.TabIndex = 3;
			this.btnRegister.Text = "Register";
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			// 
			// btnIsRegistered
			// 
			this.btnIsRegistered.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnIsRegistered.Location = new System.Drawing.Point(530, 75);
			this.btnIsRegistered.Name = "btnIsRegistered";
			this.btnIsRegistered.Size = new System.Drawing.Size(85, 23);
			this.btnIsRegistered.TabIndex = 8;
			this.btnIsRegistered.Text = "Is Registered";
			this.btnIsRegistered.Click += new System.EventHandler(this.btnIsRegistered_Click);
			// 
			// readQueTimer
			// 
			this.readQueTimer.Interval = 5000;
			this.readQueTimer.Tick += new System.EventHandler(this.readQueTimer_Tick);
			// 
			// pollTelteToServerTimer
			// 
			this.pollTelteToServerTimer.Enabled = true;
			this.pollTelteToServerTimer.Interval = 300000;
			this.pollTelteToServerTimer.Tick += new System.EventHandler(this.pollTelteToServerTimer_Tick);
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(457, 272);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(67, 47);
			this.btnClear.TabIndex = 12;
			this.btnClear.Text = "Clear";
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// btnVPNFailed
			// 
			this.btnVPNFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnVPNFailed.Location = new System.Drawing.Point(530, 192);
			this.btnVPNFailed.Name = "btnVPNFailed";
			this.btnVPNFailed.Size = new System.Drawing.Size(85, 20);
			this.btnVPNFailed.TabIndex = 14;
			this.btnVPNFailed.Text = "VPN Failed";
			this.btnVPNFailed.Click += new System.EventHandler(this.btnVPNFailed_Click);
			// 
			// btnUploadFailed
			// 
			this.btnUploadFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnUploadFailed.Location = new System.Drawing.Point(530, 219);
			this.btnUploadFailed.Name = "btnUploadFailed";
			this.btnUploadFailed.Size = new System.Drawing.Size(85, 20);
			this.btnUploadFailed.TabIndex = 15;
			this.btnUploadFailed.Text = "Upload Failed";
			this.btnUploadFailed.Click += new System.EventHandler(this.btnUploadFailed_Click);
			// 
			// btnDownloadFailed
			// 
			this.btnDownloadFailed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnDownloadFailed.Location = new System.Drawing.Point(530, 246);
			this.btnDownloadFailed.Name = "btnDownloadFailed";
			this.btnDownloadFailed.Size = new System.Drawing.Size(87, 20);
			this.btnDownloadFailed.TabIndex = 16;
			this.btnDownloadFailed.Text = "Download Failed";
			this.btnDownloadFailed.Click += new System.EventHandler(this.btnDownloadFailed_Click);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(620, 322);
			this.ControlBox = false;
			this.Controls.Add(this.btnDownloadFailed);
			this.Controls.Add(this.btnUploadFailed);
			this.Controls.Add(this.btnVPNFailed);
			this.Controls.Add(this.btnClear);
			this.Controls.Add(this.btnIsRegistered);
			this.Controls.Add(this.btnRegister);
			this.Controls.Add(this.btnProcessQueueMsg);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.btnMsgsToOthers);
			this.Controls.Add(this.btnMSGFCA);
			this.Controls.Add(this.btnSendMsg);
			this.Controls.Add(this.btnDownload);
			this.Controls.Add(this.btnUpload);
			this.Controls.Add(this.btnCheckServerOutbox);
			this.Controls.Add(this.btnCheckLocalOutbox);
			this.Controls.Add(this.btnDisconnect);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.txtDisplay);
			this.Name = "Form1";
			this.Text = "TransportManager";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.GotFocus += new System.EventHandler(this.OnFocus);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// The queues are created here and not in the constructor. The registration notice is sent
		/// only after they exist, because SendMessage returns early on a null queue.
		/// </summary>
		private void Form1_Load(object sender, EventArgs e)
		{
			CreateQueues();
			if (isRegistered)
			{
				Log.MessageLine("Message Sent: WM_MACHINE_IS_REGISTERED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
			}
		}
		
		/// <summary>
		/// Closes each queue that was created. The log is closed last so the closing line is still
		/// written.
		/// </summary>
		private void Form1_Closing(object sender, CancelEventArgs e)
		{
			//unload message queues
			if(_tmToFieldComputerQue != null)
				_tmToFieldComputerQue.Close();
			if(_tmToPackageManagerQue != null)
				_tmToPackageManagerQue.Close();
			if(_incomingMessageQueue != null)
				_incomingMessageQueue.Close();

			Log.MessageLine("Transport Manager Closing...");
			Log.close();
		}

        /// <summary>
        /// Formats as month/day/year followed by a 24-hour time; used as the download timestamp in
        /// the transfer history.
        /// </summary>
        public static string GetUTCTime()
        {
            DateTime dtNow = DateTime.UtcNow;
            return String.Format("{0:MM/dd/yyyy HH:mm:ss}", dtNow);
        }
		#region Message Queue Stuff

		//local functions
		void CreateQueues()
		{
			//create incoming P2P queue
			bool createdNew = false;
			// DataOnQueueChanged is raised on a thread other than the UI thread when data arrives.
			// createdNew is overwritten by each of the three constructors and never read.
			_incomingMessageQueue = new P2PMessageQueue(true, GlobalInfo.TM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);
			_incomingMessageQueue.DataOnQueueChanged += new EventHandler(IncomingMessageQueue_DataOnQueueChanged);

			//create outgoing queue for createing a P2P session with FieldComputer
			_tmToFieldComputerQue = new P2PMessageQueue(false, GlobalInfo.FC_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);

			//create outgoing queue for createing a P2P session with PackageManager
			_tmToPackageManagerQue = new P2PMessageQueue(false, GlobalInfo.PM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);
		}

		/// <summary>
		/// Invoke blocks until ReadMessageQueue has run on the UI thread. A transfer chain
		/// triggered by a message therefore runs there too, and any exception it throws ends up
		/// logged here.
		/// </summary>
		private void IncomingMessageQueue_DataOnQueueChanged(object sender, EventArgs e)
		{
			try
			{
				if (this.InvokeRequired)
				{
					// Must use the dispatching monitor to process this event because we are in a different thread
					this.Invoke(new UserInterfaceThreadDelegate(ReadMessageQueue));
				}
				else
				{
					ReadMessageQueue();
				}
			}
			catch (Exception err)
			{
				Log.MessageLine("ERROR: " + err.ToString());
			}
		}


		/// <summary>
		/// Hidden button that runs a single queue read by hand.
		/// </summary>
		private void btnProcessQueueMsg_Click(object sender, System.EventArgs e)
		{
			ReadMessageQueue();
		}

		//hear for incoming messages
		private void ReadMessageQueue()
		{
			// Check that the message queue is valid
			if (_incomingMessageQueue == null)
			{
				addToTextBox("Incoming Message Queue = null");
				return;
			}
			// A zero handle means the queue object exists but is not open.
			if (_incomingMessageQueue.Handle == IntPtr.Zero)
			{
				addToTextBox("Incoming Message Queue Handle = null");
				return;
			}

			// Get the message from the queue
			CustomMessage incomingCustomMessage;
			ReadWriteResult result;
			try
			{
				incomingCustomMessage = new CustomMessage();
				// A timeout of 0 means Receive does not wait; each call reads at most one message.
				result = _incomingMessageQueue.Receive(incomingCustomMessage, 0);
			}
			catch (Exception err)
			{
				Log.MessageLine("ERROR: " + err.ToString());
				addToTextBox("btnProcessQueueMsg_Click threw an Exception: See Log File.");
				return;
			}

			// Only Success leads to processing; every other result is just shown and logged
			// through addToTextBox.
			switch (result)
			{
				case ReadWriteResult.Success:
					ProcessIncomingMessage(incomingCustomMessage);

					
					break;
				case ReadWriteResult.BufferOverflow:
					addToTextBox("ReadMessageQueue = Queue Buffer Failed:");
					break;
				case ReadWriteResult.Disconnected:
					addToTextBox("ReadMessageQueue ReadWriteResult = Queue Disconnected:");
					break;
				case ReadWriteResult.InvalidHandle:
					addToTextBox("ReadMessageQueue ReadWriteResult = InvalidHandle");
					break;
				case ReadWriteResult.OutOfMemory:
					addToTextBox("ReadMessageQueue ReadWriteResult = OutOfMemory:");
					break;
				case ReadWriteResult.Timeout:
					addToTextBox("ReadMessageQueue ReadWriteResult = Timeout:");
					break;
				default:
					addToTextBox("ReadMessageQueue - ReadWriteResult Came Back Unknown");
					break;
			}
		}


		/// <summary>
		/// DeSerialize must run before MessageNumber and Message are read. Numbers with no case
		/// fall through the switch and are ignored, and the method returns true on every path.
		/// </summary>
		private bool ProcessIncomingMessage( CustomMessage incomingMessage )
		{
			incomingMessage.DeSerialize();

			string text;

			switch(incomingMessage.MessageNumber)
			{

                // The same number that btnConnect_Click and the test button send; received ones
                // are only displayed.
                case 0xAAAA:
				{
					text = String.Format("Received Message {0}: {1}", incomingMessage.MessageNumber, incomingMessage.Message);
					addToTextBox(text);
					break;
				}

                case GlobalInfo.WM_ETHERNET_USED_FCA_TM:
				{
					text = String.Format( @"Message from Field Computer Console {0}: Ethernet in use", incomingMessage.MessageNumber );
					addToTextBox(text);
					ethernetFree = false;
					break;
				}

                case GlobalInfo.WM_ETHERNET_FREE_FCA_TM:
				{
					text = String.Format( @"Message from Field Computer Console {0}: Ethernet free", incomingMessage.MessageNumber );
					addToTextBox(text);
					ethernetFree = true;
					break;
				}

                case GlobalInfo.WM_TRANSFER_NOW_FCA_TM:
				{
					text = String.Format( "Message from Field Computer Console {0}: Transfer Files Now", incomingMessage.MessageNumber );
					addToTextBox(text);

					// While a chain is already marked active, a second transfer request is only
					// reported and dropped.
					if( transferInProgress )
					{
						addToTextBox("File transfer already in progress.");
					}
					else
					{
						addToTextBox("");
						// transfer in progress flag
						transferInProgress = true;

						// connect to VPN, check local outbox, upload, poll, download, disconnect
						btnConnect_Click(null, null);
	    
						Thread.Sleep( 500 );

						btnCheckLocalOutbox_Click( null, null );
    
						Thread.Sleep( 500 );

						btnUpload_Click(null, null);
    
						Thread.Sleep(500);

						btnCheckServerOutbox_Click(null, null);
    
						Thread.Sleep( 500 );

						btnDownload_Click(null, null);
    
						Thread.Sleep( 500 );

						btnDisconnect_Click(null, null);

						// The whole chain runs synchronously, so the flag is cleared only after
						// the disconnect has returned.
						transferInProgress = false;
					}
					break;
				}
				
                case GlobalInfo.WM_REGISTER_NOW_FCA_TM:
				{
					text = String.Format( "Message from Field Computer Console {0}: Register Field Computer Now", incomingMessage.MessageNumber );
					addToTextBox(text);

					// GetRegistration needs the VPN; if the connect failed, it reports
					// WM_REGISTER_FAILED_TM_FCA itself.
					btnConnect_Click(null, null);
					GetRegistration();
					btnDisconnect_Click(null, null);
					
					Thread.Sleep( 500 );
					
					// After a failed attempt both values hold the "ERROR: ..." text, or null when
					// the server could not be reached.
					text = String.Format( "RegID: {0} DevID: {1}", registrationID, deviceID );
					addToTextBox(text);
					text = String.Format("Message To Field Computer Console {0}: Registration Complete", incomingMessage.MessageNumber );
					addToTextBox(text);
					break;
				}

                case GlobalInfo.WM_REG_STATUS_FCA_TM:
				{
					text = String.Format( "Message from Field Computer Console {0}: Registration Status Request", incomingMessage.MessageNumber );
					addToTextBox(text);
					CheckRegistration();
					break;
				}

                case GlobalInfo.WM_STATUS_SHUTDOWN_FCA_ALL:
					addToTextBox("Message Rcvd: WM_STATUS_SHUTDOWN_FCA_ALL");
				
					// The poll is stopped first so no new transfer can start. If a transfer is
					// already running, the close is deferred and pollTelteToServerTimer_Tick
					// performs it once the transfer ends.
					pollTelteToServerTimer.Enabled = false;

					if(transferInProgress)
					{
						exitTransportManager = true;
					}
					else
					{
						this.Close();
					}
					break;

			}

			return true;
		}

		/// <summary>
		/// Routes on the receiver name, and returns after only logging when the name is unknown,
		/// the queue is null or no reader is attached. A message sent while the other process is
		/// not listening is dropped, not kept.
		/// </summary>
		private void SendMessage( string receiver, uint msgNumber, string msgString )
		{	
			P2PMessageQueue queue;
			
			if(String.Compare(fieldComputer, receiver) == 0)
				queue = _tmToFieldComputerQue;
			else if(String.Compare("PackageManager", receiver) == 0)
				queue = _tmToPackageManagerQue;
			else
			{
				Log.MessageLine("No such receiver.");				
				Log.MessageLine("Exit SendMessage.");				
				return;
			}

			if(queue == null)
			{
				Log.MessageLine("Queue is NULL");
				Log.MessageLine("Exit SendMessage.");
				return;
			}

			if(queue.CurrentReaders == 0)
			{
				Log.MessageLine("Queue has no readers");
				Log.MessageLine("Exit SendMessage.");
				return;
			}


			try
			{
				CustomMessage customMessage = new CustomMessage();
				
				customMessage.MessageNumber = msgNumber;
				customMessage.Message = msgString;
				// Serialize packs the number and text into the message body before Send; a timeout
				// of 0 means Send does not wait for queue space.
				customMessage.Serialize();

				queue.Send(customMessage, 0);
			}
			catch(Exception err)
			{
				// Send errors are only logged; the caller gets no indication of failure.
				Log.MessageLine("ERROR: " + err.ToString());				
			}
		}

		#endregion


		#region Manager Functions
		//registration
		public void GetRegistration()
		{
			Log.MessageLine("Entered GetRegistration()");

			// All IDs and VPN credentials are cleared and stored first. A failed or unreachable
			// attempt therefore leaves no earlier registration in the configuration.
			GlobalInfo.settings.DeviceID = null;
			GlobalInfo.settings.RegistrationID = null;
			GlobalInfo.settings.VPNCode = null;
			deviceID = null;
			registrationID = null;
			GlobalInfo.VPNLogin = null;
			GlobalInfo.VPNPassword = null;

			this.myClient.StoreConfigXML();

			if (this.myVPNConnection.IsConnected())
			{
				addToTextBox("Getting registration information...");
				// deviceID goes in by ref, and it is null at this point after the clearing above.
				// A null return counts as success.
				Exception regExcep = this.myDeviceRegistrator.GetRegistrationId(ref deviceID, out registrationID, out GlobalInfo.VPNPassword);

				if (regExcep == null)
				{
					GlobalInfo.settings.DeviceID = deviceID;
					GlobalInfo.settings.RegistrationID = registrationID;
					GlobalInfo.VPNLogin = deviceID; // should be the same just make sure
					GlobalInfo.settings.VPNCode = GlobalInfo.VPNPassword;
					string tmpStr = string.Format("device ID:{0} registration ID:{1}", deviceID,registrationID);
					addToTextBox(tmpStr);
					Log.MessageLine("Storing XML Configuration");
					Log.MessageLine("VPN Login: " + GlobalInfo.VPNLogin + "VPN Pass: ********");
					this.myClient.StoreConfigXML();
					Log.MessageLine("Sending Message: WM_REGISTER_COMPLETE_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_COMPLETE_TM_FCA, "");
				}
				else
				{
					// Writes "ERROR: " plus the message into both IDs. The constructor,
					// CheckRegistration and the poll tick all treat any DeviceID containing
					// "ERROR" as unregistered, and VPNCode stays null from the clearing.
					GlobalInfo.settings.DeviceID = "ERROR: " + regExcep.Message;
					Log.MessageLine("ERROR: " + regExcep.ToString());
    				deviceID = "ERROR: " + regExcep.Message;
					GlobalInfo.settings.RegistrationID = "ERROR: " + regExcep.Message;
    				registrationID = "ERROR: " + regExcep.Message;
                    Log.MessageLine(registrationID);
					this.myClient.StoreConfigXML();
					Log.MessageLine("Sending Message: WM_REGISTER_FAILED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_FAILED_TM_FCA, "");
				}
			}
			else
			{	
				addToTextBox("Registration, could not reach server.");
				Log.MessageLine("Sending Message: WM_REGISTER_FAILED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_REGISTER_FAILED_TM_FCA, "");
			}
			
			// Reloads the configuration that was just stored, on every branch, so the GlobalInfo
			// values match what was persisted.
			this.myClient.LoadConfigXML();

			Log.MessageLine("Exit GetRegistration()");
		}

		/// <summary>
		/// Same registration test as the constructor; the field computer gets a reply only on the
		/// registered branch.
		/// </summary>
		public void CheckRegistration()
		{
			if (GlobalInfo.settings.DeviceID != null && GlobalInfo.settings.DeviceID.IndexOf("ERROR") == -1)
			{
				addToTextBox("Message to Field Computer: have registration info...");
				Log.MessageLine("Sending Message: WM_MACHINE_IS_REGISTERED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
			}
			else
			{
				addToTextBox("Does not have registration info...");
			}
		}

		#endregion
		
		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			uint rtrnVal = 0;
			string txtStr;

			Log.MessageLine("Entered btnConnect_Click()");
			Log.MessageLine("Sending Message: 0xAAAA");
			// This test number goes to the field computer on each call, before any connect
			// attempt.
			SendMessage(fieldComputer, 0xAAAA, "");

			// The VPN is not opened while the field computer reports the Ethernet link in use
			// (WM_ETHERNET_USED_FCA_TM). It stays blocked until WM_ETHERNET_FREE_FCA_TM sets
			// ethernetFree back to true.
			if(!this.myVPNConnection.IsConnected() && ethernetFree)
			{
				rtrnVal = this.myVPNConnection.Connect( out _RasConnection );
				txtStr = string.Format("Connection Status: {0}", rtrnVal);
				addToTextBox(txtStr);
				// Waits 3 seconds after every connect attempt, whatever its result, before
				// reporting it.
				Thread.Sleep( 3000 );

				if( rtrnVal == 0 /*0==Success*/ )
				{
					addToTextBox("VPN connected");
					Log.MessageLine("Sending Message: WM_VPN_CONNECTED_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_VPN_CONNECTED_TM_FCA, "");
				}
				else
				{
					addToTextBox("VPN failed to connect");
					Log.MessageLine("Sending Message: WM_VPN_FAIL_TO_CONNECT_TM_FCA");
					SendMessage(fieldComputer, GlobalInfo.WM_VPN_FAIL_TO_CONNECT_TM_FCA, "");
				}
			}
			else if(!ethernetFree)
			{
				addToTextBox("VPN failed to connect");
				addToTextBox("Ethernet is being used");
			}
			else
			{
				// An existing connection is reported with the same message as a fresh one, so the
				// field computer always receives WM_VPN_CONNECTED_TM_FCA whenever a VPN is up.
				addToTextBox("VPN is already connected");
				Log.MessageLine("Sending Message: WM_VPN_CONNECTED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_VPN_CONNECTED_TM_FCA, "");
			}
			Log.MessageLine("Exit btnConnect_Click()");
		}

		/// <summary>
		/// WM_VPN_DISCONNECTED_TM_FCA is sent on both branches, even when no VPN was up.
		/// </summary>
		private void btnDisconnect_Click(object sender, System.EventArgs e)
		{
			if(this.myVPNConnection.IsConnected())
			{
				this.myVPNConnection.Disconnect( _RasConnection );
				Thread.Sleep( 500 );
				addToTextBox("VPN disconnected");
				Log.MessageLine("Sending Message: WM_VPN_DISCONNECTED_TM_FCA");
				SendMessage(fieldComputer, GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA, "");
			}
			else
			{
				addToTextBox("VPN is already disconnected");
				SendMessage(fieldComputer, GlobalInfo.WM_VPN_DISCONNECTED_TM_FCA, "");
			}
		}

		private void btnRegister_Click(object sender, System.EventArgs e)
		{
			Log.MessageLine("Enter btnRegister_Click()");
			GetRegistration();
			Log.MessageLine("Exit btnRegister_Click()");
		}

		/// <summary>
		/// Only lists the outbox; no files are changed.
		/// </summary>
		private void btnCheckLocalOutbox_Click(object sender, System.EventArgs e)
		{
			Log.MessageLine("Enter btnCheckLocalOutbox_Click()");
			addToTextBox("Checking for files in Outbox...");

			string[] outboxContents = this.myMailbox.CheckOutBox();

			if(outboxContents.Length != 0)
			{
				foreach (string file in outboxContents)
                {
					addToTextBox(file);
                }
			}
			else
			{
				addToTextBox("No content in outbox");
			}
			Log.MessageLine("Exit btnCheckLocalOutbox_Click()");
		}

		private void btnCheckServerOutbox_Click(object sender, System.EventArgs e)
		{
			Log.MessageLine("Enter btnCheckServerOutbox_Click()");

			// The buttons are disabled for the duration of the poll and re-enabled afterwards. An
			// exception is logged with its message only, and no status lines are shown.
			DisableButtons();

			if (this.myVPNConnection.IsConnected() == true)
			{
				addToTextBox("Checking for files on server...");

				try
				{
					serverFiles = this.myClient.PollServer();

					if(serverFiles.Length != 0)
					{
						string[] txStatus = this.myMailbox.CompareContent( serverFiles );

						foreach (string status in txStatus)
						{
							addToTextBox(status);
						}

					}
					else
					{
						addToTextBox("No files on server");
					}
				}
				catch (Exception ex)
				{
					Log.MessageLine("Error: " + ex.Message);
				}
			}
			else
			{
                addToTextBox("Check for files on server...Failed");
                addToTextBox("VPN is not connected");
			}
			EnableButtons();

			Log.MessageLine("Exit btnCheckServerOutbox_Click()");
		}

		private void btnUpload_Click(object sender, System.EventArgs e)
		{
			long[] uploadSize;
			
			// The outbox is listed before the VPN check, so the listing happens even when the
			// upload is then refused.
			string[] outbox = this.myMailbox.CheckOutBox(out uploadSize);
			
			Log.MessageLine("Uploading...");

			if (this.myVPNConnection.IsConnected() == true)
			{
				if(outbox.Length > 0)
				{
					try
					{
						// WM_UPLOAD_FAILED_TM_FCA is sent when Upload returns false; the configuration
						// is still stored, but the outbox is cleared only after a full upload.
						bool uploaded = this.myClient.Upload();
						if( uploaded == true )
						{
							SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_COMPLETED_TM_FCA, "");
						}
						else
						{
							SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
						}

                        this.myClient.StoreConfigXML();

						// In debug mode the outbox files stay in place even after a successful
						// upload.
						if(!debugMode && uploaded)
						{
							this.myMailbox.DeleteOutBox();
						}
						
						Log.MessageLine("Uploading...Done");
					}
					catch (Exception ex)
					{
						Log.MessageLine("Error: " + ex.Message);
						SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
					}
				}
				else
				{
					Log.MessageLine("No files to upload");
					// An empty outbox is reported with the same message as a successful upload,
					// WM_UPLOAD_COMPLETED_TM_FCA.
					SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_COMPLETED_TM_FCA, "");

				}
			}
			else
			{
				Log.MessageLine("Uploading...Failed\r\nVPN is not connected");
				SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
			
			}
		}

		/// <summary>
		/// Any download failure returns early, before the configuration is stored and before the
		/// inbox is processed.
		/// </summary>
		private void btnDownload_Click(object sender, System.EventArgs e)
		{	
			Log.MessageLine("Downloading...");

			if (this.myVPNConnection.IsConnected() == true)
			{
				try
				{
					if( this.myClient.Download() == false )
					{
						Log.MessageLine("Downloading...Failed");
						SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
						
						return;
					}
				}
				catch (Exception ex)
				{
					Log.MessageLine("Downloading...Failed\r\nError: " + ex.Message);
					SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
					
					return;
				}

				this.myClient.StoreConfigXML();

				long[] downloadSize;
				
				// downloadSize[i] gives the size of inbox[i]; the loop below relies on the two
				// arrays lining up.
				string[] inbox = this.myMailbox.CheckInBox(out downloadSize);

				if(inbox.Length > 0)
				{
					// The history file is initialised before any entries are added and saved once
					// after the loop.
					TransferHistoryXML.InitTxRcvHistoryFile();
					
					for(int i = 0; i < inbox.Length; i++)
					{
                        string type = string.Empty;

						string extention = System.IO.Path.GetExtension( inbox[i] );
						Log.MessageLine("Status: downloaded file - " + inbox[i]);

						// The extension test is case-sensitive, so a file ending in ".SHP" is
						// recorded as "Unknown".
						if( extention == ".shp"||
							extention == ".dbf" ||
							extention == ".shx")
						{
							type = "Prescription Map";
						}
						else if( extention ==  ".ini")
						{
							//settings file - not recorded in the transfer history
							type = "Settings File";
						}
						else if( extention == ".zip" )
						{
							//Received a package file
							type = "Package File";
						}
						else if ( extention == "" )
						{
							Log.MessageLine("Error: no file extention, deleting - " + inbox[i]);
							// The name is prefixed with the mailbox root and "\MailBox\Inbox\"
							// before deletion: for "notes", the file deleted is root +
							// "\MailBox\Inbox\notes". It gets no history entry.
							inbox[i] = GlobalInfo.MailboxRoot[GlobalInfo.GetPlatformID()] + "\\MailBox\\Inbox\\" + inbox[i];
							System.IO.File.Delete(inbox[i]);
							continue;
						}
						else
						{
							//unknown
							type = "Unknown";
						}

                        if (type != "Settings File")
                        {
                            TransferHistoryXML.AddFileToList(inbox[i], GetUTCTime(), downloadSize[i].ToString(), type, "download");
                        }
					}

					TransferHistoryXML.SaveTxRcvHistoryFile();
					// The inbox is moved only after the history is saved; then the package manager
					// is notified, and then the field computer.
					this.myMailbox.MoveInbox();
					SendMessage("PackageManager", GlobalInfo.WM_RECEIVE_INBOX_TM_PM, String.Empty);
					SendMessage(fieldComputer, GlobalInfo.WM_RECEIVE_INBOX_TM_FCA, "");
					
					Log.MessageLine("Downloading...Done");
				}
				else
				{
					// When nothing was downloaded, neither process is sent a message.
					Log.MessageLine("No files downloaded");
				}
			}
			else
			{
				Log.MessageLine("Downloading...Failed\r\nVPN is not connected");
				SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
			}
		}

		/// <summary>
		/// This and the following click handlers send a single message by hand, without doing the
		/// work it normally reports.
		/// </summary>
		private void btnSendMsg_Click(object sender, System.EventArgs e)
		{
			Log.MessageLine("Enter btnSendMsg_Click()");
			Log.MessageLine("Sending Message: WM_RECEIVE_INBOX_TM_FCA");
			SendMessage(fieldComputer, GlobalInfo.WM_RECEIVE_INBOX_TM_FCA, "");
			Log.MessageLine("Exit btnSendMsg_Click()");
		}

		private void btnMSGFCA_Click(object sender, System.EventArgs e)
		{
			Log.MessageLine("Enter btnMSGFCA_Click()");
			
			Log.MessageLine("Sending Message: WM_TRANSFER_COMPLETE_TM_FCA");
			SendMessage(fieldComputer, GlobalInfo.WM_TRANSFER_COMPLETE_TM_FCA, "");
			
			Log.MessageLine("ExitbtnMSGFCA_Click()");
		}

		private void btnMsgToEpro_Click(object sender, System.EventArgs e)
		{
			SendMessage(fieldComputer, 0xAAAA, "Test Custom Message");
		}

		private void btnIsRegistered_Click(object sender, System.EventArgs e)
		{
			SendMessage(fieldComputer, GlobalInfo.WM_MACHINE_IS_REGISTERED_TM_FCA, "");
		}

		/// <summary>
		/// Disconnects the VPN if it is up and stores the configuration; Close then fires
		/// Form1_Closing, which releases the queues and the log.
		/// </summary>
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			if(myVPNConnection.IsConnected())
				myVPNConnection.Disconnect(_RasConnection);
			myClient.StoreConfigXML();
			Close();
		}

		/// <summary>
		/// Changes button states only; it does not stop queue messages or the poll timer from
		/// starting work.
		/// </summary>
		public void DisableButtons()
		{
			btnConnect.Enabled = false;
			btnDisconnect.Enabled = false;
			btnCheckLocalOutbox.Enabled = false;
			btnCheckServerOutbox.Enabled = false;
			btnClose.Enabled = false;
			btnUpload.Enabled = false;
			btnDownload.Enabled = false;
			btnSendMsg.Enabled = false;
			btnMSGFCA.Enabled = false;
			btnIsRegistered.Enabled = false;
            btnRegister.Enabled = false;
			btnMsgsToOthers.Enabled = false;
			btnVPNFailed.Enabled = false;
			btnUploadFailed.Enabled = false;
			btnDownloadFailed.Enabled = false;
			btnClear.Enabled = false;
		}

		public void EnableButtons()
		{
			btnConnect.Enabled = true;
			btnDisconnect.Enabled = true;
			btnCheckLocalOutbox.Enabled = true;
			btnCheckServerOutbox.Enabled = true;
			btnClose.Enabled = true;
			btnUpload.Enabled = true;
			btnDownload.Enabled = true;
			btnSendMsg.Enabled = true;
			btnMSGFCA.Enabled = true;
			btnIsRegistered.Enabled = true;
			btnRegister.Enabled = true;
			btnMsgsToOthers.Enabled = true;
			btnVPNFailed.Enabled = true;
			btnUploadFailed.Enabled = true;
			btnDownloadFailed.Enabled = true;
			btnClear.Enabled = true;
		}

		private void readQueTimer_Tick(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Unlike the queue-driven chain, this order polls and downloads before it uploads, and it
		/// has no pauses between steps.
		/// </summary>
		private void pollTelteToServerTimer_Tick(object sender, System.EventArgs e)
		{
			// A device without a usable ID never polls; the timer stays enabled, so the check
			// repeats at each interval.
			if ( GlobalInfo.settings.DeviceID == null || GlobalInfo.settings.DeviceID.IndexOf("ERROR") != -1)
			{
				// don't bother polling - no device ID
				return;
			}

			if(transferInProgress)
			{
				// transfer in progress, skip a poll
				return;
			}
			
			// Disable time so transfers won't stack
			pollTelteToServerTimer.Enabled = false;

			// transfer in progress flag
			transferInProgress = true;
			
			// connect to VPN, poll, download, check local outbox, upload, disconnect
			addToTextBox("");
			addToTextBox("Polling For Files To Transfer...");

			// As in the queue-driven chain, each step checks the VPN itself, so a failed connect
			// leads to failure reports from the later steps.
			btnConnect_Click(null, null);

			btnCheckServerOutbox_Click(null, null);

			btnDownload_Click(null, null);

			btnCheckLocalOutbox_Click( null, null );
			btnUpload_Click(null, null);

			btnDisconnect_Click(null, null);

			transferInProgress = false;

			addToTextBox("Polling Complete...");

			// Performs a shutdown that was deferred because this chain was running.
			if(exitTransportManager)
			{
				this.Close();
			}

			// Enable
			pollTelteToServerTimer.Enabled = true;
		}

		/// <summary>
		/// Each line is also written to the log. After appending, a text longer than 2000
		/// characters is cleared in full: 1990 characters plus a 10-character line and "\r\n" gives
		/// 2002, so the box empties.
		/// </summary>
		private void addToTextBox( string displayString)
		{
			Log.MessageLine(displayString);

			txtDisplay.Text += displayString;
			txtDisplay.Text += "\r\n";

			txtDisplay.SelectionStart = txtDisplay.Text.Length;
			txtDisplay.Select(txtDisplay.Text.Length, 0);
			txtDisplay.ScrollToCaret();
			if(txtDisplay.Text.Length > 2000)
				txtDisplay.Text = "";
		}

		private void btnClear_Click(object sender, System.EventArgs e)
		{
			txtDisplay.Text = "";
		}

		/// <summary>
		/// Outside debug mode the form hides itself whenever it gains focus, and DoEvents handles
		/// the hide at once.
		/// </summary>
		private void OnFocus(object sender, EventArgs e)
		{	
			if(!debugMode)
			{
				Hide();   
				Application.DoEvents();
			}


		}

		private void btnVPNFailed_Click(object sender, EventArgs e)
		{
			Log.MessageLine("Sending Message: WM_VPN_FAIL_TO_CONNECT_TM_FCA");
			SendMessage(fieldComputer, GlobalInfo.WM_VPN_FAIL_TO_CONNECT_TM_FCA, "");
		}

		private void btnUploadFailed_Click(object sender, EventArgs e)
		{
			Log.MessageLine("Sending Message: WM_UPLOAD_FAILED_TM_FCA");
			SendMessage(fieldComputer, GlobalInfo.WM_UPLOAD_FAILED_TM_FCA, "");
		}

		private void btnDownloadFailed_Click(object sender, EventArgs e)
		{
			Log.MessageLine("Sending Message: WM_DOWNLOAD_FAILED_TM_FCA");
			SendMessage(fieldComputer, GlobalInfo.WM_DOWNLOAD_FAILED_TM_FCA, "");
		}

		private delegate void SetAutoCallback();
		/// <summary>
		/// The delegate type that IncomingMessageQueue_DataOnQueueChanged uses to marshal
		/// ReadMessageQueue onto the UI thread.
		/// </summary>
		private delegate void UserInterfaceThreadDelegate();
	}
}
