/*
 * Each test instance starts a Python stub server on a free loopback port and prepares cm.ini and
 * cm-config.xml in a fresh temp folder. It then runs the exe and checks the log and
 * output/cm-codes.csv. xUnit builds this class anew for every test, so each test gets its own
 * server, which Dispose kills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built exe under Mono, each time in a folder of its own, against the channel manager stand-in.
public class ProgramTests : IDisposable
{
	const string good = "user=HILLVIEWHOTEL\npassword=hill2026\n", rooms = "DBL,\"Double Room\"\nFAM,\"Family Suite\"\n";
	static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
	readonly int port;
	readonly Process server;

	public ProgramTests()
	{
		// Binding to port 0 lets the OS choose a free port, and stopping the listener releases it
		// so the stub can bind it.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		server = Process.Start(new ProcessStartInfo("python3", Path.Combine(bin, "../../../../stubs/cm-server.py ") + port) { UseShellExecute = false });
		// Polls up to 50 times, 100 ms apart (about 5 seconds), until the stub accepts a
		// connection.
		for (int i = 0; i < 50; i++)
			try { new TcpClient("127.0.0.1", port).Close(); break; }
			catch (SocketException) { Thread.Sleep(100); }
		// The variable is set in this process, so every mono child started afterwards inherits it;
		// it makes Mono tolerate differences of case and separator in paths.
		Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
	}

	public void Dispose()
	{
		server.Kill();
	}

	static string folder(string ini, string cm, int putep)
	{
		string dir = Path.GetTempPath() + Guid.NewGuid();
		Directory.CreateDirectory(dir);
		if (ini != null) File.WriteAllText(dir + "/cm.ini", ini);
		// putep takes the given port, so a test can point the exe at a listener other than the
		// stub.
		File.WriteAllText(dir + "/cm-config.xml", "<config><cm>" + cm + "</cm><putep>http://127.0.0.1:" + putep + "/</putep></config>");
		return dir;
	}

	static Process start(string dir, string args)
	{
		return Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "cm-get-codes.exe") + " path=" + dir + " " + args) { WorkingDirectory = dir, UseShellExecute = false });
	}

	string run(string ini, string cm, string args = "")
	{
		string dir = folder(ini, cm, port);
		start(dir, args).WaitForExit();
		return dir;
	}

	static string read(string dir, string file)
	{
		// Returning null for an absent file lets tests assert that nothing was written.
		return File.Exists(dir + "/" + file) ? File.ReadAllText(dir + "/" + file) : null;
	}

	[Fact]
	public void levartWritesRoomCodes()
	{
		string dir = run(good, "levart");
		Assert.Equal("Hillview Hotel\n" + rooms, read(dir, "output/cm-codes.csv"));
		Assert.Contains("FAM,\"Family Suite\"\n", read(dir, "cm-codes.txt"));
	}

	[Fact]
	public void levartErrorIsLoggedAndWritesNothing()
	{
		string dir = run("user=HILLVIEWHOTEL\npassword=wrong\n", "levart");
		Assert.Contains("Wrong user or password\n", read(dir, "cm-codes.txt"));
		Assert.Contains("cm-get-codes::LEVART Error getting room list (-13)", read(dir, "cm-codes.txt"));
		Assert.Null(read(dir, "output/cm-codes.csv"));
	}

	[Theory]
	[InlineData("useross")]
	[InlineData("resonline")]
	[InlineData("update247")]
	[InlineData("staah")]
	public void channelManagersWriteRoomCodesToOutput(string cm)
	{
		Assert.Equal(rooms, read(run(good, cm), "output/cm-codes.csv"));
	}

	[Fact]
	public void otherChannelManagerIsNotSupported()
	{
		// An unsupported channel manager still gets a CSV, holding a single 0 line that names it.
		Assert.Equal("0,code retrieval not supported by [siteminder]\n", read(run(good, "siteminder"), "output/cm-codes.csv"));
	}

	[Fact]
	public void provokeReportsAlive()
	{
		// The test expects -provoke to log the alive line without sending any request, so no CSV
		// appears.
		string dir = run(good, "levart", "-provoke");
		Assert.Contains("cm-codes is alive on " + Environment.MachineName + " at ", read(dir, "cm-codes.txt"));
		Assert.Null(read(dir, "output/cm-codes.csv"));
	}

	[Fact]
	public void missingIniIsLoggedAlone()
	{
		string dir = run(null, "levart");
		Assert.EndsWith(" cm.ini does not exist", Assert.Single(File.ReadAllLines(dir + "/cm-get-codes.txt")));
		Assert.Null(read(dir, "output/cm-codes.csv"));
	}

	[Fact]
	public void cmArgumentPicksIniBlock()
	{
		// The expected rooms need the second block, with useross and good credentials, because the
		// first block has a wrong password and the config names none.
		string dir = run("[first]\ncm=levart\nuser=HILLVIEWHOTEL\npassword=wrong\n[second]\ncm=useross\n" + good, "none", "cm=2");
		Assert.Equal(rooms, read(dir, "output/cm-codes.csv"));
	}

	[Fact]
	public void secondCopyReturnsWhileFirstRuns()
	{
		// This listener accepts connections but never answers, so the first copy stays blocked in
		// its request.
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		string first = folder(good, "levart", ((IPEndPoint)silent.LocalEndpoint).Port);
		Process running = start(first, "");
		try
		{
			// The first copy logs, then waits for an answer that never comes.
			for (int i = 0; i < 100 && read(first, "cm-codes.txt") == null; i++) Thread.Sleep(100);
			// The second copy has a folder of its own, so only a lock shared across folders can
			// stop it, and the asserts expect no log and no CSV from it.
			string second = run(good, "levart");
			Assert.Null(read(second, "cm-codes.txt"));
			Assert.Null(read(second, "output/cm-codes.csv"));
		}
		finally
		{
			// Killing the blocked copy and freeing the port here keeps a failed assert from
			// leaving them running.
			running.Kill();
			silent.Stop();
		}
	}
}
