/*
 * Keeps a fixed set of string settings, loaded from and saved to the XML file at
 * GlobalInfo.xmlFilePath. The constructor seeds a table with one empty list per known tag.
 * ParseConfig then walks the file, and ReadValue appends the text inside each known element to
 * that tag's list. The properties read and replace the first entry of a list, and SaveSettings
 * writes each non-empty setting back as one element under a settings root. GetSettingsFile hands
 * out one shared instance, created on its first call.
 */
using System;
using System.Collections;
using System.Xml;
using GalviVia;

namespace CompactFrameworkTransportManager
{
	public class SettingsXML
	{

		// key = tag name, value = List of Strings
		private Hashtable table;
	
		// to be used as a singleton, only instance of this class should
		// be 'xml'.
		private static SettingsXML xml;

		//	This is the Default Constructor for this class instance.
		public SettingsXML()
		{
			XmlTextReader reader = null;
			try
			{
				// Every key must be present before parsing, because ParseConfig only reads
				// elements whose names are already keys and the properties cast table lookups
				// without a null check. Adding a setting means adding its key here, a property and
				// a line in SaveSettings.
				table = new Hashtable();
				table.Add("debug-mode", new ArrayList());
				table.Add("poll-time-min", new ArrayList());
				table.Add("device-id",new ArrayList());
				table.Add("registration-id",new ArrayList());
				table.Add("download-name", new ArrayList());
				table.Add("download-path", new ArrayList());
				table.Add("upload-name", new ArrayList());
				table.Add("upload-path", new ArrayList());
                table.Add("vpn-code", new ArrayList());
				try
				{
					// create reader & open file
                    reader = new XmlTextReader(GlobalInfo.xmlFilePath);
                    // With no resolver, external DTDs and entities named in the file are not
                    // fetched.
                    reader.XmlResolver = null;
					ParseConfig(reader);
				}
				catch (System.IO.FileNotFoundException)
				{
					// A missing file leaves every list empty, so all properties return null. Any
					// other failure while parsing is swallowed by the outer catch, and values read
					// before it are kept.
					reader = null;
				}
			} 
			catch(Exception){}
			finally
			{
                if (reader != null) { reader.Close(); }
			}
		}

		// Get reference to singleton.
		public static SettingsXML GetSettingsFile()
		{
						// Created lazily on the first call, and later calls return that same
						// object. Changes made through its properties are therefore seen by every
						// caller, but reach the file only when SaveSettings runs.
						if (xml == null)
				xml = new SettingsXML();
			return xml;
		}

		public string DebugMode
		{
			get
			{
				// An empty list means the setting is unset and gives null. Otherwise the first
				// value read or set is returned, so a second debug-mode element in the file is
				// ignored here.
				ArrayList list = (ArrayList) table["debug-mode"];
				if (list.Count == 0)
					return null;
				return (string) list[0];
			}
			set
			{
				// Setting clears the list first. Null or an empty string leaves the list empty,
				// which makes the getter return null and SaveSettings leave the element out. The
				// other properties follow this same pattern for their own tags.
				ArrayList list = (ArrayList) table["debug-mode"];
				list.Clear();
				if (value == null || value.Length == 0)
					return;
				list.Insert(0,value);
			}
		}

		public string PollTime
		{
			get
			{
				ArrayList list = (ArrayList) table["poll-time-min"];
				if (list.Count == 0)
					return null;
				return (string) list[0];
			}
			set
			{
				ArrayList list = (ArrayList) table["poll-time-min"];
				list.Clear();
				if (value == null || value.Length == 0)
					return;
				list.Insert(0,value);
			}
		}

		public string DeviceID
		{
			get
			{
				ArrayList list = (ArrayList) table["device-id"];
				if (list.Count == 0)
					return null;
				return (string) list[0];
			}
			set
			{
				ArrayList list = (ArrayList) table["device-id"];
				list.Clear();
				if (value == null || value.Length == 0)
					return;
				list.Insert(0,value);
			}
		}

		public string RegistrationID
		{
			get
			{
				ArrayList list = (ArrayList) table["registration-id"];
				if (list.Count == 0)
					return null;
				return (string) list[0];
			}
			set
			{
				ArrayList list = (ArrayList) table["registration-id"];
				list.Clear();
				if (value == null || value.Length == 0)
					return;
				list.Insert(0,value);
			}
        }

