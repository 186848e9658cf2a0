using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Windows.Forms;

static class EditClock {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  static WorkStore store;
  static string token;
  static string page;
  static int port;
  const string Title = "Work Tracking"; // title & process fallback
  const string AppId = "WeldaTix.WorkTracking"; // taskbar group
  [STAThread]
  static void Main() {
    string exe = Application.ExecutablePath;
    AppWindow.UseAppId(AppId); // before any window — groups with the icon
    // Per-user single instance: only the first launch creates the server/window.
    bool owner = false;
    using (Mutex mx = new Mutex(false, @"Local\WeldaTix.WorkTracking.Launch")) {
      bool have = false;
      try { have = mx.WaitOne(20000); } catch (AbandonedMutexException) { have = true; }
      try {
        string root = Environment.GetEnvironmentVariable("WT_ROOT");
        if (string.IsNullOrEmpty(root)) root = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EditClock");
        string appDir = Path.Combine(root, "app"), prof = Path.Combine(root, "profile");
        Directory.CreateDirectory(appDir); Directory.CreateDirectory(prof);
        string dataDir = Environment.GetEnvironmentVariable("WT_DATA_DIR");
        if (string.IsNullOrEmpty(dataDir)) dataDir = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.Personal), Title);
        store = new WorkStore(dataDir);

        string cfgPath = Path.Combine(root, "server.json");
        Dictionary<string, object> cfg = ReadCfg(cfgPath);
        token = cfg.ContainsKey("token") ? Convert.ToString(cfg["token"]) : "";
        if (token.Length < 32) token = RandomHex(24);
        port = cfg.ContainsKey("port") ? Convert.ToInt32(cfg["port"]) : 0;
        if (port == 0 || !Alive(port)) {
          TcpListener l = Listen(port);
          port = ((IPEndPoint)l.LocalEndpoint).Port;
          using (Stream s = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("index.html"))
          using (StreamReader r = new StreamReader(s)) page = r.ReadToEnd();
          new Thread(() => Serve(l)) { IsBackground = true }.Start();
          owner = true;
        }
        File.WriteAllText(cfgPath, Json.Serialize(new Dictionary<string, object> {
          { "port", port }, { "token", token } }));

        // Headless: serve only, no window or browser.
        if (Environment.GetEnvironmentVariable("WT_NO_WINDOW") == "1") {
          File.WriteAllText(Path.Combine(appDir, "index.html"), BootPage(),
            new UTF8Encoding(false));
          if (have) { mx.ReleaseMutex(); have = false; }
          Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        if (!AppWindow.ActivateExisting(Title, AppId, exe, Title)) {
          string boot = Path.Combine(appDir, "index.html");
          File.WriteAllText(boot, BootPage(), new UTF8Encoding(false));
          string edge = FindEdge();
          if (edge == null) {
            Process.Start("http://127.0.0.1:" + port + "/");
          } else {
            Process.Start(new ProcessStartInfo {
              FileName = edge,
              Arguments = "--app=\"" + new Uri(boot).AbsoluteUri + "\" --user-data-dir=\""
                + prof + "\" --window-size=600,940 --no-first-run --no-default-browser-check",
              UseShellExecute = false
            });
            AppWindow.TagWhenReady(Title, AppId, exe, Title, 20000);
          }
        }
      } catch (Exception ex) {
        MessageBox.Show("Work Tracking couldn't start: " + ex.Message, Title,
          MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      } finally { if (have) mx.ReleaseMutex(); }
    }
    if (!owner) return; // follower: the main window activates separately
    // Keep the server alive while the app window is open.
    int seen = 0, idle = 0;
    for (;;) {
      Thread.Sleep(1500);
      if (AppWindow.Find(Title) != IntPtr.Zero) seen = 0;
      else if (++seen >= (idle < 30 ? 30 : 4)) return;
      idle++; // ~45s pre-window, ~6s after
    }
  }

