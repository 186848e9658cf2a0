/*
 * The offline work store: one JSON file in its folder, made on the first write, holding the
 * sessions ({id, project, start, end}, times in milliseconds since 1970 UTC, end null while the
 * session runs), the project names, the minutes that durations round to, and a rev that changes
 * with every write. Requests arrive on several threads, so each call runs under one lock and
 * reads the file again, since a sync client may have changed it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

class WorkStore {
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
	readonly string folder, file;
	readonly object gate = new object();

	public WorkStore(string folder) {
		this.folder = folder;
		file = Path.Combine(folder, "work.json");
	}

	// The whole state, or only the rev when the caller already holds it (the page polls with it).
	public Dictionary<string, object> State(string since) {
		lock (gate) {
			var d = Load();
			var r = new Dictionary<string, object> { { "ok", true }, { "rev", d["rev"] } };
			if (since == Convert.ToString(d["rev"], CultureInfo.InvariantCulture)) return r;
			r["sessions"] = d["sessions"];
			r["projects"] = d["projects"];
			r["round"] = d["round"];
			return r;
		}
	}

	public Dictionary<string, object> Apply(Dictionary<string, object> d) {
		lock (gate) {
			var s = Load();
			var sessions = (List<object>)s["sessions"];
			var projects = (List<object>)s["projects"];
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			string op = Text(d, "op");
			int added = -1;
			if (op == "start") {
				string project = Text(d, "project").Trim();
				if (project == "") throw new Exception("Type a project name.");
				EndRunning(sessions, now);
				sessions.Add(Session(Guid.NewGuid().ToString("N"), project, now, null));
				if (!projects.Contains(project)) projects.Add(project);
			} else if (op == "stop") {
				if (!EndRunning(sessions, now)) throw new Exception("Nothing is running.");
			} else if (op == "delete") {
				string id = Text(d, "id");
				sessions.RemoveAll(delegate(object x) { return Text(x as Dictionary<string, object>, "id") == id; });
			} else if (op == "round") {
				s["round"] = Convert.ToInt32(d.ContainsKey("minutes") ? d["minutes"] : 0);
			} else if (op == "import") {
				var data = (d.ContainsKey("data") ? d["data"] : null) as Dictionary<string, object> ?? new Dictionary<string, object>();
				var have = new HashSet<string>();
				foreach (var x in sessions) have.Add(Text(x as Dictionary<string, object>, "id"));
				added = 0;
				foreach (var x in List(data.ContainsKey("sessions") ? data["sessions"] : null)) {
					var e = x as Dictionary<string, object>;
					string id = Text(e, "id");
					if (id == "" || !have.Add(id)) continue;
					sessions.Add(Session(e["id"], Text(e, "project"), e.ContainsKey("start") ? e["start"] : null, e.ContainsKey("end") ? e["end"] : null));
					added++;
				}
				foreach (var p in List(data.ContainsKey("projects") ? data["projects"] : null))
					if (p is string && !projects.Contains(p)) projects.Add(p);
				int round = data.ContainsKey("round") ? Convert.ToInt32(data["round"]) : 0;
				if (round > 0) s["round"] = round;
			} else throw new Exception("Unknown op.");
			s["rev"] = Convert.ToInt64(s["rev"]) + 1;
			Directory.CreateDirectory(folder);
			File.WriteAllText(file, Json.Serialize(s), new UTF8Encoding(false));
			var r = State(null);
			if (added >= 0) r["added"] = added;
			return r;
		}
	}

	// Writes the ended sessions to a CSV file and opens it with the program the system gives CSV
	// files; where nothing can open it, the page still learns where the file is.
	public Dictionary<string, object> OpenCsv() {
		string path = Path.Combine(folder, "Work Tracking.csv");
		lock (gate) {
			var s = Load();
			int round = (int)s["round"];
			var csv = new StringBuilder("Project,Start,End,Minutes\r\n");
			foreach (var x in (List<object>)s["sessions"]) {
				var e = x as Dictionary<string, object>;
				if (e == null || e["end"] == null) continue;
				long start = Convert.ToInt64(e["start"]), end = Convert.ToInt64(e["end"]);
				csv.Append(Quote(Text(e, "project"))).Append(',').Append(Local(start)).Append(',').Append(Local(end))
					.Append(',').Append(Minutes(end - start, round)).Append("\r\n");
			}
			Directory.CreateDirectory(folder);
			File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
		}
		try { Process.Start(path); } catch { }
		return new Dictionary<string, object> { { "ok", true }, { "path", path } };
	}

	// The items of a JSON array as JavaScriptSerializer gives it; empty for anything else.
	public static List<object> List(object value) {
		var items = new List<object>();
		var array = value as IList;
		if (array != null) foreach (var x in array) items.Add(x);
		return items;
	}

	Dictionary<string, object> Load() {
		var d = File.Exists(file) ? Json.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> : null;
		if (d == null) d = new Dictionary<string, object>();
		var sessions = new List<object>();
		foreach (var x in List(d.ContainsKey("sessions") ? d["sessions"] : null)) if (x is Dictionary<string, object>) sessions.Add(x);
		d["sessions"] = sessions;
		d["projects"] = List(d.ContainsKey("projects") ? d["projects"] : null);
		d["round"] = d.ContainsKey("round") ? Convert.ToInt32(d["round"]) : 0;
		d["rev"] = d.ContainsKey("rev") ? Convert.ToInt64(d["rev"]) : 0L;
		return d;
	}

	static bool EndRunning(List<object> sessions, long now) {
		bool ended = false;
		foreach (Dictionary<string, object> e in sessions)
			if (e["end"] == null) { e["end"] = now; ended = true; }
		return ended;
	}

	static Dictionary<string, object> Session(object id, string project, object start, object end) {
		return new Dictionary<string, object> { { "id", id }, { "project", project }, { "start", start }, { "end", end } };
	}

	static string Text(Dictionary<string, object> d, string key) {
		return d != null && d.ContainsKey(key) ? Convert.ToString(d[key], CultureInfo.InvariantCulture) ?? "" : "";
	}

	// Whole minutes rounded up to a multiple of round; round 0 rounds up to a whole minute.
	static long Minutes(long ms, int round) {
		long m = (ms + 59999) / 60000;
		return round > 0 ? (m + round - 1) / round * round : m;
	}

	static string Local(long ms) {
		return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
	}

	static string Quote(string field) {
		return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
	}
}
