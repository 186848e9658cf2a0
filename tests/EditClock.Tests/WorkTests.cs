using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class WorkTests {
	[Fact]
	public void TracksOfflineOnceChosen() {
		using (var app = new App()) {
			Assert.Equal(409, app.Get("/api/work").Status);
			Assert.Equal(200, app.Post("/api/account", new { action = "offline" }).Status);
			Assert.Equal(403, app.Send("POST", "/api/work", "{\"op\":\"stop\"}").Status);

			var blank = app.Post("/api/work", new { op = "start", project = " " });
			Assert.Equal(400, blank.Status);
			Assert.Equal("Type a project name.", blank.Json["error"]);

			app.Post("/api/work", new { op = "start", project = "Alpha" });
			var state = app.Post("/api/work", new { op = "start", project = "Beta" }).Json;
			var sessions = Started.Sessions(state);
			Assert.Equal(new[] { "Alpha", "Beta" }, sessions.Select(s => s["project"]));
			Assert.NotNull(sessions[0]["end"]);
			Assert.Null(sessions[1]["end"]);
			Assert.Equal(new object[] { "Alpha", "Beta" }, (object[])state["projects"]);

			Assert.NotNull(Started.Sessions(app.Post("/api/work", new { op = "stop" }).Json)[1]["end"]);
			var again = app.Post("/api/work", new { op = "stop" });
			Assert.Equal(400, again.Status);
			Assert.Equal("Nothing is running.", again.Json["error"]);

			state = app.Post("/api/work", new { op = "delete", id = sessions[0]["id"] }).Json;
			Assert.Equal("Beta", Started.Sessions(state).Single()["project"]);

			var same = app.Get("/api/work?since=" + state["rev"]).Json;
			Assert.Equal(state["rev"], same["rev"]);
			Assert.False(same.ContainsKey("sessions"));
		}
	}

	[Fact]
	public void BootPageImportAddsOldSessionsOnlyWithTheToken() {
		using (var app = new App()) {
			string form = "Content-Type: application/x-www-form-urlencoded";
			string old = "&data=" + Uri.EscapeDataString("{\"sessions\":[{\"id\":\"old\",\"project\":\"Old job\",\"start\":0,\"end\":60000}],\"projects\":[\"Old job\"],\"round\":6}");
			string stolen = "&data=" + Uri.EscapeDataString("{\"sessions\":[{\"id\":\"stolen\",\"project\":\"X\",\"start\":0,\"end\":1}]}");
			Assert.Equal(303, app.Send("POST", "/import", "token=wrong" + stolen, form).Status);
			var reply = app.Send("POST", "/import", "token=" + app.Token + old, form);
			Assert.Equal(303, reply.Status);
			Assert.Contains("\r\nLocation: /\r\n", reply.Head + "\r\n");
			app.Send("POST", "/import", "token=" + app.Token + old, form);

			app.Post("/api/account", new { action = "offline" });
			var state = app.Get("/api/work").Json;
			Assert.Equal("old", Started.Sessions(state).Single()["id"]);
			Assert.Equal(6, state["round"]);
		}
	}

	[Fact]
	public void OpenCsvWritesEndedSessionsWithRoundedMinutes() {
		using (var app = new App()) {
			app.Post("/api/account", new { action = "offline" });
			var data = new { sessions = new object[] {
				new { id = "a", project = "Smith, Jones", start = 0, end = 61000 },
				new { id = "b", project = "Plain", start = 0, end = 60000 },
				new { id = "c", project = "Running", start = 0, end = (object)null } } };
			Assert.Equal(3, app.Post("/api/work", new { op = "import", data }).Json["added"]);

			string path = (string)app.Post("/api/work", new { op = "open-csv" }).Json["path"];
			var lines = File.ReadAllLines(path);
			Assert.Equal("Project,Start,End,Minutes", lines[0]);
			Assert.Equal(3, lines.Length);
			Assert.StartsWith("\"Smith, Jones\",", lines[1]);
			Assert.EndsWith(",2", lines[1]);
			Assert.EndsWith(",1", lines[2]);

			app.Post("/api/work", new { op = "round", minutes = 15 });
			path = (string)app.Post("/api/work", new { op = "open-csv" }).Json["path"];
			Assert.EndsWith(",15", File.ReadAllLines(path)[2]);
		}
	}
}
