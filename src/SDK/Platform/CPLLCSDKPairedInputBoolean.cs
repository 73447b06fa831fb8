/*
 * Presents a relay device as a boolean input sensor through the CPLLCSDKDeviceRelay helper, in a
 * single settings-driven mode. The constructor fills in icon, open/close and prompt settings,
 * defaults the tile to tile-only, and registers ApplyConfigurationItems as the attribute callback.
 * Once a configuration step leaves eDict empty, the helper reads its attributes, builds actions
 * and events, initializes and pushes its state before the definition is raised, and then polling
 * starts. Update, onInitialize and onUpdate forward to the helper.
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
    public class CPLLCSDKPairedInputBoolean : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice Dev;
        private CPLLCSDKDeviceRelay SensorDevice;

        /// <summary>
        /// Device and Dev are the same relay object, and Base and Entity are this instance, which
        /// is what the helper receives.
        /// </summary>
        public CPLLCSDKPairedInputBoolean(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base (owner, device.ID)
        {
			Device = device;
            Dev = device;
            Base = this;
            Entity = this;
			disposeWrapper = () => disposeManaged();
            _module = "PairedInputBoolean";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;


            Settings.ui = "ICON";
            Settings.hasAuto = false;
            Settings.coverType = "SW970";
            Settings.uiTitle = "INPUT BOOLEAN";
            Settings.isDevice = true;
            Settings.iconClose = "LABEL";
            Settings.textClose = "CLOSE";
            Settings.uiClose = "SHOW_CLOSE";
            Settings.uiCloseFeedback = "SHOW_CLOSE";
            Settings.hasClose = true;
            Settings.iconOpen = "CHECK";
            Settings.textOpen = "OPEN";
            Settings.uiOpen = "SHOW_OPEN";
            Settings.uiOpenFeedback = "SHOW_OPEN";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            // Unlike the fireplace and fan, this input defaults to tile-only.
            Settings.defTileOnly = true;
            Settings.defAuto = "OPEN";
            // Actions are enabled, but hasEvents is not set here, unlike the fireplace.
            Settings.hasActions = true;
            
            // The helper gets ApplyConfigurationItems as its callback, and its properties follow
            // its attributes.
            SensorDevice = new CPLLCSDKDeviceRelay(Base, Dev);
            SensorDevice.establishAttributes(ApplyConfigurationItems);
            
            SensorDevice.establishProperties();
        }
        
        public override string ToString()
        {
            return "Paired SensorBoolean: " + Dev.Name;
        }

		
        /// <summary>
        /// Only Dev is replaced; the helper keeps its own reference.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("Paired SensorBoolean: " + Dev.Name + " Replacing for Updates");
            Dev = (SOLNOTECRelayDevice) device;
        }
        
        /// <summary>
        /// A failure in the helper's Link is not caught here.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"{_module} Linking SensorBoolean {Dev.Name}, Testing: {isTesting}");
            
            _name = Dev.Name;
            
            SensorDevice.onConsole = toConsole;
            SensorDevice.onException = onException;
            SensorDevice.Link();
        }



        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} {Dev.Name} {action.ToString()} configuration step {stepId}");
            // Request.Attributes is answered with null before the base step.
            if(stepId == "Request.Attributes")
                return null;
            
            base.ApplyConfigurationItems(action, stepId, values);
            
            // Setup runs only when eDict is empty after the base step.
            if (eDict.Count == 0)
            {
                SensorDevice.RetrieveAttributes();
                
                SensorDevice.establishActions();
                SensorDevice.establishEvents();
                SensorDevice.handleInitialization();
                // Current state is pushed before the definition event, so the first definition
                // already carries a value.
                SensorDevice.update();
                RaiseDefinitionChangedEvent();
                onEnd();
                
                // Polling starts after onEnd, and only when the relay supports it.
                if(Dev.hasPolling)
                {
                    Dev.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();

        }

        /// <summary>
        /// State, first UI fill and UI refresh each go to their own helper method.
        /// </summary>
        public override void Update()
        {
            SensorDevice.update();
        }

        public override void onInitialize()
        {
            SensorDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            SensorDevice.updateUI();
        }
        
        private void disposeManaged()
        {
			SensorDevice?.Dispose();
        }
    }
}
