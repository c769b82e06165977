using System;
using System.Web;
using System.Web.Services.Protocols;
using System.Threading;
using System.IO;
using System.Net;
using System.Collections;

namespace JVNetExtension {
	
	/// <summary>
	/// Serves the local settings page. All state is static, so every instance and request shares
	/// one settings table, and it also feeds the NetExtension statics.
	/// </summary>
	internal class StubHandler : IHttpHandler
	{
		public static System.Collections.Hashtable stubProps = new System.Collections.Hashtable();
		public void ProcessRequest(HttpContext context) {
			try {
				// Any non-local caller gets 403 and neither reads nor changes a setting.
				if (!context.Request.IsLocal) {	//settings are set and shown from this machine only
					context.Response.StatusCode = 403;
					return;
				}
				string RawUrl = context.Request.RawUrl;				
				int index = RawUrl.IndexOf("?");
				// Loads the file first, so the pairs in the query override stored values instead
				// of replacing the whole table.
				initialize();
				if (index >= 0) {
					string s = RawUrl.Substring(index);
                    // Strips "?values=", which is 8 characters, so
                    // "?values=aHUBBLEEQUALDELIMETERb" becomes "aHUBBLEEQUALDELIMETERb".
                    if (s.IndexOf("values=") >= 0) s = s.Substring(8);
                    string[] keyvaluepairs = tokenize(s, NetExtension.MessageDelimiter);
					for (int i = 0; i < keyvaluepairs.Length; i++) {
						string[] keyvalue = tokenize(keyvaluepairs[i], NetExtension.EqualDelimiter);
						if (keyvalue.Length == 0) {
							continue;
						}
						string key = keyvalue[0];
						string val = "";
						if (keyvalue.Length > 1) {  //may be just a key
							val = keyvalue[1];
						}
						// Hashtable.Add throws on a duplicate key, so the old entry is removed
						// first. When a key repeats, the later pair wins.
						if (stubProps.Contains(key)) stubProps.Remove(key);
						stubProps.Add(key, val);
					}
					// Also copies the table into the NetExtension statics, so changes reach the
					// sender without a restart.
					saveProps();
				}
				else {
					// Without a query, this returns the settings in the same delimited form it
					// accepts. Pairs with a null value or an empty key are left out, but their
					// delimiter is still written.
					string w = "";
					IEnumerator keys = stubProps.Keys.GetEnumerator();
					bool more = keys.MoveNext();
					while (more) {
						string key = (string) keys.Current;
						string val = (string) stubProps[key];
						if (key != null && val != null && key.Length > 0) {
							w += key + NetExtension.EqualDelimiter + val;
						}
						more = keys.MoveNext();
						if (more) w+= NetExtension.MessageDelimiter;
					}
					context.Response.Write(w);
				}
			}
			catch (Exception e) {
				// Errors are only logged, so the caller gets an empty response.
				writeDebug(e.Message);
			}
		}
		public static void writeDebug(string s) {
			NetExtension.LogOutput(s, FileMode.Append);
		}
		/// <summary>
		/// Missing failover URLs and a missing proxy address become "". A missing maxMessageSize
		/// becomes "5000". ServerURL and the proxy credentials can end up null.
		/// </summary>
		public static void setProps() {									
			NetExtension.ServerURL = (string) stubProps["hubbleURL"];
			NetExtension.hubbleFailOverURL1 = (string) stubProps["hubbleFailOverURL1"];
			if (NetExtension.hubbleFailOverURL1 == null) {
				NetExtension.hubbleFailOverURL1 = "";
			}
			NetExtension.hubbleFailOverURL2 = (string) stubProps["hubbleFailOverURL2"];
			if (NetExtension.hubbleFailOverURL2 == null) {
				NetExtension.hubbleFailOverURL2 = "";
			}
			NetExtension.ProxyAddress = stubProps["ProxyAddress"] != null ? (string) stubProps["ProxyAddress"] : "";			
			NetExtension.ProxyUsername = (string) stubProps["ProxyUsername"];			
			NetExtension.ProxyPassword = (string) stubProps["ProxyPassword"];			
			NetExtension.MaxMsgSize = (string) stubProps["maxMessageSize"];
			if (NetExtension.MaxMsgSize == null) {
				NetExtension.MaxMsgSize = "5000";
			}
		}
		/// <summary>
		/// Reads "key=value" lines. The value is everything after the first "=", so "a=b=c" stores
		/// key "a" with value "b=c". Trim removes a trailing "\r" from CRLF lines.
		/// </summary>
		private static void setPropsMapFromString(string val) {
			string[] comps = tokenize(val, "\n");
			for (int i = 0; i < comps.Length; i++) {
				string comp = comps[i].Trim();				
				string[] vals = tokenize(comp, "=");
				if (vals.Length > 1) { //could be just a key 
					if (stubProps.Contains(vals[0])) stubProps.Remove(vals[0]);
					stubProps.Add(vals[0], comp.Substring(vals[0].Length + 1));
				}
				else {
					if (stubProps.Contains(vals[0])) stubProps.Remove(vals[0]);
					stubProps.Add(vals[0], "");
				}
			}
		}
		/// <summary>
		/// Writes one "key=value" line per entry, in Hashtable order, which has no defined
		/// sequence. Null values are written as empty.
		/// </summary>
		private static string getStringFromMap() {
			string s = "";
			foreach (string key in stubProps.Keys) {
				string val = (string)stubProps[key];
				s += key + "=" + val + "\n";
			}
			return s;
		}
		public static void saveProps() {
			// The statics are updated before the file write, so they change even if writing fails.
			setProps();
			string s = getStringFromMap();
			String sysConfigURI = Environment.SystemDirectory;
			if (!System.IO.File.Exists(sysConfigURI + "\\jv.properties")) {
				try {
					System.IO.File.Create(sysConfigURI + "\\jv.properties").Close();
				}
				catch (IOException e) {
					Console.WriteLine(e.Message);
					writeDebug(e.Message);
					return;
				}
			}
			TextWriter writer = null;
			try {
				// StreamWriter truncates the file, so the file holds exactly the current table.
				writer = new StreamWriter(sysConfigURI + "\\jv.properties");
				writer.Write(s);
			}
			catch (IOException e) {
				Console.WriteLine(e.Message);
			}
			finally {
				if (writer != null) {
					try {
						writer.Close();
						writer = null;
					}
					catch (IOException e) {
						writeDebug(e.Message);
						Console.WriteLine(e.Message);
					}
				}
			}
		}
		/// <summary>
		/// One instance may serve many requests. This works because the handler keeps no
		/// per-request instance state.
		/// </summary>
		public bool IsReusable {
			get {
				return true;
			}
		}
		/// <summary>
		/// Splits on a multi-character delimiter. An empty string gives an empty array, and one
		/// trailing delimiter is dropped. Adjacent delimiters give empty entries: "a,,b," with ","
		/// gives ["a","","b"].
		/// </summary>
		public static string[] tokenize(string src, string del) {
			if (src.Length <= 0) return new string[0];
			if (src.EndsWith(del)) src = src.Substring(0, src.Length - del.Length);
			System.Collections.ArrayList l = new System.Collections.ArrayList();
			if (src.IndexOf(del) < 0) {
				return new string[] { src };
			}
			while (true) {
				string val = src.Substring(0, src.IndexOf(del));
				l.Add(val);				
				src = src.Substring(val.Length + del.Length);
				if (src.IndexOf(del) < 0) {					
					l.Add(src);
					break;
				}
			}
			string [] res = new string[l.Count];
			for (int k = 0; k < l.Count; k++) {
				res[k] = (string)l[k];
			}
			return res;
		}
		
