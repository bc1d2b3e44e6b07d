using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using ObvaRo.GalroRix.Controllers;
using ObvaRo.GalroRix.Http;
using ObvaRo.ObvaRo4.StreamIO.IP;
using Xunit;

namespace GalroRix.Tests
{
	[Collection("hub")]
	public class DeviceTests
	{
		/// <summary>
		/// The list line for the network dummy: its name, then its MAC in brackets, then its IP.
		/// Several expected strings below start with it.
		/// </summary>
		private const string Ip4 = "ObvaRo-127.0.0.2 (00:19:A2:00:10:01) at 127.0.0.2";

		/// <summary>
		/// Serialises a controller result so the tests can compare its JSON text or read its
		/// properties without knowing its type.
		/// </summary>
		private static JsonElement Json(object value)
		{
			return JsonSerializer.SerializeToElement(value);
		}

		[Fact]
		public async Task EvalListsBothDummiesWithTheirData()
		{
			using var runner = new HubRunner();
			// Each list line ends with the device's state in brackets, and lines are separated by
			// '\n'. Only the network dummy counts as an irnetbox.
			Assert.Equal($"{Ip4} [Disconnected]\nRRPico-31007 [Disconnected]", runner.Send("hubQuery=\"list redrats\""));
			Assert.Equal($"{Ip4} [Disconnected]", runner.Send("hubQuery=\"list irnetboxes\""));
			var devices = Json(await new RedRatsController(runner.Hub).Get(false));
			// The order and spelling of the properties are part of the check, so a renamed or
			// reordered property breaks this line. Timer 0 means no countdown is running.
			Assert.Equal("{\"name\":\"ObvaRo-127.0.0.2\",\"productName\":\"ObvaRo4 MK-IV\",\"ipaddress\":\"127.0.0.2\",\"isallowed\":true,\"status\":\"Disconnected\",\"timer\":0,\"mac\":\"00:19:A2:00:10:01\",\"hasNetInterface\":true}", devices[0].GetRawText());
			// The USB device reports "USB" as its address, an empty MAC and no network interface.
			Assert.Equal("{\"name\":\"RRPico-31007\",\"productName\":\"ObvaRo Pico\",\"ipaddress\":\"USB\",\"isallowed\":true,\"status\":\"Disconnected\",\"timer\":0,\"mac\":\"\",\"hasNetInterface\":false}", devices[1].GetRawText());
		}

		[Fact]
		public async Task HardwareQueriesAnswerFromTheDevice()
		{
			using var runner = new HubRunner();
			using var client = runner.Connect();
			// A device can be picked by name, ip or mac. Names match regardless of case, and a MAC
			// may be written with dashes in lower case.
			Assert.Equal("1.05", client.Send("hardwareQuery=\"firmware version\" name=\"rrpico-31007\""));
			Assert.Equal("20512", client.Send("hardwareQuery=\"serial number\" ip=\"127.0.0.2\""));
			Assert.Equal("IpStreamv4", client.Send("hardwareQuery=\"hardware type\" mac=\"00-19-a2-00-10-01\""));
			// An unknown hardware query gets an error line as its reply, not an exception.
			Assert.Equal("Failed to interpret device query blink", client.Send("hardwareQuery=\"blink\" ip=\"127.0.0.2\""));
			var controller = new RedRatsController(runner.Hub);
			// The controller accepts a MAC with colons. The network dummy's firmware differs from
			// the USB one's, which shows the query reached the right device.
			Assert.Equal("4.21", await controller.GetFirmwareVersionAsync("00:19:A2:00:10:01"));
			Assert.Equal("31007", await controller.GetSerialNumberAsync("RRPico-31007"));
		}

		[Fact]
		public void BlockedDeviceIsRefusedUntilAllowed()
		{
			using var runner = new HubRunner();
			using var client = runner.Connect();
			var controller = new RedRatsController(runner.Hub);
			const string transmit = "name=\"RRPico-31007\" dataset=\"TV\" signal=\"Power\"";
			// The reply to a block query includes the device's new list line.
			Assert.Contains("RRPico-31007 [BLOCKED]", client.Send("hubQuery=\"block obvaro\" name=\"RRPico-31007\""));
			Assert.Equal($"{Ip4} [Disconnected]\nRRPico-31007 [BLOCKED]", client.Send("hubQuery=\"list redrats\""));
			// While a device is blocked, the socket refuses to transmit to it and the controller
			// throws ForbiddenException. Allow clears both.
			Assert.Equal("Cannot connect to ObvaRo with name = RRPico-31007 because it has been blocked.", client.Send(transmit));
			Assert.Throws<ForbiddenException>(() => controller.Get("RRPico-31007"));
			Assert.IsType<OkResult>(controller.Allow("RRPico-31007"));
			Assert.Equal("OK", client.Send(transmit));
			Assert.True(Json(controller.Get("RRPico-31007")).GetProperty("isallowed").GetBoolean());
		}