  static string BootPage() {
    string main = "http://127.0.0.1:" + port + "/";
    return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Work Tracking</title></head>"
      + "<body style=\"font:14px system-ui,sans-serif;padding:20px\">Opening Work Tracking…"
      + "<form id=\"f\" method=\"post\" action=\"" + main + "import\">"
      + "<input type=\"hidden\" name=\"token\" value=\"" + token + "\">"
      + "<input type=\"hidden\" name=\"data\" id=\"d\"></form>"
      + "<script>(function(){"
      + "var raw=null;try{if(!localStorage.getItem('wt-migrated'))"
      + "raw=localStorage.getItem('edit-clock-v1');}catch(e){}"
      + "if(raw){var o={};try{o=JSON.parse(raw)||{};}catch(e){}"
      + "try{o.round=Number(localStorage.getItem('edit-clock-round'))||undefined;}catch(e){}"
      + "document.getElementById('d').value=JSON.stringify(o);"
      + "try{localStorage.setItem('wt-migrated','1');}catch(e){}"
      + "document.getElementById('f').submit();}else location.replace('" + main + "');})();"
      + "</script></body></html>";
  }

  static string AppPage() {
    Dictionary<string, object> cfg = new Dictionary<string, object> {
      { "api", "/api/work" }, { "token", token },
      { "label", "Synced: Documents\\Work Tracking" }, { "poll", 4000 },
      { "openCsv", true }
    };
    return "<!doctype html><html><head><meta charset=\"utf-8\">"
      + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
      + "<style>body{margin:0;font:14px system-ui,sans-serif}[hidden]{display:none!important}</style>"
      + "<script>window.WT_SERVER=" + Json.Serialize(cfg) + "</script>"
      + "</head><body>" + page + "</body></html>";
  }

