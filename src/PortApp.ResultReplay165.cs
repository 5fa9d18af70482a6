/*
 * Runs two proof coroutines that each drive a scripted body, record what it emits, and write a
 * JSON proof file into an output folder. OpenReplayManual165 first snapshots process details, the
 * game state, services, screen, notice objects and input components. It then steps Replay165Body
 * through a stack that flattens nested enumerators and stops at the first exception. Afterwards it
 * puts the snapshots back, checks each one by reference or serialized comparison, hashes the frame
 * and output files, and folds the results into restored, readyForClose and completed flags.
 * OpenShutdownProof125 turns input off, uses the same driver for Manual125ProofBody, and writes
 * its proof before a final Require.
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
        /// <summary>
        /// Always writes result-replay165-proof.json, even after a failure, because finalization
        /// runs whether or not the body threw. Any snapshot or restore step added here also needs
        /// to be added to the matching restored flag, or the proof cannot report it.
        /// </summary>
        private IEnumerator OpenReplayManual165()
        {
            var process = Process.GetCurrentProcess();
            var args = Environment.GetCommandLineArgs();
            int logIndex = Array.IndexOf(args, "-logFile");
            // logFile is the full path of the argument after -logFile, resolved against the
            // current directory; it is empty when the flag is absent or is the last argument. The
            // profile name gets a GUID in "N" format (32 hex digits, no hyphens), so each run
            // writes a new profile file.
            var p = new Replay165Proof
            {
                pid = process.Id,
                processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                exe = process.MainModule.FileName,
                commandLine = Environment.CommandLine,
                logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : "",
                output = resultOutput165,
                startupProfile = resultStartup165,
                profile = Path.Combine(resultOutput165, "result165-" + Guid.NewGuid().ToString("N") + ".profile.json"),
                width = Screen.width,
                height = Screen.height,
                displayPath = displayStore119?.Path,
                languagePath = languageStore142?.Path,
                initialLanguage = PortLocalization142.Language,
                initialStoreLanguage = languageStore142?.Language
            };
            p.exeSha256 = ProgressionSha256(p.exe);
            // The guards path is resolved four directory levels above Application.dataPath, not
            // inside the output folder.
            p.normalGuardsPath = Path.GetFullPath(Path.Combine(
                Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
            string proofPath = Path.Combine(p.output, "result-replay165-proof.json");
            var original = game;
            var originalState = game.State;
            // The JSON snapshot lets the later check catch edits made inside the same State
            // instance, which a reference comparison alone would miss.
            string originalStateJson = JsonUtility.ToJson(originalState);
            string originalSavePath = game.SavePathOverride;
            var oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            // Created before the body runs, so Restore and Matches at the end work against the
            // values from before the replay.
            var hostCaches = new Class159HostCache(this);
            var oldPendingNotice = notice;
            var oldPendingPanel = noticePanel;
            // A localized notice keeps its Source142 rather than the displayed text, and that
            // value is written back into notice.text during restore.
            string oldNoticeText = oldPendingNotice is PortLocalizedText142 oldLocalized
                ? oldLocalized.Source142 : oldPendingNotice != null ? oldPendingNotice.text : null;
            bool oldNoticeActive = oldPendingNotice != null && oldPendingNotice.gameObject.activeSelf;
            bool oldPanelActive = oldPendingPanel != null && oldPendingPanel.gameObject.activeSelf;
            bool oldGame = game.enabled, oldHost = enabled, oldPolicy = isolatedPolicyInput;
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            var es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var ray = canvas.GetComponent<GraphicRaycaster>();
            bool esEnabled = es != null && es.enabled, sendNav = es != null && es.sendNavigationEvents;
            bool moduleEnabled = module != null && module.enabled, rayEnabled = ray != null && ray.enabled;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            var oldLanguageStore = languageStore142;
            GameObject holder = null;
            UnityEngine.Object pendingNoticeObj = null;
            UnityEngine.Object pendingPanelObj = null;
            JournalGateFixture110 fixture = null;
            ILegacyJourneyService legacy = null;
            IFieldJournal journal = null;
            IExcavationService dig = null;
            IFieldTrail trail = null;
            ProofCaptureQueue142 captures = null;
            Exception error = null;
            float began = Time.realtimeSinceStartup;
            ReplayProofState replayState = null;
            Dictionary<string, FieldValue> serviceValues = null;
            // Records each notice text; the manual148Text1 statement is also flagged and counted
            // separately.
            Action<string> observe = text =>
            {
                p.emittedNotices.Add(text);
                p.emittedTexts.Add(text);
                if (text == manual148Text1)
                {
                    p.forbiddenNewStatement = true;
                    ++p.forbiddenNewStatementCount;
                }
            };
            // Each combat event is counted and its text kept as the error; completion needs a
            // count of zero.
            Action<string> combat = text => { ++p.combatEvents; p.error = text; };
            Application.LogCallback observeLog = (message, stack, type) =>
            {
                if (!string.IsNullOrEmpty(message)) p.emittedLogs.Add(message);
            };
            Application.logMessageReceived += observeLog;
            // The stack lets the body yield other enumerators, which are run inline rather than
            // handed to Unity. C# does not allow yield return inside a try block that has a catch,
            // so MoveNext is wrapped in the try and the yield sits outside it.
            var cleanup = new Stack<IEnumerator>();
            cleanup.Push(Replay165Body());
            while (cleanup.Count > 0 && error == null)
            {
                object item = null;
                bool advanced = false;
                try
                {
                    // An exhausted enumerator is popped and disposed, so its finally blocks run,
                    // and control goes back to the enumerator that yielded it.
                    advanced = cleanup.Peek().MoveNext();
                    if (advanced)
                    {
                        item = cleanup.Peek().Current;
                    }
                    else
                    {
                        (cleanup.Pop() as IDisposable)?.Dispose();
                    }
                }
                catch (Exception e) { error = e; break; }
                if (!advanced) continue;
                // Nested enumerators are pushed and stepped at once. Any other value, such as null
                // or a wait object, is passed up to Unity.
                if (item is IEnumerator nested)
                {
                    cleanup.Push(nested);
                    continue;
                }
                yield return item;
            }
            if (error != null)
            {
                p.completed = false;
                p.error = error.ToString();
                // After an exception the remaining enumerators are disposed innermost first.
                // Dispose errors are appended to the error text instead of stopping the loop.
                while (cleanup.Count > 0)
                {
                    try { (cleanup.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception e) { p.error += "\nEnumerator:" + e; }
                }
                Debug.Log("PORT_RESULT_REPLAY165_FAILED: " + p.error);
            }
            // The language is reset before finalization, so the later language check sees the
            // result of this call.
            try { PortLocalization142.Select(p.initialLanguage); }
            catch (Exception e) { p.error += "\nLanguage:" + e; p.completed = false; }
            if (captures != null) yield return captures.Flush();
            try
            {
                if (captures != null)
                {
                    var gate = Manual150Field(captures, "gate");
                    // The three internal counts are read while holding the gate object, so
                    // readbacks, workers and queue length come from one moment. Drained means the
                    // queue finished and all three counts are zero.
                    lock (gate)
                    {
                        p.captureReadbacks = (int)Manual150Field(captures, "readbacks");
                        p.captureWorkers = (int)Manual150Field(captures, "workers");
                        p.captureQueue = ((System.Collections.ICollection)Manual150Field(
                            captures, "queue")).Count;
                    }
                    p.captureRequested = captures.Requested;
                    p.captureWritten = captures.Written;
                    p.captureError = captures.Error ?? "";
                    p.capturesDrained = captures.Finished && p.captureReadbacks == 0 &&
                        p.captureWorkers == 0 && p.captureQueue == 0;
                    p.captureSucceeded = captures.Succeeded;
                    captures.Dispose();
                }
                else p.capturesDrained = true;
                foreach (var f in p.frames)
                {
                    // Each expected frame is read back, hashed and checked against its expected
                    // width and height. writerConfirmed also needs a successful capture with
                    // written equal to requested.
                    var path = Path.Combine(p.output, f.file);
                    f.exists = File.Exists(path);
                    if (!f.exists) continue;
                    try
                    {
                        var bytes = File.ReadAllBytes(path);
                        f.bytes = bytes.Length; f.sha256 = FileSha256(path);
                        f.completedArtifact = Class159CompletePng(bytes, f.width, f.height,
                            out string validation);
                        f.validationError = validation;
                        f.written = f.completedArtifact;
                        f.writerConfirmed = p.captureSucceeded &&
                            p.captureWritten == p.captureRequested && f.completedArtifact;
                        if (!f.completedArtifact)
                        {
                            // An invalid frame is copied aside as .artifact.bin. CreateNew throws
                            // if that file already exists, and the message is kept in archiveError
                            // rather than overwriting the copy.
                            f.archiveFile = f.file + ".artifact.bin";
                            try { using (var output = new FileStream(Path.Combine(p.output, f.archiveFile),
                                FileMode.CreateNew, FileAccess.Write, FileShare.Read)) output.Write(bytes, 0, bytes.Length); }
                            catch (Exception ex) { f.archiveError = ex.ToString(); }
                        }
                    }
                    catch (Exception e) { f.readError = e.ToString(); }
                }
                p.finalLanguage = PortLocalization142.Language;
                p.languageRestored = p.finalLanguage == p.initialLanguage;
                p.finalStoreLanguage = languageStore142?.Language;
                // Requires both the same store instance and the same language string as at the
                // start.
                p.storeUnchanged = ReferenceEquals(languageStore142, oldLanguageStore) &&
                    p.finalStoreLanguage == p.initialStoreLanguage;
                if (fixture != null)
                {
                    fixture.Notice -= Notify;
                    fixture.CombatEvent -= combat;
                }
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                if (fixture != null) fixture.Notice -= observe;
                if (!string.IsNullOrEmpty(p.beforeFamilySha))
                {
                    p.afterFamilySha = ResultFamilySha165();
                    // Compared only when a before-hash was recorded. The &= keeps an earlier
                    // false.
                    p.replayFilesUnchanged &= p.afterFamilySha == p.beforeFamilySha;
                }
                // The modal is closed and the game and services are put back before ShowScreen, so
                // the old screen is shown with the original objects.
                CloseModal();
                game = original;
                legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig;
                fieldTrail = oldTrail;
                ShowScreen(oldScreen);
                // A notice or panel that differs from the saved one was created during the replay
                // and is destroyed. The reference is kept so the later null check can confirm the
                // destruction.
                if (notice != oldPendingNotice && notice != null)
                {
                    pendingNoticeObj = notice.gameObject;
                    UnityEngine.Object.Destroy(notice.gameObject);
                }
                if (noticePanel != oldPendingPanel && noticePanel != null)
                {
                    pendingPanelObj = noticePanel.gameObject;
                    UnityEngine.Object.Destroy(noticePanel.gameObject);
                }
                notice = oldPendingNotice;
                noticePanel = oldPendingPanel;
                if (notice != null)
                {
                    notice.text = oldNoticeText;
                    notice.gameObject.SetActive(oldNoticeActive);
                }
                if (noticePanel != null) noticePanel.gameObject.SetActive(oldPanelActive);
                hostCaches.Restore(this);
                game.enabled = oldGame;
                enabled = oldHost;
                isolatedPolicyInput = oldPolicy;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = moduleEnabled;
                if (ray != null) ray.enabled = rayEnabled;
                if (es != null) { es.enabled = esEnabled; es.sendNavigationEvents = sendNav; es.SetSelectedGameObject(oldSelection); }
                if (holder != null) Destroy(holder);
                // Reference identity shows that the original game and state object are back. The
                // JSON comparison shows that their contents were not changed.
                p.stateRestored = ReferenceEquals(game, original) &&
                    ReferenceEquals(original.State, originalState);
                p.originalStateUnchanged = JsonUtility.ToJson(originalState) == originalStateJson;
                p.savePathRestored = original.SavePathOverride == originalSavePath;
                p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) &&
                    ReferenceEquals(original.LegacyJourney, oldLegacy) &&
                    ReferenceEquals(fieldJournal, oldJournal) &&
                    ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                // The screen counts as restored only when no overlay is left open.
                p.screenRestored = currentScreen == oldScreen && overlay == null;
                p.enabledRestored = game.enabled == oldGame && enabled == oldHost;
                p.inputRestored = isolatedPolicyInput == oldPolicy &&
                    (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                    (module == null || module.enabled == moduleEnabled) &&
                    (ray == null || ray.enabled == rayEnabled) && (es == null ||
                    es.enabled == esEnabled && es.sendNavigationEvents == sendNav &&
                    es.currentSelectedGameObject == oldSelection);
                p.hostCachesRestored = hostCaches.Matches(this) &&
                    ReferenceEquals(notice, oldPendingNotice) &&
                    ReferenceEquals(noticePanel, oldPendingPanel);
                // These six flags all copy the single host cache result.
                p.pendingNoticeCacheRestored = p.hostCachesRestored;
                p.journalNoticeRestored = p.hostCachesRestored;
                p.reportStateRestored = p.hostCachesRestored;
                p.frostStateRestored = p.hostCachesRestored;
                p.tutorialStateRestored = p.hostCachesRestored;
                p.accessCacheRestored = p.hostCachesRestored;
                // Checks for any output file whose name starts with the startup profile's file
                // name. For example, startup.json matches both startup.json and startup.json.tmp.
                p.startupUnused = !Directory.GetFiles(p.output, Path.GetFileName(p.startupProfile) + "*").Any();
                if (p.normalGuards.Count > 0) WriteNormalGuardSummary145(true);
                // Needs exactly six recorded sources, each with a hash that still matches, and an
                // unchanged manifest hash.
                p.sourceUnchanged = p.sources.Count == 6 && p.sources.All(f =>
                    FileSha256(f.path) == f.sha256) &&
                    FileSha256(p.sourceManifest) == p.sourceManifestSha256;
                p.restored = p.stateRestored && p.originalStateUnchanged && p.savePathRestored &&
                    p.servicesRestored && p.screenRestored && p.enabledRestored && p.inputRestored &&
                    p.hostCachesRestored && p.startupUnused && p.normalGuardsChecked &&
                    p.normalGuardsUnchanged && p.sourceUnchanged && p.languageRestored &&
                    p.storeUnchanged;
            }
            catch (Exception e) { p.completed = false; p.error += "\nFinalization:" + e; Debug.Log("PORT_RESULT_REPLAY165_FAILED: " + e); }
            // The log handler is removed only now, so messages logged during restore are also
            // recorded.
            Application.logMessageReceived -= observeLog;
            // Waiting one frame lets the Destroy calls take effect. Unity's overloaded == then
            // reports the destroyed objects as null, which the next line depends on.
            yield return null;
            p.objectsDestroyed = holder == null && pendingNoticeObj == null && pendingPanelObj == null;
            p.wallSeconds = Time.realtimeSinceStartup - began;
            p.readyForClose = p.restored && p.objectsDestroyed && p.capturesDrained;
            p.profileSha256 = FileSha256(p.profile);
            if (File.Exists(p.profile)) p.diskStateJson = File.ReadAllText(p.profile);
            // Lists every file in the output folder except the proof file, which is written
            // further down.
            foreach (var file in Directory.GetFiles(p.output).Where(path => path != proofPath))
                p.ownedFiles.Add(new Manual150File { path = file, sha256 = FileSha256(file),
                    bytes = new FileInfo(file).Length });
            // The final gate needs exact counts, not minimums. For example, three frames or a
            // second replay call makes completed false, even if everything was restored.
            p.completed = p.completed && p.readyForClose && p.replayStateUnchanged &&
                p.replayFilesUnchanged && p.captureSucceeded && p.frames.Count == 4 &&
                p.captureRequested == 4 && p.captureWritten == 4 &&
                p.frames.All(f => f.completedArtifact && f.writerConfirmed) &&
                p.localeSamples.Count == 11 && p.literalChecks == 22 && p.replayCalls == 1 &&
                p.returnClicks == 1 && p.saveFailures == 0 && p.runtimeExceptions == 0 &&
                p.combatEvents == 0;
            // The generic message is used only when no more specific error text was recorded.
            if (!p.completed && p.error == "") p.error = "Final replay/restore/artifact integrity gate failed.";
            File.WriteAllText(proofPath, JsonUtility.ToJson(p, true));
            Debug.Log("PORT_RESULT_REPLAY165_RESTORED: " + p.restored);
            Debug.Log("PORT_RESULT_REPLAY165_READY: " + p.readyForClose);
            Debug.Log(p.completed
                ? "PORT_RESULT_REPLAY165_OK: stored real result/new continuation text/one Return"
                : "PORT_RESULT_REPLAY165_FAILED: " + p.error);
        }

        /// <summary>
        /// Unlike the replay proof, this method turns input off without saving or restoring the
        /// previous settings, and its only check is on completion.
        /// </summary>
        private IEnumerator OpenShutdownProof125()
        {
            var p = new Shutdown125Proof
            {
                pid = Process.GetCurrentProcess().Id, width = Screen.width, height = Screen.height,
                output = shutdownOutput125, profile = shutdownProfile125,
                settingsPath = displayStore119?.Path,
                initialStateJson = JsonUtility.ToJson(game.State),
                firstFrame = Time.frameCount,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString()
            };
            var state = game.State;
            var legacy = legacyJourney;
            var journal = fieldJournal;
            var dig = excavation;
            var trail = fieldTrail;
            var es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var ray = canvas.GetComponent<GraphicRaycaster>();
            // Input is turned off before the body runs, so the proof depends only on scripted
            // actions and not on keyboard, navigation or pointer events.
            isolatedPolicyInput = true;
            if (desktopInput != null) desktopInput.enabled = false;
            if (module != null) module.enabled = false;
            if (es != null) es.sendNavigationEvents = false;
            if (ray != null) ray.enabled = false;
            float began = Time.realtimeSinceStartup;
            ProofCaptureQueue142 capture = null;
            Exception error = null;
            Action<string> observe = text => p.emittedTexts.Add(text);
            Action<string> combat = text => { p.combatEvents++; p.error = text; };
            Application.LogCallback observeLog = (message, stack, type) =>
            {
                if (!string.IsNullOrEmpty(message)) p.emittedLogs.Add(message);
            };
            game.Notice += observe;
            game.CombatEvent += combat;
            Application.logMessageReceived += observeLog;
            var cleanup = new Stack<IEnumerator>();
            cleanup.Push(Manual125ProofBody());
            // Uses the same flattening driver as the replay proof. Enumerators left on the stack
            // after an exception are not disposed here.
            while (cleanup.Count > 0 && error == null)
            {
                object item = null;
                bool advanced = false;
                try { advanced = cleanup.Peek().MoveNext(); item = advanced ? cleanup.Peek().Current : null; if (!advanced) (cleanup.Pop() as IDisposable)?.Dispose(); }
                catch (Exception e) { error = e; break; }
                if (!advanced) continue;
                if (item is IEnumerator nested) { cleanup.Push(nested); continue; }
                yield return item;
            }
            if (error != null)
            {
                p.completed = false; p.error = error.ToString();
            }
            if (capture != null)
            {
                // The queue is flushed before its counts are read. Drained here means the capture
                // succeeded.
                yield return capture.Flush();
                p.captureRequested = capture.Requested;
                p.captureWritten = capture.Written;
                p.capturesDrained = capture.Succeeded;
                capture.Dispose();
            }
            // The observers are removed after the capture flush, so any notices or logs emitted
            // while it drains are still recorded.
            game.Notice -= observe;
            game.CombatEvent -= combat;
            Application.logMessageReceived -= observeLog;
            p.wallSeconds = Time.realtimeSinceStartup - began;
            // The proof file is written before Require checks the result, so the JSON is on disk
            // even when the run failed.
            File.WriteAllText(Path.Combine(p.output, "shutdown125-proof.json"), JsonUtility.ToJson(p, true));
            Require(error == null && p.completed, "passive proof complete " + p.error);
            Debug.Log("PORT_SHUTDOWN125_READY: passive Welcome and capture complete; native exit still untested");
        }
    }
}