		/// <summary>
		/// If the file is missing, it is created and seeded from the current statics. Otherwise its
		/// entries are merged into the table and pushed to the statics. Keys absent from the file
		/// keep their in-memory values.
		/// </summary>
		public static void initialize() {
			String sysConfigURI = System.Environment.SystemDirectory;
			if (!System.IO.File.Exists(sysConfigURI + "\\jv.properties")) {				
				Console.Write("Creating file " + sysConfigURI);
				try {
					System.IO.File.Create(sysConfigURI + "\\jv.properties").Close();
				}
				catch (Exception e) {
					writeDebug(e.Message);
					Console.WriteLine(e.Message);
				}
				
				stubProps.Clear();
				stubProps.Add("hubbleURL", NetExtension.ServerURL);
				stubProps.Add("hubbleFailOverURL1", NetExtension.hubbleFailOverURL1);
				stubProps.Add("hubbleFailOverURL2", NetExtension.hubbleFailOverURL2);
				stubProps.Add("ProxyAddress", NetExtension.ProxyAddress);
				stubProps.Add("ProxyUsername", NetExtension.ProxyUsername);
				stubProps.Add("ProxyPassword", NetExtension.ProxyPassword);
				stubProps.Add("maxMessageSize", NetExtension.MaxMsgSize);
				string s = getStringFromMap();
				TextWriter writer = null;
				try {
					writer = new StreamWriter(sysConfigURI + "\\jv.properties");
					writer.Write(s);
				}
				catch (Exception e) {
					writeDebug(e.Message);
					Console.WriteLine(e.Message);
				}
				finally {
					if (writer != null) {
						try {
							writer.Close();
							writer = null;
						}
						catch (IOException e) {
							writeDebug(e.Message);
							Console.WriteLine(e.Message);
						}
					}
				}
			}
			else {
				TextReader reader = new StreamReader(sysConfigURI + "\\jv.properties");
				if (reader != null) {
					try {
						Console.Write("Loading file init " + sysConfigURI);
						string s = reader.ReadToEnd();
						setPropsMapFromString(s);
						setProps();
					}
					catch (IOException e) {
						Console.Write(e.Message);
					}
					finally {
						if (reader != null) {
							try {
								reader.Close();
								reader = null;
							}
							catch (IOException e) {
								Console.Write(e.Message);
							//quietly fail
							}
						}
					}
				}
				else {
					Console.Write("can't find jv.properties in servlet");
				}
			}
		}
	}

