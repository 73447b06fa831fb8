/*
 * Wraps an HVAC device as a platform extension with a single settings-driven mode, using the
 * CPLLCSDKDeviceHVAC helper. The constructor sets the prompt and default settings, copies the
 * temperature scale and the list-name prompt from the owning platform, and registers
 * ApplyConfigurationItems as the attribute callback. Once a configuration step leaves eDict empty,
 * the helper reads its attributes, an optional list name is applied, actions and events are built,
 * and initialization and polling follow. This class does not override Update; only UI
 * initialization and refresh are forwarded.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;

#pragma warning disable 108,114

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        private CPLLCHVACDevice Dev;
        private CPLLCSDKDeviceHVAC HVACDevice;

        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing = false) : base (owner, device.ID)
        {
			// Device and Dev hold the same object, and Base and Entity are this instance, so the
			// helper and settingListName both act through this extension.
			Device = device;
            Dev = device;
            Base = this;
            Entity = this;
			disposeWrapper = () => disposeManaged();
            _module = "PairedHVAC";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Hvac;


            // coverType is set to the device name rather than to a fixed model string as in the
            // other paired types.
            Settings.coverType = Dev.Name;
            Settings.hasAuto = false;
            Settings.isDevice = true;
            Settings.useSaveState = false;
            Settings.tempScale = owner.tempScale;
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            // Whether a list name is prompted for follows the owner's promptLists, which decides
            // if settingListName runs during configuration.
            Settings.promptListName = owner.promptLists;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            
            // The helper gets ApplyConfigurationItems as its callback, and its properties are
            // established after attributes.
            HVACDevice = new CPLLCSDKDeviceHVAC(Base, Dev);
            HVACDevice.establishAttributes(ApplyConfigurationItems);

            HVACDevice.establishProperties();


        }
        
        public override string ToString()
        {
            return "Paired HVAC: " + Dev.Name;
        }

		
        /// <summary>
        /// Only Dev is swapped, and the helper keeps whatever it was built with.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("Paired HVAC: " + Dev.Name + " Replacing for Updates");
            Dev = (CPLLCHVACDevice) device;
        }
        
        /// <summary>
        /// No exception handling here: a failure in the helper's Link reaches the caller.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"{_module} Linking HVAC {Dev.Name}, Testing: {isTesting}");
            
            _name = Dev.Name;
            
            HVACDevice.onConsole = toConsole;
            HVACDevice.onException = onException;
            HVACDevice.Link();
        }



        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} {Dev.Name} {action.ToString()} configuration step {stepId}");
            // Request.Attributes returns null without calling the base class.
            if(stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            
            if (eDict.Count == 0)
            {
                HVACDevice.RetrieveAttributes();
                
                // The list name is applied after the attributes are retrieved and before actions
                // are built, so it uses the value just read into Settings.listName.
                if(Settings.promptListName)
                {
                    Entity.settingListName(Dev, Settings.listName);
                }
                
                HVACDevice.establishActions();
                HVACDevice.establishEvents();
                HVACDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();

                // Polling starts only after onEnd and only if the device supports it.
                if(Dev.hasPolling)
                {
                    Dev.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize()
        {
            HVACDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            HVACDevice.updateUI();
        }
        
        private void disposeManaged()
        {
			HVACDevice?.Dispose();
        }
    }
}
