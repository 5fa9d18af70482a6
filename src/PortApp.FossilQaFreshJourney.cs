/*
 * Drives scripted QA proofs through the game's own UI and services, recording each outcome in a
 * proof object. FossilQaSolve places a run of fossil plates into their matching slots by keyboard,
 * drag or click and checks each placement. It can hand the first or last piece to
 * FossilQaTraceFeedback, which samples the settle or glow animation frame by frame against wall
 * time. RunFreshJourneySmoke swaps the live game and its services for a disposable fixture with
 * physical input off, runs a probe and checks its summary. Its finally block then restores every
 * swapped field and writes a proof file; the Require helpers turn any failed check into an
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Pieces first through first + count - 1 are each placed into the slot with the same
        /// index. The keyboard path derives the target column with % 3 and the row with / 3, and
        /// after each placement the slot the view reports is checked against the piece index.
        /// </summary>
        IEnumerator FossilQaSolve(int first, int count, bool drag, bool keyboard,
            FossilWorkshopProof proof, bool traceSettling = false, bool traceGlow = false)
        {
            // Prove every one of a consecutive band, not just two cells. Slots and
            // their pieces share indices both on the tray and on the grid, so solving piece N
            // into slot N reads the actual image order with no association to infer.
            for (int piece = first; piece < first + count; piece++)
            {
                // Selects the plate in the EventSystem and sends it a submit event, which is the
                // route a keyboard confirm takes, instead of clicking it.
                if (keyboard)
                {
                    var pieceButton = fossilWorkshopView.PlateButtonAt(piece);
                    FossilQaInput(() =>
                    {
                        EventSystem.current.SetSelectedGameObject(pieceButton.gameObject);
                        ExecuteEvents.Execute(pieceButton.gameObject,
                            new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
                    });
                }
                else FossilQaClick("Fossil plate " + piece);
                // Waits one frame so the pickup has been handled before the rotation step and the
                // move to a slot.
                yield return null;
                FossilQaRotateToZero(piece, proof, keyboard);

                if (keyboard)
                {
                    // Navigate the 3x3 from wherever selection is to an arbitrary occupied-or-not
                    // slot so keyboard-only proof is not limited to adjacent cells.
                    for (int guard = 0; guard < 3 && fossilWorkshopView.SelectedSlot % 3 != piece % 3; guard++)
                        fossilWorkshopView.HandleKey(KeyCode.RightArrow);
                    // Sends a single down press when the row differs; if the selection still lands
                    // on another slot, the check below throws.
                    if (fossilWorkshopView.SelectedSlot / 3 != piece / 3)
                        fossilWorkshopView.HandleKey(KeyCode.DownArrow);
                    fossilWorkshopView.HandleKey(KeyCode.Return);
                    proof.keyboardPlacements++;
                }
                else if (drag) { FossilQaDrag(piece); proof.dragPlacements++; }
                else { FossilQaClick("Fossil slot " + piece); proof.clickPlacements++; }
                // Every input mode ends in the same check, so a placement the view silently
                // rejected stops the run with the plate index in the message.
                FossilQaRequire(fossilWorkshopView.PlateSlotAt(piece) == piece,
                    "native placement accepted for plate " + piece);
                // The settle trace is taken only after the first piece of the band and the glow
                // trace only after the last, so each trace runs at most once per call.
                if (traceSettling && piece == first)
                    yield return FossilQaTraceFeedback(piece, false, proof);
                if (traceGlow && piece == first + count - 1)
                    yield return FossilQaTraceFeedback(piece, true, proof);
                yield return null;
            }
        }

        /// <summary>
        /// Plate traces stop after the first sample at or past 0.2 s and glow traces at 0.34 s,
        /// with a hard cap of 0.6 s of wall time. Every proof flag is OR-ed in, so one qualifying
        /// frame is enough to set it.
        /// </summary>
        IEnumerator FossilQaTraceFeedback(int piece, bool glow, FossilWorkshopProof proof)
        {
            // Samples every rendered frame against wall time; timeScale stays untouched.
            float wall = Time.realtimeSinceStartup;
            // Starting at zero makes the first gap the time from the start to the first rendered
            // frame.
            float previous = 0;
            var slot = (RectTransform)fossilWorkshopView.SlotButtonAt(piece).transform;
            var placed = slot.GetComponentsInChildren<RawImage>(true)
                .FirstOrDefault(i => i.name == "Fossil placed plate " + piece);
            var border = overlay.GetComponentsInChildren<PortShape>(true)
                .FirstOrDefault(s => s.name == "Fossil saved completion glow");
            do
            {
                yield return new WaitForEndOfFrame();
                float elapsed = Time.realtimeSinceStartup - wall;
                // A gap over 0.14 s between samples marks a stall; for example, samples at 0.05 s
                // and 0.21 s differ by 0.16 s and set the flag.
                proof.motionSamplingStall |= elapsed - previous > 0.14f;
                previous = elapsed;
                if (glow)
                {
                    proof.glowRenderedFrames++;
                    if (elapsed < 0.28f) proof.glowWindowFrames++;
                    // Counts as visible only when the glow shape exists, is active in the
                    // hierarchy and has a border alpha above zero.
                    bool pulseVisible = border != null && border.gameObject.activeInHierarchy
                        && border.borderColor.a > 0;
                    proof.glowEarly |= pulseVisible;
                    // Ends the glow once any sample at or after 0.28 s finds the pulse gone.
                    if (elapsed >= 0.28f && !pulseVisible) proof.glowEnded = true;
                    proof.glowTraceWallSeconds = elapsed;
                }
                else
                {
                    proof.plateRenderedFrames++;
                    if (elapsed < 0.14f) proof.plateWindowFrames++;
                    // Distance of the placed image's anchored y from minus half the slot height.
                    // With a slot 100 high, a y of -48 gives 2, which counts as intermediate
                    // before 0.14 s, and -50 gives 0, which counts as settled from 0.14 s on. A
                    // missing image gives infinity, so neither flag is set.
                    float upward = placed == null ? float.PositiveInfinity
                        : Mathf.Abs(placed.rectTransform.anchoredPosition.y + slot.rect.height / 2);
                    proof.plateIntermediate |= elapsed < 0.14f
                        && upward > 0.05f && upward < 4.1f;
                    // Looks for any settling dust shape under this slot that is active and not
                    // fully transparent.
                    proof.plateMotes |= slot.GetComponentsInChildren<PortShape>(true).Any(s =>
                        s.name.StartsWith("Fossil local settling dust ", StringComparison.Ordinal)
                        && s.gameObject.activeInHierarchy && s.color.a > 0);
                    if (elapsed >= 0.14f && upward < 0.02f) proof.plateSettled = true;
                    proof.plateTraceWallSeconds = elapsed;
                }
                // Leaving here skips the extra null yield, so the trace ends on the frame that
                // crossed its limit.
                if (elapsed >= (glow ? 0.34f : 0.2f)) break;
                yield return null;
            } while (Time.realtimeSinceStartup - wall < 0.6f);
            // Re-measured after the loop so the last gap is also checked for a stall and the
            // stored wall time covers the whole trace.
            float final = Time.realtimeSinceStartup - wall;
            proof.motionSamplingStall |= final - previous > 0.14f;
            if (glow) proof.glowTraceWallSeconds = final;
            else proof.plateTraceWallSeconds = final;
        }

        /// <summary>
        /// Simulates a drag from the plate's centre to the centre of the slot with the same index.
        /// A null camera maps world points straight to screen points, as on a Screen Space Overlay
        /// canvas.
        /// </summary>
        void FossilQaDrag(int piece)
        {
            FossilQaInput(() =>
            {
                // Forces layout first so the rects read below have their current positions.
                Canvas.ForceUpdateCanvases();
                var pieceButton = fossilWorkshopView.PlateButtonAt(piece);
                var slotButton = fossilWorkshopView.SlotButtonAt(piece);
                var pieceRect = (RectTransform)pieceButton.transform;
                var slotRect = (RectTransform)slotButton.transform;
                var data = new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Left,
                    position = RectTransformUtility.WorldToScreenPoint(null, pieceRect.TransformPoint(pieceRect.rect.center))
                };
                var raycasts = new List<RaycastResult>();
                EventSystem.current.RaycastAll(data, raycasts);
                // The topmost raycast hit at the plate centre must resolve to the plate's
                // begin-drag handler, so a graphic covering the plate fails the run instead of
                // being dragged past.
                FossilQaRequire(raycasts.Count > 0
                    && ExecuteEvents.GetEventHandler<IBeginDragHandler>(raycasts[0].gameObject) == pieceButton.gameObject,
                    "plate begin-drag raycast");
                ExecuteEvents.Execute(pieceButton.gameObject, data, ExecuteEvents.beginDragHandler);
                // The same event data is moved to the slot centre before the drag and end-drag
                // events, so the drop position comes from this data while all three events go to
                // the plate.
                data.position = RectTransformUtility.WorldToScreenPoint(null, slotRect.TransformPoint(slotRect.rect.center));
                ExecuteEvents.Execute(pieceButton.gameObject, data, ExecuteEvents.dragHandler);
                ExecuteEvents.Execute(pieceButton.gameObject, data, ExecuteEvents.endDragHandler);
            });
        }

        bool FossilQaExhibitVisible(string id)
        {
            // Passes only when the rest view reports the exhibit with this id and an active raw
            // image of that name has a texture and nonzero alpha; GetComponentsInChildren(false)
            // skips inactive objects.
            return overlay != null && savannaRestView != null && savannaRestView.FossilExhibitVisible
                && savannaRestView.DisplayedFossil == id
                && overlay.GetComponentsInChildren<RawImage>(false).Any(i =>
                    i.name == "Savanna authored fossil" && i.texture != null && i.color.a > 0);
        }

        IEnumerator FossilQaCapture(string directory, string name, FossilWorkshopProof proof,
            PortQaFrameCapture batch)
        {
            // Real-time waits ignore timeScale; waiting for end of frame afterwards makes the
            // capture read a fully rendered frame.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return new WaitForEndOfFrame();
            // A false result from the capture throws, so a name is added to the proof only after
            // its file was written.
            FossilQaRequire(batch.Capture(Path.Combine(directory, name)), "capture " + name);
            proof.captures.Add(name);
        }

        static void FossilQaRequire(bool condition, string message)
        {
            // The distinct prefix lets a log search tell workshop failures from fresh-journey
            // ones.
            if (!condition) throw new InvalidOperationException("PORT_FOSSIL_WORKSHOP_FAILED: " + message);
        }

        // One-shot and fail-closed: a valid-looking earlier fresh-run file must not settle it.
        IEnumerator RunFreshJourneySmoke(string directory)
        {
            Directory.CreateDirectory(directory);
            var proofPath = Path.Combine(directory, "fresh-journey-proof.json");
            var summaryPath = Path.Combine(directory, "fresh-journey-summary.json");
            if (File.Exists(proofPath) || File.Exists(summaryPath))
                throw new IOException("Refusing to overwrite an existing fresh Journey run.");
            var proof = new FreshJourneyHostProof();
            // Snapshots every host field and input toggle that the run changes, so the finally
            // block can put them back and compare.
            var original = game;
            var oldState = original.State;
            var oldPath = original.SavePathOverride;
            string oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            bool oldEnabled = original.enabled;
            bool oldInputGuard = isolatedPolicyInput;
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            var eventSystem = EventSystem.current;
            bool oldEventEnabled = eventSystem != null && eventSystem.enabled;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            bool oldRaycaster = raycaster != null && raycaster.enabled;
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            Action<string> notices = null;
            try
            {
                FreshJourneyRequire(Mathf.Approximately(Time.timeScale, 1), "timeScale=1 required");
                // Starts only from the Welcome screen with no overlay and nothing selected; the
                // restore check later expects the same clean state.
                FreshJourneyRequire(oldScreen == "welcome" && overlay == null
                    && (eventSystem == null || eventSystem.currentSelectedGameObject == null),
                    "clean Welcome required");
                isolatedPolicyInput = true;
                original.enabled = false;
                if (desktopInput != null) desktopInput.enabled = false;
                if (eventSystem != null) eventSystem.enabled = false;
                if (raycaster != null) raycaster.enabled = false;
                // Re-reads each toggle after disabling it, so isolation is checked rather than
                // assumed.
                proof.inputIsolated = isolatedPolicyInput && (desktopInput == null || !desktopInput.enabled)
                    && (eventSystem == null || !eventSystem.enabled) && (raycaster == null || !raycaster.enabled);
                FreshJourneyRequire(proof.inputIsolated, "physical input isolation failed");
                // Every save/profile effect and callback is rooted in the disposable fixture, not the player.
                holder = new GameObject("Isolated fresh Journey QA");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                // A fresh GUID file name gives each run a new profile inside the output directory,
                // apart from the player's save path.
                fixture.SavePathOverride = Path.Combine(directory,
                    "fresh-" + Guid.NewGuid().ToString("N") + ".profile.json");
                // Counts every save-failure notice from the fixture; any count above zero fails
                // the integrity check.
                notices = message =>
                {
                    if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal))
                        proof.saveFailures++;
                };
                fixture.Notice += notices;
                FreshJourneyRequire(fixture.StartJourney(), "fresh isolated StartJourney failed");
                // The services bind to the fixture, so their saves stay inside it.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                var dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                // Points the host's fields at the fixture so the skill tree shown next renders
                // fixture state.
                game = fixture; legacyJourney = legacy; fieldJournal = journal;
                excavation = dig; fieldTrail = trail;
                ShowScreen("skillTree");
                yield return null;
                yield return PortFreshJourneyProbe.Run(fixture, legacy, journal, dig, trail, directory);
                // Reads the summary the probe wrote at summaryPath. It must report a fresh,
                // seeded, saved and reloaded run with exactly 9 zero-cost purchases and no
                // cooldown mismatches.
                var summary = JsonUtility.FromJson<PortFreshJourneyProbe.Report>(File.ReadAllText(summaryPath));
                FreshJourneyRequire(summary != null && summary.completed && summary.startedFresh
                    && summary.seedApplied && summary.checkpointSaved && summary.reloadMatched
                    && summary.zeroCostPurchases == 9 && summary.cooldownMismatches == 0
                    && proof.saveFailures == 0, "fresh run integrity check failed");
                proof.completed = true;
            }
            finally
            {
                // Unsubscribes first, so notices raised during disposal are not counted.
                if (fixture != null && notices != null) fixture.Notice -= notices;
                // Dispose the fixture's services before the untouched player state is restored.
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                // Puts the player's fields back only after the fixture's services have been
                // disposed.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal;
                excavation = oldDig; fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                isolatedPolicyInput = oldInputGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (eventSystem != null) eventSystem.enabled = oldEventEnabled;
                if (raycaster != null) raycaster.enabled = oldRaycaster;
                // Closes any modal before returning to the saved screen, which lets the restore
                // check require a null overlay.
                CloseModal();
                ShowScreen(oldScreen);
                if (holder != null) Destroy(holder);
                // Reference equality shows the same game and state objects are back, not equal
                // copies.
                proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy)
                    && ReferenceEquals(original.LegacyJourney, oldLegacy)
                    && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig)
                    && ReferenceEquals(fieldTrail, oldTrail);
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == oldEnabled;
                // Also requires an empty selection, matching the clean Welcome precondition.
                proof.inputRestored = isolatedPolicyInput == oldInputGuard
                    && (desktopInput == null || desktopInput.enabled == oldDesktop)
                    && (eventSystem == null || eventSystem.enabled == oldEventEnabled)
                    && (raycaster == null || raycaster.enabled == oldRaycaster)
                    && (eventSystem == null || eventSystem.currentSelectedGameObject == null);
                proof.restored = proof.stateRestored && proof.savePathRestored && proof.servicesRestored
                    && proof.screenRestored && proof.enabledRestored && proof.inputRestored;
                // Being inside finally, the proof file is written even when the run threw; the
                // exception then carries on after the write.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
                Debug.Log("PORT_FRESH_JOURNEY_RESTORED: " + proof.restored);
            }
            // Reached only when the try block finished; success needs both completion and a full
            // restore.
            FreshJourneyRequire(proof.completed && proof.restored, "host completion/restoration failed");
            Debug.Log("PORT_FRESH_JOURNEY_DIAGNOSTIC_OK: bounded fixture-free native fresh Journey completed.");
        }

        static void FreshJourneyRequire(bool condition, string message)
        {
            // Uses its own prefix so fresh-journey failures stand apart in logs.
            if (!condition) throw new InvalidOperationException("PORT_FRESH_JOURNEY_FAILED: " + message);
        }
    }
}
