using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device another driver hands to the framework: its identity, availability and polling.
    /// </summary>
    public class SOLNOTECBaseDevice : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;

        public bool isAvailable { get; set; }
        public bool isOn { get; set; }

        /// <summary>True when the device wants one pollingUpdate after its configuration pass.</summary>
        public bool hasPolling { get; set; }

        /// <summary>Asks the device for fresh state; devices that poll override it.</summary>
        public virtual void pollingUpdate()
        {
            onConsole?.Invoke($"{Name}.pollingUpdate");
        }

        /// <summary>Pushes the device's cached state to whoever shows it.</summary>
        public virtual void sync()
        {
            onConsole?.Invoke($"{Name}.sync");
        }

        public virtual void Dispose()
        {
        }
    }
}
