using System;

using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Base class for the serializable type definitions
    /// </summary>
    public class SOLNOTECTypeDefinition<T> : ICPLLCTypeDefinition
    {
        private Action<string> _onConsole;

        public Action<string> onConsole
        {
            get { return (SOLNOTEC()?.isTesting ?? true) ? _onConsole : null; } // shut off TypeDef debugging unless we need it
            set { _onConsole = value; }
        }

        public Action<string, Exception> onException;

        public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;

        private string _name;

        /// <inheritdoc />
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private ReflectedAttributeDriverEntity _parent;

        internal ReflectedAttributeDriverEntity parent()
        {
            return _parent;
        }

        internal void parent(ReflectedAttributeDriverEntity value)
        {
            _parent = value;
        }

        private ICPLLCOwner _SOLNOTEC;

        internal ICPLLCOwner SOLNOTEC()
        {
            return _SOLNOTEC;
        }

        internal void SOLNOTEC(ICPLLCOwner value)
        {
            _SOLNOTEC = value;
        }

        private DelegateCommandInstance _delegate;

        internal DelegateCommandInstance actualDelegate()
        {
            return _delegate;
        }

        internal void actualDelegate(DelegateCommandInstance value)
        {
            _delegate = value;
        }

        private Type _type;

        internal Type classType()
        {
            return _type;
        }

        internal void classType(Type value)
        {
            _type = value;
        }

        private List<KeyValuePair<string, DriverEntityPropertyDefinition>> _Properties;

        public List<KeyValuePair<string, DriverEntityPropertyDefinition>> _properties
        {
            get { return _Properties; }
            set { _Properties = value; }
        }

        private List<DriverEntityAvailableValue> _AvailableValues;

        public List<DriverEntityAvailableValue> _availableValues
        {
            get { return _AvailableValues; }
            set { _AvailableValues = value; }
        }

        /// <summary>
        /// ctor(s)
        /// </summary>
        public SOLNOTECTypeDefinition() { }
        public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name) : this(owner, name, null) { }
        public SOLNOTECTypeDefinition(ICPLLCOwner owner, string name, Type type)
        {
            SOLNOTEC(owner);
            Name = name;
            parent(_SOLNOTEC.Entity);
            classType(type); // when an actual SOLNOTEC type is associated with this definition
            _properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
            _availableValues = new List<DriverEntityAvailableValue>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return "TypeDef{" + Name + "}";
        }

        /// <summary>
        /// Utility(one of - generate available values based on a C# defined enum
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void AddEnumAvailableValues<T1>()
        {
            // we need to iterate the names of a standard C# enum type but in a way that respects the typedef
            onConsole?.Invoke("TypeDef{" + Name + "}.AddTypeDefs");

            AddEnumAvailableValues(typeof(T1));
        }

        public void AddEnumAvailableValues(Type enumType)
        {
            // we need to iterate the names of a standard C# enum type but in a way that respects the typedef
            onConsole?.Invoke("TypeDef{" + Name + "}.AddTypeDefs " + enumType.Name);

            foreach (string sourceValue in Enum.GetNames(enumType))
            {
                string drv = SOLNOTECEntityConvert.wireValue(enumType, sourceValue);
                if (drv == null)
                {
                    AddAvailableValues(new List<string>() { sourceValue });
                }
                else
                {
                    _availableValues.Add(new DriverEntityAvailableValue(drv, new DriverEntityLocalizedString(drv)));
                }
            }
        }

        /// <summary>
        /// Utility(one of) - SOLNOTEC will present this property as an enum, with these strings as the available choices.
        /// <para>CAUTION! The strings become the camelized public interface for the driver. There's no easy way to change this afterwards
        /// without breaking existing users</para>
        /// </summary>
        /// <param name="availableValues"></param>
        public void AddAvailableValues(List<string> availableValues)
        {
            // standard C# strings
            onConsole?.Invoke("TypeDef{" + Name + "}.AddAvailableValues");
            foreach (string sourceValue in availableValues)
            {
                var drv = SOLNOTECEntityConvert.camelCase(sourceValue);
                var caption = new DriverEntityLocalizedString(sourceValue);
                _availableValues.Add(new DriverEntityAvailableValue(drv, caption));
            }
        }

        /// <summary>
        /// Utility - to create a reference to a type definition registered elsewhere
        /// </summary>
        /// <param name="name"></param>
        /// <param name="typeRef"></param>
        public void AddProperty(string name, string typeRef)
        {
            onConsole?.Invoke("TypeDef{" + Name + "}.AddProperty " + name + ":" + typeRef);

            // guarantee
            if (_properties == null)
            {
                _properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
            }

            // the entity type definition ultimately governs how a DATA value will be validated
            DriverEntityPropertyDefinition propDef = new DriverEntityPropertyDefinition(
                default(DriverEntityLocalizedString), 
                typeRef, 
                null
                );
            _properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, propDef));
        }

        /// <summary>
        /// Utility(one of) - generate a value type item based on a C# data type
        /// </summary>
        /// <typeparam name="typeref">if this is specified, no other options can be used</typeparam>
        /// <typeparam name="itemTypeRef">if the typeref is"list" or "dict" this must be specified</typeparam>
        /// <typeparam name="T"></typeparam>
        public void AddProperty<T1>(string name, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues = null, string units = null)
        {
            AddProperty(name, typeof(T1), typeRef, itemTypeRef, rangeProperty, relativeRange, availableValues, units);
        }
        public void AddProperty(string name, Type type, string typeRef = null, string itemTypeRef = null, string rangeProperty = null, string relativeRange = null, string availableValues = null, string units = null)
        {
            onConsole?.Invoke("TypeDef{" + Name + "}.AddProperty " + name + ":" + type.Name);

            // guarantee
            if (_properties == null)
            {
                _properties = new List<KeyValuePair<string, DriverEntityPropertyDefinition>>();
            }

            DriverEntityValueType driver; // can't ignore this. it's defined by the validation rules of the system
            DriverEntityValueType driverItem; // the value type of the items of a list or dictionary
            string driverTypeRef; // if not empty this is the GUID of another typedef that should become the type for this DAvalue
            string driverItemTypeRef; // if not empty, this is the GUID of another typedef that should become the type for the items
            SOLNOTECEntityConvert.describe(type, out driver, out driverItem, out driverTypeRef, out driverItemTypeRef);

            driverTypeRef = typeRef ?? driverTypeRef;
            driverItemTypeRef = itemTypeRef ?? driverItemTypeRef;

            // [{"name":"type","value":1},{"name":"typeRef","value":"DA-DaikinOneBackupMode"}]
            DriverEntityTypeDefinition valueTypeDef = driverTypeRef == null ?
                new DriverEntityTypeDefinition(driver, driverItem, driverItemTypeRef, null, units, null, null) :
                null; // if we have typeref we can't do ANY other type definition

            DriverEntityPropertyDefinition def = new DriverEntityPropertyDefinition(
                default(DriverEntityLocalizedString),
                driverTypeRef,
                valueTypeDef,
                rangeProperty,
                relativeRange,
                null,
                availableValues
                );

            _properties.Add(new KeyValuePair<string, DriverEntityPropertyDefinition>(name, def));

            onConsole?.Invoke(string.Format("TypeDef{{{0}}}.AddProperty {1}:{2}/{3} typeRef={4}   itemTypeRef={5}",
                Name,
                name,
                driver,
                driverItem,
                driverTypeRef,
                driverItemTypeRef
                ));
        }

        /// <inheritdoc />
        public void Create()
        {
            onConsole?.Invoke("TypeDef{" + Name + "}.Create");

            Dictionary<string, DriverEntityPropertyDefinition> props = _properties.Count == 0 ?
                null :
                _properties?.ToDictionary(kv => kv.Key, kv => kv.Value);

            List<DriverEntityAvailableValue> values = _availableValues.Count == 0 ?
                null :
                _availableValues?.ToList();

            // could also specify a custom one for the EntityModel based on the PropertyType of T?
            PropertyTypes propertyType = SOLNOTECGetType.getPropertyType<T>();
            CPLLCSDKEntityTypeInstance newType = new CPLLCSDKEntityTypeInstance(
                new DriverEntityTypeDefinition(
                    SOLNOTECGetType.getDriverEntityValueType<T>(SOLNOTEC(), propertyType),
                    default(DriverEntityValueType),
                    null,
                    null,
                    null,
                    values,
                    props
                    ),
                classType());

            parent().AddTypeReference(this.Name, newType);

            onConsole?.Invoke("TypeDef{" + Name + "}.Create done");
        }

        /// <inheritdoc />
        public void Remove()
        {
            onConsole?.Invoke("TypeDef{" + Name + "}.Remove");

            // notify the owner of the entity
            parent().RemoveTypeReference(Name);
        }
    }
}
