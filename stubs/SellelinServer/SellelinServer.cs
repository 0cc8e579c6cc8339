// Stand-in for the file and registration server (REST over HTTP) that SellelinHTTP and
// DeviceRegistrator call. Run as
//   SellelinServer.exe ADDRESS PORT DATAFOLDER
// It keeps each device in DATAFOLDER/<device id>: registration.txt (registration key and VPN
// password) and one folder per directory name, INBOX for the device to download and OUTBOX for
// what it uploads. Sessions live while the server runs. Errors answer a non-200 status whose body
// is the message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SellelinServer
{
	internal static class Program
	{
		private static string dataFolder;
		private static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
		private static readonly Random random = new Random();

		private static void Main(string[] args)
		{
			dataFolder = Path.GetFullPath(args[2]);
			Directory.CreateDirectory(dataFolder);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://{0}:{1}/", args[0], args[1]));
			listener.Start();
			Console.WriteLine("Server stand-in on http://{0}:{1}/, data in {2}", args[0], args[1], dataFolder);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				int status = 200;
				byte[] body;
				try
				{
					body = Answer(context.Request, context.Response);
				}
				catch (Exception e)
				{
					status = e is ServerError ? ((ServerError)e).Status : 500;
					body = Encoding.ASCII.GetBytes(e.Message);
				}
				Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, context.Request.RawUrl, status);
				context.Response.StatusCode = status;
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		private static byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			// Site addresses end in "/" and the callers add "/name.aspx", so slashes may be doubled.
			string page = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
			switch (page)
			{
				case "":
					response.AddHeader("X-Sellelin-Server", "stand-in");
					return Text("Sellelin server stand-in\r\n");
				case "getregistration.aspx":
					return Text(Registration(request.QueryString["dv"]));
				case "getsession.aspx":
					string device = request.QueryString["dv"];
					if (string.IsNullOrEmpty(device) || !File.Exists(RegistrationFile(device)))
						throw new ServerError(403, "Unknown device");
					string session = Guid.NewGuid().ToString("N");
					sessions[session] = device;
					return Text(session + "\r\n");
			}

			string folder = DeviceFolder(request);
			if (page == "getdirectory.aspx")
			{
				StringBuilder listing = new StringBuilder();
				foreach (FileInfo info in new DirectoryInfo(folder).GetFiles())
					listing.AppendFormat("{0}?{1}\r\n", info.Name, info.Length);
				return Text(listing.ToString());
			}
			string file = Path.Combine(folder, LastName(request.QueryString["flName"]));
			switch (page)
			{
				case "putfile.aspx":
					using (FileStream stored = File.Create(file))
						request.InputStream.CopyTo(stored);
					return Text("OK\r\n");
				case "getfile.aspx":
					if (!File.Exists(file))
						throw new ServerError(404, "No such file");
					return File.ReadAllBytes(file);
				case "deletefile.aspx":
					if (!File.Exists(file))
						throw new ServerError(404, "No such file");
					File.Delete(file);
					return Text("OK\r\n");
			}
			throw new ServerError(404, "No such page");
		}

		/// <summary>
		/// An empty device id registers a new device; a known one gets its registration again.
		/// </summary>
		private static string Registration(string device)
		{
			if (string.IsNullOrEmpty(device))
			{
				int number = Directory.GetDirectories(dataFolder).Length + 1;
				do
				{
					device = string.Format("DEV{0:D5}", number++);
				}
				while (Directory.Exists(Path.Combine(dataFolder, device)));
				Directory.CreateDirectory(Path.Combine(dataFolder, device));
				File.WriteAllLines(RegistrationFile(device), new string[] { RandomCode(16), RandomCode(10) });
			}
			else if (LastName(device) != device || !File.Exists(RegistrationFile(device)))
			{
				throw new ServerError(404, "Unknown device " + device);
			}
			string[] registration = File.ReadAllLines(RegistrationFile(device));
			return registration[0] + "\r\n" + device + "\r\n" + registration[1] + "\r\n";
		}

		private static string DeviceFolder(HttpListenerRequest request)
		{
			string device;
			if (request.QueryString["sn"] == null || !sessions.TryGetValue(request.QueryString["sn"], out device))
				throw new ServerError(403, "Unknown session");
			string folder = Path.Combine(Path.Combine(dataFolder, device), LastName(request.QueryString["drName"]));
			Directory.CreateDirectory(folder);
			return folder;
		}

		private static string RegistrationFile(string device)
		{
			return Path.Combine(Path.Combine(dataFolder, device), "registration.txt");
		}

		/// <summary>
		/// The last element of a path sent with '/' or '\' separators.
		/// </summary>
		private static string LastName(string path)
		{
			string[] parts = (path ?? "").Split('/', '\\');
			string name = parts[parts.Length - 1];
			if (name.Length == 0 || name == "." || name == "..")
				throw new ServerError(400, "Bad name");
			return name;
		}

		private static string RandomCode(int length)
		{
			const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			char[] code = new char[length];
			for (int i = 0; i < length; i++)
				code[i] = letters[random.Next(letters.Length)];
			return new string(code);
		}

		private static byte[] Text(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		private class ServerError : Exception
		{
			public readonly int Status;

			public ServerError(int status, string message) : base(message)
			{
				Status = status;
			}
		}
	}
}
