/*
 * Moves files between local mailbox folders and a remote server, using one lazily created HTTP
 * protocol object and a cached session string. The constructor builds the inbox and outbox paths
 * from the platform's mailbox root and loads the shared settings into GlobalInfo. LoadConfigXML
 * then replaces the device, registration and remote directory names with any non-null settings and
 * clears the session. Upload sends every file in the local outbox, records it in the transfer
 * history and deletes it locally. Download pulls every file in the server's download directory
 * into the inbox and deletes each one on the server. Session calls Protocol itself, so callers can
 * use either accessor first.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using LoggingFacilities;
using GalviVia;

namespace CompactFrameworkTransportManager
{
	class SellelinClient
	{
		/// <summary>
		/// Fixed paths under the platform's mailbox root. StoreConfigXML writes them out as the
		/// download and upload paths.
		/// </summary>
		private string localInbox;
		private string localOutbox;

		private SellelinProtocol _aProtocol;
		private string _aDevice;
		private string _aRegistration;
		/// <summary>
		/// Cached session ID. Null means the next Session call asks the protocol for a new session
		/// for _aDevice.
		/// </summary>
		private string _aSession;
		
		/// <summary>
		/// Remote directory names start as "OUTBOX" and "INBOX", and local paths as the outbox and
		/// inbox. Only the names can be replaced from settings.
		/// </summary>
		private string _aUploadDirectoryName;
		private string _aUploadDirectoryPath;
		private string _aDownloadDirectoryName;
		private string _aDownloadDirectoryPath;
		
		public SellelinClient() {
			int platformIndex = GlobalInfo.GetPlatformID();
			localInbox = GlobalInfo.MailboxRoot[platformIndex] + @"\MailBox\Inbox";
			localOutbox = GlobalInfo.MailboxRoot[platformIndex] + @"\MailBox\Outbox";

			_aDevice = null;
			_aRegistration = null;
			_aSession = null;
			_aUploadDirectoryName = "OUTBOX";
			_aUploadDirectoryPath = localOutbox;
			_aDownloadDirectoryName = "INBOX";
			_aDownloadDirectoryPath = localInbox;
			
			// These settings are shared through GlobalInfo: LoadConfigXML reads them and
			// StoreConfigXML writes them back.
			GlobalInfo.settings = SettingsXML.GetSettingsFile();
		}
		
		~SellelinClient()
		{
		}

		/// <summary>
		/// A null setting keeps the constructor default, so a partial settings file still leaves
		/// usable directory names.
		/// </summary>
		public void LoadConfigXML()
		{
			if(GlobalInfo.settings.DeviceID != null)
			{	_aDevice		 = GlobalInfo.settings.DeviceID;
			}
			if(GlobalInfo.settings.RegistrationID != null)
			{	_aRegistration	 = GlobalInfo.settings.RegistrationID;
			}
			if(GlobalInfo.settings.DownloadName != null)
			{	_aDownloadDirectoryName		 = GlobalInfo.settings.DownloadName;
			}
			if(GlobalInfo.settings.UploadName != null)
			{	_aUploadDirectoryName = GlobalInfo.settings.UploadName;
			}
			// Clearing the cache stops a session obtained for an earlier device ID from being
			// reused.
			_aSession = null;
		}
		
		/// <summary>
		/// Saves the current directory names with the fixed local paths, and always resets
		/// DebugMode to "false".
		/// </summary>
		public void StoreConfigXML()
		{	GlobalInfo.settings.DebugMode = "false";
			GlobalInfo.settings.DownloadName = _aDownloadDirectoryName;
			GlobalInfo.settings.DownloadPath = localInbox;
			GlobalInfo.settings.UploadName = _aUploadDirectoryName;
			GlobalInfo.settings.UploadPath = localOutbox;

			GlobalInfo.settings.SaveSettings();
		}
		
		/// <summary>
		/// The session is requested once, on the first call, and reused until LoadConfigXML clears
		/// it.
		/// </summary>
		public string Session() {
			if (_aSession == null) {
				// Called only for its side effect of setting _aProtocol; without it, the next line
				// would dereference null on a first call.
				Protocol();
				SellelinSession session = _aProtocol.GetSession(_aDevice);
				_aSession = session.Session();
			}
			return _aSession;
		}
		
		/// <summary>
		/// Built once, with its base address taken from the wireless file-transfer entry of the
		/// WirelessDNS site list.
		/// </summary>
		public SellelinProtocol Protocol() {
			if (_aProtocol == null) {
				_aProtocol = new SellelinHTTP();
				SellelinHTTP sellelinHTTP = (SellelinHTTP)_aProtocol;
				if (sellelinHTTP != null) {
					sellelinHTTP.SetBase(WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address);
				}
			}
			return _aProtocol;
		}
		/// <summary>
		/// Returns false if any file was too large or failed on both attempts. Files that are
		/// locked by another process are skipped without changing the result.
		/// </summary>
		public bool Upload()
		{	bool allUploaded = true;
			string aDirectoryName = _aUploadDirectoryName;
			string aDirectoryPath = _aUploadDirectoryPath;
			
			// Get the SellelinProtocol instance
			SellelinProtocol aProtocol = Protocol();
			// Get the session
			string aSession = Session();
			// Get the directory
			SellelinDirectory aDirectory = aProtocol.GetDirectory(aSession, aDirectoryName, aDirectoryPath);
			
			// The files sent are those in the local folder, not those listed by the server
			// directory.
			DirectoryInfo directory = new DirectoryInfo(aDirectoryPath);
			FileInfo[] files = directory.GetFiles();

			for(int i = 0; i < files.Length ; i++)
			{	try
				{	FileStream tempFile = File.Open(files[i].FullName,FileMode.Open,FileAccess.Read,FileShare.None);
					// Opening with FileShare.None and closing at once checks that no other process
					// holds the file. On an IOException the file stays in the outbox for a later
					// Upload call.
					tempFile.Close();
				} 
				catch(System.IO.IOException)
				{	Log.MessageLine("Error: cannot access file: " + files[i].FullName);
					Thread.Sleep(200);
					continue;
				}

				try {
					// Oversized files are never sent; they are deleted and recorded in the history
					// as failures.
					if(files[i].Length > GlobalInfo.FILE_SIZE_LIMIT) //20MB in bytes
					{
						Log.MessageLine("Error: Exceeds Size Limit - " + files[i].Name);
						DeleteOnFailure(files[i],"Exceeds Size Limit");
						allUploaded = false;
					}
					else
					{
						UploadFile(aDirectoryName, files[i].FullName);
						Log.MessageLine("Sending File: " + files[i].FullName + " complete");
						AddFileToHistory(files[i]);
					}
				} catch {
					// Any exception from the first attempt triggers one retry after 100 ms. A
					// second failure deletes the file and records it as a timeout.
					try
					{				
						if(files[i].Length > GlobalInfo.FILE_SIZE_LIMIT) //20MB in bytes
						{
							Log.MessageLine("Error: Exceeds Size Limit - " + files[i].Name);
							DeleteOnFailure(files[i],"Exceeds Size Limit");
							allUploaded = false;
						}
						else
						{
							Thread.Sleep(100);
							UploadFile(aDirectoryName, files[i].FullName);
							Log.MessageLine("Sending File: " + files[i].FullName + " complete");
							AddFileToHistory(files[i]);
						}
					} catch {
						Log.MessageLine("Error: System Upload Timeout - " + files[i].Name + " complete");
						DeleteOnFailure(files[i],"System Upload Timeout");
						allUploaded = false;
					}
				}
			}
			return (allUploaded);
		}
		
		/// <summary>
		/// Gets the protocol and session through the lazy accessors, so it also works when called
		/// without Upload.
		/// </summary>
		public void UploadFile(string aDirectoryName, string aFileName) {
			// Get the SellelinProtocol instance
			SellelinProtocol aProtocol = Protocol();
			// Get the session
			string aSession = Session();
			aProtocol.PutFile(aSession,aDirectoryName,aFileName);
		}
		
		/// <summary>
		/// Files named "status.*" are deleted at once with no history entry. Any other file is
		/// deleted only once it can be opened exclusively, and is then recorded with a "FAILED: "
		/// name prefix.
		/// </summary>
		public void DeleteOnFailure(FileInfo aFileName,string errorMsg)
		{	//	prevent the logging from seeing errors
			string trimmedFileName = aFileName.Name;
			if(trimmedFileName.StartsWith("status."))
			{	File.Delete(aFileName.FullName);
				return;
			}

			//	Wait for the file to be released before droping it.
			int timeoutCounter = 0;
			bool fileReadyToDelete = false;
			FileStream fileStream = null;
			// Retries every 100 ms and gives up after 601 failed opens (about 60 s of sleeping).
			// In that case it returns with the file neither deleted nor recorded.
			while(fileReadyToDelete == false)
			{	try
				{	fileStream = aFileName.Open(FileMode.Open,FileAccess.ReadWrite,FileShare.None);
					fileReadyToDelete = true;
				} catch(IOException)
				{	Thread.Sleep(100);
					timeoutCounter++;
					if(timeoutCounter > 600)
						return;
				}
				finally
				{	if( fileStream != null)
						fileStream.Close();
				}
			}

			File.Delete(aFileName.FullName);
			//	go ahead and delete the file so no other attempts are made
			//	to retransmit it
			trimmedFileName = string.Format("FAILED: {0}",aFileName.Name);
			// Makes sure the history list has been loaded from disk, or the history file created,
			// before an entry is added.
			TransferHistoryXML.InitTxRcvHistoryFile();
			TransferHistoryXML.AddFileToList(	trimmedFileName, 
				Form1.GetUTCTime(),
				aFileName.Length.ToString(),
				errorMsg, 
				"upload"	); 
			//	Add the failed file to the system history so a user can resolve it later
			TransferHistoryXML.SaveTxRcvHistoryFile();
		}

		/// <summary>
		/// The history file is saved before the local file is deleted, so a successful send is
		/// recorded even if the delete throws.
		/// </summary>
		public void AddFileToHistory(FileInfo aFileName)
		{	//	prevent the logging from seeing errors
			string trimmedFileName = aFileName.Name;
			if(trimmedFileName.StartsWith("status.") == true)
			{	File.Delete(aFileName.FullName);
				return;
			}

			// add the file transfer info to the history file
			TransferHistoryXML.InitTxRcvHistoryFile();
			string displayName = string.Empty;
			// The comparison is case-sensitive: "a.zip" is shown as "As-Applied", but "a.ZIP" as
			// "Unknown".
			string tempEnd = Path.GetExtension(trimmedFileName);
			if(tempEnd == ".zip")
			{	displayName = "As-Applied";
			}
			else
			{	displayName = "Unknown";
			}
			Log.MessageLine("Adding to history file: " + trimmedFileName);
			TransferHistoryXML.AddFileToList(trimmedFileName, 
				Form1.GetUTCTime(),
				aFileName.Length.ToString(),
				displayName, 
				"upload"); // this is for the upload direction
			TransferHistoryXML.SaveTxRcvHistoryFile();
			File.Delete(aFileName.FullName);
		}

		/// <summary>
		/// Stops at the first failure and returns false. Files handled before that point are
		/// already in the inbox and deleted from the server.
		/// </summary>
		public bool Download() {
			string aDirectoryName = _aDownloadDirectoryName;
			string aDirectoryPath = _aDownloadDirectoryPath;
			
			// Get the SellelinProtocol instance
			SellelinProtocol aProtocol = Protocol();
			// Get the session
			string aSession = Session();
			// Get the directory
			SellelinDirectory aDirectory = aProtocol.GetDirectory(aSession, aDirectoryName, aDirectoryPath);
			
			SellelinFile[] files = aDirectory.Files();
			for (int i = 0; i < files.Length; i++) {
				try {
					DownloadFile(aDirectoryName, files[i].Name());
				} catch (Exception ex) {
					Log.MessageLine("Error: downloading " + ex.Message);
					return (false);
				}
			}
			return (true);
		}
		
		/// <summary>
		/// The server copy is deleted only after GetFile returns; if GetFile throws, the file stays
		/// on the server.
		/// </summary>
		public void DownloadFile(string aDirectoryName, string aFileName) {
			// Get the SellelinProtocol instance
			SellelinProtocol aProtocol = Protocol();
			// Get the session
			string aSession = Session();
			// Get the file
			aProtocol.GetFile(aSession, aDirectoryName, aFileName, localInbox);
			// Delete the file
			aProtocol.DeleteFile(aSession, aDirectoryName, aFileName);
		}
		


		/// <summary>
		/// Lists the server's download directory without fetching or deleting anything.
		/// </summary>
		public SellelinFile[] PollServer()
		{
			SellelinProtocol	aProtocol;
			string			aSession;
			SellelinDirectory	aDirectory;

			SellelinFile[] files = null;
			
			// Get the SellelinProtocol instance
			aProtocol = Protocol();
			// Get the session
			aSession = Session();
			// Get the directory
			aDirectory = aProtocol.GetDirectory(aSession, _aDownloadDirectoryName, _aDownloadDirectoryPath);
			
			files = aDirectory.Files();
			return (files);
			}
	}
}
