/*
 * Maps a C# type to one of six kinds and then to the value type the host checks. getPropertyType
 * tests the type in a fixed order (nullable, bool, string or enum, numeric type code, enumerable),
 * and getDriverEntityValueType turns the resulting kind into a DriverEntityValueType. For example,
 * int? becomes int, then Integer, then DriverEntityValueType.Integer, and List<string> becomes
 * List, then Array.
 */
using System;
using System.Collections;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The kinds of value a C# type is shown as.
    /// </summary>
    public enum PropertyTypes
    {
        Object,
        Boolean,
        Integer,
        Number,
        String,
        List
    }

    /// <summary>
    /// Maps C# types to the value types the host validates.
    /// </summary>
    public static class SOLNOTECGetType
    {
        public static PropertyTypes getPropertyType<T>()
        {
            return getPropertyType(typeof(T));
        }

        /// <summary>Enums are strings (their available values); nullables are their value type.</summary>
        public static PropertyTypes getPropertyType(Type type)
        {
            // Nullable<T> is replaced by its T, so bool? and bool give the same kind. Any other
            // type is left as it is.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return PropertyTypes.Boolean;
            // This test must stay ahead of the type-code switch and the IEnumerable test. An
            // enum's type code is that of its underlying integer, and string implements
            // IEnumerable, so either would otherwise be misread.
            if (type == typeof(string) || type.IsEnum) return PropertyTypes.String;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return PropertyTypes.Integer;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return PropertyTypes.Number;
            }
            // Only types whose code is Object reach this point, together with leftovers such as
            // char and DateTime. Arrays and collections become List, and everything else becomes
            // Object.
            return typeof(IEnumerable).IsAssignableFrom(type) ? PropertyTypes.List : PropertyTypes.Object;
        }

        /// <summary>
        /// Gives the same result as the one-argument overload, whatever the owner and T are.
        /// </summary>
        public static DriverEntityValueType getDriverEntityValueType<T>(ICPLLCOwner owner, PropertyTypes propertyType)
        {
            return getDriverEntityValueType(propertyType);
        }

        public static DriverEntityValueType getDriverEntityValueType(PropertyTypes propertyType)
        {
            switch (propertyType)
            {
                case PropertyTypes.Boolean: return DriverEntityValueType.Boolean;
                case PropertyTypes.Integer: return DriverEntityValueType.Integer;
                case PropertyTypes.Number: return DriverEntityValueType.Number;
                case PropertyTypes.String: return DriverEntityValueType.String;
                case PropertyTypes.List: return DriverEntityValueType.Array;
                default: return DriverEntityValueType.Object;
            }
        }
    }
}
