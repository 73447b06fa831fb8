namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A shower controller another driver hands in: isOn is whether the water runs, temperature its
    /// temperature in degrees Celsius. Drivers send the hardware's own commands.
    /// </summary>
    public abstract class SOLNOTECShowerDevice : SOLNOTECBaseDevice
    {
        public double temperature { get; set; }

        public abstract void turnOn();
        public abstract void turnOff();
    }
}
