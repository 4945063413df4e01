// Stand-in for the web services the plug-in talks to: quick links (LinkAddress), session thumbnails
// (ThumbnailAddress), log reports (LogReportAddress), the publishing page (PublishingAddress), the marker
// print page (QRMarkersAddress), the package feed (PackageFeedAddress) and the licence service (always refuses);
// the signaling service (SignalingAddress) is the suite's own LocalServer, at ws://127.0.0.1:<signalingPort>/signal.
// Usage: mono WebServices.exe <port> <dataFolder> [linkLifetimeSeconds, default 600] [signalingPort]; serves http://127.0.0.1:<port>/
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

static class WebServices
{
	static string data;
	static double linkSeconds = 600;
	static readonly Random random = new Random();
	static readonly Encoding latin1 = Encoding.GetEncoding(28591); // one char per byte, so binary parts survive

	static void Main(string[] args)
	{
		data = Path.GetFullPath(args[1]);
		if (args.Length > 2) linkSeconds = double.Parse(args[2], CultureInfo.InvariantCulture);
		Directory.CreateDirectory(data);
		if (args.Length > 3) new Callaro.LocalServer().Start(int.Parse(args[3]));
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
		listener.Start();
		Console.WriteLine($"Listening on {listener.Prefixes.First()}, data in {data}");
		while (true)
		{
			var context = listener.GetContext();
			ThreadPool.QueueUserWorkItem(_ => Handle(context));
		}
	}

	static void Handle(HttpListenerContext context)
	{
		var request = context.Request;
		var path = request.Url.AbsolutePath.TrimEnd('/');
		var query = request.QueryString;
		var post = request.HttpMethod == "POST";
		(int status, string type, string body) answer;
		try
		{
			if (path == "/api/links/create") answer = CreateLink(query);
			else if (path.StartsWith("/api/links/")) answer = ResolveLink(path.Substring("/api/links/".Length));
			else if (path == "/api/sessions/thumbnail" && post) answer = StoreThumbnail(request);
			else if (path == "/api/logs" && post) answer = StoreLog(request);
			else if (path == "/publish") answer = Publish(query);
			else if (path == "/markers") answer = Markers(request.Url.Query);
			else if (path.StartsWith("/versions/")) answer = Versions(path.Substring("/versions/".Length));
			else if (path.StartsWith("/packages/")) answer = Package(path.Substring("/packages/".Length));
			else if (path == "/api/license") answer = (403, "application/json", new JObject { ["license"] = "invalid", ["message"] = "No licence for this session." }.ToString());
			else answer = (404, "text/plain", $"Nothing at {request.HttpMethod} {path}");
		}
		catch (Exception e)
		{
			answer = (e is ArgumentException ? 400 : 500, "text/plain", e.Message);
		}
		Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {answer.status}");
		var bytes = Encoding.UTF8.GetBytes(answer.body);
		context.Response.StatusCode = answer.status;
		context.Response.ContentType = answer.type + "; charset=utf-8";
		context.Response.ContentLength64 = bytes.Length;
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.Close();
	}

	static string Folder(params string[] parts)
	{
		if (parts.Any(p => string.IsNullOrEmpty(p) || p != Path.GetFileName(p) || p == ".."))
			throw new ArgumentException("Invalid name: " + string.Join("/", parts));
		var folder = Path.Combine(new[] { data }.Concat(parts).ToArray());
		Directory.CreateDirectory(folder);
		return folder;
	}

	// The next free numbered folder under data/<kind>: 1, 2, 3...
	static string NextFolder(string kind)
	{
		lock (random)
		{
			var n = Directory.GetDirectories(Folder(kind)).Length + 1;
			while (Directory.Exists(Path.Combine(data, kind, n.ToString()))) n++;
			return Folder(kind, n.ToString());
		}
	}

	static JObject ToJson(NameValueCollection query) => new JObject(query.AllKeys.Where(k => k != null).Select(k => new JProperty(k, query[k])));

	static (int, string, string) CreateLink(NameValueCollection query)
	{
		if (string.IsNullOrEmpty(query["room_id"])) return (400, "text/plain", "room_id is required");
		lock (random)
		{
			const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			string code;
			do code = new string(Enumerable.Range(0, 6).Select(_ => alphabet[random.Next(alphabet.Length)]).ToArray());
			while (File.Exists(Path.Combine(Folder("links"), code + ".json")));
			var link = new JObject
			{
				["link_id"] = code,
				["type"] = query["type"] ?? "room",
				["data"] = query["room_id"],
				["expires_at"] = DateTimeOffset.UtcNow.AddSeconds(linkSeconds).ToUnixTimeMilliseconds()
			};
			File.WriteAllText(Path.Combine(Folder("links"), code + ".json"), link.ToString());
			return (200, "application/json", link.ToString());
		}
	}

	static (int, string, string) ResolveLink(string code)
	{
		var file = Path.Combine(Folder("links"), Path.GetFileName(code.ToUpperInvariant()) + ".json");
		if (!File.Exists(file)) return (404, "text/plain", "Unknown link " + code);
		var link = JObject.Parse(File.ReadAllText(file));
		var expired = (long)link["expires_at"] < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		return (expired ? 410 : 200, "application/json", link.ToString());
	}

