/*
 * Describes the running assembly through one lazily created instance. On the first GetInstance
 * call it records the assembly's name and version, the directory of its manifest module, that
 * file's last write time as the build date, and the current time. Log builds its default log file
 * location and name from ExePath and Name.
 */
using System;
using System.IO;
using System.Reflection;

namespace LoggingFacilities
{	public class ProgramInfo
	{	static private ProgramInfo instance;
		private string name;
		private Version version;
		private string exePath;
		private DateTime buildDate;
		/// <summary>
		/// Records the time of the first GetInstance call, not the process start time.
		/// </summary>
		private DateTime startTime;

		public string Name
		{	get	{ return name; }
			set	{ name = value; }
		}
		public Version Version
		{	get { return version; }
		}
		public string ExePath
		{	get { return exePath; }
		}
		public DateTime BuildDate
		{	get { return buildDate; }
		}
		public DateTime StartTime
		{	get { return startTime; }
		}

		public string GetVersionString()
		{	string str;
			str = Version.ToString(4);
			return str;
		}
		public string GetBanner()
		{	string str = String.Format( "{0}  Version {1}  {2:MM/dd/yy}"
										, Name, GetVersionString(), BuildDate);
			return str;
		}

		static public ProgramInfo GetInstance()
		{	if(instance == null)
			{	instance = new ProgramInfo();
			}
			return instance;
		}

		private ProgramInfo()
		{	startTime = DateTime.Now;

			Assembly assembly;
			assembly = Assembly.GetExecutingAssembly();
			version = assembly.GetName().Version;
			name = assembly.GetName().Name;

			exePath = assembly.ManifestModule.FullyQualifiedName;
			// The +1 keeps the trailing separator, so "\Dir\App.exe" gives "\Dir\". With no
			// separator in the path, it gives an empty string.
			int lastBackSlash = exePath.LastIndexOf(Path.DirectorySeparatorChar)+1;
			exePath = ExePath.Substring(0,lastBackSlash);
			FileInfo fileInfo = new FileInfo(assembly.ManifestModule.FullyQualifiedName);
			buildDate = fileInfo.LastWriteTime;
		}

	}
}
