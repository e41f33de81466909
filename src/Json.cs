/*
 * Thin helpers around JavaScriptSerializer. Parse turns text into a string-keyed dictionary, Write
 * serializes any object graph, and the Get helpers read one key with a fallback. GetBool and
 * GetInt both go through GetString, so a stored value is first rendered as invariant text and then
 * parsed again. That is why a JSON number, a boolean or a quoted string are all accepted for the
 * same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace LiteGet
{
    /// <summary>
    /// 最小 JSON 读写：框架自带的 JavaScriptSerializer，不引第三方包。
    /// </summary>
    internal static class Json
    {
        // 对象解析成 Dictionary；不是对象（数组、null 等）时抛异常
        public static Dictionary<string, object> Parse(string text)
        {
            var obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            // A document that is the JSON literal null deserializes to null, and this turns it
            // into a FormatException.
            if (obj == null) throw new FormatException("JSON 不是对象");
            return obj;
        }

        public static string Write(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        // 缺键或 null → 默认值
        public static string GetString(Dictionary<string, object> obj, string key, string def)
        {
            object v;
            if (obj == null || !obj.TryGetValue(key, out v) || v == null) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // true / "true" / "1" / 1 为真；false / "false" / "0" / 0 为假；其余 → 默认值
        public static bool GetBool(Dictionary<string, object> obj, string key, bool def)
        {
            var s = GetString(obj, key, null);
            if (s == null) return def;
            // Convert.ToString renders a JSON boolean as "True", so lowering the case is what lets
            // true match here, and Trim lets " 1 " count.
            s = s.Trim().ToLowerInvariant();
            if (s == "true" || s == "1") return true;
            if (s == "false" || s == "0") return false;
            return def;
        }

        public static int GetInt(Dictionary<string, object> obj, string key, int def)
        {
            int n;
            return int.TryParse(GetString(obj, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : def;
        }
    }
}
