using System.Text.Json;
using Xunit;

namespace GalroRix.Tests
{
	public class StartupTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "galrorix-" + Guid.NewGuid().ToString("N"));

		[Fact]
		public async Task ProgramStartsWithSettingsFromFileAndCommandLine()
		{
			foreach (string file in Directory.GetFiles(Net.Bin, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(dir, Path.GetRelativePath(Net.Bin, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			string original = File.ReadAllText(Path.Combine(Net.Bin, "appsettings.json"));
			File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{ \"conntimeout\": \"30\", \"irdata\": \"DeviceDB.xml\"," + original.Substring(original.IndexOf('{') + 1));
			File.WriteAllText(Path.Combine(dir, "extra.txt"), "Device Radio\nPower 38000;40;0.56,1.69,9.0,4.5;2300010100\n");

			using var program = new ProgramRunner(dir, "--eval", "--irdata", "extra.txt", "--irdata", "DEVICEDB.XML");
			string settings = await program.Http.GetStringAsync("/api/config/settings");
			var byName = JsonDocument.Parse(settings).RootElement.EnumerateArray().ToDictionary(s => s.GetProperty("name").GetString(), s => s.GetProperty("value").GetString() + " / " + s.GetProperty("source").GetString());
			Assert.Equal("30 / SettingsFile", byName["conntimeout"]);
			Assert.Equal($"{program.Port} / CommandLine", byName["port"]);
			Assert.Equal("DeviceDB.xml, extra.txt / SettingsFile, CommandLine", byName["irdata"]);
			using var client = program.Connect();
			Assert.Equal("TV\nSetTopBox\nRadio", client.Send("hubQuery=\"list datasets\""));
		}

		public void Dispose()
		{
			if (Directory.Exists(dir))
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
