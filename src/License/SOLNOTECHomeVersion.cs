using System;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Reports the control system's firmware, version-parsed from the console output.
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		#region Delegates

		public static Action<String> onConsole;

		public static Action<String, Exception> onException;

		#endregion

		#region Private Members

		private static Int32 firmwareMajor;

		private static Int32 firmwareMinor;

		private static Int32 attempts;

		private static Int32 lastAttempt;

		private static readonly Object padlock = new Object();

		private static String firmware = String.Empty;

		#endregion

		#region Methods

		/// <summary>
		/// "4.09.0014.13873", or empty when not known.
		/// </summary>
		public static String version()
		{
			onConsole?.Invoke(@"version");

			lock (padlock)
			{
				Read();
				return firmware;
			}
		}

		/// <summary>
		/// Whether the firmware is at least the given version, or the given default when not known.
		/// </summary>
		public static Boolean atLeast(Int32 major, Int32 minor, Boolean unknown = false)
		{
			onConsole?.Invoke($@"atLeast {major}.{minor}");

			lock (padlock)
			{
				Read();
				if (firmware == String.Empty)
					return unknown;
				return (firmwareMajor > major) || ((firmwareMajor == major) && (firmwareMinor >= minor));
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Reads the firmware version from the console. Retried freely for the first three
		/// attempts, then at most once a minute, and never cached off unmatched output.
		/// </summary>
		private static void Read()
		{
			if (firmware != String.Empty)
				return;
			if (attempts >= 3 && (Environment.TickCount - lastAttempt) < 60000)
				return;

			attempts++;
			lastAttempt = System.Environment.TickCount;
			onConsole?.Invoke($"SW4 read, attempt {attempts}");

			try
			{
				String lOutput = String.Empty;
				Boolean bOk = CrestronConsole.SendControlSystemCommand(@"SW4", ref lOutput);
				System.Text.RegularExpressions.Match lMatch = ParseVersion(lOutput);
				onConsole?.Invoke($"SW4 found={bOk} matched={lMatch.Success}");
				if (lMatch.Success == false)
					return;

				firmwareMajor = Int32.Parse(lMatch.Groups[2].Value);
				firmwareMinor = Int32.Parse(lMatch.Groups[3].Value);
				firmware = lMatch.Groups[1].Value;
			}
			catch (Exception ex)
			{
				onException?.Invoke(@"Read", ex);
			}
		}

		/// <summary>
		/// Tries the sw4 form first, which keeps the whole version string, then sw.
		/// </summary>
		private static System.Text.RegularExpressions.Match ParseVersion(string response)
		{
			onConsole?.Invoke(@"ParseVersion");

			System.Text.RegularExpressions.Match lMatch = System.Text.RegularExpressions.Match.Empty;
			foreach (string lPrefix in new string[] { @"sw4", "sw" })
			{
				lMatch = System.Text.RegularExpressions.Regex.Match(response ?? String.Empty, System.Text.RegularExpressions.Regex.Escape(lPrefix) + @"_version=v((\d+)\.(\d+)\.\d+\.\d+)");
				if (lMatch.Success)
					break;
			}
			return lMatch;
		}

		#endregion
	}
}
