/*
 * Checks whether text is a number of a given .NET numeric type and parses it into that type.
 * Before that it can strip the literal text that a composite format such as "Price: {0:C}" puts
 * around the value. IsNumber and ToNumber share TrimFormat and the same per-type rules. Decimal
 * and Double use NumberStyles.Any with the current UI culture. The integer types and Single use
 * the single-argument TryParse, which follows the thread's current culture and default styles. A
 * nullable type is unwrapped first, and empty text counts as a valid null for it. Non-numeric
 * types raise ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DevComponents.WPF.Controls
{
    public static class StringExtensions
    {
        /// <summary>
        /// Only tests whether the text parses as a double. With integer set, NumberStyles.Integer
        /// rejects decimal points and thousands separators, so "1.5" fails. An integer too large
        /// for int, such as "99999999999", still passes because the value is read as a double.
        /// </summary>
        public static bool IsNumber(this string str, bool integer = false, string format = null)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            if (!string.IsNullOrEmpty(format))
                str = TrimFormat(str, format);

            var style = integer ? NumberStyles.Integer : NumberStyles.Any;
            double number;
            return double.TryParse(str, style, CultureInfo.CurrentUICulture, out number);
        }

        public static bool IsNumber(this string str, Type numberType, string format = null)
        {
            if (string.IsNullOrEmpty(str))
            {
                // Empty text is a valid number only when the target type is nullable, since
                // ToNumber maps it to null.
                if (numberType == null)
                    return false;

                return numberType.IsNullable();
            }

            if (!string.IsNullOrEmpty(format))
                str = TrimFormat(str, format);

            // Without a type the check falls back to a double with NumberStyles.Any; format has
            // already been trimmed, so it is not passed on.
            if (numberType == null)
                return IsNumber(str);
            
            if (numberType.IsNullable())
                numberType = Nullable.GetUnderlyingType(numberType);

            var typeCode = Type.GetTypeCode(numberType);
            switch (typeCode)
            {
                case TypeCode.Byte:
                    byte vByte;
                    return byte.TryParse(str, out vByte);
                case TypeCode.Decimal:
                    decimal vDecimal;
                    return decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentUICulture, out vDecimal);
                case TypeCode.Double:
                    double vDouble;
                    return double.TryParse(str, NumberStyles.Any, CultureInfo.CurrentUICulture, out vDouble);
                case TypeCode.Int16:
                    short vInt16;
                    return short.TryParse(str, out vInt16);
                case TypeCode.Int32:
                    int vInt32;
                    return int.TryParse(str, out vInt32);
                case TypeCode.Int64:
                    long vInt64;
                    return long.TryParse(str, out vInt64);
                case TypeCode.SByte:
                    sbyte vSByte;
                    return sbyte.TryParse(str, out vSByte);
                case TypeCode.Single:
                    float vSingle;
                    return float.TryParse(str, out vSingle);
                case TypeCode.UInt16:
                    ushort vUInt16;
                    return ushort.TryParse(str, out vUInt16);
                case TypeCode.UInt32:
                    uint vUInt32;
                    return uint.TryParse(str, out vUInt32);
                case TypeCode.UInt64:
                    ulong vUInt64;
                    return ulong.TryParse(str, out vUInt64);
                // Any non-numeric type code, such as Boolean, Char or String, ends up here.
                default:
                    throw new ArgumentException(string.Format("{0} is not a valid number type.", numberType));
            }
        }

        /// <summary>
        /// ToNumber returns null when parsing fails, so for a non-nullable T the unboxing cast
        /// throws NullReferenceException, and for a nullable T it yields null. Otherwise the cast
        /// succeeds, because the boxed value always has exactly the underlying type of T.
        /// </summary>
        public static T ToNumber<T>(this string str, string format = null)
        {
            var number = ToNumber(str, typeof(T), format);
            
            return (T)number;
        }

        public static object ToNumber(this string str, Type numberType, string format = null)
        {
            // A missing type means double, matching IsNumber. The empty-text shortcut applies only
            // to nullable types; for other types, empty text fails the parse and gives null.
            if (numberType == null)
            {
                numberType = typeof(double);
            }
            else if (numberType.IsNullable())
            {
                if (string.IsNullOrEmpty(str))
                    return null;

                numberType = Nullable.GetUnderlyingType(numberType);
            }

            if (!string.IsNullOrEmpty(format) && str != null)
                str = TrimFormat(str, format);

            var typeCode = Type.GetTypeCode(numberType);
            byte vByte;
            decimal vDecimal;
            double vDouble;
            short vInt16;
            int vInt32;
            long vInt64;
            sbyte vSByte;
            float vSingle;
            ushort vUInt16;
            uint vUInt32;
            ulong vUInt64;
            switch (typeCode)
            {
                case TypeCode.Byte:
                    if (byte.TryParse(str, out vByte))
                        return vByte;
                    break;
                case TypeCode.Decimal:
                    if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.CurrentUICulture, out vDecimal))
                        return vDecimal;
                    break;
                case TypeCode.Double:
                    if (double.TryParse(str, NumberStyles.Any, CultureInfo.CurrentUICulture, out vDouble))
                        return vDouble;
                    break;
                case TypeCode.Int16:
                    if (short.TryParse(str, out vInt16))
                        return vInt16;
                    break;
                case TypeCode.Int32:
                    if (int.TryParse(str, out vInt32))
                        return vInt32;
                    break;
                case TypeCode.Int64:
                    if (long.TryParse(str, out vInt64))
                        return vInt64;
                    break;
                case TypeCode.SByte:
                    if (sbyte.TryParse(str, out vSByte))
                        return vSByte;
                    break;
                case TypeCode.Single:
                    if (float.TryParse(str, out vSingle))
                        return vSingle;
                    break;
                case TypeCode.UInt16:
                    if (ushort.TryParse(str, out vUInt16))
                        return vUInt16;
                    break;
                case TypeCode.UInt32:
                    if (uint.TryParse(str, out vUInt32))
                        return vUInt32;
                    break;
                case TypeCode.UInt64:
                    if (ulong.TryParse(str, out vUInt64))
                        return vUInt64;
                    break;
                default:
                    throw new ArgumentException(string.Format("{0} is not a valid number type.", numberType));
            }

            // Reached only after a failed parse; a caller cannot tell this null from the one
            // returned for empty text with a nullable type.
            return null;
        }

        /// <summary>
        /// Removes the literal text outside the first {...} of format from the ends of str, each
        /// part only when it is present. Example: format "$ {0:N2} USD" has the prefix "$ "
        /// (bracketStart 2) and the suffix " USD", so "$ 1.00 USD" becomes "1.00". The braces must
        /// enclose at least one character, otherwise str comes back unchanged.
        /// </summary>
        private static string TrimFormat(string str, string format)
        {
            var bracketStart = format.IndexOf('{');
            if (bracketStart >= 0)
            {
                var bracketEnd = format.IndexOf('}');

                if (bracketEnd > bracketStart + 1)
                {
                    if (bracketStart > 0)
                    {
                        //str = prefix + number
                        var prefix = format.Substring(0, bracketStart);
                        if (str.StartsWith(prefix))
                            str = str.Remove(0, bracketStart);
                    }
                    if (bracketEnd < format.Length - 1)
                    {
                        //str = number + suffix
                        var suffix = format.Substring(bracketEnd + 1, format.Length - bracketEnd - 1);
                        if (str.EndsWith(suffix))
                            str = str.Remove(str.Length - suffix.Length);
                    }
                }
            }

            return str;
        }
        
    }

}
