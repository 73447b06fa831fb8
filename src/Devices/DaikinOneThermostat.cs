using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// One Daikin One thermostat.
	/// </summary>
	public class DaikinOneThermostat : CPLLCHVACDevice
	{
		public const string cEmergency = "Emergency Heat";
		public const string cSchedule = "Schedule";

		public const int cModeOff = 0;
		public const int cModeHeat = 1;
		public const int cModeCool = 2;
		public const int cModeAuto = 3;
		public const int cModeEmergency = 4;
		public const int cModeFan = 5;
		public const int cModeDry = 6;

		public const int cStateCooling = 1;
		public const int cStateOvercool = 2;
		public const int cStateHeating = 3;
		public const int cStateFan = 4;
		public const int cStateIdle = 5;
		public const int cStateWaitCool = 6;
		public const int cStateWaitHeat = 7;
		public const int cStateAux = 8;

		private readonly SOLNOTECDaikinOne driver;

		private readonly object padlock = new object();

		private SOLNOTECHttp http;

		private string url = string.Empty;

		private int apiVersionValue;

		private bool initialised;

		private string brand = string.Empty;

		private string type = string.Empty;

		private int apiModeValue;

		private int apiFanValue;

		private double heatApiValue;

		private double coolApiValue;

		private double deltaValue = 2d;

		private int stateValue;

		private bool fanRunningValue;

		private int missedCountValue;

		/// <summary>
		/// Creates the thermostat for a discovered device.
		/// </summary>
		internal DaikinOneThermostat(SOLNOTECDaikinOne driver, string id, string baseURL)
		{
			this.driver = driver;
			ID = id;
			SerialNumber = id;
			Manufacturer = "Daikin One";
			Model = "One+ Thermostat";
			Name = id;

			hasThermostat = true;
			hasSync = true;

			// One has separate HEAT and COOL setpoints.
			useSingleSetPoint = false;

			Bind(baseURL);
		}

		/// <summary>
		/// The api address, normalised to end with a '/'.
		/// </summary>
		public string Url
		{
			get
			{
				return url;
			}
			private set
			{
				url = value;
			}
		}

		public int ApiVersion
		{
			get
			{
				return apiVersionValue;
			}
			private set
			{
				apiVersionValue = value;
			}
		}

		/// <summary>
		/// Daikin or Goodman, as reported on the device record.
		/// </summary>
		public string Brand
		{
			get
			{
				return brand;
			}
			private set
			{
				brand = value;
			}
		}

		public string Type
		{
			get
			{
				return type;
			}
			private set
			{
				type = value;
			}
		}

		public int apiMode
		{
			get
			{
				return apiModeValue;
			}
			private set
			{
				apiModeValue = value;
			}
		}

		public int apiFan
		{
			get
			{
				return apiFanValue;
			}
			private set
			{
				apiFanValue = value;
			}
		}

		public double heatApi
		{
			get
			{
				return heatApiValue;
			}
			private set
			{
				heatApiValue = value;
			}
		}

		public double coolApi
		{
			get
			{
				return coolApiValue;
			}
			private set
			{
				coolApiValue = value;
			}
		}

		public double delta
		{
			get
			{
				return deltaValue;
			}
			private set
			{
				deltaValue = value;
			}
		}

		public int state
		{
			get
			{
				return stateValue;
			}
			private set
			{
				stateValue = value;
			}
		}

		public bool fanRunning
		{
			get
			{
				return fanRunningValue;
			}
			private set
			{
				fanRunningValue = value;
			}
		}

		internal int missedCount
		{
			get
			{
				return missedCountValue;
			}
			set
			{
				missedCountValue = value;
			}
		}

		/// <summary>
		/// Identifies this thermostat in the SDK log.
		/// </summary>
		public override string ToString()
		{
			return $@"{base.ToString()} Name={Name} Mode={apiMode} Heat={heatApi} Cool={coolApi} Fan={apiFan} State={state} FanRunning={fanRunning} Temp={currentTemp} Humidity={humidity} Online={isAvailable}";
		}

		/// <summary>
		/// Binds the thermostat to its api address, and is called again if its address changes.
		/// </summary>
		internal void Bind(string address)
		{
			onConsole?.Invoke($@"{Name} BindDevice: {address}");
			lock (padlock)
			{
				http?.Dispose();

				// Normalised to a trailing slash.
				Url = address.EndsWith(@"/") ? address : address + @"/";
				http = new SOLNOTECHttp(false, true)
				{
					onConsole = onConsole,
					onException = onException
				};

				http.Link(Url, 5, @"device");
				if (Uri.TryCreate(Url, UriKind.Absolute, out Uri uri))
				{
					Address = uri.IsDefaultPort ? uri.Host : $@"{uri.Host}:{uri.Port}";
				}
			}
		}

		internal void SetConsole(Action<string> console)
		{
			onConsole = console;
			SOLNOTECHttp solnotecHttp = http;
			if (solnotecHttp != null)
			{
				solnotecHttp.onConsole = console;
			}
		}

		/// <summary>
		/// True when the api address is on the given host (any port).
		/// </summary>
		internal bool MatchesAddress(string host)
		{
			return Uri.TryCreate(Url, UriKind.Absolute, out Uri uri) && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when the api address is the given one, with or without the trailing '/'.
		/// </summary>
		internal bool MatchesURL(string address)
		{
			return SOLNOTECDaikinOne.SameEndpoint(Url, address);
		}

		public override void Dispose()
		{
			Unbind();
			base.Dispose();
		}

		internal void Unbind()
		{
			onConsole?.Invoke($@"{Name} UnbindDevice");
			lock (padlock)
			{
				http?.Dispose();
				http = null;
			}
		}

		/// <summary>
		/// GETs and parses a response object. Returns null on failure.
		/// </summary>
		private JObject ReadObject(string path)
		{
			onConsole?.Invoke($@"{Name} ReadObject {path}");
			SOLNOTECHttp solnotecHttp = http;
			if (solnotecHttp == null)
			{
				return null;
			}

			string text = solnotecHttp.getString(path, 1);
			if (!solnotecHttp.Succeeded || string.IsNullOrEmpty(text))
			{
				return null;
			}

			try
			{
				return JObject.Parse(text);
			}
			catch (Exception ex)
			{
				onConsole?.Invoke($@"{Name} ReadObject {path} parse failed: {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Reads the device record once and the thermostat object.
		/// Returns false when the thermostat could not be read.
		/// </summary>
		internal bool Poll()
		{
			onConsole?.Invoke($@"{Name} Poll");
			try
			{
				lock (padlock)
				{
					if (ApiVersion == 0)
					{
						JObject record = ReadObject(string.Empty);
						if (record == null || record[@"apiVersion"] == null)
						{
							return false;
						}

						ApiVersion = (int)ReadDouble(record, @"apiVersion", 0d);
						Type = ReadString(record, @"type", Type);
						Brand = ReadString(record, @"brand", Brand);
						FirmwareVersion = ReadString(record, @"fwVersion", string.Empty);
						Manufacturer = string.Equals(Brand, @"Goodman", StringComparison.OrdinalIgnoreCase) ? @"Goodman" : @"Daikin One";
						Model = ModelName(ReadString(record, @"model", string.Empty));

						if (ApiVersion == 0)
						{
							return false;
						}
					}

					JObject reading = ReadObject(@"thermostat");
					if (reading == null || IsDealerAssist(reading))
					{
						return false;
					}

					if (!initialised)
					{
						ReadOnce(reading);
					}

					ApplyReading(reading);
					return true;
				}
			}
			catch (Exception ep)
			{
				onException?.Invoke($@"{Name} Poll", ep);
			}

			return false;
		}

		/// <summary>
		/// Tidies the model number reported on the device record for display.
		/// </summary>
		private static string ModelName(string model)
		{
			switch ((model ?? string.Empty).ToLowerInvariant())
			{
			case @"t4h_wall1":
				return @"One+ Thermostat";
			case @"tu_wifi1":
				return @"One Thermostat";
			case "":
				return @"One+ Thermostat";
			default:
				return model;
			}
		}

		private static bool IsDealerAssist(JObject data)
		{
			JToken jToken = data[@"dealerAssist"];
			return jToken != null && jToken.Type == JTokenType.Boolean && (bool)jToken;
		}

		/// <summary>
		/// POSTs attribute writes.
		/// </summary>
		private bool Post(string path, string body)
		{
			onConsole?.Invoke($@"{Name} PostCommand {path} {body}");
			try
			{
				lock (padlock)
				{
					SOLNOTECHttp solnotecHttp = http;
					if (solnotecHttp == null)
					{
						return false;
					}

					string text = solnotecHttp.postString(path, body, null, @"application/json");
					HttpOutcome outcome = solnotecHttp.Outcome;
					if (outcome == HttpOutcome.NoAnswer || outcome == HttpOutcome.Later)
					{
						onConsole?.Invoke($@"{Name} PostCommand {path} no answer {solnotecHttp.Status}");
						return false;
					}

					if (outcome == HttpOutcome.Failed || outcome == HttpOutcome.Refused)
					{
						driver.onError?.Invoke($@"{Name} PostCommand rejected {solnotecHttp.Status} {body}");
						return false;
					}

					if (string.IsNullOrEmpty(text))
					{
						onConsole?.Invoke($@"{Name} PostCommand {path} empty response");
						return false;
					}

					JObject reply = JObject.Parse(text);
					if (IsDealerAssist(reply))
					{
						driver.onError?.Invoke(Name + @" rejected " + ReadString(reply, @"reason", @"protected") + @" " + body);
						return false;
					}

					return true;
				}
			}
			catch (Exception ep)
			{
				onException?.Invoke($@"{Name} PostCommand {path}", ep);
			}

			return false;
		}

		/// <summary>
		/// POSTs to the device record, then pushes the state to the driver.
		/// </summary>
		private void Command(string body)
		{
			Post(@"deviceRecord", body);
			driver.onThermostatUpdate(this);
		}

		/// <summary>
		/// A numeric attribute may arrive as a JSON number or as a string.
		/// </summary>
		private static double ReadDouble(JObject data, string name, double fallback)
		{
			JToken jToken = data[name];
			if (jToken == null || jToken.Type == JTokenType.Null)
			{
				return fallback;
			}

			if (!double.TryParse(jToken.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
			{
				return fallback;
			}

			return result;
		}

		private static string ReadString(JObject data, string name, string fallback)
		{
			JToken jToken = data[name];
			if (jToken != null && jToken.Type != JTokenType.Null)
			{
				return jToken.ToString();
			}

			return fallback;
		}

		private static string Format(double value)
		{
			return Math.Round(value, 1).ToString(@"0.#", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts an api temperature in Celsius to the display unit:
		/// half degrees Celsius or whole degrees Fahrenheit.
		/// </summary>
		internal double Round(double value)
		{
			if (isCentigrade)
			{
				return Math.Round(value * 2d, MidpointRounding.AwayFromZero) / 2d;
			}

			return Math.Round(value * 9d / 5d + 32d, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Converts an api limit in Celsius to the display unit, rounded inward
		/// so it stays within the limit.
		/// </summary>
		internal double RoundLimit(double value, bool heatEnd)
		{
			double scaled = ((!isCentigrade) ? (value * 9d / 5d + 32d) : (value * 2d));
			scaled = ((!heatEnd) ? Math.Ceiling(scaled - 0.0001) : Math.Floor(scaled + 0.0001));
			if (!isCentigrade)
			{
				return scaled;
			}

			return scaled / 2d;
		}

		/// <summary>
		/// Converts a display temperature to Celsius for the api, at 0.1 precision.
		/// </summary>
		internal double ToApi(double value)
		{
			if (isCentigrade)
			{
				return Math.Round(value, 1);
			}

			return Math.Round((value - 32d) * 5d / 9d, 1);
		}

		/// <summary>
		/// Reads the run-once values, which do not change after registration.
		/// </summary>
		private void ReadOnce(JObject data)
		{
			onConsole?.Invoke($@"{Name} ReadThermostat once");
			isCentigrade = ReadDouble(data, @"units", 0d) == 1d;
			hasHumidity = ReadDouble(data, @"humIndoor", 0d) > 0d;

			List<int> list = new List<int>();
			if (data[@"model"] is JArray jArray)
			{
				foreach (JToken item in jArray)
				{
					if (int.TryParse(item.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
					{
						list.Add(result);
					}
				}
			}

			if (list.Count == 0)
			{
				list.AddRange(new int[3] { cModeHeat, cModeCool, cModeAuto });
			}

			// Always present.
			modes.Add(@"Off", cModeOff.ToString());

			foreach (int mode in list.Where((int a) => a >= 0).Distinct().OrderBy((int a) => (a == 4) ? 4 : ((a < 1 || a > 3) ? 5 : a)))
			{
				modes[ModeName(mode)] = mode.ToString();
			}

			fanModes.Add(@"Circulate", @"0");
			fanModes.Add(@"Follow Schedule", @"1");
			fanModes.Add(@"On", @"2");

			initialised = true;
		}

		private static string FindKey(Dictionary<string, string> registry, string value)
		{
			return registry.FirstOrDefault((KeyValuePair<string, string> a) => a.Value == value).Key ?? value;
		}

		internal static string ModeName(int mode)
		{
			switch (mode)
			{
			case cModeOff:
				return @"Off";
			case cModeHeat:
				return @"Heat";
			case cModeCool:
				return @"Cool";
			case cModeAuto:
				return @"Auto";
			case cModeEmergency:
				return @"Emergency Heat";
			case cModeFan:
				return @"Fan";
			case cModeDry:
				return @"Dry";
			default:
				return mode.ToString();
			}
		}

		/// <summary>
		/// Applies a thermostat reading.
		/// </summary>
		private void ApplyReading(JObject data)
		{
			onConsole?.Invoke($@"{Name} applyReading");

			// The thermostat reports its own name, which replaces the current one while it is present.
			string text = ReadString(data, @"name", string.Empty);
			if (text != string.Empty)
			{
				Name = text;
			}

			double step = (isCentigrade ? 0.5 : 1.0);
			heat.min = RoundLimit(ReadDouble(data, @"hspMin", 10d), false);
			heat.max = RoundLimit(ReadDouble(data, @"hspMax", 32d), true);
			heat.step = step;
			cool.min = RoundLimit(ReadDouble(data, @"cspMin", 10d), false);
			cool.max = RoundLimit(ReadDouble(data, @"cspMax", 32d), true);
			cool.step = step;
			auto.min = Math.Min(heat.min, cool.min);
			auto.max = Math.Max(heat.max, cool.max);
			auto.step = step;

			apiMode = (int)ReadDouble(data, "mode", apiMode);
			acMode = apiMode.ToString();
			isOn = apiMode != cModeOff;
			currentMode = ModeName(apiMode);

			hasCurrentTemp = data[@"tempIndoor"] != null;
			if (hasCurrentTemp)
			{
				// Always sent in Celsius.
				double celsius = ReadDouble(data, @"tempIndoor", 0d);
				currentTemp = Math.Round(isCentigrade ? celsius : (celsius * 9d / 5d + 32d), 1);
			}

			if (hasHumidity)
			{
				humidity = ReadDouble(data, @"humIndoor", humidity);
			}

			heatApi = ReadDouble(data, @"hspActive", heatApi);
			coolApi = ReadDouble(data, @"cspActive", coolApi);
			delta = ReadDouble(data, @"deadband", delta);

			heat.value = Round(heatApi);
			cool.value = Round(coolApi);
			switch (apiMode)
			{
			case cModeCool:
				auto.value = cool.value;
				break;
			case cModeAuto:
				auto.value = Round((heatApi + coolApi) / 2d);
				break;
			default:
				auto.value = heat.value;
				break;
			}

			apiFan = (int)ReadDouble(data, @"fan", apiFan);
			currentFanMode = FindKey(fanModes, apiFan.ToString());

			state = (int)ReadDouble(data, @"tstate", state);
			fanRunning = ReadDouble(data, @"fanIsRunning", 0d) == 1d;
		}

		#region ICS Lib Functions

		/// <summary>
		/// Posts the mode.
		/// </summary>
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke($@"{Name} SendModeCommand {mode}");
			if (!modes.TryGetValue(mode ?? string.Empty, out string value))
			{
				return;
			}

			// AUTO sends both setpoints, keeping the cooling setpoint at least the differential above.
			if (value != cModeAuto.ToString())
			{
				Command(@"mode=" + value);
				return;
			}

			double heatValue = heatApi;
			double coolValue = coolApi;
			if (coolValue < heatValue + delta)
			{
				coolValue = heatValue + delta;
			}

			Command(@"mode=" + value + @":hspActive=" + Format(heatValue) + @":cspActive=" + Format(coolValue));
		}

		/// <summary>
		/// Posts the fan mode.
		/// </summary>
		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke($@"{Name} SendFanCommand {command}");
			if (!fanModes.TryGetValue(command ?? string.Empty, out string value))
			{
				return;
			}

			Command(@"fan=" + value);
		}

		private void SetAutoTemps(double heatValue, double coolValue)
		{
			onConsole?.Invoke($@"{Name} SetAutoTemps {heatValue} {coolValue}");

			Command(@"hspActive=" + Format(heatValue) + @":cspActive=" + Format(coolValue));
		}

		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke($@"{Name} SetHeatTemp {temp}");
			double heatValue = ToApi(temp);
			if (apiMode != cModeAuto || coolApi >= heatValue + delta)
			{
				Command(@"hspActive=" + Format(heatValue));
				return;
			}

			// Keeps the cooling setpoint at least the differential above.
			SetAutoTemps(heatValue, heatValue + delta);
		}

		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke($@"{Name} SetCoolTemp {temp}");
			double coolValue = ToApi(temp);
			if (apiMode != cModeAuto || heatApi <= coolValue - delta)
			{
				Command(@"cspActive=" + Format(coolValue));
				return;
			}

			// Keeps the heating setpoint at least the differential below.
			SetAutoTemps(coolValue - delta, coolValue);
		}

		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke($@"{Name} SetAutoTemp {temp} mode {apiMode}");

			switch (apiMode)
			{
			case cModeCool:
				setCoolTemp(temp);
				return;
			case cModeAuto:
			{
				double halfSpread = Math.Max(coolApi - heatApi, delta) / 2d;
				double target = ToApi(temp);
				SetAutoTemps(target - halfSpread, target + halfSpread);
				return;
			}
			default:
				setHeatTemp(temp);
				return;
			}
		}

		/// <summary>
		/// Pushes the cached state to the driver.
		/// </summary>
		public override void sync()
		{
			onConsole?.Invoke($@"{Name} Sync");
			driver.onThermostatUpdate(this);
		}

		#endregion
	}
}