		[Fact]
		public void UnknownDeviceIsReported()
		{
			using var runner = new HubRunner();
			using var client = runner.Connect();
			Assert.Equal("Don't know about ObvaRo device 'name = TV-Box'", client.Send("hardwareQuery=\"serial number\" name=\"TV-Box\""));
			// An id that matches no device gives a different message from a query that has no id
			// at all.
			Assert.Equal("Failed to find ObvaRo device with ip = 127.0.0.9", client.Send("hubQuery=\"block obvaro\" ip=\"127.0.0.9\""));
			Assert.Equal("Require device id (name, mac, ip or host)", client.Send("hubQuery=\"block obvaro\""));
			// A transmit to an unknown name fails with a "FAILED." reply, and the controller
			// throws ResourceNotFoundException.
			Assert.Equal("FAILED. No ObvaRo found with name = TV-Box.", client.Send("name=\"TV-Box\" dataset=\"TV\" signal=\"Power\""));
			Assert.Throws<ResourceNotFoundException>(() => new RedRatsController(runner.Hub).Get("TV-Box"));
		}

		[Fact]
		public void AddedNetworkDeviceSendsOnItsOutputs()
		{
			// Passing false starts the hub without the dummies, so the device list starts empty.
			using var runner = new HubRunner(false);
			using var client = runner.Connect();
			Assert.Equal("No ObvaRo devices available", client.Send("hubQuery=\"list redrats\""));
			// A device added by IP has no MAC yet, so its brackets are empty.
			Assert.Equal("ObvaRo-127.0.0.1 () at 127.0.0.1 [Disconnected]", client.Send("hubQuery=\"add obvaro\" ip=\"127.0.0.1\""));
			Assert.Equal("No outputs specified (output)", client.Send("ip=\"127.0.0.1\" dataset=\"TV\" signal=\"Power\""));
			Assert.Equal("OK", client.Send("ip=\"127.0.0.1\" dataset=\"TV\" signal=\"Power\" output=\"1\""));
			Assert.Equal("OK", client.Send("ip=\"127.0.0.1\" dataset=\"TV\" signal=\"Mute\" output=\"1-3:50\" repeats=\"2\""));
			// A successful transmit leaves the device connected.
			Assert.Equal("ObvaRo-127.0.0.1 () at 127.0.0.1 [Connected]", client.Send("hubQuery=\"list connections\""));
		}

		[Fact]
		public void SavedConfigRestoresAddedAndBlockedDevices()
		{
			string file = Path.GetTempFileName();
			try
			{
				// The first hub is disposed before the second starts, so the two never run at
				// once.
				using (var first = new HubRunner())
				{
					using var client = first.Connect();
					client.Send("hubQuery=\"add obvaro\" ip=\"127.0.0.5\"");
					client.Send("hubQuery=\"add obvaro\" ip=\"127.0.0.6\"");
					client.Send("hubQuery=\"block obvaro\" ip=\"127.0.0.6\"");
					client.Send("hubQuery=\"block obvaro\" name=\"RRPico-31007\"");
					Assert.Equal("OK", client.Send($"hubQuery=\"save config\" file=\"{file}\""));
				}
				// The second hub loads the saved file at start-up. The added devices follow the
				// dummies, and the blocked state of both a dummy and an added device is restored.
				using var second = new HubRunner(true, file);
				Assert.Equal($"{Ip4} [Disconnected]\nRRPico-31007 [BLOCKED]\nObvaRo-127.0.0.5 () at 127.0.0.5 [Disconnected]\nObvaRo-127.0.0.6 () at 127.0.0.6 [BLOCKED]", second.Send("hubQuery=\"list redrats\""));
				// A load from a file that does not exist gives a failure reply, not an exception.
				Assert.StartsWith("Failed to read config from ", second.Send($"hubQuery=\"load config\" file=\"{file}.missing\""));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public async Task NetworkSettingsAreSetOnNetworkDevicesOnly()
		{
			using var runner = new HubRunner();
			var controller = new RedRatsController(runner.Hub);
			// Passing false with an address, mask and gateway asks for static settings. HTTP 205
			// (Reset Content) is returned when the settings were applied.
			var result = await controller.SetNetworkInfoAsync("127.0.0.2", false, "127.0.0.9", "255.255.0.0", "127.0.0.1");
			Assert.Equal(205, Assert.IsType<StatusCodeResult>(result).StatusCode);
			Assert.Equal("{\"ipAssignment\":\"STATIC\",\"ipAddress\":\"127.0.0.9\",\"subnetMask\":\"255.255.0.0\",\"gateway\":\"127.0.0.1\",\"macAddress\":\"00:19:A2:00:10:01\"}", Json(await controller.GetNetworkInfoAsync("127.0.0.2")).GetRawText());
			// The hub's listing now shows the device at the new address.
			Assert.Contains("at 127.0.0.9 [", runner.Send("hubQuery=\"list redrats\""));
			// The same static settings again are not set, as setting them resets the device.
			var same = new NetworkInfo { IpAssignment = NetworkInfo.AddressAssignEnum.STATIC, IpAddress = IPAddress.Parse("127.0.0.9"), SubnetMask = IPAddress.Parse("255.255.0.0"), GatewayAddress = IPAddress.Parse("127.0.0.1") };
			Assert.False(runner.Hub.RedRats.First(c => c.HasNetworkInterface).SetNetworkInfo(same));
			// An address that cannot be parsed makes the call throw.
			await Assert.ThrowsAsync<Exception>(() => controller.SetNetworkInfoAsync("127.0.0.2", false, "127.0.0.300", "255.255.0.0", "127.0.0.1"));
			// A device without a network interface gets 403 instead.
			Assert.Equal(403, Assert.IsType<StatusCodeResult>(await controller.SetNetworkInfoAsync("RRPico-31007", false, "127.0.0.9", "255.255.0.0", "127.0.0.1")).StatusCode);
		}
	}
}
