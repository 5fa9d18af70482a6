/*
 * Runs the claim scenario as a coroutine and writes a JSON proof of the result. It first records
 * every piece of host state the scenario may touch. It then steps the scenario's nested
 * enumerators by hand so any exception is caught. After that it drains the screenshot captures,
 * checks each frame file on disk and puts the host back as it was. Last, it confirms the restore,
 * writes the proof file and logs the outcome. All the scenario's shared state lives in the
 * `Claim162Run` object, and its `p` field is the proof record that every step fills in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour {
        IEnumerator FinishClaim162Native() {
            var run = new Claim162Run(); run.app = this;
            var process = System.Diagnostics.Process.GetCurrentProcess();
            // `logFile` takes the argument after `-logFile`. If the flag is missing (`j` is -1) or
            // is the last argument, it stays empty. For example, `[exe, -logFile, out.log]` gives
            // `j` = 1 and the full path of `out.log`.
            var args = Environment.GetCommandLineArgs(); int j = Array.IndexOf(args, "-logFile");
            // The profile name carries a new GUID in `N` format (32 hex digits, no dashes), so
            // each run writes a new profile file inside the output directory.
            run.p = new Claim162Proof { pid = process.Id, processStartUtcTicks = process.StartTime.ToUniversalTime().Ticks, output = claimOutput162, startupProfile = claimStartup162, profile = Path.Combine(claimOutput162, "claim162-earned-" + Guid.NewGuid().ToString("N") + ".profile.json"), exe = process.MainModule.FileName, commandLine = Environment.CommandLine, logFile = j >= 0 && j + 1 < args.Length ? Path.GetFullPath(args[j + 1]) : "", width = Screen.width, height = Screen.height, displayPath = displayStore119?.Path, languagePath = languageStore142?.Path };
            // The guards file path is resolved four directory levels above `Application.dataPath`.
            run.p.exeSha256 = ProgressionSha256(run.p.exe); run.p.normalGuardsPath = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs/pass142-normal-guards.json"));
            // For `PortLocalizedText142` the snapshot keeps `Source142` rather than the shown
            // text, so the restore writes back the source. `oldJson` lets a later check catch
            // in-place changes to the same state object even when its reference is unchanged.
            var nativeProof = Path.Combine(run.p.output, "claim162-native-proof.json"); var oldNotice = notice; var oldPanel = noticePanel; var oldNoticeText = notice is PortLocalizedText142 portNotice ? portNotice.Source142 : (notice != null ? notice.text : null); var oldNoticeActive = notice != null && notice.gameObject.activeSelf; var oldPanelActive = noticePanel != null && noticePanel.gameObject.activeSelf; run.original = game; var oldState = run.original.State; var oldJson = JsonUtility.ToJson(oldState); var oldSave = run.original.SavePathOverride; run.oldScreen = currentScreen; var oldLegacy = legacyJourney; var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail; var hostCache = new Class159HostCache(this);
            // Input components that are missing are recorded as disabled. Each is later restored
            // only if it exists.
            var oldOriginal = run.original.enabled; var oldApp = enabled; var oldPolicy = isolatedPolicyInput; var oldDesktop = desktopInput != null && desktopInput.enabled; run.es = EventSystem.current; run.module = run.es != null ? run.es.GetComponent<StandaloneInputModule>() : null; run.ray = canvas.GetComponent<GraphicRaycaster>(); var oldEventEnabled = run.es != null && run.es.enabled; var oldNavigation = run.es != null && run.es.sendNavigationEvents; var oldModuleEnabled = run.module != null && run.module.enabled; var oldRayEnabled = run.ray != null && run.ray.enabled; run.oldSelection = run.es != null ? run.es.currentSelectedGameObject : null; UnityEngine.Object oldNoticeObject = null, oldPanelObject = null; Exception failure = null; run.started = Time.realtimeSinceStartup;
            run.observe = run.Observe;
            // The log and combat handlers are attached before the scenario starts so they see
            // everything it does. They are detached after finalization.
            Application.LogCallback originalLog = run.OnLog; Application.logMessageReceived += originalLog; run.combat = run.OnCombat; run.original.CombatEvent += run.combat;
            // C# forbids `yield return` inside a try block that has a catch clause. So each
            // `MoveNext` runs inside the try and each yield happens outside it. Nested enumerators
            // are kept on this stack instead of being handed to Unity, so an exception at any
            // depth reaches `failure`.
            var stack = new Stack<IEnumerator>(); stack.Push(run.Run());
            while (stack.Count > 0 && failure == null) {
                object current = null; bool moved = false;
                try {
                    // `Current` is read only after `MoveNext` returns true. A finished enumerator
                    // is popped and disposed, and its parent resumes on the next pass.
                    moved = stack.Peek().MoveNext();
                    if (moved) current = stack.Peek().Current;
                    else (stack.Pop() as IDisposable)?.Dispose();
                } catch (Exception ex) {
                    failure = ex;
                }
                if (failure != null) break;
                if (!moved) continue;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                yield return current;
            }
            if (failure != null) {
                run.p.completed = false; run.p.error = failure.ToString();
                // After a failure, the remaining enumerators are disposed from innermost out.
                // Dispose errors are appended instead of thrown, so every enumerator still gets
                // disposed.
                while (stack.Count > 0) {
                    try { (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception ex) { run.p.error = run.p.error + "\nDispose:" + ex; }
                }
                Debug.Log("PORT_CLAIM162_NATIVE_FAILED: " + run.p.error);
            }
            run.denial?.Dispose(); run.denial = null;
            // The capture flush is awaited before any counter is read, so the drained check sees
            // final counts.
            if (run.captures != null) yield return run.captures.Flush();
            try {
                if (run.captures != null) {
                    var gate = Manual150Field(run.captures, "gate");
                    // The three counters are read under the capture object's `gate` lock, so they
                    // form one consistent snapshot.
                    lock (gate) {
                        run.p.captureReadbacks = (int)Manual150Field(run.captures, "readbacks");
                        run.p.captureWorkers = (int)Manual150Field(run.captures, "workers");
                        run.p.captureQueue = ((ICollection)Manual150Field(run.captures, "queue")).Count;
                    }
                    run.p.captureRequested = run.captures.Requested; run.p.captureWritten = run.captures.Written; run.p.captureError = run.captures.Error ?? "";
                    // Captures count as drained only when finished with no pending readbacks,
                    // workers or queued items. A run with no captures counts as drained.
                    run.p.capturesDrained = run.captures.Finished && run.p.captureReadbacks == 0 && run.p.captureWorkers == 0 && run.p.captureQueue == 0;
                    run.p.captureSucceeded = run.captures.Succeeded;
                    run.captures.Dispose();
                } else run.p.capturesDrained = true;
                // A missing frame file leaves `exists` false and all its other fields unset.
                foreach (var frame in run.p.frames) {
                    var path = Path.Combine(run.p.output, frame.file);
                    frame.exists = File.Exists(path);
                    if (!frame.exists) continue;
                    try {
                        var bytes = File.ReadAllBytes(path);
                        frame.bytes = bytes.Length;
                        // The hash is uppercase hex with dashes removed. For example, bytes
                        // `0xAB`, `0x0C` give `AB0C`.
                        using (var sha = SHA256.Create()) frame.sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                        frame.completedArtifact = Class159CompletePng(bytes, frame.width, frame.height, out string validation);
                        frame.validationError = validation;
                        frame.written = frame.completedArtifact;
                        // Each frame also needs whole-run capture success and written equal to
                        // requested. For example, with 6 requested and 5 written, every frame is
                        // unconfirmed.
                        frame.writerConfirmed = run.p.captureSucceeded && run.p.captureWritten == run.p.captureRequested && frame.completedArtifact;
                        if (!frame.completedArtifact) {
                            frame.archiveFile = frame.file + ".artifact.bin";
                            try {
                                // Bytes that fail validation are copied to a `.artifact.bin`
                                // sidecar. `CreateNew` throws if that file already exists, and the
                                // error is recorded instead of the file being overwritten.
                                using (var archive = new FileStream(Path.Combine(run.p.output, frame.archiveFile), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) archive.Write(bytes, 0, bytes.Length);
                            } catch (Exception ex) {
                                frame.archiveError = ex.ToString();
                            }
                        }
                    } catch (Exception ex) {
                        frame.readError = ex.ToString();
                    }
                }
                // Only the handlers this run attached to the fixture are removed.
                if (run.fixture != null) { run.fixture.Notice -= run.observe; run.fixture.Notice -= Notify; run.fixture.CombatEvent -= run.combat; }
                run.trail?.Dispose(); run.journal?.Dispose(); run.legacy?.Dispose();
                CloseTreeInspector(); CloseModal();
                // The original services are reassigned before `ShowScreen`, so the screen is
                // rebuilt against the original game.
                game = run.original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                ShowScreen(run.oldScreen);
                if (notice != oldNotice && notice != null) { oldNoticeObject = notice.gameObject; Destroy(notice.gameObject); }
                if (noticePanel != oldPanel && noticePanel != null) { oldPanelObject = noticePanel.gameObject; Destroy(noticePanel.gameObject); }
                notice = oldNotice; noticePanel = oldPanel;
                if (notice != null) { notice.text = oldNoticeText; notice.gameObject.SetActive(oldNoticeActive); }
                if (noticePanel != null) noticePanel.gameObject.SetActive(oldPanelActive);
                hostCache.Restore(this);
                run.original.enabled = oldOriginal; enabled = oldApp; isolatedPolicyInput = oldPolicy;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (run.module != null) run.module.enabled = oldModuleEnabled;
                if (run.ray != null) run.ray.enabled = oldRayEnabled;
                if (run.es != null) { run.es.enabled = oldEventEnabled; run.es.sendNavigationEvents = oldNavigation; run.es.SetSelectedGameObject(run.oldSelection); }
                if (run.holder != null) Destroy(run.holder);
                // Identity checks confirm the same game and state objects are back. The JSON
                // comparison on the next line confirms the state's contents did not change.
                run.p.stateRestored = ReferenceEquals(game, run.original) && ReferenceEquals(game.State, oldState);
                run.p.originalStateUnchanged = JsonUtility.ToJson(oldState) == oldJson;
                run.p.savePathRestored = run.original.SavePathOverride == oldSave;
                run.p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(run.original.LegacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                run.p.screenRestored = currentScreen == run.oldScreen && overlay == null;
                run.p.enabledRestored = run.original.enabled == oldOriginal && enabled == oldApp;
                run.p.inputRestored = isolatedPolicyInput == oldPolicy && (desktopInput == null || desktopInput.enabled == oldDesktop) && (run.module == null || run.module.enabled == oldModuleEnabled) && (run.ray == null || run.ray.enabled == oldRayEnabled) && (run.es == null || run.es.enabled == oldEventEnabled && run.es.sendNavigationEvents == oldNavigation && run.es.currentSelectedGameObject == run.oldSelection);
                run.p.hostCachesRestored = hostCache.Matches(this) && ReferenceEquals(notice, oldNotice) && ReferenceEquals(noticePanel, oldPanel) && (notice == null || notice.gameObject.activeSelf == oldNoticeActive) && (noticePanel == null || noticePanel.gameObject.activeSelf == oldPanelActive);
                // These six flags are not measured on their own. They copy `hostCachesRestored`.
                run.p.accessCacheRestored = run.p.tutorialStateRestored = run.p.frostStateRestored = run.p.reportStateRestored = run.p.journalNoticeRestored = run.p.pendingNoticeCacheRestored = run.p.hostCachesRestored;
                // True only if no file in the output directory starts with the startup profile's
                // file name.
                run.p.startupUnused = !Directory.GetFiles(run.p.output, Path.GetFileName(run.p.startupProfile) + "*").Any();
                if (run.p.normalGuards.Count > 0) run.CheckNormalGuards(true);
                // Exactly six recorded sources are required, and each must still exist with its
                // original hash. The manifest hash must match too.
                run.p.sourceUnchanged = run.p.sources.Count == 6 && run.p.sources.All(f => File.Exists(f.path) && FileSha256(f.path) == f.sha256) && FileSha256(run.p.sourceManifest) == run.p.sourceManifestSha256;
                run.p.restored = run.p.sourceUnchanged && run.p.stateRestored && run.p.originalStateUnchanged && run.p.savePathRestored && run.p.servicesRestored && run.p.screenRestored && run.p.enabledRestored && run.p.inputRestored && run.p.hostCachesRestored && run.p.startupUnused && run.p.normalGuardsChecked && run.p.normalGuardsUnchanged;
            } catch (Exception ex) {
                // A finalization error is appended to any earlier scenario error, and the run is
                // marked not completed.
                run.p.completed = false; run.p.error = run.p.error + "\nFinalization:" + ex;
                Debug.Log("PORT_CLAIM162_NATIVE_FAILED: " + ex);
            }
            // This sits outside the try, so both handlers are detached even when finalization
            // throws.
            run.original.CombatEvent -= run.combat; Application.logMessageReceived -= originalLog;
            // One frame passes so the `Destroy` calls take effect before the destruction check.
            yield return null;
            run.p.objectsDestroyed = run.holder == null && oldNoticeObject == null && oldPanelObject == null;
            run.p.wallSeconds = Time.realtimeSinceStartup - run.started;
            // The AND keeps any earlier false. It also needs exactly 6 captures requested and
            // written, 6 valid frames, exactly one UI save failure, no runtime exceptions and no
            // combat events.
            run.p.completed &= run.p.copyMatched && run.p.sourceBaselineMatched && run.p.entryDeltaMatched && run.p.firstDeniedExact && run.p.rowUnclaimedAfterDenial && run.p.retryAffordance && run.p.retryCommitted && run.p.duplicateRefused && run.p.healthPurchaseMatched && run.p.fiveServicesReloadMatched && run.p.restored && run.p.objectsDestroyed && run.p.capturesDrained && run.p.captureSucceeded && run.p.captureRequested == 6 && run.p.captureWritten == 6 && run.p.frames.Count == 6 && run.p.frames.All(f => f.completedArtifact && f.writerConfirmed) && run.p.uiSaveFailures == 1 && run.p.runtimeExceptions == 0 && run.p.combatEvents == 0;
            // Readiness to close depends only on restore and cleanup, not on whether the scenario
            // passed.
            run.p.readyForClose = run.p.restored && run.p.objectsDestroyed && run.p.capturesDrained;
            run.p.profileSha256 = FileSha256(run.p.profile);
            if (File.Exists(run.p.profile)) run.p.diskStateJson = File.ReadAllText(run.p.profile);
            // Owned files are listed with hash and size after every write except the proof itself.
            foreach (var owned in Directory.GetFiles(run.p.output).Where(run.IsOwnedFile)) run.p.ownedFiles.Add(new Manual150File { path = owned, sha256 = FileSha256(owned), bytes = new FileInfo(owned).Length });
            if (!run.p.completed && string.IsNullOrEmpty(run.p.error)) run.p.error = "Final integrity/capture gate failed.";
            // The proof is written last and formatted for reading, so it holds every field set
            // above.
            File.WriteAllText(nativeProof, JsonUtility.ToJson(run.p, true));
            Debug.Log("PORT_CLAIM162_NATIVE_RESTORED: " + run.p.restored);
            Debug.Log("PORT_CLAIM162_NATIVE_READY: " + run.p.readyForClose);
            Debug.Log(run.p.completed ? "PORT_CLAIM162_NATIVE_OK: earned claim UI refusal/retry/health purchase/five reloads" : "PORT_CLAIM162_NATIVE_FAILED: " + run.p.error);
        }
    }
}
