namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A light another driver hands in: on/off, and level, colour and colour temperature where it offers
    /// them (isDimmable, isColor, isCCT). setOn is the hardware's own command; a light that offers more
    /// overrides setLevel, setColor and setCCT.
    /// </summary>
    public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isDimmable;
        public bool isColor;
        public bool isCCT;

        /// <summary>Brightness in percent, 0-100.</summary>
        public int level;
        /// <summary>Colour as "#RRGGBB".</summary>
        public string color = string.Empty;
        /// <summary>Colour temperature in kelvin.</summary>
        public int cct;

        public abstract void setOn(bool on);

        public virtual void setLevel(int value)
        {
            onConsole?.Invoke($"{Name}.setLevel({value})");
        }

        public virtual void setColor(string value)
        {
            onConsole?.Invoke($"{Name}.setColor({value})");
        }

        public virtual void setCCT(int value)
        {
            onConsole?.Invoke($"{Name}.setCCT({value})");
        }
    }
}
