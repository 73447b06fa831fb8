using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A native light the host sees: on, and level, colour and colour temperature as the light offers
    /// them, with the commands that reach the light; LIGHT_LICENSED shows the licence state.
    /// </summary>
    public class CPLLCSDKDeviceLight : CPLLCSDKDevice
    {
        public const string licensed = "LIGHT_LICENSED", on = "on", level = "level", color = "color", cct = "cct",
            setOn = "setOn", setLevel = "setLevel", setColor = "setColor", setCCT = "setCCT";

        private readonly SOLNOTECLightDevice light;

        public CPLLCSDKDeviceLight(CPLLCSDKPlatformExtension owner, SOLNOTECLightDevice device) : base(owner, device)
        {
            light = device;
            owner.Properties[licensed] = new SOLNOTECProperty<bool>(owner, licensed, owner.isLicensed);
        }

        /// <summary>The commands the light offers; a command without a value is ignored.</summary>
        public override void handleInitialization()
        {
            onConsole?.Invoke($"{light.Name} handleInitialization");
            owner.CommandHandlers[setOn] = a => withText(a, v => light.setOn(string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)));
            if (light.isDimmable) owner.CommandHandlers[setLevel] = a => withText(a, v => light.setLevel(toInt(v)));
            if (light.isColor) owner.CommandHandlers[setColor] = a => withText(a, light.setColor);
            if (light.isCCT) owner.CommandHandlers[setCCT] = a => withText(a, v => light.setCCT(toInt(v)));
            base.handleInitialization();
        }

        private static int toInt(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? (int)number : 0;
        }

        /// <summary>Shows the light's state.</summary>
        public void Update()
        {
            updateUI();
        }

        public override void updateUI()
        {
            owner.SetPropertyValue("online", light.isAvailable);
            owner.SetPropertyValue(on, light.isOn);
            if (light.isDimmable) owner.SetPropertyValue(level, light.level);
            if (light.isColor) owner.SetPropertyValue(color, light.color);
            if (light.isCCT) owner.SetPropertyValue(cct, light.cct);
        }
    }
}
