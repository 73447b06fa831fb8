/*
 * Wraps one fan device as a platform extension that runs in one of two modes, chosen once in the
 * constructor: a native model mode that uses FanModel, or a settings-driven mode that uses
 * FanDevice. Only one of the two helpers is created, and every later method tests FanModel for
 * null to pick its branch. The constructor registers ApplyConfigurationItems as the attribute
 * callback, and Link then hands the console and exception handlers to the active helper. When a
 * configuration step leaves eDict empty, that helper is initialized, the definition is re-raised
 * and polling is started. Update, onInitialize and onUpdate then push state through the same
 * helper.
 */
using System;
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
    public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFanDevice Dev;
        private CPLLCSDKDeviceFan FanDevice;
        private CPLLCSDKDeviceFanModel FanModel;
        
        /// <summary>
        /// The short constructor takes the mode from owner.useNativeFans, so callers that pass no
        /// mode follow the platform-wide setting.
        /// </summary>
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false) : this(owner, device, testing, owner.useNativeFans)
        {
        }
        
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing, bool native) : base (owner, device.ID)
        {
			// Device and Dev hold the same object; Dev is the fan-typed reference the rest of the
			// class reads. Base and Entity point back at this instance, which is what the helpers
			// are built with.
			Device = device;
            Dev = device;
            Base = this;
            Entity = this;
			// disposeWrapper is routed to disposeManaged so that whichever helper exists is
			// released.
			disposeWrapper = () => disposeManaged();
            _module = "PairedFan";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Fan;

            // Native mode skips all of the prompt and default settings below and builds FanModel
            // instead of FanDevice.
            if(native)
            {
                makeNativeDevice();
            }
            else
            {	        
                Settings.ui = "FC500";
                Settings.coverType = "FC500";
                Settings.uiTitle = "COVER";
                Settings.isDevice = true;
                Settings.iconClose = "SHOW";
                Settings.textClose = "CLOSE";
                Settings.uiClose = "SHOW_CLOSE";
                Settings.uiCloseFeedback = "SHOW_CLOSE";
                Settings.hasClose = true;
                Settings.iconOpen = "HIDE";
                Settings.textOpen = "OPEN";
                Settings.uiOpen = "SHOW_OPEN";
                Settings.uiOpenFeedback = "SHOW_OPEN";
                Settings.hasOpen = true;
                Settings.promptScreen = true;
                Settings.promptClick = true;
                Settings.promptFields = false;
                Settings.promptPin = true;
                Settings.promptAuto = true;
                Settings.promptFeedback = false;
                Settings.promptTileOnly = true;
                // The polling prompt is offered only when the device itself supports polling.
                Settings.promptPolling = Dev.hasPolling;
                Settings.promptIcons = false;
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
                Settings.useSaveState = false;
                Settings.hasAuto = true;

                // The helper receives ApplyConfigurationItems as its callback, so configuration
                // steps for its attributes come back through this class; properties are
                // established only after attributes.
                FanDevice = new CPLLCSDKDeviceFan(Base, Dev);
                FanDevice.establishAttributes(ApplyConfigurationItems);

                FanDevice.establishProperties();
            }
        }
        
        public override string ToString()
        {
            return "Paired Fan: " + Dev.Name;
        }
        
        /// <summary>
        /// Turns off actions, events, UI, click, tile and pin options, strips the property UI, and
        /// then builds FanModel. A non-null FanModel is the flag that marks native mode everywhere
        /// else in the class.
        /// </summary>
        private void makeNativeDevice()
        {
            onConsole?.Invoke("Making Native Fan for " + Dev.Name + ", Always Licensed");
            
            Settings.isSerial = false;
            Settings.isDevice = true;
            Settings.coverType = "FC500";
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
            Settings.promptPolling = Dev.hasPolling;

            removePropertiesUI();
            
            FanModel = new CPLLCSDKDeviceFanModel(this, Dev);
            FanModel.establishAttributes(ApplyConfigurationItems);
        }

		
        /// <summary>
        /// Only Dev is reassigned here; Device and the helper objects are not touched by this
        /// method.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("Paired Fan: " + Dev.Name + " Replacing for Updates");
            Dev = (SOLNOTECFanDevice) device;
        }
        
        public override void Link()
        {
            // The Native value in the log is simply whether FanModel was created.
            onConsole?.Invoke($"{_module}: Linking Fan {Dev.Name}, Testing: {isTesting}, Native: {(FanModel != null)}");
            
            _name = Dev.Name;
            try
            {
                // Exactly one helper exists, so this branch links either the model or the device
                // and never both.
                if (FanModel != null)
                {
                    FanModel.onConsole = toConsole;
                    FanModel.onException = onException;
                    FanModel.Link();
                }
                else
                {
                    FanDevice.onConsole = toConsole;
                    FanDevice.onException = onException;
                    FanDevice.Link();
                }
            }
            catch (Exception e)
            {
                // Any exception from either helper's Link is reported through onException instead
                // of leaving this method.
                onException("Could not Link", e);
            }
        }

        /// <summary>
        /// In native mode the license change goes only to the model and the base handler is
        /// skipped; in the other mode only the base handler runs.
        /// </summary>
        public override void onLicenseExpired()
        {
            onConsole?.Invoke("Paired Fan: " + Dev.Name + " State Change: License has Expired!");
            if (FanModel != null)
            {
                FanModel.licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }
        
        public override void onIsLicensed()
        {
            onConsole?.Invoke("Paired Fan: " + Dev.Name + " State Change: Licensed!");
            if (FanModel != null)
            {
                FanModel.licenseStateChanged(true);
                return;
            }
            base.onIsLicensed();
        }

        /// <summary>
        /// The Request.Attributes step returns null straight away, before the base class sees it.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module}: Fan {Dev.Name} {action} configuration step {stepId}");

            if(stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            // Native completion path: initialize the model, raise the definition, push the current
            // state once, and start polling if it is supported. Unlike the other path, it sets up
            // no actions or events and does not call onEnd.
            if(eDict.Count == 0 && FanModel != null)
            {
                FanModel.handleInitialization();
                RaiseDefinitionChangedEvent();
                FanModel.Update();
                
                if(Dev.hasPolling)
                {
                    Dev.pollingUpdate();
                }
                return handleApplyConfigurationItemsReturn();
            }

            // Settings-driven path: attributes are read first, then actions and events are built,
            // then initialization runs and the definition is raised, and onEnd is called before
            // polling starts.
            if (eDict.Count == 0)
            {
                FanDevice.RetrieveAttributes();
                FanDevice.establishActions();
                FanDevice.establishEvents();
                FanDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();

                if(Dev.hasPolling)
                {
                    Dev.pollingUpdate();
                }
            }

            // When eDict is not empty, no initialization runs and only the base result is
            // returned.
            return handleApplyConfigurationItemsReturn();
        }

		/// <summary>
		/// Pushes model state and then resends properties. Callers reach it only after checking
		/// that FanModel is set.
		/// </summary>
		void UpdateNativeModelState()
		{
            FanModel.Update();
		    resendProperties();
		}
        /// <summary>
        /// In native mode, state is pushed only while licensed, whereas onInitialize and onUpdate
        /// push it regardless of the license.
        /// </summary>
        public override void Update()
        {
            if (FanModel != null)
            {
                onConsole?.Invoke($"{_module}: Native Fan {Dev.Name}, Licensed: {isLicensed}, On: {Dev.isOn}, Avail: {Dev.isAvailable}");
				if (isLicensed)
				{
					UpdateNativeModelState();
				}
                return; 
            }
            
            FanDevice.update();
        }

        public override void onInitialize()
        {
            onConsole?.Invoke("Paired Fan: " + Dev.Name + " is Initializing.");
            if (FanModel != null)
            {
				UpdateNativeModelState();
                return;
            }
            
            FanDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("Paired Fan: " + Dev.Name + " Updating UI.");
            if (FanModel != null)
            {
				UpdateNativeModelState();
                return;
            }
            
            FanDevice.updateUI();
        }
        
        /// <summary>
        /// Null-conditional calls are needed because only one of the two helpers was ever created.
        /// </summary>
        private void disposeManaged()
        {
			FanDevice?.Dispose();
            FanModel?.Dispose();
        }
    }
}
