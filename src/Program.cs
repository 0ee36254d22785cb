/*
 * Reads channel manager room-type codes and writes them out as CSV or to the log. Main parses
 * command-line settings, initialises the web service layer, and runs process on a worker thread,
 * polling it once a second for up to 1200 seconds before aborting it. process selects a channel
 * manager from the "cm" config value and either sends an availability request and turns the XML
 * reply into CSV through an XSLT, or hands the output path to that channel manager's own
 * getRoomCodes or getStatic call.
 */
using System;
using System.IO; // read text file
using System.Xml;
using System.Threading;
using webServices;
using UseROSS;
using ResOnLine;
using Update247;
using STAAH;

namespace cm_get_codes
{
	class Program
	{
		static void Main(string[] args)
		{
			string filepath = g.getExecutablePath();
			webService.process = "cm-get-codes";

			string cm = "1"; // first cm is default
			// get path to .exe
			for (int i=0; i<args.Length; i++)
			{
				// Each argument is lowercased as a whole before splitting on '=', so values are
				// lowercased too, e.g. "path=C:\Data" gives "c:\data".
				string[] param = args[i].ToLower().Split('=');
				switch (param[0])
				{
					case "path" : filepath = param[1]; break;
					case "cm" : cm = param[1]; break;
				}
			}
			if (!filepath.EndsWith("\\")) filepath += "\\";
			webService.new_init(filepath);
			if (g.Run46("satin-cm-codes")) return; // another process is running
			webService.Source = "GET";
			if (!webService.iniExists)
			{
				g.WriteLog("cm.ini does not exist");
			}
			else if (g.cmIni != null)
			{
                // The "cm" argument is one-based and currentCM is zero-based, so "cm=2" selects
                // index 1; a non-numeric value makes int.Parse throw here, outside any try block.
                g.currentCM = int.Parse(cm) - 1;
                // The lambda captures the full argument array, because process parses it again for
                // its own keys.
                var iniThread = new Thread(()=> process(args));
				iniThread.Start();
				// 1200 one-second polls make at most 20 minutes; the loop exits as soon as the
				// worker finishes.
				for (int second = 0; second < 1200; second++) // wait 20 mins
				{
					Thread.Sleep(1000); // 1 second
					if (!iniThread.IsAlive) break;
				}
				if (iniThread.IsAlive)
				{
					g.WriteLog("Process still going after 10 minutes - aborting");
					iniThread.Abort();
				}
			}
			else // use old system
			{
                var iniThread = new Thread(()=> process(args));
                iniThread.Start();
				for (int second = 0; second < 1200; second++) // wait 20 mins
				{
					Thread.Sleep(1000); // 1 second
					// Returning here ends Main just as the break does in the other branch, since
					// nothing follows the loop.
					if (!iniThread.IsAlive) return;
				}
				if (iniThread.IsAlive)
				{
					g.WriteLog("Process still going after 10 minutes - aborting");
					iniThread.Abort();
				}
			} // old system
		}

