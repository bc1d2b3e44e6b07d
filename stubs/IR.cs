// Stand-in for the ObvaRo device SDK (not the maker's code): IR signals, repeat and duration, and the data-block text parser.
using System.Globalization;
using ObvaRo.IR;

namespace ObvaRo.IR
{
	/// <summary>
	/// Base of all signals.
	/// </summary>
	public class IRPacket
	{
		public string Name { get; set; }
	}

	/// <summary>
	/// A carrier-modulated IR signal. SigData holds indexes into Lengths; the entries alternate
	/// mark (carrier on) and space (carrier off), starting with a mark. The signal is sent once
	/// and then repeated NoRepeats more times, with IntraSigPause between copies.
	/// </summary>
	public class ModulatedSignal : IRPacket
	{
		/// <summary>
		/// Carrier frequency in Hz.
		/// </summary>
		public double ModulationFreq { get; set; }

		/// <summary>
		/// Mark and space lengths in ms.
		/// </summary>
		public double[] Lengths { get; set; }

		/// <summary>
		/// One index into Lengths per mark or space.
		/// </summary>
		public byte[] SigData { get; set; }

		/// <summary>
		/// Repeats after the first copy: 0 sends the signal once, 2 sends it three times.
		/// </summary>
		public int NoRepeats { get; set; }

		/// <summary>
		/// Pause between copies in ms.
		/// </summary>
		public double IntraSigPause { get; set; }

		/// <summary>
		/// Duration of one copy in ms: the sum of Lengths[i] for each i in SigData.
		/// </summary>
		public double GetDurationMs()
		{
			if (Lengths == null || SigData == null)
			{
				return 0;
			}
			double total = 0;
			foreach (byte index in SigData)
			{
				total += Lengths[index];
			}
			return total;
		}

		/// <summary>
		/// A copy of the signal with NoRepeats = repeatCount, so it is sent 1 + repeatCount times.
		/// The original is not changed.
		/// </summary>
		public static IRPacket CreateSignalOfRepeatCount(IRPacket signal, int repeatCount)
		{
			ModulatedSignal source = AsModulatedSignal(signal);
			if (repeatCount < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(repeatCount), repeatCount, "The repeat count cannot be negative.");
			}
			ModulatedSignal copy = source.Copy();
			copy.NoRepeats = repeatCount;
			return copy;
		}

		/// <summary>
		/// A copy of the signal with the fewest copies whose total time (copies times one copy's
		/// duration, plus IntraSigPause between copies) reaches durationMs; always at least one
		/// copy. The original is not changed.
		/// </summary>
		public static IRPacket CreateSignalOfDuration(IRPacket signal, int durationMs)
		{
			ModulatedSignal source = AsModulatedSignal(signal);
			if (durationMs < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(durationMs), durationMs, "The duration cannot be negative.");
			}
			string problem = source.FindProblem();
			if (problem != null)
			{
				throw new ArgumentException($"Signal '{source.Name}' is not valid: {problem}", nameof(signal));
			}
			double copyMs = source.GetDurationMs();
			double pauseMs = source.IntraSigPause;
			// n copies last n * copyMs + (n - 1) * pauseMs; copyMs > 0 as every length is positive.
			double needed = Math.Ceiling((durationMs + pauseMs) / (copyMs + pauseMs));
			if (needed > int.MaxValue)
			{
				throw new ArgumentOutOfRangeException(nameof(durationMs), durationMs, "The duration needs too many copies of the signal.");
			}
			long copies = Math.Max(1, (long)needed);
			// Guard against rounding in the division: step to the exact smallest count.
			while (copies > 1 && TotalMs(copies - 1, copyMs, pauseMs) >= durationMs)
			{
				copies--;
			}
			while (TotalMs(copies, copyMs, pauseMs) < durationMs)
			{
				copies++;
			}
			ModulatedSignal copy = source.Copy();
			copy.NoRepeats = (int)(copies - 1);
			return copy;
		}

		/// <summary>
		/// What is wrong with the signal, or null when it can be sent.
		/// </summary>
		internal string FindProblem()
		{
			if (!double.IsFinite(ModulationFreq) || ModulationFreq < 0)
			{
				return $"the modulation frequency {ModulationFreq} is not a number of Hz of 0 or more";
			}
			if (!double.IsFinite(IntraSigPause) || IntraSigPause < 0)
			{
				return $"the pause {IntraSigPause} is not a number of ms of 0 or more";
			}
			if (NoRepeats < 0)
			{
				return $"the repeat count {NoRepeats} is negative";
			}
			if (Lengths == null || Lengths.Length == 0)
			{
				return "it has no lengths";
			}
			foreach (double length in Lengths)
			{
				if (!double.IsFinite(length) || length <= 0)
				{
					return $"the length {length} is not a positive number of ms";
				}
			}
			if (SigData == null || SigData.Length == 0)
			{
				return "it has no signal data";
			}
			foreach (byte index in SigData)
			{
				if (index >= Lengths.Length)
				{
					return $"the signal data index {index} is past the {Lengths.Length} lengths";
				}
			}
			return null;
		}

		private ModulatedSignal Copy()
		{
			return new ModulatedSignal
			{
				Name = Name,
				ModulationFreq = ModulationFreq,
				Lengths = (double[])Lengths?.Clone(),
				SigData = (byte[])SigData?.Clone(),
				NoRepeats = NoRepeats,
				IntraSigPause = IntraSigPause
			};
		}

		private static double TotalMs(long copies, double copyMs, double pauseMs)
		{
			return copies * copyMs + (copies - 1) * pauseMs;
		}

		private static ModulatedSignal AsModulatedSignal(IRPacket signal)
		{
			if (signal == null)
			{
				throw new ArgumentNullException(nameof(signal));
			}
			if (signal is not ModulatedSignal modulated)
			{
				throw new ArgumentException($"Signal '{signal.Name}' is of type {signal.GetType().Name}, not a ModulatedSignal.", nameof(signal));
			}
			return modulated;
		}
	}

	/// <summary>
	/// Only named by device classes.
	/// </summary>
	public class SignalEventArgs : EventArgs
	{
	}
}

