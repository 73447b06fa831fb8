using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Configuration;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A platform driver: its settings form, and the paired devices it hands the host.
    /// </summary>
    public class CPLLCSDKPlatform : ReflectedAttributeDriverEntity
    {
        public const string ipAddresses = "ipAddresses";
        public const string C_Y = "\u001b[33m";
        public const string C_X = "\u001b[0m";

        /// <summary>Debug on from driver start, without a flag file.</summary>
        public static bool debugAtStart;

        public Action<string> onConsole;

        protected readonly CPLLCSDKForm form = new CPLLCSDKForm();
        protected readonly DriverControllerCreationArgs _argsSettings;
        protected readonly DriverImplementationResources _dp;
        protected readonly SOLNOTECBaseDevice _config;
        protected readonly string _name;
        protected readonly string _text;
        protected CPLLCIO cio;
        protected bool _is_hybrid;
        protected readonly SOLNOTECDebugSwitch debugSwitch;

        private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice config, string name, string text)
            : base(args?.ControllerId ?? name)
        {
            _argsSettings = args;
            _dp = resources;
            _config = config;
            _name = name;
            _text = text;
            _is_hybrid = debugAtStart;
            debugSwitch = new SOLNOTECDebugSwitch(GetType().Assembly, name, debugAtStart) { onException = onException, onChanged = on => handleDebug() };
            debugSwitch.Start();
            if (debugSwitch.isOn)
                handleDebug();
        }

        /// <summary>The console while debugging, else null.</summary>
        public Action<string> toConsole { get { return onConsole; } }

        /// <summary>The temperature scale the installer chose: "F" or "C".</summary>
        public string tempScale { get { return form.getTempScale(); } }

        /// <summary>True when paired devices offer a list name.</summary>
        public bool promptLists { get; set; }

        /// <summary>True when paired fans show as the host's native fans rather than the framework tile.</summary>
        public bool useNativeFans { get; set; }

        /// <summary>True when the platform's relays may also be shown as lights (the "as light" option and Polling).</summary>
        public virtual bool relaysAsLights() { return false; }

        #region CONFIGURATION
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_name}.base.ApplyConfigurationItems({action},{stepId})");
            form.apply(values);
            return handleApplyConfigurationItemsReturn();
        }

        public IDictionary<string, string> currentErrors() { return form.errors; }

        /// <summary>Always an object, empty when the pass is valid.</summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() { return new ConfigurationItemErrors(form.errors); }

        public void invalidIPAddress()
        {
            onConsole?.Invoke($"{_name}.invalidIPAddress");
            form.invalid(ipAddresses);
        }
        #endregion

        #region PAIRED DEVICES
        /// <summary>True when the device is paired already.</summary>
        public bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired) return paired.ContainsKey(device.ID);
        }

        /// <summary>Hands a paired device to the host and links it.</summary>
        public void establishPairedDevice(CPLLCSDKPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke($"{_name}.establishPairedDevice {device.ID} {category}");
            extension.UxCategory = category;
            lock (paired) paired[device.ID] = extension;
            extension.Link();
            AddPairedDevice(extension);
            extension.onInitialize();
        }

        /// <summary>A device's state changed: its paired device shows it.</summary>
        public void onUpdate(SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension extension;
            lock (paired) paired.TryGetValue(device.ID, out extension);
            extension?.onUpdate();
        }

        /// <summary>The list of paired devices is complete or changed.</summary>
        public void onEnd()
        {
            onConsole?.Invoke($"{_name}.onEnd");
            RaiseDefinitionChangedEvent();
        }
        #endregion

        #region REPORTING
        public void onError(string message)
        {
            CrestronConsole.PrintLine($"{C_Y}{_name} ERROR {message}{C_X}");
        }

        public void onException(string message, Exception ex)
        {
            CrestronConsole.PrintLine($"{C_Y}{_name} EXCEPTION {message}: {ex}{C_X}");
        }

        /// <summary>Hands the debugging console, or none, to the platform.</summary>
        protected virtual void handleDebug()
        {
            onConsole = debugSwitch.isOn ? debugSwitch.Log : (Action<string>)null;
            onConsole?.Invoke($"{_name}.handleDebug");
        }
        #endregion

        public override void Dispose()
        {
            onConsole?.Invoke($"{_name}.Dispose");
            List<CPLLCSDKPlatformExtension> all;
            lock (paired) all = new List<CPLLCSDKPlatformExtension>(paired.Values);
            foreach (var extension in all)
                extension.Dispose();
            debugSwitch.Dispose();
            base.Dispose();
        }
    }
}
