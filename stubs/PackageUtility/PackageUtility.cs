// Stand-in for the device's package utility (<platform dir>\File Transfer\Wireless\PackageUtility.exe),
// as PackageManager runs it:
//   PackageUtility.exe [-manifest] -overwrite=always -r -received "PACKAGE" "DEST"
// A package is a zip file. With -manifest only its manifest.txt is extracted into DEST, else every
// entry, overwriting what is there. '\' in the paths is a separator. Exits 0 on success, and 1
// when the package can't be read or, with -manifest, holds no manifest.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PackageUtility
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			bool manifestOnly = false;
			List<string> paths = new List<string>();
			foreach (string arg in args)
			{
				if (arg == "-manifest")
					manifestOnly = true;
				else if (!arg.StartsWith("-"))
					paths.Add(arg.Replace('\\', '/'));
			}
			if (paths.Count != 2)
			{
				Console.WriteLine("usage: PackageUtility.exe [-manifest] -overwrite=always -r -received PACKAGE DEST");
				return 1;
			}
			string package = paths[0];
			string destination = paths[1];

			try
			{
				using (ZipArchive archive = ZipFile.OpenRead(package))
				{
					int extracted = 0;
					foreach (ZipArchiveEntry entry in archive.Entries)
					{
						if (manifestOnly && !entry.FullName.Equals("manifest.txt", StringComparison.OrdinalIgnoreCase))
							continue;
						string target = Path.Combine(destination, entry.FullName);
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						if (entry.Name.Length > 0)
						{
							entry.ExtractToFile(target, true);
							extracted++;
						}
					}
					if (manifestOnly && extracted == 0)
					{
						Console.WriteLine("{0}: no manifest.txt", package);
						return 1;
					}
					Console.WriteLine("{0}: {1} file(s) extracted to {2}", package, extracted, destination);
					return 0;
				}
			}
			catch (Exception e)
			{
				if (!(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException))
					throw;
				Console.WriteLine("{0}: {1}", package, e.Message);
				return 1;
			}
		}
	}
}
