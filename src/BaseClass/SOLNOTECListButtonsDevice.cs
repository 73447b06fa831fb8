using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons: Items names them in order, press is the hardware's own
    /// command for a pressed button.
    /// </summary>
    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public readonly List<string> Items = new List<string>();

        public abstract void press(int index, string item);
    }
}
