using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The relay entity the host sees: the relay's state as closed (on) or open (off), and the open
    /// and close actions that switch it. A tile click toggles it when the installer allows clicks;
    /// feedback-only tiles (eatClick) swallow the click.
    /// </summary>
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        private readonly SOLNOTECRelayDevice relay;

        public CPLLCSDKDeviceRelay(CPLLCSDKPlatformExtension owner, SOLNOTECRelayDevice device) : base(owner, device)
        {
            relay = device;
        }

        protected override bool? isOpen() { return !relay.isOn; }

        protected override void open()
        {
            base.open();
            relay.open();
        }

        protected override void close()
        {
            base.close();
            relay.close();
        }

        public override void establishActions()
        {
            base.establishActions();
            if (Settings.eatClick)
                owner.CommandHandlers[click] = a => onConsole?.Invoke($"{relay.Name} click eaten");
            else if (Settings.hasActions && Settings.promptClick && form.getBool(click))
                owner.CommandHandlers[click] = a => { if (relay.isOn) open(); else close(); };
        }
    }
}
