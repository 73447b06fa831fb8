namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A fireplace another driver hands in: isOn is whether it burns. Drivers send the hardware's own
    /// commands.
    /// </summary>
    public abstract class SOLNOTECFirePlaceDevice : SOLNOTECBaseDevice
    {
        public abstract void turnOn();
        public abstract void turnOff();
    }
}
