// The missing halves in PortApp.Localization142Steps.cs: the Localization142 session Localization142Session (fields, settle, press,
// capture and commit check), the state of its step iterator Localization142Session.Localization142StepRoutine, the RunLocalization142Probe
// runner that drives it, the Loot192 steps iterator Loot192Session.Loot192StepsRoutine and Loot192Session's button-press iterator Loot192PressRoutine.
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
        sealed partial class Localization142Session
        {
            /// <summary>
            /// Drives the Localization142 probe and the Loot192 steps. RunLocalization142Probe
            /// isolates input, gives a Localization142Session to its step iterator and runs nested
            /// iterators itself on a stack, then drains captures, restores input, screen and
            /// language and writes the proof file. The session's proof p, host, EventSystem and
            /// capture batch are shared by all steps; Press clicks through real raycasts and
            /// CheckCommit compares runtime, store and a fresh disk read. Loot192StepsRoutine walks
            /// a journey from the start through a hunt, a ground-loot pickup and the skill tree,
            /// yielding Loot192Session helpers for presses and captures.
            /// </summary>
            public Localization142Proof p;
            public PortApp app;
            public EventSystem es;
            public PortQaFrameCapture captures;

            /// <summary>
            /// Waits one frame, then 0.21 seconds of real time, which is unaffected by
            /// Time.timeScale, and then forces a canvas layout so the following reads see current
            /// geometry.
            /// </summary>
            internal IEnumerator Settle()
            {
                yield return null;
                yield return new WaitForSecondsRealtime(0.21f);
                Canvas.ForceUpdateCanvases();
            }

            /// <summary>
            /// Presses the active interactable button with this name through the first
            /// EventSystem raycast.
            /// </summary>
            internal void Press(string name)
            {
                Canvas.ForceUpdateCanvases();
                // Takes the first active, interactable button of that name in hierarchy order;
                // inactive objects are excluded.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && b.name == name);
                Localization142Require(button != null, "button present and interactable: " + name);
                RectTransform rect = (RectTransform)button.transform;
                // Aims at the button's rectangle center; the null camera gives screen-space
                // overlay conversion.
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                // ExecuteHierarchy bubbles the click from the topmost hit to the first handler and
                // returns that handler's object, or null when nothing was hit.
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                p.pointerActions++;
                // The &= keeps the flag false for the rest of the run after a single miss.
                p.firstRaycastsMatched &= handled == button.gameObject;
                Localization142Require(handled == button.gameObject, "first raycast reaches " + name + "; first=" + (hits.Count > 0 ? hits[0].gameObject.name : "<none>"));
            }

            internal IEnumerator CaptureFrame(string file)
            {
                // Returns the capture iterator at state 0, bound to this session and target file.
                return new Localization142CaptureRoutine(0) { run = this, file = file };
            }

            /// <summary>
            /// The runtime, the live store and a fresh read of the language file must all name
            /// the committed language.
            /// </summary>
            internal void CheckCommit(string code)
            {
                // A separate store instance reloads the file, so the disk value is independent of
                // the live store.
                PortLanguageStore142 disk = new PortLanguageStore142(p.languagePath);
                disk.Load();
                Localization142Commit commit = new Localization142Commit { expected = code, runtime = PortLocalization142.Language, disk = disk.Language };
                // The commit also fails if the freshly loaded file is reported as protected.
                commit.matched = commit.runtime == code && commit.disk == code && app.languageStore142.Language == code && !disk.Protected;
                p.commits.Add(commit);
                Localization142Require(commit.matched, "runtime/store/disk commit " + code);
            }

            internal sealed partial class Localization142StepRoutine
            {
                /// <summary>
                /// Iterator state and current value, plus the values saved by the steps: the
                /// baseline, the list of languages with its position, the before-values of a commit
                /// and a lock stream.
                /// </summary>
                int state; object current; public Localization142Session run;
                LanguageOptionFilter languageOption; byte[] baselineBytes; string baselineLanguage; string[] languages; int languageIndex;
                string runtimeBefore; string storeBefore; bool fileMissingBefore; byte[] bytesBefore; FileStream lockStream;
                public Localization142StepRoutine(int state) { this.state = state; }
                /// <summary>
                /// Disposing while in state -3 releases the file lock; the runner disposes popped
                /// or abandoned iterators, including after an error.
                /// </summary>
                void IDisposable.Dispose()
                {
                    if (state == -3) ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Runs the Localization142 steps (Localization142Session.Localization142StepRoutine) against the live Welcome screen with the own
        /// display and language settings, restores input and screen, and writes
        /// localization142-proof.json.
        /// </summary>
        private IEnumerator RunLocalization142Probe()
        {
            var run = new Localization142Session();
            run.app = this;
            run.es = EventSystem.current;
            var selector = run.es.GetComponent<StandaloneInputModule>();
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            // Saves every input setting and the current selection so they can be put back once the
            // probe ends.
            var wasIsolated = isolatedPolicyInput;
            var wasDesktopInput = desktopInput.enabled;
            var wasSelector = selector != null && selector.enabled;
            var wasNavigation = run.es.sendNavigationEvents;
            var wasRaycaster = raycaster.enabled;
            var previousSelection = run.es.currentSelectedGameObject;
            // Policy input, desktop input, the input module and navigation are turned off; the
            // raycaster is forced on because Press depends on raycasts.
            isolatedPolicyInput = true;
            desktopInput.enabled = false;
            if (selector != null) selector.enabled = false;
            run.es.sendNavigationEvents = false;
            raycaster.enabled = true;
            var p = run.p = new Localization142Proof
            {
                pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                width = Screen.width,
                height = Screen.height,
                firstFrame = Time.frameCount,
                output = localizationOutput142,
                profile = localizationProfile142,
                languagePath = languageStore142 != null ? languageStore142.Path : null,
                displayPath = displayStore119 != null ? displayStore119.Path : null,
                initialStateJson = JsonUtility.ToJson(game.State)
            };
            // References are kept so the end check can prove the same objects are still in place.
            var initialState = game.State;
            var initialJournal = fieldJournal;
            var initialLegacy = legacyJourney;
            var initialExcavation = excavation;
            var initialTrail = fieldTrail;
            string error = null;
            run.captures = new PortQaFrameCapture(p.output, 12, 20f);
            // Counts notices that start with "Save failed:" (no trailing space needed); null
            // messages add nothing.
            Action<string> notice = message => p.saveFailures += message != null && message.StartsWith("Save failed:") ? 1 : 0;
            Action<string> combat = _ => p.combatEvents++;
            // Both exceptions and asserts count as runtime exceptions here.
            Application.LogCallback onLog = (_, _, type) => { if (type == LogType.Exception || type == LogType.Assert) p.runtimeExceptions++; };
            // Subscribed for the whole run and removed again near the end.
            game.Notice += notice;
            game.CombatEvent += combat;
            Application.logMessageReceived += onLog;
            // The stack runs nested iterators in place: the top one advances, and its yielded
            // IEnumerators are pushed instead of being handed to Unity.
            var stages = new Stack<IEnumerator>();
            stages.Push(new Localization142Session.Localization142StepRoutine(0) { run = run });
            while (stages.Count > 0)
            {
                object next = null;
                var moved = false;
                try
                {
                    // MoveNext runs inside try/catch because C# does not allow a yield return
                    // inside a try block that has a catch clause.
                    moved = stages.Peek().MoveNext();
                    if (moved) next = stages.Peek().Current;
                    else (stages.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    error = e.ToString();
                    // The first exception stops all steps; the captured text becomes the proof
                    // error.
                    break;
                }
                if (!moved) continue;
                // A step yielding Settle(), for example, pushes it; Settle's own null yield then
                // reaches Unity as one frame.
                if (next is IEnumerator nested) { stages.Push(nested); continue; }
                yield return next;
            }
            if (error != null)
            {
                p.error = error;
                p.completed = false;
                // Disposes the remaining iterators from the top down and swallows their errors, so
                // each one gets the chance to release what it holds.
                while (stages.Count > 0) { try { (stages.Pop() as IDisposable)?.Dispose(); } catch (Exception) { } }
            }
            // Flushes pending captures before their counters are read.
            yield return run.captures.Flush();
            p.captureRequested = run.captures.Requested;
            p.captureWritten = run.captures.Written;
            p.captureError = run.captures.Error ?? "";
            // Drained also requires requested, written and recorded frames to be equal, for
            // example 12 requested, 12 written and 12 frames.
            p.capturesDrained = run.captures.Succeeded && run.captures.Finished && p.captureRequested == p.captureWritten && p.captureRequested == p.frames.Count;
            run.captures.Dispose();
            // Closes any modal, selects "de" and shows the welcome screen, then waits one frame
            // before restoring input.
            CloseModal();
            PortLocalization142.Select("de");
            ShowScreen("welcome");
            yield return null;
            isolatedPolicyInput = wasIsolated;
            desktopInput.enabled = wasDesktopInput;
            if (selector != null) selector.enabled = wasSelector;
            run.es.sendNavigationEvents = wasNavigation;
            raycaster.enabled = wasRaycaster;
            run.es.SetSelectedGameObject(previousSelection);
            p.finalStateJson = JsonUtility.ToJson(game.State);
            // The state must be the same object and serialize to the same JSON as at the start.
            p.stateUnchanged = ReferenceEquals(initialState, game.State) && p.initialStateJson == p.finalStateJson;
            p.servicesUnchanged = ReferenceEquals(initialJournal, fieldJournal) && ReferenceEquals(initialLegacy, legacyJourney) && ReferenceEquals(initialLegacy, game.LegacyJourney) && ReferenceEquals(initialExcavation, excavation) && ReferenceEquals(initialTrail, fieldTrail);
            // The probe's own profile must never have been written to the output folder.
            p.profileUnused = !Directory.GetFiles(p.output, Path.GetFileName(p.profile) + "*").Any();
            // The display file text must equal that exact literal, and the store must still report
            // it as protected.
            p.displayProtectedPreserved = displayStore119 != null && File.Exists(p.displayPath) && File.ReadAllText(p.displayPath) == "{\"version\":2,\"preset\":\"window720\"}" && displayStore119.Status == PortDisplayStoreStatus119.Protected;
            // Restored means every saved input setting and the selection are back, the welcome
            // screen is showing with no overlay, and the language is "de".
            p.restored = isolatedPolicyInput == wasIsolated && desktopInput.enabled == wasDesktopInput && (selector == null || selector.enabled == wasSelector) && run.es.sendNavigationEvents == wasNavigation && raycaster.enabled == wasRaycaster && run.es.currentSelectedGameObject == previousSelection && currentScreen == "welcome" && overlay == null && PortLocalization142.Language == "de";
            game.Notice -= notice;
            game.CombatEvent -= combat;
            Application.logMessageReceived -= onLog;
            p.lastFrame = Time.frameCount;
            // Completion needs no error, every step flag, exactly 13 commits, 11 draft samples,
            // and zero save failures, exceptions and combat events.
            p.completed = error == null && p.draftReadonly147 && p.draftSamples147 == 11 && p.actionableError147 && p.oldSuccessHidden147 && p.earlyIsolation && p.normalUpdates && p.profileUnused && p.displayProtectedPreserved && p.protectedDisplayLanguageAccessible && p.stateUnchanged && p.servicesUnchanged && p.cancelUnchanged && p.failedCommitUnchanged && p.retryCommitted && p.restored && p.capturesDrained && p.geometryMatched && p.firstRaycastsMatched && p.commits.Count == 13 && p.saveFailures == 0 && p.runtimeExceptions == 0 && p.combatEvents == 0;
            // The proof is written whether or not the run completed.
            File.WriteAllText(Path.Combine(p.output, "localization142-proof.json"), JsonUtility.ToJson(p, true));
            Debug.Log("PORT_LOCALIZATION142_RESTORED: " + p.restored);
            if (p.completed) Debug.Log("PORT_LOCALIZATION142_READY: eleven language UI commits, real failure/retry, full drain; native exit remains untested");
            else Debug.LogError("PORT_LOCALIZATION142_FAILED: " + p.error);
        }

        sealed partial class Loot192Session
        {
            /// <summary>
            /// Presses the active interactable button with this name through the first raycast
            /// and waits one frame.
            /// </summary>
            /// <summary>
            /// The Loot192 steps RunSteps runs, as far as Loot192Session's helpers name them: the starter tree, the
            /// first thrown spear, a ground drop, its pickup through the combat view, the loot
            /// node tooltip and the expanded tree, one capture each.
            /// </summary>
            internal sealed partial class Loot192StepsRoutine
            {
                /// <summary>
                /// Holds the Steps() iterator, which is created lazily on the first MoveNext.
                /// </summary>
                IEnumerator steps;
                object IEnumerator<object>.Current { get { return current; } }
                void IEnumerator.Reset() { throw new NotSupportedException(); }
                object IEnumerator.Current { get { return current; } }
                bool IEnumerator.MoveNext()
                {
                    // State 0 creates Steps() and moves to 1; once Steps ends, state becomes -1
                    // and every further MoveNext returns false.
                    if (state == 0) { state = 1; steps = Steps(); }
                    if (state != 1 || steps == null) return false;
                    if (steps.MoveNext()) { current = steps.Current; return true; }
                    steps = null; state = -1; return false;
                }

                IEnumerator Steps()
                {
                    Loot192Session run = session; PortApp app = run.app; PortGame game = app.game;
                    // Isolation requires the game to save to the probe's profile and no profile
                    // file to exist yet.
                    run.p.isolated = game.ProfileSavePath == run.p.profile && !File.Exists(run.p.profile);
                    RequireLoot192(run.p.isolated, "own isolated profile");
                    yield return run.Press("Start Journey");
                    // Waits at most 600 frames for no overlay, an arrived camp walk or an offered
                    // intro skip.
                    for (waited = 0; waited < 600 && !run.NoOverlay() && !run.CampWalkArrived() && !IntroSkipOffered(app); waited++) yield return null;
                    if (IntroSkipOffered(app))
                    {
                        yield return run.Press("Brisato skip");
                        // Skipping the intro must clear the pending intro and leave a saved
                        // profile file.
                        run.p.introSaved = !game.JourneyIntroPending && File.Exists(game.ProfileSavePath);
                    }
                    for (waited = 0; waited < 600 && !run.NoOverlay() && !run.CampWalkArrived(); waited++) yield return null;
                    // Quiet opening means the opening modal is not the one showing.
                    run.p.quietOpening = app.modalId != OpeningModal200;
                    while (run.CampWalkArrived()) yield return run.Press("Brisato next");
                    RequireLoot192(run.NoOverlay() && game.IsJourney, "journey camp without open overlay");
                    yield return run.CaptureFrame(0);
                    // The movement click count is taken before combat so the pickup can be shown
                    // not to spend a click.
                    run.p.clicksBefore = game.State.movementClicks;
                    yield return run.Press("Start Combat");
                    // A pending buff choice must be answered before combat starts.
                    if (game.State.pendingCombatChoice) yield return run.Press("Choose buff");
                    RequireLoot192(game.State.inCombat, "native hunt started");
                    Vector2 start = new Vector2(game.State.player.x, game.State.player.y);
                    // Waits up to 1800 frames, and stops early if combat ends first.
                    for (waited = 0; waited < 1800 && game.State.inCombat && !run.SpearThrown(); waited++) yield return null;
                    run.p.spearThrown = run.SpearThrown();
                    RequireLoot192(run.p.spearThrown, "thrown spear leaves the hero");
                    PortProjectile spear = game.State.projectiles.First(run.IsFarSpear);
                    run.p.spearOriginDistance = Vector2.Distance(new Vector2(game.State.player.x, game.State.player.y), new Vector2(spear.x, spear.y));
                    yield return run.CaptureFrame(1);
                    // Waits up to 3600 frames for ground loot while combat lasts.
                    for (waited = 0; waited < 3600 && game.State.inCombat && !run.HasGroundLoot(); waited++) yield return null;
                    run.p.groundDrop = run.HasGroundLoot();
                    RequireLoot192(run.p.groundDrop, "defeated creature leaves ground loot");
                    run.p.dropCount = game.GroundLoot.Count;
                    // Only the first drop is followed for the pickup.
                    drop = game.GroundLoot[0];
                    yield return run.CaptureFrame(2);
                    double coinsBefore = game.State.combatCoins;
                    // The material balance is read only for drops with a positive amount;
                    // otherwise it stays 0.
                    double materialBefore = drop.Amount > 0 ? game.LootMaterialBalance(drop.Material) : 0;
                    RectTransform view = (RectTransform)app.combatView.transform;
                    // Scales game canvas coordinates into the view's local space and flips y: a
                    // drop at (400, 300) on an 800x600 canvas maps to (800, -600) in a 1600x1200
                    // view.
                    Vector2 point = RectTransformUtility.WorldToScreenPoint(null, view.TransformPoint(new Vector3(drop.Position.x / game.OriginalCanvasWidth * view.rect.width, -drop.Position.y / game.OriginalCanvasHeight * view.rect.height)));
                    PointerEventData data = new PointerEventData(run.es) { button = PointerEventData.InputButton.Left, position = point };
                    List<RaycastResult> hits = new List<RaycastResult>();
                    run.es.RaycastAll(data, hits);
                    GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                    // The click must land on the combat view itself, not on a child or overlay.
                    RequireLoot192(handled == app.combatView.gameObject, "first raycast pickup click reaches the combat view");
                    // One frame lets the game process the pickup before the gains are measured.
                    yield return null;
                    run.p.pickedCoins = game.State.combatCoins - coinsBefore;
                    run.p.pickedMaterial = drop.Amount > 0 ? drop.Material : "";
                    run.p.pickedMaterialBalance = drop.Amount > 0 ? game.LootMaterialBalance(drop.Material) : 0;
                    // Crystals are counted only when the drop's material is "crystalShards".
                    if (drop.Material == "crystalShards") run.p.pickedCrystals = run.p.pickedMaterialBalance - materialBefore;
                    run.p.uncollected = game.GroundLoot.Count;
                    run.p.distanceMoved = Vector2.Distance(start, new Vector2(game.State.player.x, game.State.player.y));
                    run.p.clicksAfter = game.State.movementClicks;
                    // The pickup must gain coins, leave fewer drops on the ground and keep the
                    // movement click count unchanged.
                    RequireLoot192(run.p.pickedCoins > 0 && run.p.uncollected < run.p.dropCount && run.p.clicksAfter == run.p.clicksBefore, "picked drop without spending a movement click");
                    yield return run.CaptureFrame(3);
                    yield return run.Press("Exit Combat");
                    run.p.quitHunt = !game.State.inCombat;
                    RequireLoot192(run.p.quitHunt, "native hunt exit");
                    for (waited = 0; waited < 600 && !run.NoOverlay(); waited++) yield return null;
                    app.ShowScreen("skillTree");
                    yield return null;
                    // Shows the tooltip directly and forces layout so its texts can be read in the
                    // same frame.
                    app.ShowTooltip("loot-crystal-1");
                    Canvas.ForceUpdateCanvases();
                    RequireLoot192(app.tooltip != null, "loot node tooltip");
                    Text[] lines = app.tooltip.GetComponentsInChildren<Text>(false);
                    // Each tooltip line is null when no Text with that name is active.
                    run.p.tooltipName = lines.FirstOrDefault(t => t.name == "Upgrade name")?.text;
                    run.p.tooltipPrice = lines.FirstOrDefault(t => t.name == "Upgrade cost")?.text;
                    run.p.tooltipSource = lines.FirstOrDefault(t => t.name == "Loot source")?.text;
                    yield return run.CaptureFrame(4);
                    app.HideTooltip();
                    // Short-circuits: the node is bought only if it can be bought, and must then
                    // be at level 1.
                    run.p.paidLootNode = game.CanBuy("loot-crystal-1") && game.BuyNode("loot-crystal-1") && game.Level("loot-crystal-1") == 1;
                    app.Refresh();
                    yield return null;
                    // Counts loot node buttons that are active in the hierarchy after the refresh.
                    run.p.branchNodes = app.nodeButtons.Keys.Count(id => id.StartsWith("loot-", StringComparison.Ordinal) && app.nodeButtons[id].gameObject.activeInHierarchy);
                    RequireLoot192(run.LootNodeShown(), "loot branch node in the tree");
                    yield return run.CaptureFrame(5);
                }

                static bool IntroSkipOffered(PortApp app)
                {
                    // True only while an overlay shows an interactable "Brisato skip" button.
                    return app.overlay != null && app.overlay.GetComponentsInChildren<Button>(false).Any(b => b.name == "Brisato skip" && b.interactable);
                }
            }

            /// <summary>
            /// Presses one button over two MoveNext calls: the first clicks and yields null for one
            /// frame, the second forces a layout and ends.
            /// </summary>
            internal sealed class Loot192PressRoutine : IEnumerator<object>, IEnumerator, IDisposable
            {
                int state; object current;
                public Loot192Session session;
                public string name;
                public Loot192PressRoutine(int state) { this.state = state; }
                void IDisposable.Dispose() { }
                bool IEnumerator.MoveNext()
                {
                    switch (state)
                    {
                        case 0:
                            {
                                // The state is set to -1 before the click, so a failed requirement
                                // leaves the iterator finished.
                                state = -1;
                                Canvas.ForceUpdateCanvases();
                                // Matches a button by its object name or by its child Text, so
                                // visible labels such as "Start Journey" also work.
                                Button button = session.app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
                                RequireLoot192(button != null, "button present and interactable: " + name);
                                RectTransform rect = (RectTransform)button.transform;
                                PointerEventData data = new PointerEventData(session.es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                                List<RaycastResult> hits = new List<RaycastResult>();
                                session.es.RaycastAll(data, hits);
                                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                                RequireLoot192(handled == button.gameObject, "first raycast reaches " + name);
                                // Yields null so the caller waits one frame before the second
                                // step.
                                current = null; state = 1; return true;
                            }
                        case 1:
                            state = -1; Canvas.ForceUpdateCanvases(); return false;
                    }
                    return false;
                }
                object IEnumerator<object>.Current { get { return current; } }
                void IEnumerator.Reset() { throw new NotSupportedException(); }
                object IEnumerator.Current { get { return current; } }
            }
        }
    }
}