	// multipart/form-data: thumbnail (PNG), primary_title, secondary_title, model_statistics (JSON)
	static (int, string, string) StoreThumbnail(HttpListenerRequest request)
	{
		var folder = Folder("sessions", request.QueryString["session_id"]);
		var boundary = "--" + Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
		string raw;
		using (var reader = new StreamReader(request.InputStream, latin1)) raw = reader.ReadToEnd();
		var stored = new JArray();
		foreach (var part in raw.Split(new[] { boundary }, StringSplitOptions.None))
		{
			var split = part.IndexOf("\r\n\r\n");
			if (split < 0) continue;
			var name = Regex.Match(part.Substring(0, split), @";\s*name=""?([^"";\r\n]+)").Groups[1].Value;
			var content = part.Substring(split + 4, part.Length - split - 6);
			var file = name == "thumbnail" ? "thumbnail.png" : name == "model_statistics" ? "model_statistics.json" : name + ".txt";
			if (name == "thumbnail" && !content.StartsWith("\x89PNG")) return (400, "text/plain", "thumbnail is not a PNG");
			if (name == "model_statistics") JObject.Parse(Encoding.UTF8.GetString(latin1.GetBytes(content)));
			File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file)), latin1.GetBytes(content));
			stored.Add(file);
		}
		return (200, "application/json", new JObject { ["session_id"] = request.QueryString["session_id"], ["stored"] = stored }.ToString());
	}

	static (int, string, string) StoreLog(HttpListenerRequest request)
	{
		var folder = NextFolder("logs");
		using (var file = File.Create(Path.Combine(folder, "report.log"))) request.InputStream.CopyTo(file);
		File.WriteAllText(Path.Combine(folder, "query.json"), ToJson(request.QueryString).ToString());
		return (200, "text/plain", "Report " + Path.GetFileName(folder));
	}

	// What the real page does in the browser: fetch the model and thumbnail it is given and keep them.
	static (int, string, string) Publish(NameValueCollection query)
	{
		var folder = NextFolder("published");
		File.WriteAllText(Path.Combine(folder, "query.json"), ToJson(query).ToString());
		var model = Fetch(query["model_uri"]);
		File.WriteAllBytes(Path.Combine(folder, "model.fgx"), model);
		var image = Fetch(query["image_uri"]);
		File.WriteAllBytes(Path.Combine(folder, "image.png"), image);
		var name = WebUtility.HtmlEncode(query["name"]);
		return (200, "text/html", $"<html><body><h1>Published {name}</h1><p>model {model.Length} bytes, image {image.Length} bytes</p></body></html>");
	}

	// Only loopback addresses; the plug-in's file server may still be starting, so refused connections are retried for 15 s.
	static byte[] Fetch(string address)
	{
		var uri = new Uri(address);
		if (!uri.IsLoopback) throw new ArgumentException("Refusing to fetch a non-local address: " + address);
		for (var deadline = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(200))
		{
			try
			{
				using (var client = new WebClient()) return client.DownloadData(uri);
			}
			catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure && DateTime.UtcNow < deadline)
			{
			}
		}
	}

	// ?qr=A%201,B: labels are escaped one by one and joined with raw commas.
	static (int, string, string) Markers(string rawQuery)
	{
		var qr = rawQuery.TrimStart('?').Split('&').FirstOrDefault(p => p.StartsWith("qr="));
		if (qr == null) return (400, "text/plain", "qr is required");
		var labels = qr.Substring(3).Split(',').Select(Uri.UnescapeDataString);
		return (200, "text/html", "<html><body>\n" + string.Concat(labels.Select(l => $"<div class=\"marker\">{WebUtility.HtmlEncode(l)}</div>\n")) + "</body></html>");
	}

	// data/packages.json: { "<package>": [ { "version": "1.2.3", "prerelease": false, ... }, ... ] }, read on every request.
	static JArray VersionList(string name)
	{
		var versions = JObject.Parse(File.ReadAllText(Path.Combine(data, "packages.json")))[name] as JArray;
		foreach (JObject version in versions ?? new JArray()) if (version["name"] == null) version["name"] = name;
		return versions;
	}

	static (int, string, string) Versions(string name)
	{
		var versions = VersionList(name);
		return versions == null ? (404, "text/plain", "Unknown package " + name) : (200, "application/json", versions.ToString());
	}

	static (int, string, string) Package(string name)
	{
		var versions = VersionList(name);
		if (versions == null) return (404, "text/plain", "Unknown package " + name);
		var latest = versions.OfType<JObject>().Where(v => !(bool?)v["prerelease"] ?? true)
			.OrderByDescending(v => new Version(((string)v["version"]).Split('-')[0])).FirstOrDefault();
		if (latest == null) return (404, "text/plain", "No stable version of " + name);
		return (200, "application/json", new JObject(latest.Properties().Where(p => new[] { "authors", "download_count", "name", "url", "version" }.Contains(p.Name))).ToString());
	}
}