	public class NetExtension : SoapExtension
	{
		/// <summary>
		/// Fields that are never captured carry this marker, so the package always has all twelve
		/// fields.
		/// </summary>
		public static string EmptyString = "__EMPTY__";
		/// <summary>
		/// This separates package fields and settings pairs. A value containing this text would
		/// shift the fields the receiver sees.
		/// </summary>
		public static string MessageDelimiter = "HUBBLEDELIMITER";
		public static string CommaDelimiter = "HUBBLECOMMADELIMETER";
		public static string EqualDelimiter = "HUBBLEEQUALDELIMETER";

		private Stream _workingStream;
		private Stream _originalStream;

		private String MessageRequestTime;
		private String MessageResponseTime;
		private String RequestMessage;
		private String ResponseMessage;
		private String FaultMessage;
		private String RequestMimeHeaders;
		private String ResponseMimeHeaders;
		
		public static string ProxyAddress="";
		public static string ProxyUsername="";
		public static string ProxyPassword="";
		
		public static string hubbleFailOverURL1 = "";
		public static string hubbleFailOverURL2 = "";
		
		public static string MaxMsgSize = "";
		
		public static string ServerURL = "";
		
		private string HostAddress = "";
		
		private string AxisUserName = "";
		private string AxisPassword = "";
		private string MethodInfo = "";
		private string PortPath = "";


