/*
 * Wraps a light device as a platform extension driven by the CPLLCSDKDeviceLight helper, with
 * actions, events, UI, click, tile and pin options turned off and the property UI removed. The
 * constructor registers ApplyConfigurationItems as the attribute callback. When a configuration
 * step leaves eDict empty, the helper initializes, polling starts and onApplied reports this
 * instance to its subscriber. License changes are written into the LIGHT_LICENSED property, and
 * Update pushes state only while the light is licensed.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLightDevice Dev;
        private CPLLCSDKDeviceLight LightDevice;

        /// <summary>
        /// Invoked with this instance each time a configuration step ends with eDict empty, which
        /// can happen more than once.
        /// </summary>
        public Action<CPLLCSDKPairedLight> onApplied;

        /// <summary>
        /// Read-only access to the current device; after updateDevice it returns the replacement.
        /// </summary>
        public SOLNOTECLightDevice Light { get => Dev; }

        /// <summary>
        /// Device and Dev are the same object and Base and Entity are this instance. Unlike the
        /// other paired types, no prompt or default UI settings are filled in, apart from polling.
        /// </summary>
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false) : base (owner, device.ID)
        {
            Device = device;
            Dev = device;
            Base = this;
            Entity = this;
            disposeWrapper = () => disposeManaged();
            _module = "PairedLight";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Light;

            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.hasActions = false;
            Settings.hasEvents = false;
            Settings.hasUi = false;
            Settings.hasClick = false;
            Settings.hasTileOnly = false;
            Settings.hasPin = false;
            Settings.defHome = false;
            Settings.defRoom = false;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defTileOnly = false;
            // The polling prompt follows the device's own polling support.
            Settings.promptPolling = Dev.hasPolling;

            // The property UI is removed before the helper is built, and the helper then receives
            // ApplyConfigurationItems as its callback; no properties are established here.
            removePropertiesUI();

            LightDevice = new CPLLCSDKDeviceLight(this, Dev);
            LightDevice.establishAttributes(ApplyConfigurationItems);
        }
        
        public override string ToString()
        {
            return $"Paired CPLLCSDKLight: {Dev.Name}";
        }

        /// <summary>
        /// Only Dev is replaced, which the Light property then returns.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKLight: " + Dev.Name + " Replacing for Updates");
            Dev = (SOLNOTECLightDevice) device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module}: Linking CPLLCSDKLight: {Dev.Name}, Dimmable: {Dev.isDimmable}, Color: {Dev.isColor}, CCT: {Dev.isCCT}");
            
            // An exception from the helper's Link is reported through onException rather than
            // passed to the caller.
            try
            {
                LightDevice.onConsole = toConsole;
                LightDevice.onException = onException;
                LightDevice.Link();
            }
            catch (Exception e)
            {
                onException("Could not Link", e);
            }
        }

        /// <summary>
        /// Instead of calling the base handler, the license state is written into the
        /// LIGHT_LICENSED boolean property; onIsLicensed writes true the same way.
        /// </summary>
        public override void onLicenseExpired()
        {
            onConsole?.Invoke($"CPLLCSDKLight: {Dev.Name} State Change: License has Expired!");
            ((SOLNOTECProperty<bool>)Properties["LIGHT_LICENSED"]).Value = false;
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke($"CPLLCSDKLight: {Dev.Name} State Change: Licensed!");
            ((SOLNOTECProperty<bool>)Properties["LIGHT_LICENSED"]).Value = true;
        }
        
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module}: {Dev.Name} {action} configuration step {stepId}");
            
            // Request.Attributes returns null before the base step.
            if(stepId == "Request.Attributes")
                return null;
            
            base.ApplyConfigurationItems(action, stepId, values);

            // Only initialization and optional polling run here: no attributes are retrieved, no
            // actions or events are built, no definition event is raised and onEnd is not called.
            if(eDict.Count == 0)
            {
                LightDevice.handleInitialization();
                if(Dev.hasPolling)
                    Dev.pollingUpdate();
            }

            // This second check of eDict comes after initialization, so onApplied is invoked only
            // if eDict is still empty at that point.
            if(eDict.Count == 0)
            {
                onApplied?.Invoke(this);
            }
            
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            onConsole?.Invoke($"{_module}: {Dev.Name}, Licensed: {isLicensed}, On: {Dev.isOn}, Avail: {Dev.isAvailable}");
            // While unlicensed, Update only logs and returns.
            if(!isLicensed)
                return;
            
            // A relay-backed light is synced first, and only when Dev is a SOLNOTECRelayAsLight;
            // any exception from the sync or from the helper's Update is reported through
            // onException.
            try
            {
                (Dev as SOLNOTECRelayAsLight)?.sync();
                
                LightDevice.Update();
            }
            catch (Exception e)
            {
                onException("Could not Perform Update", e);
            }
        }

        private void disposeManaged()
        {
            LightDevice?.Dispose();
        }
    }
}
