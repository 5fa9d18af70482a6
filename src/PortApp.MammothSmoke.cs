/*
 * Runs a self-checking smoke pass for the frost mammoth sprite sheet and writes the findings as
 * JSON. The coroutine snapshots the app's game, services, screen and input state, then swaps in an
 * isolated PortGame fixture with its own save file. It renders twenty sheet poses beside mirrored
 * copies and captures them in two batches. It then drives Stage 6 and Stage 21 boss fights through
 * non-public core methods found by reflection, checking walk, attack, contact, hit, defeat and
 * result views. Every step records into one MammothProof. The finally block restores the snapshot,
 * verifies it by reference and writes the report even when a step throws.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Each step that changes UI yields a WaitForEndOfFrame, so the frame renders before it is
        /// checked or captured. The directory receives the report, the fixture save and every PNG.
        /// </summary>
        private IEnumerator RunMammothSmoke(string directory)
        {
            // The directory is created before anything else, because the report check, the fixture
            // save path and all captures write into it. CreateDirectory does nothing when the
            // directory already exists.
            Directory.CreateDirectory(directory);
            string reportPath = Path.Combine(directory, "mammoth-probe.json");
            // A second run into the same directory stops here, before any state is touched, so an
            // earlier report is never replaced.
            MammothRequire(!File.Exists(reportPath), "refuse proof overwrite");
            MammothProof proof = new MammothProof();
            // Lines from here to the event-system fields snapshot everything the finally block
            // puts back and later compares, either by reference or by value.
            PortGame original = game;
            PortState oldState = original.State;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldDig = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            string oldPath = original.SavePathOverride;
            string oldScreen = currentScreen;
            bool oldCore = original.enabled;
            bool oldApp = enabled;
            bool oldGuard = isolatedPolicyInput;
            // Components that are absent are recorded as false, and restoration skips them through
            // the matching null checks.
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            EventSystem es = EventSystem.current;
            StandaloneInputModule module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            bool oldEvent = es != null && es.enabled;
            bool oldModule = module != null && module.enabled;
            bool oldRay = raycaster != null && raycaster.enabled;
            // The baseline check below requires this to be null, so the restore check can compare
            // the current selection against null.
            GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
            GameObject holder = null;
            GameObject preview = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            PortQaFrameCapture captures = null;
            // The observer is kept in a local so the exact delegate instance can be unsubscribed
            // in finally.
            Action<PortAlly, PortProjectile> fireObserver = null;
            // Counts AllyFired events from the ally whose id is "frost". It is reset to zero
            // before each wait for a shot, so each wait sees exactly its own shots.
            int frostSignals = 0;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Each lookup returns null when no non-public instance method of that name exists, and
            // the next require checks all three before any Invoke.
            var tick = typeof(PortGame).GetMethod("CombatTick", flags); var spawn = typeof(PortGame).GetMethod("SpawnBoss", flags); var damage = typeof(PortGame).GetMethod("DamageEnemy", flags);
            // One instance is reused for every end-of-frame wait.
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            try
            {
                // The run only starts from a known state: Welcome screen, no overlay, nothing
                // selected, event system and raycaster present, and time scale 1. This gives the
                // finally block defined values to restore.
                MammothRequire(currentScreen == "welcome" && overlay == null && oldSelection == null && es != null && raycaster != null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
                MammothRequire(tick != null && spawn != null && damage != null, "native Core methods");
                // The original game, this component, desktop input, the input module, the event
                // system and the raycaster are all disabled, so only this coroutine changes the
                // fixture. A coroutine keeps running on a disabled MonoBehaviour in Unity, so
                // disabling this component does not stop the run.
                isolatedPolicyInput = true; original.enabled = false; enabled = false; if (desktopInput != null) desktopInput.enabled = false; if (module != null) module.enabled = false; es.enabled = false; raycaster.enabled = false;
                // The fixture is disabled so Unity never calls its Update. Combat advances only
                // where this coroutine passes the reflected CombatTick to MammothTick.
                holder = new GameObject("Isolated Mammoth roster QA"); fixture = holder.AddComponent<PortGame>(); fixture.enabled = false;
                // A fresh 32-hex-digit Guid gives each run its own save file inside the directory,
                // away from the original game's save path. The finally block later checks that
                // this path was never changed.
                fixture.SavePathOverride = Path.Combine(directory, "mammoth-" + Guid.NewGuid().ToString("N") + ".json");
                MammothRequire(fixture.StartJourney(), "isolated Journey start");
                // The app fields are pointed at the fixture and at new service objects so screens
                // and handlers act on the fixture. LegacyJourney is set on the fixture before Load
                // runs.
                game = fixture; legacyJourney = legacy = new PortLegacyJourney(fixture); fixture.LegacyJourney = legacy; legacy.Load(); fieldJournal = journal = new PortFieldJournal(fixture); journal.Load();
                // The excavation object is built and loaded before the trail, because the trail
                // takes it as a constructor argument.
                excavation = new PortExcavation(fixture); excavation.Load(); fieldTrail = trail = new PortFieldTrail(fixture, excavation); trail.Load();
                fixture.CombatEvent += HandleCombatEvent; fireObserver = (cw, shot) => { if (cw != null && shot != null && cw.id == "frost") frostSignals++; }; fixture.AllyFired += fireObserver;
                // Frost ally and boss keys 6 and 21 must all resolve to the mammoth sheet, and
                // both boss numbers must use slot 5. Boss key 7 and the thunder ally resolve to
                // the thunder sheet, so the neighbouring slot stays separate.
                proof.mapping = PortRosterAnimationFrames.AllyKey("frost") == "creature-frost-mammoth" && PortRosterAnimationFrames.BossKey(6) == "creature-frost-mammoth" && PortRosterAnimationFrames.BossKey(21) == "creature-frost-mammoth" &&
                    PortDinoFrames.BossSlot(6) == 5 && PortDinoFrames.BossSlot(21) == 5 && PortRosterAnimationFrames.BossKey(7) == "ally-thunder" && PortRosterAnimationFrames.AllyKey("thunder") == "ally-thunder";
                MammothRequire(proof.mapping, "identity and adjacent slot mapping");
                // The skill tree screen is shown and one frame passes before the preview panel is
                // built under screenRoot.
                ShowScreen("skillTree"); yield return end;
                // A 560-wide panel at x = Width/2 - 280 is centred horizontally. It is destroyed
                // after the pose batches.
                RectTransform panel = PortWidgets.Rect(screenRoot, "Mammoth twenty-pose QA", Width / 2f - 280, 120, 560, 610); preview = panel.gameObject;
                PortWidgets.Shape(panel, "QA backdrop", 0, 0, 560, 610, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12, PortWidgets.TealLight, 2);
                Text title = PortWidgets.Text(panel, "QA pose title", "", 16, 12, 528, 70, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(panel, "Original label", "ORIGINAL", 20, 76, 200, 25, 14, Color.white, TextAnchor.MiddleCenter, false);
                PortWidgets.Text(panel, "Mirrored label", "MIRRORED", 340, 76, 200, 25, 14, Color.white, TextAnchor.MiddleCenter, false);
                // Both pose images start at size 1 with raycasting off. Each pose sets their
                // position, size, texture and UV rect.
                RectTransform rect = PortWidgets.Rect(panel, "Mammoth pose", 0, 0, 1, 1); RawImage picture = rect.gameObject.AddComponent<RawImage>(); picture.raycastTarget = false;
                RectTransform mirrorRect = PortWidgets.Rect(panel, "Mammoth mirrored pose", 0, 0, 1, 1); RawImage mirrorPicture = mirrorRect.gameObject.AddComponent<RawImage>(); mirrorPicture.raycastTarget = false;
                // Two batches of ten cover all twenty poses. Each batch gets its own capture
                // object, which is flushed and disposed before the next one starts.
                for (int batchIndex = 0; batchIndex < 2; batchIndex++)
                {
                    captures = new PortQaFrameCapture(directory, 10, 30f);
                    for (int i = batchIndex * 10; i < batchIndex * 10 + 10; i++)
                    {
                        // The sheet is read as four columns per row. For example, i = 9 gives row
                        // 2, column 1, and i = 19 gives row 4, column 3, so rows 0 to 4 are Idle,
                        // Walk, Attack, Hit and Defeat.
                        int row = i / 4, column = i % 4;
                        MammothRequire(PortRosterAnimationFrames.TryFrame("creature-frost-mammoth", row, column, out PortDinoFrames.Frame frame), "sheet and metadata row " + row + " column " + column);
                        MammothRequire(frame.footPivot.x >= 0f && frame.footPivot.x <= 1f && frame.footPivot.y >= 0f && frame.footPivot.y <= 1f, "valid foot pivot");
                        title.text = "Frost Mammoth · " + (row == 0 ? "Idle" : row == 1 ? "Walk" : row == 2 ? "Attack" : row == 3 ? "Hit / recovery" : "Defeat") + " · " + column;
                        // The pose is sized at 190 and placed from its foot pivot at (120, 490).
                        // The TopLeft y value is negated when written to anchoredPosition.
                        Vector2 size = frame.Size(190); Vector2 pos = frame.TopLeft(new Vector2(120, 490), size, false); rect.anchoredPosition = new Vector2(pos.x, -pos.y); rect.sizeDelta = size; picture.texture = frame.texture; picture.uvRect = frame.uv;
                        // The mirrored copy uses the flipped UV rect and a second anchor at x 440.
                        // The yield lets both images render before the check and the capture.
                        Rect mirroredUv = frame.Uv(true); Vector2 mirrorPos = frame.TopLeft(new Vector2(440, 490), size, true); mirrorRect.anchoredPosition = new Vector2(mirrorPos.x, -mirrorPos.y); mirrorRect.sizeDelta = size; mirrorPicture.texture = frame.texture; mirrorPicture.uvRect = mirroredUv; yield return end;
                        // A mirrored UV must start at the original xMax and have a negative width.
                        // For example, an original x of .25 and width of .25 must mirror to x .5
                        // and width -.25. The original UVs must also lie within 0..1.
                        MammothRequire(picture.texture == frame.texture && picture.uvRect == frame.uv && mirrorPicture.texture == frame.texture && mirrorPicture.uvRect == mirroredUv && mirroredUv.width < 0 && Mathf.Abs(mirroredUv.x - frame.uv.xMax) < .0001f && Mathf.Abs(mirroredUv.width + frame.uv.width) < .0001f && frame.uv.xMin >= 0 && frame.uv.xMax <= 1 && frame.uv.yMin >= 0 && frame.uv.yMax <= 1 && frame.Size(190).x > 0f && frame.Size(190).y > 0f, "native original/mirrored UV and size");
                        proof.mirrorChecks++;
                        string name = "mammoth-pose-row" + row + "-col" + column + ".png";
                        // The capture error text is appended to the message, so a failed request
                        // names its cause.
                        MammothRequire(captures.Capture(Path.Combine(directory, name)), "async pose capture: " + captures.Error);
                        // Row 1, column 3 is i = 7, the last Walk frame, and the final count check
                        // requires it to have been reached.
                        if (row == 1 && column == 3) proof.lastWalkMirrorChecked = true; proof.poses.Add(name);
                        frame = default(PortDinoFrames.Frame);
                    }
                    // Flush waits until the batch's writes finish. The counts and any error are
                    // added to the proof before the require, so the report still holds them if the
                    // batch fails.
                    yield return captures.Flush(); proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written; if(!captures.Succeeded)proof.captureError=captures.Error; MammothRequire(captures.Succeeded && captures.Requested == 10 && captures.Written == 10, "pose batch complete");
                    captures.Dispose();
                    // The field is cleared after disposal so the finally block does not dispose
                    // the same capture object again.
                    captures = null;
                }
                // The expected value here is 20, one file name per pose, and the final count check
                // asserts it.
                proof.authoredPngs = proof.poses.Count; Destroy(preview); preview = null; yield return end;
                // Tokens and points are raised to 1000 so the native purchase can succeed, and the
                // ally level must then be above zero.
                PortState state = fixture.State; state.bossTokens = 1000; state.prestigePoints = 1000; proof.purchased = fixture.BuyAlly("frost") && fixture.Level("frost") > 0; MammothRequire(proof.purchased, "native frost purchase");
                // Unlocking up to stage 21 lets both stages 6 and 21 be selected. When a buff
                // choice is pending, the first offered buff is taken and its modal closed, so
                // combat can begin.
                state.maxStageUnlocked = 21; MammothRequire(fixture.SelectStage(6), "native Stage 6 selection"); RequestCombat(); if (state.pendingCombatChoice) { fixture.ChooseCombatBuff(state.buffChoiceIds[0]); CloseModal(); } MammothRequire(state.inCombat, "Stage 6 combat");
                // Two frames pass so the combat view is built before any actor is read from it.
                ShowScreen("combat"); yield return end; yield return end; Wave29Guard(state);
                // When several allies have the id "frost", the last one in the list is used.
                PortAlly ally = null; foreach (PortAlly c in state.allies) if (c.id == "frost") ally = c;
                MammothRequire(ally != null, "purchased frost actor present");
                // Setting the target equal to the position keeps the player still. One tick then
                // settles the actors before tracing begins.
                state.player.x = fixture.OriginalCanvasWidth * .2f; state.player.y = fixture.OriginalCanvasHeight * .52f; state.player.targetX = state.player.x; state.player.targetY = state.player.y; MammothTick(fixture, tick, null); yield return end;
                MammothTrace allyWalk = new MammothTrace { role = "ally", action = "walk", row = 1 }; proof.traces.Add(allyWalk); float allyX = ally.x;
                // A click 390 units to the right of the player starts native movement, which the
                // ally walk trace then observes.
                MammothRequire(fixture.CanvasClick(state.player.x + 390, state.player.y), "native movement click"); float started = Time.unscaledTime;
                // The loop samples until four observations are recorded or 2.2 seconds of real
                // time pass. Each sample happens after a tick and its rendered frame.
                while (Time.unscaledTime - started < 2.2f && allyWalk.next < 4) { MammothTick(fixture, tick, allyWalk); yield return end; MammothObserve(allyWalk, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("frost"), null, directory); }
                // The trace only counts as movement if the ally's x changed by more than 1 unit.
                // The player target is then reset to stop further walking.
                allyWalk.coreMoved = Mathf.Abs(ally.x - allyX) > 1f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // The frost ally is taken out so the boss walk is observed alone. The boss is the
                // first enemy with isBoss set after the reflected spawn.
                state.allies.Remove(ally); MammothSpawnGuard(state, fixture); spawn.Invoke(fixture, null); PortEnemy boss = null; foreach (PortEnemy e in state.enemies) if (e.isBoss) { boss = e; break; }
                // Stage 6 must spawn image index 5 with the matching catalog name. BossKey takes
                // imageIndex + 1, so 5 checks key 6.
                proof.stage6Spawn = boss != null && boss.imageIndex == 5 && boss.name == PortCatalog.BossNames[5] && PortRosterAnimationFrames.BossKey(boss.imageIndex + 1) == "creature-frost-mammoth";
                // The native maximum HP is stored before it is overwritten, because the Stage 21
                // check compares against it.
                MammothRequire(proof.stage6Spawn, "native Stage 6 boss/name/resource"); proof.stage6Name = boss.name; proof.stage6NativeHp = boss.maxHealth;
                // HP is raised to 100000 so ticks cannot kill the boss, and its target is set 300
                // units to the left so it walks.
                boss.health = boss.maxHealth = 100000; boss.x = fixture.OriginalCanvasWidth * .8f; boss.y = fixture.OriginalCanvasHeight * .35f; boss.targetX = boss.x - 300; boss.targetY = boss.y;
                MammothTrace bossWalk = new MammothTrace { role = "boss", action = "walk", row = 1 }; proof.traces.Add(bossWalk); float bossX = boss.x; started = Time.unscaledTime;
                while (Time.unscaledTime - started < 2.2f && bossWalk.next < 4) { MammothTick(fixture, tick, bossWalk); yield return end; MammothObserve(bossWalk, new Vector2(boss.x, boss.y), boss.radius, 0f, null, directory); }
                // The ally is put back into the list for the attack phases that follow.
                bossWalk.coreMoved = Mathf.Abs(boss.x - bossX) > 1f; state.allies.Add(ally); state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // The boss is centred on the player with radius 180 so the frost ally has a target
                // in reach. The cue counter is snapshotted to measure one shot.
                boss.wanderTimer = 0f; boss.x = state.player.x; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.radius = 180f; int beforeCue = combatView.RosterAllyAttackSignals; frostSignals = 0;
                MammothTrace allyAttack = new MammothTrace { role = "ally", action = "attack", row = 2 }; proof.traces.Add(allyAttack); started = Time.unscaledTime;
                while (Time.unscaledTime - started < 1.5f && frostSignals == 0) { MammothTick(fixture, tick, allyAttack); yield return end; }
                // A shot passes only with exactly one signal, no projectile left afterwards and
                // exactly one new attack cue in the combat view.
                proof.allyFired = frostSignals == 1; proof.sameTickRetired = state.projectiles.Count == 0; proof.oneAllyCue = combatView.RosterAllyAttackSignals - beforeCue == 1;
                // Once the shot lands, the boss shrinks and moves to 79% of the width, and the
                // next ticks follow the ally's attack pose.
                MammothRequire(proof.allyFired && proof.sameTickRetired && proof.oneAllyCue, "native same-tick frost shot/cue"); boss.radius = 60f; boss.x = fixture.OriginalCanvasWidth * .79f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                MammothObserve(allyAttack, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("frost"), null, directory); started = Time.unscaledTime;
                // Sampling stops once the trace has returned and holds four observations, or after
                // .65 seconds.
                while (Time.unscaledTime - started < .65f && (!allyAttack.returned || allyAttack.next < 4)) { MammothTick(fixture, tick, allyAttack); yield return end; MammothObserve(allyAttack, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("frost"), null, directory); }
                // The next wait passes no trace, so it only proves that a second frost shot fires
                // and retires its projectile.
                boss.radius = 180f; boss.x = state.player.x; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; frostSignals = 0; started = Time.unscaledTime;
                while (Time.unscaledTime - started < 1.5f && frostSignals == 0) { MammothTick(fixture, tick, null); yield return end; } MammothRequire(frostSignals == 1 && state.projectiles.Count == 0, "shared-role native frost shot");
                // DamageEnemy is invoked with the boss, 1 damage, the boss position and false, and
                // one frame renders the hit.
                boss.radius = 60f; boss.x = fixture.OriginalCanvasWidth * .79f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; float beforeHp = boss.health; damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end;
                // The ally and boss are bound on the same mammoth sheet. Neither binding may
                // collide.
                bool sharedAlly = Wave29BindRole("creature-frost-mammoth", new Vector2(ally.x, ally.y), 32f, out Wave29BoundPicture allyBound, out bool collidingAlly);
                bool sharedHit = Wave29BindRole("creature-frost-mammoth", new Vector2(boss.x, boss.y), boss.radius, out Wave29BoundPicture bossBound, out bool collidingBoss);
                // The two actors must use different images, and the boss must be drawn wider than
                // 1.2 times the ally; an ally 40 wide needs a boss wider than 48. Both foot errors
                // must be at most 15.
                proof.sharedDistinct = sharedAlly && sharedHit && !collidingAlly && !collidingBoss && allyBound.image != bossBound.image && bossBound.width > allyBound.width * 1.2f && allyBound.footError <= 15f && bossBound.footError <= 15f;
                // The check passes only while the ally shows row 2, Attack, and the boss shows row
                // 3, Hit, after the HP drop.
                proof.sharedAttackHit = proof.sharedDistinct && boss.health < beforeHp && allyBound.row == 2 && bossBound.row == 3;
                MammothRequire(proof.sharedAttackHit, "independent ally attack and boss HP-hit actors");
                BiomeCapture(Path.Combine(directory, "mammoth-shared-ally-attack-boss-hit.png")); proof.eventPngs++;
                boss.radius = 180f; boss.x = state.player.x; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; frostSignals = 0;
                // This four-shot capture object collects the ally and boss evidence traces, two
                // captures from each.
                MammothTrace allyEvidence = new MammothTrace { role = "ally", action = "attack-evidence", row = 2 }; proof.traces.Add(allyEvidence); captures = new PortQaFrameCapture(directory, 4, 30f); started = Time.unscaledTime;
                while (Time.unscaledTime - started < 1.5f && frostSignals == 0) { MammothTick(fixture, tick, allyEvidence); yield return end; }
                MammothRequire(frostSignals == 1 && state.projectiles.Count == 0, "second native frost shot"); boss.radius = 60f; boss.x = fixture.OriginalCanvasWidth * .79f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                MammothObserve(allyEvidence, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("frost"), captures, directory); started = Time.unscaledTime;
                while (Time.unscaledTime - started < .65f && (!allyEvidence.returned || allyEvidence.next < 4)) { MammothTick(fixture, tick, allyEvidence); yield return end; MammothObserve(allyEvidence, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("frost"), captures, directory); }
                // The ally and projectiles are removed so only contact hurts the player. The boss
                // is placed 10 units beyond touching; for radii 60 and 20 that puts it 90 units
                // right of the player.
                state.allies.Remove(ally); state.projectiles.Clear(); boss.radius = 60f; boss.x = state.player.x + boss.radius + state.player.radius + 10f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                // After one tick apart, the boss is moved 4 units into overlap, 76 in that
                // example. A tick there must start the contact timer.
                MammothTick(fixture, tick, null); yield return end; boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.targetX = boss.x; MammothTrace bossAttack = new MammothTrace { role = "boss", action = "contact-attack", row = 2 }; proof.traces.Add(bossAttack); MammothTick(fixture, tick, bossAttack); yield return end; proof.stage6Contact = boss.contactTimer > 0f; MammothRequire(proof.stage6Contact, "native Stage 6 contact timer"); MammothObserve(bossAttack, new Vector2(boss.x, boss.y), boss.radius, 0f, null, directory); started = Time.unscaledTime;
                while (Time.unscaledTime - started < .65f && (!bossAttack.returned || bossAttack.next < 4)) { MammothTick(fixture, tick, bossAttack); yield return end; MammothObserve(bossAttack, new Vector2(boss.x, boss.y), boss.radius, 0f, null, directory); }
                // Each iteration re-pins the boss in overlap. Contact counts when the timer rises
                // by more than .001 over its value before the tick.
                MammothTrace bossEvidence = new MammothTrace { role = "boss", action = "contact-evidence", row = 2 }; proof.traces.Add(bossEvidence); started = Time.unscaledTime; bool waveBossContact = false;
                while (Time.unscaledTime - started < 1.3f && !waveBossContact) { boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; float previous = boss.contactTimer; MammothTick(fixture, tick, bossEvidence); yield return end; waveBossContact = boss.contactTimer > previous + .001f; } MammothRequire(waveBossContact, "second native Stage 6 contact");
                MammothObserve(bossEvidence, new Vector2(boss.x, boss.y), boss.radius, 0f, captures, directory); started = Time.unscaledTime;
                while (Time.unscaledTime - started < .65f && (!bossEvidence.returned || bossEvidence.next < 4)) { MammothTick(fixture, tick, bossEvidence); yield return end; MammothObserve(bossEvidence, new Vector2(boss.x, boss.y), boss.radius, 0f, captures, directory); }
                // A total of 4 writes means one ally pair and one boss pair.
                yield return captures.Flush(); proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written; if(!captures.Succeeded)proof.captureError=captures.Error; MammothRequire(captures.Succeeded && captures.Requested == 4 && captures.Written == 4, "two native attack evidence pairs"); captures.Dispose(); captures = null;
                // Traces are judged only now, after all observations, and the first failing trace
                // names its role and action.
                foreach (MammothTrace trace in proof.traces) { trace.passed = MammothTracePassed(trace); MammothRequire(trace.passed, "real-delta " + trace.role + " " + trace.action + " trace"); }
                beforeHp = boss.health; damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end;
                // A 1-damage hit must lower HP and bind the boss to row 3 without a collision.
                proof.stage6Hit = boss.health < beforeHp && Wave29BindRole("creature-frost-mammoth", new Vector2(boss.x, boss.y), boss.radius, out bossBound, out collidingBoss) && !collidingBoss && bossBound.row == 3; MammothRequire(proof.stage6Hit, "native Stage 6 HP drop/hit row"); BiomeCapture(Path.Combine(directory, "mammoth-stage6-hit.png")); proof.eventPngs++;
                // Damage of health + 1 is always lethal. It must raise exactly one defeat event,
                // end combat and mark the boss defeated.
                int beforeDefeat = combatView.RosterDefeatEventCount; damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false }); proof.stage6DefeatSignals = combatView.RosterDefeatEventCount - beforeDefeat; proof.stage6Defeat = proof.stage6DefeatSignals == 1 && !state.inCombat && state.bossDefeated; MammothRequire(proof.stage6Defeat, "native Stage 6 single defeat");
                // After .22 real seconds the result overlay must already be showing the mammoth
                // with its defeat column at 1 or 2.
                yield return new WaitForSecondsRealtime(.22f); yield return end; PortRosterDefeatView result = overlay != null ? overlay.GetComponentInChildren<PortRosterDefeatView>() : null;
                proof.stage6EarlyResult = modalId == "bossResult" && result != null && result.Identity == "creature-frost-mammoth" && result.CurrentColumn >= 1 && result.CurrentColumn < 3; MammothRequire(proof.stage6EarlyResult, "native Stage 6 early result identity"); BiomeCapture(Path.Combine(directory, "mammoth-stage6-result-early.png")); proof.eventPngs++;
                // After .5 more seconds the result view must have reached its last column, 3.
                yield return new WaitForSecondsRealtime(.5f); yield return end; proof.stage6FinalResult = result != null && result.CurrentColumn == 3; MammothRequire(proof.stage6FinalResult, "native Stage 6 final defeat pose"); BiomeCapture(Path.Combine(directory, "mammoth-stage6-result-final.png")); proof.eventPngs++;
                // The result modal is closed and the flow returns to the skill tree, then repeats
                // stage selection and buff handling for stage 21.
                CloseModal(); ShowScreen("skillTree"); yield return end; MammothRequire(fixture.SelectStage(21), "native Stage 21 selection"); RequestCombat(); if (state.pendingCombatChoice) { fixture.ChooseCombatBuff(state.buffChoiceIds[0]); CloseModal(); } MammothRequire(state.inCombat, "Stage 21 combat");
                // All allies are cleared, so the Stage 21 boss is alone for the contact checks.
                ShowScreen("combat"); yield return end; yield return end; Wave29Guard(state); state.allies.Clear(); MammothSpawnGuard(state, fixture); spawn.Invoke(fixture, null); boss = null; foreach (PortEnemy e in state.enemies) if (e.isBoss) { boss = e; break; }
                // Stage 21 uses image index 20. Its untouched native HP must be exactly 3.8125
                // times the Stage 6 value within .001, and its name must differ from Stage 6.
                proof.stage21Spawn = boss != null && boss.imageIndex == 20 && boss.name == PortCatalog.BossNames[20] && PortRosterAnimationFrames.BossKey(boss.imageIndex + 1) == "creature-frost-mammoth"; MammothRequire(proof.stage21Spawn, "native Stage 21 boss/name/resource"); proof.stage21Name = boss.name; proof.stage21NativeHp = boss.maxHealth; proof.stage21Stats = boss.health > 0f && Mathf.Approximately(boss.health, boss.maxHealth) && Mathf.Abs(proof.stage21NativeHp / proof.stage6NativeHp - 3.8125f) < .001f && boss.name != proof.stage6Name; MammothRequire(proof.stage21Stats, "Stage 21 native HP/name variant");
                // The same outside-then-overlap placement, from a new player spot, must start
                // contact and show row 2.
                boss.health = boss.maxHealth = 100000; state.player.x = fixture.OriginalCanvasWidth * .22f; state.player.y = fixture.OriginalCanvasHeight * .53f; state.player.targetX = state.player.x; state.player.targetY = state.player.y; boss.x = state.player.x + boss.radius + state.player.radius + 10f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f; MammothTick(fixture, tick, null); yield return end; boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.targetX = boss.x; MammothTick(fixture, tick, null); yield return end; proof.stage21Contact = boss.contactTimer > 0f && Wave29BindRole("creature-frost-mammoth", new Vector2(boss.x, boss.y), boss.radius, out bossBound, out collidingBoss) && !collidingBoss && bossBound.row == 2; MammothRequire(proof.stage21Contact, "native Stage 21 contact pose");
                // Stage 21 repeats the hit-row and single-defeat checks with the same damage
                // calls.
                beforeHp = boss.health; damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end; proof.stage21Hit = boss.health < beforeHp && Wave29BindRole("creature-frost-mammoth", new Vector2(boss.x, boss.y), boss.radius, out bossBound, out collidingBoss) && !collidingBoss && bossBound.row == 3; MammothRequire(proof.stage21Hit, "native Stage 21 hit pose"); beforeDefeat = combatView.RosterDefeatEventCount; damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false }); proof.stage21DefeatSignals = combatView.RosterDefeatEventCount - beforeDefeat; proof.stage21Defeat = proof.stage21DefeatSignals == 1 && !state.inCombat && state.bossDefeated; MammothRequire(proof.stage21Defeat, "native Stage 21 single defeat");
                // A single .72-second wait must land the result view on the final column.
                yield return new WaitForSecondsRealtime(.72f); yield return end; result = overlay != null ? overlay.GetComponentInChildren<PortRosterDefeatView>() : null; proof.stage21Result = modalId == "bossResult" && result != null && result.Identity == "creature-frost-mammoth" && result.CurrentColumn == 3; MammothRequire(proof.stage21Result, "native Stage 21 result identity/final pose"); BiomeCapture(Path.Combine(directory, "mammoth-stage21-result-final.png")); proof.eventPngs++;
                // The expected totals are 20 sheet poses, 20 mirror checks, 24 async captures (20
                // plus 4) and five event captures: the shared hit, the Stage 6 hit, the early and
                // final results, and the Stage 21 result.
                MammothRequire(proof.authoredPngs == 20 && proof.mirrorChecks == 20 && proof.lastWalkMirrorChecked && proof.asyncRequested == 24 && proof.asyncWritten == 24 && proof.eventPngs == 5, "bounded image counts");
                // This interim value becomes "passed" only if the restoration checks in finally
                // also hold.
                proof.outcome = "passed-pending-restoration";
            }
            finally
            {
                // Cleanup runs whether the steps finished or threw. Captures is non-null only when
                // a batch was interrupted.
                if (preview != null) Destroy(preview); captures?.Dispose();
                if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; if (fireObserver != null) fixture.AllyFired -= fireObserver; }
                // The fixture's services are disposed before the app fields are pointed back at
                // the saved originals.
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose(); game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                // Unity destroys the holder, and the fixture with it, at the end of the frame. All
                // enabled flags are restored from the snapshot before the modal is closed and the
                // saved screen shown.
                if (holder != null) Destroy(holder); original.enabled = oldCore; enabled = oldApp; isolatedPolicyInput = oldGuard; if (desktopInput != null) desktopInput.enabled = oldDesktop; if (module != null) module.enabled = oldModule; if (es != null) es.enabled = oldEvent; if (raycaster != null) raycaster.enabled = oldRay; CloseModal(); ShowScreen(oldScreen);
                // Game and services are compared by reference, and the save path by value, against
                // the snapshot.
                proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState) && original.SavePathOverride == oldPath; proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail); proof.screenRestored = currentScreen == oldScreen && overlay == null;
                // The outcome becomes "passed" only when every restore group holds and the steps
                // had reached their end. The report is written in both cases.
                proof.inputRestored = isolatedPolicyInput == oldGuard && (desktopInput == null || desktopInput.enabled == oldDesktop) && (es == null || es.enabled == oldEvent) && (module == null || module.enabled == oldModule) && (raycaster == null || raycaster.enabled == oldRay) && (es == null || es.currentSelectedGameObject == oldSelection); proof.enabledRestored = original.enabled == oldCore && enabled == oldApp; proof.restored = proof.stateRestored && proof.servicesRestored && proof.screenRestored && proof.inputRestored && proof.enabledRestored; proof.outcome = proof.restored && proof.outcome == "passed-pending-restoration" ? "passed" : "failed"; File.WriteAllText(reportPath, JsonUtility.ToJson(proof, true)); Debug.Log("PORT_MAMMOTH_RESTORED: " + proof.restored);
            }
            // The report is already on disk, so a failed restoration still leaves its evidence
            // before this require runs.
            MammothRequire(proof.outcome == "passed", "focused Mammoth proof/restoration");
            Debug.Log("PORT_MAMMOTH_OK: 20 native previews, two actor-bound attack pairs, real frost shot and Stage 6/21 boss events.");
        }
    }
}
