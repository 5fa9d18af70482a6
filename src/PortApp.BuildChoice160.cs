/*
 * Runs one diagnostic pass of a QaSession against PortApp and writes a JSON record of what
 * happened, checking that the app was put back exactly as it was found. It snapshots a wide slice
 * of app, onboarding, tutorial, input and cache state, then drives the session's step sequence
 * through a local stack that runs nested enumerators inline and stops on the first exception.
 * After the run it waits out any result modal, drains frame captures, validates each captured PNG,
 * detaches handlers, disposes services and writes every snapshot back. Each restoration is then
 * compared against its snapshot. One frame later it confirms that destroyed objects are gone, then
 * writes the record file and log markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that must be started by the app itself; every early snapshot below is taken
        /// before the session's first step so restoration compares against pre-run values.
        /// </summary>
        private System.Collections.IEnumerator RunBuild160Proof(string directory)
        {
            string output = Path.GetFullPath(directory);
            string proofFile = Path.Combine(output, "build-choice160-proof.json");
            // The run only proceeds when the resolved directory is the expected build output and
            // no record file exists yet; Build160Require receives that condition with the label
            // shown.
            Build160Require(output == buildOutput160 && !File.Exists(proofFile), "early owned fresh output/proof");
            System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
            string[] arguments = Environment.GetCommandLineArgs();
            int logFlag = Array.IndexOf(arguments, "-logFile");
            // A value of -logFile is taken only when a following argument exists, so a trailing
            // "-logFile" with nothing after it leaves logFile empty. The profile name carries a
            // fresh GUID, so each run writes a distinct profile file.
            Build160Proof proof = new Build160Proof { pid = process.Id, processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks, exe = process.MainModule.FileName, commandLine = Environment.CommandLine, logFile = logFlag >= 0 && logFlag + 1 < arguments.Length ? Path.GetFullPath(arguments[logFlag + 1]) : "", output = output, profile = Path.Combine(output, "build160-" + Guid.NewGuid().ToString("N") + ".profile.json"), startupProfile = buildStartupProfile160, width = Screen.width, height = Screen.height, settingsPath = displayStore119 != null ? displayStore119.Path : null, displayPath = displayStore119 != null ? displayStore119.Path : null, languagePath = languageStore142 != null ? languageStore142.Path : null };
            proof.exeSha256 = ProgressionSha256(proof.exe);
            // Resolves four directory levels up from the data folder into a Logs file used by the
            // normal-settings guard check.
            proof.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
            float started = Time.realtimeSinceStartup;
            Text notice = this.notice;
            PortShape panel = noticePanel;
            PortLocalizedText142 textAuthority = this.notice as PortLocalizedText142;
            // For a localized text component the source string is kept rather than the rendered
            // text, and it is written back through text during restoration.
            string oldNoticeText = textAuthority != null ? textAuthority.Source142 : (this.notice != null ? this.notice.text : null);
            bool noticeVisible = this.notice != null && this.notice.gameObject.activeSelf;
            bool panelVisible = noticePanel != null && noticePanel.gameObject.activeSelf;
            GameObject manualNotice = null;
            GameObject manualPanel = null;
            GameObject holder = null;
            PortGame fixture = null;
            AlbeTec.PortLegacyJourney legacy = null;
            AlbeTec.PortFieldJournal journal = null;
            AlbeTec.PortExcavation dig = null;
            AlbeTec.PortFieldTrail trail = null;
            PortQaFrameCapture captures = null;
            PortGame original = game;
            PortState oldState = original.State;
            // The state is also serialized here so that finalization can detect in-place edits to
            // the same State object, which a reference comparison alone would miss.
            string originalJson = JsonUtility.ToJson(oldState);
            string oldSavePath = original.SavePathOverride;
            string oldScreen = currentScreen;
            string resultIdentity = resultRosterIdentity;
            AlbeTec.PortLegacyJourney oldLegacy = legacyJourney;
            AlbeTec.PortFieldJournal oldJournal = fieldJournal;
            AlbeTec.PortExcavation oldDig = excavation;
            AlbeTec.PortFieldTrail oldTrail = fieldTrail;
            bool originalEnabled = original.enabled;
            bool appEnabled = enabled;
            bool policyInput = isolatedPolicyInput;
            bool desktopWasEnabled = desktopInput != null && desktopInput.enabled;
            string oldLockedJournalNotice = lastLockedJournalNotice100;
            var oldPendingTrail = pendingNoticeTrail105;
            bool oldPendingShown = pendingNoticeShown105;
            var oldDigRetry = digTrailRetry105;
            var oldAccessProfile = accessProfile81;
            var oldAccessRefresh = nextAccessRefresh81;
            // Copied into a new dictionary so later writes to previousAccess81 cannot change the
            // snapshot.
            Dictionary<PortJourneyFeature, bool> accessSnapshot = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            PortGame oldOnboardingSource = onboardingSource81;
            PortState oldOnboardingProgress = onboardingState81;
            PortBrisatoGuideView oldOnboardingBrisato = onboardingBrisato81;
            RectTransform oldOnboardingCoach = onboardingCoach81;
            Text oldOnboardingHeading = onboardingCoachHeading81;
            Text oldOnboardingBody = onboardingCoachBody81;
            Text oldOnboardingStatus = onboardingCoachStatus81;
            Text oldOnboardingSaveStatus = onboardingSaveStatus81;
            Button oldOnboardingButton = onboardingCoachAction81;
            // ToList takes a separate copy, because the live list is cleared and refilled in place
            // during restoration.
            List<Button> oldOnboardingButtons = onboardingButtons81.ToList();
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
            Vector2 oldOnboardingCombatOrigin = onboardingCombatOrigin81;
            int oldOnboardingMoves = onboardingStartMoves81;
            int oldOnboardingConsumed = onboardingConsumedFrame81;
            int oldOnboardingGoal = onboardingGoal81;
            int oldOnboardingPage = onboardingPage81;
            float oldOnboardingRefresh = onboardingNextRefresh81;
            PortTutorialPractice132 oldTutorial = tutorialPractice132;
            RectTransform oldTutorialCard = tutorialCard132;
            PortTutorialPhase132 oldTutorialCardPhase = tutorialCardPhase132;
            bool oldTutorialDialogue = tutorialDialogue132;
            bool oldTutorialPendingStart = tutorialPendingStart132;
            EventSystem es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var ray = canvas.GetComponent<GraphicRaycaster>();
            bool oldEsEnabled = es != null && es.enabled;
            bool oldModuleEnabled = module != null && module.enabled;
            bool oldRayEnabled = ray != null && ray.enabled;
            bool oldNavigationEvents = es != null && es.sendNavigationEvents;
            // Event system, input module and raycaster flags are snapshotted together because the
            // session may switch them off to isolate input.
            GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
            var originalFrostStatus = frostStatus126;
            var originalFrostFocused = frostFocused126;
            bool originalFrostPaused = frostPaused126;
            var originalReportEntry = huntReportEntry124;
            AlbeTec.PortHuntReport124 originalReportValue;
            // Both the presence flag and the report object are kept; restoration later requires
            // the same presence and the identical instance.
            bool originalReportHad = original.TryGetLastHuntReport124(out originalReportValue);
            float oldNextRefresh = nextRefresh;
            float oldNoticeExpiry = noticeExpiry;
            Build160Hunt activeHunt = null;
            bool threatCaptured = false;
            float lastMoveCore = -100f;
            float nextObservation = 0f;
            // From here the session owns the run's working values; the locals passed in are only
            // starting values and are not updated by the session.
            QaSession session = new QaSession { app = this, p = proof, output = output, started = started, original = original, oldScreen = oldScreen, es = es, module = module, ray = ray, oldSelection = oldSelection, oldTutorial = oldTutorial, oldTutorialCard = oldTutorialCard, activeHunt = activeHunt, lastMoveCore = lastMoveCore, nextObservation = nextObservation, threatCaptured = threatCaptured };
            // Delegates are built once and held in locals so that the instances handed to the
            // session are the same ones removed from events during finalization.
            Action<string> notices = HandleTrainingNotice;
            Action<string> combat = HandleCombatText;
            Action<PortEnemy, bool> creature = HandleCreatureEvent;
            Application.LogCallback logger = HandleLog;
            bool bound = false;
            int resultFrame = -1;
            Exception operationException = null;
            void HandleTrainingNotice(string message) => session.OnNotice(message);
            void HandleCombatText(string evt) => session.OnCombat(evt);
            void HandleCreatureEvent(PortEnemy enemy, bool killed) => session.OnCreature(enemy, killed);
            void HandleLog(string message, string stack, LogType type) => session.OnLog(message, stack, type);
            // The final call is made during finalization, after all state has been written back.
            void Manual150CheckGuards(bool final) => session.LoadNormalSettings(final);
            // Copies the objects and flags the session has created so far back into locals, so
            // cleanup can reach them even after a failed step.
            void Collect()
            {
                holder = session.holder; fixture = session.fixture; legacy = session.legacy; journal = session.journal; dig = session.dig; trail = session.trail;
                captures = session.captures; bound = session.bound; resultFrame = session.resultFrame;
            }
            // Wraps the session's step sequence. It hands over the callbacks first, then calls
            // Collect after every MoveNext, including one that throws, and again when the wrapper
            // is disposed.
            System.Collections.IEnumerator Frame()
            {
                session.notices = notices; session.combat = combat; session.creature = creature; session.logger = logger; session.bound = bound; session.resultFrame = resultFrame;
                System.Collections.IEnumerator steps = session.Run();
                try
                {
                    while (true)
                    {
                        bool more;
                        try { more = steps.MoveNext(); }
                        finally { Collect(); }
                        if (!more) yield break;
                        yield return steps.Current;
                    }
                }
                finally
                {
                    (steps as IDisposable)?.Dispose();
                    Collect();
                }
            }
            // Runs enumerators as a manual stack. A step that yields an IEnumerator has that child
            // pushed and advanced inline on the next pass. Any other yielded value, such as null
            // or a wait instruction, goes out to Unity. When a child finishes it is popped and
            // disposed, and its parent resumes.
            Stack<System.Collections.IEnumerator> operationStack = new Stack<System.Collections.IEnumerator>();
            operationStack.Push(Frame());
            while (operationStack.Count > 0 && operationException == null)
            {
                object operationCurrent = null;
                bool operationHasNext = false;
                // MoveNext is isolated in try/catch because C# does not allow yield return inside
                // a try block that has a catch; the yield happens below, outside the handler.
                try
                {
                    operationHasNext = operationStack.Peek().MoveNext();
                    if (operationHasNext)
                    {
                        operationCurrent = operationStack.Peek().Current;
                    }
                    else
                    {
                        (operationStack.Pop() as IDisposable)?.Dispose();
                    }
                }
                catch (Exception failure)
                {
                    // Recording the exception ends the loop at its condition, leaving any
                    // unfinished enumerators on the stack for disposal.
                    operationException = failure;
                }

                if (operationException == null && operationHasNext)
                {
                    // Example: if the session yields Frame-like child C, C is pushed, the loop
                    // continues without yielding, and C's first value is produced on the next
                    // iteration.
                    if (operationCurrent is System.Collections.IEnumerator child)
                    {
                        operationStack.Push(child);
                        continue;
                    }
                    yield return operationCurrent;
                }
            }
            // A failed run is marked as a diagnostic error, and the fixture's state and
            // achievement stats are serialized while they still exist.
            if (operationException != null)
            {
                proof.completed = false;
                proof.outcome = "diagnostic-error";
                proof.error = operationException.ToString();
                proof.failureStateJson = fixture != null ? JsonUtility.ToJson(fixture.State) : null;
                proof.failureStatsJson = fixture != null ? JsonUtility.ToJson(fixture.State.achievementStats) : null;
                Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + proof.operation + "; " + proof.error);
                // Remaining enumerators are disposed top-down; exceptions thrown while disposing
                // are swallowed so the rest of the stack is still released.
                while (operationStack.Count > 0)
                {
                    try { (operationStack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception) { }
                }
            }
            // Leaves combat before waiting or restoring, so the fixture is not mid-fight while
            // services are swapped back.
            if (fixture != null && fixture.State.inCombat) fixture.ExitCombat();
            // Waits only if a result frame was reached and either the run failed or the boss
            // result modal is still open. The 5 seconds use real time, so a paused or scaled
            // timescale does not stretch the wait.
            if (resultFrame >= 0 && (operationException != null || modalId == "bossResult"))
            {
                float resultDeadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < resultDeadline) yield return null;
            }
            // True exactly when the boss result modal is no longer open after the wait.
            proof.coroutinesDrained = modalId != "bossResult";
            // Waits for Flush before the capture counters below are read.
            if (captures != null) yield return captures.Flush();

            // All finalization runs under one catch, so a failure while restoring still produces a
            // record file.
            try
            {
                if (captures != null)
                {
                    // The readback, worker and queue counts are read together while holding the
                    // object returned for "gate", giving one snapshot of the three values.
                    lock (Manual150Field(captures, "gate"))
                    {
                        proof.captureReadbacks = (int)Manual150Field(captures, "readbacks");
                        proof.captureWorkers = (int)Manual150Field(captures, "workers");
                        proof.captureQueue = ((System.Collections.ICollection)Manual150Field(captures, "queue")).Count;
                    }
                    proof.captureRequested = captures.Requested;
                    proof.captureWritten = captures.Written;
                    proof.captureError = captures.Error ?? "";
                    // Drained requires the capture to report finished and all three counters to be
                    // zero.
                    proof.capturesDrained = captures.Finished && proof.captureReadbacks == 0 && proof.captureWorkers == 0 && proof.captureQueue == 0;
                    proof.captureSucceeded = captures.Succeeded;
                    captures.Dispose();
                }
                else proof.capturesDrained = true;
                // Re-checks every recorded frame on disk, independent of what the capture writer
                // reported.
                foreach (var frame in proof.frames)
                {
                    string path = Path.Combine(output, frame.file);
                    frame.exists = File.Exists(path);
                    if (frame.exists)
                    {
                        try
                        {
                            byte[] completedBytes = File.ReadAllBytes(path);
                            frame.bytes = completedBytes.Length;
                            frame.sha256 = ProgressionSha256(path);
                            // completedArtifact comes from validating the bytes against the
                            // frame's expected width and height; any message from that validation
                            // is kept as validationError.
                            frame.completedArtifact = Class159CompletePng(completedBytes, frame.width, frame.height, out string artifactError);
                            frame.validationError = artifactError;
                            frame.written = frame.completedArtifact;
                            // Writer confirmation also needs the whole capture to have succeeded
                            // and the written count to equal the requested count. For example,
                            // with 4 requested and 3 written, no frame is confirmed even if its
                            // own PNG is complete.
                            frame.writerConfirmed = proof.captureSucceeded && proof.captureWritten == proof.captureRequested && frame.completedArtifact;
                            if (!frame.completedArtifact)
                            {
                                // An incomplete file is copied to a side file for inspection.
                                // CreateNew throws if that file already exists, and the exception
                                // is stored as archiveError instead of stopping the loop.
                                frame.archiveFile = frame.file + ".artifact.bin";
                                try
                                {
                                    using (var archive = new FileStream(Path.Combine(output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                                        archive.Write(completedBytes, 0, completedBytes.Length);
                                }
                                catch (Exception archiveException) { frame.archiveError = archiveException.ToString(); }
                            }
                        }
                        catch (Exception readException) { frame.readError = readException.ToString(); }
                    }
                }
                if (fixture != null)
                {
                    // The fixture is disabled before its handlers are removed; handlers are
                    // removed only when the session reported binding them.
                    fixture.enabled = false;
                    if (bound)
                    {
                        fixture.CombatEvent -= HandleCombatEvent;
                        fixture.CombatEvent -= combat;
                        fixture.CreatureEvent -= creature;
                    }
                }
                if (legacy != null) legacy.Changed -= ChronicleChanged;
                // Trail, journal and legacy services are disposed after the legacy change handler
                // is removed.
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                if (fixture != null) { fixture.Notice -= notices; fixture.Notice -= Notify; }
                // The log hook is removed here so messages from restoration are not counted by the
                // session.
                Application.logMessageReceived -= logger;
                // Any save failure or runtime exception counted during the run marks the record
                // incomplete, using the last notice as context.
                if (proof.saveFailures > 0 || proof.runtimeExceptions > 0)
                {
                    proof.completed = false;
                    proof.error = "Native health failure through final disposal: " + proof.lastNotice;
                    Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + proof.error);
                }
                // onboardingRestored later also requires onboardingLease81 to be null, and that
                // field is not reassigned anywhere in this restoration.
                DisposeOnboarding81();
                enabled = false;
                // Services are swapped back before the modal is closed and the original screen is
                // shown.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail; CloseModal(); ShowScreen(oldScreen);
                // A notice or panel that the session replaced is destroyed, and its GameObject is
                // remembered so the post-frame check can confirm it is gone.
                if (this.notice != notice && this.notice != null) { manualNotice = this.notice.gameObject; Destroy(this.notice.gameObject); }
                if (noticePanel != panel && noticePanel != null) { manualPanel = noticePanel.gameObject; Destroy(noticePanel.gameObject); }
                this.notice = notice; noticePanel = panel;
                if (this.notice != null) { this.notice.text = oldNoticeText; this.notice.gameObject.SetActive(noticeVisible); }
                if (noticePanel != null) noticePanel.gameObject.SetActive(panelVisible);
                resultRosterIdentity = resultIdentity;
                // The onboarding combat observer is subscribed again on the restored source.
                onboardingSource81 = oldOnboardingSource; if (onboardingSource81 != null) onboardingSource81.CombatEvent += ObserveOnboardingCombat81;
                onboardingState81 = oldOnboardingProgress; onboardingBrisato81 = oldOnboardingBrisato; onboardingCoach81 = oldOnboardingCoach; onboardingCoachHeading81 = oldOnboardingHeading; onboardingCoachBody81 = oldOnboardingBody; onboardingCoachStatus81 = oldOnboardingStatus; onboardingSaveStatus81 = oldOnboardingSaveStatus; onboardingCoachAction81 = oldOnboardingButton;
                // The list is refilled in place rather than replaced, so any holder of the list
                // keeps the same instance.
                onboardingButtons81.Clear(); onboardingButtons81.AddRange(oldOnboardingButtons);
                onboardingArrival81 = oldOnboardingArrival; onboardingSessionDismissed81 = oldOnboardingDismissed; onboardingCoaching81 = oldOnboardingCoaching; onboardingSkipFailed81 = oldOnboardingSkipFailed; onboardingRetryPractice81 = oldOnboardingRetry; onboardingHunted81 = oldOnboardingHunted; onboardingMoved81 = oldOnboardingMoved; onboardingFired81 = oldOnboardingFired; onboardingKilled81 = oldOnboardingKilled; onboardingBossSeen81 = oldOnboardingBossSeen; onboardingWon81 = oldOnboardingWon; onboardingReturned81 = oldOnboardingReturned; onboardingCombatOrigin81 = oldOnboardingCombatOrigin; onboardingStartMoves81 = oldOnboardingMoves; onboardingConsumedFrame81 = oldOnboardingConsumed; onboardingGoal81 = oldOnboardingGoal; onboardingPage81 = oldOnboardingPage; onboardingNextRefresh81 = oldOnboardingRefresh;
                tutorialPractice132 = oldTutorial; tutorialCard132 = oldTutorialCard; tutorialCardPhase132 = oldTutorialCardPhase; tutorialDialogue132 = oldTutorialDialogue; tutorialPendingStart132 = oldTutorialPendingStart;
                frostStatus126 = originalFrostStatus; frostFocused126 = originalFrostFocused; frostPaused126 = originalFrostPaused;
                huntReportEntry124 = originalReportEntry;
                nextRefresh = oldNextRefresh; noticeExpiry = oldNoticeExpiry; lastLockedJournalNotice100 = oldLockedJournalNotice; pendingNoticeTrail105 = oldPendingTrail; pendingNoticeShown105 = oldPendingShown; digTrailRetry105 = oldDigRetry;
                accessProfile81 = oldAccessProfile; nextAccessRefresh81 = oldAccessRefresh; previousAccess81.Clear();
                // The dictionary is also refilled in place from the snapshot.
                foreach (var entry in accessSnapshot) previousAccess81[entry.Key] = entry.Value;
                original.enabled = originalEnabled; enabled = appEnabled; isolatedPolicyInput = policyInput;
                // The desktop input flag is written only when it differs from the snapshot.
                if (desktopInput != null && desktopInput.enabled != desktopWasEnabled) desktopInput.enabled = desktopWasEnabled;
                if (module != null) module.enabled = oldModuleEnabled;
                if (ray != null) ray.enabled = oldRayEnabled;
                if (es != null)
                {
                    es.enabled = oldEsEnabled;
                    es.sendNavigationEvents = oldNavigationEvents;
                    es.SetSelectedGameObject(oldSelection);
                }
                // Unity defers Destroy to the end of the frame, so objectsDestroyed is checked
                // only after the yield further down.
                if (holder != null) Destroy(holder);
                // stateRestored checks reference identity only. For example, if the same State
                // object was mutated, stateRestored is true while originalStateUnchanged is false.
                proof.stateRestored = game == original && original.State == oldState;
                proof.originalStateUnchanged = originalJson == JsonUtility.ToJson(original.State);
                proof.savePathRestored = original.SavePathOverride == oldSavePath;
                proof.servicesRestored = legacyJourney == oldLegacy && original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldDig && fieldTrail == oldTrail;
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == originalEnabled && enabled == appEnabled;
                // Because && binds tighter than ||, the event system clause is satisfied either by
                // a null event system or by all three of its values matching.
                proof.inputRestored = isolatedPolicyInput == policyInput && (desktopInput == null || desktopInput.enabled == desktopWasEnabled) && (module == null || module.enabled == oldModuleEnabled) && (ray == null || ray.enabled == oldRayEnabled) && (es == null || es.enabled == oldEsEnabled && es.sendNavigationEvents == oldNavigationEvents && es.currentSelectedGameObject == oldSelection);
                // Equal counts plus every snapshot key matching in value means the restored
                // dictionary holds exactly the snapshot's entries.
                proof.accessCacheRestored = accessProfile81 == oldAccessProfile && nextAccessRefresh81 == oldAccessRefresh && previousAccess81.Count == accessSnapshot.Count && accessSnapshot.All(entry => previousAccess81.TryGetValue(entry.Key, out bool value) && value == entry.Value);
                proof.journalNoticeRestored = lastLockedJournalNotice100 == oldLockedJournalNotice;
                proof.pendingNoticeCacheRestored = pendingNoticeTrail105 == oldPendingTrail && pendingNoticeShown105 == oldPendingShown && digTrailRetry105 == oldDigRetry;
                proof.onboardingRestored = onboardingSource81 == oldOnboardingSource && onboardingState81 == oldOnboardingProgress && onboardingBrisato81 == oldOnboardingBrisato && onboardingCoach81 == oldOnboardingCoach && onboardingCoachHeading81 == oldOnboardingHeading && onboardingCoachBody81 == oldOnboardingBody && onboardingCoachStatus81 == oldOnboardingStatus && onboardingSaveStatus81 == oldOnboardingSaveStatus && onboardingCoachAction81 == oldOnboardingButton && onboardingButtons81.SequenceEqual(oldOnboardingButtons) && onboardingLease81 == null && onboardingArrival81 == oldOnboardingArrival && onboardingSessionDismissed81 == oldOnboardingDismissed && onboardingCoaching81 == oldOnboardingCoaching && onboardingSkipFailed81 == oldOnboardingSkipFailed && onboardingRetryPractice81 == oldOnboardingRetry && onboardingHunted81 == oldOnboardingHunted && onboardingMoved81 == oldOnboardingMoved && onboardingFired81 == oldOnboardingFired && onboardingKilled81 == oldOnboardingKilled && onboardingBossSeen81 == oldOnboardingBossSeen && onboardingWon81 == oldOnboardingWon && onboardingReturned81 == oldOnboardingReturned && onboardingCombatOrigin81 == oldOnboardingCombatOrigin && onboardingStartMoves81 == oldOnboardingMoves && onboardingConsumedFrame81 == oldOnboardingConsumed && onboardingGoal81 == oldOnboardingGoal && onboardingPage81 == oldOnboardingPage && onboardingNextRefresh81 == oldOnboardingRefresh;
                // Counts as unused only if neither the startup profile nor any file in the output
                // folder whose name starts with that profile's file name exists, for example name
                // plus a temporary suffix.
                proof.startupUnused = !File.Exists(proof.startupProfile) && !Directory.GetFiles(output, Path.GetFileName(proof.startupProfile) + "*").Any();
                // Equals compares the phase and flag by value.
                proof.tutorialStateRestored = tutorialPractice132 == oldTutorial && tutorialCard132 == oldTutorialCard && Equals(tutorialCardPhase132, oldTutorialCardPhase) && Equals(tutorialDialogue132, oldTutorialDialogue) && Equals(tutorialPendingStart132, oldTutorialPendingStart);
                proof.frostStateRestored = frostStatus126 == originalFrostStatus && frostFocused126 == originalFrostFocused && frostPaused126 == originalFrostPaused;
                AlbeTec.PortHuntReport124 restoredReport;
                bool restoredReportHas = original.TryGetLastHuntReport124(out restoredReport);
                proof.reportStateRestored = huntReportEntry124 == originalReportEntry && restoredReportHas == originalReportHad && ReferenceEquals(restoredReport, originalReportValue);
                Manual150CheckGuards(true);
                // Copies the guard result produced by the final guard check just above.
                proof.existingSavesUnchanged = proof.normalGuardsUnchanged;
                // Requires exactly six recorded sources, each still on disk with its recorded
                // hash, and the manifest also present with its recorded hash.
                proof.sourceUnchanged = proof.sources.Count == 6 && proof.sources.All(item => File.Exists(item.path) && ProgressionSha256(item.path) == item.sha256) && File.Exists(proof.sourceManifest) && ProgressionSha256(proof.sourceManifest) == proof.sourceManifestSha256;
                // Capture drainage and object destruction are left out here; they are combined
                // with this flag afterwards in readyForClose.
                proof.restored = proof.sourceUnchanged && proof.frostStateRestored && proof.reportStateRestored && proof.existingSavesUnchanged && proof.stateRestored && proof.originalStateUnchanged && proof.savePathRestored && proof.servicesRestored && proof.screenRestored && proof.enabledRestored && proof.inputRestored && proof.accessCacheRestored && proof.journalNoticeRestored && proof.pendingNoticeCacheRestored && proof.onboardingRestored && proof.tutorialStateRestored && proof.coroutinesDrained && proof.startupUnused;
            }
            catch (Exception finalizationException)
            {
                proof.completed = false;
                // The finalization exception is appended to any earlier error rather than
                // replacing it.
                proof.error = proof.error + "\nFinalization:" + finalizationException;
                Debug.Log("PORT_BUILD_CHOICE160_FAILED: " + finalizationException);
            }
            // Waits one frame so the Destroy calls above take effect.
            yield return null;
            // Unity's overloaded equality makes a destroyed object compare equal to null, so these
            // checks pass once destruction completes. References that were never assigned are
            // plain null.
            proof.objectsDestroyed = holder == null && manualNotice == null && manualPanel == null;
            proof.wallSeconds = Time.realtimeSinceStartup - started;
            proof.readyForClose = proof.restored && proof.objectsDestroyed && proof.capturesDrained;
            // The profile's hash and contents are recorded only when the file exists.
            proof.profileSha256 = File.Exists(proof.profile) ? ProgressionSha256(proof.profile) : null;
            if (File.Exists(proof.profile)) proof.diskStateJson = File.ReadAllText(proof.profile);
            // &= keeps an earlier failure false. All returns true for an empty frame list, so with
            // no frames only the other conditions decide.
            proof.completed &= proof.readyForClose && proof.captureSucceeded && proof.frames.All(item => item.completedArtifact && item.writerConfirmed) && proof.saveFailures == 0 && proof.runtimeExceptions == 0;
            // Lists each file in the output folder accepted by IsBuild160OwnedFile, with its hash
            // and length.
            foreach (string ownedPath in Directory.GetFiles(output).Where(IsBuild160OwnedFile))
                proof.ownedFiles.Add(new Manual150File { path = ownedPath, sha256 = ProgressionSha256(ownedPath), bytes = new FileInfo(ownedPath).Length });
            // Gives a generic reason when the run is incomplete but no specific error was
            // recorded.
            if (!proof.completed && string.IsNullOrEmpty(proof.error)) proof.error = "Final integrity/capture gate failed.";
            // The record is written last, as indented JSON, after every check has been settled.
            File.WriteAllText(proofFile, JsonUtility.ToJson(proof, true));
            // Marker lines for restoration, readiness and the overall outcome are logged after the
            // file is written.
            Debug.Log("PORT_BUILD_CHOICE160_RESTORED: " + proof.restored);
            Debug.Log("PORT_BUILD_CHOICE160_READY: " + proof.readyForClose);
            Debug.Log(proof.completed ? "PORT_BUILD_CHOICE160_OK: earned146 two native purchases/one bounded hunt/reload" : "PORT_BUILD_CHOICE160_FAILED: " + proof.error);
        }
    }
}
