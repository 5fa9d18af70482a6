/*
 * Decodes save-journal bytes into a PortJournalSave and classifies the result as Valid, Corrupt or
 * Unsupported. A strict JSON Reader first turns the text into a tree of Value nodes. Parse then
 * checks that tree against the version-1 shape: a root with exactly "version" and "records", and
 * records with exactly "id", "encounters" and "defeats". Syntax errors, invalid UTF-8 and missing
 * or mistyped required fields are reported as Corrupt. Newer versions, extra properties and
 * repeated ids are reported as Unsupported. PortJourneyAccess is a separate immutable record
 * describing whether a journey feature is available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    internal static class PortJournalJson100
    {
        internal enum Kind { Valid, Corrupt, Unsupported }
        internal sealed class Result { public Kind kind; public string code, detail; public PortJournalSave data; }
        enum Token { Object, Array, String, Number, Boolean, Null }
        /// <summary>
        /// Only the field matching kind is filled: properties for Object, items for Array, and text
        /// for String and Number. Boolean nodes keep no text, so true and false cannot be told
        /// apart after reading.
        /// </summary>
        sealed class Value { public Token kind; public string text; public Dictionary<string, Value> properties; public List<Value> items; }
        sealed class InvalidJson : Exception { public InvalidJson(string message) : base(message) { } }

        sealed class Reader
        {
            readonly string text;
            int at;
            /// <summary>
            /// GetString in Parse keeps a leading U+FEFF, so the cursor starts past it here rather
            /// than treating it as an invalid value.
            /// </summary>
            public Reader(string text) { this.text = text; if (text.Length > 0 && text[0] == '\uFEFF') at = 1; }
            /// <summary>
            /// The whole text must be a single value; for example "{} x" reads the object and then
            /// fails with Trailing content.
            /// </summary>
            public Value Document() { White(); Value root = Read(0); White(); if (at != text.Length) Bad("Trailing content."); return root; }

            Value Read(int depth)
            {
                // The root is read at depth 0 and each container passes depth + 1 to its children.
                // Any value, scalar or not, that would sit at depth 65 is rejected.
                if (depth > 64) Bad("JSON nesting limit exceeded.");
                White();
                if (at >= text.Length) Bad("Truncated JSON value.");
                char c = text[at];
                if (c == '{')
                {
                    at++;
                    Value obj = new Value { kind = Token.Object, properties = new Dictionary<string, Value>(StringComparer.Ordinal) };
                    White(); if (Take('}')) return obj;
                    while (true)
                    {
                        White(); if (at >= text.Length || text[at] != '"') Bad("Object property must be a string.");
                        string key = String(); White(); Need(':'); Value v = Read(depth + 1);
                        if (obj.properties.ContainsKey(key)) Bad("Duplicate decoded object key.");
                        obj.properties.Add(key, v);
                        White(); if (Take('}')) return obj; Need(',');
                    }
                }
                if (c == '[')
                {
                    at++;
                    Value arr = new Value { kind = Token.Array, items = new List<Value>() };
                    White(); if (Take(']')) return arr;
                    while (true) { arr.items.Add(Read(depth + 1)); White(); if (Take(']')) return arr; Need(','); }
                }
                if (c == '"') return new Value { kind = Token.String, text = String() };
                if (c == 't') { Literal("true"); return new Value { kind = Token.Boolean }; }
                if (c == 'f') { Literal("false"); return new Value { kind = Token.Boolean }; }
                if (c == 'n') { Literal("null"); return new Value { kind = Token.Null }; }
                // The number's syntax is checked but its raw text is kept; conversion to Int32
                // happens later in Integer.
                if (c == '-' || (c >= '0' && c <= '9')) return new Value { kind = Token.Number, text = Number() };
                Bad("Invalid JSON value.");
                return null;
            }

            string Number()
            {
                // A leading 0 consumes no further digits, so "01" yields "0" and the stray "1"
                // then fails at the caller's comma, brace or trailing-content check.
                int start = at; Take('-');
                if (at >= text.Length) Bad("Truncated number.");
                if (!Take('0'))
                {
                    if (text[at] < '1' || text[at] > '9') Bad("Invalid integer.");
                    while (at < text.Length && Digit(text[at])) at++;
                }
                // A dot must be followed by at least one digit, so "1." is rejected.
                if (Take('.')) { int digit = at; while (at < text.Length && Digit(text[at])) at++; if (digit == at) Bad("Missing fractional digits."); }
                // The exponent sign is optional, but digits must follow it; "1e" and "1e+" both
                // fail.
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E')) { at++; if (!Take('+')) Take('-'); int digit = at; while (at < text.Length && Digit(text[at])) at++; if (digit == at) Bad("Missing exponent digits."); }
                return text.Substring(start, at - start);
            }

            string String()
            {
                Need('"'); StringBuilder decoded = new StringBuilder();
                while (at < text.Length)
                {
                    char c = text[at++];
                    if (c == '"') return decoded.ToString();
                    // Raw characters below 0x20, including tab and newline, must be escaped inside
                    // strings.
                    if (c < 0x20) Bad("Unescaped control character.");
                    if (c != '\\')
                    {
                        // A raw high surrogate must be immediately followed by a raw low
                        // surrogate, and the pair is copied as is; a lone low surrogate is
                        // rejected.
                        if (char.IsHighSurrogate(c))
                        {
                            if (at >= text.Length || !char.IsLowSurrogate(text[at])) Bad("Unpaired Unicode surrogate.");
                            decoded.Append(c).Append(text[at++]);
                        }
                        else if (char.IsLowSurrogate(c)) Bad("Unpaired Unicode surrogate.");
                        else decoded.Append(c);
                        continue;
                    }
                    if (at >= text.Length) Bad("Truncated escape.");
                    c = text[at++];
                    if (c == '"' || c == '/' || c == '\\') decoded.Append(c);
                    else if (c == 'b') decoded.Append('\b'); else if (c == 'f') decoded.Append('\f'); else if (c == 'n') decoded.Append('\n'); else if (c == 'r') decoded.Append('\r'); else if (c == 't') decoded.Append('\t');
                    else if (c == 'u')
                    {
                        char first = Unicode();
                        if (char.IsHighSurrogate(first))
                        {
                            if (at + 1 >= text.Length || text[at] != '\\' || text[at + 1] != 'u') Bad("Missing low surrogate.");
                            at += 2; char second = Unicode(); if (!char.IsLowSurrogate(second)) Bad("Invalid low surrogate.");
                            decoded.Append(first).Append(second);
                        }
                        else if (char.IsLowSurrogate(first)) Bad("Unpaired low surrogate.");
                        else decoded.Append(first);
                    }
                    else Bad("Invalid escape.");
                }
                Bad("Unterminated string."); return null;
            }

            char Unicode()
            {
                if (at + 4 > text.Length) Bad("Truncated Unicode escape.");
                int value = 0;
                // Each hex digit, upper or lower case, shifts the value by 16; for "00e9" that
                // gives 0, 0, 14, then 14*16+9 = 233.
                for (int i = 0; i < 4; i++) { char c = text[at++]; int n = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; if (n < 0) Bad("Invalid Unicode escape."); value = value * 16 + n; }
                return (char)value;
            }

            void Literal(string literal) { for (int i = 0; i < literal.Length; i++) { if (at >= text.Length || text[at++] != literal[i]) Bad("Invalid literal."); } }
            /// <summary>
            /// Only space, newline, carriage return and tab count as whitespace; other Unicode
            /// spaces make the next value invalid.
            /// </summary>
            void White() { while (at < text.Length && (text[at] == ' ' || text[at] == '\n' || text[at] == '\r' || text[at] == '\t')) at++; }
            bool Take(char c) { if (at < text.Length && text[at] == c) { at++; return true; } return false; }
            void Need(char c) { if (!Take(c)) Bad("Expected '" + c + "'."); }
            static bool Digit(char c) { return c >= '0' && c <= '9'; }
            /// <summary>
            /// Always throws, so callers may treat every Bad call as ending parsing; the return
            /// statements after it only satisfy the compiler.
            /// </summary>
            static void Bad(string message) { throw new InvalidJson(message); }
        }

        internal static Result Parse(byte[] bytes)
        {
            try
            {
                // The decoder is set to throw on invalid bytes, so malformed UTF-8 raises
                // DecoderFallbackException and is reported as Corrupt instead of being replaced
                // silently.
                string source = new UTF8Encoding(false, true).GetString(bytes);
                Value root = new Reader(source).Document();
                if (root.kind != Token.Object) throw new InvalidJson("Root must be an object.");
                Value versionValue;
                int version;
                // Version is checked before records, so a document with version 2 returns
                // Unsupported even if it has no records array.
                if (!root.properties.TryGetValue("version", out versionValue) || !Integer(versionValue, out version) || version < 1) throw new InvalidJson("A single positive Int32 integer version is required.");
                if (version > 1) return new Result { kind = Kind.Unsupported, code = "FutureVersion", detail = "Journal version " + version + " requires a newer writer." };
                Value recordsValue; if (!root.properties.TryGetValue("records", out recordsValue) || recordsValue.kind != Token.Array) throw new InvalidJson("An explicit records array is required.");
                // This runs only after both required keys are found, so a count other than 2 means
                // an extra property, which is reported as Unsupported rather than Corrupt.
                if (root.properties.Count != 2) return Unsupported("Unknown version1 root property.");
                PortJournalSave journal = new PortJournalSave();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Value value in recordsValue.items)
                {
                    if (value.kind != Token.Object) throw new InvalidJson("Every record must be an object.");
                    // Whitespace-only ids are rejected here; other ids are stored exactly as
                    // decoded.
                    Value idValue; if (!value.properties.TryGetValue("id", out idValue) || idValue.kind != Token.String || string.IsNullOrWhiteSpace(idValue.text)) throw new InvalidJson("Record id must be a nonblank string.");
                    Value encounters; int encounterCount; Value defeats; int defeatCount;
                    if (!value.properties.TryGetValue("encounters", out encounters) || !Integer(encounters, out encounterCount) || encounterCount < 0 || !value.properties.TryGetValue("defeats", out defeats) || !Integer(defeats, out defeatCount) || defeatCount < 0) throw new InvalidJson("Explicit nonnegative Int32 record counters are required.");
                    // This comes after the required-field checks, so a record missing a counter is
                    // Corrupt, while a complete record with a fourth property is Unsupported.
                    if (value.properties.Count != 3) return Unsupported("Unknown version1 record property.");
                    // Ids are compared ordinally and case-sensitively; on a repeat, the partly
                    // built journal is discarded.
                    if (!seen.Add(idValue.text)) return Unsupported("Duplicate decoded record id.");
                    journal.records.Add(new PortCreatureRecord { id = idValue.text, encounters = encounterCount, defeats = defeatCount });
                }
                return new Result { kind = Kind.Valid, code = "", detail = "", data = journal };
            }
            catch (Exception exception) when (exception is InvalidJson || exception is DecoderFallbackException) { return new Result { kind = Kind.Corrupt, code = "Corrupt", detail = exception.Message }; }
        }
        static Result Unsupported(string detail) { return new Result { kind = Kind.Unsupported, code = "UnsupportedShape", detail = detail }; }
        /// <summary>
        /// Fraction and exponent forms such as "1.0" or "1e2" are refused even when whole. TryParse
        /// fails on out-of-range text such as "2147483648", which callers turn into Corrupt. "-0"
        /// is accepted as 0.
        /// </summary>
        static bool Integer(Value value, out int number) { number = 0; return value.kind == Token.Number && value.text.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0 && int.TryParse(value.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number); }
    }

    public sealed class PortJourneyAccess
    {
        public readonly PortJourneyFeature Feature; public readonly string Title, Requirement; public readonly bool Available; public readonly int RequiredStage;
        /// <summary>
        /// Requirement is stored as empty whenever the feature is available, so the requirement
        /// argument matters only for unavailable features.
        /// </summary>
        public PortJourneyAccess(PortJourneyFeature feature, string title, bool available, string requirement, int stage = 0) { Feature = feature; Title = title; Available = available; Requirement = available ? "" : requirement; RequiredStage = stage; }
    }
}
