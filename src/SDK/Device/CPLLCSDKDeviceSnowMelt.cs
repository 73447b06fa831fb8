using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The snow melt as the framework tile: closed is heating and open is off, each with its icon. The
    /// paired snow melt names no state texts, so the tile's own close and open texts name its actions
    /// and events.
    /// </summary>
    public class CPLLCSDKDeviceSnowMelt : CPLLCSDKDevice
    {
        private readonly SOLNOTECSnowMeltDevice snowMelt;

        public CPLLCSDKDeviceSnowMelt(CPLLCSDKPlatformExtension owner, SOLNOTECSnowMeltDevice device) : base(owner, device)
        {
            snowMelt = device;
            Settings.textClose = SOLNOTECNodeS.textClose;
            Settings.textOpen = SOLNOTECNodeS.textOpen;
            Settings.hasClose = Settings.hasOpen = true;
        }

        protected override bool? isOpen() { return !snowMelt.isOn; }

        protected override void open()
        {
            base.open();
            snowMelt.turnOff();
        }

        protected override void close()
        {
            base.close();
            snowMelt.turnOn();
        }
    }
}
