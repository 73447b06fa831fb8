using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A tri-state device on a framework tile: open and closed as on every tile, the busy text while it
    /// moves, the stop state, and open, close and stop actions that reach the device.
    /// </summary>
    public class CPLLCSDKDeviceTriState : CPLLCSDKDevice
    {
        private readonly SOLNOTECTriStateDevice triState;

        public CPLLCSDKDeviceTriState(CPLLCSDKPlatformExtension owner, SOLNOTECTriStateDevice device) : base(owner, device)
        {
            triState = device;
        }

        protected override bool? isOpen()
        {
            if (triState.state == SOLNOTECTriState.Open) return true;
            if (triState.state == SOLNOTECTriState.Closed) return false;
            return null;
        }

        protected override void open() { base.open(); triState.open(); }
        protected override void close() { base.close(); triState.close(); }
        protected override void stop() { base.stop(); triState.stop(); }

        /// <summary>
        /// A tri-state device is driven from its tile whatever hasActions says: open, close, and stop
        /// when the device has one and the installer kept it.
        /// </summary>
        public override void establishActions()
        {
            if (Settings.hasOpen) owner.CommandHandlers[Settings.textOpen] = a => open();
            if (Settings.hasClose) owner.CommandHandlers[Settings.textClose] = a => close();
            if (Settings.promptStop && form.getBool(stopField)) owner.CommandHandlers[Settings.textStop] = a => stop();
        }

        public override void updateUI()
        {
            base.updateUI();
            string busy = triState.state == SOLNOTECTriState.Opening ? Settings.uiOpening : triState.state == SOLNOTECTriState.Closing ? Settings.uiClosing : null;
            if (busy != null)
            {
                owner.SetPropertyValue("state", busy);
                owner.SetPropertyValue("ui", busy);
            }
            else if (triState.state == SOLNOTECTriState.Stopped)
            {
                owner.SetPropertyValue("state", Settings.textStop);
                owner.SetPropertyValue("icon", Settings.iconStop);
                owner.SetPropertyValue("ui", Settings.uiStop);
            }
        }
    }
}
