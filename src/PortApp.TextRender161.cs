// The passive render body of TextRender161Session, the native text render 161 session (PortApp.Mouse137Steps.cs), which NativeTextRender161Routine
// (PortApp.NativeTextRender161.cs) runs first: the frozen expected literals of the eleven locales, one QA panel of
// PortWidgets.Text labels on the Welcome screen, and per locale one transient Select, three literal
// label checks and one native capture.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        partial class TextRender161Session
        {
            /// <summary>
            /// Runs in a fixed order: it checks the idle Welcome state, then the isolated paths and
            /// guards, then the frozen expectations. After that it builds one QA panel and, for
            /// each expected locale in resource order, selects the locale, fills the heading and
            /// the three labels, waits for the frame to render, measures every label, requests a
            /// capture and checks the text.
            /// </summary>
            public IEnumerator PassiveRenderBody()
            {
                // One plain frame and then the end of the next frame pass before the layout is
                // forced, so the screen state read below has settled.
                yield return null;
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                PortApp.TextRender161Require(host.currentScreen == "welcome" && host.overlay == null && owner.State.screen == "welcome" && !owner.IsJourney
                    && !owner.State.inCombat && !owner.State.pendingCombatChoice && !owner.State.autoCombat.active, "passive Welcome only");
                // The pattern is the profile's file name followed by "*", so any file in the
                // output folder whose name merely starts with that name also counts as a present
                // profile.
                p.profileMissing = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
                // The trailing separator keeps a sibling folder that shares the prefix from
                // passing: with output "C:\qa", the path "C:\qa2\p.json" fails. The comparison
                // ignores case.
                p.earlyIsolation = owner.SavePathOverride == p.profile && p.profileMissing
                    && Path.GetFullPath(p.profile).StartsWith(p.output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                // These are plain string comparisons against the two exact file names under
                // output, so an equivalent path spelled differently does not count as isolated.
                p.settingsIsolated = p.displayPath == Path.Combine(p.output, "desktop-display119.json") && p.languagePath == Path.Combine(p.output, "desktop-language142.json");
                PortApp.TextRender161Require(p.earlyIsolation && p.settingsIsolated, "early own missing profile/settings");
                RecordServiceBindings();
                PortApp.TextRender161Require(p.servicePathsOwned, "five own service paths");
                // The hash is taken from the guard file as stored, before its contents are parsed.
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                // JsonUtility cannot read a top-level JSON array, so the file's array is wrapped
                // in an object under "files" to match Manual150Guards.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                CheckNormalGuards(false);
                PortApp.TextRender161Require(p.normalGuards.Count == 5 && p.normalGuards.All(ProofLambdas.avy.IsText161NormalGuardMatched), "five expected normal states");
                TextAsset resource = Resources.Load<TextAsset>(p.expectedResource);
                PortApp.TextRender161Require(resource != null, "frozen expected resource " + p.expectedResource);
                // BitConverter gives upper-case hex pairs joined by dashes, and removing the
                // dashes leaves a 64-character digest of the resource bytes.
                using (SHA256 sha = SHA256.Create()) p.expectedResourceSha256 = BitConverter.ToString(sha.ComputeHash(resource.bytes)).Replace("-", "");
                Text161Expected expected = JsonUtility.FromJson<Text161Expected>(resource.text);
                // SequenceEqual depends on order, so the frozen locale codes must list exactly the
                // supported codes in the same order. Each locale needs exactly three rows, one for
                // each label built below.
                PortApp.TextRender161Require(expected != null && expected.version == 161 && expected.locales != null && expected.locales.Select(ProofLambdas.avy.Text161LocaleCode).SequenceEqual(PortLocalization142.Supported)
                    && expected.locales.All(l => l.rows != null && l.rows.Length == 3), "eleven frozen locales of three literal rows");
                qa = PortWidgets.Shape(host.screenRoot, "Native text render161 QA", 400, 230, 800, 440, PortWidgets.PanelTop, PortWidgets.PanelBottom, 10f, PortWidgets.TealLight, 1f).gameObject;
                Text heading = PortWidgets.Text(qa.transform, "Text161 heading", "", 24, 20, 752, 52, 28, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
                ((PortLocalizedText142)heading).Literal142 = true;
                // The three labels sit one above another at y 96, 206 and 316, each 96 high.
                Text[] labels = Enumerable.Range(0, 3).Select(i => PortWidgets.Text(qa.transform, "Text161 label " + i, "", 24, 96 + i * 110, 752, 96, 22, null, TextAnchor.UpperLeft)).ToArray();
                captures = new PortQaFrameCapture(p.output, expected.locales.Length);
                // Compares what the label actually shows with the wanted text. Each distinct
                // character that passes the glyph filter is recorded as a code, for example 'é'
                // becomes "U+00E9", and a code is marked missing when the font is null or lacks
                // that character.
                Text161Label Measure(Text text, string source, string wanted)
                {
                    RectTransform rect = text.rectTransform;
                    var label = new Text161Label { source = source, expected = wanted, rendered = text.text, font = text.font != null ? text.font.name : null, width = rect.rect.width, height = rect.rect.height,
                        fontPixels = text.fontSize * host.canvas.scaleFactor, preferredWidth = text.preferredWidth, preferredHeight = text.preferredHeight };
                    // An ordinal comparison, so any difference in code units, even one that looks
                    // the same on screen, is a mismatch.
                    label.matches = string.Equals(label.rendered, wanted, StringComparison.Ordinal);
                    label.inside = Excavation102Inside(Excavation102Bounds(rect));
                    // A label fits with up to one unit of overflow: a preferred height of 97 fits
                    // a height of 96, but 97.5 does not.
                    label.fits = label.preferredHeight <= label.height + 1f;
                    foreach (char c in label.rendered.Where(ProofLambdas.avy.IsText161LabelGlyph).Distinct())
                    {
                        string code = "U+" + ((int)c).ToString("X4");
                        label.glyphCodes.Add(code);
                        if (text.font == null || !text.font.HasCharacter(c)) label.missingGlyphCodes.Add(code);
                    }
                    label.glyphsPresent = label.missingGlyphCodes.Count == 0;
                    return label;
                }
                foreach (Text161ExpectedLocale locale in expected.locales)
                {
                    PortApp.TextRender161Require(PortLocalization142.Select(locale.code), "supported transient locale " + locale.code);
                    p.localeSelections++;
                    // The native name comes from the language in force after Select, looked up by
                    // its index in Supported. Measure then compares it with the locale's autonym.
                    string nativeName = PortLocalization142.NativeNames[Array.IndexOf(PortLocalization142.Supported, PortLocalization142.Language)];
                    heading.text = nativeName;
                    // Row i of the locale feeds label i; the check above guarantees there are
                    // exactly three rows.
                    for (int i = 0; i < labels.Length; i++) labels[i].text = locale.rows[i].source;
                    // Waiting one frame, forcing the canvases and then waiting for the end of the
                    // frame lets the new strings lay out and render before they are measured and
                    // captured.
                    yield return null;
                    Canvas.ForceUpdateCanvases();
                    yield return new WaitForEndOfFrame();
                    var frame = new Text161Frame { file = "161-text-render-" + locale.code + ".png", language = PortLocalization142.Language, autonym = locale.autonym, frame = Time.frameCount,
                        width = Screen.width, height = Screen.height, heading = Measure(heading, nativeName, locale.autonym) };
                    for (int i = 0; i < labels.Length; i++) { frame.labels.Add(Measure(labels[i], locale.rows[i].source, locale.rows[i].expected)); p.labelChecks++; }
                    p.frames.Add(frame);
                    // The capture is requested before the literal check below, so a locale whose
                    // text mismatches still has its image requested.
                    PortApp.TextRender161Require(captures.Capture(Path.Combine(p.output, frame.file)), "native capture " + frame.file + ": " + captures.Error);
                    // The heading is checked together with the three labels. The message lists
                    // "expected <> rendered" for every label that fails any of the four flags.
                    PortApp.TextRender161Require(frame.language == locale.code && frame.labels.Prepend(frame.heading).All(l => l.matches && l.inside && l.fits && l.glyphsPresent), "literal rendered text " + locale.code + ": "
                        + string.Join(" / ", frame.labels.Prepend(frame.heading).Where(l => !l.matches || !l.inside || !l.fits || !l.glyphsPresent).Select(l => l.expected + " <> " + l.rendered)));
                    RequireBoundedQuietRun();
                }
                // With eleven supported locales, completion needs 11 selections and 33 label
                // checks, on top of the three isolation flags.
                p.completed = p.earlyIsolation && p.settingsIsolated && p.servicePathsOwned && p.localeSelections == PortLocalization142.Supported.Length && p.labelChecks == 3 * p.localeSelections;
                PortApp.TextRender161Require(p.completed, "three observed strings in every locale");
            }
        }
    }
}
