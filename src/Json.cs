using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaldeVan
{
    // Đối tượng JSON giữ thứ tự khoá như lúc thêm vào.
    internal sealed class JObj : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// keys holds insertion order and map holds the values. The two always contain the same set
        /// of keys.
        /// </summary>
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);

        // Khoá thiếu trả null; gán khoá mới thì thêm vào cuối.
        public object this[string k]
        {
            get { object v; return map.TryGetValue(k, out v) ? v : null; }
            // Reassigning an existing key changes its value but keeps its position.
            set { if (!map.ContainsKey(k)) keys.Add(k); map[k] = value; }
        }
        public void Add(string k, object v) { this[k] = v; }
        public IEnumerable<string> Keys { get { return keys; } }
        public int Count { get { return keys.Count; } }
        /// <summary>
        /// keys.Remove is a linear search, so removal costs time proportional to the number of
        /// keys.
        /// </summary>
        public bool Remove(string k) { if (!map.Remove(k)) return false; keys.Remove(k); return true; }
        public bool Has(string k) { return map.ContainsKey(k); }

        /// <summary>
        /// The typed getters return null or def when the key is missing or holds another type. Long
        /// and Double go through Json, so they accept JNum as well as boxed numbers.
        /// </summary>
        public string Str(string k) { return this[k] as string; }
        public string Str(string k, string def) { return this[k] as string ?? def; }
        public long Long(string k, long def) { return Json.ToLong(this[k], def); }
        public double Double(string k, double def) { return Json.ToDouble(this[k], def); }
        public bool Truthy(string k) { return Json.Truthy(this[k]); }
        public JObj Obj(string k) { return this[k] as JObj; }
        public List<object> Arr(string k) { return this[k] as List<object>; }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Each value is looked up in map during iteration. Adding or removing a key while
            // enumerating makes the keys enumerator throw.
            foreach (var k in keys) yield return new KeyValuePair<string, object>(k, map[k]);
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Số JSON đã đọc: giữ nguyên chữ để ghi lại đúng từng byte.
    internal sealed class JNum
    {
        /// <summary>
        /// The literal exactly as read, such as "1.50" or "1e3", so dumping writes it back
        /// unchanged.
        /// </summary>
        public readonly string Raw;
        public JNum(string raw) { Raw = raw; }
        /// <summary>
        /// True only for plain integer text within long range. "12" and "-7" pass; "1.0", "1e3" and
        /// an integer wider than long do not.
        /// </summary>
        public bool IsInt { get { long v; return long.TryParse(Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v); } }
        /// <summary>
        /// Text that is not a long integer falls back to the double value, cast toward zero: "2.9"
        /// gives 2 and "-2.9" gives -2.
        /// </summary>
        public long AsLong() { long v; return long.TryParse(Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v) ? v : (long)AsDouble(); }
        public double AsDouble() { return double.Parse(Raw, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }

    internal static class Json
    {
        public static object Parse(string s)
        {
            // Null input throws just like malformed text, so TryParse also returns null for it.
            if (s == null) throw new FormatException("JSON rỗng");
            int p = 0;
            object v = Value(s, ref p);
            Ws(s, ref p);
            // Trailing non-whitespace, as in "{} x", fails here instead of being ignored.
            if (p != s.Length) throw new FormatException("JSON thừa ký tự ở " + p);
            return v;
        }

        public static object TryParse(string s)
        {
            // Returns null both for invalid text and for the literal null, so a caller cannot tell
            // the two apart.
            try { return Parse(s); } catch (FormatException) { return null; }
        }

        /// <summary>
        /// Whitespace here is space, tab, LF, CR and U+FEFF, so a leading byte-order mark is
        /// accepted.
        /// </summary>
        static void Ws(string s, ref int p)
        {
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r' || s[p] == '\uFEFF')) p++;
        }

        /// <summary>
        /// p is the character offset in the string, and it appears in the message.
        /// </summary>
        static FormatException Sai(int p) { return new FormatException("JSON sai ở " + p); }

        /// <summary>
        /// Skips leading whitespace and leaves p just after the value it read. Trailing whitespace
        /// is left to the caller.
        /// </summary>
        static object Value(string s, ref int p)
        {
            Ws(s, ref p);
            if (p >= s.Length) throw Sai(p);
            char c = s[p];
            if (c == '{')
            {
                var o = new JObj(); p++; Ws(s, ref p);
                // The empty object is handled first so the loop can demand a key every time. As a
                // result, a trailing comma such as {"a":1,} fails at the closing brace.
                if (p < s.Length && s[p] == '}') { p++; return o; }
                while (true)
                {
                    Ws(s, ref p);
                    if (p >= s.Length || s[p] != '"') throw Sai(p);
                    string k = Chuoi(s, ref p);
                    Ws(s, ref p);
                    if (p >= s.Length || s[p] != ':') throw Sai(p);
                    p++;
                    // A duplicate key overwrites the earlier value but keeps the first key's
                    // position.
                    o[k] = Value(s, ref p);
                    Ws(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == '}') { p++; return o; }
                    throw Sai(p);
                }
            }
            if (c == '[')
            {
                var a = new List<object>(); p++; Ws(s, ref p);
                // Arrays follow the same pattern. [1,] fails because Value finds ] where a value
                // must start and throws from the number branch.
                if (p < s.Length && s[p] == ']') { p++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref p));
                    Ws(s, ref p);
                    if (p < s.Length && s[p] == ',') { p++; continue; }
                    if (p < s.Length && s[p] == ']') { p++; return a; }
                    throw Sai(p);
                }
            }
            if (c == '"') return Chuoi(s, ref p);
            // Literals match as a prefix, so in "[truex]" the word true is consumed and the caller
            // then fails on the x.
            if (Tu(s, ref p, "true")) return true;
            if (Tu(s, ref p, "false")) return false;
            if (Tu(s, ref p, "null")) return null;
            // Number grammar: an optional minus, an integer part with no leading zeros, then an
            // optional fraction and an optional exponent, each requiring at least one digit. "01",
            // "1.", "+1" and "-" throw, while "-0.5e+3" is kept as JNum text.
            int b = p;
            if (p < s.Length && s[p] == '-') p++;
            int d = p;
            while (p < s.Length && char.IsDigit(s[p])) p++;
            // s[d] can be read here because p > d means at least one digit was consumed.
            if (p == d || (s[d] == '0' && p - d > 1)) throw Sai(b);
            if (p < s.Length && s[p] == '.') { p++; d = p; while (p < s.Length && char.IsDigit(s[p])) p++; if (p == d) throw Sai(b); }
            if (p < s.Length && (s[p] == 'e' || s[p] == 'E'))
            {
                p++; if (p < s.Length && (s[p] == '+' || s[p] == '-')) p++;
                d = p; while (p < s.Length && char.IsDigit(s[p])) p++; if (p == d) throw Sai(b);
            }
            return new JNum(s.Substring(b, p - b));
        }

        static bool Tu(string s, ref int p, string w)
        {
            // If fewer than w.Length characters remain, CompareOrdinal compares the shorter tail,
            // so a truncated "tru" at the end of the input returns false.
            if (string.CompareOrdinal(s, p, w, 0, w.Length) != 0) return false;
            p += w.Length; return true;
        }

        static string Chuoi(string s, ref int p)
        {
            var sb = new StringBuilder();
            // Skips the opening quote, which the caller has already checked.
            p++;
            while (true)
            {
                if (p >= s.Length) throw Sai(p);
                char c = s[p++];
                if (c == '"') return sb.ToString();
                // Raw characters below U+0020 are rejected; inside a string they must be escaped.
                if (c < ' ') throw Sai(p - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= s.Length) throw Sai(p);
                char e = s[p++];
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
                        int u;
                        // Takes exactly four hex digits and appends one UTF-16 unit. A surrogate
                        // pair written as two escapes is therefore rebuilt from its two halves.
                        if (p + 4 > s.Length || !int.TryParse(s.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u)) throw Sai(p);
                        sb.Append((char)u); p += 4; break;
                    // Any other escaped character, such as \x, throws at that character's offset.
                    default: throw Sai(p - 1);
                }
            }
        }

        public static string Dump(object o) { return Dump(o, false); }

        // chuan: khoá xếp theo thứ tự ordinal — dạng mà chữ ký phát hành bao phủ.
        public static string Dump(object o, bool chuan)
        {
            // An indent of -1 selects compact output with no newlines at all.
            var sb = new StringBuilder();
            Ghi(sb, o, chuan, -1, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Same writer without key sorting. indent is spaces per nesting level, so with 2 a key at
        /// depth two starts a new line indented by 4 spaces.
        /// </summary>
        public static string DumpPretty(object o, int indent)
        {
            var sb = new StringBuilder();
            Ghi(sb, o, false, indent, 0);
            return sb.ToString();
        }

        static void Dong(StringBuilder sb, int indent, int muc)
        {
            // A negative indent means compact output, so no newline is written.
            if (indent < 0) return;
            sb.Append('\n').Append(' ', indent * muc);
        }

        /// <summary>
        /// Order of the tests matters. JNum writes its raw text, doubles and floats use round-trip
        /// format, JObj is checked before IList, and any other type is written as its invariant
        /// string inside quotes.
        /// </summary>
        static void Ghi(StringBuilder sb, object o, bool chuan, int indent, int muc)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { Chuoi(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is JNum) { sb.Append(((JNum)o).Raw); return; }
            // The "R" format writes text that parses back to the same double, such as 0.1 as 0.1.
            if (o is double) { sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (o is float) { sb.Append(((float)o).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (o is int || o is long || o is uint || o is ulong || o is short || o is ushort || o is byte)
            { sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return; }
            var j = o as JObj;
            if (j != null)
            {
                var ks = new List<string>(j.Keys);
                // Only a copy of the keys is sorted, so the object's own order is unchanged.
                if (chuan) ks.Sort(StringComparer.Ordinal);
                sb.Append('{');
                for (int i = 0; i < ks.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Dong(sb, indent, muc + 1);
                    Chuoi(sb, ks[i]);
                    // Pretty output puts a space after the colon; compact output does not.
                    sb.Append(indent < 0 ? ":" : ": ");
                    Ghi(sb, j[ks[i]], chuan, indent, muc + 1);
                }
                // Empty containers stay on one line as {} or [], even when pretty-printing.
                if (ks.Count > 0) Dong(sb, indent, muc);
                sb.Append('}');
                return;
            }
            var a = o as IList;
            if (a != null)
            {
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Dong(sb, indent, muc + 1);
                    Ghi(sb, a[i], chuan, indent, muc + 1);
                }
                if (a.Count > 0) Dong(sb, indent, muc);
                sb.Append(']');
                return;
            }
            // Other types become JSON strings; a decimal 1.5, for example, dumps as "1.5" with
            // quotes.
            Chuoi(sb, Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        static void Chuoi(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static long ToLong(object o, long def)
        {
            // A JNum whose text cannot be converted gives def instead of throwing.
            if (o is JNum) { try { return ((JNum)o).AsLong(); } catch (Exception) { return def; } }
            if (o is int || o is long || o is uint || o is short || o is ushort || o is byte) return Convert.ToInt64(o);
            // Doubles are cast toward zero: 3.7 gives 3 and -3.7 gives -3.
            if (o is double || o is float) return (long)Convert.ToDouble(o);
            return def;
        }

        public static double ToDouble(object o, double def)
        {
            if (o is JNum) { try { return ((JNum)o).AsDouble(); } catch (Exception) { return def; } }
            if (o is int || o is long || o is uint || o is short || o is ushort || o is byte || o is double || o is float) return Convert.ToDouble(o);
            return def;
        }

        /// <summary>
        /// null, false, the empty string, numbers equal to zero (JNum, int, long, uint, double) and
        /// empty objects or arrays are false. Strings such as "0" or "false" are non-empty and
        /// therefore true.
        /// </summary>
        public static bool Truthy(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            if (o is string) return ((string)o).Length > 0;
            if (o is JNum || o is int || o is long || o is uint || o is double) return ToDouble(o, 0) != 0;
            if (o is JObj) return ((JObj)o).Count > 0;
            if (o is IList) return ((IList)o).Count > 0;
            return true;
        }
    }
}
