/*
 * Holds a directory and a file name given at construction and returns them through accessors; the
 * parameterless constructor leaves both null.
 */
namespace CompactFrameworkTransportManager
{
    class SellelinFile
    {
        public SellelinFile() { }

        ~SellelinFile() { }

        public SellelinFile(string aDirectory, string aName)
        {
            _aDirectory = aDirectory;
            _aName = aName;
        }

        public string Directory()
        {
            return _aDirectory;
        }

        public string Name()
        {
            return _aName;
        }

        private string _aDirectory;
        private string _aName;
    }

}
