/*
 * Talks to the file server through HTTP GET and POST requests built from one base address. SetBase
 * checks a candidate address before adopting it, and GetSession fetches a session token. The
 * directory, put, get and delete calls pass that token as sn, together with directory and file
 * names, in the query string. Each call opens its own request, reads or writes the body, and
 * closes its readers, streams and response in finally. No state besides the base address is shared
 * between calls.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;

namespace CompactFrameworkTransportManager
{

	/// <summary>
	/// This is a class for Getting at and Interacting with the Sellelin Tactical Server
	/// It uses the REST API over HTTP
	/// </summary>
	internal class SellelinHTTP : SellelinProtocol
	{
		
		// Web Base URI
		private string _aBase;

		#region Constructor
		/// <summary>
		/// This is the Default Constructor.
		/// </summary>
		public SellelinHTTP()
		{
            // Starts from the file transfer site of WirelessDNS.siteList. SetBase can replace it
            // later, once a probe succeeds.
            _aBase = WirelessDNS.siteList[(int)WirelessDNS.siteIndex.WIRELESS_FILE_TRANSFER].address;	
		}
		#endregion


		#region Destructor
		~SellelinHTTP()
		{
		}
		#endregion



		#region Interface Section
		/// <summary>
		/// Get the Base URI.
		/// </summary>
		public string Base()
		{
			return _aBase;
		}

		/// <summary>
		/// Set the Base URI so the Client can account for the possible change to the Server IP 
		/// or DNS Name.
		/// </summary>
		/// <param name="aBase"></param>
		public void SetBase(string aBase) {
			string aQ;
			System.Net.WebRequest aWebRequest;
			System.Net.WebResponse aWebResponse = null;
			String aHeader;
			// Probes aBase + "/" with a GET, and the address is kept only when the reply carries
			// an X-Sellelin-Server header. A null argument re-probes the current base. On any
			// failure, whether a missing header or a network error, _aBase keeps its old value and
			// the exception goes back to the caller.
			if (aBase == null) { aBase = _aBase; }
			try {
				aQ = String.Format("{0}/",aBase);
				aWebRequest = System.Net.WebRequest.Create(aQ);
				aWebResponse = aWebRequest.GetResponse();
				aHeader = aWebResponse.Headers.Get("X-Sellelin-Server");
				if (aHeader == null) {
					throw new Exception("Bad URI at SetBase");
				}
				_aBase = aBase;
			} catch(Exception e) {
				throw e;
			} finally {
				if (aWebResponse != null) { aWebResponse.Close(); }
			}

		}
		
		///This Method allows the client to obtain a valid session token.
		public override SellelinSession GetSession(String aDevice)
		{
			string aQ;
			System.Net.WebRequest aWebRequest;
			System.Net.WebResponse aWebResponse = null;
			System.IO.StreamReader aReader = null;
			String aString = null;
			SellelinSession aSession
;			
			try
			{
				aQ = String.Format("{0}/getsession.aspx?dv={1}",this.Base(), aDevice);
				aWebRequest = System.Net.WebRequest.Create(aQ); 	
				aWebResponse = aWebRequest.GetResponse();
				aReader = new System.IO.StreamReader(aWebResponse.GetResponseStream());
				aString = aReader.ReadToEnd();
			} 
			catch(Exception e)
			{
                LoggingFacilities.Log.MessageLine("Error: at GetSession - " + e.Message);
				throw e;
			} 
			finally 
			{
				if (aReader != null) { aReader.Close(); }
				if (aWebResponse != null) { aWebResponse.Close(); }
			}
			// The body is split on CR LF, and its first piece becomes the session token, paired
			// with the device ID that was sent. A body that yields no pieces throws Bad Session.
			String[] aComponent = CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString( aString, "\r\n", true);
			if (aComponent.Length < 1) { throw new Exception("Bad Session"); }
			aSession = new SellelinSession(aComponent[0], aDevice);
			return aSession;
		}//getSession


		public override SellelinDirectory GetDirectory(String aSession, String aName, String aPath)
		{
			string aQ;
			System.Net.WebRequest aWebRequest;
			System.Net.WebResponse aWebResponse = null;
			System.IO.StreamReader aReader = null;
			String aString = null;
			SellelinDirectory aDirectory;
			try
			{
				// aPath is not sent to the server; it is only stored in the returned directory.
				aQ = String.Format("{0}/getdirectory.aspx?sn={1}&drName={2}",this.Base(), aSession, aName);
				aWebRequest = System.Net.WebRequest.Create(aQ); 	
				aWebResponse = aWebRequest.GetResponse();
				aReader = new System.IO.StreamReader(aWebResponse.GetResponseStream());
				aString = aReader.ReadToEnd();
			} 
			catch(Exception e)
			{
                LoggingFacilities.Log.MessageLine("Error: at GetDirectory - " + e.Message);
				throw e;
			} 
			finally 
			{
                if (aReader != null) {aReader.Close();}
                if (aWebResponse != null) {aWebResponse.Close();}
			}
			// Each line of the body is one entry. It is split on "?" and the first piece is taken
			// as the file name, so a line such as "a.txt?123" yields a SellelinFile named a.txt
			// under aName. Lines that split into nothing are dropped.
			String[] aComponent = CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString(aString, "\r\n", true);
			String aSep = "?";	
			ArrayList aList = new ArrayList(); 	
			for(int scan = 0; scan < aComponent.Length; scan++) 
			{
				SellelinFile aFile = null; 
				String[] aSubComponent = CompactFrameworkHelperFunctions.CF_HelperFunctions.CF_SplitString( aComponent[scan], aSep, true); 
				if (aSubComponent.Length > 0) { aFile = new SellelinFile(aName,aSubComponent[0]);}
				if (aFile != null) { aList.Add(aFile);}
			}
			SellelinFile[] aFiles = new SellelinFile[aList.Count];
			for(int scan = 0; scan < aList.Count; scan++) { aFiles[scan] = (SellelinFile)aList[scan];}
			aDirectory = new SellelinDirectory(aName, aPath, aFiles);
			return aDirectory;
		}//getDirectory

		/// <summary>
		/// This function Puts files on the server using an HTTP POST.
		/// </summary>
		/// <param name="aSession"></param>
		/// <param name="aDirectoryName"></param>
		/// <param name="aFileName"></param>
		public override void PutFile(string aSession, string aDirectoryName, string aFileName)
		{
            // The local file is opened before the request is built, so nothing is sent if the open
            // fails. The same aFileName string, path included, goes into the flName query value.
            Stream inStream = File.OpenRead(aFileName);            
			string xHTTP = "{0}/putfile.aspx?sn={1}&drName={2}&flName={3}";
			string aQ = string.Format(xHTTP,this.Base(),aSession,aDirectoryName,aFileName);
			System.Net.HttpWebRequest aWebRequest = (HttpWebRequest)WebRequest.Create(aQ);
			aWebRequest.Timeout = 10 * 60 * 1000; //Ten Minutes
            aWebRequest.KeepAlive = false;
			Stream aStreamWriter = null;
			System.Net.WebResponse aWebResponse = null;
			Stream aResponseStream = null;
			byte[] buffer;
			int	bytesRead;
			long limit;
			try
			{
				aWebRequest.Method = "POST";
				aWebRequest.ContentType = "application/octet-stream";
                // ContentLength comes from the local file length, and the loop sends 1024-byte
                // chunks until that many bytes are written. A 2500-byte file goes as 1024, 1024
                // and 452 bytes.
                aWebRequest.ContentLength = inStream.Length;
				aStreamWriter = aWebRequest.GetRequestStream();
				buffer = new byte[1024];
				limit = aWebRequest.ContentLength;
                LoggingFacilities.Log.MessageLine("Sending File: " + aFileName + " Size: " + limit.ToString());
				while(limit > 0)
				{
					bytesRead = inStream.Read(buffer, 0, buffer.Length);
					aStreamWriter.Write(buffer, 0, bytesRead);
					limit -= bytesRead;
				}
				// The request stream is closed before GetResponse so the body is complete. The
				// response body is only opened and closed, not read.
				aStreamWriter.Close();
			    aWebResponse = aWebRequest.GetResponse();
			    aResponseStream = aWebResponse.GetResponseStream();
				LoggingFacilities.Log.MessageLine("STATUS: File Uploaded.");
			} 
			catch (Exception e)
			{
                LoggingFacilities.Log.MessageLine("Error: sending file " + aFileName);
                LoggingFacilities.Log.MessageLine("Error: " + e.Message);
                inStream.Close();
				throw e;
			} 
			finally
			{
				if (aStreamWriter != null) { aStreamWriter.Close(); }
                if (inStream != null) { inStream.Close(); }
				if (aResponseStream != null) { aResponseStream.Close(); }
				if (aWebResponse != null) { aWebResponse.Close(); }
			}
		}//putFile(session,dn,fn)


		public override void DeleteFile(String aSession, String aDirectoryName, String aFileName)
		{
			string aQ;
			System.Net.WebRequest aWebRequest;
			System.Net.WebResponse aWebResponse = null;
			string xHTTP = "{0}/deletefile.aspx?sn={1}&drName={2}&flName={3}";
			// Errors here are logged and not rethrown, so the method returns normally whether or
			// not the server deleted the file.
			try
			{
				aQ = string.Format(xHTTP, this.Base(), aSession, aDirectoryName, aFileName);
				aWebRequest = System.Net.WebRequest.Create(aQ); 	
				aWebResponse = aWebRequest.GetResponse();
			
			} 
			catch(Exception e)
			{
                LoggingFacilities.Log.MessageLine("Error: at DeleteFile - " + e.Message);
			} 
			finally 
			{
				if (aWebResponse != null) { aWebResponse.Close(); }
			}
		}//deleteFile

		public override void GetFile(String aSession, String aDirectoryName, String aFileName, string localInbox)
		{
			string aQ;
			System.Net.WebRequest aWebRequest;
			System.Net.WebResponse aWebResponse = null;
			System.IO.Stream readStream = null;
			Stream outStream = null;
			string xHTTP = "{0}/getfile.aspx?sn={1}&drName={2}&flName={3}";
			try
			{
				aQ = string.Format(xHTTP, this.Base(), aSession, aDirectoryName, aFileName);
				aWebRequest = System.Net.WebRequest.Create(aQ); 	
				aWebResponse = aWebRequest.GetResponse();
				readStream = aWebResponse.GetResponseStream();			
				// The download is written under localInbox, and the resolved full path must start
				// with the inbox's full path plus a backslash. A name such as ..\x.txt resolves
				// outside the inbox and is refused before any file is created. Subfolders named
				// inside aFileName are created as needed.
				aFileName = localInbox + @"\" + aFileName;
				string aRoot = Path.GetFullPath(localInbox) + @"\";
				if (!Path.GetFullPath(aFileName).StartsWith(aRoot, StringComparison.OrdinalIgnoreCase))
				{
					throw new Exception("Bad file name at GetFile");
				}
				string aDir = Path.GetDirectoryName(aFileName);
				if (!Directory.Exists(aDir)) { Directory.CreateDirectory(aDir);}
				outStream = File.Create(aFileName);
			
				// Copies the response in 1024-byte reads until Read returns 0 at the end of the
				// body. File.Create has already truncated any earlier file of that name.
				byte[] buffer = new byte[1024];
				while(true) 
				{
					int aCount = readStream.Read(buffer, 0, buffer.Length);
					if (aCount == 0) { break; }
					outStream.Write(buffer, 0, aCount);
				}
			}
			catch (Exception e)
			{
                // Errors are logged and rethrown, and a partly written file is removed.
                LoggingFacilities.Log.MessageLine("Error: at GetFile - " + e.Message);
				if (outStream != null) { outStream.Close(); File.Delete(aFileName); }
				throw e;
			}
			finally
			{
				if (outStream != null) {outStream.Close(); }
				if (readStream != null) { readStream.Close(); }
				if (aWebResponse != null) { aWebResponse.Close(); }
			}
		}//getFile
		#endregion

	}//class SellelinHTTP
}
