/*
 * Translates UI strings into one of the supported languages using per-language catalogs from
 * Resources, and keeps Unity Text components in step with the selected language. Select loads and
 * checks a catalog, switches the static Language, clears the translation cache and raises Changed;
 * PortLocalizedText142 listens to Changed while enabled and re-renders its stored source text.
 * Translate first tries a whole-string match, then replaces the longest catalog phrases found
 * inside the text, leaving rich-text tags untouched and caching the result. FontFor picks a
 * script-specific font when the text holds Korean, Japanese or Han characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public static class PortLocalization142
    {
        [Serializable] public sealed class Entry { public string source; public string target; }
        [Serializable] public sealed class Catalog { public Entry[] entries; }
        /// <summary>
        /// Exact serves whole-string lookups; Starts groups entries by first character, each group
        /// sorted longest source first so the first hit in a scan is the longest match.
        /// </summary>
        sealed class Table { public readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal); public readonly Dictionary<char, List<Entry>> Starts = new Dictionary<char, List<Entry>>(); }
        /// <summary>
        /// Parallel to NativeNames: index i gives the code and its name in that language.
        /// </summary>
        public static readonly string[] Supported = { "de", "nl", "en", "fr", "es", "it", "pt", "ko", "ja", "zh-Hans", "zh-Hant" };
        public static readonly string[] NativeNames = { "Deutsch", "Nederlands", "English", "Français", "Español", "Italiano", "Português", "한국어", "日本語", "简体中文", "繁體中文" };
        static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.Ordinal);
        /// <summary>
        /// Cache holds scanned translations keyed by language and source; CacheKeys keeps insertion
        /// order for first-in, first-out eviction.
        /// </summary>
        static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Queue<string> CacheKeys = new Queue<string>();
        static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
        public static string Language { get; private set; } = "de";
        public static event Action Changed;
        public static int EntryCount(string code) { return Get(code).Exact.Count; }
        /// <summary>
        /// Loads and checks a catalog once per language and keeps it for the process; an
        /// unsupported code, missing asset, empty catalog, blank source, empty target or repeated
        /// source throws, and nothing is stored.
        /// </summary>
        static Table Get(string code)
        {
            Table t; if (Tables.TryGetValue(code, out t)) return t;
            if (!Array.Exists(Supported, x => x == code)) throw new ArgumentException("Unsupported language.");
            TextAsset asset = Resources.Load<TextAsset>("Localization142/" + code);
            if (asset == null) throw new InvalidDataException("Missing localization catalog: " + code);
            Catalog c = JsonUtility.FromJson<Catalog>(asset.text);
            if (c == null || c.entries == null || c.entries.Length == 0) throw new InvalidDataException("Empty localization catalog: " + code);
            t = new Table();
            foreach (Entry e in c.entries) {
                if (string.IsNullOrWhiteSpace(e.source) || string.IsNullOrEmpty(e.target) || t.Exact.ContainsKey(e.source)) throw new InvalidDataException("Invalid/duplicate localization key: " + code);
                t.Exact.Add(e.source, e.target); List<Entry> list; if (!t.Starts.TryGetValue(e.source[0], out list)) { list = new List<Entry>(); t.Starts.Add(e.source[0], list); } list.Add(e);
            }
            // With entries "Iron" and "Iron Sword", "Iron Sword" is tried first at a position
            // starting with I.
            foreach (List<Entry> list in t.Starts.Values) list.Sort((a, b) => b.source.Length.CompareTo(a.source.Length));
            Tables.Add(code, t); return t;
        }
        public static bool Select(string code)
        {
            if (!Array.Exists(Supported, x => x == code)) return false;
            // Get runs before the switch, so a broken catalog throws and Language keeps its old
            // value; choosing the current language again neither clears the cache nor raises
            // Changed.
            Get(code); if (Language == code) return true; Language = code; Cache.Clear(); CacheKeys.Clear(); if (Changed != null) Changed(); return true;
        }
        public static bool MatchesSearch142(string name, string id, string query)
        {
            query = query ?? ""; StringComparison c = StringComparison.OrdinalIgnoreCase;
            // Case-insensitive match against the raw name, the id or the name in the current
            // language; an empty query matches everything.
            return (name ?? "").IndexOf(query, c) >= 0 || (id ?? "").IndexOf(query, c) >= 0 || Translate(name ?? "").IndexOf(query, c) >= 0;
        }
        public static string Translate(string source) { return Translate(source, Language); }
        public static string Translate(string source, string code)
        {
            if (string.IsNullOrEmpty(source)) return source ?? "";
            Table table = Get(code); string exact; if (table.Exact.TryGetValue(source, out exact)) return exact;
            // The NUL separator keeps language and source from running together in the key.
            string key = code + "\0" + source; string cached; if (Cache.TryGetValue(key, out cached)) return cached;
            var result = new StringBuilder(source.Length);
            bool tag = false;
            for (int i = 0; i < source.Length;) {
                // A '<' followed by a letter or '/' opens a tag copied verbatim up to the next
                // '>', so markup such as <b> or </color> is never translated; any other '<' is
                // plain text.
                if (source[i] == '<' && i + 1 < source.Length && (char.IsLetter(source[i + 1]) || source[i + 1] == '/')) tag = true;
                if (tag) { char c = source[i++]; result.Append(c); if (c == '>') tag = false; continue; }
                Entry match = null; List<Entry> list;
                if (table.Starts.TryGetValue(source[i], out list)) {
                    // A phrase matches only at word edges: if it starts or ends with a letter, the
                    // neighbouring character on that side must not be a letter, so "Gold" replaces
                    // within "Gold bar" but not within "Golden".
                    foreach (Entry e in list) { int len = e.source.Length; if (i + len <= source.Length && string.CompareOrdinal(source, i, e.source, 0, len) == 0 && (!char.IsLetter(e.source[0]) || i == 0 || !char.IsLetter(source[i - 1])) && (!char.IsLetter(e.source[len - 1]) || i + len >= source.Length || !char.IsLetter(source[i + len]))) { match = e; break; } }
                }
                if (match != null) { result.Append(match.target); i += match.source.Length; } else { result.Append(source[i++]); }
            }
            string translated = result.ToString();
            // Past 2048 entries the oldest key is dropped first; keys reach here only when not
            // cached, so the queue holds no duplicates.
            if (Cache.Count >= 2048) Cache.Remove(CacheKeys.Dequeue());
            Cache[key] = translated; CacheKeys.Enqueue(key); return translated;
        }
        public static Font FontFor(string text, bool heavy)
        {
            // Hangul syllables (U+AC00–U+D7AF) and kana (U+3040–U+30FF) decide at once, while a
            // Han character (U+3400–U+9FFF) only sets a provisional script a later Hangul or kana
            // can override; Han text uses the traditional or Japanese font when that language is
            // selected, otherwise simplified.
            string script = null; if (!string.IsNullOrEmpty(text)) foreach (char ch in text) { if (ch >= 44032 && ch <= 55215) { script = "ko"; break; } if (ch >= 12352 && ch <= 12543) { script = "ja"; break; } if (ch >= 13312 && ch <= 40959) script = Language == "zh-Hant" ? "zh-Hant" : (Language == "ja" ? "ja" : "zh-Hans"); }
            if (script == null) return heavy ? PortWidgets.bold : PortWidgets.regular;
            // Each script's font is loaded once and even a null result is cached, so a missing
            // font falls back to the default without retrying.
            Font font; if (!Fonts.TryGetValue(script, out font)) { font = Resources.Load<Font>("Fonts142/" + script); Fonts[script] = font; }
            return font ?? (heavy ? PortWidgets.bold : PortWidgets.regular);
        }
    }
    public sealed class PortLocalizedText142 : Text
    {
        /// <summary>
        /// Keeps the untranslated text for re-rendering on a language change; the text getter
        /// returns the rendered string instead.
        /// </summary>
        string source142 = "";
        public string Source142 { get { return source142; } }
        public bool Literal142;
        bool heavy142, ready142;
        /// <summary>
        /// Until this runs, text is shown as given, without translation or a font change.
        /// </summary>
        public void Initialize142(bool heavy) { heavy142 = heavy; ready142 = true; Render142(); }
        public override string text { get { return base.text; } set { source142 = value ?? ""; Render142(); } }
        /// <summary>
        /// Subscribes only while enabled and re-renders on enable to catch a language change made
        /// while disabled.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); PortLocalization142.Changed += Render142; if (ready142) Render142(); }
        protected override void OnDisable() { PortLocalization142.Changed -= Render142; base.OnDisable(); }
        void Render142()
        {
            if (!ready142) { base.text = source142; return; }
            InputField input = GetComponentInParent<InputField>();
            // Literal text and the text component of an enclosing InputField keep their source as
            // typed; everything else is translated into the current language.
            string translated = Literal142 || (input != null && input.textComponent == this) ? source142 : PortLocalization142.Translate(source142);
            base.font = PortLocalization142.FontFor(translated, heavy142); base.text = translated;
        }
    }
}
