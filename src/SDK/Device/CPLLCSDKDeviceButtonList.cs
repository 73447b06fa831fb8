using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown as a list of buttons on its owner's entity: the buttons carry the device's item
    /// names, and a press goes to the device.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
            _list.onPressed = device.press;
            _list.show(device.Items);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getPanel(), getSetup().coverType, 1, item, number);
        }

        public SOLNOTECListButtonsDevice getDevice() { return device; }
        public ReflectedAttributeDriverEntity getPanel() { return owner.Entity; }
        public SOLNOTECSettings getSetup() { return owner.Settings; }
    }
}
