/*
 * Pairs a lock device with the platform through an SDK lock wrapper. The constructor marks the
 * device as having no stop, turns off the property UI, builds the wrapper and registers
 * ApplyConfigurationItems as its attribute callback; Link then routes logging to the wrapper. When
 * a configuration pass leaves eDict empty, the wrapper builds actions and events and the device
 * may poll once. Trigger fires events by name.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLock : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLockDevice _lockDevice;
        private CPLLCSDKDeviceLock _sdkLock;

        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            lockDevice(device);
            Base = this;
            Entity = this;
            // Cleanup through disposeWrapper ends in disposeSdk, which disposes the SDK lock.
            disposeWrapper = disposeSdk;
            _module = nameof(CPLLCSDKPairedLock);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Lock;
            Settings.hasUi = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            // Set on the device before the SDK lock is built from it.
            lockDevice().hasStop = false;
            removePropertiesUI();

            sdkLock(new CPLLCSDKDeviceLock(Base, lockDevice()));

            sdkLock().establishAttributes(ApplyConfigurationItems);
            sdkLock().establishProperties();
        }
        private SOLNOTECLockDevice lockDevice() { return _lockDevice; }
        private void lockDevice(SOLNOTECLockDevice value) { _lockDevice = value; }
        private CPLLCSDKDeviceLock sdkLock() { return _sdkLock; }
        private void sdkLock(CPLLCSDKDeviceLock value) { _sdkLock = value; }

        public override string ToString()
        {
            return $"{nameof(CPLLCSDKPairedLock)}[{lockDevice().Name}]";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedLock)}[{lockDevice().Name}].{nameof(updateDevice)}");
            // The cast throws InvalidCastException for any device that is not a lock; the SDK lock
            // is not rebuilt.
            lockDevice((SOLNOTECLockDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedLock)}.Link[{lockDevice().Name}];isTesting[{isTesting}]");
            _name =lockDevice().Name;
            sdkLock().onConsole = toConsole;
            sdkLock().onException = onException;
            sdkLock().Link();
        }

        public override void Update()
        {
            sdkLock().Update();
        }

        public override void Trigger(string user)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedLock)}[{lockDevice().Name}].lock: {user}");
            // The user string is the event key; an unknown key is ignored without logging.
            if (Events.ContainsKey(user))
                Events[user].Trigger();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedLock)}.{nameof(ApplyConfigurationItems)}[{lockDevice().Name}];{action};{stepId}");
            // The attribute-request step returns null and skips the base pass.
            if (stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                // Attributes are read before actions and events are built, then the device is
                // initialized before the definition changed event.
                sdkLock().RetrieveAttributes();
                sdkLock().establishActions();
                sdkLock().establishEvents();
                sdkLock().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                // Polling starts only after onEnd, and only for devices that report hasPolling.
                if (lockDevice().hasPolling)
                    lockDevice().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }

        private void disposeSdk()
        {
            sdkLock()?.Dispose();
        }
    }
}
