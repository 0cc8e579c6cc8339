/*
 * Holds a directory's name and path, plus an optional file list, as read-only values. The
 * two-argument constructor leaves the list null, so Files() returns null for those instances.
 */
using System.IO;

namespace CompactFrameworkTransportManager
{
	class SellelinDirectory
	{
		private string	_aName;
		private string	_aPath;
		private SellelinFile[]	_aFiles;
		
		private SellelinDirectory()
		{
		}
		
		~SellelinDirectory()
		{
		}
		
		public SellelinDirectory(string aName, string aPath)
		{
			_aName = aName;
			_aPath = aPath;
			_aFiles = null;
		}
		
		public SellelinDirectory(string aName, string aPath, SellelinFile[] aFiles)
		{
			_aName = aName;
			_aPath = aPath;
			_aFiles = aFiles;
		}
		
		public string Name() {
			return _aName;
		}
		
		public string Path() {
			return _aPath;
		}
		
		public SellelinFile[] Files() {
			return _aFiles;
		}
	}
}
