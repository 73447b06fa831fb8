/*
 * Exposes one HVAC device to the host as a single entity. establishProperties adds the device's
 * identity to the base properties, and establishActions maps named host commands onto the device's
 * send, set and sync methods. updateUI pushes the current readings, the mode choices and the three
 * setpoint ranges as properties.
 */
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The HVAC entity the host sees: readings, mode, fan mode and setpoints with their ranges, and the
    /// commands that reach the HVAC device.
    /// </summary>
    public class CPLLCSDKDeviceHVAC : CPLLCSDKDevice
    {
        public const string setMode = "setMode", setFanMode = "setFanMode", setHeat = "setHeatSetPoint", setCool = "setCoolSetPoint",
            setAuto = "setAutoSetPoint", syncCommand = "sync";

        private readonly CPLLCHVACDevice hvac;

        public CPLLCSDKDeviceHVAC(CPLLCSDKPlatformExtension owner, CPLLCHVACDevice device) : base(owner, device)
        {
            hvac = device;
        }

        public override void establishProperties()
        {
            // The base class's properties come first; the device's identity fields are added on
            // top.
            base.establishProperties();
            owner.SetPropertyValue("manufacturer", hvac.Manufacturer);
            owner.SetPropertyValue("model", hvac.Model);
            owner.SetPropertyValue("firmware", hvac.FirmwareVersion);
            owner.SetPropertyValue("serialNumber", hvac.SerialNumber);
        }

        /// <summary>The commands send mode, fan mode and setpoints; a command without a value is ignored.</summary>
        public override void establishActions()
        {
            owner.CommandHandlers[setMode] = a => withText(a, hvac.sendModeCommand);
            owner.CommandHandlers[setFanMode] = a => withText(a, hvac.sendFanCommand);
            owner.CommandHandlers[setHeat] = a => withNumber(a, hvac.setHeatTemp);
            owner.CommandHandlers[setCool] = a => withNumber(a, hvac.setCoolTemp);
            owner.CommandHandlers[setAuto] = a => withNumber(a, hvac.setAutoTemp);
            // Sync is registered only for devices that report hasSync, so other devices have no
            // handler for it.
            if (hvac.hasSync) owner.CommandHandlers[syncCommand] = a => hvac.sync();
        }

        public override void updateUI()
        {
            owner.SetPropertyValue("name", hvac.Name);
            owner.SetPropertyValue("online", hvac.isAvailable);
            // Only the scale label is chosen here; temperatures and setpoints are sent as the
            // device holds them, without conversion.
            owner.SetPropertyValue("scale", hvac.isCentigrade ? "C" : "F");
            owner.SetPropertyValue("isOn", hvac.isOn);
            owner.SetPropertyValue("mode", hvac.currentMode);
            // Only the keys of the mode maps are sent as the choices, so modes keyed "heat" and
            // "cool" show as ["heat", "cool"].
            owner.SetPropertyValue("modes", hvac.modes.Keys.ToArray());
            owner.SetPropertyValue("fanMode", hvac.currentFanMode);
            owner.SetPropertyValue("fanModes", hvac.fanModes.Keys.ToArray());
            // Temperature and humidity are set only when the device reports them, so a device
            // without these sensors leaves the properties unset instead of showing a default.
            if (hvac.hasCurrentTemp) owner.SetPropertyValue("temperature", hvac.currentTemp);
            if (hvac.hasHumidity) owner.SetPropertyValue("humidity", hvac.humidity);
            owner.SetPropertyValue("heatSetPoint", hvac.heat.value);
            // Each range is sent as [min, max, step], so a heat setpoint of 10 to 30 in steps of
            // 0.5 becomes [10, 30, 0.5].
            owner.SetPropertyValue("heatRange", new[] { hvac.heat.min, hvac.heat.max, hvac.heat.step });
            owner.SetPropertyValue("coolSetPoint", hvac.cool.value);
            owner.SetPropertyValue("coolRange", new[] { hvac.cool.min, hvac.cool.max, hvac.cool.step });
            owner.SetPropertyValue("autoSetPoint", hvac.auto.value);
            owner.SetPropertyValue("autoRange", new[] { hvac.auto.min, hvac.auto.max, hvac.auto.step });
        }
    }
}
