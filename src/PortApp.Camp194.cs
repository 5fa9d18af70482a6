/*
 * Runs scripted diagnostic sessions inside PortApp as hand-written iterator state machines, each
 * advanced one MoveNext at a time by a caller such as a Unity coroutine. Camp194HostRoutine picks
 * a capture scenario from command-line switches, parks input, runs the session's scenario, flushes
 * the captured frames and writes a JSON proof. Campaign101HostRoutine snapshots host, input and
 * access state, runs the audit session's steps, drains pending work after a failure, restores the
 * host, and then writes and checks its proof. Both routines flatten nested IEnumerator steps on a
 * stack and pass only non-enumerator values out to the caller. Both use negative state numbers to
 * mark which resources Dispose still has to release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        private sealed partial class Camp194ProbeRoutine : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// The non-generic Current returns the same field as the generic view.
            /// </summary>
            object System.Collections.IEnumerator.Current {
                [DebuggerHidden]
                get { return current; }
            }
            /// <summary>
            /// Reset throws, so a probe routine runs only once and a fresh instance is needed to
            /// run it again.
            /// </summary>
            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset() { throw new NotSupportedException(); }

        }
        private sealed class Camp194HostRoutine : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// 0 before Begin, -3 while only the process handle is held, -4 while the capture is
            /// also held and steps are running, 1 suspended after yielding a step value, 2
            /// suspended after yielding the capture flush, -1 finished with everything released.
            /// </summary>
            private int state;
            private object current;
            public PortApp host;
            private PortApp.Camp194Session locals;
            private Process process;
            /// <summary>
            /// The delegates are kept in fields so Complete unsubscribes the exact instances that
            /// Begin subscribed.
            /// </summary>
            private Action<string> noticeHandler;
            private Application.LogCallback logHandler;
            private Action<PortOrbital, PortProjectile> weaponHandler;
            /// <summary>
            /// A stack of running enumerators. The top one is advanced, and the one below resumes
            /// when it finishes, so a scenario can yield sub-routines that run inline.
            /// </summary>
            private Stack<IEnumerator> steps;

            [DebuggerHidden]
            public Camp194HostRoutine(int state) {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() {
                int s = state;
                // States 1, 2 and -4 hold both the capture and the process, so both are released.
                // State -3 holds only the process. The finally releases the process handle even if
                // disposing the capture throws.
                if (s == -4 || s == -3 || s == 1 || s == 2) {
                    try {
                        if (s != -3) {
                            ReleaseCapture();
                        }
                    } finally {
                        ReleaseProcess();
                    }
                }
            }

            bool IEnumerator.MoveNext() {
                // handled stays false only when an exception escapes, for example from Begin or
                // Complete. The finally then disposes the routine so held resources are released
                // before the exception reaches the caller.
                bool handled = false;
                try {
                    PortApp app = host;
                    switch (state) {
                    case 0:
                        state = -1;
                        Begin(app);
                        break;
                    case 1:
                        // Resuming after a yielded step value. The state returns to -4 so that a
                        // failure in the loop below still disposes both resources.
                        state = -4;
                        break;
                    case 2:
                        state = -4;
                        // This is the call after the flush has been yielded. It writes the proof,
                        // then releases the capture and the process, which leaves state -1 so
                        // later calls return false.
                        Complete(app);
                        ReleaseCapture();
                        ReleaseProcess();
                        handled = true;
                        return false;
                    default:
                        handled = true;
                        return false;
                    }

                    // Each pass advances the top enumerator. A finished one is popped and
                    // disposed, and its parent resumes in the same call. A yielded enumerator is
                    // pushed and started at once. Any other value, such as a wait instruction or
                    // null, is handed to the caller with state 1.
                    while (steps.Count > 0) {
                        object value;
                        try {
                            if (!steps.Peek().MoveNext()) {
                                IDisposable finished = steps.Pop() as IDisposable;
                                if (finished != null) {
                                    finished.Dispose();
                                }
                                continue;
                            }
                            value = steps.Peek().Current;
                        } catch (Exception ex) {
                            // An exception from a step is recorded as the proof error and ends the
                            // loop. The run still falls through to leaving combat, flushing and
                            // writing the proof instead of aborting.
                            locals.proof.error = ex.ToString();
                            break;
                        }
                        IEnumerator nested = value as IEnumerator;
                        if (nested != null) {
                            steps.Push(nested);
                            continue;
                        }
                        current = value;
                        state = 1;
                        handled = true;
                        return true;
                    }

                    // Reached when the scenario finishes or fails. Combat is left before the
                    // flush, and the flush result is yielded with state 2 so that the next call
                    // runs Complete.
                    if (app.game.State.inCombat) {
                        app.game.ExitCombat();
                    }
                    current = locals.capture.Flush();
                    state = 2;
                    handled = true;
                    return true;
                } finally {
                    if (!handled) {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void Begin(PortApp app) {
                locals = new PortApp.Camp194Session();
                locals.app = host;
                string[] args = Environment.GetCommandLineArgs();
                // Example: the arguments "game -logFile out.log" give index 1, and 2 < 3, so
                // logFile becomes the full path of out.log. If "-logFile" is the last argument, 1
                // + 1 >= 2 and logFile is empty.
                int logIndex = Array.IndexOf(args, "-logFile");
                process = Process.GetCurrentProcess();
                // Set as soon as the process handle is held, so an exception while building the
                // proof below makes Dispose release the handle.
                state = -3;
                locals.proof = new PortApp.CampProof194 {
                    pid = process.Id,
                    width = Screen.width,
                    height = Screen.height,
                    output = app.campOutput194,
                    profile = app.campProfile194,
                    exe = Path.GetFullPath(process.MainModule.FileName),
                    logFile = logIndex < 0 || logIndex + 1 >= args.Length ? "" : Path.GetFullPath(args[logIndex + 1])
                };
                locals.proof.exeSha = PortApp.ProgressionSha256(locals.proof.exe);
                // A switch counts only when it appears exactly once. A repeated switch counts as
                // absent.
                locals.iconOnly = args.Count(PortApp.ProofLambdas.avy.IsIcon195Switch) == 1;
                locals.scene = args.Count(PortApp.ProofLambdas.avy.IsScene196Switch) == 1;
                locals.progression = args.Count(PortApp.ProofLambdas.avy.IsProgression197Switch) == 1;
                locals.journeyChanges = args.Count(PortApp.ProofLambdas.avy.IsJourneyChanges198Switch) == 1;
                locals.clarity = args.Count(PortApp.ProofLambdas.avy.IsPlaytest199Switch) == 1;
                locals.opening = args.Count(PortApp.ProofLambdas.avy.IsOpening200Switch) == 1;
                locals.balance = args.Count(PortApp.ProofLambdas.avy.IsPlayability201Switch) == 1;
                locals.prizes = args.Count(PortApp.ProofLambdas.avy.IsPrizes202Switch) == 1;
                locals.guardians = args.Count(PortApp.ProofLambdas.avy.IsGuardians203Switch) == 1;

                // These blocks run in order and each one overwrites version and frames. If several
                // switches are set, the last matching block wins, up to the guardians set.
                if (locals.iconOnly) {
                    locals.proof.version = 195;
                    locals.proof.frames = new string[] {
                        "195-01-guide-spear.png",
                        "195-02-guide-move.png",
                        "195-03-guide-loot.png",
                        "195-04-spear.png",
                        "195-05-spear-overview.png"
                    };
                }
                if (locals.scene) {
                    locals.proof.version = 196;
                    locals.proof.frames = new string[] {
                        "196-01-start.png",
                        "196-02-walk.png",
                        "196-03-camp.png",
                        "196-04-trace.png",
                        "196-05-audio.png"
                    };
                }
                if (locals.progression) {
                    locals.proof.version = 197;
                    locals.proof.frames = new string[] {
                        "197-01-stones.png",
                        "197-02-locked.png",
                        "197-03-fossil.png",
                        "197-04-earned.png",
                        "197-05-upgrade.png",
                        "197-06-new-hit.png"
                    };
                }
                if (locals.journeyChanges) {
                    locals.proof.version = 198;
                    locals.proof.frames = new string[] {
                        "198-01-reserve.png",
                        "198-02-guide.png",
                        "198-03-route.png",
                        "198-04-savanna.png",
                        "198-05-allies.png",
                        "198-06-ally-shot.png"
                    };
                }
                if (locals.clarity) {
                    locals.proof.version = 199;
                    locals.proof.frames = new string[] {
                        "199-01-spear.png",
                        "199-02-guardian-tip.png",
                        "199-03-guardian-aura.png",
                        "199-04-recovery.png"
                    };
                }
                if (locals.opening) {
                    locals.proof.version = 200;
                    locals.proof.frames = new string[] {
                        "200-01-dawn.png",
                        "200-02-fossil.png",
                        "200-03-trail.png",
                        "200-04-title.png",
                        "200-05-arrival.png"
                    };
                }
                if (locals.balance) {
                    locals.proof.version = 201;
                    locals.proof.frames = new string[] {
                        "201-01-dawn.png",
                        "201-02-fossil.png",
                        "201-03-trail.png",
                        "201-04-title.png",
                        "201-05-arrival.png",
                        "201-06-weapon-lock.png",
                        "201-07-weapon-unlocked.png"
                    };
                }
                if (locals.prizes) {
                    locals.proof.version = 202;
                    locals.proof.frames = new string[] {
                        "202-01-first-reward.png",
                        "202-02-weapon-prices.png",
                        "202-03-health-search.png"
                    };
                }
                if (locals.guardians) {
                    locals.proof.version = 203;
                    locals.proof.frames = new string[] {
                        "203-01-warning.png",
                        "203-02-impact.png",
                        "203-03-settlement.png"
                    };
                }

                locals.es = EventSystem.current;
                StandaloneInputModule module = locals.es.GetComponent<StandaloneInputModule>();
                // Input is parked before capture starts. The policy flag is raised, and desktop
                // input, the standalone input module and navigation events are turned off, so only
                // the scenario drives the game.
                app.isolatedPolicyInput = true;
                app.desktopInput.enabled = false;
                if (module != null) {
                    module.enabled = false;
                }
                locals.es.sendNavigationEvents = false;
                // The capture is sized to the chosen frame list. Complete later compares the
                // number of frames written against that same length.
                locals.capture = new PortQaFrameCapture(locals.proof.output, locals.proof.frames.Length, 30f);
                // Both resources are now held, so Dispose releases both the capture and the
                // process.
                state = -4;
                noticeHandler = locals.OnNotice;
                logHandler = locals.OnLog;
                // Cleared before the weapon handler is subscribed.
                locals.useNewWeapon = false;
                weaponHandler = locals.OnWeaponReleased;
                app.game.WeaponReleased193 += weaponHandler;
                app.game.Notice += noticeHandler;
                Application.logMessageReceived += logHandler;
                // The scenario starts as the only entry on the step stack. MoveNext begins
                // advancing it in the same call.
                steps = new Stack<IEnumerator>();
                steps.Push(locals.RunScenario());
            }

            private void Complete(PortApp app) {
                PortApp.CampProof194 proof = locals.proof;
                // drained needs the capture to report finished and every requested frame to be
                // written. completed also needs no recorded error, a successful capture, exactly
                // one written file per expected frame, and zero save failures and exceptions.
                proof.captures = locals.capture.Requested;
                proof.written = locals.capture.Written;
                proof.drained = locals.capture.Finished && proof.captures == proof.written;
                proof.completed = proof.error.Length == 0
                    && locals.capture.Succeeded
                    && proof.written == proof.frames.Length
                    && proof.saveFailures == 0
                    && proof.exceptions == 0;
                // Unsubscribed through the same delegate instances that Begin stored, so each
                // removal matches its subscription.
                app.game.WeaponReleased193 -= weaponHandler;
                app.game.Notice -= noticeHandler;
                Application.logMessageReceived -= logHandler;
                // The raycaster, app and game are disabled after the run. inputParked records
                // whether desktop input, navigation events, app and game all read as disabled at
                // this point.
                GraphicRaycaster raycaster = app.canvas.GetComponent<GraphicRaycaster>();
                if (raycaster != null) {
                    raycaster.enabled = false;
                }
                app.enabled = false;
                app.game.enabled = false;
                proof.inputParked = !app.desktopInput.enabled
                    && !locals.es.sendNavigationEvents
                    && !app.enabled
                    && !app.game.enabled;
                // The proof is written to camp194-proof.json in the output folder, then a log
                // marker carries the completed flag and the error text.
                File.WriteAllText(Path.Combine(proof.output, "camp194-proof.json"), JsonUtility.ToJson(proof, true));
                UnityEngine.Debug.Log("PORT_CAMP194_READY: " + proof.completed + " " + proof.error);
            }

            private void ReleaseProcess() {
                // Setting -1 first means a later Dispose does nothing.
                state = -1;
                if (process != null) {
                    process.Dispose();
                }
            }

            private void ReleaseCapture() {
                // Moving to -3 leaves only the process for Dispose, so the capture is not disposed
                // twice.
                state = -3;
                if (locals.capture != null) {
                    locals.capture.Dispose();
                }
            }

            object IEnumerator<object>.Current {
                [DebuggerHidden]
                get { return current; }
            }
            [DebuggerHidden]
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current {
                [DebuggerHidden]
                get { return current; }
            }
        }
        private sealed partial class Campaign101HostRoutine : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// 0 before Begin, -3 while steps or restoration are in progress, 1 suspended after a
            /// step value, 2 waiting a frame for pending work, 3 suspended after the batch flush, 4
            /// restored and waiting to report, -1 done.
            /// </summary>
            private int state;
            private object current;
            public PortApp host;
            public string directory;
            private PortApp.Campaign101Session session;
            private string proofPath;
            /// <summary>
            /// A snapshot of host fields taken in Begin, so RestoreHost can put them back after the
            /// audit.
            /// </summary>
            private PortState originalState;
            private string originalSavePath;
            private string originalLockedNotice;
            private PortLegacyJourney originalLegacyJourney;
            private PortFieldJournal originalFieldJournal;
            private PortExcavation originalExcavation;
            private PortFieldTrail originalFieldTrail;
            private bool originalGameEnabled;
            private bool originalAppEnabled;
            private bool originalIsolatedInput;
            private bool originalDesktopInputEnabled;
            private bool originalEventSystemEnabled;
            private bool originalModuleEnabled;
            private bool originalRaycasterEnabled;
            private bool originalNavigationEvents;
            private PortState originalAccessProfile;
            private float originalNextAccessRefresh;
            private Dictionary<PortJourneyFeature, bool> originalPreviousAccess;
            /// <summary>
            /// The first exception thrown by any step. Once it is set, no further step is advanced.
            /// </summary>
            private Exception failure;
            private Stack<IEnumerator> nestedRoutines;
            /// <summary>
            /// The realtime limit for waiting on session.pending after a failure.
            /// </summary>
            private float drainDeadline;

            [DebuggerHidden]
            public Campaign101HostRoutine(int state) {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() {
                int s = state;
                // States -3, 1, 2 and 3 still owe a call to RestoreHost. States 4 and -1 have already made
                // it through Release.
                if (s == -3 || s == 1 || s == 2 || s == 3) {
                    RestoreHost();
                }
            }

            bool IEnumerator.MoveNext() {
                // Every resumed state moves to -3 before doing its work, so an exception escaping
                // here makes Dispose run RestoreHost. State 4 moves to -1 first, so a failing
                // Report does not restore twice.
                bool handled = false;
                try {
                    PortApp app = host;
                    bool yielded;
                    switch (state) {
                    case 0:
                        state = -1;
                        Begin(app);
                        // After Begin, steps start in the same call. If none of them yields a
                        // value, FinishSteps decides between releasing at once and draining after
                        // a failure.
                        yielded = AdvanceSteps() || FinishSteps();
                        break;
                    case 1:
                        state = -3;
                        yielded = AdvanceSteps() || FinishSteps();
                        break;
                    case 2:
                        state = -3;
                        // Rechecks pending work once per frame until it clears or the deadline
                        // passes.
                        yielded = WaitForPending();
                        break;
                    case 3:
                        state = -3;
                        // Runs on the call after the batch flush has been yielded.
                        yielded = Release();
                        break;
                    case 4:
                        state = -1;
                        Report();
                        yielded = false;
                        break;
                    default:
                        yielded = false;
                        break;
                    }
                    handled = true;
                    return yielded;
                } finally {
                    if (!handled) {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void Begin(PortApp app) {
                session = new PortApp.Campaign101Session();
                session.app = host;
                // The output folder is resolved to a full path and created before the proof paths
                // are built from it.
                session.output = Path.GetFullPath(directory);
                Directory.CreateDirectory(session.output);
                proofPath = Path.Combine(session.output, "campaign-audit101-proof.json");
                session.summaryPath = Path.Combine(session.output, "campaign-audit101-summary.json");
                // This check runs while state is still -1. If it fails, nothing has been changed
                // yet and Dispose has nothing to restore.
                PortApp.Campaign101Require(!File.Exists(proofPath) && !File.Exists(session.summaryPath), "refuse existing diagnostic overwrite");
                session.proof = new PortApp.Campaign101HostProof {
                    summary = session.summaryPath
                };
                session.original = app.game;
                originalState = session.original.State;
                originalSavePath = session.original.SavePathOverride;
                session.oldScreen = app.currentScreen;
                originalLockedNotice = app.lastLockedJournalNotice100;
                originalLegacyJourney = app.legacyJourney;
                originalFieldJournal = app.fieldJournal;
                originalExcavation = app.excavation;
                originalFieldTrail = app.fieldTrail;
                originalGameEnabled = session.original.enabled;
                originalAppEnabled = app.enabled;
                originalIsolatedInput = app.isolatedPolicyInput;
                // The null guards make each missing component or event system read as disabled in
                // the snapshot.
                originalDesktopInputEnabled = app.desktopInput != null && app.desktopInput.enabled;
                session.es = EventSystem.current;
                session.module = session.es != null ? session.es.GetComponent<StandaloneInputModule>() : null;
                session.ray = app.canvas.GetComponent<GraphicRaycaster>();
                originalEventSystemEnabled = session.es != null && session.es.enabled;
                originalModuleEnabled = session.module != null && session.module.enabled;
                originalRaycasterEnabled = session.ray != null && session.ray.enabled;
                originalNavigationEvents = session.es != null && session.es.sendNavigationEvents;
                session.oldSelection = session.es != null ? session.es.currentSelectedGameObject : null;
                originalAccessProfile = app.accessProfile81;
                originalNextAccessRefresh = app.nextAccessRefresh81;
                // This is a copy, so later changes to the live access dictionary leave the
                // snapshot unchanged.
                originalPreviousAccess = new Dictionary<PortJourneyFeature, bool>(app.previousAccess81);
                // The session's object references and pending count start empty, so they reflect
                // only this run.
                session.holder = null;
                session.fixture = null;
                session.legacy = null;
                session.journal = null;
                session.dig = null;
                session.trail = null;
                session.batch = null;
                session.pending = 0;
                failure = null;
                session.notices = session.OnNotice;
                // From here Dispose calls RestoreHost.
                state = -3;
                nestedRoutines = new Stack<IEnumerator>();
                nestedRoutines.Push(session.RunSteps());
            }

            private bool AdvanceSteps() {
                // Stops when the stack empties or a step throws. A finished step is popped and
                // disposed, and the loop resumes its parent. A yielded enumerator is pushed and
                // started immediately. Any other value is yielded to the caller with state 1.
                // Returns false when nothing was yielded.
                while (nestedRoutines.Count > 0 && failure == null) {
                    object value = null;
                    bool moved = false;
                    try {
                        moved = nestedRoutines.Peek().MoveNext();
                        if (moved) {
                            value = nestedRoutines.Peek().Current;
                        } else {
                            IDisposable finished = nestedRoutines.Pop() as IDisposable;
                            if (finished != null) {
                                finished.Dispose();
                            }
                        }
                    } catch (Exception ex) {
                        // The exception is kept instead of rethrown, so the routine can still
                        // clean up, restore and report.
                        failure = ex;
                    }
                    if (failure != null || !moved) {
                        continue;
                    }
                    IEnumerator nested = value as IEnumerator;
                    if (nested != null) {
                        nestedRoutines.Push(nested);
                        continue;
                    }
                    current = value;
                    state = 1;
                    return true;
                }
                return false;
            }

            private bool FinishSteps() {
                // Without a failure, the run goes straight to release, with no wait on pending
                // work and no batch flush.
                if (failure == null) {
                    return Release();
                }
                // The error text is the exception type name, a colon, and the exception message.
                session.proof.error = failure.GetType().Name + ": " + failure.Message;
                // Remaining steps are disposed from the top down. Exceptions are swallowed so that
                // each step still gets disposed.
                while (nestedRoutines.Count > 0) {
                    try {
                        IDisposable step = nestedRoutines.Pop() as IDisposable;
                        if (step != null) {
                            step.Dispose();
                        }
                    } catch (Exception) {
                    }
                }
                // Example: a failure at realtime 12.0 gives a deadline of 17.0, so pending work
                // gets at most about five seconds to clear.
                drainDeadline = Time.realtimeSinceStartup + 5f;
                return WaitForPending();
            }

            private bool WaitForPending() {
                // While work is pending and time remains, yield null for one frame and come back
                // here with state 2.
                if (session.pending > 0 && Time.realtimeSinceStartup < drainDeadline) {
                    current = null;
                    state = 2;
                    return true;
                }
                // Requested captures in the batch are flushed and the flush result is yielded.
                // State 3 sends the next call to Release.
                if (session.batch != null && session.batch.Requested > 0) {
                    current = session.batch.Flush();
                    state = 3;
                    return true;
                }
                return Release();
            }

            /// <summary>
            /// The step stack is dropped before RestoreHost runs. State 4 then yields one frame so Report
            /// runs after the restore.
            /// </summary>
            private bool Release() {
                nestedRoutines = null;
                RestoreHost();
                current = null;
                state = 4;
                return true;
            }

            private void Report() {
                PortApp.Campaign101HostProof proof = session.proof;
                // objectsDestroyed is true when the session holder reads as null at report time.
                proof.objectsDestroyed = session.holder == null;
                // The proof is written before the check, so the file exists even when the
                // requirement fails.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
                // All eight flags must hold, and the message carries the recorded error text.
                PortApp.Campaign101Require(
                    proof.completed
                        && proof.restored
                        && proof.objectsDestroyed
                        && proof.existingSavesUnchanged
                        && proof.sourceUnchanged
                        && proof.copyMatched
                        && proof.earnedBaselineMatched
                        && proof.sourceJournalMatched,
                    "host/source/input/object restoration; " + proof.error);
                // Logged after the check, with the outcome, the goal flag and the number of
                // captures written.
                UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT101_OK: valid bounded diagnostic outcome=" + proof.outcome
                    + " goalReached=" + proof.goalReached
                    + " captures=" + proof.captureWritten);
            }
        }
    }
}
