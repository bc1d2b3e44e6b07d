/*
 * Checks the socket command server against a hub seeded with the dummy devices. It covers one
 * client issuing several commands, several commands in one write, reset nic, a table of malformed
 * or failing commands and their exact replies, and several clients connected at once. The runner
 * field is created for each test, because xUnit makes a new instance for each one, and Dispose
 * ends it. Each command gets exactly one reply, so one leftover or missing reply would shift every
 * later answer on that connection.
 */
using Xunit;

namespace GalroRix.Tests
{
	[Collection("hub")]
	public class SocketServerTests : IDisposable
	{
		private readonly HubRunner runner = new HubRunner();

		[Fact]
		public void ClientIsServedOnOneConnection()
		{
			using var client = runner.Connect();
			// The hub version query answers with the program name and its version in brackets.
			Assert.Equal("GalroRix (1.00)", client.Send("hubQuery=\"hub version\""));
			Assert.Equal("OK", client.Send("name=\"RRPico-31007\" dataset=\"TV\" signal=\"Power\""));
			Assert.Equal("RRPico-31007 [Connected]", client.Send("hubQuery=\"list connections\""));
		}

		[Fact]
		public void CommandsSentTogetherAreEachAnswered()
		{
			using var client = runner.Connect();
			// Two commands in one write. Each Send reads the next reply, so the second reads the reply
			// to the second command of the first write.
			Assert.Equal("GalroRix (1.00)", client.Send("hubQuery=\"hub version\"\nhubQuery=\"list datasets\""));
			Assert.Equal("TV\nSetTopBox", client.Send("hubQuery=\"hub version\""));
		}

		[Fact]
		public void ResetNicAnswersOnceOnItsConnection()
		{
			using var client = runner.Connect();
			// Reset nic must give exactly one reply. An extra reply would be read by the next Send
			// in place of the version.
			Assert.Equal("OK", client.Send("hardwareQuery=\"reset nic\" ip=\"127.0.0.2\""));
			Assert.Equal("GalroRix (1.00)", client.Send("hubQuery=\"hub version\""));
		}

		[Theory]
		[InlineData("", "No command given.")]
		[InlineData("name='RRPico-31007' dataset='TV' signal='Power'", "Command not in correct format.")]
		[InlineData("colour=\"red\"", "Unknown property 'colour'")]
		[InlineData("dataset=\"TV\" signal=\"Power\"", "No id given. Must supply name, mac address (mac), ip address (ip) or host name (host)")]
		[InlineData("name=\"RRPico-31007\" ip=\"127.0.0.2\" dataset=\"TV\" signal=\"Power\"", "Too many ids given. Require exactly one of name, mac, ip or host")]
		[InlineData("name=\"RRPico-31007\" dataset=\"TV\"", "The 'signal' parameter must be specified with the 'dataset' parameter.")]
		[InlineData("name=\"RRPico-31007\" signal=\"Power\"", "The 'dataset' parameter must be specified with the 'signal' parameter.")]
		[InlineData("name=\"RRPico-31007\" dataset=\"TV\" signal=\"Power\" repeats=\"256\"", "Failed to assign 256 to repeats. Repeat count must be less than 256")]
		[InlineData("name=\"RRPico-31007\" dataset=\"TV\" signal=\"Power\" repeats=\"2\" duration=\"500\"", "Error: repeats and duration cannot be used together.")]
		[InlineData("name=\"RRPico-31007\" dataset=\"Radio\" signal=\"Power\"", "Failed to find dataset 'Radio'.")]
		[InlineData("name=\"RRPico-31007\" dataset=\"TV\" signal=\"Eject\"", "Failed to find signal 'Eject'.")]
		[InlineData("hubQuery=\"make coffee\"", "Failed to interpret hub query 'make coffee'")]
		public void BadCommandIsAnsweredWithItsError(string line, string reply)
		{
			Assert.Equal(reply, runner.Send(line));
		}

		[Fact]
		public void SeveralClientsAreServedAtOnce()
		{
			// All five connections are opened before any command is sent, so they are all open at
			// the same time.
			var clients = Enumerable.Range(0, 5).Select(_ => runner.Connect()).ToList();
			try
			{
				// Sending from the last connection to the first shows that replies don't depend on
				// the order the connections were opened.
				var replies = clients.AsEnumerable().Reverse().Select(c => c.Send("hubQuery=\"list datasets\"")).ToList();
				Assert.All(replies, r => Assert.Equal("TV\nSetTopBox", r));
			}
			finally
			{
				clients.ForEach(c => c.Dispose());
			}
		}

		public void Dispose()
		{
			runner.Dispose();
		}
	}
}
