/*
 * Three private nested enumerator classes on PortApp run QA probes as hand-rolled coroutine state
 * machines. Onboarding81Routine's teardown puts back app references, onboarding fields and input
 * enablement saved before a probe run. It then rebuilds the onboarding views, checks by reference
 * and value that each area matches its snapshot, and writes the results as JSON to proofPath.
 * NativeTextRender161Routine snapshots process, display and game state into a Text161Proof, parks
 * input and subscribes handlers, then pumps a stack of nested enumerators one yielded value per
 * MoveNext. Afterwards it restores the language, flushes captures, validates frame files, applies
 * a final gate and writes its proof. Postgame110Routine here only declares its saved fields and an
 * empty Dispose.
 */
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
        private sealed partial class Onboarding81Routine : IEnumerator<object>, IDisposable, IEnumerator {
            /// <summary>
            /// Resume point of the state machine; Dispose runs teardown only for -3 or 1..37, and
            /// RestoreOnboarding sets it to -1.
            /// </summary>
            private int state;
            /// <summary>
            /// Value exposed through both Current properties.
            /// </summary>
            private object current;
            public string directory;
            public PortApp app;
            private PortApp.Onboarding81Scope scope;
            private PortApp.Onboarding81StepScope stepScope;
            private string outputDirectory;
            private string proofPath;
            /// <summary>
            /// Snapshot of the app's game, state, screen, save path and services; RestoreOnboarding
            /// assigns these back and then compares them by reference, so they must be the exact
            /// objects seen before the probe.
            /// </summary>
            private PortGame originalGame;
            private PortState originalState;
            private string originalScreen;
            private string originalSavePath;
            private PortLegacyJourney originalLegacyJourney;
            private PortFieldJournal originalFieldJournal;
            private PortExcavation originalExcavation;
            private PortFieldTrail originalFieldTrail;
            /// <summary>
            /// Enablement snapshot reapplied during teardown and compared again in the
            /// inputRestored and enabledRestored checks.
            /// </summary>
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
            /// <summary>
            /// Copies of the app's onboarding81 fields, written back one by one before
            /// InitializeOnboarding81 rebuilds the views.
            /// </summary>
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
            /// <summary>
            /// Access profile and per-feature access map restored after the onboarding rebuild.
            /// </summary>
            private PortState accessProfile;
            private float nextAccessRefresh;
            private Dictionary<PortJourneyFeature, bool> previousAccess;
            /// <summary>
            /// Objects created for the probe run; teardown destroys or disposes them instead of
            /// restoring them.
            /// </summary>
            private GameObject probeRoot;
            private GameObject probeOverlay;
            private PortGame probeGame;
            private PortLegacyJourney probeLegacyJourney;
            private PortFieldJournal probeFieldJournal;
            private PortFieldTrail probeFieldTrail;
            /// <summary>
            /// Frame capture helper whose Requested, Written and Error counts are copied into the
            /// proof during teardown.
            /// </summary>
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

            /// <summary>
            /// Stores the starting state chosen by the caller; whether Dispose performs cleanup
            /// depends on this value.
            /// </summary>
            [DebuggerHidden]
            public Onboarding81Routine(int state) {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() {
                // Only states -3 and 1 through 37 restore anything, so disposing a routine that
                // never started (0) or already finished (-1) leaves the app untouched.
                if (state == -3 || (state >= 1 && state <= 37)) {
                    try {
                    } finally {
                        // Placing the call in a finally block means the restore still runs if the
                        // empty try is ever given a body that throws.
                        RestoreOnboarding();
                    }
                }
            }

            /// <summary>
            /// Shared cleanup for the Onboarding81Routine enumerator. It runs from Dispose when state is -3 or
            /// 1..37. Setting state to -1 first marks the enumerator finished, so a later Dispose
            /// or MoveNext does not run this teardown a second time.
            /// </summary>
            private void RestoreOnboarding() {
                state = -1;
                // Dispose runs first, then its counters are copied, so the proof records the final
                // totals; a null Error is stored as "".
                captures?.Dispose();
                if (captures != null) {
                    scope.p.asyncRequested = captures.Requested;
                    scope.p.asyncWritten = captures.Written;
                    scope.p.captureError = captures.Error ?? "";
                }
                // The probe game is disabled, its notice handler detached and any keyboard move
                // ended before app.game is switched back, so it stops reacting once it is no
                // longer the active game.
                if (probeGame != null) {
                    probeGame.enabled = false;
                    probeGame.Notice -= noticeHandler;
                    probeGame.EndKeyboardMove();
                }
                app.DisposeOnboarding81();
                app.CloseModal();
                probeFieldTrail?.Dispose();
                probeFieldJournal?.Dispose();
                probeLegacyJourney?.Dispose();
                // Reassigning the saved references is what lets stateRestored and servicesRestored
                // below pass their ReferenceEquals checks.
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
                // The access profile is set after InitializeOnboarding81 returns, so any value
                // that call assigns is replaced by the snapshot.
                app.accessProfile81 = accessProfile;
                app.nextAccessRefresh81 = nextAccessRefresh;
                // The app's own dictionary is cleared and refilled rather than replaced, so it
                // holds exactly the snapshot entries and never shares the snapshot instance.
                app.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> entry in previousAccess) {
                    app.previousAccess81[entry.Key] = entry.Value;
                }
                // The original screen is shown before enablement is reapplied, so the app and game
                // are reenabled on the restored screen.
                app.ShowScreen(originalScreen);
                originalGame.enabled = gameEnabled;
                app.enabled = appEnabled;
                app.isolatedPolicyInput = policyInputIsolated;
                // Each input component may be absent; a null one is skipped here and is also
                // treated as restored in the inputRestored check.
                if (app.desktopInput != null) {
                    app.desktopInput.enabled = desktopInputEnabled;
                }
                if (inputModule != null) {
                    inputModule.enabled = inputModuleEnabled;
                }
                if (raycaster != null) {
                    raycaster.enabled = raycasterEnabled;
                }
                if (eventSystem != null) {
                    eventSystem.enabled = eventSystemEnabled;
                    eventSystem.sendNavigationEvents = sendNavigationEvents;
                    // Selection is restored last so it applies to an event system already set back
                    // to its saved enabled and navigation settings.
                    eventSystem.SetSelectedGameObject(selectedObject);
                }
                // Unity's Destroy is deferred to the end of the frame, so the probe objects are
                // still alive when the checks below run.
                if (probeRoot != null) {
                    UnityEngine.Object.Destroy(probeRoot);
                }
                if (probeOverlay != null) {
                    UnityEngine.Object.Destroy(probeOverlay);
                }
                // Passes only when the app holds the original game and that game still holds the
                // original state object; an equal copy of the state would fail.
                scope.p.stateRestored = ReferenceEquals(app.game, originalGame) && ReferenceEquals(originalGame.State, originalState);
                scope.p.savePathRestored = originalGame.SavePathOverride == originalSavePath;
                scope.p.servicesRestored = ReferenceEquals(app.legacyJourney, originalLegacyJourney) && ReferenceEquals(originalGame.LegacyJourney, originalLegacyJourney) && ReferenceEquals(app.fieldJournal, originalFieldJournal) && ReferenceEquals(app.excavation, originalExcavation) && ReferenceEquals(app.fieldTrail, originalFieldTrail);
                // Requires no overlay left open as well as a matching screen name.
                scope.p.screenRestored = app.currentScreen == originalScreen && app.overlay == null;
                scope.p.enabledRestored = originalGame.enabled == gameEnabled && app.enabled == appEnabled;
                // Each component clause passes when that component is null, so a scene without an
                // event system can still report restored input.
                scope.p.inputRestored = app.isolatedPolicyInput == policyInputIsolated
                    && (app.desktopInput == null || app.desktopInput.enabled == desktopInputEnabled)
                    && (inputModule == null || inputModule.enabled == inputModuleEnabled)
                    && (raycaster == null || raycaster.enabled == raycasterEnabled)
                    && (eventSystem == null || (eventSystem.enabled == eventSystemEnabled && eventSystem.sendNavigationEvents == sendNavigationEvents && eventSystem.currentSelectedGameObject == selectedObject));
                // Compares the source and state by reference and the flags, combat origin and
                // start moves by value; the consumed frame, goal, page and refresh time are
                // restored but not checked here.
                scope.p.onboardingRestored = ReferenceEquals(app.onboardingSource81, onboardingSource) && ReferenceEquals(app.onboardingState81, onboardingState) && app.onboardingCoaching81 == onboardingCoaching && app.onboardingArrival81 == onboardingArrival && app.onboardingHunted81 == onboardingHunted && app.onboardingMoved81 == onboardingMoved && app.onboardingFired81 == onboardingFired && app.onboardingKilled81 == onboardingKilled && app.onboardingBossSeen81 == onboardingBossSeen && app.onboardingWon81 == onboardingWon && app.onboardingReturned81 == onboardingReturned && app.onboardingCombatOrigin81 == onboardingCombatOrigin && app.onboardingStartMoves81 == onboardingStartMoves;
                // sourceUnchanged requires exactly 7 recorded sources and every one of them
                // passing scope.SourceUnchanged. A missing or extra source fails the check even when all
                // listed ones pass.
                scope.p.sourceUnchanged = scope.p.sources.Count == 7 && scope.p.sources.All(scope.SourceUnchanged);
                // The overall flag combines seven checks; sourceUnchanged is recorded but does not
                // affect it.
                scope.p.restored = scope.p.stateRestored && scope.p.savePathRestored && scope.p.servicesRestored && scope.p.screenRestored && scope.p.enabledRestored && scope.p.inputRestored && scope.p.onboardingRestored;
                // The proof is written pretty-printed and overwrites any earlier file at
                // proofPath.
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
                // The state machine cannot be rewound; a new routine must be created to run again.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                { return current; }
            }
        
        }
        
        private sealed partial class Postgame110Routine : IEnumerator<object>, IDisposable, IEnumerator {
            /// <summary>
            /// Resume point of this state machine; Dispose does not inspect it.
            /// </summary>
            private int state;
            private object current;
            public PortApp app;
            public string directory;
            /// <summary>
            /// Session object plus saved app references, enablement flags and onboarding fields
            /// held for this routine's run.
            /// </summary>
            private PortApp.Postgame110Session session;
            private string proofPath;
            private PortState originalState;
            private string originalSavePath;
            private string rosterIdentity;
            private PortLegacyJourney savedLegacy;
            private PortFieldJournal savedJournal;
            private PortExcavation savedExcavation;
            private PortFieldTrail savedTrail;
            private bool originalEnabled;
            private bool appEnabled;
            private bool isolatedInput;
            private bool desktopEnabled;
            private string journalNotice;
            private PortFieldTrail noticeTrail;
            private bool noticeShown;
            private Button retryButton;
            private PortState accessProfile;
            private float accessRefresh;
            private Dictionary<PortJourneyFeature, bool> previousAccess;
            private PortGame onboardingSource;
            private PortState onboardingState;
            private PortBrisatoGuideView onboardingBrisato;
            private RectTransform onboardingCoach;
            private Text coachHeading;
            private Text coachBody;
            private Text coachStatus;
            private Text saveStatus;
            private Button coachAction;
            private List<Button> onboardingButtons;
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
            private bool eventSystemEnabled;
            private bool moduleEnabled;
            private bool raycasterEnabled;
            private bool navigationEvents;
            /// <summary>
            /// Holds an exception caught while pumping nested routines.
            /// </summary>
            private Exception failure;
            /// <summary>
            /// Stack of nested enumerators pumped by this routine.
            /// </summary>
            private Stack<IEnumerator> nestedRoutines;
            private float settleUntil;

            [DebuggerHidden]
            public Postgame110Routine(int state) {
                this.state = state;
            }

            /// <summary>
            /// Disposing performs no cleanup, so nothing saved in the fields is restored through
            /// Dispose.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose() { }
        
        }
        
        
        private sealed partial class NativeTextRender161Routine : IEnumerator<object>, IDisposable, IEnumerator {

            /// <summary>
            /// Called once per frame by the coroutine runner: state 0 sets up, 1 resumes the
            /// nested-routine pump, 2 resumes after the capture flush, 3 writes the final proof;
            /// any other value ends the enumeration.
            /// </summary>
            bool IEnumerator.MoveNext() {
                PortApp app = host;
                switch (state) {
                    case 0: {
                        // Marking the state finished first means an exception during setup leaves
                        // the routine ended instead of retrying setup.
                        state = -1;
                        session = new PortApp.TextRender161Session();
                        session.host = host;
                        Process process = Process.GetCurrentProcess();
                        string[] args = Environment.GetCommandLineArgs();
                        // logFile is the full path of the argument after -logFile; if the flag is
                        // absent or is the last argument, it becomes "". Example: args ending
                        // "-logFile", "run.log" give index n-2, and n-1 < n, so run.log is
                        // resolved to a full path.
                        int logIndex = Array.IndexOf(args, "-logFile");
                        session.p = new Text161Proof {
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
                        // The running executable's hash is recorded alongside its path.
                        session.p.exeSha256 = PortApp.ProgressionSha256(session.p.exe);
                        // The guards file path is resolved relative to Application.dataPath, four
                        // levels up.
                        session.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
                        proofPath = Path.Combine(session.p.output, "native-text-render161-proof.json");
                        // Owner, original state and service references are kept for the
                        // ReferenceEquals checks in FinishRun.
                        session.owner = app.game;
                        originalState = app.game.State;
                        originalLegacyJourney = app.legacyJourney;
                        originalFieldJournal = app.fieldJournal;
                        originalExcavation = app.excavation;
                        originalFieldTrail = app.fieldTrail;
                        session.display = app.displayStore119;
                        session.language = app.languageStore142;
                        session.es = EventSystem.current;
                        // With no current event system the module is also null.
                        session.module = session.es != null ? session.es.GetComponent<StandaloneInputModule>() : null;
                        session.ray = app.canvas.GetComponent<GraphicRaycaster>();
                        // qa and captures start null; the render body may set them, and later
                        // steps destroy or flush them only if it did.
                        session.qa = null;
                        session.captures = null;
                        failure = null;
                        session.began = Time.realtimeSinceStartup;
                        // Input is parked before any nested routine runs and again at the end of
                        // FinishRun.
                        session.ParkInput();
                        // The handlers are kept in fields so FinishRun can unsubscribe them after
                        // the run.
                        noticeHandler = session.RecordNotice;
                        combatHandler = session.RecordCombatEvent;
                        logHandler = session.RecordLog;
                        app.game.Notice += noticeHandler;
                        app.game.CombatEvent += combatHandler;
                        Application.logMessageReceived += logHandler;
                        nestedRoutines = new Stack<IEnumerator>();
                        // PassiveRenderBody is the root enumerator; everything it yields is pumped
                        // by the loop below.
                        nestedRoutines.Push(session.PassiveRenderBody());
                        // Setup falls through to the pump so the first nested step runs in this
                        // same call.
                        break;
                    }
                    case 1:
                        state = -1;
                        break;
                    // The captures flush has been waited on, so finalization can proceed.
                    case 2:
                        state = -1;
                        return FinishRun(app);
                    case 3: {
                        state = -1;
                        // Unity's overloaded null check reports a destroyed object as null; the
                        // Destroy issued before finalization has taken effect because at least one
                        // frame has passed through the yield at the end of FinishRun.
                        session.p.qaObjectDestroyed = session.qa == null;
                        session.p.lastFrame = Time.frameCount;
                        session.p.wallSeconds = Time.realtimeSinceStartup - session.began;
                        // Sixteen flags must all be true, filled in partly by FinishRun and partly
                        // by the session during the run.
                        session.p.readyForClose = session.p.earlyIsolation && session.p.settingsIsolated && session.p.settingsMissing && session.p.profileMissing && session.p.stateUnchanged && session.p.servicesUnchanged && session.p.servicePathsOwned && session.p.welcomeUnchanged && session.p.normalUpdates && session.p.inputParked && session.p.languageRestored && session.p.storeUnchanged && session.p.qaObjectDestroyed && session.p.normalGuardsChecked && session.p.normalGuardsUnchanged && session.p.capturesDrained;
                        // Counts must match exactly: 11 locale selections, 33 label checks (three
                        // per locale), 11 frames, and 11 captures requested and written. For
                        // example, 10 written captures fail the gate even if everything else
                        // passes. Save failures, combat events and runtime exceptions must all be
                        // zero.
                        bool gatePassed = session.p.readyForClose
                            && session.p.localeSelections == 11
                            && session.p.labelChecks == 33
                            && session.p.frames.Count == 11
                            && session.p.captureRequested == 11
                            && session.p.captureWritten == 11
                            && session.p.captureSucceeded
                            && session.p.frames.All(f => f.completedArtifact && f.writerConfirmed)
                            && session.p.saveFailures == 0
                            && session.p.combatEvents == 0
                            && session.p.runtimeExceptions == 0;
                        // The non-short-circuit AND can only clear completed, so an earlier
                        // failure is never overridden by a passing gate.
                        session.p.completed = session.p.completed & gatePassed;
                        // The generic message is used only when no more specific error was
                        // recorded.
                        if (!session.p.completed && string.IsNullOrEmpty(session.p.error)) {
                            session.p.error = "Final passive render integrity/capture gate failed.";
                        }
                        File.WriteAllText(proofPath, JsonUtility.ToJson(session.p, true));
                        UnityEngine.Debug.Log("PORT_NATIVE_TEXT_RENDER161_READY: " + session.p.readyForClose);
                        UnityEngine.Debug.Log(session.p.completed ? "PORT_NATIVE_TEXT_RENDER161_OK: three observed strings/11locales/33literal matches" : "PORT_NATIVE_TEXT_RENDER161_FAILED: " + session.p.error);
                        // Ends the enumeration; Unity stops the coroutine.
                        return false;
                    }
                    default:
                        return false;
                }

                // Depth-first pump: the top enumerator is advanced, an enumerator it yields is
                // pushed and run first, and a finished one is popped and disposed so its parent
                // resumes in the same call. Example: the body yields routine X, X is pushed and
                // its MoveNext yields null, which goes to Unity with state 1; when X ends, the
                // body continues without losing a frame.
                while (nestedRoutines.Count > 0 && failure == null) {
                    object yielded = null;
                    bool advanced = false;
                    try {
                        advanced = nestedRoutines.Peek().MoveNext();
                        if (advanced) {
                            yielded = nestedRoutines.Peek().Current;
                        } else {
                            (nestedRoutines.Pop() as IDisposable)?.Dispose();
                        }
                    } catch (Exception ex) {
                        // An exception from any nested level stops the pump; cleanup is done below
                        // instead of rethrowing.
                        failure = ex;
                    }
                    if (failure != null) {
                        break;
                    }
                    if (!advanced) {
                        continue;
                    }
                    // Only non-enumerator values such as null or Unity yield instructions reach
                    // the caller; enumerators are run inline by the pump.
                    IEnumerator nested = yielded as IEnumerator;
                    if (nested != null) {
                        nestedRoutines.Push(nested);
                        continue;
                    }
                    current = yielded;
                    state = 1;
                    return true;
                }

                // The error is replaced by the failure's text, then every remaining nested
                // enumerator is disposed from the top down. Each dispose exception is appended to
                // the error rather than stopping the cleanup.
                if (failure != null) {
                    session.p.completed = false;
                    session.p.error = failure.ToString();
                    while (nestedRoutines.Count > 0) {
                        try {
                            (nestedRoutines.Pop() as IDisposable)?.Dispose();
                        } catch (Exception ex) {
                            session.p.error = session.p.error + "\nEnumerator:" + ex;
                        }
                    }
                    UnityEngine.Debug.Log("PORT_NATIVE_TEXT_RENDER161_FAILED: " + session.p.error);
                }
                // Runs on both success and failure, so the session's initial language is selected
                // again before the checks in FinishRun.
                try {
                    PortLocalization142.Select(session.p.initialLanguage);
                } catch (Exception ex) {
                    session.p.completed = false;
                    session.p.error = session.p.error + "\nRestoreLanguage:" + ex;
                }
                if (session.qa != null) {
                    UnityEngine.Object.Destroy(session.qa);
                }
                // When captures exist, the value returned by Flush is handed to the caller as
                // Current, and FinishRun runs in state 2 on the next MoveNext.
                if (session.captures != null) {
                    current = session.captures.Flush();
                    state = 2;
                    return true;
                }
                return FinishRun(app);
            }

            /// <summary>
            /// Collects capture statistics, validates each frame file, compares final state against
            /// the snapshots and detaches handlers, then yields once with state 3 so the final
            /// proof is written on the following step.
            /// </summary>
            private bool FinishRun(PortApp app) {
                try {
                    if (session.captures != null) {
                        // The object returned for "gate" is locked while readbacks, workers and
                        // queue count are read, so all three values are read under that lock.
                        lock (PortApp.Manual150Field(session.captures, "gate")) {
                            session.p.captureReadbacks = (int)PortApp.Manual150Field(session.captures, "readbacks");
                            session.p.captureWorkers = (int)PortApp.Manual150Field(session.captures, "workers");
                            session.p.captureQueue = ((ICollection)PortApp.Manual150Field(session.captures, "queue")).Count;
                        }
                        session.p.captureRequested = session.captures.Requested;
                        session.p.captureWritten = session.captures.Written;
                        session.p.captureError = session.captures.Error ?? "";
                        // Drained means the capture helper reports finished with no readbacks,
                        // workers or queued items left.
                        session.p.capturesDrained = session.captures.Finished && session.p.captureReadbacks == 0 && session.p.captureWorkers == 0 && session.p.captureQueue == 0;
                        session.p.captureSucceeded = session.captures.Succeeded;
                        session.captures.Dispose();
                    } else {
                        // With no captures requested there is nothing to drain.
                        session.p.capturesDrained = true;
                    }
                    foreach (Text161Frame frame in session.p.frames) {
                        string framePath = Path.Combine(session.p.output, frame.file);
                        // A missing frame keeps its other fields at their defaults and so fails
                        // completedArtifact in the gate.
                        frame.exists = File.Exists(framePath);
                        if (!frame.exists) {
                            continue;
                        }
                        try {
                            byte[] bytes = File.ReadAllBytes(framePath);
                            frame.bytes = bytes.Length;
                            frame.sha256 = PortApp.ProgressionSha256(framePath);
                            string validationError;
                            // The bytes are validated as a complete PNG of the frame's recorded
                            // width and height; the reason for any failure goes to
                            // validationError.
                            frame.completedArtifact = PortApp.Class159CompletePng(bytes, frame.width, frame.height, out validationError);
                            frame.validationError = validationError;
                            frame.written = frame.completedArtifact;
                            // Requires the whole capture run to succeed with written equal to
                            // requested; for example, 11 requested and 10 written make every frame
                            // unconfirmed, including valid ones.
                            frame.writerConfirmed = session.p.captureSucceeded && session.p.captureWritten == session.p.captureRequested && frame.completedArtifact;
                            if (!frame.completedArtifact) {
                                // A frame that fails validation is copied to a side file.
                                // CreateNew throws if that file already exists, so an earlier copy
                                // is never overwritten and the error is recorded instead.
                                frame.archiveFile = frame.file + ".artifact.bin";
                                try {
                                    using (FileStream archive = new FileStream(Path.Combine(session.p.output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                                        archive.Write(bytes, 0, bytes.Length);
                                    }
                                } catch (Exception ex) {
                                    frame.archiveError = ex.ToString();
                                }
                            }
                        } catch (Exception ex) {
                            // An error reading or hashing the frame is recorded on the frame, and
                            // the loop moves on to the next frame.
                            frame.readError = ex.ToString();
                        }
                    }
                    session.p.finalLanguage = PortLocalization142.Language;
                    session.p.languageRestored = session.p.finalLanguage == session.p.initialLanguage;
                    session.p.finalStoreLanguage = app.languageStore142?.Language;
                    session.p.storeUnchanged = ReferenceEquals(app.displayStore119, session.display) && ReferenceEquals(app.languageStore142, session.language) && session.p.finalStoreLanguage == session.p.initialStoreLanguage;
                    session.p.finalStateJson = JsonUtility.ToJson(app.game.State);
                    // Requires the same game, the same state object and identical serialized JSON,
                    // so an in-place change to the state fails even when the reference matches.
                    session.p.stateUnchanged = ReferenceEquals(app.game, session.owner) && ReferenceEquals(app.game.State, originalState) && session.p.finalStateJson == session.p.initialStateJson;
                    session.p.servicesUnchanged = ReferenceEquals(app.legacyJourney, originalLegacyJourney) && ReferenceEquals(app.game.LegacyJourney, originalLegacyJourney) && ReferenceEquals(app.fieldJournal, originalFieldJournal) && ReferenceEquals(app.excavation, originalExcavation) && ReferenceEquals(app.fieldTrail, originalFieldTrail);
                    // The app must be back on the welcome screen with no overlay, no journey, no
                    // combat, no pending combat choice and auto-combat inactive.
                    session.p.welcomeUnchanged = app.currentScreen == "welcome" && app.overlay == null && app.game.State.screen == "welcome" && !app.game.IsJourney && !app.game.State.inCombat && !app.game.State.pendingCombatChoice && !app.game.State.autoCombat.active;
                    // The pattern matches any file whose name begins with the profile's file name;
                    // for example, a profile named p.json also catches p.json.tmp.
                    session.p.profileMissing = !Directory.GetFiles(session.p.output, Path.GetFileName(session.p.profile) + "*").Any();
                    session.p.settingsMissing = !Directory.GetFiles(session.p.output, "desktop-display119.json*").Any() && !Directory.GetFiles(session.p.output, "desktop-language142.json*").Any();
                    session.p.normalUpdates = app.game.enabled && app.enabled;
                    session.RecordServiceBindings();
                    // Guards are rechecked only when some were recorded during the run.
                    if (session.p.normalGuards.Count > 0) {
                        session.CheckNormalGuards(true);
                    }
                    session.ParkInput();
                } catch (Exception ex) {
                    session.p.completed = false;
                    session.p.error = session.p.error + "\nFinalization:" + ex;
                }
                // Unsubscription sits outside the try so the handlers are removed even when
                // finalization throws.
                app.game.Notice -= noticeHandler;
                app.game.CombatEvent -= combatHandler;
                Application.logMessageReceived -= logHandler;
                // Yielding null waits one frame before state 3, which lets the deferred Destroy of
                // the QA object complete.
                current = null;
                state = 3;
                return true;
            }
        
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                { return current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() {
                // Rewinding is not supported; a new routine instance is needed for another run.
                throw new NotSupportedException();
            }
            
            object IEnumerator.Current { [DebuggerHidden] get
            	{ return current; }
            }
        }
    }
}
