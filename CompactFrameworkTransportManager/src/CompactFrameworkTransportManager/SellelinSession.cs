using System;

namespace CompactFrameworkTransportManager
{

	/// <summary>
	/// Holds the session token and device ID issued by the server.
	/// </summary>
	internal class SellelinSession
	{

		private String _aSession;
		private String _aDevice;

		// Don't refer to default constructor, please
		#region [ Default Constructor (Private) ]
		private SellelinSession()
		{
		
		}
		#endregion


		#region Destructor
		~SellelinSession()
		{
		}
		#endregion


		#region Constructor
		/// <summary>
		/// The only way to build a session, since the parameterless constructor is private. Both
		/// values are stored as given, and nothing here checks them for null or empty.
		/// </summary>
		public SellelinSession(String aSession, String aDevice)
		{
			_aSession = aSession;
			_aDevice = aDevice;
		}
		#endregion




		#region Interface Section
		/// <summary>
		/// Get the Session ID.
		/// </summary>
		public String Session()
		{
			return this._aSession;
		}
		/// <summary>
		/// Get the Device ID.
		/// </summary>
		public String Device()
		{
			return this._aDevice;
		}
		#endregion

		
	}//class SellelinSession
}
