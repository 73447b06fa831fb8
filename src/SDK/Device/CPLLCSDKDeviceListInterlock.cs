/*
 * Builds this button-list device's list as an interlock list, exposes that list's current value
 * and passes mode changes on to it, logging each step through the console callback.
 */
using SOLNOTEC.Basic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Extension.Collection;
using SOLNOTEC.SDK.Extension.LocalExtend;
using SOLNOTEC.SDK.Setup;
using Crestron.SimplSharpPro;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {

        }

        /// <summary>
        /// Overrides the base list factory so the list is an interlock list built from the panel
        /// and the setup's cover type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(SOLNOTECDefine.DEVICE_DEFINE_042, getDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(getPanel(), getSetup().coverType, 100, item, number);
        }

        public string Current 
        {
            get 
            {
                // Gives an empty string when _list is not an interlock list or it has no current
                // value.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// The mode is logged even when _list is not an interlock list and the call is skipped.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(SOLNOTECDefine.DEVICE_DEFINE_043 + getDevice().Name + SOLNOTECDefine.DEVICE_DEFINE_050 + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
