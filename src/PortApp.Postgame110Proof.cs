/*
 * Runs a self-contained postgame diagnostic as a coroutine and writes a JSON proof of what
 * happened. Before the run it snapshots every host field, service, onboarding value and input
 * setting the run may replace. It then drives the session's RunPostgame110 coroutine through a
 * manual enumerator stack, so exceptions can be caught while nested coroutines still yield frames
 * to Unity. Afterwards it tears the fixture down, puts every snapshot back, checks each one by
 * reference or value, and writes the proof file twice. The first write happens in a finally block;
 * the second comes after a frame, once destroyed objects can be checked.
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
        /// The proof file lives in the full path of directory, which is created if missing. Every
        /// outcome field lands in session.p and is written to postgame110-proof.json at the end.
        /// </summary>
        private IEnumerator Postgame110Proof(string directory)
        {
            // The session object carries the state shared with RunPostgame110. The fields reset to
            // null here decide which cleanup steps run later: fixture, holder, legacy, journal,
            // dig, trail and captures.
            var session = new Postgame110Session();
            session.app = this;
            session.output = Path.GetFullPath(directory);
            Directory.CreateDirectory(session.output);
            string proofPath = Path.Combine(session.output, "postgame110-proof.json");
            // The overwrite check runs before any host state is read or replaced, so an existing
            // proof is never touched.
            Post110Require(!File.Exists(proofPath), "refuse proof overwrite");
            // Screen width and height are recorded once, at the start of the run.
            session.p = new Post110Proof { width = Screen.width, height = Screen.height };
            session.started = Time.realtimeSinceStartup;
            // From here to the onboarding fields, each value the run may replace is copied into a
            // local. The restore block assigns them back in the same groups and then compares
            // them.
            session.original = game;
            PortState originalState = session.original.State;
            string originalSavePath = session.original.SavePathOverride;
            session.oldScreen = currentScreen;
            string rosterIdentity = resultRosterIdentity;
            PortLegacyJourney savedLegacy = legacyJourney;
            PortFieldJournal savedJournal = fieldJournal;
            PortExcavation savedExcavation = excavation;
            PortFieldTrail savedTrail = fieldTrail;
            bool originalEnabled = session.original.enabled;
            bool appEnabled = enabled;
            bool isolatedInput = isolatedPolicyInput;
            bool desktopEnabled = desktopInput != null && desktopInput.enabled;
            string journalNotice = lastLockedJournalNotice100;
            PortFieldTrail noticeTrail = pendingNoticeTrail105;
            bool noticeShown = pendingNoticeShown105;
            Button retryButton = digTrailRetry105;
            PortState accessProfile = accessProfile81;
            float accessRefresh = nextAccessRefresh81;
            // The dictionary is copied because previousAccess81 is cleared and refilled during
            // restore; a shared reference would lose the snapshot.
            var access = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            PortGame onboardingSource = onboardingSource81;
            PortState onboardingState = onboardingState81;
            PortBrisatoGuideView onboardingBrisato = onboardingBrisato81;
            RectTransform onboardingCoach = onboardingCoach81;
            Text coachHeading = onboardingCoachHeading81;
            Text coachBody = onboardingCoachBody81;
            Text coachStatus = onboardingCoachStatus81;
            Text saveStatus = onboardingSaveStatus81;
            Button coachAction = onboardingCoachAction81;
            // ToList copies the buttons for the same reason: onboardingButtons81 is cleared and
            // refilled later, and SequenceEqual compares against this copy.
            List<Button> onboardingButtons = onboardingButtons81.ToList();
            bool arrival = onboardingArrival81;
            bool sessionDismissed = onboardingSessionDismissed81;
            bool coaching = onboardingCoaching81;
            bool skipFailed = onboardingSkipFailed81;
            bool retryPractice = onboardingRetryPractice81;
            bool hunted = onboardingHunted81;
            bool moved = onboardingMoved81;
            bool fired = onboardingFired81;
            bool killed = onboardingKilled81;
            bool bossSeen = onboardingBossSeen81;
            bool won = onboardingWon81;
            bool returned = onboardingReturned81;
            Vector2 combatOrigin = onboardingCombatOrigin81;
            int startMoves = onboardingStartMoves81;
            int consumedFrame = onboardingConsumedFrame81;
            int goal = onboardingGoal81;
            int page = onboardingPage81;
            float nextRefresh = onboardingNextRefresh81;
            // The EventSystem, its StandaloneInputModule and the canvas GraphicRaycaster are
            // captured with null guards. Each flag defaults to false when its component is absent.
            session.es = EventSystem.current;
            session.module = session.es != null ? session.es.GetComponent<StandaloneInputModule>() : null;
            session.ray = canvas.GetComponent<GraphicRaycaster>();
            bool eventSystemEnabled = session.es != null && session.es.enabled;
            bool moduleEnabled = session.module != null && session.module.enabled;
            bool raycasterEnabled = session.ray != null && session.ray.enabled;
            bool navigationEvents = session.es != null && session.es.sendNavigationEvents;
            session.oldSelection = session.es != null ? session.es.currentSelectedGameObject : null;
            session.holder = null;
            session.fixture = null;
            session.legacy = null;
            session.journal = null;
            session.dig = null;
            session.trail = null;
            session.captures = null;
            Exception failure = null;
            session.bound = false;
            // A resultFrame of -1 means no result frame has been reached. It gates the five-second
            // settle wait after a failure.
            session.resultFrame = -1;
            session.initialChronicle = null;
            // These handlers are stored on the session so that teardown unsubscribes the same
            // delegates that were attached.
            session.notices = session.OnNotice;
            session.combat = session.OnCombat;
            session.creature = session.OnCreature;
            session.logger = session.OnLog;
            // C# forbids yield return inside a try block that has a catch. The stack lets MoveNext
            // run inside try/catch while the yield itself stays outside.
            var stack = new Stack<IEnumerator>();
            stack.Push(session.RunPostgame110());

            while (stack.Count > 0 && failure == null)
            {
                object current = null;
                bool advanced = false;
                try
                {
                    // A finished enumerator is popped and disposed, and the loop then resumes
                    // whichever enumerator pushed it.
                    advanced = stack.Peek().MoveNext();
                    if (advanced)
                        current = stack.Peek().Current;
                    else
                        (stack.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                if (failure != null)
                    break;
                if (!advanced)
                    continue;
                // A yielded IEnumerator is driven by this loop instead of Unity. For example,
                // RunPostgame110 yields A: A is pushed, runs to its end, is popped, and the next
                // MoveNext continues RunPostgame110.
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                // Any other value, such as null or a wait instruction, passes through to Unity's
                // scheduler unchanged.
                yield return current;
            }

            // On failure the proof is marked as a diagnostic error, and the fixture state is
            // serialized if a fixture exists.
            if (failure != null)
            {
                session.p.completed = false;
                session.p.error = failure.ToString();
                session.p.outcome = "diagnostic-error";
                session.p.failureStateJson = session.fixture != null ? JsonUtility.ToJson(session.fixture.State) : null;
                // The remaining enumerators are disposed from innermost to outermost. Dispose
                // errors are swallowed so that every level still gets disposed.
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

            // Keyboard movement and combat are ended on the fixture before teardown. Any error
            // here goes through Post110Fail, which keeps the first recorded failure.
            if (session.fixture != null)
            {
                try
                {
                    session.fixture.EndKeyboardMove();
                    if (session.fixture.State.inCombat)
                        session.fixture.ExitCombat();
                }
                catch (Exception ex)
                {
                    failure = Post110Fail(session.p, failure, ex);
                }
            }

            // The wait happens only when the run failed after reaching a result frame. It uses
            // real time, so a zero timeScale cannot stall or shorten the five seconds.
            if (failure != null && session.resultFrame >= 0)
            {
                float settleUntil = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < settleUntil)
                    yield return null;
            }

            // coroutinesDrained is false while the boss result modal is still open.
            session.p.coroutinesDrained = modalId != "bossResult";
            // Pending captures are flushed before Requested and Written are copied into the proof.
            if (session.captures != null && session.captures.Requested > 0)
                yield return session.captures.Flush();

            // The finally block writes the proof even if any restore step throws.
            try
            {
                if (session.captures != null)
                {
                    session.p.captureRequested = session.captures.Requested;
                    session.p.captureWritten = session.captures.Written;
                    session.captures.Dispose();
                }
                Application.logMessageReceived -= session.logger;
                if (session.fixture != null)
                {
                    // The fixture is disabled and its Notice handlers removed. Combat and creature
                    // handlers are removed only when bound was set.
                    session.fixture.enabled = false;
                    session.fixture.Notice -= session.notices;
                    session.fixture.Notice -= Notify;
                    if (session.bound)
                    {
                        session.fixture.CombatEvent -= HandleCombatEvent;
                        session.fixture.CombatEvent -= session.combat;
                        session.fixture.CreatureEvent -= session.creature;
                    }
                }
                if (session.legacy != null)
                    session.legacy.Changed -= ChronicleChanged;
                // The services are disposed in the order trail, journal, legacy, and then the
                // onboarding objects.
                session.trail?.Dispose();
                session.journal?.Dispose();
                session.legacy?.Dispose();
                DisposeOnboarding81();
                // enabled is set false here and is assigned back from the snapshot below, so its
                // final value is the saved one.
                enabled = false;
                // CloseModal and ShowScreen run after game and the four service fields are
                // reassigned, so both see the original references.
                game = session.original;
                legacyJourney = savedLegacy;
                fieldJournal = savedJournal;
                excavation = savedExcavation;
                fieldTrail = savedTrail;
                CloseModal();
                ShowScreen(session.oldScreen);
                resultRosterIdentity = rosterIdentity;
                onboardingSource81 = onboardingSource;
                // The restored onboarding source is resubscribed to ObserveOnboardingCombat81.
                if (onboardingSource81 != null)
                    onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = onboardingState;
                onboardingBrisato81 = onboardingBrisato;
                onboardingCoach81 = onboardingCoach;
                onboardingCoachHeading81 = coachHeading;
                onboardingCoachBody81 = coachBody;
                onboardingCoachStatus81 = coachStatus;
                onboardingSaveStatus81 = saveStatus;
                onboardingCoachAction81 = coachAction;
                // The existing list instance is refilled rather than replaced, so other holders of
                // onboardingButtons81 keep a valid reference.
                onboardingButtons81.Clear();
                onboardingButtons81.AddRange(onboardingButtons);
                onboardingArrival81 = arrival;
                onboardingSessionDismissed81 = sessionDismissed;
                onboardingCoaching81 = coaching;
                onboardingSkipFailed81 = skipFailed;
                onboardingRetryPractice81 = retryPractice;
                onboardingHunted81 = hunted;
                onboardingMoved81 = moved;
                onboardingFired81 = fired;
                onboardingKilled81 = killed;
                onboardingBossSeen81 = bossSeen;
                onboardingWon81 = won;
                onboardingReturned81 = returned;
                onboardingCombatOrigin81 = combatOrigin;
                onboardingStartMoves81 = startMoves;
                onboardingConsumedFrame81 = consumedFrame;
                onboardingGoal81 = goal;
                onboardingPage81 = page;
                onboardingNextRefresh81 = nextRefresh;
                lastLockedJournalNotice100 = journalNotice;
                pendingNoticeTrail105 = noticeTrail;
                pendingNoticeShown105 = noticeShown;
                digTrailRetry105 = retryButton;
                accessProfile81 = accessProfile;
                nextAccessRefresh81 = accessRefresh;
                // The access dictionary is likewise refilled in place from the snapshot copy.
                previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> entry in access)
                    previousAccess81[entry.Key] = entry.Value;
                // Input components are restored only where they existed at the start. EventSystem
                // selection and navigation are reset along with its enabled flag.
                session.original.enabled = originalEnabled;
                enabled = appEnabled;
                isolatedPolicyInput = isolatedInput;
                if (desktopInput != null)
                    desktopInput.enabled = desktopEnabled;
                if (session.module != null)
                    session.module.enabled = moduleEnabled;
                if (session.ray != null)
                    session.ray.enabled = raycasterEnabled;
                if (session.es != null)
                {
                    session.es.enabled = eventSystemEnabled;
                    session.es.sendNavigationEvents = navigationEvents;
                    session.es.SetSelectedGameObject(session.oldSelection);
                }
                // Unity's Destroy is deferred until the end of the frame, which is why
                // objectsDestroyed is checked only after the yield below.
                if (session.holder != null)
                    Destroy(session.holder);

                // The game check uses reference identity, so a state object with the same contents
                // but a different instance fails it.
                session.p.stateRestored = ReferenceEquals(game, session.original) && ReferenceEquals(session.original.State, originalState);
                session.p.savePathRestored = session.original.SavePathOverride == originalSavePath;
                session.p.servicesRestored = ReferenceEquals(legacyJourney, savedLegacy)
                    && ReferenceEquals(session.original.LegacyJourney, savedLegacy)
                    && ReferenceEquals(fieldJournal, savedJournal)
                    && ReferenceEquals(excavation, savedExcavation)
                    && ReferenceEquals(fieldTrail, savedTrail);
                session.p.screenRestored = currentScreen == session.oldScreen && overlay == null;
                session.p.enabledRestored = session.original.enabled == originalEnabled && enabled == appEnabled;
                session.p.inputRestored = isolatedPolicyInput == isolatedInput
                    && (desktopInput == null || desktopInput.enabled == desktopEnabled)
                    && (session.module == null || session.module.enabled == moduleEnabled)
                    && (session.ray == null || session.ray.enabled == raycasterEnabled)
                    && (session.es == null
                        || (session.es.enabled == eventSystemEnabled
                            && session.es.sendNavigationEvents == navigationEvents
                            && session.es.currentSelectedGameObject == session.oldSelection));
                // The access check requires the same profile instance, the same refresh time, an
                // equal count, and each snapshot entry to pass AccessMatches.
                session.p.accessCacheRestored = ReferenceEquals(accessProfile81, accessProfile)
                    && nextAccessRefresh81 == accessRefresh
                    && previousAccess81.Count == access.Count
                    && access.All(session.AccessMatches);
                session.p.journalNoticeRestored = lastLockedJournalNotice100 == journalNotice;
                session.p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, noticeTrail)
                    && pendingNoticeShown105 == noticeShown
                    && ReferenceEquals(digTrailRetry105, retryButton);
                // Along with each restored value, onboardingLease81 must be null for the
                // onboarding check to pass.
                session.p.onboardingRestored = ReferenceEquals(onboardingSource81, onboardingSource)
                    && ReferenceEquals(onboardingState81, onboardingState)
                    && ReferenceEquals(onboardingBrisato81, onboardingBrisato)
                    && ReferenceEquals(onboardingCoach81, onboardingCoach)
                    && ReferenceEquals(onboardingCoachHeading81, coachHeading)
                    && ReferenceEquals(onboardingCoachBody81, coachBody)
                    && ReferenceEquals(onboardingCoachStatus81, coachStatus)
                    && ReferenceEquals(onboardingSaveStatus81, saveStatus)
                    && ReferenceEquals(onboardingCoachAction81, coachAction)
                    && onboardingButtons81.SequenceEqual(onboardingButtons)
                    && onboardingLease81 == null
                    && onboardingArrival81 == arrival
                    && onboardingSessionDismissed81 == sessionDismissed
                    && onboardingCoaching81 == coaching
                    && onboardingSkipFailed81 == skipFailed
                    && onboardingRetryPractice81 == retryPractice
                    && onboardingHunted81 == hunted
                    && onboardingMoved81 == moved
                    && onboardingFired81 == fired
                    && onboardingKilled81 == killed
                    && onboardingBossSeen81 == bossSeen
                    && onboardingWon81 == won
                    && onboardingReturned81 == returned
                    && onboardingCombatOrigin81 == combatOrigin
                    && onboardingStartMoves81 == startMoves
                    && onboardingConsumedFrame81 == consumedFrame
                    && onboardingGoal81 == goal
                    && onboardingPage81 == page
                    && onboardingNextRefresh81 == nextRefresh;
                // The saves check requires the current normal save list to have the same count as
                // the guarded list. Each guarded path must still be listed, and both the file and
                // its archive must hash to the recorded sha256.
                List<string> now = Campaign107NormalSavePaths();
                session.p.existingSavesUnchanged = now.Count == session.p.guardedSaves.Count
                    && session.p.guardedSaves.All(f => now.Contains(f.path)
                        && ProgressionSha256(f.path) == f.sha256
                        && ProgressionSha256(f.archive) == f.sha256);
                // Exactly eight source entries must be recorded, and each file must still exist
                // with an unchanged hash.
                session.p.sourceUnchanged = session.p.sources.Count == 8
                    && session.p.sources.All(f => File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256);
                // restored is true only when every individual check passes, including
                // coroutinesDrained.
                session.p.restored = session.p.stateRestored
                    && session.p.savePathRestored
                    && session.p.servicesRestored
                    && session.p.screenRestored
                    && session.p.enabledRestored
                    && session.p.inputRestored
                    && session.p.accessCacheRestored
                    && session.p.journalNoticeRestored
                    && session.p.pendingNoticeCacheRestored
                    && session.p.onboardingRestored
                    && session.p.coroutinesDrained;
            }
            finally
            {
                // This first write captures the result even when the restore block threw, although
                // objectsDestroyed is not yet set at this point.
                session.p.wallSeconds = Time.realtimeSinceStartup - session.started;
                File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
                Debug.Log("PORT_POSTGAME110_RESTORED: " + session.p.restored);
            }

            // One frame passes so that the deferred Destroy on holder takes effect.
            yield return null;

            // Unity's overloaded equality reports a destroyed object as null, so this becomes true
            // once the holder is gone or if none was created.
            session.p.objectsDestroyed = session.holder == null;
            // The proof is rewritten with objectsDestroyed set and an updated wall time.
            session.p.wallSeconds = Time.realtimeSinceStartup - session.started;
            File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
            // Post110Require receives the combined condition over every recorded check, including
            // zero save failures and zero runtime exceptions. Its message carries the recorded
            // error text.
            Post110Require(failure == null
                && string.IsNullOrEmpty(session.p.error)
                && session.p.completed
                && session.p.restored
                && session.p.objectsDestroyed
                && session.p.existingSavesUnchanged
                && session.p.sourceUnchanged
                && session.p.copyMatched
                && session.p.earnedBaselineMatched
                && session.p.saveFailures == 0
                && session.p.runtimeExceptions == 0,
                "host/source/object restoration; " + session.p.error);
            // The success log summarises the outcome, whether the goal and result were reached,
            // whether the hub was reached naturally, and how many captures were written.
            Debug.Log("PORT_POSTGAME110_OK: outcome=" + session.p.outcome
                + " goal=" + session.p.goalReached
                + " result=" + session.p.resultSeen
                + " naturalHub=" + session.p.naturalHub
                + " captures=" + session.p.captureWritten);
        }

        /// <summary>
        /// Post110Fail keeps the first failure. If one is already recorded, the proof is left as it
        /// is and that earlier exception is returned. Otherwise ex is written into the proof as a
        /// diagnostic error and returned.
        /// </summary>
        private static Exception Post110Fail(Post110Proof p, Exception failure, Exception ex)
        {
            if (failure != null)
                return failure;
            p.completed = false;
            p.error = ex.ToString();
            p.outcome = "diagnostic-error";
            return ex;
        }
    }
}
