/*
 * Parses JSON text by recursive descent over two fields, the source string and a cursor that every
 * helper reads and advances past what it consumes. value looks at the next non-space character and
 * hands off to the object, array, string, literal or number branch; containers call value again
 * for each element. Any malformed input raises FormatException, which parseJSON turns into null.
 * quote does the reverse for strings.
 */
using System;
using System.Globalization;
using System.Text;

namespace SelteTec
{
    /// <summary>
    /// Reads JSON into script values: objects become PDDict, arrays PDList, strings string,
    /// integers int, other numbers double, true and false 1 and 0, and null null.
    /// </summary>
    public class JSON
    {
        string src;
        /// <summary>
        /// Index of the next unread character in src; a full parse leaves it at src.Length.
        /// </summary>
        int pos;

        /// <summary>
        /// Returns null when the text is not valid JSON.
        /// </summary>
        public static object parseJSON(string text)
        {
            // A null text becomes empty; next() then throws, so the result is null.
            JSON j = new JSON { src = text ?? "", pos = 0 };
            try
            {
                object r = j.value();
                j.skipWS();
                // Text after the first value makes the whole parse fail, so "1 2" gives null.
                return j.pos == j.src.Length ? r : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// s as a JSON string literal, in ASCII.
        /// </summary>
        public static string quote(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ' || c > '~')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            return sb.Append('"').ToString();
        }

        void skipWS()
        {
            while (pos < src.Length && char.IsWhiteSpace(src[pos]))
                pos++;
        }

        char next()
        {
            // Peeks without consuming, after skipping whitespace; running out of input throws,
            // which is how unterminated objects and arrays fail.
            skipWS();
            if (pos >= src.Length)
                throw new FormatException();
            return src[pos];
        }

        void expect(char c)
        {
            if (next() != c)
                throw new FormatException();
            pos++;
        }

        bool literal(string word)
        {
            // Matches exactly at pos with no whitespace skip; value has already skipped it through
            // next().
            if (string.CompareOrdinal(src, pos, word, 0, word.Length) != 0)
                return false;
            pos += word.Length;
            return true;
        }

        object value()
        {
            char c = next();
            if (c == '{')
            {
                PDDict d = new PDDict();
                pos++;
                if (next() == '}') { pos++; return d; }
                while (true)
                {
                    // After a comma a key must follow, so a trailing comma as in {"a":1,} fails.
                    if (next() != '"')
                        throw new FormatException();
                    string k = str();
                    expect(':');
                    // A repeated key overwrites the earlier entry, so the last value wins.
                    d.d[k] = value();
                    if (next() == ',') { pos++; continue; }
                    expect('}');
                    return d;
                }
            }
            if (c == '[')
            {
                PDList l = new PDList();
                pos++;
                if (next() == ']') { pos++; return l; }
                while (true)
                {
                    l.l.Add(value());
                    if (next() == ',') { pos++; continue; }
                    expect(']');
                    return l;
                }
            }
            if (c == '"')
                return str();
            if (literal("true")) return 1;
            if (literal("false")) return 0;
            if (literal("null")) return null;
            return number();
        }

        string str()
        {
            StringBuilder sb = new StringBuilder();
            // Steps over the opening quote, which the caller has already seen.
            pos++;
            while (true)
            {
                if (pos >= src.Length)
                    throw new FormatException();
                char c = src[pos++];
                if (c == '"')
                    return sb.ToString();
                if (c != '\\')
                {
                    // Unescaped characters, control characters included, are copied as they are.
                    sb.Append(c);
                    continue;
                }
                if (pos >= src.Length)
                    throw new FormatException();
                c = src[pos++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > src.Length)
                            throw new FormatException();
                        // The four hex digits become one UTF-16 unit; a non-hex digit makes
                        // int.Parse throw FormatException.
                        sb.Append((char)int.Parse(src.Substring(pos, 4), NumberStyles.HexNumber));
                        pos += 4;
                        break;
                    case '"': case '\\': case '/': sb.Append(c); break;
                    default: throw new FormatException();
                }
            }
        }

        object number()
        {
            int start = pos;
            if (pos < src.Length && src[pos] == '-')
                pos++;
            bool isFloat = false;
            // Collects sign, digit, dot and exponent characters in any order; runs such as "1-2"
            // fail in the parsers below with FormatException.
            while (pos < src.Length && ("0123456789".IndexOf(src[pos]) >= 0 || "+-.eE".IndexOf(src[pos]) >= 0))
            {
                if ("0123456789+-".IndexOf(src[pos]) < 0)
                    isFloat = true;
                pos++;
            }
            string n = src.Substring(start, pos - start);
            int i;
            // "-12" gives int -12; "1e3" is marked float and gives 1000.0; "3000000000" fails
            // int.TryParse and falls through to a double.
            if (!isFloat && int.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
                return i;
            // An empty run, as for an unknown leading letter, makes double.Parse throw, so the
            // parse gives null.
            return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
