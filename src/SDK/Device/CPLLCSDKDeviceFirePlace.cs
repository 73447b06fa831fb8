using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The fireplace as the framework tile: closed is burning and open is off, so the default auto
    /// action (OPEN) puts it out after the configured minutes and seconds. The close and open actions
    /// light it and put it out.
    /// </summary>
    public class CPLLCSDKDeviceFirePlace : CPLLCSDKDevice
    {
        private readonly SOLNOTECFirePlaceDevice firePlace;

        public CPLLCSDKDeviceFirePlace(CPLLCSDKPlatformExtension owner, SOLNOTECFirePlaceDevice device) : base(owner, device)
        {
            firePlace = device;
        }

        protected override bool? isOpen() { return !firePlace.isOn; }

        protected override void open()
        {
            base.open();
            firePlace.turnOff();
        }

        protected override void close()
        {
            base.close();
            firePlace.turnOn();
        }
    }
}
