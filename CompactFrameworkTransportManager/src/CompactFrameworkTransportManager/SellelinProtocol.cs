/*
 * Abstract contract for a file protocol: get a session for a device, then list a directory, put,
 * delete or get files, with each call naming its session as a string.
 */
namespace CompactFrameworkTransportManager
{
	internal abstract class SellelinProtocol {
		public SellelinProtocol() {
		}

		~SellelinProtocol() { }

		public abstract SellelinSession GetSession(string aDevice);
		public abstract SellelinDirectory GetDirectory(string aSession, string aName, string aPath);
		public abstract void PutFile(string aSession, string aDirectory, string aFile);
		public abstract void DeleteFile(string aSession, string aDirectory, string aFile);
		public abstract void GetFile(string aSession, string aDirectory, string aName, string localInbox);
	}
}
