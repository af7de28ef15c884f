/*
 * Questions about a Type asked by the editors, pickers and drop handlers: nullable, numeric,
 * enumerable or list, the default value and the member type of a collection, and whether a
 * value is valid for an enum type. Uses no WPF type, so it can be tested on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True only for Nullable&lt;T&gt;; reference types are not counted.
        /// </summary>
        public static bool IsNullable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// What default(T) gives for the type: a zeroed instance of a value type, null for a
        /// reference type or Nullable&lt;T&gt;.
        /// </summary>
        public static object DefaultValue(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// True for the built-in integral and floating point types and decimal (also wrapped in
        /// Nullable&lt;T&gt;); enums are not numeric.
        /// </summary>
        public static bool IsNumeric(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return false;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return IsNumericIntegral(type);
            }
        }

        /// <summary>
        /// True for the built-in integral types (also wrapped in Nullable&lt;T&gt;); enums are not
        /// counted.
        /// </summary>
        public static bool IsNumericIntegral(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return false;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the type implements IEnumerable. A string is treated as a single value, not
        /// as a sequence of characters.
        /// </summary>
        public static bool IsEnumerable(this Type type)
        {
            return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
        }

        /// <summary>
        /// True when the type implements IList or IList&lt;T&gt;.
        /// </summary>
        public static bool IsList(this Type type)
        {
            return typeof(IList).IsAssignableFrom(type) || FindGenericInterface(type, typeof(IList<>)) != null;
        }

        /// <summary>
        /// The element type of an array or of the IEnumerable&lt;T&gt; the type implements;
        /// object when the collection is not typed.
        /// </summary>
        public static Type GetCollectionMemberType(this Type type)
        {
            if (type.IsArray)
                return type.GetElementType();

            var enumerable = FindGenericInterface(type, typeof(IEnumerable<>));
            return enumerable != null ? enumerable.GetGenericArguments()[0] : typeof(object);
        }

        /// <summary>
        /// True when value is a defined member of the enum type (a Nullable&lt;T&gt; is unwrapped).
        /// For a [Flags] enum a combination of defined flags is valid too. The value may be of the
        /// enum type or of an integral type; an enum of another type is not valid.
        /// </summary>
        public static bool IsValidEnumValue(this Type type, object value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || !type.IsEnum)
                return false;

            var valueType = value.GetType();
            if (valueType.IsEnum ? valueType != type : !valueType.IsNumericIntegral())
                return false;

            var enumValue = Enum.ToObject(type, value);
            if (Enum.IsDefined(type, enumValue))
                return true;

            if (!type.IsDefined(typeof(FlagsAttribute), false))
                return false;

            ulong allFlags = 0;
            foreach (var defined in Enum.GetValues(type))
                allFlags |= ToBits(defined);

            return (ToBits(enumValue) & ~allFlags) == 0;
        }

        private static ulong ToBits(object enumValue)
        {
            switch (Type.GetTypeCode(enumValue.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return Convert.ToUInt64(enumValue);
                default:
                    return unchecked((ulong)Convert.ToInt64(enumValue));
            }
        }

        private static Type FindGenericInterface(Type type, Type genericDefinition)
        {
            if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == genericDefinition)
                return type;

            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericDefinition);
        }
    }
}
