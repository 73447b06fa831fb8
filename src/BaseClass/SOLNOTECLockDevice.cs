namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A door lock another driver hands to the framework: its locked state, and the lock and unlock
    /// commands the driver sends to the hardware.
    /// </summary>
    public abstract class SOLNOTECLockDevice : SOLNOTECBaseDevice
    {
        /// <summary>A lock has no stop: the paired lock clears it.</summary>
        public bool hasStop { get; set; }

        public bool isLocked { get; set; }

        public abstract void sendLockCommand();

        public abstract void sendUnlockCommand();
    }
}
