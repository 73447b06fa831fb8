/*
 * Wraps a fireplace device as a platform extension with a single settings-driven mode. The
 * constructor fills in the UI and prompt settings, takes the temperature scale from the owning
 * platform, and builds the CPLLCSDKDeviceFirePlace helper with ApplyConfigurationItems as its
 * attribute callback. Link passes the console and exception handlers to that helper. Once a
 * configuration step leaves eDict empty, the helper reads its attributes, builds actions and
 * events, initializes, and polling starts. Update, onInitialize and onUpdate all forward directly
 * to the helper.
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
    public class CPLLCSDKPairedFirePlace : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFirePlaceDevice Dev;
        private CPLLCSDKDeviceFirePlace FirePlaceDevice;

        /// <summary>
        /// Device and Dev share the same object, and Base and Entity are this instance, which is
        /// what the helper is constructed with.
        /// </summary>
        public CPLLCSDKPairedFirePlace(CPLLCSDKPlatform owner, SOLNOTECFirePlaceDevice device, bool testing = false) : base (owner, device.ID)
        {
			Device = device;
            Dev = device;
            Base = this;
            Entity = this;
			disposeWrapper = () => disposeManaged();
            _module = "PairedFirePlace";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Fireplace;


            Settings.ui = "ICON";
            Settings.coverType = "FP500";
            Settings.uiTitle = "COVER";
            Settings.isDevice = true;
            // The temperature scale is copied from the owner when the object is built, so a later
            // change on the owner is not picked up by this assignment.
            Settings.tempScale = owner.tempScale;
            Settings.iconClose = "TOGGLE";
            Settings.textClose = "CLOSE";
            Settings.uiClose = "SHOW_CLOSE";
            Settings.uiCloseFeedback = "SHOW_CLOSE";
            Settings.hasClose = true;
            Settings.iconOpen = "TOGGLE";
            Settings.textOpen = "OPEN";
            Settings.uiOpen = "SHOW_OPEN";
            Settings.uiOpenFeedback = "SHOW_OPEN";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            // Unlike the fan, the fireplace turns on field prompts, auto-seconds and icon prompts.
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // The polling prompt is always off here, yet ApplyConfigurationItems still starts
            // polling whenever Dev.hasPolling is true.
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            Settings.defAuto = "OPEN";
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            // Properties are established only after attributes, using the same helper.
            FirePlaceDevice = new CPLLCSDKDeviceFirePlace(Base, Dev);
            FirePlaceDevice.establishAttributes(ApplyConfigurationItems);

            FirePlaceDevice.establishProperties();
        }
        
        public override string ToString()
        {
            return "Paired FirePlace: " + Dev.Name;
        }

		
        /// <summary>
        /// Only Dev is replaced; the helper built in the constructor is not rebuilt by this method.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("Paired FirePlace: " + Dev.Name + " Replacing for Updates");
            Dev = (SOLNOTECFirePlaceDevice) device;
        }
        
        /// <summary>
        /// There is no try/catch here, so an exception from the helper's Link reaches the caller.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"{_module} Linking FirePlace {Dev.Name}, Testing: {isTesting}");
            
            _name = Dev.Name;
            
            FirePlaceDevice.onConsole = toConsole;
            FirePlaceDevice.onException = onException;
            FirePlaceDevice.Link();
        }



        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} {Dev.Name} {action.ToString()} configuration step {stepId}");
            
            // Request.Attributes is answered with null and the base class never sees it.
            if(stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            // The full setup runs only when eDict is empty after the base step: attributes first,
            // then actions and events, then initialization, the definition event and onEnd.
            if(eDict.Count == 0)
            {
                FirePlaceDevice.RetrieveAttributes();
                FirePlaceDevice.establishActions();
                FirePlaceDevice.establishEvents();
                FirePlaceDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();

                if(Dev.hasPolling)
                {
                    Dev.pollingUpdate();
                }
            }
            // Returned in every case except Request.Attributes, including when setup was skipped.
            return handleApplyConfigurationItemsReturn();

        }

        /// <summary>
        /// Update, onInitialize and onUpdate go to three separate helper methods: state, first UI
        /// fill, and UI refresh.
        /// </summary>
        public override void Update()
        {
            FirePlaceDevice.update();
        }

        public override void onInitialize()
        {
            FirePlaceDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            FirePlaceDevice.updateUI();
        }
        
        /// <summary>
        /// The null-conditional call lets dispose run even if the constructor failed before the
        /// helper was assigned.
        /// </summary>
        private void disposeManaged()
        {
			FirePlaceDevice?.Dispose();
        }
    }
}
