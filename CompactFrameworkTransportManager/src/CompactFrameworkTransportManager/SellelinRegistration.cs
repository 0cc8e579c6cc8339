/*
 * Pairs a registration string with a device string, both fixed at construction and read back
 * through accessors; the parameterless constructor leaves both null.
 */
namespace CompactFrameworkTransportManager
{
    class SellelinRegistration
    {
        public SellelinRegistration() { }

        ~SellelinRegistration() { }

        public SellelinRegistration(string aRegistration, string aDevice)
        {
            _aRegistration = aRegistration;
            _aDevice = aDevice;
        }

        public string Registration()
        {
            return _aRegistration;
        }

        public string Device()
        {
            return _aDevice;
        }

        private string _aRegistration;
        private string _aDevice;
    }

}
