using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The fan as the host's native fan, without the framework's tile: the host's on, off and speed
    /// commands go to the fan, and Update shows its state. The paired fan calls Update only while
    /// licensed; licenseStateChanged shows the licence state.
    /// </summary>
    public class CPLLCSDKDeviceFanModel : CPLLCSDKDevice
    {
        public const string onCommand = "on", offCommand = "off", setSpeed = "setSpeed", licensed = "licensed";

        private readonly SOLNOTECFanDevice fan;

        public CPLLCSDKDeviceFanModel(CPLLCSDKPlatformExtension owner, SOLNOTECFanDevice device) : base(owner, device)
        {
            fan = device;
        }

        /// <summary>The commands reach the fan; setSpeed only when it offers speeds.</summary>
        public override void handleInitialization()
        {
            onConsole?.Invoke($"{fan.Name} handleInitialization;{fan.speeds}");
            owner.CommandHandlers[onCommand] = a => fan.turnOn();
            owner.CommandHandlers[offCommand] = a => fan.turnOff();
            if (fan.speeds > 0) owner.CommandHandlers[setSpeed] = a => withNumber(a, number => fan.setSpeed((int)number));
        }

        /// <summary>Shows the fan's state.</summary>
        public void Update()
        {
            owner.SetPropertyValue("name", fan.Name);
            owner.SetPropertyValue("online", fan.isAvailable);
            owner.SetPropertyValue("isOn", fan.isOn);
            if (fan.speeds <= 0) return;
            owner.SetPropertyValue("speed", fan.speed);
            owner.SetPropertyValue("speeds", fan.speeds);
        }

        public void licenseStateChanged(bool isLicensed)
        {
            onConsole?.Invoke($"{fan.Name} licenseStateChanged;{isLicensed}");
            owner.SetPropertyValue(licensed, isLicensed);
        }
    }
}
