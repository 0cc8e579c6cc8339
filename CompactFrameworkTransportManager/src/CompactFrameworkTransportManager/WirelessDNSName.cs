/*
 * One site entry holding the name, address and status strings read from WirelessDNS.xml.
 */
namespace CompactFrameworkTransportManager
{
    class WirelessDNSName
    {
        public string name;
        public string address;
        public string status;
    }
}
