/*
 * Runs a display QA exercise as a coroutine and records the outcome in a JSON proof file. It first
 * snapshots the game state, service references, input and EventSystem settings, enabled flags,
 * screen and file hashes. It then drives ExerciseDisplay119 while counting logged errors and
 * save-failure notices. Afterwards it cancels the display session, waits for the revert to finish,
 * restores the resolution, flushes captures and puts input back. Finally it compares everything
 * against the snapshot, writes the proof, and throws if the run did not complete.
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
            System.Collections.IEnumerator RunDisplay119Qa(string directory)
            {
                var output = Path.GetFullPath(directory);
                Directory.CreateDirectory(output);
                var evidencePath = Path.Combine(output, "display119-proof.json");
                // The overwrite check comes before any subscription or state change, so a refusal
                // leaves nothing to undo.
                if (File.Exists(evidencePath)) throw new InvalidOperationException("Refuse Display119 proof overwrite.");
                var p = new Display119Proof
                {
                    initialWidth = Screen.width,
                    initialHeight = Screen.height,
                    settingsPath = displayStore119 == null ? null : displayStore119.Path,
                    initialStateJson = JsonUtility.ToJson(game.State)
                };
                // This baseline list is compared at the end by relative path, length and hash.
                p.normalFiles = DirectoryFiles119().ToList();
                // These references are checked later with ReferenceEquals, so swapping in an equal
                // but new instance still counts as a change.
                var gameBefore = game;
                var stateBefore = game.State;
                var journeyBefore = legacyJourney;
                var fieldBefore = fieldJournal;
                var excavationBefore = excavation;
                var trailBefore = fieldTrail;
                var screenBefore = currentScreen;
                var saveBefore = game.SavePathOverride;
                // This observation is the target for the later SetResolution call and for the
                // stability check after it.
                var initial = DisplayObservation119();
                var gameEnabled = game.enabled;
                var appEnabled = enabled;
                var inputIsolated = isolatedPolicyInput;
                var desktopEnabled = desktopInput != null && desktopInput.enabled;
                var es = EventSystem.current;
                var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
                var ray = canvas.GetComponent<GraphicRaycaster>();
                var esEnabled = es != null && es.enabled;
                var navigation = es != null && es.sendNavigationEvents;
                var moduleEnabled = module != null && module.enabled;
                var rayEnabled = ray.enabled;
                var selected = es != null ? es.currentSelectedGameObject : null;
                // Clearing capture means only a capture created during the exercise is flushed and
                // reported.
                capture = null;
                Exception error = null;
                var start = Time.realtimeSinceStartup;
                // The logger counts every error, exception or assert logged during the run, from
                // any source, because it is global until removed.
                Application.LogCallback logger = (message, _, type) => { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) p.runtimeExceptions++; };
                Action<string> noticeObserver = message => { if (message != null && message.Contains("Could not save")) p.saveFailures++; };
                Application.logMessageReceived += logger;
                game.Notice += noticeObserver;
                // The stack flattens nested enumerators. A yielded IEnumerator is pushed and run
                // inline, while other yielded values such as null or wait objects go up to Unity.
                // This way exceptions at any depth land in the catch below.
                var sequence = new Stack<IEnumerator>();
                sequence.Push(ExerciseDisplay119());
                while (sequence.Count > 0)
                {
                    bool advanced;
                    object yielded;
                    // C# forbids yield return inside a try with a catch, so only MoveNext and
                    // Current are wrapped. On an exception the loop stops, but the cleanup after
                    // it still runs.
                    try { advanced = sequence.Peek().MoveNext(); yielded = advanced ? sequence.Peek().Current : null; }
                    catch (Exception raised) { error = raised; break; }
                    if (!advanced)
                    {
                        sequence.Pop();
                        continue;
                    }
                    if (yielded is IEnumerator nested)
                    {
                        sequence.Push(nested);
                        continue;
                    }
                    yield return yielded;
                }
                // error ?? raised keeps the first failure, so cleanup errors never hide the one
                // from the exercise.
                try { CancelDisplay119("QA complete"); if (overlay != null) CloseModal(); } catch (Exception raised) { error = error ?? raised; }
                var drainStarted = Time.realtimeSinceStartup;
                // The wait gives up after 5 seconds of real time, so a revert that never ends
                // leaves returnedIdle false instead of hanging.
                while (displayRuntime119.Phase == PortDisplayPhase119.Reverting && Time.realtimeSinceStartup - drainStarted < 5f)
                {
                    TickDisplay119();
                    yield return null;
                }
                var returnedIdle = displayRuntime119.Phase == PortDisplayPhase119.Idle;
                try { Screen.SetResolution(initial.Width, initial.Height, initial.Mode); } catch (Exception raised) { error = error ?? raised; }
                var returnStarted = Time.realtimeSinceStartup;
                var returnStable = 0;
                // Two consecutive matching frames are needed, because a mismatch resets the count.
                // For example, the frames match, mismatch, match, match, and the loop ends after
                // the fourth. The check also stops after 5 seconds.
                while (returnStable < 2 && Time.realtimeSinceStartup - returnStarted < 5f)
                {
                    yield return null;
                    TickDisplay119();
                    returnStable = SameObservation119(DisplayObservation119(), initial) ? returnStable + 1 : 0;
                }
                if (capture != null)
                {
                    // Flush is yielded so that pending writes finish before Requested, Written and
                    // Succeeded are read.
                    yield return capture.Flush();
                    p.captureRequested = capture.Requested;
                    p.captureWritten = capture.Written;
                    p.capturesDrained = capture.Succeeded;
                    if (!capture.Succeeded) error = error ?? new Exception(capture.Error);
                    capture.Dispose();
                }
                // Unsubscribing only after the flush lets errors logged during capture still
                // count.
                Application.logMessageReceived -= logger;
                game.Notice -= noticeObserver;
                p.displayRestored = returnedIdle && returnStable >= 2 && SameObservation119(DisplayObservation119(), initial) && displayRuntime119.Phase == PortDisplayPhase119.Idle;
                p.finalStateJson = JsonUtility.ToJson(game.State);
                // The state counts as unchanged only if the instances are the same and the
                // serialized JSON is identical text, with the save path untouched.
                p.stateUnchanged = ReferenceEquals(game, gameBefore) && ReferenceEquals(game.State, stateBefore) && p.initialStateJson == p.finalStateJson && game.SavePathOverride == saveBefore;
                p.servicesUnchanged = ReferenceEquals(legacyJourney, journeyBefore) && ReferenceEquals(game.LegacyJourney, journeyBefore) && ReferenceEquals(fieldJournal, fieldBefore) && ReferenceEquals(excavation, excavationBefore) && ReferenceEquals(fieldTrail, trailBefore);
                isolatedPolicyInput = inputIsolated;
                if (desktopInput != null) desktopInput.enabled = desktopEnabled;
                // ray is dereferenced without a null check here, so this restore assumes the
                // raycaster exists; the EventSystem and its input module may be absent.
                if (module != null) module.enabled = moduleEnabled;
                ray.enabled = rayEnabled;
                // The selected object is restored along with the enabled and navigation flags.
                if (es != null) { es.enabled = esEnabled; es.sendNavigationEvents = navigation; es.SetSelectedGameObject(selected); }
                game.enabled = gameEnabled;
                enabled = appEnabled;
                // Each restore is read back, so a setter that does not take effect shows up as a
                // false result.
                p.inputRestored = isolatedPolicyInput == inputIsolated && (desktopInput == null || desktopInput.enabled == desktopEnabled)
                    && ((module == null || module.enabled == moduleEnabled) && ray.enabled == rayEnabled && (es == null || (es.enabled == esEnabled && es.sendNavigationEvents == navigation)))
                    && (es == null || es.currentSelectedGameObject == selected);
                p.enabledRestored = game.enabled == gameEnabled && enabled == appEnabled;
                p.screenRestored = currentScreen == screenBefore && overlay == null;
                var finalFiles = DirectoryFiles119();
                // The counts must match, and each baseline file must be found again with the same
                // length and an ordinal hash match. An added file therefore fails through the
                // count.
                p.normalFilesUnchanged = finalFiles.Length == p.normalFiles.Count && p.normalFiles.All(file =>
                {
                    var final = Array.Find(finalFiles, item => item.RelativePath == file.RelativePath);
                    return final != null && final.Length == file.Length && string.Equals(final.Hash, file.Hash, StringComparison.Ordinal);
                });
                p.restored = p.displayRestored && p.stateUnchanged && p.servicesUnchanged && p.inputRestored && p.enabledRestored && p.screenRestored && p.normalFilesUnchanged && p.capturesDrained;
                // The run needs exactly 10 requested, 10 written and 10 recorded captures, with no
                // runtime error or save failure.
                if (p.runtimeExceptions != 0 || p.saveFailures != 0 || p.captureRequested != 10 || p.captureWritten != 10 || p.captures.Count != 10)
                    error = error ?? new InvalidOperationException("Display119 final error/count gate failed.");
                // completed needs both no error and every restore check to pass.
                p.completed = error == null && p.restored;
                p.error = error?.ToString() ?? "";
                p.wallSeconds = Time.realtimeSinceStartup - start;
                // The proof is written before the throw below, so a failed run still leaves its
                // evidence.
                File.WriteAllText(evidencePath, JsonUtility.ToJson(p, true));
                Debug.Log("PORT_DISPLAY119_RESTORED: " + p.restored);
                if (!p.completed) throw new InvalidOperationException("PORT_DISPLAY119_FAILED: " + p.error);
                Debug.Log("PORT_DISPLAY119_OK: captures=" + p.captureWritten + " protected=" + p.protectedFeedback + " return=" + p.displayRestored);
            }

    }
}
