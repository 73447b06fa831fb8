/*
 * Presents a relay device as an outlet with open and close states. The constructor fills the
 * display and prompt settings and builds the SDK relay. When owner.relaysAsLights() is true, it also hooks
 * addLightAttributes and creates a Polling helper. After a configuration pass that leaves eDict
 * empty, the relay is set up and pushed once, and the helper receives the stateId value if one
 * arrived. Update, Link and dispose all drive the relay and, when present, the helper.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Configuration;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedOutlet : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice _relayDevice;
        /// <summary>
        /// Non-null only when owner.relaysAsLights() returned true during construction; every use checks for
        /// null.
        /// </summary>
        private Polling _polling;
        private CPLLCSDKDeviceRelay _sdkRelay;
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            relayDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeSdk;
            _module = nameof(CPLLCSDKPairedOutlet);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Outlet;
            Settings.ui = SOLNOTECSettings.defScreen;
            Settings.coverType = CoverType.open;
            Settings.uiTitle = SOLNOTECNodeS.statOpening;
            Settings.isDevice = true;
            Settings.iconClose = SOLNOTECNodeS.statClose;
            Settings.textClose = SOLNOTECNodeS.textClose;
            Settings.uiClose = SOLNOTECNodeS.actClose;
            Settings.uiCloseFeedback = SOLNOTECNodeS.actClose;
            Settings.hasClose = true;
            Settings.iconOpen = SOLNOTECNodeS.statOpen;
            Settings.textOpen = SOLNOTECNodeS.textOpen;
            Settings.uiOpen = SOLNOTECNodeS.actOpen;
            Settings.uiOpenFeedback = SOLNOTECNodeS.actOpen;
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // The polling prompt appears only when the device itself supports polling.
            Settings.promptPolling = relayDevice().hasPolling;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = SOLNOTECNodeS.textOpen;
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            sdkRelay(new CPLLCSDKDeviceRelay(Base, relayDevice()));
            // The hook is assigned before establishAttributes runs, so it is in place for that
            // call.
            if (owner.relaysAsLights())
                sdkRelay().addAttributes = addLightAttributes;
            sdkRelay().establishAttributes(ApplyConfigurationItems);
            sdkRelay().establishProperties();
            // Built from this extension and the same device the SDK relay wraps.
            if (owner.relaysAsLights())
                _polling = new Polling(this, device);
        }
        private SOLNOTECRelayDevice relayDevice() { return _relayDevice; }
        private void relayDevice(SOLNOTECRelayDevice value) { _relayDevice = value; }
        private CPLLCSDKDeviceRelay sdkRelay() { return _sdkRelay; }
        private void sdkRelay(CPLLCSDKDeviceRelay value) { _sdkRelay = value; }

        public override string ToString()
        {
            return $"{nameof(CPLLCSDKPairedOutlet)}[{relayDevice().Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedOutlet)}[{relayDevice().Name}].{nameof(updateDevice)}");
            // The cast throws InvalidCastException for a non-relay device; neither the SDK relay
            // nor the Polling helper is rebuilt.
            relayDevice((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedOutlet)}.Link[{relayDevice().Name}];isTesting[{isTesting}]");
            _name =relayDevice().Name;
            sdkRelay().onConsole = toConsole;
            sdkRelay().onException = onException;
            sdkRelay().Link();
            // The helper receives the same console and exception handlers as the relay.
            if (_polling != null)
                _polling.Link(toConsole, onException);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedOutlet)}.{nameof(ApplyConfigurationItems)}[{relayDevice().Name}];{action};{stepId}");
            // The attribute-request step returns null without running the base pass.
            if (stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                sdkRelay().RetrieveAttributes();
                sdkRelay().establishActions();
                sdkRelay().establishEvents();
                sdkRelay().handleInitialization();
                // The relay is pushed once right after initialization, before the definition
                // changed event.
                sdkRelay().update();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (relayDevice().hasPolling)
                    relayDevice().pollingUpdate();
                // The helper is called only when it exists and stateId was received in this pass;
                // the flag is read only after that check.
                if (_polling != null && form.wasReceived(SOLNOTECNodeS.stateId))
                    _polling.setAsLight(form.getBool(SOLNOTECNodeS.stateId));
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkRelay().update();
            // The helper is skipped when owner.relaysAsLights() was false at construction.
            _polling?.update();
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
            // Relay first, then helper; both calls tolerate a missing object.
            sdkRelay()?.Dispose();
            _polling?.Dispose();
        }

        private void addLightAttributes()
        {
            // Used as the addAttributes hook only when owner.relaysAsLights() is true.
            form.addAsLight(false);
        }
    }
}
