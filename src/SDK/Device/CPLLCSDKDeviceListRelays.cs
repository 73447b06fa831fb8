using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list of relays by slot, as the host sees it: each slot's name ("name" + slot: the name given,
    /// else the relay's own) and state ("state" + slot: textOpen or textClose), and open/close commands
    /// per slot (textOpen or textClose + slot).
    /// </summary>
    public class CPLLCSDKDeviceListRelays : CPLLCSDKDevice
    {
        private readonly Dictionary<int, SOLNOTECRelayDevice> relays = new Dictionary<int, SOLNOTECRelayDevice>();
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private bool actions;

        public CPLLCSDKDeviceListRelays(CPLLCSDKPlatformExtension owner, SOLNOTECBaseDevice device) : base(owner, device)
        {
        }

        /// <summary>Puts a relay in a slot; once actions are established, the slot gets its commands at once.</summary>
        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            onConsole?.Invoke($"{device.Name} setRelay {index} {relay?.Name}");
            lock (relays) relays[index] = relay;
            if (actions) addActions(index);
        }

        /// <summary>Names a slot; false, and the name is not kept, when the slot has no relay.</summary>
        public bool setDeviceName(int index, string name)
        {
            onConsole?.Invoke($"{device.Name} setDeviceName {index} {name}");
            lock (relays)
            {
                if (relay(index) == null) return false;
                names[index] = name;
            }
            return true;
        }

        /// <summary>Shows each slot's name again.</summary>
        public void refreshNames()
        {
            foreach (var slot in slots())
                owner.SetPropertyValue("name" + slot.Key, slotName(slot.Key, slot.Value));
        }

        public override void establishActions()
        {
            actions = Settings.hasActions;
            if (!actions) return;
            foreach (var slot in slots())
                addActions(slot.Key);
        }

        private void addActions(int index)
        {
            owner.CommandHandlers[Settings.textOpen + index] = a => relay(index)?.open();
            owner.CommandHandlers[Settings.textClose + index] = a => relay(index)?.close();
        }

        public override void updateUI()
        {
            base.updateUI();
            foreach (var slot in slots())
            {
                owner.SetPropertyValue("name" + slot.Key, slotName(slot.Key, slot.Value));
                if (slot.Value != null) owner.SetPropertyValue("state" + slot.Key, slot.Value.isOn ? Settings.textClose : Settings.textOpen);
            }
        }

        private SOLNOTECRelayDevice relay(int index)
        {
            lock (relays) return relays.TryGetValue(index, out var r) ? r : null;
        }

        private string slotName(int index, SOLNOTECRelayDevice relay)
        {
            lock (relays) return names.TryGetValue(index, out var name) ? name : relay?.Name;
        }

        private List<KeyValuePair<int, SOLNOTECRelayDevice>> slots()
        {
            lock (relays) return new List<KeyValuePair<int, SOLNOTECRelayDevice>>(relays);
        }
    }
}
