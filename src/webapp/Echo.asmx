<%@ WebService Language="C#" Class="EchoService" %>
// The sample web service whose SOAP calls JVNetExtension captures.
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
public class EchoService : WebService
{
	[WebMethod]
	public string Echo(string s) {
		return s;
	}
}
