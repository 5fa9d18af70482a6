/*
 * Runs the bestiary96 proof as a Unity coroutine, saving the app's game, services, screen, access
 * cache and input settings before running and putting them back afterwards, then recording the
 * result in a JSON proof file. Bestiary96Run holds the state that is shared with its Steps
 * sequence, its notice handler and its source checks. The steps run through a manual stack of
 * enumerators, so an exception stops the run and is recorded instead of escaping the coroutine.
 * The finally block always runs the restore, checks each saved value against the live one, and
 * writes the outcome. One more frame then passes so deferred destruction can be confirmed before
 * the file is written again.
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
        private sealed partial class Bestiary96Run
        {
            public PortApp app;
            /// <summary>
            /// Absolute directory where the proof file is written; the steps may also read it.
            /// </summary>
            public string output;
            public PortGame original;
            public string oldScreen;
            /// <summary>
            /// Proof record that is built up during the run and serialized with JsonUtility, both
            /// at the end of cleanup and again after the extra frame.
            /// </summary>
            public PortApp.Bestiary96Proof p;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortFieldTrail trail;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            /// <summary>
            /// Root of any objects the steps create; cleanup destroys it if it is set.
            /// </summary>
            public GameObject holder;
            public PortGame fixture;
            /// <summary>
            /// Handler removed from fixture.Notice during cleanup, so the disposed fixture no
            /// longer calls back into this run.
            /// </summary>
            public Action<string> notices;
            public PortQaFrameCapture captures;
        }

        private IEnumerator RunBestiary96Proof(string directory)
        {
            Bestiary96Run run = new Bestiary96Run();
            run.app = this;
            // A relative directory resolves against the process working directory.
            run.output = Path.GetFullPath(directory);
            Directory.CreateDirectory(run.output);
            string proofPath = Path.Combine(run.output, "bestiary96-proof.json");
            // This check runs before any app state is saved or changed.
            Bestiary96Require(!File.Exists(proofPath), "proof overwrite refused");
            run.p = new Bestiary96Proof
            {
                width = UnityEngine.Screen.width,
                height = UnityEngine.Screen.height
            };
            run.original = game;
            PortState originalState = run.original.State;
            string originalSavePath = run.original.SavePathOverride;
            run.oldScreen = currentScreen;
            PortLegacyJourney savedLegacy = legacyJourney;
            PortFieldJournal savedJournal = fieldJournal;
            PortExcavation savedExcavation = excavation;
            PortFieldTrail savedTrail = fieldTrail;
            bool originalEnabled = run.original.enabled;
            bool appEnabled = enabled;
            bool savedIsolatedInput = isolatedPolicyInput;
            bool desktopInputEnabled = desktopInput != null && desktopInput.enabled;
            run.es = EventSystem.current;
            run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null;
            run.ray = canvas.GetComponent<GraphicRaycaster>();
            bool esEnabled = run.es != null && run.es.enabled;
            bool moduleEnabled = run.module != null && run.module.enabled;
            bool rayEnabled = run.ray != null && run.ray.enabled;
            bool sendNavigation = run.es != null && run.es.sendNavigationEvents;
            run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null;
            PortState savedAccessProfile = accessProfile81;
            float savedAccessRefresh = nextAccessRefresh81;
            // Copied into a new dictionary because previousAccess81 itself can change while the
            // steps run.
            Dictionary<PortJourneyFeature, bool> savedAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);
            // Cleared so the finally block can tell which resources the steps actually created;
            // each one is disposed or destroyed only if it is non-null.
            run.holder = null;
            run.fixture = null;
            run.legacy = null;
            run.journal = null;
            run.trail = null;
            run.captures = null;
            Exception failure = null;
            run.notices = run.OnFixtureNotice;
            try
            {
                // Nested IEnumerators yielded by Steps are pushed and run inline. For example, if
                // Steps yields sub-sequence A, A is pushed; when A yields null, that null goes to
                // Unity; when A ends, it is popped and disposed and Steps resumes. Stepping by
                // hand keeps each MoveNext inside try/catch, which a plain yield cannot do.
                Stack<IEnumerator> stack = new Stack<IEnumerator>();
                stack.Push(run.Steps());
                while (stack.Count > 0 && failure == null)
                {
                    object current = null;
                    bool moved = false;
                    try
                    {
                        // Only MoveNext, Current and Dispose run inside the catch; the yield comes
                        // after it, because C# does not allow yield inside a try that has a catch.
                        moved = stack.Peek().MoveNext();
                        if (moved)
                        {
                            current = stack.Peek().Current;
                        }
                        else
                        {
                            (stack.Pop() as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    if (failure != null)
                    {
                        break;
                    }
                    if (!moved)
                    {
                        continue;
                    }
                    IEnumerator nested = current as IEnumerator;
                    if (nested != null)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    // Any value that is not an enumerator, such as null or a wait instruction, is
                    // passed to Unity's scheduler unchanged.
                    yield return current;
                }
                if (failure != null)
                {
                    // Only the exception's type name and message are kept in the proof, for
                    // example "InvalidOperationException: ...".
                    run.p.error = failure.GetType().Name + ": " + failure.Message;
                    // Every enumerator still on the stack is disposed so its own finally blocks
                    // run. Errors from Dispose are ignored so that the first failure stays the
                    // reported one.
                    while (stack.Count > 0)
                    {
                        try
                        {
                            (stack.Pop() as IDisposable)?.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Frame captures that were requested before the failure are flushed so they
                    // are still written.
                    if (run.captures != null && run.captures.Requested > 0)
                    {
                        yield return run.captures.Flush();
                    }
                }
            }
            finally
            {
                if (run.captures != null)
                {
                    // Counts are read before Dispose, while the error is read after it, so an
                    // error raised during Dispose is also recorded.
                    run.p.asyncRequested = run.captures.Requested;
                    run.p.asyncWritten = run.captures.Written;
                    run.captures.Dispose();
                    run.p.captureError = run.captures.Error ?? "";
                }
                if (run.fixture != null)
                {
                    run.fixture.Notice -= run.notices;
                }
                // Restore begins here: the modal closes, the notice handler is removed, the run's
                // own services are disposed, and only then are the saved references put back.
                CloseModal();
                run.trail?.Dispose();
                run.journal?.Dispose();
                run.legacy?.Dispose();
                game = run.original;
                legacyJourney = savedLegacy;
                fieldJournal = savedJournal;
                excavation = savedExcavation;
                fieldTrail = savedTrail;
                accessProfile81 = savedAccessProfile;
                nextAccessRefresh81 = savedAccessRefresh;
                // Clearing first drops any keys the run added, so the cache ends up with exactly
                // the saved pairs.
                previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> pair in savedAccess)
                {
                    previousAccess81[pair.Key] = pair.Value;
                }
                ShowScreen(run.oldScreen);
                run.original.enabled = originalEnabled;
                enabled = appEnabled;
                isolatedPolicyInput = savedIsolatedInput;
                if (desktopInput != null)
                {
                    desktopInput.enabled = desktopInputEnabled;
                }
                if (run.module != null)
                {
                    run.module.enabled = moduleEnabled;
                }
                if (run.ray != null)
                {
                    run.ray.enabled = rayEnabled;
                }
                if (run.es != null)
                {
                    run.es.enabled = esEnabled;
                    run.es.sendNavigationEvents = sendNavigation;
                    // Selection is restored last, after the EventSystem is enabled again.
                    run.es.SetSelectedGameObject(run.oldSelection);
                }
                if (run.holder != null)
                {
                    Destroy(run.holder);
                }
                // Each flag compares the live value with the snapshot, so a restore step that
                // failed shows up in the proof instead of being assumed to work.
                run.p.stateRestored = ReferenceEquals(game, run.original) && ReferenceEquals(run.original.State, originalState);
                run.p.savePathRestored = run.original.SavePathOverride == originalSavePath;
                run.p.servicesRestored = ReferenceEquals(legacyJourney, savedLegacy)
                    && ReferenceEquals(run.original.LegacyJourney, savedLegacy)
                    && ReferenceEquals(fieldJournal, savedJournal)
                    && ReferenceEquals(excavation, savedExcavation)
                    && ReferenceEquals(fieldTrail, savedTrail);
                run.p.screenRestored = currentScreen == run.oldScreen && overlay == null;
                run.p.enabledRestored = run.original.enabled == originalEnabled && enabled == appEnabled;
                run.p.inputRestored = isolatedPolicyInput == savedIsolatedInput
                    && (desktopInput == null || desktopInput.enabled == desktopInputEnabled)
                    && (run.module == null || run.module.enabled == moduleEnabled)
                    && (run.ray == null || run.ray.enabled == rayEnabled)
                    && (run.es == null || (run.es.enabled == esEnabled && run.es.sendNavigationEvents == sendNavigation && run.es.currentSelectedGameObject == run.oldSelection));
                // Passes only if exactly seven sources were recorded and each one matches, so a
                // run that stopped before recording all sources fails this check.
                run.p.sourceUnchanged = run.p.sources.Count == 7 && run.p.sources.All(run.SourceMatches);
                run.p.restored = run.p.stateRestored && run.p.savePathRestored && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored && run.p.inputRestored;
                // Any failed restore flag, unchanged-source check or incomplete run makes the
                // outcome "failed".
                run.p.outcome = run.p.completed && run.p.restored && run.p.sourceUnchanged ? "passed" : "failed";
                File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
                Debug.Log("PORT_BESTIARY96_RESTORED: " + run.p.restored.ToString());
            }
            // Destroy takes effect at the end of the frame, so one frame is waited before the
            // holder is checked.
            yield return null;
            // A destroyed Unity object compares equal to null through UnityEngine.Object's ==
            // operator.
            run.p.objectsDestroyed = run.holder == null;
            File.WriteAllText(proofPath, JsonUtility.ToJson(run.p, true));
            // When nothing failed, error is null and concatenates as an empty string.
            Bestiary96Require(run.p.outcome == "passed" && run.p.objectsDestroyed, "full source/state/service/input/object restoration; " + run.p.error);
            Debug.Log("PORT_BESTIARY96_OK: raw34 preserves elite; catalog33, filtercards33/8/25; four native captures; source and services restored.");
        }
    }
}
