using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The shower as the framework tile: closed is running and open is off, with the water temperature
    /// in the installer's scale (Settings.tempScale). The paired shower names no state texts, so the
    /// tile's own close and open texts name its actions and events.
    /// </summary>
    public class CPLLCSDKDeviceShower : CPLLCSDKDevice
    {
        private readonly SOLNOTECShowerDevice shower;

        public CPLLCSDKDeviceShower(CPLLCSDKPlatformExtension owner, SOLNOTECShowerDevice device) : base(owner, device)
        {
            shower = device;
            Settings.textClose = SOLNOTECNodeS.textClose;
            Settings.textOpen = SOLNOTECNodeS.textOpen;
            Settings.hasClose = Settings.hasOpen = true;
        }

        protected override bool? isOpen() { return !shower.isOn; }

        protected override void open()
        {
            base.open();
            shower.turnOff();
        }

        protected override void close()
        {
            base.close();
            shower.turnOn();
        }

        public override void updateUI()
        {
            base.updateUI();
            owner.SetPropertyValue("scale", Settings.tempScale);
            owner.SetPropertyValue("temperature", Settings.tempScale == "C" ? shower.temperature : shower.temperature * 9 / 5 + 32);
        }
    }
}
