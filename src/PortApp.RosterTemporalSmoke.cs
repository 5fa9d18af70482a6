/*
 * Runs a two-pass QA coroutine that checks roster ally and boss animation timing against native
 * combat logic, working on a throwaway game instance instead of the live one. The live game, field
 * journal, excavation, field trail and desktop input are swapped out for fixture copies, and
 * private PortGame methods are driven through reflection. The first pass records image-free walk,
 * ally-attack and boss-contact sequences into proof.sequences. Only if every one of those passes
 * does the second pass repeat the same steps with frame capture into proof.evidenceSequences. The
 * finally block restores every swapped reference, checks the restoration, and writes the proof as
 * JSON whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        System.Collections.IEnumerator RunRosterTemporalSmoke(string directory) {
            // The smoke test must start from the hub, because the live game's combat state would
            // otherwise be left behind the fixture.
            if (game.State.inCombat) throw new InvalidOperationException("PORT_ROSTER_TEMPORAL_FAILED: run from hub.");
            var proof = new RosterTemporalProof();
            // These saved references and flags are put back in the finally block and then compared
            // one by one to set proof.restored.
            var original = game; var oldJournal = fieldJournal; var oldDig = excavation; var oldTrail = fieldTrail;
            bool oldEnabled = original.enabled;
            bool inputEnabled = desktopInput != null && desktopInput.enabled;
            string oldPath = original.SavePathOverride; string oldScreen = currentScreen;
            GameObject holder = null; PortGame fixture = null; PortFieldJournal fixtureJournal = null; PortFieldTrail fixtureTrail = null;
            PortQaFrameCapture frameCapture = null;
            var firedIds = new HashSet<string>();
            // Records the id of each ally that raises AllyFired with a non-null shot; the
            // ally-attack checks read this set.
            Action<PortAlly, PortProjectile> fired = (ally, shot) => { if (ally != null && shot != null) firedIds.Add(ally.id); };
            // Private instance methods on PortGame are fetched by name, so renaming any of them
            // makes the lookup return null and triggers the early throw below.
            BindingFlags method = BindingFlags.Instance | BindingFlags.NonPublic;
            var movePlayer = typeof(PortGame).GetMethod("MovePlayer", method);
            var moveEnemies = typeof(PortGame).GetMethod("MoveEnemies", method);
            var fire = typeof(PortGame).GetMethod("FireAllies", method);
            var projectiles = typeof(PortGame).GetMethod("UpdateProjectiles", method);
            var spawn = typeof(PortGame).GetMethod("SpawnBoss", method);
            if (movePlayer == null || moveEnemies == null || fire == null || projectiles == null || spawn == null) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: native Core method unavailable.");
            var end = new WaitForEndOfFrame();
            try {
                // Disabling the original game and desktop input keeps them from running alongside
                // the fixture while it is driven by hand.
                original.enabled = false; if (desktopInput != null) desktopInput.enabled = false;
                holder = new GameObject("Isolated roster temporal QA");
                fixture = holder.AddComponent<PortGame>(); fixture.enabled = false;
                // A GUID in the save file name keeps each run's fixture save separate inside the
                // output directory.
                fixture.SavePathOverride = Path.Combine(directory, "roster-temporal-fixture-" + Guid.NewGuid().ToString("N") + ".json");
                // The fixture replaces the game field, and the journal, excavation and trail below
                // are rebuilt against it, so screens and handlers read fixture state until the
                // finally block restores them.
                fixture.StartAdventure(); game = fixture;
                fieldJournal = fixtureJournal = new PortFieldJournal(fixture);
                fieldJournal.Load(); excavation = new PortExcavation(fixture); excavation.Load();
                fieldTrail = fixtureTrail = new PortFieldTrail(fixture, excavation); fieldTrail.Load();
                fixture.CombatEvent += HandleCombatEvent; fixture.AllyFired += fired;
                // The chain stops at the first false step: both purchases must succeed and raise
                // each ally's level above zero before Stage 2 is selected.
                proof.nativePurchases = fixture.BuyAlly("crazybitch") && fixture.BuyAlly("yumi") && fixture.Level("crazybitch") > 0 && fixture.Level("yumi") > 0 && fixture.SelectStage(2);
                if (!proof.nativePurchases) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: native ally purchase / Stage 2 selection.");
                RequestCombat();
                // If starting combat raises a buff choice, the first offered buff is taken and the
                // modal closed so combat can begin.
                if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); }
                if (!fixture.State.inCombat) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: combat did not start.");
                // Each pair of WaitForEndOfFrame yields lets two frames finish rendering before
                // the code reads or changes state again.
                ShowScreen("combat"); yield return end; yield return end;
                var state = fixture.State;
                // Clearing enemies, projectiles, explosions and damage numbers leaves the boss
                // spawned next as the only enemy.
                state.enemies.Clear(); state.projectiles.Clear(); state.explosions.Clear(); state.damageNumbers.Clear(); state.invincibleTimer = 100f; state.activeCombatBuff = "";
                spawn.Invoke(fixture, null);
                PortEnemy boss = null; PortAlly elara = null; PortAlly alissa = null;
                foreach (var enemy in state.enemies) if (enemy.isBoss) { boss = enemy; break; }
                foreach (var member in state.allies) { if (member.id == "crazybitch") elara = member; else if (member.id == "yumi") alissa = member; }
                // The boss must use image index 1, and both allies must be present in
                // state.allies.
                if (boss == null || boss.imageIndex != 1 || elara == null || alissa == null) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: native actors missing.");
                // Very high health keeps the boss alive through the one-damage test shots.
                boss.maxHealth = boss.health = 100000f;
                state.player.x = fixture.OriginalCanvasWidth * 0.18f; state.player.y = fixture.OriginalCanvasHeight * 0.53f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // With a canvas width of 1280, the boss starts at x 1049.6 and targets 749.6, so
                // MoveEnemies walks it 300 units left.
                boss.x = fixture.OriginalCanvasWidth * 0.82f; boss.y = fixture.OriginalCanvasHeight * 0.25f; boss.targetX = boss.x - 300f; boss.targetY = boss.y;
                // One MovePlayer tick at 0.016 seconds settles positions before the starting x
                // values are captured.
                movePlayer.Invoke(fixture, new object[] { 0.016f }); yield return end; yield return end;
                var walkElara = RosterTemporalSequenceFor(proof, "ally-crazybitch", "walk", 1); var walkAlissa = RosterTemporalSequenceFor(proof, "ally-yumi", "walk", 1); var walkEmber = RosterTemporalSequenceFor(proof, "boss-01", "walk", 1);
                int clicks = state.movementClicks; float startX = state.player.x;
                float startBossX = boss.x;
                float startElaraX = elara.x;
                float startAlissaX = alissa.x;
                // The click target is 400 units right of the player, capped 30 units inside the
                // canvas edge. At width 1280 the player sits at 230.4, so the target is min(1250,
                // 630.4) = 630.4.
                proof.nativeMovementClick = fixture.CanvasClick(Mathf.Min(fixture.OriginalCanvasWidth - 30f, startX + 400f), state.player.y);
                // The click must spend exactly one movement charge, measured as the count before
                // minus the count after.
                proof.movementChargesSpent = clicks - state.movementClicks;
                if (!proof.nativeMovementClick || proof.movementChargesSpent != 1) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: native movement click/charge.");
                float walkStart = Time.unscaledTime;
                // The loop runs for at most 1.5 real seconds. It exits early once every sequence
                // has reached expected column 4, which is the test used by
                // RosterTemporalAllComplete.
                while (Time.unscaledTime - walkStart < 1.5f && !RosterTemporalAllComplete(walkElara, walkAlissa, walkEmber)) {
                    movePlayer.Invoke(fixture, new object[] { 0.016f }); moveEnemies.Invoke(fixture, new object[] { 0.016f }); yield return end;
                    // Allies are observed with a fixed 32-unit radius and their PortDinoFrames
                    // phase; the boss uses its own radius and phase 0. A null capture keeps this
                    // pass image-free.
                    RosterTemporalObserve(directory, proof, walkElara, new Vector2(elara.x, elara.y), 32f, PortDinoFrames.Phase(elara.id), null); RosterTemporalObserve(directory, proof, walkAlissa, new Vector2(alissa.x, alissa.y), 32f, PortDinoFrames.Phase(alissa.id), null); RosterTemporalObserve(directory, proof, walkEmber, new Vector2(boss.x, boss.y), boss.radius, 0f, null);
                }
                // A sequence counts as moved in core only if the actor's x changed by more than
                // one unit from its value before the click.
                walkElara.coreMoved = Mathf.Abs(elara.x - startElaraX) > 1f; walkAlissa.coreMoved = Mathf.Abs(alissa.x - startAlissaX) > 1f; walkEmber.coreMoved = Mathf.Abs(boss.x - startBossX) > 1f;
                // Setting targets to current positions stops further walking before the attack
                // phase begins.
                state.player.targetX = state.player.x; state.player.targetY = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                yield return new WaitForSecondsRealtime(.25f); yield return end;
                var attackElara = RosterTemporalSequenceFor(proof, "ally-crazybitch", "AllyFired attack", 2); var attackAlissa = RosterTemporalSequenceFor(proof, "ally-yumi", "AllyFired attack", 2);
                // The boss is centred on the player with radius 180 so that both ally shots can be
                // retired within the single projectile tick checked below.
                boss.x = state.player.x; boss.y = state.player.y; boss.radius = 180f; boss.targetX = boss.x; boss.targetY = boss.y; yield return end;
                int signalsBefore = combatView.RosterAllyAttackSignals;
                // The event time is stamped just before FireAllies runs, so the attack sequences
                // are timed from the actual shot.
                attackElara.eventAt = attackAlissa.eventAt = Time.unscaledTime; fire.Invoke(fixture, null);
                proof.shotsBeforeRetirement = state.projectiles.Count;
                // One damage per shot leaves the high-health boss alive after the hits.
                foreach (var shot in state.projectiles) shot.damage = 1f;
                projectiles.Invoke(fixture, new object[] { 0.016f });
                // Same-tick retirement needs exactly two projectiles before the tick and none
                // after one 0.016-second UpdateProjectiles call.
                proof.sameTickRetirement = proof.shotsBeforeRetirement == 2 && state.projectiles.Count == 0;
                // Both allies must have raised AllyFired, and combatView must have counted exactly
                // two new roster attack signals.
                proof.nativeAllyFires = firedIds.Contains("crazybitch") && firedIds.Contains("yumi") && combatView.RosterAllyAttackSignals - signalsBefore == 2;
                if (!proof.sameTickRetirement || !proof.nativeAllyFires) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: actual same-tick AllyFired shots.");
                float allyStart = Time.unscaledTime;
                // Besides reaching column 4, each ally sequence must report returnedAfterAttack
                // before the loop exits early.
                while (Time.unscaledTime - allyStart < 1.5f && (!RosterTemporalAllComplete(attackElara, attackAlissa) || !attackElara.returnedAfterAttack || !attackAlissa.returnedAfterAttack)) { yield return end; RosterTemporalObserve(directory, proof, attackElara, new Vector2(elara.x, elara.y), 32f, PortDinoFrames.Phase(elara.id), null); RosterTemporalObserve(directory, proof, attackAlissa, new Vector2(alissa.x, alissa.y), 32f, PortDinoFrames.Phase(alissa.id), null); }
                boss.radius = 60f;
                // The boss is placed so that its centre is 10 units beyond the sum of the two
                // radii. With a contact timer of zero, no contact exists before the test step.
                boss.x = state.player.x + boss.radius + state.player.radius + 10f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                yield return end; yield return end;
                var attackEmber = RosterTemporalSequenceFor(proof, "boss-01", "boss contact attack", 2);
                // Moving the boss 4 units inside the summed radii sets up an overlap. The event
                // time is stamped immediately before the single MoveEnemies tick that must raise
                // contactTimer above zero.
                boss.x = state.player.x + boss.radius + state.player.radius - 4f; attackEmber.eventAt = Time.unscaledTime; boss.targetX = boss.x;
                moveEnemies.Invoke(fixture, new object[] { 0.016f }); proof.nativeBossContact = boss.contactTimer > 0f; if (!proof.nativeBossContact) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: no native boss contact.");
                float bossStart = Time.unscaledTime;
                while (Time.unscaledTime - bossStart < 1.5f && (!RosterTemporalAllComplete(attackEmber) || !attackEmber.returnedAfterAttack)) { yield return end; RosterTemporalObserve(directory, proof, attackEmber, new Vector2(boss.x, boss.y), boss.radius, 0f, null); }
                bool failed = false; bool inconclusive = false;
                // Each sequence's status is read only after RosterTemporalConclude has run on it.
                // One failure makes the whole trace fail, and any inconclusive sequence makes it
                // inconclusive.
                foreach (var item in proof.sequences) { RosterTemporalConclude(item); failed |= item.status == "failed"; inconclusive |= item.status == "inconclusive"; }
                proof.traceOutcome = failed ? "failed" : inconclusive ? "inconclusive" : "passed";
                if (failed) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: image-free dense-frame UV order, grounding or native movement.");
                // An inconclusive trace skips the evidence pass entirely, so evidenceOutcome keeps
                // whatever value it had by default.
                if (inconclusive) Debug.LogWarning("PORT_ROSTER_TEMPORAL_INCONCLUSIVE: trace frame gaps concealed a column; no capture pass claimed.");
                else {
                    // The outcome starts as "aborted", so an exception partway through the
                    // evidence pass leaves that value in the written proof.
                    proof.evidenceOutcome = "aborted";
                    // The capture is built with 12 and 30f; 12 is also the frame count below which
                    // a written evidence run is treated as inconclusive.
                    frameCapture = new PortQaFrameCapture(directory, 12, 30f);
                    bool evidenceEventFailure = false;
                    state.projectiles.Clear();
                    // Positions, boss size, health and contact timer are reset to the same setup
                    // as the trace pass, so both runs start from matching conditions.
                    state.player.x = fixture.OriginalCanvasWidth * 0.18f; state.player.y = fixture.OriginalCanvasHeight * 0.53f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                    boss.radius = 60f;
                    boss.maxHealth = boss.health = 100000f;
                    boss.contactTimer = 0f;
                    boss.x = fixture.OriginalCanvasWidth * 0.82f; boss.y = fixture.OriginalCanvasHeight * 0.25f; boss.targetX = boss.x - 300f; boss.targetY = boss.y;
                    movePlayer.Invoke(fixture, new object[] { 0.016f }); yield return end; yield return end;
                    var imageWalkElara = RosterTemporalSequenceFor(proof, "ally-crazybitch", "walk", 1, true);
                    var imageWalkAlissa = RosterTemporalSequenceFor(proof, "ally-yumi", "walk", 1, true);
                    var imageWalkEmber = RosterTemporalSequenceFor(proof, "boss-01", "walk", 1, true);
                    float imageElaraX = elara.x; float imageAlissaX = alissa.x; float imageBossX = boss.x;
                    // The click counts as a success only when CanvasClick returns true and exactly
                    // one movement charge is spent.
                    int evidenceClicks = state.movementClicks; proof.evidenceMovementClick = fixture.CanvasClick(Mathf.Min(fixture.OriginalCanvasWidth - 30f, state.player.x + 400f), state.player.y) && evidenceClicks - state.movementClicks == 1;
                    // Evidence-pass event problems are gathered into one flag instead of throwing
                    // at once, so the capture still gets flushed and its result recorded.
                    evidenceEventFailure |= !proof.evidenceMovementClick;
                    float imageWalkStart = Time.unscaledTime;
                    while (Time.unscaledTime - imageWalkStart < 1.5f && !RosterTemporalAllComplete(imageWalkElara, imageWalkAlissa, imageWalkEmber)) {
                        movePlayer.Invoke(fixture, new object[] { 0.016f }); moveEnemies.Invoke(fixture, new object[] { 0.016f }); yield return end;
                        // Passing frameCapture rather than null is the only difference from the
                        // trace-pass observation calls.
                        RosterTemporalObserve(directory, proof, imageWalkElara, new Vector2(elara.x, elara.y), 32f, PortDinoFrames.Phase(elara.id), frameCapture);
                        RosterTemporalObserve(directory, proof, imageWalkAlissa, new Vector2(alissa.x, alissa.y), 32f, PortDinoFrames.Phase(alissa.id), frameCapture);
                        RosterTemporalObserve(directory, proof, imageWalkEmber, new Vector2(boss.x, boss.y), boss.radius, 0f, frameCapture);
                    }
                    imageWalkElara.coreMoved = Mathf.Abs(elara.x - imageElaraX) > 1f; imageWalkAlissa.coreMoved = Mathf.Abs(alissa.x - imageAlissaX) > 1f; imageWalkEmber.coreMoved = Mathf.Abs(boss.x - imageBossX) > 1f;
                    state.player.targetX = state.player.x; state.player.targetY = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                    yield return new WaitForSecondsRealtime(.25f); yield return end;
                    var imageAttackElara = RosterTemporalSequenceFor(proof, "ally-crazybitch", "AllyFired attack", 2, true);
                    var imageAttackAlissa = RosterTemporalSequenceFor(proof, "ally-yumi", "AllyFired attack", 2, true);
                    boss.x = state.player.x; boss.y = state.player.y; boss.radius = 180f; boss.targetX = boss.x; boss.targetY = boss.y; yield return end;
                    // The set still holds ids from the trace pass; clearing it makes the check
                    // below depend on this pass's shots.
                    firedIds.Clear();
                    int evidenceSignalsBefore = combatView.RosterAllyAttackSignals; imageAttackElara.eventAt = imageAttackAlissa.eventAt = Time.unscaledTime; fire.Invoke(fixture, null);
                    int evidenceShots = state.projectiles.Count;
                    foreach (var shot in state.projectiles) shot.damage = 1f;
                    projectiles.Invoke(fixture, new object[] { 0.016f });
                    // This folds into one check the shot count, same-tick retirement, both
                    // AllyFired ids and exactly two new combatView signals.
                    proof.evidenceAllyFires = evidenceShots == 2 && state.projectiles.Count == 0 && firedIds.Contains("crazybitch") && firedIds.Contains("yumi") && combatView.RosterAllyAttackSignals - evidenceSignalsBefore == 2;
                    evidenceEventFailure |= !proof.evidenceAllyFires;
                    float imageAllyStart = Time.unscaledTime;
                    while (Time.unscaledTime - imageAllyStart < 1.5f && (!RosterTemporalAllComplete(imageAttackElara, imageAttackAlissa) || !imageAttackElara.returnedAfterAttack || !imageAttackAlissa.returnedAfterAttack)) { yield return end; RosterTemporalObserve(directory, proof, imageAttackElara, new Vector2(elara.x, elara.y), 32f, PortDinoFrames.Phase(elara.id), frameCapture); RosterTemporalObserve(directory, proof, imageAttackAlissa, new Vector2(alissa.x, alissa.y), 32f, PortDinoFrames.Phase(alissa.id), frameCapture); }
                    boss.radius = 60f;
                    boss.x = state.player.x + boss.radius + state.player.radius + 10f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                    yield return end; yield return end;
                    var imageAttackEmber = RosterTemporalSequenceFor(proof, "boss-01", "boss contact attack", 2, true);
                    boss.x = state.player.x + boss.radius + state.player.radius - 4f; imageAttackEmber.eventAt = Time.unscaledTime; boss.targetX = boss.x;
                    moveEnemies.Invoke(fixture, new object[] { 0.016f }); proof.evidenceBossContact = boss.contactTimer > 0f;
                    evidenceEventFailure |= !proof.evidenceBossContact;
                    float imageBossStart = Time.unscaledTime;
                    while (Time.unscaledTime - imageBossStart < 1.5f && (!RosterTemporalAllComplete(imageAttackEmber) || !imageAttackEmber.returnedAfterAttack)) { yield return end; RosterTemporalObserve(directory, proof, imageAttackEmber, new Vector2(boss.x, boss.y), boss.radius, 0f, frameCapture); }
                    // Yielding the Flush result makes the coroutine wait on it before reading the
                    // written count and error.
                    yield return frameCapture.Flush();
                    proof.arenaPngWritten = frameCapture.Written;
                    proof.captureError = frameCapture.Error;
                    bool evidenceFailed = false; bool evidenceInconclusive = false;
                    foreach (var item in proof.evidenceSequences) { RosterTemporalConclude(item); evidenceFailed |= item.status == "failed"; evidenceInconclusive |= item.status == "inconclusive"; }
                    // Confirms on disk that every recorded screenshot exists and is non-empty.
                    bool filesWritten = RosterTemporalFilesWritten(directory, proof);
                    // Capture fails if it did not finish or succeed, if its requested count
                    // differs from proof.arenaPngCount, if it wrote fewer files than requested, or
                    // if the on-disk check fails.
                    bool captureFailed = !frameCapture.Finished || !frameCapture.Succeeded || frameCapture.Requested != proof.arenaPngCount || frameCapture.Written != frameCapture.Requested || !filesWritten;
                    // Failure outranks inconclusive. Writing fewer than 12 frames makes an
                    // otherwise clean evidence run inconclusive.
                    proof.evidenceOutcome = evidenceFailed || evidenceEventFailure || captureFailed ? "failed" : evidenceInconclusive || frameCapture.Written < 12 ? "inconclusive" : "passed";
                    if (evidenceFailed) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: separate native evidence run failed.");
                    if (evidenceEventFailure) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: separate native movement, ally shot or boss contact event missing.");
                    if (captureFailed) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: asynchronous arena PNG capture incomplete: " + proof.captureError);
                    if (proof.evidenceOutcome == "inconclusive") Debug.LogWarning("PORT_ROSTER_TEMPORAL_EVIDENCE_INCONCLUSIVE: image-free trace passed; inspect screenshot-pass gaps and missing columns.");
                }
            } finally {
                // Combat handlers are detached first, so the fixture raises nothing into this
                // object while it is being torn down.
                if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; fixture.AllyFired -= fired; }
                frameCapture?.Dispose();
                // The fixture services are disposed before the original game and services are put
                // back into their fields.
                CloseModal(); fixtureTrail?.Dispose(); fixtureJournal?.Dispose(); game = original; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                if (holder != null) Destroy(holder); original.enabled = oldEnabled;
                if (desktopInput != null) desktopInput.enabled = inputEnabled; ShowScreen(oldScreen);
                // Restoration also requires the original game's SavePathOverride to be unchanged,
                // because the fixture used its own save path.
                proof.restored = game == original && fieldJournal == oldJournal && excavation == oldDig && fieldTrail == oldTrail && original.enabled == oldEnabled && original.SavePathOverride == oldPath && currentScreen == oldScreen && (desktopInput == null || desktopInput.enabled == inputEnabled);
                // Failed restoration overrides everything else. Otherwise a non-passing trace
                // outcome wins, and after that the evidence outcome is reported.
                proof.outcome = !proof.restored ? "failed" : proof.traceOutcome != "passed" ? proof.traceOutcome : proof.evidenceOutcome == "passed" ? "passed" : proof.evidenceOutcome;
                // The proof file is written inside finally, so failing runs also leave a JSON
                // record in the directory.
                File.WriteAllText(Path.Combine(directory, "roster-temporal-probe.json"), JsonUtility.ToJson(proof, true));
                if (!proof.restored) throw new Exception("PORT_ROSTER_TEMPORAL_FAILED: original game, services, path or input not restored.");
                if (proof.outcome == "passed") Debug.Log("PORT_ROSTER_TEMPORAL_OK: six image-free native cycles, separate twelve-frame native evidence run, and restoration.");
            }
        }

        RosterTemporalSequence RosterTemporalSequenceFor(RosterTemporalProof proof, string identity, string action, int row, bool evidence = false) {
            // The event time defaults to creation time; attack steps overwrite it just before the
            // native event fires. The pass label records which run the sequence belongs to.
            var item = new RosterTemporalSequence { identity = identity, action = action, targetRow = row, eventAt = Time.unscaledTime, pass = evidence ? "separate native screenshot run" : "image-free temporal acceptance" };
            // The evidence flag decides which proof list receives the sequence, and that list is
            // the one concluded and checked later.
            if (evidence) proof.evidenceSequences.Add(item); else proof.sequences.Add(item);
            return item;
        }
        static bool RosterTemporalAllComplete(params RosterTemporalSequence[] sequences) {
            // A sequence is complete once expectedColumn reaches 4; an empty argument list counts
            // as complete.
            foreach (var item in sequences) if (item.expectedColumn < 4) return false;
            return true;
        }
        /// <summary>
        /// Treats two rects as equal when x, y, width and height each differ by less than 0.001.
        /// </summary>
        static bool RosterTemporalRectNear(Rect actual, Rect expected) { return Mathf.Abs(actual.x - expected.x) < .001f && Mathf.Abs(actual.y - expected.y) < .001f && Mathf.Abs(actual.width - expected.width) < .001f && Mathf.Abs(actual.height - expected.height) < .001f; }
        static bool RosterTemporalFilesWritten(string directory, RosterTemporalProof proof) {
            int count = 0;
            // Returns false as soon as any screenshot path is missing or zero-length. Relative
            // paths are resolved against the output directory.
            foreach (var item in proof.evidenceSequences) foreach (var relative in item.screenshots) { string path = Path.Combine(directory, relative); if (!File.Exists(path) || new FileInfo(path).Length <= 0) return false; count++; }
            // The count of verified files must equal proof.arenaPngCount exactly, so extra or
            // missing entries also fail the check.
            return count == proof.arenaPngCount;
        }
    }
}
