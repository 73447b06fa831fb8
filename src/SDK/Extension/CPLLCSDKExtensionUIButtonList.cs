using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons on a panel. Button i shows as the property id(i) (its name) and takes presses
    /// through the command id(i), where id(i) is item + (first + i); a press goes to onPressed.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public Action<string> onConsole;
        /// <summary>A button was pressed: its index and name.</summary>
        public Action<int, string> onPressed;

        public readonly string coverType;
        protected readonly ReflectedAttributeDriverEntity panel;
        /// <summary>The buttons' names: item + 1 .. item + number until show names them.</summary>
        protected readonly string[] names;
        private readonly int first;
        private readonly string item;

        public CPLLCSDKExtensionUIButtonList(ReflectedAttributeDriverEntity panel, string coverType, int first, string item, int number)
        {
            this.panel = panel;
            this.coverType = coverType;
            this.first = first;
            this.item = item;
            names = new string[number];
            for (int i = 0; i < number; i++)
                names[i] = item + (i + 1);
        }

        public string id(int index) { return item + (first + index); }

        /// <summary>Shows the buttons, with the names given (the others keep theirs), and takes their presses.</summary>
        public void show(IList<string> items)
        {
            for (int i = 0; i < names.Length; i++)
            {
                int index = i;
                if (i < items.Count) names[i] = items[i];
                panel.SetPropertyValue(id(i), names[i]);
                panel.CommandHandlers[id(i)] = a => press(index);
            }
        }

        public virtual void press(int index)
        {
            onConsole?.Invoke($"{id(index)} pressed: {names[index]}");
            onPressed?.Invoke(index, names[index]);
        }
    }
}
