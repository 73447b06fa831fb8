/*
 * Presents one virtual device as an HVAC overview that gathers several CPLLCHVACDevice instances
 * through the CPLLCSDKDeviceHVACOverview helper. The constructor sets a small set of settings and
 * registers ApplyConfigurationItems as the attribute callback. Devices can be added before or
 * after configuration completes; isApplied records whether the first full setup has run, so that
 * later additions re-raise the definition. The update and setName methods forward per-device
 * changes to the helper. No polling is started.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;


namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVACOverview : CPLLCSDKPlatformExtension
    {
        private SOLNOTECBaseDevice Virtual;
        private CPLLCSDKDeviceHVACOverview HVACDevice;
        /// <summary>
        /// Starts as false and is set to true only in ApplyConfigurationItems once setup has
        /// finished; nothing here sets it back to false.
        /// </summary>
        private bool isApplied = false;

        public CPLLCSDKPairedHVACOverview(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false) : base (owner, device.ID)
        {
            Device = device;
            Virtual = device;
            Base = this;
            Entity = this;
            // Dispose goes straight to the helper, because it is the only owned object.
            disposeWrapper = () => HVACDevice?.Dispose();
            _module = "PairedHVACOverview";
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Hvac;

            // The cover type is the virtual device's name, and only screen, pin and room settings
            // are turned on beyond the defaults.
            Settings.coverType = Virtual.Name;
            Settings.isDevice = true;
            Settings.tempScale = owner.tempScale;
            Settings.promptScreen = true;
            Settings.promptPin = true;
            Settings.defRoom = true;

            HVACDevice = new CPLLCSDKDeviceHVACOverview(Base, Virtual);
            HVACDevice.establishAttributes(ApplyConfigurationItems);

            HVACDevice.establishProperties();
        }
        
        public override string ToString()
        {
            return "Paired HVAC Overview: " + Virtual.Name;
        }

		
        /// <summary>
        /// Only Virtual is replaced; devices already added to the helper are left as they are.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("HVAC Overview: " + Virtual.Name + " Replacing for Updates");
            Virtual = device;
        }
        
        public override void Link()
        {
            onConsole?.Invoke($"{_module} Linking HVAC Overview {Virtual.Name}, Testing: {isTesting}");
            
            _name = Virtual.Name;
            
            HVACDevice.onConsole = toConsole;
            HVACDevice.onException = onException;
            HVACDevice.Link();
        }

        /// <summary>
        /// The definition is re-raised only when the helper reports that the device was added and
        /// the first setup has already run. Devices added earlier are included when configuration
        /// raises the definition itself.
        /// </summary>
        public void addDevice(CPLLCHVACDevice device)
        {
            onConsole?.Invoke($"{_module}: {Virtual.Name} Adding: {device?.ID}, Change: {isApplied}");
            if(HVACDevice.addDevice(device) && isApplied)
            {
               RaiseDefinitionChangedEvent();
            }
        }

		/// <summary>
		/// Forwards one device's state change to the helper. The device may be null; the log uses a
		/// null-conditional call.
		/// </summary>
		public void update(SOLNOTECBaseDevice device)
		{
            onConsole?.Invoke("HVAC Overview: " + Virtual.Name + " Update for Name: " + device?.ID);
			HVACDevice.update(device);
		}

        /// <summary>
        /// Forwards a name change for one member device to the helper.
        /// </summary>
        public void setName(SOLNOTECBaseDevice device, string name)
        {
            onConsole?.Invoke("HVAC Overview: " + Virtual.Name + " Update for Name: " + device?.ID + " Name: " + name);
			HVACDevice.setName(device, name);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} {Virtual.Name} {action.ToString()} configuration step {stepId}");
            // Request.Attributes returns null before the base class runs.
            if(stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);
            
            if (eDict.Count == 0)
            {
                HVACDevice.RetrieveAttributes();
                
                HVACDevice.establishActions();
                HVACDevice.establishEvents();
                HVACDevice.handleInitialization();
                // isApplied is set before the definition event, so an addDevice call made during
                // or after that event raises its own change.
                isApplied = true;
                RaiseDefinitionChangedEvent();

                onEnd();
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
    }
}
