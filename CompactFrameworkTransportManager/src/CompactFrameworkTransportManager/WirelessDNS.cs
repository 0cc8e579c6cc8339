/*
 * Loads a table of named network sites from WirelessDNS.xml under the platform's mailbox root into
 * the static siteList, which every instance shares and other classes index by siteIndex. If the
 * file is missing, the constructor first writes it from the built-in name, address and status
 * defaults and then reads it back, so both paths fill siteList from the file. Entries are stored
 * in the order their site elements appear, so a site's position in the file, not its name text,
 * decides which enum slot it occupies. A WirelessDNS must be constructed before any code that
 * reads siteList runs.
 */
using System;
using System.IO;
using System.Xml;
using GalviVia;

namespace CompactFrameworkTransportManager
{
    class WirelessDNS
    {
        #region members
        /// <summary>
        /// Each member's value is the siteList slot for that site, matching the order of siteName
        /// and siteAddress.
        /// </summary>
        public enum siteIndex
        {
            WIRELESS_VPN_SERVER,
            WIRELESS_REMOTE_SERVICE,
            WIRELESS_FILE_TRANSFER,
            WIRELESS_SYSTEM_STATUS,
            WIRELESS_ICMP_STATUS,
            WIRELESS_TELTETO_HOME,
            WIRELESS_SMARTFARM_HOME,
            WIRELESS_SITE_INFO,
            WIRELESS_GOOGLE_HOME
        };

        /// <summary>
        /// Set in the constructor; CreateXMLFile and ReadXMLFile both use it.
        /// </summary>
        public string wirelessDNSXMLpath; //wireless dns config file
        /// <summary>
        /// Static and allocated once with siteCount slots; later loads overwrite the entries in
        /// place.
        /// </summary>
        public static WirelessDNSName[] siteList;
        public string[] siteName = new string[]{
                                                    "WIRELESS_VPN_SERVER", "WIRELESS_REMOTE_SERVICE", "WIRELESS_FILE_TRANSFER"
                                                 ,"WIRELESS_SYSTEM_STATUS","WIRELESS_ICMP_STATUS","WIRELESS_TELTETO_HOME","WIRELESS_SMARTFARM_HOME"
                                                 ,"WIRELESS_SITE_INFO","WIRELESS_GOOGLE_HOME"
                                                };
        /// <summary>
        /// Defaults written only when the XML file is absent; once the file exists, its addresses
        /// are used instead.
        /// </summary>
        public string[] siteAddress = new string[]{
                                                    "http://p00001.fieldhost.example/",
                                                    "http://p00002.fieldhost.example/",
                                                    "http://p00003.fieldhost.example/",
                                                    "http://p00004.fieldhost.example/",
                                                    "http://p00005.fieldhost.example/",
                                                    "http://p00011.fieldhost.example/",
                                                    "http://p00011.fieldhost.example/",
                                                    "http://p00004.fieldhost.example/default.aspx?deviceID=",
                                                    "www.google.com"
                                                   };
        public string[] siteStatus = new string[]{
                                                    "T","T","T","T","T","T","T","T","T"
                                                   };



        /// <summary>
        /// Both loops index the three default arrays and size siteList by this value, so it must
        /// equal their length.
        /// </summary>
        public int siteCount = 9; //if more sites are added, update this count

        #endregion

        #region member_functions

        public WirelessDNS()
        {
            int platform = GlobalInfo.GetPlatformID();
            //load wireless dns into memory
            wirelessDNSXMLpath = GlobalInfo.MailboxRoot[platform] + @"\Wireless\WirelessDNS.xml";
            if (File.Exists(wirelessDNSXMLpath))
            {
                ReadXMLFile();
            }
            else
            {
                // CreateXMLFile does not create the Wireless folder, so StreamWriter throws if it
                // is missing and the exception leaves the constructor.
                CreateXMLFile();
                ReadXMLFile();
            }
        }

        private void CreateXMLFile()
        {
          if (siteList == null)
            siteList = new WirelessDNSName[siteCount];

            // append is false, so any existing file is replaced.
            XmlTextWriter xWriter = new XmlTextWriter(new StreamWriter(wirelessDNSXMLpath,false));
            xWriter.Formatting = Formatting.Indented;

            // Produces a WirelessDNSNames root with one site element per entry, each holding name,
            // address and status children, the shape ReadXMLFile expects.
            xWriter.WriteStartElement("WirelessDNSNames");
            for (int i = 0; i < siteCount; i++)
            {
                xWriter.WriteStartElement("site");
                xWriter.WriteElementString("name", siteName[i]);
                xWriter.WriteElementString("address", siteAddress[i]);
                xWriter.WriteElementString("status", siteStatus[i]);
                xWriter.WriteEndElement();
            }
            xWriter.WriteEndElement();

            xWriter.Flush();
            xWriter.Close();
        }

        private void ReadXMLFile()
        {
            if (siteList == null)
                siteList = new WirelessDNSName[siteCount];

            // Create XmlTextReader object and load XML
            XmlTextReader reader = null;   //For CF.
            reader = new XmlTextReader(wirelessDNSXMLpath); 
            // With no resolver, external resources referenced by the document are not fetched.
            reader.XmlResolver = null;

            // Jump into "Content"
            try
            {
                // If the file cannot be parsed up to its first content node, the method returns
                // with siteList as it was (all null on first load).
                reader.MoveToContent();
            }
            catch (Exception e)
            {
                reader.Close();
                reader = null;
                return;
            }

            // Starts at -1 so the first site element lands in slot 0; more than siteCount site
            // elements index past the array, and the exception propagates after the finally closes
            // the reader.
            int siteIndex = -1;
            // Loop through all tags in file
            try
            {
                while (reader.Read())
                {// For CF only.
                    XmlNodeType nType = reader.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        if (reader.Name == "site")
                        {
                            siteIndex = siteIndex + 1;
                            siteList[siteIndex] = new WirelessDNSName();
                        }
                        if (reader.Name == "name")
                        {
                            // A name, address or status element met before any site element would
                            // use index -1 and throw.
                            siteList[siteIndex].name = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "address")
                        {
                            siteList[siteIndex].address = ReadNodeValue(reader, reader.Name);
                        }
                        else if (reader.Name == "status")
                        {
                            siteList[siteIndex].status = ReadNodeValue(reader, reader.Name);
                        }
                    }
                    // For CF only.
                }
            }
            finally
            {
                //  For CF only.
                // Close reader even in case of exceptions.
                reader.Close();
                reader = null;
            }
            //  For CF only
        }

        //readnode value....
        private string ReadNodeValue(XmlTextReader reader, string tag)
        {
            string strName = string.Empty;

            // Consumes nodes up to and including the matching end tag, so the caller's Read loop
            // continues after this element.
            while (reader.Read())
            {// For CF only
                switch (reader.NodeType)
                {
                    // Keeps the latest text; an element with no text returns string.Empty, the
                    // starting value.
                    case XmlNodeType.Text:
                        // Store Text
                        strName = reader.Value;
                        break;
                    case XmlNodeType.EndElement:
                        //if </node>
                        if (tag == reader.Name)
                        {
                            return strName;
                        }
                        break;
                    // Any other node, such as whitespace or a child element, clears the value to
                    // null, so text followed by another node before the end tag yields null unless
                    // more text follows.
                    default:
                        strName = null;
                        break;
                }
            }
            // Reached only if the input ends before the matching end tag.
            return strName;
        }
        #endregion
    }

}
