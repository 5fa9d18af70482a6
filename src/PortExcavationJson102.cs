/*
 * Parses the bytes of an excavation board file into a PortDigSave and sorts every input into one
 * of three outcomes. Reader first decodes the whole text into a tree of Value nodes, and any
 * syntax fault throws InvalidJson. Parse then checks the version before anything else. After that
 * it requires the exact property set and the type of each field. Valid runs last and checks that
 * the board fields agree with each other. Only InvalidJson and UTF-8 decoding failures become
 * Corrupt; any other exception leaves Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlbeTec
{
    /// <summary>
    /// Strict reader for the excavation board file (PortDigSave, version 1). Every input ends as
    /// Valid with data, Corrupt for malformed or inconsistent content, or Unsupported for a newer
    /// version or an unknown property.
    /// </summary>
    internal static class PortExcavationJson102
    {
        internal enum Kind { Valid, Corrupt, Unsupported }
        /// <summary>
        /// On Valid, code and detail are empty strings. On Corrupt or Unsupported, data stays null.
        /// </summary>
        internal sealed class Result { public Kind kind; public string code, detail; public PortDigSave data; }
        enum Token { Object, Array, String, Number, Boolean, Null }
        /// <summary>
        /// The text field holds the raw number text, the decoded string, or "true"/"false".
        /// Properties is set only for Object and items only for Array.
        /// </summary>
        sealed class Value { public Token kind; public string text; public Dictionary<string, Value> properties; public List<Value> items; }
        sealed class InvalidJson : Exception { public InvalidJson(string message) : base(message) { } }

        /// <summary>
        /// Every per-cell array must hold exactly this many entries, in the same index order as
        /// cells.
        /// </summary>
        const int Cells = PortExcavation.Columns * PortExcavation.Rows;
        /// <summary>
        /// Parse requires each of these 16 names. Because the count is compared as well, no other
        /// name may appear.
        /// </summary>
        static readonly string[] Known = { "version", "brushLevel", "completed", "attempts", "stage", "runId", "energy", "probes", "found", "active", "complete", "rewarded", "cells", "revealed", "scanned", "marked" };

        /// <summary>
        /// A null array is not turned into a Result, because the ArgumentNullException from
        /// GetString does not match the catch filter.
        /// </summary>
        internal static Result Parse(byte[] bytes)
        {
            try
            {
                // Invalid UTF-8 throws DecoderFallbackException and is reported as Corrupt.
                Value root = new Reader(new UTF8Encoding(false, true).GetString(bytes)).Document();
                // Input such as "[]" or "3" parses as JSON but is reported as Corrupt here.
                if (root.kind != Token.Object) throw new InvalidJson("Root must be an object.");
                Value versionValue; int version;
                // The version comes first, so a newer file reports Unsupported whatever its shape.
                if (!root.properties.TryGetValue("version", out versionValue) || !Integer(versionValue, out version) || version < 1) throw new InvalidJson("A single positive Int32 integer version is required.");
                // For example, {"version":2,"future":true} gives Unsupported, while a version
                // written as "1.0", 0 or "1" gives Corrupt.
                if (version > 1) return new Result { kind = Kind.Unsupported, code = "FutureVersion", detail = "Excavation version " + version + " requires a newer writer." };
                // A missing field is Corrupt; with all present, a larger count means an unknown one.
                foreach (string name in Known) if (!root.properties.ContainsKey(name)) throw new InvalidJson("Missing explicit " + name + ".");
                // Reader rejects duplicate keys, and all 16 known keys are present at this point,
                // so a count of 17 means exactly one extra name.
                if (root.properties.Count != Known.Length) return new Result { kind = Kind.Unsupported, code = "UnsupportedShape", detail = "Unknown version1 property." };
                Value run = root.properties["runId"];
                // An empty string is accepted here and selects the untouched-board rules in Valid.
                // A null literal is Corrupt.
                if (run.kind != Token.String) throw new InvalidJson("Explicit string runId required.");
                PortDigSave data = new PortDigSave
                {
                    version = version, brushLevel = Int(root, "brushLevel"), completed = Int(root, "completed"), attempts = Int(root, "attempts"),
                    stage = Int(root, "stage"), runId = run.text, energy = Int(root, "energy"), probes = Int(root, "probes"), found = Int(root, "found"),
                    active = Bool(root, "active"), complete = Bool(root, "complete"), rewarded = Bool(root, "rewarded")
                };
                // All four arrays are length-checked before the loop, so indexing up to Cells
                // cannot go out of range.
                List<Value> cells = Array20(root, "cells"), revealed = Array20(root, "revealed"), scanned = Array20(root, "scanned"), marked = Array20(root, "marked");
                for (int i = 0; i < Cells; i++)
                {
                    if (!Integer(cells[i], out data.cells[i])) throw new InvalidJson("Integer cells required.");
                    // Flags must be JSON booleans, so 0 or 1 is rejected as Corrupt.
                    data.revealed[i] = Flag(revealed[i]); data.scanned[i] = Flag(scanned[i]); data.marked[i] = Flag(marked[i]);
                }
                // Parse has already fixed the version and the array lengths, so only the range and
                // consistency rules can fail here.
                if (!Valid(data)) throw new InvalidJson("Inconsistent board fields.");
                return new Result { kind = Kind.Valid, code = "", detail = "", data = data };
            }
            catch (Exception exception) when (exception is InvalidJson || exception is DecoderFallbackException) { return new Result { kind = Kind.Corrupt, code = "Corrupt", detail = exception.Message }; }
        }

        /// <summary>
        /// Consistency rules for version 1. A board without a run id is the untouched start: no
        /// attempt, no cell content and no flags. A board with a run holds each bone 1..6 once and
        /// three rocks, counts exactly its revealed bones as found, is complete exactly when all
        /// six are found, is never active and complete at once, and is rewarded only when
        /// complete.
        /// </summary>
        internal static bool Valid(PortDigSave data)
        {
            // Valid takes any PortDigSave, so it repeats the structural checks that Parse already
            // guarantees.
            if (data == null || data.version != 1 || data.cells == null || data.revealed == null || data.scanned == null || data.marked == null
                || data.cells.Length != Cells || data.revealed.Length != Cells || data.scanned.Length != Cells || data.marked.Length != Cells) return false;
            // Both brushLevel and probes must lie in 0..3, and stage must be at least 1 even on an
            // untouched board.
            if (data.brushLevel < 0 || data.brushLevel > 3 || data.completed < 0 || data.attempts < 0 || data.completed > data.attempts || data.stage < 1
                || data.energy < 0 || data.probes < 0 || data.probes > 3 || data.found < 0 || data.found > PortExcavation.BoneCount) return false;
            // A null run id counts as the untouched start, the same as an empty one.
            if (string.IsNullOrEmpty(data.runId))
            {
                if (data.attempts != 0 || data.active || data.complete || data.rewarded || data.found != 0) return false;
                for (int i = 0; i < Cells; i++) if (data.cells[i] != 0 || data.revealed[i] || data.scanned[i] || data.marked[i]) return false;
                return true;
            }
            // The && operators bind tighter than ||, so each pair forms one clause. For example,
            // found == 6 with complete false fails the last clause.
            if (data.attempts < 1 || data.active && data.complete || data.rewarded && !data.complete || data.complete != (data.found == PortExcavation.BoneCount)) return false;
            // The bones array is indexed by bone number 1..BoneCount, and slot 0 is unused.
            int rocks = 0, found = 0; bool[] bones = new bool[PortExcavation.BoneCount + 1];
            for (int i = 0; i < Cells; i++)
            {
                int cell = data.cells[i];
                // A cell holds -1 for a rock, 0 for empty, or a bone number. Any other value, such
                // as -2 or 7, fails.
                if (cell < -1 || cell > PortExcavation.BoneCount) return false;
                if (cell == -1) rocks++;
                // A repeated bone number fails. Only revealed bone cells count toward found;
                // revealed rocks and empty cells do not.
                if (cell > 0) { if (bones[cell]) return false; bones[cell] = true; if (data.revealed[i]) found++; }
                // A revealed cell may not stay marked.
                if (data.revealed[i] && data.marked[i]) return false;
            }
            // Duplicates are already excluded, so this makes the board hold exactly BoneCount bone
            // cells.
            for (int bone = 1; bone <= PortExcavation.BoneCount; bone++) if (!bones[bone]) return false;
            // Exactly three rocks are allowed, so every other cell is empty: Cells minus 9 empty
            // cells with six bones.
            return rocks == 3 && found == data.found;
        }

        static int Int(Value root, string name) { int number; if (!Integer(root.properties[name], out number)) throw new InvalidJson("Integer " + name + " required."); return number; }
        static bool Bool(Value root, string name) { return Flag(root.properties[name]); }
        /// <summary>
        /// Reader only ever sets the text to "true" or "false" for Boolean tokens.
        /// </summary>
        static bool Flag(Value value) { if (value.kind != Token.Boolean) throw new InvalidJson("Explicit Boolean fields required."); return value.text == "true"; }
        static List<Value> Array20(Value root, string name) { Value v = root.properties[name]; if (v.kind != Token.Array || v.items.Count != Cells) throw new InvalidJson("Array " + name + " of " + Cells + " entries required."); return v.items; }
        /// <summary>
        /// Fractions and exponents are refused even when integral, and values outside Int32 fail.
        /// </summary>
        static bool Integer(Value value, out int number) { number = 0; return value.kind == Token.Number && value.text.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0 && int.TryParse(value.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number); }

        /// <summary>
        /// This is a recursive-descent reader over the decoded string with a single cursor, at.
        /// Every error leaves through Bad.
        /// </summary>
        sealed class Reader
        {
            readonly string text;
            int at;
            /// <summary>
            /// GetString keeps a leading byte order mark as U+FEFF, so one at the very start is
            /// skipped. A later one is invalid.
            /// </summary>
            public Reader(string text) { this.text = text; if (text.Length > 0 && text[0] == '\uFEFF') at = 1; }
            /// <summary>
            /// The text must hold exactly one value. For example, "{} x" fails with Trailing
            /// content.
            /// </summary>
            public Value Document() { White(); Value root = Read(0); White(); if (at != text.Length) Bad("Trailing content."); return root; }

            Value Read(int depth)
            {
                // Bounded nesting turns hostile input into Corrupt rather than a stack overflow.
                if (depth > 64) Bad("JSON nesting limit exceeded.");
                White();
                // Empty or whitespace-only input ends here as Truncated.
                if (at >= text.Length) Bad("Truncated JSON value.");
                char c = text[at];
                if (c == '{')
                {
                    at++;
                    Value obj = new Value { kind = Token.Object, properties = new Dictionary<string, Value>(StringComparer.Ordinal) };
                    White(); if (Take('}')) return obj;
                    while (true)
                    {
                        // A trailing comma such as {"a":1,} fails here, because '}' is found where
                        // a key is required.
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
                    // In "[1,]", the ']' reaches Read and fails as Invalid JSON value.
                    while (true) { arr.items.Add(Read(depth + 1)); White(); if (Take(']')) return arr; Need(','); }
                }
                if (c == '"') return new Value { kind = Token.String, text = String() };
                // The whole literal is checked, so "tru" or "trux" fails.
                if (c == 't') { Literal("true"); return new Value { kind = Token.Boolean, text = "true" }; }
                if (c == 'f') { Literal("false"); return new Value { kind = Token.Boolean, text = "false" }; }
                if (c == 'n') { Literal("null"); return new Value { kind = Token.Null }; }
                // A leading '+' or '.' is not a number start and falls through to Invalid JSON
                // value.
                if (c == '-' || (c >= '0' && c <= '9')) return new Value { kind = Token.Number, text = Number() };
                Bad("Invalid JSON value.");
                return null;
            }

            /// <summary>
            /// Number follows the JSON number grammar. "-" alone is truncated, and "01" yields "0",
            /// which leaves '1' for the caller to reject.
            /// </summary>
            string Number()
            {
                int start = at; Take('-');
                if (at >= text.Length) Bad("Truncated number.");
                if (!Take('0'))
                {
                    if (text[at] < '1' || text[at] > '9') Bad("Invalid integer.");
                    while (at < text.Length && Digit(text[at])) at++;
                }
                // "1." fails here. "1.0" is accepted by the reader but is later refused by
                // Integer.
                if (Take('.')) { int digit = at; while (at < text.Length && Digit(text[at])) at++; if (digit == at) Bad("Missing fractional digits."); }
                // The exponent takes at most one sign. "1e" and "1e+" fail, while "1e5" is read
                // and later refused by Integer.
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
                    // Raw characters below 0x20 must be escaped.
                    if (c < 0x20) Bad("Unescaped control character.");
                    if (c != '\\')
                    {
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
                // Hex digits are accepted in either case. For example, "00e9" gives 0xE9, which is
                // 233.
                for (int i = 0; i < 4; i++) { char c = text[at++]; int n = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1; if (n < 0) Bad("Invalid Unicode escape."); value = value * 16 + n; }
                return (char)value;
            }

            void Literal(string literal) { for (int i = 0; i < literal.Length; i++) { if (at >= text.Length || text[at++] != literal[i]) Bad("Invalid literal."); } }
            /// <summary>
            /// Only JSON's four whitespace characters are skipped, so something like U+00A0 fails
            /// as an invalid value.
            /// </summary>
            void White() { while (at < text.Length && (text[at] == ' ' || text[at] == '\n' || text[at] == '\r' || text[at] == '\t')) at++; }
            bool Take(char c) { if (at < text.Length && text[at] == c) { at++; return true; } return false; }
            void Need(char c) { if (!Take(c)) Bad("Expected '" + c + "'."); }
            static bool Digit(char c) { return c >= '0' && c <= '9'; }
            /// <summary>
            /// Bad always throws, so the returns of null after it are never reached.
            /// </summary>
            static void Bad(string message) { throw new InvalidJson(message); }
        }
    }
}