namespace ObvaRo.IROutput
{
	/// <summary>
	/// Only named by device classes.
	/// </summary>
	public class IROutputChangedEventArgs : EventArgs
	{
	}
}

namespace ObvaRo.ObvaRo4.StreamIO.XPort
{
	public static class ObvaRo4XPort
	{
		/// <summary>
		/// Parses the data-block text "freq;pause;lengths;sigdata", e.g.
		/// "38000;40;0.56,1.69,9.0,4.5;23010110": carrier in Hz, pause between copies in ms,
		/// comma-separated lengths in ms (invariant culture), then one hex digit per mark or space,
		/// each an index into the lengths. The signal has no name and no repeats. Throws
		/// FormatException saying what is wrong, also when there are more than maxLengths lengths.
		/// This is the one parser for the data= command, the XML file and the text file.
		/// </summary>
		public static ModulatedSignal DataBlockToModulatedSignal(string data, int maxLengths)
		{
			if (string.IsNullOrWhiteSpace(data))
			{
				throw new FormatException("The data block is empty.");
			}
			string[] fields = data.Trim().Split(';');
			if (fields.Length != 4)
			{
				throw new FormatException($"The data block '{data}' has {fields.Length} fields; expected 4: freq;pause;lengths;sigdata.");
			}
			double freq = ParseNumber(fields[0], "modulation frequency", data);
			double pause = ParseNumber(fields[1], "pause", data);

			string lengthsText = fields[2].Trim();
			if (lengthsText.Length == 0)
			{
				throw new FormatException($"The data block '{data}' has no lengths.");
			}
			string[] lengthParts = lengthsText.Split(',');
			if (lengthParts.Length > maxLengths)
			{
				throw new FormatException($"The data block '{data}' has {lengthParts.Length} lengths, more than the maximum of {maxLengths}.");
			}
			double[] lengths = lengthParts.Select(part => ParseNumber(part, "length", data)).ToArray();

			string sigText = fields[3].Trim();
			if (sigText.Length == 0)
			{
				throw new FormatException($"The data block '{data}' has no signal data.");
			}
			byte[] sigData = new byte[sigText.Length];
			for (int i = 0; i < sigText.Length; i++)
			{
				int index = HexValue(sigText[i]);
				if (index < 0)
				{
					throw new FormatException($"The data block '{data}' has '{sigText[i]}' in its signal data; each entry must be one hex digit.");
				}
				sigData[i] = (byte)index;
			}

			ModulatedSignal signal = new ModulatedSignal
			{
				ModulationFreq = freq,
				IntraSigPause = pause,
				Lengths = lengths,
				SigData = sigData
			};
			string problem = signal.FindProblem();
			if (problem != null)
			{
				throw new FormatException($"The data block '{data}' is not valid: {problem}.");
			}
			return signal;
		}

		private static double ParseNumber(string text, string what, string data)
		{
			if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
			{
				throw new FormatException($"The data block '{data}' has '{text.Trim()}' as {what}, which is not a number.");
			}
			return value;
		}

		private static int HexValue(char c)
		{
			if (c >= '0' && c <= '9')
			{
				return c - '0';
			}
			if (c >= 'A' && c <= 'F')
			{
				return c - 'A' + 10;
			}
			if (c >= 'a' && c <= 'f')
			{
				return c - 'a' + 10;
			}
			return -1;
		}
	}
}
