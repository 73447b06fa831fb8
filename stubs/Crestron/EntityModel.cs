/*
 * Stand-in for the Crestron Home host's driver SDK (entity model): it cannot be had here. It keeps,
 * per entity, the configuration values last applied, the properties with their values, the
 * commands, the events, the type references and the paired devices, and tells the host when the
 * definition changed. The host side (the example host and the tests) reads and invokes them here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
        public string ControllerId { get; set; } = "root";
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Uninitialized, Boolean, Number, Integer, String, Array, Object, Entity, Device, LocalizedString,
        NumericRange, RelativeRange, AvailableValue, Any, EntityDictionary, DeviceDictionary
    }

    /// <summary>A value the host sends or shows.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }
        public object Value { get; }
        public override string ToString() { return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture); }
    }

    public struct DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text) { Text = text; }
        public string Text { get; }
    }

    public class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString label) { Value = value; Label = label; }
        public string Value { get; }
        public DriverEntityLocalizedString Label { get; }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, string itemTypeRef, object range,
            string units, IList<DriverEntityAvailableValue> availableValues, IDictionary<string, DriverEntityPropertyDefinition> properties)
        {
            Type = type; ItemType = itemType; ItemTypeRef = itemTypeRef; Units = units;
            AvailableValues = availableValues; Properties = properties;
        }
        public DriverEntityValueType Type { get; }
        public DriverEntityValueType ItemType { get; }
        public string ItemTypeRef { get; }
        public string Units { get; }
        public IList<DriverEntityAvailableValue> AvailableValues { get; }
        public IDictionary<string, DriverEntityPropertyDefinition> Properties { get; }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityPropertyDefinition(DriverEntityLocalizedString name, string typeRef, DriverEntityTypeDefinition type,
            string rangeProperty = null, string relativeRangeProperty = null, object defaultValue = null, string availableValuesProperty = null)
        {
            Name = name; TypeRef = typeRef; Type = type; RangeProperty = rangeProperty;
            RelativeRangeProperty = relativeRangeProperty; AvailableValuesProperty = availableValuesProperty;
        }
        public DriverEntityLocalizedString Name { get; }
        public string TypeRef { get; }
        public DriverEntityTypeDefinition Type { get; }
        public string RangeProperty { get; }
        public string RelativeRangeProperty { get; }
        public string AvailableValuesProperty { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Field id to error text; empty when the configuration is valid.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors() { }
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
    }

    /// <summary>One field (or step, or link) of a configuration form.</summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>string, number, boolean, choice, step or link</summary>
        public string Type { get; set; }
        public string Placeholder { get; set; }
        public object DefaultValue { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Create, Update }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Args = args; }

        /// <summary>The form the host shows.</summary>
        public DataDrivenConfigurationControllerArgs Args { get; }

        /// <summary>The values last applied.</summary>
        public IDictionary<string, DriverEntityValue?> Values { get; private set; } = new Dictionary<string, DriverEntityValue?>();

        /// <summary>The host applies the values the user entered.</summary>
        public virtual ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            Values = new Dictionary<string, DriverEntityValue?>(values ?? new Dictionary<string, DriverEntityValue?>());
            return new ConfigurationItemErrors();
        }
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply, object onBegin, object onEnd)
            : base(args)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            base.ApplyConfiguration(action, stepId, values);
            return apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
        }
    }

    public class DelegateCommandInstance
    {
    }

    /// <summary>A type an entity registers with the host.</summary>
    public class EntityTypeInstance
    {
        public EntityTypeInstance(DriverEntityTypeDefinition definition, Type type) { Definition = definition; Type = type; }
        public DriverEntityTypeDefinition Definition { get; }
        public Type Type { get; }
    }

    /// <summary>
    /// An entity the host shows: configuration, properties, commands, events, type references and paired devices.
    /// </summary>
    public class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly List<ReflectedAttributeDriverEntity> paired = new List<ReflectedAttributeDriverEntity>();

        public ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public IDictionary<string, object> PropertyValues { get; } = new ConcurrentDictionary<string, object>();
        public IDictionary<string, Action<IDictionary<string, DriverEntityValue>>> CommandHandlers { get; } = new ConcurrentDictionary<string, Action<IDictionary<string, DriverEntityValue>>>();
        /// <summary>Event name to the times it was raised.</summary>
        public IDictionary<string, int> EventCounts { get; } = new ConcurrentDictionary<string, int>();
        public IDictionary<string, EntityTypeInstance> TypeReferences { get; } = new ConcurrentDictionary<string, EntityTypeInstance>();
        public int DefinitionVersion { get; private set; }

        public event Action<string, object> PropertyChanged;
        public event Action<string> EventRaised;
        public event Action DefinitionChanged;

        public void SetPropertyValue(string name, object value)
        {
            PropertyValues[name] = value;
            PropertyChanged?.Invoke(name, value);
        }

        public void RaiseEvent(string name)
        {
            EventCounts[name] = EventCounts.TryGetValue(name, out int count) ? count + 1 : 1;
            EventRaised?.Invoke(name);
        }

        /// <summary>The host runs a command; false when the entity has none of that name.</summary>
        public bool InvokeCommand(string name, IDictionary<string, DriverEntityValue> arguments = null)
        {
            if (!CommandHandlers.TryGetValue(name, out var handler))
                return false;
            handler(arguments ?? new Dictionary<string, DriverEntityValue>());
            return true;
        }

        public bool AddTypeReference(string name, EntityTypeInstance type)
        {
            TypeReferences[name] = type;
            return true;
        }

        public bool RemoveTypeReference(string name)
        {
            return TypeReferences.Remove(name);
        }

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionVersion++;
            DefinitionChanged?.Invoke();
        }

        public IList<ReflectedAttributeDriverEntity> PairedDevices
        {
            get { lock (paired) return paired.ToArray(); }
        }

        protected void AddPairedDevice(ReflectedAttributeDriverEntity device)
        {
            lock (paired) paired.Add(device);
        }

        public virtual void Dispose()
        {
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
    }
}
