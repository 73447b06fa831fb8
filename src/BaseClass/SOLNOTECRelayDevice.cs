namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay (or any two-state input) another driver hands in: isOn is its state, shown as open when
    /// on and as closed when off. Drivers send the hardware's own command in open and close.
    /// </summary>
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        /// <summary>Switches the relay on.</summary>
        public abstract void open();

        /// <summary>Switches the relay off.</summary>
        public abstract void close();
    }
}
