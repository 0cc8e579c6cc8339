/*
 * Keeps up to 25 transfer records in static state, newest first, and mirrors them to the XML file
 * at GlobalInfo.xmlFileTransferHistoryPath. InitTxRcvHistoryFile creates the single instance once.
 * Its constructor either reads the existing file into the shared array or writes an empty file,
 * and both paths allocate the array. Callers then use AddFileToList followed by
 * SaveTxRcvHistoryFile, because AddFileToList needs the array to exist.
 */
using System.Text;
using System.IO;
using System.Xml;

namespace CompactFrameworkTransportManager {
	class TransferHistoryXML
	{
		public TransferHistoryXML()
		{	if(File.Exists(GalviVia.GlobalInfo.xmlFileTransferHistoryPath) == true)
			{
				ReadXMLFileList();
			}
			else
			{	SaveTxRcvHistoryFile();
			}

		}
		#region static members

		/// <summary>
		/// Shared array in which the first null slot marks the end of the used entries.
		/// </summary>
		static TransferHistoryXML txRcvHistoryFile = null;
		static TransferedFile[] fileList=null;
		/// <summary>
		/// Caps both the array size and the number of entries kept.
		/// </summary>
		static int maxFiles = 25;

		static public TransferHistoryXML InitTxRcvHistoryFile()
		{
			if(txRcvHistoryFile == null)
			{	txRcvHistoryFile = new TransferHistoryXML();
			}
			return(txRcvHistoryFile);
		}
		
		/// <summary>
		/// Overwrites the file in UTF-16 and writes entries from index 0 up to the first null slot.
		/// With no entries, it writes only the empty root element.
		/// </summary>
		public static void SaveTxRcvHistoryFile()
		{	
			if (fileList==null)
			{	fileList = new TransferedFile[maxFiles];
			}

			XmlTextWriter tw = new XmlTextWriter(new StreamWriter(
				GalviVia.GlobalInfo.xmlFileTransferHistoryPath, false, Encoding.Unicode));
			tw.Formatting = Formatting.Indented;
			tw.WriteStartElement("fileTransferHistory");
			if (fileList != null && fileList.Length>0)
			{	for (int i = 0; i < fileList.Length && fileList[i]!=null ; i++)
				{	tw.WriteStartElement("file");
					
					// write element name and it's corresponding value.
					tw.WriteElementString("name", fileList[i].fileName);
					tw.WriteElementString("date", fileList[i].date);
					tw.WriteElementString("fileSize", fileList[i].fileSize);
					tw.WriteElementString("fileType", fileList[i].fileType);
					tw.WriteElementString("transferDirection", fileList[i].transferDirection);
					
					tw.WriteEndElement();
				}
			}
			tw.WriteEndElement();
			tw.Flush();
			tw.Close();
		}
		
		/// <summary>
		/// Shifts field values one slot toward the end and writes the new entry into slot 0. With 3
		/// entries, lastIdx is 3: slot 3 is allocated, then 2→3, 1→2 and 0→1 are copied, and slot 0
		/// is overwritten. With 25 entries, no slot is allocated and copying starts at 23→24, so
		/// the oldest entry is dropped. With an empty list, no copying happens and slot 0 is
		/// created.
		/// </summary>
		public static void AddFileToList(	string _fileName, string _date,
			string _fileSize, string _fileType, string _transferDirection)
		{
			int lastIdx = 0;
			for ( ;lastIdx<fileList.Length ;lastIdx++)
			{	if(fileList[lastIdx]==null)
				{	break;
				}
			}
			for (int i = lastIdx-1; i >= 0; i--)
			{	if (i == lastIdx-1 && lastIdx<maxFiles)
				{	fileList[i+1] = new TransferedFile();
				}
				if (i < maxFiles-1)
				{	fileList[i+1].fileName = fileList[i].fileName;
					fileList[i+1].date = fileList[i].date;
					fileList[i+1].fileSize = fileList[i].fileSize;
					fileList[i+1].fileType = fileList[i].fileType;
					fileList[i+1].transferDirection = fileList[i].transferDirection;
				}
			}

			// Add the new entry at the front of the list
			if (fileList[0]==null)
			{	fileList[0] = new TransferedFile();
			}

			fileList[0].fileName = _fileName;
			fileList[0].date = _date;
			fileList[0].fileSize = _fileSize;
			fileList[0].fileType = _fileType;
			fileList[0].transferDirection = _transferDirection;
		}
				
		/// <summary>
		/// Returns the shared array itself, including any trailing null slots.
		/// </summary>
		public TransferedFile[] GetFileList()
		{	return fileList;
		}

		#endregion static members

		#region	Private methods
		/// <summary>
		/// Each "file" element starts the next slot, and the child elements that follow fill that
		/// slot's fields.
		/// </summary>
		private void ReadXMLFileList()
		{	XmlTextReader reader = null;
			if(fileList == null)
				fileList = new TransferedFile[maxFiles];

			try
			{	reader = new XmlTextReader(GalviVia.GlobalInfo.xmlFileTransferHistoryPath);
				// A null resolver stops the reader from resolving external resources that the file
				// refers to.
				reader.XmlResolver = null;
			}
			catch(FileNotFoundException)
			{	reader = null;
				return;
			}

			// If the file cannot be parsed to its content, the list is left allocated but empty.
			try 
			{
				reader.MoveToContent();
			}
			catch 
			{
				reader.Close();
				reader = null;
				return;
			}

			int idx = -1;
			try
			{
				while (reader.Read())
				{
					XmlNodeType nType = reader.NodeType;
					if(nType == XmlNodeType.Element)
					{	if(reader.Name == "file"){
							idx++;
							fileList[idx] = new TransferedFile();
						}
						if(reader.Name == "name"){
							fileList[idx].fileName = ReadNodeValue(reader, reader.Name);
						}
						else if(reader.Name == "date"){
							fileList[idx].date = ReadNodeValue(reader, reader.Name);
						}
						else if(reader.Name == "fileSize"){
							fileList[idx].fileSize = ReadNodeValue(reader, reader.Name);
						}
						else if(reader.Name == "fileType"){
							fileList[idx].fileType = ReadNodeValue(reader, reader.Name);
						}
						else if(reader.Name == "transferDirection"){
							fileList[idx].transferDirection = ReadNodeValue(reader, reader.Name);
						}
					}
				}
			}
			finally
			{
				reader.Close();
				reader = null;
			}
		}

		/// <summary>
		/// Reads until the end tag whose name matches, returning the last text seen. Any other node
		/// in between resets the value to null. For example, "&lt;name&gt;a&lt;/name&gt;" yields
		/// "a", and "&lt;name&gt;&lt;/name&gt;" yields string.Empty.
		/// </summary>
		private string ReadNodeValue(XmlTextReader reader, string tag)
		{
			string tempValue = string.Empty;
			while(reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Text:
						tempValue = reader.Value;
						break;
					case XmlNodeType.EndElement :
						if(tag == reader.Name)
						{
							return tempValue;
						}
						break;
					default:
						tempValue = null;
						break;
				}
			}
			// Reached only when the document ends before the matching end tag.
			return tempValue;
		}
		#endregion Private members

	}

	/// <summary>
	/// All fields are kept as the strings written to and read from the XML, including the size.
	/// </summary>
	class TransferedFile
	{
		public string		fileName;
		public string		date;
		public string		fileSize;
		public string		fileType;
		public string		transferDirection;

	}
}
