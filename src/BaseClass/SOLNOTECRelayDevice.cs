namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay another driver hands in: isOn is its state (open = on), open and close are the hardware's
    /// own commands.
    /// </summary>
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public abstract void open();
        public abstract void close();
    }
}
