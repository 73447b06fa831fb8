namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A snow-melt heater another driver hands in: isOn is whether it heats. Drivers send the
    /// hardware's own commands.
    /// </summary>
    public abstract class SOLNOTECSnowMeltDevice : SOLNOTECBaseDevice
    {
        public abstract void turnOn();
        public abstract void turnOff();
    }
}
