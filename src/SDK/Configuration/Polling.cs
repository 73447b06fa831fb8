using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Configuration
{
    /// <summary>
    /// The "as light" view of a relay. A platform whose relays may
    /// be shown as lights (owner.relaysAsLights()) gives its relay entities one: the installer's option
    /// (SOLNOTECNodeS.stateId) arrives through setAsLight, and while it is on, every Update polls the relay's
    /// on state into the entity's light property.
    /// </summary>
    public class Polling : IDisposable
    {
        /// <summary>The light's on state, shown while the relay is shown as a light.</summary>
        public const string lightOn = "lightOn";

        private Action<string> onConsole;
        private Action<string, Exception> onException;
        private readonly CPLLCSDKPlatformExtension owner;
        private readonly SOLNOTECRelayDevice device;
        private bool asLight;

        public Polling(CPLLCSDKPlatformExtension owner, SOLNOTECRelayDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        /// <summary>Takes the entity's console and exception handlers.</summary>
        public void Link(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
            onConsole?.Invoke($"{device.Name} Polling linked");
        }

        /// <summary>The installer's "as light" option: shows or drops the light view.</summary>
        public void setAsLight(bool value)
        {
            onConsole?.Invoke($"{device.Name} asLight {value}");
            asLight = value;
            owner.SetPropertyValue(SOLNOTECNodeS.stateId, value);
            if (!value)
                owner.PropertyValues.Remove(lightOn);
            update();
        }

        /// <summary>Shows the relay's on state on the light view, while there is one.</summary>
        public void update()
        {
            if (!asLight)
                return;
            try
            {
                owner.SetPropertyValue(lightOn, device.isOn);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{device.Name} Polling", ex);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{device.Name} Polling disposed");
            asLight = false;
            onConsole = null;
            onException = null;
        }
    }
}
