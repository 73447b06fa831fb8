using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A cover as the host's native shade: its state (and position when hasPosition), and the host's
    /// open, close, stop (and position) commands sent to the cover. Update shows changes only while
    /// the paired device is licensed.
    /// </summary>
    public class CPLLCSDKDeviceShade : CPLLCSDKDevice
    {
        public const string openCommand = "open", closeCommand = "close", stopCommand = "stop", setPosition = "setPosition";

        private readonly SOLNOTECCoverDevice cover;

        public CPLLCSDKDeviceShade(CPLLCSDKPlatformExtension owner, SOLNOTECCoverDevice device) : base(owner, device)
        {
            cover = device;
        }

        /// <summary>True when the host shows and sets the cover's position.</summary>
        public bool hasPosition { get; set; }

        /// <summary>The commands reach the cover; the state shows once.</summary>
        public override void handleInitialization()
        {
            onConsole?.Invoke($"{cover.Name} handleInitialization;{hasPosition}");
            owner.CommandHandlers[openCommand] = a => cover.open();
            owner.CommandHandlers[closeCommand] = a => cover.close();
            if (cover.hasStop) owner.CommandHandlers[stopCommand] = a => cover.stop();
            if (hasPosition) owner.CommandHandlers[setPosition] = a => withNumber(a, number => cover.setPosition((int)number));
            show();
        }

        private void show()
        {
            owner.SetPropertyValue("name", cover.Name);
            owner.SetPropertyValue("online", cover.isAvailable);
            owner.SetPropertyValue("state", cover.state.ToString());
            if (hasPosition) owner.SetPropertyValue("position", cover.position);
        }

        /// <summary>Shows the cover's state; nothing while unlicensed.</summary>
        public void Update()
        {
            if (!owner.isLicensed) return;
            show();
        }

        public void licenseStateChanged(bool licensed)
        {
            onConsole?.Invoke($"{cover.Name} licenseStateChanged;{licensed}");
            Update();
        }
    }
}
