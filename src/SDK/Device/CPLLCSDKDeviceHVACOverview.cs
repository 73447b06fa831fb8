using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// One entity that lists several HVAC devices: a row of name, mode, temperature and setpoints for
    /// each, shown as properties "ID.name", "ID.mode", ... with "devices" listing the IDs.
    /// </summary>
    public class CPLLCSDKDeviceHVACOverview : CPLLCSDKDevice
    {
        public const string syncCommand = "sync";

        private readonly List<CPLLCHVACDevice> devices = new List<CPLLCHVACDevice>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();

        public CPLLCSDKDeviceHVACOverview(CPLLCSDKPlatformExtension owner, SOLNOTECBaseDevice device) : base(owner, device)
        {
        }

        /// <summary>Lists a device; false when it is listed already.</summary>
        public bool addDevice(CPLLCHVACDevice hvac)
        {
            lock (devices)
            {
                if (hvac == null || devices.Any(d => d.ID == hvac.ID)) return false;
                devices.Add(hvac);
                owner.SetPropertyValue("devices", devices.Select(d => d.ID).ToArray());
            }
            showRow(hvac);
            return true;
        }

        public void update(SOLNOTECBaseDevice device)
        {
            CPLLCHVACDevice hvac;
            lock (devices) hvac = devices.FirstOrDefault(d => d.ID == device?.ID);
            if (hvac != null) showRow(hvac);
        }

        /// <summary>Shows the device under another name in the overview.</summary>
        public void setName(SOLNOTECBaseDevice device, string name)
        {
            lock (devices) names[device.ID] = name;
            update(device);
        }

        /// <summary>The overview's action syncs every device that can.</summary>
        public override void establishActions()
        {
            owner.CommandHandlers[syncCommand] = a =>
            {
                foreach (var hvac in list().Where(d => d.hasSync)) hvac.sync();
            };
        }

        public override void updateUI()
        {
            owner.SetPropertyValue("online", list().Any(d => d.isAvailable));
            foreach (var hvac in list()) showRow(hvac);
        }

        private List<CPLLCHVACDevice> list()
        {
            lock (devices) return devices.ToList();
        }

        private void showRow(CPLLCHVACDevice hvac)
        {
            string name;
            lock (devices) if (!names.TryGetValue(hvac.ID, out name)) name = hvac.Name;
            owner.SetPropertyValue(hvac.ID + ".name", name);
            owner.SetPropertyValue(hvac.ID + ".mode", hvac.currentMode);
            owner.SetPropertyValue(hvac.ID + ".temperature", hvac.currentTemp);
            owner.SetPropertyValue(hvac.ID + ".heatSetPoint", hvac.heat.value);
            owner.SetPropertyValue(hvac.ID + ".coolSetPoint", hvac.cool.value);
        }
    }
}
