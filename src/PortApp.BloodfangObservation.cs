/*
 * Drives and checks one creature's sprite animation against the game core during a test run.
 * BloodfangTick advances the core with a real, clamped frame delta, and BloodfangObserve is called
 * per frame to read which sprite row and column are on screen and record them in a shared
 * BloodfangTrace. BloodfangTracePassed then judges the finished trace, and BloodfangRequire turns
 * a failed condition into an exception tagged PORT_BLOODFANG_FAILED.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private static void BloodfangRequire(bool okay, string reason)
        {
            if (!okay) throw new InvalidOperationException("PORT_BLOODFANG_FAILED: " + reason);
        }

        /// <summary>
        /// Adds two elite enemies that cannot move, 22 units apart in the bottom-right corner of
        /// the original canvas, with a million health each.
        /// </summary>
        private static void BloodfangSpawnGuard(PortState state, PortGame fixture)
        {
            for (int i = 0; i < 2; i++)
            {
                state.enemies.Add(new PortEnemy {
                    id = "qa-bloodfang-guard-" + i, type = "elite", isElite = true,
                    health = 1000000f, maxHealth = 1000000f,
                    x = fixture.OriginalCanvasWidth - 20f - i * 22, y = fixture.OriginalCanvasHeight - 20f,
                    targetX = fixture.OriginalCanvasWidth - 20f - i * 22, targetY = fixture.OriginalCanvasHeight - 20f,
                    speed = 0f, radius = 1f });
            }
        }

        private static void BloodfangTick(PortGame fixture, MethodInfo tick, BloodfangTrace trace = null)
        {
            // Capping at 0.1 s keeps a long stall from becoming one huge step; a zero or
            // non-finite delta fails the run instead of being fed to the core.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            BloodfangRequire(dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt), "real bounded Core delta");
            tick.Invoke(fixture, new object[] { dt });
            if (trace != null) { trace.coreTicks++; trace.coreDtSum += dt; }
        }

        private void BloodfangObserve(BloodfangTrace trace, Vector2 position, float radius, float phase, PortQaFrameCapture captures, string directory)
        {
            Wave29BoundPicture picture; bool ambiguous;
            if (!Wave29BindRole("creature-bloodfang-warlord", position, radius, out picture, out ambiguous) || ambiguous)
            { trace.ambiguous = true; return; }
            trace.maxFootError = Mathf.Max(trace.maxFootError, picture.footError);
            int column = picture.column;
            float now = Time.unscaledTime;
            float innerGapMs = trace.previousAt > 0f ? (now - trace.previousAt) * 1000f : 0f;
            trace.previousAt = now;
            // Row 1 must follow a 10 frames-per-second, four-column clock: for example, now +
            // phase = 1.27 gives floor(12.7) = 12, and 12 % 4 = column 0.
            if (trace.row == 1 && picture.row == 1 && column != Mathf.FloorToInt((now + phase) * 10f) % 4) trace.clockMatches = false;
            if (picture.row != trace.row)
            {
                // A row change while columns 1 to 3 are still pending counts as an interruption,
                // while leaving a finished row-2 sequence for row 0 or 1 counts as a return.
                if (trace.next > 0 && trace.next < 4) trace.interrupted = true;
                if (trace.row == 2 && trace.next == 4 && (picture.row == 0 || picture.row == 1)) trace.returned = true;
                return;
            }
            // A gap over 80 ms inside a sequence restarts it and counts a new attempt.
            if (trace.next > 0 && trace.next < 4 && innerGapMs > 80f) { trace.next = 0; trace.columns.Clear(); trace.starts++; return; }
            if (trace.next > 0 && trace.next < 4) trace.maxInnerGapMs = Mathf.Max(trace.maxInnerGapMs, innerGapMs);
            // Repeated frames of the last column, or frames after all four columns, are ignored.
            if (trace.next == 4 || column == trace.next - 1) return;
            if (column == 0 && trace.next == 0) { trace.starts++; trace.columns.Clear(); }
            else if (column != trace.next) { trace.next = 0; trace.columns.Clear(); trace.starts++; return; }
            trace.columns.Add(column); trace.next++;
            // Screenshots are taken only for columns 0 and 3 of the first row-2 attempt.
            if (captures != null && trace.row == 2 && trace.starts == 1 && (column == 0 || column == 3))
            {
                string file = "bloodfang-" + trace.role + "-attack-attempt1-" + column + ".png";
                bool ok = captures.Capture(Path.Combine(directory, file));
                if (column == 0) { trace.zeroFile = file; trace.zeroCaptured = ok; }
                else { trace.threeFile = file; trace.threeCaptured = ok; }
            }
        }

        private static bool BloodfangTracePassed(BloodfangTrace trace)
        {
            bool ok = trace.next == 4 && trace.columns.Count == 4 && trace.columns[0] == 0 && trace.columns[1] == 1 && trace.columns[2] == 2 && trace.columns[3] == 3
                && trace.coreTicks > 0 && trace.coreDtSum > 0f && trace.maxInnerGapMs <= 80f
                && trace.maxFootError <= (trace.row == 1 ? 8f : 15f) && !trace.ambiguous && !trace.interrupted
                && trace.clockMatches && (trace.row != 1 || trace.coreMoved) && (trace.row != 2 || trace.returned);
            // Actions naming "evidence" must also show a single attempt and both screenshots
            // saved.
            if (trace.action.Contains("evidence")) ok = ok && trace.starts == 1 && trace.zeroCaptured && trace.threeCaptured;
            return ok;
        }
    }
}
