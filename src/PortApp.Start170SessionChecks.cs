/*
 * Runs the checks a Start170Session makes on the profile files, service wiring and on-screen
 * labels during a run. Profile-family files are fingerprinted by name and SHA-256, and guard files
 * are hashed once before and once after, with the final verdict built on both passes. Service
 * bindings are rebuilt and compared against paths derived from the profile path. Text labels are
 * measured from their rect, generated vertices and font glyph coverage. A coroutine polls each
 * frame until the active capture group is visible or a two-second real-time limit passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Session
        {
            /// <summary>
            /// Matches every file in output whose name starts with the profile's file name, sorts
            /// them ordinally so the result does not depend on directory order, and joins
            /// "name:hash" pairs with "|"; no match gives an empty string.
            /// </summary>
            internal string HashProfileFamily()
            {
                return string.Join("|", System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(output, System.IO.Path.GetFileName(p.profile) + "*"), (string path) => path, StringComparer.Ordinal), (string path) => System.IO.Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }
            /// <summary>
            /// Meant to be called with final false first and final true afterwards, since the final
            /// verdict reads beforeMatched from the earlier pass.
            /// </summary>
            internal void CheckNormalGuards(bool final)
            {
                foreach (Manual150Guard b in p.normalGuards)
                {
                    bool c = System.IO.File.Exists(b.path);
                    string d = null;
                    string e = null;
                    // A hashing failure is kept as text in e and leaves d null, so one unreadable
                    // file does not stop the remaining guards from being checked.
                    try
                    {
                        if (c)
                        {
                            d = PortApp.ProgressionSha256(b.path);
                        }
                    }
                    catch (System.Exception h)
                    {
                        e = h.ToString();
                    }
                    // f is this pass's verdict from Manual153ShouldMatch, given the expected
                    // existence and hash plus what was observed and any error.
                    bool f = PortApp.Manual153ShouldMatch(b.exists, b.sha256, c, d, e);
                    if (final)
                    {
                        b.afterExists = c;
                        b.afterSha256 = d;
                        b.afterError = e;
                        // A guard passes overall only if both passes matched, so a file that
                        // differed earlier and was later restored still fails.
                        b.matched = b.beforeMatched && f;
                        continue;
                    }
                    b.beforeExists = c;
                    b.beforeSha256 = d;
                    b.beforeError = e;
                    b.beforeMatched = f;
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = PortApp.ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    // Requires exactly five guards, all matched, and the guard list file's own
                    // hash equal to its recorded value.
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && System.Linq.Enumerable.All(p.normalGuards, (Manual150Guard g) => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }
            internal void CheckServiceBindings()
            {
                // Rebuilt from scratch so repeated calls do not pile up entries.
                p.bindings.Clear();
                p.bindings.Add(new Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true, ownerMatches = (object)app.game == (object)fixture, pathMatches = PortApp.Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                // a, c and d are parallel by index; reordering one array pairs a service with the
                // wrong name and suffix. With profile "save.json" the Journal service must use
                // "save.json.journal.json".
                object[] a = new object[] { journal, dig, trail, legacy };
                string[] c = new[] { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] d = new[] { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int e = 0; e < a.Length; e++)
                {
                    string f = Manual150Field(a[e], "path") as string;
                    // loaded only means a non-empty path was read; the owner check compares by
                    // reference against fixture.
                    p.bindings.Add(new Manual150Binding { service = c[e], path = f, expectedPath = p.profile + d[e], loaded = !string.IsNullOrEmpty(f), ownerMatches = Manual150Field(a[e], "game") == (object)fixture, pathMatches = PortApp.Manual150SamePath(f, p.profile + d[e]) });
                }
                // Five is the Profile entry plus the four services above.
                p.fiveServicesOwned = p.bindings.Count == 5 && System.Linq.Enumerable.All(p.bindings, (Manual150Binding b) => b.ownerMatches && b.pathMatches);
            }
            internal bool MatchesPreviousAccess(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool a;
                // A feature missing from previousAccess81 counts as a mismatch, not as a match.
                return app.previousAccess81.TryGetValue(entry.Key, out a) && a == entry.Value;
            }
            internal bool IsOwnedFile(string path)
            {
                // Ordinal prefix match on file names only; an empty profile skips the profile
                // clause, and with profile "save.json" a file "save.json.bak" counts as owned.
                return (!string.IsNullOrEmpty(p.profile) && System.IO.Path.GetFileName(path).StartsWith(System.IO.Path.GetFileName(p.profile), StringComparison.Ordinal)) || System.IO.Path.GetFileName(path).StartsWith("desktop-display119.json", StringComparison.Ordinal) || System.IO.Path.GetFileName(path).StartsWith("desktop-language142.json", StringComparison.Ordinal);
            }
            internal bool FixtureMatchesProfile()
            {
                // Compares by serialising both states, so the disk copy is round-tripped through
                // PortState and JSON fields PortState lacks are dropped before comparing.
                return JsonUtility.ToJson(fixture.State) == JsonUtility.ToJson(JsonUtility.FromJson<PortState>(System.IO.File.ReadAllText(p.profile)));
            }
            internal Start170Label MeasureLabel(Text text, Start170Locale sample)
            {
                RectTransform a = text.rectTransform;
                Start170Label r = new Start170Label();
                r.name = text.name;
                r.source = text is PortLocalizedText142 wr ? wr.Source142 : text.text;
                r.rendered = text.text;
                r.font = text.font != null ? text.font.name : null;
                r.width = a.rect.width;
                r.height = a.rect.height;
                r.preferredWidth = text.preferredWidth;
                r.preferredHeight = text.preferredHeight;
                // Font size times the canvas scale factor gives size in screen pixels.
                r.fontPixels = text.fontSize * app.canvas.scaleFactor;
                r.inside = PortApp.Excavation102Inside(PortApp.Excavation102Bounds(a));
                r.matches = true;
                Start170Label start170Label = r;
                IList<UIVertex> verts = text.cachedTextGenerator.verts;
                start170Label.vertices = verts.Count;
                float num = 1f / text.pixelsPerUnit;
                // Pixel-snapping offset taken from the first vertex and applied to all, so bounds
                // reflect the snapped glyph positions.
                Vector2 a2 = ((verts.Count <= 0) ? Vector2.zero : ((Graphic)text).PixelAdjustPoint((Vector2)(verts[0].position * num)) - (Vector2)(verts[0].position * num));
                // Start at infinities so the first vertex sets every bound.
                r.quadMinX = (r.quadMinY = float.PositiveInfinity);
                r.quadMaxX = (r.quadMaxY = float.NegativeInfinity);
                using (IEnumerator<UIVertex> enumerator = verts.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Vector2 vector = (Vector2)(enumerator.Current.position * num) + a2;
                        r.quadMinX = Mathf.Min(r.quadMinX, vector.x);
                        r.quadMaxX = Mathf.Max(r.quadMaxX, vector.x);
                        r.quadMinY = Mathf.Min(r.quadMinY, vector.y);
                        r.quadMaxY = Mathf.Max(r.quadMaxY, vector.y);
                    }
                }
                // With no vertices the infinities are replaced by zeros, and quadInside below is
                // false.
                if (r.vertices == 0)
                {
                    r.quadMinX = (r.quadMinY = (r.quadMaxX = (r.quadMaxY = 0f)));
                }
                // Allows one unit of slack on each edge of the rect.
                r.quadInside = r.vertices > 0 && r.quadMinX >= a.rect.xMin - 1f && r.quadMaxX <= a.rect.xMax + 1f && r.quadMinY >= a.rect.yMin - 1f && r.quadMaxY <= a.rect.yMax + 1f;
                r.fits = r.preferredHeight <= r.height + 1f && r.quadInside;
                // Collects each distinct character outside printable ASCII, ignoring newline,
                // carriage return and tab; 'é' is recorded as "U+00E9".
                foreach (char c in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(text.text, (char character) => (character < ' ' || character > '~') && character != '\n' && character != '\r' && character != '\t')))
                {
                    string text2 = "U+" + ((int)c).ToString("X4");
                    r.glyphCodes.Add(text2);
                    // With no font, every listed character is counted as missing.
                    if (text.font == null || !text.font.HasCharacter(c))
                    {
                        r.missingGlyphs.Add(text2);
                    }
                }
                r.glyphsPresent = r.missingGlyphs.Count == 0;
                r.rawStrictFits177 = r.fits;
                r.rectQuadInside177 = r.quadInside;
                r.recognizedMovement177 = PortApp.IsFirstPathMovementName(text.name);
                // Only labels recognised as first-path movement names get extra card geometry.
                if (r.recognizedMovement177)
                {
                    RecordCardLabelGeometry(text, sample, r, verts, num, a2);
                }
                return r;
            }
            internal IEnumerator WaitCaptureGroupVisible(string phase)
            {
                float until = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < until)
                {
                    RequireHealthyRun();
                    // Target is the overlay's "Original modal" child (or the overlay itself), else
                    // the tree inspector, else screenRoot.
                    if (PortApp.IsActiveAndInteractable((app.overlay == null) ? ((app.treeInspector == null) ? app.screenRoot : app.treeInspector) : (app.overlay.Find("Original modal") ?? app.overlay)))
                    {
                        yield break;
                    }
                    yield return null;
                }
                // Reached only after two seconds of real time, with the phase in the message.
                PortApp.Start170Require(false, "visible native capture group timeout " + phase);
            }
        }
    }
}
