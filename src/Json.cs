/*
 * Typed lookups in the options dictionary that Program deserializes from the command line. Each
 * goes through Get, so a null dictionary, a missing key and a JSON null all give null, and any
 * other value is converted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DrareVik.Client {
    // one value of an options object parsed from JSON; null where absent
    public static class Json {
        static object Get(Dictionary<string, object> o, string key) {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> o, string key) {
            var v = Get(o, key);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool? Bool(Dictionary<string, object> o, string key) {
            var v = Get(o, key);
            return v == null ? (bool?) null : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static int? Int(Dictionary<string, object> o, string key) {
            var v = Get(o, key);
            // A JSON decimal such as 2.5 rounds to 2, while text that is not a number throws.
            return v == null ? (int?) null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }
    }
}
