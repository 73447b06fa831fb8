using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A setpoint with its range and step, in display units.
    /// </summary>
    public class CPLLCSetPoint
    {
        public double min;
        public double max;
        public double step = 1;
        public double value;
    }

    /// <summary>
    /// An HVAC device: its modes, fan modes, setpoints and readings, and the commands the HVAC entity sends.
    /// Drivers override the commands.
    /// </summary>
    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool hasThermostat;
        public bool hasSync;
        public bool useSingleSetPoint;
        public bool isCentigrade;
        public bool hasHumidity;
        public bool hasCurrentTemp;

        /// <summary>Display name to the device's own code.</summary>
        public Dictionary<string, string> modes = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes = new Dictionary<string, string>();

        public CPLLCSetPoint heat = new CPLLCSetPoint();
        public CPLLCSetPoint cool = new CPLLCSetPoint();
        public CPLLCSetPoint auto = new CPLLCSetPoint();

        /// <summary>What the equipment is doing now (heating, cooling, idle ...).</summary>
        public string acMode = string.Empty;
        public string currentMode = string.Empty;
        public string currentFanMode = string.Empty;
        public double currentTemp;
        public double humidity;

        public virtual void sendModeCommand(string mode)
        {
            onConsole?.Invoke($"{Name}.sendModeCommand({mode})");
        }

        public virtual void sendFanCommand(string fanMode)
        {
            onConsole?.Invoke($"{Name}.sendFanCommand({fanMode})");
        }

        public virtual void setHeatTemp(double value)
        {
            onConsole?.Invoke($"{Name}.setHeatTemp({value})");
        }

        public virtual void setCoolTemp(double value)
        {
            onConsole?.Invoke($"{Name}.setCoolTemp({value})");
        }

        public virtual void setAutoTemp(double value)
        {
            onConsole?.Invoke($"{Name}.setAutoTemp({value})");
        }
    }
}
