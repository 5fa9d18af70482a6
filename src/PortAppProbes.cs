/*
 * Two coroutine probes drive real combat on a PortGame by calling its private FireAllies,
 * UpdateProjectiles, SpawnBoss, MoveEnemies and DamageEnemy methods through reflection. After each
 * step they check that the combat view and result overlay show the expected roster animation rows,
 * take screenshots, and record the results in a proof object written as JSON into the given
 * directory. RunRosterAnimationSmoke swaps in a fresh state on the current game, while
 * RunRosterExpansionSmoke builds a separate PortGame on its own GameObject and swaps the journal,
 * excavation and trail services along with it. Both follow the same order: ally purchase, combat
 * start, boss spawn, a forced ally volley, boss contact, a small hit, a walk through authored
 * poses, then a lethal hit and the result overlay. RequireRosterRow is the shared check that a
 * live RawImage shows a given sheet row, and each finally block restores what was swapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine: yields WaitForEndOfFrame between steps so the combat view can redraw before
        /// each check or capture, and throws on the first failed step.
        /// </summary>
        private IEnumerator RunRosterAnimationSmoke(string directory)
        {
            // The probe replaces game.State outright, so it refuses to start mid-combat.
            if (game.State.inCombat) throw new InvalidOperationException("PORT_ROSTER_ANIMATION_FAILED: run probe from hub.");
            // Each of the following saved values is put back in the finally block.
            var proof = new RosterAnimationProof();
            var savedState = game.State;
            var savedPath = game.SavePathOverride;
            var savedEnabled = game.enabled;
            GameObject preview = null;
            // These flags match private instance methods, which is how the reflected PortGame
            // methods below are found.
            const BindingFlags method = BindingFlags.Instance | BindingFlags.NonPublic;
            var fire = typeof(PortGame).GetMethod("FireAllies", method);
            var updateProjectiles = typeof(PortGame).GetMethod("UpdateProjectiles", method);
            var spawn = typeof(PortGame).GetMethod("SpawnBoss", method);
            var move = typeof(PortGame).GetMethod("MoveEnemies", method);
            var damage = typeof(PortGame).GetMethod("DamageEnemy", method);
            // One WaitForEndOfFrame instance is reused for every frame wait.
            var end = new WaitForEndOfFrame();
            try
            {
                // Fixture only. No direct intro/defeat random values, tables, XP or coins.
                game.State = new PortState(); game.SavePathOverride = Path.Combine(directory, "roster-animation-fixture.json"); game.StartAdventure();
                if (!game.BuyAlly("crazymen") || !game.BuyAlly("thunder")) throw new Exception("PORT_ROSTER_ANIMATION_FAILED: native ally purchase.");
                // If starting combat left a buff choice pending, the first offered buff is taken
                // and the modal closed so combat can continue.
                RequestCombat(); if (game.State.pendingCombatChoice) { game.ChooseCombatBuff(game.State.buffChoiceIds[0]); CloseModal(); }
                yield return end; yield return end;
                // With the component disabled Unity stops calling its Update, so from here only
                // the reflected calls below move the simulation.
                game.enabled = false; var state = game.State;
                // The field is emptied so the only enemy is the boss spawned next, and the large
                // invincibleTimer keeps the player from taking damage during the probe.
                state.enemies.Clear(); state.projectiles.Clear(); state.explosions.Clear(); state.invincibleTimer = 100f; state.activeCombatBuff = "";
                spawn.Invoke(game, null); PortEnemy boss = null;
                foreach (var enemy in state.enemies) if (enemy.isBoss) { boss = enemy; break; }
                if (boss == null) throw new Exception("PORT_ROSTER_ANIMATION_FAILED: native boss spawn.");
                // Pins the boss at 68% of the canvas width and mid-height, with its target equal
                // to its position.
                boss.x = game.OriginalCanvasWidth * .68f; boss.y = game.OriginalCanvasHeight * .5f; boss.targetX = boss.x; boss.targetY = boss.y;
                // Health is raised to 100000 so the test hits cannot end the fight early.
                boss.health = boss.maxHealth = 100000f;
                // Real-time waits are not affected by Time.timeScale.
                yield return new WaitForSecondsRealtime(.35f); yield return end;
                // A baseline is taken so that only signals raised by this volley are counted.
                int beforeSignals = combatView.RosterAllyAttackSignals;
                // Native equal targets make both allies fire every real FireAllies pass.
                boss.x = state.player.x; boss.y = state.player.y; boss.radius = 180f; boss.targetX = boss.x; boss.targetY = boss.y;
                // A single firing pass; the projectile count right after it is the number of shots
                // fired.
                fire.Invoke(game, null);
                proof.allyShotsBeforeRetirement = state.projectiles.Count;
                // Each shot deals 1 damage, so the boss survives the volley.
                foreach (var projectile in state.projectiles) projectile.damage = 1f;
                // One 16 ms projectile step; shots that start inside the 180-radius boss are
                // expected to be retired within this step.
                updateProjectiles.Invoke(game, new object[] { .016f });
                // Example: 2 shots before the step and 0 after gives true; 1 shot, or 1 shot left
                // over, gives false.
                proof.instantRetiredAllyShots = proof.allyShotsBeforeRetirement >= 2 && state.projectiles.Count == 0;
                yield return end; yield return end;
                // Counts the attack signals the view registered across the two frames.
                proof.allySignals = combatView.RosterAllyAttackSignals - beforeSignals;
                proof.actualAllyProjectiles = proof.allySignals >= 2 && proof.instantRetiredAllyShots;
                // Row 2 is the row checked after attacks, both for allies here and for the boss on
                // contact below.
                RequireRosterRow("ally-crazymen", 2); RequireRosterRow("ally-thunder", 2);
                // Captures the ally-attack frame to a screenshot file in the probe directory.
                BiomeCapture(Path.Combine(directory, "roster-native-ally-projectiles.png"));
                // Clear only preview fixtures, then restore a native-size real boss.
                state.projectiles.Clear(); yield return new WaitForSecondsRealtime(.45f);
                // Native 60px boss contacts while the player remains above it.
                boss.radius = 60f; boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                // MoveEnemies is run for one 16 ms step between frame waits; a contactTimer above
                // zero afterwards shows contact was registered.
                yield return end; move.Invoke(game, new object[] { .016f }); yield return end; yield return end;
                proof.actualBossContact = boss.contactTimer > 0f;
                RequireRosterRow("boss-00", 2); BiomeCapture(Path.Combine(directory, "roster-native-boss-contact.png"));
                yield return new WaitForSecondsRealtime(.45f);
                // A 1-point hit through the real damage path; any health drop counts.
                float beforeHp = boss.health; damage.Invoke(game, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end; yield return end;
                proof.actualBossHpDrop = boss.health < beforeHp;
                // Row 3 is the row expected after a hit.
                RequireRosterRow("boss-00", 3); BiomeCapture(Path.Combine(directory, "roster-native-boss-hit.png"));
                // A 560×610 panel, centered horizontally, on which authored sheet frames are shown
                // one at a time.
                var pose = PortWidgets.Rect(screenRoot, "Authored roster pose QA", Width / 2f - 280f, 120f, 560f, 610f);
                preview = pose.gameObject; PortWidgets.Shape(pose, "QA backdrop", 0f, 0f, 560f, 610f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 2f);
                var heading = PortWidgets.Text(pose, "QA pose label", "", 16f, 12f, 528f, 72f, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(pose, "QA truth label", "Authored frame preview · ally hit/defeat have no gameplay event", 20f, 540f, 520f, 55f, 14, Color.white, TextAnchor.MiddleCenter, false);
                // The RawImage covers no input (raycastTarget off); its size and position are set
                // per frame below.
                var rect = PortWidgets.Rect(pose, "Shared-sheet pose", 0f, 0f, 1f, 1f); var picture = rect.gameObject.AddComponent<RawImage>(); picture.raycastTarget = false;
                // Five rows of four frames gives 20 poses per identity; the final check needs 60
                // poses in total.
                foreach (var identity in proof.identities) for (int row = 0; row < 5; row++) for (int column = 0; column < 4; column++)
                {
                    if (!PortRosterAnimationFrames.TryFrame(identity, row, column, out var frame)) throw new Exception("PORT_ROSTER_ANIMATION_FAILED: missing sheet/metadata " + identity);
                    heading.text = identity + " · row " + row + " · frame " + column;
                    // The frame is sized from a 220 base and placed relative to the point (280,
                    // 490), with its y value negated for anchoredPosition.
                    var size = frame.Size(220f); var at = frame.TopLeft(new Vector2(280f, 490f), size, false); rect.anchoredPosition = new Vector2(at.x, -at.y); rect.sizeDelta = size;
                    picture.texture = frame.texture; picture.uvRect = frame.uv; yield return end;
                    string file = "roster-" + identity + "-row" + row + "-frame" + column + ".png";
                    // matched compares what the RawImage holds after the frame wait with the
                    // authored texture and UV rectangle.
                    proof.poses.Add(new RosterPoseProof { identity = identity, row = row, column = column, actualUv = picture.uvRect, matched = picture.texture == frame.texture && picture.uvRect == frame.uv, screenshot = file });
                    BiomeCapture(Path.Combine(directory, file));
                }
                // The preview is removed before the defeat step so it does not appear in the
                // result screenshots.
                Destroy(preview); preview = null; yield return end;
                var view = combatView; int beforeDefeat = view.RosterDefeatEventCount;
                // Damage of health + 1 is always lethal, whatever health remains after the earlier
                // hit.
                damage.Invoke(game, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
                proof.defeatSignals = view.RosterDefeatEventCount - beforeDefeat;
                // Passes only with exactly one defeat signal, combat ended, and bossDefeated set.
                proof.actualBossDefeat = proof.defeatSignals == 1 && !state.inCombat && state.bossDefeated;
                yield return new WaitForSecondsRealtime(.22f); yield return end;
                // Only active defeat views are searched, and a missing overlay yields null.
                var defeatView = overlay != null ? overlay.GetComponentInChildren<PortRosterDefeatView>(false) : null;
                proof.actualDefeatModal = modalId == "bossResult" && defeatView != null && defeatView.Identity == "boss-00";
                BiomeCapture(Path.Combine(directory, "roster-native-boss-defeat-early.png"));
                yield return new WaitForSecondsRealtime(.50f); yield return end;
                // After another 0.5 s the defeat animation must have reached column 3, the last of
                // the four columns.
                proof.finalDefeatFrame = defeatView != null && defeatView.CurrentColumn == 3;
                BiomeCapture(Path.Combine(directory, "roster-native-boss-defeat-final.png"));
                // Every event flag must hold and exactly 60 poses must have been recorded.
                if (!proof.actualAllyProjectiles || !proof.actualBossContact || !proof.actualBossHpDrop || !proof.actualBossDefeat || !proof.actualDefeatModal || !proof.finalDefeatFrame || proof.poses.Count != 60) throw new Exception("PORT_ROSTER_ANIMATION_FAILED: missing actual event/coverage evidence.");
                Debug.Log("PORT_ROSTER_ANIMATION_OK: 60 authored frames; real same-tick retired ally shots, boss contact, HP drop and single defeat. Ally hit/death preview only.");
            }
            finally
            {
                // Runs whether the try block finished or threw, so the preview panel never
                // outlives the probe.
                if (preview != null) Destroy(preview);
                // Puts back the saved state object, save path and enabled flag, then returns to
                // the skill tree screen.
                CloseModal(); game.State = savedState; game.SavePathOverride = savedPath; game.enabled = savedEnabled; ShowScreen("skillTree");
                // Reference comparison: true only if the original state object is back in place.
                proof.restored = game.State == savedState;
                // The proof JSON is written on failure too, holding whatever flags were set before
                // the exception.
                File.WriteAllText(Path.Combine(directory, "roster-animation-probe.json"), JsonUtility.ToJson(proof, true));
            }
        }

        /// <summary>
        /// Finds an active RawImage in the combat view that uses the identity's sheet texture, and
        /// passes if its uvRect matches any of the four columns of expectedRow within 0.001. x is
        /// compared through Min(x, xMax) and width through its absolute value, so a mirrored image
        /// still matches. Example: x 0.5 with width −0.25 gives left 0.25 and width 0.25. Throws if
        /// no image matches.
        /// </summary>
        private void RequireRosterRow(string identity, int expectedRow)
        {
            // Column 0 of the row supplies the sheet texture used to pick candidate images.
            if (!PortRosterAnimationFrames.TryFrame(identity, expectedRow, 0, out var firstFrame)) throw new Exception("PORT_ROSTER_ANIMATION_FAILED: missing " + identity);
            foreach (var image in combatView.GetComponentsInChildren<RawImage>(false))
                if (image.isActiveAndEnabled && image.texture == firstFrame.texture)
                {
                    for (int column = 0; column < 4; column++)
                    {
                        PortRosterAnimationFrames.TryFrame(identity, expectedRow, column, out var authoredFrame);
                        var actual = image.uvRect;
                        if (Mathf.Abs(actual.y - authoredFrame.uv.y) < .001f
                            && Mathf.Abs(actual.height - authoredFrame.uv.height) < .001f
                            && Mathf.Abs(Mathf.Min(actual.x, actual.xMax) - authoredFrame.uv.x) < .001f
                            && Mathf.Abs(Mathf.Abs(actual.width) - authoredFrame.uv.width) < .001f) return;
                    }
                }
            // Reached only when no active image on that sheet showed any frame of the row.
            throw new Exception("PORT_ROSTER_ANIMATION_FAILED: native row missing " + identity + " row=" + expectedRow);
        }
        /// <summary>
        /// Same sequence as RunRosterAnimationSmoke, but on a separate PortGame fixture with its
        /// own journal, excavation and trail. The swapped services are restored in finally, and an
        /// unexpected shot count, a failed UV match, or a wrong boss slot mapping makes the probe
        /// fail.
        /// </summary>
        private IEnumerator RunRosterExpansionSmoke(string directory)
        {
            if (game.State.inCombat) throw new InvalidOperationException("PORT_ROSTER_EXPANSION_FAILED: run from hub.");
            var proof = new RosterExpansionProof();
            // originalState holds the PortGame component itself, not its state; it and the three
            // services are swapped back in finally.
            var originalState = game; var originalJournal = fieldJournal; var originalDig = excavation; var originalTrail = fieldTrail;
            var originalPath = originalState.SavePathOverride; var originalEnabled = originalState.enabled;
            bool inputEnabled = desktopInput != null && desktopInput.enabled;
            GameObject holder = null, preview = null;
            PortFieldJournal fixtureJournal = null; PortFieldTrail fixtureTrail = null; PortGame fixture = null;
            var firedIds = new HashSet<string>();
            // Records the id of each ally that fires a non-null shot while the probe runs.
            Action<PortAlly, PortProjectile> firedObserver = (ally, shot) => { if (ally != null && shot != null) firedIds.Add(ally.id); };
            const BindingFlags method = BindingFlags.Instance | BindingFlags.NonPublic;
            var fire = typeof(PortGame).GetMethod("FireAllies", method);
            var projectiles = typeof(PortGame).GetMethod("UpdateProjectiles", method);
            var spawn = typeof(PortGame).GetMethod("SpawnBoss", method);
            var move = typeof(PortGame).GetMethod("MoveEnemies", method);
            var damage = typeof(PortGame).GetMethod("DamageEnemy", method);
            // All reflected methods are checked before anything is changed, so a failure here
            // needs no restore.
            if (fire == null || projectiles == null || spawn == null || move == null || damage == null) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: actual Core event method unavailable.");
            var end = new WaitForEndOfFrame();
            try
            {
                // Disables the real game and desktop input so they stay idle while the fixture
                // runs.
                originalState.enabled = false; if (desktopInput != null) desktopInput.enabled = false;
                holder = new GameObject("Isolated roster expansion QA");
                // The fixture stays disabled, so only the reflected calls advance it.
                fixture = holder.AddComponent<PortGame>(); fixture.enabled = false;
                // A GUID in the file name gives each run its own fixture save file.
                fixture.SavePathOverride = Path.Combine(directory, "roster-expansion-fixture-" + Guid.NewGuid().ToString("N") + ".json");
                // Reassigning game points RequestCombat, ShowScreen and the other app methods at
                // the fixture.
                fixture.StartAdventure(); game = fixture;
                fieldJournal = fixtureJournal = new PortFieldJournal(fixture); fieldJournal.Load();
                excavation = new PortExcavation(fixture); excavation.Load();
                // The trail is built after excavation because its constructor takes it.
                fieldTrail = fixtureTrail = new PortFieldTrail(fixture, excavation); fieldTrail.Load();
                // Both handlers are removed again in finally.
                fixture.CombatEvent += HandleCombatEvent; fixture.AllyFired += firedObserver;
                // Checks the boss-slot mapping: 1, 16 and 25 map to boss-00, 2 and 17 to boss-01,
                // and 3 to its own creature key.
                proof.slotMapping = PortRosterAnimationFrames.BossKey(1) == "boss-00"
                    && PortRosterAnimationFrames.BossKey(16) == "boss-00"
                    && PortRosterAnimationFrames.BossKey(25) == "boss-00"
                    && PortRosterAnimationFrames.BossKey(2) == "boss-01"
                    && PortRosterAnimationFrames.BossKey(17) == "boss-01"
                    && PortRosterAnimationFrames.BossKey(3) == "creature-inferno-triceratops";
                if (!proof.slotMapping) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: repeated boss-slot rendering identity.");
                // Use the actual native controls rather than patching roster/inventory data.
                proof.nativeElaraPurchase = fixture.BuyAlly("crazybitch") && fixture.Level("crazybitch") > 0;
                proof.nativeAlissaPurchase = fixture.BuyAlly("yumi") && fixture.Level("yumi") > 0;
                if (!proof.nativeElaraPurchase || !proof.nativeAlissaPurchase) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: native Elara/Alissa purchase.");
                // Requires both a successful selection and stage 2 being the current stage.
                proof.stageTwoSelected = fixture.SelectStage(2) && fixture.State.currentStageLevel == 2;
                if (!proof.stageTwoSelected) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: native Stage 2 selection.");
                RequestCombat(); if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); }
                if (!fixture.State.inCombat) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: combat did not start.");
                ShowScreen("combat"); yield return end; yield return end;
                PortState fixtureState = fixture.State; fixtureState.enemies.Clear(); fixtureState.projectiles.Clear(); fixtureState.explosions.Clear(); fixtureState.invincibleTimer = 100f; fixtureState.activeCombatBuff = "";
                spawn.Invoke(fixture, null); PortEnemy boss = null; foreach (var enemy in fixtureState.enemies) if (enemy.isBoss) { boss = enemy; break; }
                // The stage 2 boss must carry imageIndex 1; its rows are checked against boss-01
                // below.
                if (boss == null || boss.imageIndex != 1) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: real Stage 2 boss spawn.");
                proof.bossName = boss.name; boss.x = fixture.OriginalCanvasWidth * .68f; boss.y = fixture.OriginalCanvasHeight * .5f; boss.targetX = boss.x; boss.targetY = boss.y; boss.health = boss.maxHealth = 100000f;
                yield return new WaitForSecondsRealtime(.35f); yield return end;
                int beforeSignals = combatView.RosterAllyAttackSignals;
                boss.x = fixtureState.player.x; boss.y = fixtureState.player.y; boss.radius = 180f; boss.targetX = boss.x; boss.targetY = boss.y;
                fire.Invoke(fixture, null); proof.shotsBeforeRetirement = fixtureState.projectiles.Count;
                foreach (var shot in fixtureState.projectiles) shot.damage = 1f;
                projectiles.Invoke(fixture, new object[] { .016f });
                // Stricter than the first probe: exactly two shots must exist before the step and
                // none after it.
                proof.sameTickRetirement = proof.shotsBeforeRetirement == 2 && fixtureState.projectiles.Count == 0;
                yield return end; yield return end;
                proof.allySignals = combatView.RosterAllyAttackSignals - beforeSignals;
                // Needs exactly two view signals plus both ally ids seen by the AllyFired
                // observer.
                proof.actualElaraAndAlissaShots = proof.allySignals == 2 && proof.sameTickRetirement && firedIds.Contains("crazybitch") && firedIds.Contains("yumi");
                RequireRosterRow("ally-crazybitch", 2); RequireRosterRow("ally-yumi", 2);
                BiomeCapture(Path.Combine(directory, "roster-expansion-native-ally-shots.png"));
                // Fails right away rather than waiting for the final check.
                if (!proof.actualElaraAndAlissaShots) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: actual same-tick ally shot events.");
                fixtureState.projectiles.Clear(); yield return new WaitForSecondsRealtime(.45f);
                // Same 4 px overlap geometry as in RunRosterAnimationSmoke.
                boss.radius = 60f; boss.x = fixtureState.player.x + boss.radius + fixtureState.player.radius - 4f; boss.y = fixtureState.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                yield return end; move.Invoke(fixture, new object[] { .016f }); yield return end; yield return end;
                proof.actualEmberContact = boss.contactTimer > 0f; RequireRosterRow("boss-01", 2); BiomeCapture(Path.Combine(directory, "roster-expansion-native-ember-contact.png"));
                yield return new WaitForSecondsRealtime(.45f);
                float hp = boss.health; damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end; yield return end;
                // The hit row 3 is checked against boss-01.
                proof.actualEmberHpDrop = boss.health < hp; RequireRosterRow("boss-01", 3); BiomeCapture(Path.Combine(directory, "roster-expansion-native-ember-hit.png"));
                var pose = PortWidgets.Rect(screenRoot, "Authored roster expansion pose QA", Width / 2f - 280f, 120f, 560f, 610f); preview = pose.gameObject;
                PortWidgets.Shape(pose, "QA backdrop", 0f, 0f, 560f, 610f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 2f);
                var heading = PortWidgets.Text(pose, "QA pose label", "", 16f, 12f, 528f, 72f, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(pose, "QA truth label", "Authored preview · ally hit/defeat have no gameplay event", 20f, 540f, 520f, 55f, 14, Color.white, TextAnchor.MiddleCenter, false);
                var rect = PortWidgets.Rect(pose, "Shared-sheet pose", 0f, 0f, 1f, 1f); var picture = rect.gameObject.AddComponent<RawImage>(); picture.raycastTarget = false;
                foreach (var identity in proof.identities) for (int row = 0; row < 5; row++) for (int column = 0; column < 4; column++)
                {
                    if (!PortRosterAnimationFrames.TryFrame(identity, row, column, out var frame)) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: missing sheet/metadata " + identity);
                    heading.text = identity + " · row " + row + " · frame " + column;
                    var size = frame.Size(220f); var at = frame.TopLeft(new Vector2(280f, 490f), size, false); rect.anchoredPosition = new Vector2(at.x, -at.y); rect.sizeDelta = size;
                    picture.texture = frame.texture; picture.uvRect = frame.uv; yield return end;
                    string file = "roster-expansion-" + identity + "-row" + row + "-frame" + column + ".png";
                    proof.poses.Add(new RosterExpansionPose { identity = identity, row = row, column = column, actualUv = picture.uvRect, matched = picture.texture == frame.texture && picture.uvRect == frame.uv, screenshot = file });
                    BiomeCapture(Path.Combine(directory, file));
                }
                // The preview is removed before the lethal hit.
                Destroy(preview); preview = null; yield return end;
                var view = combatView; int beforeDefeat = view.RosterDefeatEventCount;
                // Damage of health + 1 is always lethal.
                damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
                proof.defeatSignals = view.RosterDefeatEventCount - beforeDefeat;
                proof.actualEmberDefeat = proof.defeatSignals == 1 && !fixtureState.inCombat && fixtureState.bossDefeated;
                yield return new WaitForSecondsRealtime(.22f); yield return end;
                var defeatView = overlay != null ? overlay.GetComponentInChildren<PortRosterDefeatView>(false) : null;
                proof.actualResultOverlay = modalId == "bossResult" && defeatView != null && defeatView.Identity == "boss-01";
                BiomeCapture(Path.Combine(directory, "roster-expansion-native-ember-result-early.png"));
                yield return new WaitForSecondsRealtime(.50f); yield return end;
                proof.finalResultFrame = defeatView != null && defeatView.CurrentColumn == 3;
                BiomeCapture(Path.Combine(directory, "roster-expansion-native-ember-result-final.png"));
                // Every event flag must hold and exactly 60 poses must have been recorded.
                if (!proof.actualEmberContact || !proof.actualEmberHpDrop || !proof.actualEmberDefeat || !proof.actualResultOverlay || !proof.finalResultFrame || proof.poses.Count != 60) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: missing native event or authored pose evidence.");
                // Unlike the first probe, a single mismatched pose fails the run.
                foreach (var p in proof.poses) if (!p.matched) throw new Exception("PORT_ROSTER_EXPANSION_FAILED: UV mismatch.");
                Debug.Log("PORT_ROSTER_EXPANSION_OK: 60 authored frames, two real same-tick retired ally shots and Stage 2 Ember contact, HP, defeat/result.");
            }
            finally
            {
                // Unsubscribes only if the fixture was created.
                if (preview != null) Destroy(preview); if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; fixture.AllyFired -= firedObserver; }
                // Only fixture-built services are disposed; the originals are never disposed here.
                CloseModal(); fixtureTrail?.Dispose(); fixtureJournal?.Dispose();
                game = originalState; fieldJournal = originalJournal; excavation = originalDig; fieldTrail = originalTrail;
                // Destroying the holder also removes the fixture PortGame component.
                if (holder != null) Destroy(holder);
                originalState.enabled = originalEnabled; if (desktopInput != null) desktopInput.enabled = inputEnabled;
                ShowScreen("skillTree");
                // Reference checks on every swapped field, plus the original game's enabled flag
                // and save path.
                proof.restored = game == originalState && fieldJournal == originalJournal && excavation == originalDig && fieldTrail == originalTrail && originalState.enabled == originalEnabled && originalState.SavePathOverride == originalPath;
                // Written after the restore, so the restored flag is included in the JSON.
                File.WriteAllText(Path.Combine(directory, "roster-expansion-probe.json"), JsonUtility.ToJson(proof, true));
            }
        }
    }
}
