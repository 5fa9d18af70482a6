/*
 * Runs audit campaigns as hand-written enumerators that a caller steps like coroutines, and
 * returns the host app to the state it had before. On its first step, Campaign103HostRoutine
 * records the game, screen, services, access cache and input components, then runs the session's
 * RunCrusade enumerator and any enumerators it yields on an explicit stack. After a failure it
 * waits up to five seconds for pending work and flushes requested captures. In every case
 * RestoreHost puts the recorded values back, checks each one, and writes the proof JSON. A final
 * step requires every proof flag to be true. Campaign101 and Campaign104 reuse the same restore
 * and dispose rules.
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
        private sealed partial class Campaign101HostRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Reverses every change a campaign-101 run made to the host, then reads the host back
            /// to fill the proof flags and writes the proof file; it is the same procedure as the
            /// campaign-103 RestoreHost except that it expects seven sources.
            /// </summary>
            private void RestoreHost()
            {
                // Setting state to -1 first means a later Dispose falls to its default branch, so
                // the restore runs at most once even if it is reached both from stepping and from
                // disposal.
                state = -1;
                var a = host;
                {
                    // The request and write counts are copied before Dispose; Error is read only
                    // afterwards, so the proof also records an error that arose while the batch
                    // was being disposed.
                    if (session.batch != null)
                    {
                        session.proof.captureRequested = session.batch.Requested;
                        session.proof.captureWritten = session.batch.Written;
                        session.batch.Dispose();
                        if (!string.IsNullOrEmpty(session.batch.Error))
                        {
                            session.proof.captureError = session.batch.Error;
                        }
                    }

                    if (session.fixture != null)
                    {
                        // Unsubscribing before EndKeyboardMove means any notice raised while the
                        // move ends no longer reaches the session handler.
                        session.fixture.Notice -= session.notices;
                        session.fixture.EndKeyboardMove();
                    }

                    // The temporary services are disposed before the host's references are pointed
                    // back at the recorded originals.
                    session.trail?.Dispose();
                    session.journal?.Dispose();
                    session.legacy?.Dispose();
                    a.game = session.original;
                    a.legacyJourney = originalLegacyJourney;
                    a.fieldJournal = originalFieldJournal;
                    a.excavation = originalExcavation;
                    a.fieldTrail = originalFieldTrail;
                    // CloseModal runs before ShowScreen; screenRestored below also requires that
                    // no overlay remains open.
                    a.CloseModal();
                    a.ShowScreen(session.oldScreen);
                    a.lastLockedJournalNotice100 = originalLockedNotice;
                    a.accessProfile81 = originalAccessProfile;
                    a.nextAccessRefresh81 = originalNextAccessRefresh;
                    // The host's existing dictionary is cleared and refilled, not replaced, so
                    // keys added during the run disappear and other holders of the same instance
                    // see the restored entries.
                    a.previousAccess81.Clear();
                    foreach (var pair in originalPreviousAccess)
                    {
                        a.previousAccess81[pair.Key] = pair.Value;
                    }

                    session.original.enabled = originalGameEnabled;
                    a.enabled = originalAppEnabled;
                    a.isolatedPolicyInput = originalIsolatedInput;
                    // Each component was recorded as false when it was missing, so the null checks
                    // restore and verify only the components that were found at the start.
                    if (a.desktopInput != null)
                    {
                        a.desktopInput.enabled = originalDesktopInputEnabled;
                    }

                    if (session.module != null)
                    {
                        session.module.enabled = originalModuleEnabled;
                    }

                    if (session.ray != null)
                    {
                        session.ray.enabled = originalRaycasterEnabled;
                    }

                    if (session.es != null)
                    {
                        session.es.enabled = originalEventSystemEnabled;
                        session.es.sendNavigationEvents = originalNavigationEvents;
                        session.es.SetSelectedGameObject(session.oldSelection);
                    }

                    if (session.holder != null)
                    {
                        // Unity destroys the object at the end of the frame, so its null check is
                        // only meaningful on a later step.
                        UnityEngine.Object.Destroy(session.holder);
                    }

                    // Each flag reads the live value back after the writes above, so it reports
                    // whether the assignment actually took effect and not merely that it was
                    // attempted.
                    session.proof.stateRestored = a.game == session.original &&
                        session.original.State == originalState;
                    session.proof.savePathRestored =
                        session.original.SavePathOverride == originalSavePath;
                    session.proof.servicesRestored = a.legacyJourney == originalLegacyJourney &&
                        session.original.LegacyJourney == originalLegacyJourney &&
                        a.fieldJournal == originalFieldJournal && a.excavation == originalExcavation &&
                        a.fieldTrail == originalFieldTrail;
                    session.proof.screenRestored =
                        a.currentScreen == session.oldScreen && a.overlay == null;
                    session.proof.enabledRestored =
                        session.original.enabled == originalGameEnabled && a.enabled == originalAppEnabled;
                    session.proof.inputRestored = a.isolatedPolicyInput == originalIsolatedInput &&
                        (a.desktopInput == null ||
                         a.desktopInput.enabled == originalDesktopInputEnabled) &&
                        (session.module == null ||
                         session.module.enabled == originalModuleEnabled) &&
                        (session.ray == null || session.ray.enabled == originalRaycasterEnabled) &&
                        (session.es == null ||
                         (session.es.enabled == originalEventSystemEnabled &&
                          session.es.sendNavigationEvents == originalNavigationEvents &&
                          session.es.currentSelectedGameObject ==
                              session.oldSelection));
                    // The current save list must match the guarded list in size, and every guarded
                    // file must still exist with the same SHA-256. For example, three guarded
                    // saves and four present ones gives false, even when the three hashes match.
                    var currentSaves = Campaign101NormalSavePaths();
                    session.proof.existingSavesUnchanged =
                        currentSaves.Count ==
                            session.proof.guardedSaves.Count &&
                        session.proof.guardedSaves.All(file =>
                            currentSaves.Contains(file.path) &&
                            ProgressionSha256(file.path) == file.sha256);
                }

                // This requires exactly seven recorded sources, each still unchanged; any other
                // count makes the flag false without checking the contents.
                session.proof.sourceUnchanged = session.proof.sources.Count == 7 &&
                    session.proof.sources.All(s => session.SourceUnchanged(s));
                session.proof.accessCacheRestored =
                    a.accessProfile81 == originalAccessProfile &&
                    a.nextAccessRefresh81 == originalNextAccessRefresh &&
                    a.previousAccess81.Count == originalPreviousAccess.Count &&
                    originalPreviousAccess.All(pair => session.AccessMatches(pair));
                session.proof.journalNoticeRestored =
                    a.lastLockedJournalNotice100 == originalLockedNotice;
                // The aggregate covers only host-side restoration; saves and sources are reported
                // in their own flags and are not part of this value.
                session.proof.restored = session.proof.journalNoticeRestored &&
                    session.proof.accessCacheRestored &&
                    session.proof.stateRestored &&
                    session.proof.savePathRestored && session.proof.servicesRestored &&
                    session.proof.screenRestored && session.proof.enabledRestored &&
                    session.proof.inputRestored;
                // The proof is written here even after a failure, so the file records how far
                // restoration got.
                File.WriteAllText(proofPath,
                    JsonUtility.ToJson(session.proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT101_RESTORED: " +
                          session.proof.restored);
            }
            /// <summary>
            /// Returns whatever the last MoveNext stored: null, a value yielded by a nested
            /// routine, or the batch flush result.
            /// </summary>
            object IEnumerator<object>.Current { [DebuggerHidden] get { return current; } }
            [DebuggerHidden]
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { [DebuggerHidden] get { return current; } }
        }

        /// <summary>
        /// Runs the campaign-103 audit as a state machine. State 0 sets up, -3 means the host has
        /// been altered and not yet restored, 1 is a yielded routine step, 2 is a drain wait, 3 is
        /// a capture flush, 4 is the final verification, and -1 means finished or in transition.
        /// </summary>
        private sealed class Campaign103HostRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Also decides what Dispose does: only -3, 1, 2 and 3 trigger a restore.
            /// </summary>
            private int state;
            /// <summary>
            /// The value handed to the caller on each step; null simply waits a frame.
            /// </summary>
            private object current;
            public PortApp host;
            public string directory;
            /// <summary>
            /// Holds the per-run objects and the proof that RestoreHost and the final step read.
            /// </summary>
            private Campaign103Session scope;
            private string proofPath;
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
            /// <summary>
            /// A copy taken at setup, so changes the run makes to the host's dictionary do not
            /// alter the baseline.
            /// </summary>
            private Dictionary<PortJourneyFeature, bool> originalPreviousAccess;
            /// <summary>
            /// The first exception thrown by any nested routine; once it is set, no routine is
            /// stepped again.
            /// </summary>
            private Exception failure;
            /// <summary>
            /// The top of the stack is the routine currently running; a routine that yields another
            /// enumerator pushes it, and when that enumerator ends it is popped so its parent
            /// resumes.
            /// </summary>
            private Stack<IEnumerator> routines;
            /// <summary>
            /// An unscaled real-time limit for waiting on pending work after a failure.
            /// </summary>
            private float drainDeadline;
            [DebuggerHidden]
            public Campaign103HostRoutine(int initialState) { state = initialState; }
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // A restore happens only in states where setup has finished and RestoreHost has
                // not yet run. Disposing during setup (state -1), after restoration (-1 or 4), or
                // before the first step (0) changes nothing.
                switch (state)
                {
                    case -3:
                    case 1:
                    case 2:
                    case 3:
                        try { }
                        finally
                        {
                            RestoreHost();
                        }

                        break;
                    default:
                        break;
                }
            }
            /// <summary>
            /// Each call moves the run forward by one step: setup, then nested routine steps, then
            /// an optional drain and flush, then restoration, and finally verification.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // Stays false only if an exception escapes. In that case the finally block
                // disposes, which restores the host if state was -3 at that point.
                bool handled = false;
                try
                {
                    // These are set from the state being resumed, so a resumed wait or flush skips
                    // the routine loop.
                    bool draining = false;
                    bool flushed = false;
                    switch (state)
                    {
                    case 0:
                        {
                            // Until state becomes -3, an exception during setup leads to a Dispose
                            // that does nothing, because nothing on the host has changed yet.
                            state = -1;
                            scope = new Campaign103Session();
                            scope.host = host;
                            scope.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(scope.output);
                            proofPath = Path.Combine(scope.output,
                                "campaign-audit103-proof.json");
                            scope.summaryPath = Path.Combine(scope.output,
                                "campaign-audit103-summary.json");
                            // Both output files must be absent, so an earlier run's proof or
                            // summary is never overwritten.
                            Campaign103Require(!File.Exists(proofPath) &&
                                !File.Exists(scope.summaryPath),
                                "refuse existing diagnostic overwrite");
                            scope.proof = new Campaign103HostProof
                            {
                                summary = scope.summaryPath
                            };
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
                            // A missing desktop input is recorded as false and is skipped on
                            // restore.
                            originalDesktopInputEnabled = host.desktopInput != null &&
                                host.desktopInput.enabled;
                            scope.es = EventSystem.current;
                            scope.module = scope.es == null
                                ? null
                                : scope.es.GetComponent<
                                    StandaloneInputModule>();
                            // The raycaster comes from the host canvas, not from the event
                            // system's object.
                            scope.ray = host.canvas
                                .GetComponent<GraphicRaycaster>();
                            originalEventSystemEnabled = scope.es != null && scope.es.enabled;
                            originalModuleEnabled = scope.module != null && scope.module.enabled;
                            originalRaycasterEnabled = scope.ray != null && scope.ray.enabled;
                            originalNavigationEvents = scope.es != null &&
                                scope.es.sendNavigationEvents;
                            scope.oldSelection = scope.es == null
                                ? null
                                : scope.es.currentSelectedGameObject;
                            originalAccessProfile = host.accessProfile81;
                            originalNextAccessRefresh = host.nextAccessRefresh81;
                            originalPreviousAccess = new Dictionary<PortJourneyFeature, bool>(
                                host.previousAccess81);
                            // Clearing these lets RestoreHost's null checks skip any resources the
                            // routine never created.
                            scope.holder = null;
                            scope.fixture = null;
                            scope.legacy = null;
                            scope.journal = null;
                            scope.dig = null;
                            scope.trail = null;
                            scope.batch = null;
                            scope.pending = 0;
                            failure = null;
                            // The delegate is stored once so that RestoreHost can unsubscribe this
                            // same instance.
                            scope.notices = scope.OnNotice;
                            // From here on, disposal or an escaping exception restores the host.
                            state = -3;
                            routines = new Stack<IEnumerator>();
                            routines.Push(scope.RunCrusade());
                            break;
                        }

                    // The caller has consumed a yielded routine value; setting -3 again keeps
                    // restoration armed while the loop continues.
                    case 1:
                        state = -3;
                        break;

                    // Resuming a drain wait rechecks pending work without stepping any routine.
                    case 2:
                        state = -3;
                        draining = true;
                        break;

                    // The flush result has been consumed; with flushed set, both the loop and the
                    // drain are skipped, so restoration follows.
                    case 3:
                        state = -3;
                        flushed = true;
                        break;

                    // This runs one step after RestoreHost, so a destroyed holder now compares
                    // equal to null. The proof is written again with that flag, and then every
                    // required flag is checked, with any recorded error appended to the message.
                    case 4:
                        {
                            state = -1;
                            scope.proof.objectsDestroyed = scope.holder == null;
                            File.WriteAllText(proofPath,
                                JsonUtility.ToJson(scope.proof, true));
                            Campaign103Require(scope.proof.completed &&
                                scope.proof.restored &&
                                scope.proof.objectsDestroyed &&
                                scope.proof.existingSavesUnchanged &&
                                scope.proof.sourceUnchanged &&
                                scope.proof.copyMatched &&
                                scope.proof.earnedBaselineMatched &&
                                scope.proof.sourceJournalMatched &&
                                scope.proof.excavationSourceFresh &&
                                scope.proof.excavationFinalFresh &&
                                scope.proof.journalNativeBackupMaintained,
                                "host/source/input/object restoration; " +
                                scope.proof.error);
                            Debug.Log(
                                "PORT_CAMPAIGN_AUDIT103_OK: " +
                                "valid bounded diagnostic outcome=" +
                                scope.proof.outcome + " goalReached=" +
                                scope.proof.goalReached +
                                " captures=" + scope.proof.captureWritten);
                            handled = true;
                            return false;
                        }

                    // Any other state means the run is over; MoveNext keeps returning false.
                    default:
                        handled = true;
                        return false;
                    }

                    // This drives the nested routines. For example, when RunCrusade yields an
                    // enumerator A, A is pushed and stepped in the same call. A value that A
                    // yields is returned to the caller with state 1. When A finishes, it is popped
                    // and disposed, and RunCrusade continues within the same call.
                    if (!draining && !flushed)
                    {
                        while (routines.Count > 0 && failure == null)
                        {
                            object step = null;
                            bool advanced = false;
                            try
                            {
                                advanced = routines.Peek().MoveNext();
                                if (advanced) step = routines.Peek().Current;
                                else (routines.Pop() as IDisposable)?.Dispose();
                            }
                            catch (Exception error) { failure = error; }
                            if (failure != null) break;
                            if (!advanced) continue;
                            if (step is IEnumerator nested)
                            {
                                routines.Push(nested);
                                continue;
                            }
                            current = step;
                            state = 1;
                            handled = true;
                            return true;
                        }

                        // The exception type and message go into the proof. Remaining routines are
                        // disposed from the top down, and exceptions thrown while disposing are
                        // ignored so the unwind always completes.
                        if (failure != null)
                        {
                            scope.proof.error = failure.GetType().Name + ": " +
                                failure.Message;
                            while (routines.Count > 0)
                            {
                                try
                                {
                                    (routines.Pop() as IDisposable)?.Dispose();
                                }
                                catch (Exception) { }
                            }
                            // Real time is used, so the five-second wait is not affected by the
                            // game's time scale.
                            drainDeadline = Time.realtimeSinceStartup + 5f;
                            draining = true;
                        }
                    }

                    // This branch is reached only after a failure or while resuming a drain. On
                    // normal completion, draining stays false and control goes straight to
                    // restoration, so captures are flushed only on the failure path.
                    if (draining)
                    {
                        // This yields null each frame while work is pending, until the deadline.
                        // For example, a failure at t=10.0 s with pending work stops waiting at
                        // t=15.0 s even if work is still pending.
                        if (scope.pending > 0 &&
                            Time.realtimeSinceStartup < drainDeadline)
                        {
                            current = null;
                            state = 2;
                            handled = true;
                            return true;
                        }
                        // A batch with requests is flushed once by yielding the flush result;
                        // state 3 ensures the next step goes directly to restoration.
                        if (scope.batch != null && scope.batch.Requested > 0)
                        {
                            current = scope.batch.Flush();
                            state = 3;
                            handled = true;
                            return true;
                        }
                    }

                    // The host is restored before the final check, and state 4 defers that check
                    // by one step so the deferred Destroy has taken effect.
                    routines = null;
                    RestoreHost();
                    current = null;
                    state = 4;
                    handled = true;
                    return true;
                }
                finally
                {
                    // If an exception escapes, the routine disposes itself so the host is not left
                    // altered.
                    if (!handled) ((IDisposable)this).Dispose();
                }
            }
            /// <summary>
            /// Called both from the last normal step and from Dispose; state -1 keeps it from
            /// running twice.
            /// </summary>
            private void RestoreHost()
            {
                state = -1;
                var a = host;
                {
                    // Counts are copied before disposal and the error after it, so the proof
                    // includes an error raised while disposing.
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
                    a.game = scope.original;
                    a.legacyJourney = originalLegacyJourney;
                    a.fieldJournal = originalFieldJournal;
                    a.excavation = originalExcavation;
                    a.fieldTrail = originalFieldTrail;
                    a.CloseModal();
                    a.ShowScreen(scope.oldScreen);
                    a.lastLockedJournalNotice100 = originalLockedNotice;
                    a.accessProfile81 = originalAccessProfile;
                    a.nextAccessRefresh81 = originalNextAccessRefresh;
                    // The host's own dictionary is cleared and refilled, so entries the run added
                    // are removed.
                    a.previousAccess81.Clear();
                    foreach (var pair in originalPreviousAccess)
                    {
                        a.previousAccess81[pair.Key] = pair.Value;
                    }

                    scope.original.enabled = originalGameEnabled;
                    a.enabled = originalAppEnabled;
                    a.isolatedPolicyInput = originalIsolatedInput;
                    if (a.desktopInput != null)
                    {
                        a.desktopInput.enabled = originalDesktopInputEnabled;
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
                        scope.es.SetSelectedGameObject(scope.oldSelection);
                    }

                    if (scope.holder != null)
                    {
                        // Destruction is deferred to the end of the frame; state 4 checks the
                        // result on the following step.
                        UnityEngine.Object.Destroy(scope.holder);
                    }

                    scope.proof.stateRestored = a.game == scope.original &&
                        scope.original.State == originalState;
                    scope.proof.savePathRestored =
                        scope.original.SavePathOverride == originalSavePath;
                    scope.proof.servicesRestored = a.legacyJourney == originalLegacyJourney &&
                        scope.original.LegacyJourney == originalLegacyJourney &&
                        a.fieldJournal == originalFieldJournal &&
                        a.excavation == originalExcavation &&
                        a.fieldTrail == originalFieldTrail;
                    scope.proof.screenRestored =
                        a.currentScreen == scope.oldScreen && a.overlay == null;
                    scope.proof.enabledRestored =
                        scope.original.enabled == originalGameEnabled &&
                        a.enabled == originalAppEnabled;
                    scope.proof.inputRestored = a.isolatedPolicyInput == originalIsolatedInput &&
                        (a.desktopInput == null ||
                         a.desktopInput.enabled == originalDesktopInputEnabled) &&
                        (scope.module == null ||
                         scope.module.enabled == originalModuleEnabled) &&
                        (scope.ray == null || scope.ray.enabled == originalRaycasterEnabled) &&
                        (scope.es == null ||
                         (scope.es.enabled == originalEventSystemEnabled &&
                          scope.es.sendNavigationEvents == originalNavigationEvents &&
                          scope.es.currentSelectedGameObject ==
                              scope.oldSelection));
                    // Every guarded save must still exist with the same SHA-256 hash, and no new
                    // ones may appear, because the counts must also be equal.
                    var currentSaves = Campaign103NormalSavePaths();
                    scope.proof.existingSavesUnchanged =
                        currentSaves.Count ==
                            scope.proof.guardedSaves.Count &&
                        scope.proof.guardedSaves.All(file =>
                            currentSaves.Contains(file.path) &&
                            ProgressionSha256(file.path) == file.sha256);
                }

                // This run expects exactly eight recorded sources; any other count makes the flag
                // false.
                scope.proof.sourceUnchanged = scope.proof.sources.Count == 8 &&
                    scope.proof.sources.All(s => scope.SourceUnchanged(s));
                scope.proof.accessCacheRestored =
                    a.accessProfile81 == originalAccessProfile &&
                    a.nextAccessRefresh81 == originalNextAccessRefresh &&
                    a.previousAccess81.Count == originalPreviousAccess.Count &&
                    originalPreviousAccess.All(pair => scope.AccessUnchanged(pair));
                scope.proof.journalNoticeRestored =
                    a.lastLockedJournalNotice100 == originalLockedNotice;
                // Save and source checks are not part of this aggregate; the final step requires
                // them separately.
                scope.proof.restored = scope.proof.journalNoticeRestored &&
                    scope.proof.accessCacheRestored &&
                    scope.proof.stateRestored &&
                    scope.proof.savePathRestored && scope.proof.servicesRestored &&
                    scope.proof.screenRestored && scope.proof.enabledRestored &&
                    scope.proof.inputRestored;
                File.WriteAllText(proofPath,
                    JsonUtility.ToJson(scope.proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT103_RESTORED: " +
                          scope.proof.restored);
            }
            object IEnumerator<object>.Current { [DebuggerHidden] get { return current; } }
            [DebuggerHidden]
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { [DebuggerHidden] get { return current; } }
        }

        private sealed partial class Campaign104HostRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Uses the same state numbering as the campaign-103 routine, which decides whether
            /// Dispose restores the host.
            /// </summary>
            private int state;
            /// <summary>
            /// The value most recently handed to the caller.
            /// </summary>
            private object currentValue;
            public PortApp host;
            public string directory;
            private Campaign104HostSession scope;
            private string proofPath;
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
            /// <summary>
            /// A separate copy of the host's access dictionary taken at setup, used as the restore
            /// baseline.
            /// </summary>
            private Dictionary<PortJourneyFeature, bool> originalPreviousAccess;
            private Exception failure;
            /// <summary>
            /// The stack of nested routines, with the one currently running on top.
            /// </summary>
            private Stack<IEnumerator> routines;
            private float drainDeadline;
            [DebuggerHidden]
            public Campaign104HostRoutine(int initialState) { state = initialState; }
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // As in the campaign-103 routine, only states -3, 1, 2 and 3 restore the host;
                // every other state, including -1 after restoration, leaves it alone.
                switch (state)
                {
                    case -3:
                    case 1:
                    case 2:
                    case 3:
                        try { }
                        finally
                        {
                            RestoreHost();
                        }

                        break;
                    default:
                        break;
                }
            }
        }
    }
}
