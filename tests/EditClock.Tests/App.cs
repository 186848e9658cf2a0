using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// A built program of the solution, run as its users run it, with a temporary folder of its own.
abstract class Started : IDisposable {
	public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	public readonly string Root = Path.Combine(Path.GetTempPath(), "wt-test-" + Guid.NewGuid().ToString("N"));
	Process process;

	public abstract void Start();

	public static Dictionary<string, object>[] Sessions(Dictionary<string, object> state) {
		return ((object[])state["sessions"]).Cast<Dictionary<string, object>>().ToArray();
	}

	protected void Launch(string name, string args, Func<bool> ready, Dictionary<string, string> environment = null) {
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		bool mono = Type.GetType("Mono.Runtime") != null;
		var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false };
		if (environment != null) foreach (var e in environment) info.EnvironmentVariables[e.Key] = e.Value;
		process = Process.Start(info);
		for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 30000; Thread.Sleep(100)) {
			try { if (ready()) return; } catch (Exception) { }
		}
		throw new Exception(name + " didn't start.");
	}

	public void Stop() {
		if (!process.HasExited) process.Kill();
		process.WaitForExit();
	}

	public void Dispose() {
		Stop();
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}

// EditClock.exe serve-only (WT_NO_WINDOW=1), talked to over HTTP as its page does.
sealed class App : Started {
	readonly string site;
	public int Port;
	public string Token;

	public App(string site = null) { this.site = site; Start(); }

	public override void Start() {
		string cfg = Path.Combine(Root, "root", "server.json");
		File.Delete(cfg);
		var environment = new Dictionary<string, string> {
			{ "WT_NO_WINDOW", "1" }, { "WT_ROOT", Path.Combine(Root, "root") }, { "WT_DATA_DIR", Path.Combine(Root, "data") } };
		if (site != null) environment["WT_SITE"] = site;
		Launch("EditClock.exe", "", delegate {
			var d = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(cfg));
			Port = (int)d["port"];
			Token = (string)d["token"];
			return Get("/ping").Body == "worktracking";
		}, environment);
	}

	// window.WT_SERVER as the served page holds it.
	public Dictionary<string, object> Server() {
		string page = Get("/").Body;
		int start = page.IndexOf("window.WT_SERVER=") + 17;
		return (Dictionary<string, object>)Json.DeserializeObject(page.Substring(start, page.IndexOf("</script>", start) - start));
	}

	public Reply Get(string path) { return Send("GET", path); }
	public Reply Post(string path, object body) { return Send("POST", path, Json.Serialize(body), "X-WT-Token: " + Token); }

	public Reply Send(string method, string path, string body = "", string headers = null, string host = null) {
		using (var client = new TcpClient("127.0.0.1", Port)) {
			var stream = client.GetStream();
			byte[] b = Encoding.UTF8.GetBytes(body);
			byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + Port) +
				"\r\n" + (headers == null ? "" : headers + "\r\n") + "Content-Length: " + b.Length + "\r\n\r\n");
			stream.Write(head, 0, head.Length);
			stream.Write(b, 0, b.Length);
			string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
			int end = text.IndexOf("\r\n\r\n");
			return new Reply { Status = int.Parse(text.Split(' ')[1]), Head = text.Substring(0, end), Body = text.Substring(end + 4) };
		}
	}
}

// The online site's stand-in, stubs/Site, with the one account ann:secret.
sealed class OnlineSite : Started {
	public readonly int Port;

	public OnlineSite() {
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		Port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		Directory.CreateDirectory(Root);
		File.WriteAllText(Path.Combine(Root, "accounts.txt"), "ann:secret\n");
		Start();
	}

	public string Url { get { return "http://127.0.0.1:" + Port; } }

	public override void Start() {
		Launch("Site.exe", Port + " \"" + Path.Combine(Root, "accounts.txt") + "\" \"" + Path.Combine(Root, "data") + "\"",
			delegate { using (new TcpClient("127.0.0.1", Port)) return true; });
	}

	// What the account's store in the stand-in holds.
	public Dictionary<string, object> Work(string user) {
		return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Root, "data", user, "work.json")));
	}
}

sealed class Reply {
	public int Status;
	public string Head, Body;
	public Dictionary<string, object> Json { get { return (Dictionary<string, object>)Started.Json.DeserializeObject(Body); } }
}
