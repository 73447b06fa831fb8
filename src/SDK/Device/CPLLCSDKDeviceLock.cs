using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The lock entity the host sees: its locked state, the lock and unlock commands that reach the
    /// lock device, and one event of each LockEventType, which the paired lock triggers by name.
    /// </summary>
    public class CPLLCSDKDeviceLock : CPLLCSDKDevice
    {
        public const string lockCommand = "lock", unlockCommand = "unlock", lockState = "lockState", locked = "locked", unlocked = "unlocked";

        private readonly SOLNOTECLockDevice lockDevice;

        public CPLLCSDKDeviceLock(CPLLCSDKPlatformExtension owner, SOLNOTECLockDevice device) : base(owner, device)
        {
            lockDevice = device;
        }

        public override void establishActions()
        {
            if (!Settings.hasActions) return;
            owner.CommandHandlers[lockCommand] = a => lockDevice.sendLockCommand();
            owner.CommandHandlers[unlockCommand] = a => lockDevice.sendUnlockCommand();
        }

        public override void establishEvents()
        {
            if (!Settings.hasEvents) return;
            foreach (string name in Enum.GetNames(typeof(LockEventType)))
                owner.Events[name] = new SOLNOTECEvent(owner, name);
        }

        /// <summary>Shows the lock's current state.</summary>
        public void Update()
        {
            onConsole?.Invoke($"{device.Name} Update");
            updateUI();
        }

        public override void updateUI()
        {
            base.updateUI();
            owner.SetPropertyValue(lockState, lockDevice.isLocked ? locked : unlocked);
        }
    }
}
