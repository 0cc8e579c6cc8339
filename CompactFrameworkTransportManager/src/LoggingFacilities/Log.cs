using System;
using System.IO;

namespace LoggingFacilities {
	/// <summary>
	/// Static wrapper over a single LogFile; every public member goes through that one instance, so
	/// calling close() leaves it null and later calls then fail.
	/// </summary>
	public static class Log {
		
		/// <summary>
		/// Keeps the path and name apart; Path always ends in a directory separator, so the full
		/// name is Path+Name.
		/// </summary>
		private class LogFile
		{	private StreamWriter	logFile;
			private string			logFilePath = "";
			private string			logFileName = "";		
		
			public	LogFile()
			{	logFile = null;			
				logFilePath=ProgramInfo.GetInstance().ExePath;
				logFileName = ProgramInfo.GetInstance().Name +".log";
			}

			~LogFile()
			{	close();
			}

			public string Name
			{	get {return logFileName;}
				set {logFileName = value;}
			}
			public string Path
			{	get {return logFilePath;}
			}

			/// <summary>
			/// Switches logging to an existing file: the current log is closed and deleted, then
			/// the given file is opened for append. On any exception the returned path is whatever
			/// was set before the failure.
			/// </summary>
			public string openExistingLogFile(string existingLogFilePath, bool deleteExistingLogFile)
			{	if(existingLogFilePath == null)
					return logFilePath;
				if(existingLogFilePath.Length== 0)
					return logFilePath;
				if(!File.Exists(existingLogFilePath))
					return logFilePath;
				DirectoryInfo directory = new DirectoryInfo(existingLogFilePath);
				int lastBackSlash;
				string newLogFileName;
				string newLogFilePath;
				// Splits "dir\\name.log" at the last separator; the trailing-separator loop below
				// strips runs such as "dir\\\\" before one separator is added back.
				lastBackSlash = existingLogFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar.ToString());
				newLogFileName = existingLogFilePath.Substring(lastBackSlash+1);
				newLogFilePath = existingLogFilePath.Substring(0,lastBackSlash);
				while(lastBackSlash == (newLogFilePath.Length-1))
				{	newLogFilePath= newLogFilePath.Substring(0,lastBackSlash);
					lastBackSlash = newLogFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar.ToString());
				}
				newLogFilePath += System.IO.Path.DirectorySeparatorChar;

				// Naming the file already in use returns early, so the active log is not deleted
				// out from under itself.
				if(String.Compare(logFilePath+logFileName,newLogFilePath+newLogFileName) == 0)
					return logFilePath;

				try
				{	if(logFile != null)
					{	logFile.Close();
						logFile = null;
					}
					if(File.Exists(logFilePath+logFileName))
						File.Delete(logFilePath+logFileName);
					logFilePath = newLogFilePath;
					logFileName = newLogFileName;
					FileStream logStream = new FileStream(logFilePath+logFileName,FileMode.Append,FileAccess.Write,FileShare.Write);
					logFile = new StreamWriter(logStream);
					logFile.AutoFlush = true;
				} catch
				{	return logFilePath;
				}

				return logFilePath;
			}

