/*
 * Wraps one shared JavaScriptSerializer, limited to 64 MiB input and nesting depth 64. Typed
 * getters on the resulting dictionaries return a default instead of throwing when a key is
 * missing, null or the wrong shape.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ValdeLio {
    public static class J {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 64 };

        public static string Str(object o) { return Ser.Serialize(o); }
        public static Dictionary<string, object> Obj(string s) {
            if (string.IsNullOrWhiteSpace(s)) return new Dictionary<string, object>();
            // Blank input, or JSON whose top level is not an object (such as an array), yields an
            // empty dictionary.
            return Ser.DeserializeObject(s) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
        public static T To<T>(string s) { return Ser.Deserialize<T>(s); }
        public static string S(this Dictionary<string, object> d, string k, string def = null) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Numbers and numeric strings convert; anything Convert.ToInt64 rejects falls back to the
        /// default.
        /// </summary>
        public static long L(this Dictionary<string, object> d, string k, long def = 0) { object v; if (d != null && d.TryGetValue(k, out v) && v != null) try { return Convert.ToInt64(v); } catch { } return def; }
        /// <summary>
        /// Only a real JSON boolean counts; the string "true" returns the default.
        /// </summary>
        public static bool B(this Dictionary<string, object> d, string k, bool def = false) { object v; if (d != null && d.TryGetValue(k, out v) && v is bool) return (bool)v; return def; }
        public static Dictionary<string, object> D(this Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
        public static object[] A(this Dictionary<string, object> d, string k) {
            object v;
            if (d != null && d.TryGetValue(k, out v)) {
                if (v is object[]) return (object[])v;
                // Arrays normally arrive as object[], but ArrayList is accepted too. A missing or
                // non-array value gives an empty array, never null.
                if (v is System.Collections.ArrayList) return ((System.Collections.ArrayList)v).ToArray();
            }
            return new object[0];
        }
        public static Dictionary<string, object> N(params object[] kv) {
            var d = new Dictionary<string, object>();
            // Reads alternating key/value pairs. An unpaired last item is ignored, and a repeated
            // key keeps its later value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }
    }
