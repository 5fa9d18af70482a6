/*
 * Drives and checks a frost-mammoth animation test: guards are added to the state, the fixture's
 * tick method is invoked by reflection with a clamped frame delta, and each frame the bound
 * mammoth picture is folded into a MammothTrace. MammothObserve follows columns 0 to 3 within the
 * trace's row, restarting on long gaps or out-of-order columns, and MammothTracePassed judges the
 * finished trace. The trace carries state across calls, so it must be observed frame by frame
 * before it is judged.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private static void MammothRequire(bool okay, string reason)
        {
            // Failures throw InvalidOperationException with the reason after a fixed prefix.
            if (!okay) throw new InvalidOperationException("PORT_MAMMOTH_FAILED: " + reason);
        }

        private static void MammothSpawnGuard(PortState state, PortGame fixture)
        {
            // Two elite guards sit 20 units in from the bottom-right corner, 22 units apart, with
            // targets equal to their positions and zero speed.
            for (int index = 0; index < 2; index++)
                state.enemies.Add(new PortEnemy {
                    id = "qa-mammoth-guard-" + index, type = "elite", isElite = true,
                    health = 1_000_000, maxHealth = 1_000_000,
                    x = fixture.OriginalCanvasWidth - 20f - index * 22, y = fixture.OriginalCanvasHeight - 20f,
                    targetX = fixture.OriginalCanvasWidth - 20f - index * 22, targetY = fixture.OriginalCanvasHeight - 20f,
                    speed = 0, radius = 1
                });
        }

        private static void MammothTick(PortGame fixture, System.Reflection.MethodInfo tick, MammothTrace trace)
        {
            // The delta is capped at 0.1 s, so a 0.25 s frame ticks the core by 0.1.
            float delta = Mathf.Min(Time.deltaTime, 0.100f);
            MammothRequire(delta > 0 && !float.IsNaN(delta) && !float.IsInfinity(delta), "real bounded Core delta");
            tick.Invoke(fixture, new object[] { delta });
            if (trace != null) { trace.coreTicks++; trace.coreDtSum += delta; }
        }

        private void MammothObserve(
            MammothTrace trace, Vector2 position, float radius, float phase,
            PortQaFrameCapture captures, string directory)
        {
            Wave29BoundPicture bound;
            bool duplicate;
            if (!Wave29BindRole("creature-frost-mammoth", position, radius, out bound, out duplicate) || duplicate)
            {
                // Absence is fail-closed.
                trace.ambiguous = true;
                return;
            }
            trace.maxFootError = Mathf.Max(trace.maxFootError, bound.footError);
            int observed = bound.column;
            float at = Time.unscaledTime;
            // The gap is in milliseconds and stays zero until previousAt is positive.
            float gap = trace.previousAt > 0 ? (at - trace.previousAt) * 1000f : 0;
            // The idle check assumes a four-column clock at 10 frames per second: with at + phase
            // = 1.37, the expected column is floor(13.7) % 4 = 1.
            trace.previousAt = at;
            // Only a running idle clock can disprove an idle cell.
            if (trace.row == 1 && bound.row == 1 && observed != Mathf.FloorToInt(((at + phase) * 10)) % 4)
                trace.clockMatches = false;

            if (bound.row != trace.row)
            {
                // A row change after one to three columns leaves a sequence unfinished.
                if (trace.next > 0 && trace.next < 4) trace.interrupted = true;
                // A non-attack observation after a completed attack proves the return.
                if (trace.row == 2 && trace.next == 4)
                {
                    if (bound.row == 0 || bound.row == 1) trace.returned = true;
                }
                return;
            }

            // A gap over 80 ms mid-sequence discards the partial columns and counts a new start.
            if (trace.next > 0 && trace.next < 4 && gap > 80f) { trace.next = 0; trace.columns.Clear(); trace.starts++; return; }
            if (trace.next > 0 && trace.next < 4) trace.maxInnerGapMs = Mathf.Max(trace.maxInnerGapMs, gap);
            // Frames after all four columns, or a repeat of the last column, change nothing.
            if (trace.next == 4 || observed == trace.next - 1) return; // cadence duplicate

            // Column 0 begins an attempt; any other unexpected column resets. For example, next 2
            // with observed 3 clears the columns.
            if (observed == 0 && trace.next == 0) { trace.starts++; trace.columns.Clear(); }
            else if (observed != trace.next) { trace.next = 0; trace.columns.Clear(); trace.starts++; return; }
            trace.columns.Add(observed);
            trace.next++;
            // Only the first attack attempt captures its columns 0 and 3.
            if (captures != null && trace.row == 2 && trace.starts == 1 && (observed == 0 || observed == 3))
            {
                string name = "mammoth-" + trace.role + "-attack-attempt1-" + observed + ".png";
                bool captured = captures.Capture(System.IO.Path.Combine(directory, name));
                if (observed == 0) { trace.zeroFile = name; trace.zeroCaptured = captured; }
                else { trace.threeFile = name; trace.threeCaptured = captured; }
            }
        }

        private static bool MammothTracePassed(MammothTrace trace)
        {
            // Foot error may be up to 8 in the idle row and 15 otherwise. The idle row also needs
            // core movement, and the attack row needs a return.
            bool passed = trace.next == 4 && trace.columns.Count == 4 &&
                trace.columns[0] == 0 && trace.columns[1] == 1 && trace.columns[2] == 2 && trace.columns[3] == 3 &&
                trace.coreTicks > 0 && trace.coreDtSum > 0 && trace.maxInnerGapMs <= 80f &&
                trace.maxFootError <= (trace.row == 1 ? 8 : 15) && !trace.ambiguous && !trace.interrupted &&
                trace.clockMatches && (trace.row != 1 || trace.coreMoved) && (trace.row != 2 || trace.returned);
            // Evidence actions also need exactly one start and both captures.
            if (trace.action.Contains("evidence")) passed &= trace.starts == 1 && trace.zeroCaptured && trace.threeCaptured;
            return passed;
        }
    }
}
