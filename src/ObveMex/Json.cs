/*
 * Reads and writes JSON by recursive descent. ParseObject drives ParseValue over one index passed
 * by ref, and every helper either moves that index past what it consumed or throws
 * FormatException, which ParseObject turns into null. Parsed values are dictionaries,
 * List<object>, strings, bools, longs, doubles or null. Write turns the same shapes back into
 * text, either compact or indented. Get, GetString, Truthy and PyStr read parsed values by
 * Python-like rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObveMex
{
    /// <summary>
    /// JSON в словари и списки, как его видит Python: целые — long, дробные — double,
    /// массивы — List&lt;object&gt;, объекты — Dictionary&lt;string, object&gt; с ordinal-ключами.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Объект из текста или null, если это не JSON-объект (в том числе не JSON вовсе).
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (text == null) return null;
            try
            {
                int i = 0;
                object v = ParseValue(text, ref i);
                SkipSpace(text, ref i);
                // Any non-space text after the value rejects the whole input, so "{}x" gives null.
                if (i != text.Length) return null;
                // A valid value that is not an object, such as "[1]" or "5", also gives null.
                return v as Dictionary<string, object>;
            }
            catch { return null; }
        }

        static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        /// <summary>
        /// The first non-space character picks the kind: brace, bracket, quote or literal word;
        /// anything else is tried as a number, which throws if it is not one.
        /// </summary>
        static object ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("Нет значения.");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; SkipSpace(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    SkipSpace(s, ref i);
                    // A trailing comma such as {"a":1,} fails here, because after a comma a quoted
                    // key must follow.
                    if (i >= s.Length || s[i] != '"') throw new FormatException("Ждали ключ.");
                    string key = ParseString(s, ref i);
                    SkipSpace(s, ref i);
                    Expect(s, ref i, ':');
                    // Assigning through the indexer means a repeated key keeps its last value.
                    d[key] = ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; SkipSpace(s, ref i);
                // After a comma another value is required, so "[1,]" reaches ParseNumber on ']'
                // and throws.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            // Word only checks that the literal starts here; a stray character after it is caught
            // by the caller's next Expect or by the final length check.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return ParseNumber(s, ref i);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("Ждали '" + c + "'.");
            i++;
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Reads an optional minus, integer digits, then an optional fraction and exponent, each
        /// needing at least one digit. Text with neither fraction nor exponent becomes a long when
        /// it fits, anything else a double. So "12" gives 12L and "1e2" gives 100.0.
        /// "9223372036854775808" overflows long and comes back as a double.
        /// </summary>
        static object ParseNumber(string s, ref int i)
        {
            int start = i;
            bool frac = false;
            if (i < s.Length && s[i] == '-') i++;
            int digits = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // A lone minus, or a character that starts no token, fails here; this is where unknown
            // input ends up.
            if (i == digits) throw new FormatException("Не число.");
            if (i < s.Length && s[i] == '.')
            {
                frac = true; i++;
                int f = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == f) throw new FormatException("Не число.");
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                frac = true; i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int e = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == e) throw new FormatException("Не число.");
            }
            string t = s.Substring(start, i - start);
            long n;
            if (!frac && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string ParseString(string s, ref int i)
        {
            i++; // открывающая кавычка
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw new FormatException("Строка не закрыта.");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // Raw characters below a space are refused; they must arrive escaped.
                if (c < ' ') throw new FormatException("Управляющий символ в строке.");
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("Строка не закрыта.");
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: throw new FormatException("Неверная escape-последовательность.");
                }
            }
        }

        /// <summary>
        /// Текст JSON для словарей, списков, строк, bool, long, int, double и null.
        /// Порядок ключей — порядок словаря, поэтому одинаковые данные дают одинаковый текст.
        /// </summary>
        public static string Write(object value, bool indented)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, indented, 0);
            return sb.ToString();
        }

        static void NewLine(StringBuilder sb, bool indented, int depth)
        {
            // Compact output adds nothing here; indented output starts a new line with two spaces
            // per depth level.
            if (indented) sb.Append('\n').Append(' ', depth * 2);
        }

        static void WriteValue(StringBuilder sb, object v, bool indented, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            // An int is widened, so it is written exactly like a long.
            if (v is long || v is int) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is double) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            var d = v as IDictionary<string, object>;
            if (d != null)
            {
                // Empty containers are written as {} or [] with no line break, even when indented.
                if (d.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                bool first = true;
                foreach (var kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Each member goes on its own line one level deeper and the closing brace
                    // returns to the parent's depth, so an indented {"a":1} becomes three lines:
                    // {, two spaces then "a": 1, and }.
                    NewLine(sb, indented, depth + 1);
                    WriteString(sb, kv.Key);
                    sb.Append(indented ? ": " : ":");
                    WriteValue(sb, kv.Value, indented, depth + 1);
                }
                NewLine(sb, indented, depth);
                sb.Append('}');
                return;
            }
            var l = v as IList;
            if (l != null)
            {
                if (l.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int k = 0; k < l.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    NewLine(sb, indented, depth + 1);
                    WriteValue(sb, l[k], indented, depth + 1);
                }
                NewLine(sb, indented, depth);
                sb.Append(']');
                return;
            }
            // Any other type, such as float, decimal or DateTime, throws instead of being written.
            throw new ArgumentException("Тип не записывается в JSON: " + v.GetType().Name);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Значение по ключу или null (и для словаря null).
        /// </summary>
        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary, a missing key and a key holding JSON null all give null and
            // cannot be told apart here.
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string GetString(Dictionary<string, object> d, string key)
        {
            // Values of other types, numbers included, give null rather than their text.
            return Get(d, key) as string;
        }

        /// <summary>
        /// Истинность по правилам Python: null, false, 0, "", пустые массив и объект — ложь.
        /// </summary>
        public static bool Truthy(object v)
        {
            // Types not checked below count as true; 0.0 is false but the string "0" is true.
            if (v == null) return false;
            if (v is bool) return (bool)v;
            if (v is long) return (long)v != 0;
            if (v is int) return (int)v != 0;
            if (v is double) return (double)v != 0;
            var s = v as string;
            if (s != null) return s.Length > 0;
            var c = v as ICollection;
            if (c != null) return c.Count > 0;
            return true;
        }

        /// <summary>
        /// То, что дал бы str() в Python для разобранного значения.
        /// </summary>
        public static string PyStr(object v)
        {
            if (v == null) return "None";
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "True" : "False";
            if (v is long || v is int) return Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
            if (v is double)
            {
                double x = (double)v;
                string r = x.ToString("R", CultureInfo.InvariantCulture);
                // A whole number whose round-trip text has no '.' or 'E' gets ".0" appended, so
                // 3.0 gives "3.0"; 2.5 stays "2.5" and 1E+16 is left as is.
                return Math.Floor(x) == x && r.IndexOfAny(new[] { '.', 'E' }) < 0 ? r + ".0" : r;
            }
            return Write(v, false);
        }
    }
}
