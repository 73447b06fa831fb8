using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Configuration;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A paired device: the entity the host shows for one device of a platform. Subclasses build their
    /// device wrapper in the constructor, link it in Link, finish it after a complete configuration
    /// pass, and forward Update, onInitialize and onUpdate to it.
    /// </summary>
    public class CPLLCSDKPlatformExtension : ReflectedAttributeDriverEntity, ICPLLCOwner
    {
        public const string listNameField = "listName";

        public Action<string> onConsole;
        public Action disposeWrapper;

        protected readonly CPLLCSDKPlatform owner;
        protected string _module = string.Empty;
        protected string _name = string.Empty;

        /// <summary>The configuration form of this device and the values applied to it.</summary>
        public readonly CPLLCSDKForm form = new CPLLCSDKForm();

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(id)
        {
            this.owner = owner;
            onConsole = line => owner.toConsole?.Invoke(line);
        }

        public SOLNOTECBaseDevice Device { get; set; }
        public CPLLCSDKPlatformExtension Base { get; set; }
        public CPLLCSDKPlatformExtension Entity { get; set; }
        ReflectedAttributeDriverEntity ICPLLCOwner.Entity { get { return Entity; } }
        public bool isTesting { get; set; }
        public SOLNOTECSettings Settings { get; } = new SOLNOTECSettings();
        public DeviceUxCategory UxCategory { get; set; }
        /// <summary>The events this device offers the host, by name.</summary>
        public Dictionary<string, SOLNOTECEvent> Events { get; } = new Dictionary<string, SOLNOTECEvent>();
        /// <summary>Own properties by name (SOLNOTECProperty&lt;T&gt;), shown to the host when set.</summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>No licence client is part of this framework: a paired device is not licensed.</summary>
        public bool isLicensed { get { return false; } }

        /// <summary>The errors of the last configuration pass; empty when it completed.</summary>
        public Dictionary<string, string> eDict { get { return form.errors; } }

        /// <summary>The console: each line goes to the owner's console while debugging.</summary>
        public Action<string> toConsole { get { return onConsole; } }

        public void onException(string message, Exception ex)
        {
            CrestronConsole.PrintLine($"{_module} {_name} EXCEPTION {message}: {ex}");
        }

        #region LIFECYCLE
        public virtual void updateDevice(SOLNOTECBaseDevice device) { }
        public virtual void Link() { }
        public virtual void Update() { onConsole?.Invoke($"{_module} {_name} Update"); }
        public virtual void onInitialize() { onUpdate(); }
        public virtual void onUpdate() { Update(); }

        /// <summary>Fires the event of that name; an unknown name is ignored.</summary>
        public virtual void Trigger(string name)
        {
            if (Events.ContainsKey(name))
                Events[name].Trigger();
        }

        public virtual void onLicenseExpired()
        {
            onConsole?.Invoke($"{_module} {_name} licence expired");
            onUpdate();
        }

        public virtual void onIsLicensed()
        {
            onConsole?.Invoke($"{_module} {_name} licensed");
            onUpdate();
        }
        #endregion

        #region CONFIGURATION
        /// <summary>Takes the values of a pass into the form; eDict holds what it refused.</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            form.apply(values);
            if (Settings.promptListName && form.wasReceived(listNameField))
                Settings.listName = form.getString(listNameField);
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>Always an object, empty when the pass is valid.</summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() { return new ConfigurationItemErrors(eDict); }

        /// <summary>A configuration pass completed.</summary>
        protected void onEnd() { onConsole?.Invoke($"{_module} {_name} configured"); }

        /// <summary>Shows the device under the list name the installer gave, else its own name.</summary>
        public void settingListName(SOLNOTECBaseDevice device, string listName)
        {
            SetPropertyValue(listNameField, string.IsNullOrWhiteSpace(listName) ? device.Name : listName);
        }

        /// <summary>Drops the framework's tile fields: the device is shown by a native model.</summary>
        protected void removePropertiesUI()
        {
            Settings.promptScreen = Settings.promptClick = Settings.promptFields = Settings.promptPin = false;
            Settings.promptAuto = Settings.promptAutoSeconds = Settings.promptFeedback = Settings.promptTileOnly = Settings.promptIcons = false;
        }

        /// <summary>Sends every property again, so that the host shows their current values.</summary>
        protected void resendProperties()
        {
            foreach (var property in new List<KeyValuePair<string, object>>(PropertyValues))
                SetPropertyValue(property.Key, property.Value);
        }
        #endregion

        public override void Dispose()
        {
            disposeWrapper?.Invoke();
            base.Dispose();
        }
    }
}
