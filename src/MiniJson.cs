/*
 * Parses JSON text into plain .NET objects by recursive descent over one shared index. Parse
 * starts at zero, and Value looks at the next character to hand off to Obj, Arr or Str, or to read
 * a literal or number itself. Each reader moves the index, passed by ref, past what it consumed,
 * and Parse then requires that the whole string was used. The extension accessors read typed
 * values out of the resulting dictionaries. When a key is missing or holds another type, they fall
 * back to a default, null or empty result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvenMoreMaps
{
    // Minimal JSON reader. Objects -> Dictionary<string,object>, arrays -> List<object>,
    // numbers -> double, plus string/bool/null. The accessors below handle the casting.
    public static class MiniJson
    {
        /// <summary>
        /// Only whitespace may follow the top-level value; for "[1, 2] x" the index stops at 7 and
        /// the call throws.
        /// </summary>
        public static object Parse(string s)
        { int i = 0; var v = Value(s, ref i); Ws(s, ref i); if (i != s.Length) throw new FormatException($"JSON: trailing data at {i}"); return v; }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i); if (i >= s.Length) throw new FormatException("JSON: unexpected end");
            char c = s[i];
            if (c == '{') return Obj(s, ref i);
            if (c == '[') return Arr(s, ref i);
            if (c == '"') return Str(s, ref i);
            // Literals are matched case-sensitively by ordinal comparison, so "True" falls through
            // to the number scan and throws as a bad token.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException($"JSON: bad token at {i}");
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static Dictionary<string, object> Obj(string s, ref int i)
        {
            // i++ steps over the opening brace; an object is empty only when '}' follows directly
            // after optional whitespace.
            var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                // Keys must be quoted strings, so after a trailing comma Str meets '}' and throws.
                Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i);
                if (s[i] != ':') throw new FormatException($"JSON: expected ':' at {i}"); i++;
                // A repeated key overwrites the earlier value, so its last occurrence wins.
                d[k] = Value(s, ref i); Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; break; }
                throw new FormatException($"JSON: expected ',' or '}}' at {i}");
            }
            return d;
        }

        static List<object> Arr(string s, ref int i)
        {
            var l = new List<object>(); i++; Ws(s, ref i);
            // A trailing comma is rejected because Value then finds ']' and reports a bad token.
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i)); Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; break; }
                throw new FormatException($"JSON: expected ',' or ']' at {i}");
            }
            return l;
        }

        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException($"JSON: expected string at {i}"); i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\')
                {
                    // Any escaped character not listed below, such as a quote, backslash or slash,
                    // is appended as it is.
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break; case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        // Reads exactly four hex digits as one UTF-16 code unit; a surrogate pair
                        // arrives as two escapes appended one after another.
                        case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // Leaves the index just past the closing quote.
            i++; return sb.ToString();
        }

        // ---- accessors ----
        public static float F(this Dictionary<string, object> d, string k, float def = 0f) => d.TryGetValue(k, out var v) && v is double dv ? (float)dv : def;
        public static int I(this Dictionary<string, object> d, string k, int def = 0) => d.TryGetValue(k, out var v) && v is double dv ? (int)dv : def;
        public static bool B(this Dictionary<string, object> d, string k, bool def = false) => d.TryGetValue(k, out var v) && v is bool bv ? bv : def;
        public static string S(this Dictionary<string, object> d, string k, string def = null) => d.TryGetValue(k, out var v) && v is string sv ? sv : def;
        public static float[] FA(this Dictionary<string, object> d, string k)
        {
            // Returns null when the key is missing or not an array, unlike SA, which returns an
            // empty array. Each element goes through Convert.ToSingle, so a null element becomes 0
            // and a numeric string is parsed with the invariant culture.
            if (!d.TryGetValue(k, out var v) || !(v is List<object> l)) return null;
            var r = new float[l.Count];
            for (int i = 0; i < l.Count; i++) r[i] = Convert.ToSingle(l[i], CultureInfo.InvariantCulture);
            return r;
        }
        public static string[] SA(this Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v) || !(v is List<object> l)) return new string[0];
            // Non-string elements are dropped rather than converted.
            var l2 = new List<string>(); foreach (var x in l) if (x is string s) l2.Add(s);
            return l2.ToArray();
        }
        /// <summary>
        /// Returns null both for a missing key and for a value that is not an object.
        /// </summary>
        public static Dictionary<string, object> O(this Dictionary<string, object> d, string k) => d.TryGetValue(k, out var v) ? v as Dictionary<string, object> : null;
        /// <summary>
        /// Lazy iterator: yields nothing for a missing key or a non-array value, and skips elements
        /// that are not objects.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> OA(this Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) yield break;
            if (!(v is List<object> l)) yield break;
            foreach (var x in l) if (x is Dictionary<string, object> o) yield return o;
        }
    }
}
