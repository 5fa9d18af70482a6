/*
 * Runs two in-game verification coroutines, each of which isolates player input and subscribes
 * counters to game notices, game events and Unity's log. Each then steps a stage coroutine by hand
 * and records the results in a proof object, which is written as indented JSON to the output
 * folder. Stages are flattened with an explicit stack: a yielded IEnumerator is pushed and run
 * inline, any other yield goes to Unity, and an exception ends the run and becomes the proof's
 * error. After the stages, pending frame captures are flushed, handlers are removed and the checks
 * are folded into one completed flag. The localization run restores the input settings it saved,
 * while the loot run leaves input and both behaviours disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Must run as a coroutine because it yields across frames. It saves input settings and
        /// service references first so the closing checks can both restore the settings and prove
        /// by identity that the stages replaced nothing.
        /// </summary>
        private IEnumerator RunLocalizationPseudoProof()
        {
            var es = EventSystem.current;
            var selector = es.GetComponent<StandaloneInputModule>();
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            // Each original value is kept so the restore block after the stages can put it back
            // and the restored flag can compare against it.
            var wasIsolated = isolatedPolicyInput;
            var wasDesktopInput = desktopInput.enabled;
            var wasSelector = selector.enabled;
            var wasNavigation = es.sendNavigationEvents;
            var wasRaycaster = raycaster.enabled;
            var previousSelection = es.currentSelectedGameObject;
            // Desktop input, the input module and navigation events are switched off so only the
            // stages drive the UI. The raycaster is forced on so pointer raycasts against the
            // canvas still resolve.
            isolatedPolicyInput = true;
            desktopInput.enabled = false;
            selector.enabled = false;
            es.sendNavigationEvents = false;
            raycaster.enabled = true;

            // initialStateJson is taken before any stage runs and is later compared with
            // finalStateJson.
            var p = new Localization142Proof
            {
                pid = Process.GetCurrentProcess().Id,
                width = Screen.width,
                height = Screen.height,
                firstFrame = Time.frameCount,
                output = localizationOutput142,
                profile = localizationProfile142,
                languagePath = languageStore142 != null ? languageStore142.Path : null,
                displayPath = displayStore119 != null ? displayStore119.Path : null,
                initialStateJson = JsonUtility.ToJson(game.State)
            };
            // These references are compared with ReferenceEquals after the run, so a stage that
            // swaps any of these objects fails servicesUnchanged even if the new object's contents
            // match.
            var initialState = game.State;
            var initialJournal = fieldJournal;
            var initialLegacy = legacyJourney;
            var initialExcavation = excavation;
            var initialTrail = fieldTrail;
            string error = null;
            // Its requested and written counts are later checked against each other and against
            // the number of frame names recorded in p.frames.
            var captures = new PortQaFrameCapture(p.output, 12, 20f);
            // Only messages starting with "Save failed:" count, and a null message adds zero.
            // Combat events and logged exceptions or asserts are counted too, and any nonzero
            // count keeps completed false.
            Action<string> notice = message => p.saveFailures += message != null && message.StartsWith("Save failed:") ? 1 : 0;
            Action<string> combat = _ => p.combatEvents++;
            Application.LogCallback onLog = (_, _, type) => { if (type == LogType.Exception || type == LogType.Assert) p.runtimeExceptions++; };
            game.Notice += notice;
            game.CombatEvent += combat;
            Application.logMessageReceived += onLog;

            // If the top stage yields an IEnumerator, it is pushed and advanced in the same loop
            // pass without waiting a frame. When it finishes, it is popped and disposed, and its
            // parent resumes on the next pass.
            var stages = new Stack<IEnumerator>();
            stages.Push(RunLocalizationPseudoStages());
            while (stages.Count > 0)
            {
                object next = null;
                var moved = false;
                // MoveNext is wrapped here and the yield happens outside, because C# forbids yield
                // return inside a try block that has a catch clause.
                try
                {
                    moved = stages.Peek().MoveNext();
                    if (moved) next = stages.Peek().Current;
                    else (stages.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    // The first exception ends all stages, but the flush, restore and report steps
                    // below still run.
                    error = e.ToString();
                    break;
                }
                // A finished stage produces no value, so the loop moves straight on to its parent.
                if (!moved) continue;
                if (next is IEnumerator nested)
                {
                    stages.Push(nested);
                    continue;
                }
                yield return next;
            }

            // completed is recomputed at the end, and that expression also requires error to be
            // null, so a failed run stays incomplete.
            if (error != null)
            {
                p.error = error;
                p.completed = false;
            }
            // Waits for pending captures. capturesDrained needs Succeeded and Finished, and
            // requested, written and recorded frame counts all equal.
            yield return captures.Flush();
            p.captureRequested = captures.Requested;
            p.captureWritten = captures.Written;
            p.captureError = captures.Error ?? "";
            p.capturesDrained = captures.Succeeded && captures.Finished && p.captureRequested == p.captureWritten && p.captureRequested == p.frames.Count;
            captures.Dispose();
            // Puts the UI into the fixed end state that the restored check expects: no modal or
            // overlay, language "de" and the welcome screen. One frame passes before the input
            // settings are put back.
            CloseModal();
            PortLocalization142.Select("de");
            ShowScreen("welcome");
            yield return null;

            isolatedPolicyInput = wasIsolated;
            desktopInput.enabled = wasDesktopInput;
            selector.enabled = wasSelector;
            es.sendNavigationEvents = wasNavigation;
            raycaster.enabled = wasRaycaster;
            es.SetSelectedGameObject(previousSelection);
            // stateUnchanged needs both the same State object and identical JSON before and after.
            p.finalStateJson = JsonUtility.ToJson(game.State);
            p.stateUnchanged = ReferenceEquals(initialState, game.State) && p.initialStateJson == p.finalStateJson;
            p.servicesUnchanged =
                ReferenceEquals(initialJournal, fieldJournal) &&
                ReferenceEquals(initialLegacy, legacyJourney) &&
                ReferenceEquals(initialLegacy, game.LegacyJourney) &&
                ReferenceEquals(initialExcavation, excavation) &&
                ReferenceEquals(initialTrail, fieldTrail);
            // True only when no file in the output folder has a name beginning with the profile's
            // file name.
            p.profileUnused = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
            // Requires the display file to still hold exactly this JSON text and the store to
            // report Protected.
            p.displayProtectedPreserved = displayStore119 != null && File.Exists(p.displayPath) &&
                File.ReadAllText(p.displayPath) == "{\"version\":2,\"preset\":\"window720\"}" &&
                displayStore119.Status == PortDisplayStoreStatus119.Protected;
            p.restored = isolatedPolicyInput == wasIsolated && desktopInput.enabled == wasDesktopInput &&
                selector.enabled == wasSelector && es.sendNavigationEvents == wasNavigation &&
                raycaster.enabled == wasRaycaster && es.currentSelectedGameObject == previousSelection &&
                currentScreen == "welcome" && overlay == null && PortLocalization142.Language == "de";
            // Handlers are removed only after the final state checks. Until then, the lambdas keep
            // adding to p's counters.
            game.Notice -= notice;
            game.CombatEvent -= combat;
            Application.logMessageReceived -= onLog;
            p.lastFrame = Time.frameCount;
            // Every check flag must be true, with exactly 13 commits and 11 draft samples, and no
            // save failures, exceptions or combat events.
            p.completed = error == null && p.draftReadonly147 && p.draftSamples147 == 11 &&
                p.actionableError147 && p.oldSuccessHidden147 && p.earlyIsolation && p.normalUpdates && p.profileUnused &&
                p.displayProtectedPreserved && p.protectedDisplayLanguageAccessible && p.stateUnchanged && p.servicesUnchanged && p.cancelUnchanged &&
                p.failedCommitUnchanged && p.retryCommitted && p.restored && p.capturesDrained && p.geometryMatched && p.firstRaycastsMatched &&
                p.commits.Count == 13 && p.saveFailures == 0 && p.runtimeExceptions == 0 && p.combatEvents == 0;
            // The proof is written whether or not the run completed.
            File.WriteAllText(Path.Combine(p.output, "localization142-proof.json"), JsonUtility.ToJson(p, true));
            UnityEngine.Debug.Log("PORT_LOCALIZATION142_RESTORED: " + p.restored);
            if (p.completed) UnityEngine.Debug.Log("PORT_LOCALIZATION142_READY: eleven language UI commits, real failure/retry, full drain; native exit remains untested");
            else UnityEngine.Debug.LogError("PORT_LOCALIZATION142_FAILED: " + p.error);
        }

        /// <summary>
        /// Result record for the localization run. Its fields are filled by the coroutine above and
        /// by the stages, and error and captureError start empty rather than null.
        /// </summary>
        private sealed class Localization142Proof
        {
            public int pid, width, height, firstFrame, lastFrame;
            public string output, profile, languagePath, displayPath;
            public List<string> commits = new List<string>();
            public List<string> frames = new List<string>();
            public bool earlyIsolation, normalUpdates;
            public bool oldSuccessHidden147, draftReadonly147, actionableError147, cancelUnchanged, failedCommitUnchanged, retryCommitted;
            public int draftSamples147;
            public bool languageControls, captionsAll, guideRead, profileUnused;
            public bool displayProtectedPreserved, protectedDisplayLanguageAccessible, stateUnchanged, servicesUnchanged, restored, completed;
            public bool geometryMatched, firstRaycastsMatched, capturesDrained;
            public int captureRequested, captureWritten, saveFailures, runtimeExceptions, combatEvents;
            public string captureError = "", initialStateJson, finalStateJson, error = "";
        }
        /// <summary>
        /// Result record for the loot run. frames starts as an empty array, so unless the stages
        /// assign a new one, the expected capture count is zero.
        /// </summary>
        private sealed class Loot192Proof
        {
            public int pid, width, height;
            public string output, profile, exe, exeSha, logFile;
            public bool preActionParked, settlementZero, folderZero, rewardUnavailable, rewardInput;
            public bool left, descend, bloodOne, bloodComplete, refuse, refuseUnchanged;
            public bool shadow, shadowUncertain, shadowMutation;
            public bool lens, beginUncertain, success;
            public bool recovery, completionCounter, folder, observe, seam, carry, settlement;
            public bool preload, reserve;
            public bool slotLimit, pageBounds, protectedTrades, progressionReload, replacement;
            public bool stableCombat, instability, heldPageKeep, psalterRest, psalterRetreat;
            public bool psalterDrop, boss, released;
            public string defeatOutcome = "";
            public bool progressionUnchanged;
            public int bagBefore, bagAfter, runeBefore, runeAfter, relicBefore, relicAfter, trackedBefore, trackedAfter;
            public string startToken, bloodToken, refuseToken, shadowToken, lensToken;
            public string[] frames = new string[0];
            public int captures;
            public bool inputParked, drained, completed;
            public int written, saveFailures, exceptions;
            public string error = "";
        }
        /// <summary>
        /// Unlike the localization run, this run restores nothing and ends with input, the
        /// raycaster and both behaviours disabled.
        /// </summary>
        private IEnumerator RunLoot192Proof()
        {
            // If the arguments contain "-logFile run.log", logFile becomes the full path of
            // run.log. If the flag is absent or is the last argument, logFile is empty.
            var args = Environment.GetCommandLineArgs();
            var logIndex = Array.IndexOf(args, "-logFile");
            // The running executable's path is recorded with its hash from ProgressionSha256.
            var currentExe = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            var p = new Loot192Proof
            {
                pid = Process.GetCurrentProcess().Id,
                width = Screen.width,
                height = Screen.height,
                output = lootOutput192,
                profile = lootProfile192,
                exe = currentExe,
                exeSha = ProgressionSha256(currentExe),
                logFile = logIndex >= 0 && logIndex + 1 < args.Length ? Path.GetFullPath(args[logIndex + 1]) : ""
            };
            var es = EventSystem.current;
            var selector = es.GetComponent<StandaloneInputModule>();
            isolatedPolicyInput = true;
            desktopInput.enabled = false;
            // The input module is disabled only if one is attached.
            if (selector != null) selector.enabled = false;
            es.sendNavigationEvents = false;
            // The capture count is read from p.frames.Length at this point, before any stage runs.
            var capture = new PortQaFrameCapture(p.output, p.frames.Length, 15f);
            // Counts notices that start with "Save failed" and keeps the first such message as the
            // error.
            Action<string> notice = message =>
            {
                if (message != null && message.StartsWith("Save failed"))
                {
                    p.saveFailures++;
                    if (p.error.Length == 0) p.error = message;
                }
            };
            Action<PortEnemy, bool> creature = (enemy, killed) =>
            {
                if (!killed) return;
                // The defeat handler runs on every kill, and each kill logs a diagnostic message.
                var page = ApplyGriefPsalterDefeat124(enemy);
                UnityEngine.Debug.Log("QA creature hook: " + enemy.name + " kind=" + enemy.kind + " imageKind=" + (page != null ? page.kind : "(none)"));
                // The outcome fields are filled only when psalterDrop is not yet set and
                // heldPageKeep is not; the handler runs the defeat logic a second time only when
                // the first call returns no page.
                if (!p.psalterDrop && !p.heldPageKeep)
                {
                    // The boss flag is an exact name match on the first recorded defeat.
                    p.boss = enemy.name == "The Hollow Queen";
                    p.psalterDrop = true;
                    if (page == null) page = ApplyGriefPsalterDefeat124(enemy);
                    // released is true when the returned page's kind equals the enemy's kind, and
                    // defeatOutcome records the same result as text.
                    p.released = page != null && page.kind == enemy.kind;
                    p.defeatOutcome = p.released ? "released" : "null";
                }
            };
            // Counts exceptions and asserts. The first one's message and stack become the error,
            // unless an error is already set.
            Application.LogCallback onLog = (condition, stack, type) =>
            {
                if (type != LogType.Exception && type != LogType.Assert) return;
                p.exceptions++;
                if (p.error.Length == 0) p.error = condition + "\n" + stack;
            };
            game.Notice += notice;
            game.CreatureEvent += creature;
            Application.logMessageReceived += onLog;

            // Same stack flattening as the localization run.
            var stages = new Stack<IEnumerator>();
            stages.Push(RunLoot192Stages());
            while (stages.Count > 0)
            {
                object next = null;
                var moved = false;
                try
                {
                    moved = stages.Peek().MoveNext();
                    if (moved) next = stages.Peek().Current;
                    else (stages.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    // The exception text replaces any error recorded earlier by the notice or log
                    // handlers.
                    p.error = e.ToString();
                    break;
                }
                if (!moved) continue;
                if (next is IEnumerator nested) { stages.Push(nested); continue; }
                yield return next;
            }
            // Ends any combat still active before waiting on the capture flush.
            if (game.State.inCombat) game.ExitCombat();
            yield return capture.Flush();
            p.captures = capture.Requested;
            p.written = capture.Written;
            // drained is recorded but does not feed completed, which instead needs written to
            // equal the frames array length.
            p.drained = capture.Finished && capture.Requested == capture.Written;
            p.completed = p.error.Length == 0 && capture.Succeeded && p.written == p.frames.Length && p.saveFailures == 0 && p.exceptions == 0;
            capture.Dispose();
            game.Notice -= notice;
            game.CreatureEvent -= creature;
            Application.logMessageReceived -= onLog;
            // Disabling this behaviour stops its Update calls but not this running coroutine, so
            // the report below still gets written.
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null) raycaster.enabled = false;
            enabled = false;
            game.enabled = false;
            // inputParked confirms that desktop input, navigation events, this behaviour and the
            // game are all off.
            p.inputParked = !desktopInput.enabled && !es.sendNavigationEvents && !enabled && !game.enabled;
            File.WriteAllText(Path.Combine(p.output, "loot192-proof.json"), JsonUtility.ToJson(p, true));
            // Logs the completed flag with the error text, which is empty on a clean run.
            UnityEngine.Debug.Log("PORT_LOOT192_READY: " + p.completed + " " + p.error);
        }
    }
}
