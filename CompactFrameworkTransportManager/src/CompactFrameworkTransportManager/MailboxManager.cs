/*
 * Manages three local folders under one platform-dependent root: an Inbox and Outbox under
 * MailBox, and a package folder. The constructor fixes all three paths once, and every other
 * method works on them. The Check methods list file names, and optionally sizes, in parallel
 * arrays. The Delete methods remove files one by one after testing that nothing else holds them
 * open, and MoveInbox copies inbox files out to fixed folders chosen by platform.
 * DirectoryInfo.GetFiles throws when a folder is missing, so the Create methods must run before a
 * Check or Delete on a folder that may not exist yet.
 */
using System;
using System.IO;
using GalviVia;

namespace CompactFrameworkTransportManager
{
	/// <summary>
	/// This class will handle the Management of Files in the POCKET PC 
	/// outbox directory.  The Ins and Outs.
	/// </summary>
	internal class MailboxManager
	{
		private string localInbox;
		private string localOutbox;
        private string localPackageDir;
		public MailboxManager()
		{
			// The platform ID indexes GlobalInfo.MailboxRoot only here, so all three folder paths
			// hang off that one root for the life of the object.
			int platformID = GlobalInfo.GetPlatformID();
			this.localInbox = GlobalInfo.MailboxRoot[platformID] + @"\MailBox\Inbox";
			this.localOutbox = GlobalInfo.MailboxRoot[platformID] + @"\MailBox\Outbox";
            this.localPackageDir = GlobalInfo.MailboxRoot[platformID] + @"\package";
		}
        ~MailboxManager()
        {
        }

        public void CreateOutbox()
        {
            if (!Directory.Exists(this.localOutbox))
            {
                Directory.CreateDirectory(this.localOutbox);
            }
        }
        public void CreateInbox()
        {
            if (!Directory.Exists(this.localInbox))
            {
                Directory.CreateDirectory(this.localInbox);
            }
        }


		/// <summary>
		/// Returns the outbox file names and fills size with the matching byte lengths, index for
		/// index: the file named at index i has length size[i]. An empty outbox gives two
		/// zero-length arrays, and subfolders are not listed.
		/// </summary>
		public string[] CheckOutBox(out long[] size)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(this.localOutbox);			
			FileInfo[] fileInfo = dirInfo.GetFiles();
			string[] returnvalue = new string[fileInfo.Length];
			size = new long[fileInfo.Length];
			if (fileInfo != null) 
			{
				for(int i = 0; i < fileInfo.Length; i++) 
				{
					returnvalue[i] = fileInfo[i].Name;

					size[i] = fileInfo[i].Length;//Get the size of the file
				}
			}

			return returnvalue;
		}

		public string[] CheckOutBox()
		{
			DirectoryInfo dirInfo = new DirectoryInfo(this.localOutbox);			
			FileInfo[] fileInfo = dirInfo.GetFiles();
			string[] str = new string[fileInfo.Length];
			if (fileInfo != null) 
			{
				for(int i = 0; i < fileInfo.Length; i++) 
				{				
					str[i] = fileInfo[i].Name;
				}
			}

			return str;
		}



