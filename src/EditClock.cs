/*
 * Starts one local HTTP server on the loopback interface, then opens a browser app window on a
 * boot page that hands the server's token, and any old browser-stored records, to that server.
 * Handle routes each request from the page. Account actions go to Account. Work requests are
 * either proxied to the online site through Site with the stored session, or answered by the
 * offline WorkStore. The account fields are shared by request threads under accountLock and saved
 * by SaveAccount, with the secrets protected for the current Windows user. A named mutex lets only
 * one launch at a time decide whether to host the server, and the hosting copy stays alive while
 * its window exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class EditClock {
	const string Title = "Work Tracking";
	const string AppId = "WeldaTix.WorkTracking";
	/// <summary>
	/// The length limit is raised so large imports and state replies aren't rejected by the
	/// serializer's default limit.
	/// </summary>
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
	static WorkStore store;
	/// <summary>
	/// token and port are fixed in Main before the server thread starts; page holds the embedded
	/// HTML that AppPage wraps for every GET of the root.
	/// </summary>
	static string token, page, site, accountFile;
	/// <summary>
	/// An empty mode means signed out: AppPage reports it as "none", and /api/work answers 409
	/// until the user signs in or chooses offline.
	/// </summary>
	static string mode = "", user = "", session = "", csrf = "", note = "";
	static readonly object accountLock = new object();
	static int port;
	/// <summary>
	/// Extra entropy for ProtectedData; Unprotect must pass the same bytes, or stored sessions no
	/// longer decrypt.
	/// </summary>
	static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldaTix.WorkTracking.account");

	[STAThread]
	static void Main() {
		var ownPath = Application.ExecutablePath;
		AppWindow.UseAppId(AppId);
		bool serverLoop = false;
		bool hasLock;
		// The session-local named mutex makes concurrent launches wait up to 20 seconds, so only
		// one of them at a time reads server.json, probes the port and possibly starts listening.
		using (var single = new Mutex(false, @"Local\WeldaTix.WorkTracking.Launch")) {
			hasLock = false;
			// An abandoned mutex is still acquired by this thread, so it counts as held and is
			// released later.
			try { hasLock = single.WaitOne(20000); }
			catch (AbandonedMutexException) { hasLock = true; }
			// The outer finally releases the mutex on every exit, including the return after the
			// error box.
			try {
			try {
				// Runtime files live in %LOCALAPPDATA% unless WT_ROOT points elsewhere.
				string stateRoot = Environment.GetEnvironmentVariable("WT_ROOT");
				if (string.IsNullOrEmpty(stateRoot))
					stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EditClock");
				string appDir = Path.Combine(stateRoot, "app");
				string profile = Path.Combine(stateRoot, "profile");
				Directory.CreateDirectory(appDir);
				Directory.CreateDirectory(profile);
				string projectDir = Environment.GetEnvironmentVariable("WT_DATA_DIR");
				if (string.IsNullOrEmpty(projectDir)) projectDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Title);
				store = new WorkStore(Path.Combine(projectDir, "Offline"));
				site = Environment.GetEnvironmentVariable("WT_SITE");
				if (string.IsNullOrEmpty(site)) site = "https://weldatix.net";
				site = site.TrimEnd('/');
				// OR-ing keeps the protocols already enabled and adds TLS 1.2 for calls to the
				// online site.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				accountFile = Path.Combine(stateRoot, "account.json");
				LoadAccount();
				string serverCfg = Path.Combine(stateRoot, "server.json");
				var cfg = ReadCfg(serverCfg);
				// The token gates all local writes. It lives in a per-user file and is handed to the page
				// by the boot page and the served page.
				token = cfg.ContainsKey("token") ? Convert.ToString(cfg["token"]) : "";
				// A missing or short token is replaced by 24 random bytes, which give 48 hex
				// characters and so pass this length check on later launches.
				if (token.Length < 32) token = RandomHex(24);
				port = cfg.ContainsKey("port") ? Convert.ToInt32(cfg["port"]) : 0;
				// A saved port counts as running only if it answers /ping with the expected text;
				// otherwise a new listener starts, preferring the saved port.
				bool alreadyRunning = port != 0 && Alive(port);
				if (!alreadyRunning) {
					TcpListener listener = Listen(port);
					// With no usable preferred port the listener may get a Windows-chosen port, so
					// the real port is read back before BootPage and server.json use it.
					port = ((IPEndPoint)listener.LocalEndpoint).Port;
					using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html"))
					using (var reader = new StreamReader(stream)) page = reader.ReadToEnd();
					new Thread(delegate() { Serve(listener); }) { IsBackground = true }.Start();
					serverLoop = true;
				}
				// Also written when another copy is serving, so the file always holds the port and
				// token of the live server.
				File.WriteAllText(serverCfg, Json.Serialize(new Dictionary<string, object> { { "port", port }, { "token", token } }));

				// Headless mode writes the boot page, releases the mutex early so other launches
				// don't wait 20 seconds, and keeps the process, and with it the background server
				// thread, alive forever.
				if (Environment.GetEnvironmentVariable("WT_NO_WINDOW") == "1") {
					File.WriteAllText(Path.Combine(appDir, "index.html"), BootPage(), new UTF8Encoding(false));
					if (hasLock) { single.ReleaseMutex(); hasLock = false; }
					Thread.Sleep(Timeout.Infinite);
				}

				// The second launch just brings the existing window forward.
				if (AppWindow.ActivateExisting(Title, AppId, ownPath, Title)) { /* the other copy is already on screen */ }
				else {
					string bootFile = Path.Combine(appDir, "index.html");
					File.WriteAllText(bootFile, BootPage(), new UTF8Encoding(false));
					string edge = FindEdge();
					// Without Edge the default browser opens the served page directly, which skips
					// the boot page and its one-time import.
					if (edge == null) Process.Start("http://127.0.0.1:" + port + "/");
					else {
						// A separate user-data folder gives the app window its own profile, so its
						// local storage stays apart from the user's normal browser profile.
						Process.Start(new ProcessStartInfo {
							FileName = edge,
							Arguments = "--app=\"" + new Uri(bootFile).AbsoluteUri + "\" --user-data-dir=\"" + profile + "\" --window-size=600,940 --no-first-run --no-default-browser-check",
							UseShellExecute = false });
						AppWindow.TagWhenReady(Title, AppId, ownPath, Title, 20000);
					}
				}
			} catch (Exception ex) {
				MessageBox.Show("Work Tracking couldn't start: " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			} finally {
				if (hasLock) single.ReleaseMutex();
			}
		}
		// Only the copy that started the listener needs to keep running; returning ends the
		// process and its background server thread.
		if (!serverLoop) return;

		// This copy owns the local server. Quit once its own window has actually closed.
		// If the window never appears (e.g. no Edge), still go away after about 45 seconds.
		int misses = 0, ticks = 0;
		while (true) {
			Thread.Sleep(1500);
			// For the first 30 ticks (about 45 seconds) the window may stay missing for 30 polls
			// in a row; after that, 4 consecutive misses (about 6 seconds) end the process. Seeing
			// the window resets the count.
			if (AppWindow.Find(Title) != IntPtr.Zero) misses = 0; else if (++misses >= (ticks < 30 ? 30 : 4)) return;
			ticks++;
		}
	}

	// The bootstrap just hands the token to the app shell; it holds nothing itself.
	static string BootPage() {
		// The URL is absolute because the boot page loads from a file URI, not from the server.
		// Its script posts the old record once, guarded by the wt-migrated flag, as a plain form
		// with the token field, because a form can't send the X-WT-Token header.
		string api = "http://127.0.0.1:" + port + "/";
		// A copy that still holds the old per-PC HTML5 records hands them to the local server once.
		return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Work Tracking</title></head>" +
			"<body style=\"font:14px system-ui,sans-serif;padding:20px\">Opening Work Tracking…" +
			"<form id=\"f\" method=\"post\" action=\"" + api + "import\"><input type=\"hidden\" name=\"token\" value=\"" + token + "\">" +
			"<input type=\"hidden\" name=\"data\" id=\"d\"></form>" +
			"<script>(function(){var raw=null;try{if(!localStorage.getItem('wt-migrated'))raw=localStorage.getItem('edit-clock-v1');}catch(e){}" +
			"if(raw){var o={};try{o=JSON.parse(raw)||{};}catch(e){}try{o.round=Number(localStorage.getItem('edit-clock-round'))||undefined;}catch(e){}" +
			"document.getElementById('d').value=JSON.stringify(o);try{localStorage.setItem('wt-migrated','1');}catch(e){}" +
			"document.getElementById('f').submit();}else location.replace('" + api + "');})();</script></body></html>";
	}

	// The page itself. CSV is offline-only; this copy has no use for it online.
	static string AppPage() {
		string m, u, n;
		// Takes a snapshot under the lock so a sign-in running at the same time can't give a mixed
		// mode and user.
		lock (accountLock) { m = mode; u = user; n = note; }
		int offlineSessions = 0;
		// When online, counts the sessions still in the offline store so the page can offer a
		// merge; any failure leaves the count at 0.
		if (m == "online") { try { offlineSessions = WorkStore.List(store.State(null)["sessions"]).Count; } catch {} }
		var account = new Dictionary<string, object> { { "mode", m == "" ? "none" : m }, { "user", u }, { "offlineSessions", offlineSessions }, { "note", n } };
		string label = m == "online" ? "Synced to " + u + " on weldatix.net" : @"Saved on this PC only (Documents\Work Tracking\Offline)";
		// Serialized into window.WT_SERVER, so the page gets the token it must send as X-WT-Token,
		// plus its poll interval in milliseconds.
		var srv = new Dictionary<string, object> {
			{ "api", "/api/work" }, { "token", token }, { "label", label },
			{ "poll", m == "online" ? 5000 : 4000 }, { "openCsv", m == "offline" },
			{ "account", account } };
		return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
			"<style>body{margin:0;font:14px system-ui,sans-serif}[hidden]{display:none!important}</style>" +
			"<script>window.WT_SERVER=" + Json.Serialize(srv) + "</script></head>" +
			"<body>" + page + "</body></html>";
	}

	// ---- Account: where sessions get stored -----------------------------------------------
	static void LoadAccount() {
		// A missing or unreadable file gives an empty dictionary, so every field becomes empty and
		// the mode is signed out.
		var c = ReadCfg(accountFile);
		string m = c.ContainsKey("mode") ? Convert.ToString(c["mode"]) : "";
		user    = c.ContainsKey("user")    ? Convert.ToString(c["user"])    : "";
		session = Unprotect(c.ContainsKey("session") ? Convert.ToString(c["session"]) : "");
		csrf    = Unprotect(c.ContainsKey("csrf")    ? Convert.ToString(c["csrf"])    : "");
		// Online survives only if both secrets decrypt. For example, a file written under another
		// Windows user loads as signed out. Any mode value other than offline or online also
		// becomes "".
		mode = m == "offline" ? "offline" : (m == "online" && session != "" && csrf != "") ? "online" : "";
	}

	static void SaveAccount() {
		var c = new Dictionary<string, object> { { "mode", mode }, { "user", user }, { "site", site } };
		// Secrets are written only in online mode, so choosing offline or signing out removes them
		// from the file.
		if (mode == "online") { c["session"] = Protect(session); c["csrf"] = Protect(csrf); }
		// Callers hold accountLock, so the file matches the in-memory state they just set.
		File.WriteAllText(accountFile, Json.Serialize(c), new UTF8Encoding(false));
	}

	// The session is encrypted to this Windows user. The page only ever learns the username.
	static string Protect(string s) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.CurrentUser)); }
	static string Unprotect(string s) {
		if (string.IsNullOrEmpty(s)) return "";
		// A different user, bad base64 or altered bytes all give "", which LoadAccount treats as
		// having no session.
		try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.CurrentUser)); }
		catch { return ""; }
	}

	// ---- Answer one /api/account request from the page -------------------------------------
	static Dictionary<string, object> Account(Dictionary<string, object> d) {
		// A missing action becomes "" and ends at "Unknown action"; Reply turns every thrown
		// message here into a 400 reply.
		string cmd = Convert.ToString(d.ContainsKey("action") ? d["action"] : "");

		if (cmd == "signin") {
			string uName = Convert.ToString(d.ContainsKey("username") ? d["username"] : "").Trim();
			string pass = Convert.ToString(d.ContainsKey("password") ? d["password"] : "");
			if (uName == "" || pass == "") throw new Exception("Type your username and password.");
			string text; int code = Site("POST", "/__work/signin",
				Json.Serialize(new Dictionary<string, object> { { "username", uName }, { "password", pass } }), false, out text);
			var r = SafeJson(text);
			// Success needs HTTP 200 and an ok field that is exactly boolean true. The site's own
			// error text comes first; code 0 means no response arrived.
			if (code != 200 || !(r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"]))
				throw new Exception(r.ContainsKey("error") ? Convert.ToString(r["error"]) :
					code == 0 ? "Can't reach weldatix.net. Check the internet connection, or use offline." :
					"Sign-in didn't work (HTTP " + code + ").");
			// All fields change and are saved under one lock, so other request threads never see a
			// half-updated account.
			lock (accountLock) {
				mode = "online";
				user = Convert.ToString(r["user"]);
				session = Convert.ToString(r["session"]);
				csrf = Convert.ToString(r["token"]);
				note = "";
				SaveAccount();
			}
			return new Dictionary<string, object> { { "ok", true }, { "user", user } };
		}

		if (cmd == "offline") {
			// Offline clears both secrets, so SaveAccount stores only the mode and user.
			lock (accountLock) { mode = "offline"; session = ""; csrf = ""; note = ""; SaveAccount(); }
			return new Dictionary<string, object> { { "ok", true } };
		}

		if (cmd == "signout") {
			lock (accountLock) { mode = ""; session = ""; csrf = ""; note = ""; SaveAccount(); }
			return new Dictionary<string, object> { { "ok", true } };
		}

		if (cmd == "merge") {
			// Merge uploads the offline store to the signed-in account and leaves the local store
			// as it is.
			string m; lock (accountLock) m = mode;
			if (m != "online") throw new Exception("Sign in first.");
			var local = store.State(null);
			string text; int code = Site("GET", "/__work/api", null, true, out text);
			if (code != 200) throw new Exception(code == 0 ? "Can't reach weldatix.net right now." : "weldatix.net said no (HTTP " + code + ").");
			var have = new HashSet<string>();
			// Collects the session ids already online; a reply that isn't a JSON object gives an
			// empty set.
			foreach (var item in WorkStore.List(SafeJson(text).ContainsKey("sessions") ? SafeJson(text)["sessions"] : null)) {
				var sd = item as Dictionary<string, object>; if (sd != null && sd.ContainsKey("id")) have.Add(Convert.ToString(sd["id"]));
			}
			int added = 0;
			foreach (var item in WorkStore.List(local["sessions"])) {
				var sd = item as Dictionary<string, object>;
				// Counts only local sessions whose id isn't online. For example, local A, B, C and
				// online B give 2. Every local session is still sent below.
				if (sd != null && sd.ContainsKey("id") && !have.Contains(Convert.ToString(sd["id"]))) added++;
			}
			// Sends all local sessions and projects in one import op. The added count is computed
			// locally, not read from the site's reply.
			var data = new Dictionary<string, object> { { "sessions", local["sessions"] }, { "projects", local["projects"] } };
			code = Site("POST", "/__work/api", Json.Serialize(new Dictionary<string, object> { { "op", "import" }, { "data", data } }), true, out text);
			if (code != 200) throw new Exception(code == 0 ? "Can't reach weldatix.net right now." : "weldatix.net said no (HTTP " + code + ").");
			return new Dictionary<string, object> { { "ok", true }, { "added", added } };
		}

		throw new Exception("Unknown action.");
	}

	static Dictionary<string, object> SafeJson(string s) {
		// null becomes "", which fails to parse and gives an empty dictionary; valid JSON that
		// isn't an object, such as an array, also gives empty.
		try { return Json.DeserializeObject(s ?? "") as Dictionary<string, object> ?? new Dictionary<string, object>(); }
		catch { return new Dictionary<string, object>(); }
	}

	// ---- Talk to weldatix.net -------------------------------------------------------------
	static int Site(string method, string path, string body, bool signedIn, out string text) {
		// The default text means callers that get code 0 still have a JSON error to pass on.
		text = "{\"ok\":false,\"error\":\"Can't reach weldatix.net right now.\"}";
		try {
			var req = (HttpWebRequest)WebRequest.Create(site + path);
			req.Method = method;
			req.Timeout = 15000;
			req.ReadWriteTimeout = 15000;
			req.Accept = "application/json";
			req.UserAgent = "WorkTracking/2.0 (Windows)";
			if (signedIn) {
				// Both secrets are copied under the lock, so a sign-out running at the same time
				// can't split them.
				string s, c; lock (accountLock) { s = session; c = csrf; }
				req.Headers["X-PRZ-Session"] = s;
				req.Headers["X-WT-Token"] = c;
			}
			if (body != null) {
				byte[] b = Encoding.UTF8.GetBytes(body);
				req.ContentType = "application/json";
				req.ContentLength = b.Length;
				using (var rs = req.GetRequestStream()) rs.Write(b, 0, b.Length);
			}
			using (var resp = (HttpWebResponse)req.GetResponse())
			using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
				// Only 2xx replies arrive here, because HttpWebRequest throws a WebException for
				// error statuses.
				text = sr.ReadToEnd(); return (int)resp.StatusCode;
			}
		} catch (WebException we) {
			// A 4xx/5xx still carries the site's JSON - pass it through so the page can show it.
			var resp = we.Response as HttpWebResponse;
			// No response at all, such as a refused connection or a timeout, returns 0, which
			// callers treat as unreachable.
			if (resp == null) return 0;
			using (resp) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
				string b = sr.ReadToEnd();
				// Bodies that don't look like a JSON object are replaced by a JSON error carrying
				// the status code, so the page can always parse the reply.
				text = b.TrimStart().StartsWith("{") ? b : "{\"ok\":false,\"error\":\"weldatix.net isn't answering properly (HTTP " + (int)resp.StatusCode + ").\"}";
				return (int)resp.StatusCode;
			}
		} catch { return 0; } // DNS/TLS/offline - indistinguishable from here
	}

	// ---- Local-only server: 127.0.0.1, token on every write, restricted CORS ----------------
	static TcpListener Listen(int preferred) {
		// The order is: preferred port first, then 8790 to 8799 without repeats. For example,
		// preferred 8795 tries 8795, 8790–8794, then 8796–8799.
		var ports = new List<int>();
		if (preferred > 0) ports.Add(preferred);
		for (int p = 8790; p < 8800; p++) if (!ports.Contains(p)) ports.Add(p);
		foreach (var p in ports) {
			try { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); return l; } catch (SocketException) { }
		}
		var any = new TcpListener(IPAddress.Loopback, 0); // let Windows pick
		any.Start();
		return any;
	}

	static bool Alive(int p) {
		try {
			var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + p + "/ping");
			req.Timeout = 1500;
			// With no proxy, the loopback probe isn't routed through a configured system proxy.
			req.Proxy = null;
			using (var resp = (HttpWebResponse)req.GetResponse())
			using (var sr = new StreamReader(resp.GetResponseStream())) return sr.ReadToEnd() == "worktracking";
		} catch { return false; }
	}

	static void Serve(TcpListener l) {
		while (true) {
			TcpClient c;
			// Accept fails once the listener stops, which ends this thread.
			try { c = l.AcceptTcpClient(); } catch { return; }
			ThreadPool.QueueUserWorkItem(delegate(object x) {
				// Each connection runs on a pool thread; errors are swallowed and the client is
				// always closed, so every connection serves exactly one request.
				try { Handle((TcpClient)x); } catch { } finally { ((TcpClient)x).Close(); }
			}, c);
		}
	}

	static void Handle(TcpClient c) {
		// The receive timeout keeps a silent client from holding a pool thread forever.
		c.ReceiveTimeout = 10000;
		var ns = c.GetStream();
		// Read the header block up to the blank line.
		var head = new List<byte>();
		int b;
		while ((b = ns.ReadByte()) >= 0) {
			head.Add((byte)b);
			int n = head.Count;
			// Reads byte by byte until CR LF CR LF; a header block over 64 KiB is dropped without
			// a reply.
			if (n >= 4 && head[n-4] == 13 && head[n-3] == 10 && head[n-2] == 13 && head[n-1] == 10) break;
			if (n > 65536) return;
		}
		var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
		var parts = lines[0].Split(' ');
		if (parts.Length < 2) return;
		string method = parts[0], target = parts[1];
		var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		for (int i = 1; i < lines.Length; i++) {
			int k = lines[i].IndexOf(':');
			// Names match without regard to case, and a repeated header keeps its last value.
			if (k > 0) h[lines[i].Substring(0, k).Trim()] = lines[i].Substring(k + 1).Trim();
		}
		string body = "";
		string clS; int cl;
		// Only a Content-Length body is read. A missing, invalid or zero length gives an empty
		// body; for example, 5,000,000 gets 413.
		if (h.TryGetValue("Content-Length", out clS) && Int32.TryParse(clS, out cl) && cl > 0) {
			if (cl > 4000000) { Send(ns, 413, "text/plain", "Too large"); return; }
			var buf = new byte[cl]; int got = 0;
			// If the client closes early, the body is decoded from whatever bytes arrived.
			while (got < cl) { int r = ns.Read(buf, got, cl - got); if (r <= 0) break; got += r; }
			body = Encoding.UTF8.GetString(buf, 0, got);
		}

		// Only our own Host header gets through - blocks DNS-rebinding as well.
		string host; h.TryGetValue("Host", out host);
		// The Host header must name this exact port; a missing Host is null and gets 403.
		if (host != "127.0.0.1:" + port && host != "localhost:" + port) { Send(ns, 403, "text/plain", "Forbidden"); return; }

		string path = target.Split('?')[0];
		string query = target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "";
		// Ping and the root page need no token; the root page is what hands the token to the app.
		if (method == "GET" && path == "/ping") { Send(ns, 200, "text/plain", "worktracking"); return; }
		if (method == "GET" && path == "/") { Send(ns, 200, "text/html; charset=utf-8", AppPage()); return; }

		string tok; h.TryGetValue("X-WT-Token", out tok);
		if (path == "/api/account" && method == "POST") {
			// A request without the header gives null, which never equals the token.
			if (tok != token) { Send(ns, 403, "application/json", "{\"ok\":false,\"error\":\"Reload the window and try again.\"}"); return; }
			Reply(ns, delegate() { return Account(Json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>()); });
			return;
		}

		if (path == "/api/work" && (method == "GET" || method == "POST")) {
			// GET reads need no token; only POST writes must carry it.
			if (method == "POST" && tok != token) { Send(ns, 403, "application/json", "{\"ok\":false,\"error\":\"Reload the window and try again.\"}"); return; }
			string m; lock (accountLock) m = mode;
			if (m == "online") {
				// Proxies the call: a GET keeps its query and a POST passes its body unchanged,
				// with the signed-in headers added in Site.
				string text; int code = Site(method, "/__work/api" + (method == "GET" && query != "" ? "?" + query : ""), method == "POST" ? body : null, true, out text);
				// A 401 signs out locally, but the site's reply is still passed to the page below.
				if (code == 401) {
					// The sign-in ended: drop back to signed-out.
					lock (accountLock) { mode = ""; session = ""; csrf = ""; note = "Your weldatix.net sign-in ended. Sign in again, or use offline."; SaveAccount(); }
				}
				// No response becomes 502, carrying Site's default JSON error.
				Send(ns, code == 0 ? 502 : code, "application/json", text);
				return;
			}
			if (m != "offline") { Send(ns, 409, "application/json", "{\"ok\":false,\"error\":\"Sign in or choose offline first.\"}"); return; }
			if (method == "GET") {
				string since = null;
				foreach (var part in query.Split('&'))
					if (part.StartsWith("since=")) since = Uri.UnescapeDataString(part.Substring(6));
				Reply(ns, delegate() { return store.State(since); });
			} else {
				var d = Json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
				// open-csv is the only op handled outside Apply; every other op goes to the
				// store's Apply.
				if (Convert.ToString(d.ContainsKey("op") ? d["op"] : "") == "open-csv")
					Reply(ns, delegate() { return store.OpenCsv(); });
				else Reply(ns, delegate() { return store.Apply(d); });
			}
			return;
		}

		// The boot page POSTs the old per-PC records here as a form.
		if (path == "/import" && method == "POST") {
			// Form decoding turns '+' into space before percent-decoding, as URL-encoded forms
			// require.
			var fields = new Dictionary<string, string>();
			foreach (var part in body.Split('&')) {
				int k = part.IndexOf('='); if (k <= 0) continue;
				fields[Uri.UnescapeDataString(part.Substring(0, k).Replace('+', ' '))] = Uri.UnescapeDataString(part.Substring(k + 1).Replace('+', ' '));
			}
			string formToken; fields.TryGetValue("token", out formToken);
			// A wrong or missing token skips the import but still redirects; import errors are
			// ignored so the app page still loads.
			if (formToken == token) {
				string data; fields.TryGetValue("data", out data);
				try { store.Apply(new Dictionary<string, object> { { "op", "import" }, { "data", Json.DeserializeObject(data ?? "{}") } }); } catch { }
			}
			// The 303 sends the browser on to GET / at the same origin, replacing the POST.
			Send(ns, 303, "text/plain", "", "Location: /\r\n");
			return;
		}

		Send(ns, 404, "text/plain", "Not found");
	}

	static void Reply(NetworkStream ns, Func<Dictionary<string, object>> fn) {
		// Any exception from fn becomes a 400 JSON reply with ok false and its message.
		try { Send(ns, 200, "application/json", Json.Serialize(fn())); }
		catch (Exception ex) { Send(ns, 400, "application/json", Json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } })); }
	}

	static void Send(NetworkStream ns, int code, string type, string text, string extra = "") {
		byte[] body = Encoding.UTF8.GetBytes(text);
		// Codes without their own phrase, such as 401, 409, 413 or 502, are sent with the phrase
		// "Error".
		string reason = code == 200 ? "OK" : code == 303 ? "See Other" : code == 403 ? "Forbidden" : code == 404 ? "Not Found" : "Error";
		byte[] h = Encoding.ASCII.GetBytes(
			"HTTP/1.1 " + code + " " + reason + "\r\n" +
			"Content-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n" +
			"Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
			"Connection: close\r\n" + extra + "\r\n");
		ns.Write(h, 0, h.Length);
		ns.Write(body, 0, body.Length);
		ns.Flush();
	}

	// ---- Small helpers --------------------------------------------------------------------
	static Dictionary<string, object> ReadCfg(string f) { try { return Json.DeserializeObject(File.ReadAllText(f)) as Dictionary<string, object> ?? new Dictionary<string, object>(); } catch { return new Dictionary<string, object>(); } }
	static string RandomHex(int bytes) {
		var b = new byte[bytes];
		using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
		// Two lowercase hex characters per byte, so 24 bytes give 48 characters.
		return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
	}

	// Find msedge.exe in the usual install folders, then through its App Paths registry entry.
	static string FindEdge() {
		string[] cands = new string[] {
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft\Edge\Application\msedge.exe",
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft\Edge\Application\msedge.exe" };
		// The 32-bit Program Files folder is checked first.
		foreach (var c in cands) if (File.Exists(c)) return c;
		object reg = Registry.GetValue(
			@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", "", null);
		// Reads the key's default value and uses it only if that file exists; otherwise the result
		// is null and Main opens the default browser.
		return reg != null && File.Exists(reg.ToString()) ? reg.ToString() : null;
	}
}
