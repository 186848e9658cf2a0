using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// One copy of the built program, started serve-only as a user starts it, with folders of its own.
sealed class App : IDisposable {
	public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	public readonly string Root = Path.Combine(Path.GetTempPath(), "wt-test-" + Guid.NewGuid().ToString("N"));
	public string Site;
	public int Port;
	public string Token;
	Process process;

	public App(string site = null) { Site = site; Start(); }

	public void Start() {
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EditClock.exe");
		bool mono = Type.GetType("Mono.Runtime") != null;
		var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false };
		info.EnvironmentVariables["WT_NO_WINDOW"] = "1";
		info.EnvironmentVariables["WT_ROOT"] = Path.Combine(Root, "root");
		info.EnvironmentVariables["WT_DATA_DIR"] = Path.Combine(Root, "data");
		if (Site != null) info.EnvironmentVariables["WT_SITE"] = Site;
		string cfg = Path.Combine(Root, "root", "server.json");
		File.Delete(cfg);
		process = Process.Start(info);
		for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 30000; Thread.Sleep(100)) {
			try {
				var d = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(cfg));
				Port = (int)d["port"];
				Token = (string)d["token"];
				if (Send("GET", "/ping").Body == "worktracking") return;
			} catch (Exception) { }
		}
		throw new Exception("The program didn't start.");
	}

	public void Stop() {
		if (!process.HasExited) process.Kill();
		process.WaitForExit();
	}

	public void Dispose() {
		Stop();
		try { Directory.Delete(Root, true); } catch (IOException) { }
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

sealed class Reply {
	public int Status;
	public string Head, Body;
	public Dictionary<string, object> Json { get { return (Dictionary<string, object>)App.Json.DeserializeObject(Body); } }
}
