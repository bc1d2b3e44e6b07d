/*
 * Covers the signal database: loading and merging XML and text files, skipping bad files, adding
 * or replacing files at run time through hub queries, and sending raw data or signal JSON to the
 * USB dummy. It also checks how repeat and duration settings turn into a copy count. xUnit makes a
 * new instance for each test, so each test writes its files into its own temporary directory,
 * which Dispose removes. The shipped DeviceDB.xml holds the TV and SetTopBox datasets used
 * throughout.
 */
using ObvaRo.GalroRix.Controllers;
using ObvaRo.GalroRix.Core;
using ObvaRo.GalroRix.Http;
using ObvaRo.IR;
using Xunit;

namespace GalroRix.Tests
{
	[Collection("hub")]
	public class SignalTests : IDisposable
	{
		/// <summary>
		/// Prefix that picks the USB dummy as the target of a transmit line.
		/// </summary>
		private const string Pico = "name=\"RRPico-31007\" ";
		private readonly string dir = Directory.CreateTempSubdirectory("galrorix-").FullName;
		private readonly string deviceDb = Path.Combine(Net.Bin, "DeviceDB.xml");

		private string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Writes a text-format signal file with a comment line, one Device line and one signal.
		/// The signal line holds a frequency, a pause, the lengths and the data.
		/// </summary>
		private string TextFile(string name, string device, string signal)
		{
			return Write(name, $"# {device}\nDevice {device}\n{signal} 38000;40;0.56,1.69,9.0,4.5;2300010100\n");
		}

		[Fact]
		public void XmlAndTextFilesLoadAndMerge()
		{
			// XML files load first, and the first file to define a device keeps it.
			using var runner = new HubRunner(true, null, TextFile("tv.txt", "TV", "Teletext"), deviceDb, TextFile("radio.txt", "Radio", "Band"));
			Assert.Equal("TV\nSetTopBox\nRadio", runner.Send("hubQuery=\"list datasets\""));
			// Dataset names match regardless of case.
			Assert.Equal("Power\nVolumeUp\nVolumeDown\nMute", runner.Send("hubQuery=\"list signals in dataset\" dataset=\"tv\""));
			Assert.Equal("Band", runner.Send("hubQuery=\"list signals in dataset\" dataset=\"Radio\""));
			Assert.Equal("Failed to find dataset 'DVD'.", runner.Send("hubQuery=\"list signals in dataset\" dataset=\"DVD\""));
		}

		[Theory]
		[InlineData("broken.xml", "<AVDeviceDB><AVDevice Name=\"DVD\"><Signal Name=\"Play\" Data=\"38000;40;0.56;0\"/></AVDeviceDB>")]
		[InlineData("broken.txt", "Device DVD\nPlay 38000;40;0.56;9\n")]
		[InlineData("dvd.json", "{}")]
		public void BadFileIsSkippedWhileGoodOneLoads(string name, string text)
		{
			var signals = new SignalDbService();
			signals.InitialLoadSignalsFromFiles(new[] { Write(name, text), deviceDb });
			Assert.Equal(new[] { "TV", "SetTopBox" }, signals.GetDeviceNames());
		}

