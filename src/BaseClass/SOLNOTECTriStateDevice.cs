namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Where a tri-state device (a shade, a gate, a curtain) is: at rest open or closed, on its way,
    /// or stopped between the two.
    /// </summary>
    public enum SOLNOTECTriState { Unknown, Closed, Opening, Open, Closing, Stopped }

    /// <summary>
    /// A device that opens, closes and, when it has a stop, stops on its way. Drivers send the
    /// hardware's own commands and keep state up to date.
    /// </summary>
    public abstract class SOLNOTECTriStateDevice : SOLNOTECBaseDevice
    {
        /// <summary>True when the device can stop while it moves.</summary>
        public bool hasStop { get; set; }
        public SOLNOTECTriState state { get; set; }

        public abstract void open();
        public abstract void close();
        public abstract void stop();
    }
}
