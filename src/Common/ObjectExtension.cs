/*
 * Adds two object helpers: JSON text from Newtonsoft defaults, and an emptiness test that goes by
 * ToString, so 0 or false count as filled while "  " counts as empty.
 */
using Newtonsoft.Json;

namespace Common
{
    public static class ObjectExtension
    {
        public static string ToJson(this object obj) => JsonConvert.SerializeObject(obj);

        /// <summary>
        /// null、DBNull 或空白字符串
        /// </summary>
        public static bool IsEmptyVal(this object obj) => obj == null || obj is DBNull || string.IsNullOrWhiteSpace(obj.ToString());
    }
}
