/*
 * Runs a scripted check of the pressure-vent encounter event in one coroutine and writes a JSON
 * proof of each result. It saves the app's current game, services, screen and input state. It then
 * checks the hashes of the earned progression source files, copies them and loads the copy into a
 * disabled PortGame. Through real UI events it selects the event and plays two hunts, taking eight
 * frame captures along the way, then saves and reloads. Vent92Step advances the combat core by one
 * reflected tick per rendered frame, and Vent92SubmitAction and Vent92Click send actions through
 * the same controls a player uses. Any failed Vent92Require throws; the finally block still puts
 * every saved value back and writes the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
    /// <summary>
    /// The report is written inside the finally block even when a check throws. After one more
    /// frame it is written again with the destruction result, and only then does the final contract
    /// check run, so a failed run still leaves a proof file behind.
    /// </summary>
    private System.Collections.IEnumerator RunVent92Probe(string directory) {
        string output = Path.GetFullPath(directory);
        Directory.CreateDirectory(output);
        string report = Path.Combine(output, "vent92-proof.json");
        // An existing proof is never replaced; a second run against the same directory fails
        // before any state is touched.
        Vent92Require(!File.Exists(report), "proof overwrite refused");
        Vent92Proof p = new Vent92Proof { width = Screen.width, height = Screen.height };
        // Real time since startup, so the recorded wallSeconds is not affected by Time.timeScale.
        float start = Time.realtimeSinceStartup;

        // Everything read from here down to the access dictionary is what the finally block
        // restores and then compares by reference or value to set the restoration flags.
        PortGame original = game;
        PortState oldState = original.State;
        string oldPath = original.SavePathOverride;
        string oldScreen = currentScreen;
        PortLegacyJourney oldLegacy = legacyJourney;
        PortFieldJournal oldJournal = fieldJournal;
        PortExcavation oldDig = excavation;
        PortFieldTrail oldTrail = fieldTrail;
        bool oldCore = original.enabled, oldApp = enabled, oldGuard = isolatedPolicyInput,
            oldDesktop = desktopInput != null && desktopInput.enabled;
        EventSystem es = EventSystem.current;
        StandaloneInputModule module = es != null
            ? es.GetComponent<StandaloneInputModule>() : null;
        GraphicRaycaster ray = canvas.GetComponent<GraphicRaycaster>();
        bool oldEs = es != null && es.enabled, oldModule = module != null && module.enabled,
            oldRay = ray != null && ray.enabled, oldNavigation = es != null && es.sendNavigationEvents;
        GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
        PortState oldAccessProfile = accessProfile81;
        float oldAccessRefresh = nextAccessRefresh81;
        // A copy is taken because previousAccess81 itself is cleared and refilled in place during
        // restore.
        var oldAccess = new Dictionary<PortJourneyFeature, bool>(previousAccess81);

        // These are declared outside the try so the finally block can dispose only what was
        // actually created; a null means that step was never reached.
        GameObject holder = null; PortGame fixture = null;
        PortLegacyJourney legacy = null; PortFieldJournal journal = null; PortFieldTrail trail = null;
        PortQaFrameCapture batch = null;
        // Save failures are seen only as notices with this exact prefix, and completion requires
        // their count to stay at zero.
        Action<string> notices = m => {
            if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
        };
        // CombatTick is non-public, so it is looked up by reflection; the baseline check rejects a
        // null result before it is ever invoked.
        MethodInfo tick = typeof(PortGame).GetMethod("CombatTick", BindingFlags.Instance | BindingFlags.NonPublic);
        try {
            // The probe starts only from an idle Welcome screen with no overlay, no selection and
            // normal time scale, so the screen restored later is known.
            Vent92Require(oldScreen == "welcome" && overlay == null && oldSelection == null &&
                es != null && ray != null && onboardingLease81 == null && tick != null &&
                Mathf.Approximately(Time.timeScale, 1f), "clean Welcome baseline");
            // The original core and this component are disabled so that only this coroutine
            // advances the game. The event system stays on while the raycaster is switched off, so
            // no live pointer reaches the UI; Vent92Click turns the raycaster on only for its own
            // synthetic click.
            original.enabled = false; enabled = false; isolatedPolicyInput = true;
            if (desktopInput != null) desktopInput.enabled = false;
            if (module != null) module.enabled = false;
            es.enabled = true; ray.enabled = false;
            p.inputIsolated = !enabled && !original.enabled && isolatedPolicyInput &&
                es.enabled && !ray.enabled && (module == null || !module.enabled) &&
                (desktopInput == null || !desktopInput.enabled);
            Vent92Require(p.inputIsolated, "single-owner/input isolation");
            // Waits one frame so the disabled components and canvas settle before the layout is
            // measured.
            yield return null;
            Canvas.ForceUpdateCanvases();
            // The logical canvas must be within one unit of 1600 by 900, and the physical screen
            // must be exactly 1600 by 900 or 1280 by 720.
            p.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f &&
                Mathf.Abs(Height - 900f) < 1f && ((p.width == 1600 && p.height == 900) ||
                (p.width == 1280 && p.height == 720));
            Vent92Require(p.referenceLayoutReady, "reference900p/720p canvas");

            string[] args = Environment.GetCommandLineArgs();
            // The source directory is the argument right after the flag; if the flag is missing or
            // is the last argument, the check fails.
            int argument = Array.IndexOf(args, "-portProgressionSource");
            Vent92Require(argument >= 0 && argument + 1 < args.Length, "earned74 source argument");
            p.sourceDirectory = Path.GetFullPath(args[argument + 1]);
            p.copiedProfile = Path.Combine(output, "vent92-earned.profile.json");
            // Each named source must exist and match its expected hash, and each match is stored
            // as a receipt that the finally block hashes again.
            for (int i = 0; i < Apex74Names.Length; i++) {
                string source = Path.Combine(p.sourceDirectory, Apex74Names[i]);
                Vent92Require(File.Exists(source) && ProgressionSha256(source) == Apex74Hashes[i],
                    "earned source hash " + Apex74Names[i]);
                p.sources.Add(new ApexSourceReceipt { name = Apex74Names[i], sha256 = Apex74Hashes[i] });
            }
            // The first two sources are read as reports, not copied, and they must show a
            // completed, reloaded and unchanged progression with the exact final stage mask.
            PortProgressionJourneyProbe.Report earned = JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(
                File.ReadAllText(Path.Combine(p.sourceDirectory, Apex74Names[0])));
            ProgressionJourneyHostProof evidence = JsonUtility.FromJson<ProgressionJourneyHostProof>(
                File.ReadAllText(Path.Combine(p.sourceDirectory, Apex74Names[1])));
            Vent92Require(earned.completed && earned.reloadMatched && earned.finalStageMask == 33554431 &&
                evidence.completed && evidence.restored && evidence.sourceUnchanged, "earned74 progression evidence");
            // Entries from index 2 onward form the profile family. Each target is copiedProfile
            // plus the part of that entry's name beyond the length of entry 2's name, so entry 2
            // maps to copiedProfile itself. Copy refuses to overwrite, and each copy must hash the
            // same as its source.
            for (int i = 2; i < Apex74Names.Length; i++) {
                string target = p.copiedProfile + Apex74Names[i].Substring(Apex74Names[2].Length);
                File.Copy(Path.Combine(p.sourceDirectory, Apex74Names[i]), target, false);
                Vent92Require(ProgressionSha256(target) == Apex74Hashes[i], "byte-identical family copy");
            }
            p.copyMatched = true;

            // The fixture host is a new object whose PortGame is disabled, so it is advanced only
            // by Vent92Step. Its save path points at the copy, so the source files are never
            // written.
            holder = new GameObject("Isolated earned vent92 native QA");
            fixture = holder.AddComponent<PortGame>();
            fixture.enabled = false;
            fixture.SavePathOverride = p.copiedProfile;
            fixture.Notice += notices;
            Vent92Require(fixture.StartJourney(), "native earned Journey load");
            // The app's game and service fields are pointed at fixture-bound instances so that
            // screens and actions act on the copy; the finally block swaps the saved ones back.
            game = fixture;
            legacyJourney = legacy = new PortLegacyJourney(fixture);
            fixture.LegacyJourney = legacy;
            fieldJournal = journal = new PortFieldJournal(fixture);
            excavation = new PortExcavation(fixture);
            fieldTrail = trail = new PortFieldTrail(fixture, excavation);
            legacy.Load(); journal.Load(); excavation.Load(); trail.Load();
            // The loaded state must match the earned final state, with exactly 25 completed stages
            // in the legacy journey.
            p.earnedBaselineMatched = ProgressionSourceMatches(fixture.State, earned.final) &&
                legacy.CompletedStages == 25;
            Vent92Require(p.earnedBaselineMatched, "earned family baseline");

            fixture.OriginalCanvasWidth = 1104f; fixture.OriginalCanvasHeight = 656f;
            // Mode, expedition, biome and stage 10 are all selected through native calls, and each
            // must return true before the selector is shown.
            Vent92Require(legacy.SelectMode("standard") && fixture.SetExpedition("standard") &&
                fixture.SetBiome("emberCoast") && fixture.SelectStage(10),
                "native Glutkueste/standard/Stage10");
            ShowScreen("skillTree"); ShowEncounterEvents81();
            // Waits a fixed 0.35 seconds of real time and then for end of frame, so the overlay is
            // laid out before the first capture.
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            // Exactly eight captures are taken below: selector, ready, small window, small
            // protected and spent in the first hunt, full window and full protected in the second,
            // then the returned hub. This matches the later check of eight requested and written
            // frames.
            batch = new PortQaFrameCapture(output, 8, 30f);
            // Calling MoveNext by hand and yielding each Current runs the nested coroutine inside
            // this one, frame for frame, without StartCoroutine.
            for (IEnumerator step = Vent92Capture(output, "92-00-selector.png", p, batch); step.MoveNext();) yield return step.Current;
            // If no button has this name, FirstOrDefault gives null and Vent92Click's own check
            // fails.
            Vent92Click(overlay.GetComponentsInChildren<Button>(false)
                .FirstOrDefault(b => b.name == "Enable pressure vent92"), es, ray, p);
            p.selectedByUi = fixture.SelectedEncounterEventId == "pressureVent";
            Vent92Require(p.selectedByUi, "native saved selector");
            CloseModal();

            // The token and revision from the first hunt's spent vent are kept, so the second hunt
            // can prove that a stale pair is rejected.
            long previousToken = 0; int previousRevision = 0;
            // Attempt 0 starts by pointer, releases by Submit after at least 1.05 seconds of
            // charge, and takes five captures. Attempt 1 uses the desktop action for both steps
            // with at least 1.95 seconds of charge and takes two captures.
            for (int attempt = 0; attempt < 2; attempt++) {
                Vent92Require(fixture.StartCombat(), "native hunt start");
                // If the hunt opens with a buff choice, the first offered buff is taken so combat
                // can begin.
                if (fixture.State.pendingCombatChoice) Vent92Require(
                    fixture.ChooseCombatBuff(fixture.BuffChoiceIds[0]), "native offered buff");
                Vent92Require(fixture.State.inCombat, "actual combat");
                ShowScreen("combat");
                // One 25-second real-time deadline covers the approach, the charge and the
                // protection waits of this attempt.
                float deadline = Time.realtimeSinceStartup + 25f;
                while (fixture.PressureVent.Phase != PortPressureVentPhase.Ready ||
                    !fixture.PressureVent.InRange) {
                    Vent92Require(Time.realtimeSinceStartup < deadline, "reach native ready vent without fixtures");
                    Vector2 approach = fixture.PressureVent.Center -
                        new Vector2(fixture.State.player.x, fixture.State.player.y);
                    // A squared distance above 16 means the hero is more than 4 units from the
                    // vent center. Movement is started or updated toward it; once inside that
                    // distance it stops, and the loop still runs until the vent reports Ready and
                    // in range.
                    if (approach.sqrMagnitude > 16f) {
                        if (fixture.KeyboardMoving) fixture.UpdateKeyboardMove(approach);
                        else fixture.BeginKeyboardMove(approach);
                    } else fixture.EndKeyboardMove();
                    for (IEnumerator step = Vent92Step(fixture, legacy, journal, trail, tick, p); step.MoveNext();) yield return step.Current;
                }
                fixture.EndKeyboardMove(); Refresh(); yield return new WaitForEndOfFrame();
                // On the second hunt, the first hunt's token and revision must be refused.
                if (attempt == 1) p.staleRejected = !fixture.TryPressureVentAction(previousToken, previousRevision);
                if (attempt == 0) for (IEnumerator step = Vent92Capture(output, "92-01-ready.png", p, batch); step.MoveNext();) yield return step.Current;
                // The first action must leave the vent pending with a higher revision;
                // Vent92SubmitAction checks this and appends the action record.
                Vent92SubmitAction(attempt == 0 ? "pointer" : "desktop", es, ray, p);
                PortPressureVentSnapshot accepted = fixture.PressureVent;
                Vent92Require(accepted.Pending, "accepted first action pending");
                // A second action with the same token and revision, before the core consumes the
                // pending one, must be refused. The result is stored on the record just appended.
                bool duplicate = !fixture.TryPressureVentAction(accepted.RunToken, accepted.Revision);
                Vent92Require(duplicate, "double action rejected before Core consume");
                p.actions[p.actions.Count - 1].duplicateRejected = duplicate;
                // One core tick consumes the pending action, and the phase must then be Charging.
                for (IEnumerator step = Vent92Step(fixture, legacy, journal, trail, tick, p); step.MoveNext();) yield return step.Current;
                Vent92Require(fixture.PressureVent.Phase == PortPressureVentPhase.Charging, "native charging phase");
                float threshold = attempt == 0 ? 1.05f : 1.95f;
                while (fixture.PressureVent.ChargeSeconds < threshold) {
                    Vent92Require(Time.realtimeSinceStartup < deadline, "real charge timing");
                    for (IEnumerator step = Vent92Step(fixture, legacy, journal, trail, tick, p); step.MoveNext();) yield return step.Current;
                }
                for (IEnumerator step = Vent92Capture(output, attempt == 0 ? "92-02-small-window.png" : "92-05-full-window.png", p, batch); step.MoveNext();) yield return step.Current;
                // The second action releases the charge; after one tick the phase must be
                // Protected.
                Vent92SubmitAction(attempt == 0 ? "submit" : "desktop", es, ray, p);
                for (IEnumerator step = Vent92Step(fixture, legacy, journal, trail, tick, p); step.MoveNext();) yield return step.Current;
                PortPressureVentSnapshot protectedState = fixture.PressureVent;
                Vent92Require(protectedState.Phase == PortPressureVentPhase.Protected,
                    "native protected phase");
                if (attempt == 0) { p.earlyProtected = true; p.earlySeconds = protectedState.Seconds; }
                else { p.fullProtected = true; p.fullSeconds = protectedState.Seconds; }
                for (IEnumerator step = Vent92Capture(output, attempt == 0 ? "92-03-small-protected.png" : "92-06-full-protected.png", p, batch); step.MoveNext();) yield return step.Current;
                // Protection runs down only through the reflected core ticks, so this loop ends
                // when core time, not real time, reaches Spent.
                while (fixture.PressureVent.Phase != PortPressureVentPhase.Spent) {
                    Vent92Require(Time.realtimeSinceStartup < deadline, "protection expires in Core time");
                    for (IEnumerator step = Vent92Step(fixture, legacy, journal, trail, tick, p); step.MoveNext();) yield return step.Current;
                }
                p.spent = true;
                if (attempt == 0) for (IEnumerator step = Vent92Capture(output, "92-04-spent.png", p, batch); step.MoveNext();) yield return step.Current;
                // A spent vent must refuse even its current token and revision, so the event can
                // be used once per hunt.
                previousToken = fixture.PressureVent.RunToken; previousRevision = fixture.PressureVent.Revision;
                Vent92Require(!fixture.TryPressureVentAction(previousToken, previousRevision), "spent remains once-per-hunt");
                Vent92Require(fixture.ExitCombat(), "native hunt exit");
                // Leaving the hunt must return the vent to Inactive.
                p.exitCleared = fixture.PressureVent.Phase == PortPressureVentPhase.Inactive;
                Vent92Require(p.exitCleared, "exit removes private protection");
                ShowScreen("skillTree");
            }
            for (IEnumerator step = Vent92Capture(output, "92-07-returned-hub.png", p, batch); step.MoveNext();) yield return step.Current;
            // Flush drains the pending asynchronous captures; success requires eight requested and
            // eight written.
            yield return batch.Flush();
            p.asyncRequested = batch.Requested; p.asyncWritten = batch.Written; p.captureError = batch.Error;
            Vent92Require(batch.Succeeded && p.asyncRequested == 8 && p.asyncWritten == 8, "eight real frames drained");

            // The journal is saved before the checkpoint, and the reload then rebuilds the state
            // that all four services load from.
            journal.Save();
            p.checkpointSaved = fixture.TrySave();
            Vent92Require(p.checkpointSaved, "native final checkpoint");
            Vent92Require(fixture.StartJourney(), "native reload");
            legacy.Load(); journal.Load(); excavation.Load(); trail.Load();
            // After reload the saved event choice must still be selected and stage 10 completed,
            // but no vent phase may survive.
            p.reloadMatched = fixture.SelectedEncounterEventId == "pressureVent" &&
                fixture.PressureVent.Phase == PortPressureVentPhase.Inactive &&
                legacy.HasCompletedStage(10);
            Vent92Require(p.reloadMatched, "saved choice but no private phase reload");
            p.wallSeconds = Time.realtimeSinceStartup - start;
            // Completion needs every flag set during the run and zero save failures; restoration
            // and source checks are applied separately at the end.
            p.completed = p.inputIsolated && p.referenceLayoutReady && p.copyMatched &&
                p.earnedBaselineMatched && p.selectedByUi && p.earlyProtected &&
                p.fullProtected && p.spent && p.exitCleared && p.staleRejected &&
                p.saveFailures == 0;
        } finally {
            // Capture counts are taken before Dispose; an error read afterwards replaces the
            // stored one only when it is non-empty.
            if (batch != null) {
                p.asyncRequested = batch.Requested; p.asyncWritten = batch.Written;
                batch.Dispose();
                if (!string.IsNullOrEmpty(batch.Error)) p.captureError = batch.Error;
            }
            // Unsubscribing here stops notice counting, and ending movement keeps a held direction
            // from carrying over.
            if (fixture != null) { fixture.Notice -= notices; fixture.EndKeyboardMove(); }
            trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
            game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal;
            excavation = oldDig; fieldTrail = oldTrail;
            accessProfile81 = oldAccessProfile; nextAccessRefresh81 = oldAccessRefresh;
            // The dictionary is refilled in place rather than replaced, so the field keeps the
            // same instance with its old entries.
            previousAccess81.Clear();
            foreach (KeyValuePair<PortJourneyFeature, bool> old in oldAccess)
                previousAccess81[old.Key] = old.Value;
            // The modal is closed before the saved screen is shown, so the screen check can
            // require no overlay.
            CloseModal(); ShowScreen(oldScreen);
            original.enabled = oldCore; enabled = oldApp; isolatedPolicyInput = oldGuard;
            if (desktopInput != null) desktopInput.enabled = oldDesktop;
            if (module != null) module.enabled = oldModule;
            if (ray != null) ray.enabled = oldRay;
            if (es != null) {
                es.enabled = oldEs; es.sendNavigationEvents = oldNavigation;
                // The saved selection was required to be null at baseline, so this clears any
                // selection made by the synthetic clicks.
                es.SetSelectedGameObject(oldSelection);
            }
            // Destroy takes effect at end of frame; the frame yielded after the finally block lets
            // it complete before the check.
            if (holder != null) UnityEngine.Object.Destroy(holder);
            // Reference equality proves that the original game object and its state instance are
            // back, not just equal copies.
            p.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
            p.savePathRestored = original.SavePathOverride == oldPath;
            p.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) &&
                ReferenceEquals(original.LegacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) &&
                ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
            p.screenRestored = currentScreen == oldScreen && overlay == null;
            p.enabledRestored = enabled == oldApp && original.enabled == oldCore;
            p.inputRestored = isolatedPolicyInput == oldGuard &&
                (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                (module == null || module.enabled == oldModule) &&
                (ray == null || ray.enabled == oldRay) &&
                (es == null || (es.enabled == oldEs && es.sendNavigationEvents == oldNavigation &&
                    es.currentSelectedGameObject == oldSelection));
            // Every source is hashed again. This needs seven receipts, so a run that failed before
            // all hashes were recorded reports the sources as unconfirmed.
            p.sourceUnchanged = p.sources.Count == 7 && p.sources.All(
                s => ProgressionSha256(Path.Combine(p.sourceDirectory, s.name)) == s.sha256);
            p.restored = p.stateRestored && p.savePathRestored && p.servicesRestored &&
                p.screenRestored && p.enabledRestored && p.inputRestored;
            // This first write captures the restoration flags even when an exception is still
            // leaving the try.
            File.WriteAllText(report, JsonUtility.ToJson(p, true));
            Debug.Log("PORT_VENT92_RESTORED: " + p.restored);
        }
        yield return null;
        // Unity's overloaded equality reports a destroyed object as null, so this holds once the
        // deferred destroy has run, or if the holder was never created.
        p.objectsDestroyed = holder == null;
        File.WriteAllText(report, JsonUtility.ToJson(p, true));
        // The coroutine fails only after the final report is on disk, so the file always reflects
        // the thrown outcome.
        Vent92Require(p.completed && p.restored && p.objectsDestroyed && p.sourceUnchanged, "complete/restore/source contract");
        Debug.Log("PORT_VENT92_OK: native real-time two-choice event, eight frames; controlled contact regression remains separate.");
    }

    /// <summary>
    /// Advances one rendered frame and exactly one core tick. The delta is clamped: a 0.25-second
    /// hitch feeds 0.1 seconds to the trail and core, while the legacy journey receives the
    /// unclamped unscaled delta. The hero must still be alive and in combat at each step.
    /// </summary>
    private System.Collections.IEnumerator Vent92Step(PortGame fixture,
        PortLegacyJourney legacy, PortFieldJournal journal, PortFieldTrail trail,
        MethodInfo tick, Vent92Proof p) {
        yield return null;
        Vent92Require(fixture.State.inCombat && !fixture.State.isDead,
            "native hero must survive the interaction");
        // lastCoreFrame blocks a second core tick in the same rendered frame, even when two step
        // loops run back to back.
        Vent92Require(p.lastCoreFrame != Time.frameCount, "one Core tick per rendered frame");
        p.lastCoreFrame = Time.frameCount;
        float core = Mathf.Min(Time.deltaTime, 0.1f);
        Vent92Require(core > 0f && !float.IsNaN(core), "bounded actual frame delta");
        legacy.Tick(Time.unscaledDeltaTime); journal.Tick(); trail.Tick(core);
        p.serviceTicks++;
        // Invokes the non-public CombatTick with the clamped delta, because the fixture is
        // disabled and never ticks itself.
        tick.Invoke(fixture, new object[] { core });
        p.coreTicks++; p.coreSeconds += core;
        Refresh(); Vent92NoticeTick();
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Records the vent snapshot and hero facts, then sends the action by desktop shortcut, pointer
    /// click, or Submit for any other method name. An action counts as accepted only if the vent is
    /// pending afterwards with a higher revision, for example revision 3 before and 4 after.
    /// </summary>
    private void Vent92SubmitAction(string method, EventSystem es,
        GraphicRaycaster ray, Vent92Proof p) {
        PortPressureVentSnapshot before = game.PressureVent;
        Vent92Action facts = new Vent92Action {
            method = method, frame = Time.frameCount, token = before.RunToken,
            revision = before.Revision, before = before.Phase.ToString(), charge = before.ChargeSeconds,
            core = game.State.combatTimer, x = game.State.player.x,
            y = game.State.player.y, health = game.State.currentHealth
        };
        if (method == "desktop") { DesktopAction("pressureVent"); p.desktopActions++; }
        else {
            // Only active buttons under the screen root are searched; the button must also be
            // interactable for the pointer and Submit paths.
            Button button = screenRoot.GetComponentsInChildren<Button>(false)
                .FirstOrDefault(x => x.name == "Pressure vent action92");
            Vent92Require(button != null && button.interactable, "actual native vent button");
            if (method == "pointer") Vent92Click(button, es, ray, p);
            else {
                // Execute returns whether a submit handler ran on the button itself, so a missing
                // handler fails the check.
                Vent92Require(ExecuteEvents.Execute<ISubmitHandler>(
                    button.gameObject, new BaseEventData(es), ExecuteEvents.submitHandler),
                    "native Selectable submit");
                p.submits++;
            }
        }
        PortPressureVentSnapshot after = game.PressureVent;
        facts.after = after.Phase.ToString(); facts.pending = after.Pending;
        facts.accepted = after.Pending && after.Revision > before.Revision;
        p.actions.Add(facts);
        Vent92Require(facts.accepted, "shared action handler accepts current native snapshot");
    }

    /// <summary>
    /// Sends a synthetic left click at the button's center. The raycaster is enabled only for this
    /// call and restored in finally, even if the check throws. The first raycast hit's click
    /// handler, resolved up its hierarchy, must be the intended button, so a covering element fails
    /// the click.
    /// </summary>
    private static void Vent92Click(Button button, EventSystem es, GraphicRaycaster ray, Vent92Proof p) {
        Vent92Require(button != null && button.interactable, "interactable native pointer control");
        bool state = ray.enabled;
        try {
            ray.enabled = true; Canvas.ForceUpdateCanvases();
            GameObject target = button.gameObject;
            RectTransform rect = (RectTransform)button.transform;
            PointerEventData data = new PointerEventData(es) {
                button = PointerEventData.InputButton.Left,
                position = RectTransformUtility.WorldToScreenPoint(null,
                    rect.TransformPoint(rect.rect.center))
            };
            List<RaycastResult> hits = new List<RaycastResult>();
            es.RaycastAll(data, hits);
            // The receipt records the frame, target, point, hit count and first hit's path, and it
            // is logged and stored whether or not the check below passes.
            string receipt = "frame=" + Time.frameCount + " target=" + target.name +
                " point=" + data.position + " hits=" + hits.Count + " first=" +
                (hits.Count == 0 ? "<none>" : Onboarding81Hierarchy(hits[0].gameObject));
            p.pointerReceipts.Add(receipt);
            Debug.Log("PORT_VENT92_POINTER: " + receipt);
            Vent92Require(hits.Count > 0 && ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data,
                ExecuteEvents.pointerClickHandler) == target, "actual first raycast reaches intended control; " + receipt);
            p.raycasts++;
        } finally { ray.enabled = state; }
    }

    /// <summary>
    /// Refreshes the UI, waits for end of frame, then checks layout limits and queues one
    /// asynchronous capture together with the vent and combat facts of that frame.
    /// </summary>
    private System.Collections.IEnumerator Vent92Capture(string output, string file,
        Vent92Proof p, PortQaFrameCapture batch) {
        Refresh(); Vent92NoticeTick();
        Canvas.ForceUpdateCanvases();
        yield return new WaitForEndOfFrame();
        PortPressureVentSnapshot snap = game.PressureVent;
        Button button = screenRoot.GetComponentsInChildren<Button>(false)
            .FirstOrDefault(x => x.name == "Pressure vent action92");
        // With no combat view the draw commands count as zero; the peak so far must stay at or
        // below 18.
        int commands = combatView == null ? 0 : combatView.PressureVentDrawCommands92;
        p.peakCommands = Mathf.Max(p.peakCommands, combatView == null ? 0 :
            combatView.PeakPressureVentDrawCommands92);
        Vent92Require(p.peakCommands <= 18, "bounded vent draw commands");
        if (button != null) {
            Rect bounds = Onboarding81Rect((RectTransform)button.transform);
            // hudInside is combined with &=, so once the action button leaves the screen, with a
            // half-unit margin, it stays false.
            p.hudInside &= bounds.xMin >= 0f && bounds.xMax <= Screen.width + 0.5f &&
                bounds.yMin >= 0f && bounds.yMax <= Screen.height + 0.5f;
            Vent92Require(p.hudInside, "vent action inside native screen");
        }
        // On the skill tree each named card present must fit its label on one line, meaning its
        // preferred width is within its rect plus half a unit; this result also stays false once a
        // label fails.
        if (currentScreen == "skillTree") {
            string[] names = { "Excavation", "Field trials" };
            foreach (string name in names) {
                Button card = screenRoot.GetComponentsInChildren<Button>(false)
                    .FirstOrDefault(x => x.name == name);
                if (card != null) {
                    Text label = card.GetComponentInChildren<Text>();
                    p.labelsSingleLine &= label != null &&
                        label.preferredWidth <= label.rectTransform.rect.width + 0.5f;
                }
            }
        }
        Vent92Require(p.labelsSingleLine, "short field captions fit one line");
        Vent92Frame item = new Vent92Frame { file = file, phase = snap.Phase.ToString(),
            button = button == null ? "<none>" : button.GetComponentInChildren<Text>().text,
            frame = Time.frameCount, stage = game.State.currentStageLevel,
            enemies = game.State.enemies.Count(e => e.health > 0f), commands = commands,
            core = game.State.combatTimer, health = game.State.currentHealth,
            maxHealth = game.State.maxHealth, x = game.State.player.x,
            y = game.State.player.y, seconds = snap.Seconds, charge = snap.ChargeSeconds,
            inRange = snap.InRange, canInteract = snap.CanInteract };
        // The capture is queued only after all checks pass; a failed queue reports the batch's
        // error in the message.
        Vent92Require(batch.Capture(Path.Combine(output, file)), "actual async capture " + batch.Error);
        p.captures.Add(item);
    }

    /// <summary>
    /// Every check throws with a shared prefix; inside a coroutine this stops iteration and runs
    /// the pending finally blocks.
    /// </summary>
    private static void Vent92Require(bool yes, string why) {
        if (!yes) throw new InvalidOperationException("PORT_VENT92_FAILED: " + why);
    }

    /// <summary>
    /// Keeps an active notice positioned and hides it once unscaled time passes its expiry, so
    /// notices are handled while this component's own updates are off.
    /// </summary>
    private void Vent92NoticeTick() {
        if (notice != null) { PositionNotice(); if (Time.unscaledTime > noticeExpiry) SetNoticeActive(false); }
    }
}
}
