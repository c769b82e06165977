// Stand-in for the Hubble server, the maker's server that can't be had here. It listens on loopback at
// /Hubble/servlet/HttpListenerServlet, takes HubbleMessage from the query (GET) or the form body (POST, sent as
// application/x-www-form-urlencoded, as a servlet's parameters are),
// splits it on HUBBLEDELIMITER into the fields of NetExtension's package, prints them and answers 200.
// Usage: mono Hubble.exe [port]   (8081 by default)
using System;
using System.IO;
using System.Net;
using System.Web;

class Hubble
{
	static string[] names = { "RequestMessage", "MessageRequestTime", "ResponseMessage", "MessageResponseTime", "FaultMessage",
		"RequestMimeHeaders", "ResponseMimeHeaders", "HostAddress", "AxisUserName", "AxisPassword", "MethodInfo", "PortPath" };

	static void Main(string[] args) {
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8081") + "/Hubble/servlet/HttpListenerServlet/");
		listener.Start();
		Console.WriteLine("Hubble stand-in listening at " + string.Join("", listener.Prefixes));
		while (true) {
			HttpListenerContext context = listener.GetContext();
			HttpListenerRequest req = context.Request;
			string form = req.HttpMethod != "POST" ? req.RawUrl.Substring(req.RawUrl.IndexOf('?') + 1)
				: req.ContentType != null && req.ContentType.StartsWith("application/x-www-form-urlencoded") ? new StreamReader(req.InputStream).ReadToEnd() : "";
			string message = HttpUtility.ParseQueryString(form)["HubbleMessage"];
			context.Response.StatusCode = message == null ? 400 : 200;
			context.Response.Close();
			if (message == null) continue;
			string[] fields = message.Split(new string[] { "HUBBLEDELIMITER" }, StringSplitOptions.None);
			Console.WriteLine("HubbleMessage by " + req.HttpMethod + ":");
			for (int i = 0; i < names.Length && i < fields.Length; i++) {
				Console.WriteLine(names[i] + " (" + fields[i].Length + "): " + fields[i]);
			}
			Console.WriteLine();
		}
	}
}
