/*
 * Runs one scripted diagnostic hunt against a separate session, then puts the live app back as it
 * was and writes a JSON proof of the outcome. MoveNext starts RunSteps on its first call and
 * forwards each later call to it. RunSteps snapshots a large set of PortApp fields into this
 * routine's saved fields, drives the session's RunEarnedHunt164 through its own stack of nested
 * enumerators, and hands only plain yield values to Unity. After the run or its first exception it
 * drains pending frames, checks capture artifacts, restores every snapshot, checks each
 * restoration, waits one frame for deferred destruction, and finally writes
 * earned-hunt164-proof.json.
 */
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
        private sealed partial class EarnedHunt164HostRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Holds the generator that RunSteps creates on the first MoveNext. It is set to null
            /// once that generator ends, so later calls return false.
            /// </summary>
            private IEnumerator<object> steps;

            /// <summary>
            /// State 0 means the routine has not started yet. Any later call resumes RunSteps only
            /// while state is one of its suspension markers 1 to 4 and steps still exists. For
            /// example, after the state 4 yield resumes and RunSteps finishes, steps.MoveNext
            /// returns false and steps is cleared. State is then -1, so any further call returns
            /// false at once.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                if (state == 0)
                {
                    // Minus one marks the routine as running. RunSteps sets state to a marker just
                    // before each of its yields and back to -1 when it resumes.
                    state = -1;
                    steps = RunSteps();
                }
                else if (state < 1 || state > 4 || steps == null)
                {
                    // This covers -1 after the sequence has ended, and any marker outside 1 to 4.
                    return false;
                }
                if (steps.MoveNext())
                {
                    return true;
                }
                // Once the generator is cleared, the state check above ends every later call.
                steps = null;
                return false;
            }

            /// <summary>
            /// Takes the snapshot, runs the hunt, drains, finalizes, verifies and writes the proof,
            /// in that order. Every value it yields to Unity is a plain value. Nested enumerators
            /// are handled by its own stack.
            /// </summary>
            private IEnumerator<object> RunSteps()
            {
                PortApp portApp = app;
                run = new Hunt164Session();
                run.app = app;
                // The output directory is resolved to an absolute path, and the proof path is
                // built inside it.
                run.output = Path.GetFullPath(directory);
                proofPath = Path.Combine(run.output, "earned-hunt164-proof.json");
                // The condition holds only when the resolved output equals huntOutput164 and no
                // proof file exists there yet. A directory that already holds a proof from an
                // earlier run therefore fails this check.
                Hunt164Require(run.output == portApp.huntOutput164 && !File.Exists(proofPath), "early owned fresh output/proof");
                Process currentProcess = Process.GetCurrentProcess();
                string[] argv = Environment.GetCommandLineArgs();
                // The log file is the argument that follows "-logFile". With argv [exe,
                // "-logFile", "run.log"], index is 1 and 2 < 3, so logFile is the full path of
                // run.log. If "-logFile" is missing or is the last argument, logFile is "".
                int index = Array.IndexOf(argv, "-logFile");
                Hunt164Proof hunt164Proof = new Hunt164Proof
                {
                    pid = currentProcess.Id
                };
                DateTime processStart = currentProcess.StartTime;
                // The start time is converted to UTC before taking ticks, so the stored value does
                // not depend on the machine's local time zone.
                processStart = processStart.ToUniversalTime();
                hunt164Proof.processStartUtcTicks = processStart.Ticks;
                hunt164Proof.exe = currentProcess.MainModule.FileName;
                hunt164Proof.commandLine = Environment.CommandLine;
                hunt164Proof.logFile = ((index >= 0 && index + 1 < argv.Length) ? Path.GetFullPath(argv[index + 1]) : "");
                hunt164Proof.output = run.output;
                Guid uniqueProfile = Guid.NewGuid();
                // The "N" format gives the GUID as 32 hex digits without hyphens. Each run
                // therefore names a new profile file inside the output directory.
                hunt164Proof.profile = Path.Combine(run.output, string.Concat("hunt164-", uniqueProfile.ToString("N"), ".profile.json"));
                hunt164Proof.startupProfile = portApp.huntStartup164;
                hunt164Proof.width = Screen.width;
                hunt164Proof.height = Screen.height;
                // Both settingsPath and displayPath come from displayStore119, and both are null
                // when that store is null.
                hunt164Proof.settingsPath = portApp.displayStore119?.Path;
                hunt164Proof.displayPath = portApp.displayStore119?.Path;
                hunt164Proof.languagePath = portApp.languageStore142?.Path;
                run.p = hunt164Proof;
                run.p.exeSha256 = ProgressionSha256(run.p.exe);
                // The guards file is resolved four directory levels above Application.dataPath,
                // under Logs.
                run.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                // Start time in real seconds, used later for wallSeconds.
                run.started = Time.realtimeSinceStartup;
                savedNotice = portApp.notice;
                savedNoticePanel = portApp.noticePanel;
                PortLocalizedText142 localizedText = portApp.notice as PortLocalizedText142;
                // For a PortLocalizedText142 notice the saved text is its Source142, otherwise the
                // plain text. It is null when there is no notice. The saved text and both active
                // flags are written back during restore.
                savedNoticeText = localizedText != null ? localizedText.Source142 : ((portApp.notice != null) ? portApp.notice.text : null);
                noticeWasActive = portApp.notice != null && portApp.notice.gameObject.activeSelf;
                noticePanelWasActive = portApp.noticePanel != null && portApp.noticePanel.gameObject.activeSelf;
                // These stay null unless restore has to destroy notice objects created during the
                // run. The final objectsDestroyed check reads them.
                discardedNoticeObject = null;
                discardedNoticePanelObject = null;
                run.original = portApp.game;
                // The state reference and its JSON are both kept. The reference backs the identity
                // check in stateRestored, and the JSON backs the content check in
                // originalStateUnchanged.
                savedState = run.original.State;
                savedStateJson = JsonUtility.ToJson(savedState);
                savedSavePath = run.original.SavePathOverride;
                run.oldScreen = portApp.currentScreen;
                savedRosterIdentity = portApp.resultRosterIdentity;
                savedLegacyJourney = portApp.legacyJourney;
                savedFieldJournal = portApp.fieldJournal;
                savedExcavation = portApp.excavation;
                savedFieldTrail = portApp.fieldTrail;
                gameWasEnabled = run.original.enabled;
                appWasEnabled = portApp.enabled;
                wasIsolatedPolicyInput = portApp.isolatedPolicyInput;
                desktopInputWasEnabled = portApp.desktopInput != null && portApp.desktopInput.enabled;
                savedLockedJournalNotice = portApp.lastLockedJournalNotice100;
                savedPendingNoticeTrail = portApp.pendingNoticeTrail105;
                savedPendingNoticeShown = portApp.pendingNoticeShown105;
                savedDigTrailRetry = portApp.digTrailRetry105;
                savedAccessProfile = portApp.accessProfile81;
                savedAccessRefresh = portApp.nextAccessRefresh81;
                // A new dictionary is built because the live previousAccess81 is cleared and
                // refilled during restore. A shared reference would be emptied along with it.
                savedAccess = new Dictionary<PortJourneyFeature, bool>(portApp.previousAccess81);
                savedOnboardingSource = portApp.onboardingSource81;
                savedOnboardingState = portApp.onboardingState81;
                savedOnboardingBrisato = portApp.onboardingBrisato81;
                savedOnboardingCoach = portApp.onboardingCoach81;
                savedOnboardingCoachHeading = portApp.onboardingCoachHeading81;
                savedOnboardingCoachBody = portApp.onboardingCoachBody81;
                savedOnboardingCoachStatus = portApp.onboardingCoachStatus81;
                savedOnboardingSaveStatus = portApp.onboardingSaveStatus81;
                savedOnboardingCoachAction = portApp.onboardingCoachAction81;
                // ToList takes a separate copy for the same reason: onboardingButtons81 is cleared
                // and refilled in place during restore.
                savedOnboardingButtons = portApp.onboardingButtons81.ToList();
                savedOnboardingArrival = portApp.onboardingArrival81;
                savedOnboardingSessionDismissed = portApp.onboardingSessionDismissed81;
                savedOnboardingCoaching = portApp.onboardingCoaching81;
                savedOnboardingSkipFailed = portApp.onboardingSkipFailed81;
                savedOnboardingRetryPractice = portApp.onboardingRetryPractice81;
                savedOnboardingHunted = portApp.onboardingHunted81;
                savedOnboardingMoved = portApp.onboardingMoved81;
                savedOnboardingFired = portApp.onboardingFired81;
                savedOnboardingKilled = portApp.onboardingKilled81;
                savedOnboardingBossSeen = portApp.onboardingBossSeen81;
                savedOnboardingWon = portApp.onboardingWon81;
                savedOnboardingReturned = portApp.onboardingReturned81;
                savedOnboardingCombatOrigin = portApp.onboardingCombatOrigin81;
                savedOnboardingStartMoves = portApp.onboardingStartMoves81;
                savedOnboardingConsumedFrame = portApp.onboardingConsumedFrame81;
                savedOnboardingGoal = portApp.onboardingGoal81;
                savedOnboardingPage = portApp.onboardingPage81;
                savedOnboardingNextRefresh = portApp.onboardingNextRefresh81;
                run.oldTutorial = portApp.tutorialPractice132;
                run.oldTutorialCard = portApp.tutorialCard132;
                savedTutorialCardPhase = portApp.tutorialCardPhase132;
                savedTutorialDialogue = portApp.tutorialDialogue132;
                savedTutorialPendingStart = portApp.tutorialPendingStart132;
                run.es = EventSystem.current;
                // The input module and raycaster may be absent. Each "was enabled" flag is then
                // false, and restore skips the missing component.
                run.module = ((run.es != null) ? run.es.GetComponent<StandaloneInputModule>() : null);
                run.ray = portApp.canvas.GetComponent<GraphicRaycaster>();
                eventSystemWasEnabled = run.es != null && run.es.enabled;
                moduleWasEnabled = run.module != null && run.module.enabled;
                raycasterWasEnabled = run.ray != null && run.ray.enabled;
                navigationWasSent = run.es != null && run.es.sendNavigationEvents;
                // The current selection is saved so that restore can select it again and
                // inputRestored can compare it.
                run.oldSelection = ((run.es != null) ? run.es.currentSelectedGameObject : null);
                run.holder = null;
                run.fixture = null;
                run.legacy = null;
                run.journal = null;
                run.dig = null;
                run.trail = null;
                run.captures = null;
                failure = null;
                run.bound = false;
                // Minus one means the run has recorded no result frame. The drain step runs only
                // when this is 0 or more.
                run.resultFrame = -1;
                savedFrostStatus = portApp.frostStatus126;
                savedFrostFocused = portApp.frostFocused126;
                savedFrostPaused = portApp.frostPaused126;
                savedHuntReportEntry = portApp.huntReportEntry124;
                // Whether a report existed, and the report itself, are compared after restore with
                // a fresh call.
                hadSavedHuntReport = run.original.TryGetLastHuntReport124(out savedHuntReport);
                savedNextRefresh = portApp.nextRefresh;
                savedNoticeExpiry = portApp.noticeExpiry;
                run.activeHunt = null;
                run.lastMoveCore = -100f;
                run.nextObservation = 0f;
                run.threatCaptured = false;
                run.bossCaptured = false;
                // The handlers are stored as delegates in fields so that finalization can remove
                // exactly these from the fixture events and the log callback.
                run.notices = run.OnNotice;
                run.combat = run.OnCombat;
                run.creature = run.OnCreature;
                run.logger = run.OnLog;
                nestedRoutines = new Stack<IEnumerator>();
                // The stack runs nested enumerators inline, as Unity does with nested coroutines,
                // but inside a loop that can catch their exceptions. If the top routine yields an
                // IEnumerator B, B is pushed and its plain yields go to Unity. When B ends it is
                // popped and disposed, and the parent resumes on the next pass.
                nestedRoutines.Push(run.RunEarnedHunt164());
                // The loop stops at the first exception, which is kept in failure. The restore below
                // still runs in full after a failure.
                while (nestedRoutines.Count > 0 && failure == null)
                {
                    object step = null;
                    bool advanced = false;
                    try
                    {
                        // MoveNext and Current are called inside try because C# does not allow
                        // yield return inside a try block that has a catch clause. The yield
                        // therefore sits after this block.
                        advanced = nestedRoutines.Peek().MoveNext();
                        if (advanced)
                        {
                            step = nestedRoutines.Peek().Current;
                        }
                        else
                        {
                            (nestedRoutines.Pop() as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    // After a failure or a finished routine, the loop condition decides whether to
                    // go on with the parent routine or stop.
                    if (failure != null || !advanced)
                    {
                        continue;
                    }
                    // A nested enumerator is run by this loop and is never passed to Unity.
                    if (step is IEnumerator nested)
                    {
                        nestedRoutines.Push(nested);
                        continue;
                    }
                    // Only plain yield values such as waits or null reach Unity. The value is
                    // stored in current so Current can return it, and state is 1 while the sequence is
                    // suspended here.
                    current = step;
                    state = 1;
                    yield return step;
                    state = -1;
                }
                if (failure != null)
                {
                    // Failure marks the proof as not completed. When a fixture was created, its
                    // state and achievement stats are kept as JSON for inspection.
                    run.p.completed = false;
                    run.p.outcome = "diagnostic-error";
                    run.p.error = failure.ToString();
                    run.p.failureStateJson = ((run.fixture != null) ? JsonUtility.ToJson(run.fixture.State) : null);
                    run.p.failureStatsJson = ((run.fixture != null) ? JsonUtility.ToJson(run.fixture.State.achievementStats) : null);
                    Debug.Log($"PORT_EARNED_HUNT164_FAILED: {run.p.operation}; {run.p.error}");
                    // Each remaining routine is disposed in its own try, so an exception from one
                    // Dispose does not stop the others. Such exceptions are dropped.
                    while (nestedRoutines.Count > 0)
                    {
                        try
                        {
                            (nestedRoutines.Pop() as IDisposable)?.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // The fixture is taken out of combat before the drain, so it is not left in combat
                // while teardown proceeds.
                if (run.fixture != null && run.fixture.State.inCombat)
                {
                    run.fixture.ExitCombat();
                }
                // Frames are drained only when a result frame was recorded and either the run
                // failed or the bossResult modal is still open. Starting at realtime 100.0, null
                // yields go on until the clock reaches at least 105.0.
                if (run.resultFrame >= 0 && (failure != null || portApp.modalId == "bossResult"))
                {
                    drainDeadline = Time.realtimeSinceStartup + 5f;
                    while (Time.realtimeSinceStartup < drainDeadline)
                    {
                        current = null;
                        state = 2;
                        yield return null;
                        state = -1;
                    }
                }
                // This is recorded whether or not the drain ran. It is true only when the
                // bossResult modal is no longer open.
                run.p.coroutinesDrained = portApp.modalId != "bossResult";
                if (run.captures != null)
                {
                    // The value returned by Flush is yielded straight to Unity under marker 3 and
                    // is not pushed onto the nested stack.
                    current = run.captures.Flush();
                    state = 3;
                    yield return current;
                    state = -1;
                }
                // An exception anywhere in finalization is added to the error text. The final
                // frame wait and the proof write still happen afterwards.
                try
                {
                    if (run.captures != null)
                    {
                        // The three internal counters are read by name through Manual150Field
                        // while holding the lock on the capture object's "gate" field, so they are
                        // read together.
                        lock (Manual150Field(run.captures, "gate"))
                        {
                            run.p.captureReadbacks = (int)Manual150Field(run.captures, "readbacks");
                            run.p.captureWorkers = (int)Manual150Field(run.captures, "workers");
                            run.p.captureQueue = ((ICollection)Manual150Field(run.captures, "queue")).Count;
                        }
                        run.p.captureRequested = run.captures.Requested;
                        run.p.captureWritten = run.captures.Written;
                        run.p.captureError = run.captures.Error ?? "";
                        // Captures count as drained only when they report Finished and there are
                        // no readbacks, workers or queued items left.
                        run.p.capturesDrained = run.captures.Finished && run.p.captureReadbacks == 0 && run.p.captureWorkers == 0 && run.p.captureQueue == 0;
                        run.p.captureSucceeded = run.captures.Succeeded;
                        run.captures.Dispose();
                    }
                    else
                    {
                        run.p.capturesDrained = true;
                    }
                    foreach (Hunt164Frame frame in run.p.frames)
                    {
                        // Each frame is checked against the file actually on disk in the output
                        // directory.
                        string outputPath = Path.Combine(run.output, frame.file);
                        frame.exists = File.Exists(outputPath);
                        if (!frame.exists)
                        {
                            continue;
                        }
                        try
                        {
                            byte[] artifactBytes = File.ReadAllBytes(outputPath);
                            frame.bytes = artifactBytes.Length;
                            frame.sha256 = ProgressionSha256(outputPath);
                            string artifactError;
                            // Class159CompletePng checks the bytes against the frame's expected
                            // width and height. A frame counts as written only when that check
                            // passes.
                            frame.completedArtifact = Class159CompletePng(artifactBytes, frame.width, frame.height, out artifactError);
                            frame.validationError = artifactError;
                            frame.written = frame.completedArtifact;
                            // Writer confirmation needs the whole capture to have succeeded with
                            // written equal to requested. With 4 requested and 3 written, no frame
                            // is confirmed, even one whose PNG is complete.
                            frame.writerConfirmed = run.p.captureSucceeded && run.p.captureWritten == run.p.captureRequested && frame.completedArtifact;
                            if (!frame.completedArtifact)
                            {
                                // An artifact that fails the check is copied next to the frame as
                                // a .artifact.bin file for inspection.
                                frame.archiveFile = frame.file + ".artifact.bin";
                                try
                                {
                                    // CreateNew throws if the archive file already exists. That
                                    // error, like any write error, ends up in archiveError and
                                    // does not stop the loop.
                                    FileStream archive = new FileStream(Path.Combine(run.output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                                    try
                                    {
                                        archive.Write(artifactBytes, 0, artifactBytes.Length);
                                    }
                                    finally
                                    {
                                        archive?.Dispose();
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    frame.archiveError = ex2.ToString();
                                }
                            }
                        }
                        catch (Exception ex3)
                        {
                            // A read or digest error is stored on the frame and the loop moves on
                            // to the next frame.
                            frame.readError = ex3.ToString();
                        }
                    }
                    if (run.fixture != null)
                    {
                        // The fixture is disabled before its handlers are removed. The combat
                        // handlers are removed only when binding happened.
                        run.fixture.enabled = false;
                        if (run.bound)
                        {
                            run.fixture.CombatEvent -= portApp.HandleCombatEvent;
                            run.fixture.CombatEvent -= run.combat;
                            run.fixture.CreatureEvent -= run.creature;
                        }
                    }
                    if (run.legacy != null)
                    {
                        // The Changed handler is removed from the legacy service before that
                        // service is disposed.
                        run.legacy.Changed -= portApp.ChronicleChanged;
                    }
                    run.trail?.Dispose();
                    run.journal?.Dispose();
                    run.legacy?.Dispose();
                    if (run.fixture != null)
                    {
                        run.fixture.Notice -= run.notices;
                        run.fixture.Notice -= portApp.Notify;
                    }
                    // The log callback is removed only after the disposals above, so log entries
                    // raised during disposal still reach run.OnLog.
                    Application.logMessageReceived -= run.logger;
                    // Save failures and runtime exceptions are counted up to this point, so
                    // failures during teardown also mark the proof as not completed.
                    if (run.p.saveFailures > 0 || run.p.runtimeExceptions > 0)
                    {
                        run.p.completed = false;
                        run.p.error = "Native health failure through final disposal: " + run.p.lastNotice;
                        Debug.Log("PORT_EARNED_HUNT164_FAILED: " + run.p.error);
                    }
                    portApp.DisposeOnboarding81();
                    // The app stays disabled while the original game and services are put back.
                    // Its saved enabled flag is written back further down.
                    portApp.enabled = false;
                    portApp.game = run.original;
                    portApp.legacyJourney = savedLegacyJourney;
                    portApp.fieldJournal = savedFieldJournal;
                    portApp.excavation = savedExcavation;
                    portApp.fieldTrail = savedFieldTrail;
                    portApp.CloseModal();
                    portApp.ShowScreen(run.oldScreen);
                    // A notice that differs from the saved one was created during the run and is
                    // destroyed. Its GameObject is kept so that, after the next frame, Unity's
                    // null comparison shows whether the deferred Destroy took effect.
                    if (portApp.notice != savedNotice && portApp.notice != null)
                    {
                        discardedNoticeObject = portApp.notice.gameObject;
                        UnityEngine.Object.Destroy(portApp.notice.gameObject);
                    }
                    if (portApp.noticePanel != savedNoticePanel && portApp.noticePanel != null)
                    {
                        discardedNoticePanelObject = portApp.noticePanel.gameObject;
                        UnityEngine.Object.Destroy(portApp.noticePanel.gameObject);
                    }
                    portApp.notice = savedNotice;
                    portApp.noticePanel = savedNoticePanel;
                    if (portApp.notice != null)
                    {
                        portApp.notice.text = savedNoticeText;
                        portApp.notice.gameObject.SetActive(noticeWasActive);
                    }
                    if (portApp.noticePanel != null)
                    {
                        portApp.noticePanel.gameObject.SetActive(noticePanelWasActive);
                    }
                    portApp.resultRosterIdentity = savedRosterIdentity;
                    portApp.onboardingSource81 = savedOnboardingSource;
                    if (portApp.onboardingSource81 != null)
                    {
                        // The onboarding combat handler is attached again on the restored source.
                        portApp.onboardingSource81.CombatEvent += portApp.ObserveOnboardingCombat81;
                    }
                    portApp.onboardingState81 = savedOnboardingState;
                    portApp.onboardingBrisato81 = savedOnboardingBrisato;
                    portApp.onboardingCoach81 = savedOnboardingCoach;
                    portApp.onboardingCoachHeading81 = savedOnboardingCoachHeading;
                    portApp.onboardingCoachBody81 = savedOnboardingCoachBody;
                    portApp.onboardingCoachStatus81 = savedOnboardingCoachStatus;
                    portApp.onboardingSaveStatus81 = savedOnboardingSaveStatus;
                    portApp.onboardingCoachAction81 = savedOnboardingCoachAction;
                    // The list is refilled in place, so any holders of the same list instance see
                    // the restored buttons.
                    portApp.onboardingButtons81.Clear();
                    portApp.onboardingButtons81.AddRange(savedOnboardingButtons);
                    portApp.onboardingArrival81 = savedOnboardingArrival;
                    portApp.onboardingSessionDismissed81 = savedOnboardingSessionDismissed;
                    portApp.onboardingCoaching81 = savedOnboardingCoaching;
                    portApp.onboardingSkipFailed81 = savedOnboardingSkipFailed;
                    portApp.onboardingRetryPractice81 = savedOnboardingRetryPractice;
                    portApp.onboardingHunted81 = savedOnboardingHunted;
                    portApp.onboardingMoved81 = savedOnboardingMoved;
                    portApp.onboardingFired81 = savedOnboardingFired;
                    portApp.onboardingKilled81 = savedOnboardingKilled;
                    portApp.onboardingBossSeen81 = savedOnboardingBossSeen;
                    portApp.onboardingWon81 = savedOnboardingWon;
                    portApp.onboardingReturned81 = savedOnboardingReturned;
                    portApp.onboardingCombatOrigin81 = savedOnboardingCombatOrigin;
                    portApp.onboardingStartMoves81 = savedOnboardingStartMoves;
                    portApp.onboardingConsumedFrame81 = savedOnboardingConsumedFrame;
                    portApp.onboardingGoal81 = savedOnboardingGoal;
                    portApp.onboardingPage81 = savedOnboardingPage;
                    portApp.onboardingNextRefresh81 = savedOnboardingNextRefresh;
                    portApp.tutorialPractice132 = run.oldTutorial;
                    portApp.tutorialCard132 = run.oldTutorialCard;
                    portApp.tutorialCardPhase132 = savedTutorialCardPhase;
                    portApp.tutorialDialogue132 = savedTutorialDialogue;
                    portApp.tutorialPendingStart132 = savedTutorialPendingStart;
                    portApp.frostStatus126 = savedFrostStatus;
                    portApp.frostFocused126 = savedFrostFocused;
                    portApp.frostPaused126 = savedFrostPaused;
                    portApp.huntReportEntry124 = savedHuntReportEntry;
                    portApp.nextRefresh = savedNextRefresh;
                    portApp.noticeExpiry = savedNoticeExpiry;
                    portApp.lastLockedJournalNotice100 = savedLockedJournalNotice;
                    portApp.pendingNoticeTrail105 = savedPendingNoticeTrail;
                    portApp.pendingNoticeShown105 = savedPendingNoticeShown;
                    portApp.digTrailRetry105 = savedDigTrailRetry;
                    portApp.accessProfile81 = savedAccessProfile;
                    portApp.nextAccessRefresh81 = savedAccessRefresh;
                    // The dictionary is likewise refilled in place from the saved copy.
                    portApp.previousAccess81.Clear();
                    foreach (KeyValuePair<PortJourneyFeature, bool> pair in savedAccess)
                    {
                        portApp.previousAccess81[pair.Key] = pair.Value;
                    }
                    run.original.enabled = gameWasEnabled;
                    portApp.enabled = appWasEnabled;
                    portApp.isolatedPolicyInput = wasIsolatedPolicyInput;
                    if (portApp.desktopInput != null)
                    {
                        portApp.desktopInput.enabled = desktopInputWasEnabled;
                    }
                    if (run.module != null)
                    {
                        run.module.enabled = moduleWasEnabled;
                    }
                    if (run.ray != null)
                    {
                        run.ray.enabled = raycasterWasEnabled;
                    }
                    if (run.es != null)
                    {
                        run.es.enabled = eventSystemWasEnabled;
                        run.es.sendNavigationEvents = navigationWasSent;
                        // The event system gets its enabled flag, navigation setting and selection
                        // back, in that order.
                        run.es.SetSelectedGameObject(run.oldSelection);
                    }
                    if (run.holder != null)
                    {
                        // The holder is destroyed here, and the check after the final frame wait
                        // confirms it.
                        UnityEngine.Object.Destroy(run.holder);
                    }
                    // The casts to object make each == a reference comparison, bypassing any
                    // operator overloads such as the one on Unity objects. stateRestored needs the
                    // exact same game and state instances.
                    run.p.stateRestored = (object)portApp.game == (object)run.original && (object)run.original.State == (object)savedState;
                    // Comparing JSON catches changes inside the original state even when the
                    // reference is the same.
                    run.p.originalStateUnchanged = savedStateJson == JsonUtility.ToJson(run.original.State);
                    run.p.savePathRestored = run.original.SavePathOverride == savedSavePath;
                    run.p.servicesRestored = (object)portApp.legacyJourney == (object)savedLegacyJourney && (object)run.original.LegacyJourney == (object)savedLegacyJourney && (object)portApp.fieldJournal == (object)savedFieldJournal && (object)portApp.excavation == (object)savedExcavation && (object)portApp.fieldTrail == (object)savedFieldTrail;
                    run.p.screenRestored = portApp.currentScreen == run.oldScreen && portApp.overlay == null;
                    run.p.enabledRestored = run.original.enabled == gameWasEnabled && portApp.enabled == appWasEnabled;
                    bool inputRestored;
                    // Each input component is judged only if it exists. When there is an event
                    // system, its selection must also match.
                    if (portApp.isolatedPolicyInput == wasIsolatedPolicyInput && (portApp.desktopInput == null || portApp.desktopInput.enabled == desktopInputWasEnabled) && (run.module == null || run.module.enabled == moduleWasEnabled) && (run.ray == null || run.ray.enabled == raycasterWasEnabled))
                    {
                        if (run.es == null)
                        {
                            inputRestored = true;
                        }
                        else
                        {
                            inputRestored = run.es.enabled == eventSystemWasEnabled && run.es.sendNavigationEvents == navigationWasSent && run.es.currentSelectedGameObject == run.oldSelection;
                        }
                    }
                    else
                    {
                        inputRestored = false;
                    }
                    run.p.inputRestored = inputRestored;
                    // The access cache must have the same profile reference, the same refresh time
                    // and the same count, and every saved pair must pass MatchesLiveAccess.
                    run.p.accessCacheRestored = (object)portApp.accessProfile81 == (object)savedAccessProfile && portApp.nextAccessRefresh81 == savedAccessRefresh && portApp.previousAccess81.Count == savedAccess.Count && savedAccess.All(run.MatchesLiveAccess);
                    run.p.journalNoticeRestored = portApp.lastLockedJournalNotice100 == savedLockedJournalNotice;
                    run.p.pendingNoticeCacheRestored = (object)portApp.pendingNoticeTrail105 == (object)savedPendingNoticeTrail && portApp.pendingNoticeShown105 == savedPendingNoticeShown && (object)portApp.digTrailRetry105 == (object)savedDigTrailRetry;
                    // Besides every saved onboarding field, this also requires onboardingLease81
                    // to be null after restore.
                    run.p.onboardingRestored = (object)portApp.onboardingSource81 == (object)savedOnboardingSource && (object)portApp.onboardingState81 == (object)savedOnboardingState && (object)portApp.onboardingBrisato81 == (object)savedOnboardingBrisato && (object)portApp.onboardingCoach81 == (object)savedOnboardingCoach && (object)portApp.onboardingCoachHeading81 == (object)savedOnboardingCoachHeading && (object)portApp.onboardingCoachBody81 == (object)savedOnboardingCoachBody && (object)portApp.onboardingCoachStatus81 == (object)savedOnboardingCoachStatus && (object)portApp.onboardingSaveStatus81 == (object)savedOnboardingSaveStatus && (object)portApp.onboardingCoachAction81 == (object)savedOnboardingCoachAction && portApp.onboardingButtons81.SequenceEqual(savedOnboardingButtons) && portApp.onboardingLease81 == null && portApp.onboardingArrival81 == savedOnboardingArrival && portApp.onboardingSessionDismissed81 == savedOnboardingSessionDismissed && portApp.onboardingCoaching81 == savedOnboardingCoaching && portApp.onboardingSkipFailed81 == savedOnboardingSkipFailed && portApp.onboardingRetryPractice81 == savedOnboardingRetryPractice && portApp.onboardingHunted81 == savedOnboardingHunted && portApp.onboardingMoved81 == savedOnboardingMoved && portApp.onboardingFired81 == savedOnboardingFired && portApp.onboardingKilled81 == savedOnboardingKilled && portApp.onboardingBossSeen81 == savedOnboardingBossSeen && portApp.onboardingWon81 == savedOnboardingWon && portApp.onboardingReturned81 == savedOnboardingReturned && portApp.onboardingCombatOrigin81 == savedOnboardingCombatOrigin && portApp.onboardingStartMoves81 == savedOnboardingStartMoves && portApp.onboardingConsumedFrame81 == savedOnboardingConsumedFrame && portApp.onboardingGoal81 == savedOnboardingGoal && portApp.onboardingPage81 == savedOnboardingPage && portApp.onboardingNextRefresh81 == savedOnboardingNextRefresh;
                    run.p.tutorialStateRestored = (object)portApp.tutorialPractice132 == (object)run.oldTutorial && (object)portApp.tutorialCard132 == (object)run.oldTutorialCard && object.Equals(portApp.tutorialCardPhase132, savedTutorialCardPhase) && object.Equals(portApp.tutorialDialogue132, savedTutorialDialogue) && object.Equals(portApp.tutorialPendingStart132, savedTutorialPendingStart);
                    // The startup profile counts as unused only when its file is absent and no
                    // file in the output starts with its name. For "start.json", a file named
                    // "start.json.tmp" would fail this check.
                    run.p.startupUnused = !File.Exists(run.p.startupProfile) && !Directory.GetFiles(run.output, Path.GetFileName(run.p.startupProfile) + "*").Any();
                    run.p.frostStateRestored = (object)portApp.frostStatus126 == (object)savedFrostStatus && portApp.frostFocused126 == savedFrostFocused && portApp.frostPaused126 == savedFrostPaused;
                    PortHuntReport124 savedReport;
                    bool nativeReady = run.original.TryGetLastHuntReport124(out savedReport);
                    // The hunt report is fetched again. Its presence and reference must both match
                    // the snapshot.
                    run.p.reportStateRestored = (object)portApp.huntReportEntry124 == (object)savedHuntReportEntry && nativeReady == hadSavedHuntReport && (object)savedReport == (object)savedHuntReport;
                    run.CheckNormalGuards(true);
                    // Whether existing saves are unchanged is taken from the normal-guards check
                    // just run.
                    run.p.existingSavesUnchanged = run.p.normalGuardsUnchanged;
                    bool sourceUnchanged;
                    // The sources count as unchanged only when exactly six were recorded, each
                    // still exists with the same ProgressionSha256 value, and the manifest exists
                    // with its recorded value.
                    if (run.p.sources.Count == 6 && run.p.sources.All((Hunt164Input f) => File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256) && File.Exists(run.p.sourceManifest))
                    {
                        sourceUnchanged = ProgressionSha256(run.p.sourceManifest) == run.p.sourceManifestSha256;
                    }
                    else
                    {
                        sourceUnchanged = false;
                    }
                    run.p.sourceUnchanged = sourceUnchanged;
                    // Restoration succeeds only when every individual check passes, including the
                    // drain and the unused startup profile.
                    run.p.restored = run.p.sourceUnchanged && run.p.frostStateRestored && run.p.reportStateRestored && run.p.existingSavesUnchanged && run.p.stateRestored && run.p.originalStateUnchanged && run.p.savePathRestored && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored && run.p.inputRestored && run.p.accessCacheRestored && run.p.journalNoticeRestored && run.p.pendingNoticeCacheRestored && run.p.onboardingRestored && run.p.tutorialStateRestored && run.p.coroutinesDrained && run.p.startupUnused;
                }
                catch (Exception ex4)
                {
                    run.p.completed = false;
                    // The finalization exception is added after any earlier run error, so both are
                    // kept.
                    run.p.error = run.p.error + "\nFinalization:" + ex4;
                    Debug.Log("PORT_EARNED_HUNT164_FAILED: " + ex4);
                }
                // One more frame lets Unity carry out the deferred Destroy calls before
                // objectsDestroyed is computed.
                current = null;
                state = 4;
                yield return null;
                state = -1;
                // A destroyed Unity object compares equal to null, so all three are null when
                // nothing was destroyed or when every destruction has completed.
                run.p.objectsDestroyed = run.holder == null && discardedNoticeObject == null && discardedNoticePanelObject == null;
                run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
                // The routine is ready to close only when it is restored, the objects are gone and
                // the captures are drained.
                run.p.readyForClose = run.p.restored && run.p.objectsDestroyed && run.p.capturesDrained;
                // The profile's digest and contents are recorded only when the profile file
                // exists.
                run.p.profileSha256 = (File.Exists(run.p.profile) ? ProgressionSha256(run.p.profile) : null);
                if (File.Exists(run.p.profile))
                {
                    run.p.diskStateJson = File.ReadAllText(run.p.profile);
                }
                Hunt164Proof finalProof = run.p;
                bool completed;
                // Completion keeps any earlier false, since p.completed is part of the condition.
                // It also needs readiness, capture success, every frame complete and confirmed,
                // and zero save failures and runtime exceptions. An empty frame list passes the
                // per-frame part.
                if (run.p.completed && run.p.readyForClose && run.p.captureSucceeded && run.p.frames.All((Hunt164Frame f) => f.completedArtifact && f.writerConfirmed) && run.p.saveFailures == 0)
                {
                    completed = run.p.runtimeExceptions == 0;
                }
                else
                {
                    completed = false;
                }
                finalProof.completed = completed;
                // The output directory is listed before the proof is written, and files rejected
                // by IsNotProofFile are left out of ownedFiles.
                string[] directoryFiles = Directory.GetFiles(run.output);
                foreach (string value in directoryFiles.Where(run.IsNotProofFile))
                {
                    // Each kept file is recorded with its ProgressionSha256 value and byte length.
                    Manual150File ownedFile = new Manual150File();
                    ownedFile.path = value;
                    ownedFile.sha256 = ProgressionSha256(value);
                    ownedFile.bytes = new FileInfo(value).Length;
                    run.p.ownedFiles.Add(ownedFile);
                }
                // A generic message is used when the proof failed without any recorded error.
                if (!run.p.completed && string.IsNullOrEmpty(run.p.error))
                {
                    run.p.error = "Final integrity/capture gate failed.";
                }
                // The proof is written last, after every field is final, as pretty-printed JSON.
                File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, prettyPrint: true));
                Debug.Log("PORT_EARNED_HUNT164_RESTORED: " + run.p.restored);
                Debug.Log("PORT_EARNED_HUNT164_READY: " + run.p.readyForClose);
                // The OK or FAILED line reports the final completed value. The two lines before it
                // report restoration and readiness.
                Debug.Log((run.p.completed ? "PORT_EARNED_HUNT164_OK: earned163 one bounded hunt/no transactions/reload" : ("PORT_EARNED_HUNT164_FAILED: " + run.p.error)));
            }
        }
    }
}
