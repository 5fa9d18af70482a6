/*
 * Runs a scripted focus-hunt scenario against the live app and proves the host returns to exactly
 * the state it had before. Every host field the scenario may replace is first copied into a local,
 * and the scenario is driven by a hand-run enumerator stack so that any exception is caught
 * without ending the coroutine early. After the run, each field is written back and compared with
 * its copy, and the results are stored as flags on the proof. The JSON proof is written in a
 * finally block and again one frame later, once destroyed objects can be checked, and the final
 * Focus112Require call covers all checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
    /// <summary>
    /// Must be started as a Unity coroutine on this component; a relative directory resolves
    /// against the process working directory through Path.GetFullPath.
    /// </summary>
    IEnumerator RunFocusHunt112Proof(string directory) {
        var run = new Focus112Session();
        run.app = this;
        run.output = Path.GetFullPath(directory);
        Directory.CreateDirectory(run.output);
        string proofPath = Path.Combine(run.output, "focus-hunt112-proof.json");
        // Checked before any host state is touched, so a proof already in this directory is never
        // overwritten by this run.
        Focus112Require(!File.Exists(proofPath), "refuse proof overwrite");
        run.p = new Focus112Proof { width = Screen.width, height = Screen.height };
        // Real time ignores Time.timeScale, so wallSeconds stays correct even if the scenario
        // pauses game time.
        run.started = Time.realtimeSinceStartup;
        run.original = game;
        // Each local from here down is written back in the restore block and compared again for
        // the proof flags, so a new field touched by the scenario needs an entry in all three
        // places.
        PortState oldState = run.original.State;
        string oldSavePath = run.original.SavePathOverride;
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
        // The contents are copied because previousAccess81 is cleared and refilled during the
        // restore; keeping only the reference would make this snapshot empty.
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
        // This is a copy for the same reason: the restore clears onboardingButtons81 and refills
        // it from this list.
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
        run.es = EventSystem.current;
        // Either the module or the raycaster may be missing; each later use checks for null.
        run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null;
        run.ray = canvas.GetComponent<GraphicRaycaster>();
        bool oldEventsEnabled = run.es != null && run.es.enabled;
        bool oldModuleEnabled = run.module != null && run.module.enabled;
        bool oldRayEnabled = run.ray != null && run.ray.enabled;
        bool oldNavigation = run.es != null && run.es.sendNavigationEvents;
        run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null;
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
        run.currentBuild = null;
        // The handlers are stored on the session so the restore block removes the same delegates
        // the scenario attached.
        run.notices = run.OnNotice;
        run.combat = run.OnCombat;
        run.allyShot = run.OnAllyShot;
        run.creature = run.OnCreature;
        run.logger = run.OnLog;
        // C# forbids yield return inside a try that has a catch, so the stack steps nested
        // enumerators by hand. MoveNext runs inside the try and only the yield sits outside it.
        var stack = new Stack<IEnumerator>();
        stack.Push(run.Run());

        while (stack.Count > 0 && failure == null) {
            object current = null;
            bool moved = false;
            try {
                // An exception from any nested step lands in failure instead of ending this
                // coroutine, which would skip the whole restore.
                moved = stack.Peek().MoveNext();
                if (moved) {
                    current = stack.Peek().Current;
                } else {
                    (stack.Pop() as IDisposable)?.Dispose();
                }
            } catch (Exception e) {
                failure = e;
            }
            if (failure != null) break;
            if (!moved) continue;
            // A nested enumerator runs inline, with no frame wait. Example: if Run yields Wait(),
            // the stack becomes Run then Wait; when Wait ends it is popped and disposed, and Run
            // resumes in the same frame.
            if (current is IEnumerator nested) {
                stack.Push(nested);
                continue;
            }
            // Any other yielded value (null, a wait object, a coroutine) is passed to Unity to
            // schedule.
            yield return current;
        }

        // On failure, the fixture state is serialized before anything is disposed. The remaining
        // enumerators are then disposed innermost first, so their finally blocks run, and each
        // exception is swallowed so the rest still dispose.
        if (failure != null) {
            run.p.completed = false;
            run.p.error = failure.ToString();
            run.p.outcome = "diagnostic-error";
            run.p.failureStateJson = run.fixture != null ? JsonUtility.ToJson(run.fixture.State) : null;
            while (stack.Count > 0) {
                try {
                    (stack.Pop() as IDisposable)?.Dispose();
                } catch (Exception) {
                }
            }
        }
        // This runs on both success and failure, so the fixture leaves keyboard movement and
        // combat before the host is restored.
        if (run.fixture != null) {
            run.fixture.EndKeyboardMove();
            if (run.fixture.State.inCombat) run.fixture.ExitCombat();
        }
        // This wait runs only when the run failed after a result frame was recorded. It yields
        // frames until five seconds of real time have passed.
        if (failure != null && run.resultFrame >= 0) {
            float until = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < until) yield return null;
        }
        // Drained means the bossResult modal is no longer open at this point.
        run.p.coroutinesDrained = modalId != "bossResult";
        // The flush is yielded straight to Unity rather than through the stack, so an exception
        // inside it is not caught above.
        if (run.captures != null && run.captures.Requested > 0) yield return run.captures.Flush();

        // The finally below writes the proof even if the restore throws. Such an exception still
        // leaves the coroutine afterwards, so nothing after the finally runs.
        try {
            if (run.captures != null) {
                run.p.captureRequested = run.captures.Requested;
                run.p.captureWritten = run.captures.Written;
                run.captures.Dispose();
            }
            Application.logMessageReceived -= run.logger;
            if (run.fixture != null) {
                run.fixture.enabled = false;
                run.fixture.Notice -= run.notices;
                run.fixture.Notice -= Notify;
                // The combat, creature and ally handlers are removed only when the bound flag is
                // set.
                if (run.bound) {
                    run.fixture.CombatEvent -= HandleCombatEvent;
                    run.fixture.CombatEvent -= run.combat;
                    run.fixture.CreatureEvent -= run.creature;
                    run.fixture.AllyFired -= run.allyShot;
                }
            }
            if (run.legacy != null) run.legacy.Changed -= ChronicleChanged;
            run.trail?.Dispose();
            run.journal?.Dispose();
            run.legacy?.Dispose();
            DisposeOnboarding81();
            // The component is disabled while fields are swapped back and then set to its saved
            // value further down.
            enabled = false;
            game = run.original;
            legacyJourney = oldLegacy;
            fieldJournal = oldJournal;
            excavation = oldExcavation;
            fieldTrail = oldTrail;
            CloseModal();
            ShowScreen(run.oldScreen);
            focusDraft112 = null;
            focusHuntHud112 = null;
            resultRosterIdentity = oldRosterIdentity;
            onboardingSource81 = oldOnboardingSource;
            // The restored onboarding source gets ObserveOnboardingCombat81 attached again.
            if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
            onboardingState81 = oldOnboardingState;
            onboardingBrisato81 = oldOnboardingGuide;
            onboardingCoach81 = oldCoach;
            onboardingCoachHeading81 = oldCoachHeading;
            onboardingCoachBody81 = oldCoachBody;
            onboardingCoachStatus81 = oldCoachStatus;
            onboardingSaveStatus81 = oldSaveStatus;
            onboardingCoachAction81 = oldCoachAction;
            // The list is refilled in place, so any other holder of the same list instance sees
            // the restored buttons.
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
            lastLockedJournalNotice100 = oldJournalNotice;
            pendingNoticeTrail105 = oldNoticeTrail;
            pendingNoticeShown105 = oldNoticeShown;
            digTrailRetry105 = oldDigRetry;
            accessProfile81 = oldAccessProfile;
            nextAccessRefresh81 = oldAccessRefresh;
            // The dictionary is also refilled in place, and the comparison below checks both count
            // and every entry.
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
            // Unity's Destroy takes effect at the end of the frame, which is why objectsDestroyed
            // is checked only after the yield below.
            if (run.holder != null) Destroy(run.holder);

            // The game must be the same instance as before, not just an equal one, and its State
            // must compare equal to the saved value.
            run.p.stateRestored = ReferenceEquals(game, run.original) && run.original.State == oldState;
            run.p.savePathRestored = run.original.SavePathOverride == oldSavePath;
            run.p.servicesRestored = legacyJourney == oldLegacy && run.original.LegacyJourney == oldLegacy
                && fieldJournal == oldJournal && excavation == oldExcavation && fieldTrail == oldTrail;
            // The screen counts as restored only when no overlay remains after CloseModal.
            run.p.screenRestored = currentScreen == run.oldScreen && overlay == null;
            run.p.enabledRestored = run.original.enabled == oldGameEnabled && enabled == oldAppEnabled;
            run.p.inputRestored = isolatedPolicyInput == oldIsolatedInput
                && (desktopInput == null || desktopInput.enabled == oldDesktopInput)
                && (run.module == null || run.module.enabled == oldModuleEnabled)
                && (run.ray == null || run.ray.enabled == oldRayEnabled)
                && (run.es == null || (run.es.enabled == oldEventsEnabled
                    && run.es.sendNavigationEvents == oldNavigation
                    && run.es.currentSelectedGameObject == run.oldSelection));
            run.p.accessCacheRestored = accessProfile81 == oldAccessProfile && nextAccessRefresh81 == oldAccessRefresh
                && previousAccess81.Count == oldAccess.Count && oldAccess.All(run.AccessMatches);
            run.p.journalNoticeRestored = lastLockedJournalNotice100 == oldJournalNotice;
            run.p.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldNoticeTrail
                && pendingNoticeShown105 == oldNoticeShown && ReferenceEquals(digTrailRetry105, oldDigRetry);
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
            List<string> now = Campaign107NormalSavePaths();
            // Each guarded save must still be listed, and both its file and its archive must hash
            // to the recorded value; the path count must also be unchanged.
            run.p.existingSavesUnchanged = now.Count == run.p.guardedSaves.Count && run.p.guardedSaves.All(f =>
                now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256);
            // Exactly eight source entries must have been recorded, and each file must still exist
            // with its recorded hash.
            run.p.sourceUnchanged = run.p.sources.Count == 8 && run.p.sources.All(f =>
                File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256);
            run.p.focusRestored = focusDraft112 == null && focusHuntHud112 == null;
            // The save and source checks are not part of restored; they are checked separately in
            // the final Focus112Require.
            run.p.restored = run.p.focusRestored && run.p.stateRestored && run.p.savePathRestored
                && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored
                && run.p.inputRestored && run.p.accessCacheRestored && run.p.journalNoticeRestored
                && run.p.pendingNoticeCacheRestored && run.p.onboardingRestored && run.p.coroutinesDrained;
        } finally {
            // Written in the finally block so a proof file exists even when the restore step
            // throws.
            run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
            File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
            Debug.Log("PORT_FOCUS_HUNT112_RESTORED: " + run.p.restored);
        }
        // Waiting one frame lets the Destroy of the holder take effect.
        yield return null;

        // A destroyed Unity object compares equal to null, so this turns true once the holder is
        // gone.
        run.p.objectsDestroyed = run.holder == null;
        run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
        // The proof is written again so the file includes objectsDestroyed and the final wall
        // time.
        File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
        // One check covers the run's error state, every restore flag, the save and source hashes,
        // and the copy and baseline matches. Save failures and runtime exceptions must both be
        // zero. The recorded error text is appended to the message.
        Focus112Require(failure == null && string.IsNullOrEmpty(run.p.error) && run.p.completed && run.p.restored
            && run.p.objectsDestroyed && run.p.existingSavesUnchanged && run.p.sourceUnchanged
            && run.p.copyMatched && run.p.earnedBaselineMatched && run.p.saveFailures == 0
            && run.p.runtimeExceptions == 0, "host/source/object restoration; " + run.p.error);
        // This line is reached only after the check above passes, so it logs only for a successful
        // run.
        Debug.Log("PORT_FOCUS_HUNT112_OK: outcome=" + run.p.outcome + " goal=" + run.p.goalReached
            + " result=" + run.p.resultSeen + " naturalHub=" + run.p.naturalHub
            + " captures=" + run.p.captureWritten);
    }
}
}
