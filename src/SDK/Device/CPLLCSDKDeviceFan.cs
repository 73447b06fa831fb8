using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The fan as the framework tile: closed is on and open is off, as a contact that closes to run it,
    /// so the default auto action (OPEN) turns the fan off after the configured time. The close and open
    /// actions switch the fan on and off.
    /// </summary>
    public class CPLLCSDKDeviceFan : CPLLCSDKDevice
    {
        private readonly SOLNOTECFanDevice fan;

        public CPLLCSDKDeviceFan(CPLLCSDKPlatformExtension owner, SOLNOTECFanDevice device) : base(owner, device)
        {
            fan = device;
        }

        protected override bool? isOpen() { return !fan.isOn; }

        protected override void open()
        {
            base.open();
            fan.turnOff();
        }

        protected override void close()
        {
            base.close();
            fan.turnOn();
        }
    }
}
