// PortApp members that the probe runs need and nobody else declares: the strict label receipt that
// the locale samples of the first reward 178 and early build 179 runs record for each text, and
// the campaign audit 101 and 103 screen synchronization and milestone capture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Measures one rendered text: its rect, preferred size, glyph quads snapped to the pixel
        /// grid, and every non-ASCII character the font must supply. A label fits only when its
        /// preferred height is within one unit of the rect and its quads stay inside the rect.
        /// </summary>
        static Replay165Label Replay165LabelOf(Text text, float scaleFactor)
        {
            RectTransform rect = text.rectTransform;
            // For PortLocalizedText142 the source is Source142, while rendered always holds the
            // displayed text. inside comes from Excavation102Bounds of the rect.
            var r = new Replay165Label { name = text.name, source = text is PortLocalizedText142 localized ? localized.Source142 : text.text, rendered = text.text,
                font = text.font != null ? text.font.name : null, width = rect.rect.width, height = rect.rect.height, preferredWidth = text.preferredWidth,
                preferredHeight = text.preferredHeight, fontPixels = text.fontSize * scaleFactor, inside = Excavation102Inside(Excavation102Bounds(rect)), matches = true };
            IList<UIVertex> verts = text.cachedTextGenerator.verts;
            r.vertices = verts.Count;
            // unit turns text generator vertex positions, which are in pixels, into local units.
            // For example, with pixelsPerUnit 2, a vertex at x 100 maps to 50.
            float unit = 1f / text.pixelsPerUnit;
            // The pixel-snap offset of the first vertex is applied to every vertex, so the quad
            // bounds match the snapped rendering.
            Vector2 snap = verts.Count > 0 ? text.PixelAdjustPoint((Vector2)(verts[0].position * unit)) - (Vector2)(verts[0].position * unit) : Vector2.zero;
            // Starting at ±infinity lets the first vertex set both the minimum and the maximum.
            r.quadMinX = r.quadMinY = float.PositiveInfinity;
            r.quadMaxX = r.quadMaxY = float.NegativeInfinity;
            foreach (UIVertex vertex in verts)
            {
                Vector2 at = (Vector2)(vertex.position * unit) + snap;
                r.quadMinX = Mathf.Min(r.quadMinX, at.x); r.quadMaxX = Mathf.Max(r.quadMaxX, at.x);
                r.quadMinY = Mathf.Min(r.quadMinY, at.y); r.quadMaxY = Mathf.Max(r.quadMaxY, at.y);
            }
            // Without vertices the bounds would stay infinite, so they are zeroed, and quadInside
            // is false.
            if (r.vertices == 0) r.quadMinX = r.quadMinY = r.quadMaxX = r.quadMaxY = 0f;
            // Each edge allows one unit of slack. If xMin is -50, a quad minimum of -50.8 passes
            // and -51.2 fails.
            r.quadInside = r.vertices > 0 && r.quadMinX >= rect.rect.xMin - 1f && r.quadMaxX <= rect.rect.xMax + 1f && r.quadMinY >= rect.rect.yMin - 1f && r.quadMaxY <= rect.rect.yMax + 1f;
            r.fits = r.preferredHeight <= r.height + 1f && r.quadInside;
            // This collects each character outside printable ASCII (space to tilde) once, except
            // newline, carriage return and tab.
            foreach (char c in text.text.Where(c => (c < ' ' || c > '~') && c != '\n' && c != '\r' && c != '\t').Distinct())
            {
                // For example, 'é' is recorded as "U+00E9".
                string code = "U+" + ((int)c).ToString("X4");
                r.glyphCodes.Add(code);
                // With no font, every such character is listed as missing.
                if (text.font == null || !text.font.HasCharacter(c)) r.missingGlyphs.Add(code);
            }
            r.glyphsPresent = r.missingGlyphs.Count == 0;
            return r;
        }

        void Campaign103SyncScreen(Campaign103HostProof proof)
        {
            // Sync only runs while no overlay is open; the expected screen follows the combat
            // state alone.
            Campaign103Require(overlay == null, "unexpected modal during isolated coroutine-free campaign synchronization");
            string expected = game.State.inCombat ? "combat" : "skillTree";
            if (currentScreen != expected) ShowScreen(expected);
            Refresh(); RefreshChronicleHud(); RefreshExpeditionHud();
        }

        /// <summary>
        /// Captures one named campaign 103 milestone frame after rendering has finished; a
        /// milestone whose combat state no longer matches its name is recorded as skipped. Every
        /// exit path ends in done().
        /// </summary>
        IEnumerator Campaign103CaptureRequested(string output, string name, PortGame fixture, PortLegacyJourney legacy, PortQaFrameCapture batch, Campaign103HostProof proof, Action done)
        {
            // "earned" milestones wait one extra frame before the end-of-frame wait.
            if (name.Contains("earned")) yield return null;
            yield return new WaitForEndOfFrame();
            try
            {
                // Names containing "hub" or "earned" must be out of combat and all other names in
                // combat. A swapped game also counts as a mismatch.
                bool isHub = name.Contains("hub") || name.Contains("earned");
                // A skipped milestone adds no frame and no image, but the finally block still
                // calls done().
                if (game != fixture || (isHub && fixture.State.inCombat) || (!isHub && !fixture.State.inCombat)) { proof.skippedMilestones.Add(name + ": native state changed before rendered frame; no substitute image"); yield break; }
                Campaign103SyncScreen(proof); Canvas.ForceUpdateCanvases();
                // Bit stage-1 is set for each completed stage from 1 to 25. For example, stages 1
                // and 3 completed give 0b101, which is 5.
                int mask = 0; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage)) mask |= 1 << (stage - 1);
                PortState s = fixture.State;
                proof.frames.Add(new Campaign103Frame { apexUnlocked = legacy.ApexUnlocked, canApex = fixture.CanApex, apexActive = fixture.ApexActive, apexCharge = fixture.ApexCharge, apexRemaining = fixture.ApexRemaining,
                    name = name, frame = Time.frameCount, screen = currentScreen, stage = s.currentStageLevel, mask = mask, level = s.playerLevel, coins = s.coins, health = s.currentHealth, maxHealth = s.maxHealth,
                    x = s.player.x, y = s.player.y, biome = fixture.SelectedBiome.id, eventId = fixture.SelectedEncounterEventId, eventProgress = fixture.EncounterProgress, eventComplete = fixture.EncounterCompleted,
                    eventSeconds = fixture.EncounterSecondsLeft, journalStorage = fieldJournal.StorageState.ToString(), journalView = fieldJournal.ViewSource.ToString(), journalDirty = fieldJournal.HasUnsavedObservations,
                    starMarshRight = fixture.CanAccessBiome("starMarsh"), frenzyRight = legacy.IsModeUnlocked("frenzy"), livingEnemies = s.enemies.Count(e => e.health > 0f) });
                // The image goes to output under the milestone name.
                Campaign103Require(batch.Capture(Path.Combine(output, name)), "actual native milestone capture: " + batch.Error);
            }
            catch (Exception exception) { proof.captureError = exception.GetType().Name + ": " + exception.Message; }
            finally { done(); }
        }

        void Campaign101SyncScreen(Campaign101HostProof proof)
        {
            Campaign101Require(overlay == null, "unexpected modal during isolated coroutine-free campaign synchronization");
            string expected = game.State.inCombat ? "combat" : "skillTree";
            if (currentScreen != expected) ShowScreen(expected);
            Refresh(); RefreshChronicleHud(); RefreshExpeditionHud();
        }

        /// <summary>
        /// Captures one named campaign 101 milestone frame after rendering has finished; a
        /// milestone whose combat state no longer matches its name is recorded as skipped. Every
        /// exit path ends in done().
        /// </summary>
        IEnumerator Campaign101CaptureRequested(string output, string name, PortGame fixture, PortLegacyJourney legacy, PortQaFrameCapture batch, Campaign101HostProof proof, Action done)
        {
            // This follows the same frame steps as the campaign 103 capture. The frame row has no
            // apex fields.
            if (name.Contains("earned")) yield return null;
            yield return new WaitForEndOfFrame();
            try
            {
                bool isHub = name.Contains("hub") || name.Contains("earned");
                // A mismatched combat state or a swapped game records a skip, and done() still
                // runs from finally.
                if (game != fixture || (isHub && fixture.State.inCombat) || (!isHub && !fixture.State.inCombat)) { proof.skippedMilestones.Add(name + ": native state changed before rendered frame; no substitute image"); yield break; }
                Campaign101SyncScreen(proof); Canvas.ForceUpdateCanvases();
                // Same stage bitmask as in campaign 103: bit stage-1 for each completed stage from
                // 1 to 25.
                int mask = 0; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage)) mask |= 1 << (stage - 1);
                PortState s = fixture.State;
                proof.frames.Add(new Campaign101Frame { name = name, frame = Time.frameCount, screen = currentScreen, stage = s.currentStageLevel, mask = mask, level = s.playerLevel, coins = s.coins,
                    health = s.currentHealth, maxHealth = s.maxHealth, x = s.player.x, y = s.player.y, biome = fixture.SelectedBiome.id, eventId = fixture.SelectedEncounterEventId,
                    eventProgress = fixture.EncounterProgress, eventComplete = fixture.EncounterCompleted, eventSeconds = fixture.EncounterSecondsLeft, journalStorage = fieldJournal.StorageState.ToString(),
                    journalView = fieldJournal.ViewSource.ToString(), journalDirty = fieldJournal.HasUnsavedObservations, starMarshRight = fixture.CanAccessBiome("starMarsh"),
                    frenzyRight = legacy.IsModeUnlocked("frenzy"), livingEnemies = s.enemies.Count(e => e.health > 0f) });
                Campaign101Require(batch.Capture(Path.Combine(output, name)), "actual native milestone capture: " + batch.Error);
            }
            catch (Exception exception) { proof.captureError = exception.GetType().Name + ": " + exception.Message; }
            finally { done(); }
        }
    }
}
