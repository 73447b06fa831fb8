using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Serialization;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Turns C# names and types into what the host sees: enum wire values, camelCased names, and the
    /// value type (and type reference) of a property.
    /// </summary>
    public static class SOLNOTECEntityConvert
    {
        private static readonly CamelCaseNamingStrategy camel = new CamelCaseNamingStrategy();

        /// <summary>The [EnumMember(Value=...)] of an enum member; null when it has none.</summary>
        public static string wireValue(Type enumType, string member)
        {
            return enumType.GetField(member)?.GetCustomAttribute<EnumMemberAttribute>()?.Value;
        }

        public static string camelCase(string name)
        {
            return camel.GetPropertyName(name, false);
        }

        /// <summary>
        /// The value type of a C# type. A class with an EntityDataType becomes a reference to its id; a
        /// list gives its items' value type and reference.
        /// </summary>
        public static void describe(Type type, out DriverEntityValueType valueType, out DriverEntityValueType itemType, out string typeRef, out string itemTypeRef)
        {
            PropertyTypes kind = SOLNOTECGetType.getPropertyType(type);
            valueType = SOLNOTECGetType.getDriverEntityValueType(kind);
            itemType = default(DriverEntityValueType);
            typeRef = null;
            itemTypeRef = null;
            if (kind == PropertyTypes.Object)
            {
                typeRef = dataTypeId(type);
            }
            else if (kind == PropertyTypes.List)
            {
                Type item = type.IsArray ? type.GetElementType() :
                    new[] { type }.Concat(type.GetInterfaces())
                        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?
                        .GetGenericArguments()[0] ?? typeof(object);
                itemType = SOLNOTECGetType.getDriverEntityValueType(SOLNOTECGetType.getPropertyType(item));
                itemTypeRef = dataTypeId(item);
            }
        }

        private static string dataTypeId(Type type)
        {
            return type.GetCustomAttribute<EntityDataTypeAttribute>()?.Id;
        }
    }
}