		public NetExtension() {
			MessageRequestTime = EmptyString;
			MessageResponseTime =  EmptyString;
			RequestMessage =  EmptyString;
			ResponseMessage =  EmptyString;
			FaultMessage =  EmptyString;
			RequestMimeHeaders =  EmptyString;
			ResponseMimeHeaders =  EmptyString;
			HostAddress =  EmptyString;
			AxisUserName =  EmptyString;
			AxisPassword =  EmptyString;
			MethodInfo =  EmptyString;
			PortPath =  EmptyString;
		}

		/// <summary>
		/// The framework reads and writes the returned MemoryStream. The real stream is only
		/// touched by ReceiveStream and ReturnStream.
		/// </summary>
		public override Stream ChainStream(Stream stream)
			{
				_originalStream = stream;
				_workingStream = new MemoryStream();
				return _workingStream;
			}

		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
			return (null);
		}

		private static object logLock = new object();

		/// <summary>
		/// The lock serialises writes from request threads and from the Send threads.
		/// </summary>
		public static void LogOutput(string message, FileMode mode)
		{
			lock (logLock) {
				FileStream f = new FileStream("C:\\\\jvExtError.log" ,mode, FileAccess.Write);
				StreamWriter w = new StreamWriter(f);
				w.WriteLine(DateTime.Now.ToString() + " " + message);
				w.Flush();
				w.Close();
				f.Close();
			}
		}


		public override void Initialize(object initializer)
			{
				// The properties file is tried first. appSettings is used only if it still yields
				// no ServerURL.
				if (ServerURL == null || ServerURL.Length <= 0) StubHandler.initialize();

				if (ServerURL == null || ServerURL.Length <= 0) {
					String[] URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("hubbleURL");
					// Only the first value of each appSettings key is used.
					if (URLs != null)
						ServerURL = URLs[0];		//hubbleURL
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("ProxyAddress");
					if (URLs != null)
						ProxyAddress = URLs[0];
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("ProxyUsername");
					if (URLs != null)
						ProxyUsername = URLs[0];
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("ProxyPassword");
					if (URLs != null)
						ProxyPassword = URLs[0];
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("hubbleFailOverURL1");
					if (URLs != null)
						hubbleFailOverURL1 = URLs[0];
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("hubbleFailOverURL2");
					if (URLs != null)
						hubbleFailOverURL2 = URLs[0];
		
					URLs = System.Configuration.ConfigurationSettings.AppSettings.GetValues("maxMessageSize");
					if (URLs != null)
						MaxMsgSize = URLs[0];
				}
			}

		public override object GetInitializer(Type WebServiceType) {
			return (null);
		}

		public override void ProcessMessage(SoapMessage message)
			{
				switch (message.Stage)
				{
				// The request is copied into the working stream before the framework deserialises
				// it. CreateRequestMessage then rewinds it for the framework.
				case SoapMessageStage.BeforeDeserialize:
					ReceiveStream();
					CreateRequestMessage(message);
					break;
				case SoapMessageStage.AfterDeserialize:
					MethodInfo = @"{}" + message.MethodInfo.Name;
					break;
				case SoapMessageStage.BeforeSerialize:
					break;
				case SoapMessageStage.AfterSerialize:
					// This must run before ReturnStream. It leaves Position at 0, and Copy reads
					// only from the current position.
					CreateResponseMessage(message);
					ReturnStream();
					break;
				default:
					throw new Exception("No stage such as this...");
				}
			}


		public void ReturnStream()
			{
				Copy(_workingStream, _originalStream);
			}

		
		private void setHostAddress() {
			HostAddress = Dns.GetHostName();
		}
		
