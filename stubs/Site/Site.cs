/*
 * A stand-in for the online site that WT_SITE names, which can't be had here: sign-in against an
 * accounts file (one name:password a line) and each account's work in a WorkStore of its own
 * under the data folder. Sign-ins live in memory, so a restart ends every one of them.
 * Usage: Site.exe <port> <accounts file> [<data folder>]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Site {
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
	static readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
	// session -> { user, token }
	static readonly Dictionary<string, string[]> signins = new Dictionary<string, string[]>();
	static readonly Dictionary<string, WorkStore> stores = new Dictionary<string, WorkStore>();
	static string dataFolder;

	static void Main(string[] args) {
		foreach (var line in File.ReadAllLines(args[1])) {
			int k = line.IndexOf(':');
			if (k > 0) passwords[line.Substring(0, k).Trim()] = line.Substring(k + 1).Trim();
		}
		dataFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "WorkTrackingSite");
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
		listener.Start();
		Console.WriteLine("Serving on http://127.0.0.1:" + args[0] + "/");
		while (true) {
			var context = listener.GetContext();
			ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
		}
	}

	static void Handle(HttpListenerContext context) {
		var request = context.Request;
		int code = 200;
		Dictionary<string, object> reply;
		try { reply = Answer(request, ref code); }
		catch (Exception ex) { code = 400; reply = Error(ex.Message); }
		byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
		context.Response.StatusCode = code;
		context.Response.ContentType = "application/json";
		context.Response.ContentLength64 = bytes.Length;
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.Close();
	}

	// A thrown error, such as Apply's, answers 400 with its message.
	static Dictionary<string, object> Answer(HttpListenerRequest request, ref int code) {
		string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
		string path = request.Url.AbsolutePath;
		if (path == "/__work/signin" && request.HttpMethod == "POST") {
			var d = Parse(body);
			string user = Text(d, "username"), password;
			if (!passwords.TryGetValue(user, out password) || password != Text(d, "password")) {
				code = 401;
				return Error("Wrong username or password.");
			}
			string session = RandomHex(24), token = RandomHex(24);
			lock (signins) signins[session] = new[] { user, token };
			return new Dictionary<string, object> { { "ok", true }, { "user", user }, { "session", session }, { "token", token } };
		}
		if (path == "/__work/api" && (request.HttpMethod == "GET" || request.HttpMethod == "POST")) {
			string[] signin;
			lock (signins) signins.TryGetValue(request.Headers["X-PRZ-Session"] ?? "", out signin);
			if (signin == null || signin[1] != request.Headers["X-WT-Token"]) {
				code = 401;
				return Error("Your sign-in has ended.");
			}
			var store = Store(signin[0]);
			return request.HttpMethod == "GET" ? store.State(request.QueryString["since"]) : store.Apply(Parse(body));
		}
		code = 404;
		return Error("Not found.");
	}

	static WorkStore Store(string user) {
		lock (stores) {
			WorkStore store;
			if (!stores.TryGetValue(user, out store)) stores[user] = store = new WorkStore(Path.Combine(dataFolder, user));
			return store;
		}
	}

	static Dictionary<string, object> Parse(string body) {
		return Json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
	}

	static string Text(Dictionary<string, object> d, string key) {
		return d.ContainsKey(key) ? Convert.ToString(d[key]) : "";
	}

	static Dictionary<string, object> Error(string message) {
		return new Dictionary<string, object> { { "ok", false }, { "error", message } };
	}

	static string RandomHex(int bytes) {
		var b = new byte[bytes];
		using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
		return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
	}
}
