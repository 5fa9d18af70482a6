/*
 * Runs a self-checking UI selection test inside the running app and writes a JSON proof of what
 * happened. It first records process and screen details. It then snapshots every host reference,
 * the notice UI, the enabled flags, the input modules and the EventSystem selection. Next it
 * attaches a notice observer and a log observer and steps RunClass159Fixtures to completion,
 * catching any exception. Finalization then hashes and validates the captured frames, restores
 * every snapshot and compares each one back. It combines those comparisons into pass flags, lists
 * the files it owns, writes the proof and logs the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        // Runs the class-selection fixture transaction and writes its proof.
        // Every retargetable host/application service, UI object/state and input
        // service is snapshotted before the transaction and restored exactly
        // afterwards.
        private IEnumerator Class159SelectionTransaction()
        {
            Process process = Process.GetCurrentProcess();
            string[] args = Environment.GetCommandLineArgs();
            // The log file is recorded only when "-logFile" is followed by a value. For example,
            // with args ["app", "-logFile", "out.log"] the index is 1 and 1 + 1 < 3 holds, so the
            // full path of out.log is stored. If "-logFile" is the last argument, the field is an
            // empty string.
            int logFileArg = Array.IndexOf(args, "-logFile");
            // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets a fresh
            // profile file name inside the output folder.
            Class159Proof p = new Class159Proof
            {
                pid = process.Id,
                processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                output = classOutput159,
                startupProfile = classStartup159,
                profile = Path.Combine(classOutput159, "class159-fixture-" + Guid.NewGuid().ToString("N") + ".profile.json"),
                exe = process.MainModule.FileName,
                commandLine = Environment.CommandLine,
                logFile = logFileArg >= 0 && logFileArg + 1 < args.Length
                    ? Path.GetFullPath(args[logFileArg + 1])
                    : "",
                width = Screen.width,
                height = Screen.height,
                displayPath = displayStore119?.Path,
                languagePath = languageStore142?.Path
            };
            // The executable hash and the guards path go into the proof so a reader can tie the
            // result to one exact binary and one guards file.
            p.exeSha256 = ProgressionSha256(p.exe);
            p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath,
                "../../../../Logs/pass142-normal-guards.json"));

            string resultPath = Path.Combine(p.output, "class-selection159-proof.json");
            // The notice Text and panel identities are kept so that fixture replacements can be
            // detected and destroyed later. For a localized notice, the source string is saved
            // instead of the rendered text, and that value is what gets written back to
            // notice.text.
            Text text = notice;
            PortShape panel = noticePanel;
            string oldText = text is PortLocalizedText142 localized
                ? localized.Source142
                : notice ? notice.text : null;
            bool noticeWasActive = notice && notice.gameObject.activeSelf;
            bool panelWasActive = noticePanel && noticePanel.gameObject.activeSelf;
            // The state is kept both by reference and as JSON. The reference check catches a
            // replaced state, and the JSON comparison catches an in-place change to the original.
            PortGame original = game;
            PortState originalState = original.State;
            string originalStateJson = JsonUtility.ToJson(originalState);
            string originalSavePath = original.SavePathOverride;
            PortScreen oldScreen = currentScreen;
            PortLegacyJourney oldJourney = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldDig = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            // The host cache snapshot is written back through cache.Restore and then checked with
            // cache.Matches during finalization.
            Class159HostCache cache = new Class159HostCache(this);
            bool originalActive = original.enabled;
            bool appActive = enabled;
            bool oldIsolated = isolatedPolicyInput;
            // A missing desktop input component is recorded as disabled, and its restore is
            // skipped later.
            bool desktopEnabled = desktopInput && desktopInput.enabled;
            EventSystem es = EventSystem.current;
            StandaloneInputModule module = es ? es.GetComponent<StandaloneInputModule>() : null;
            // canvas must be non-null here, because GetComponent is called on it without a check.
            GraphicRaycaster ray = canvas.GetComponent<GraphicRaycaster>();
            bool esEnabled = es && es.enabled;
            bool esNav = es && es.sendNavigationEvents;
            bool modEnabled = module && module.enabled;
            bool rayEnabled = ray && ray.enabled;
            // Unity's implicit bool on the EventSystem and its components treats destroyed objects
            // as absent, so each flag defaults to false when its component is gone.
            GameObject oldSelection = es ? es.currentSelectedGameObject : null;
            // These stay null unless set during the run. Finalization null-checks each one before
            // disposing or destroying it.
            GameObject holder = null;
            GameObject captureObject = null;
            GameObject panelObject = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortExcavation dig = null;
            PortFieldTrail trail = null;
            Class159CaptureService captures = null;
            FileStream denial = null;
            Exception unexpected = null;

            // Real time is used so the reported wallSeconds is not affected by time scale.
            float started = Time.realtimeSinceStartup;
            bool replaceOnNotice = false;
            GameObject replacement = null;
            Action<int> replacementFeedback = null;
            // Maps a notice to a selection index using the number of frames recorded so far. With
            // one frame and a notice containing "₣17" the index is 1; with two frames and "₣23" it
            // is 2; any other case gives -1 and only the "₣26" check runs.
            Action<string> observe = feedback =>
            {
                if (feedback == null) return;

                int selection = p.frames.Count == 1 && feedback.Contains("₣17")
                    ? 1
                    : p.frames.Count == 2 && feedback.Contains("₣23")
                        ? 2
                        : -1;
                if (selection > 0)
                {
                    // Every value that a selection could change is snapshotted here so the checks
                    // after the probe can prove that the selection left it alone.
                    int roomsBefore = fixture.State.knownRoomsCount;
                    int grampsRungsBefore = PortGame.GrampsWitness(fixture.State);
                    int recordsBefore = fixture.State.generationRecordsCount;
                    int signalBefore = fixture.State.generationSignalPower;
                    string modelDigestBefore = fixture.State.generationModelDigest ?? "";
                    string worldDigestBefore = fixture.State.generationWorldDigest ?? "";
                    PortAudioCueService audioBefore = fixture.Audio;
                    Xoshiro256ss rngBefore = fixture.rng;
                    string serializedRngBefore = JsonUtility.ToJson(rngBefore);
                    int frameBefore = Time.frameCount;
                    float realtimeBefore = Time.realtimeSinceStartup;
                    // Host RNG, Unity's global random state and the physics flags are included so
                    // that side effects outside the fixture state are also caught.
                    string hostRngBefore = EncounterMachine._instance?.rngState ?? "";
                    UnityEngine.Random.State unityRngBefore = UnityEngine.Random.state;
                    bool autoBefore = Physics.autoSimulation, queriesBefore = Physics.queriesHitTriggers;
                    // When replaceOnNotice is false the probe is not called, and won is true.
                    var won = replaceOnNotice
                        ? WorldReplacementProbe.Select(this, fixture, selection, ref p, false)
                        : true;
                    // The last frame's selectOk is ANDed with every before/after equality. The
                    // frame-count check and the 1 ms real-time check apply only when the probe
                    // ran. The list is non-empty here because selection > 0 requires a count of 1
                    // or 2.
                    p.frames[p.frames.Count - 1].selectOk &= roomsBefore == fixture.State.knownRoomsCount &&
                        grampsRungsBefore == PortGame.GrampsWitness(fixture.State) &&
                        recordsBefore == fixture.State.generationRecordsCount &&
                        signalBefore == fixture.State.generationSignalPower &&
                        modelDigestBefore == (fixture.State.generationModelDigest ?? "") &&
                        worldDigestBefore == (fixture.State.generationWorldDigest ?? "") &&
                        ReferenceEquals(audioBefore, fixture.Audio) &&
                        ReferenceEquals(rngBefore, fixture.rng) &&
                        serializedRngBefore == JsonUtility.ToJson(fixture.rng) &&
                        (!replaceOnNotice || frameBefore == Time.frameCount) &&
                        (!replaceOnNotice || Mathf.Abs(realtimeBefore - Time.realtimeSinceStartup) < 0.001f) &&
                        hostRngBefore == (EncounterMachine._instance?.rngState ?? "") &&
                        UnityEngine.Random.state.Equals(unityRngBefore) &&
                        autoBefore == Physics.autoSimulation && queriesBefore == Physics.queriesHitTriggers;
                    // The probe's own result is folded in separately, so a false from Select fails
                    // the frame even when every value matched.
                    p.frames[p.frames.Count - 1].selectOk = p.frames[p.frames.Count - 1].selectOk && won;
                    if (replaceOnNotice) Destroy(holder);
                }
                // A notice containing "₣26" clears the overall selectOk, whether or not a
                // selection index matched above.
                if (!feedback.Contains("₣26")) return;

                p.selectOk = false;
            };
            Application.LogCallback logObserver = (message, stack, type) =>
            {
                // Retry and release messages are ignored completely, so they never count as faults
                // even when logged as errors.
                if (message.StartsWith("PORT_FIELD_GENERATION165_RETRY:") ||
                    message.StartsWith("PORT_FIELD_GENERATION165_RELEASE:"))
                {
                    return;
                }
                // A storage fault clears settingsWritePrepared and is also counted below.
                bool storageFault = FieldGenerationStorage.LastPersistenceActionCorrupt() ||
                    message.StartsWith("LOAD FAILED: FIELD GENERATION:") ||
                    message.StartsWith("FIELD GENERATION FRONTIER CORRUPT: ") ||
                    message.StartsWith("FIELD GENERATION: FRONTIER CORRUPT");
                if (storageFault) p.settingsWritePrepared = false;
                // Any error, any exception or any listed prefix increments runtimeExceptions. The
                // final gate requires this count to be zero.
                if (type == LogType.Error || type == LogType.Exception ||
                    message.StartsWith("PORT_FIELD_GENERATION159_RUNTIME:") ||
                    message.StartsWith("PORT_FIELD_GENERATION159_PROOF:") ||
                    message.StartsWith("UI: SAVE STORAGE FAILED") ||
                    message.StartsWith("PORT_ROUTE_ENTRY142_SCENE_GENERATION:") ||
                    message.StartsWith("FIELD GENERATION: PRODUCTION PUBLICATION FAILED") ||
                    message.StartsWith("PORT_FIELD_GENERATION_PRODUCTION: PUBLICATION FAILED") ||
                    message.StartsWith("LOAD FAILED: FIELD GENERATION:") ||
                    storageFault ||
                    message.StartsWith("PORT_FIELD_GENERATION_STARTUP: "))
                    p.runtimeExceptions++;
            };
            // The observer stays attached through finalization and is detached only after it, so
            // messages logged during restoration are counted too.
            Application.logMessageReceived += logObserver;

            // The fixture enumerators are stepped by hand on a stack. C# does not allow yield
            // return inside a try that has a catch, so each MoveNext is wrapped in its own try and
            // the yield stays outside it. Nested IEnumerators are run inline on the stack, and
            // other values are yielded to Unity.
            Stack<IEnumerator> steps = new Stack<IEnumerator>();
            steps.Push(RunClass159Fixtures());
            while (steps.Count > 0 && unexpected == null)
            {
                object current = null;
                bool moved = false;
                try
                {
                    // An enumerator that has finished is popped and disposed right away, so its
                    // finally blocks run before its caller resumes.
                    moved = steps.Peek().MoveNext();
                    if (moved) current = steps.Peek().Current;
                    else (steps.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception stepException)
                {
                    unexpected = stepException;
                }
                // After an exception, stepping stops. The enumerators still on the stack are
                // disposed below, from innermost to outermost.
                if (unexpected != null) break;
                if (!moved) continue;
                if (current is IEnumerator nested)
                {
                    steps.Push(nested);
                    continue;
                }
                yield return current;
            }

            if (unexpected != null)
            {
                p.completed = false;
                p.error = unexpected.ToString();
                // Each dispose gets its own try so one failing finally does not stop the outer
                // enumerators from being disposed. Every dispose error is appended to the error
                // text.
                while (steps.Count > 0)
                {
                    try
                    {
                        (steps.Pop() as IDisposable)?.Dispose();
                    }
                    catch (Exception disposeException)
                    {
                        p.error += "\nDispose:" + disposeException;
                    }
                }
                Debug.Log("PORT_CLASS_SELECTION159_FAILED: " + p.error);
            }
            // The denial stream is released before captures are read, whether or not the run
            // failed.
            denial?.Dispose();
            denial = null;

            if (captures != null)
            {
                // The flush result is yielded to Unity so pending capture work can finish before
                // the counters are read.
                yield return captures.Flush();
            }
            try
            {
                if (captures != null)
                {
                    // Read the pending queue and return fields under the same
                    // gate used by capture sync.
                    object bulkGate = Manual150Field(captures, "gate");
                    // Monitor.Enter with a ref flag lets the finally block exit only if the lock
                    // was actually taken. The three counters are read together under the gate
                    // named gate.
                    bool bulkTaken = false;
                    try
                    {
                        Monitor.Enter(bulkGate, ref bulkTaken);
                        p.captureReadbacks = (int)Manual150Field(captures, "readbacks");
                        p.captureWorkers = (int)Manual150Field(captures, "workers");
                        p.captureQueue = ((ICollection)Manual150Field(captures, "queue")).Count;
                    }
                    finally
                    {
                        if (bulkTaken) Monitor.Exit(bulkGate);
                    }
                    p.captureRequested = captures.Requested;
                    p.captureWritten = captures.Written;
                    p.captureError = captures.Error ?? "";
                    // Captures count as drained only when the service has finished and the
                    // readback, worker and queue counts are all zero.
                    p.capturesDrained = captures.Finished &&
                        p.captureReadbacks == 0 && p.captureWorkers == 0 && p.captureQueue == 0;
                    p.captureSucceeded = captures.Succeeded;
                    captures.Dispose();
                }
                else
                {
                    // No capture service means there was nothing to drain.
                    p.capturesDrained = true;
                }

                foreach (Class159Frame frame in p.frames)
                {
                    // Each frame is checked on its own. A missing file leaves exists false and
                    // skips hashing.
                    string imagePath = Path.Combine(p.output, frame.file);
                    frame.exists = File.Exists(imagePath);
                    if (!frame.exists) continue;
                    try
                    {
                        byte[] imageBytes = File.ReadAllBytes(imagePath);
                        frame.bytes = imageBytes.Length;
                        using (var hash = System.Security.Cryptography.SHA256.Create())
                        {
                            // BitConverter writes "AB-CD-…". Removing the hyphens leaves 64
                            // uppercase hex digits for the SHA-256.
                            frame.sha256 = BitConverter.ToString(hash.ComputeHash(imageBytes))
                                .Replace("-", "");
                        }
                        // The PNG is checked against the width and height expected for the frame.
                        // Any reason for rejection is stored as validationError.
                        frame.completedArtifact = Class159CompletePng(
                            imageBytes, frame.width, frame.height, out string artifactError);
                        frame.validationError = artifactError;
                        frame.written = frame.completedArtifact;
                        // The writer counts as confirmed only when the service reported success,
                        // wrote as many captures as were requested, and this file passed
                        // validation.
                        frame.writerConfirmed = p.captureSucceeded &&
                                                p.captureWritten == p.captureRequested &&
                                                frame.completedArtifact;
                        if (!frame.completedArtifact)
                        {
                            // A rejected image is copied byte for byte to a sibling .artifact.bin
                            // file for inspection. CreateNew makes the copy fail rather than
                            // overwrite an existing archive, and that failure is recorded as
                            // archiveError.
                            frame.archiveFile = frame.file + ".artifact.bin";
                            try
                            {
                                using FileStream stream = new FileStream(
                                    Path.Combine(p.output, frame.archiveFile), FileMode.CreateNew,
                                    FileAccess.Write, FileShare.Read);
                                stream.Write(imageBytes, 0, imageBytes.Length);
                            }
                            catch (Exception archiveException)
                            {
                                frame.archiveError = archiveException.ToString();
                            }
                        }
                    }
                    catch (Exception frameException)
                    {
                        // A read or hash error is recorded on its frame and does not stop the
                        // checks on later frames.
                        frame.readError = frameException.ToString();
                    }
                }

                if (fixture != null)
                {
                    // Both notice handlers are detached before the services are disposed, so
                    // notices raised during teardown do not reach observe or Notify.
                    fixture.Notice -= observe;
                    fixture.Notice -= Notify;
                }
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                // The modal is closed and every host reference is restored before ShowScreen, so
                // the original screen is shown against the original game and services.
                CloseModal();
                game = original;
                legacyJourney = oldJourney;
                fieldJournal = oldJournal;
                excavation = oldDig;
                fieldTrail = oldTrail;
                ShowScreen(oldScreen);

                // Retire the fixture texts before the original notice/panel
                // identities are restored.
                if (notice != text && notice != null)
                {
                    // The replaced objects are remembered so the check after the next frame can
                    // confirm that Unity's deferred Destroy has removed them.
                    captureObject = notice.gameObject;
                    Destroy(notice.gameObject);
                }
                if (noticePanel != panel && noticePanel != null)
                {
                    panelObject = noticePanel.gameObject;
                    Destroy(noticePanel.gameObject);
                }
                // The original identities are put back, along with their saved text and active
                // state.
                notice = text;
                noticePanel = panel;
                if (notice != null)
                {
                    notice.text = oldText;
                    notice.gameObject.SetActive(noticeWasActive);
                }
                if (noticePanel != null) noticePanel.gameObject.SetActive(panelWasActive);

                // A failed or post-reentry field can write through this shared
                // legacy host layer. Restore its exact visible/content state too.
                cache.Restore(this);

                // The enabled flags, the policy-input flag, the input module, the raycaster and
                // the EventSystem settings are each set back to their snapshot, and the original
                // selection is reselected.
                original.enabled = originalActive;
                enabled = appActive;
                isolatedPolicyInput = oldIsolated;
                if (desktopInput != null) desktopInput.enabled = desktopEnabled;

                if (module) module.enabled = modEnabled;
                if (ray) ray.enabled = rayEnabled;
                if (es)
                {
                    es.enabled = esEnabled;
                    es.sendNavigationEvents = esNav;
                    es.SetSelectedGameObject(oldSelection);
                }
                if (holder) Destroy(holder);
                // Each restore is checked against its snapshot. State must be the same object as
                // before and must also serialize to the same JSON.
                p.stateRestored = (object)game == original &&
                                  ReferenceEquals(game.State, originalState);
                p.originalStateUnchanged = JsonUtility.ToJson(originalState) == originalStateJson;
                p.savePathRestored = original.SavePathOverride == originalSavePath;
                p.servicesRestored = (object)legacyJourney == oldJourney &&
                                     (object)original.LegacyJourney == oldJourney &&
                                     (object)fieldJournal == oldJournal &&
                                     (object)excavation == oldDig &&
                                     (object)fieldTrail == oldTrail;
                // The screen counts as restored only when it matches the old screen and no overlay
                // remains open.
                p.screenRestored = currentScreen == oldScreen && overlay == null;
                p.enabledRestored = original.enabled == originalActive && enabled == appActive;
                p.inputRestored = isolatedPolicyInput == oldIsolated &&
                                  (desktopInput == null || desktopInput.enabled == desktopEnabled) &&
                                  (module == null || module.enabled == modEnabled) &&
                                  (ray == null || ray.enabled == rayEnabled) &&
                                  (es == null || (es.enabled == esEnabled &&
                                                  es.sendNavigationEvents == esNav &&
                                                  es.currentSelectedGameObject == oldSelection));
                p.hostCachesRestored = cache.Matches(this) &&
                                       (object)notice == text && (object)noticePanel == panel &&
                                       (notice == null || notice.gameObject.activeSelf == noticeWasActive) &&
                                       (noticePanel == null || noticePanel.gameObject.activeSelf == panelWasActive);
                // These six flags mirror hostCachesRestored, so they all pass or fail together.
                p.pendingNoticeCacheRestored = p.hostCachesRestored;
                p.journalNoticeRestored = p.hostCachesRestored;
                p.reportStateRestored = p.hostCachesRestored;
                p.frostStateRestored = p.hostCachesRestored;
                p.tutorialStateRestored = p.hostCachesRestored;
                p.accessCacheRestored = p.hostCachesRestored;
                // Startup counts as unused only when no file in the output folder has a name that
                // begins with the startup profile's file name.
                p.startupUnused = !Directory.GetFiles(p.output, Path.GetFileName(p.startupProfile) + "*").Any();
                // The normal-boot guard is rerun only when guards were recorded during the run.
                if (p.normalGuards.Count > 0) GuardNormalBoot(true);

                // Restoration passes only when every restore check holds and the normal guards
                // were both checked and unchanged.
                p.restored = p.stateRestored && p.originalStateUnchanged && p.savePathRestored &&
                             p.servicesRestored && p.screenRestored && p.enabledRestored &&
                             p.inputRestored && p.hostCachesRestored && p.startupUnused &&
                             p.normalGuardsChecked && p.normalGuardsUnchanged;
            }
            catch (Exception finalException)
            {
                // A finalization failure marks the run incomplete and appends to any earlier error
                // rather than replacing it.
                p.completed = false;
                p.error += "\nFinalization:" + finalException;
                Debug.Log("PORT_CLASS_SELECTION159_FAILED: " + finalException);
            }
            Application.logMessageReceived -= logObserver;
            // Waiting one frame lets Unity's end-of-frame Destroy run, so the checks below see
            // destroyed objects as null.
            yield return null;

            p.objectsDestroyed = holder == null && captureObject == null && panelObject == null;
            p.wallSeconds = Time.realtimeSinceStartup - started;
            // Completion requires exactly 5 captures requested and written, 5 frames that are
            // complete and confirmed, exactly 2 UI save failures and no runtime exceptions.
            p.completed = p.completed && p.restored && p.objectsDestroyed &&
                          p.capturesDrained && p.captureSucceeded &&
                          p.captureRequested == 5 && p.captureWritten == 5 &&
                          p.frames.Count == 5 && p.frames.All(f => f.completedArtifact &&
                              f.writerConfirmed) && p.uiSaveFailures == 2 &&
                          p.runtimeExceptions == 0;
            // Ready-for-close uses only the restore, destroy and drain checks, so it can be true
            // even when completion failed.
            p.readyForClose = p.restored && p.objectsDestroyed && p.capturesDrained;
            // The profile's hash and contents are recorded as it exists on disk after the run.
            p.profileSha256 = FileSha256(p.profile);
            if (File.Exists(p.profile)) p.diskStateJson = File.ReadAllText(p.profile);
            // Owned files are listed before the proof is written below, so this run's proof
            // appears in the list only if a proof file already existed from an earlier run.
            foreach (string file in Directory.GetFiles(p.output)
                .Where(path => path.Contains("class159-fixture-") ||
                               path.Contains("class159-installed-ui-") ||
                               path.EndsWith("class-selection159-proof.json",
                                   StringComparison.Ordinal)))
            {
                p.ownedFiles.Add(new Manual150File
                {
                    path = file,
                    sha256 = FileSha256(file),
                    bytes = new FileInfo(file).Length
                });
            }
            // A failure with no recorded exception still gets an explanation in the proof.
            if (!p.completed && string.IsNullOrEmpty(p.error))
                p.error = "Final integrity/capture gate failed.";
            // The proof is written as pretty-printed JSON and replaces any earlier proof at the
            // same path.
            File.WriteAllText(resultPath, JsonUtility.ToJson(p, true));
            Debug.Log("PORT_CLASS_SELECTION159_RESTORED: " + p.restored);
            Debug.Log("PORT_CLASS_SELECTION159_READY: " + p.readyForClose);
            Debug.Log(p.completed
                ? "PORT_CLASS_SELECTION159_OK: controlled UI transaction/reentry/retry/reload"
                : "PORT_CLASS_SELECTION159_FAILED: " + p.error);
        }
    }
}
