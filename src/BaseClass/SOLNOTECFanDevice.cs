namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A fan another driver hands in: isOn and the speed it runs at, out of the speeds it offers.
    /// Drivers send the hardware's own commands.
    /// </summary>
    public abstract class SOLNOTECFanDevice : SOLNOTECBaseDevice
    {
        /// <summary>The speed the fan runs at, 1 to speeds.</summary>
        public int speed { get; set; }

        /// <summary>How many speeds the fan offers; 0 for on/off only.</summary>
        public int speeds { get; set; }

        public abstract void turnOn();
        public abstract void turnOff();
        public abstract void setSpeed(int value);
    }
}
