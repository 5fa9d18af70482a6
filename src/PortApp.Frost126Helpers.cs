// The missing halves of Focus112Twin, Focus112Twin.Focus112SettleRoutine and Frost126Session (PortApp.Focus112TwinAccess.cs, PortApp.Bestiary96Steps.cs): fields, the settle
// iterator state, and the Frost126 session helpers that Frost126Session.Frost126HuntRoutine (PortApp.Frost126Hunt.cs) calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        sealed partial class Focus112Twin
        {
            /// <summary>
            /// Host App for the settle step; its canvas is flushed and the elapsed wall time goes
            /// into the proof once the frame has rendered.
            /// </summary>
            public PortApp app;
            public Focus112Proof p;
            public PortGame fixture;
            public PortQaFrameCapture captures;
            public float started;
            public string output;

            internal void StampWallSeconds() { p.wallSeconds = Time.realtimeSinceStartup - started; }

            internal sealed partial class Focus112SettleRoutine
            {
                /// <summary>
                /// Resume point of the settle steps: 0 at the start, 1 after the one-frame wait, 2
                /// after the end-of-frame wait. It is -1 while a step runs and after the last one.
                /// </summary>
                int state;
                public Focus112Twin session;
                public Focus112SettleRoutine(int state) { this.state = state; }
                void IDisposable.Dispose() { }
                bool IEnumerator.MoveNext()
                {
                    switch (state)
                    {
                        case 0: state = -1; current = null; state = 1; return true;
                        case 1: state = -1; current = new WaitForEndOfFrame(); state = 2; return true;
                        // The canvas is flushed after rendering, so layout is settled before the
                        // time stamp. Returning false ends the routine and leaves state at -1, so
                        // any later call falls through to the final return false.
                        case 2: state = -1; Canvas.ForceUpdateCanvases(); session.StampWallSeconds(); return false;
                    }
                    return false;
                }
            }
        }

        sealed partial class Frost126Session
        {
            /// <summary>
            /// The ordinary saves archived at the start must still hash as recorded, and no save
            /// failure or runtime exception may have been seen.
            /// </summary>
            internal void RequireSavesAndHealth()
            {
                List<string> now = Campaign107NormalSavePaths();
                // Equal counts plus each guarded path still being listed mean no save was added or
                // removed, provided the guarded paths are distinct. Each save and its archive copy
                // must both still hash to the recorded value.
                Frost126Require(now.Count == p.guardedSaves.Count && p.guardedSaves.All(f => now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256), "protected normal saves unchanged");
                Frost126Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.lastNotice);
            }

            /// <summary>
            /// Records one frame row and queues its native capture.
            /// </summary>
            internal IEnumerator CaptureFrame(string file)
            {
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                p.wallSeconds = Time.realtimeSinceStartup - started;
                // State and counters are read after the end-of-frame wait, so the row describes
                // the same frame as the image. Time.frameCount in the row ties the two together.
                PortState s = fixture.State;
                p.frames.Add(new Frost126Frame { file = file, screen = app.currentScreen, modal = app.modalId, mode = fixture.ChronicleMode, frame = Time.frameCount, stage = s.currentStageLevel, kills = s.combatKills, wall = Time.realtimeSinceStartup - started, combatSeconds = s.combatTimer, health = s.currentHealth, apex = fixture.ApexCharge, combat = s.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled });
                // Capture only queues the image under output, and a false return fails the session
                // with the capture's error text. The queued files are written later, when the run
                // flushes the captures.
                Frost126Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }

            string FamilySnapshot()
            {
                // Takes every file in output whose name starts with the profile's file name and
                // sorts them ordinally so the string is stable. It joins them as name:hash pairs
                // with |, and gives an empty string when no file matches.
                return string.Join("|", Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").OrderBy(path => path, StringComparer.Ordinal).Select(path => Path.GetFileName(path) + ":" + ProgressionSha256(path)));
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast. A press outside combat must leave the profile family bytes as
            /// they were.
            /// </summary>
            internal void Press(string name)
            {
                Canvas.ForceUpdateCanvases();
                // Only active buttons are searched. The first interactable one in hierarchy order
                // whose object name or child Text label equals name wins.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                Frost126Require(button != null, "button present and interactable: " + name);
                bool combatBefore = fixture.State.inCombat || fixture.State.pendingCombatChoice;
                string before = FamilySnapshot();
                RectTransform rect = (RectTransform)button.transform;
                // The button's rect center is taken to world space, then to screen space with a
                // null camera, as for a screen-space overlay canvas.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // ExecuteHierarchy walks up from the topmost hit to the nearest object with a
                // click handler and returns it, or null when nothing handles the click.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                // matched is true only when that handler is the button itself. A button covered by
                // another element, or a click caught by a parent, fails the final check.
                Frost126Click click = new Frost126Click { name = name, firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>", handler = handled != null ? handled.name : "<none>", beforeFamily = before, afterFamily = FamilySnapshot(), frame = Time.frameCount, x = point.x, y = point.y, matched = handled == button.gameObject };
                // A click counts as navigation only when the game is neither in combat nor
                // awaiting a combat choice, both before and after it.
                click.navigation = !combatBefore && !fixture.State.inCombat && !fixture.State.pendingCombatChoice;
                // Any family change during navigation clears navigationReadOnly. Nothing here sets
                // it back, so a single such click marks the whole run.
                if (click.navigation && click.beforeFamily != click.afterFamily) p.navigationReadOnly = false;
                p.clicks.Add(click);
                Frost126Require(click.matched, "first raycast reaches " + name + "; first=" + click.firstHit + " handler=" + click.handler);
            }

            /// <summary>
            /// Orders one mouse move for a Frost window through the combat view: the entry goes to
            /// the circle's center, the exit to the nearest point a full player radius clear of
            /// its edge, inside the canvas.
            /// </summary>
            internal void OrderFrostMove(int window, bool exit)
            {
                PortFrostWindowSnapshot126 frost = fixture.FrostWindow126; PortState s = fixture.State;
                Vector2 player = new Vector2(s.player.x, s.player.y); Vector2 target = frost.Center;
                if (exit)
                {
                    // When the player is within about 0.03 units of the center, the direction
                    // falls back to +x, because a near-zero vector gives no usable direction.
                    Vector2 away = player - frost.Center; if (away.sqrMagnitude < .001f) away = Vector2.right;
                    // Example: circle radius 80 and player radius 16 give a reach of 120. With
                    // center (400,300) and the player at (450,300), away is (50,0) and the target
                    // is (520,300).
                    float reach = frost.Radius + s.player.radius + 24f;
                    target = frost.Center + away.normalized * reach;
                    // If that point leaves the original canvas bounds, the opposite side is used
                    // instead; in the example that is (280,300).
                    if (target.x < 0f || target.y < 0f || target.x > fixture.OriginalCanvasWidth || target.y > fixture.OriginalCanvasHeight) target = frost.Center - away.normalized * reach;
                }
                Frost135Move move = new Frost135Move { frame = Time.frameCount, window = window, action = exit ? "exit" : "enter", beforeClicks = s.movementClicks, core = s.combatTimer, seconds = frost.Seconds, x = s.player.x, y = s.player.y, cx = frost.Center.x, cy = frost.Center.y, targetX = target.x, targetY = target.y, radius = frost.Radius, speed = s.player.speed };
                Canvas.ForceUpdateCanvases();
                RectTransform canvasRect = (RectTransform)app.combatView.transform;
                // The target is in original canvas units, with y growing downward. It is scaled
                // into the combat view's rect with y negated: with a 1280x720 original and a
                // 640x360 rect, (520,300) becomes local (260,-150).
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, canvasRect.TransformPoint(new Vector3(target.x / fixture.OriginalCanvasWidth * canvasRect.rect.width, -target.y / fixture.OriginalCanvasHeight * canvasRect.rect.height)));
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                move.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>"; move.handler = handled != null ? handled.name : "<none>";
                // The move counts only if the combat view itself handles the click, not an element
                // drawn over it.
                move.matched = handled == app.combatView.gameObject;
                move.afterClicks = s.movementClicks; move.storedX = s.player.targetX; move.storedY = s.player.targetY;
                // Accepted means the click lowered movementClicks by exactly one, e.g. 5 before
                // and 4 after. The stored target is recorded next to it for the proof.
                move.accepted = move.afterClicks == move.beforeClicks - 1;
                p.movement.Add(move);
                Frost126Require(move.matched && move.accepted, "actual first raycast pointer move " + move.action + " window " + window + "; first=" + move.firstHit + " handler=" + move.handler);
            }

            internal string TrailSnapshot()
            {
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }

            internal bool IsJournalReady()
            {
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }
        }
    }
}
