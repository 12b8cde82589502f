using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// The little JSON the host needs: requests are one flat object of scalar members, and answers are
// built by hand with their strings written through Str.
static class Json {
    // Parses one JSON object whose member values are strings, numbers, true, false or null.
    // Strings come back unescaped, numbers and booleans as their literal text, and null as null;
    // anything else throws JsonFormatException.
    public static Dictionary<string, string> ParseFlatObject(string json) {
        Dictionary<string, string> result = new Dictionary<string, string>();
        int pos = 0;
        SkipSpace(json, ref pos);
        Expect(json, ref pos, '{');
        SkipSpace(json, ref pos);
        if (pos < json.Length && json[pos] == '}') {
            pos++;
        } else {
            while (true) {
                SkipSpace(json, ref pos);
                string name = ReadString(json, ref pos);
                SkipSpace(json, ref pos);
                Expect(json, ref pos, ':');
                SkipSpace(json, ref pos);
                result[name] = ReadScalar(json, ref pos);
                SkipSpace(json, ref pos);
                if (pos < json.Length && json[pos] == ',') {
                    pos++;
                    continue;
                }
                Expect(json, ref pos, '}');
                break;
            }
        }
        SkipSpace(json, ref pos);
        if (pos != json.Length) {
            throw new JsonFormatException("text after the object at " + pos);
        }
        return result;
    }

    // The JSON string literal for s, quotes included. Only the quote, the backslash and control
    // characters are escaped; everything else is written as it is, since the answer goes out as
    // UTF-8.
    public static string Str(string s) {
        StringBuilder sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s) {
            switch (c) {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    } else {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    // JSON allows only space, tab, line feed and carriage return between tokens.
    static void SkipSpace(string json, ref int pos) {
        while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\t' || json[pos] == '\n' || json[pos] == '\r')) {
            pos++;
        }
    }

    static void Expect(string json, ref int pos, char wanted) {
        if (pos >= json.Length || json[pos] != wanted) {
            throw new JsonFormatException("expected '" + wanted + "' at " + pos);
        }
        pos++;
    }

    static string ReadScalar(string json, ref int pos) {
        if (pos >= json.Length) {
            throw new JsonFormatException("missing value at " + pos);
        }
        char c = json[pos];
        if (c == '"') {
            return ReadString(json, ref pos);
        }
        if (c == '-' || (c >= '0' && c <= '9')) {
            return ReadNumber(json, ref pos);
        }
        foreach (string word in new string[] { "true", "false", "null" }) {
            if (string.CompareOrdinal(json, pos, word, 0, word.Length) == 0) {
                pos += word.Length;
                return (word == "null") ? null : word;
            }
        }
        // Objects and arrays land here too: a request holds scalar values only.
        throw new JsonFormatException("unexpected '" + c + "' at " + pos);
    }

    // A number follows RFC 8259's grammar: an optional minus, an integer part without leading
    // zeros, an optional fraction and an optional exponent.
    static string ReadNumber(string json, ref int pos) {
        int start = pos;
        if (json[pos] == '-') {
            pos++;
        }
        if (pos < json.Length && json[pos] == '0') {
            pos++;
        } else {
            ReadDigits(json, ref pos);
        }
        if (pos < json.Length && json[pos] == '.') {
            pos++;
            ReadDigits(json, ref pos);
        }
        if (pos < json.Length && (json[pos] == 'e' || json[pos] == 'E')) {
            pos++;
            if (pos < json.Length && (json[pos] == '+' || json[pos] == '-')) {
                pos++;
            }
            ReadDigits(json, ref pos);
        }
        return json.Substring(start, pos - start);
    }

    static void ReadDigits(string json, ref int pos) {
        int start = pos;
        while (pos < json.Length && json[pos] >= '0' && json[pos] <= '9') {
            pos++;
        }
        if (pos == start) {
            throw new JsonFormatException("expected a digit at " + pos);
        }
    }

    static string ReadString(string json, ref int pos) {
        Expect(json, ref pos, '"');
        StringBuilder sb = new StringBuilder();
        while (true) {
            if (pos >= json.Length) {
                throw new JsonFormatException("unterminated string");
            }
            char c = json[pos++];
            if (c == '"') {
                return sb.ToString();
            }
            // Control characters must be escaped inside a JSON string.
            if (c < ' ') {
                throw new JsonFormatException("control character in a string at " + (pos - 1));
            }
            if (c != '\\') {
                sb.Append(c);
                continue;
            }
            if (pos >= json.Length) {
                throw new JsonFormatException("unterminated string");
            }
            char e = json[pos++];
            switch (e) {
                case '"':  sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/':  sb.Append('/'); break;
                case 'b':  sb.Append('\b'); break;
                case 'f':  sb.Append('\f'); break;
                case 'n':  sb.Append('\n'); break;
                case 'r':  sb.Append('\r'); break;
                case 't':  sb.Append('\t'); break;
                case 'u':
                    // Each \uXXXX is one UTF-16 unit, so the two halves of a surrogate pair join
                    // up in the builder on their own.
                    int code;
                    if (pos + 4 > json.Length || !int.TryParse(json.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) {
                        throw new JsonFormatException("bad \\u escape at " + pos);
                    }
                    sb.Append((char)code);
                    pos += 4;
                    break;
                default:
                    throw new JsonFormatException("bad escape '\\" + e + "' at " + (pos - 1));
            }
        }
    }
}
