// Stand-in for the ObvaRo device SDK (not the maker's code): device interfaces, output ports and the asynchronous output queue.
using System.Diagnostics;
using ObvaRo.IR;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.ObvaRo3
{
	public interface IObvaRo3 : IObvaRo
	{
		string FirmwareVersion { get; }

		DeviceInfo DeviceInformation { get; }

		LocationInfo LocationInformation { get; }

		void OutputModulatedSignal(IRPacket signal);
	}
}

namespace ObvaRo.ObvaRo4
{
	public enum ConnectionStatus
	{
		Connected,
		Disconnected,
		Reconnecting,
		DistantNetwork
	}

	public class ConnStateChangedEventArgs : EventArgs
	{
		public ConnStateChangedEventArgs(ConnectionStatus state)
		{
			ConnectionState = state;
		}

		public ConnectionStatus ConnectionState { get; }
	}

	public interface IObvaRo4 : IObvaRo3
	{
		void Connect();

		void Disconnect();

		bool IsConnected { get; }

		event EventHandler<ConnStateChangedEventArgs> ConnStateChanged;

		void LockRR4();

		void ReleaseRR4();

		void SetAllIROutputsEnabled(bool onOff);

		OutputList EnabledIROutputs { get; set; }
	}

	public interface IObvaRo4_III : IObvaRo4
	{
		NetworkInfo NetworkInfo { get; set; }

		void ResetDevice(bool factory);
	}

	/// <summary>
	/// One IR output and the power to drive it at.
	/// </summary>
	public class OutputPort
	{
		public OutputPort(int port, int power)
		{
			PortNumber = port;
			PowerLevel = power;
		}

		public int PortNumber { get; }

		public int PowerLevel { get; }
	}

	public class OutputList : List<OutputPort>
	{
	}
}

namespace ObvaRo.ObvaRo4.StreamIO
{
	public class DeviceInfo
	{
		public int SerialNumber { get; set; }

		public string ProductName { get; set; }
	}

	/// <summary>
	/// Only named by device classes; the stand-in has no signal marshalling.
	/// </summary>
	public interface ISignalDataMarshaller
	{
	}

	/// <summary>
	/// Outcome of one queued output: Error is null on success.
	/// </summary>
	public class IROutputAsyncResult
	{
		public IROutputAsyncResult(Exception error)
		{
			Error = error;
		}

		public Exception Error { get; }
	}

	public delegate void IROutputAsyncCallback(IROutputAsyncResult result);

	/// <summary>
	/// Outputs queued signals on one device, off the caller's thread, one at a time and in the
	/// order they were queued.
	/// </summary>
	public class AsyncOutputManager
	{
		private readonly IObvaRo4 device;
		private readonly object queueLock = new object();
		private Task tail = Task.CompletedTask;

		public AsyncOutputManager(IObvaRo4 device)
		{
			this.device = device ?? throw new ArgumentNullException(nameof(device));
		}

		/// <summary>
		/// Returns at once. Later the device is locked, its outputs set, the signal sent and the
		/// device released; then callback (if any) gets the result, whose Error holds any failure.
		/// </summary>
		public void QueueSignal(IRPacket signal, OutputList outputs, IROutputAsyncCallback callback)
		{
			lock (queueLock)
			{
				// Continuations are not run synchronously, so the work goes to the thread pool.
				tail = tail.ContinueWith(_ => Output(signal, outputs, callback), TaskScheduler.Default);
			}
		}

		private void Output(IRPacket signal, OutputList outputs, IROutputAsyncCallback callback)
		{
			Exception error = null;
			try
			{
				device.LockRR4();
				try
				{
					device.EnabledIROutputs = outputs;
					device.OutputModulatedSignal(signal);
				}
				finally
				{
					device.ReleaseRR4();
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}
			try
			{
				callback?.Invoke(new IROutputAsyncResult(error));
			}
			catch (Exception ex)
			{
				// A failing callback must not stop the signals queued after it.
				Trace.WriteLineIf(RRTrace.asyncOutputTraceSwitch.TraceError, "IR output callback failed: " + ex.Message);
			}
		}
	}
}
