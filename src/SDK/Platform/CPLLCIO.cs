using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The driver's link to what the host handed it at creation, and the form's closing step.
    /// </summary>
    public class CPLLCIO
    {
        /// <summary>The step the host sends when the installer leaves the platform's form.</summary>
        public const string STEP_PLATFORM_FINAL = "platformFinal";

        public readonly DriverImplementationResources resources;
        public readonly DriverControllerCreationArgs args;

        public CPLLCIO(DriverImplementationResources resources, DriverControllerCreationArgs args)
        {
            this.resources = resources;
            this.args = args;
        }

        /// <summary>Gives each field that has no label its id as label.</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (var item in items)
                if (string.IsNullOrEmpty(item.Label))
                    item.Label = item.Id;
        }
    }
}
