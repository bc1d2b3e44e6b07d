// Stand-in for the ObvaRo device SDK (not the maker's code): disposal and reading a file or web address.
using ObvaRo.ObvaRo4.StreamIO.X;

namespace ObvaRo.Util
{
	public static class RRUtil
	{
		/// <summary>
		/// Disconnects and forgets every network device object.
		/// </summary>
		public static void DisposeOfAllRedRats()
		{
			ObvaRoX.DisposeAll();
		}
	}

	public static class IO
	{
		private static readonly HttpClient http = new HttpClient();

		/// <summary>
		/// The lines of an http:// or https:// address, or else of a local file.
		/// </summary>
		public static IEnumerable<string> ReadFileOrUrl(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentException("No file or address was given.", nameof(path));
			}
			if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				string text = http.GetStringAsync(path).GetAwaiter().GetResult();
				return SplitLines(text);
			}
			return File.ReadAllLines(path);
		}

		private static List<string> SplitLines(string text)
		{
			List<string> lines = new List<string>();
			using StringReader reader = new StringReader(text);
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				lines.Add(line);
			}
			return lines;
		}
	}
}
