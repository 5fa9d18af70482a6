/*
 * Runs a diagnostic audit as a coroutine that steps through a nested set of step enumerators, then
 * puts the host back as it was and writes a JSON proof of the restoration. Before any step runs,
 * it snapshots the game, screen, journey services, access cache, enable flags and UI input
 * components. The finally block writes these back and then compares each one with its snapshot to
 * set the proof's flags. If a step throws, stepping stops, the remaining enumerators are disposed,
 * pending work gets a bounded wait and queued captures are flushed. The proof is written again one
 * frame later to record object destruction, and then every check must pass.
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
    public sealed partial class PortApp
    {
        private IEnumerator Campaign98Routine(string directory)
        {
            var run = new Campaign98Session { host = this, original = game };
            // The directory is resolved to an absolute path and created if it is missing, so both
            // output paths below are absolute.
            run.output = Path.GetFullPath(directory);
            Directory.CreateDirectory(run.output);
            var proofPath = Path.Combine(run.output, "campaign-audit98-proof.json");
            run.summaryPath = Path.Combine(run.output, "campaign-audit98-summary.json");
            // Checked before any host state is touched, so a proof or summary left in this folder
            // by an earlier run is never overwritten.
            Campaign98Require(!File.Exists(proofPath) && !File.Exists(run.summaryPath), "refuse existing diagnostic overwrite");
            run.proof = new Campaign98HostProof { summary = run.summaryPath };
            var original = game;
            var oldState = original.State;
            var oldSave = original.SavePathOverride;
            run.oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldExcavation = excavation;
            var oldTrail = fieldTrail;
            var originalEnabled = original.enabled;
            var oldEnabled = enabled;
            var oldIsolated = isolatedPolicyInput;
            var oldDesktop = desktopInput == null ? false : desktopInput.enabled;
            run.es = EventSystem.current;
            run.module = run.es == null ? null : run.es.GetComponent<StandaloneInputModule>();
            run.ray = canvas.GetComponent<GraphicRaycaster>();
            var oldESEnabled = run.es == null ? false : run.es.enabled;
            var oldModuleEnabled = run.module == null ? false : run.module.enabled;
            var oldRayEnabled = run.ray == null ? false : run.ray.enabled;
            var oldNav = run.es == null ? false : run.es.sendNavigationEvents;
            run.oldSelection = run.es == null ? null : run.es.currentSelectedGameObject;
            // The access dictionary is copied here because the finally block clears
            // previousAccess81 in place and refills it from this copy.
            var restoredCacheProfile = accessProfile81; var restoredCacheRefresh = nextAccessRefresh81; var restoredCacheAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            Exception failure = null;
            // The handler is kept as one delegate instance so that exactly this reference can be
            // unsubscribed from the fixture's Notice event later.
            run.notices = message => Campaign98Notice(run, message);
            try
            {
                // Nested step enumerators run by hand on this stack. A yielded IEnumerator is
                // pushed and stepped here, and other values go to the caller, so an exception at
                // any depth is caught below instead of ending the coroutine.
                var steps = new Stack<IEnumerator>();
                steps.Push(Campaign98Steps(run));
                while (steps.Count > 0 && failure == null)
                {
                    object current = null;
                    bool advanced = false;
                    try
                    {
                        // When an enumerator finishes, it is popped and disposed, and the next
                        // pass resumes the enumerator that yielded it.
                        advanced = steps.Peek().MoveNext();
                        if (advanced) current = steps.Peek().Current;
                        else { var finished = steps.Pop() as IDisposable; if (finished != null) finished.Dispose(); }
                    }
                    catch (Exception error) { failure = error; }
                    // After a failure the loop exits. After a finished enumerator there is nothing
                    // to yield, so the loop goes on with the parent.
                    if (failure != null || !advanced) continue;
                    var nested = current as IEnumerator;
                    if (nested != null) { steps.Push(nested); continue; }
                    // Only non-enumerator values such as null or wait instructions reach the
                    // caller, so each outer wait matches one inner yield.
                    yield return current;
                }
                if (failure != null)
                {
                    run.proof.error = failure.GetType().Name + ": " + failure.Message;
                    // The leftover enumerators are disposed from innermost to outermost. Errors
                    // during disposal are swallowed so that the rest are still disposed and the
                    // first failure stays recorded.
                    while (steps.Count > 0)
                    {
                        try { var abandoned = steps.Pop() as IDisposable; if (abandoned != null) abandoned.Dispose(); }
                        catch (Exception) { }
                    }
                    // The wait is capped at five seconds of real time, which ignores time scale,
                    // so a pending count that never drops to zero cannot stall the audit.
                    var deadline = Time.realtimeSinceStartup + 5f;
                    while (run.pending > 0 && Time.realtimeSinceStartup < deadline) yield return null;
                    if (run.batch != null && run.batch.Requested > 0) yield return run.batch.Flush();
                }
            }
            finally
            {
                if (run.batch != null)
                {
                    // Request and write counts are copied before the batch is disposed. Its Error
                    // is read afterwards and kept only when it is non-empty.
                    run.proof.captureRequested = run.batch.Requested;
                    run.proof.captureWritten = run.batch.Written;
                    run.batch.Dispose();
                    if (!string.IsNullOrEmpty(run.batch.Error)) run.proof.captureError = run.batch.Error;
                }
                if (run.fixture != null) { run.fixture.Notice -= run.notices; run.fixture.EndKeyboardMove(); }
                run.trail?.Dispose(); run.journal?.Dispose(); run.legacy?.Dispose();
                // Fields are assigned before CloseModal and ShowScreen run, so those calls see the
                // host's own game and services.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldExcavation; fieldTrail = oldTrail; CloseModal(); ShowScreen(run.oldScreen);
                accessProfile81 = restoredCacheProfile; nextAccessRefresh81 = restoredCacheRefresh; previousAccess81.Clear(); foreach (var item in restoredCacheAccess) previousAccess81[item.Key] = item.Value;
                original.enabled = originalEnabled; enabled = oldEnabled; isolatedPolicyInput = oldIsolated;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (run.module != null) run.module.enabled = oldModuleEnabled;
                if (run.ray != null) run.ray.enabled = oldRayEnabled;
                if (run.es != null) { run.es.enabled = oldESEnabled; run.es.sendNavigationEvents = oldNav; run.es.SetSelectedGameObject(run.oldSelection); }
                if (run.holder != null) Destroy(run.holder);
                // Each flag compares live values after the writes back, so a setter or side effect
                // that changed a value shows up as false.
                run.proof.stateRestored = game == original && original.State == oldState; run.proof.savePathRestored = original.SavePathOverride == oldSave;
                run.proof.servicesRestored = legacyJourney == oldLegacy && original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldExcavation && fieldTrail == oldTrail;
                run.proof.screenRestored = currentScreen == run.oldScreen && overlay == null; run.proof.enabledRestored = original.enabled == originalEnabled && enabled == oldEnabled;
                run.proof.inputRestored = isolatedPolicyInput == oldIsolated && (desktopInput == null || desktopInput.enabled == oldDesktop) && (run.module == null || run.module.enabled == oldModuleEnabled) && (run.ray == null || run.ray.enabled == oldRayEnabled) && (run.es == null || (run.es.enabled == oldESEnabled && run.es.sendNavigationEvents == oldNav && run.es.currentSelectedGameObject == run.oldSelection));
                // This passes only when the save list has the same count and each guarded path is
                // still listed with an unchanged SHA-256 hash.
                var currentSaves = Campaign98NormalSavePaths(); run.proof.existingSavesUnchanged = currentSaves.Count == run.proof.guardedSaves.Count && run.proof.guardedSaves.All(file => currentSaves.Contains(file.path) && ProgressionSha256(file.path) == file.sha256);
                // This requires exactly seven tracked sources, and each must pass SourceUnchanged.
                run.proof.sourceUnchanged = run.proof.sources.Count == 7 && run.proof.sources.All(run.SourceUnchanged);
                // Equal counts plus a matching value for every snapshot key mean both dictionaries
                // hold the same entries.
                run.proof.accessCacheRestored = accessProfile81 == restoredCacheProfile && nextAccessRefresh81 == restoredCacheRefresh && previousAccess81.Count == restoredCacheAccess.Count && restoredCacheAccess.All(entry => { bool value; return previousAccess81.TryGetValue(entry.Key, out value) && value == entry.Value; });
                run.proof.restored = run.proof.accessCacheRestored && run.proof.stateRestored && run.proof.savePathRestored && run.proof.servicesRestored && run.proof.screenRestored && run.proof.enabledRestored && run.proof.inputRestored;
                // Writing inside finally means a proof file exists even when a step threw.
                File.WriteAllText(proofPath, JsonUtility.ToJson(run.proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT98_RESTORED: " + run.proof.restored);
            }
            // Unity's Destroy takes effect at the end of the frame, so the holder is checked one
            // frame later.
            yield return null;
            run.proof.objectsDestroyed = run.holder == null;
            File.WriteAllText(proofPath, JsonUtility.ToJson(run.proof, true));
            // The run fails unless every check holds. The recorded error message, if any, is added
            // to the text.
            Campaign98Require(run.proof.completed && run.proof.restored && run.proof.objectsDestroyed && run.proof.existingSavesUnchanged && run.proof.sourceUnchanged && run.proof.copyMatched && run.proof.earnedBaselineMatched, "host/source/input/object restoration; " + run.proof.error);
            Debug.Log("PORT_CAMPAIGN_AUDIT98_OK: valid bounded diagnostic outcome=" + run.proof.outcome + " goalReached=" + run.proof.goalReached + " captures=" + run.proof.captureWritten);
        }

        /// <summary>
        /// Per-run state shared between the routine, its steps and the cleanup code.
        /// </summary>
        private sealed class Campaign98Run
        {
            public string output;
            public string summaryPath;
            public Campaign98HostProof proof;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            /// <summary>
            /// Objects created for the run are parented under this holder so that a single Destroy
            /// removes them.
            /// </summary>
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture batch;
            /// <summary>
            /// Count of outstanding asynchronous work. After a failure, the routine waits for it to
            /// reach zero before flushing captures.
            /// </summary>
            public int pending;
            public Action<string> notices;
        }
    }
}