		public void DeleteOutBox()
		{
			LoggingFacilities.Log.MessageLine("STATUS: Deleting Files in Outbox.");
			DirectoryInfo di = new DirectoryInfo(this.localOutbox);
			FileInfo[] fileInfo = di.GetFiles();
			///Are the files being transfered?
			int count = 0;
			// Each file is opened with FileShare.None and closed at once. If another process still
			// has it open, the open throws IOException, and the file is logged and skipped while
			// the loop goes on. count only rises on a successful delete, so the logged numbers run
			// 0, 1, 2 over deleted files alone.
			foreach (FileInfo finfo in fileInfo) 
			{
                try
                {
                    FileStream fs = File.Open(finfo.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
                    fs.Close();
                    LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), finfo.FullName);
                    File.Delete(finfo.FullName);
					count++;
                }
                catch (System.IO.IOException)
                {
                    LoggingFacilities.Log.MessageLine("Error: cannot access file for deletion: " + finfo.FullName);
                }
			}

		}//deleteOutBox

        /// <summary>
        /// Loose files get the same open-then-delete test as the outbox, and then each subfolder is
        /// removed with all its contents. Failures in that second step are not caught here and
        /// reach the caller.
        /// </summary>
        public void DeletePackageDir()
        {
            DirectoryInfo di = new DirectoryInfo(this.localPackageDir);
            FileInfo[] fileInfo = di.GetFiles();
            ///Are the files being transfered?
            foreach (FileInfo finfo in fileInfo)
            {
                try
                {
                    FileStream fs = File.Open(finfo.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
                    fs.Close();
                    File.Delete(finfo.FullName);
                }
                catch (System.IO.IOException)
                {
                    LoggingFacilities.Log.MessageLine("Error: cannot access package file for deletion: " + finfo.FullName);
                }
            }
            DirectoryInfo[] diinfo = di.GetDirectories();
            foreach (DirectoryInfo dinfo in diinfo)
            {
                Directory.Delete(dinfo.FullName, true);
            }
        }//deletePackageDir

		/// <summary>
		/// Same parallel-array contract as CheckOutBox(out long[]): sizes[i] is the byte length of
		/// the file named at index i.
		/// </summary>
		public string[] CheckInBox(out long[] sizes)
		{
			DirectoryInfo di = new DirectoryInfo(this.localInbox);
			FileInfo[] fileInfo = di.GetFiles();
			string[] str = new string[fileInfo.Length];
			sizes = new long[fileInfo.Length];
			if (fileInfo != null) 
			{
				for(int i = 0; i < fileInfo.Length; i++) 
				{
					str[i] = fileInfo[i].Name;
					sizes[i] = fileInfo[i].Length;
				}

			}
			return str;
		}//checkInBox()
		///get the inbox contents when we don't care about interval compares
		public string[] CheckInBox()
		{
			LoggingFacilities.Log.MessageLine("STATUS: Checking InBox for files.");
			DirectoryInfo di = new DirectoryInfo(this.localInbox);
			FileInfo[] fileInfo = di.GetFiles();
			string[] str = new string[fileInfo.Length];
			int count = 0;
			if (fileInfo != null) 
			{
				for(int i = 0; i < fileInfo.Length; i++) 
				{
					str[i] = fileInfo[i].Name;
					LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), fileInfo[i].Name);
					count++;
				}
			}
			return str;
		}//checkInBox()

		public void DeleteInBox()
		{
			LoggingFacilities.Log.MessageLine("STATUS: Deleting Files in InBox.");
			DirectoryInfo di = new DirectoryInfo(this.localInbox);
			FileInfo[] fileInfo = di.GetFiles();
			///Are the files being transfered?
			int count = 0;
			foreach (FileInfo finfo in fileInfo) 
			{
                try
                {
                    FileStream fs = File.Open(finfo.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
                    fs.Close();
                    LoggingFacilities.Log.MessageLine("STATUS: Deleting file {0}: {1}", count.ToString(), finfo.FullName);
                    File.Delete(finfo.FullName);
					count++;
                }
                catch (System.IO.IOException)
                {
                    LoggingFacilities.Log.MessageLine("Error: cannot access file for deletion: " + finfo.FullName);
                }
			}
		}//deleteInbox

		
		/// <summary>
		/// Copies inbox files to a fixed folder chosen by platform ID, overwriting any same-named
		/// file there, then deletes the inbox copy. Under ID 1 only files whose full path contains
		/// features.ini move; under ID 3 every file does; under other IDs nothing moves. Copying
		/// before deleting means a failed copy throws before the inbox file is lost.
		/// </summary>
		public void MoveInbox()
		{
			int platformID = GlobalInfo.GetPlatformID();
			DirectoryInfo di = new DirectoryInfo(this.localInbox);
			FileInfo[] fileInfo = di.GetFiles();
			foreach (FileInfo finfo in fileInfo) 
			{
				if (platformID == 1) 
				{
					if (finfo.FullName.IndexOf("features.ini") != -1) 
					{
						File.Copy(finfo.FullName,"\\Storage Card\\ePro\\File Transfer\\Wireless\\" + finfo.Name,true);
						File.Delete(finfo.FullName);
					}
				}
				else if (platformID == 3) 
				{
					File.Copy(finfo.FullName,"C:\\ePro\\WorkOrders\\rxMaps\\" + finfo.Name,true);
					File.Delete(finfo.FullName);
				}
			}
		}//moveInbox
		

		/// <summary>
		/// Returns just the names of the given server files, in the same order; no local file is
		/// read or compared.
		/// </summary>
		public string[] CompareContent(SellelinFile[] serverFiles)
		{
			int i = 0;
			string[] returnvalue = new string[serverFiles.Length];
			foreach(SellelinFile serverFile in serverFiles) 
			{
				returnvalue[i] = serverFile.Name();
				i++;
			}
			return returnvalue;
		}
	}//end MailBoxManager

}
