/*
 * Starts the real program once with "--eval" and checks its HTTP side: the admin log, log lines
 * pushed over SignalR, page fallback and API routing, and the --nohttp mode. ProgramFixture owns
 * that one process and is shared by every test in HttpTests through IClassFixture, so the tests
 * must not depend on one another's log entries. Each test therefore marks what it looks for with a
 * fresh Guid. ProgramRunner.Get returns the status code, a space and then the body.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace GalroRix.Tests
{
	public sealed class ProgramFixture : IDisposable
	{
		public readonly ProgramRunner Program = new ProgramRunner(Net.Bin, "--eval");

		public void Dispose()
		{
			Program.Dispose();
		}
	}

	public class HttpTests : IClassFixture<ProgramFixture>
	{
		private readonly ProgramRunner program;

		public HttpTests(ProgramFixture fixture)
		{
			program = fixture.Program;
		}

		[Fact]
		public void SocketCommandIsInAdminLog()
		{
			// The Guid makes the query, and so its log line, unique to this run of the test.
			string query = "query-" + Guid.NewGuid();
			using (var client = program.Connect())
			{
				Assert.Equal($"Failed to interpret hub query '{query}'", client.Send($"hubQuery=\"{query}\""));
			}
			// Substring(4) drops the "200 " prefix so that the rest parses as a JSON array of log
			// entries.
			var log = JsonDocument.Parse(program.Get("/api/admin/log").Substring(4)).RootElement.EnumerateArray();
			Assert.Contains(log, e => e.GetProperty("level").GetString() == "Error" && e.GetProperty("message").GetString() == $"Failed to interpret hub query '{query}'");
		}

		[Fact]
		public async Task LogLinesArePushedOverSignalR()
		{
			using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
			using var socket = new ClientWebSocket();
			await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{program.HttpPort}/ws"), cancel.Token);
			await socket.SendAsync(Encoding.UTF8.GetBytes("{\"protocol\":\"json\",\"version\":1}\u001e"), WebSocketMessageType.Text, true, cancel.Token);
			var buffer = new byte[65536];
			string text = "";
			// Accumulates received text until a complete message contains the given part, then
			// returns that message parsed. The cancellation token gives up after 30 seconds.
			async Task<JsonElement> ReceiveLogOf(string part)
			{
				string found;
				// SkipLast(1) drops whatever follows the last separator. That piece is either
				// empty or a message that is still arriving, so only complete messages are
				// searched.
				while ((found = text.Split('\u001e').SkipLast(1).FirstOrDefault(m => m.Contains(part))) == null)
				{
					var received = await socket.ReceiveAsync(buffer, cancel.Token);
					text += Encoding.UTF8.GetString(buffer, 0, received.Count);
				}
				return JsonDocument.Parse(found).RootElement;
			}
			// Once this connection is logged, it is among the clients that receive log lines.
			await ReceiveLogOf("Have signalR connection to web UI.");
			string path = "/api/redrats/" + Guid.NewGuid();
			Assert.StartsWith("404 ", program.Get(path));
			var invocation = await ReceiveLogOf(path);
			Assert.Equal("LogMessage", invocation.GetProperty("target").GetString());
			var entry = invocation.GetProperty("arguments")[0];
			// Only these four properties may appear, and in this order.
			Assert.Equal(new[] { "id", "timestamp", "level", "message" }, entry.EnumerateObject().Select(p => p.Name));
			Assert.Equal($"GET http://127.0.0.1:{program.HttpPort}{path}", entry.GetProperty("message").GetString());
		}

		[Fact]
		public void ClientRoutesServeIndexPageButApiRoutesDoNot()
		{
			// The fallback serves the page and keeps the 404 status; the page itself shows the route.
			Assert.Contains("<title>GalroRix</title>", program.Get("/some/route"));
			// The API prefix gets a bare 404 with an empty body instead of the page.
			Assert.Equal("404 ", program.Get("/api/nothing"));
			Assert.StartsWith("200 {", program.Get("/swagger/v1/swagger.json"));
		}

		[Fact]
		public void NoHttpServesNoticeOnly()
		{
			using var noHttp = new ProgramRunner(Net.Bin, "--eval", "--nohttp");
			// With --nohttp, the root serves the notice file from wwwroot as it stands, and API
			// routes are not served.
			Assert.Equal("200 " + File.ReadAllText(Path.Combine(Net.Bin, "wwwroot", "nohttp.html")), noHttp.Get("/"));
			Assert.StartsWith("404", noHttp.Get("/api/redrats"));
		}
	}
}