		public void CreateResponseMessage(SoapMessage message)
			{
				MessageResponseTime = DateTime.Now.ToString();
				// Serialisation leaves the position at the end. Rewind to read the whole response,
				// then rewind again so ReturnStream copies all of it.
				_workingStream.Position = 0;
				TextReader reader = new StreamReader(_workingStream);
				ResponseMessage = reader.ReadToEnd();
				_workingStream.Position = 0;
				setHostAddress();
				try {
					// Sending runs on its own thread, so the SOAP response is not held up by
					// network calls or failover.
					Send s = new Send(createPackage());
					Thread t = new Thread( new ThreadStart(s.sendRequestToJV));
					t.Start();
				}
				catch (Exception e) {
					Console.Write(e.Message);
					StubHandler.writeDebug(e.Message);
				}				
			}

		private string createPackage() {
			// A positive limit truncates only the response, e.g. "5000" cuts a 12000-character
			// response to 5000. A limit of 0 or an unparsable value means no limit.
			long l = toLong(MaxMsgSize);
			if (ResponseMessage.Length > l && l > 0) {
				ResponseMessage = ResponseMessage.Substring(0, (int)l);
			}
			// The receiver depends on this fixed order. Every field, including the last, is
			// followed by the delimiter.
			string p = RequestMessage + MessageDelimiter +
						MessageRequestTime + MessageDelimiter +
						ResponseMessage + MessageDelimiter +
						MessageResponseTime + MessageDelimiter +
						FaultMessage + MessageDelimiter +
						RequestMimeHeaders + MessageDelimiter +
						ResponseMimeHeaders + MessageDelimiter +
						HostAddress + MessageDelimiter +
						AxisUserName + MessageDelimiter +
						AxisPassword + MessageDelimiter +
						MethodInfo + MessageDelimiter +
						PortPath + MessageDelimiter;
			return p;
		}
				
		private string getHeaders(SoapMessage message) {
			string s = "";
			SoapHeaderCollection headers = message.Headers;
			IEnumerator e = headers.GetEnumerator();
			LogOutput("header ", FileMode.Append);
			while (e.MoveNext()) {				
				s += e.Current + CommaDelimiter;
				LogOutput(s, FileMode.Append);
			}
			return s;
		}
		
		private void ReceiveStream()
			{
				Copy(_originalStream, _workingStream);
			}

		
		public void CreateRequestMessage(SoapMessage message)
			{
				MessageRequestTime = DateTime.Now.ToString();
				PortPath = message.Url;
				RequestMimeHeaders = getHeaders(message);
				// ReceiveStream left the position at the end of the copied request.
				_workingStream.Position = 0;
				TextReader reader = new StreamReader(_workingStream);
				RequestMessage = reader.ReadToEnd();
				_workingStream.Position = 0;
			}
		
		/// <summary>
		/// A null, non-numeric or overflowing string gives 0.
		/// </summary>
		private long toLong(string s) {
			long l = 0;
			try {
				l = long.Parse(s);
			}
			catch (Exception) {
				return 0;
			}
			return l;
		}
		
		private string getMessage(SoapMessage message) {
			Stream stream = message.Stream;			
			TextReader reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}
		
		private string getMethodInfo(SoapMessage message) {
			return "";
		}
		
