using System;
using System.Reflection;
using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Debug gate for a driver, switched on from driver start or by flag files.
	/// Turning debug on starts the logger.
	/// </summary>
	public class SOLNOTECDebugSwitch : IDisposable
	{
		#region Delegates

		public Action<Boolean> onChanged;

		public Action<String, Exception> onException;

		public Action<String> onConsole;

		#endregion

		#region Private Members - State

		private SOLNOTECLogger logger = new SOLNOTECLogger();

		private Boolean debugOn = false;

		private Assembly sourceAssembly;

		private String moduleName;

		private String version = @"5.2.0.0";

		// Whether debug is on from driver start, so the flags need not be on disc.
		private Boolean debugAtStart = false;

		#endregion

		#region Private Members - Flag watchers

		private SOLNOTECFileFlag debugWatcher;

		private SOLNOTECFileFlag loggingWatcher;

		#endregion

		#region Constructor

		/// <summary>
		/// Creates the gate and the logger, not yet running.
		/// </summary>
		public SOLNOTECDebugSwitch(Assembly assembly, String module, Boolean atStart)
		{
			sourceAssembly = assembly;
			moduleName = module;

			debugAtStart = atStart;
			isOn = atStart;
			if (isOn)
				StartLogger();
		}

		#endregion

		#region Properties

		/// <summary>
		/// The logger this gate drives.
		/// </summary>
		public SOLNOTECLogger Logger
		{
			get
			{
				return logger;
			}
		}

		public Boolean isOn
		{
			get
			{
				return debugOn;
			}
			private set
			{
				debugOn = value;
			}
		}

		public String driverVersion
		{
			get
			{
				return version;
			}
			private set
			{
				version = value;
			}
		}

		#endregion

		#region Methods - Start and restart

		public void Dispose()
		{
			onConsole?.Invoke(@"Dispose");

			// Watchers first - no change fires into a stopped logger.
			debugWatcher?.Dispose();
			loggingWatcher?.Dispose();
			Logger?.Stop();
		}

		/// <summary>
		/// Reads the driver version and builds the flag watchers.
		/// </summary>
		public void Start()
		{
			String lModule = sourceAssembly.GetName().Name;

			driverVersion = SOLNOTECLicenseFiles.driverVersion(sourceAssembly);
			if (driverVersion == String.Empty)
				driverVersion = @"5.2.0.0";

			onConsole?.Invoke($"Start {lModule}");

			if (debugAtStart)
				CrestronConsole.PrintLine($"{moduleName} {driverVersion} debug on from driver start");

			SOLNOTECFileFlag[] lWatchers = new SOLNOTECFileFlag[]
			{
				debugWatcher = new SOLNOTECFileFlag(SOLNOTECFileFlag.defaultFolder, lModule),
				loggingWatcher = new SOLNOTECFileFlag(SOLNOTECFileFlag.defaultFolder, SOLNOTECFileFlag.loggingFlag)
			};
			foreach (SOLNOTECFileFlag lWatcher in lWatchers)
			{
				lWatcher.onException = this.OnFlagException;
				lWatcher.onChanged = this.OnFlagChanged;
				lWatcher.Start();
			}
		}

		/// <summary>
		/// Logs a message through the logger.
		/// </summary>
		public void Log(String message)
		{
			Logger.Log(message);
		}

		#endregion

		#region Methods - Response

		private void Evaluate()
		{
			onConsole?.Invoke(@"Evaluate");
			Boolean lDesired = debugAtStart || (debugWatcher?.isSet ?? false) || (loggingWatcher?.isSet ?? false);

			if (lDesired == isOn)
				return;

			CrestronConsole.PrintLine($"{moduleName} {driverVersion} debug {((lDesired) ? "on" : "off")}");
			isOn = lDesired;
			if (lDesired)
				StartLogger();
			else
				Logger.Stop();

			onChanged?.Invoke(lDesired);
		}

		private void StartLogger()
		{
			// Starts, and points a logger without a display at the console.
			Logger.Start();
			if (Logger.displayMessage == null)
				Logger.displayMessage = DisplayMessage;
		}

		#endregion

		#region Handlers - Events

		private void OnFlagException(String source, Exception ex)
		{
			onException?.Invoke(source, ex);
		}

		private void OnFlagChanged(Boolean value)
		{
			Evaluate();
		}

		private void DisplayMessage(String message)
		{
			CrestronConsole.PrintLine($"{moduleName} {message}");
		}

		#endregion
	}
}
