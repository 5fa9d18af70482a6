/*
 * Decodes a saved field-trail record from raw bytes into a PortFieldTrailSave and sorts it into
 * one of the three Kind outcomes. Parse decodes strict UTF-8 and hands the text to the nested
 * Reader, which builds a tree of Value nodes and throws InvalidJson on any grammar violation.
 * Parse then checks the root object's version, required keys, field types and hint consistency.
 * Grammar and field errors become Corrupt results through one catch, while a version above 1 or an
 * extra key yields Unsupported. Valid is internal, so it can also check a save already held in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlbeTec
{
    internal static class PortFieldTrailJson105
    {
        internal enum Kind { Valid, Corrupt, Unsupported }
        /// <summary>
        /// Only a Valid result sets data. Every other result leaves it null and gives a code
        /// ("FutureVersion", "UnsupportedShape" or "Corrupt") plus a message in detail.
        /// </summary>
        internal sealed class Result
        {
            public Kind kind;
            public string code;
            public string detail;
            public PortFieldTrailSave data;
        }
        /// <summary>
        /// The version is checked before the key set, so a future-version file with different
        /// fields reports Unsupported rather than Corrupt. Exceptions other than InvalidJson and
        /// DecoderFallbackException are not caught here.
        /// </summary>
        internal static Result Parse(byte[] bytes)
        {
            try
            {
                // With throwOnInvalidBytes set, invalid UTF-8 throws DecoderFallbackException
                // instead of becoming U+FFFD, and the catch maps that to Corrupt. A leading
                // byte-order mark survives GetString as U+FEFF and is skipped by Reader.
                var reader = new Reader(new UTF8Encoding(false, true).GetString(bytes));
                var root = reader.Document();
                if (root.kind != Token.Object) throw new InvalidJson("Root must be an object.");

                Value versionValue;
                int version;
                // Examples: 1.0 fails Integer, as does "1" (a String token) and 2147483648
                // (overflows Int32). 0 and negatives fail the bound, and all of these are Corrupt.
                if (!root.properties.TryGetValue("version", out versionValue)
                    || !Integer(versionValue, out version) || version < 1)
                {
                    throw new InvalidJson("A single positive Int32 integer version is required.");
                }
                if (version > 1) return new Result {
                    kind = Kind.Unsupported, code = "FutureVersion",
                    detail = $"Field trail version {version} requires a newer writer."
                };

                string[] known = { "version", "optIn", "hintBoardId", "hintReceipt", "hintRow" };
                foreach (var name in known) if (!root.properties.ContainsKey(name))
                    throw new InvalidJson("Missing explicit " + name + ".");
                // All five known keys are present and object keys are unique, so any count other
                // than five means an extra key. That is reported as Unsupported, not Corrupt.
                if (root.properties.Count != known.Length) return Unsupported("Unknown version1 property.");

                int hintRow;
                if (!Integer(root.properties["hintRow"], out hintRow)) throw new InvalidJson("Integer hintRow required.");
                var option = root.properties["optIn"]; var board = root.properties["hintBoardId"];
                var receipt = root.properties["hintReceipt"];
                // The reader stores booleans as their literal text, which is why optIn is computed
                // by comparing option.text with "true".
                if (option.kind != Token.Boolean || board.kind != Token.String || receipt.kind != Token.String)
                    throw new InvalidJson("Explicit Boolean/string fields required.");
                var data = new PortFieldTrailSave {
                    version = version, optIn = option.text == "true", hintBoardId = board.text,
                    hintReceipt = receipt.text, hintRow = hintRow
                };
                // A grammatically clean file is still Corrupt when its hint fields disagree, for
                // example a board id with an empty receipt.
                if (!Valid(data)) throw new InvalidJson("Inconsistent hint fields.");
                return new Result { kind = Kind.Valid, code = "", detail = "", data = data };
            }
            catch (Exception ex) when (ex is InvalidJson || ex is DecoderFallbackException)
            {
                return new Result { kind = Kind.Corrupt, code = "Corrupt", detail = ex.Message };
            }
        }
        private static Result Unsupported(string detail)
        {
            return new Result { kind = Kind.Unsupported, code = "UnsupportedShape", detail = detail };
        }
        /// <summary>
        /// Accepts only a Number token written without a fraction or exponent, so 3.0 and 3e0 are
        /// rejected although they equal 3, and "-0" yields 0. The text comes from Reader.Number and
        /// so has no whitespace for NumberStyles.Integer to skip.
        /// </summary>
        private static bool Integer(Value value, out int number)
        {
            number = 0;
            return value.kind == Token.Number && value.text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0
                && int.TryParse(value.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }
        /// <summary>
        /// The board id and receipt must either both be empty (null counts as empty) with hintRow
        /// -1, or both be non-empty with hintRow from 0 to 3. Examples: ("", "", -1) and ("b", "r",
        /// 3) pass, while ("b", "r", 4) and ("b", "", 0) fail. Any version other than 1 fails.
        /// </summary>
        internal static bool Valid(PortFieldTrailSave data)
        {
            if (data == null || data.version != 1) return false;
            bool empty = string.IsNullOrEmpty(data.hintBoardId), noReceipt = string.IsNullOrEmpty(data.hintReceipt);
            if (empty && noReceipt) return data.hintRow == -1;
            return !empty && !noReceipt && data.hintRow >= 0 && data.hintRow < 4;
        }

        private enum Token { Object, Array, String, Number, Boolean, Null }
        /// <summary>
        /// Only the members matching kind are set: text for String, Number and Boolean; properties
        /// for Object; items for Array. Null sets none.
        /// </summary>
        private sealed class Value
        {
            public Token kind;
            public string text;
            public Dictionary<string, Value> properties;
            public List<Value> items;
        }
        private sealed class InvalidJson : Exception
        {
            public InvalidJson(string message) : base(message) { }
        }
        /// <summary>
        /// Recursive-descent JSON reader with a single cursor, at. Each helper starts at the cursor
        /// and leaves it just past what it consumed, so the helpers are called in grammar order.
        /// </summary>
        private sealed class Reader
        {
            private readonly string text;
            private int at;
            public Reader(string text)
            {
                this.text = text;
                if (text.Length > 0 && text[0] == '\uFEFF') at = 1;
            }
            public Value Document()
            {
                White();
                var root = Read(0);
                White();
                // Only one top-level value is allowed; a second value or any other non-whitespace
                // after it is rejected.
                if (at != text.Length) Bad("Trailing content.");
                return root;
            }
            private Value Read(int depth)
            {
                // Bounds recursion. The root is depth 0, and entering Read at depth 65 throws
                // instead of descending further.
                if (depth > 64) Bad("JSON nesting limit exceeded.");
                White();
                if (at >= text.Length) Bad("Truncated JSON value.");
                char c = text[at];
                if (c == '{')
                {
                    at++;
                    var result = new Value { kind = Token.Object, properties = new Dictionary<string, Value>(StringComparer.Ordinal) };
                    White();
                    if (Take('}')) return result;
                    for (;;)
                    {
                        White();
                        if (at >= text.Length || text[at] != '"') Bad("Object property must be a string.");
                        var key = String();
                        White();
                        Need(':');
                        var item = Read(depth + 1);
                        if (result.properties.ContainsKey(key)) Bad("Duplicate decoded object key.");
                        result.properties.Add(key, item);
                        White();
                        if (Take('}')) return result;
                        // After a comma the loop demands another key, so {"a":1,} fails with
                        // "Object property must be a string."
                        Need(',');
                    }
                }
                if (c == '[')
                {
                    at++;
                    var result = new Value { kind = Token.Array, items = new List<Value>() };
                    White();
                    if (Take(']')) return result;
                    for (;;)
                    {
                        result.items.Add(Read(depth + 1));
                        White();
                        if (Take(']')) return result;
                        Need(',');
                    }
                }
                if (c == '"') return new Value { kind = Token.String, text = String() };
                if (c == 't') { Literal("true"); return new Value { kind = Token.Boolean, text = "true" }; }
                if (c == 'f') { Literal("false"); return new Value { kind = Token.Boolean, text = "false" }; }
                if (c == 'n') { Literal("null"); return new Value { kind = Token.Null }; }
                if (c == '-' || (c >= '0' && c <= '9')) return new Value { kind = Token.Number, text = Number() };
                Bad("Invalid JSON value.");
                return null;
            }
            /// <summary>
            /// Follows the JSON number grammar: optional minus, a single 0 or a run starting 1-9,
            /// optional fraction, optional exponent with at most one sign. For "012" only "0" is
            /// consumed, so the caller then fails on the '1'. A lone "-" fails as truncated.
            /// </summary>
            private string Number()
            {
                int start = at; Take('-');
                if (at >= text.Length) Bad("Truncated number.");
                if (Take('0')) { }
                else if (text[at] >= '1' && text[at] <= '9')
                    while (at < text.Length && Digit(text[at])) at++;
                else Bad("Invalid integer.");
                if (Take('.'))
                {
                    int before = at; while (at < text.Length && Digit(text[at])) at++;
                    if (at == before) Bad("Missing fractional digits.");
                }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
                {
                    at++; if (!Take('+')) Take('-');
                    int before = at; while (at < text.Length && Digit(text[at])) at++;
                    if (at == before) Bad("Missing exponent digits.");
                }
                return text.Substring(start, at - start);
            }
            /// <summary>
            /// Raw control characters below 0x20 must be escaped. Surrogates, raw or escaped, must
            /// form a high-then-low pair; anything else throws InvalidJson.
            /// </summary>
            private string String()
            {
                Need('"');
                var result = new StringBuilder();
                while (at < text.Length)
                {
                    char c = text[at++];
                    if (c == '"') return result.ToString();
                    if (c < 0x20) Bad("Unescaped control character.");
                    if (c == '\\')
                    {
                        if (at >= text.Length) Bad("Truncated escape.");
                        c = text[at++];
                        switch (c)
                        {
                            case '"': case '\\': case '/': result.Append(c); break;
                            case 'b': result.Append('\b'); break;
                            case 'f': result.Append('\f'); break;
                            case 'n': result.Append('\n'); break;
                            case 'r': result.Append('\r'); break;
                            case 't': result.Append('\t'); break;
                            case 'u': {
                                char high = Unicode();
                                if (char.IsHighSurrogate(high))
                                {
                                    if (at + 1 >= text.Length || text[at] != '\\' || text[at + 1] != 'u')
                                        Bad("Missing low surrogate.");
                                    at += 2;
                                    char low = Unicode();
                                    if (!char.IsLowSurrogate(low)) Bad("Invalid low surrogate.");
                                    result.Append(high).Append(low);
                                }
                                else if (char.IsLowSurrogate(high)) Bad("Unpaired low surrogate.");
                                else result.Append(high);
                                break;
                            }
                            default: Bad("Invalid escape."); break;
                        }
                    }
                    else if (char.IsHighSurrogate(c))
                    {
                        // A raw high surrogate must be followed by a raw low one. Both are
                        // appended together and the cursor moves past both.
                        if (at >= text.Length || !char.IsLowSurrogate(text[at])) Bad("Unpaired Unicode surrogate.");
                        result.Append(c).Append(text[at++]);
                    }
                    else if (char.IsLowSurrogate(c)) Bad("Unpaired Unicode surrogate.");
                    else result.Append(c);
                }
                Bad("Unterminated string."); return null;
            }
            /// <summary>
            /// Reads exactly four hex digits in either case as one UTF-16 code unit. For "00e9" the
            /// value is 14*16+9 = 233.
            /// </summary>
            private char Unicode()
            {
                if (at + 4 > text.Length) Bad("Truncated Unicode escape.");
                int value = 0;
                for (int i = 0; i < 4; i++)
                {
                    char c = text[at++]; int digit = c >= '0' && c <= '9' ? c - '0' :
                        c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                    if (digit < 0) Bad("Invalid Unicode escape.");
                    value = value * 16 + digit;
                }
                return (char)value;
            }
            private void Literal(string literal)
            {
                for (int i = 0; i < literal.Length; i++)
                    if (at >= text.Length || text[at++] != literal[i]) Bad("Invalid literal.");
            }
            private void White()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++;
            }
            private bool Take(char c)
            {
                if (at < text.Length && text[at] == c) { at++; return true; }
                return false;
            }
            private void Need(char c) { if (!Take(c)) Bad("Expected '" + c + "'."); }
            private static bool Digit(char c) { return c >= '0' && c <= '9'; }
            private static void Bad(string message) { throw new InvalidJson(message); }
        }
    }
}
