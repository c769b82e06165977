using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JVNetExtension;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JVNetExtension.Tests
{
	// The sample application as start.sh serves it, in a folder of its own (its jv.properties and log stay there).
	class Host : IDisposable
	{
		/// <summary>
		/// Four levels up from the test assembly's folder, where start.sh and src/webapp are looked
		/// for.
		/// </summary>
		public static string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		public string Run = Path.Combine(Path.GetTempPath(), "jvhost" + Guid.NewGuid().ToString("N"));
		Process process;
		StringBuilder output = new StringBuilder();

		public Host(string properties = null) {
			Directory.CreateDirectory(Run);
			// On Unix the backslash is an ordinary character, so this names a file called
			// \jv.properties inside Run, the same path Properties reads.
			if (properties != null) File.WriteAllText(Path.Combine(Run, "\\jv.properties"), properties);
			ProcessStartInfo info = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["NOBUILD"] = "1";
			info.EnvironmentVariables["RUN"] = Run;
			process = Process.Start(info);
			// The handlers run on other threads, hence the lock; the null Data sent at end of
			// stream appends an empty line.
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Blocks until start.sh prints "Serving ", and fails the test after about 30 s.
			WaitFor("Serving ");
		}

		public string Output { get { lock (output) return output.ToString(); } }
		public string Properties { get { return File.ReadAllText(Path.Combine(Run, "\\jv.properties")); } }
		/// <summary>
		/// On Unix this string holds no separator, so the log is looked for inside Run;
		/// LogTakesEntriesFromSeveralThreadsAtOnce reads the same name from the current directory.
		/// </summary>
		public string Log { get { return File.Exists(Path.Combine(Run, "C:\\\\jvExtError.log")) ? File.ReadAllText(Path.Combine(Run, "C:\\\\jvExtError.log")) : ""; } }

		public static bool Eventually(Func<bool> condition) {
			// 300 tries 100 ms apart, about 30 s; the check after the loop counts a condition met
			// during the last sleep.
			for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
			return condition();
		}

		public string WaitFor(string text) {
			Assert.True(Eventually(() => Output.Contains(text)), "no '" + text + "' in:\n" + Output);
			// The rest of the output from the first match on, so the lines printed after the match
			// can be asserted on.
			return Output.Substring(Output.IndexOf(text));
		}

		public string Echo(string s) {
			WebClient client = new WebClient();
			client.Headers["Content-Type"] = "text/xml; charset=utf-8";
			client.Headers["SOAPAction"] = "\"http://tempuri.org/Echo\"";
			return client.UploadString("http://127.0.0.1:8080/Echo.asmx", "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Echo xmlns=\"http://tempuri.org/\"><s>" + s + "</s></Echo></soap:Body></soap:Envelope>");
		}

		public string Get(string path) {
			return new WebClient().DownloadString("http://127.0.0.1:8080/" + path);
		}

		// A request as the front end hands on one from another machine.
		public string FromAnotherMachine(string query) {
			// cgi-fcgi sends one FastCGI request to port 8082, built from these variables; the
			// cleared environment keeps the test's own variables out.
			ProcessStartInfo info = new ProcessStartInfo("cgi-fcgi", "-bind -connect 127.0.0.1:8082") { UseShellExecute = false, RedirectStandardOutput = true };
			info.EnvironmentVariables.Clear();
			// A TEST-NET address, not loopback, so the handler sees a caller from elsewhere.
			info.EnvironmentVariables["REMOTE_ADDR"] = "192.0.2.9";
			info.EnvironmentVariables["REQUEST_METHOD"] = "GET";
			info.EnvironmentVariables["SCRIPT_FILENAME"] = Path.Combine(Root, "src/webapp/jvsettings.axd");
			info.EnvironmentVariables["SCRIPT_NAME"] = "/jvsettings.axd";
			info.EnvironmentVariables["QUERY_STRING"] = query;
			info.EnvironmentVariables["REQUEST_URI"] = "/jvsettings.axd" + (query.Length > 0 ? "?" + query : "");
			return Process.Start(info).StandardOutput.ReadToEnd();
		}

		public void Dispose() {
			Process.Start("kill", process.Id.ToString()).WaitForExit();
			process.WaitForExit(30000);
			Directory.Delete(Run, true);
		}
	}

	// A Hubble server or proxy of the test's own: keeps the request line of each request and answers 200.
	class Listener : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port; Url reads it back.
		/// </summary>
		TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
		List<string> requests = new List<string>();

		public Listener() {
			tcp.Start();
			new Thread(() => {
				try {
					while (true) {
						using (TcpClient client = tcp.AcceptTcpClient()) {
							StreamReader reader = new StreamReader(client.GetStream());
							string line = reader.ReadLine();
							// Header lines are skipped up to the blank line; any body is left
							// unread.
							while (reader.ReadLine().Length > 0) { }
							lock (requests) requests.Add(line);
							byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
							client.GetStream().Write(answer, 0, answer.Length);
						}
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		public string Url { get { return "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port; } }

		/// <summary>
		/// Requests come out oldest first.
		/// </summary>
		public string Next() {
			Assert.True(Host.Eventually(() => { lock (requests) return requests.Count > 0; }), "no request at " + Url);
			lock (requests) { string line = requests[0]; requests.RemoveAt(0); return line; }
		}

		public void Dispose() {
			tcp.Stop();
		}
	}

	public class HostTests
	{
		[Fact]
		public void EachCallIsAnsweredAndSentByGetAsOneMessage() {
			using (Host host = new Host()) {
				Directory.CreateDirectory(Path.Combine(host.Run, "\\jv.properties"));	// the host can't write jv.properties
				Assert.Contains("<EchoResult>hello</EchoResult>", host.Echo("hello"));
				string message = host.WaitFor("HubbleMessage by GET:");
				Assert.Matches(@"\nRequestMessage \(\d+\): <\?xml.*<s>hello</s></Echo></soap:Body></soap:Envelope>\n", message);
				Assert.Matches(@"\nResponseMessage \(\d+\): <\?xml.*<EchoResult>hello</EchoResult>.*</soap:Envelope>\n", message);
				Assert.Contains("\nHostAddress (" + Dns.GetHostName().Length + "): " + Dns.GetHostName() + "\n", message);
				Assert.Contains("\nAxisUserName (9): __EMPTY__\n", message);
				Assert.Contains("\nMethodInfo (6): {}Echo\n", message);
				Assert.Contains("\nPortPath (31): http://127.0.0.1:8080/Echo.asmx\n", message);
			}
		}

		[Fact]
		public void LongPackageGoesByPostWithTheResponseCutToMaxMessageSize() {
			// no hubbleURL in jv.properties: the web.config's, the stand-in's, is used
			using (Host host = new Host("maxMessageSize=1000\n")) {
				// 1200 characters make the response longer than maxMessageSize, so the cut to 1000
				// shows.
				host.Echo(new string('x', 1200));
				Assert.Contains("\nResponseMessage (1000): <?xml", host.WaitFor("HubbleMessage by POST:"));
			}
		}

		[Fact]
		public void FailsOverToEachURLInTurnAndLogsWhenNoneTakesIt() {
			using (Listener first = new Listener())
			using (Listener second = new Listener())
			using (Host host = new Host("hubbleURL=http://127.0.0.1:1\nhubbleFailOverURL1=" + first.Url + "\nhubbleFailOverURL2=" + second.Url + "\n")) {
				host.Echo("one");
				// The body arrives percent-encoded with lowercase hex, as <s>one</s>.
				Assert.Contains("%3cs%3eone%3c%2fs%3e", first.Next());
				// With first closed, the next message has to reach second.
				first.Dispose();
				host.Echo("two");
				Assert.Contains("%3cs%3etwo%3c%2fs%3e", second.Next());
				second.Dispose();
				host.Echo("three");
				Assert.True(Host.Eventually(() => host.Log.Contains("could not find a valid JV server to send to")), host.Log);
			}
		}

		[Fact]
		public void HubbleURLInJvPropertiesWinsOverWebConfig() {
			using (Listener hubble = new Listener())
			using (Host host = new Host("hubbleURL=" + hubble.Url + "\n")) {
				host.Echo("hello");
				Assert.StartsWith("GET /Hubble/servlet/HttpListenerServlet?HubbleMessage=", hubble.Next());
			}
		}

		[Fact]
		public void SettingsHandlerPutsSettingsInForceSavesAndAnswersThem() {
			using (Listener hubble = new Listener())
			using (Host host = new Host("ProxyPassword=ab=\n")) {
				// A name with no HUBBLEEQUALDELIMETER after it is set to the empty string.
				host.Get("jvsettings.axd?values=hubbleURLHUBBLEEQUALDELIMETER" + hubble.Url + "HUBBLEDELIMITERProxyUsername");
				host.Echo("hello");
				Assert.StartsWith("GET /Hubble/servlet/HttpListenerServlet?HubbleMessage=", hubble.Next());
				Assert.Contains("hubbleURL=" + hubble.Url + "\n", host.Properties);
				Assert.Contains("ProxyUsername=\n", host.Properties);
				Assert.Contains("ProxyPassword=ab=\n", host.Properties);
				string answer = host.Get("jvsettings.axd");
				Assert.Contains("hubbleURLHUBBLEEQUALDELIMETER" + hubble.Url, answer);
				Assert.Matches("ProxyUsernameHUBBLEEQUALDELIMETER(HUBBLEDELIMITER|$)", answer);
				// Calls from another address get 403, and the hubbleURL they carry is not saved.
				Assert.StartsWith("Status: 403", host.FromAnotherMachine("values=hubbleURLHUBBLEEQUALDELIMETERhttp://127.0.0.1:1"));
				Assert.StartsWith("Status: 403", host.FromAnotherMachine(""));
				Assert.Contains("hubbleURL=" + hubble.Url + "\n", host.Properties);
			}
		}

		[Fact]
		public void MessagesGoThroughTheProxy() {
			using (Listener proxy = new Listener())
			using (Host host = new Host("hubbleURL=http://hubble.test\nProxyAddress=" + proxy.Url + "\nProxyUsername=jv\nProxyPassword=secret\n")) {
				host.Echo("hello");
				// Through the proxy the request line holds the absolute URL; hubble.test is never
				// looked up, since the proxy answers.
				Assert.StartsWith("GET http://hubble.test/Hubble/servlet/HttpListenerServlet?HubbleMessage=", proxy.Next());
			}
		}

		[Fact]
		public void LogTakesEntriesFromSeveralThreadsAtOnce() {
			string previous = Environment.CurrentDirectory;
			// The current directory belongs to the whole process, so this test relies on tests
			// running one at a time.
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jvlog" + Guid.NewGuid().ToString("N"))).FullName;
			try {
				Parallel.For(0, 400, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => NetExtension.LogOutput("entry " + i, FileMode.Append));
				Assert.Equal(400, File.ReadAllLines("C:\\\\jvExtError.log").Length);
			}
			finally {
				Directory.Delete(Environment.CurrentDirectory, true);
				Environment.CurrentDirectory = previous;
			}
		}

		[Fact]
		public void TokenizeSplitsOnTheDelimiter() {
			// A trailing delimiter gives no empty last token, and empty input gives none.
			Assert.Equal(new[] { "a", "b" }, StubHandler.tokenize("aHUBBLEDELIMITERbHUBBLEDELIMITER", "HUBBLEDELIMITER"));
			Assert.Equal(new[] { "a" }, StubHandler.tokenize("a", "HUBBLEDELIMITER"));
			Assert.Empty(StubHandler.tokenize("", "HUBBLEDELIMITER"));
		}
	}
}
