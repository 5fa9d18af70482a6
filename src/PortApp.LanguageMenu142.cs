/*
 * Drives a language picker modal and sets up isolated command-line runs. RefreshLanguageMenu142
 * restyles the option buttons against the draft language and writes a status line from the
 * language store's state. ApplyLanguage142 commits the draft through the store, then selects it,
 * rebuilds the menu and posts a notice, which ClearLanguageNotice147 removes before any retry.
 * Three initializers each read a scope flag and a -portSmoke output path, require a new or empty
 * folder under a Logs directory, and point game.SavePathOverride at a uniquely named profile
 * inside it. Static helpers compare hashes and paths and read a private field by reflection.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Acts only while the language modal is open and its status text exists. Buttons are found
        /// by name prefix, and the rest of each name is taken as a language code looked up in
        /// PortLocalization142.Supported.
        /// </summary>
        void RefreshLanguageMenu142()
        {
            if (modalId != "language142" || languageStatus142 == null) return;
            // Passing false skips inactive buttons.
            foreach (var b in overlay.GetComponentsInChildren<Button>(false))
            {
                if (!b.name.StartsWith("Language option142 ", StringComparison.Ordinal)) continue;
                var code = b.name.Substring("Language option142 ".Length);
                var sel = code == languageDraft142;
                var sh = b.GetComponent<PortShape>();
                // The draft button gets an amber border of width 3 and every other option a teal
                // border of width 1. SetVerticesDirty makes the shape rebuild with the new border.
                sh.borderWidth = sel ? 3 : 1; sh.borderColor = sel ? PortWidgets.Amber : PortWidgets.TealLight;
                sh.SetVerticesDirty();
                var index = Array.IndexOf(PortLocalization142.Supported, code);
                var t = b.GetComponentInChildren<PortLocalizedText142>();
                // The selected entry shows its native name in brackets, as "[ name ]".
                t.Literal142 = true; t.text = sel ? "[ " + PortLocalization142.NativeNames[index] + " ]" : PortLocalization142.NativeNames[index];
                // A font named after the code in Resources/Fonts142 is tried first. Otherwise
                // FontFor chooses one from the displayed text.
                t.font = Resources.Load<Font>("Fonts142/" + code) ?? PortLocalization142.FontFor(t.text, true);
            }
            // Status precedence: a protected file, then a store problem, else the draft plus the
            // saved language. A missing stored choice is reported as the German default.
            languageStatus142.text = languageStore142.Protected
                ? "Sprachdatei geschützt. Deine bisherige Sprache bleibt erhalten."
                : !string.IsNullOrEmpty(languageStore142.Problem)
                    ? "Auswahl nicht gespeichert. Deine bisherige Sprache bleibt erhalten. Erneut Übernehmen oder Abbrechen."
                    : "Auswahl: " + PortLocalization142.NativeNames[Array.IndexOf(PortLocalization142.Supported, languageDraft142)]
                      + "\n" + (languageStore142.Missing ? "Ohne gespeicherte Auswahl: Deutsch." :
                      "Gespeicherte Sprache: " + PortLocalization142.NativeNames[Array.IndexOf(PortLocalization142.Supported, languageStore142.Language)]);
            languageStatus142.color = languageStore142.Protected || !string.IsNullOrEmpty(languageStore142.Problem) ? PortWidgets.Coral : PortWidgets.Muted;
            // Apply stays disabled while the store is protected or LanguageContext142 is false.
            languageApply142.interactable = LanguageContext142 && !languageStore142.Protected;
        }

        void ClearLanguageNotice147()
        {
            // Hides the notice only when it is shown and its source is exactly the success message
            // from ApplyLanguage142, so unrelated notices survive.
            if (notice != null && notice.gameObject.activeSelf && (notice as PortLocalizedText142)?.Source142 == "Sprache gespeichert.")
                SetNoticeActive(false);
        }

        void ApplyLanguage142()
        {
            if (!LanguageContext142) return;
            // A previous language success message must not survive a retry.
            ClearLanguageNotice147();
            // If the commit fails, the refresh shows the problem status, and Select, the rebuild
            // and the notice are all skipped.
            if (!languageStore142.TryCommit(languageDraft142, out _)) { RefreshLanguageMenu142(); return; }
            PortLocalization142.Select(languageDraft142);
            // The menu is rebuilt after Select so its labels come from the newly selected
            // language.
            BuildLanguageMenu142();
            Notify("Sprache gespeichert.");
        }

        void InitializeLanguageManual150Isolation()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portLanguageManual150Only")) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            // Throws in the editor, when no path follows -portSmoke, or unless exactly one
            // argument starts with -port and ends with Only.
            if (Application.isEditor || smoke < 0 || smoke + 1 >= args.Length || args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) != 1)
                throw new InvalidOperationException("Manual150 needs exactly one native scope and own -portSmoke output.");
            var output = Path.GetFullPath(args[smoke + 1]);
            // For example, a data path of /w/a/b/c/d/Game_Data resolves to /w/a/Logs/. The
            // trailing separator stops a sibling such as /w/a/LogsOld from passing the
            // case-insensitive prefix test.
            var logRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // A directory that already exists is accepted only when it is empty.
            if (!output.StartsWith(logRoot, StringComparison.OrdinalIgnoreCase) || (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any()))
                throw new InvalidOperationException("Manual150 needs a new empty workspace Logs directory.");
            Directory.CreateDirectory(output);
            languageManualOutput150 = output;
            // The "N" GUID format gives 32 hex digits with no hyphens, so each run gets a fresh
            // profile name.
            languageManualProfile150 = Path.Combine(output, "language-manual150-" + Guid.NewGuid().ToString("N") + ".profile.json");
            game.SavePathOverride = languageManualProfile150;
        }

        /// <summary>
        /// Returns false on any error or an existence mismatch. When both sides are absent, both
        /// hashes must be empty. When both are present, both hashes must be 64 uppercase hex
        /// characters and equal ordinally, so a lowercase digest never matches.
        /// </summary>
        static bool Manual153ShouldMatch(bool expectedExists, string expectedSha, bool actualExists, string actualSha, string error)
        {
            if (!string.IsNullOrEmpty(error) || expectedExists != actualExists) return false;
            if (!expectedExists) return string.IsNullOrEmpty(expectedSha) && string.IsNullOrEmpty(actualSha);
            return Manual153UpperHex(expectedSha) && Manual153UpperHex(actualSha) && string.Equals(expectedSha, actualSha, StringComparison.Ordinal);
        }

        static bool Manual153UpperHex(string value) => value != null && value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

        /// <summary>
        /// Looks up a non-public instance field by name. A null owner or an unknown field yields
        /// null.
        /// </summary>
        static object Manual150Field(object owner, string name) => owner?.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(owner);

        /// <summary>
        /// Null or empty paths never match. Otherwise the paths are compared after full resolution
        /// and case-insensitively, so relative and absolute forms of the same file are equal.
        /// </summary>
        static bool Manual150SamePath(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Same checks and setup as the Manual150 initializer, triggered by its own flag and
        /// writing its own fields.
        /// </summary>
        void InitializeLocalizationIsolation142()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portLocalization142Only")) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            if (Application.isEditor || smoke < 0 || smoke + 1 >= args.Length || args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) != 1)
                throw new InvalidOperationException("Localization142 requires exactly one native scope.");
            var output = Path.GetFullPath(args[smoke + 1]);
            var logRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            if (!output.StartsWith(logRoot, StringComparison.OrdinalIgnoreCase) || (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any()))
                throw new InvalidOperationException("Localization142 requires new empty own Logs output.");
            Directory.CreateDirectory(output); localizationOutput142 = output;
            localizationProfile142 = Path.Combine(output, "language142-" + Guid.NewGuid().ToString("N") + ".profile.json");
            game.SavePathOverride = localizationProfile142;
        }

        void InitializeLoot192Isolation()
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("-portLoot192Only")) return;
            var smoke = Array.IndexOf(args, "-portSmoke");
            // Unlike the other two initializers, this one also requires the application's company
            // and product names to equal fixed values. Any failure throws through RequireLoot192.
            RequireLoot192(!Application.isEditor && Application.companyName == "BrisatoValePlaytest" && Application.productName == "Brisato Vale - Beute 192" && smoke >= 0 && smoke + 1 < args.Length && args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) == 1, "one isolated standalone edition");
            var output = Path.GetFullPath(args[smoke + 1]);
            var logRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The Logs rule is written here as a single success condition: under the root, and
            // either absent or empty.
            RequireLoot192(output.StartsWith(logRoot, StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(output) || !Directory.EnumerateFileSystemEntries(output).Any()), "new owned output");
            Directory.CreateDirectory(output);
            lootOutput192 = output;
            lootProfile192 = Path.Combine(output, $"loot192-{Guid.NewGuid():N}.profile.json");
            game.SavePathOverride = lootProfile192;
        }

        /// <summary>
        /// Throws InvalidOperationException with "Loot192: " followed by the reason whenever the
        /// condition is false.
        /// </summary>
        static void RequireLoot192(bool yes,string reason){ if(!yes)throw new InvalidOperationException("Loot192: "+reason); }
    }
}