		private static void process(string[] args)
		{
			string output = "output\\cm-codes.csv";
			try
			{
				string filepath = g.getExecutablePath();
				string config = "cm-config.xml";
				bool provoke = false;

				// get path to .exe
				for (int i=0; i<args.Length; i++)
				{
					// Unknown keys such as "cm" fall through the switch and are ignored, so Main
					// and process can share one argument list.
					string[] param = args[i].ToLower().Split('=');
					switch (param[0])
					{
						case "path" : filepath = param[1]; break;
						case "config" : config = param[1]; break;
						case "output" : output = param[1]; break;
						case "-provoke" : provoke = true; break;
					}
				}
				if (!filepath.EndsWith("\\")) filepath += "\\";
				// g.filepath is set before webService.init, which comes after it.
				g.filepath = filepath;
				webService.init("cm-codes.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), config);
				webService.process = "cm-codes";

				string channelmanager = g.getConfigValue("cm");
				webService.Source = channelmanager.ToUpper();
				g.WriteLog(" ");
				g.WriteLog("v"+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version+" cm-codes ");
				g.WriteLog("v" + g.getVersion() + " WebServices.dll");
				g.WriteLog(Environment.CommandLine);
				g.WriteLog("channel manager = " + channelmanager.ToLower());
				// A "-provoke" argument only pings and returns, before the ini check and any
				// channel manager call.
				if (provoke)
				{
					global::provoke.provoke.ping("cm-codes", g.WriteLog);
					return;
				}
				if (!webService.iniExists)
				{
					g.WriteLog("cm.ini does not exist");
					return;
				}
				string[] cred = g.getCredentials();

				if (channelmanager.ToLower() =="levart")
				{
					XmlDocument xmlDoc = webService.request(req, cred[0], cred[1], g.getConfigValue("putep"), "getRoomCodes");
					// A false result from CheckError means the reply carried an error, so no CSV
					// is written.
					if (!webService.CheckError(xmlDoc))
					{
						g.WriteLog("cm-get-codes::LEVART Error getting room list", -13);
						return;
					}

					var trans = new System.Xml.Xsl.XslCompiledTransform();
					MemoryStream xslStream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(xslBlock));
					XmlReader reader = new XmlTextReader(xslStream);
					trans.Load(reader);

					// This branch writes to webService.folder and not to the output path that the
					// other branches receive.
					FileInfo fi = new FileInfo(webService.folder + "\\cm-codes.csv");
					TextWriter text = fi.CreateText();
					// For this one account name, a heading line is written above the codes.
					if (cred[0] == "HILLVIEWHOTEL")
					{
						text.WriteLine("Hillview Hotel");
						g.WriteLog("Hillview Hotel");
					}
					trans.Transform(xmlDoc, null, text);
					text.Close();

					fi = new FileInfo(webService.folder + "\\cm-codes.csv");
					// The file just written is read back line by line so that each CSV row also
					// appears in the log.
					TextReader textread = fi.OpenText();
					string line;
					while ((line = textread.ReadLine()) != null)
						g.WriteLog(line);
					textread.Close();
				}

				else if (channelmanager.ToLower() == "useross")
				{
					UseROSS.UseROSS useross = new UseROSS.UseROSS();
					useross.getRoomCodes(output);
				}
				else if (channelmanager.ToLower() == "resonline")
				{
					ResOnLine.ResOnline resonline = new ResOnLine.ResOnline();
					resonline.getRoomCodes(output);
				}
				else if (channelmanager.ToLower() == "update247")
				{
					Update247.Update247 update247 = new Update247.Update247();
					update247.getRoomCodes(output);
				}
				else if (channelmanager.ToLower() == "staah")
				{
					webService.Source = "STAAH";
					STAAH.STAAHInterface staah = new STAAHInterface();
					staah.getStatic(output);
				}
				// CM not supporting codes
				else
				{
					g.WriteLog("cm-get-code:: service not setup for channel manager: " + channelmanager);
					// A single row with code 0 is written, so anything reading the CSV still finds
					// a file when codes are not supported.
					FileInfo fi = new FileInfo(webService.folder + "\\cm-codes.csv");
					TextWriter text = fi.CreateText();
					text.WriteLine("0,code retrieval not supported by ["+channelmanager+"]");
					text.Close();
				}
			}
			catch (Exception e)
			{
				// Only the message is logged; the exception stops there and the worker thread ends
				// normally.
				g.WriteLog("cm-get-code:: error: " + e.Message);
			}
		}

		/// <summary>
		/// Emits one line for each RoomType: the RoomTypeCode attribute, a comma, then the
		/// description text in double quotes, e.g. code DBL with text Double room gives DBL,"Double
		/// room".
		/// </summary>
		static string xslBlock = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:o=\"http://www.opentravel.org/OTA/2003/05\"> " +
			"<xsl:output method=\"text\" /> " +
			"<xsl:template match=\"/\"> " +
			"<xsl:apply-templates select=\"/o:OTA_HotelAvailRS/o:RoomStays/o:RoomStay/o:RoomTypes/o:RoomType\" /> " +
			"</xsl:template> " +
			"<xsl:template match=\"/o:OTA_HotelAvailRS/o:RoomStays/o:RoomStay/o:RoomTypes/o:RoomType\"> " +
			"<xsl:value-of select=\"@RoomTypeCode\" /> " +
			"<xsl:text>,\"</xsl:text> " +
			"<xsl:value-of select=\"o:RoomDescription/o:Text/text()\" /> " +
			"<xsl:text>\"\n</xsl:text> " +
			"</xsl:template> " +
			"</xsl:stylesheet>";

		/// <summary>
		/// An availability request with AvailRatesOnly set and one empty RoomStayCandidate; the
		/// levart branch sends it as "getRoomCodes" and reads room types from the reply.
		/// </summary>
		static string req = "<?xml version=\"1.0\" encoding=\"UTF-8\"?> "+
			"<OTA_HotelAvailRQ xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.003\" AvailRatesOnly=\"true\"> "+
			" <AvailRequestSegments> "+
			" <AvailRequestSegment> "+
			" <RoomStayCandidates>"+
			" <RoomStayCandidate>"+
			" </RoomStayCandidate>"+
			" </RoomStayCandidates>"+
			" </AvailRequestSegment>"+
			" </AvailRequestSegments>"+
			" </OTA_HotelAvailRQ> ";
	}
}
