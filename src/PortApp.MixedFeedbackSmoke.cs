/*
 * Runs a scripted, self-checking combat encounter on an isolated copy of the game and writes the
 * results as a JSON proof file. RunMixedFeedbackSmoke is a coroutine that snapshots the live game,
 * services, screen and input flags, swaps in a throwaway PortGame fixture, and runs about twelve
 * seconds of real combat with scheduled skill casts and frame captures. After that it poses a
 * frozen armor scene. Every check goes through MixedRequire, which throws, so the finally block
 * always restores the snapshot and writes the proof, even on early failure. MixedCapture records
 * one frame's metrics per capture, and MixedRestoreArmor undoes and verifies the armor edits.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        System.Collections.IEnumerator RunMixedFeedbackSmoke(string directory)
        {
            // NormalCap is the exact enemy count the fixture must hold throughout; SampleTarget is
            // how many frame-time samples the percentile maths below indexes into.
            const int NormalCap = 24, SampleTarget = 120;
            var proofPath = Path.Combine(directory, "mixed-feedback-proof.json");
            // Each output directory holds at most one run's proof; a second run into the same
            // directory fails before touching any game state.
            if (File.Exists(proofPath)) throw new IOException("Refusing to overwrite mixed feedback proof.");
            var proof = new MixedFeedbackProof { width = Screen.width, height = Screen.height };
            // Every value captured here is written back in the finally block and compared
            // afterwards to set the proof's restored flags, so anything swapped or disabled below
            // must also be snapshotted here.
            var original = game; var oldState = original.State; var oldPath = original.SavePathOverride;
            var oldScreen = currentScreen; var oldLegacy = legacyJourney; var oldJournal = fieldJournal;
            var oldDig = excavation; var oldTrail = fieldTrail; var oldEnabled = original.enabled;
            var oldGuard = isolatedPolicyInput;
            var oldDesktop = desktopInput != null && desktopInput.enabled;
            var es = EventSystem.current; var oldEvent = es != null && es.enabled;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            var oldModule = module != null && module.enabled;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            var oldRaycaster = raycaster != null && raycaster.enabled;

            // Declared outside the try so the finally block can tell how far setup got; each is
            // null until its step succeeds.
            GameObject holder = null; PortGame fixture = null; PortLegacyJourney legacy = null;
            PortFieldJournal journal = null; PortFieldTrail trail = null;
            PortQaFrameCapture batch = null, armorBatch = null;
            Action<string> notices = null; Action<string> events = null;
            List<MixedEnemyPose> armorPoses = null;
            var end = new WaitForEndOfFrame();
            // Always restore and save diagnostics, including early failures.
            try
            {
                // Require a genuinely clean Welcome caller.
                MixedRequire(Time.timeScale == 1f && oldScreen == "welcome" && overlay == null && oldSelection == null, "clean Welcome and timeScale1");
                // Disable the entire production path and every physical input source
                // before isolation.
                original.enabled = false; isolatedPolicyInput = true;
                if (desktopInput != null) desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                if (es != null) es.enabled = false;
                if (raycaster != null) raycaster.enabled = false;
                // Recomputed from the actual component flags rather than assumed from the
                // assignments above, so a component that refused to disable fails the run here.
                proof.inputIsolated = isolatedPolicyInput && (desktopInput == null || !desktopInput.enabled)
                    && (module == null || !module.enabled) && (es == null || !es.enabled)
                    && (raycaster == null || !raycaster.enabled);
                MixedRequire(proof.inputIsolated, "physical input isolation");

                // The fixture lives on its own GameObject so that destroying the holder in the
                // finally block removes it completely.
                holder = new GameObject("Isolated dynamic mixed feedback QA");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false; fixture.OriginalCanvasWidth = 1104; fixture.OriginalCanvasHeight = 656;
                // A fresh GUID-named save path keeps the fixture's saves apart from the original
                // game's save path, which the proof later checks is unchanged.
                fixture.SavePathOverride = Path.Combine(directory, "mixed-feedback-" + Guid.NewGuid().ToString("N") + ".json");
                notices = message =>
                {
                    // Any notice with the ordinal prefix "Save failed: " counts as a save failure;
                    // the run requires the count to still be zero at the end.
                    if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures++;
                };
                fixture.Notice += notices;
                MixedRequire(fixture.StartJourney(), "fresh isolated Journey fixture");
                // The fixture services are built in dependency order: legacy journey first and
                // attached to the fixture, then journal and excavation, then the trail, which
                // takes the excavation. Assigning them to this app's fields makes the real screens
                // and renderer read the fixture instead of the original.
                legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy; legacy.Load();
                game = fixture; legacyJourney = legacy;
                journal = fieldJournal = new PortFieldJournal(fixture); journal.Load();
                excavation = new PortExcavation(fixture); excavation.Load();
                fieldTrail = trail = new PortFieldTrail(fixture, excavation); trail.Load();
                var state = fixture.State;
                // Max health 10000 keeps the hero alive through twelve seconds among 24 enemies;
                // playerHpLost is measured against this same 10000.
                state.currentStageLevel = 4; state.maxHealth = 10000;
                foreach (var skill in PortCatalog.Skills)
                {
                    state.unlockedSkills.Add(new PortLevel(skill.id, 1));
                    state.skillLevels.Add(new PortLevel(skill.id, 1));
                }
                state.currentClass = "warrior";
                state.classSkills.Add(new PortLevel("warriorwhirlwind", 1));
                state.unlockedSkills.Add(new PortLevel("warriorwhirlwind", 1));
                // The class skill is added before combat starts so the hunt begins with the
                // warrior loadout in place.
                MixedRequire(fixture.SetBiome("amberSavanna") && fixture.StartCombat() && state.inCombat, "native standard hunt fixture start");
                // SpawnEnemy is non-public, so it is reached by reflection; the null-forgiving
                // operator makes a missing method surface as an exception on Invoke.
                var spawn = typeof(PortGame).GetMethod("SpawnEnemy", BindingFlags.Instance | BindingFlags.NonPublic)!;
                var tracked = new List<PortEnemy>(24); var origins = new Vector2[24]; string[] names = { "zombie", "soldier", "tank", "chaser" };
                for (var i = 0; i < 24; i++)
                {
                    // The names cycle through i % 4, giving six of each of the four enemy types.
                    spawn.Invoke(fixture, new object[] { names[i % 4] });
                    // This takes the last list element as the new spawn, so it relies on
                    // SpawnEnemy appending to state.enemies.
                    var e = state.enemies[state.enemies.Count - 1];
                    // Enemies are spread evenly on a circle of rings: for example i = 5 gives
                    // angle 5π/12 and distance 110 + 2·40 = 190, while i = 0 is then moved to 35
                    // units right of the hero so one enemy starts in contact range.
                    var angle = i * Mathf.PI * 2f / 24f; var distance = 110 + (i % 3) * 40;
                    e.x = state.player.x + Mathf.Cos(angle) * distance; e.y = state.player.y + Mathf.Sin(angle) * distance;
                    if (i == 0) { e.x = state.player.x + 35; e.y = state.player.y; }
                    // Keep the fixtures deterministic by retaining the native
                    // movement/contact code while placing the aim at the hero.
                    e.targetX = state.player.x; e.targetY = state.player.y; e.health = e.maxHealth = 3000;
                    // origins keeps each spawn point so that, after the exercise, an enemy counts
                    // as AI-moved if it ended more than one unit away.
                    tracked.Add(e); origins[i] = new Vector2(e.x, e.y);
                }
                proof.startPopulation = state.enemies.Count;
                MixedRequire(proof.startPopulation == NormalCap, "24 bounded native-spawned fixtures");
                // One plain frame lets the combat screen build its view, and the end-of-frame wait
                // makes sure it has rendered before combatView is read.
                ShowScreen("combat"); yield return null; yield return end;
                var view = combatView; MixedRequire(view != null, "actual combat renderer");
                // Skill effects are cleared and the current cast count kept as a baseline, so
                // cueCount later counts only this run's cues.
                view.SetupSkillObserver(fixture); view.ClearSkillVfx(); var initialCues = view.SkillVfxCastCount;
                events = message =>
                {
                    // Casts and hits are counted by event name; each cast step below compares
                    // acceptedCasts before and after to prove exactly one accepted cast.
                    if (message == "ChronicleSkill") proof.acceptedCasts++; if (message == "Hit") proof.hitEvents++;
                };
                proof.cueBaseline = initialCues;
                fixture.CombatEvent += events;
                // The 12 matches the twelve captures requested from this batch: layout-before,
                // start, six cast contact/recovery shots, three live-encounter shots and
                // layout-after.
                batch = new PortQaFrameCapture(directory, 12, 30f);
                MixedValidateDock(proof, "before", es, raycaster, false);
                yield return end;
                MixedCapture(proof, batch, directory, "mixed-00-layout-before.png", 0, 0);
                // Hold a real movement command through native input.
                MixedRequire(fixture.BeginKeyboardMove(Vector2.right), "native held movement accepted");
                // heroBefore is updated every frame so heroDistance adds up the path walked, not
                // just the net displacement.
                var heroBefore = new Vector2(state.player.x, state.player.y);
                var coreBefore = state.combatTimer;
                // All timing in the loop is wall-clock time from this point, so the cast and
                // capture schedule does not depend on simulation time scaling.
                var started = Time.realtimeSinceStartupAsDouble;
                // Keep only this fixture enabled during the 12-second exercise.
                fixture.enabled = true;
                var samples = new List<float>(SampleTarget); var wallGaps = new List<float>(SampleTarget);
                double previousFrameWall = started;
                var metricFrames = 0; var mixedShot = 0; var nextCast = 0; var baseline = false;
                MixedCast pending = null;
                var castIds = new[] { "focusShot", "chainLightning", "shockwave" };
                var castAt = new[] { 0.6f, 1.8f, 3.0f };
                var mixedAt = new[] { 4.2f, 6.0f, 8.5f };
                // The twelve-second wall limit is only a ceiling; the loop normally leaves early
                // through the break at the bottom once all samples and captures exist.
                while ((Time.realtimeSinceStartupAsDouble - started) < 12)
                {
                    yield return end;
                    var wall = Time.realtimeSinceStartupAsDouble; var t = (float)(wall - started);
                    var frameGapMs = (float)(wall - previousFrameWall) * 1000f; previousFrameWall = wall;
                    MixedRequire(state.inCombat && !state.isDead, "fixture combat remains live");
                    proof.observedFrames++; proof.minPopulation = Mathf.Min(proof.minPopulation, state.enemies.Count);
                    proof.maxPopulation = Mathf.Max(proof.maxPopulation, state.enemies.Count);
                    // Simulation dt is capped at 0.1 s here only for the min/max record, so a long
                    // stall shows as 100 ms.
                    var dt = Mathf.Min(Time.deltaTime, .1f); proof.minCoreDt = Mathf.Min(proof.minCoreDt, dt); proof.maxCoreDt = Mathf.Max(proof.maxCoreDt, dt);
                    proof.heroDistance += Vector2.Distance(heroBefore, new Vector2(state.player.x, state.player.y)); heroBefore = new Vector2(state.player.x, state.player.y);
                    // A frame counts as a warning frame when any enemy has a non-empty variant and
                    // behaviorPhase 1; the final check needs at least one such frame.
                    var warnings = 0; foreach (var entity in state.enemies) if (!string.IsNullOrEmpty(entity.variant) && entity.behaviorPhase == 1) warnings++;
                    if (warnings > 0) proof.warningFrames++;
                    proof.peakCommands = Mathf.Max(proof.peakCommands, view.FeedbackSnapshot.DrawnCommands);
                    // Checked on every frame, not just at the end, so a single frame over 24
                    // enemies or 320 drawn commands fails the run.
                    MixedRequire(state.enemies.Count <= NormalCap && view.FeedbackSnapshot.DrawnCommands <= 320, "normal cap and pooled draw budget");
                    // Oscillate the real command before each simulation update; no
                    // synthetic component method or divergent movement code is used.
                    fixture.UpdateKeyboardMove(new Vector2(Mathf.Cos(t * 2), Mathf.Sin(t * 2)));
                    // Sampling starts at 4.3 s, after all three scheduled casts, and skips the
                    // first 30 frames of that window. For example, the 31st frame past 4.3 s gives
                    // sample one, and samples stop at 120.
                    if (t >= 4.3f)
                    {
                        int metricForFrame = metricFrames++;
                        if (metricForFrame >= 30 && samples.Count < SampleTarget)
                        {
                            // unscaledDeltaTime is the actual wall-clock frame step under
                            // VSync. deltaTime may be capped in the fixed simulation, so it
                            // is not a valid render-cadence evidence source.
                            samples.Add(Time.unscaledDeltaTime * 1000f); wallGaps.Add(frameGapMs);
                        }
                    }
                    // The baseline capture is taken once, on the first frame at or after 0.2 s.
                    if (!baseline && t >= .2f) { MixedCapture(proof, batch, directory, "mixed-01-native-start.png", t, warnings); baseline = true; }
                    if (pending != null)
                    {
                        // The contact shot is taken on the first rendered frame after the cast
                        // frame. Its file number comes from the already-incremented nextCast: the
                        // first cast gets 02, the second 04, the third 06.
                        if (!pending.contactCaptured && Time.frameCount > pending.castFrame)
                        { MixedCapture(proof, batch, directory, "mixed-" + (2 + (nextCast - 1) * 2).ToString("00") + "-" + pending.id + "-contact.png", t, warnings, pending); pending.contactCaptured = true; }
                        // The recovery shot waits at least 0.18 s of wall time after the cast so
                        // the cooldown has visibly run down between the two readings.
                        if (pending.contactCaptured && !pending.recoveryCaptured && Time.realtimeSinceStartupAsDouble - pending.firstWall >= .18)
                        {
                            pending.secondWall = Time.realtimeSinceStartupAsDouble;
                            pending.cooldownSecond = fixture.SkillCooldownRemaining(pending.id);
                            pending.cooldownError = Mathf.Abs(pending.cooldownSecond - Mathf.Max(0, pending.cooldownFirst - (float)(pending.secondWall - pending.firstWall)));
                            MixedCapture(proof, batch, directory, "mixed-" + (3 + (nextCast - 1) * 2).ToString("00") + "-" + pending.id + "-recovery.png", t, warnings, pending);
                            pending.recoveryCaptured = true; pending = null;
                        }
                    }
                    // Only one cast is in flight at a time; if the previous cast's recovery shot
                    // is still pending, the next cast waits past its scheduled time.
                    if (pending == null && nextCast < castIds.Length && t >= castAt[nextCast])
                    {
                        // The target is always the first enemy in the list, which at the start is
                        // the one placed 35 units from the hero.
                        var id = castIds[nextCast++]; var target = state.enemies[0];
                        var cast = new MixedCast { id = id, castFrame = Time.frameCount, hpBefore = target.health };
                        var beforeAccepted = proof.acceptedCasts; var beforeCue = view.SkillVfxCastCount;
                        // Focus shot goes through a four-step sequence: arm by UI, miss with a
                        // desktop target at (8, 8), arm again by desktop, then hit with a pointer.
                        // Only the last step may produce a cast, a cue and a cooldown, and each
                        // step is checked the moment it returns.
                        if (id == "focusShot")
                        {
                            MixedUiSkill(es, raycaster, id);
                            proof.uiFocusArmed = state.activeSkill == id && MixedSkillLabel(id) == "ZIEL WÄHLEN" && view.SkillVfxCastCount == beforeCue && proof.acceptedCasts == beforeAccepted;
                            MixedStatus(proof, "ui-arm", id);
                            MixedRequire(proof.uiFocusArmed, "immediate UI arm status without cue");
                            TargetDesktopSkill(new Vector2(8, 8));
                            // A missed target must clear the armed skill, show the ready label and
                            // start no cooldown; otherwise the later pointer hit could be credited
                            // to the wrong step.
                            proof.desktopMissCleared = string.IsNullOrEmpty(state.activeSkill) && MixedSkillLabel(id) == "BEREIT" && fixture.SkillCooldownRemaining(id) == 0 && view.SkillVfxCastCount == beforeCue && proof.acceptedCasts == beforeAccepted;
                            MixedStatus(proof, "desktop-miss", id);
                            MixedRequire(proof.desktopMissCleared, "immediate target miss clears status without cooldown/cue");
                            CastDesktopSkill(id);
                            proof.desktopFocusArmed = state.activeSkill == id && MixedSkillLabel(id) == "ZIEL WÄHLEN" && view.SkillVfxCastCount == beforeCue && proof.acceptedCasts == beforeAccepted;
                            MixedStatus(proof, "desktop-arm", id);
                            MixedRequire(proof.desktopFocusArmed, "immediate desktop arm status without cue");
                            MixedPointerTarget(es, raycaster, new Vector2(target.x, target.y));
                            proof.pointerFocusCooldown = MixedCooldownShown(id);
                            MixedStatus(proof, "pointer-target", id);
                            MixedRequire(proof.pointerFocusCooldown, "immediate accepted pointer cooldown");
                        }
                        else if (id == "chainLightning")
                        {
                            CastDesktopSkill(id);
                            proof.desktopChainCooldown = MixedCooldownShown(id);
                            MixedStatus(proof, "desktop-cast", id);
                            MixedRequire(proof.desktopChainCooldown, "immediate desktop cooldown");
                            // The repeat cast is made while the cooldown is running. It must add
                            // no cast or cue, and the remaining cooldown must stay positive and
                            // not grow beyond its prior value, with 0.001 s of slack.
                            proof.repeatCooldownBefore = fixture.SkillCooldownRemaining(id);
                            var casts = proof.acceptedCasts; var cues = view.SkillVfxCastCount;
                            CastDesktopSkill(id);
                            proof.repeatCooldownAfter = fixture.SkillCooldownRemaining(id);
                            proof.repeatedChainRejected = proof.acceptedCasts == casts && view.SkillVfxCastCount == cues && proof.repeatCooldownAfter > 0 && proof.repeatCooldownAfter <= proof.repeatCooldownBefore + .001f && MixedCooldownShown(id);
                            MixedStatus(proof, "desktop-repeat-rejected", id);
                            MixedRequire(proof.repeatedChainRejected, "repeated desktop cast has no cue or reset");
                        }
                        else
                        {
                            MixedUiSkill(es, raycaster, id);
                            proof.uiShockwaveCooldown = MixedCooldownShown(id);
                            MixedStatus(proof, "ui-cast", id);
                            MixedRequire(proof.uiShockwaveCooldown, "immediate UI cooldown");
                        }
                        // Only focus shot has an arming phase, so the other two skills pass
                        // targetArmedWithoutCue trivially.
                        cast.accepted = proof.acceptedCasts == beforeAccepted + 1; cast.targetArmedWithoutCue = id != "focusShot" || proof.uiFocusArmed && proof.desktopFocusArmed;
                        cast.acceptedDelta = proof.acceptedCasts - beforeAccepted; cast.cueDelta = view.SkillVfxCastCount - beforeCue; cast.hpAfter = target.health;
                        // cooldownFirst and firstWall are read right after the cast, and the
                        // recovery step compares against both.
                        cast.firstWall = Time.realtimeSinceStartupAsDouble; cast.cooldownFirst = fixture.SkillCooldownRemaining(id);
                        MixedRequire(cast.accepted && cast.acceptedDelta == 1 && cast.cueDelta == 1 && cast.targetArmedWithoutCue && cast.cooldownFirst > 0, "one native accepted cast/cue " + id);
                        proof.casts.Add(cast); pending = cast;
                    }
                    // The three live-encounter shots are numbered 08 to 10, after the six cast
                    // shots, and each fires once when its wall time passes.
                    if (mixedShot < 3 && t >= mixedAt[mixedShot]) { MixedCapture(proof, batch, directory, "mixed-" + (8 + mixedShot).ToString("00") + "-live-encounter.png", t, warnings); mixedShot++; }
                    // The 11 is every capture in the loop plus layout-before; the twelfth,
                    // layout-after, is taken after the loop.
                    if (t >= 8.55f && samples.Count == SampleTarget && proof.captures.Count == 11) break;
                }
                proof.wallSeconds = (float)(Time.realtimeSinceStartupAsDouble - started); proof.coreSeconds = state.combatTimer - coreBefore;
                proof.endPopulation = state.enemies.Count;
                for (var i = 0; i < tracked.Count; i++)
                {
                    // Health is floored at zero so overkill damage does not count beyond each
                    // enemy's 3000 starting points.
                    proof.trackedEnemyHpLost += 3000 - Mathf.Max(0, tracked[i].health);
                    if (Vector2.Distance(origins[i], new Vector2(tracked[i].x, tracked[i].y)) > 1) proof.aiMovedEnemies++;
                }
                proof.playerHpLost = 10000 - state.currentHealth; proof.cueCount = view.SkillVfxCastCount - initialCues; proof.actualSamples = samples.Count;
                // The thresholds ask that the simulation actually ran: over one second of combat
                // time across at least 150 frames, over 10 units of hero movement, and at least 4
                // enemies moved by AI.
                proof.coreRan = proof.coreSeconds > 1f && proof.observedFrames >= 150; proof.heroMoved = proof.heroDistance > 10;
                proof.enemyAiMoved = proof.aiMovedEnemies >= 4; proof.hpLossObserved = proof.trackedEnemyHpLost > 0 && proof.playerHpLost > 0 && proof.hitEvents > 0;
                proof.castsMatched = proof.acceptedCasts == 3 && proof.cueCount == 3 && proof.casts.Count == 3;
                proof.cooldownsMatched = proof.casts.Count == 3;
                foreach (var cast in proof.casts) proof.cooldownsMatched &= cast.recoveryCaptured && cast.secondWall > cast.firstWall && cast.cooldownError < .05f;
                proof.commandBudgetHeld = proof.peakCommands <= 320;
                MixedRequire(proof.coreRan && proof.heroMoved && proof.enemyAiMoved && proof.hpLossObserved
                    && proof.castsMatched && proof.cooldownsMatched && proof.commandBudgetHeld && proof.warningFrames > 0
                    && samples.Count == SampleTarget && proof.captures.Count == 11, "dynamic evidence and complete sample/capture plan");
                // With 120 sorted samples, index 60 is the median, index 113 the 114th value (the
                // 95th percentile, since 0.95 × 120 = 114), and index 119 the maximum.
                samples.Sort(); proof.medianMs = samples[SampleTarget / 2]; proof.p95Ms = samples[113]; proof.maxMs = samples[SampleTarget - 1];
                wallGaps.Sort(); proof.wallGapMedianMs = wallGaps[SampleTarget / 2]; proof.wallGapP95Ms = wallGaps[113]; proof.wallGapMaxMs = wallGaps[SampleTarget - 1];
                // The fixture is disabled before the after-layout shot so the simulation stops and
                // the armor poses below are not moved by AI.
                fixture.enabled = false; fixture.EndKeyboardMove();
                MixedValidateDock(proof, "after", es, raycaster, true);
                yield return end; MixedCapture(proof, batch, directory, "mixed-11-layout-after.png", proof.wallSeconds, 0);
                // Flush is yielded so the coroutine waits until all twelve asynchronous writes
                // have finished before the armor scene reuses the renderer.
                yield return batch.Flush(); MixedRequire(batch.Succeeded && batch.Requested == 12 && batch.Written == 12,
                    "dynamic12 asynchronous batch fully drained before armor fixtures");

                // The previous batch is drained. The armor batch below reuses the
                // same renderer, canvas and enemies with the simulation disabled.
                armorBatch = new PortQaFrameCapture(directory, 2, 30f);
                MixedRequire(state.enemies.Count == 24, "frozen armor fixture retains all24 enemies");
                armorPoses = new List<MixedEnemyPose>(24);
                // Positions and variants are snapshotted before any armor edits so
                // MixedRestoreArmor can put every enemy back, both here and in the finally block.
                foreach (var entity in state.enemies) armorPoses.Add(new MixedEnemyPose { enemy = entity, x = entity.x, y = entity.y, variant = entity.variant });
                // The combat timer is read once, before any armor edits, and the same value is
                // passed to both armor evidence calls.
                var frozenCore = state.combatTimer;
                var w = fixture.OriginalCanvasWidth;
                var h = fixture.OriginalCanvasHeight;
                // Eight deterministic ankylosaurs across all four corners and all
                // four edge-midpoints. The other 16 are frozen classic enemies.
                var corners = new[] { new Vector2(0, 0), new Vector2(w, 0), new Vector2(0, h), new Vector2(w, h), new Vector2(w * .5f, 0), new Vector2(w * .5f, h), new Vector2(0, h * .5f), new Vector2(w, h * .5f) };
                for (var i = 0; i < state.enemies.Count; i++)
                {
                    var entity = state.enemies[i];
                    // The first eight enemies become the armored variant and the other sixteen
                    // have their variant cleared.
                    entity.variant = i < 8 ? "ankylosaur" : "";
                    if (i < 8) { entity.x = corners[i].x; entity.y = corners[i].y; }
                }
                // Each pose change is given one frame to render before its evidence is recorded
                // and captured.
                yield return null; yield return end;
                MixedArmorEvidence(proof, "armor-12-edges.png", frozenCore);
                MixedCapture(proof, armorBatch, directory, "armor-12-edges.png", proof.wallSeconds, 0);
                for (var i = 0; i < 8; i++)
                {
                    // The eight armored enemies are packed into a 4×2 grid with 24-unit spacing
                    // around the canvas centre. With the 1104×656 canvas, x runs 516, 540, 564,
                    // 588 and y is 316 or 340.
                    state.enemies[i].x = w * .5f + ((i % 4) - 1.5f) * 24;
                    state.enemies[i].y = h * .5f + ((i / 4) - .5f) * 24;
                }
                yield return null; yield return end;
                MixedArmorEvidence(proof, "armor-13-density.png", frozenCore);
                MixedCapture(proof, armorBatch, directory, "armor-13-density.png", proof.wallSeconds, 0);
                // Enemies are restored before the native combat exit, so they are back in their
                // original state when combat is torn down.
                proof.armorEnemySnapshotRestored = MixedRestoreArmor(armorPoses);
                MixedRequire(proof.armorEnemySnapshotRestored, "all24 frozen fixture enemy positions/variants restored before exit");
                MixedRequire(fixture.ExitCombat(), "native isolated combat exit");
                yield return armorBatch.Flush();
                // The expected totals are 12 from the dynamic batch plus 2 from the armor batch,
                // so 14 requested and 14 written.
                proof.asyncRequested = batch.Requested + armorBatch.Requested;
                proof.asyncWritten = batch.Written + armorBatch.Written;
                proof.captureError = batch.Error + armorBatch.Error;
                MixedRequire(batch.Succeeded && armorBatch.Succeeded && armorBatch.Requested == 2 && armorBatch.Written == 2
                    && proof.asyncRequested == 14 && proof.asyncWritten == 14 && proof.saveFailures == 0,
                    "both asynchronous batches fully drained without save failure");
                proof.completed = true;
            }
            finally
            {
                // Restores the armor poses again in case the run failed between posing and the
                // restore in the try block; calling it twice is harmless because it only writes
                // back snapshot values.
                if (armorPoses != null) proof.armorEnemySnapshotRestored = MixedRestoreArmor(armorPoses);
                batch?.Dispose(); armorBatch?.Dispose();
                // The async totals are recomputed here with null fallbacks so the proof still
                // reports partial counts when a batch was never created.
                proof.asyncRequested = (batch?.Requested ?? 0) + (armorBatch?.Requested ?? 0);
                proof.asyncWritten = (batch?.Written ?? 0) + (armorBatch?.Written ?? 0);
                proof.captureError = batch?.Error + armorBatch?.Error;
                if (fixture != null)
                {
                    // Held movement is released and both handlers are removed, so the destroyed
                    // fixture leaves no input state or subscribers behind.
                    fixture.enabled = false; fixture.EndKeyboardMove();
                    if (notices != null) fixture.Notice -= notices;
                    if (events != null) fixture.CombatEvent -= events;
                }
                // The fixture's services are disposed in the reverse of their creation order
                // before the original references are put back.
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                CloseModal();
                // Field restoration comes before ShowScreen so the restored screen is built
                // against the original game and services.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                original.enabled = oldEnabled; isolatedPolicyInput = oldGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                if (es != null) es.enabled = oldEvent; if (raycaster != null) raycaster.enabled = oldRaycaster;
                // The selection is restored only after the EventSystem is re-enabled and the old
                // screen is shown.
                ShowScreen(oldScreen); if (es != null) es.SetSelectedGameObject(oldSelection);
                // Each flag compares against the snapshot taken at the start. The armor flag only
                // counts if the armor phase was reached.
                proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy)
                    && ReferenceEquals(original.LegacyJourney, oldLegacy)
                    && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig)
                    && ReferenceEquals(fieldTrail, oldTrail);
                proof.screenRestored = currentScreen == oldScreen && overlay == null; proof.enabledRestored = original.enabled == oldEnabled;
                proof.inputRestored = isolatedPolicyInput == oldGuard && (desktopInput == null || desktopInput.enabled == oldDesktop)
                    && (module == null || module.enabled == oldModule) && (es == null || es.enabled == oldEvent && es.currentSelectedGameObject == oldSelection)
                    && (raycaster == null || raycaster.enabled == oldRaycaster);
                proof.restored = proof.stateRestored && proof.savePathRestored && proof.servicesRestored && proof.screenRestored
                    && proof.enabledRestored && proof.inputRestored && (armorPoses == null || proof.armorEnemySnapshotRestored);
                // Destroying the holder also removes the fixture component that lives on it.
                if (holder != null) Destroy(holder);
                // The proof is written inside finally so a failed run still leaves its
                // diagnostics, including the restoration flags.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
            }
            // Reached only when the try block did not throw; it still fails the run if restoration
            // was incomplete.
            MixedRequire(proof.completed && proof.restored, "completed/restored focused encounter");
            Debug.Log("PORT_MIXED_FEEDBACK_OK: dynamic normal-cap encounter fixture, accepted casts/cues, cooldown wall samples, native movement/AI/HP loss and drained12+2 batches; restored.");
        }

        /// <summary>
        /// Records each requested capture as a file name plus a frame record of renderer command
        /// counts, population, hero position and HP. castAgeSeconds is −1 when the shot is not tied
        /// to a cast.
        /// </summary>
        void MixedCapture(MixedFeedbackProof proof, PortQaFrameCapture batch, string directory, string file, float elapsed, int warnings, MixedCast cast = null)
        {
            var framePath = Path.Combine(directory, file);
            var snapshot = combatView.FeedbackSnapshot; var state = game.State;
            // The cast age uses the time before Capture is called, so any time spent inside the
            // capture call is not counted in it.
            var beforeCapture = Time.realtimeSinceStartupAsDouble;
            MixedRequire(batch.Capture(framePath), "native asynchronous capture " + file);
            proof.captures.Add(file);
            proof.frames.Add(new MixedFrame
            {
                file = file, castId = cast?.id ?? "", castAgeSeconds = cast == null ? -1 : (float)(beforeCapture - cast.firstWall), frame = Time.frameCount, elapsed = elapsed, coreTime = state.combatTimer,
                population = state.enemies.Count, warnings = warnings, commands = snapshot.DrawnCommands,
                contactCommands = snapshot.ContactCommands, recoveryCommands = snapshot.RecoveryCommands,
                activeContacts = snapshot.ActiveContacts, activeRecoveries = snapshot.ActiveRecoveries,
                activeBeams = snapshot.ActiveBeams, heroX = state.player.x, heroY = state.player.y, playerHp = state.currentHealth
            });
        }

        /// <summary>
        /// Every check throws with a shared prefix, so a single log search finds any failure, and
        /// the throw unwinds through the finally block above.
        /// </summary>
        static void MixedRequire(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_MIXED_FEEDBACK_FAILED: " + message);
        }

        /// <summary>
        /// Writes every snapshot back and then re-reads each enemy to confirm all three fields
        /// match. It returns true only when all match and exactly 24 poses were restored.
        /// </summary>
        static bool MixedRestoreArmor(List<MixedEnemyPose> poses)
        {
            foreach (var pose in poses) { pose.enemy.x = pose.x; pose.enemy.y = pose.y; pose.enemy.variant = pose.variant; }
            foreach (var pose in poses)
                if (pose.enemy.x != pose.x || pose.enemy.y != pose.y || pose.enemy.variant != pose.variant) return false;
            return poses.Count == 24;
        }
    }
}
