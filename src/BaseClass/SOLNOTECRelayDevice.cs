namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay (or any two-state input) another driver hands in: isOn is its state, shown as closed
    /// (the contact made) when on and as open when off, as every framework tile shows on and off.
    /// Drivers send the hardware's own command in open and close.
    /// </summary>
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        /// <summary>Switches the relay off.</summary>
        public abstract void open();

        /// <summary>Switches the relay on.</summary>
        public abstract void close();
    }
}
