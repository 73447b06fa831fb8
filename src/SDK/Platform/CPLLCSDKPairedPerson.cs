/*
 * Presents a relay device as a presence sensor: a screen-only display with feedback-only states,
 * events but no actions, and clicks consumed. The close state is shown as present and the open
 * state as absent. Configuration follows the same steps as the other paired devices. The attribute-request
 * step is skipped; once a base pass leaves eDict empty, the SDK relay is set up and pushed, the
 * definition is re-raised, and the device may poll once.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedPerson : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice _relayDevice;
        private CPLLCSDKDeviceRelay _sdkRelay;
        public CPLLCSDKPairedPerson(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            relayDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeSdk;
            _module = nameof(CPLLCSDKPairedPerson);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = "ScreenOnly";
            Settings.hasAuto = false;
            // Feedback cover type with empty uiClose and uiOpen: each state has a feedback value
            // but no action label.
            Settings.coverType = CoverType.feedback;
            Settings.uiTitle = "presence";
            Settings.iconClose = "present";
            Settings.textClose = "<2 SssPeople SssPresent SssPersonPresent>";
            Settings.uiClose = string.Empty;
            Settings.uiCloseFeedback = "person";
            Settings.iconOpen = "absent";
            Settings.textOpen = "<2 SssSoleNo SssAbsent SssNoPersonPresent>";
            Settings.uiOpen = string.Empty;
            Settings.uiOpenFeedback = "noperson";
            // Of the prompts, only screen, fields and icons are offered; click, pin, auto, auto
            // seconds, feedback, tile-only and polling stay off.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = true;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = SOLNOTECNodeS.textOpen;
            Settings.hasEvents = true;
            Settings.hasActions = false;
            Settings.hasFeedbackActions = false;
            Settings.eatClick = true;

            sdkRelay(new CPLLCSDKDeviceRelay(Base, relayDevice()));
            // ApplyConfigurationItems is registered as the attribute callback before properties
            // are set up.
            sdkRelay().establishAttributes(ApplyConfigurationItems);
            sdkRelay().establishProperties();
        }
        private SOLNOTECRelayDevice relayDevice() { return _relayDevice; }
        private void relayDevice(SOLNOTECRelayDevice value) { _relayDevice = value; }
        private CPLLCSDKDeviceRelay sdkRelay() { return _sdkRelay; }
        private void sdkRelay(CPLLCSDKDeviceRelay value) { _sdkRelay = value; }

        public override string ToString()
        {
            return $"{nameof(CPLLCSDKPairedPerson)}[{relayDevice().Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedPerson)}[{relayDevice().Name}].{nameof(updateDevice)}");
            // The cast throws InvalidCastException for a non-relay device; the SDK relay is not
            // rebuilt.
            relayDevice((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedPerson)}.Link[{relayDevice().Name}];isTesting[{isTesting}]");
            // _name is taken from the current device, so it follows updateDevice only after the
            // next Link.
            _name =relayDevice().Name;
            sdkRelay().onConsole = toConsole;
            sdkRelay().onException = onException;
            sdkRelay().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedPerson)}.{nameof(ApplyConfigurationItems)}[{relayDevice().Name}];{action};{stepId}");
            // The attribute-request step returns null and runs nothing else.
            if (stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                sdkRelay().RetrieveAttributes();
                sdkRelay().establishActions();
                sdkRelay().establishEvents();
                sdkRelay().handleInitialization();
                // The relay is pushed once right after initialization and before the definition
                // changed event.
                sdkRelay().update();
                RaiseDefinitionChangedEvent();
                onEnd();
                // This poll depends on the device's hasPolling, not on promptPolling, which is
                // always false here.
                if (relayDevice().hasPolling)
                    relayDevice().pollingUpdate();
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkRelay().update();
        }
        public override void onInitialize()
        {
            sdkRelay().updateUIInitialize();
        }
        public override void onUpdate()
        {
            sdkRelay().updateUI();
        }

        private void disposeSdk()
        {
            // Disposes the only SDK object this class creates.
            sdkRelay()?.Dispose();
        }
    }
}
