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
        sealed partial class qq : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            bool System.Collections.IEnumerator.MoveNext()
            {
                int num = this.ghs;
                PortApp portApp = this.ghu;
                switch(num)
                {
                case 0:
                {
                    this.ghs = -1;
                    this.ghv = new PortApp.je();
                    this.ghv.duj = this.ghu;
                    this.ghv.output = System.IO.Path.GetFullPath(directory);
                    this.ghw = System.IO.Path.Combine(this.ghv.output, "first-reward178-proof.json");
                    // The output must equal the folder the app owns, and the proof file must not
                    // exist yet. A second run into the same folder fails here before anything is
                    // touched.
                    PortApp.Reward178Require(this.ghv.output == portApp.rewardOutput178 && !System.IO.File.Exists(this.ghw), "early owned fresh output/proof");
                    Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    string[] commandLineArgs = System.Environment.GetCommandLineArgs();
                    // The log file path is recorded only when "-logFile" is followed by a value.
                    // Otherwise an empty string is stored.
                    int logFileIndex = System.Array.IndexOf(commandLineArgs, "-logFile");
                    this.ghv.p = new PortApp.Reward178Proof {
                        pid = currentProcess.Id,
                        processStartUtcTicks = currentProcess.StartTime.ToUniversalTime().Ticks,
                        exe = currentProcess.MainModule.FileName,
                        commandLine = System.Environment.CommandLine,
                        logFile = logFileIndex >= 0 && logFileIndex + 1 < commandLineArgs.Length ? System.IO.Path.GetFullPath(commandLineArgs[logFileIndex + 1]) : "",
                        output = this.ghv.output,
                        profile = System.IO.Path.Combine(this.ghv.output, "reward178-" + System.Guid.NewGuid().ToString("N") + ".profile.json"),
                        startupProfile = portApp.rewardStartup178,
                        width = UnityEngine.Screen.width,
                        height = UnityEngine.Screen.height,
                        settingsPath = portApp.displayStore119?.Path,
                        displayPath = portApp.displayStore119?.Path,
                        languagePath = portApp.languageStore142?.Path
                    };
                    this.ghv.p.exeSha256 = PortApp.ProgressionSha256(this.ghv.p.exe);
                    this.ghv.p.initialLanguage = PortLocalization142.Language;
                    this.ghv.p.initialStoreLanguage = portApp.languageStore142?.Language;
                    this.ghv.p.normalGuardsPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(UnityEngine.Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                    this.ghv.started = UnityEngine.Time.realtimeSinceStartup;
                    this.ghx = portApp.notice;
                    this.ghy = portApp.noticePanel;
                    // For localized text, the source text is saved rather than the rendered one,
                    // so restoring it does not fix the current translation in place.
                    this.ghz = portApp.notice is PortLocalizedText142 localized ? localized.Source142 : portApp.notice != null ? portApp.notice.text : null;
                    this.gia = portApp.notice != null && portApp.notice.gameObject.activeSelf;
                    this.gib = portApp.noticePanel != null && portApp.noticePanel.gameObject.activeSelf;
                    this.gic = null;
                    this.gid = null;
                    // Everything below is saved before any change is made, because the
                    // finalization compares the live fields against these values by reference or
                    // by value.
                    this.ghv.original = portApp.game;
                    this.gie = this.ghv.original.State;
                    // The JSON snapshot lets the end check prove the original state's contents are
                    // unchanged, not only its reference.
                    this.gif = UnityEngine.JsonUtility.ToJson(this.gie);
                    this.gig = this.ghv.original.SavePathOverride;
                    this.ghv.oldScreen = portApp.currentScreen;
                    this.gih = portApp.resultRosterIdentity;
                    this.gii = portApp.legacyJourney;
                    this.gij = portApp.fieldJournal;
                    this.gik = portApp.excavation;
                    this.gil = portApp.fieldTrail;
                    this.gim = this.ghv.original.enabled;
                    this.gin = portApp.enabled;
                    this.gio = portApp.isolatedPolicyInput;
                    this.gip = portApp.desktopInput != null && portApp.desktopInput.enabled;
                    this.giq = portApp.lastLockedJournalNotice100;
                    this.gir = portApp.pendingNoticeTrail105;
                    this.gis = portApp.pendingNoticeShown105;
                    this.git = portApp.digTrailRetry105;
                    this.giu = portApp.accessProfile81;
                    this.giv = portApp.nextAccessRefresh81;
                    // The dictionary and list are copied, so later changes to the live collections
                    // do not alter the saved values.
                    this.giw = new Dictionary<PortJourneyFeature, bool>(portApp.previousAccess81);
                    this.gix = portApp.onboardingSource81;
                    this.giy = portApp.onboardingState81;
                    this.giz = portApp.onboardingBrisato81;
                    this.gja = portApp.onboardingCoach81;
                    this.gjb = portApp.onboardingCoachHeading81;
                    this.gjc = portApp.onboardingCoachBody81;
                    this.gjd = portApp.onboardingCoachStatus81;
                    this.gje = portApp.onboardingSaveStatus81;
                    this.gjf = portApp.onboardingCoachAction81;
                    this.gjg = portApp.onboardingButtons81.ToList();
                    this.gjh = portApp.onboardingArrival81;
                    this.gji = portApp.onboardingSessionDismissed81;
                    this.gjj = portApp.onboardingCoaching81;
                    this.gjk = portApp.onboardingSkipFailed81;
                    this.gjl = portApp.onboardingRetryPractice81;
                    this.gjm = portApp.onboardingHunted81;
                    this.gjn = portApp.onboardingMoved81;
                    this.gjo = portApp.onboardingFired81;
                    this.gjp = portApp.onboardingKilled81;
                    this.gjq = portApp.onboardingBossSeen81;
                    this.gjr = portApp.onboardingWon81;
                    this.gjs = portApp.onboardingReturned81;
                    this.gjt = portApp.onboardingCombatOrigin81;
                    this.gju = portApp.onboardingStartMoves81;
                    this.gjv = portApp.onboardingConsumedFrame81;
                    this.gjw = portApp.onboardingGoal81;
                    this.gjx = portApp.onboardingPage81;
                    this.gjy = portApp.onboardingNextRefresh81;
                    this.ghv.oldTutorial = portApp.tutorialPractice132;
                    this.ghv.oldTutorialCard = portApp.tutorialCard132;
                    this.gjz = portApp.tutorialCardPhase132;
                    this.gka = portApp.tutorialDialogue132;
                    this.gkb = portApp.tutorialPendingStart132;
                    this.ghv.es = UnityEngine.EventSystems.EventSystem.current;
                    this.ghv.module = this.ghv.es != null ? this.ghv.es.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>() : null;
                    this.ghv.ray = portApp.canvas.GetComponent<GraphicRaycaster>();
                    this.gkc = this.ghv.es != null && this.ghv.es.enabled;
                    this.gkd = this.ghv.module != null && this.ghv.module.enabled;
                    this.gke = this.ghv.ray != null && this.ghv.ray.enabled;
                    this.gkf = this.ghv.es != null && this.ghv.es.sendNavigationEvents;
                    this.ghv.oldSelection = this.ghv.es != null ? this.ghv.es.currentSelectedGameObject : null;
                    this.ghv.holder = null;
                    this.ghv.fixture = null;
                    this.ghv.legacy = null;
                    this.ghv.journal = null;
                    this.ghv.dig = null;
                    this.ghv.trail = null;
                    this.ghv.captures = null;
                    this.gkg = null;
                    this.ghv.bound = false;
                    this.gkh = -1;
                    this.gki = portApp.frostStatus126;
                    this.gkj = portApp.frostFocused126;
                    this.gkk = portApp.frostPaused126;
                    this.gkl = portApp.huntReportEntry124;
                    // Both the return value and the report itself are saved, so the check can tell
                    // that no new report appeared.
                    this.gkm = this.ghv.original.TryGetLastHuntReport124(out this.gkn);
                    this.gko = portApp.nextRefresh;
                    this.gkp = portApp.noticeExpiry;
                    this.ghv.ownedHintPanels = new List<UnityEngine.Object>();
                    this.ghv.oldHintPanel = portApp.screenRoot.Find("Achievements");
                    this.ghv.oldAchievementCount = portApp.achievementsCount;
                    this.ghv.notices = new System.Action<string>(this.ghv.dul);
                    this.ghv.combat = new System.Action<string>(this.ghv.dum);
                    this.ghv.logger = new Application.LogCallback(this.ghv.dun);
                    // The nested steps start from this single root. MoveNext then drives the stack
                    // until it is empty or fails.
                    this.gkq = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
                    this.gkq.Push(this.ghv.dvp());
                    break;
                }
                case 1:
                    this.ghs = -1;
                    break;
                case 2:
                    this.ghs = -1;
                    break;
                case 3:
                    this.ghs = -1;
                    break;
                case 4:
                    this.ghs = -1;
                    // These are true only once the holder and any replaced notice objects are
                    // really gone. Unity objects compare equal to null after destruction.
                    this.ghv.p.objectsDestroyed = this.ghv.holder == null && this.gic == null && this.gid == null;
                    this.ghv.p.wallSeconds = UnityEngine.Time.realtimeSinceStartup - this.ghv.started;
                    this.ghv.p.hintPanelsTracked = this.ghv.ownedHintPanels.Count;
                    this.ghv.p.hintObjectsDestroyed = this.ghv.ownedHintPanels.All(v => v == null);
                    this.ghv.p.hintViewRestored = portApp.screenRoot.Find("Achievements") == this.ghv.oldHintPanel
                        && portApp.achievementsCount == this.ghv.oldAchievementCount && this.ghv.p.hintObjectsDestroyed;
                    // The hint view check is ANDed in here because it needs the frame that has
                    // passed since the Destroy calls.
                    this.ghv.p.restored &= this.ghv.p.hintViewRestored;
                    this.ghv.p.readyForClose = this.ghv.p.restored && this.ghv.p.objectsDestroyed && this.ghv.p.capturesDrained;
                    this.ghv.p.profileSha256 = System.IO.File.Exists(this.ghv.p.profile) ? PortApp.ProgressionSha256(this.ghv.p.profile) : null;
                    if (System.IO.File.Exists(this.ghv.p.profile))
                    {
                        this.ghv.p.diskStateJson = File.ReadAllText(this.ghv.p.profile);
                    }
                    this.ghv.p.zeroCombat = this.ghv.p.combatEvents == 0 && this.ghv.p.nativeStarts == 0 && this.ghv.p.nativeExits == 0
                        && this.ghv.p.nativeDeaths == 0 && this.ghv.p.nativeVictories == 0;
                    // Completion also requires a wall time under 120 seconds, no combat events at
                    // all, and every frame being both a complete PNG and writer-confirmed.
                    this.ghv.p.completed &= this.ghv.p.wallSeconds < 120f && this.ghv.p.zeroCombat && this.ghv.p.readyForClose && this.ghv.p.captureSucceeded
                        && this.ghv.p.frames.All(f => f.completedArtifact && f.writerConfirmed) && this.ghv.p.saveFailures == 0 && this.ghv.p.runtimeExceptions == 0;
                    // The proof file itself and temporary files ending in ".json." plus 32 hex
                    // characters and ".tmp" are left out. All other files in the output folder are
                    // hashed into the report.
                    foreach (string file in Directory.GetFiles(this.ghv.output).Where(path =>
                        !path.EndsWith("first-reward178-proof.json", StringComparison.OrdinalIgnoreCase) &&
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            Path.GetFileName(path),
                            @"\.json\.[0-9a-f]{32}\.tmp$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                    {
                        this.ghv.p.ownedFiles.Add(new PortApp.Manual150File { path = file, sha256 = PortApp.ProgressionSha256(file), bytes = new FileInfo(file).Length });
                    }
                    // An earlier, more specific error is never overwritten by this general one.
                    if (!this.ghv.p.completed && string.IsNullOrEmpty(this.ghv.p.error))
                    {
                        this.ghv.p.error = "Final integrity/capture gate failed.";
                    }

                    // The proof is written last, so its hashes and flags describe the final state
                    // on disk.
                    File.WriteAllText(this.ghw, UnityEngine.JsonUtility.ToJson(this.ghv.p, true));
                    Debug.Log("PORT_FIRST_REWARD178_RESTORED: " + this.ghv.p.restored);
                    Debug.Log("PORT_FIRST_REWARD178_READY: " + this.ghv.p.readyForClose);
                    Debug.Log(this.ghv.p.completed ? "PORT_FIRST_REWARD178_OK: earned176 first reward/read-only hint/one UI claim/private five reload" : "PORT_FIRST_REWARD178_FAILED: " + this.ghv.p.error);
                    return false;
                default:
                    return false;
                }
                // Case 0 and a resume from state 1 both drive the nested enumerator stack. A
                // larger saved state skips ahead to the finalization stage it was paused in.
                if(num <= 1)
                {
                    // Steps one level at a time. When the top enumerator yields another
                    // IEnumerator, that one is pushed and run to completion first, so nested steps
                    // run in order without starting extra coroutines. Any other yielded value is
                    // handed out to the caller unchanged.
                    while(this.gkq.Count > 0 && this.gkg == null)
                    {
                        object current = null;
                        bool moveNext = false;
                        // A finished enumerator is popped and disposed here, so the stack only
                        // holds live steps. The first exception stops the loop and is kept in gkg
                        // for the report.
                        try { moveNext = this.gkq.Peek().MoveNext(); if (moveNext) { current = this.gkq.Peek().Current; } else { (this.gkq.Pop() as System.IDisposable)?.Dispose(); } }
                        catch(System.Exception ex) { this.gkg = ex; }
                        if(this.gkg != null) break;
                        if(!moveNext) continue;
                        if(current is System.Collections.IEnumerator nested) { this.gkq.Push(nested); continue; }
                        this.ght = current;
                        this.ghs = 1;
                        return true;
                    }
                    // After a failure, the rest of the stack is disposed top-down. Exceptions from
                    // disposal are swallowed, so one broken step cannot stop the later restore
                    // from running.
                    if(this.gkg != null)
                    {
                        this.ghv.p.completed = false;
                        this.ghv.p.outcome = "diagnostic-error";
                        this.ghv.p.error = this.gkg.ToString();
                        // The fixture state is captured before anything below tears the fixture
                        // down. Afterwards it would no longer describe the failing moment.
                        this.ghv.p.failureStateJson = this.ghv.fixture != null ? UnityEngine.JsonUtility.ToJson(this.ghv.fixture.State) : null;
                        this.ghv.p.failureStatsJson = this.ghv.fixture != null ? UnityEngine.JsonUtility.ToJson(this.ghv.fixture.State.achievementStats) : null;
                        Debug.Log("PORT_FIRST_REWARD178_FAILED: " + this.ghv.p.operation + "; " + this.ghv.p.error);
                        while(this.gkq.Count > 0)
                        {
                            try { (this.gkq.Pop() as System.IDisposable)?.Dispose(); }
                            catch(System.Exception) { }
                        }
                    }
                    // The language is restored first and outside the main try. A failure here only
                    // marks the run incomplete and adds to the error, so the remaining restore
                    // still runs.
                    try { PortLocalization142.Select(this.ghv.p.initialLanguage); }
                    catch(System.Exception ex) { this.ghv.p.error += "\nLanguage restore:" + ex; this.ghv.p.completed = false; }
                    // Combat is left on the fixture before waiting or flushing. This keeps the
                    // isolated copy from still being in a fight when services are unbound.
                    if(this.ghv.fixture != null && this.ghv.fixture.State.inCombat)
                    {
                        this.ghv.fixture.ExitCombat();
                    }
                    // The wait only happens when gkh was set (it starts at -1) and either the run
                    // failed or a boss result modal is open. The cap is five seconds of real time,
                    // so a modal that never closes cannot stall the restore forever.
                    if(this.gkh >= 0 && (this.gkg != null || portApp.modalId == "bossResult"))
                    {
                        this.gkr = UnityEngine.Time.realtimeSinceStartup + 5f;
                        num = 2;
                    }
                }
                // Entered at state 2, this yields once per frame until the deadline passes.
                // Execution then falls through to the flush with num still 2.
                if(num == 2 && UnityEngine.Time.realtimeSinceStartup < this.gkr)
                {
                    this.ght = null;
                    this.ghs = 2;
                    return true;
                }
                if(num <= 2)
                {
                    // If the boss result modal is still open after the wait, coroutines count as
                    // not drained. That fails the overall restored flag further down.
                    this.ghv.p.coroutinesDrained = portApp.modalId != "bossResult";
                    // The capture flush is yielded to the caller so pending writes can finish
                    // across frames. Resuming at state 3 skips straight to reading the capture
                    // counters.
                    if(this.ghv.captures != null)
                    {
                        this.ght = this.ghv.captures.Flush();
                        this.ghs = 3;
                        return true;
                    }
                }
                try
                {
                    if(this.ghv.captures != null)
                    {
                        // The counters are read under the writer's own gate object, so the
                        // readback, worker and queue numbers come from one consistent moment.
                        lock(PortApp.Manual150Field(this.ghv.captures, "gate"))
                        {
                            this.ghv.p.captureReadbacks = (int)PortApp.Manual150Field(this.ghv.captures, "readbacks");
                            this.ghv.p.captureWorkers = (int)PortApp.Manual150Field(this.ghv.captures, "workers");
                            this.ghv.p.captureQueue = ((System.Collections.ICollection)PortApp.Manual150Field(this.ghv.captures, "queue")).Count;
                        }
                        this.ghv.p.captureRequested = this.ghv.captures.Requested;
                        this.ghv.p.captureWritten = this.ghv.captures.Written;
                        this.ghv.p.captureError = this.ghv.captures.Error ?? "";
                        // Captures count as drained only when the writer is finished and all three
                        // counters are zero. For example, one queued frame leaves captureQueue at
                        // 1, and the run cannot be ready to close.
                        this.ghv.p.capturesDrained = this.ghv.captures.Finished && this.ghv.p.captureReadbacks == 0 && this.ghv.p.captureWorkers == 0 && this.ghv.p.captureQueue == 0;
                        this.ghv.p.captureSucceeded = this.ghv.captures.Succeeded;
                        this.ghv.captures.Dispose();
                    }
                    else
                    {
                        // With no capture writer ever created, there is nothing to drain.
                        this.ghv.p.capturesDrained = true;
                    }
                    foreach(PortApp.Reward178Frame frame in this.ghv.p.frames)
                    {
                        string path = System.IO.Path.Combine(this.ghv.output, frame.file);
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
                                // A frame is writer-confirmed only if its own PNG checks out and
                                // the writer also reported success and wrote exactly as many
                                // frames as were requested.
                                frame.writerConfirmed = this.ghv.p.captureSucceeded && this.ghv.p.captureWritten == this.ghv.p.captureRequested && frame.completedArtifact;
                                if (!frame.completedArtifact)
                                {
                                    // A file that fails the PNG check is copied aside as raw bytes
                                    // for inspection. CreateNew makes this throw rather than
                                    // overwrite an existing archive, and that error is recorded on
                                    // the frame.
                                    frame.archiveFile = frame.file + ".artifact.bin";
                                    try
                                    {
                                        using (var archive = new System.IO.FileStream(System.IO.Path.Combine(this.ghv.output, frame.archiveFile), System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Read))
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
                    // The fixture is disabled and its handlers removed before the live references
                    // are put back. Otherwise fixture events could still reach the live app
                    // handlers.
                    if(this.ghv.fixture != null)
                    {
                        this.ghv.fixture.enabled = false;
                        if(this.ghv.bound) { this.ghv.fixture.CombatEvent -= portApp.HandleCombatEvent; this.ghv.fixture.CombatEvent -= this.ghv.combat; }
                    }
                    if(this.ghv.legacy != null) { this.ghv.legacy.Changed -= portApp.ChronicleChanged; }
                    this.ghv.trail?.Dispose(); this.ghv.journal?.Dispose(); this.ghv.legacy?.Dispose();
                    if(this.ghv.fixture != null) { this.ghv.fixture.Notice -= this.ghv.notices; this.ghv.fixture.Notice -= portApp.Notify; }
                    Application.logMessageReceived -= this.ghv.logger;
                    // Save failures or exceptions counted while disposing the services still fail
                    // the run, even when all earlier steps passed.
                    if(this.ghv.p.saveFailures > 0 || this.ghv.p.runtimeExceptions > 0)
                    {
                        this.ghv.p.completed = false;
                        this.ghv.p.error = "Native health failure through final disposal: " + this.ghv.p.lastNotice;
                        Debug.Log("PORT_FIRST_REWARD178_FAILED: " + this.ghv.p.error);
                    }
                    portApp.DisposeOnboarding81();
                    // The app stays disabled while its fields are swapped back. It is re-enabled
                    // with its saved value further down, after every field is back in place.
                    portApp.enabled = false;
                    portApp.game = this.ghv.original; portApp.legacyJourney = this.gii; portApp.fieldJournal = this.gij; portApp.excavation = this.gik; portApp.fieldTrail = this.gil;
                    portApp.CloseModal();
                    portApp.ShowScreen(this.ghv.oldScreen);
                    // A notice object that differs from the saved one was created during the run
                    // and is destroyed. Its GameObject is kept in gic, and because Unity destroys
                    // objects at the end of the frame, the later null check shows whether
                    // destruction happened.
                    if(portApp.notice != null && portApp.notice != this.ghx)
                    {
                        this.gic = portApp.notice.gameObject;
                        UnityEngine.Object.Destroy(portApp.notice.gameObject);
                    }
                    if(portApp.noticePanel != null && portApp.noticePanel != this.ghy)
                    {
                        this.gid = portApp.noticePanel.gameObject;
                        UnityEngine.Object.Destroy(portApp.noticePanel.gameObject);
                    }
                    portApp.notice = this.ghx; portApp.noticePanel = this.ghy;
                    if(portApp.notice != null) { portApp.notice.text = this.ghz; portApp.notice.gameObject.SetActive(this.gia); }
                    if(portApp.noticePanel != null) { portApp.noticePanel.gameObject.SetActive(this.gib); }
                    portApp.resultRosterIdentity = this.gih;
                    portApp.onboardingSource81 = this.gix;
                    // Restoring the onboarding source alone does not bring back its event link, so
                    // the handler is attached again here.
                    if(portApp.onboardingSource81 != null) { portApp.onboardingSource81.CombatEvent += portApp.ObserveOnboardingCombat81; }
                    portApp.onboardingState81 = this.giy; portApp.onboardingBrisato81 = this.giz; portApp.onboardingCoach81 = this.gja; portApp.onboardingCoachHeading81 = this.gjb;
                    // The button list is refilled in place rather than replaced, so code that
                    // holds this list keeps seeing the live contents.
                    portApp.onboardingCoachBody81 = this.gjc; portApp.onboardingCoachStatus81 = this.gjd; portApp.onboardingSaveStatus81 = this.gje; portApp.onboardingCoachAction81 = this.gjf; portApp.onboardingButtons81.Clear(); portApp.onboardingButtons81.AddRange(this.gjg);
                    portApp.onboardingArrival81 = this.gjh; portApp.onboardingSessionDismissed81 = this.gji; portApp.onboardingCoaching81 = this.gjj; portApp.onboardingSkipFailed81 = this.gjk; portApp.onboardingRetryPractice81 = this.gjl; portApp.onboardingHunted81 = this.gjm; portApp.onboardingMoved81 = this.gjn;
                    portApp.onboardingFired81 = this.gjo; portApp.onboardingKilled81 = this.gjp; portApp.onboardingBossSeen81 = this.gjq; portApp.onboardingWon81 = this.gjr; portApp.onboardingReturned81 = this.gjs; portApp.onboardingCombatOrigin81 = this.gjt; portApp.onboardingStartMoves81 = this.gju;
                    portApp.onboardingConsumedFrame81 = this.gjv; portApp.onboardingGoal81 = this.gjw; portApp.onboardingPage81 = this.gjx; portApp.onboardingNextRefresh81 = this.gjy;
                    portApp.tutorialPractice132 = this.ghv.oldTutorial;
                    portApp.tutorialCard132 = this.ghv.oldTutorialCard;
                    portApp.tutorialCardPhase132 = this.gjz;
                    portApp.tutorialDialogue132 = this.gka;
                    portApp.tutorialPendingStart132 = this.gkb;
                    portApp.frostStatus126 = this.gki; portApp.frostFocused126 = this.gkj; portApp.frostPaused126 = this.gkk; portApp.huntReportEntry124 = this.gkl; portApp.nextRefresh = this.gko; portApp.noticeExpiry = this.gkp;
                    portApp.lastLockedJournalNotice100 = this.giq; portApp.pendingNoticeTrail105 = this.gir; portApp.pendingNoticeShown105 = this.gis; portApp.digTrailRetry105 = this.git; portApp.accessProfile81 = this.giu; portApp.nextAccessRefresh81 = this.giv;
                    // Cleared and refilled in place for the same reason. A saved value that is
                    // missing or different later fails accessCacheRestored.
                    portApp.previousAccess81.Clear();
                    foreach(KeyValuePair<PortJourneyFeature,bool> access in this.giw) { portApp.previousAccess81[access.Key] = access.Value; }
                    this.ghv.original.enabled = this.gim; portApp.enabled = this.gin; portApp.isolatedPolicyInput = this.gio;
                    if(portApp.desktopInput != null) { portApp.desktopInput.enabled = this.gip; }
                    if(this.ghv.module != null) { this.ghv.module.enabled = this.gkd; }
                    if(this.ghv.ray != null) { this.ghv.ray.enabled = this.gke; }
                    // The selection is restored last in this group, after the event system and its
                    // module are back in their saved enabled state.
                    if(this.ghv.es != null) { this.ghv.es.enabled = this.gkc; this.ghv.es.sendNavigationEvents = this.gkf; this.ghv.es.SetSelectedGameObject(this.ghv.oldSelection); }
                    if(this.ghv.holder != null) { UnityEngine.Object.Destroy(this.ghv.holder); }
                    // This must be the same State object, not just an equal one. The JSON
                    // comparison on the next line then shows that its contents did not change
                    // either.
                    this.ghv.p.stateRestored = ReferenceEquals(portApp.game, this.ghv.original) && ReferenceEquals(this.ghv.original.State, this.gie);
                    this.ghv.p.originalStateUnchanged = this.gif == UnityEngine.JsonUtility.ToJson(this.ghv.original.State);
                    this.ghv.p.savePathRestored = this.ghv.original.SavePathOverride == this.gig;
                    this.ghv.p.servicesRestored = ReferenceEquals(portApp.legacyJourney, this.gii) && ReferenceEquals(this.ghv.original.LegacyJourney, this.gii) && ReferenceEquals(portApp.fieldJournal, this.gij)
                        && ReferenceEquals(portApp.excavation, this.gik) && ReferenceEquals(portApp.fieldTrail, this.gil);
                    this.ghv.p.screenRestored = portApp.currentScreen == this.ghv.oldScreen && portApp.overlay == null;
                    this.ghv.p.enabledRestored = this.ghv.original.enabled == this.gim && portApp.enabled == this.gin;
                    this.ghv.p.inputRestored = portApp.isolatedPolicyInput == this.gio
                        && (portApp.desktopInput == null || portApp.desktopInput.enabled == this.gip)
                        && (this.ghv.module == null || this.ghv.module.enabled == this.gkd)
                        && (this.ghv.ray == null || this.ghv.ray.enabled == this.gke)
                        && (this.ghv.es == null || (this.ghv.es.enabled == this.gkc && this.ghv.es.sendNavigationEvents == this.gkf && this.ghv.es.currentSelectedGameObject == this.ghv.oldSelection));
                    // Each saved key must be present with the same value, and the counts must
                    // match, so any key added during the run fails the check.
                    this.ghv.p.accessCacheRestored = ReferenceEquals(portApp.accessProfile81, this.giu) && portApp.nextAccessRefresh81 == this.giv && portApp.previousAccess81.Count == this.giw.Count && this.giw.All(access => portApp.previousAccess81.TryGetValue(access.Key, out bool old) && old == access.Value);
                    this.ghv.p.journalNoticeRestored = portApp.lastLockedJournalNotice100 == this.giq;
                    this.ghv.p.pendingNoticeCacheRestored = ReferenceEquals(portApp.pendingNoticeTrail105, this.gir) && portApp.pendingNoticeShown105 == this.gis && ReferenceEquals(portApp.digTrailRetry105, this.git);
                    this.ghv.p.onboardingRestored = ReferenceEquals(portApp.onboardingSource81, this.gix) && ReferenceEquals(portApp.onboardingState81, this.giy) && ReferenceEquals(portApp.onboardingBrisato81, this.giz) && ReferenceEquals(portApp.onboardingCoach81, this.gja) && ReferenceEquals(portApp.onboardingCoachHeading81, this.gjb)
                        && ReferenceEquals(portApp.onboardingCoachBody81, this.gjc) && ReferenceEquals(portApp.onboardingCoachStatus81, this.gjd) && ReferenceEquals(portApp.onboardingSaveStatus81, this.gje) && ReferenceEquals(portApp.onboardingCoachAction81, this.gjf) && portApp.onboardingButtons81.SequenceEqual(this.gjg) && portApp.onboardingLease81 == null
                        && portApp.onboardingArrival81 == this.gjh && portApp.onboardingSessionDismissed81 == this.gji && portApp.onboardingCoaching81 == this.gjj && portApp.onboardingSkipFailed81 == this.gjk && portApp.onboardingRetryPractice81 == this.gjl && portApp.onboardingHunted81 == this.gjm && portApp.onboardingMoved81 == this.gjn
                        && portApp.onboardingFired81 == this.gjo && portApp.onboardingKilled81 == this.gjp && portApp.onboardingBossSeen81 == this.gjq && portApp.onboardingWon81 == this.gjr && portApp.onboardingReturned81 == this.gjs && portApp.onboardingCombatOrigin81 == this.gjt && portApp.onboardingStartMoves81 == this.gju
                        && portApp.onboardingConsumedFrame81 == this.gjv && portApp.onboardingGoal81 == this.gjw && portApp.onboardingPage81 == this.gjx && portApp.onboardingNextRefresh81 == this.gjy;
                    this.ghv.p.tutorialStateRestored = ReferenceEquals(portApp.tutorialPractice132, this.ghv.oldTutorial)
                        && ReferenceEquals(portApp.tutorialCard132, this.ghv.oldTutorialCard)
                        && object.Equals(portApp.tutorialCardPhase132, this.gjz)
                        && object.Equals(portApp.tutorialDialogue132, this.gka)
                        && object.Equals(portApp.tutorialPendingStart132, this.gkb);
                    // The startup profile must not exist, and no file may start with its name,
                    // such as a leftover temporary copy.
                    this.ghv.p.startupUnused = !System.IO.File.Exists(this.ghv.p.startupProfile) && !System.IO.Directory.GetFiles(this.ghv.output, System.IO.Path.GetFileName(this.ghv.p.startupProfile) + "*").Any();
                    this.ghv.p.frostStateRestored = ReferenceEquals(portApp.frostStatus126, this.gki) && portApp.frostFocused126 == this.gkj && portApp.frostPaused126 == this.gkk;
                    bool oldReport = this.ghv.original.TryGetLastHuntReport124(out PortHuntReport124 currentReport);
                    this.ghv.p.reportStateRestored = ReferenceEquals(portApp.huntReportEntry124, this.gkl) && oldReport == this.gkm && ReferenceEquals(currentReport, this.gkn);
                    // Called after every field is restored, so that normalGuardsUnchanged is set
                    // before it is copied on the next line.
                    this.ghv.dvn(true);
                    this.ghv.p.existingSavesUnchanged = this.ghv.p.normalGuardsUnchanged;
                    // Exactly six source entries are required. Each one, plus the manifest, must
                    // still exist and hash to its recorded SHA-256.
                    this.ghv.p.sourceUnchanged = this.ghv.p.sources.Count == 6 && this.ghv.p.sources.All(f => File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256)
                        && File.Exists(this.ghv.p.sourceManifest) && PortApp.ProgressionSha256(this.ghv.p.sourceManifest) == this.ghv.p.sourceManifestSha256;
                    this.ghv.p.finalLanguage = PortLocalization142.Language;
                    this.ghv.p.languageRestored = this.ghv.p.finalLanguage == this.ghv.p.initialLanguage;
                    this.ghv.p.finalStoreLanguage = portApp.languageStore142?.Language;
                    // The language and display stores must not have written their files during the
                    // run.
                    this.ghv.p.storeUnchanged = this.ghv.p.finalStoreLanguage == this.ghv.p.initialStoreLanguage && !File.Exists(this.ghv.p.languagePath) && !File.Exists(this.ghv.p.displayPath);
                    // Every individual check must pass. The hint panel check is added later at
                    // state 4, after destroyed objects have had a frame to go away.
                    this.ghv.p.restored = this.ghv.p.languageRestored && this.ghv.p.storeUnchanged && this.ghv.p.sourceUnchanged && this.ghv.p.frostStateRestored && this.ghv.p.reportStateRestored && this.ghv.p.existingSavesUnchanged
                        && this.ghv.p.stateRestored && this.ghv.p.originalStateUnchanged && this.ghv.p.savePathRestored
                        && this.ghv.p.servicesRestored && this.ghv.p.screenRestored && this.ghv.p.enabledRestored && this.ghv.p.inputRestored && this.ghv.p.accessCacheRestored && this.ghv.p.journalNoticeRestored
                        && this.ghv.p.pendingNoticeCacheRestored && this.ghv.p.onboardingRestored && this.ghv.p.tutorialStateRestored && this.ghv.p.coroutinesDrained && this.ghv.p.startupUnused;
                }
                catch (System.Exception ex) { this.ghv.p.completed = false; this.ghv.p.error += "\nFinalization:" + ex; Debug.Log("PORT_FIRST_REWARD178_FAILED: " + ex); }
                // Yield one more frame before state 4, so the Destroy calls above take effect
                // before objects are checked for null.
                this.ght = null;
                this.ghs = 4;
                return true;
            }
        }
    }
}
