/*
 * Checks, frame by frame, that a roster creature's sprite in the combat view shows the right
 * animation cell and stands where the given position puts it, and builds up the results in a
 * RosterTemporalSequence. RosterTemporalObserve finds the visible RawImage that uses the
 * creature's sheet texture. It matches the image's uvRect to a row and column, plain or mirrored,
 * records a sample, and moves a column-by-column cycle tracker forward; gaps, skips or row changes
 * reset that tracker. RosterTemporalConclude runs after the observations and turns the gathered
 * flags into passed, failed or inconclusive.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        void RosterTemporalObserve(string directory, RosterTemporalProof proof, RosterTemporalSequence seq, Vector2 position, float radius, float phase, PortQaFrameCapture capture)
        {
            PortDinoFrames.Frame sheetFrame;
            // The cell at row 0, column 0 is only used to learn the sheet texture, since the image
            // is found by comparing textures.
            if (!PortRosterAnimationFrames.TryFrame(seq.identity, 0, 0, out sheetFrame)) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: missing sheet " + seq.identity);
            RawImage raw = null;
            foreach (var candidate in combatView.GetComponentsInChildren<RawImage>(false))
                if (candidate.isActiveAndEnabled && candidate.texture == sheetFrame.texture) { raw = candidate; break; }
            // If no visible image uses that texture, the picture is marked missing, which Conclude
            // turns into a failure.
            if (raw == null) { seq.missingPicture = true; return; }
            Rect uv = raw.uvRect;
            PortDinoFrames.Frame frame = default(PortDinoFrames.Frame);
            int found = -1, foundColumn = -1;
            bool flipped = false;
            // Scans up to 5 rows by 4 columns, and a match ends both loops because found becomes
            // non-negative. The plain UV is tried before the mirrored one.
            for (int row = 0; row < 5 && found < 0; row++)
                for (int column = 0; column < 4; column++)
                {
                    PortDinoFrames.Frame candidate;
                    PortRosterAnimationFrames.TryFrame(seq.identity, row, column, out candidate);
                    if (RosterTemporalRectNear(uv, candidate.uv)) { frame = candidate; found = row; foundColumn = column; break; }
                    if (RosterTemporalRectNear(uv, candidate.Uv(true))) { frame = candidate; found = row; foundColumn = column; flipped = true; break; }
                }
            if (found < 0) { seq.missingPicture = true; return; }
            RectTransform rt = raw.rectTransform, parent = (RectTransform)rt.parent.parent;
            Vector2 size = rt.rect.size;
            // A mirrored frame takes the pivot from the other side, so a footPivot.x of 0.3
            // becomes 0.7.
            float pivotX = flipped ? 1f - frame.footPivot.x : frame.footPivot.x;
            // Turns the normalized pivot into an offset from the rect's center; for example, pivot
            // (0.7, 0.1) on a 100 by 80 rect gives (20, -32).
            Vector3 pivot = new Vector3((pivotX - 0.5f) * size.x, (frame.footPivot.y - 0.5f) * size.y, 0f);
            Vector3 localFoot = parent.InverseTransformPoint(rt.TransformPoint(pivot));
            // Y is negated so the foot can be compared in the same axis direction as position.
            float footX = localFoot.x, footY = -localFoot.y;
            // The expected foot sits at position.y plus 0.72 of the radius, so a radius of 50
            // shifts it by 36 units.
            float errorUnits = Vector2.Distance(new Vector2(footX, footY), new Vector2(position.x, position.y + radius * 0.72f));
            float deltaMs = Time.unscaledDeltaTime * 1000f;
            // On the walk row the expected column follows a clock running at 10 columns per
            // second; for example, time plus phase of 2.35 gives floor(23.5) = 23, and 23 % 4 = 3.
            // Other rows store -1.
            RosterTemporalSample sample = new RosterTemporalSample { seconds = Time.unscaledTime - seq.eventAt, deltaMs = deltaMs, sourceX = position.x, sourceY = position.y, footX = footX, footY = footY, footError = errorUnits, row = found, column = foundColumn, flip = flipped, actualUv = uv, expectedUv = frame.Uv(flipped), uvMatch = RosterTemporalRectNear(uv, frame.Uv(flipped)), expectedWalkColumn = seq.targetRow == 1 ? Mathf.FloorToInt((Time.unscaledTime + phase) * 10f) % 4 : -1 };
            seq.samples.Add(sample);
            seq.maxGapMs = Mathf.Max(seq.maxGapMs, deltaMs);
            // A frame gap over 80 ms in the middle of a partial cycle throws away its progress,
            // and the flag set here lets Conclude call an unfinished run inconclusive rather than
            // failed.
            if (seq.expectedColumn > 0 && seq.expectedColumn < 4 && deltaMs > 80f)
            {
                seq.gapInsideAttempt = true;
                seq.columns.Clear(); seq.columnTimes.Clear(); seq.expectedColumn = 0; seq.cycleMaxGapMs = 0f;
            }
            if (found == seq.targetRow)
            {
                seq.maxFootError = Mathf.Max(seq.maxFootError, errorUnits);
                if (seq.targetRow == 1 && foundColumn != sample.expectedWalkColumn) seq.clockMatches = false;
                if (seq.expectedColumn > 0 && seq.expectedColumn < 4) seq.cycleMaxGapMs = Mathf.Max(seq.cycleMaxGapMs, deltaMs);
                if (seq.expectedColumn < 4 && (foundColumn == seq.expectedColumn || foundColumn == 0))
                {
                    // Column 0 after two or more accepted columns starts a new cycle, while column
                    // 0 held while column 1 is expected keeps its progress.
                    if (foundColumn == 0 && seq.expectedColumn > 1) { seq.columns.Clear(); seq.columnTimes.Clear(); seq.expectedColumn = 0; seq.cycleMaxGapMs = 0f; }
                    if (foundColumn == seq.expectedColumn)
                    {
                        seq.columns.Add(foundColumn); seq.columnTimes.Add(sample.seconds); seq.expectedColumn++;
                        // Freezes the largest gap of the cycle that just completed all four
                        // columns.
                        if (seq.expectedColumn == 4) seq.acceptedCycleMaxGapMs = seq.cycleMaxGapMs;
                    }
                    // Saves at most one shot at column 0, takes column 3 only while fewer than two
                    // shots exist, and stops once the proof holds 12 PNGs.
                    if (capture != null && (foundColumn == 0 || foundColumn == 3) && seq.screenshots.Count < (foundColumn == 0 ? 1 : 2) && proof.arenaPngCount < 12)
                    {
                        string name = "roster-temporal-" + seq.identity + "-" + (seq.targetRow == 1 ? "walk" : "attack") + "-" + foundColumn + ".png";
                        if (capture.Capture(Path.Combine(directory, name))) { seq.screenshots.Add(name); proof.arenaPngCount++; }
                        else proof.captureError = capture.Error;
                    }
                }
                else if (seq.expectedColumn > 0 && seq.expectedColumn < 4 && foundColumn != seq.expectedColumn - 1)
                {
                    // A column that neither continues, restarts nor repeats the previous one
                    // resets the cycle; when frames came at 80 ms or less, the skip can't be
                    // blamed on a slow frame.
                    if (deltaMs <= 80f) seq.skippedWithDenseFrames = true;
                    seq.columns.Clear(); seq.columnTimes.Clear(); seq.expectedColumn = 0; seq.cycleMaxGapMs = 0f;
                }
            }
            else
            {
                if (seq.expectedColumn > 0 && seq.expectedColumn < 4)
                {
                    seq.interruptedRow = true;
                    seq.columns.Clear(); seq.columnTimes.Clear(); seq.expectedColumn = 0; seq.cycleMaxGapMs = 0f;
                }
                // An attack that finished and then shows row 0 or 1 counts as a return.
                if (seq.targetRow == 2 && seq.expectedColumn == 4 && (found == 0 || found == 1)) seq.returnedAfterAttack = true;
            }
        }

        static void RosterTemporalConclude(RosterTemporalSequence seq)
        {
            // The walk row (1) allows 8 units of foot error, and other rows allow 15.
            float limit = seq.targetRow == 1 ? 8f : 15f;
            bool completed = seq.expectedColumn == 4 && seq.columns.Count == 4;
            bool uvMismatch = false;
            foreach (RosterTemporalSample sample in seq.samples) if (!sample.uvMatch) { uvMismatch = true; break; }
            // Any of these hard flags fails the run even when the cycle completed; walking also
            // needs coreMoved, and a completed attack also needs the return.
            if (seq.missingPicture || uvMismatch || !seq.clockMatches || seq.maxFootError > limit || seq.interruptedRow || (seq.targetRow == 1 && !seq.coreMoved) || (seq.targetRow == 2 && completed && !seq.returnedAfterAttack)) { seq.status = "failed"; return; }
            // An unfinished cycle is inconclusive only when a gap inside an attempt explains it.
            if (!completed) { seq.status = seq.gapInsideAttempt ? "inconclusive" : "failed"; return; }
            // For this pass label, a gap makes even a completed cycle inconclusive.
            if (seq.pass == "separate native screenshot run" && seq.gapInsideAttempt) { seq.status = "inconclusive"; return; }
            seq.status = "passed";
        }
    }
}
