// The state half of JournalGuard100Routine (PortApp.LanguageManual150Proof.cs), the journal-guard 100 iterator: the host snapshot its
// RestoreAfterJournalGuard100 puts back, the constructor, MoveNext driving Journal100Session.Run
// on an explicit stack, Dispose, and its creator RunJournalGuard100Probe; Journey191Session, the journey 191
// closure of RunJourney191Proof (fields, handlers, press/capture helpers and its steps); and the
// stepping half of Localization142Routine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Only builds the iterator in state 0 and hands it host and directory. Nothing is read or
        /// changed until the first MoveNext, so the host snapshot is taken on that first step, not
        /// when the probe is created.
        /// </summary>
        private IEnumerator RunJournalGuard100Probe(string directory)
        {
            JournalGuard100Routine run = new JournalGuard100Routine(0);
            run.host = this;
            run.directory = directory;
            return run;
        }

        private sealed partial class JournalGuard100Routine
        {
            /// <summary>
            /// State values as the code uses them: 0 before the first step, -3 while Run is being
            /// stepped after the snapshot, 1 after handing a yield to the caller, 2 after the
            /// restore while waiting one last frame, and -1 inside a step or once finished.
            /// </summary>
            private int state;
            /// <summary>
            /// The value the last MoveNext produced: the innermost routine's latest non-enumerator
            /// yield, or null for the frame after the restore.
            /// </summary>
            private object current;
            public PortApp host;
            public string directory;
            private Journal100Session session;
            private string proofPath;
            /// <summary>
            /// These original* fields are filled in case 0 and read by RestoreAfterJournalGuard100;
            /// none are written again after the snapshot.
            /// </summary>
            private PortState originalState;
            private PortLegacyJourney originalLegacyJourney;
            private PortFieldJournal originalFieldJournal;
            private PortExcavation originalExcavation;
            private PortFieldTrail originalFieldTrail;
            private string originalSavePath;
            private string originalLockedNotice;
            private bool originalGameEnabled;
            private bool originalAppEnabled;
            private bool originalIsolatedInput;
            private bool originalDesktopInputEnabled;
            private PortState originalAccessProfile;
            private float originalNextAccessRefresh;
            private Dictionary<PortJourneyFeature, bool> originalPreviousAccess;
            private bool originalEventSystemEnabled;
            private bool originalNavigationEvents;
            private bool originalModuleEnabled;
            private bool originalRaycasterEnabled;
            private GameObject originalSelection;
            /// <summary>
            /// Holds the first exception thrown by any nested routine. Once it is set, no routine
            /// is stepped again.
            /// </summary>
            private Exception failure;
            /// <summary>
            /// The top of the stack is the innermost running routine and the bottom is
            /// session.Run().
            /// </summary>
            private Stack<IEnumerator> nestedRoutines;

            [DebuggerHidden]
            public JournalGuard100Routine(int initialState) { state = initialState; }

            /// <summary>
            /// In state 2 or -1 this does nothing, because MoveNext has already restored the host
            /// before it sets state 2.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // The restore runs only for states reached after the host snapshot was taken.
                if (state == -3 || state == 1)
                {
                    try { }
                    finally { RestoreAfterJournalGuard100(); }
                }
            }

            /// <summary>
            /// Each call either resumes the innermost routine until something yields a
            /// non-enumerator value, or ends the run. On ending, it restores the host and then
            /// spends one more call on the final check in case 2.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        {
                            // State stays -1 while the snapshot is taken. If a check here throws,
                            // Dispose then skips the restore of a snapshot that was never
                            // completed.
                            state = -1;
                            PortApp app = host;
                            session = new Journal100Session();
                            session.app = app;
                            // GetFullPath makes output absolute, and CreateDirectory leaves an
                            // existing folder as it is.
                            session.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(session.output);
                            proofPath = Path.Combine(session.output, "journal-guard100-proof.json");
                            // An existing proof file stops the run before any host state is
                            // captured or changed.
                            Journal100Require(!File.Exists(proofPath), "refuse existing proof overwrite");
                            session.p = new Journal100Proof { width = Screen.width, height = Screen.height };
                            session.original = app.game;
                            originalState = session.original.State;
                            originalSavePath = session.original.SavePathOverride;
                            session.oldScreen = app.currentScreen;
                            originalLegacyJourney = app.legacyJourney;
                            originalFieldJournal = app.fieldJournal;
                            originalExcavation = app.excavation;
                            originalFieldTrail = app.fieldTrail;
                            originalLockedNotice = app.lastLockedJournalNotice100;
                            originalGameEnabled = session.original.enabled;
                            originalAppEnabled = app.enabled;
                            originalIsolatedInput = app.isolatedPolicyInput;
                            // A null desktopInput is recorded as disabled.
                            originalDesktopInputEnabled = app.desktopInput != null && app.desktopInput.enabled;
                            originalAccessProfile = app.accessProfile81;
                            originalNextAccessRefresh = app.nextAccessRefresh81;
                            // The access cache is copied, because the run changes the live dictionary.
                            originalPreviousAccess = new Dictionary<PortJourneyFeature, bool>(app.previousAccess81);
                            session.es = EventSystem.current;
                            session.module = session.es == null ? null : session.es.GetComponent<StandaloneInputModule>();
                            session.ray = app.canvas.GetComponent<GraphicRaycaster>();
                            // A missing EventSystem, input module or raycaster is recorded as
                            // disabled, and a missing EventSystem as having no selection.
                            originalEventSystemEnabled = session.es != null && session.es.enabled;
                            originalNavigationEvents = session.es != null && session.es.sendNavigationEvents;
                            originalModuleEnabled = session.module != null && session.module.enabled;
                            originalRaycasterEnabled = session.ray != null && session.ray.enabled;
                            originalSelection = session.es == null ? null : session.es.currentSelectedGameObject;
                            session.notices = session.Notice;
                            failure = null;
                            // State becomes -3 before Run is pushed, so a Dispose from here on
                            // restores the host.
                            state = -3;
                            nestedRoutines = new Stack<IEnumerator>();
                            nestedRoutines.Push(session.Run());
                            // The break falls into the stepping loop, so the first MoveNext
                            // already runs Run up to its first real yield.
                            break;
                        }
                    case 1:
                        // Resuming only re-enters the stepping loop; the routine on top continues
                        // after its last yield.
                        state = -3;
                        break;
                    case 2:
                        {
                            state = -1;
                            // The run passes only with no failure and all four proof flags true;
                            // the message carries any recorded error.
                            Journal100Require(failure == null && session.p.completed && session.p.restored && session.p.existingSavesUnchanged && session.p.sourceUnchanged, "host/source/save restoration; " + session.p.error);
                            Debug.Log("PORT_JOURNAL_GUARD100_OK: outcome=" + session.p.outcome + " captures=" + session.p.asyncWritten);
                            return false;
                        }
                    default:
                        return false;
                }
                // Nested enumerators are stepped here, so an exception at any depth is caught
                // and recorded before the host is restored.
                while (nestedRoutines.Count > 0 && failure == null)
                {
                    object step = null;
                    bool advanced = false;
                    try
                    {
                        // A routine that has finished is popped and disposed, and the loop goes on
                        // with its parent, which resumes after the yield of that child.
                        advanced = nestedRoutines.Peek().MoveNext();
                        if (advanced) step = nestedRoutines.Peek().Current;
                        else (nestedRoutines.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception error) { failure = error; }
                    // Breaking here leaves the unfinished routines on the stack for the cleanup
                    // below.
                    if (failure != null) break;
                    if (!advanced) continue;
                    // A yielded enumerator is pushed and run inside this same MoveNext instead of
                    // being handed to Unity. For example, Run yields Press("Start Journey"), which
                    // is pushed; Press yields null, which is returned with state 1; on the next
                    // call Press ends, is popped, and Run continues.
                    if (step is IEnumerator nested) { nestedRoutines.Push(nested); continue; }
                    current = step;
                    state = 1;
                    return true;
                }
                if (failure != null)
                {
                    session.p.error = failure.ToString();
                    // The remaining routines are disposed from the innermost outward. Exceptions
                    // from Dispose are dropped so the restore below still runs.
                    while (nestedRoutines.Count > 0) { try { (nestedRoutines.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
                }
                // The outcome is "completed" only with no failure and p.completed set; otherwise
                // it is "failed".
                session.p.outcome = failure == null && session.p.completed ? "completed" : "failed";
                nestedRoutines = null;
                RestoreAfterJournalGuard100();
                // One frame passes so the holder destroyed by the restore is really gone.
                current = null;
                state = 2;
                return true;
            }
        }

        /// <summary>
        /// The journey 191 closure RunJourney191Proof drives: the proof, the input it parks, the
        /// capture batch, and the notice, creature and log handlers it subscribes to the game.
        /// </summary>
        private sealed partial class Journey191Session
        {
            /// <summary>
            /// The fields are set by the caller before any handler or step runs.
            /// </summary>
            public Journey191Proof p;
            public PortApp host;
            public EventSystem es;
            public PortQaFrameCapture capture;

            internal void OnNotice(string text)
            {
                // Only notices that begin exactly (ordinal) with "Save failed: " are counted; a
                // null notice is ignored.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Bosses and elites are left out; a kill is never counted as a spawn. The first spawn
            /// records the combat time, and every spawn the most enemies alive at once.
            /// </summary>
            internal void OnCreature(PortEnemy enemy, bool killed)
            {
                if (enemy == null || enemy.isBoss || enemy.isElite) return;
                if (killed) { p.kills++; return; }
                p.spawns++;
                if (p.spawns == 1) p.firstSpawn = host.game.State.combatTimer;
                // maxAlive counts the whole enemy list, bosses and elites included, but is sampled
                // only when a regular enemy spawns.
                p.maxAlive = Mathf.Max(p.maxAlive, host.game.State.enemies.Count);
            }

            internal void OnLog(string text, string stackTrace, LogType type)
            {
                // Only LogType.Exception is counted; errors and asserts are not.
                if (type == LogType.Exception) p.exceptions++;
            }

            /// <summary>
            /// Presses the active interactable button with this name or label through the first
            /// EventSystem raycast, then lets one frame pass.
            /// </summary>
            internal IEnumerator Press(string name)
            {
                // Forcing a canvas update makes the layout current before the button's rect is
                // read.
                Canvas.ForceUpdateCanvases();
                // Inactive buttons are skipped. The button matches on its object name or on the
                // text of its first child Text, and the first match in hierarchy order wins.
                Button button = host.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                RequireJourney191(button != null, "button present and interactable: " + name);
                RectTransform rect = (RectTransform)button.transform;
                // The click position is the centre of the button's rect, taken from world space to
                // a screen point with a null camera.
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // ExecuteHierarchy delivers the click to the top hit or its nearest ancestor with
                // a click handler and returns the object that took it.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                // Requiring the handler to be the button itself fails the step when another
                // element lies on top of it.
                RequireJourney191(handled == button.gameObject, "first raycast reaches " + name);
                yield return null;
                // The canvas update after the frame lets the next step read the layout the click
                // produced.
                Canvas.ForceUpdateCanvases();
            }

            /// <summary>
            /// Settles the canvases and queues the native capture of the planned frame with this
            /// index.
            /// </summary>
            internal IEnumerator CaptureFrame(int index)
            {
                yield return SettleCanvasesForJourney191();
                // Waiting for the end of the frame means the capture sees the fully rendered
                // frame.
                yield return new WaitForEndOfFrame();
                // The image goes to p.output under the planned name; on failure the message
                // carries capture.Error.
                RequireJourney191(capture.Capture(Path.Combine(p.output, p.frames[index])), p.frames[index] + ": " + capture.Error);
            }

            internal bool BrisatoArrived()
            {
                // With no walk component on the overlay, Brisato counts as not arrived.
                return host.overlay != null && (host.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived ?? false);
            }

            internal bool OverlayClosed()
            {
                return host.overlay == null;
            }

            /// <summary>
            /// The journey 191 steps, one capture each: Brisato walking into the fresh camp, the
            /// starter tree once her pages are read, the first enemies of a native hunt, and
            /// Brisato returning to the camp after the hunt is left.
            /// </summary>
            internal IEnumerator Run()
            {
                PortApp app = host; PortGame game = app.game;
                // The profile counts as isolated only when the game saves to the proof's own
                // profile path and no file exists there yet.
                p.isolated = game.ProfileSavePath == p.profile && !File.Exists(p.profile);
                RequireJourney191(p.isolated, "own isolated profile");
                yield return Press("Start Journey");
                // Either condition ends the wait; the intro check right after decides which one
                // held.
                yield return WaitForJourney191(() => BrisatoArrived() || IntroSkipOffered(app), 10f, "Brisato arrival or intro");
                if (IntroSkipOffered(app))
                {
                    yield return Press("Brisato skip");
                    // introSaved requires the skip both to clear the pending intro and to have
                    // written the profile file.
                    p.introSaved = !game.JourneyIntroPending && File.Exists(game.ProfileSavePath);
                    yield return WaitForJourney191(BrisatoArrived, 10f, "Brisato walks into the camp");
                }
                // quietOpening is true when no OpeningModal200 is shown as Brisato arrives.
                p.quietOpening = app.modalId != OpeningModal200;
                yield return CaptureFrame(0);
                while (BrisatoArrived()) yield return Press("Brisato next");
                RequireJourney191(OverlayClosed() && game.IsJourney, "journey camp without open overlay");
                // freeChoice requires the skill tree to be showing with no upgrade bought yet.
                p.freeChoice = app.currentScreen == "skillTree" && game.State.achievementStats.upgradesPurchased == 0;
                yield return CaptureFrame(1);
                p.clicksBefore = game.State.movementClicks;
                yield return Press("Start Combat");
                // A pending combat choice has to be answered before the hunt counts as started.
                if (game.State.pendingCombatChoice) yield return Press("Choose buff");
                RequireJourney191(game.State.inCombat, "native hunt started");
                Vector2 start = new Vector2(game.State.player.x, game.State.player.y);
                // The wait also ends if combat stops, so frame 2 may show no enemies; p.spawns
                // records which case held.
                yield return WaitForJourney191(() => p.spawns > 0 || !game.State.inCombat, 30f, "first enemies");
                yield return CaptureFrame(2);
                // The distance is the straight line between where the player stood at the start
                // and where they stand now.
                p.distanceMoved = Vector2.Distance(start, new Vector2(game.State.player.x, game.State.player.y));
                p.clicksAfter = game.State.movementClicks;
                if (game.State.inCombat) yield return Press("Exit Combat");
                p.quitHunt = !game.State.inCombat;
                RequireJourney191(p.quitHunt, "native hunt exit");
                // This wait does not fail on timeout; after ten real seconds p.returned simply
                // records whether the camp modal came back.
                float until = Time.realtimeSinceStartup + 10f;
                while (app.modalId != BrisatoCampModal191 && Time.realtimeSinceStartup < until) yield return null;
                p.returned = app.modalId == BrisatoCampModal191 && app.overlay != null;
                // returnUtility needs the heading text to differ from "BRISATO".
                p.returnUtility = p.returned && app.overlay.GetComponentsInChildren<Text>(false).Any(t => t.name == "Brisato heading191" && t.text != "BRISATO");
                yield return CaptureFrame(3);
            }

            static bool IntroSkipOffered(PortApp app)
            {
                // Only an active, interactable button named "Brisato skip" on the open overlay
                // counts.
                return app.overlay != null && app.overlay.GetComponentsInChildren<Button>(false).Any(b => b.name == "Brisato skip" && b.interactable);
            }
        }

        /// <summary>
        /// Localization142Routine holds the host snapshot of the localization 142 run around its session Localization142Session; the run
        /// itself, snapshot and restore included, is RunLocalization142Probe, which MoveNext steps
        /// on its stack.
        /// </summary>
        private sealed partial class Localization142Routine
        {
            /// <summary>
            /// This uses the same stack stepping as JournalGuard100Routine but does not catch
            /// exceptions, so a throw at any depth reaches the caller.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        stack = new Stack<IEnumerator>();
                        // The whole run is the single enumerator from
                        // owner.RunLocalization142Probe, pushed as the bottom of the stack.
                        stack.Push(owner.RunLocalization142Probe());
                        break;
                    case 1:
                        state = -1;
                        break;
                    default:
                        return false;
                }
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    // A finished routine is disposed and popped, and its parent resumes on the
                    // next pass.
                    if (!top.MoveNext()) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
                    object step = top.Current;
                    // Nested enumerators run within this call; only other yields reach Unity.
                    if (step is IEnumerator nested) { stack.Push(nested); continue; }
                    current = step;
                    state = 1;
                    return true;
                }
                // Once the stack is empty, Current is null. State stays -1, so later calls return
                // false.
                current = null;
                return false;
            }

            object IEnumerator<object>.Current { get { return current; } }

            /// <summary>
            /// Reset is not supported; to run again, create a new routine.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }

            object IEnumerator.Current { get { return current; } }
        }
    }
}