  // ---------------- HTTP ----------------
  static TcpListener Listen(int preferred) {
    List<int> tries = new List<int>();
    if (preferred > 0) tries.Add(preferred);
    for (int p = 8790; p < 8800; p++) if (!tries.Contains(p)) tries.Add(p);
    foreach (int p in tries) {
      try { TcpListener l = new TcpListener(IPAddress.Loopback, p); l.Start(); return l; }
      catch (SocketException) { }
    }
    TcpListener last = new TcpListener(IPAddress.Loopback, 0); last.Start(); return last;
  }
  static bool Alive(int p) {
    try {
      HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + p + "/ping");
      r.Timeout = 1500; r.Proxy = null;
      using (HttpWebResponse q = (HttpWebResponse)r.GetResponse())
      using (StreamReader s = new StreamReader(q.GetResponseStream()))
        return s.ReadToEnd() == "worktracking";
    } catch { return false; }
  }
  static void Serve(TcpListener l) {
    while (true) {
      TcpClient c;
      try { c = l.AcceptTcpClient(); } catch { return; }
      ThreadPool.QueueUserWorkItem(delegate {
        try { Handle(c); } catch { } finally { c.Close(); }
      });
    }
  }
  static void Handle(TcpClient c) {
    c.ReceiveTimeout = 10000;
    NetworkStream ns = c.GetStream();
    List<byte> head = new List<byte>();
    int b;
    while ((b = ns.ReadByte()) >= 0) {
      head.Add((byte)b);
      int n = head.Count;
      if (n >= 4 && head[n-4] == 13 && head[n-3] == 10 && head[n-2] == 13 && head[n-1] == 10) break;
      if (n > 65536) return;
    }
    string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);
    string[] req = lines[0].Split(' ');
    if (req.Length < 2) return;
    string method = req[0]; string path = req[1];
    Dictionary<string, string> hdr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (int i = 1; i < lines.Length; i++) {
      int k = lines[i].IndexOf(':');
      if (k > 0) hdr[lines[i].Substring(0, k).Trim()] = lines[i].Substring(k + 1).Trim();
    }
    string body = ""; string cl;
    if (hdr.TryGetValue("Content-Length", out cl)) { int len; if (int.TryParse(cl, out len) && len > 0) {
      if (len > 4000000) { Send(ns, 413, "text/plain", "Too large"); return; }
      byte[] bd = new byte[len]; int got = 0;
      while (got < len) { int r = ns.Read(bd, got, len - got); if (r <= 0) break; got += r; }
      body = Encoding.UTF8.GetString(bd, 0, got);
    }}

    // DNS-rebinding / cross-origin guard
    string host; hdr.TryGetValue("Host", out host);
    if (host != ("127.0.0.1:" + port) && host != ("localhost:" + port)) {
      Send(ns, 403, "text/plain", "Forbidden"); return;
    }

    string p = path.Split('?')[0];
    string query = path.Contains("?") ? path.Substring(path.IndexOf('?') + 1) : "";
    if (method == "GET" && p == "/ping") { Send(ns, 200, "text/plain", "worktracking"); return; }
    if (method == "GET" && p == "/") { Send(ns, 200, "text/html; charset=utf-8", AppPage()); return; }
    if (p == "/api/work" && method == "GET") {
      string since = null;
      foreach (string kv in query.Split('&')) if (kv.StartsWith("since=")) since = Uri.UnescapeDataString(kv.Substring(6));
      Reply(ns, delegate { return store.State(since); });
      return;
    }
    if (p == "/api/work" && method == "POST") {
      string my; hdr.TryGetValue("X-WT-Token", out my);
      if (my != token) { Send(ns, 403, "application/json", "{\"ok\":false,\"error\":\"Reload the window and try again.\"}"); return; }
      Dictionary<string, object> d = Json.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
      if (Convert.ToString(d.ContainsKey("op") ? d["op"] : "") == "open-csv") {
        Reply(ns, delegate { return store.OpenCsv(); });
      } else Reply(ns, delegate { return store.Apply(d); });
      return;
    }
    // Silent migration: the boot page posts the saved values here (`data`
    // field) and it is answered with a redirect — wrong/missing token just
    // drops the import and redirects, never an error page.
    if (p == "/import" && method == "POST") {
      Dictionary<string, string> form = new Dictionary<string, string>();
      foreach (string kv in body.Split('&')) {
        int eq = kv.IndexOf('=');
        if (eq > 0) form[Uri.UnescapeDataString(kv.Substring(0, eq).Replace('+', ' '))]
          = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
      }
      string t; form.TryGetValue("token", out t);
      if (t == token) {
        string data; form.TryGetValue("data", out data);
        try { store.Apply(new Dictionary<string, object> { { "op", "import" }, { "data", Json.DeserializeObject(data ?? "{}") } }); }
        catch { }
      }
      Send(ns, 303, "text/plain", "", "Location: /\r\n"); return;
    }
    Send(ns, 404, "text/plain", "Not found");
  }
  static void Reply(NetworkStream ns, Func<Dictionary<string, object>> fn) {
    try { Send(ns, 200, "application/json", Json.Serialize(fn())); }
    catch (Exception e) {
      Send(ns, 400, "application/json", Json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }));
    }
  }
  static void Send(NetworkStream ns, int code, string type, string text, string extra = "") {
    byte[] b = Encoding.UTF8.GetBytes(text);
    string reason = code == 200 ? "OK" : code == 403 ? "Forbidden" : code == 404 ? "Not Found" : code == 303 ? "See Other" : "Error";
    byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: " + type
      + "\r\nContent-Length: " + b.Length + "\r\nCache-Control: no-store"
      + "\r\nX-Content-Type-Options: nosniff"
      + "\r\nConnection: close\r\n" + extra + "\r\n");
    ns.Write(h, 0, h.Length); ns.Write(b, 0, b.Length); ns.Flush();
  }

  // ---------------- helpers ----------------
  static Dictionary<string, object> ReadCfg(string f) {
    try { return Json.DeserializeObject(File.ReadAllText(f)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    catch { return new Dictionary<string, object>(); }
  }
  static string RandomHex(int bytes) {
    byte[] b = new byte[bytes];
    using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
    return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
  }
  static string FindEdge() {
    string[] cand = {
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Microsoft\\Edge\\Application\\msedge.exe",
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Microsoft\\Edge\\Application\\msedge.exe" };
    foreach (string c in cand) if (File.Exists(c)) return c;
    object v = Microsoft.Win32.Registry.GetValue(
      "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe", "", null);
    return v != null && File.Exists(v.ToString()) ? v.ToString() : null;
  }
}
