/*
 * Ties a relay-list device to the platform. Relays and display names are kept in index-keyed maps,
 * and every change is also pushed to the SDK list device, which handles linking, state updates and
 * UI refreshes. Configuration arrives in steps. Once a base pass leaves eDict empty, the SDK
 * device is set up in a fixed order and onApplied fires. transferData snapshots both maps and the
 * settings and replays them into another instance through its public setters.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedListRelays : CPLLCSDKPlatformExtension
    {
        private SOLNOTECBaseDevice _pairedDevice;
        private CPLLCSDKDeviceListRelays _sdkDevice;
        /// <summary>
        /// Called with this instance at the end of the final configuration branch; transferData
        /// hands the same callback to the target.
        /// </summary>
        public Action<CPLLCSDKPairedListRelays> onApplied;
        /// <summary>
        /// Relays by slot index; this dictionary is also the lock object for _deviceNames.
        /// </summary>
        private readonly Dictionary<int, SOLNOTECRelayDevice> _relays;
        private readonly Dictionary<int, string> _deviceNames;
        public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            pairedDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeSdk;
            _module = nameof(CPLLCSDKPairedListRelays);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            _relays = new Dictionary<int, SOLNOTECRelayDevice>();
            _deviceNames = new Dictionary<int, string>();
            Settings.ui = SOLNOTECSettings.defScreen;
            Settings.coverType = CoverType.open;
            Settings.uiTitle = SOLNOTECNodeS.statOpening;
            Settings.isDevice = true;
            Settings.iconClose = SOLNOTECNodeS.statClose;
            Settings.textClose = SOLNOTECNodeS.textClose;
            Settings.iconOpen = SOLNOTECNodeS.statOpen;
            Settings.textOpen = SOLNOTECNodeS.textOpen;
            Settings.promptScreen = true;
            Settings.promptPin = true;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.hasActions = true;
            Settings.hasEvents = false;

            sdkDevice(new CPLLCSDKDeviceListRelays(Base, pairedDevice()));
            sdkDevice().establishAttributes(ApplyConfigurationItems);
            sdkDevice().establishProperties();
        }
        private SOLNOTECBaseDevice pairedDevice() { return _pairedDevice; }
        private void pairedDevice(SOLNOTECBaseDevice value) { _pairedDevice = value; }
        private CPLLCSDKDeviceListRelays sdkDevice() { return _sdkDevice; }
        private void sdkDevice(CPLLCSDKDeviceListRelays value) { _sdkDevice = value; }

        public override String ToString()
        {
            return "CPLLCSDKListRelays[" + pairedDevice().Name;
        }
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The log shows the previous device's name because it runs before the swap; the SDK
            // device is not told about the new device.
            onConsole?.Invoke("CPLLCSDKListRelays[" + pairedDevice().Name + "].updateDevice");
            pairedDevice(device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedListRelays)}.Link[{pairedDevice().Name}];isTesting[{isTesting}]");
            // _name is copied here, so a later updateDevice changes it only after Link runs again.
            _name = pairedDevice().Name;
            sdkDevice().onConsole = toConsole;
            sdkDevice().onException = onException;
            sdkDevice().Link();
        }

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedListRelays)}.setRelay[{pairedDevice().Name}];{index},{relay?.Name}");
            // Setting an index again overwrites it; the local copy exists so transferData can
            // replay it.
            lock (_relays) _relays[index] = relay;
            sdkDevice().setRelay(index, relay);
        }

        private void transferData(CPLLCSDKPairedListRelays target)
        {
            onConsole?.Invoke("CPLLCSDKListRelays[" + pairedDevice().Name + "].transferData");
            List<KeyValuePair<int, SOLNOTECRelayDevice>> relays;
            List<KeyValuePair<int, string>> names;
            // Both maps are copied under one lock and replayed after it is released, so the
            // target's setters, which take the target's lock and call its SDK device, never run
            // while this lock is held.
            lock (_relays)
            {
                relays = new List<KeyValuePair<int, SOLNOTECRelayDevice>>(_relays);
                names = new List<KeyValuePair<int, string>>(_deviceNames);
            }

            target.onApplied = onApplied;
            target.Settings.uiTitle = Settings.uiTitle;
            target.Settings.eventItem   = Settings.eventItem;
            target.Settings.iconClose   = Settings.iconClose;
            target.Settings.isDevice    = Settings.isDevice;
            target.Settings.hasEvents   = Settings.hasEvents;
            // Relays are replayed before names, and each call also reaches the target's SDK
            // device.
            foreach (var i in relays)
                target.setRelay(i.Key, i.Value);
            foreach (var i in names)
                target.setDeviceName(i.Key, i.Value);
        }
        public bool setDeviceName(int index, String name)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedListRelays)}.setDeviceName[{pairedDevice().Name}];{index},{name}");
            lock (_relays) _deviceNames[index] = name;
            // The name is stored locally even when the SDK device returns false.
            return sdkDevice().setDeviceName(index, name);
        }

        public void refreshNames()
        {
            onConsole?.Invoke("CPLLCSDKListRelays[" + pairedDevice().Name + "].refreshNames");
            sdkDevice().refreshNames();
            RaiseDefinitionChangedEvent();
        }

        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction               action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedListRelays)}.{nameof(ApplyConfigurationItems)}[{pairedDevice().Name}];{action};{stepId}");
            // The attribute-request step returns null without running the base pass.
            if (stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                // Attributes are read before actions and events are built, the definition is
                // re-raised after initialization, and onApplied runs last so its callback sees the
                // finished setup.
                sdkDevice().RetrieveAttributes();
                sdkDevice().establishActions();
                sdkDevice().establishEvents();
                sdkDevice().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                onApplied?.Invoke(this);
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            sdkDevice().update();
        }

        public override void onInitialize()
        {
            sdkDevice().updateUIInitialize();
        }
        public override void onUpdate()
        {
            sdkDevice().updateUI();
        }

        private void disposeSdk()
        {
            sdkDevice()?.Dispose();
        }

    }
}
