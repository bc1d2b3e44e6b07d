using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObvaRo;
using ObvaRo.GalroRix.Core;
using Xunit;

namespace GalroRix.Tests
{
	// In-process hubs share the static ConnectionInfo.ConnectionTimeout, so their tests run one at a time.
	[CollectionDefinition("hub")]
	public class HubCollection
	{
	}

	public static class Net
	{
		public static readonly string Bin = AppContext.BaseDirectory;

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static T Eventually<T>(Func<T> read, Func<T, bool> done, int seconds = 30)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				T value = read();
				if (done(value) || watch.Elapsed.TotalSeconds > seconds)
				{
					return value;
				}
				Thread.Sleep(100);
			}
		}
	}

	/// <summary>
	/// One client connection: Send writes a line and returns the reply line, or the lines of a { } block joined by LF.
	/// </summary>
	public sealed class Client : IDisposable
	{
		private readonly TcpClient tcp = new TcpClient();
		private readonly StreamReader reader;

		public Client(int port)
		{
			tcp.Connect(IPAddress.Loopback, port);
			tcp.ReceiveTimeout = 30000;
			reader = new StreamReader(tcp.GetStream());
		}

		public string Send(string line)
		{
			tcp.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));
			string first = reader.ReadLine();
			if (first != "{")
			{
				return first;
			}
			var lines = new List<string>();
			for (string next = reader.ReadLine(); next != "}"; next = reader.ReadLine())
			{
				Assert.NotNull(next);
				lines.Add(next);
			}
			return string.Join("\n", lines);
		}

		public void Dispose()
		{
			tcp.Dispose();
		}
	}

	/// <summary>
	/// A hub as the program joins it: signals from DeviceDB.xml (or the given files), eval dummies from appsettings.json.
	/// </summary>
	public sealed class HubRunner : IDisposable
	{
		public readonly SignalDbService Signals = new SignalDbService();
		public readonly RrHubController Hub;

		public HubRunner(bool eval = true, string config = null, params string[] irFiles)
		{
			Signals.InitialLoadSignalsFromFiles(irFiles.Length > 0 ? irFiles : new[] { Path.Combine(Net.Bin, "DeviceDB.xml") });
			var units = eval ? ObvaRo.GalroRix.Settings.Settings.Instance.DummyUnits : new List<LocationInfo>();
			Hub = new RrHubController(eval, units) { SignalService = Signals, SocketPort = Net.FreePort(), AppInfo = "GalroRix (1.00)" };
			using var started = new ManualResetEventSlim();
			Hub.StartupComplete += (s, e) => started.Set();
			Hub.Start(config, !eval);
			if (!started.Wait(TimeSpan.FromSeconds(30)))
			{
				Hub.Stop();
				Assert.Fail("the socket server did not start");
			}
		}

		public Client Connect()
		{
			return new Client(Hub.SocketPort);
		}

		public string Send(string line)
		{
			using var client = Connect();
			return client.Send(line);
		}

		public void Dispose()
		{
			Hub.Stop();
		}
	}

	/// <summary>
	/// The built program as a process, run from dir (the test bin dir or a copy of it), on free ports.
	/// </summary>
	public sealed class ProgramRunner : IDisposable
	{
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();
		public readonly int Port = Net.FreePort();
		public readonly int HttpPort;
		public readonly HttpClient Http;

		public ProgramRunner(string dir, params string[] args)
		{
			HttpPort = Net.Eventually(Net.FreePort, p => p != Port);
			var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				WorkingDirectory = dir,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			foreach (string arg in new[] { "GalroRix.dll", "--port", Port.ToString(), "--httpport", HttpPort.ToString() }.Concat(args))
			{
				info.ArgumentList.Add(arg);
			}
			process = Process.Start(info);
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}"), Timeout = TimeSpan.FromSeconds(30) };
			bool up = Net.Eventually(() =>
			{
				try
				{
					Http.GetAsync("/").Result.Dispose();
					return true;
				}
				catch (AggregateException)
				{
					return false;
				}
			}, ok => ok || process.HasExited);
			if (!up || process.HasExited)
			{
				Dispose();
				Assert.Fail("the program did not answer on HTTP:\n" + Output);
			}
		}

		public string Output
		{
			get
			{
				lock (output)
				{
					return output.ToString();
				}
			}
		}

		/// <summary>
		/// The socket server starts after the HTTP server, so this retries until it listens.
		/// </summary>
		public Client Connect()
		{
			Client client = Net.Eventually(() =>
			{
				try
				{
					return new Client(Port);
				}
				catch (SocketException)
				{
					return null;
				}
			}, c => c != null);
			Assert.True(client != null, "the socket server did not start:\n" + Output);
			return client;
		}

		public string Get(string path)
		{
			using var response = Http.GetAsync(path).Result;
			return $"{(int)response.StatusCode} {response.Content.ReadAsStringAsync().Result}";
		}

		/// <summary>
		/// Sends SIGTERM, as a service manager does; true once the process has ended.
		/// </summary>
		public bool Terminate()
		{
			Process.Start("kill", process.Id.ToString()).WaitForExit();
			return process.WaitForExit(10000);
		}

		public void Dispose()
		{
			Http.Dispose();
			if (!process.HasExited)
			{
				process.Kill(true);
				process.WaitForExit(10000);
			}
			process.Dispose();
		}
	}
}
