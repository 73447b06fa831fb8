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

        public Action<CPLLCSDKPairedLight> onApplied;

        public SOLNOTECLightDevice Light { get => Dev; }
        
        public override string ToString()
        {
            return $"Paired CPLLCSDKLight: {Dev.Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKLight: " + Dev.Name + " Replacing for Updates");
            Dev = (SOLNOTECLightDevice) device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module}: Linking CPLLCSDKLight: {Dev.Name}, Dimmable: {Dev.isDimmable}, Color: {Dev.isColor}, CCT: {Dev.isCCT}");
            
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
            
            if(stepId == "Request.Attributes")
                return null;
            
            base.ApplyConfigurationItems(action, stepId, values);

            if(eDict.Count == 0 && Dev.hasPolling)
            {
                LightDevice.handleInitialization();
                Dev.pollingUpdate();
            }

            if(eDict.Count == 0)
            {
                onApplied?.Invoke(this);
            }
            
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            onConsole?.Invoke($"{_module}: {Dev.Name}, Licensed: {isLicensed}, On: {Dev.isOn}, Avail: {Dev.isAvailable}");
            if(!isLicensed)
                return;
            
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
    }
}
