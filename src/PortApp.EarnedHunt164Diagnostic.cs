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
        private sealed partial class qk : IEnumerator<object>, IEnumerator, IDisposable
        {
            private IEnumerator<object> steps;

            /// <summary>
            /// The enumerator only runs through this method: state 0 builds the step sequence once,
            /// and states 1 to 4 mean a yield is pending and the sequence resumes. Any other state,
            /// or a sequence that has already ended, returns false, so the run cannot be restarted.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                if (fxs == 0)
                {
                    fxs = -1;
                    steps = RunSteps();
                }
                else if (fxs < 1 || fxs > 4 || steps == null)
                {
                    return false;
                }
                if (steps.MoveNext())
                {
                    return true;
                }
                // Dropping the finished sequence makes any later MoveNext return false through the
                // guard above.
                steps = null;
                return false;
            }

            /// <summary>
            /// This runs the hunt in three phases: capture every piece of app, interface and input
            /// state, drive the scripted steps, then restore and verify all of it. Every captured
            /// field must have a matching restore line and a matching check below, or the proof
            /// reports a restore that never happened.
            /// </summary>
            private IEnumerator<object> RunSteps()
            {
                PortApp portApp = fxu;
                fxv = new hv();
                fxv.dpe = fxu;
                fxv.output = Path.GetFullPath(directory);
                fxw = Path.Combine(fxv.output, "earned-hunt164-proof.json");
                // Refuses to run unless the output folder is the one the app owns and no proof
                // exists there yet, so an earlier proof is never overwritten.
                Hunt164Require(fxv.output == portApp.huntOutput164 && !File.Exists(fxw), "early owned fresh output/proof");
                Process currentProcess = Process.GetCurrentProcess();
                string[] argv = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(argv, "-logFile");
                Hunt164Proof hunt164Proof = new Hunt164Proof
                {
                    pid = currentProcess.Id
                };
                DateTime processStart = currentProcess.StartTime;
                processStart = processStart.ToUniversalTime();
                hunt164Proof.processStartUtcTicks = processStart.Ticks;
                hunt164Proof.exe = currentProcess.MainModule.FileName;
                hunt164Proof.commandLine = Environment.CommandLine;
                // This is an empty string when "-logFile" is missing or is the last argument with
                // no value after it.
                hunt164Proof.logFile = ((index >= 0 && index + 1 < argv.Length) ? Path.GetFullPath(argv[index + 1]) : "");
                hunt164Proof.output = fxv.output;
                Guid uniqueProfile = Guid.NewGuid();
                // A new GUID gives each run its own profile file, so the hunt never writes into
                // the startup profile or a profile from an earlier run.
                hunt164Proof.profile = Path.Combine(fxv.output, string.Concat("hunt164-", uniqueProfile.ToString("N"), ".profile.json"));
                hunt164Proof.startupProfile = portApp.huntStartup164;
                hunt164Proof.width = Screen.width;
                hunt164Proof.height = Screen.height;
                hunt164Proof.settingsPath = portApp.displayStore119?.Path;
                hunt164Proof.displayPath = portApp.displayStore119?.Path;
                hunt164Proof.languagePath = portApp.languageStore142?.Path;
                fxv.p = hunt164Proof;
                fxv.p.exeSha256 = ProgressionSha256(fxv.p.exe);
                fxv.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                fxv.started = Time.realtimeSinceStartup;
                fxx = portApp.notice;
                fxy = portApp.noticePanel;
                PortLocalizedText142 localizedText = portApp.notice as PortLocalizedText142;
                // Localized text keeps its source key rather than the rendered string, so the
                // restore brings back the key and not text fixed in one language.
                fxz = localizedText != null ? localizedText.Source142 : ((portApp.notice != null) ? portApp.notice.text : null);
                fya = portApp.notice != null && portApp.notice.gameObject.activeSelf;
                fyb = portApp.noticePanel != null && portApp.noticePanel.gameObject.activeSelf;
                fyc = null;
                fyd = null;
                fxv.original = portApp.game;
                fye = fxv.original.State;
                // The serialized copy lets the end of the run detect changes made in place to the
                // original state object. The reference kept above only proves that the same object
                // came back.
                fyf = JsonUtility.ToJson(fye);
                fyg = fxv.original.SavePathOverride;
                fxv.oldScreen = portApp.currentScreen;
                fyh = portApp.resultRosterIdentity;
                fyi = portApp.legacyJourney;
                fyj = portApp.fieldJournal;
                fyk = portApp.excavation;
                fyl = portApp.fieldTrail;
                fym = fxv.original.enabled;
                fyn = portApp.enabled;
                fyo = portApp.isolatedPolicyInput;
                fyp = portApp.desktopInput != null && portApp.desktopInput.enabled;
                fyq = portApp.lastLockedJournalNotice100;
                fyr = portApp.pendingNoticeTrail105;
                fys = portApp.pendingNoticeShown105;
                fyt = portApp.digTrailRetry105;
                fyu = portApp.accessProfile81;
                fyv = portApp.nextAccessRefresh81;
                // The access map and button list are copied because the live collections are
                // cleared and refilled during the restore. Keeping only references would let the
                // restore compare the collections with themselves.
                fyw = new Dictionary<PortJourneyFeature, bool>(portApp.previousAccess81);
                fyx = portApp.onboardingSource81;
                fyy = portApp.onboardingState81;
                fyz = portApp.onboardingBrisato81;
                fza = portApp.onboardingCoach81;
                fzb = portApp.onboardingCoachHeading81;
                fzc = portApp.onboardingCoachBody81;
                fzd = portApp.onboardingCoachStatus81;
                fze = portApp.onboardingSaveStatus81;
                fzf = portApp.onboardingCoachAction81;
                fzg = portApp.onboardingButtons81.ToList();
                fzh = portApp.onboardingArrival81;
                fzi = portApp.onboardingSessionDismissed81;
                fzj = portApp.onboardingCoaching81;
                fzk = portApp.onboardingSkipFailed81;
                fzl = portApp.onboardingRetryPractice81;
                fzm = portApp.onboardingHunted81;
                fzn = portApp.onboardingMoved81;
                fzo = portApp.onboardingFired81;
                fzp = portApp.onboardingKilled81;
                fzq = portApp.onboardingBossSeen81;
                fzr = portApp.onboardingWon81;
                fzs = portApp.onboardingReturned81;
                fzt = portApp.onboardingCombatOrigin81;
                fzu = portApp.onboardingStartMoves81;
                fzv = portApp.onboardingConsumedFrame81;
                fzw = portApp.onboardingGoal81;
                fzx = portApp.onboardingPage81;
                fzy = portApp.onboardingNextRefresh81;
                fxv.oldTutorial = portApp.tutorialPractice132;
                fxv.oldTutorialCard = portApp.tutorialCard132;
                fzz = portApp.tutorialCardPhase132;
                gaa = portApp.tutorialDialogue132;
                gab = portApp.tutorialPendingStart132;
                fxv.es = EventSystem.current;
                fxv.module = ((fxv.es != null) ? fxv.es.GetComponent<StandaloneInputModule>() : null);
                fxv.ray = portApp.canvas.GetComponent<GraphicRaycaster>();
                gac = fxv.es != null && fxv.es.enabled;
                gad = fxv.module != null && fxv.module.enabled;
                gae = fxv.ray != null && fxv.ray.enabled;
                gaf = fxv.es != null && fxv.es.sendNavigationEvents;
                fxv.oldSelection = ((fxv.es != null) ? fxv.es.currentSelectedGameObject : null);
                fxv.holder = null;
                fxv.fixture = null;
                fxv.legacy = null;
                fxv.journal = null;
                fxv.dig = null;
                fxv.trail = null;
                fxv.captures = null;
                gag = null;
                fxv.bound = false;
                fxv.resultFrame = -1;
                gah = portApp.frostStatus126;
                gai = portApp.frostFocused126;
                gaj = portApp.frostPaused126;
                gak = portApp.huntReportEntry124;
                gal = fxv.original.TryGetLastHuntReport124(out gam);
                gan = portApp.nextRefresh;
                gao = portApp.noticeExpiry;
                fxv.activeHunt = null;
                fxv.lastMoveCore = -100f;
                fxv.nextObservation = 0f;
                fxv.threatCaptured = false;
                fxv.bossCaptured = false;
                fxv.notices = fxv.dpg;
                fxv.combat = fxv.dph;
                fxv.creature = fxv.dpi;
                fxv.logger = fxv.dpj;
                // Nested step enumerators are flattened with an explicit stack. A step that yields
                // an IEnumerator is pushed and run to completion before its parent resumes, the
                // way Unity runs nested coroutines.
                gaq = new Stack<IEnumerator>();
                gaq.Push(fxv.dpz());
                // The loop stops at the first exception, which is kept in gag. The restore below
                // still runs in full after a failure.
                while (gaq.Count > 0 && gag == null)
                {
                    object step = null;
                    bool advanced = false;
                    try
                    {
                        advanced = gaq.Peek().MoveNext();
                        if (advanced)
                        {
                            step = gaq.Peek().Current;
                        }
                        else
                        {
                            (gaq.Pop() as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        gag = ex;
                    }
                    if (gag != null || !advanced)
                    {
                        // A step that just finished or just threw yields nothing to Unity. The
                        // loop goes straight on to the parent or ends.
                        continue;
                    }
                    if (step is IEnumerator nested)
                    {
                        gaq.Push(nested);
                        continue;
                    }
                    // Only plain yield values such as waits or null reach Unity. The value is
                    // stored in fxt so Current can return it, and fxs is 1 while the sequence is
                    // suspended here.
                    fxt = step;
                    fxs = 1;
                    yield return step;
                    fxs = -1;
                }
                if (gag != null)
                {
                    fxv.p.completed = false;
                    fxv.p.outcome = "diagnostic-error";
                    fxv.p.error = gag.ToString();
                    // The fixture state is kept only on failure, so the failing game state can be
                    // inspected from the proof.
                    fxv.p.failureStateJson = ((fxv.fixture != null) ? JsonUtility.ToJson(fxv.fixture.State) : null);
                    fxv.p.failureStatsJson = ((fxv.fixture != null) ? JsonUtility.ToJson(fxv.fixture.State.achievementStats) : null);
                    Debug.Log($"PORT_EARNED_HUNT164_FAILED: {fxv.p.operation}; {fxv.p.error}");
                    // Enumerators left open after a failure are disposed from the top of the stack
                    // down. An exception during disposal is swallowed so that the restore still
                    // runs.
                    while (gaq.Count > 0)
                    {
                        try
                        {
                            (gaq.Pop() as IDisposable)?.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Combat is left before the wait and the restore, so fixture combat events stop
                // before the handlers are unhooked.
                if (fxv.fixture != null && fxv.fixture.State.inCombat)
                {
                    fxv.fixture.ExitCombat();
                }
                // When a result frame was reached, this waits up to 5 seconds of real time for the
                // boss result modal to close. Time.realtimeSinceStartup ignores timeScale, so a
                // paused game cannot make the wait endless.
                if (fxv.resultFrame >= 0 && (gag != null || portApp.modalId == "bossResult"))
                {
                    gar = Time.realtimeSinceStartup + 5f;
                    while (Time.realtimeSinceStartup < gar)
                    {
                        fxt = null;
                        fxs = 2;
                        yield return null;
                        fxs = -1;
                    }
                }
                // The coroutines count as drained only if the boss result modal is gone after the
                // wait.
                fxv.p.coroutinesDrained = portApp.modalId != "bossResult";
                if (fxv.captures != null)
                {
                    // Flush is yielded so queued screenshot writes can finish across frames before
                    // the capture counters are read.
                    fxt = fxv.captures.Flush();
                    fxs = 3;
                    yield return fxt;
                    fxs = -1;
                }
                try
                {
                    if (fxv.captures != null)
                    {
                        // The capture worker's private counters are read under its own gate lock,
                        // so all three values come from one consistent moment.
                        lock (Manual150Field(fxv.captures, "gate"))
                        {
                            fxv.p.captureReadbacks = (int)Manual150Field(fxv.captures, "readbacks");
                            fxv.p.captureWorkers = (int)Manual150Field(fxv.captures, "workers");
                            fxv.p.captureQueue = ((ICollection)Manual150Field(fxv.captures, "queue")).Count;
                        }
                        fxv.p.captureRequested = fxv.captures.Requested;
                        fxv.p.captureWritten = fxv.captures.Written;
                        fxv.p.captureError = fxv.captures.Error ?? "";
                        fxv.p.capturesDrained = fxv.captures.Finished && fxv.p.captureReadbacks == 0 && fxv.p.captureWorkers == 0 && fxv.p.captureQueue == 0;
                        fxv.p.captureSucceeded = fxv.captures.Succeeded;
                        fxv.captures.Dispose();
                    }
                    else
                    {
                        fxv.p.capturesDrained = true;
                    }
                    foreach (Hunt164Frame frame in fxv.p.frames)
                    {
                        string outputPath = Path.Combine(fxv.output, frame.file);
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
                            // A frame counts as written only when its bytes form a complete PNG of
                            // the expected size. The file merely existing is not enough.
                            frame.completedArtifact = Class159CompletePng(artifactBytes, frame.width, frame.height, out artifactError);
                            frame.validationError = artifactError;
                            frame.written = frame.completedArtifact;
                            // Writer confirmation also needs every requested capture to have been
                            // written with no capture error, so one lost capture fails every
                            // frame.
                            frame.writerConfirmed = fxv.p.captureSucceeded && fxv.p.captureWritten == fxv.p.captureRequested && frame.completedArtifact;
                            if (!frame.completedArtifact)
                            {
                                frame.archiveFile = frame.file + ".artifact.bin";
                                try
                                {
                                    // Bytes that fail the check are kept beside the frame.
                                    // CreateNew throws if that copy already exists, and the error
                                    // is recorded rather than overwriting the file.
                                    FileStream archive = new FileStream(Path.Combine(fxv.output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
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
                            frame.readError = ex3.ToString();
                        }
                    }
                    // The fixture is disabled and its event handlers removed before its services
                    // are disposed, so no late event reaches a disposed service.
                    if (fxv.fixture != null)
                    {
                        fxv.fixture.enabled = false;
                        if (fxv.bound)
                        {
                            fxv.fixture.CombatEvent -= portApp.HandleCombatEvent;
                            fxv.fixture.CombatEvent -= fxv.combat;
                            fxv.fixture.CreatureEvent -= fxv.creature;
                        }
                    }
                    if (fxv.legacy != null)
                    {
                        fxv.legacy.Changed -= portApp.ChronicleChanged;
                    }
                    fxv.trail?.Dispose();
                    fxv.journal?.Dispose();
                    fxv.legacy?.Dispose();
                    if (fxv.fixture != null)
                    {
                        fxv.fixture.Notice -= fxv.notices;
                        fxv.fixture.Notice -= portApp.Notify;
                    }
                    Application.logMessageReceived -= fxv.logger;
                    if (fxv.p.saveFailures > 0 || fxv.p.runtimeExceptions > 0)
                    {
                        fxv.p.completed = false;
                        fxv.p.error = "Native health failure through final disposal: " + fxv.p.lastNotice;
                        Debug.Log("PORT_EARNED_HUNT164_FAILED: " + fxv.p.error);
                    }
                    // The onboarding owned by the hunt is disposed before the captured onboarding
                    // fields are written back. The restored source is then hooked up again below.
                    portApp.DisposeOnboarding81();
                    // The app stays disabled while the fields are swapped, so Update never runs on
                    // a half-restored mix of state. The saved enabled flag is applied further
                    // down.
                    portApp.enabled = false;
                    portApp.game = fxv.original;
                    portApp.legacyJourney = fyi;
                    portApp.fieldJournal = fyj;
                    portApp.excavation = fyk;
                    portApp.fieldTrail = fyl;
                    portApp.CloseModal();
                    portApp.ShowScreen(fxv.oldScreen);
                    // Notice objects made during the hunt are destroyed. Their GameObjects are
                    // kept so the next frame can confirm that Unity really destroyed them.
                    if (portApp.notice != fxx && portApp.notice != null)
                    {
                        fyc = portApp.notice.gameObject;
                        UnityEngine.Object.Destroy(portApp.notice.gameObject);
                    }
                    if (portApp.noticePanel != fxy && portApp.noticePanel != null)
                    {
                        fyd = portApp.noticePanel.gameObject;
                        UnityEngine.Object.Destroy(portApp.noticePanel.gameObject);
                    }
                    portApp.notice = fxx;
                    portApp.noticePanel = fxy;
                    if (portApp.notice != null)
                    {
                        portApp.notice.text = fxz;
                        portApp.notice.gameObject.SetActive(fya);
                    }
                    if (portApp.noticePanel != null)
                    {
                        portApp.noticePanel.gameObject.SetActive(fyb);
                    }
                    portApp.resultRosterIdentity = fyh;
                    portApp.onboardingSource81 = fyx;
                    if (portApp.onboardingSource81 != null)
                    {
                        portApp.onboardingSource81.CombatEvent += portApp.ObserveOnboardingCombat81;
                    }
                    portApp.onboardingState81 = fyy;
                    portApp.onboardingBrisato81 = fyz;
                    portApp.onboardingCoach81 = fza;
                    portApp.onboardingCoachHeading81 = fzb;
                    portApp.onboardingCoachBody81 = fzc;
                    portApp.onboardingCoachStatus81 = fzd;
                    portApp.onboardingSaveStatus81 = fze;
                    portApp.onboardingCoachAction81 = fzf;
                    // The list is refilled in place, so anything holding a reference to this list
                    // sees the restored buttons.
                    portApp.onboardingButtons81.Clear();
                    portApp.onboardingButtons81.AddRange(fzg);
                    portApp.onboardingArrival81 = fzh;
                    portApp.onboardingSessionDismissed81 = fzi;
                    portApp.onboardingCoaching81 = fzj;
                    portApp.onboardingSkipFailed81 = fzk;
                    portApp.onboardingRetryPractice81 = fzl;
                    portApp.onboardingHunted81 = fzm;
                    portApp.onboardingMoved81 = fzn;
                    portApp.onboardingFired81 = fzo;
                    portApp.onboardingKilled81 = fzp;
                    portApp.onboardingBossSeen81 = fzq;
                    portApp.onboardingWon81 = fzr;
                    portApp.onboardingReturned81 = fzs;
                    portApp.onboardingCombatOrigin81 = fzt;
                    portApp.onboardingStartMoves81 = fzu;
                    portApp.onboardingConsumedFrame81 = fzv;
                    portApp.onboardingGoal81 = fzw;
                    portApp.onboardingPage81 = fzx;
                    portApp.onboardingNextRefresh81 = fzy;
                    portApp.tutorialPractice132 = fxv.oldTutorial;
                    portApp.tutorialCard132 = fxv.oldTutorialCard;
                    portApp.tutorialCardPhase132 = fzz;
                    portApp.tutorialDialogue132 = gaa;
                    portApp.tutorialPendingStart132 = gab;
                    portApp.frostStatus126 = gah;
                    portApp.frostFocused126 = gai;
                    portApp.frostPaused126 = gaj;
                    portApp.huntReportEntry124 = gak;
                    portApp.nextRefresh = gan;
                    portApp.noticeExpiry = gao;
                    portApp.lastLockedJournalNotice100 = fyq;
                    portApp.pendingNoticeTrail105 = fyr;
                    portApp.pendingNoticeShown105 = fys;
                    portApp.digTrailRetry105 = fyt;
                    portApp.accessProfile81 = fyu;
                    portApp.nextAccessRefresh81 = fyv;
                    portApp.previousAccess81.Clear();
                    foreach (KeyValuePair<PortJourneyFeature, bool> pair in fyw)
                    {
                        portApp.previousAccess81[pair.Key] = pair.Value;
                    }
                    fxv.original.enabled = fym;
                    portApp.enabled = fyn;
                    portApp.isolatedPolicyInput = fyo;
                    if (portApp.desktopInput != null)
                    {
                        portApp.desktopInput.enabled = fyp;
                    }
                    if (fxv.module != null)
                    {
                        fxv.module.enabled = gad;
                    }
                    if (fxv.ray != null)
                    {
                        fxv.ray.enabled = gae;
                    }
                    // The EventSystem is enabled again before the old selection is set back, so
                    // the selection change is applied.
                    if (fxv.es != null)
                    {
                        fxv.es.enabled = gac;
                        fxv.es.sendNavigationEvents = gaf;
                        fxv.es.SetSelectedGameObject(fxv.oldSelection);
                    }
                    if (fxv.holder != null)
                    {
                        UnityEngine.Object.Destroy(fxv.holder);
                    }
                    // These checks compare references, so the game, the state and the services
                    // must be the same objects as before the hunt. Equal copies would fail.
                    fxv.p.stateRestored = (object)portApp.game == (object)fxv.original && (object)fxv.original.State == (object)fye;
                    fxv.p.originalStateUnchanged = fyf == JsonUtility.ToJson(fxv.original.State);
                    fxv.p.savePathRestored = fxv.original.SavePathOverride == fyg;
                    fxv.p.servicesRestored = (object)portApp.legacyJourney == (object)fyi && (object)fxv.original.LegacyJourney == (object)fyi && (object)portApp.fieldJournal == (object)fyj && (object)portApp.excavation == (object)fyk && (object)portApp.fieldTrail == (object)fyl;
                    fxv.p.screenRestored = portApp.currentScreen == fxv.oldScreen && portApp.overlay == null;
                    fxv.p.enabledRestored = fxv.original.enabled == fym && portApp.enabled == fyn;
                    bool inputRestored;
                    if (portApp.isolatedPolicyInput == fyo && (portApp.desktopInput == null || portApp.desktopInput.enabled == fyp) && (fxv.module == null || fxv.module.enabled == gad) && (fxv.ray == null || fxv.ray.enabled == gae))
                    {
                        if (fxv.es == null)
                        {
                            inputRestored = true;
                        }
                        else
                        {
                            inputRestored = fxv.es.enabled == gac && fxv.es.sendNavigationEvents == gaf && fxv.es.currentSelectedGameObject == fxv.oldSelection;
                        }
                    }
                    else
                    {
                        inputRestored = false;
                    }
                    fxv.p.inputRestored = inputRestored;
                    fxv.p.accessCacheRestored = (object)portApp.accessProfile81 == (object)fyu && portApp.nextAccessRefresh81 == fyv && portApp.previousAccess81.Count == fyw.Count && fyw.All(fxv.dqb);
                    fxv.p.journalNoticeRestored = portApp.lastLockedJournalNotice100 == fyq;
                    fxv.p.pendingNoticeCacheRestored = (object)portApp.pendingNoticeTrail105 == (object)fyr && portApp.pendingNoticeShown105 == fys && (object)portApp.digTrailRetry105 == (object)fyt;
                    fxv.p.onboardingRestored = (object)portApp.onboardingSource81 == (object)fyx && (object)portApp.onboardingState81 == (object)fyy && (object)portApp.onboardingBrisato81 == (object)fyz && (object)portApp.onboardingCoach81 == (object)fza && (object)portApp.onboardingCoachHeading81 == (object)fzb && (object)portApp.onboardingCoachBody81 == (object)fzc && (object)portApp.onboardingCoachStatus81 == (object)fzd && (object)portApp.onboardingSaveStatus81 == (object)fze && (object)portApp.onboardingCoachAction81 == (object)fzf && portApp.onboardingButtons81.SequenceEqual(fzg) && portApp.onboardingLease81 == null && portApp.onboardingArrival81 == fzh && portApp.onboardingSessionDismissed81 == fzi && portApp.onboardingCoaching81 == fzj && portApp.onboardingSkipFailed81 == fzk && portApp.onboardingRetryPractice81 == fzl && portApp.onboardingHunted81 == fzm && portApp.onboardingMoved81 == fzn && portApp.onboardingFired81 == fzo && portApp.onboardingKilled81 == fzp && portApp.onboardingBossSeen81 == fzq && portApp.onboardingWon81 == fzr && portApp.onboardingReturned81 == fzs && portApp.onboardingCombatOrigin81 == fzt && portApp.onboardingStartMoves81 == fzu && portApp.onboardingConsumedFrame81 == fzv && portApp.onboardingGoal81 == fzw && portApp.onboardingPage81 == fzx && portApp.onboardingNextRefresh81 == fzy;
                    fxv.p.tutorialStateRestored = (object)portApp.tutorialPractice132 == (object)fxv.oldTutorial && (object)portApp.tutorialCard132 == (object)fxv.oldTutorialCard && object.Equals(portApp.tutorialCardPhase132, fzz) && object.Equals(portApp.tutorialDialogue132, gaa) && object.Equals(portApp.tutorialPendingStart132, gab);
                    // The startup profile must not exist, and no file in the output may start with
                    // its name, so even a temporary or backup copy of it counts as use.
                    fxv.p.startupUnused = !File.Exists(fxv.p.startupProfile) && !Directory.GetFiles(fxv.output, Path.GetFileName(fxv.p.startupProfile) + "*").Any();
                    fxv.p.frostStateRestored = (object)portApp.frostStatus126 == (object)gah && portApp.frostFocused126 == gai && portApp.frostPaused126 == gaj;
                    PortHuntReport124 savedReport;
                    bool nativeReady = fxv.original.TryGetLastHuntReport124(out savedReport);
                    fxv.p.reportStateRestored = (object)portApp.huntReportEntry124 == (object)gak && nativeReady == gal && (object)savedReport == (object)gam;
                    // Passing true appears to start the final check of the normal guards file. The
                    // check that saves are unchanged is taken from its result.
                    fxv.dpx(true);
                    fxv.p.existingSavesUnchanged = fxv.p.normalGuardsUnchanged;
                    bool sourceUnchanged;
                    // Exactly six source inputs must still hash to the values recorded earlier,
                    // and the manifest must match too. Any other count fails the check.
                    if (fxv.p.sources.Count == 6 && fxv.p.sources.All((Hunt164Input f) => File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256) && File.Exists(fxv.p.sourceManifest))
                    {
                        sourceUnchanged = ProgressionSha256(fxv.p.sourceManifest) == fxv.p.sourceManifestSha256;
                    }
                    else
                    {
                        sourceUnchanged = false;
                    }
                    fxv.p.sourceUnchanged = sourceUnchanged;
                    // Restored is true only if every individual check passed. A new restore check
                    // must be added here as well, or it will not affect the result.
                    fxv.p.restored = fxv.p.sourceUnchanged && fxv.p.frostStateRestored && fxv.p.reportStateRestored && fxv.p.existingSavesUnchanged && fxv.p.stateRestored && fxv.p.originalStateUnchanged && fxv.p.savePathRestored && fxv.p.servicesRestored && fxv.p.screenRestored && fxv.p.enabledRestored && fxv.p.inputRestored && fxv.p.accessCacheRestored && fxv.p.journalNoticeRestored && fxv.p.pendingNoticeCacheRestored && fxv.p.onboardingRestored && fxv.p.tutorialStateRestored && fxv.p.coroutinesDrained && fxv.p.startupUnused;
                }
                catch (Exception ex4)
                {
                    fxv.p.completed = false;
                    fxv.p.error = fxv.p.error + "\nFinalization:" + ex4;
                    Debug.Log("PORT_EARNED_HUNT164_FAILED: " + ex4);
                }
                // Yielding one frame lets the Destroy calls above take effect. Unity compares
                // destroyed objects as equal to null only after that.
                fxt = null;
                fxs = 4;
                yield return null;
                fxs = -1;
                fxv.p.objectsDestroyed = fxv.holder == null && fyc == null && fyd == null;
                fxv.p.wallSeconds = Time.realtimeSinceStartup - fxv.started;
                fxv.p.readyForClose = fxv.p.restored && fxv.p.objectsDestroyed && fxv.p.capturesDrained;
                fxv.p.profileSha256 = (File.Exists(fxv.p.profile) ? ProgressionSha256(fxv.p.profile) : null);
                if (File.Exists(fxv.p.profile))
                {
                    fxv.p.diskStateJson = File.ReadAllText(fxv.p.profile);
                }
                Hunt164Proof finalProof = fxv.p;
                bool completed;
                // A run counts as completed only if the steps succeeded, every restore passed,
                // every frame was confirmed, and no save failure or runtime exception was
                // recorded.
                if (fxv.p.completed && fxv.p.readyForClose && fxv.p.captureSucceeded && fxv.p.frames.All((Hunt164Frame f) => f.completedArtifact && f.writerConfirmed) && fxv.p.saveFailures == 0)
                {
                    completed = fxv.p.runtimeExceptions == 0;
                }
                else
                {
                    completed = false;
                }
                finalProof.completed = completed;
                string[] directoryFiles = Directory.GetFiles(fxv.output);
                // Each file the run owns is listed with its hash and size, so the proof records
                // the artifacts it leaves behind.
                foreach (string value in directoryFiles.Where(fxv.dqc))
                {
                    Manual150File ownedFile = new Manual150File();
                    ownedFile.path = value;
                    ownedFile.sha256 = ProgressionSha256(value);
                    ownedFile.bytes = new FileInfo(value).Length;
                    fxv.p.ownedFiles.Add(ownedFile);
                }
                if (!fxv.p.completed && string.IsNullOrEmpty(fxv.p.error))
                {
                    fxv.p.error = "Final integrity/capture gate failed.";
                }
                // The proof is written after everything else is settled, and is written on failure
                // too. This is why its absence is checked before the run starts.
                File.WriteAllText(fxw, JsonUtility.ToJson(fxv.p, prettyPrint: true));
                Debug.Log("PORT_EARNED_HUNT164_RESTORED: " + fxv.p.restored);
                Debug.Log("PORT_EARNED_HUNT164_READY: " + fxv.p.readyForClose);
                Debug.Log((fxv.p.completed ? "PORT_EARNED_HUNT164_OK: earned163 one bounded hunt/no transactions/reload" : ("PORT_EARNED_HUNT164_FAILED: " + fxv.p.error)));
            }
        }
    }
}
