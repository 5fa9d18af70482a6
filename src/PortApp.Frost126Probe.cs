// The missing half of the Frost126 run iterator Frost126Session.Frost126HuntRoutine (PortApp.Frost126Hunt.cs): its state, current value
// and loop locals, Frost126Session's method that creates it, RunFrost126Probe that runs it on the live App,
// and the closure class Frost126HuntScope the iterator shares with Frost126Session.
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
    public sealed partial class PortApp : MonoBehaviour
    {
        sealed partial class Frost126Session
        {
            /// <summary>
            /// Each call builds a fresh routine at state 0, bound to this session. A routine cannot
            /// be restarted, since Reset throws.
            /// </summary>
            internal IEnumerator RunHunt() { return new Frost126HuntRoutine(0) { session = this }; }

            internal sealed partial class Frost126HuntRoutine
            {
                /// <summary>
                /// state is the resume point and current is the last yielded value. The fields
                /// after them hold loop values that must survive between MoveNext calls.
                /// </summary>
                int state; object current; public Frost126Session session;
                /// <summary>
                /// scope is the Frost126HuntScope object that the routine shares with its session.
                /// </summary>
                PortApp.Frost126HuntScope scope; string[] familySuffixes;
                bool warningACaptured, armedCaptured, firstPulseCaptured, warningBCaptured, spentCaptured; float nextSampleCore; bool suspensionChecked;
                string lastPhase; int lastWindow; PortApp.Frost136Zone lastZone; float spentWall, spentCore;
                Dictionary<string, Vector3> previousEnemies; PortFrostWindowSnapshot126 frostSnapshot; PortState liveState; float resultDeadline;
                public Frost126HuntRoutine(int state) { this.state = state; }
                void IDisposable.Dispose() { }
                object IEnumerator<object>.Current { get { return current; } }
                void IEnumerator.Reset() { throw new NotSupportedException(); }
                object IEnumerator.Current { get { return current; } }
            }
        }

        /// <summary>
        /// Runs the Frost126 hunt (Frost126Session.Frost126HuntRoutine) on an isolated copy of the earned107 family with the
        /// live App, restores every host field it swapped, and writes frost-window126-proof.json;
        /// the closing check throws only after the proof is on disk.
        /// </summary>
        private IEnumerator RunFrost126Probe(string directory) {
            var run = new Frost126Session();
            run.app = this;
            // The path is made full so it can be compared literally with frostOutput135.
            run.output = Path.GetFullPath(directory);
            Directory.CreateDirectory(run.output);
            string proofPath = Path.Combine(run.output, "frost-window126-proof.json");
            // The run refuses unless output is the directory already held in frostOutput135 and no
            // proof exists there yet, so an earlier proof is never overwritten.
            Frost126Require(run.output == frostOutput135 && !File.Exists(proofPath), "early-owned output; refuse proof overwrite");
            run.p = new Frost126Proof { width = Screen.width, height = Screen.height, output = run.output, startupProfile = frostStartupProfile135, settingsPath = displayStore119?.Path };
            run.started = Time.realtimeSinceStartup;
            run.original = game;
            // The state is kept both by reference and as JSON. stateRestored later checks that the
            // same object is back, and originalStateUnchanged checks that its contents did not
            // change.
            PortState oldState = run.original.State;
            string originalStateJson = JsonUtility.ToJson(oldState);
            string oldSavePath = run.original.SavePathOverride;
            run.oldPath = oldSavePath;
            run.oldScreen = currentScreen;
            string oldRosterIdentity = resultRosterIdentity;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldExcavation = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            bool oldGameEnabled = run.original.enabled;
            bool oldAppEnabled = enabled;
            bool oldIsolatedInput = isolatedPolicyInput;
            bool oldDesktopInput = desktopInput != null && desktopInput.enabled;
            string oldJournalNotice = lastLockedJournalNotice100;
            PortFieldTrail oldNoticeTrail = pendingNoticeTrail105;
            bool oldNoticeShown = pendingNoticeShown105;
            Button oldDigRetry = digTrailRetry105;
            PortState oldAccessProfile = accessProfile81;
            float oldAccessRefresh = nextAccessRefresh81;
            // The access dictionary and the onboarding button list are copied, because the live
            // collections may change in place during the hunt. Restore refills the same instances
            // from these copies.
            var oldAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            PortGame oldOnboardingSource = onboardingSource81;
            PortState oldOnboardingState = onboardingState81;
            PortBrisatoGuideView oldOnboardingGuide = onboardingBrisato81;
            RectTransform oldCoach = onboardingCoach81;
            Text oldCoachHeading = onboardingCoachHeading81;
            Text oldCoachBody = onboardingCoachBody81;
            Text oldCoachStatus = onboardingCoachStatus81;
            Text oldSaveStatus = onboardingSaveStatus81;
            Button oldCoachAction = onboardingCoachAction81;
            List<Button> oldButtons = onboardingButtons81.ToList();
            bool oldArrival = onboardingArrival81;
            bool oldSessionDismissed = onboardingSessionDismissed81;
            bool oldCoaching = onboardingCoaching81;
            bool oldSkipFailed = onboardingSkipFailed81;
            bool oldRetryPractice = onboardingRetryPractice81;
            bool oldHunted = onboardingHunted81;
            bool oldMoved = onboardingMoved81;
            bool oldFired = onboardingFired81;
            bool oldKilled = onboardingKilled81;
            bool oldBossSeen = onboardingBossSeen81;
            bool oldWon = onboardingWon81;
            bool oldReturned = onboardingReturned81;
            Vector2 oldCombatOrigin = onboardingCombatOrigin81;
            int oldStartMoves = onboardingStartMoves81;
            int oldConsumedFrame = onboardingConsumedFrame81;
            int oldGoal = onboardingGoal81;
            int oldPage = onboardingPage81;
            float oldNextRefresh = onboardingNextRefresh81;
            // Some saved values go on run rather than into locals, which makes them reachable from
            // the session's own code too.
            run.oldTutorial = tutorialPractice132;
            run.oldTutorialCard = tutorialCard132;
            PortTutorialPhase132 oldTutorialPhase = tutorialCardPhase132;
            bool oldTutorialDialogue = tutorialDialogue132;
            bool oldTutorialPendingStart = tutorialPendingStart132;
            Text oldFrostStatus = frostStatus126;
            bool oldFrostFocused = frostFocused126;
            bool oldFrostPaused = frostPaused126;
            // The event system, its input module and the canvas raycaster are stored with their
            // enabled flags, navigation setting and selection, so they can be put back exactly.
            // Any of them may be absent, in which case false or null is recorded.
            run.es = EventSystem.current;
            run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null;
            run.ray = canvas.GetComponent<GraphicRaycaster>();
            bool oldEventsEnabled = run.es != null && run.es.enabled;
            bool oldModuleEnabled = run.module != null && run.module.enabled;
            bool oldRayEnabled = run.ray != null && run.ray.enabled;
            bool oldNavigation = run.es != null && run.es.sendNavigationEvents;
            run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null;
            // Objects the hunt creates start null, so cleanup can tell which ones exist. bound
            // stays false until handlers are hooked, and resultFrame starts at -1, the value the
            // failure wait below treats as not reached.
            run.holder = null;
            run.fixture = null;
            run.legacy = null;
            run.journal = null;
            run.dig = null;
            run.trail = null;
            run.captures = null;
            Exception failure = null;
            run.bound = false;
            run.resultFrame = -1;
            run.initialChronicle = null;
            // The handler delegates are created once and kept on run, so cleanup removes these
            // same handlers.
            run.notices = run.OnNotice;
            run.combat = run.OnCombat;
            run.creature = run.OnCreature;
            run.logger = run.OnLog;
            // The hunt runs on a stack of enumerators rather than as a plain Unity coroutine. A
            // nested IEnumerator it yields is pushed and stepped here, and only other values such
            // as null or WaitForEndOfFrame go to Unity. For example, a yielded CaptureFrame is
            // pushed, its end-of-frame wait passes to Unity, and when it finishes it is popped and
            // the hunt resumes.
            var stack = new Stack<IEnumerator>();
            stack.Push(run.RunHunt());

            while (stack.Count > 0 && failure == null) {
                object current = null;
                bool moved = false;
                // MoveNext runs inside try/catch because C# forbids yield return in a try block
                // that has a catch clause. The yield happens below, outside the try.
                try {
                    moved = stack.Peek().MoveNext();
                    if (moved) {
                        current = stack.Peek().Current;
                    } else {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                } catch (Exception e) {
                    // The first exception stops the loop; the enumerators still on the stack are
                    // disposed afterwards.
                    failure = e;
                }
                if (failure != null) break;
                if (!moved) continue;
                if (current is IEnumerator nested) {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }

            // On failure the proof records the exception text and, when a fixture exists, its
            // state as JSON.
            if (failure != null) {
                run.p.completed = false;
                run.p.error = failure.ToString();
                run.p.outcome = "diagnostic-error";
                run.p.failureStateJson = run.fixture != null ? JsonUtility.ToJson(run.fixture.State) : null;
                // Remaining enumerators are disposed from the top down. Their own exceptions are
                // ignored, so the first failure stays the recorded one.
                while (stack.Count > 0) {
                    try {
                        (stack.Pop() as IDisposable)?.Dispose();
                    } catch (Exception) {
                    }
                }
            }
            // The fixture is taken out of keyboard movement and combat before anything is
            // restored.
            if (run.fixture != null) {
                run.fixture.EndKeyboardMove();
                if (run.fixture.State.inCombat) run.fixture.ExitCombat();
            }
            // After a failure that happened once resultFrame was set, the app keeps running for
            // five real-time seconds, one frame per yield, before cleanup.
            if (failure != null && run.resultFrame >= 0) {
                float until = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < until) yield return null;
            }
            // Drained means the bossResult modal is not open at this point.
            run.p.coroutinesDrained = modalId != "bossResult";
            // Queued captures are written by yielding the flush enumerator to Unity; when none
            // were requested, this step is skipped.
            if (run.captures != null && run.captures.Requested > 0) yield return run.captures.Flush();

            // The finally block writes the proof even when restoring throws. In that case the
            // exception propagates after the write, and the code after the block does not run.
            try {
                if (run.captures != null) {
                    run.p.captureRequested = run.captures.Requested;
                    run.p.captureWritten = run.captures.Written;
                    run.captures.Dispose();
                }
                // Every handler the run added is removed before the services it created are
                // disposed. The combat and creature handlers are removed only when bound shows
                // they were attached.
                Application.logMessageReceived -= run.logger;
                if (run.fixture != null) {
                    run.fixture.enabled = false;
                    run.fixture.Notice -= run.notices;
                    run.fixture.Notice -= Notify;
                    if (run.bound) {
                        run.fixture.CombatEvent -= HandleCombatEvent;
                        run.fixture.CombatEvent -= run.combat;
                        run.fixture.CreatureEvent -= run.creature;
                    }
                }
                if (run.legacy != null) run.legacy.Changed -= ChronicleChanged;
                run.trail?.Dispose();
                run.journal?.Dispose();
                run.legacy?.Dispose();
                // The app is disabled while host fields are swapped back, and its saved enabled
                // flag is applied further down.
                DisposeOnboarding81();
                enabled = false;
                game = run.original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldExcavation;
                fieldTrail = oldTrail;
                CloseModal();
                ShowScreen(run.oldScreen);
                resultRosterIdentity = oldRosterIdentity;
                onboardingSource81 = oldOnboardingSource;
                // The onboarding combat observer is attached again to the restored source, when
                // there is one.
                if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = oldOnboardingState;
                onboardingBrisato81 = oldOnboardingGuide;
                onboardingCoach81 = oldCoach;
                onboardingCoachHeading81 = oldCoachHeading;
                onboardingCoachBody81 = oldCoachBody;
                onboardingCoachStatus81 = oldCoachStatus;
                onboardingSaveStatus81 = oldSaveStatus;
                onboardingCoachAction81 = oldCoachAction;
                // The list and the dictionary are refilled in place, so other references to these
                // collections see the restored contents.
                onboardingButtons81.Clear();
                onboardingButtons81.AddRange(oldButtons);
                onboardingArrival81 = oldArrival;
                onboardingSessionDismissed81 = oldSessionDismissed;
                onboardingCoaching81 = oldCoaching;
                onboardingSkipFailed81 = oldSkipFailed;
                onboardingRetryPractice81 = oldRetryPractice;
                onboardingHunted81 = oldHunted;
                onboardingMoved81 = oldMoved;
                onboardingFired81 = oldFired;
                onboardingKilled81 = oldKilled;
                onboardingBossSeen81 = oldBossSeen;
                onboardingWon81 = oldWon;
                onboardingReturned81 = oldReturned;
                onboardingCombatOrigin81 = oldCombatOrigin;
                onboardingStartMoves81 = oldStartMoves;
                onboardingConsumedFrame81 = oldConsumedFrame;
                onboardingGoal81 = oldGoal;
                onboardingPage81 = oldPage;
                onboardingNextRefresh81 = oldNextRefresh;
                tutorialPractice132 = run.oldTutorial;
                tutorialCard132 = run.oldTutorialCard;
                tutorialCardPhase132 = oldTutorialPhase;
                tutorialDialogue132 = oldTutorialDialogue;
                tutorialPendingStart132 = oldTutorialPendingStart;
                frostStatus126 = oldFrostStatus;
                frostFocused126 = oldFrostFocused;
                frostPaused126 = oldFrostPaused;
                lastLockedJournalNotice100 = oldJournalNotice;
                pendingNoticeTrail105 = oldNoticeTrail;
                pendingNoticeShown105 = oldNoticeShown;
                digTrailRetry105 = oldDigRetry;
                accessProfile81 = oldAccessProfile;
                nextAccessRefresh81 = oldAccessRefresh;
                previousAccess81.Clear();
                foreach (var pair in oldAccess) previousAccess81[pair.Key] = pair.Value;
                run.original.enabled = oldGameEnabled;
                enabled = oldAppEnabled;
                isolatedPolicyInput = oldIsolatedInput;
                if (desktopInput != null) desktopInput.enabled = oldDesktopInput;
                if (run.module != null) run.module.enabled = oldModuleEnabled;
                if (run.ray != null) run.ray.enabled = oldRayEnabled;
                if (run.es != null) {
                    run.es.enabled = oldEventsEnabled;
                    run.es.sendNavigationEvents = oldNavigation;
                    run.es.SetSelectedGameObject(run.oldSelection);
                }
                // Unity defers Destroy to the end of the frame, so holder is checked as destroyed
                // only after the yield below.
                if (run.holder != null) Destroy(run.holder);

                // Each flag compares a restored value with its saved copy. restored later ANDs
                // them together with coroutinesDrained.
                run.p.stateRestored = ReferenceEquals(game, run.original) && run.original.State == oldState;
                run.p.originalStateUnchanged = originalStateJson == JsonUtility.ToJson(run.original.State);
                run.p.savePathRestored = run.original.SavePathOverride == oldSavePath;
                run.p.tutorialStateRestored = tutorialPractice132 == run.oldTutorial && tutorialCard132 == run.oldTutorialCard && Equals(tutorialCardPhase132, oldTutorialPhase) && Equals(tutorialDialogue132, oldTutorialDialogue) && Equals(tutorialPendingStart132, oldTutorialPendingStart);
                run.p.frostStateRestored = frostStatus126 == oldFrostStatus && frostFocused126 == oldFrostFocused && frostPaused126 == oldFrostPaused;
                run.p.servicesRestored = legacyJourney == oldLegacy && run.original.LegacyJourney == oldLegacy
                    && fieldJournal == oldJournal && excavation == oldExcavation && fieldTrail == oldTrail;
                run.p.screenRestored = currentScreen == run.oldScreen && overlay == null;
                run.p.enabledRestored = run.original.enabled == oldGameEnabled && enabled == oldAppEnabled;
                run.p.inputRestored = isolatedPolicyInput == oldIsolatedInput
                    && (desktopInput == null || desktopInput.enabled == oldDesktopInput)
                    && (run.module == null || run.module.enabled == oldModuleEnabled)
                    && (run.ray == null || run.ray.enabled == oldRayEnabled)
                    && (run.es == null || (run.es.enabled == oldEventsEnabled
                        && run.es.sendNavigationEvents == oldNavigation
                        && run.es.currentSelectedGameObject == run.oldSelection));
                // The access cache matches when both sizes are equal and every saved key maps to
                // the same value.
                run.p.accessCacheRestored = accessProfile81 == oldAccessProfile && nextAccessRefresh81 == oldAccessRefresh
                    && previousAccess81.Count == oldAccess.Count && oldAccess.All(entry => previousAccess81.TryGetValue(entry.Key, out bool previous) && previous == entry.Value);
                run.p.journalNoticeRestored = lastLockedJournalNotice100 == oldJournalNotice;
                run.p.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldNoticeTrail
                    && pendingNoticeShown105 == oldNoticeShown && ReferenceEquals(digTrailRetry105, oldDigRetry);
                // Besides matching every saved value, onboarding also requires onboardingLease81
                // to be null.
                run.p.onboardingRestored = ReferenceEquals(onboardingSource81, oldOnboardingSource)
                    && onboardingState81 == oldOnboardingState
                    && ReferenceEquals(onboardingBrisato81, oldOnboardingGuide)
                    && ReferenceEquals(onboardingCoach81, oldCoach)
                    && ReferenceEquals(onboardingCoachHeading81, oldCoachHeading)
                    && ReferenceEquals(onboardingCoachBody81, oldCoachBody)
                    && ReferenceEquals(onboardingCoachStatus81, oldCoachStatus)
                    && ReferenceEquals(onboardingSaveStatus81, oldSaveStatus)
                    && ReferenceEquals(onboardingCoachAction81, oldCoachAction)
                    && onboardingButtons81.SequenceEqual(oldButtons)
                    && onboardingLease81 == null
                    && onboardingArrival81 == oldArrival
                    && onboardingSessionDismissed81 == oldSessionDismissed
                    && onboardingCoaching81 == oldCoaching
                    && onboardingSkipFailed81 == oldSkipFailed
                    && onboardingRetryPractice81 == oldRetryPractice
                    && onboardingHunted81 == oldHunted
                    && onboardingMoved81 == oldMoved
                    && onboardingFired81 == oldFired
                    && onboardingKilled81 == oldKilled
                    && onboardingBossSeen81 == oldBossSeen
                    && onboardingWon81 == oldWon
                    && onboardingReturned81 == oldReturned
                    && onboardingCombatOrigin81 == oldCombatOrigin
                    && onboardingStartMoves81 == oldStartMoves
                    && onboardingConsumedFrame81 == oldConsumedFrame
                    && onboardingGoal81 == oldGoal
                    && onboardingPage81 == oldPage
                    && onboardingNextRefresh81 == oldNextRefresh;
                // This is the same test as RequireSavesAndHealth, but it is stored as a flag
                // instead of failing here.
                List<string> now = Campaign107NormalSavePaths();
                run.p.existingSavesUnchanged = now.Count == run.p.guardedSaves.Count && run.p.guardedSaves.All(f =>
                    now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256);
                // Exactly eight recorded source files must exist and still hash as recorded; any
                // other count fails.
                run.p.sourceUnchanged = run.p.sources.Count == 8 && run.p.sources.All(f =>
                    File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256);
                // existingSavesUnchanged and sourceUnchanged stay out of restored; the closing
                // check tests them separately.
                run.p.restored = run.p.tutorialStateRestored && run.p.frostStateRestored && run.p.originalStateUnchanged && run.p.stateRestored && run.p.savePathRestored
                    && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored
                    && run.p.inputRestored && run.p.accessCacheRestored && run.p.journalNoticeRestored
                    && run.p.pendingNoticeCacheRestored && run.p.onboardingRestored && run.p.coroutinesDrained;
            } finally {
                // This first write happens before holder's destruction takes effect, so
                // objectsDestroyed is not yet set in it.
                run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
                File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
                Debug.Log("PORT_FROST_WINDOW126_RESTORED: " + run.p.restored);
            }
            // One frame passes so the deferred Destroy completes; a destroyed Unity object then
            // compares equal to null.
            yield return null;

            run.p.objectsDestroyed = run.holder == null;
            // The proof is written a second time, now with objectsDestroyed and the final wall
            // time.
            run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
            File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
            // The closing check throws only now, after both writes, so a failing run still leaves
            // a complete proof on disk.
            Frost126Require(failure == null && string.IsNullOrEmpty(run.p.error) && run.p.completed && run.p.restored
                && run.p.objectsDestroyed && run.p.existingSavesUnchanged && run.p.sourceUnchanged
                && run.p.copyMatched && run.p.earnedBaselineMatched && run.p.saveFailures == 0
                && run.p.runtimeExceptions == 0, "host/source/object restoration; " + run.p.error);
            // Reached only when every condition of the closing check holds.
            Debug.Log("PORT_FROST_WINDOW126_OK: outcome=" + run.p.outcome + " goal=" + run.p.goalReached
                + " result=" + run.p.resultSeen + " naturalHub=" + run.p.naturalHub
                + " captures=" + run.p.captureWritten);
        }

        /// <summary>
        /// Holds the state that Frost126Session and its hunt routine share: the session, the
        /// profile family names, the panel and the per-window flags.
        /// </summary>
        sealed class Frost126HuntScope
        {
            /// <summary>
            /// HasFamilySuffix looks in family for the source profile name followed by the given
            /// suffix.
            /// </summary>
            public Frost126Session run; public string[] family; public RectTransform panel126;
            /// <summary>
            /// Per-window flags indexed by window number; WindowObserved needs all four to be true
            /// for that window.
            /// </summary>
            public bool[] entered, exited, actualInside, actualOutside;
            internal bool HasFamilySuffix(string s) => family.Contains(run.p.sourceProfile + s);
            /// <summary>
            /// The world point is taken into the panel's local space and tested against its rect,
            /// so the test holds whatever the panel's position or scale.
            /// </summary>
            internal bool InsidePanel(Vector3 v) => panel126.rect.Contains(panel126.InverseTransformPoint(v));
            /// <summary>
            /// A window counts only when its entry and its exit were both ordered and both were
            /// actually observed.
            /// </summary>
            internal bool WindowObserved(int window) => entered[window] && exited[window] && actualInside[window] && actualOutside[window];
        }

    }
}
