/*
 * Runs a diagnostic session against a fixture game, then puts every piece of the host app's live
 * state back and writes a JSON proof of what was restored. Before the session starts, the
 * coroutine copies fields, input components and cached collections into locals or onto the session
 * object. It then steps session.Run() by hand through a stack of nested enumerators so that any
 * exception can be caught and recorded. Teardown unsubscribes handlers before disposing the
 * session's services, writes each snapshot back, and compares every field with its snapshot. The
 * proof is written once in a finally block and again one frame later, after destroyed objects are
 * gone.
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
        /// <summary>
        /// Session objects that Run() creates (fixture, holder, captures, services) are stored on
        /// the session so teardown can reach them. Teardown null-checks each one, so it copes with
        /// a failure at any point.
        /// </summary>
        private IEnumerator RunBuildChoice140(string directory)
        {
            Build140Session session = new Build140Session();
            session.app = this;
            session.output = Path.GetFullPath(directory);
            string proofPath = Path.Combine(session.output, "build-choice140-proof.json");
            // The resolved directory must match buildOutput140, and no proof file may exist yet.
            // This check runs before any app state is read or changed.
            Build140Require(session.output == buildOutput140 && !File.Exists(proofPath), "early owned fresh output/proof");
            session.p = new Build140Proof
            {
                output = session.output,
                startupProfile = buildStartupProfile140,
                width = Screen.width,
                height = Screen.height,
                settingsPath = displayStore119?.Path
            };
            session.started = Time.realtimeSinceStartup;
            session.original = game;
            PortState originalState = session.original.State;
            // The JSON copy catches changes to the state's contents, while originalState catches a
            // swapped reference. The two are compared separately at the end.
            string originalJson = JsonUtility.ToJson(originalState);
            string originalSavePath = session.original.SavePathOverride;
            session.oldScreen = currentScreen;
            string oldRosterIdentity = resultRosterIdentity;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldExcavation = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            bool originalEnabled = session.original.enabled;
            bool appEnabled = enabled;
            bool oldIsolatedInput = isolatedPolicyInput;
            bool desktopEnabled = desktopInput != null && desktopInput.enabled;
            string oldJournalNotice = lastLockedJournalNotice100;
            PortFieldTrail oldNoticeTrail = pendingNoticeTrail105;
            bool oldNoticeShown = pendingNoticeShown105;
            Button oldTrailRetry = digTrailRetry105;
            PortState oldAccessProfile = accessProfile81;
            float oldAccessRefresh = nextAccessRefresh81;
            // This is copied rather than referenced because teardown clears previousAccess81 and
            // refills it from this copy.
            Dictionary<PortJourneyFeature, bool> oldAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            PortGame oldOnboardingSource = onboardingSource81;
            PortState oldOnboardingState = onboardingState81;
            PortBrisatoGuideView oldBrisato = onboardingBrisato81;
            RectTransform oldCoach = onboardingCoach81;
            Text oldCoachHeading = onboardingCoachHeading81;
            Text oldCoachBody = onboardingCoachBody81;
            Text oldCoachStatus = onboardingCoachStatus81;
            Text oldSaveStatus = onboardingSaveStatus81;
            Button oldCoachAction = onboardingCoachAction81;
            // ToList takes a snapshot, because onboardingButtons81 is cleared and refilled from it
            // during restore.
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
            float oldOnboardingRefresh = onboardingNextRefresh81;
            session.oldTutorial = tutorialPractice132;
            session.oldTutorialCard = tutorialCard132;
            PortTutorialPhase132 oldTutorialPhase = tutorialCardPhase132;
            bool oldTutorialDialogue = tutorialDialogue132;
            bool oldTutorialPendingStart = tutorialPendingStart132;
            session.es = EventSystem.current;
            // The input module and raycaster may be absent. Every later use checks for null, and
            // the missing component counts as restored.
            session.module = session.es != null ? session.es.GetComponent<StandaloneInputModule>() : null;
            session.ray = canvas.GetComponent<GraphicRaycaster>();
            // Enabled flags, navigation events and the current selection are recorded so teardown
            // can write back exactly these values.
            bool eventsEnabled = session.es != null && session.es.enabled;
            bool moduleEnabled = session.module != null && session.module.enabled;
            bool rayEnabled = session.ray != null && session.ray.enabled;
            bool navigationEvents = session.es != null && session.es.sendNavigationEvents;
            session.oldSelection = session.es != null ? session.es.currentSelectedGameObject : null;
            // Each session-owned reference starts null. Teardown disposes or destroys only what
            // Run() actually created.
            session.holder = null;
            session.fixture = null;
            session.legacy = null;
            session.journal = null;
            session.dig = null;
            session.trail = null;
            session.captures = null;
            Exception failure = null;
            // bound stays false until handlers are attached to the fixture, and it decides whether
            // teardown removes them.
            session.bound = false;
            // A value of -1 means no result frame was reached. The five-second wait after the run
            // happens only when this is 0 or more.
            session.resultFrame = -1;
            Text oldFrostStatus = frostStatus126;
            bool oldFrostFocused = frostFocused126;
            bool oldFrostPaused = frostPaused126;
            Button oldReportEntry = huntReportEntry124;
            // The last hunt report and whether one existed are recorded so the final check can
            // confirm the run left them alone.
            bool hadReport = session.original.TryGetLastHuntReport124(out PortHuntReport124 oldReport);
            float oldNextRefresh = nextRefresh;
            float oldNoticeExpiry = noticeExpiry;
            session.activeHunt = null;
            session.lastMoveCore = -100f;
            session.threatCaptured = false;
            // The handler delegates are stored once on the session, so teardown removes the same
            // delegates that were added.
            session.notices = session.HandleNotice;
            session.combat = session.HandleCombat;
            session.creature = session.HandleCreature;
            session.logger = session.HandleLog;

            // In C#, a yield return cannot sit inside a try block that has a catch clause. Because
            // of this, the session enumerator is stepped by hand inside try/catch, and each step's
            // result is yielded outside it.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(session.Run());
            // Stepping stops at the first exception, even if nested enumerators are still on the
            // stack.
            while (stack.Count > 0 && failure == null)
            {
                object current = null;
                bool moved = false;
                try
                {
                    // Only the top enumerator advances. An exception thrown from any nested level
                    // is caught here.
                    moved = stack.Peek().MoveNext();
                    if (moved)
                    {
                        current = stack.Peek().Current;
                    }
                    else
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                if (failure != null)
                {
                    break;
                }
                if (!moved)
                {
                    continue;
                }
                // A nested IEnumerator is run inline on this stack instead of being handed to
                // Unity. Any other yielded value, such as null or a wait object, goes to Unity's
                // scheduler.
                IEnumerator nested = current as IEnumerator;
                if (nested != null)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return current;
            }

            if (failure != null)
            {
                // On failure, the proof is marked incomplete and gets the exception text. If a
                // fixture exists, its state and achievement stats are also saved for diagnosis.
                session.p.completed = false;
                session.p.outcome = "diagnostic-error";
                session.p.error = failure.ToString();
                session.p.failureStateJson = session.fixture != null ? JsonUtility.ToJson(session.fixture.State) : null;
                session.p.failureStatsJson = session.fixture != null ? JsonUtility.ToJson(session.fixture.State.achievementStats) : null;
                Debug.Log("PORT_BUILD_CHOICE140_FAILED: " + session.p.operation + "; " + session.p.error);
                // Every enumerator left on the stack is disposed, which runs its finally blocks.
                // Errors from this step are ignored so the restore below always runs.
                while (stack.Count > 0)
                {
                    try
                    {
                        (stack.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Combat is ended before teardown so the fixture does not stay in combat while its
            // handlers are being removed.
            if (session.fixture != null && session.fixture.State.inCombat)
            {
                session.fixture.ExitCombat();
            }
            // When a result frame was reached and either the run failed or the boss result modal
            // is open, the coroutine waits five seconds of real time. Real time does not depend on
            // Time.timeScale.
            if (session.resultFrame >= 0 && (failure != null || modalId == "bossResult"))
            {
                float waitUntil = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < waitUntil)
                {
                    yield return null;
                }
            }
            // A boss result modal that is still open at this point is recorded as coroutines not
            // drained, which makes the overall restore flag false.
            session.p.coroutinesDrained = modalId != "bossResult";
            // Captures are flushed only if any were requested. The flush is yielded so it can
            // finish before the counters are read.
            if (session.captures != null && session.captures.Requested > 0)
            {
                yield return session.captures.Flush();
            }

            // The finally block writes the proof even if a restore step throws. There is no catch
            // here, so that exception still ends the coroutine after the write.
            try
            {
                if (session.captures != null)
                {
                    session.p.captureRequested = session.captures.Requested;
                    session.p.captureWritten = session.captures.Written;
                    session.p.captureError = session.captures.Error ?? "";
                    session.captures.Dispose();
                }
                if (session.fixture != null)
                {
                    // The fixture is disabled before its handlers are removed. Handlers are
                    // removed only if they were bound, and this includes the app's own
                    // HandleCombatEvent.
                    session.fixture.enabled = false;
                    if (session.bound)
                    {
                        session.fixture.CombatEvent -= HandleCombatEvent;
                        session.fixture.CombatEvent -= session.combat;
                        session.fixture.CreatureEvent -= session.creature;
                    }
                }
                if (session.legacy != null)
                {
                    // The app's chronicle handler is removed before the legacy service is
                    // disposed.
                    session.legacy.Changed -= ChronicleChanged;
                }
                session.trail?.Dispose();
                session.journal?.Dispose();
                session.legacy?.Dispose();
                if (session.fixture != null)
                {
                    session.fixture.Notice -= session.notices;
                    session.fixture.Notice -= Notify;
                }
                Application.logMessageReceived -= session.logger;
                // These counters are filled during the run. If either is non-zero, the run is
                // marked incomplete even if Run() finished without throwing.
                if (session.p.saveFailures > 0 || session.p.runtimeExceptions > 0)
                {
                    session.p.completed = false;
                    session.p.error = "Native health failure through final disposal: " + session.p.lastNotice;
                    Debug.Log("PORT_BUILD_CHOICE140_FAILED: " + session.p.error);
                }
                DisposeOnboarding81();
                // The app stays disabled while its fields are reassigned. It is set back to its
                // recorded enabled value further down.
                enabled = false;
                game = session.original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldExcavation;
                fieldTrail = oldTrail;
                // The fixture's modal is closed before switching back to the screen that was shown
                // before the run.
                CloseModal();
                ShowScreen(session.oldScreen);
                resultRosterIdentity = oldRosterIdentity;
                onboardingSource81 = oldOnboardingSource;
                // The onboarding combat observer is subscribed again on the restored source, if
                // there is one.
                if (onboardingSource81 != null)
                {
                    onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                }
                onboardingState81 = oldOnboardingState;
                onboardingBrisato81 = oldBrisato;
                onboardingCoach81 = oldCoach;
                onboardingCoachHeading81 = oldCoachHeading;
                onboardingCoachBody81 = oldCoachBody;
                onboardingCoachStatus81 = oldCoachStatus;
                onboardingSaveStatus81 = oldSaveStatus;
                onboardingCoachAction81 = oldCoachAction;
                // The existing list and dictionary objects are cleared and refilled from the
                // copies, so the collection instances the app holds stay the same.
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
                onboardingNextRefresh81 = oldOnboardingRefresh;
                tutorialPractice132 = session.oldTutorial;
                tutorialCard132 = session.oldTutorialCard;
                tutorialCardPhase132 = oldTutorialPhase;
                tutorialDialogue132 = oldTutorialDialogue;
                tutorialPendingStart132 = oldTutorialPendingStart;
                frostStatus126 = oldFrostStatus;
                frostFocused126 = oldFrostFocused;
                frostPaused126 = oldFrostPaused;
                huntReportEntry124 = oldReportEntry;
                nextRefresh = oldNextRefresh;
                noticeExpiry = oldNoticeExpiry;
                lastLockedJournalNotice100 = oldJournalNotice;
                pendingNoticeTrail105 = oldNoticeTrail;
                pendingNoticeShown105 = oldNoticeShown;
                digTrailRetry105 = oldTrailRetry;
                accessProfile81 = oldAccessProfile;
                nextAccessRefresh81 = oldAccessRefresh;
                previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> entry in oldAccess)
                {
                    previousAccess81[entry.Key] = entry.Value;
                }
                // The enabled flags and input components get back their recorded values. A missing
                // component is skipped.
                session.original.enabled = originalEnabled;
                enabled = appEnabled;
                isolatedPolicyInput = oldIsolatedInput;
                if (desktopInput != null)
                {
                    desktopInput.enabled = desktopEnabled;
                }
                if (session.module != null)
                {
                    session.module.enabled = moduleEnabled;
                }
                if (session.ray != null)
                {
                    session.ray.enabled = rayEnabled;
                }
                if (session.es != null)
                {
                    session.es.enabled = eventsEnabled;
                    session.es.sendNavigationEvents = navigationEvents;
                    // The recorded selection, which may be null, is selected again on the event
                    // system.
                    session.es.SetSelectedGameObject(session.oldSelection);
                }
                if (session.holder != null)
                {
                    // Unity destroys the holder only at the end of the frame. That is why
                    // objectsDestroyed is checked after the yield below.
                    Destroy(session.holder);
                }

                // The game must be the same object as before, and its State must be the same
                // reference.
                session.p.stateRestored = game == session.original && session.original.State == originalState;
                // This compares contents through JSON, so the flag is false if a field was changed
                // in place even when the reference stayed the same.
                session.p.originalStateUnchanged = originalJson == JsonUtility.ToJson(session.original.State);
                session.p.savePathRestored = session.original.SavePathOverride == originalSavePath;
                // Each service reference must match its snapshot, and the original game's
                // LegacyJourney must also be the recorded one.
                session.p.servicesRestored = legacyJourney == oldLegacy && session.original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldExcavation && fieldTrail == oldTrail;
                session.p.screenRestored = currentScreen == session.oldScreen && overlay == null;
                session.p.enabledRestored = session.original.enabled == originalEnabled && enabled == appEnabled;
                // Each input piece counts as restored if it is absent or has its recorded value.
                // The event system's selection must also match.
                session.p.inputRestored = isolatedPolicyInput == oldIsolatedInput
                    && (desktopInput == null || desktopInput.enabled == desktopEnabled)
                    && (session.module == null || session.module.enabled == moduleEnabled)
                    && (session.ray == null || session.ray.enabled == rayEnabled)
                    && (session.es == null || session.es.enabled == eventsEnabled && session.es.sendNavigationEvents == navigationEvents && session.es.currentSelectedGameObject == session.oldSelection);
                // The access cache must have the same profile, refresh time and entry count, and
                // each recorded entry must pass session.AccessMatches.
                session.p.accessCacheRestored = accessProfile81 == oldAccessProfile && nextAccessRefresh81 == oldAccessRefresh && previousAccess81.Count == oldAccess.Count && oldAccess.All(session.AccessMatches);
                session.p.journalNoticeRestored = lastLockedJournalNotice100 == oldJournalNotice;
                session.p.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldNoticeTrail && pendingNoticeShown105 == oldNoticeShown && digTrailRetry105 == oldTrailRetry;
                // Each onboarding field is compared with its snapshot, the button list is compared
                // item by item, and onboardingLease81 must be null.
                session.p.onboardingRestored = onboardingSource81 == oldOnboardingSource && onboardingState81 == oldOnboardingState && onboardingBrisato81 == oldBrisato && onboardingCoach81 == oldCoach && onboardingCoachHeading81 == oldCoachHeading && onboardingCoachBody81 == oldCoachBody && onboardingCoachStatus81 == oldCoachStatus && onboardingSaveStatus81 == oldSaveStatus && onboardingCoachAction81 == oldCoachAction && onboardingButtons81.SequenceEqual(oldButtons) && onboardingLease81 == null && onboardingArrival81 == oldArrival && onboardingSessionDismissed81 == oldSessionDismissed && onboardingCoaching81 == oldCoaching && onboardingSkipFailed81 == oldSkipFailed && onboardingRetryPractice81 == oldRetryPractice && onboardingHunted81 == oldHunted && onboardingMoved81 == oldMoved && onboardingFired81 == oldFired && onboardingKilled81 == oldKilled && onboardingBossSeen81 == oldBossSeen && onboardingWon81 == oldWon && onboardingReturned81 == oldReturned && onboardingCombatOrigin81 == oldCombatOrigin && onboardingStartMoves81 == oldStartMoves && onboardingConsumedFrame81 == oldConsumedFrame && onboardingGoal81 == oldGoal && onboardingPage81 == oldPage && onboardingNextRefresh81 == oldOnboardingRefresh;
                session.p.tutorialStateRestored = tutorialPractice132 == session.oldTutorial && tutorialCard132 == session.oldTutorialCard && Equals(tutorialCardPhase132, oldTutorialPhase) && Equals(tutorialDialogue132, oldTutorialDialogue) && Equals(tutorialPendingStart132, oldTutorialPendingStart);
                // The check passes only if no file exists at the startup profile path and no file
                // in the output directory has a name starting with that file's name.
                session.p.startupUnused = !File.Exists(session.p.startupProfile) && !Directory.GetFiles(session.output, Path.GetFileName(session.p.startupProfile) + "*").Any();
                session.p.frostStateRestored = frostStatus126 == oldFrostStatus && frostFocused126 == oldFrostFocused && frostPaused126 == oldFrostPaused;
                bool hasReport = session.original.TryGetLastHuntReport124(out PortHuntReport124 report);
                // A report must be present now exactly when one was present before, and the report
                // value and entry button must equal the recorded ones.
                session.p.reportStateRestored = huntReportEntry124 == oldReportEntry && hasReport == hadReport && report == oldReport;
                List<string> normalNow = Campaign107NormalSavePaths();
                // The current list of normal save paths must have the same count as the guarded
                // list. Each guarded path must still be listed, still exist, and still have its
                // recorded SHA-256.
                session.p.existingSavesUnchanged = normalNow.Count == session.p.guardedSaves.Count && session.p.guardedSaves.All(guard => normalNow.Contains(guard.path) && File.Exists(guard.path) && ProgressionSha256(guard.path) == guard.sha256);
                // Exactly six source entries are required. Each one, and the manifest, must still
                // exist with its recorded SHA-256.
                session.p.sourceUnchanged = session.p.sources.Count == 6
                    && session.p.sources.All(source => File.Exists(source.path) && ProgressionSha256(source.path) == source.sha256)
                    && File.Exists(session.p.sourceManifest)
                    && ProgressionSha256(session.p.sourceManifest) == session.p.sourceManifestSha256;
                // The overall flag is true only if every individual restore check is true,
                // including coroutinesDrained and startupUnused.
                session.p.restored = session.p.sourceUnchanged && session.p.frostStateRestored && session.p.reportStateRestored && session.p.existingSavesUnchanged && session.p.stateRestored && session.p.originalStateUnchanged && session.p.savePathRestored && session.p.servicesRestored && session.p.screenRestored && session.p.enabledRestored && session.p.inputRestored && session.p.accessCacheRestored && session.p.journalNoticeRestored && session.p.pendingNoticeCacheRestored && session.p.onboardingRestored && session.p.tutorialStateRestored && session.p.coroutinesDrained && session.p.startupUnused;
            }
            finally
            {
                session.p.wallSeconds = Time.realtimeSinceStartup - session.started;
                // This first write records the proof even if something above threw. The proof is
                // written again below once destruction can be checked.
                File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
                Debug.Log("PORT_BUILD_CHOICE140_RESTORED: " + session.p.restored);
            }

            // Waiting one frame lets Destroy take effect. After that, Unity's overloaded null
            // check makes the destroyed holder compare equal to null.
            yield return null;

            session.p.objectsDestroyed = session.holder == null;
            session.p.wallSeconds = Time.realtimeSinceStartup - session.started;
            // The proof is written again with the destruction result and updated elapsed time.
            File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
            // The run succeeds only if nothing failed, the session completed, every restore check
            // passed, the holder was destroyed, and both health counters are zero. The recorded
            // error text goes into the message.
            Build140Require(failure == null && session.p.completed && session.p.restored && session.p.objectsDestroyed && session.p.saveFailures == 0 && session.p.runtimeExceptions == 0, "host/input/five-service/object restoration; " + session.p.error);
            Debug.Log("PORT_BUILD_CHOICE140_OK: earned139900 build choice/one native hunt/reload; captures=" + session.p.captureWritten);
        }
    }
}
