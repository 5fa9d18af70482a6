using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        private sealed partial class rh : IEnumerator<object>, IDisposable, IEnumerator {
            private int state;
            private object current;
            public string directory;
            public PortApp app;
            private PortApp.nc scope;
            private PortApp.nd stepScope;
            private string outputDirectory;
            private string proofPath;
            private PortGame originalGame;
            private PortState originalState;
            private string originalScreen;
            private string originalSavePath;
            private PortLegacyJourney originalLegacyJourney;
            private PortFieldJournal originalFieldJournal;
            private PortExcavation originalExcavation;
            private PortFieldTrail originalFieldTrail;
            private bool gameEnabled;
            private bool appEnabled;
            private bool policyInputIsolated;
            private bool desktopInputEnabled;
            private EventSystem eventSystem;
            private StandaloneInputModule inputModule;
            private GraphicRaycaster raycaster;
            private bool eventSystemEnabled;
            private bool inputModuleEnabled;
            private bool raycasterEnabled;
            private bool sendNavigationEvents;
            private GameObject selectedObject;
            private PortGame onboardingSource;
            private PortState onboardingState;
            private bool onboardingArrival;
            private bool onboardingSessionDismissed;
            private bool onboardingCoaching;
            private bool onboardingSkipFailed;
            private bool onboardingRetryPractice;
            private bool onboardingHunted;
            private bool onboardingMoved;
            private bool onboardingFired;
            private bool onboardingKilled;
            private bool onboardingBossSeen;
            private bool onboardingWon;
            private bool onboardingReturned;
            private Vector2 onboardingCombatOrigin;
            private int onboardingStartMoves;
            private int onboardingConsumedFrame;
            private int onboardingGoal;
            private int onboardingPage;
            private float onboardingNextRefresh;
            private PortState accessProfile;
            private float nextAccessRefresh;
            private Dictionary<PortJourneyFeature, bool> previousAccess;
            private GameObject probeRoot;
            private GameObject probeOverlay;
            private PortGame probeGame;
            private PortLegacyJourney probeLegacyJourney;
            private PortFieldJournal probeFieldJournal;
            private PortFieldTrail probeFieldTrail;
            private PortQaFrameCapture captures;
            private Action<string> noticeHandler;
            private float stepStarted;
            private bool waiting;
            private int stepIndex;
            private int frameCount;
            private int retryCount;
            private float deadline;
            private string stepName;
            private int stepFrame;
            private string stepLabel;
            private float stepTime;

            [DebuggerHidden]
            public rh(int state) {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() {
                if (state == -3 || (state >= 1 && state <= 37)) {
                    try {
                    } finally {
                        RestoreOnboarding();
                    }
                }
            }

            /// <summary>
            /// Shared cleanup for the rh enumerator. It runs from Dispose when state is -3 or
            /// 1..37. Setting state to -1 first marks the enumerator finished, so a later Dispose
            /// or MoveNext does not run this teardown a second time.
            /// </summary>
            private void RestoreOnboarding() {
                state = -1;
                // Captures are disposed before their counters are read. Requested, Written and
                // Error are then copied into the proof, so the report holds the final capture
                // totals rather than a mid-flight snapshot.
                captures?.Dispose();
                if (captures != null) {
                    scope.p.asyncRequested = captures.Requested;
                    scope.p.asyncWritten = captures.Written;
                    scope.p.captureError = captures.Error ?? "";
                }
                // The probe game is disabled and unsubscribed before any shared service is
                // disposed. Otherwise a late Notice could reach the handler after the probe
                // services are gone.
                if (probeGame != null) {
                    probeGame.enabled = false;
                    probeGame.Notice -= noticeHandler;
                    probeGame.EndKeyboardMove();
                }
                // Probe onboarding UI is torn down and any modal is closed before the original
                // game and services are reattached. The screen shown next must not still hold
                // probe-owned objects.
                app.DisposeOnboarding81();
                app.CloseModal();
                probeFieldTrail?.Dispose();
                probeFieldJournal?.Dispose();
                probeLegacyJourney?.Dispose();
                app.game = originalGame;
                app.legacyJourney = originalLegacyJourney;
                app.fieldJournal = originalFieldJournal;
                app.excavation = originalExcavation;
                app.fieldTrail = originalFieldTrail;
                app.onboardingState81 = onboardingState;
                app.onboardingArrival81 = onboardingArrival;
                app.onboardingSessionDismissed81 = onboardingSessionDismissed;
                app.onboardingCoaching81 = onboardingCoaching;
                app.onboardingSkipFailed81 = onboardingSkipFailed;
                app.onboardingRetryPractice81 = onboardingRetryPractice;
                app.onboardingConsumedFrame81 = onboardingConsumedFrame;
                app.onboardingGoal81 = onboardingGoal;
                app.onboardingPage81 = onboardingPage;
                app.onboardingNextRefresh81 = onboardingNextRefresh;
                app.onboardingHunted81 = onboardingHunted;
                app.onboardingMoved81 = onboardingMoved;
                app.onboardingFired81 = onboardingFired;
                app.onboardingKilled81 = onboardingKilled;
                app.onboardingBossSeen81 = onboardingBossSeen;
                app.onboardingWon81 = onboardingWon;
                app.onboardingReturned81 = onboardingReturned;
                app.onboardingCombatOrigin81 = onboardingCombatOrigin;
                app.onboardingStartMoves81 = onboardingStartMoves;
                // Buttons, Brisato and coach views belong to the probe run, so they are dropped here.
                // InitializeOnboarding81 then rebuilds them against the restored onboarding
                // fields, which is why every field above must already be set back.
                app.onboardingButtons81.Clear();
                app.onboardingBrisato81 = null;
                app.onboardingCoach81 = null;
                app.InitializeOnboarding81();
                app.accessProfile81 = accessProfile;
                app.nextAccessRefresh81 = nextAccessRefresh;
                // The access map is cleared and then refilled entry by entry instead of being
                // replaced. This keeps app.previousAccess81 the same dictionary object while
                // making its contents equal to the saved copy.
                app.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> entry in previousAccess) {
                    app.previousAccess81[entry.Key] = entry.Value;
                }
                // The screen is shown before game and app enabled flags are restored, so the
                // screen switch happens while updates are still in the probe's enabled state.
                app.ShowScreen(originalScreen);
                originalGame.enabled = gameEnabled;
                app.enabled = appEnabled;
                app.isolatedPolicyInput = policyInputIsolated;
                if (app.desktopInput != null) {
                    app.desktopInput.enabled = desktopInputEnabled;
                }
                // Each input component may have been missing when the run started. A null
                // reference means there was nothing to restore, and the inputRestored check below
                // treats a null component as passing for the same reason.
                if (inputModule != null) {
                    inputModule.enabled = inputModuleEnabled;
                }
                if (raycaster != null) {
                    raycaster.enabled = raycasterEnabled;
                }
                if (eventSystem != null) {
                    eventSystem.enabled = eventSystemEnabled;
                    eventSystem.sendNavigationEvents = sendNavigationEvents;
                    // The saved selection is set again even when it is null, so a control focused
                    // by the probe does not stay selected.
                    eventSystem.SetSelectedGameObject(selectedObject);
                }
                // Probe objects are destroyed last. Unity's Object.Destroy is deferred to the end
                // of the frame, so the checks below still run against objects that exist.
                if (probeRoot != null) {
                    UnityEngine.Object.Destroy(probeRoot);
                }
                if (probeOverlay != null) {
                    UnityEngine.Object.Destroy(probeOverlay);
                }
                // The restore checks compare by reference, not by value. Passing means the exact
                // original game, state and service instances are back in place, not equal copies
                // of them.
                scope.p.stateRestored = ReferenceEquals(app.game, originalGame) && ReferenceEquals(originalGame.State, originalState);
                scope.p.savePathRestored = originalGame.SavePathOverride == originalSavePath;
                scope.p.servicesRestored = ReferenceEquals(app.legacyJourney, originalLegacyJourney) && ReferenceEquals(originalGame.LegacyJourney, originalLegacyJourney) && ReferenceEquals(app.fieldJournal, originalFieldJournal) && ReferenceEquals(app.excavation, originalExcavation) && ReferenceEquals(app.fieldTrail, originalFieldTrail);
                scope.p.screenRestored = app.currentScreen == originalScreen && app.overlay == null;
                scope.p.enabledRestored = originalGame.enabled == gameEnabled && app.enabled == appEnabled;
                scope.p.inputRestored = app.isolatedPolicyInput == policyInputIsolated
                    && (app.desktopInput == null || app.desktopInput.enabled == desktopInputEnabled)
                    && (inputModule == null || inputModule.enabled == inputModuleEnabled)
                    && (raycaster == null || raycaster.enabled == raycasterEnabled)
                    && (eventSystem == null || (eventSystem.enabled == eventSystemEnabled && eventSystem.sendNavigationEvents == sendNavigationEvents && eventSystem.currentSelectedGameObject == selectedObject));
                scope.p.onboardingRestored = ReferenceEquals(app.onboardingSource81, onboardingSource) && ReferenceEquals(app.onboardingState81, onboardingState) && app.onboardingCoaching81 == onboardingCoaching && app.onboardingArrival81 == onboardingArrival && app.onboardingHunted81 == onboardingHunted && app.onboardingMoved81 == onboardingMoved && app.onboardingFired81 == onboardingFired && app.onboardingKilled81 == onboardingKilled && app.onboardingBossSeen81 == onboardingBossSeen && app.onboardingWon81 == onboardingWon && app.onboardingReturned81 == onboardingReturned && app.onboardingCombatOrigin81 == onboardingCombatOrigin && app.onboardingStartMoves81 == onboardingStartMoves;
                // sourceUnchanged requires exactly 7 recorded sources and every one of them
                // passing scope.eim. A missing or extra source fails the check even when all
                // listed ones pass.
                scope.p.sourceUnchanged = scope.p.sources.Count == 7 && scope.p.sources.All(scope.eim);
                // The overall restored flag leaves out sourceUnchanged and the capture counters.
                // It only combines the seven restore checks computed above.
                scope.p.restored = scope.p.stateRestored && scope.p.savePathRestored && scope.p.servicesRestored && scope.p.screenRestored && scope.p.enabledRestored && scope.p.inputRestored && scope.p.onboardingRestored;
                // The proof file is written before the console marker is logged. A log reader that
                // sees PORT_ONBOARDING81_RESTORED can then expect the JSON to be on disk already.
                File.WriteAllText(proofPath, JsonUtility.ToJson(scope.p, true));
                UnityEngine.Debug.Log("PORT_ONBOARDING81_RESTORED: " + scope.p.restored);
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                { return current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                { return current; }
            }
        
        }
        
        private sealed partial class ri : IEnumerator<object>, IDisposable, IEnumerator {
            private int hlc;
            private object hld;
            public PortApp hle;
            public string directory;
            private PortApp.ni hlf;
            private string hlg;
            private PortState hlh;
            private string hli;
            private string hlj;
            private PortLegacyJourney hlk;
            private PortFieldJournal hll;
            private PortExcavation hlm;
            private PortFieldTrail hln;
            private bool hlo;
            private bool hlp;
            private bool hlq;
            private bool hlr;
            private string hls;
            private PortFieldTrail hlt;
            private bool hlu;
            private Button hlv;
            private PortState hlw;
            private float hlx;
            private Dictionary<PortJourneyFeature, bool> hly;
            private PortGame hlz;
            private PortState hma;
            private PortBrisatoGuideView hmb;
            private RectTransform hmc;
            private Text hmd;
            private Text hme;
            private Text hmf;
            private Text hmg;
            private Button hmh;
            private List<Button> hmi;
            private bool hmj;
            private bool hmk;
            private bool hml;
            private bool hmm;
            private bool hmn;
            private bool hmo;
            private bool hmp;
            private bool hmq;
            private bool hmr;
            private bool hms;
            private bool hmt;
            private bool hmu;
            private Vector2 hmv;
            private int hmw;
            private int hmx;
            private int hmy;
            private int hmz;
            private float hna;
            private bool hnb;
            private bool hnc;
            private bool hnd;
            private bool hne;
            private Exception hnf;
            private Stack<IEnumerator> hng;
            private float hnh;

            [DebuggerHidden]
            public ri(int state) {
                hlc = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() { }
        
        }
        
        
        private sealed partial class rg : IEnumerator<object>, IDisposable, IEnumerator {

            /// <summary>
            /// State machine for the text-render run. State 0 sets up and pushes the root step.
            /// State 1 resumes the nested enumerator stack. State 2 resumes after the capture
            /// flush. State 3 writes the final gate and ends. Any other state returns false.
            /// </summary>
            bool IEnumerator.MoveNext() {
                PortApp app = hhx;
                switch (hhv) {
                    case 0: {
                        hhv = -1;
                        hhy = new PortApp.mw();
                        hhy.ehp = hhx;
                        Process process = Process.GetCurrentProcess();
                        string[] args = Environment.GetCommandLineArgs();
                        // The log path comes only from the argument after -logFile. If -logFile is
                        // the last argument, the path is left empty rather than read past the end
                        // of the array.
                        int logIndex = Array.IndexOf(args, "-logFile");
                        hhy.p = new Text161Proof {
                            pid = process.Id,
                            processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                            exe = process.MainModule.FileName,
                            commandLine = Environment.CommandLine,
                            logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : "",
                            output = app.textRenderOutput161,
                            profile = app.textRenderProfile161,
                            width = Screen.width,
                            height = Screen.height,
                            firstFrame = Time.frameCount,
                            displayPath = app.displayStore119?.Path,
                            languagePath = app.languageStore142?.Path,
                            initialLanguage = PortLocalization142.Language,
                            initialStoreLanguage = app.languageStore142?.Language,
                            initialStateJson = JsonUtility.ToJson(app.game.State)
                        };
                        hhy.p.exeSha256 = PortApp.ProgressionSha256(hhy.p.exe);
                        hhy.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                        hhz = Path.Combine(hhy.p.output, "native-text-render161-proof.json");
                        hhy.owner = app.game;
                        hia = app.game.State;
                        hib = app.legacyJourney;
                        hic = app.fieldJournal;
                        hid = app.excavation;
                        hie = app.fieldTrail;
                        hhy.display = app.displayStore119;
                        hhy.language = app.languageStore142;
                        hhy.es = EventSystem.current;
                        hhy.module = hhy.es != null ? hhy.es.GetComponent<StandaloneInputModule>() : null;
                        hhy.ray = app.canvas.GetComponent<GraphicRaycaster>();
                        hhy.qa = null;
                        hhy.captures = null;
                        hif = null;
                        hhy.began = Time.realtimeSinceStartup;
                        hhy.ehq();
                        hig = hhy.ehr;
                        hih = hhy.ehs;
                        hii = hhy.eht;
                        // These handlers are attached here and always detached in FinishRun. The
                        // notice, combat and log counters in the gate depend on these
                        // subscriptions.
                        app.game.Notice += hig;
                        app.game.CombatEvent += hih;
                        Application.logMessageReceived += hii;
                        hij = new Stack<IEnumerator>();
                        hij.Push(hhy.ehx());
                        break;
                    }
                    case 1:
                        hhv = -1;
                        break;
                    case 2:
                        hhv = -1;
                        return FinishRun(app);
                    case 3: {
                        hhv = -1;
                        hhy.p.qaObjectDestroyed = hhy.qa == null;
                        hhy.p.lastFrame = Time.frameCount;
                        hhy.p.wallSeconds = Time.realtimeSinceStartup - hhy.began;
                        // readyForClose only means isolation and restoration held. Completion also
                        // needs the counts in gatePassed below.
                        hhy.p.readyForClose = hhy.p.earlyIsolation && hhy.p.settingsIsolated && hhy.p.settingsMissing && hhy.p.profileMissing && hhy.p.stateUnchanged && hhy.p.servicesUnchanged && hhy.p.servicePathsOwned && hhy.p.welcomeUnchanged && hhy.p.normalUpdates && hhy.p.inputParked && hhy.p.languageRestored && hhy.p.storeUnchanged && hhy.p.qaObjectDestroyed && hhy.p.normalGuardsChecked && hhy.p.normalGuardsUnchanged && hhy.p.capturesDrained;
                        // Expected totals: 11 locales each give one frame, one capture request and
                        // one written capture. Three observed strings across 11 locales give 33
                        // label checks. Any saves, combat events or runtime exceptions fail the
                        // gate.
                        bool gatePassed = hhy.p.readyForClose
                            && hhy.p.localeSelections == 11
                            && hhy.p.labelChecks == 33
                            && hhy.p.frames.Count == 11
                            && hhy.p.captureRequested == 11
                            && hhy.p.captureWritten == 11
                            && hhy.p.captureSucceeded
                            && hhy.p.frames.All(f => f.completedArtifact && f.writerConfirmed)
                            && hhy.p.saveFailures == 0
                            && hhy.p.combatEvents == 0
                            && hhy.p.runtimeExceptions == 0;
                        // This is an AND with the earlier value, so a failure recorded by a step
                        // cannot be cleared here by a passing gate.
                        hhy.p.completed = hhy.p.completed & gatePassed;
                        if (!hhy.p.completed && string.IsNullOrEmpty(hhy.p.error)) {
                            hhy.p.error = "Final passive render integrity/capture gate failed.";
                        }
                        File.WriteAllText(hhz, JsonUtility.ToJson(hhy.p, true));
                        UnityEngine.Debug.Log("PORT_NATIVE_TEXT_RENDER161_READY: " + hhy.p.readyForClose);
                        UnityEngine.Debug.Log(hhy.p.completed ? "PORT_NATIVE_TEXT_RENDER161_OK: three observed strings/11locales/33literal matches" : "PORT_NATIVE_TEXT_RENDER161_FAILED: " + hhy.p.error);
                        return false;
                    }
                    default:
                        return false;
                }

                // The stack runs nested coroutines by hand. A yielded IEnumerator is pushed and
                // driven in place. Any other yielded value goes back to Unity and the run resumes
                // in state 1. An exhausted enumerator is popped and disposed.
                while (hij.Count > 0 && hif == null) {
                    object yielded = null;
                    bool advanced = false;
                    try {
                        advanced = hij.Peek().MoveNext();
                        if (advanced) {
                            yielded = hij.Peek().Current;
                        } else {
                            (hij.Pop() as IDisposable)?.Dispose();
                        }
                    } catch (Exception ex) {
                        // An exception stops the run instead of escaping MoveNext. The cleanup
                        // below still restores the language and finalizes the proof.
                        hif = ex;
                    }
                    if (hif != null) {
                        break;
                    }
                    if (!advanced) {
                        continue;
                    }
                    IEnumerator nested = yielded as IEnumerator;
                    if (nested != null) {
                        hij.Push(nested);
                        continue;
                    }
                    hhw = yielded;
                    hhv = 1;
                    return true;
                }

                if (hif != null) {
                    hhy.p.completed = false;
                    hhy.p.error = hif.ToString();
                    // Every remaining enumerator is disposed even when one Dispose throws. Each
                    // failure is appended to the error rather than replacing it.
                    while (hij.Count > 0) {
                        try {
                            (hij.Pop() as IDisposable)?.Dispose();
                        } catch (Exception ex) {
                            hhy.p.error = hhy.p.error + "\nEnumerator:" + ex;
                        }
                    }
                    UnityEngine.Debug.Log("PORT_NATIVE_TEXT_RENDER161_FAILED: " + hhy.p.error);
                }
                try {
                    // The initial language is selected again before verification, so
                    // languageRestored reflects this attempt. A failure here marks the run
                    // incomplete.
                    PortLocalization142.Select(hhy.p.initialLanguage);
                } catch (Exception ex) {
                    hhy.p.completed = false;
                    hhy.p.error = hhy.p.error + "\nRestoreLanguage:" + ex;
                }
                if (hhy.qa != null) {
                    UnityEngine.Object.Destroy(hhy.qa);
                }
                // The flush handle is yielded so Unity waits on it. FinishRun then runs in state
                // 2, after the queued frames have had a chance to write.
                if (hhy.captures != null) {
                    hhw = hhy.captures.Flush();
                    hhv = 2;
                    return true;
                }
                return FinishRun(app);
            }

            private bool FinishRun(PortApp app) {
                try {
                    if (hhy.captures != null) {
                        // The reflected counters are read under the capture object's own "gate"
                        // lock, so readbacks, workers and queue length come from one consistent
                        // moment.
                        lock (PortApp.Manual150Field(hhy.captures, "gate")) {
                            hhy.p.captureReadbacks = (int)PortApp.Manual150Field(hhy.captures, "readbacks");
                            hhy.p.captureWorkers = (int)PortApp.Manual150Field(hhy.captures, "workers");
                            hhy.p.captureQueue = ((ICollection)PortApp.Manual150Field(hhy.captures, "queue")).Count;
                        }
                        hhy.p.captureRequested = hhy.captures.Requested;
                        hhy.p.captureWritten = hhy.captures.Written;
                        hhy.p.captureError = hhy.captures.Error ?? "";
                        hhy.p.capturesDrained = hhy.captures.Finished && hhy.p.captureReadbacks == 0 && hhy.p.captureWorkers == 0 && hhy.p.captureQueue == 0;
                        hhy.p.captureSucceeded = hhy.captures.Succeeded;
                        hhy.captures.Dispose();
                    } else {
                        // With no capture object, nothing is pending, so the drain check passes by
                        // default.
                        hhy.p.capturesDrained = true;
                    }
                    foreach (Text161Frame frame in hhy.p.frames) {
                        string framePath = Path.Combine(hhy.p.output, frame.file);
                        frame.exists = File.Exists(framePath);
                        if (!frame.exists) {
                            continue;
                        }
                        try {
                            byte[] bytes = File.ReadAllBytes(framePath);
                            frame.bytes = bytes.Length;
                            frame.sha256 = PortApp.ProgressionSha256(framePath);
                            string validationError;
                            // Each frame must parse as a complete PNG of its recorded width and
                            // height. The file merely existing is not enough.
                            frame.completedArtifact = PortApp.Class159CompletePng(bytes, frame.width, frame.height, out validationError);
                            frame.validationError = validationError;
                            frame.written = frame.completedArtifact;
                            frame.writerConfirmed = hhy.p.captureSucceeded && hhy.p.captureWritten == hhy.p.captureRequested && frame.completedArtifact;
                            if (!frame.completedArtifact) {
                                // A failing file is copied to an .artifact.bin file for
                                // inspection. FileMode.CreateNew never overwrites an earlier copy;
                                // if one already exists, the error goes to archiveError instead.
                                frame.archiveFile = frame.file + ".artifact.bin";
                                try {
                                    using (FileStream archive = new FileStream(Path.Combine(hhy.p.output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                                        archive.Write(bytes, 0, bytes.Length);
                                    }
                                } catch (Exception ex) {
                                    frame.archiveError = ex.ToString();
                                }
                            }
                        } catch (Exception ex) {
                            frame.readError = ex.ToString();
                        }
                    }
                    hhy.p.finalLanguage = PortLocalization142.Language;
                    hhy.p.languageRestored = hhy.p.finalLanguage == hhy.p.initialLanguage;
                    hhy.p.finalStoreLanguage = app.languageStore142?.Language;
                    hhy.p.storeUnchanged = ReferenceEquals(app.displayStore119, hhy.display) && ReferenceEquals(app.languageStore142, hhy.language) && hhy.p.finalStoreLanguage == hhy.p.initialStoreLanguage;
                    hhy.p.finalStateJson = JsonUtility.ToJson(app.game.State);
                    hhy.p.stateUnchanged = ReferenceEquals(app.game, hhy.owner) && ReferenceEquals(app.game.State, hia) && hhy.p.finalStateJson == hhy.p.initialStateJson;
                    hhy.p.servicesUnchanged = ReferenceEquals(app.legacyJourney, hib) && ReferenceEquals(app.game.LegacyJourney, hib) && ReferenceEquals(app.fieldJournal, hic) && ReferenceEquals(app.excavation, hid) && ReferenceEquals(app.fieldTrail, hie);
                    // The run is expected to end on the idle welcome screen, with no journey,
                    // combat, pending combat choice or auto-combat active.
                    hhy.p.welcomeUnchanged = app.currentScreen == "welcome" && app.overlay == null && app.game.State.screen == "welcome" && !app.game.IsJourney && !app.game.State.inCombat && !app.game.State.pendingCombatChoice && !app.game.State.autoCombat.active;
                    // The profile and settings files must not appear in the output folder under
                    // any suffix. The trailing wildcard also catches temp or backup variants.
                    hhy.p.profileMissing = !Directory.GetFiles(hhy.p.output, Path.GetFileName(hhy.p.profile) + "*").Any();
                    hhy.p.settingsMissing = !Directory.GetFiles(hhy.p.output, "desktop-display119.json*").Any() && !Directory.GetFiles(hhy.p.output, "desktop-language142.json*").Any();
                    hhy.p.normalUpdates = app.game.enabled && app.enabled;
                    hhy.ehw();
                    if (hhy.p.normalGuards.Count > 0) {
                        hhy.ehv(true);
                    }
                    hhy.ehq();
                } catch (Exception ex) {
                    hhy.p.completed = false;
                    hhy.p.error = hhy.p.error + "\nFinalization:" + ex;
                }
                // Handlers are detached outside the try block, so they are removed even if
                // finalization throws.
                app.game.Notice -= hig;
                app.game.CombatEvent -= hih;
                Application.logMessageReceived -= hii;
                hhw = null;
                // Current is set to null and the state to 3, so Unity waits one frame. That lets
                // the Object.Destroy on the QA object take effect before qaObjectDestroyed is
                // checked.
                hhv = 3;
                return true;
            }
        
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                { return hhw; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() {
                throw new NotSupportedException();
            }
            
            object IEnumerator.Current { [DebuggerHidden] get
            	{ return hhw; }
            }
        }
    }
}
