/*
 * Holds the process-wide static state and the request path that every channel manager shares.
 * new_init must run first: it fixes the base folder, creates output beneath it and splits cm.ini
 * into blocks. init then names the log and loads the XML config from that folder. getRoomCodes
 * reads the credentials and the putep endpoint through getConfigValue, posts the body with Basic
 * auth, logs any OTA Error elements and writes the CSV only when there are none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace webServices
{
	public static class g
	{
		public static string filepath;
		public static int currentCM;
		public static List<List<string>> cmIni; // the [name] blocks of cm.ini; null in the old system
		internal static List<string> ini;
		internal static XmlDocument config = new XmlDocument();

		public static string getExecutablePath()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		// True when another live process holds the lock; else takes it for this process.
		public static bool Run46(string name)
		{
			// The lock sits in the temp folder and is keyed only by name, so copies started from
			// different folders share it.
			string lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
			try
			{
				// A missing or garbled lock file, or an id with no live process, throws here and
				// falls through to take the lock.
				Process.GetProcessById(int.Parse(File.ReadAllText(lockFile)));
				return true;
			}
			catch (Exception) { }
			File.WriteAllText(lockFile, Process.GetCurrentProcess().Id.ToString());
			return false;
		}

		public static void WriteLog(string text)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text;
			Console.WriteLine(line);
			// Until init sets logName, entries go to the process name plus .txt.
			File.AppendAllText(filepath + (webService.logName ?? webService.process + ".txt"), line + Environment.NewLine);
		}

		public static void WriteLog(string text, int code)
		{
			WriteLog(text + " (" + code + ")");
		}

		public static string getConfigValue(string key)
		{
			// The first line starting with key= wins, and the result is trimmed: for key user, the
			// line "user=abc " gives "abc", while "user =abc" does not match.
			foreach (string line in cmIni == null ? ini : cmIni[currentCM])
				if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1).Trim();
			// Falls back to the first element with that name anywhere in the XML config, and gives
			// an empty string when neither source has it.
			XmlNode node = config.SelectSingleNode("//" + key);
			return node == null ? "" : node.InnerText;
		}

		public static string[] getCredentials()
		{
			return new string[] { getConfigValue("user"), getConfigValue("password") };
		}

		public static string getVersion()
		{
			return typeof(g).Assembly.GetName().Version.ToString();
		}
	}

	public static class webService
	{
		public const string OTA = "http://www.opentravel.org/OTA/2003/05";
		public static string process, Source, folder;
		public static bool iniExists;
		internal static string logName;

		public static void new_init(string filepath)
		{
			g.filepath = filepath;
			folder = filepath + "output";
			Directory.CreateDirectory(folder);
			iniExists = File.Exists(filepath + "cm.ini");
			if (!iniExists) return;
			g.ini = new List<string>(File.ReadAllLines(filepath + "cm.ini"));
			// Each "[" line opens a new, empty block and the header itself is not stored. Later
			// lines join the last block. Lines before the first header stay only in ini, and with
			// no header at all cmIni stays null.
			foreach (string line in g.ini)
				if (line.StartsWith("[")) (g.cmIni = g.cmIni ?? new List<List<string>>()).Add(new List<string>());
				else if (g.cmIni != null) g.cmIni[g.cmIni.Count - 1].Add(line);
		}

		public static void init(string logFile, string version, string config)
		{
			logName = logFile;
			if (File.Exists(g.filepath + config)) g.config.Load(g.filepath + config);
		}

		public static XmlDocument request(string body, string user, string password, string url, string action)
		{
			WebClient web = new WebClient();
			web.Headers["Content-Type"] = "text/xml";
			web.Headers["SOAPAction"] = action;
			web.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(web.UploadString(url, body));
			return doc;
		}

		public static bool CheckError(XmlDocument doc)
		{
			XmlNodeList errors = doc.GetElementsByTagName("Error", OTA);
			foreach (XmlNode error in errors) g.WriteLog(error.InnerText);
			return errors.Count == 0;
		}

		// Sends one channel manager's own request and writes CODE,"Description" per room type to output.
		public static void getRoomCodes(string body, string action, string output)
		{
			string[] cred = g.getCredentials();
			XmlDocument doc = request(body, cred[0], cred[1], g.getConfigValue("putep"), action);
			// Returning before File.CreateText means a request that reports errors leaves no
			// output file.
			if (!CheckError(doc)) return;
			// One line per RoomType: for example, code DBL with description text Double Room gives
			// DBL,"Double Room".
			using (TextWriter text = File.CreateText(output))
				foreach (XmlNode room in doc.GetElementsByTagName("RoomType", OTA))
					text.WriteLine(room.Attributes["RoomTypeCode"].Value + ",\"" + room["RoomDescription", OTA]["Text", OTA].InnerText + "\"");
		}
	}
}
