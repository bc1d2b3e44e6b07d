/*
 * Copies the built program into a fresh temporary directory, edits its settings and logging files
 * there, and runs it with extra command-line options. It then checks that each setting reports its
 * value and where it came from. IR data files from the settings file and the command line are
 * combined, the program answers on its socket, and it ends on SIGTERM. Working on a copy leaves
 * the shared build output untouched for the other tests.
 */
using System.Text.Json;
using Xunit;

namespace GalroRix.Tests
{
	public class StartupTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "galrorix-" + Guid.NewGuid().ToString("N"));

		[Fact]
		public async Task ProgramRunsWithSettingsFromFileAndCommandLineUntilTerminated()
		{
			foreach (string file in Directory.GetFiles(Net.Bin, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(dir, Path.GetRelativePath(Net.Bin, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			// Text of the shipped settings file, edited and rewritten into the copy below.
			string original = File.ReadAllText(Path.Combine(Net.Bin, "appsettings.json"));
			// A network dummy needs no serial number, and a drive letter's colon does not split a file list.
			original = original.Replace("\"serialNumber\": \"20512\",", "");
			// The new keys are inserted just after the first opening brace, so the rest of the
			// shipped file follows them. The doubled escapes end up as one backslash in the value.
			// The entries are split on the semicolon, not on the drive letter's colon.
			File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{ \"conntimeout\": \"30\", \"irdata\": \"DeviceDB.xml; C:\\\\radio.txt\"," + original.Substring(original.IndexOf('{') + 1));
			// Framework lines reach the log once this rule no longer drops them.
			string nlog = Path.Combine(dir, "nlog.config");
			File.WriteAllText(nlog, File.ReadAllText(nlog).Replace("<logger name=\"Microsoft.*\" maxlevel=\"Info\" final=\"true\" />", ""));
			File.WriteAllText(Path.Combine(dir, "extra.txt"), "Device Radio\nPower 38000;40;0.56,1.69,9.0,4.5;2300010100\n");

			using var program = new ProgramRunner(dir, "--eval", "--irdata", "extra.txt", "--irdata", "DEVICEDB.XML");
			string settings = await program.Http.GetStringAsync("/api/config/settings");
			var byName = JsonDocument.Parse(settings).RootElement.EnumerateArray().ToDictionary(s => s.GetProperty("name").GetString(), s => s.GetProperty("value").GetString() + " / " + s.GetProperty("source").GetString());
			Assert.Equal("30 / SettingsFile", byName["conntimeout"]);
			Assert.Equal($"{program.Port} / CommandLine", byName["port"]);
			Assert.Equal("DeviceDB.xml, C:\\radio.txt, extra.txt / SettingsFile, CommandLine", byName["irdata"]);
			using var client = program.Connect();
			// Radio comes from extra.txt.
			Assert.Equal("TV\nSetTopBox\nRadio", client.Send("hubQuery=\"list datasets\""));
			// With the serial number removed from the settings, the network dummy reports 0.
			Assert.Equal("0", client.Send("hardwareQuery=\"serial number\" ip=\"127.0.0.2\""));
			Assert.Contains("Now listening on: http://", program.Get("/api/admin/log"));
			// Output is included in the message so a failure shows what the program printed.
			Assert.True(program.Terminate(), "the program did not end on SIGTERM:\n" + program.Output);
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
