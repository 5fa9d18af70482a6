// The data half of Excavation102Session (PortApp.ExcavationGuard102Run.cs), the excavation storage guard 102 run,
// and RunExcavationGuard102Probe, which creates the session, drives its run, restores the host
// and writes excavation-guard102-runtime.json.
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
        private sealed partial class Excavation102Session
        {
            /// <summary>
            /// Runs the excavation guard 102 proof inside a session that carries the host
            /// references and the proof. The probe refuses to start over an existing report, then
            /// snapshots every piece of host state the run may replace. It drives
            /// s.RunExcavation102Qa through a hand-run iterator stack. Its finally block restores
            /// each snapshot, checks each by reference or value, and writes the report. One frame
            /// later it writes the report again, with object teardown and the overall outcome.
            /// </summary>
            public PortApp app;
            public Excavation102Proof p;
            public string output;
            public PortGame original;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture batch;
            public Action<string> notices;

            internal void OnNotice(string message)
            {
                // Only notices starting exactly with "Save failed: " count; other notices and null
                // are ignored.
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// A source file is unchanged when it still lies in the source directory with the hash
            /// recorded before it was copied.
            /// </summary>
            internal bool SourceUnchanged(Excavation102Source source)
            {
                // The path is rebuilt from the recorded name under the source directory; a deleted
                // file or a changed hash both fail.
                string path = Path.Combine(p.sourceDirectory, source.name);
                return File.Exists(path) && ProgressionSha256(path) == source.sha256;
            }
        }

        IEnumerator RunExcavationGuard102Probe(string directory)
        {
            var s = new Excavation102Session { app = this };
            s.output = Path.GetFullPath(directory);
            var out_ = Path.Combine(s.output, "excavation-guard102-runtime.json");
            Directory.CreateDirectory(s.output);
            // Checked before any host state changes, so an existing report is never overwritten
            // and nothing needs restoring if this fails.
            Excavation102Require(!File.Exists(out_), "refuse existing report overwrite");
            s.p = new Excavation102Proof { width = Screen.width, height = Screen.height };
            var p = s.p;
            s.original = game;
            var original = s.original;
            // Kept as a reference: restoration is later proven by identity with this object, not
            // by comparing contents.
            var oldState = original.State;
            var oldJourney = legacyJourney;
            var oldField = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            var oldPath = original.SavePathOverride;
            s.oldScreen = currentScreen;
            var oldLockNotice = lastLockedJournalNotice100;
            var oldGame = original.enabled; var oldApp = enabled; var oldPolicy = isolatedPolicyInput;
            var oldDesktop = desktopInput != null && desktopInput.enabled;
            var oldAccess = accessProfile81;
            var oldAccessRefresh = nextAccessRefresh81;
            // A copy, because the live dictionary is cleared and refilled in place during
            // restoration.
            var oldAccessCache = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            s.es = EventSystem.current;
            s.module = s.es ? s.es.GetComponent<StandaloneInputModule>() : null;
            s.ray = canvas.GetComponent<GraphicRaycaster>();
            var es = s.es; var module = s.module; var ray = s.ray;
            // Missing components are recorded as false, and the matching restore and check lines
            // skip them when null.
            var oldEs = es != null && es.enabled;
            var oldNav = es != null && es.sendNavigationEvents;
            var oldModule = module != null && module.enabled;
            var oldRay = ray != null && ray.enabled;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            // The delegate instance is held on the session so the same instance can be removed
            // from the fixture's Notice event in the finally block.
            s.notices = s.OnNotice;
            Exception error = null;
            try
            {
                // Nested iterators are run by hand on this stack, so an exception from any depth
                // stops the run and reaches the report as p.error.
                var stack = new Stack<IEnumerator>();
                stack.Push(s.RunExcavation102Qa());
                while (stack.Count > 0 && error == null)
                {
                    object current = null; var moved = false;
                    // A finished iterator is popped and disposed, and the next pass resumes its
                    // parent.
                    try { moved = stack.Peek().MoveNext(); if (moved) current = stack.Peek().Current; else (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception e) { error = e; }
                    if (error != null) break;
                    if (!moved) continue;
                    // Nested iterators are pushed, not handed to Unity, so their exceptions land
                    // in the catch above; any other value, such as null or a wait instruction, is
                    // yielded to Unity.
                    if (current is IEnumerator nested) { stack.Push(nested); continue; }
                    yield return current;
                }
                if (error != null)
                {
                    p.error = error.GetType().Name + ": " + error.Message;
                    // Iterators left on the stack are disposed innermost first; exceptions from
                    // their disposal are swallowed so they cannot replace the recorded error.
                    while (stack.Count > 0) { try { (stack.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
                    // Pending asynchronous captures are flushed before the finally block disposes
                    // the batch.
                    if (s.batch != null && s.batch.Requested > 0) yield return s.batch.Flush();
                }
            }
            finally
            {
                // The request and write counts are read before Dispose, and the error after it.
                if (s.batch != null) { p.asyncRequested = s.batch.Requested; p.asyncWritten = s.batch.Written; s.batch.Dispose(); p.captureError = s.batch.Error ?? ""; }
                if (s.fixture != null) s.fixture.Notice -= s.notices;
                // The modal is closed before the screen is shown again, so the overlay check below
                // can pass.
                CloseModal(); s.trail?.Dispose(); s.journal?.Dispose(); s.legacy?.Dispose();
                game = original; legacyJourney = oldJourney; fieldJournal = oldField; excavation = oldDig; fieldTrail = oldTrail;
                lastLockedJournalNotice100 = oldLockNotice;
                ShowScreen(s.oldScreen);
                accessProfile81 = oldAccess; nextAccessRefresh81 = oldAccessRefresh;
                // Cleared and refilled rather than replaced, so the host keeps the same dictionary
                // object.
                previousAccess81.Clear();
                foreach (var kv in oldAccessCache) previousAccess81[kv.Key] = kv.Value;
                original.enabled = oldGame; enabled = oldApp; isolatedPolicyInput = oldPolicy;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                if (ray != null) ray.enabled = oldRay;
                if (es != null) { es.enabled = oldEs; es.sendNavigationEvents = oldNav; es.SetSelectedGameObject(oldSelection); }
                if (s.holder != null) UnityEngine.Object.Destroy(s.holder);
                // Both must be the very objects held before the run; an equal but new state fails.
                p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                p.savePathRestored = original.SavePathOverride == oldPath;
                p.servicesRestored = ReferenceEquals(legacyJourney, oldJourney) && ReferenceEquals(original.LegacyJourney, oldJourney) && ReferenceEquals(fieldJournal, oldField) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                p.screenRestored = currentScreen == s.oldScreen && overlay == null;
                p.enabledRestored = original.enabled == oldGame && enabled == oldApp;
                p.inputRestored = isolatedPolicyInput == oldPolicy && (desktopInput == null || desktopInput.enabled == oldDesktop) && (module == null || module.enabled == oldModule) && (ray == null || ray.enabled == oldRay) && (es == null || (es.enabled == oldEs && es.sendNavigationEvents == oldNav && es.currentSelectedGameObject == oldSelection));
                // This check also covers the locked-journal notice field, which has no flag of its
                // own in this report.
                p.accessCacheRestored = ReferenceEquals(accessProfile81, oldAccess) && nextAccessRefresh81 == oldAccessRefresh && previousAccess81.Count == oldAccessCache.Count && oldAccessCache.All(kv => previousAccess81.TryGetValue(kv.Key, out var present) && present == kv.Value) && lastLockedJournalNotice100 == oldLockNotice;
                // A new or missing normal save fails the check as much as a changed one.
                var saves = Campaign98NormalSavePaths(); p.existingSavesUnchanged = saves.Count == p.guardedSaves.Count && p.guardedSaves.All(g => saves.Contains(g.path) && ProgressionSha256(g.path) == g.sha256);
                // Exactly seven recorded sources are required, each still present with its
                // recorded hash.
                p.sourceUnchanged = p.sources.Count == 7 && p.sources.All(s.SourceUnchanged);
                p.restored = p.stateRestored && p.savePathRestored && p.servicesRestored && p.screenRestored && p.enabledRestored && p.inputRestored && p.accessCacheRestored;
                // Written now so the restoration results reach disk before the method waits
                // another frame.
                File.WriteAllText(out_, JsonUtility.ToJson(p, true));
                Debug.Log("PORT_EXCAVATION_GUARD102_RESTORED: " + p.restored);
            }
            // Destroy takes effect at the end of the frame; one frame later the holder compares
            // equal to null.
            yield return null;
            p.objectsDestroyed = s.holder == null;
            // Passes only when the run completed and restoration, sources, normal saves and
            // teardown all hold.
            p.outcome = p.completed && p.restored && p.sourceUnchanged && p.existingSavesUnchanged && p.objectsDestroyed ? "passed" : "failed";
            File.WriteAllText(out_, JsonUtility.ToJson(p, true));
            Excavation102Require(p.outcome == "passed", "complete native UI/source/host proof; " + p.error);
            Debug.Log("PORT_EXCAVATION_GUARD102_OK: native Board rollback/preview/unavailable/pending Claim/Retry/reload; ten captures.");
        }
    }
}
