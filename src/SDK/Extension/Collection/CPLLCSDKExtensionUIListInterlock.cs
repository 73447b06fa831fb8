using System;

namespace SOLNOTEC.SDK.Extension.Collection
{
    /// <summary>
    /// A button list where exactly one button is active: id(i) + ".active" shows which.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private int current = -1;

        public CPLLCSDKExtensionUIListInterlock(Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity panel, string coverType, int first, string item, int number)
            : base(panel, coverType, first, item, number)
        {
        }

        /// <summary>The active button's name; null while none is.</summary>
        public string Current
        {
            get
            {
                int index = current;
                return index < 0 ? null : names[index];
            }
        }

        /// <summary>The pressed button becomes the only active one, then the press goes on.</summary>
        public override void press(int index)
        {
            select(index);
            base.press(index);
        }

        /// <summary>The button of that name becomes the only active one; an unknown name changes nothing.</summary>
        public void setMode(string mode)
        {
            int index = Array.IndexOf(names, mode);
            if (index >= 0)
                select(index);
        }

        private void select(int index)
        {
            current = index;
            for (int i = 0; i < names.Length; i++)
                panel.SetPropertyValue(id(i) + ".active", i == index);
        }
    }
}
