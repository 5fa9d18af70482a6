/*
 * Runs the campaign audit 104 and 107 diagnostics as resumable coroutines that borrow the live
 * PortApp host and then put it back. On the first step, each routine takes a snapshot of the host:
 * its game, screen, services, enable flags, input components, selection and access cache. It then
 * drives the session body through a stack of nested enumerators and hands only plain yield values
 * to its caller. When the body ends or throws, the routine gathers failure evidence, waits for
 * pending captures, flushes the screenshot batch and calls RestoreHost, which writes the
 * restoration checks to the proof JSON. One call later, a final step confirms the holder object is
 * gone and requires every success flag.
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
        private sealed partial class Campaign104HostRoutine : global::System.Collections.Generic.IEnumerator<object>, global::System.Collections.IEnumerator, global::System.IDisposable
        {
            /// <summary>
            /// Each call advances one step. State 0 takes the snapshot and starts the body, 1
            /// resumes the nested stack, 2 re-checks pending captures, 3 follows the flush, and 4
            /// does the final check; any other state ends the sequence. handled marks a normal
            /// exit, so only an exception that escapes reaches the Dispose in the finally block.
            /// </summary>
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    // These two flags choose which phases below the switch run on this call. Case
                    // 3 sets neither, so it goes straight to restoration.
                    bool runNested = false;
                    bool waitForCaptures = false;
                    switch (state)
                    {
                        case 0:
                            // The state stays -1 during setup. If the overwrite check or any
                            // capture below throws, the finally block's Dispose finds no protected
                            // state and does not restore from a half-taken snapshot.
                            state = -1;
                            scope = new Campaign104HostSession();
                            scope.app = host;
                            // GetFullPath resolves a relative directory against the process
                            // working directory, and CreateDirectory does nothing when the folder
                            // already exists.
                            scope.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(scope.output);
                            proofPath = Path.Combine(scope.output, "campaign-audit104-proof.json");
                            scope.summaryPath = Path.Combine(scope.output, "campaign-audit104-summary.json");
                            // The run stops before the host is touched if either output file is
                            // already present, so an earlier proof or summary is never replaced.
                            Campaign104Require(!File.Exists(proofPath) && !File.Exists(scope.summaryPath), "refuse existing diagnostic overwrite");
                            scope.proof = new Campaign104HostProof
                            {
                                summary = scope.summaryPath
                            };
                            // Everything from here to the access cache is captured so RestoreHost can put
                            // it back by reference and by value, and then check each item.
                            scope.original = host.game;
                            originalState = scope.original.State;
                            originalSavePath = scope.original.SavePathOverride;
                            scope.oldScreen = host.currentScreen;
                            originalLockedNotice = host.lastLockedJournalNotice100;
                            originalLegacyJourney = host.legacyJourney;
                            originalFieldJournal = host.fieldJournal;
                            originalExcavation = host.excavation;
                            originalFieldTrail = host.fieldTrail;
                            originalGameEnabled = scope.original.enabled;
                            originalAppEnabled = host.enabled;
                            originalIsolatedInput = host.isolatedPolicyInput;
                            // When desktopInput is missing, the stored flag is false. RestoreHost
                            // then skips it, and the input check treats the missing component as
                            // matching.
                            originalDesktopInputEnabled = (host.desktopInput != null && host.desktopInput.enabled);
                            scope.es = EventSystem.current;
                            // The input module is looked up only on the current EventSystem. With
                            // no EventSystem, the module and selection are null and the event
                            // flags are false.
                            scope.module = ((!(scope.es != null)) ? null : scope.es.GetComponent<StandaloneInputModule>());
                            // If the canvas has no GraphicRaycaster, ray is null and the raycaster
                            // is neither restored nor compared later.
                            scope.ray = host.canvas.GetComponent<GraphicRaycaster>();
                            originalEventSystemEnabled = (scope.es != null && scope.es.enabled);
                            originalModuleEnabled = (scope.module != null && scope.module.enabled);
                            originalRaycasterEnabled = (scope.ray != null && scope.ray.enabled);
                            originalNavigationEvents = (scope.es != null && scope.es.sendNavigationEvents);
                            scope.oldSelection = ((!(scope.es != null)) ? null : scope.es.currentSelectedGameObject);
                            originalAccessProfile = host.accessProfile81;
                            originalNextAccessRefresh = host.nextAccessRefresh81;
                            // The access cache is copied, because the live dictionary may be
                            // mutated while the diagnostic runs. RestoreHost clears it and refills it from
                            // this copy.
                            originalPreviousAccess = new Dictionary<PortJourneyFeature, bool>(host.previousAccess81);
                            // Session objects start as null and pending starts at zero, so
                            // RestoreHost and the failure path can tell which pieces the body
                            // actually created before it stopped.
                            scope.holder = null;
                            scope.fixture = null;
                            scope.legacy = null;
                            scope.journal = null;
                            scope.dig = null;
                            scope.trail = null;
                            scope.batch = null;
                            scope.pending = 0;
                            // failure holds the first exception thrown by any nested routine. It
                            // must be null for the driving loop below to run.
                            failure = null;
                            scope.diagnosticOwnsFailure = false;
                            scope.hostStarted = Time.realtimeSinceStartup;
                            // The handler is kept as a delegate so RestoreHost can remove the same
                            // delegate from fixture.Notice.
                            scope.notices = scope.OnNotice;
                            // State -3 marks the protected region. Dispose calls RestoreHost only in -3 or
                            // 1..3, so abandoning the routine mid-run still restores the host.
                            state = -3;
                            routines = new Stack<IEnumerator>();
                            // The session body sits at the bottom of the stack, and the top is
                            // always the routine being advanced.
                            routines.Push(scope.Run());
                            runNested = true;
                            break;
                        // Case 1 resumes the nested stack after the caller has handled a plain
                        // yield value.
                        case 1:
                            state = -3;
                            runNested = true;
                            break;
                        // Case 2 re-tests the capture drain after the one-frame wait.
                        case 2:
                            state = -3;
                            waitForCaptures = true;
                            break;
                        // Case 3 follows the flush yield. Because neither flag is set, control
                        // falls to restoration.
                        case 3:
                            state = -3;
                            break;
                        case 4:
                            state = -1;
                            // The holder was destroyed in RestoreHost on the previous frame, and Unity's
                            // overloaded == reports a destroyed object as null. So this check only
                            // passes one frame after Destroy, which is why state 4 is a separate
                            // yield.
                            scope.proof.objectsDestroyed = (scope.holder == null);
                            // The proof is written again, now with the destroyed flag, before the
                            // requirement check. So the file on disk holds the final flags even
                            // when the check throws.
                            File.WriteAllText(proofPath, JsonUtility.ToJson(scope.proof, true));
                            // The state is already -1 here, so if this check throws, Dispose does
                            // not restore a second time. Besides restored, it requires the
                            // completion, save, source, copy, baseline, journal and excavation
                            // flags.
                            Campaign104Require(scope.proof.completed && scope.proof.restored && scope.proof.objectsDestroyed && scope.proof.existingSavesUnchanged && scope.proof.sourceUnchanged && scope.proof.copyMatched && scope.proof.earnedBaselineMatched && scope.proof.sourceJournalMatched && scope.proof.excavationSourceFresh && scope.proof.excavationFinalFresh && scope.proof.journalNativeBackupMaintained, "host/source/input/object restoration; " + scope.proof.error);
                            UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT104_OK: valid bounded diagnostic outcome=" + scope.proof.outcome + " goalReached=" + scope.proof.goalReached + " captures=" + scope.proof.captureWritten);
                            handled = true;
                            return false;
                        // State -1 and any unknown value end the enumeration without doing any
                        // work.
                        default:
                            handled = true;
                            return false;
                    }
                    if (runNested)
                    {
                        // One call may advance several routines. A finished child is popped and
                        // its parent resumed at once, and a yielded enumerator is pushed and
                        // started straight away, all within the same frame.
                        while (routines.Count > 0 && failure == null)
                        {
                            object current = null;
                            bool moved = false;
                            try
                            {
                                // An exception from MoveNext or Current is caught into failure
                                // instead of propagating, so the host is still restored along the
                                // normal path below.
                                moved = routines.Peek().MoveNext();
                                if (moved)
                                {
                                    current = routines.Peek().Current;
                                }
                                else
                                {
                                    (routines.Pop() as IDisposable)?.Dispose();
                                }
                            }
                            catch (Exception error)
                            {
                                failure = error;
                            }
                            if (failure != null)
                            {
                                break;
                            }
                            if (!moved)
                            {
                                continue;
                            }
                            // Yielded enumerators are driven inline instead of being handed to the
                            // caller. This includes Unity's CustomYieldInstruction, which
                            // implements IEnumerator.
                            IEnumerator nested = current as IEnumerator;
                            if (nested != null)
                            {
                                routines.Push(nested);
                                continue;
                            }
                            // Any other value, including null or a wait instruction, goes to the
                            // caller. State 1 resumes this loop on the next call.
                            currentValue = current;
                            state = 1;
                            handled = true;
                            return true;
                        }
                        // Control reaches here when the stack empties or a failure stops the loop,
                        // and both outcomes then go on to the capture wait.
                        waitForCaptures = true;
                        if (failure != null)
                        {
                            scope.proof.outcome = "diagnostic-error";
                            // The error text joins the exception type and message with the last
                            // notice, the last save failure and the current operation recorded on
                            // the proof when the failure happened.
                            scope.proof.error = failure.GetType().Name + ": " + failure.Message + "; hostLastNotice=" + scope.proof.lastNotice + " hostLastSaveFailure=" + scope.proof.lastSaveFailureNotice + " hostOperation=" + scope.proof.currentOperation;
                            // Fixture state is serialized before any service is disposed, so the
                            // JSON shows the state at the point of failure.
                            if (scope.fixture != null)
                            {
                                scope.proof.failureStateTiming = "Host failure after native API/diagnostic return, before host service disposal";
                                scope.proof.failureStateJson = JsonUtility.ToJson(scope.fixture.State);
                                scope.proof.failureStatsJson = JsonUtility.ToJson(scope.fixture.State.achievementStats);
                            }
                            // If the body already wrote a summary that carries failureEvidence,
                            // its four evidence fields replace those just taken from the fixture.
                            // A read or parse error is appended to proof.error instead of being
                            // thrown.
                            if (File.Exists(scope.summaryPath))
                            {
                                try
                                {
                                    global::AlbeTec.PortCampaignAudit104Probe.Report report = JsonUtility.FromJson<global::AlbeTec.PortCampaignAudit104Probe.Report>(File.ReadAllText(scope.summaryPath));
                                    if (report != null && report.failureEvidence != null)
                                    {
                                        scope.proof.failureEvidence = report.failureEvidence;
                                        scope.proof.failureStateJson = report.failureStateJson;
                                        scope.proof.failureStatsJson = report.failureStatsJson;
                                        scope.proof.failureStateTiming = report.failureStateTiming;
                                    }
                                }
                                catch (global::System.Exception readError)
                                {
                                    scope.proof.error = scope.proof.error + "; summaryEvidenceRead=" + readError;
                                }
                            }
                            // Evidence is archived here only when nothing has supplied it yet and
                            // a fixture exists. With no fixture, failureEvidence stays null.
                            if (scope.proof.failureEvidence == null && scope.fixture != null)
                            {
                                scope.proof.failureEvidence = global::AlbeTec.PortCampaignAudit104Probe.ArchiveFailure(scope.fixture, scope.output, scope.proof.currentOperation, scope.proof.error, "Host failure before service disposal", "After native operation returned/threw, before diagnostic/service disposal");
                            }
                            // The remaining routines are disposed from the top down. Errors from
                            // their disposal are swallowed, so every routine is popped and
                            // restoration still runs.
                            while (routines.Count > 0)
                            {
                                try
                                {
                                    (routines.Pop() as global::System.IDisposable)?.Dispose();
                                }
                                catch (global::System.Exception)
                                {
                                }
                            }
                            // Pending captures then get up to five seconds of real time.
                            // realtimeSinceStartup keeps advancing even when timeScale is zero.
                            drainDeadline = Time.realtimeSinceStartup + 5f;
                        }
                    }
                    if (waitForCaptures)
                    {
                        // While captures are pending and the deadline is still ahead, the routine
                        // yields null, which waits one frame, and comes back through state 2.
                        if (scope.pending > 0 && Time.realtimeSinceStartup < drainDeadline)
                        {
                            currentValue = null;
                            state = 2;
                            handled = true;
                            return true;
                        }
                        // Requested screenshots are flushed once by yielding Flush(). State 3 then
                        // falls through to restoration. The batch is disposed only later, in RestoreHost,
                        // after its counts have been read.
                        if (scope.batch != null && scope.batch.Requested > 0)
                        {
                            currentValue = scope.batch.Flush();
                            state = 3;
                            handled = true;
                            return true;
                        }
                    }
                    // Clearing the stack before RestoreHost means a later Dispose or MoveNext cannot walk
                    // finished routines again.
                    routines = null;
                    RestoreHost();
                    currentValue = null;
                    // RestoreHost has already written the proof. State 4 runs on the next call to
                    // add the destroyed-object flag.
                    state = 4;
                    handled = true;
                    return true;
                }
                finally
                {
                    // handled is false only when an exception escapes. Dispose then restores the
                    // host if the state is still -3 or 1 to 3.
                    if (!handled)
                    {
                        ((global::System.IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Puts back every item from the case 0 snapshot, then records per-area checks on the
            /// proof and writes it to disk. Batch counts are read before the batch is disposed, and
            /// its error after. The fixture is unhooked and its keyboard move ended before the
            /// trail, journal and legacy services are disposed. Those services are disposed before
            /// the host's own service references are reassigned.
            /// </summary>
            private void RestoreHost()
            {
                // RestoreHost sets the state to -1 first so that a Dispose raised during restoration does not run
                // it a second time.
                state = -1;
                PortApp portApp = host;
                if (scope.batch != null)
                {
                    scope.proof.captureRequested = scope.batch.Requested;
                    scope.proof.captureWritten = scope.batch.Written;
                    scope.batch.Dispose();
                    if (!string.IsNullOrEmpty(scope.batch.Error))
                    {
                        scope.proof.captureError = scope.batch.Error;
                    }
                }
                if (scope.fixture != null)
                {
                    scope.fixture.Notice -= scope.notices;
                    scope.fixture.EndKeyboardMove();
                }
                scope.trail?.Dispose();
                scope.journal?.Dispose();
                scope.legacy?.Dispose();
                portApp.game = scope.original;
                portApp.legacyJourney = originalLegacyJourney;
                portApp.fieldJournal = originalFieldJournal;
                portApp.excavation = originalExcavation;
                portApp.fieldTrail = originalFieldTrail;
                // The modal is closed before the saved screen is shown. screenRestored below also
                // requires overlay to be null.
                portApp.CloseModal();
                portApp.ShowScreen(scope.oldScreen);
                portApp.lastLockedJournalNotice100 = originalLockedNotice;
                portApp.accessProfile81 = originalAccessProfile;
                portApp.nextAccessRefresh81 = originalNextAccessRefresh;
                // The host's dictionary is cleared and refilled rather than replaced, so
                // previousAccess81 keeps the same object.
                portApp.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> item in originalPreviousAccess)
                {
                    portApp.previousAccess81[item.Key] = item.Value;
                }
                // The enable flags go back for the game and the app. Each input component is
                // restored only if it was found during capture.
                scope.original.enabled = originalGameEnabled;
                portApp.enabled = originalAppEnabled;
                portApp.isolatedPolicyInput = originalIsolatedInput;
                if (portApp.desktopInput != null)
                {
                    portApp.desktopInput.enabled = originalDesktopInputEnabled;
                }
                if (scope.module != null)
                {
                    scope.module.enabled = originalModuleEnabled;
                }
                if (scope.ray != null)
                {
                    scope.ray.enabled = originalRaycasterEnabled;
                }
                if (scope.es != null)
                {
                    scope.es.enabled = originalEventSystemEnabled;
                    scope.es.sendNavigationEvents = originalNavigationEvents;
                    // With a null old selection, SetSelectedGameObject clears the current
                    // selection.
                    scope.es.SetSelectedGameObject(scope.oldSelection);
                }
                if (scope.holder != null)
                {
                    UnityEngine.Object.Destroy(scope.holder);
                }
                // These checks use reference identity for the game, its State and the services, so
                // an equal but different object counts as not restored.
                scope.proof.stateRestored = (object.ReferenceEquals(portApp.game, scope.original) && object.ReferenceEquals(scope.original.State, originalState));
                scope.proof.savePathRestored = scope.original.SavePathOverride == originalSavePath;
                scope.proof.servicesRestored = (object.ReferenceEquals(portApp.legacyJourney, originalLegacyJourney) && object.ReferenceEquals(scope.original.LegacyJourney, originalLegacyJourney) && object.ReferenceEquals(portApp.fieldJournal, originalFieldJournal) && object.ReferenceEquals(portApp.excavation, originalExcavation) && object.ReferenceEquals(portApp.fieldTrail, originalFieldTrail));
                scope.proof.screenRestored = (portApp.currentScreen == scope.oldScreen && portApp.overlay == null);
                scope.proof.enabledRestored = (scope.original.enabled == originalGameEnabled && portApp.enabled == originalAppEnabled);
                scope.proof.inputRestored = (portApp.isolatedPolicyInput == originalIsolatedInput && (portApp.desktopInput == null || portApp.desktopInput.enabled == originalDesktopInputEnabled) && (scope.module == null || scope.module.enabled == originalModuleEnabled) && (scope.ray == null || scope.ray.enabled == originalRaycasterEnabled) && (scope.es == null || (scope.es.enabled == originalEventSystemEnabled && scope.es.sendNavigationEvents == originalNavigationEvents && scope.es.currentSelectedGameObject == scope.oldSelection)));
                List<string> list = Campaign104NormalSavePaths();
                // The path list from Campaign104NormalSavePaths must have the same count as the
                // guarded saves, and each guarded path must still be listed with an unchanged
                // ProgressionSha256 value. For example, three guards plus one new save file gives
                // a count of four against three, so the result is false.
                scope.proof.existingSavesUnchanged = (list.Count == scope.proof.guardedSaves.Count && scope.proof.guardedSaves.All(delegate (Campaign104SaveGuard file)
                {
                    return list.Contains(file.path) && ProgressionSha256(file.path) == file.sha256;
                }));
                // This check needs exactly eight recorded source entries, each passing
                // SourceFileUnchanged. Any other count gives false.
                scope.proof.sourceUnchanged = (scope.proof.sources.Count == 8 && scope.proof.sources.All(scope.SourceFileUnchanged));
                // The access cache counts as restored only if the profile reference, the refresh
                // time and the entry count all match and each original entry passes
                // MatchesPreviousAccess.
                scope.proof.accessCacheRestored = (object.ReferenceEquals(portApp.accessProfile81, originalAccessProfile) && portApp.nextAccessRefresh81 == originalNextAccessRefresh && portApp.previousAccess81.Count == originalPreviousAccess.Count && originalPreviousAccess.All(scope.MatchesPreviousAccess));
                scope.proof.journalNoticeRestored = portApp.lastLockedJournalNotice100 == originalLockedNotice;
                // restored combines the eight host-side flags. The save and source checks stay
                // separate and are required in state 4.
                scope.proof.restored = (scope.proof.journalNoticeRestored && scope.proof.accessCacheRestored && scope.proof.stateRestored && scope.proof.savePathRestored && scope.proof.servicesRestored && scope.proof.screenRestored && scope.proof.enabledRestored && scope.proof.inputRestored);
                // Writing the proof here means a proof file exists even if the routine is disposed
                // before state 4 runs.
                File.WriteAllText(proofPath, JsonUtility.ToJson(scope.proof, true));
                UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT104_RESTORED: " + scope.proof.restored);
            }

            object global::System.Collections.Generic.IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    // This returns the value from the last yield: null for a frame wait, the Flush
                    // result after state 3, or a plain value from the body.
                    return currentValue;
                }
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            void global::System.Collections.IEnumerator.Reset()
            {
                // Restarting is not supported, so a new routine has to be created to run the
                // diagnostic again.
                throw new global::System.NotSupportedException();
            }

            object global::System.Collections.IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    // The non-generic Current returns the same stored value as the generic one.
                    return currentValue;
                }
            }
        }

        private sealed partial class Campaign107HostRoutine : global::System.Collections.Generic.IEnumerator<object>, global::System.Collections.IEnumerator, global::System.IDisposable
        {
            /// <summary>
            /// Step counter shared with Dispose. It is 0 before the first call, -1 during setup and
            /// after completion, -3 while the body runs, 1 to 3 at a yield inside the protected
            /// region, and 4 after restoration.
            /// </summary>
            private int state;

            /// <summary>
            /// This is the value Current returns. Outside the nested loop in MoveNext, the name
            /// current refers to this field.
            /// </summary>
            private object current;

            /// <summary>
            /// host and directory are public so they can be set before the first MoveNext.
            /// directory is turned into a full path there.
            /// </summary>
            public PortApp host;

            public string directory;

            /// <summary>
            /// Holds the state shared by the session body and the host steps, including the proof
            /// later written to proofPath.
            /// </summary>
            private Campaign107Session session;

            private string proofPath;

            /// <summary>
            /// The fields from here through originalPreviousAccess hold the host snapshot taken in
            /// case 0.
            /// </summary>
            private PortState originalState;

            private string originalSavePath;

            private string originalLockedNotice;

            private PortFieldTrail originalNoticeTrail;

            private bool originalNoticeShown;

            private Button originalDigRetry;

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

            /// <summary>
            /// A copy of the host's access dictionary taken at capture time, not the live instance.
            /// </summary>
            private global::System.Collections.Generic.Dictionary<PortJourneyFeature, bool> originalPreviousAccess;

            /// <summary>
            /// Holds the first exception from any nested routine. When it is set, the driving loop
            /// stops.
            /// </summary>
            private global::System.Exception failure;

            /// <summary>
            /// Active nested routines, with the innermost one on top and RunBody at the bottom.
            /// </summary>
            private global::System.Collections.Generic.Stack<global::System.Collections.IEnumerator> nestedRoutines;

            /// <summary>
            /// Real-time limit for waiting on pending captures. It is set five seconds ahead when
            /// the body fails.
            /// </summary>
            private float drainDeadline;

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            public Campaign107HostRoutine(int state)
            {
                // MoveNext does the setup only when this starting state is 0.
                this.state = state;
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            void global::System.IDisposable.Dispose()
            {
                int state = this.state;
                // The host is restored only from the protected states. Disposing during setup,
                // after RestoreHost has set -1, or after completion does nothing.
                if (state == -3 || (state >= 1 && state <= 3))
                {
                    RestoreHost();
                }
            }

            /// <summary>
            /// Follows the same step sequence as the 104 routine, using the audit 107 session,
            /// proof file names and RunBody.
            /// </summary>
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool runNested = false;
                    bool waitForCaptures = false;
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            session = new Campaign107Session();
                            session.app = host;
                            session.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(session.output);
                            proofPath = Path.Combine(session.output, "campaign-audit107-proof.json");
                            session.summaryPath = Path.Combine(session.output, "campaign-audit107-summary.json");
                            // Neither the proof nor the summary may already exist, so an earlier
                            // run's files are never overwritten.
                            Campaign107Require(!File.Exists(proofPath) && !File.Exists(session.summaryPath), "refuse existing diagnostic overwrite");
                            session.proof = new Campaign107HostProof
                            {
                                summary = session.summaryPath
                            };
                            session.original = host.game;
                            originalState = session.original.State;
                            originalSavePath = session.original.SavePathOverride;
                            session.oldScreen = host.currentScreen;
                            originalLockedNotice = host.lastLockedJournalNotice100;
                            // The pending notice trail, its shown flag and the retry button are
                            // captured here as well. Whether they are put back and checked is
                            // decided by RestoreHost.
                            originalNoticeTrail = host.pendingNoticeTrail105;
                            originalNoticeShown = host.pendingNoticeShown105;
                            originalDigRetry = host.digTrailRetry105;
                            originalLegacyJourney = host.legacyJourney;
                            originalFieldJournal = host.fieldJournal;
                            originalExcavation = host.excavation;
                            originalFieldTrail = host.fieldTrail;
                            originalGameEnabled = session.original.enabled;
                            originalAppEnabled = host.enabled;
                            originalIsolatedInput = host.isolatedPolicyInput;
                            originalDesktopInputEnabled = (host.desktopInput != null && host.desktopInput.enabled);
                            session.es = EventSystem.current;
                            session.module = ((!(session.es != null)) ? null : session.es.GetComponent<StandaloneInputModule>());
                            session.ray = host.canvas.GetComponent<GraphicRaycaster>();
                            originalEventSystemEnabled = (session.es != null && session.es.enabled);
                            originalModuleEnabled = (session.module != null && session.module.enabled);
                            originalRaycasterEnabled = (session.ray != null && session.ray.enabled);
                            originalNavigationEvents = (session.es != null && session.es.sendNavigationEvents);
                            session.oldSelection = ((!(session.es != null)) ? null : session.es.currentSelectedGameObject);
                            originalAccessProfile = host.accessProfile81;
                            originalNextAccessRefresh = host.nextAccessRefresh81;
                            // The access cache is copied so that later changes to the live
                            // dictionary do not reach the snapshot.
                            originalPreviousAccess = new Dictionary<PortJourneyFeature, bool>(host.previousAccess81);
                            session.holder = null;
                            session.fixture = null;
                            session.legacy = null;
                            session.journal = null;
                            session.dig = null;
                            session.trail = null;
                            session.batch = null;
                            session.pending = 0;
                            failure = null;
                            session.diagnosticOwnsFailure = false;
                            session.hostStarted = Time.realtimeSinceStartup;
                            // The handler is stored as a delegate so the same instance can be
                            // removed from the fixture later.
                            session.notices = session.RecordNotice;
                            // From this point Dispose restores the host, because -3 is one of its
                            // protected states.
                            state = -3;
                            nestedRoutines = new Stack<IEnumerator>();
                            // RunBody sits at the bottom of the stack, and enumerators it yields
                            // are pushed above it.
                            nestedRoutines.Push(session.RunBody());
                            runNested = true;
                            break;
                        case 1:
                            state = -3;
                            runNested = true;
                            break;
                        case 2:
                            state = -3;
                            waitForCaptures = true;
                            break;
                        case 3:
                            state = -3;
                            break;
                        case 4:
                            state = -1;
                            // This runs one call after RestoreHost, so a holder passed to Destroy
                            // there now compares equal to null.
                            session.proof.objectsDestroyed = (session.holder == null);
                            File.WriteAllText(proofPath, JsonUtility.ToJson(session.proof, true));
                            // State is already -1, so if this check throws, the finally block's
                            // Dispose does not restore again.
                            Campaign107Require(session.proof.completed && session.proof.restored && session.proof.objectsDestroyed && session.proof.existingSavesUnchanged && session.proof.sourceUnchanged && session.proof.copyMatched && session.proof.earnedBaselineMatched && session.proof.sourceJournalMatched && session.proof.excavationSourceFresh && session.proof.excavationFinalFresh && session.proof.journalNativeBackupMaintained, "host/source/input/object restoration; " + session.proof.error);
                            UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT107_OK: valid bounded diagnostic outcome=" + session.proof.outcome + " goalReached=" + session.proof.goalReached + " captures=" + session.proof.captureWritten);
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }
                    if (runNested)
                    {
                        while (nestedRoutines.Count > 0 && failure == null)
                        {
                            object current = null;
                            bool moved = false;
                            try
                            {
                                // Exceptions from advancing or reading the top routine are caught
                                // into failure, and the host is still restored below.
                                moved = nestedRoutines.Peek().MoveNext();
                                if (moved)
                                {
                                    current = nestedRoutines.Peek().Current;
                                }
                                else
                                {
                                    (nestedRoutines.Pop() as IDisposable)?.Dispose();
                                }
                            }
                            catch (Exception error)
                            {
                                failure = error;
                            }
                            if (failure != null)
                            {
                                break;
                            }
                            if (!moved)
                            {
                                continue;
                            }
                            // Enumerators are pushed and run inline, while any other value goes
                            // out to the caller.
                            IEnumerator nested = current as IEnumerator;
                            if (nested != null)
                            {
                                nestedRoutines.Push(nested);
                                continue;
                            }
                            // this.current is needed here because a local named current hides the
                            // field inside the loop.
                            this.current = current;
                            state = 1;
                            handled = true;
                            return true;
                        }
                        waitForCaptures = true;
                        if (failure != null)
                        {
                            session.proof.outcome = "diagnostic-error";
                            // The error joins the exception with the last notice, last save
                            // failure and current operation taken from the proof.
                            session.proof.error = failure.GetType().Name + ": " + failure.Message + "; hostLastNotice=" + session.proof.lastNotice + " hostLastSaveFailure=" + session.proof.lastSaveFailureNotice + " hostOperation=" + session.proof.currentOperation;
                            if (session.fixture != null)
                            {
                                session.proof.failureStateTiming = "Host failure after native API/diagnostic return, before host service disposal";
                                // The fixture's state and statistics are serialized before its
                                // services are disposed in RestoreHost.
                                session.proof.failureStateJson = JsonUtility.ToJson(session.fixture.State);
                                session.proof.failureStatsJson = JsonUtility.ToJson(session.fixture.State.achievementStats);
                            }
                            if (File.Exists(session.summaryPath))
                            {
                                try
                                {
                                    // The summary's evidence replaces the fixture snapshot only if
                                    // it carries failureEvidence. A read error is appended to
                                    // proof.error.
                                    global::AlbeTec.PortCampaignAudit107Probe.Report report = JsonUtility.FromJson<global::AlbeTec.PortCampaignAudit107Probe.Report>(File.ReadAllText(session.summaryPath));
                                    if (report != null && report.failureEvidence != null)
                                    {
                                        session.proof.failureEvidence = report.failureEvidence;
                                        session.proof.failureStateJson = report.failureStateJson;
                                        session.proof.failureStatsJson = report.failureStatsJson;
                                        session.proof.failureStateTiming = report.failureStateTiming;
                                    }
                                }
                                catch (global::System.Exception readError)
                                {
                                    session.proof.error = session.proof.error + "; summaryEvidenceRead=" + readError;
                                }
                            }
                            if (session.proof.failureEvidence == null && session.fixture != null)
                            {
                                // Archiving happens only when no evidence was found and a fixture
                                // exists.
                                session.proof.failureEvidence = global::AlbeTec.PortCampaignAudit107Probe.ArchiveFailure(session.fixture, session.output, session.proof.currentOperation, session.proof.error, "Host failure before service disposal", "After native operation returned/threw, before diagnostic/service disposal");
                            }
                            while (nestedRoutines.Count > 0)
                            {
                                try
                                {
                                    (nestedRoutines.Pop() as global::System.IDisposable)?.Dispose();
                                }
                                catch (global::System.Exception)
                                {
                                }
                            }
                            // The failure path gives pending captures up to five real-time
                            // seconds.
                            drainDeadline = Time.realtimeSinceStartup + 5f;
                        }
                    }
                    if (waitForCaptures)
                    {
                        // While captures remain pending before the deadline, the routine yields
                        // null and re-enters through state 2.
                        if (session.pending > 0 && Time.realtimeSinceStartup < drainDeadline)
                        {
                            current = null;
                            state = 2;
                            handled = true;
                            return true;
                        }
                        if (session.batch != null && session.batch.Requested > 0)
                        {
                            // The Flush result is yielded once, and state 3 then goes on to
                            // restoration.
                            current = session.batch.Flush();
                            state = 3;
                            handled = true;
                            return true;
                        }
                    }
                    // The stack is cleared first so that a later Dispose or MoveNext cannot walk
                    // finished routines again.
                    nestedRoutines = null;
                    RestoreHost();
                    current = null;
                    // State 4 runs on the next call, after Unity has had a frame to destroy the
                    // holder.
                    state = 4;
                    handled = true;
                    return true;
                }
                finally
                {
                    // Only an exception escaping MoveNext leaves handled false and triggers
                    // Dispose.
                    if (!handled)
                    {
                        ((global::System.IDisposable)this).Dispose();
                    }
                }
            }
        }
    }
}