		[Fact]
		public void IrFileIsAddedOrLoadedByHubQuery()
		{
			using var runner = new HubRunner();
			using var client = runner.Connect();
			Assert.Equal("OK", client.Send($"hubQuery=\"add ir-file\" file=\"{TextFile("radio.txt", "Radio", "Band")}\""));
			// "add ir-file" merges into the current datasets. The lower-case "tv" joins the
			// existing TV, which keeps its spelling and gains Teletext at the end.
			Assert.Equal("OK", client.Send($"hubQuery=\"add ir-file\" file=\"{TextFile("tv.txt", "tv", "Teletext")}\""));
			Assert.Equal("TV\nSetTopBox\nRadio", client.Send("hubQuery=\"list datasets\""));
			Assert.Equal("Power\nVolumeUp\nVolumeDown\nMute\nTeletext", client.Send("hubQuery=\"list signals in dataset\" dataset=\"TV\""));
			// "load ir-file" replaces everything that is loaded, leaving only Radio.
			Assert.Equal("OK", client.Send($"hubQuery=\"load ir-file\" file=\"{Path.Combine(dir, "radio.txt")}\""));
			Assert.Equal("Radio", client.Send("hubQuery=\"list datasets\""));
			Assert.Equal("Missing file parameter", client.Send("hubQuery=\"load ir-file\""));
			// An unsupported file is reported and changes nothing, so Radio is still the only
			// dataset afterwards.
			Assert.Equal($"Ignoring signal database file: {Write("dvd.json", "{}")}", client.Send($"hubQuery=\"load ir-file\" file=\"{Path.Combine(dir, "dvd.json")}\""));
			Assert.Equal("Radio", client.Send("hubQuery=\"list datasets\""));
			// Added when nothing has been loaded yet
			var signals = new SignalDbService();
			signals.LoadSignalsFromFile(Path.Combine(dir, "radio.txt"), false);
			Assert.Equal(new[] { "Radio" }, signals.GetDeviceNames());
		}

		[Fact]
		public void DataBlockIsSentWithinMaxLengths()
		{
			using var runner = new HubRunner();
			const string data = "data=\"38000;40;0.56,1.69,9.0;20101\"";
			Assert.Equal("OK", runner.Send(Pico + data));
			// The raw data block has three lengths, so a maxlengths of 2 rejects it and the reply
			// shows the block.
			Assert.Equal("FAILED. The data block '38000;40;0.56,1.69,9.0;20101' has 3 lengths, more than the maximum of 2.", runner.Send(Pico + data + " maxlengths=\"2\""));
			// Raw data can't be combined with a dataset or signal.
			Assert.Equal("Cannot specify 'dataset' and/or 'signal' when passing data or JSON data directly.", runner.Send(Pico + data + " dataset=\"TV\""));
		}

		[Fact]
		public void SignalJsonFromHttpIsAcceptedBySocket()
		{
			using var runner = new HubRunner();
			var controller = new IrDataController(runner.Signals);
			// Double quotes become single quotes so that the JSON fits inside the double-quoted
			// jsonData value, which the socket accepts.
			string json = controller.GetSignal("TV", "Power").Replace('"', '\'');
			Assert.Equal("OK", runner.Send(Pico + $"jsonData=\"{json}\""));
			// Changing the frequency to -1 leaves the JSON parseable but the signal unusable.
			Assert.StartsWith("FAILED. The signal JSON does not hold a usable signal", runner.Send(Pico + $"jsonData=\"{json.Replace("38000", "-1")}\""));
			Assert.Throws<ResourceNotFoundException>(() => controller.GetSignal("TV", "Eject"));
			Assert.Throws<ResourceNotFoundException>(() => controller.GetSignal("DVD", "Power"));
		}

		[Fact]
		public void RepeatsAndDurationGiveCopyCount()
		{
			var signals = new SignalDbService();
			signals.InitialLoadSignalsFromFiles(new[] { deviceDb });
			var power = signals.GetSignal("TV", "Power");
			// One copy of Power lasts 39.34 ms, with 40 ms between copies: two copies last 118.68 ms.
			Assert.Equal(1, ((ModulatedSignal)ModulatedSignal.CreateSignalOfDuration(power, 118)).NoRepeats);
			Assert.Equal(2, ((ModulatedSignal)ModulatedSignal.CreateSignalOfDuration(power, 119)).NoRepeats);
			// An explicit repeat count is used as it stands.
			Assert.Equal(5, ((ModulatedSignal)ModulatedSignal.CreateSignalOfRepeatCount(power, 5)).NoRepeats);
			// A signal taken from the database carries no repeats.
			Assert.Equal(0, ((ModulatedSignal)power).NoRepeats);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}
	}
}
