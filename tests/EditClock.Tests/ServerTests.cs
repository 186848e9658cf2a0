using System.Collections.Generic;
using Xunit;

public class ServerTests {
	[Fact]
	public void AnswersPingServesPageAndGuardsHostAndToken() {
		using (var app = new App()) {
			Assert.Equal("worktracking", app.Get("/ping").Body);
			Assert.Contains("<title>Work Tracking</title>", app.Get("/").Body);
			var server = app.Server();
			Assert.Equal(app.Token, server["token"]);
			Assert.Equal("none", ((Dictionary<string, object>)server["account"])["mode"]);
			Assert.Equal(403, app.Send("GET", "/ping", host: "evil.example:" + app.Port).Status);
			Assert.Equal(403, app.Send("POST", "/api/account", "{\"action\":\"offline\"}").Status);
		}
	}
}