        public string DownloadName
        {
            get
            {
                ArrayList list = (ArrayList)table["download-name"];
                if (list.Count == 0)
                    return null;
                return (string)list[0];
            }
            set
            {
                ArrayList list = (ArrayList)table["download-name"];
                list.Clear();
                if (value == null || value.Length == 0)
                    return;
                list.Insert(0, value);
            }
        }

        public string DownloadPath
        {
            get
            {
                ArrayList list = (ArrayList)table["download-path"];
                if (list.Count == 0)
                    return null;
                return (string)list[0];
            }
            set
            {
                ArrayList list = (ArrayList)table["download-path"];
                list.Clear();
                if (value == null || value.Length == 0)
                    return;
                list.Insert(0, value);
            }
        }

        public string UploadName
        {
            get
            {
                ArrayList list = (ArrayList)table["upload-name"];
                if (list.Count == 0)
                    return null;
                return (string)list[0];
            }
            set
            {
                ArrayList list = (ArrayList)table["upload-name"];
                list.Clear();
                if (value == null || value.Length == 0)
                    return;
                list.Insert(0, value);
            }
        }

        public string UploadPath
        {
            get
            {
                ArrayList list = (ArrayList)table["upload-path"];
                if (list.Count == 0)
                    return null;
                return (string)list[0];
            }
            set
            {
                ArrayList list = (ArrayList)table["upload-path"];
                list.Clear();
                if (value == null || value.Length == 0)
                    return;
                list.Insert(0, value);
            }
        }

        public string VPNCode
        {
            get
            {
                ArrayList list = (ArrayList)table["vpn-code"];
                if (list.Count == 0)
                    return null;
                return (string)list[0];
            }
            set
            {
                ArrayList list = (ArrayList)table["vpn-code"];
                list.Clear();
                if (value == null || value.Length == 0)
                    return;
                list.Insert(0, value);
            }
        }
		
		public void SaveSettings()
		{
			// Opening with append false replaces the old file. Settings come out in a fixed order
			// under one settings element: when only the poll time is 5, the file holds settings
			// containing just poll-time-min with text 5.
			XmlTextWriter w = new XmlTextWriter(new System.IO.StreamWriter(GlobalInfo.xmlFilePath, false));
			w.Formatting = Formatting.Indented;

			w.WriteStartElement("settings");
			if (((ArrayList)table["debug-mode"]).Count != 0)
				w.WriteElementString("debug-mode", (string)((ArrayList)table["debug-mode"])[0]);
			if (((ArrayList)table["poll-time-min"]).Count != 0)
				w.WriteElementString("poll-time-min", (string)((ArrayList)table["poll-time-min"])[0]);
			if (((ArrayList)table["device-id"]).Count != 0)
				w.WriteElementString("device-id",(string) ((ArrayList)table["device-id"])[0]);
			if (((ArrayList)table["registration-id"]).Count != 0)
				w.WriteElementString("registration-id",(string) ((ArrayList)table["registration-id"])[0]);
			if (((ArrayList)table["download-name"]).Count != 0)
				w.WriteElementString("download-name", (string) ((ArrayList)table["download-name"])[0]);
			if (((ArrayList)table["download-path"]).Count != 0)
				w.WriteElementString("download-path", (string) ((ArrayList)table["download-path"])[0]);
			if (((ArrayList)table["upload-name"]).Count != 0)
				w.WriteElementString("upload-name", (string) ((ArrayList)table["upload-name"])[0]);
			if (((ArrayList)table["upload-path"]).Count != 0)
                w.WriteElementString("upload-path", (string)((ArrayList)table["upload-path"])[0]);
            if (((ArrayList)table["vpn-code"]).Count != 0)
                w.WriteElementString("vpn-code", (string)((ArrayList)table["vpn-code"])[0]);
			w.WriteEndElement();

			w.Flush();
			w.Close();
		}

		private void ParseConfig(XmlTextReader reader)
		{
			// Scans every node in document order. Any element with a known tag name is read at
			// whatever depth it sits, and the root element's name is not checked.
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						if (table.ContainsKey(reader.Name))
						{
							ReadValue(reader, (ArrayList) table[reader.Name], reader.Name);
						}
						break;
					default:
						break;
				}
			}
		}


		private void ReadValue(XmlTextReader reader, ArrayList list, string tag)
		{
			// Reads on from the opening tag, adding each text node to the list until the end tag
			// with the same name. For example, a device-id element holding AB12 adds "AB12" to the
			// device-id list.
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Text:
						list.Add(reader.Value);
						break;
					case XmlNodeType.EndElement:
						if (tag == reader.Name)
							return;
						break;
					default:
						break;
				}
			}
		}
	}

}
