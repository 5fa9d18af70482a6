/*
 * Drives and checks an attack animation test run. Mira88Tick advances the game core by one bounded
 * step per rendered frame through reflection and adds the timing to a trace. Mira88Observe reads
 * the bound sprite on each call and accepts columns 0 to 3 of row 2 in order, followed by a return
 * to row 0 or 1. When captures are given, each accepted column also saves a screenshot, after the
 * recorded target and popup conditions in the shared proof are checked. Mira88TracePassed judges
 * the finished trace, and Mira88Require turns any failed check into an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private static void Mira88Tick(PortGame fixture, System.Reflection.MethodInfo tick, Mira88Trace trace, Mira88Proof p)
        {
            // Comparing with the last ticked frame makes a second call in the same rendered frame
            // throw.
            Mira88Require(p.lastCoreFrame != Time.frameCount, "at most one measured Core tick per rendered frame across all cycles");
            p.lastCoreFrame = Time.frameCount; p.measuredCoreTicks++; p.coreTickFrames.Add(Time.frameCount);
            // The step is capped at 0.1 s, so a 0.25 s frame advances the core by only 0.1 s.
            float dt = Mathf.Min(Time.deltaTime, 0.1f); Mira88Require(dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt), "actual bounded Core dt");
            // The start timer is taken only before the first tick, so TracePassed can compare the
            // timer's total change with the summed dt.
            if (trace.coreTicks == 0) trace.combatTimerStart = fixture.State.combatTimer;
            tick.Invoke(fixture, new object[] { dt }); trace.coreTicks++; trace.coreDtSum += dt; trace.coreMinDt = Mathf.Min(trace.coreMinDt, dt); trace.coreMaxDt = Mathf.Max(trace.coreMaxDt, dt); trace.combatTimerEnd = fixture.State.combatTimer;
        }
        private void Mira88Observe(Mira88Trace trace, PortAlly mira, PortEnemy target, PortQaFrameCapture captures, string output, Mira88Proof p)
        {
            Wave29BoundPicture bound; bool ambiguous;
            if (!Wave29BindRole("ally-yumii", new Vector2(mira.x, mira.y), 32f, out bound, out ambiguous) || ambiguous) { trace.ambiguous = true; return; }
            trace.maxFootError = Mathf.Max(trace.maxFootError, bound.footError);
            // The gap is in milliseconds and is zero when no earlier time is recorded.
            float at = Time.unscaledTime; float gap = trace.previousAt > 0f ? (at - trace.previousAt) * 1000f : 0f; trace.previousAt = at;
            // Mid-sequence, a gap above 80 ms ends the run as interrupted; 0.09 s between calls
            // gives 90 ms.
            if (trace.next > 0 && !trace.returned) { trace.maxInnerGapMs = Mathf.Max(trace.maxInnerGapMs, gap); if (gap > 80f) { trace.interrupted = true; return; } }
            // Leaving row 2 after one to three columns interrupts the run; after all four,
            // reaching row 0 or 1 marks the return.
            if (bound.row != 2) { if (trace.next > 0 && trace.next < 4) trace.interrupted = true; if (trace.next == 4 && (bound.row == 0 || bound.row == 1)) trace.returned = true; return; }
            // A negative UV width means mirrored, and it must match a "left" facing; once the
            // match fails, it stays false.
            bool mirrored = bound.image.uvRect.width < 0f; trace.mirrored |= mirrored; trace.facingMatched &= mirrored == (trace.facing == "left"); int c = bound.column;
            // Frames that repeat the last accepted column are ignored, so a held column counts
            // only once.
            if (trace.interrupted || trace.next == 4 || c == trace.next - 1) return;
            if (trace.next == 0 && c != 0) return;
            // Once started, any skipped column interrupts; with next at 2, column 3 fails.
            if (trace.next == 0) { trace.starts++; } else if (c != trace.next) { trace.interrupted = true; return; }
            trace.columns.Add(c); trace.next++;
            if (captures != null)
            {
                p.evidenceTargetRadii.Add(target.radius); p.evidenceDamageNumberCounts.Add(game.State.damageNumbers.Count);
                p.evidenceTargetReducedAfterRetirement &= p.targetReductionFrame >= 0 && p.firstShotRetiredBeforeTargetReduction && p.firstShotHpLossBeforeTargetReduction && p.targetRadiusAtFirstShot == 180f && target.radius == 20f;
                Mira88Require(p.evidenceTargetReducedAfterRetirement, "each event capture uses radius20 only after recorded first-shot retirement at radius180");
                Mira88Require(p.popupSuppressedForArtEvidence && p.suppressedDamageNumbers > 0 && p.damagePopupSuppressionFrame == p.targetReductionFrame && game.State.damageNumbers.Count == 0, "each event frame is clear only after one recorded post-retirement damage-popup suppression");
                string file = "mira88-native-retired-shot-left-col" + c.ToString(CultureInfo.InvariantCulture) + ".png";
                Mira88Require(captures.Capture(Path.Combine(output, file)), "native event async capture " + captures.Error);
                p.events.Add(file);
            }
        }
        private static bool Mira88TracePassed(Mira88Trace trace)
        {
            // The combat timer must have advanced by the summed dt to within 0.01.
            return trace.next == 4 && trace.columns.SequenceEqual(new int[] { 0, 1, 2, 3 }) && trace.starts == 1 && trace.returned && trace.facingMatched && !trace.interrupted && !trace.ambiguous && trace.coreTicks > 0 && trace.coreMinDt > 0f && trace.coreMaxDt <= 0.1f && trace.maxInnerGapMs <= 80f && trace.maxFootError <= 8f && Mathf.Abs(trace.combatTimerEnd - trace.combatTimerStart - trace.coreDtSum) < 0.01f;
        }
        private static void Mira88Require(bool okay, string reason) { if (!okay) throw new InvalidOperationException("PORT_MIRA88_FAILED: " + reason); }
    }
}