			/// <summary>
			/// Moves the log to a new directory under the same name, copying the old contents when
			/// the old file exists. deleteExistingLogFile decides whether the old copy stays.
			/// </summary>
			public string setLogFilePath(string newPath,bool deleteExistingLogFile)
			{	if(newPath == null)
					return logFilePath;
				if(newPath.Length== 0)
					return logFilePath;
				DirectoryInfo directory = new DirectoryInfo(newPath);
				int lastBackSlash;
				lastBackSlash = newPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar.ToString());
				while(lastBackSlash == (newPath.Length-1))
				{	newPath= newPath.Substring(0,lastBackSlash);
					lastBackSlash = newPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar.ToString());
				}
				newPath += System.IO.Path.DirectorySeparatorChar;

				// A plain ordinal comparison, so the same directory written with different case
				// counts as a change.
				if(String.Compare(logFilePath,newPath) == 0)
					return logFilePath;

				try
				{	if(!Directory.Exists(newPath))
						Directory.CreateDirectory(newPath);
					if(logFile != null)
					{	logFile.Close();
						logFile = null;
					}
					if(File.Exists(logFilePath+logFileName))
						File.Copy(logFilePath+logFileName,newPath+logFileName,true);
					if(deleteExistingLogFile == true)
						File.Delete(logFilePath+logFileName);
					FileStream logStream = new FileStream(newPath+logFileName,FileMode.Append,FileAccess.Write,FileShare.Write);
					logFilePath = newPath;
					logFile = new StreamWriter(logStream);
					logFile.AutoFlush = true;
				} catch
				{	return logFilePath;
				}

				return logFilePath;
			}

			/// <summary>
			/// The name carries a millisecond timestamp, for example "App_20240101120000123.log";
			/// the old file is copied to that name and then deleted, which amounts to a rename.
			/// </summary>
			public string createUniqueLogFileName()
			{	DateTime date = DateTime.Now;
				string newLogFileName;
				newLogFileName = ProgramInfo.GetInstance().Name +"_"+ date.ToString("yyyyMMddHHmmssfff");
				newLogFileName += ".log";

				if(String.Compare(newLogFileName,logFileName)==0)
					return logFileName;

				if(logFile != null)
				{	logFile.Close();
					logFile = null;
				}
				if(File.Exists(logFilePath+logFileName))
				{	File.Copy(logFilePath+logFileName,logFilePath+newLogFileName);
					File.Delete(logFilePath+logFileName);
				}
				logFileName = newLogFileName;
				FileStream logStream = new FileStream(logFilePath+logFileName,FileMode.Append,FileAccess.Write,FileShare.Write);
				logFile = new StreamWriter(logStream);
				logFile.AutoFlush = true;
				return logFileName;
			}

			/// <summary>
			/// Opens the file lazily on first write, so a log that was closed or never opened comes
			/// back in append mode.
			/// </summary>
			public void Write(string message)
			{	if(logFile == null)
				{	FileStream logStream = new FileStream(logFilePath+logFileName,FileMode.Append,FileAccess.Write,FileShare.Write);
					logFile = new StreamWriter(logStream);
					logFile.AutoFlush = true;
				}
				logFile.Write(message);
			}

			/// <summary>
			/// Closing twice is harmless because the writer is only closed while its stream is
			/// still writable.
			/// </summary>
			public void close()
			{	if(logFile != null && logFile.BaseStream.CanWrite == true)
					logFile.Close();
				logFile = null;
			}
		}

		#region static members

		static private LogFile logFile = new LogFile();
		///	Open an existing log file for the new log messages to be added to.
		static public void openExistingLogFile(string logFilePath)
		{	if(logFilePath == null)
				return;
			if(logFilePath.Length== 0)
				return;
			if(!File.Exists(logFilePath))
				return;
			logFile.openExistingLogFile(logFilePath,true);
		}
		//	Set the path to where the new log file will be stored.
		//	If the directory does not exist it will be created.
		//	If there is already a log file in the directory, it will be copied
		//	to the new directory and the file will be closed along with the log file
		//	in the initial directory.
		//	The new log file in the new directory will have the same name as the old
		//	file and be open for any messages written to it.
		//	If the operation fails for any reason, the then current directory will
		//	not change.
		//	Returns the current log file directory
		static public string setLogFilePath(string newPath,bool deleteExistingLogFile)
		{	if(newPath == null)
				return logFile.Path;
			if(newPath.Length== 0)
				return logFile.Path;
			if(logFile == null)
				return "";
			return logFile.setLogFilePath(newPath,deleteExistingLogFile);
		}

		//	creates a unique log file name based on the date aswell as the program name
		//	the current (if any) log file will be renamed to this new filename.
		static public string createUniqueLogFileName()
		{	return logFile.createUniqueLogFileName();
		}

		static public string	LogFileName{
			get{
				return logFile.Name;
			}
		}
		static public string	LogFilePath{
			get{
				return logFile.Path;
			}
		}

		public  static void WriteLogHeader()
		{	DateTime time = DateTime.UtcNow;			
			// The RFC1123 "R" pattern has no milliseconds, so "fff" is spliced in before " GMT".
			string timeStamp = time.ToString("R").Replace(" GMT","." + time.ToString("fff") + " GMT");
			
			MessageLine("        Name:{0}", ProgramInfo.GetInstance().Name);
			MessageLine("     Version:{0}", ProgramInfo.GetInstance().GetVersionString());
			MessageLine("   TimeStamp:{0}", timeStamp);
			MessageLine("******************************");
		}

		public static void MessageLine(string formatter, params Object[] items)
		{
			string formattedMessage = string.Format(formatter, items);
			formattedMessage += "\r\n";
			Message(formattedMessage);			
		}

		public static void ErrorMessage(string formatter, params Object[] items)
		{
			string buffer;
			buffer = string.Format(formatter, items);
			buffer = "ERROR:" + buffer;
			buffer += "\r\n";
			// Writes directly rather than through Message, with an "ERROR:" prefix and a line
			// terminator.
			logFile.Write(buffer);
		}


		/** public static void EmptyLine()
		 ** terminate the current line with a line terminator
		 ** (this is used to force a line of logging out
		 **  when a format string does not end with "\r\n"
		 **/
		static public void EmptyLine()
		{	Message("\r\n");
		}

		/** public static void LogMessage()
		 ** log (unformatted) string to the log file
		 **/
		static public void Message(string message)
		{	logFile.Write(message);
		}

		static public string FullyQualifiedName
		{get {return logFile.Path +logFile.Name;}
		}

		/// <summary>
		/// A missing directory is created and nothing is deleted. Otherwise each file is compared
		/// with the file kept so far, and the one with the earlier write date is deleted, ties
		/// deleting the kept one.
		/// </summary>
		public static   void DeleteLogs(string logDirectory)
		{	if(Directory.Exists(logDirectory)==false)
			{	Directory.CreateDirectory(logDirectory);
				return;
			}
			DirectoryInfo directory = new DirectoryInfo(logDirectory);
			FileInfo[] fileInfo = directory.GetFiles();

			//	files don't need to be instantiated they will just
			//	be used for reference
			FileInfo file1=null,file2=null;
			foreach(FileInfo file in fileInfo)
			{	if(file1 ==null)
					file1 = file;
				else
				{
					if(file2 == null)
					{	file2 = file1;
						file1 = file;
					}
					else
					{	file1 = file;
					}

					// Only the Date part is compared, so files written on the same day count as
					// equal.
					if( DateTime.Compare(file2.LastWriteTime.Date,file1.LastWriteTime.Date)>0)
					{	File.Delete(file1.FullName);
					}
					else
					{	File.Delete(file2.FullName);
						file2 = file1;
					}
				}
			}
		}

	

		static public void LogException(string function,Exception ex)
		{	EmptyLine();
			MessageLine("******************************************Exception");
			MessageLine("Function: "+function);
			Message(ex.Message);
			EmptyLine();
			MessageLine("************************************** End Exception");
			EmptyLine();
		}

		/// <summary>
		/// Nulls the shared instance; any later Log call then throws NullReferenceException.
		/// </summary>
		static public void close()
		{	logFile.close();
			logFile = null;
		}

		#endregion static members
	}
}
