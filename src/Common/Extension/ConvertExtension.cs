using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;

namespace Common.Extension
{
    /// <summary>
    /// 类型转换：null 或无法转换时返回默认值
    /// </summary>
    public static class ConvertExtension
    {
        /// <summary>
        /// Fractional numbers round to even, so 2.5 gives 2 and 3.5 gives 4, and overflow gives 0.
        /// Strings and all other values, null included, are parsed with invariant culture and give
        /// 0 when they cannot be parsed.
        /// </summary>
        public static int ToInt(this object obj)
        {
            if (obj is Enum) return Convert.ToInt32(obj);
            if (obj is IConvertible c and not string and not DateTime and not DBNull)
                try { return Convert.ToInt32(c, CultureInfo.InvariantCulture); } catch (OverflowException) { return 0; }
            return int.TryParse(obj?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : 0;
        }

        public static decimal ToDecimal(this object obj)
        {
            if (obj is IConvertible c and not string and not DateTime and not DBNull)
                try { return Convert.ToDecimal(c, CultureInfo.InvariantCulture); } catch (OverflowException) { return 0; }
            return decimal.TryParse(obj?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        /// <summary>
        /// Anything that is not already a DateTime, null included, is parsed with invariant
        /// culture. Parse failure gives DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(this object obj)
        {
            if (obj is DateTime d) return d;
            return DateTime.TryParse(obj?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// 枚举的 [Description]，没有时为枚举名
        /// </summary>
        public static string Description(this Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        public static T ToEntity<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
