/*
 * Helpers over JavaScriptSerializer that read values out of the untyped dictionaries it produces.
 * Every getter accepts any object, including null or a non-object, and returns a default, so
 * callers can chain Obj into Str or Num without null checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace LanteTix
{
    static class Json
    {
        /// <summary>
        /// The 16 MB limit caps how much JSON text the serializer will accept.
        /// </summary>
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        public static object Parse(string text) => S.DeserializeObject(text);
        public static string Write(object o) => S.Serialize(o);

        public static Dictionary<string, object> Obj(object o, string key) =>
            o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

        public static IEnumerable<Dictionary<string, object>> Arr(object o, string key)
        {
            // Yields nothing when the key is missing or not a list. Strings are excluded because
            // they are also IEnumerable, and non-object elements are skipped.
            if (o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is IEnumerable e && !(v is string))
                foreach (var x in e)
                    if (x is Dictionary<string, object> m) yield return m;
        }

        public static string Str(object o, string key, string def = "") =>
            o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;

        public static long Num(object o, string key, long def = 0)
        {
            if (o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v != null)
            {
                // A JSON 12.7 arrives as a double and rounds to 13. A value that cannot convert
                // falls back to def.
                try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
                catch { }
            }
            return def;
        }

        /// <summary>
        /// Only a real JSON boolean counts, so the string "true" yields def.
        /// </summary>
        public static bool Bool(object o, string key, bool def = false) =>
            o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is bool b ? b : def;
    }
}