		private void Copy(Stream from, Stream to)
			{
				// The reader and writer are not closed, so both streams stay open. Flush is what
				// pushes the text into the target. WriteLine adds a newline after the copied
				// content.
				TextReader reader = new StreamReader(from);
				TextWriter writer = new StreamWriter(to);
				string r = reader.ReadToEnd();
				LogOutput("read " + r, FileMode.Append);
				writer.WriteLine(r);
				writer.Flush();
			}
		private class Send {
			private string message = "";
			public Send(string message) {
				this.message = message;
			}
			public void sendRequestToJV() {
				string encoded = HttpUtility.UrlEncode(message);
				// The 1000-character threshold applies to the unencoded package. Shorter packages
				// go in the query string, longer ones as a form POST body.
				if (message.Length < 1000) {
					string uri = NetExtension.ServerURL + "/Hubble/servlet/HttpListenerServlet?HubbleMessage=" + encoded;
					StubHandler.writeDebug(uri);
					// Each failover URL is tried only if the previous attempt failed and that URL
					// is non-empty.
					if (!sendRequest(uri)) {
						if (NetExtension.hubbleFailOverURL1 != null && NetExtension.hubbleFailOverURL1.Length > 0) {
							uri = NetExtension.hubbleFailOverURL1 + "/Hubble/servlet/HttpListenerServlet?HubbleMessage=" + encoded;
							if (!sendRequest(uri)) {
								if (NetExtension.hubbleFailOverURL2 != null && NetExtension.hubbleFailOverURL2.Length > 0 ) {
									uri = NetExtension.hubbleFailOverURL2 + "/Hubble/servlet/HttpListenerServlet?HubbleMessage=" + encoded;
									if (!sendRequest(uri)) {
										StubHandler.writeDebug("could not find a valid JV server to send to " + uri);
										Console.Write("could not find a valid JV server to send to");
									}
								}
							}
						}
					}					
				}
				else {
					string uri = NetExtension.ServerURL + "/Hubble/servlet/HttpListenerServlet";
					string msg = "HubbleMessage=" + encoded;
					StubHandler.writeDebug("POST " + uri + " " + msg);
					if (!sendRequestPost(uri, msg)) {
						if (NetExtension.hubbleFailOverURL1 != null && NetExtension.hubbleFailOverURL1.Length > 0) {
							uri = NetExtension.hubbleFailOverURL1 + "/Hubble/servlet/HttpListenerServlet";
							if (!sendRequestPost(uri, msg)) {
								if (NetExtension.hubbleFailOverURL2 != null && NetExtension.hubbleFailOverURL2.Length > 0 ) {
									uri = NetExtension.hubbleFailOverURL2 + "/Hubble/servlet/HttpListenerServlet";
									if (!sendRequestPost(uri, msg)) {
										StubHandler.writeDebug("could not find a valid JV server to send to " + uri);
										Console.Write("could not find a valid JV server to send to");
									}
								}
							}
						}
					}					
				}
			}
			private WebRequest createRequest(string uri) {
				WebRequest req = WebRequest.Create(uri);
				// The proxy is set only when an address is configured. Credentials are added only
				// when a username is set.
				if (NetExtension.ProxyAddress != null && NetExtension.ProxyAddress.Length > 0) {
					WebProxy proxy = new WebProxy(NetExtension.ProxyAddress);
					if (NetExtension.ProxyUsername != null && NetExtension.ProxyUsername.Length > 0) {
						proxy.Credentials = new NetworkCredential(NetExtension.ProxyUsername, NetExtension.ProxyPassword);
					}
					req.Proxy = proxy;
				}
				return req;
			}
			/// <summary>
			/// Any exception, including an HTTP error status raised by GetResponse, returns false,
			/// and the caller moves to the next URL.
			/// </summary>
			public bool sendRequestPost(string uri, string msg) {
				WebRequest req = createRequest(uri);				
				try {
					req.Method = "POST";
					req.ContentType = "application/x-www-form-urlencoded";
					byte[] ar = System.Text.Encoding.Default.GetBytes(msg);
					req.ContentLength = ar.Length;
					Stream st = req.GetRequestStream();
					st.Write(ar, 0, ar.Length);
					st.Close();
					WebResponse res = req.GetResponse();
					// Closing the response releases the connection.
					res.Close();					
				}
				catch (Exception e) {
					string s = e.Message;
					Console.Write(s);
					StubHandler.writeDebug("Post: " + s);
					
					return false;
				}
				return true;
			}
			public bool sendRequest(string uri) {
				WebRequest req = createRequest(uri);
				try {
					WebResponse res = req.GetResponse();
					res.Close();					
				}
				catch (Exception e) {
					string s = e.Message;
					StubHandler.writeDebug(s);
					Console.Write(s);
					return false;
				}
				return true;
			}
		}
	}



}
