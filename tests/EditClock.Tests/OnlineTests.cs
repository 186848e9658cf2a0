using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class OnlineTests {
	static Reply SignIn(App app, string password) {
		return app.Post("/api/account", new { action = "signin", username = "ann", password });
	}

	static Dictionary<string, object> Account(App app) {
		return (Dictionary<string, object>)app.Server()["account"];
	}

	static string[] Projects(Dictionary<string, object> state) {
		return Started.Sessions(state).Select(s => (string)s["project"]).ToArray();
	}

	[Fact]
	public void SignInErrorsThenTrackingLandsInTheAccount() {
		using (var site = new OnlineSite())
		using (var app = new App(site.Url)) {
			site.Stop();
			Assert.StartsWith("Can't reach", (string)SignIn(app, "secret").Json["error"]);
			site.Start();
			Assert.Equal("Type your username and password.", SignIn(app, "").Json["error"]);
			var wrong = SignIn(app, "wrong");
			Assert.Equal(400, wrong.Status);
			Assert.Equal("Wrong username or password.", wrong.Json["error"]);

			Assert.Equal("ann", SignIn(app, "secret").Json["user"]);
			var server = app.Server();
			Assert.Equal("online", ((Dictionary<string, object>)server["account"])["mode"]);
			Assert.Contains("ann", (string)server["label"]);

			var alpha = Started.Sessions(app.Post("/api/work", new { op = "start", project = "Alpha" }).Json).Single();
			app.Post("/api/work", new { op = "stop" });
			app.Post("/api/work", new { op = "start", project = "Beta" });
			app.Post("/api/work", new { op = "delete", id = alpha["id"] });
			var work = site.Work("ann");
			Assert.Equal(new[] { "Beta" }, Projects(work));
			Assert.False(app.Get("/api/work?since=" + work["rev"]).Json.ContainsKey("sessions"));
			Assert.False(File.Exists(Path.Combine(app.Root, "data", "Offline", "work.json")));
		}
	}

	[Fact]
	public void MergeAddsTheOfflineSessionsThatTheAccountLacks() {
		using (var site = new OnlineSite())
		using (var app = new App(site.Url)) {
			app.Post("/api/account", new { action = "offline" });
			var x = new { id = "x", project = "X", start = 0, end = 60000 };
			var y = new { id = "y", project = "Y", start = 0, end = 60000 };
			app.Post("/api/work", new { op = "import", data = new { sessions = new[] { x, y } } });
			SignIn(app, "secret");
			Assert.Equal(2, Account(app)["offlineSessions"]);
			app.Post("/api/work", new { op = "import", data = new { sessions = new[] { x } } });

			Assert.Equal(1, app.Post("/api/account", new { action = "merge" }).Json["added"]);
			Assert.Equal(0, app.Post("/api/account", new { action = "merge" }).Json["added"]);
			Assert.Equal(new[] { "X", "Y" }, Projects(site.Work("ann")));
		}
	}

	[Fact]
	public void EndedSignInDropsBackToSignedOutWithTheNote() {
		using (var site = new OnlineSite())
		using (var app = new App(site.Url)) {
			SignIn(app, "secret");
			site.Stop();
			site.Start();
			Assert.Equal(401, app.Get("/api/work").Status);
			var account = Account(app);
			Assert.Equal("none", account["mode"]);
			Assert.Contains("sign-in ended", (string)account["note"]);
		}
	}

	[Fact]
	public void OnlineSurvivesARestartUntilSignOut() {
		using (var site = new OnlineSite())
		using (var app = new App(site.Url)) {
			SignIn(app, "secret");
			app.Stop();
			app.Start();
			Assert.Equal("online", Account(app)["mode"]);
			Assert.Equal(200, app.Get("/api/work").Status);

			Assert.Equal(200, app.Post("/api/account", new { action = "signout" }).Status);
			Assert.Equal("none", Account(app)["mode"]);
			var saved = (Dictionary<string, object>)Started.Json.DeserializeObject(File.ReadAllText(Path.Combine(app.Root, "root", "account.json")));
			Assert.False(saved.ContainsKey("session") || saved.ContainsKey("csrf"));
		}
	}
}
