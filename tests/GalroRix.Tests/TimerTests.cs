/*
 * Checks the idle-connection countdown. A device that has transmitted is disconnected when its
 * timeout runs out, a timeout of 0 never runs out, and each transmit starts the count again.
 * Because the timeout is static, the tests share the "hub" collection so that no other hub runs
 * while it is changed.
 */
using System.Diagnostics;
using System.Text.Json;
using ObvaRo.GalroRix.Controllers;
using ObvaRo.GalroRix.Core;
using Xunit;

namespace GalroRix.Tests
{
	[Collection("hub")]
	public class TimerTests
	{
		private const string Transmit = "name=\"RRPico-31007\" dataset=\"TV\" signal=\"Power\"";

		/// <summary>
		/// Sets the static timeout only while the hub is being built, then puts back 0 even if
		/// construction throws. Hubs made afterwards start with no countdown.
		/// </summary>
		private static HubRunner StartHub(int timeout)
		{
			ConnectionInfo.ConnectionTimeout = timeout;
			try
			{
				return new HubRunner();
			}
			finally
			{
				ConnectionInfo.ConnectionTimeout = 0;
			}
		}

		private static int SecondsLeft(HubRunner runner)
		{
			return JsonSerializer.SerializeToElement(new RedRatsController(runner.Hub).Get("RRPico-31007")).GetProperty("timer").GetInt32();
		}

		[Fact]
		public void UnusedDeviceIsDisconnectedWhenTimeRunsOut()
		{
			using var runner = StartHub(1);
			var watch = Stopwatch.StartNew();
			Assert.Equal("OK", runner.Send(Transmit));
			// Polls the device list until the disconnect shows, for at most 10.
			string list = Net.Eventually(() => runner.Send("hubQuery=\"list redrats\""), l => l.Contains("RRPico-31007 [Disconnected]"), 10);
			Assert.Contains("RRPico-31007 [Disconnected]", list);
			// With a one-second timeout, the disconnect must not come much before a second has
			// passed. 900 ms leaves room for timing slack.
			Assert.True(watch.ElapsedMilliseconds >= 900, $"disconnected after {watch.ElapsedMilliseconds} ms");
		}

		[Fact]
		public void TimeoutZeroNeverRunsOut()
		{
			using var runner = StartHub(0);
			Assert.Equal("OK", runner.Send(Transmit));
			Thread.Sleep(500);
			Assert.Equal("RRPico-31007 [Connected]", runner.Send("hubQuery=\"list connections\""));
			Assert.Equal(0, SecondsLeft(runner));
		}

		[Fact]
		public void TransmitRestartsCountdown()
		{
			using var runner = StartHub(5);
			Assert.Equal("OK", runner.Send(Transmit));
			Thread.Sleep(1100);
			int before = SecondsLeft(runner);
			// After 1.1 s of a 5 s countdown, the seconds left should lie between 1 and 4.
			Assert.InRange(before, 1, 4);
			Assert.Equal("OK", runner.Send(Transmit));
			Assert.Equal(5, SecondsLeft(runner));
			// The count may have ticked once since the transmit, so 4 or 5 is accepted.
			Assert.Matches(@"RRPico-31007 \[Connected, timeout in [45]s\]", runner.Send("hubQuery=\"list redrats\""));
		}
	}
}
