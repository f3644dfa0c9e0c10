// Stand-in for a Microsoft Exchange server, for the tests and the example: ExchangeServer DIR --urls URLS
// It writes each request (method, URL, headers, body) to a file in DIR and answers autodiscover (POX), EWS (SOAP),
// WebDAV PUT and MOVE under /exchange/ and the forms-based logon. A request without credentials or a cookie gets a Basic challenge.
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Extensions;

string folder = Directory.CreateDirectory(args[0]).FullName;
int count = 0;
var app = WebApplication.CreateBuilder(args[1..]).Build();

app.Run(async context =>
{
	HttpRequest request = context.Request;
	HttpResponse response = context.Response;
	string body = await new StreamReader(request.Body).ReadToEndAsync();
	string path = request.Path.Value ?? "";
	bool logon = path == "/exchweb/bin/auth/owaauth.dll";
	// Credentials are never checked: any Authorization or Cookie header lets a request through,
	// where Exchange would verify them.
	if (!logon && !request.Headers.ContainsKey("Authorization") && !request.Headers.ContainsKey("Cookie"))
	{
		response.StatusCode = 401;
		response.Headers.WWWAuthenticate = "Basic realm=\"Exchange\"";
		return;
	}

	string headers = string.Join("\n", request.Headers.Select(h => h.Key + ": " + h.Value));
	File.WriteAllText(Path.Combine(folder, Interlocked.Increment(ref count).ToString("D5") + ".txt"),
		$"{request.Method} {request.GetDisplayUrl()}\n{headers}\n\n{body}");

	if (logon)
	{
		response.Cookies.Append("sessionid", Guid.NewGuid().ToString("N"));
	}
	else if (request.Method == "POST" && path.Equals("/autodiscover/autodiscover.xml", StringComparison.OrdinalIgnoreCase))
	{
		XNamespace a = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
		XNamespace o = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
		response.ContentType = "text/xml; charset=utf-8";
		await response.WriteAsync(new XElement(a + "Autodiscover", new XElement(o + "Response", new XElement(o + "Account",
			new XElement(o + "AccountType", "email"), new XElement(o + "Action", "settings"),
			new XElement(o + "Protocol", new XElement(o + "Type", "EXPR"),
				new XElement(o + "EwsUrl", $"{request.Scheme}://{request.Host}/EWS/Exchange.asmx"))))).ToString());
	}
	else if (request.Method == "POST" && path.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
	{
		XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
		XNamespace m = "http://schemas.microsoft.com/exchange/services/2006/messages";
		XNamespace t = "http://schemas.microsoft.com/exchange/services/2006/types";
		string operation = XDocument.Parse(body).Descendants(s + "Body").Elements().First().Name.LocalName;
		response.ContentType = "text/xml; charset=utf-8";
		// Every EWS operation gets a Success reply with a fixed version 15.0 and nothing is
		// carried out, unlike Exchange.
		await response.WriteAsync(new XElement(s + "Envelope",
			new XElement(s + "Header", new XElement(t + "ServerVersionInfo", new XAttribute("MajorVersion", 15), new XAttribute("MinorVersion", 0),
				new XAttribute("MajorBuildNumber", 1497), new XAttribute("MinorBuildNumber", 2))),
			new XElement(s + "Body", new XElement(m + operation + "Response", new XElement(m + "ResponseMessages",
				new XElement(m + operation + "ResponseMessage", new XAttribute("ResponseClass", "Success"), new XElement(m + "ResponseCode", "NoError")))))).ToString());
	}
	else if ((request.Method == "PUT" || request.Method == "MOVE") && path.StartsWith("/exchange/", StringComparison.OrdinalIgnoreCase))
	{
		response.StatusCode = 201;
	}
	else
	{
		response.StatusCode = 404;
	}
});

app.Run();
