/*
 * Runs as a hidden Windows CE form that waits for point-to-point queue messages from other
 * processes and unpacks packages found in the mailbox inbox. The constructor sets up the temp
 * folder and logging, then creates one read queue and two write queues. Each data event on the
 * read queue is marshalled to the UI thread, read as a CustomMessage and dispatched by message
 * number. On a received notice, each inbox file goes through CheckPayload, which runs the external
 * package utility to pull out and read its manifest, and then DeployPayload, which unpacks it with
 * the same utility and tells the field computer process that it is ready. Failures are reported to
 * the transport manager as an error status, and closing the form closes all three queues and the
 * log.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.MessagingCE;
using MessageQueueCustomMessage;
using PeltaDex.Core.ProgramServices;

using GalviVia;

namespace CompactFrameworkPackageManager
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button cmdSend;
        private System.Windows.Forms.Button btnProcessQueueMsg;
        private System.Windows.Forms.TextBox txtDisplay;

        /// <summary>
        /// Base folder for this platform, looked up by platform ID. It is static so the instance
        /// field sTempLoc can be built from it, and it is also the root of the package utility path
        /// used by run_packagecodec.
        /// </summary>
        public static string sFCALoc = GlobalInfo.PlatformDir[GlobalInfo.GetPlatformID()];
        
        /// <summary>
        /// Platform ID read once. ProcessIncomingMessage uses it to index MailboxRoot when scanning
        /// the inbox, while CheckPayload calls GetPlatformID again.
        /// </summary>
        private int platform = GlobalInfo.GetPlatformID();

        /// <summary>
        /// Scratch folder that CheckPayload extracts each package manifest into; the constructor
        /// creates it if it is missing.
        /// </summary>
        public string sTempLoc = sFCALoc + "\\File Transfer\\temp";

		//declare the required message queues
        private P2PMessageQueue _pmToFieldComputerQue;
        /// <summary>
        /// Write end toward the transport manager. SendMessage picks it when the receiver is
        /// "TransportManager", and all error statuses go out here.
        /// </summary>
        private P2PMessageQueue _pmToTransportManagerQue;
        /// <summary>
        /// Read end for messages addressed to this process; its DataOnQueueChanged event drives all
        /// message handling.
        /// </summary>
        private P2PMessageQueue _incomingMessageQueue;
        /// <summary>
        /// Name of the field computer process for this platform, set in the constructor.
        /// SendMessage compares its receiver argument against this exact string to choose
        /// _pmToFieldComputerQue.
        /// </summary>
        private string fieldComputer = "";
        /// <summary>
        /// When true, errors show as message boxes and the form stays visible. When false, errors
        /// go to the log and OnFocus hides the form. Nothing in this class sets it to true.
        /// </summary>
        private bool debugMode = false;


        /// <summary>
        /// One inbox package as read from its manifest. VRA jobs get their directories, output name
        /// and size filled in; INSTALL jobs get the package and the package folder only.
        /// </summary>
        public class packagejob
        {
            /// <summary>
            /// Set by CheckPayload. None means the manifest could not be read or named an unknown
            /// package type.
            /// </summary>
            public SFJobType jobtype;
            /// <summary>
            /// Full path of the package file in the inbox; UnzipPayload deletes it after a
            /// successful extraction.
            /// </summary>
            public string inputfilename;
            /// <summary>
            /// VRA only: the manifest's OutputName, sent as the message text of the VRA ready
            /// status.
            /// </summary>
            public string outputname;
            /// <summary>
            /// VRA only: the inbox folder. CheckPayload fills it in and logs it, but UnzipPayload
            /// and DeployPayload do not read it.
            /// </summary>
            public string sourcedir;
            /// <summary>
            /// Folder the package is unpacked into: RxMaps under the data directory for VRA, or
            /// package under the mailbox root for INSTALL.
            /// </summary>
            public string destdir;
            /// <summary>
            /// Manifest value PackageSizeInBytes; it is 0 when the key is missing or not an integer
            /// (see KeyValueFile.GetInt).
            /// </summary>
            public int PackageSizeInBytes;
        }

        /// <summary>
        /// Kind of work a package needs. DeployPayload switches on it, and ProcessIncomingMessage
        /// treats None as a failed check.
        /// </summary>
        public enum SFJobType
        {
            None = 0,
            Error = 1,
            VRA = 2,
            INSTALL = 3
        }

        /// <summary>
        /// Outcome of one package utility run: Success only for a zero exit code within the time
        /// limit.
        /// </summary>
        public enum PCDResp
        {
            Success = 0,
            Error = 1
        }

		/// <summary>
		/// Order matters: the log and fieldComputer must be ready before CreateQueues wires the
		/// queue event, because the handlers log and may send to fieldComputer as soon as a message
		/// arrives.
		/// </summary>
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            fieldComputer = GlobalInfo.PlatformProcess[GlobalInfo.GetPlatformID()]; //determines process receiving from each PM

            //  Making Temp Directory For File Transfer
            if (!Directory.Exists(sTempLoc))
            {
                // CreateDirectory also creates any missing parent folders of the temp path.
                Directory.CreateDirectory(sTempLoc);
            }
            //Strings names for all log files
            string logdescription = LoggingFacilities.ProgramInfo.GetInstance().Name + " logs";

            // The log folder is named after the program and placed under the current log path,
            // before the unique file name and header are made.
            LoggingFacilities.Log.setLogFilePath(LoggingFacilities.Log.LogFilePath + logdescription, true);
            LoggingFacilities.Log.createUniqueLogFileName();
            LoggingFacilities.Log.WriteLogHeader();

            LoggingFacilities.Log.MessageLine("    Platform:{0}", fieldComputer);
            LoggingFacilities.Log.MessageLine("******************************");


            //hide the form
            this.Visible = false;

			//Show the Form for Debuging Porposes
			if(debugMode)
			{
				// DoEvents lets the form paint right away, since the constructor has not yet
				// returned to the message loop.
				this.Visible = true;
				Application.DoEvents();
			}

            //create the message queues
            CreateQueues();
		}

        /// <summary>
        /// Runs on any close, including the shutdown message. The null checks cover queues that
        /// were never created if CreateQueues threw part way.
        /// </summary>
        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Close the message Queues
            if (_incomingMessageQueue != null)
                _incomingMessageQueue.Close();

            if (_pmToTransportManagerQue != null)
                _pmToTransportManagerQue.Close();

            if (_pmToFieldComputerQue != null)
                _pmToFieldComputerQue.Close();

            //Close The PM Log File
            LoggingFacilities.Log.close();
        }

        /// <summary>
        /// CreateQueues
        /// 
        /// This function creates the various message queues that are used throughout
        /// the package manager program
        /// </summary>
        private void CreateQueues()
        {
            //Bool used as a second function return
            bool createdNew;

            //create the incoming message queue
            _incomingMessageQueue = new P2PMessageQueue(true, GlobalInfo.PM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);
            // Subscribed right after the read end exists. The createdNew value from these calls
            // tells whether a new queue was made; it is not checked here.
            _incomingMessageQueue.DataOnQueueChanged += new EventHandler(IncomingMessageQueue_DataOnQueueChanged);

            //Create outgoing queues
            _pmToTransportManagerQue = new P2PMessageQueue(false, GlobalInfo.TM_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);
            // Both write ends are opened whether or not their reader process is running;
            // SendMessage checks CurrentReaders before each send.
            _pmToFieldComputerQue = new P2PMessageQueue(false, GlobalInfo.FC_READQUE_NAME, GlobalInfo.MAX_QUE_BUFFER_SIZE, GlobalInfo.MAX_QUE_MSGS, out createdNew);
         }

        /// <summary>
        /// IncomingMessageQueue_DataOnQueueChanged
        /// 
        /// This method is called by the underlying Compact Framework message queue object
        /// when there is data in the queue.  The underlying queue has a separate thread
        /// that checks the queue on a regular basis.  If, when it checks, there is data
        /// in the queue then an event is fired and we get here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IncomingMessageQueue_DataOnQueueChanged(object sender, EventArgs e)
        {
            //Send The Custom Event To The Main Queue Thread - Must Be Done Since
            //We Are Currently In The Background Thread And Must Invoke Back To The Main
            //Event Queue
            this.Invoke(new EventHandler(btnProcessQueueMsg_Click));
        }

        /// <summary>
        /// btnProcessQueueMsg_Click
        /// 
        /// This procedure is fired by user interface when the data on queue event fires in
        /// incoming message queue.  The message is then read into the local custom
        /// message.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnProcessQueueMsg_Click(object sender, EventArgs e)
        {
            //Create an object that represents the actual message incoming 
            CustomMessage receivedMessage;
            // Assigned only inside the try. The catch returns, so the switch below always sees a
            // value.
            ReadWriteResult lRtn;

            try
            {
                receivedMessage = new CustomMessage();
                // Waits at most 100 ms and reads a single message per call.
                lRtn = _incomingMessageQueue.Receive(receivedMessage, 100);
           
            }
            catch (Exception eR)
            {
                if (debugMode)
                {
                    MessageBox.Show("Exception converting message: " + eR.Message);
                }
                else
                {
                    LoggingFacilities.Log.LogException("btnProcessQueueMsg_Click(object sender, EventArgs e)", eR);

                }
                return;
            }

           // Only Success leads to processing. Every other result is reported by message box or
           // log line, and nothing is retried here.
           switch (lRtn)
           {
               case ReadWriteResult.Success:
                    //Process the message
                ProcessIncomingMessage(receivedMessage);
                break;
               case ReadWriteResult.BufferOverflow:
                   if (debugMode)
                   {
                       MessageBox.Show("btnProcessQueueMsg ReadWriteResult = Queue Buffer Failed:");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("Queue Buffer Failed:");
                   }
                   break;
               case ReadWriteResult.Disconnected:
                   if (debugMode)
                   {
                       MessageBox.Show("btnProcessQueueMsg ReadWriteResult = Queue Disconnected:");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = Queue Disconnected:");
                   }
                   break;
               case ReadWriteResult.InvalidHandle:
                   if (debugMode)
                   {
                       MessageBox.Show("btnProcessQueueMsg ReadWriteResult = ReadWriteResult = InvalidHandle:");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = InvalidHandle:");
                   }
                   break;
               case ReadWriteResult.OutOfMemory:
                   if (debugMode) 
                   {
                       MessageBox.Show("btnProcessQueueMsg ReadWriteResult = OutOfMemory:");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = OutOfMemory:");
                   }
                   break;
               case ReadWriteResult.Timeout:
                   if (debugMode)
                   {
                       MessageBox.Show("btnProcessQueueMsg ReadWriteResult = Timeout:");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("btnProcessQueueMsg ReadWriteResult = Timeout");
                   }
                   break;
               default:
                   if (debugMode)
                   {
                       MessageBox.Show("btnProcessQueueMsg - ReadWriteResult Came Back Unknown");
                   }
                   else
                   {
                       LoggingFacilities.Log.MessageLine("btnProcessQueueMsg - Queue ReadWriteResult Came Back Unknown");
                   }
                   break;
           }
        }

        /// <summary>
        /// ProcessIncomingMessage
        /// 
        /// This method is used to process the incoming message contained in the message
        /// object.  The actual functioning depends on the type of message received and
        /// the type of application that is being used
        /// </summary>
        /// <param name="incomingMessage"></param>
        private Boolean ProcessIncomingMessage(CustomMessage incomingMessage)
        {
            // Called before MessageNumber or Message are read. SendMessage calls Serialize before
            // sending, and this is the receiving side of that pair.
            incomingMessage.DeSerialize();

            // Message numbers are compared as uint, so each PMMsgType case is cast.
            switch (incomingMessage.MessageNumber)
            {
                case (uint)PMMsgType.WM_NEW_JOB_FILES_FCA_PM:
                    addDisplayText("Message Rcvd: WM_NEW_JOB_FILES_FCA_PM");
                    break;

                case (uint)PMMsgType.WM_TEST_FCA_ALL:
                    string s = String.Format("Received Message {0}: {1}", incomingMessage.MessageNumber, incomingMessage.Message);
                    addDisplayText(s);
                    LoggingFacilities.Log.MessageLine(s);
                    break;

                // Notice that new files are in the inbox. Every file found there is checked and
                // deployed in turn.
                case (uint)PMMsgType.WM_RECEIVED_FCA_TM:
                    addDisplayText("Received Message Received");

                    //check inbox for new job files
                    try
                    {
                        string[] filenames;
                        packagejob newJob;

                        // Lists every file in the inbox, including ones left from earlier failed
                        // extractions, since UnzipPayload deletes a file only after success.
                        filenames = Directory.GetFiles(GlobalInfo.MailboxRoot[platform] + "\\MailBox\\Inbox");

                        //Process all files in the inbox.
                        //If there is more than 1 per inbox check

                        foreach (string f in filenames)
                        {
                            // CheckPayload runs the package utility once to read the manifest, and
                            // DeployPayload runs it again for the real extraction.
                            newJob = CheckPayload(f);
                            // Only None counts as a failure here. An unzip failure inside
                            // DeployPayload only holds back the "ready" message.
                            if (newJob.jobtype != SFJobType.None)
                            {
                                DeployPayload(newJob);
                            }
                            else
                            {
                                LoggingFacilities.Log.MessageLine("SendingMessage: WM_STATUS_ERROR_PM_FCA");
                                // One error status is sent per bad file, and later files in the
                                // folder are still processed.
                                SendMessage("TransportManager", (uint)TMMsgType.WM_STATUS_ERROR_PM_FCA, "");
                            }
                        }
                    }
                    catch
                    {
                        // Any exception, such as a missing inbox folder or a failure while
                        // deploying one file, ends the loop and sends a single error status. The
                        // remaining files stay in the inbox for the next notice.
                        LoggingFacilities.Log.MessageLine("SendingMessage: WM_STATUS_ERROR_PM_FCA");
                        SendMessage("TransportManager", (uint)TMMsgType.WM_STATUS_ERROR_PM_FCA, "");

                    }
                    break;

                case (uint)PMMsgType.WM_VPN_DISCONNECTED_TM_FCA:
                    addDisplayText("Message Rcvd: WM_VPN_DISCONNECTED_TM_FCA");
                    break;

                case (uint)PMMsgType.WM_STATUS_ALLOTHERS_READY_FCA:
                    addDisplayText("Status Message Received");

                    break;
                // Close raises Closing, so Form1_Closing closes the queues and the log.
                case (uint)PMMsgType.WM_STATUS_SHUTDOWN_FCA_ALL:
                    addDisplayText("Message Rcvd: WM_STATUS_SHUTDOWN_FCA_ALL");
                    //close the Form
                    Close();
                    break;
                default:
                    // Written straight to the text box, so unknown message numbers do not reach
                    // the log.
                    txtDisplay.Text += "Currently Not Handled BY PM\r\n";
                    break;
            }
                // Returns true for every message number.
                return true;
        }

        /// <summary>
        /// SendMessage
        /// 
        /// This procedure is used to send a message to one of the other processes.  The calling process
        /// specifies a string to identify the other process ("TransportManager" or "FieldComputer")
        /// and an integer that represents the message being sent.  This is a general method.  Individual
        /// callers should use this to write methods that send specific types of messages to specific
        /// proccess.
        /// </summary>
        /// <param name="receiver"></param>
        /// <param name="msgNumber"></param>
        private void SendMessage(string receiver, uint msgNumber, string msgString)
        {
            
            
            P2PMessageQueue theOutgoingQueue;
            CustomMessage theOutgoingMsg;
            ReadWriteResult lRtn;
             
            LoggingFacilities.Log.MessageLine("Entered SendMessage");

            LoggingFacilities.Log.MessageLine("Rcvr: {0}",receiver);

            LoggingFacilities.Log.MessageLine("MsgNo: {0}", msgNumber);

            LoggingFacilities.Log.MessageLine("Msg: {0}", msgString);

            //determine the appropriate message queue to use
            if (String.Compare(fieldComputer, receiver) == 0 )
                theOutgoingQueue = _pmToFieldComputerQue;
            else if (String.Compare("TransportManager", receiver) == 0 ) 
                theOutgoingQueue = _pmToTransportManagerQue;
            else 
            {
                // String.Compare here is case-sensitive, so only an exact match of fieldComputer
                // or "TransportManager" is sent. Any other name is logged and dropped.
                LoggingFacilities.Log.MessageLine("No such receiver.");
                LoggingFacilities.Log.MessageLine("Exit SendMessage."); 
                return;
            }
            
            //Double check that the que actually exists and a reader exists
    
            if (theOutgoingQueue == null) 
            {
                LoggingFacilities.Log.MessageLine("Queue is NULL");
                LoggingFacilities.Log.MessageLine("Exit SendMessage."); 
                return;
            }

            LoggingFacilities.Log.MessageLine("Queue Name: {0}", theOutgoingQueue.QueueName);

            // With no process reading the queue, nothing is sent, so messages to a process that is
            // not running are lost rather than queued.
            if (theOutgoingQueue.CurrentReaders == 0) 
            {
                LoggingFacilities.Log.MessageLine("Queue has no readers");
                LoggingFacilities.Log.MessageLine("Exit SendMessage."); 
                return;
            }


            try
            {
                //create a message object
                theOutgoingMsg = new CustomMessage();
             
                //assigned the message number being sent
                theOutgoingMsg.MessageNumber = msgNumber;
                theOutgoingMsg.Message = msgString;
                // Packs MessageNumber and Message for the queue; the reader calls DeSerialize
                // before using them.
                theOutgoingMsg.Serialize();

                //send the message
                lRtn = theOutgoingQueue.Send(theOutgoingMsg, 0);
                // The result of Send, success or not, is only displayed and logged; nothing is
                // retried.
                addDisplayText("SendMessage ReadWriteResult: " + lRtn.ToString());
            }
            catch(Exception ex)
            {
                // Send failures are logged and swallowed, and callers get no result.
                LoggingFacilities.Log.LogException("SendMessage", ex);
            }

            LoggingFacilities.Log.MessageLine("Exit SendMessage.");
        }

        /// <summary>
        /// Runs PackageUtility.exe under sFCALoc with the given arguments, hides its window and
        /// waits up to 200 seconds. Standard output goes to a file during the run and is put back
        /// afterwards.
        /// </summary>
        public PCDResp run_packagecodec(string sOptions)
        {
            LoggingFacilities.Log.MessageLine("Entered run_packagecodec(string sOptions)");

            LoggingFacilities.Log.MessageLine(sOptions);
                                                         
            String redirectFile = null;
            Process myProcess = null;
            try
            {
                LoggingFacilities.Log.MessageLine("Package Utility Command Line: {0}", sFCALoc + @"\File Transfer\Wireless\PackageUtility.exe" + sOptions);

                string stdout_file = @"\stdout.txt";
                // The call returns the previous output target. It is kept in redirectFile so it
                // can be passed back to restore output, either here or in the catch.
                redirectFile = GlobalInfo.RedirectStandardOutputInvk( stdout_file);
                ProcessStartInfo startInfo = new ProcessStartInfo(sFCALoc + @"\File Transfer\Wireless\PackageUtility.exe", sOptions);
                startInfo.UseShellExecute = false;
                
                myProcess = Process.Start(startInfo);
                GlobalInfo.ShowWindowInvk(myProcess.MainWindowHandle, GlobalInfo.SW_HIDE);
                // 200000 ms is 200 seconds. WaitForExit returns when the process ends or the time
                // runs out, and HasExited below tells the two apart.
                myProcess.WaitForExit(200000);

                if (redirectFile != null)
                {
                    GlobalInfo.RedirectStandardOutputInvk(redirectFile); // reset stdout to default
                    if (File.Exists(stdout_file))
                    {
                        // Removes the capture file from the root folder once output has been
                        // restored.
                        File.Delete(stdout_file);
                    }
                }
                //check to see what the return code is from the program
                
                if(myProcess.HasExited == true)
                {
                    // Any nonzero exit code counts as failure, and the code itself is not logged.
                    if(myProcess.ExitCode != 0)
                    {
                        LoggingFacilities.Log.ErrorMessage("Package Codec: Exited with return code != 0");
                        LoggingFacilities.Log.MessageLine("Exit run_packagecodec(string sOptions)");
                        return PCDResp.Error;
                    }
                    else
                    {
                        LoggingFacilities.Log.MessageLine("Package Codec: Success");
                        LoggingFacilities.Log.MessageLine("Exit run_packagecodec(string sOptions)");
                        return PCDResp.Success;
                    }
                }
                else //Package Codec timed out
                {
                    LoggingFacilities.Log.ErrorMessage("Package Codec: Package Codec Timed Out");
                    // A run that has not exited is killed so it does not keep running after this
                    // method reports the error.
                    myProcess.Kill();
                    LoggingFacilities.Log.MessageLine("Exit run_packagecodec(string sOptions)");
                    return PCDResp.Error;
                }
            }
            catch(Exception exzip)
            {
                addDisplayText("Zip Utility Exception: See Log");
                LoggingFacilities.Log.LogException("run_packagecodec(string sOptions)", exzip);
                // Puts standard output back if the redirect was made before the exception.
                if (redirectFile != null)
                    GlobalInfo.RedirectStandardOutputInvk(redirectFile);
                LoggingFacilities.Log.MessageLine("Exit run_packagecodec(string sOptions)");
                return PCDResp.Error;
            }
            finally
            {
                // Frees the process handle on every path, including the early returns.
                if (myProcess != null)
                    myProcess.Close();
            }
        }

        /// <summary>
        /// Extracts the package into destdir with the utility and, on success, removes the inbox
        /// file and any manifest.txt left in destdir. Returns false when destdir cannot be created
        /// or the utility fails.
        /// </summary>
        public Boolean UnzipPayload( packagejob newJob)
        {
            
            LoggingFacilities.Log.MessageLine("Entered UnzipPayload(packagejob newJob)");

            Boolean thereturn = true;
            string options;

            if (!Directory.Exists(newJob.destdir))
            {
                try
                {
                    Directory.CreateDirectory(newJob.destdir);
                    LoggingFacilities.Log.MessageLine("{0} Directory created.",newJob.destdir);
                }
                catch
                {
                    LoggingFacilities.Log.MessageLine("Create Directory '{0}' failed.", newJob.destdir);
                    LoggingFacilities.Log.MessageLine("Sending Message: WM_STATUS_ERROR_PM_FCA");
                    // A failed folder creation sends its own error status to the transport
                    // manager; a failed extraction below does not.
                    SendMessage("TransportManager", (uint)TMMsgType.WM_STATUS_ERROR_PM_FCA, "");
                    return false;
                }
            }

            // The quotes keep each path as one argument even when it contains spaces. The input
            // file is followed by the target folder.
            options = "-overwrite=always -r -received \"" 
                + newJob.inputfilename + "\" \"" 
                + newJob.destdir + "\"";

            PCDResp retValue = run_packagecodec(options);

            if(retValue == PCDResp.Success)
            {
                //SUCCESS! 
                //ok to move sourcefile from inbox
                addDisplayText("Receive Done: Delete " + newJob.inputfilename + " from inbox");
                // Deleting the package keeps it from being checked again on the next inbox scan.
                // On failure it stays and is tried again then.
                File.Delete(newJob.inputfilename);
                // A manifest may come out with the content; it is removed if present.
                if (File.Exists(newJob.destdir + "\\manifest.txt"))
                    File.Delete(newJob.destdir + "\\manifest.txt");
            }
            else
            {
                addDisplayText("Unzip Failed:");
                thereturn =  false;
            }   

            LoggingFacilities.Log.MessageLine("Exit UnzipPayload(packagejob newJob)");  
                     
            return thereturn;
        }

        /// <summary>
        /// Builds a packagejob from one inbox file by extracting only its manifest into sTempLoc
        /// and reading PackageType from it. Returns a job of type None when the utility fails or
        /// the type is neither VRA nor INSTALL, and callers rely on that None.
        /// </summary>
        public packagejob CheckPayload( string sFilename)
        {
            LoggingFacilities.Log.MessageLine("Entered CheckPayload(string sFilename)");
            
            packagejob thejob = new packagejob();
            thejob.jobtype = SFJobType.None;

            
            string options; 
            // The code below expects this run to leave manifest.txt in sTempLoc.
            options = "-manifest -overwrite=always -r -received \"" 
                    + sFilename + "\" \"" 
                    + sTempLoc + "\"";

            PCDResp retValue = run_packagecodec(options);

            if (retValue == PCDResp.Success)
            {
                // The constructor loads the manifest at once; keys missing from it fall back to
                // the defaults given below.
                KeyValueFile kvf = new KeyValueFile(sTempLoc + "\\manifest.txt");

                // Matching is exact and case-sensitive. A missing key gives "none", which falls to
                // the default case.
                string pckgType = kvf.GetString("PackageType","none");

                switch(pckgType)
                {
                    case "VRA":
                        thejob.jobtype = SFJobType.VRA;
                        //set original needed Job Info
                        thejob.sourcedir = GlobalInfo.MailboxRoot[GlobalInfo.GetPlatformID()] + "\\MailBox\\Inbox";
                        thejob.destdir = GlobalInfo.DataDirectory[GlobalInfo.GetPlatformID()] + "\\RxMaps";
                        thejob.inputfilename = sFilename;
                        thejob.outputname = kvf.GetString("OutputName","No Output Name Specified");
                        thejob.PackageSizeInBytes = kvf.GetInt("PackageSizeInBytes",0);
                        break;
                    case "INSTALL":
                        thejob.jobtype = SFJobType.INSTALL;
                        thejob.inputfilename = sFilename;
                        // INSTALL jobs only get inputfilename and destdir; outputname and
                        // sourcedir stay null and the size stays 0.
                        thejob.destdir = GlobalInfo.MailboxRoot[GlobalInfo.GetPlatformID()] + "\\package";
                        break;

                    default:
                        thejob.jobtype = SFJobType.None;
                        break;
                }

                // Removed so the shared temp folder holds no manifest when the next inbox file is
                // checked.
                if (File.Exists(sTempLoc + "\\manifest.txt"))
                    File.Delete(sTempLoc + "\\manifest.txt");

                //log the job
                LoggingFacilities.Log.MessageLine("\tPackageJob Details:");
                LoggingFacilities.Log.MessageLine("\tdest dir: {0}", thejob.destdir);
                LoggingFacilities.Log.MessageLine("\tinput filename: {0}", thejob.inputfilename);
                LoggingFacilities.Log.MessageLine("\tjob type: {0}", thejob.jobtype);
                LoggingFacilities.Log.MessageLine("\toutput name: {0}", thejob.outputname);
                LoggingFacilities.Log.MessageLine("\tsource dir: {0}", thejob.sourcedir);
                LoggingFacilities.Log.MessageLine("\tsize: {0}", thejob.PackageSizeInBytes);


                LoggingFacilities.Log.MessageLine("Checking available disk space.");
            }

            LoggingFacilities.Log.MessageLine("Exit CheckPayload(string sFilename)");

            return thejob;
        }

        /// <summary>
        /// Unpacks the job through UnzipPayload and, for INSTALL and VRA, sends the matching ready
        /// status to the field computer process. VRA passes outputname as the message text. None
        /// and Error do nothing.
        /// </summary>
        public void DeployPayload( packagejob newJob)
        {
            LoggingFacilities.Log.MessageLine("Entered DeployPayload(packagejob newJob)");
           
            // The ready message goes out only when the extraction worked.
            switch (newJob.jobtype)
            {
                case SFJobType.INSTALL:
                    addDisplayText("Running Install Job");
                    if (!UnzipPayload(newJob))
                        break;
                    LoggingFacilities.Log.MessageLine("Sending Message: WM_STATUS_INSTALLPACKAGEREADY_PM_FCA");
                    SendMessage(fieldComputer, (uint)PMMsgType.WM_STATUS_INSTALLPACKAGEREADY_PM_FCA, "");
                    break;

                case SFJobType.VRA:
                    addDisplayText("New VRA Job Downloaded");
                    if (!UnzipPayload(newJob))
                        break;
                    LoggingFacilities.Log.MessageLine("Sending Message: WM_STATUS_VRAPACKAGEREADY_PM_FCA. Shape File Name: {0}", newJob.outputname);
                    SendMessage(fieldComputer, (uint)PMMsgType.WM_STATUS_VRAPACKAGEREADY_PM_FCA, newJob.outputname);
                    break;

                case SFJobType.None:
                    break;
                case SFJobType.Error:
                    break;
            }
            
            LoggingFacilities.Log.MessageLine("Exit DeployPayload(packagejob newJob)");
        }

        private void cmdSend_Click(object sender, System.EventArgs e)
        {
            // Sends a test message to the field computer queue; it is dropped if that queue has no
            // reader.
            SendMessage(fieldComputer, (uint)PMMsgType.WM_TEST_FCA_ALL, "Test Custom Message");
        }

        /// <summary>
        /// Each display line is also written to the log, and the caret moves to the end so the
        /// newest line shows. It must run on the UI thread, which the queue path meets through the
        /// Invoke in IncomingMessageQueue_DataOnQueueChanged.
        /// </summary>
        private void addDisplayText( string displayString)
        {
            LoggingFacilities.Log.MessageLine(displayString);
            txtDisplay.Text += displayString;
            txtDisplay.Text += "\r\n";
            txtDisplay.SelectionStart = txtDisplay.Text.Length;
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.cmdSend = new System.Windows.Forms.Button();
            this.btnProcessQueueMsg = new System.Windows.Forms.Button();
            this.txtDisplay = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // cmdSend
            // 
            this.cmdSend.Location = new System.Drawing.Point(424, 25);
            this.cmdSend.Name = "cmdSend";
            this.cmdSend.Size = new System.Drawing.Size(72, 20);
            this.cmdSend.TabIndex = 3;
            this.cmdSend.Text = "Send";
            this.cmdSend.Click += new System.EventHandler(this.cmdSend_Click);
            // 
            // btnProcessQueueMsg
            // 
            this.btnProcessQueueMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.btnProcessQueueMsg.Location = new System.Drawing.Point(195, 208);
            this.btnProcessQueueMsg.Name = "btnProcessQueueMsg";
            this.btnProcessQueueMsg.Size = new System.Drawing.Size(172, 23);
            this.btnProcessQueueMsg.TabIndex = 2;
            this.btnProcessQueueMsg.Text = "Control.Invoke Button";
            this.btnProcessQueueMsg.Visible = false;
            this.btnProcessQueueMsg.Click += new System.EventHandler(this.btnProcessQueueMsg_Click);
            // 
            // txtDisplay
            // 
            this.txtDisplay.Location = new System.Drawing.Point(14, 25);
            this.txtDisplay.Multiline = true;
            this.txtDisplay.Name = "txtDisplay";
            this.txtDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtDisplay.Size = new System.Drawing.Size(404, 177);
            this.txtDisplay.TabIndex = 4;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(511, 239);
            this.Controls.Add(this.txtDisplay);
            this.Controls.Add(this.btnProcessQueueMsg);
            this.Controls.Add(this.cmdSend);
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "PackageManager";
            this.GotFocus += new System.EventHandler(this.OnFocus);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
            this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// Hides the form again whenever it gets focus, keeping the package manager invisible
        /// unless debugMode is set.
        /// </summary>
        private void OnFocus(object sender, System.EventArgs e)
        {
            if (!debugMode)
            {
                this.Hide();
                Application.DoEvents();
            }
        }   
	}
}
