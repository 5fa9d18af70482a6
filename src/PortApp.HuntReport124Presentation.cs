/*
 * Runs an isolated presentation pass on a throwaway PortGame fixture and writes a JSON proof of
 * the run and of how well the host was put back afterwards. The method snapshots the host's game,
 * services, onboarding fields and input components, then builds the fixture inside Run(). A
 * stack-based driver advances Run() and any enumerators it yields inline, and records the first
 * exception as the failure. Teardown then restores every snapshot and compares each field against
 * its snapshot. The report is written in a finally block and again one frame later, when the
 * fixture object has been destroyed.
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
        private IEnumerator RunHunt124Presentation(string directory)
        {
            // The full path is used both for the report and as the root for the fixture's save and
            // service files, so nothing the fixture writes lands outside this directory.
            string output = Path.GetFullPath(directory);
            Directory.CreateDirectory(output);
            string reportPath = Path.Combine(output, "hunt-report124-proof.json");
            // The check passes only when no report exists yet; the method later writes this path
            // twice, so a second run into the same directory fails here.
            PortApp.Hunt124Require(!File.Exists(reportPath), "refuse proof overwrite");
            var p = new PortApp.Hunt124Proof { width = Screen.width, height = Screen.height };
            // Real time since startup is unaffected by Time.timeScale, so wallSeconds measures
            // real duration even if the fixture changes the game's speed.
            float started = Time.realtimeSinceStartup;
            // Snapshots of the host's references and values; the checks near the end compare by
            // reference against these, so they must be taken before the fixture touches anything.
            var original = game;
            PortState originalState = original.State;
            string originalSave = original.SavePathOverride;
            var oldScreen = currentScreen;
            string oldIdentity = resultRosterIdentity;

            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldExcavation = excavation;
            var oldTrail = fieldTrail;
            bool oldOriginalEnabled = original.enabled;
            bool oldAppEnabled = enabled;
            bool oldIsolated = isolatedPolicyInput;
            bool oldDesktopEnabled = desktopInput != null && desktopInput.enabled;
            string oldLockedNotice = lastLockedJournalNotice100;
            var oldPendingTrail = pendingNoticeTrail105;
            bool oldPendingShown = pendingNoticeShown105;
            var oldRetry = digTrailRetry105;
            var oldProfile = accessProfile81;
            float oldRefresh = nextAccessRefresh81;
            // The dictionary is copied so that later changes to previousAccess81 cannot alter the
            // snapshot; it is restored in place further down, keeping the original instance.
            var oldAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            var oldOnboardingSource = onboardingSource81;
            var oldOnboardingState = onboardingState81;
            var oldOnboardingBrisato = onboardingBrisato81;
            var oldOnboardingCoach = onboardingCoach81;
            var oldOnboardingHeading = onboardingCoachHeading81;
            var oldOnboardingBody = onboardingCoachBody81;
            var oldOnboardingStatus = onboardingCoachStatus81;
            var oldOnboardingSave = onboardingSaveStatus81;
            var oldOnboardingAction = onboardingCoachAction81;
            // ToList takes a copy of the button list, because the live list is cleared and
            // refilled from this copy during restoration.
            var oldOnboardingButtons = onboardingButtons81.ToList();
            bool oldOnboardingArrival = onboardingArrival81;
            bool oldOnboardingDismissed = onboardingSessionDismissed81;
            bool oldOnboardingCoaching = onboardingCoaching81;
            bool oldOnboardingSkipFailed = onboardingSkipFailed81;
            bool oldOnboardingRetry = onboardingRetryPractice81;
            bool oldOnboardingHunted = onboardingHunted81;
            bool oldOnboardingMoved = onboardingMoved81;
            bool oldOnboardingFired = onboardingFired81;
            bool oldOnboardingKilled = onboardingKilled81;
            bool oldOnboardingBossSeen = onboardingBossSeen81;
            bool oldOnboardingWon = onboardingWon81;
            bool oldOnboardingReturned = onboardingReturned81;
            Vector2 oldOnboardingOrigin = onboardingCombatOrigin81;
            int oldOnboardingStartMoves = onboardingStartMoves81;
            int oldOnboardingConsumedFrame = onboardingConsumedFrame81;
            int oldOnboardingGoal = onboardingGoal81;
            int oldOnboardingPage = onboardingPage81;
            float oldOnboardingRefresh = onboardingNextRefresh81;

            // Input component state is captured as false or null when the EventSystem, module or
            // raycaster is missing, and every restore below is guarded by the same null checks.
            var es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var ray = canvas.GetComponent<GraphicRaycaster>();
            bool oldESEnabled = es != null && es.enabled;
            bool oldModuleEnabled = module != null && module.enabled;
            bool oldRayEnabled = ray != null && ray.enabled;
            bool oldSendNav = es != null && es.sendNavigationEvents;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;

            // Declared outside Run() so the closures and the teardown can see whatever setup Run()
            // reached before any failure.
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortExcavation dig = null;
            PortFieldTrail trail = null;
            Hunt124CaptureQueue captures = null;
            Exception failure = null;
            bool bound = false;
            int resultFrame = -1;
            PortGameState initialChronicle = null;
            // A no-op handler is kept in a variable so the exact same delegate instance can be
            // removed again during teardown.
            Action<string> notices = n => { };
            Action<string> combat = e =>
            {
                if (e == null) return;
                // Player hits are counted first, then must be exactly "hit:player:0"; for example
                // "hit:player:3" increments the counters and then throws. The throw goes to
                // whichever code raised the event.
                if (e.StartsWith("hit:player", StringComparison.Ordinal))
                {
                    ++p.attacks;
                    ++p.characterHits;
                    if (e != "hit:player:0")
                        throw new InvalidOperationException("combat event contaminated: " + e);
                    return;
                }
                // Enemy hits are counted and must come from an alert or electric enemy;
                // "hit:enemy:hold" would throw after being counted.
                if (e.StartsWith("hit:enemy", StringComparison.Ordinal))
                {
                    ++p.attacks;
                    ++p.enemyHits;
                    if (!e.StartsWith("hit:enemy:alert", StringComparison.Ordinal) &&
                        !e.StartsWith("hit:enemy:electric", StringComparison.Ordinal))
                        throw new InvalidOperationException("combat event contaminated: " + e);
                    return;
                }
                // Any other event whose last colon-separated field is "0" is rejected, e.g.
                // "attack:enemy:alert:0" splits into four parts ending in "0" and throws.
                string[] parts = e.Split(':');
                if (parts.Length > 0 && parts[parts.Length - 1] == "0")
                    throw new InvalidOperationException("combat event contaminated: " + e);
                // The first alert or electric attack marks minion progression and records the
                // legacy points at that moment; legacy is set in Run() before this handler is
                // subscribed.
                if ((e.StartsWith("attack:enemy:alert", StringComparison.Ordinal) ||
                     e.StartsWith("attack:enemy:electric", StringComparison.Ordinal)) &&
                    p.minionProgressionHits == 0)
                {
                    p.minionProgressionHits = 1;
                    p.legacyProgressionAfterHit = legacy.State.totalLegacyPoints;
                }
                // A hold attack only counts once minion progression is marked and no boss
                // progression is recorded, so the order minion then boss is enforced, and
                // legacyProgressionAfterHit then holds the later value.
                if (e.StartsWith("attack:enemy:hold", StringComparison.Ordinal) &&
                    p.minionProgressionHits == 1 && p.bossProgressionHits == 0)
                {
                    p.bossProgressionHits = 1;
                    p.legacyProgressionAfterHit = legacy.State.totalLegacyPoints;
                }
            };
            Action<PortEnemy, bool> creature = (enemy, hit) =>
            {
                // Only the first hit on an enemy defeated in one hit sets minionHuntCrits and
                // crits; later one-hit defeats change nothing.
                if (hit && enemy != null && enemy.computed.defeatsInHits == 1 &&
                    p.minionHuntCrits == 0)
                {
                    p.minionHuntCrits = 1;
                    p.crits = 1;
                }
            };
            UnityEngine.Application.LogCallback logger = (message, stackTrace, type) =>
            {
                // Errors and exceptions are always counted; any other log type counts only when
                // the message starts with "PORT_FIXTURE_EXCEPTION:".
                if (type != LogType.Error && type != LogType.Exception &&
                    (message == null || !message.StartsWith("PORT_FIXTURE_EXCEPTION:")))
                    return;
                var text = message == null ? string.Empty : message;
                // Each counted message adds one, whatever its log type.
                p.runtimeExceptions += type == LogType.Exception ? 1u : 1u;
                // The fingerprint is the first line, e.g. "NullReferenceException: x\n  at ..."
                // becomes "NullReferenceException: x"; a null message gives an empty fingerprint.
                string fingerprint = text.Split('\n')[0];
                // The first fingerprint is kept, and the second slot takes only the first one that
                // differs from it; any later ones are counted but not stored.
                if (p.firstRuntimeException == null) p.firstRuntimeException = fingerprint;
                else if (p.secondRuntimeException == null && fingerprint != p.firstRuntimeException)
                    p.secondRuntimeException = fingerprint;
                if (fingerprint.IndexOf("AggregateException", StringComparison.Ordinal) >= 0 ||
                    fingerprint.IndexOf("AudioClip pcm byte length not evenly divisible", StringComparison.Ordinal) >= 0)
                    p.repairedExceptionFingerprint = fingerprint;
            };

            // All setup happens in this iterator's first MoveNext, so an exception thrown during
            // setup is caught by the driver below and recorded as the failure.
            IEnumerator Run()
            {
                // The log hook is attached before anything is built, so errors raised while
                // constructing the fixture and its services are counted.
                UnityEngine.Application.logMessageReceived += logger;
                holder = new GameObject("Hunt124HostContract");
                fixture = holder.AddComponent<PortGame>();
                fixture.SetCanvas(canvas);
                fixture.SetOverlay(overlay);
                // The fixture saves into the output directory, and the legacy, journal, excavation
                // and trail services are built from that same path, keeping their files beside the
                // report.
                fixture.SavePathOverride = Path.Combine(output, "120-fixture-save.json");
                legacy = PortLegacyJourney.ForSave(fixture.SavePathOverride, output);
                fixture.BindLegacyJourney(legacy);
                journal = PortFieldJournal.ForSave(fixture.SavePathOverride, output);
                dig = new PortExcavation(output, fixture.SavePathOverride, journal);
                trail = PortFieldTrail.ForSave(fixture.SavePathOverride, output);
                resultFrame = -1;
                // bound is set before the subscriptions below; the teardown removes the combat and
                // creature handlers only when it is true.
                bound = true;
                fixture.Notice += notices;
                fixture.Notice += Notify;
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                PortSettings.ApplyTo(fixture);
                yield break;
            }

            // The stack lets a step yield another IEnumerator that runs inline, without handing it
            // to Unity; only non-enumerator values such as null reach the engine.
            var steps = new Stack<IEnumerator>();
            steps.Push(Run());
            while (steps.Count > 0 && failure == null)
            {
                object current = null;
                bool moved = false;
                try
                {
                    // When the top enumerator finishes it is popped and disposed, and the loop
                    // resumes the one beneath it.
                    moved = steps.Peek().MoveNext();
                    if (moved) current = steps.Peek().Current;
                    else (steps.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                if (failure != null) break;
                if (!moved) continue;
                var nested = current as IEnumerator;
                if (nested != null)
                {
                    steps.Push(nested);
                    continue;
                }
                // The yield sits outside the try, because C# does not allow yield return inside a
                // try block that has a catch clause.
                yield return current;
            }

            if (failure != null)
            {
                p.completed = false;
                p.error = failure.ToString();
                p.outcome = "diagnostic-error";
                // The fixture state is serialized only if Run() created the fixture; otherwise the
                // field stays null.
                p.failureStateJson = fixture != null ? JsonUtility.ToJson(fixture.State) : null;
                // Remaining enumerators are disposed so their finally blocks run; exceptions from
                // disposal are swallowed so the first failure stays the reported one.
                while (steps.Count > 0)
                {
                    try
                    {
                        (steps.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (fixture != null)
            {
                // Any held keyboard movement or active combat on the fixture is ended before
                // teardown, whether or not the run failed.
                fixture.EndKeyboardMove();
                if (fixture.State.inCombat) fixture.ExitCombat();
            }

            if (failure != null && resultFrame >= 0)
            {
                // After a failure with a result frame recorded, the method waits five real
                // seconds, yielding once per frame.
                float drainUntil = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < drainUntil)
                    yield return null;
            }

            // Drained means no boss result modal is still open at this point.
            p.coroutinesDrained = modalId != "bossResult";
            if (captures != null && captures.Requested > 0)
                yield return captures.Flush();

            // Restoration runs in try/finally so the report is written even if a restore step
            // throws.
            try
            {
                if (captures != null)
                {
                    p.captureRequested = captures.Requested;
                    p.captureWritten = captures.Written;
                    captures.Dispose();
                }
                // The log hook is removed first, so messages from disposing services and
                // destroying the fixture are not counted.
                UnityEngine.Application.logMessageReceived -= logger;
                if (fixture != null)
                {
                    // The fixture is disabled before its handlers are removed.
                    fixture.enabled = false;
                    fixture.Notice -= notices;
                    fixture.Notice -= Notify;
                    if (bound)
                    {
                        fixture.CombatEvent -= HandleCombatEvent;
                        fixture.CombatEvent -= combat;
                        fixture.CreatureEvent -= creature;
                    }
                }
                if (legacy != null) legacy.Changed -= ChronicleChanged;
                // The fixture's trail, journal and legacy services are disposed before the host's
                // own service references are put back.
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                DisposeOnboarding81();
                // The app stays disabled while its fields are swapped back; the saved enabled flag
                // is applied further down.
                enabled = false;
                game = original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldExcavation;
                fieldTrail = oldTrail;
                // The modal is closed before the old screen is shown; screenRestored later also
                // requires overlay to be null.
                CloseModal();
                ShowScreen(oldScreen);
                resultRosterIdentity = oldIdentity;
                onboardingSource81 = oldOnboardingSource;
                // The restored onboarding source is subscribed to ObserveOnboardingCombat81 again
                // after DisposeOnboarding81 has run.
                if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = oldOnboardingState;
                onboardingBrisato81 = oldOnboardingBrisato;
                onboardingCoach81 = oldOnboardingCoach;
                onboardingCoachHeading81 = oldOnboardingHeading;
                onboardingCoachBody81 = oldOnboardingBody;
                onboardingCoachStatus81 = oldOnboardingStatus;
                onboardingSaveStatus81 = oldOnboardingSave;
                onboardingCoachAction81 = oldOnboardingAction;
                // The list instance is kept and only its contents are replaced, so other holders
                // of the list see the restored buttons.
                onboardingButtons81.Clear();
                onboardingButtons81.AddRange(oldOnboardingButtons);
                onboardingArrival81 = oldOnboardingArrival;
                onboardingSessionDismissed81 = oldOnboardingDismissed;
                onboardingCoaching81 = oldOnboardingCoaching;
                onboardingSkipFailed81 = oldOnboardingSkipFailed;
                onboardingRetryPractice81 = oldOnboardingRetry;
                onboardingHunted81 = oldOnboardingHunted;
                onboardingMoved81 = oldOnboardingMoved;
                onboardingFired81 = oldOnboardingFired;
                onboardingKilled81 = oldOnboardingKilled;
                onboardingBossSeen81 = oldOnboardingBossSeen;
                onboardingWon81 = oldOnboardingWon;
                onboardingReturned81 = oldOnboardingReturned;
                onboardingCombatOrigin81 = oldOnboardingOrigin;
                onboardingStartMoves81 = oldOnboardingStartMoves;
                onboardingConsumedFrame81 = oldOnboardingConsumedFrame;
                onboardingGoal81 = oldOnboardingGoal;
                onboardingPage81 = oldOnboardingPage;
                onboardingNextRefresh81 = oldOnboardingRefresh;
                lastLockedJournalNotice100 = oldLockedNotice;
                pendingNoticeTrail105 = oldPendingTrail;
                pendingNoticeShown105 = oldPendingShown;
                digTrailRetry105 = oldRetry;
                accessProfile81 = oldProfile;
                nextAccessRefresh81 = oldRefresh;
                // Like the buttons, the access cache keeps its dictionary instance and is refilled
                // from the snapshot copy.
                previousAccess81.Clear();
                foreach (var entry in oldAccess)
                    previousAccess81[entry.Key] = entry.Value;
                original.enabled = oldOriginalEnabled;
                enabled = oldAppEnabled;
                isolatedPolicyInput = oldIsolated;
                if (desktopInput != null) desktopInput.enabled = oldDesktopEnabled;
                if (module != null) module.enabled = oldModuleEnabled;
                if (ray != null) ray.enabled = oldRayEnabled;
                if (es != null)
                {
                    es.enabled = oldESEnabled;
                    es.sendNavigationEvents = oldSendNav;
                    es.SetSelectedGameObject(oldSelection);
                }
                // Unity destroys the object at the end of the frame, so holder does not yet
                // compare equal to null here; objectsDestroyed is checked after the next frame.
                if (holder != null) Destroy(holder);

                // Game and state are compared by reference, so a fixture state copied back into
                // the host would still fail this check.
                p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, originalState);
                p.savePathRestored = original.SavePathOverride == originalSave;
                p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy)
                    && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldExcavation) && ReferenceEquals(fieldTrail, oldTrail);
                p.screenRestored = currentScreen == oldScreen && overlay == null;
                p.enabledRestored = original.enabled == oldOriginalEnabled && enabled == oldAppEnabled;
                p.inputRestored = isolatedPolicyInput == oldIsolated
                    && (desktopInput == null || desktopInput.enabled == oldDesktopEnabled)
                    && (module == null || module.enabled == oldModuleEnabled)
                    && (ray == null || ray.enabled == oldRayEnabled)
                    && (es == null || (es.enabled == oldESEnabled && es.sendNavigationEvents == oldSendNav && es.currentSelectedGameObject == oldSelection));
                // The access cache matches only with the same profile reference, the same refresh
                // time, equal counts and every snapshot key mapped to its old value.
                p.accessCacheRestored = ReferenceEquals(accessProfile81, oldProfile) && nextAccessRefresh81 == oldRefresh
                    && previousAccess81.Count == oldAccess.Count
                    && oldAccess.All(pair => previousAccess81.TryGetValue(pair.Key, out bool value) && value == pair.Value);
                p.journalNoticeRestored = lastLockedJournalNotice100 == oldLockedNotice;
                p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, oldPendingTrail) && pendingNoticeShown105 == oldPendingShown
                    && ReferenceEquals(digTrailRetry105, oldRetry);
                // Onboarding also requires onboardingLease81 to be null, although it was never
                // snapshotted.
                p.onboardingRestored = ReferenceEquals(onboardingSource81, oldOnboardingSource)
                    && ReferenceEquals(onboardingState81, oldOnboardingState)
                    && ReferenceEquals(onboardingBrisato81, oldOnboardingBrisato)
                    && ReferenceEquals(onboardingCoach81, oldOnboardingCoach)
                    && ReferenceEquals(onboardingCoachHeading81, oldOnboardingHeading)
                    && ReferenceEquals(onboardingCoachBody81, oldOnboardingBody)
                    && ReferenceEquals(onboardingCoachStatus81, oldOnboardingStatus)
                    && ReferenceEquals(onboardingSaveStatus81, oldOnboardingSave)
                    && ReferenceEquals(onboardingCoachAction81, oldOnboardingAction)
                    && onboardingButtons81.SequenceEqual(oldOnboardingButtons)
                    && onboardingLease81 == null
                    && onboardingArrival81 == oldOnboardingArrival
                    && onboardingSessionDismissed81 == oldOnboardingDismissed
                    && onboardingCoaching81 == oldOnboardingCoaching
                    && onboardingSkipFailed81 == oldOnboardingSkipFailed
                    && onboardingRetryPractice81 == oldOnboardingRetry
                    && onboardingHunted81 == oldOnboardingHunted
                    && onboardingMoved81 == oldOnboardingMoved
                    && onboardingFired81 == oldOnboardingFired
                    && onboardingKilled81 == oldOnboardingKilled
                    && onboardingBossSeen81 == oldOnboardingBossSeen
                    && onboardingWon81 == oldOnboardingWon
                    && onboardingReturned81 == oldOnboardingReturned
                    && onboardingCombatOrigin81 == oldOnboardingOrigin
                    && onboardingStartMoves81 == oldOnboardingStartMoves
                    && onboardingConsumedFrame81 == oldOnboardingConsumedFrame
                    && onboardingGoal81 == oldOnboardingGoal
                    && onboardingPage81 == oldOnboardingPage
                    && onboardingNextRefresh81 == oldOnboardingRefresh;
                // The save check compares against the guarded saves recorded in the proof: the
                // same number of normal save paths, each path still listed, and both the file and
                // its archive hashing to the recorded sha256.
                List<string> now = PortApp.Campaign107NormalSavePaths();
                p.existingSavesUnchanged = now.Count == p.guardedSaves.Count
                    && p.guardedSaves.All(f => now.Contains(f.path)
                        && PortApp.ProgressionSha256(f.path) == f.sha256
                        && PortApp.ProgressionSha256(f.archive) == f.sha256);
                // Exactly eight recorded source files must still exist with unchanged hashes.
                p.sourceUnchanged = p.sources.Count == 8
                    && p.sources.All(f => File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256);
                // restored combines only the host-restoration flags and coroutine draining; the
                // save, source, copy and baseline checks are enforced separately at the end.
                p.restored = p.stateRestored && p.savePathRestored && p.servicesRestored && p.screenRestored
                    && p.enabledRestored && p.inputRestored && p.accessCacheRestored && p.journalNoticeRestored
                    && p.pendingNoticeCacheRestored && p.onboardingRestored && p.coroutinesDrained;
            }
            finally
            {
                // This first write captures the report even when restoration threw, before
                // objectsDestroyed is known.
                p.wallSeconds = Time.realtimeSinceStartup - started;
                File.WriteAllText(reportPath, JsonUtility.ToJson(p, true));
                Debug.Log("PORT_HUNT_REPORT124_RESTORED: " + p.restored);
            }

            // Waiting one frame lets the deferred Destroy take effect, after which Unity's
            // overloaded equality makes holder compare equal to null.
            yield return null;
            p.objectsDestroyed = holder == null;
            p.wallSeconds = Time.realtimeSinceStartup - started;
            // The report is written again with objectsDestroyed and the updated wall time,
            // replacing the copy from the finally block.
            File.WriteAllText(reportPath, JsonUtility.ToJson(p, true));
            // The final requirement covers the failure, restoration, object, save, source, copy
            // and baseline flags, save failures and counted runtime exceptions; any recorded error
            // text is appended to the message.
            PortApp.Hunt124Require(failure == null && string.IsNullOrEmpty(p.error) && p.completed && p.restored
                && p.objectsDestroyed && p.existingSavesUnchanged && p.sourceUnchanged && p.copyMatched
                && p.earnedBaselineMatched && p.saveFailures == 0 && p.runtimeExceptions == 0,
                "host/source/object restoration; " + p.error);
            // This success line carries the outcome, goal, result, hub and capture count from the
            // proof.
            Debug.Log("PORT_HUNT_REPORT124_OK: outcome=" + p.outcome + " goal=" + p.goalReached + " result=" + p.resultSeen
                + " naturalHub=" + p.naturalHub + " captures=" + p.captureWritten);
        }
    }
}
