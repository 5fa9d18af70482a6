// RunFieldTrailPending105Probe, which creates TrailRun (PortApp.FieldTrailPending105.cs), runs its body and restores
// the host, and the state half of il.zi, a stream-holding iterator whose body is lost.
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
        private sealed partial class il
        {
            internal sealed partial class zi
            {
                /// <summary>
                /// RunFieldTrailPending105Probe runs a TrailRun's Run iterator through a
                /// hand-driven stack that catches an exception from any nesting depth. Before the
                /// run it snapshots every host field, service, input component and cache the run
                /// may replace, and holds the run's event delegates on it. In finally it removes
                /// those delegates, restores each snapshot and checks it by reference or value,
                /// then writes the report. One frame after Destroy it writes the report again with
                /// teardown and outcome. zi is an enumerator carrying a state integer, a current
                /// object and a stream.
                /// </summary>
                int state;
                object current;
                Stream stream;

                [System.Diagnostics.DebuggerHiddenAttribute]
                public zi(int state)
                {
                    // Only the state is set; current and stream start at their defaults.
                    this.state = state;
                }

                bool IEnumerator.MoveNext()
                {
                    // Returns false on the first call, so anything iterating zi receives no
                    // element; ReleaseStreamOnExit runs first.
                    ReleaseStreamOnExit();
                    return false;
                }

                [System.Diagnostics.DebuggerHiddenAttribute]
                void IDisposable.Dispose()
                {
                    ReleaseStream();
                }
            }
        }

        /// <summary>
        /// Runs the field trail pending 105 recovery in a TrailRun against an isolated copy of the
        /// earned 104 family, then puts every piece of live state it touched back and writes the
        /// runtime report; the outcome is "passed" only when the run, the restore, the sources, the
        /// normal saves and the object teardown all hold.
        /// </summary>
        private IEnumerator RunFieldTrailPending105Probe(string directory)
        {
            var run = new TrailRun { app = this, output = Path.GetFullPath(directory) };
            string report = Path.Combine(run.output, "field-trail-pending105-runtime.json");
            Directory.CreateDirectory(run.output);
            // Checked before any host state changes, so an existing report is never overwritten.
            Trail105Require(!File.Exists(report), "existing report overwrite refused");
            run.p = new Trail105Proof { width = Screen.width, height = Screen.height };
            run.original = game; PortState oldState = run.original.State; string oldPath = run.original.SavePathOverride; run.oldScreen = currentScreen;
            PortLegacyJourney oldJourney = legacyJourney; PortFieldJournal oldField = fieldJournal; PortExcavation oldDig = excavation; PortFieldTrail oldTrail = fieldTrail;
            // The dig mode, the pending trail notice and its shown flag, and the retry value are
            // snapshotted too; they are restored and checked by reference below.
            var oldLockNotice = lastLockedJournalNotice100; var oldMode = digMode; var oldNotice = pendingNoticeTrail105; var oldShown = pendingNoticeShown105; var oldRetry = digTrailRetry105;
            bool oldGame = run.original.enabled, oldApp = enabled, oldPolicy = isolatedPolicyInput, oldDesktop = desktopInput != null && desktopInput.enabled;
            var oldAccess = accessProfile81; var oldRefresh = nextAccessRefresh81; var oldCache = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            run.es = EventSystem.current; run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null; run.ray = canvas.GetComponent<GraphicRaycaster>();
            run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null;
            bool oldEsEnabled = run.es != null && run.es.enabled, oldNav = run.es != null && run.es.sendNavigationEvents, oldModuleEnabled = run.module != null && run.module.enabled, oldRayEnabled = run.ray != null && run.ray.enabled;
            // Each handler is stored on the run so the identical delegate instance can be removed
            // from its event in the finally block.
            run.notice = run.OnNotice; run.logger = run.OnLog; run.creature = run.OnCreature; run.combat = run.OnCombat;
            Exception error = null;
            try
            {
                var stack = new Stack<IEnumerator>();
                stack.Push(run.Run());
                while (stack.Count > 0 && error == null)
                {
                    object current = null; bool moved = false;
                    try { moved = stack.Peek().MoveNext(); if (moved) current = stack.Peek().Current; else (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception e) { error = e; }
                    if (error != null) break;
                    if (!moved) continue;
                    if (current is IEnumerator nested) { stack.Push(nested); continue; }
                    yield return current;
                }
                if (error != null)
                {
                    // Unlike a shorter type-and-message record, ToString keeps the inner
                    // exceptions and stack trace in the report.
                    run.p.error = error.ToString();
                    while (stack.Count > 0) { try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
                    // Pending asynchronous captures are flushed before the batch is disposed
                    // below.
                    if (run.batch != null && run.batch.Requested > 0) yield return run.batch.Flush();
                }
            }
            finally
            {
                if (run.batch != null) { run.p.asyncRequested = run.batch.Requested; run.p.asyncWritten = run.batch.Written; run.batch.Dispose(); run.p.captureError = run.batch.Error ?? ""; }
                Application.logMessageReceived -= run.logger;
                // All three fixture events are unsubscribed and its keyboard move is ended before
                // the fixture is released.
                if (run.fixture != null) { run.fixture.Notice -= run.notice; run.fixture.CreatureEvent -= run.creature; run.fixture.CombatEvent -= run.combat; run.fixture.EndKeyboardMove(); }
                CloseModal(); run.trail?.Dispose(); run.journal?.Dispose(); run.legacy?.Dispose();
                // The dig mode is restored with the services, before the old screen is shown.
                game = run.original; legacyJourney = oldJourney; fieldJournal = oldField; excavation = oldDig; fieldTrail = oldTrail; digMode = oldMode; ShowScreen(run.oldScreen);
                lastLockedJournalNotice100 = oldLockNotice;
                pendingNoticeTrail105 = oldNotice; pendingNoticeShown105 = oldShown; digTrailRetry105 = oldRetry;
                accessProfile81 = oldAccess; nextAccessRefresh81 = oldRefresh; previousAccess81.Clear();
                foreach (var kv in oldCache) previousAccess81[kv.Key] = kv.Value;
                run.original.enabled = oldGame; enabled = oldApp; isolatedPolicyInput = oldPolicy;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (run.module != null) run.module.enabled = oldModuleEnabled;
                if (run.ray != null) run.ray.enabled = oldRayEnabled;
                if (run.es != null) { run.es.enabled = oldEsEnabled; run.es.sendNavigationEvents = oldNav; run.es.SetSelectedGameObject(run.oldSelection); }
                if (run.holder != null) Destroy(run.holder);
                run.p.stateRestored = ReferenceEquals(game, run.original) && ReferenceEquals(run.original.State, oldState);
                run.p.savePathRestored = run.original.SavePathOverride == oldPath;
                run.p.servicesRestored = ReferenceEquals(legacyJourney, oldJourney) && ReferenceEquals(run.original.LegacyJourney, oldJourney) && ReferenceEquals(fieldJournal, oldField) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                run.p.screenRestored = currentScreen == run.oldScreen && overlay == null;
                run.p.enabledRestored = run.original.enabled == oldGame && enabled == oldApp;
                run.p.inputRestored = isolatedPolicyInput == oldPolicy && (desktopInput == null || desktopInput.enabled == oldDesktop) && (run.module == null || run.module.enabled == oldModuleEnabled)
                    && (run.ray == null || run.ray.enabled == oldRayEnabled) && (run.es == null || run.es.enabled == oldEsEnabled && run.es.sendNavigationEvents == oldNav && run.es.currentSelectedGameObject == run.oldSelection);
                // Each cached entry is checked through run.AccessUnchanged, after the counts are
                // found equal.
                run.p.accessCacheRestored = ReferenceEquals(accessProfile81, oldAccess) && nextAccessRefresh81 == oldRefresh && previousAccess81.Count == oldCache.Count && oldCache.All(run.AccessUnchanged);
                run.p.journalNoticeRestored = lastLockedJournalNotice100 == oldLockNotice;
                // The notice and retry values must be the very objects held before the run, not
                // equal copies.
                run.p.pendingNoticeCacheRestored = ReferenceEquals(pendingNoticeTrail105, oldNotice) && pendingNoticeShown105 == oldShown && ReferenceEquals(digTrailRetry105, oldRetry);
                List<string> now = Campaign98NormalSavePaths();
                run.p.existingSavesUnchanged = now.Count == run.p.guardedSaves.Count && run.p.guardedSaves.All(g => now.Contains(g.path) && ProgressionSha256(g.path) == g.sha256);
                // Exactly eight recorded sources are required, each passing run.SourceUnchanged.
                run.p.sourceUnchanged = run.p.sources.Count == 8 && run.p.sources.All(run.SourceUnchanged);
                // This restoration check also needs the journal notice and the pending-notice
                // cache, beyond the service, screen, input and access checks.
                run.p.restored = run.p.stateRestored && run.p.savePathRestored && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored && run.p.inputRestored
                    && run.p.accessCacheRestored && run.p.journalNoticeRestored && run.p.pendingNoticeCacheRestored;
                File.WriteAllText(report, JsonUtility.ToJson(run.p, true));
                Debug.Log("PORT_FIELD_TRAIL_PENDING105_RESTORED: " + run.p.restored);
            }
            // Destroy takes effect at the end of the frame, so the holder is tested for null only
            // on the next one.
            yield return null;
            run.p.objectsDestroyed = run.holder == null;
            // Passes only when the run completed and restoration, sources, normal saves and
            // teardown all hold; otherwise "failed" is written before the final check.
            run.p.outcome = run.p.completed && run.p.restored && run.p.sourceUnchanged && run.p.existingSavesUnchanged && run.p.objectsDestroyed ? "passed" : "failed";
            File.WriteAllText(report, JsonUtility.ToJson(run.p, true));
            Trail105Require(run.p.outcome == "passed", "native pending/Retry/reload/source/restoration proof; " + run.p.error);
            Debug.Log("PORT_FIELD_TRAIL_PENDING105_OK: six captures; declared movement/protection/bosskill fixtures; native pending/one Retry/reload.");
        }
    }
}
