/*
 * Runs a tutorial-practice session in isolation from the live app and writes a JSON proof of how
 * it went. The method snapshots the host's game, services, screen, onboarding and tutorial caches,
 * and input state. It then steps the session's `RunPractice` enumerator by hand, flattening nested
 * enumerators so that any exception is caught in one place. Afterwards it restores every snapshot
 * and records per-area restoration flags. Finally it writes the proof twice, once after
 * restoration and once a frame later after object destruction, and checks that everything passed.
 */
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
        private IEnumerator RunTutorialPractice132Isolated(string directory)
        {
            // The session object carries the shared state (proof record, fixture, services,
            // captures, event handlers) between this method and the practice steps it drives.
            Tutorial132Session run = new Tutorial132Session(); run.app = this;
            run.output = Path.GetFullPath(directory);
            string proof = Path.Combine(run.output, "tutorial-practice132-proof.json");
            // The output must be exactly the configured practice output and no proof may exist
            // yet, so a run never reuses or overwrites an earlier proof.
            Tutorial132Require(run.output == tutorialPracticeOutput132 && !File.Exists(proof), "owned early-isolated new output/proof");
            // `settingsPath` is null when `displayStore119` is null.
            run.p = new Tutorial132Proof { output = run.output, startupProfile = tutorialPracticeStartupProfile132, width = Screen.width, height = Screen.height, settingsPath = displayStore119?.Path };
            run.started = Time.realtimeSinceStartup;
            // The JSON of the original state is kept so that teardown can compare contents by
            // value, not just object identity.
            run.original = game; PortState beforeState = run.original.State; string beforeJson = JsonUtility.ToJson(beforeState); string beforePath = run.original.SavePathOverride; run.oldScreen = currentScreen; string residentIdentity = resultRosterIdentity;
            PortLegacyJourney oldLegacy = legacyJourney; PortFieldJournal oldJournal = fieldJournal; PortExcavation oldDig = excavation; PortFieldTrail oldTrail = fieldTrail;
            bool oldGameEnabled = run.original.enabled, oldAppEnabled = enabled, oldPolicyInput = isolatedPolicyInput, oldDesktopEnabled = desktopInput != null && desktopInput.enabled;
            string oldNotice = lastLockedJournalNotice100; PortFieldTrail oldPendingTrail = pendingNoticeTrail105; bool oldPendingShown = pendingNoticeShown105; Button oldPendingRetry = digTrailRetry105;
            // The access map is copied because the live dictionary may be mutated during the run,
            // and the restore loop below needs the old entries.
            PortState oldProfileState = accessProfile81; float oldProfileRefresh = nextAccessRefresh81; Dictionary<PortJourneyFeature, bool> oldProfileAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            PortGame oldOnboardingSource = onboardingSource81; PortState oldOnboardingState = onboardingState81; PortBrisatoGuideView oldOnboardingBrisato = onboardingBrisato81; RectTransform oldOnboardingCoach = onboardingCoach81;
            // `ToList` takes a snapshot of the button list so that later `Clear` and `AddRange`
            // restore the exact original order.
            Text oldOnboardingHeading = onboardingCoachHeading81, oldOnboardingBody = onboardingCoachBody81, oldOnboardingStatus = onboardingCoachStatus81, oldOnboardingSave = onboardingSaveStatus81; Button oldOnboardingAction = onboardingCoachAction81; List<Button> oldOnboardingButtons = onboardingButtons81.ToList();
            bool oldOnboardingArrival = onboardingArrival81, oldOnboardingDismissed = onboardingSessionDismissed81, oldOnboardingCoaching = onboardingCoaching81, oldOnboardingSkipFailed = onboardingSkipFailed81, oldOnboardingRetryPractice = onboardingRetryPractice81, oldOnboardingHunted = onboardingHunted81, oldOnboardingMoved = onboardingMoved81, oldOnboardingFired = onboardingFired81, oldOnboardingKilled = onboardingKilled81, oldOnboardingBoss = onboardingBossSeen81, oldOnboardingWon = onboardingWon81, oldOnboardingReturned = onboardingReturned81;
            Vector2 oldOnboardingOrigin = onboardingCombatOrigin81; int oldOnboardingStart = onboardingStartMoves81, oldOnboardingConsumed = onboardingConsumedFrame81, oldOnboardingGoal = onboardingGoal81, oldOnboardingPage = onboardingPage81; float oldOnboardingRefresh = onboardingNextRefresh81;
            run.oldTutorial = tutorialPractice132; run.oldTutorialCard = tutorialCard132; PortTutorialPhase132 oldCardPhase = tutorialCardPhase132;
            bool oldDialogue = tutorialDialogue132, oldPending = tutorialPendingStart132;
            run.es = EventSystem.current; run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null; run.ray = canvas.GetComponent<GraphicRaycaster>();
            bool esEnabled = run.es != null && run.es.enabled, moduleEnabled = run.module != null && run.module.enabled, rayEnabled = run.ray != null && run.ray.enabled;
            bool esNav = run.es != null && run.es.sendNavigationEvents; run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null;
            // A `resultFrame` of -1 means no result frame was recorded; teardown only waits for
            // the result when it is 0 or more.
            run.holder = null; run.fixture = null; run.legacy = null; run.journal = null; run.dig = null; run.trail = null; run.captures = null; Exception fatal = null; run.bound = false; run.resultFrame = -1;
            // The handlers are stored on the session so the ones subscribed during the run are the
            // ones unsubscribed in teardown.
            run.notices = run.OnNotice; run.combat = run.OnCombat; run.logger = run.OnLog;
            // This is a manual coroutine trampoline: the stack holds the current chain of nested
            // enumerators, innermost on top.
            Stack<IEnumerator> work = new Stack<IEnumerator>(); work.Push(run.RunPractice()); object yielded = null;
            while (work.Count > 0 && fatal == null)
            {
                bool advanced = false;
                // Each step advances only the top enumerator; a finished one is popped and
                // disposed so control returns to its caller on the next pass.
                try { advanced = work.Peek().MoveNext(); if (advanced) yielded = work.Peek().Current; else (work.Pop() as IDisposable)?.Dispose(); }
                catch (Exception exception) { fatal = exception; }
                if (fatal != null) break;
                if (!advanced) continue;
                // A yielded `IEnumerator` is run inline by pushing it, rather than handing it to
                // Unity. Any other yield value, such as null or a wait object, is passed out to
                // Unity's scheduler, and stepping resumes when Unity resumes this coroutine.
                IEnumerator nested = yielded as IEnumerator;
                if (nested != null) work.Push(nested); else yield return yielded;
            }
            // On failure the proof is marked incomplete with the exception text and the fixture
            // state. Every enumerator left on the stack is then disposed, with dispose errors
            // ignored so one failing dispose does not skip the rest.
            if (fatal != null) { run.p.completed = false; run.p.outcome = "diagnostic-error"; run.p.error = fatal.ToString(); run.p.failureStateJson = run.fixture != null ? JsonUtility.ToJson(run.fixture.State) : null; while (work.Count > 0) { try { (work.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } } }
            // This runs whether or not the practice failed, so the fixture never stays in a
            // keyboard move or in combat during teardown.
            if (run.fixture != null) { run.fixture.EndKeyboardMove(); if (run.fixture.State.inCombat) run.fixture.ExitCombat(); }
            // When a result frame was seen, this waits 5 seconds of real time, one frame per
            // yield, before checking the modal.
            if (run.resultFrame >= 0) { float wait = Time.realtimeSinceStartup + 5f; while (Time.realtimeSinceStartup < wait) yield return null; }
            // Coroutines count as drained only if the boss-result modal is no longer open after
            // the wait.
            run.p.coroutinesDrained = modalId != "bossResult";
            // Pending captures are flushed before the counts are read, so `captureWritten`
            // reflects finished writes.
            if (run.captures != null && run.captures.Requested > 0) yield return run.captures.Flush();
            try
            {
                // The capture counts and error are copied into the proof before `Dispose`; a null
                // error becomes an empty string.
                if (run.captures != null) { run.p.captureRequested = run.captures.Requested; run.p.captureWritten = run.captures.Written; run.p.captureError = run.captures.Error ?? ""; run.captures.Dispose(); }
                Application.logMessageReceived -= run.logger;
                // The combat handlers were attached only when `bound` is set, so they are removed
                // only in that case.
                if (run.fixture != null) { run.fixture.enabled = false; run.fixture.Notice -= run.notices; run.fixture.Notice -= Notify; if (run.bound) { run.fixture.CombatEvent -= HandleCombatEvent; run.fixture.CombatEvent -= run.combat; } }
                if (run.legacy != null) run.legacy.Changed -= ChronicleChanged;
                // The session-owned services are disposed before the host fields are pointed back
                // at the original services below.
                run.trail?.Dispose(); run.journal?.Dispose(); run.legacy?.Dispose(); DisposeOnboarding81();
                // The app is disabled while the fields are swapped back; its original enabled flag
                // is reapplied further down.
                enabled = false; game = run.original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail; CloseModal(); ShowScreen(run.oldScreen); resultRosterIdentity = residentIdentity;
                // After the onboarding teardown above, the restored onboarding source gets the
                // combat observer attached again.
                onboardingSource81 = oldOnboardingSource; if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81; onboardingState81 = oldOnboardingState; onboardingBrisato81 = oldOnboardingBrisato; onboardingCoach81 = oldOnboardingCoach; onboardingCoachHeading81 = oldOnboardingHeading; onboardingCoachBody81 = oldOnboardingBody; onboardingCoachStatus81 = oldOnboardingStatus; onboardingSaveStatus81 = oldOnboardingSave; onboardingCoachAction81 = oldOnboardingAction; onboardingButtons81.Clear(); onboardingButtons81.AddRange(oldOnboardingButtons);
                onboardingArrival81 = oldOnboardingArrival; onboardingSessionDismissed81 = oldOnboardingDismissed; onboardingCoaching81 = oldOnboardingCoaching; onboardingSkipFailed81 = oldOnboardingSkipFailed; onboardingRetryPractice81 = oldOnboardingRetryPractice; onboardingHunted81 = oldOnboardingHunted; onboardingMoved81 = oldOnboardingMoved; onboardingFired81 = oldOnboardingFired; onboardingKilled81 = oldOnboardingKilled; onboardingBossSeen81 = oldOnboardingBoss; onboardingWon81 = oldOnboardingWon; onboardingReturned81 = oldOnboardingReturned;
                onboardingCombatOrigin81 = oldOnboardingOrigin; onboardingStartMoves81 = oldOnboardingStart; onboardingConsumedFrame81 = oldOnboardingConsumed; onboardingGoal81 = oldOnboardingGoal; onboardingPage81 = oldOnboardingPage; onboardingNextRefresh81 = oldOnboardingRefresh;
                tutorialPractice132 = run.oldTutorial; tutorialCard132 = run.oldTutorialCard; tutorialCardPhase132 = oldCardPhase; tutorialDialogue132 = oldDialogue; tutorialPendingStart132 = oldPending;
                // The access map is refilled from the copy, keeping the same dictionary instance
                // the host already references.
                lastLockedJournalNotice100 = oldNotice; pendingNoticeTrail105 = oldPendingTrail; pendingNoticeShown105 = oldPendingShown; digTrailRetry105 = oldPendingRetry; accessProfile81 = oldProfileState; nextAccessRefresh81 = oldProfileRefresh; previousAccess81.Clear(); foreach (KeyValuePair<PortJourneyFeature, bool> pair in oldProfileAccess) previousAccess81[pair.Key] = pair.Value;
                run.original.enabled = oldGameEnabled; enabled = oldAppEnabled; isolatedPolicyInput = oldPolicyInput;
                if (desktopInput != null) desktopInput.enabled = oldDesktopEnabled;
                // The input module and raycaster are put back to their recorded enabled flags only
                // when they existed at the start.
                if (run.module != null) run.module.enabled = moduleEnabled; if (run.ray != null) run.ray.enabled = rayEnabled;
                if (run.es != null) { run.es.enabled = esEnabled; run.es.sendNavigationEvents = esNav; run.es.SetSelectedGameObject(run.oldSelection); }
                // `Destroy` is deferred by Unity to the end of the frame, so `objectsDestroyed` is
                // checked only after the yield further down.
                if (run.holder != null) UnityEngine.Object.Destroy(run.holder);
                // `stateRestored` needs the same `State` object as before, and
                // `originalStateUnchanged` needs identical JSON. For example, the same object with
                // one changed field passes the first check and fails the second.
                run.p.stateRestored = ReferenceEquals(game, run.original) && run.original.State == beforeState; run.p.originalStateUnchanged = beforeJson == JsonUtility.ToJson(run.original.State); run.p.savePathRestored = run.original.SavePathOverride == beforePath;
                run.p.servicesRestored = legacyJourney == oldLegacy && run.original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldDig && fieldTrail == oldTrail;
                run.p.screenRestored = currentScreen == run.oldScreen && overlay == null; run.p.enabledRestored = run.original.enabled == oldGameEnabled && enabled == oldAppEnabled;
                run.p.inputRestored = isolatedPolicyInput == oldPolicyInput && (desktopInput == null || desktopInput.enabled == oldDesktopEnabled) && (run.module == null || run.module.enabled == moduleEnabled) && (run.ray == null || run.ray.enabled == rayEnabled) && (run.es == null || (run.es.enabled == esEnabled && run.es.sendNavigationEvents == esNav && run.es.currentSelectedGameObject == run.oldSelection));
                // Each old entry must match the current map, and equal counts rule out extra keys
                // added during the run.
                run.p.accessCacheRestored = accessProfile81 == oldProfileState && nextAccessRefresh81 == oldProfileRefresh && previousAccess81.Count == oldProfileAccess.Count && oldProfileAccess.All(run.AccessUnchanged);
                run.p.journalNoticeRestored = lastLockedJournalNotice100 == oldNotice;
                run.p.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldPendingTrail && pendingNoticeShown105 == oldPendingShown && ReferenceEquals(digTrailRetry105, oldPendingRetry);
                run.p.onboardingRestored = ReferenceEquals(onboardingSource81, oldOnboardingSource) && onboardingState81 == oldOnboardingState && ReferenceEquals(onboardingBrisato81, oldOnboardingBrisato) && ReferenceEquals(onboardingCoach81, oldOnboardingCoach) && ReferenceEquals(onboardingCoachHeading81, oldOnboardingHeading) && ReferenceEquals(onboardingCoachBody81, oldOnboardingBody) && ReferenceEquals(onboardingCoachStatus81, oldOnboardingStatus) && ReferenceEquals(onboardingSaveStatus81, oldOnboardingSave) && ReferenceEquals(onboardingCoachAction81, oldOnboardingAction) && onboardingButtons81.SequenceEqual(oldOnboardingButtons) && onboardingLease81 == null && onboardingArrival81 == oldOnboardingArrival && onboardingSessionDismissed81 == oldOnboardingDismissed && onboardingCoaching81 == oldOnboardingCoaching && onboardingSkipFailed81 == oldOnboardingSkipFailed && onboardingRetryPractice81 == oldOnboardingRetryPractice && onboardingHunted81 == oldOnboardingHunted && onboardingMoved81 == oldOnboardingMoved && onboardingFired81 == oldOnboardingFired && onboardingKilled81 == oldOnboardingKilled && onboardingBossSeen81 == oldOnboardingBoss && onboardingWon81 == oldOnboardingWon && onboardingReturned81 == oldOnboardingReturned && onboardingCombatOrigin81 == oldOnboardingOrigin && onboardingStartMoves81 == oldOnboardingStart && onboardingConsumedFrame81 == oldOnboardingConsumed && onboardingGoal81 == oldOnboardingGoal && onboardingPage81 == oldOnboardingPage && onboardingNextRefresh81 == oldOnboardingRefresh;
                run.p.tutorialStateRestored = ReferenceEquals(tutorialPractice132, run.oldTutorial) && ReferenceEquals(tutorialCard132, run.oldTutorialCard) && Equals(tutorialCardPhase132, oldCardPhase) && Equals(tutorialDialogue132, oldDialogue) && Equals(tutorialPendingStart132, oldPending);
                // The startup profile counts as unused when its file is absent and the output
                // folder holds no file whose name starts with that file name. For example, for
                // `profile.json`, a leftover `profile.json.tmp` also fails the check.
                run.p.startupUnused = !File.Exists(run.p.startupProfile) && !Directory.GetFiles(run.output, Path.GetFileName(run.p.startupProfile) + "*").Any();
                // The overall result is true only when every per-area restoration flag, the drain
                // flag and the startup check are all true.
                run.p.restored = run.p.stateRestored && run.p.originalStateUnchanged && run.p.savePathRestored && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored && run.p.inputRestored && run.p.accessCacheRestored && run.p.journalNoticeRestored && run.p.pendingNoticeCacheRestored && run.p.onboardingRestored && run.p.tutorialStateRestored && run.p.coroutinesDrained && run.p.startupUnused;
            }
            finally { run.p.wallSeconds = Time.realtimeSinceStartup - run.started; File.WriteAllText(proof, JsonUtility.ToJson(run.p, true)); UnityEngine.Debug.Log("PORT_TUTORIAL_PRACTICE132_RESTORED: " + run.p.restored); }
            // Waiting one frame lets the deferred `Destroy` complete, so Unity's null check on
            // `holder` reports true.
            yield return null;
            // The proof is written again so it includes the destruction flag and the final elapsed
            // time.
            run.p.objectsDestroyed = run.holder == null; run.p.wallSeconds = Time.realtimeSinceStartup - run.started; File.WriteAllText(proof, JsonUtility.ToJson(run.p, true));
            // The error text is appended to the requirement message. A run with no failure still
            // needs `completed`, `restored`, destroyed objects, and zero save failures and runtime
            // exceptions.
            Tutorial132Require(fatal == null && run.p.completed && run.p.restored && run.p.objectsDestroyed && run.p.saveFailures == 0 && run.p.runtimeExceptions == 0, "host/input/five-service/object restoration; " + run.p.error);
            UnityEngine.Debug.Log("PORT_TUTORIAL_PRACTICE132_OK: fresh inspect/buy/ack/nativeStart/realMovement/exit/reload; captures=" + run.p.captureWritten);
        }
    }
}
