/*
 * Runs in-game verification passes as hand-built IEnumerator state machines that a Unity coroutine
 * runner steps one call at a time. Each routine does its setup on the first MoveNext, then drives
 * a stack of nested enumerators: it advances the top one, pushes any IEnumerator it yields, pops
 * finished ones, and hands every other yielded value back to the runner. Technique205MatrixRoutine
 * parks input, records weapon events and six frame captures, then writes a technique proof.
 * Theriz94HostRoutine snapshots app, service and input state, runs its session, restores that
 * state in Finish and writes a proof of the restoration. Disposing at states that hold resources
 * runs Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class rs : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Returns the value stored for the runner on the last yield; both Current
            /// implementations return the same field.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Throws NotSupportedException, so a run can't be restarted; a new instance is needed.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// The non-generic view returns the same stored value as the generic one.
            /// </summary>
            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }

        /// <summary>
        /// States: 0 means setup is pending, 1 means suspended inside the body, 2 means the capture
        /// flush has been yielded, -3 means running with the process handle held, and -1 means
        /// finished or in setup before the handle exists.
        /// </summary>
        private sealed class Technique205MatrixRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Chooses the branch in MoveNext and decides in Dispose whether Finish must run.
            /// </summary>
            private int state;

            /// <summary>
            /// The value handed to the runner on each yield, such as the capture flush result.
            /// </summary>
            private object current;

            /// <summary>
            /// Must be set before the first MoveNext, because setup reads its game, input and
            /// output settings.
            /// </summary>
            public PortApp app;

            /// <summary>
            /// Per-run object that holds the proof, capture and recorded lists; its methods serve
            /// both as the body and as event recorders, so events land where the body reads them.
            /// </summary>
            private Technique205Run scope;

            /// <summary>
            /// Handle of the running process taken during setup; Finish disposes it.
            /// </summary>
            private System.Diagnostics.Process process;

            /// <summary>
            /// Kept so state 2 removes the same delegate that setup added to WeaponReleased193.
            /// </summary>
            private Action<PortOrbital, PortProjectile> releasedHandler;

            /// <summary>
            /// Kept so state 2 removes the same delegate that setup added to WeaponImpact204.
            /// </summary>
            private Action<PortProjectile, Vector2, float> impactHandler;

            /// <summary>
            /// Kept so state 2 removes the same delegate that setup added to Notice.
            /// </summary>
            private Action<string> noticeHandler;

            /// <summary>
            /// Kept so state 2 removes the same log callback that setup added to
            /// Application.logMessageReceived.
            /// </summary>
            private Application.LogCallback logHandler;

            /// <summary>
            /// Stack of running enumerators; the top is the innermost routine, and the body sits at
            /// the bottom.
            /// </summary>
            private Stack<IEnumerator> routines;

            [global::System.Diagnostics.DebuggerHidden]
            public Technique205MatrixRoutine(int initialState)
            {
                // Passing 0 makes the first MoveNext do setup; any value other than 0, 1 or 2
                // makes MoveNext return false at once.
                this.state = initialState;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                int num = this.state;
                // Same unsigned range test as in Theriz94HostRoutine, narrowed to states 1 and 2, plus -3.
                // Disposing at any of these runs Finish, which releases the process handle.
                if (num == -3 || (uint)(num - 1) <= 1U)
                {
                    // Finish sets state to -1, so a second Dispose finds no matching state and
                    // does nothing.
                    try
                    {
                    }
                    finally
                    {
                        this.Finish();
                    }
                }
            }

            /// <summary>
            /// Each call either does setup or resumes, then steps the stack until something must be
            /// yielded; state 2 finalises the proof and ends the run.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // Every return path sets this; if an exception escapes instead, the finally block
                // disposes, which releases the process when state is -3.
                bool handled = false;
                try
                {
                    PortApp portApp = this.app;
                    switch (this.state)
                    {
                        case 0:
                            // State stays -1 until the process handle exists, so a throw before
                            // that point leaves Dispose with nothing to release.
                            this.state = -1;
                            this.scope = new Technique205Run();
                            this.scope.cxe = this.app;
                            this.scope.args = Environment.GetCommandLineArgs();
                            // Gives -1 when "-logFile" is absent.
                            int logIndex = Array.IndexOf(this.scope.args, "-logFile");
                            this.process = System.Diagnostics.Process.GetCurrentProcess();
                            // From here on a failure that escapes MoveNext disposes the process
                            // through Finish.
                            this.state = -3;
                            // Resolves the executable path of the running process so the proof
                            // records an absolute path and its hash.
                            string exe = Path.GetFullPath(this.process.MainModule.FileName);
                            TechniqueProof205 proof = new TechniqueProof205();
                            proof.pid = this.process.Id;
                            proof.width = Screen.width;
                            proof.height = Screen.height;
                            proof.output = portApp.weaponOutput193;
                            proof.profile = portApp.weaponProfile193;
                            proof.exe = exe;
                            proof.exeSha = PortApp.ProgressionSha256(exe);
                            // Empty when the flag is missing or is the last argument. For args
                            // {"game", "-logFile"} the index is 1, and 1 + 1 >= 2 gives ""; for
                            // {"game", "-logFile", "run.log"} it gives the full path of run.log.
                            proof.logFile = (logIndex < 0 || logIndex + 1 >= this.scope.args.Length) ? "" : Path.GetFullPath(this.scope.args[logIndex + 1]);
                            this.scope.proof = proof;
                            // EventSystem.current must be non-null here, since the next lines call
                            // into it without a check.
                            this.scope.es = EventSystem.current;
                            StandaloneInputModule component = this.scope.es.GetComponent<StandaloneInputModule>();
                            // Parks normal input before the body runs: the isolated-policy flag is
                            // set, and desktop input, the standalone module and navigation events
                            // are all turned off.
                            portApp.isolatedPolicyInput = true;
                            portApp.desktopInput.enabled = false;
                            if (component != null)
                            {
                                component.enabled = false;
                            }
                            this.scope.es.sendNavigationEvents = false;
                            // Six here matches the written == 6 test that decides completion in
                            // state 2.
                            this.scope.capture = new PortQaFrameCapture(this.scope.proof.output, 6, 30f);
                            // Clears the per-run values the recorders and body fill in, so each
                            // run starts from empty lists and no lead or direction.
                            this.scope.active = null;
                            this.scope.firstFrame = -1;
                            this.scope.shots = new List<PortProjectile>();
                            this.scope.hits = new List<float>();
                            this.scope.firstDirection = Vector2.zero;
                            this.scope.lead = null;
                            // Binding once keeps the delegate instances, so unsubscribing in state
                            // 2 removes exactly these.
                            this.releasedHandler = this.scope.RecordRelease;
                            this.impactHandler = this.scope.RecordImpact;
                            this.noticeHandler = this.scope.RecordNotice;
                            this.logHandler = this.scope.RecordLog;
                            // These subscriptions last until state 2 removes them.
                            portApp.game.WeaponReleased193 += this.releasedHandler;
                            portApp.game.WeaponImpact204 += this.impactHandler;
                            portApp.game.Notice += this.noticeHandler;
                            Application.logMessageReceived += this.logHandler;
                            // The body is the only routine at the start; nested routines it yields
                            // are pushed above it.
                            this.routines = new Stack<IEnumerator>();
                            this.routines.Push(this.scope.RunBody());
                            break;
                        // Resumed after a plain value was yielded; control goes on to the stack
                        // loop.
                        case 1:
                            this.state = -3;
                            break;
                        // Reached on the call after the capture flush was yielded; it seals the
                        // proof, unhooks events, disables UI and writes the file.
                        case 2:
                            this.state = -3;
                            // Counts are read here, before the capture is disposed below.
                            this.scope.proof.captures = this.scope.capture.Requested;
                            this.scope.proof.written = this.scope.capture.Written;
                            // True only when the capture has finished and every request was
                            // written; for example 6 requested and 5 written gives false.
                            this.scope.proof.drained = this.scope.capture.Finished && this.scope.proof.captures == this.scope.proof.written;
                            // Completed needs no recorded error, a successful capture, exactly six
                            // frames written, a reload, and zero save failures and exceptions.
                            this.scope.proof.completed = this.scope.proof.error.Length == 0 && this.scope.capture.Succeeded && this.scope.proof.written == 6 && this.scope.proof.reloaded && this.scope.proof.saveFailures == 0 && this.scope.proof.exceptions == 0;
                            this.scope.capture.Dispose();
                            portApp.game.WeaponReleased193 -= this.releasedHandler;
                            portApp.game.WeaponImpact204 -= this.impactHandler;
                            portApp.game.Notice -= this.noticeHandler;
                            Application.logMessageReceived -= this.logHandler;
                            // No saved state is put back in this routine: the raycaster, app and
                            // game stay disabled after the run.
                            GraphicRaycaster raycaster = portApp.canvas.GetComponent<GraphicRaycaster>();
                            if (raycaster != null)
                            {
                                raycaster.enabled = false;
                            }
                            portApp.enabled = false;
                            portApp.game.enabled = false;
                            // Confirms all four parts of the parked input are off after the run.
                            this.scope.proof.inputParked = !portApp.desktopInput.enabled && !this.scope.es.sendNavigationEvents && !portApp.enabled && !portApp.game.enabled;
                            // Writes indented JSON into the capture output directory, replacing
                            // any earlier file of that name.
                            File.WriteAllText(Path.Combine(this.scope.proof.output, "technique205-proof.json"), JsonUtility.ToJson(this.scope.proof, true));
                            // Log marker that carries the completed flag and any error text.
                            Debug.Log("PORT_TECHNIQUE205_READY: " + this.scope.proof.completed + " " + this.scope.proof.error);
                            // Finish releases the process and sets state to -1, so later MoveNext
                            // calls fall to default and return false.
                            this.Finish();
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }
                    // A finished top routine is popped and disposed, and its parent resumes on the
                    // next pass; a yielded IEnumerator is pushed and starts in the same call; any
                    // other value is returned to the runner.
                    while (this.routines.Count > 0)
                    {
                        object step;
                        try
                        {
                            if (!this.routines.Peek().MoveNext())
                            {
                                IDisposable disposable = this.routines.Pop() as IDisposable;
                                if (disposable != null)
                                {
                                    disposable.Dispose();
                                }
                                continue;
                            }
                            step = this.routines.Peek().Current;
                        }
                        catch (Exception ex)
                        {
                            // The full exception text goes into the proof; leaving the loop still
                            // leads to the flush and to state 2, where the non-empty error makes
                            // completed false.
                            this.scope.proof.error = ex.ToString();
                            break;
                        }
                        // Nested routines run inline in the same frame rather than being passed to
                        // the runner.
                        IEnumerator nested = step as IEnumerator;
                        if (nested != null)
                        {
                            this.routines.Push(nested);
                            continue;
                        }
                        // For example, a yielded wait object goes to the runner, and the next
                        // MoveNext enters case 1 and resumes the same top routine.
                        this.current = step;
                        this.state = 1;
                        handled = true;
                        return true;
                    }
                    // Combat is ended before the final flush, so the run never finishes in combat.
                    if (portApp.game.State.inCombat)
                    {
                        portApp.game.ExitCombat();
                    }
                    // The flush result is yielded to the runner; the following call enters state 2
                    // to read the capture counts.
                    this.current = this.scope.capture.Flush();
                    this.state = 2;
                    handled = true;
                    return true;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void Finish()
            {
                this.state = -1;
                if (this.process != null)
                {
                    this.process.Dispose();
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }

        /// <summary>
        /// States: 0 means setup, 1 means resume the session body, 2 means a one-frame pause after
        /// a failure, 3 and 4 mean waiting for the boss result modal, 5 means after the capture
        /// flush, 6 means the final check, -3 means running with state changed, and -1 means done.
        /// </summary>
        private sealed class Theriz94HostRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Chooses the MoveNext branch; Dispose runs Finish only at -3 or states 1 to 5.
            /// </summary>
            private int state;

            private object current;

            /// <summary>
            /// Must be set before the first MoveNext; setup snapshots its game, screen, services
            /// and input.
            /// </summary>
            public PortApp app;

            /// <summary>
            /// Output directory; setup resolves it to a full path and creates it if missing.
            /// </summary>
            public string directory;

            /// <summary>
            /// Session object that holds the proof, the original game, the input components and the
            /// event handlers shared by the body and Finish.
            /// </summary>
            private Theriz94Session scope;

            /// <summary>
            /// Target of theriz94-proof.json; setup requires that no file exists there yet, and
            /// both Finish and state 6 write it.
            /// </summary>
            private string proofPath;

            /// <summary>
            /// The saved fields below are captured in setup, written back by Finish, then compared
            /// again to set the restored flags.
            /// </summary>
            private PortState savedState;

            private string savedSavePath;

            private string savedRosterIdentity;

            private PortLegacyJourney savedLegacyJourney;

            private PortFieldJournal savedFieldJournal;

            private PortExcavation savedExcavation;

            private PortFieldTrail savedFieldTrail;

            /// <summary>
            /// Enabled and input flags read in setup; a missing component is recorded as false.
            /// </summary>
            private bool gameWasEnabled;

            private bool appWasEnabled;

            private bool wasIsolatedPolicyInput;

            private bool desktopInputWasEnabled;

            private bool eventSystemWasEnabled;

            private bool moduleWasEnabled;

            private bool raycasterWasEnabled;

            private bool navigationWasSent;

            /// <summary>
            /// Access-profile snapshot; the dictionary is a copy, so changes to the live one during
            /// the run leave it unchanged.
            /// </summary>
            private PortState savedAccessProfile;

            private float savedAccessRefresh;

            private Dictionary<PortJourneyFeature, bool> savedAccess;

            /// <summary>
            /// First exception thrown by any stacked routine; once set it stops the stepping loop.
            /// </summary>
            private Exception failure;

            /// <summary>
            /// Stack of running session routines, with the session body at the bottom; set to null
            /// once stepping is over.
            /// </summary>
            private Stack<IEnumerator> routines;

            /// <summary>
            /// Real-time cutoff for the boss result wait, set to five seconds after state 3 begins.
            /// </summary>
            private float resultDeadline;

            [global::System.Diagnostics.DebuggerHidden]
            public Theriz94HostRoutine(int initialState)
            {
                // Passing 0 makes the first MoveNext do setup.
                this.state = initialState;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Covers -3 and 1 to 5 through an unsigned range test: 0 wraps to a large value
                // and 6 gives 5, and both fail. State 6 is left out because Finish has already run
                // by then.
                int num = this.state;
                if (num == -3 || (uint)(num - 1) <= 4U)
                {
                    try
                    {
                    }
                    finally
                    {
                        // Finish sets state to -1, so a repeated Dispose does nothing.
                        this.Finish();
                    }
                }
            }

            /// <summary>
            /// Setup and stepping share one call; later states handle failure, the result wait, the
            /// flush and the final check.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    PortApp portApp = this.app;
                    // Set by the switch to choose which phase runs after it; if neither is set,
                    // control goes straight to Finish.
                    bool runSteps = false;
                    bool awaitResult = false;
                    switch (this.state)
                    {
                        case 0:
                            // State stays -1 during setup, so if the overwrite check or a snapshot
                            // throws, Dispose does not run Finish against a partly filled
                            // snapshot.
                            this.state = -1;
                            this.scope = new Theriz94Session();
                            this.scope.app = this.app;
                            this.scope.output = Path.GetFullPath(this.directory);
                            Directory.CreateDirectory(this.scope.output);
                            this.proofPath = Path.Combine(this.scope.output, "theriz94-proof.json");
                            // The condition holds only when no proof file exists at the path yet.
                            PortApp.Theriz94Require(!File.Exists(this.proofPath), "refuse proof overwrite");
                            Theriz94Proof theriz94Proof = new Theriz94Proof();
                            theriz94Proof.width = Screen.width;
                            theriz94Proof.height = Screen.height;
                            // The caption flag is true when "-portThornCaption97" appears anywhere
                            // among the command-line arguments.
                            theriz94Proof.caption97Enabled = (Array.IndexOf(Environment.GetCommandLineArgs(), "-portThornCaption97") >= 0);
                            this.scope.p = theriz94Proof;
                            this.scope.original = portApp.game;
                            // Snapshot begins: game state, save path, screen and services, checked
                            // again after restoration.
                            this.savedState = this.scope.original.State;
                            this.savedSavePath = this.scope.original.SavePathOverride;
                            this.scope.oldScreen = portApp.currentScreen;
                            this.savedRosterIdentity = portApp.resultRosterIdentity;
                            this.savedLegacyJourney = portApp.legacyJourney;
                            this.savedFieldJournal = portApp.fieldJournal;
                            this.savedExcavation = portApp.excavation;
                            this.savedFieldTrail = portApp.fieldTrail;
                            this.gameWasEnabled = this.scope.original.enabled;
                            this.appWasEnabled = portApp.enabled;
                            this.wasIsolatedPolicyInput = portApp.isolatedPolicyInput;
                            this.desktopInputWasEnabled = portApp.desktopInput != null && portApp.desktopInput.enabled;
                            this.scope.es = EventSystem.current;
                            // Each input component is looked up only when an EventSystem exists;
                            // otherwise it stays null and Finish skips it.
                            this.scope.module = this.scope.es != null ? this.scope.es.GetComponent<StandaloneInputModule>() : null;
                            this.scope.ray = portApp.canvas.GetComponent<GraphicRaycaster>();
                            this.eventSystemWasEnabled = this.scope.es != null && this.scope.es.enabled;
                            this.moduleWasEnabled = this.scope.module != null && this.scope.module.enabled;
                            this.raycasterWasEnabled = this.scope.ray != null && this.scope.ray.enabled;
                            this.navigationWasSent = this.scope.es != null && this.scope.es.sendNavigationEvents;
                            this.scope.oldSelection = this.scope.es != null ? this.scope.es.currentSelectedGameObject : null;
                            this.savedAccessProfile = portApp.accessProfile81;
                            this.savedAccessRefresh = portApp.nextAccessRefresh81;
                            // Copies the entries so the snapshot is separate from
                            // previousAccess81.
                            this.savedAccess = new Dictionary<PortJourneyFeature, bool>(portApp.previousAccess81);
                            this.scope.holder = null;
                            this.scope.preview = null;
                            this.scope.fixture = null;
                            this.scope.legacy = null;
                            this.scope.journal = null;
                            this.scope.trail = null;
                            this.scope.captures = null;
                            BindingFlags bindingAttr = BindingFlags.Instance | BindingFlags.NonPublic;
                            // Non-public instance methods of PortGame looked up by reflection; a
                            // name that isn't found yields a null MethodInfo.
                            this.scope.tick = typeof(PortGame).GetMethod("CombatTick", bindingAttr);
                            this.scope.spawn = typeof(PortGame).GetMethod("SpawnBoss", bindingAttr);
                            this.scope.damage = typeof(PortGame).GetMethod("DamageEnemy", bindingAttr);
                            // One WaitForEndOfFrame instance is kept and reused for every
                            // end-of-frame wait.
                            this.scope.end = new WaitForEndOfFrame();
                            // Handlers are bound once so Finish can remove the same delegates from
                            // the fixture.
                            this.scope.notices = this.scope.OnNotice;
                            this.scope.combat = this.scope.OnCombat;
                            this.scope.creature = this.scope.OnCreature;
                            // Finish removes the app's HandleCombatEvent from the fixture only
                            // when this flag is true.
                            this.scope.subscribedResult = false;
                            this.failure = null;
                            // From here on Dispose runs Finish, so any escape restores the
                            // snapshot.
                            this.state = -3;
                            this.routines = new Stack<IEnumerator>();
                            this.routines.Push(this.scope.Run());
                            runSteps = true;
                            break;
                        // Resumed after a plain value was yielded; the stack loop continues.
                        case 1:
                            this.state = -3;
                            runSteps = true;
                            break;
                        // Reached on the call after the failure yield; it yields null once more,
                        // then enters the result wait.
                        case 2:
                            this.state = -3;
                            this.current = null;
                            this.state = 3;
                            handled = true;
                            return true;
                        // The result wait and the flush are reached only through state 2, which
                        // only the failure path sets; a body that ends normally goes straight to
                        // Finish.
                        case 3:
                            this.state = -3;
                            // Real time is used, so the wait keeps counting even when the time
                            // scale is zero.
                            this.resultDeadline = Time.realtimeSinceStartup + 5.0f;
                            awaitResult = true;
                            break;
                        // Keeps checking the modal against the deadline on each frame.
                        case 4:
                            this.state = -3;
                            awaitResult = true;
                            break;
                        // After the capture flush was yielded; control goes to Finish.
                        case 5:
                            this.state = -3;
                            break;
                        // State is set to -1 first, so Dispose does nothing from here on.
                        case 6:
                            this.state = -1;
                            // Finish only queued Destroy and then yielded once; by this later
                            // call, Unity's null comparison reports destroyed objects as null.
                            this.scope.p.objectsDestroyed = this.scope.holder == null && this.scope.preview == null;
                            // Rewrites the proof that Finish wrote, now with objectsDestroyed
                            // included.
                            File.WriteAllText(this.proofPath, JsonUtility.ToJson(this.scope.p, true));
                            // Passes only when Finish set the outcome to "passed" and both objects
                            // are gone; the message carries any recorded error.
                            PortApp.Theriz94Require(this.scope.p.outcome == "passed" && this.scope.p.objectsDestroyed, "full source/state/service/input/object restoration; " + this.scope.p.error);
                            Debug.Log("PORT_THERIZ94_OK: twenty mirrored previews, eight native event frames, five complete traces and two controlled Stage10 kills; no Ally role.");
                            // Caption figures are logged only when the run enabled captions from
                            // the command line.
                            if (this.scope.p.caption97Enabled)
                            {
                                Debug.Log("PORT_THORN_CAPTION97_OK: samples=" + this.scope.p.captionSamples + " minimumSourceGap=" + this.scope.p.captionMinGap);
                            }
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }
                    if (runSteps)
                    {
                        // Stepping stops as soon as a failure is stored, even if routines remain
                        // on the stack.
                        while (this.routines.Count > 0 && this.failure == null)
                        {
                            object step = null;
                            bool advanced = false;
                            try
                            {
                                // MoveNext and Current are both read inside the try, so an
                                // exception from either becomes the stored failure.
                                advanced = this.routines.Peek().MoveNext();
                                if (advanced)
                                {
                                    step = this.routines.Peek().Current;
                                }
                                else
                                {
                                    // A finished routine is popped and disposed; its parent
                                    // resumes on the next pass.
                                    IDisposable disposable = this.routines.Pop() as IDisposable;
                                    if (disposable != null)
                                    {
                                        disposable.Dispose();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.failure = ex;
                            }
                            if (this.failure != null)
                            {
                                break;
                            }
                            if (!advanced)
                            {
                                continue;
                            }
                            // A yielded IEnumerator runs inline in the same frame instead of going
                            // to the runner.
                            IEnumerator nested = step as IEnumerator;
                            if (nested != null)
                            {
                                this.routines.Push(nested);
                                continue;
                            }
                            // Any other value, including null, is yielded to the runner, and state
                            // 1 resumes the stack next time.
                            this.current = step;
                            this.state = 1;
                            handled = true;
                            return true;
                        }
                        if (this.failure != null)
                        {
                            // Records only the type name and message, for example
                            // "InvalidOperationException: bad state".
                            this.scope.p.error = this.failure.GetType().Name + ": " + this.failure.Message;
                            // Every remaining routine is disposed; errors during disposal are
                            // swallowed so the ones below still get disposed.
                            while (this.routines.Count > 0)
                            {
                                try
                                {
                                    IDisposable disposable = this.routines.Pop() as IDisposable;
                                    if (disposable != null)
                                    {
                                        disposable.Dispose();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Yields one frame before the result wait in states 2 and 3.
                            this.current = null;
                            this.state = 2;
                            handled = true;
                            return true;
                        }
                    }
                    if (awaitResult)
                    {
                        // Waits frame by frame while the boss result modal stays open. For
                        // example, with the deadline at start + 5, the modal still open at 3 s
                        // means another yield, and the wait ends at 5 s or when the modal closes.
                        if (portApp.modalId == "bossResult" && Time.realtimeSinceStartup < this.resultDeadline)
                        {
                            this.current = null;
                            this.state = 4;
                            handled = true;
                            return true;
                        }
                        // True only when no overlay remains and the modal is no longer bossResult,
                        // so a timeout with the modal still open records false.
                        this.scope.p.resultLifecycleDrained = (portApp.overlay == null && portApp.modalId != "bossResult");
                        this.scope.p.eventPngs = this.scope.p.frames.Count;
                        // Flushes only if a capture exists and something was requested; otherwise
                        // control goes directly to Finish.
                        if (this.scope.captures != null && this.scope.captures.Requested > 0)
                        {
                            this.current = this.scope.captures.Flush();
                            this.state = 5;
                            handled = true;
                            return true;
                        }
                    }
                    // Finish runs before the final yield so Destroy can complete before state 6
                    // checks the objects.
                    this.routines = null;
                    this.Finish();
                    this.current = null;
                    this.state = 6;
                    handled = true;
                    return true;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Finish undoes the run in order: capture totals, then preview and fixture handlers,
            /// the modal, services, saved fields, screen, enabled flags and input, then the holder.
            /// Afterwards it compares everything with the snapshot and writes the proof with the
            /// outcome.
            /// </summary>
            private void Finish()
            {
                // Setting -1 first means a Dispose that follows does not run Finish again.
                this.state = -1;
                PortApp obj = this.app;
                if (this.scope.captures != null)
                {
                    // The totals are added to whatever the proof already counted.
                    this.scope.p.asyncRequested += this.scope.captures.Requested;
                    this.scope.p.asyncWritten += this.scope.captures.Written;
                    this.scope.captures.Dispose();
                    // The error is read after Dispose, and a null error becomes an empty string.
                    this.scope.p.captureError = (this.scope.captures.Error ?? "");
                }
                if (this.scope.preview != null)
                {
                    // Deactivates the preview first, because Destroy takes effect only later.
                    this.scope.preview.SetActive(false);
                    UnityEngine.Object.Destroy(this.scope.preview);
                }
                if (this.scope.fixture != null)
                {
                    this.scope.fixture.Notice -= this.scope.notices;
                    this.scope.fixture.CombatEvent -= this.scope.combat;
                    this.scope.fixture.CreatureEvent -= this.scope.creature;
                    // Removes the app handler only if the session attached it.
                    if (this.scope.subscribedResult)
                    {
                        this.scope.fixture.CombatEvent -= obj.HandleCombatEvent;
                    }
                    this.scope.fixture.EndKeyboardMove();
                }
                // The modal is closed before the old screen is shown, so screenRestored can see no
                // overlay.
                obj.CloseModal();
                // Services made for the run are disposed if present; the saved ones are reassigned
                // below.
                this.scope.trail?.Dispose();
                this.scope.journal?.Dispose();
                this.scope.legacy?.Dispose();
                obj.game = this.scope.original;
                obj.legacyJourney = this.savedLegacyJourney;
                obj.fieldJournal = this.savedFieldJournal;
                obj.excavation = this.savedExcavation;
                obj.fieldTrail = this.savedFieldTrail;
                obj.resultRosterIdentity = this.savedRosterIdentity;
                obj.accessProfile81 = this.savedAccessProfile;
                obj.nextAccessRefresh81 = this.savedAccessRefresh;
                // Clearing before copying removes any keys that were added during the run.
                obj.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> keyValuePair in this.savedAccess)
                {
                    obj.previousAccess81[keyValuePair.Key] = keyValuePair.Value;
                }
                obj.ShowScreen(this.scope.oldScreen);
                this.scope.original.enabled = this.gameWasEnabled;
                obj.enabled = this.appWasEnabled;
                obj.isolatedPolicyInput = this.wasIsolatedPolicyInput;
                if (obj.desktopInput != null)
                {
                    obj.desktopInput.enabled = this.desktopInputWasEnabled;
                }
                if (this.scope.module != null)
                {
                    this.scope.module.enabled = this.moduleWasEnabled;
                }
                if (this.scope.ray != null)
                {
                    this.scope.ray.enabled = this.raycasterWasEnabled;
                }
                // Enabled state, navigation and the previous selection go back together on the
                // same EventSystem.
                if (this.scope.es != null)
                {
                    this.scope.es.enabled = this.eventSystemWasEnabled;
                    this.scope.es.sendNavigationEvents = this.navigationWasSent;
                    this.scope.es.SetSelectedGameObject(this.scope.oldSelection);
                }
                if (this.scope.holder != null)
                {
                    UnityEngine.Object.Destroy(this.scope.holder);
                }
                // The object casts compare references directly, without Unity's overloaded
                // equality.
                this.scope.p.stateRestored = ((object)obj.game == (object)this.scope.original && this.scope.original.State == this.savedState);
                this.scope.p.savePathRestored = (this.scope.original.SavePathOverride == this.savedSavePath);
                // Also checks that the original game's LegacyJourney still matches the saved one.
                this.scope.p.servicesRestored = (obj.legacyJourney == this.savedLegacyJourney && this.scope.original.LegacyJourney == this.savedLegacyJourney && obj.fieldJournal == this.savedFieldJournal && obj.excavation == this.savedExcavation && obj.fieldTrail == this.savedFieldTrail);
                this.scope.p.screenRestored = (obj.currentScreen == this.scope.oldScreen && obj.overlay == null);
                this.scope.p.enabledRestored = (this.scope.original.enabled == this.gameWasEnabled && obj.enabled == this.appWasEnabled);
                // A component that was absent in setup counts as restored.
                this.scope.p.inputRestored = obj.isolatedPolicyInput == this.wasIsolatedPolicyInput
                    && (obj.desktopInput == null || obj.desktopInput.enabled == this.desktopInputWasEnabled)
                    && (this.scope.module == null || this.scope.module.enabled == this.moduleWasEnabled)
                    && (this.scope.ray == null || this.scope.ray.enabled == this.raycasterWasEnabled)
                    && (this.scope.es == null || (this.scope.es.enabled == this.eventSystemWasEnabled && this.scope.es.sendNavigationEvents == this.navigationWasSent && this.scope.es.currentSelectedGameObject == this.scope.oldSelection));
                // Needs exactly seven recorded sources, each of which passes SourceMatches.
                this.scope.p.sourceUnchanged = (this.scope.p.sources.Count == 7 && this.scope.p.sources.All(this.scope.SourceMatches));
                // Restored needs all six restoration checks to be true.
                this.scope.p.restored = (this.scope.p.stateRestored && this.scope.p.savePathRestored && this.scope.p.servicesRestored && this.scope.p.screenRestored && this.scope.p.enabledRestored && this.scope.p.inputRestored);
                // "passed" needs a completed session, full restoration and unchanged sources;
                // anything else gives "failed".
                this.scope.p.outcome = ((this.scope.p.completed && this.scope.p.restored && this.scope.p.sourceUnchanged) ? "passed" : "failed");
                // This write happens even on failure paths, so a proof exists whenever Finish
                // runs.
                File.WriteAllText(this.proofPath, JsonUtility.ToJson(this.scope.p, true));
                Debug.Log("PORT_THERIZ94_RESTORED: " + this.scope.p.restored);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Throws NotSupportedException; a new instance is needed to run again.
                throw new NotSupportedException();
            }

            /// <summary>
            /// Returns the value stored for the runner on the last yield.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// The non-generic view returns the same stored value.
            /// </summary>
            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }

        private sealed partial class TutorialPractice132Routine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Holds the position of this routine's state machine.
            /// </summary>
            private int state;

            private object current;

            /// <summary>
            /// The PortApp instance this routine works on.
            /// </summary>
            public PortApp host;

            /// <summary>
            /// Output directory for this routine's proof.
            /// </summary>
            public string directory;

            private Tutorial132Session scope;

            private string proofPath;

            /// <summary>
            /// Holds a PortState value together with a string form and a path.
            /// </summary>
            private PortState beforeState;

            private string beforeJson;

            private string beforePath;

            private string residentIdentity;

            private PortLegacyJourney oldLegacy;

            private PortFieldJournal oldJournal;

            private PortExcavation oldDig;

            private PortFieldTrail oldTrail;

            private bool oldGameEnabled;

            private bool oldAppEnabled;

            private bool oldPolicyInput;

            private bool oldDesktopEnabled;

            private string oldNotice;

            private PortFieldTrail oldPendingTrail;

            private bool oldPendingShown;

            private Button oldPendingRetry;

            private PortState oldProfileState;

            private float oldProfileRefresh;

            private Dictionary<PortJourneyFeature, bool> oldProfileAccess;

            /// <summary>
            /// Fields for onboarding: source game, state, view, text elements, buttons, progress
            /// flags and counters.
            /// </summary>
            private PortGame oldOnboardingSource;

            private PortState oldOnboardingState;

            private PortBrisatoGuideView oldOnboardingBrisato;

            private RectTransform oldOnboardingCoach;

            private Text oldOnboardingHeading;

            private Text oldOnboardingBody;

            private Text oldOnboardingStatus;

            private Text oldOnboardingSave;

            private Button oldOnboardingAction;

            private List<Button> oldOnboardingButtons;

            private bool oldOnboardingArrival;

            private bool oldOnboardingDismissed;

            private bool oldOnboardingCoaching;

            private bool oldOnboardingSkipFailed;

            private bool oldOnboardingRetryPractice;

            private bool oldOnboardingHunted;

            private bool oldOnboardingMoved;

            private bool oldOnboardingFired;

            private bool oldOnboardingKilled;

            private bool oldOnboardingBoss;

            private bool oldOnboardingWon;

            private bool oldOnboardingReturned;

            private Vector2 oldOnboardingOrigin;

            private int oldOnboardingStart;

            private int oldOnboardingConsumed;

            private int oldOnboardingGoal;

            private int oldOnboardingPage;

            private float oldOnboardingRefresh;

            private PortTutorialPhase132 oldCardPhase;

            private bool oldDialogue;

            private bool oldPending;

            private bool esEnabled;

            private bool moduleEnabled;

            private bool rayEnabled;

            private bool esNav;

            /// <summary>
            /// Holds an exception, as the failure field does in Theriz94HostRoutine.
            /// </summary>
            private Exception failure;

            /// <summary>
            /// Stack of enumerators, of the same kind the other routines step.
            /// </summary>
            private Stack<IEnumerator> routines;

            /// <summary>
            /// A float deadline, like the result-wait cutoff in Theriz94HostRoutine.
            /// </summary>
            private float resultDeadline;

            [global::System.Diagnostics.DebuggerHidden]
            public TutorialPractice132Routine(int initialState)
            {
                // Stores the starting state passed by the caller.
                this.state = initialState;
            }

            /// <summary>
            /// Dispose does nothing here, so disposing this routine runs no cleanup at any state.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
