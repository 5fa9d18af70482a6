/*
 * Drives a Unity coroutine by hand, moving through states 0 to 4. It first snapshots a large part
 * of PortApp and the event system into routine fields and the session object. Then it runs
 * session.RunBody through a stack of nested enumerators, restores every snapshot, and compares
 * each restored value with its saved copy. It also checks captured PNG frames and the files on
 * disk. Results go into the Reward178Proof held in session.p, which is written as JSON to
 * first-reward178-proof.json in the output directory. The restore must finish before state 4,
 * which then checks destroyed objects and writes the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        sealed partial class FirstReward178ProbeRoutine : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each call resumes from the saved state. Every case first sets state to -1, so if an
            /// exception leaves this method, later calls hit default and return false. After the
            /// switch, num decides which phases run. A value of 0 or 1 runs the body and then
            /// teardown. A value of 2 only waits for a modal to close. A value of 3 skips straight
            /// to the finalization block. Case 4 writes the proof and ends the routine.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // num keeps the entry state for the phase checks after the switch, and it is
                // changed to 2 when a drain wait is needed.
                int num = this.state;
                PortApp portApp = this.app;
                switch(num)
                {
                case 0:
                {
                    this.state = -1;
                    // A fresh session per run holds the proof record, the services and UI handles
                    // the body creates, and the handlers it subscribes.
                    this.session = new PortApp.FirstReward178Session();
                    this.session.app = this.app;
                    this.session.output = System.IO.Path.GetFullPath(directory);
                    this.proofPath = System.IO.Path.Combine(this.session.output, "first-reward178-proof.json");
                    // The resolved output directory must equal the app's rewardOutput178 path, and
                    // the proof file must not exist yet. A run should not reuse an output that
                    // already holds a proof.
                    PortApp.Reward178Require(this.session.output == portApp.rewardOutput178 && !System.IO.File.Exists(this.proofPath), "early owned fresh output/proof");
                    Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    string[] commandLineArgs = System.Environment.GetCommandLineArgs();
                    // The log path is the argument that follows "-logFile". With args [game.exe,
                    // -logFile, run.log], the index is 1 and 1 + 1 < 3, so run.log is resolved to
                    // a full path. If the flag is absent or is the last argument, logFile becomes
                    // an empty string.
                    int logFileIndex = System.Array.IndexOf(commandLineArgs, "-logFile");
                    // The null-conditional store paths become null when displayStore119 or
                    // languageStore142 is not set. They are checked again at the end for files
                    // that should not exist.
                    this.session.p = new PortApp.Reward178Proof {
                        pid = currentProcess.Id,
                        processStartUtcTicks = currentProcess.StartTime.ToUniversalTime().Ticks,
                        exe = currentProcess.MainModule.FileName,
                        commandLine = System.Environment.CommandLine,
                        logFile = logFileIndex >= 0 && logFileIndex + 1 < commandLineArgs.Length ? System.IO.Path.GetFullPath(commandLineArgs[logFileIndex + 1]) : "",
                        output = this.session.output,
                        profile = System.IO.Path.Combine(this.session.output, "reward178-" + System.Guid.NewGuid().ToString("N") + ".profile.json"),
                        startupProfile = portApp.rewardStartup178,
                        width = UnityEngine.Screen.width,
                        height = UnityEngine.Screen.height,
                        settingsPath = portApp.displayStore119?.Path,
                        displayPath = portApp.displayStore119?.Path,
                        languagePath = portApp.languageStore142?.Path
                    };
                    // The executable hash is recorded along with pid and process start ticks, so
                    // the proof ties itself to one running process.
                    this.session.p.exeSha256 = PortApp.ProgressionSha256(this.session.p.exe);
                    this.session.p.initialLanguage = PortLocalization142.Language;
                    this.session.p.initialStoreLanguage = portApp.languageStore142?.Language;
                    // This path is resolved four levels above Application.dataPath, into Logs.
                    this.session.p.normalGuardsPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(UnityEngine.Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                    this.session.started = UnityEngine.Time.realtimeSinceStartup;
                    // The notice snapshot keeps the object references, the text and both active
                    // flags. For a PortLocalizedText142 it keeps Source142 instead of the
                    // displayed text. Restore writes this value back into notice.text.
                    this.oldNotice = portApp.notice;
                    this.oldNoticePanel = portApp.noticePanel;
                    this.oldNoticeText = portApp.notice is PortLocalizedText142 localized ? localized.Source142 : portApp.notice != null ? portApp.notice.text : null;
                    this.oldNoticeActive = portApp.notice != null && portApp.notice.gameObject.activeSelf;
                    this.oldNoticePanelActive = portApp.noticePanel != null && portApp.noticePanel.gameObject.activeSelf;
                    this.createdNotice = null;
                    this.createdNoticePanel = null;
                    // The original game object and its State reference are kept. The end check
                    // needs the same instances back, not just equal values.
                    this.session.original = portApp.game;
                    this.oldState = this.session.original.State;
                    // The JSON copy of the state lets the end check catch changes made inside the
                    // State object, which a reference check alone would miss.
                    this.oldStateJson = UnityEngine.JsonUtility.ToJson(this.oldState);
                    this.oldSavePath = this.session.original.SavePathOverride;
                    this.session.oldScreen = portApp.currentScreen;
                    this.oldResultRosterIdentity = portApp.resultRosterIdentity;
                    this.oldLegacyJourney = portApp.legacyJourney;
                    this.oldFieldJournal = portApp.fieldJournal;
                    this.oldExcavation = portApp.excavation;
                    this.oldFieldTrail = portApp.fieldTrail;
                    this.oldGameEnabled = this.session.original.enabled;
                    this.oldAppEnabled = portApp.enabled;
                    this.oldIsolatedPolicyInput = portApp.isolatedPolicyInput;
                    this.oldDesktopInputEnabled = portApp.desktopInput != null && portApp.desktopInput.enabled;
                    this.oldLockedJournalNotice = portApp.lastLockedJournalNotice100;
                    this.oldPendingNoticeTrail = portApp.pendingNoticeTrail105;
                    this.oldPendingNoticeShown = portApp.pendingNoticeShown105;
                    this.oldDigTrailRetry = portApp.digTrailRetry105;
                    this.oldAccessProfile = portApp.accessProfile81;
                    this.oldNextAccessRefresh = portApp.nextAccessRefresh81;
                    // previousAccess81 is copied into a new dictionary. Later changes to the live
                    // dictionary therefore do not alter the snapshot it is restored from.
                    this.oldPreviousAccess = new Dictionary<PortJourneyFeature, bool>(portApp.previousAccess81);
                    this.oldOnboardingSource = portApp.onboardingSource81;
                    this.oldOnboardingState = portApp.onboardingState81;
                    this.oldOnboardingBrisato = portApp.onboardingBrisato81;
                    this.oldOnboardingCoach = portApp.onboardingCoach81;
                    this.oldOnboardingCoachHeading = portApp.onboardingCoachHeading81;
                    this.oldOnboardingCoachBody = portApp.onboardingCoachBody81;
                    this.oldOnboardingCoachStatus = portApp.onboardingCoachStatus81;
                    this.oldOnboardingSaveStatus = portApp.onboardingSaveStatus81;
                    this.oldOnboardingCoachAction = portApp.onboardingCoachAction81;
                    // ToList copies the button list. The live list is later cleared and refilled
                    // in place from this copy.
                    this.oldOnboardingButtons = portApp.onboardingButtons81.ToList();
                    this.oldOnboardingArrival = portApp.onboardingArrival81;
                    this.oldOnboardingSessionDismissed = portApp.onboardingSessionDismissed81;
                    this.oldOnboardingCoaching = portApp.onboardingCoaching81;
                    this.oldOnboardingSkipFailed = portApp.onboardingSkipFailed81;
                    this.oldOnboardingRetryPractice = portApp.onboardingRetryPractice81;
                    this.oldOnboardingHunted = portApp.onboardingHunted81;
                    this.oldOnboardingMoved = portApp.onboardingMoved81;
                    this.oldOnboardingFired = portApp.onboardingFired81;
                    this.oldOnboardingKilled = portApp.onboardingKilled81;
                    this.oldOnboardingBossSeen = portApp.onboardingBossSeen81;
                    this.oldOnboardingWon = portApp.onboardingWon81;
                    this.oldOnboardingReturned = portApp.onboardingReturned81;
                    this.oldOnboardingCombatOrigin = portApp.onboardingCombatOrigin81;
                    this.oldOnboardingStartMoves = portApp.onboardingStartMoves81;
                    this.oldOnboardingConsumedFrame = portApp.onboardingConsumedFrame81;
                    this.oldOnboardingGoal = portApp.onboardingGoal81;
                    this.oldOnboardingPage = portApp.onboardingPage81;
                    this.oldOnboardingNextRefresh = portApp.onboardingNextRefresh81;
                    this.session.oldTutorial = portApp.tutorialPractice132;
                    this.session.oldTutorialCard = portApp.tutorialCard132;
                    this.oldTutorialCardPhase = portApp.tutorialCardPhase132;
                    this.oldTutorialDialogue = portApp.tutorialDialogue132;
                    this.oldTutorialPendingStart = portApp.tutorialPendingStart132;
                    // The event system, its StandaloneInputModule and the canvas GraphicRaycaster
                    // are captured, and each enabled flag falls back to false when its object is
                    // missing. Restore and the inputRestored check both skip the missing ones.
                    this.session.es = UnityEngine.EventSystems.EventSystem.current;
                    this.session.module = this.session.es != null ? this.session.es.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>() : null;
                    // portApp.canvas is read here without a null check, so the canvas must exist
                    // before the routine starts.
                    this.session.ray = portApp.canvas.GetComponent<GraphicRaycaster>();
                    this.oldEventSystemEnabled = this.session.es != null && this.session.es.enabled;
                    this.oldModuleEnabled = this.session.module != null && this.session.module.enabled;
                    this.oldRaycasterEnabled = this.session.ray != null && this.session.ray.enabled;
                    this.oldSendNavigationEvents = this.session.es != null && this.session.es.sendNavigationEvents;
                    this.session.oldSelection = this.session.es != null ? this.session.es.currentSelectedGameObject : null;
                    // These session handles start as null. Teardown checks each one for null and
                    // touches only the ones the body actually created.
                    this.session.holder = null;
                    this.session.fixture = null;
                    this.session.legacy = null;
                    this.session.journal = null;
                    this.session.dig = null;
                    this.session.trail = null;
                    this.session.captures = null;
                    // failure holds the first exception raised by any nested step. The loop below
                    // and the teardown branch both read it.
                    this.failure = null;
                    this.session.bound = false;
                    // A resultFrame of -1 means no result frame was recorded. The drain wait later
                    // runs only once it is 0 or more.
                    this.resultFrame = -1;
                    this.oldFrostStatus = portApp.frostStatus126;
                    this.oldFrostFocused = portApp.frostFocused126;
                    this.oldFrostPaused = portApp.frostPaused126;
                    this.oldHuntReportEntry = portApp.huntReportEntry124;
                    // TryGetLastHuntReport124 saves both the found flag and the report object, so
                    // the end check can compare both by reference.
                    this.oldHasHuntReport = this.session.original.TryGetLastHuntReport124(out this.oldHuntReport);
                    this.oldNextRefresh = portApp.nextRefresh;
                    this.oldNoticeExpiry = portApp.noticeExpiry;
                    // ownedHintPanels collects hint objects made during the run. The current
                    // Achievements child and achievementsCount form the baseline for the hint view
                    // check in state 4.
                    this.session.ownedHintPanels = new List<UnityEngine.Object>();
                    this.session.oldHintPanel = portApp.screenRoot.Find("Achievements");
                    this.session.oldAchievementCount = portApp.achievementsCount;
                    // The notice, combat and log handlers are stored on the session, so teardown
                    // can remove these same delegates from the fixture events and
                    // Application.logMessageReceived.
                    this.session.notices = new System.Action<string>(this.session.HandleNotice);
                    this.session.combat = new System.Action<string>(this.session.HandleCombat);
                    this.session.logger = new Application.LogCallback(this.session.HandleLog);
                    this.nestedRoutines = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
                    // The stack starts with RunBody alone. Any enumerator it yields is pushed on
                    // top and driven inside this method.
                    this.nestedRoutines.Push(this.session.RunBody());
                    // With num still 0, execution falls through to the body loop in this same
                    // call, so the first step runs on the first MoveNext.
                    break;
                }
                // State 1 resumes the body after a value was yielded to the scheduler.
                case 1:
                    this.state = -1;
                    break;
                // State 2 re-enters the drain wait and skips the body loop, because num is 2.
                case 2:
                    this.state = -1;
                    break;
                // State 3 follows the capture flush yield. It skips the loop, the wait and the
                // flush, and goes straight to finalization.
                case 3:
                    this.state = -1;
                    break;
                // State 4 runs one frame after teardown. Objects passed to Destroy are gone by
                // then, so the Unity null checks below show whether destruction happened.
                case 4:
                    this.state = -1;
                    this.session.p.objectsDestroyed = this.session.holder == null && this.createdNotice == null && this.createdNoticePanel == null;
                    this.session.p.wallSeconds = UnityEngine.Time.realtimeSinceStartup - this.session.started;
                    this.session.p.hintPanelsTracked = this.session.ownedHintPanels.Count;
                    // Unity reports a destroyed object as equal to null. All on an empty list is
                    // true, so a run that tracked no hint panels passes.
                    this.session.p.hintObjectsDestroyed = this.session.ownedHintPanels.All(v => v == null);
                    this.session.p.hintViewRestored = portApp.screenRoot.Find("Achievements") == this.session.oldHintPanel
                        && portApp.achievementsCount == this.session.oldAchievementCount && this.session.p.hintObjectsDestroyed;
                    // Using &= means the hint view check can only lower the restored flag set
                    // during teardown, never raise it.
                    this.session.p.restored &= this.session.p.hintViewRestored;
                    this.session.p.readyForClose = this.session.p.restored && this.session.p.objectsDestroyed && this.session.p.capturesDrained;
                    // If the profile file was never written, its hash stays null and diskStateJson
                    // keeps whatever value it had.
                    this.session.p.profileSha256 = System.IO.File.Exists(this.session.p.profile) ? PortApp.ProgressionSha256(this.session.p.profile) : null;
                    if (System.IO.File.Exists(this.session.p.profile))
                    {
                        this.session.p.diskStateJson = File.ReadAllText(this.session.p.profile);
                    }
                    // zeroCombat is true only when no combat events or native starts, exits,
                    // deaths or victories were counted.
                    this.session.p.zeroCombat = this.session.p.combatEvents == 0 && this.session.p.nativeStarts == 0 && this.session.p.nativeExits == 0
                        && this.session.p.nativeDeaths == 0 && this.session.p.nativeVictories == 0;
                    // completed also uses &=, so it stays true only if the body already set it
                    // true. The run must also take under 120 seconds of real time and meet every
                    // other gate. An empty frames list passes the All check.
                    this.session.p.completed &= this.session.p.wallSeconds < 120f && this.session.p.zeroCombat && this.session.p.readyForClose && this.session.p.captureSucceeded
                        && this.session.p.frames.All(f => f.completedArtifact && f.writerConfirmed) && this.session.p.saveFailures == 0 && this.session.p.runtimeExceptions == 0;
                    // The listing leaves out the proof file itself and names ending in ".json."
                    // followed by 32 hex digits and ".tmp". Every other file in the output is
                    // recorded with its hash and size.
                    foreach (string file in Directory.GetFiles(this.session.output).Where(path =>
                        !path.EndsWith("first-reward178-proof.json", StringComparison.OrdinalIgnoreCase) &&
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            Path.GetFileName(path),
                            @"\.json\.[0-9a-f]{32}\.tmp$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                    {
                        this.session.p.ownedFiles.Add(new PortApp.Manual150File { path = file, sha256 = PortApp.ProgressionSha256(file), bytes = new FileInfo(file).Length });
                    }
                    // The generic message is used only when no earlier step recorded an error, so
                    // a more specific error is kept.
                    if (!this.session.p.completed && string.IsNullOrEmpty(this.session.p.error))
                    {
                        this.session.p.error = "Final integrity/capture gate failed.";
                    }

                    // The proof is written last, after all flags are set, and pretty-printed.
                    // Readers of the file therefore see the final verdict.
                    File.WriteAllText(this.proofPath, UnityEngine.JsonUtility.ToJson(this.session.p, true));
                    Debug.Log("PORT_FIRST_REWARD178_RESTORED: " + this.session.p.restored);
                    Debug.Log("PORT_FIRST_REWARD178_READY: " + this.session.p.readyForClose);
                    Debug.Log(this.session.p.completed ? "PORT_FIRST_REWARD178_OK: earned176 first reward/read-only hint/one UI claim/private five reload" : "PORT_FIRST_REWARD178_FAILED: " + this.session.p.error);
                    // Returning false ends the coroutine. Any later call lands in default and also
                    // returns false.
                    return false;
                default:
                    return false;
                }
                // Only entries 0 and 1 drive the body. Entries 2 and 3 must not step it again.
                if(num <= 1)
                {
                    // The stack acts as a trampoline. A step that yields an IEnumerator is pushed
                    // and run in place, while any other yielded value goes back to the scheduler.
                    // The loop stops when the stack empties or a failure is recorded.
                    while(this.nestedRoutines.Count > 0 && this.failure == null)
                    {
                        object current = null;
                        bool moveNext = false;
                        // A finished enumerator is popped and disposed here, so the stack only
                        // holds live steps. The first exception stops the loop and is kept in failure
                        // for the report.
                        try { moveNext = this.nestedRoutines.Peek().MoveNext(); if (moveNext) { current = this.nestedRoutines.Peek().Current; } else { (this.nestedRoutines.Pop() as System.IDisposable)?.Dispose(); } }
                        catch(System.Exception ex) { this.failure = ex; }
                        // After an exception the loop stops, and the rest of the stack stays in
                        // place for the failure branch to dispose.
                        if(this.failure != null) break;
                        // A popped finished enumerator hands control back to its parent on the
                        // next pass.
                        if(!moveNext) continue;
                        // Yielding a nested IEnumerator costs no frame. It is pushed and stepped
                        // at once.
                        if(current is System.Collections.IEnumerator nested) { this.nestedRoutines.Push(nested); continue; }
                        // Values that are not enumerators, including null, are returned to the
                        // scheduler. State 1 resumes the top of the stack on the next call.
                        this.current = current;
                        this.state = 1;
                        return true;
                    }
                    // The failure branch marks the run as a diagnostic error and keeps the full
                    // exception text and operation name. When a fixture exists it also saves its
                    // state and achievement stats as JSON.
                    if(this.failure != null)
                    {
                        this.session.p.completed = false;
                        this.session.p.outcome = "diagnostic-error";
                        this.session.p.error = this.failure.ToString();
                        this.session.p.failureStateJson = this.session.fixture != null ? UnityEngine.JsonUtility.ToJson(this.session.fixture.State) : null;
                        this.session.p.failureStatsJson = this.session.fixture != null ? UnityEngine.JsonUtility.ToJson(this.session.fixture.State.achievementStats) : null;
                        Debug.Log("PORT_FIRST_REWARD178_FAILED: " + this.session.p.operation + "; " + this.session.p.error);
                        // Remaining enumerators are popped and disposed one by one. A dispose
                        // exception is swallowed so the rest are still disposed and teardown goes
                        // on.
                        while(this.nestedRoutines.Count > 0)
                        {
                            try { (this.nestedRoutines.Pop() as System.IDisposable)?.Dispose(); }
                            catch(System.Exception) { }
                        }
                    }
                    // The starting language is restored on both the success and failure paths. A
                    // failure here lowers completed and appends to error but does not stop
                    // teardown.
                    try { PortLocalization142.Select(this.session.p.initialLanguage); }
                    catch(System.Exception ex) { this.session.p.error += "\nLanguage restore:" + ex; this.session.p.completed = false; }
                    // A fixture still in combat is made to exit before the drain wait and the
                    // disposal.
                    if(this.session.fixture != null && this.session.fixture.State.inCombat)
                    {
                        this.session.fixture.ExitCombat();
                    }
                    // The wait only happens when resultFrame was set (it starts at -1) and either the run
                    // failed or a boss result modal is open. The cap is five seconds of real time,
                    // so a modal that never closes cannot stall the restore forever.
                    if(this.resultFrame >= 0 && (this.failure != null || portApp.modalId == "bossResult"))
                    {
                        // Setting num to 2 makes the check below yield until this deadline. For
                        // example, from t = 10 the deadline is 15, so a resume at 14.9 yields
                        // again and one at 15.0 goes on.
                        this.drainDeadline = UnityEngine.Time.realtimeSinceStartup + 5f;
                        num = 2;
                    }
                }
                // Each state 2 resume compares real time with the deadline. Once it passes, or if
                // no wait was started, execution goes on to the flush.
                if(num == 2 && UnityEngine.Time.realtimeSinceStartup < this.drainDeadline)
                {
                    this.current = null;
                    this.state = 2;
                    return true;
                }
                // Entry 3 skips this block, so the flush is requested only once.
                if(num <= 2)
                {
                    // The drain counts as done only if the bossResult modal is no longer open,
                    // whether the wait ended early or timed out.
                    this.session.p.coroutinesDrained = portApp.modalId != "bossResult";
                    if(this.session.captures != null)
                    {
                        // The value returned by Flush is yielded as current, and state 3 resumes
                        // once the scheduler comes back.
                        this.current = this.session.captures.Flush();
                        this.state = 3;
                        return true;
                    }
                }
                // All finalization runs in one try. An exception here marks the run failed and
                // logs it, but the routine still moves to state 4 and writes the proof.
                try
                {
                    if(this.session.captures != null)
                    {
                        // The readback, worker and queue counts are read by field name while the
                        // object stored in the capture session's gate field is locked, so all
                        // three are taken under that lock.
                        lock(PortApp.Manual150Field(this.session.captures, "gate"))
                        {
                            this.session.p.captureReadbacks = (int)PortApp.Manual150Field(this.session.captures, "readbacks");
                            this.session.p.captureWorkers = (int)PortApp.Manual150Field(this.session.captures, "workers");
                            this.session.p.captureQueue = ((System.Collections.ICollection)PortApp.Manual150Field(this.session.captures, "queue")).Count;
                        }
                        this.session.p.captureRequested = this.session.captures.Requested;
                        this.session.p.captureWritten = this.session.captures.Written;
                        this.session.p.captureError = this.session.captures.Error ?? "";
                        // Captures count as drained only when the session reports Finished and all
                        // three counts are zero.
                        this.session.p.capturesDrained = this.session.captures.Finished && this.session.p.captureReadbacks == 0 && this.session.p.captureWorkers == 0 && this.session.p.captureQueue == 0;
                        this.session.p.captureSucceeded = this.session.captures.Succeeded;
                        // The capture session is disposed only after its counters and results have
                        // been copied into the proof.
                        this.session.captures.Dispose();
                    }
                    else
                    {
                        // A run with no capture session has nothing to drain, so this counts as
                        // drained.
                        this.session.p.capturesDrained = true;
                    }
                    // Each recorded frame is checked on disk: existence, size, hash and PNG
                    // validity against its own width and height.
                    foreach(PortApp.Reward178Frame frame in this.session.p.frames)
                    {
                        string path = System.IO.Path.Combine(this.session.output, frame.file);
                        frame.exists = System.IO.File.Exists(path);
                        if(frame.exists)
                        {
                            try
                            {
                                byte[] bytes = System.IO.File.ReadAllBytes(path);
                                frame.bytes = bytes.Length;
                                frame.sha256 = PortApp.ProgressionSha256(path);
                                string error;
                                frame.completedArtifact = PortApp.Class159CompletePng(bytes, frame.width, frame.height, out error);
                                frame.validationError = error;
                                frame.written = frame.completedArtifact;
                                // writerConfirmed also requires the writer to report success and
                                // the written count to equal the requested count, so one bad frame
                                // check is not enough to pass.
                                frame.writerConfirmed = this.session.p.captureSucceeded && this.session.p.captureWritten == this.session.p.captureRequested && frame.completedArtifact;
                                if (!frame.completedArtifact)
                                {
                                    // A file that fails validation is copied to file +
                                    // ".artifact.bin". CreateNew never overwrites an existing
                                    // copy, and any error, including a name clash, goes into
                                    // archiveError.
                                    frame.archiveFile = frame.file + ".artifact.bin";
                                    try
                                    {
                                        using (var archive = new System.IO.FileStream(System.IO.Path.Combine(this.session.output, frame.archiveFile), System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                                        {
                                            archive.Write(bytes, 0, bytes.Length);
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        frame.archiveError = ex.ToString();
                                    }
                                }
                            }
                            catch(System.Exception ex) { frame.readError = ex.ToString(); }
                        }
                    }
                    // The fixture is disabled. Its combat handlers are removed only when
                    // session.bound says they were attached.
                    if(this.session.fixture != null)
                    {
                        this.session.fixture.enabled = false;
                        if(this.session.bound) { this.session.fixture.CombatEvent -= portApp.HandleCombatEvent; this.session.fixture.CombatEvent -= this.session.combat; }
                    }
                    // The Changed handler is removed before the legacy service is disposed, and
                    // the trail, journal and legacy services are disposed in that order.
                    if(this.session.legacy != null) { this.session.legacy.Changed -= portApp.ChronicleChanged; }
                    this.session.trail?.Dispose(); this.session.journal?.Dispose(); this.session.legacy?.Dispose();
                    if(this.session.fixture != null) { this.session.fixture.Notice -= this.session.notices; this.session.fixture.Notice -= portApp.Notify; }
                    Application.logMessageReceived -= this.session.logger;
                    // A save failure or runtime exception counted at any time up to disposal fails
                    // the run, even if the body finished.
                    if(this.session.p.saveFailures > 0 || this.session.p.runtimeExceptions > 0)
                    {
                        this.session.p.completed = false;
                        this.session.p.error = "Native health failure through final disposal: " + this.session.p.lastNotice;
                        Debug.Log("PORT_FIRST_REWARD178_FAILED: " + this.session.p.error);
                    }
                    // The app stays disabled while its fields are put back. Its saved enabled flag
                    // is restored further down.
                    portApp.DisposeOnboarding81();
                    portApp.enabled = false;
                    portApp.game = this.session.original; portApp.legacyJourney = this.oldLegacyJourney; portApp.fieldJournal = this.oldFieldJournal; portApp.excavation = this.oldExcavation; portApp.fieldTrail = this.oldFieldTrail;
                    portApp.CloseModal();
                    // The modal is closed and the saved screen shown before the notice objects are
                    // compared, since showing a screen may touch the notice.
                    portApp.ShowScreen(this.session.oldScreen);
                    // A notice object that differs from the saved one was created during the run
                    // and is destroyed. Its GameObject is kept in createdNotice, and because Unity destroys
                    // objects at the end of the frame, the later null check shows whether
                    // destruction happened.
                    if(portApp.notice != null && portApp.notice != this.oldNotice)
                    {
                        this.createdNotice = portApp.notice.gameObject;
                        UnityEngine.Object.Destroy(portApp.notice.gameObject);
                    }
                    if(portApp.noticePanel != null && portApp.noticePanel != this.oldNoticePanel)
                    {
                        this.createdNoticePanel = portApp.noticePanel.gameObject;
                        UnityEngine.Object.Destroy(portApp.noticePanel.gameObject);
                    }
                    // The saved notice references come back, then their text and active flags. The
                    // null checks cover a run that started with no notice.
                    portApp.notice = this.oldNotice; portApp.noticePanel = this.oldNoticePanel;
                    if(portApp.notice != null) { portApp.notice.text = this.oldNoticeText; portApp.notice.gameObject.SetActive(this.oldNoticeActive); }
                    if(portApp.noticePanel != null) { portApp.noticePanel.gameObject.SetActive(this.oldNoticePanelActive); }
                    portApp.resultRosterIdentity = this.oldResultRosterIdentity;
                    portApp.onboardingSource81 = this.oldOnboardingSource;
                    // ObserveOnboardingCombat81 is attached again to the restored onboarding
                    // source.
                    if(portApp.onboardingSource81 != null) { portApp.onboardingSource81.CombatEvent += portApp.ObserveOnboardingCombat81; }
                    portApp.onboardingState81 = this.oldOnboardingState; portApp.onboardingBrisato81 = this.oldOnboardingBrisato; portApp.onboardingCoach81 = this.oldOnboardingCoach; portApp.onboardingCoachHeading81 = this.oldOnboardingCoachHeading;
                    // onboardingButtons81 keeps its list instance. It is cleared and refilled from
                    // the snapshot, which the SequenceEqual check relies on.
                    portApp.onboardingCoachBody81 = this.oldOnboardingCoachBody; portApp.onboardingCoachStatus81 = this.oldOnboardingCoachStatus; portApp.onboardingSaveStatus81 = this.oldOnboardingSaveStatus; portApp.onboardingCoachAction81 = this.oldOnboardingCoachAction; portApp.onboardingButtons81.Clear(); portApp.onboardingButtons81.AddRange(this.oldOnboardingButtons);
                    portApp.onboardingArrival81 = this.oldOnboardingArrival; portApp.onboardingSessionDismissed81 = this.oldOnboardingSessionDismissed; portApp.onboardingCoaching81 = this.oldOnboardingCoaching; portApp.onboardingSkipFailed81 = this.oldOnboardingSkipFailed; portApp.onboardingRetryPractice81 = this.oldOnboardingRetryPractice; portApp.onboardingHunted81 = this.oldOnboardingHunted; portApp.onboardingMoved81 = this.oldOnboardingMoved;
                    portApp.onboardingFired81 = this.oldOnboardingFired; portApp.onboardingKilled81 = this.oldOnboardingKilled; portApp.onboardingBossSeen81 = this.oldOnboardingBossSeen; portApp.onboardingWon81 = this.oldOnboardingWon; portApp.onboardingReturned81 = this.oldOnboardingReturned; portApp.onboardingCombatOrigin81 = this.oldOnboardingCombatOrigin; portApp.onboardingStartMoves81 = this.oldOnboardingStartMoves;
                    portApp.onboardingConsumedFrame81 = this.oldOnboardingConsumedFrame; portApp.onboardingGoal81 = this.oldOnboardingGoal; portApp.onboardingPage81 = this.oldOnboardingPage; portApp.onboardingNextRefresh81 = this.oldOnboardingNextRefresh;
                    portApp.tutorialPractice132 = this.session.oldTutorial;
                    portApp.tutorialCard132 = this.session.oldTutorialCard;
                    portApp.tutorialCardPhase132 = this.oldTutorialCardPhase;
                    portApp.tutorialDialogue132 = this.oldTutorialDialogue;
                    portApp.tutorialPendingStart132 = this.oldTutorialPendingStart;
                    portApp.frostStatus126 = this.oldFrostStatus; portApp.frostFocused126 = this.oldFrostFocused; portApp.frostPaused126 = this.oldFrostPaused; portApp.huntReportEntry124 = this.oldHuntReportEntry; portApp.nextRefresh = this.oldNextRefresh; portApp.noticeExpiry = this.oldNoticeExpiry;
                    portApp.lastLockedJournalNotice100 = this.oldLockedJournalNotice; portApp.pendingNoticeTrail105 = this.oldPendingNoticeTrail; portApp.pendingNoticeShown105 = this.oldPendingNoticeShown; portApp.digTrailRetry105 = this.oldDigTrailRetry; portApp.accessProfile81 = this.oldAccessProfile; portApp.nextAccessRefresh81 = this.oldNextAccessRefresh;
                    // previousAccess81 is refilled in place from the copy, so any outside
                    // reference to the dictionary stays valid.
                    portApp.previousAccess81.Clear();
                    foreach(KeyValuePair<PortJourneyFeature,bool> access in this.oldPreviousAccess) { portApp.previousAccess81[access.Key] = access.Value; }
                    // The enabled flags and the isolated input flag go back to their saved values,
                    // overriding the disable done earlier in teardown.
                    this.session.original.enabled = this.oldGameEnabled; portApp.enabled = this.oldAppEnabled; portApp.isolatedPolicyInput = this.oldIsolatedPolicyInput;
                    if(portApp.desktopInput != null) { portApp.desktopInput.enabled = this.oldDesktopInputEnabled; }
                    if(this.session.module != null) { this.session.module.enabled = this.oldModuleEnabled; }
                    if(this.session.ray != null) { this.session.ray.enabled = this.oldRaycasterEnabled; }
                    // The saved selection is restored together with the event system's enabled and
                    // navigation flags.
                    if(this.session.es != null) { this.session.es.enabled = this.oldEventSystemEnabled; this.session.es.sendNavigationEvents = this.oldSendNavigationEvents; this.session.es.SetSelectedGameObject(this.session.oldSelection); }
                    // Destroy takes effect at the end of the frame, so the holder is checked in
                    // state 4, not here.
                    if(this.session.holder != null) { UnityEngine.Object.Destroy(this.session.holder); }
                    // The reference checks require the same game and State instances, and the JSON
                    // check requires unchanged content.
                    this.session.p.stateRestored = ReferenceEquals(portApp.game, this.session.original) && ReferenceEquals(this.session.original.State, this.oldState);
                    this.session.p.originalStateUnchanged = this.oldStateJson == UnityEngine.JsonUtility.ToJson(this.session.original.State);
                    this.session.p.savePathRestored = this.session.original.SavePathOverride == this.oldSavePath;
                    this.session.p.servicesRestored = ReferenceEquals(portApp.legacyJourney, this.oldLegacyJourney) && ReferenceEquals(this.session.original.LegacyJourney, this.oldLegacyJourney) && ReferenceEquals(portApp.fieldJournal, this.oldFieldJournal)
                        && ReferenceEquals(portApp.excavation, this.oldExcavation) && ReferenceEquals(portApp.fieldTrail, this.oldFieldTrail);
                    // screenRestored also requires that no overlay is left open.
                    this.session.p.screenRestored = portApp.currentScreen == this.session.oldScreen && portApp.overlay == null;
                    this.session.p.enabledRestored = this.session.original.enabled == this.oldGameEnabled && portApp.enabled == this.oldAppEnabled;
                    this.session.p.inputRestored = portApp.isolatedPolicyInput == this.oldIsolatedPolicyInput
                        && (portApp.desktopInput == null || portApp.desktopInput.enabled == this.oldDesktopInputEnabled)
                        && (this.session.module == null || this.session.module.enabled == this.oldModuleEnabled)
                        && (this.session.ray == null || this.session.ray.enabled == this.oldRaycasterEnabled)
                        && (this.session.es == null || (this.session.es.enabled == this.oldEventSystemEnabled && this.session.es.sendNavigationEvents == this.oldSendNavigationEvents && this.session.es.currentSelectedGameObject == this.session.oldSelection));
                    // The access cache matches only if counts are equal and every saved key has
                    // the same value, so extra or missing keys fail the check.
                    this.session.p.accessCacheRestored = ReferenceEquals(portApp.accessProfile81, this.oldAccessProfile) && portApp.nextAccessRefresh81 == this.oldNextAccessRefresh && portApp.previousAccess81.Count == this.oldPreviousAccess.Count && this.oldPreviousAccess.All(access => portApp.previousAccess81.TryGetValue(access.Key, out bool old) && old == access.Value);
                    this.session.p.journalNoticeRestored = portApp.lastLockedJournalNotice100 == this.oldLockedJournalNotice;
                    this.session.p.pendingNoticeCacheRestored = ReferenceEquals(portApp.pendingNoticeTrail105, this.oldPendingNoticeTrail) && portApp.pendingNoticeShown105 == this.oldPendingNoticeShown && ReferenceEquals(portApp.digTrailRetry105, this.oldDigTrailRetry);
                    // Beyond the field matches, onboarding counts as restored only when
                    // onboardingLease81 is null.
                    this.session.p.onboardingRestored = ReferenceEquals(portApp.onboardingSource81, this.oldOnboardingSource) && ReferenceEquals(portApp.onboardingState81, this.oldOnboardingState) && ReferenceEquals(portApp.onboardingBrisato81, this.oldOnboardingBrisato) && ReferenceEquals(portApp.onboardingCoach81, this.oldOnboardingCoach) && ReferenceEquals(portApp.onboardingCoachHeading81, this.oldOnboardingCoachHeading)
                        && ReferenceEquals(portApp.onboardingCoachBody81, this.oldOnboardingCoachBody) && ReferenceEquals(portApp.onboardingCoachStatus81, this.oldOnboardingCoachStatus) && ReferenceEquals(portApp.onboardingSaveStatus81, this.oldOnboardingSaveStatus) && ReferenceEquals(portApp.onboardingCoachAction81, this.oldOnboardingCoachAction) && portApp.onboardingButtons81.SequenceEqual(this.oldOnboardingButtons) && portApp.onboardingLease81 == null
                        && portApp.onboardingArrival81 == this.oldOnboardingArrival && portApp.onboardingSessionDismissed81 == this.oldOnboardingSessionDismissed && portApp.onboardingCoaching81 == this.oldOnboardingCoaching && portApp.onboardingSkipFailed81 == this.oldOnboardingSkipFailed && portApp.onboardingRetryPractice81 == this.oldOnboardingRetryPractice && portApp.onboardingHunted81 == this.oldOnboardingHunted && portApp.onboardingMoved81 == this.oldOnboardingMoved
                        && portApp.onboardingFired81 == this.oldOnboardingFired && portApp.onboardingKilled81 == this.oldOnboardingKilled && portApp.onboardingBossSeen81 == this.oldOnboardingBossSeen && portApp.onboardingWon81 == this.oldOnboardingWon && portApp.onboardingReturned81 == this.oldOnboardingReturned && portApp.onboardingCombatOrigin81 == this.oldOnboardingCombatOrigin && portApp.onboardingStartMoves81 == this.oldOnboardingStartMoves
                        && portApp.onboardingConsumedFrame81 == this.oldOnboardingConsumedFrame && portApp.onboardingGoal81 == this.oldOnboardingGoal && portApp.onboardingPage81 == this.oldOnboardingPage && portApp.onboardingNextRefresh81 == this.oldOnboardingNextRefresh;
                    this.session.p.tutorialStateRestored = ReferenceEquals(portApp.tutorialPractice132, this.session.oldTutorial)
                        && ReferenceEquals(portApp.tutorialCard132, this.session.oldTutorialCard)
                        && object.Equals(portApp.tutorialCardPhase132, this.oldTutorialCardPhase)
                        && object.Equals(portApp.tutorialDialogue132, this.oldTutorialDialogue)
                        && object.Equals(portApp.tutorialPendingStart132, this.oldTutorialPendingStart);
                    // startupUnused needs both the startup profile file to be absent and no file
                    // in the output starting with its file name. For start.json, a file named
                    // start.json.tmp would fail the check.
                    this.session.p.startupUnused = !System.IO.File.Exists(this.session.p.startupProfile) && !System.IO.Directory.GetFiles(this.session.output, System.IO.Path.GetFileName(this.session.p.startupProfile) + "*").Any();
                    this.session.p.frostStateRestored = ReferenceEquals(portApp.frostStatus126, this.oldFrostStatus) && portApp.frostFocused126 == this.oldFrostFocused && portApp.frostPaused126 == this.oldFrostPaused;
                    bool oldReport = this.session.original.TryGetLastHuntReport124(out PortHuntReport124 currentReport);
                    this.session.p.reportStateRestored = ReferenceEquals(portApp.huntReportEntry124, this.oldHuntReportEntry) && oldReport == this.oldHasHuntReport && ReferenceEquals(currentReport, this.oldHuntReport);
                    // existingSavesUnchanged is taken from the normalGuardsUnchanged flag after
                    // CheckNormalGuards(true) has run.
                    this.session.CheckNormalGuards(true);
                    this.session.p.existingSavesUnchanged = this.session.p.normalGuardsUnchanged;
                    // Sources count as unchanged only with exactly six entries, each still on disk
                    // with its recorded hash, plus the manifest file matching its hash.
                    this.session.p.sourceUnchanged = this.session.p.sources.Count == 6 && this.session.p.sources.All(f => File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256)
                        && File.Exists(this.session.p.sourceManifest) && PortApp.ProgressionSha256(this.session.p.sourceManifest) == this.session.p.sourceManifestSha256;
                    this.session.p.finalLanguage = PortLocalization142.Language;
                    this.session.p.languageRestored = this.session.p.finalLanguage == this.session.p.initialLanguage;
                    this.session.p.finalStoreLanguage = portApp.languageStore142?.Language;
                    // The store counts as unchanged only if its language is the same as at the
                    // start and neither the language file nor the display file exists.
                    this.session.p.storeUnchanged = this.session.p.finalStoreLanguage == this.session.p.initialStoreLanguage && !File.Exists(this.session.p.languagePath) && !File.Exists(this.session.p.displayPath);
                    // restored is the AND of every check above. State 4 can still lower it through
                    // the hint view result.
                    this.session.p.restored = this.session.p.languageRestored && this.session.p.storeUnchanged && this.session.p.sourceUnchanged && this.session.p.frostStateRestored && this.session.p.reportStateRestored && this.session.p.existingSavesUnchanged
                        && this.session.p.stateRestored && this.session.p.originalStateUnchanged && this.session.p.savePathRestored
                        && this.session.p.servicesRestored && this.session.p.screenRestored && this.session.p.enabledRestored && this.session.p.inputRestored && this.session.p.accessCacheRestored && this.session.p.journalNoticeRestored
                        && this.session.p.pendingNoticeCacheRestored && this.session.p.onboardingRestored && this.session.p.tutorialStateRestored && this.session.p.coroutinesDrained && this.session.p.startupUnused;
                }
                catch (System.Exception ex) { this.session.p.completed = false; this.session.p.error += "\nFinalization:" + ex; Debug.Log("PORT_FIRST_REWARD178_FAILED: " + ex); }
                // One more frame is yielded so that objects passed to Destroy are gone before
                // state 4 checks them and writes the proof.
                this.current = null;
                this.state = 4;
                return true;
            }
        }
    }
}
