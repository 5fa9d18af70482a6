/*
 * Runs a self-contained smoke test of the Brachiosaurus art and its combat hooks on a throwaway
 * PortGame, records each result in a Brachiosaurus76Proof and writes that proof as JSON. It
 * snapshots the live game, its services, the current screen and the input components, then
 * disables live input and swaps a fixture game and fresh services into the shared fields. With the
 * fixture in place it checks the key and slot mapping and renders twenty poses with original and
 * mirrored UVs, capturing each as a PNG. It then drives a Stage 15 fight through the private
 * CombatTick, SpawnBoss and DamageEnemy methods, with a titan ally. The finally block restores
 * every snapshot and compares it with the saved value before writing the report, so a run only
 * passes when the test and the restoration both succeed.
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
        /// The directory must not already hold a report with the fixed name, so each run needs a
        /// fresh or emptied directory. All pose, evidence and event PNGs and the fixture save file
        /// are written there too.
        /// </summary>
        private IEnumerator RunBrachiosaurus76Smoke(string directory)
        {
            Directory.CreateDirectory(directory);
            var reportPath = Path.Combine(directory, "brachiosaurus76-probe.json");
            // The run stops before any state is touched if a previous report exists at this path.
            Brachiosaurus76Require(!File.Exists(reportPath), "refuse proof overwrite");
            var proof = new Brachiosaurus76Proof();
            // These old* locals snapshot everything the run replaces or disables. The finally
            // block restores from them and then compares against them to fill the proof's restored
            // flags.
            var original = game;
            var oldState = original.State;
            proof.startupReferenceWidth = Width;
            proof.startupReferenceHeight = Height;
            // The reference canvas must already be 1600 by 900, within one unit, before the
            // coroutine yields for the first time.
            Brachiosaurus76Require(Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f, "configured canvas before first screen / probe yield");
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            var oldPath = original.SavePathOverride;
            var oldScreen = currentScreen;
            var oldCore = original.enabled;
            var oldApp = enabled;
            var oldGuard = isolatedPolicyInput;
            // A missing desktopInput is recorded as disabled, and the restore step skips it.
            var oldDesktop = desktopInput != null && desktopInput.enabled;
            var es = UnityEngine.EventSystems.EventSystem.current;
            var module = es != null ? es.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>() : null;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            var oldEvent = es != null && es.enabled;
            var oldModule = module != null && module.enabled;
            var oldRay = raycaster != null && raycaster.enabled;
            // The current selection is kept only so the input check in finally can confirm it is
            // unchanged.
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            GameObject holder = null;
            GameObject preview = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            PortQaFrameCapture captures = null;
            Action<PortAlly, PortProjectile> fireObserver = null;
            var titanSignals = 0;
            // CombatTick, SpawnBoss and DamageEnemy are private instance methods of PortGame, so
            // they are fetched by reflection. GetMethod returns null for any name it cannot find,
            // which the check further down catches.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var tick = typeof(PortGame).GetMethod("CombatTick", flags);
            var spawn = typeof(PortGame).GetMethod("SpawnBoss", flags);
            var damage = typeof(PortGame).GetMethod("DamageEnemy", flags);
            // One WaitForEndOfFrame instance is reused for every end-of-frame wait below.
            var end = new WaitForEndOfFrame();
            try
            {
                // Required baseline: the Welcome screen with no overlay, nothing selected, an
                // EventSystem and a GraphicRaycaster present, and a time scale of 1.
                Brachiosaurus76Require(oldScreen == "welcome" && overlay == null && oldSelection == null && es != null && raycaster != null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
                Brachiosaurus76Require(tick != null && spawn != null && damage != null, "native Core methods");
                // From here on the live game, this component's own updates, desktop input, the
                // input module, the EventSystem and the canvas raycaster are all switched off, so
                // only this coroutine moves the fixture.
                isolatedPolicyInput = true;
                original.enabled = false;
                enabled = false;
                if (desktopInput != null) desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = false;
                raycaster.enabled = false;

                holder = new GameObject("Isolated Brachiosaurus76 roster QA");
                // The fixture component is disabled at once so Unity sends it no Update messages.
                // Its combat advances only through the reflected CombatTick.
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                // A GUID in "N" format gives each run its own 32-hex-digit save file inside the
                // test directory, so the fixture never writes to the live save path.
                fixture.SavePathOverride = Path.Combine(directory, "brachiosaurus76-" + Guid.NewGuid().ToString("N") + ".json");
                Brachiosaurus76Require(fixture.StartJourney(), "isolated Journey start");
                // The fixture and the new services go into the same fields the app normally reads,
                // so screens and views built after this point show the fixture. Excavation is
                // created before the trail because the trail constructor takes it.
                game = fixture;
                legacyJourney = legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                legacy.Load();
                fieldJournal = journal = new PortFieldJournal(fixture);
                journal.Load();
                excavation = new PortExcavation(fixture);
                excavation.Load();
                fieldTrail = trail = new PortFieldTrail(fixture, excavation);
                trail.Load();
                fixture.CombatEvent += HandleCombatEvent;
                // Only shots fired by an ally whose id is "titan" are counted. The delegate is
                // kept in a local so finally can unsubscribe it.
                fireObserver = (by, shot) => { if (by != null && shot != null && by.id == "titan") titanSignals++; };
                fixture.AllyFired += fireObserver;
                // The titan ally and the Stage 15 boss must share the brachiosaurus key, and boss
                // slot 14 is the zero-based slot for stage 15. The Stage 14 boss and the ripper
                // ally must resolve to the smilodon key, which guards against an off-by-one
                // between neighbouring slots.
                proof.mapping = PortRosterAnimationFrames.AllyKey("titan") == "creature-brachiosaurus" &&
                    PortRosterAnimationFrames.BossKey(15) == "creature-brachiosaurus" && PortDinoFrames.BossSlot(15) == 14 &&
                    PortCatalog.Find("titan").name == "Brachiosaurus" && PortCatalog.BossNames[14] == "Ancient Brachiosaurus" &&
                    PortRosterAnimationFrames.BossKey(14) == "creature-smilodon" && PortRosterAnimationFrames.AllyKey("ripper") == "creature-smilodon";
                Brachiosaurus76Require(proof.mapping, "identity and adjacent slot mapping");

                // Yielding one frame lets the layout apply. The forced canvas update then makes
                // Width and Height current before they are read.
                yield return null;
                Canvas.ForceUpdateCanvases();
                proof.width = Screen.width;
                proof.height = Screen.height;
                proof.referenceWidth = Width;
                proof.referenceHeight = Height;
                // The reference canvas must still be 1600 by 900, and the physical screen must be
                // exactly 1600 by 900 or 1280 by 720.
                proof.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f && Mathf.Abs(Height - 900f) < 1f &&
                    ((proof.width == 1600 && proof.height == 900) || (proof.width == 1280 && proof.height == 720));
                Brachiosaurus76Require(proof.referenceLayoutReady, "native reference canvas before Hub construction");
                // The skill tree screen serves as the host for the temporary preview panel.
                ShowScreen("skillTree"); yield return end;
                // The panel is 560 wide and centred horizontally. At a width of 1600 its left edge
                // sits at 800 - 280 = 520.
                var previewRect = PortWidgets.Rect(screenRoot, "Brachiosaurus76 twenty-pose QA", Width / 2f - 280f, 120f, 560f, 610f);
                preview = previewRect.gameObject;
                PortWidgets.Shape(previewRect, "QA backdrop", 0, 0, 560, 610, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 2f);
                var title = PortWidgets.Text(previewRect, "QA pose title", "", 16, 12, 528, 70, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(previewRect, "Original label", "ORIGINAL", 20, 76, 200, 25, 14, Color.white, TextAnchor.MiddleCenter, false);
                PortWidgets.Text(previewRect, "Mirrored label", "MIRRORED", 340, 76, 200, 25, 14, Color.white, TextAnchor.MiddleCenter, false);
                // Both pose rects start at 1 by 1 and are resized for each frame. Neither image is
                // a raycast target, so neither can block or take input.
                var rect = PortWidgets.Rect(previewRect, "Brachiosaurus76 pose", 0, 0, 1, 1);
                var picture = rect.gameObject.AddComponent<RawImage>();
                picture.raycastTarget = false;
                var mirrorRect = PortWidgets.Rect(previewRect, "Brachiosaurus76 mirrored pose", 0, 0, 1, 1);
                var mirrorPicture = mirrorRect.gameObject.AddComponent<RawImage>();
                mirrorPicture.raycastTarget = false;

                // There are two batches of ten poses, twenty in all. Index i maps to row i / 4 and
                // column i % 4, so rows 0 to 4 each have columns 0 to 3. For example, i = 7 gives
                // row 1, column 3.
                for (var batchIndex = 0; batchIndex < 2; batchIndex++)
                {
                    // Each batch gets a new capture object, and it must report exactly ten
                    // requested and ten written images after its flush.
                    captures = new PortQaFrameCapture(directory, 10, 30f);
                    for (var i = batchIndex * 10; i < batchIndex * 10 + 10; i++)
                    {
                        var row = i / 4; var column = i % 4;
                        PortDinoFrames.Frame frame;
                        // Each grid cell must resolve to a frame, and its foot pivot must lie
                        // inside the unit square.
                        Brachiosaurus76Require(PortRosterAnimationFrames.TryFrame("creature-brachiosaurus", row, column, out frame), "sheet and metadata row " + row + " column " + column);
                        Brachiosaurus76Require(frame.footPivot.x >= 0f && frame.footPivot.x <= 1f && frame.footPivot.y >= 0f && frame.footPivot.y <= 1f, "valid foot pivot");
                        // Row index to pose name: 0 Idle, 1 Walk, 2 Attack, 3 Hit / recovery, any
                        // higher row Defeat.
                        title.text = "Brachiosaurus · " + (row == 0 ? "Idle" : row == 1 ? "Walk" : row == 2 ? "Attack" : row == 3 ? "Hit / recovery" : "Defeat") + " · " + column;
                        // Both copies use the frame's size for 140 units. Their foot points are
                        // (120, 490) and (440, 490), so they sit 320 apart. Negating the y turns
                        // TopLeft's downward offset into the rect's anchored y.
                        var size = frame.Size(140f);
                        var p = frame.TopLeft(new Vector2(120f, 490f), size, false);
                        rect.anchoredPosition = new Vector2(p.x, -p.y);
                        rect.sizeDelta = size;
                        picture.texture = frame.texture; picture.uvRect = frame.uv;
                        // The mirrored copy takes Uv(true) and the mirrored flag for TopLeft, so
                        // the foot pivot is placed on the flipped side.
                        var mirroredUv = frame.Uv(true);
                        var mp = frame.TopLeft(new Vector2(440f, 490f), size, true);
                        mirrorRect.anchoredPosition = new Vector2(mp.x, -mp.y);
                        mirrorRect.sizeDelta = size;
                        mirrorPicture.texture = frame.texture; mirrorPicture.uvRect = mirroredUv;
                        // The checks below run only after the frame has rendered with these
                        // textures.
                        yield return end;
                        // The mirrored UV must start at the original's xMax and have the same
                        // width with a negative sign. For example, an original x of 0.25 with
                        // width 0.25 gives a mirror x of 0.5 with width -0.25. The original UV
                        // must stay inside 0 to 1, and the size must be positive.
                        Brachiosaurus76Require(picture.texture == frame.texture && picture.uvRect == frame.uv && mirrorPicture.texture == frame.texture && mirrorPicture.uvRect == mirroredUv && mirroredUv.width < 0f && Mathf.Abs(mirroredUv.x - frame.uv.xMax) < 0.0001f && Mathf.Abs(mirroredUv.width + frame.uv.width) < 0.0001f && frame.uv.xMin >= 0f && frame.uv.xMax <= 1f && frame.uv.yMin >= 0f && frame.uv.yMax <= 1f && frame.Size(140f).x > 0f && frame.Size(140f).y > 0f, "native original/mirrored UV and size");
                        proof.mirrorChecks++;
                        var name = "brachiosaurus76-pose-row" + row + "-col" + column + ".png";
                        // Capture queues the PNG write asynchronously, so a false result carries
                        // the capture's error text in the label.
                        Brachiosaurus76Require(captures.Capture(Path.Combine(directory, name)), "async pose capture: " + captures.Error);
                        // Row 1, column 3 is the last walk pose (i = 7). This flag confirms that
                        // the loop reached it.
                        if (row == 1 && column == 3) proof.lastWalkMirrorChecked = true;
                        proof.poses.Add(name);
                        frame = default(PortDinoFrames.Frame);
                    }
                    // Waiting on Flush holds the coroutine until every queued write for this batch
                    // has finished. Only after that are the counts added to the proof.
                    yield return captures.Flush();
                    proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written;
                    if (!captures.Succeeded) proof.captureError = captures.Error;
                    Brachiosaurus76Require(captures.Succeeded && captures.Requested == 10 && captures.Written == 10, "pose batch complete");
                    // Nulling the capture after disposing it stops the finally block from
                    // disposing it a second time.
                    captures.Dispose(); captures = null;
                }
                proof.authoredPngs = proof.poses.Count;
                Destroy(preview); preview = null; yield return end;

                var state = fixture.State;
                // Large token and prestige balances make the native purchase succeed. Stage 15 is
                // then unlocked by setting the field directly.
                state.bossTokens = 1000; state.prestigePoints = 1000;
                proof.purchased = fixture.BuyAlly("titan") && fixture.Level("titan") > 0;
                Brachiosaurus76Require(proof.purchased, "native titan purchase");
                state.maxStageUnlocked = 15;
                Brachiosaurus76Require(fixture.SelectStage(15), "native Stage 15 selection");
                RequestCombat();
                // If combat asks for a buff choice first, the first offered buff is taken and the
                // modal closed, so combat can start.
                if (state.pendingCombatChoice) { fixture.ChooseCombatBuff(state.buffChoiceIds[0]); CloseModal(); }
                Brachiosaurus76Require(state.inCombat, "Stage 15 combat");
                ShowScreen("combat"); yield return end; yield return end;
                // The boss is spawned at once through the private SpawnBoss, without waiting for
                // normal wave progress.
                spawn.Invoke(fixture, null);
                PortEnemy boss = null;
                foreach (var enemy in state.enemies) if (enemy.isBoss) { boss = enemy; break; }
                // The boss's zero-based imageIndex of 14, plus one, must give the brachiosaurus
                // key, and its name must match the catalog.
                proof.stage15Spawn = boss != null && boss.imageIndex == 14 && boss.name == "Ancient Brachiosaurus" && PortRosterAnimationFrames.BossKey(boss.imageIndex + 1) == "creature-brachiosaurus";
                Brachiosaurus76Require(proof.stage15Spawn, "native Stage 15 boss/name/resource");
                proof.stage15Name = boss.name;
                proof.stage15NativeHp = boss.maxHealth; proof.stage15NativeSpeed = boss.speed; proof.stage15NativeRadius = boss.radius;
                // The untouched boss must be at full health, with max health 21500 times the
                // active expedition's enemyHealth multiplier, speed 1.5 and radius 60.
                proof.stage15NativeStats = boss.health > 0f && Mathf.Approximately(boss.health, boss.maxHealth) && Mathf.Approximately(boss.maxHealth, 21500f * fixture.ActiveExpedition.enemyHealth) && Mathf.Approximately(boss.speed, 1.5f) && Mathf.Approximately(boss.radius, 60f);
                Brachiosaurus76Require(proof.stage15NativeStats, "native Stage 15 stats before fixtures");
                Wave29Guard(state);

                PortAlly ally = null;
                // If several allies have the titan id, the last one in the list is used.
                foreach (var a in state.allies) if (a.id == "titan") ally = a;
                Brachiosaurus76SpawnGuard(state, fixture);
                Brachiosaurus76Require(ally != null, "purchased titan actor present");
                // Setting the player's target equal to its position keeps the player standing at
                // 20% of the canvas width and 52% of its height.
                state.player.x = fixture.OriginalCanvasWidth * 0.2f; state.player.y = fixture.OriginalCanvasHeight * 0.52f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                Brachiosaurus76Tick(fixture, tick, null); yield return end;
                var allyWalk = new Brachiosaurus76Trace { role = "ally", action = "walk", row = 1 }; proof.traces.Add(allyWalk);
                var allyX = ally.x;
                // A click 390 units to the right of the player is used to make the titan walk.
                Brachiosaurus76Require(fixture.CanvasClick(state.player.x + 390f, state.player.y), "native movement click");
                var started = Time.unscaledTime;
                // The loop ticks and observes once per frame until 2.2 real seconds pass, the
                // trace's next index reaches 4 or the trace is interrupted. Unscaled time keeps
                // the limit independent of the time scale.
                while (Time.unscaledTime - started < 2.2f && allyWalk.next < 4 && !allyWalk.interrupted)
                {
                    Brachiosaurus76Tick(fixture, tick, allyWalk);
                    yield return end;
                    Brachiosaurus76Observe(allyWalk, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("titan"), null, directory);
                }
                // The walk only counts as real movement if the ally moved more than one unit along
                // x.
                allyWalk.coreMoved = Mathf.Abs(ally.x - allyX) > 1f;
                state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // The ally is removed so the boss walks alone. Health of 100000 keeps the boss
                // alive through every tick until the deliberate lethal hit near the end.
                state.allies.Remove(ally); state.enemies.Add(boss); boss.health = boss.maxHealth = 100000f;
                // The boss starts at 80% of the width with a target 300 units to its left, so it
                // has to walk.
                boss.x = fixture.OriginalCanvasWidth * 0.8f; boss.y = fixture.OriginalCanvasHeight * 0.35f;
                boss.targetX = boss.x - 300f; boss.targetY = boss.y;
                var bossWalk = new Brachiosaurus76Trace { role = "boss", action = "walk", row = 1 }; proof.traces.Add(bossWalk);
                var bossX = boss.x;
                started = Time.unscaledTime;
                while (Time.unscaledTime - started < 2.2f && bossWalk.next < 4 && !bossWalk.interrupted)
                {
                    Brachiosaurus76Tick(fixture, tick, bossWalk);
                    yield return end;
                    Brachiosaurus76Observe(bossWalk, new Vector2(boss.x, boss.y), boss.radius, 0f, null, directory);
                }
                bossWalk.coreMoved = Mathf.Abs(boss.x - bossX) > 1f;
                // The ally returns, and the boss is stacked on the player with a radius of 180 and
                // a zeroed wander timer, which keeps it inside the titan's reach.
                state.allies.Add(ally); state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                boss.wanderTimer = 0f;
                boss.x = state.player.x; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.radius = 180f;

                var beforeCue = combatView.RosterAllyAttackSignals;
                titanSignals = 0;
                started = Time.unscaledTime;
                // The loop ticks until the first titan shot or 1.5 real seconds.
                while (Time.unscaledTime - started < 1.5f && titanSignals == 0) { Brachiosaurus76Tick(fixture, tick, null); yield return end; }
                // The proof needs exactly one titan shot, no projectile left after the ticks (the
                // shot resolved within the same tick) and exactly one new ally attack cue in the
                // combat view.
                proof.allyFired = titanSignals == 1;
                proof.sameTickRetired = state.projectiles.Count == 0;
                proof.oneAllyCue = combatView.RosterAllyAttackSignals - beforeCue == 1;
                Brachiosaurus76Require(proof.allyFired && proof.sameTickRetired && proof.oneAllyCue, "native same-tick titan shot/cue");
                // Moving the boss back to radius 60 at 79% of the width separates the two actors
                // so each can be bound to its own picture.
                boss.radius = 60f;
                boss.x = fixture.OriginalCanvasWidth * 0.79f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                var beforeHp = boss.health;
                // DamageEnemy is invoked for 1 damage at the boss's own position, with false as
                // its last argument.
                damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false });
                yield return end;
                Wave29BoundPicture attacker, hit; bool heldA, heldB;
                // Both roles bind to the brachiosaurus art. They must map to different images,
                // neither may be held, the boss image must be more than 1.2 times the ally's width
                // and both foot errors must be at most 8. The attacker must show row 2 (attack)
                // and the hit actor row 3 (hit), with the boss's health lowered.
                var sharedA = Wave29BindRole("creature-brachiosaurus", new Vector2(ally.x, ally.y), 32f, out attacker, out heldA);
                var sharedB = Wave29BindRole("creature-brachiosaurus", new Vector2(boss.x, boss.y), boss.radius, out hit, out heldB);
                proof.sharedDistinct = sharedA && sharedB && !heldA && !heldB && attacker.image != hit.image && hit.width > attacker.width * 1.2f && attacker.footError <= 8f && hit.footError <= 8f;
                proof.sharedAttackHit = proof.sharedDistinct && boss.health < beforeHp && attacker.row == 2 && hit.row == 3;
                Brachiosaurus76Require(proof.sharedAttackHit, "independent ally attack and boss HP-hit actors");
                BiomeCapture(Path.Combine(directory, "brachiosaurus76-shared-ally-attack-boss-hit.png")); proof.eventPngs++;

                boss.radius = 180f; boss.x = state.player.x; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                titanSignals = 0;
                var allyEvidence = new Brachiosaurus76Trace { role = "ally", action = "attack-evidence", row = 2 }; proof.traces.Add(allyEvidence);
                // This capture set expects four images, two from each attack evidence trace.
                captures = new PortQaFrameCapture(directory, 4, 30f);
                started = Time.unscaledTime;
                while (Time.unscaledTime - started < 1.5f && titanSignals == 0)
                {
                    Brachiosaurus76Tick(fixture, tick, allyEvidence);
                    yield return end;
                }
                Brachiosaurus76Require(titanSignals == 1 && state.projectiles.Count == 0, "second native titan shot");
                // Right after the second shot the boss is moved away, before the first
                // observation, so the ally's attack animation is seen on its own.
                boss.radius = 60f; boss.x = fixture.OriginalCanvasWidth * 0.79f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                Brachiosaurus76Observe(allyEvidence, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("titan"), captures, directory);
                started = Time.unscaledTime;
                // Observation continues for up to 0.65 real seconds, until the trace has returned
                // and reached index 4, or until it is interrupted.
                while (Time.unscaledTime - started < 0.65f && (!allyEvidence.returned || allyEvidence.next < 4) && !allyEvidence.interrupted)
                {
                    Brachiosaurus76Tick(fixture, tick, allyEvidence);
                    yield return end;
                    Brachiosaurus76Observe(allyEvidence, new Vector2(ally.x, ally.y), 32f, PortDinoFrames.Phase("titan"), captures, directory);
                }
                // The ally and any projectiles are cleared, so only boss contact drives the next
                // animations.
                state.allies.Remove(ally); state.projectiles.Clear();
                // The boss is first placed 10 units beyond touching distance (the sum of both
                // radii plus 10), with its contact timer zeroed, and ticked once out of contact.
                boss.radius = 60f; boss.x = state.player.x + boss.radius + state.player.radius + 10f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y; boss.contactTimer = 0f;
                Brachiosaurus76Tick(fixture, tick, null); yield return end;
                // Then it overlaps the player by 4 units (the sum of both radii minus 4), so the
                // next tick must start the contact timer.
                boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.targetX = boss.x;
                var bossEvidence = new Brachiosaurus76Trace { role = "boss", action = "contact-evidence", row = 2 }; proof.traces.Add(bossEvidence);
                Brachiosaurus76Tick(fixture, tick, bossEvidence);
                yield return end;
                proof.stage15Contact = boss.contactTimer > 0f;
                Brachiosaurus76Require(proof.stage15Contact, "native Stage 15 contact timer");
                Brachiosaurus76Observe(bossEvidence, new Vector2(boss.x, boss.y), boss.radius, 0f, captures, directory);
                started = Time.unscaledTime;
                while (Time.unscaledTime - started < 0.65f && (!bossEvidence.returned || bossEvidence.next < 4) && !bossEvidence.interrupted)
                {
                    Brachiosaurus76Tick(fixture, tick, bossEvidence);
                    yield return end;
                    Brachiosaurus76Observe(bossEvidence, new Vector2(boss.x, boss.y), boss.radius, 0f, captures, directory);
                }
                yield return captures.Flush();
                proof.asyncRequested += captures.Requested; proof.asyncWritten += captures.Written;
                if (!captures.Succeeded) proof.captureError = captures.Error;
                Brachiosaurus76Require(captures.Succeeded && captures.Requested == 4 && captures.Written == 4, "two native attack evidence pairs");
                captures.Dispose(); captures = null;
                // Each of the four traces (ally walk, boss walk, ally attack evidence, boss
                // contact evidence) is scored, and all four must pass.
                foreach (var trace in proof.traces)
                {
                    trace.passed = Brachiosaurus76TracePassed(trace);
                    Brachiosaurus76Require(trace.passed, "real-delta " + trace.role + " " + trace.action + " trace");
                }
                // The boss is pinned overlapping the player before every tick. The loop stops when
                // the contact timer grows by more than 0.001 or after 1.3 real seconds.
                started = Time.unscaledTime; var contactObserved = false;
                while (Time.unscaledTime - started < 1.3f && !contactObserved)
                {
                    boss.x = state.player.x + boss.radius + state.player.radius - 4f; boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
                    var previous = boss.contactTimer;
                    Brachiosaurus76Tick(fixture, tick, null); yield return end;
                    contactObserved = boss.contactTimer > previous + 0.001f;
                }
                // During contact the boss picture must be unheld and show row 2.
                Brachiosaurus76Require(contactObserved && Wave29BindRole("creature-brachiosaurus", new Vector2(boss.x, boss.y), boss.radius, out hit, out heldA) && !heldA && hit.row == 2, "native Stage 15 contact still");
                BiomeCapture(Path.Combine(directory, "brachiosaurus76-stage15-contact.png")); proof.eventPngs++;
                // A 1-point hit must lower health and switch the boss picture to row 3.
                beforeHp = boss.health; damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false }); yield return end;
                proof.stage15Hit = boss.health < beforeHp && Wave29BindRole("creature-brachiosaurus", new Vector2(boss.x, boss.y), boss.radius, out hit, out heldA) && !heldA && hit.row == 3;
                Brachiosaurus76Require(proof.stage15Hit, "native Stage 15 HP drop/hit row");
                BiomeCapture(Path.Combine(directory, "brachiosaurus76-stage15-hit.png")); proof.eventPngs++;

                var defeatSignals = combatView.RosterDefeatEventCount;
                // Damage of health plus one is lethal. It must raise the defeat event count by
                // exactly one, end combat and set bossDefeated.
                damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
                proof.stage15DefeatSignals = combatView.RosterDefeatEventCount - defeatSignals;
                proof.stage15Defeat = proof.stage15DefeatSignals == 1 && !state.inCombat && state.bossDefeated;
                Brachiosaurus76Require(proof.stage15Defeat, "native Stage 15 single defeat");
                // Real-time waits ignore the time scale, so the result animation is sampled at
                // fixed wall-clock points.
                yield return new WaitForSecondsRealtime(0.22f); yield return end;
                var result = overlay != null ? overlay.GetComponentInChildren<PortRosterDefeatView>(false) : null;
                // About 0.22 seconds after defeat, the bossResult modal must show the
                // brachiosaurus defeat view in column 1 or 2.
                proof.stage15EarlyResult = modalId == "bossResult" && result != null && result.Identity == "creature-brachiosaurus" && result.CurrentColumn >= 1 && result.CurrentColumn < 3;
                Brachiosaurus76Require(proof.stage15EarlyResult, "native Stage 15 early result identity");
                BiomeCapture(Path.Combine(directory, "brachiosaurus76-stage15-result-early.png")); proof.eventPngs++;
                yield return new WaitForSecondsRealtime(0.5f); yield return end;
                // After a further 0.5 seconds the same view must have reached its final column, 3.
                proof.stage15FinalResult = result != null && result.CurrentColumn == 3;
                Brachiosaurus76Require(proof.stage15FinalResult, "native Stage 15 final defeat pose");
                BiomeCapture(Path.Combine(directory, "brachiosaurus76-stage15-result-final.png")); proof.eventPngs++;
                // The expected totals are 20 pose PNGs and 20 mirror checks. Async captures total
                // 24: 20 poses plus 4 evidence images. Event captures total 5: shared, contact,
                // hit, early and final result.
                Brachiosaurus76Require(proof.authoredPngs == 20 && proof.mirrorChecks == 20 && proof.lastWalkMirrorChecked && proof.asyncRequested == 24 && proof.asyncWritten == 24 && proof.eventPngs == 5, "bounded image counts");
                // This outcome only marks that the test steps passed. The finally block turns it
                // into passed or failed once restoration has been checked.
                proof.outcome = "passed-pending-restoration";
            }
            finally
            {
                // This block runs whether the try block finishes or ends by an exception, and it
                // restores everything before the proof is written.
                if (preview != null) Destroy(preview);
                if (captures != null) captures.Dispose();
                // Handlers are removed from the fixture before its GameObject is destroyed below.
                if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; if (fireObserver != null) fixture.AllyFired -= fireObserver; }
                if (trail != null) trail.Dispose();
                if (journal != null) journal.Dispose();
                if (legacy != null) legacy.Dispose();
                // The live game and the original services go back into the shared fields before
                // the fixture's holder is destroyed.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
                if (holder != null) Destroy(holder);
                original.enabled = oldCore; enabled = oldApp; isolatedPolicyInput = oldGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                if (es != null) es.enabled = oldEvent;
                if (raycaster != null) raycaster.enabled = oldRay;
                // Closing the modal before showing the saved screen clears the boss result
                // overlay, which the screen check needs to be null.
                CloseModal(); ShowScreen(oldScreen);
                // State and services are compared by reference, so they only count as restored if
                // the exact original objects are back in place.
                proof.stateRestored = game == original && original.State == oldState && original.SavePathOverride == oldPath;
                proof.servicesRestored = legacyJourney == oldLegacy && original.LegacyJourney == oldLegacy && fieldJournal == oldJournal && excavation == oldDig && fieldTrail == oldTrail;
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                // A component that was missing from the start counts as restored. The selected
                // object must match the one captured before the run.
                proof.inputRestored = isolatedPolicyInput == oldGuard && (desktopInput == null || desktopInput.enabled == oldDesktop) && (es == null || es.enabled == oldEvent) && (module == null || module.enabled == oldModule) && (raycaster == null || raycaster.enabled == oldRay) && (es == null || es.currentSelectedGameObject == oldSelection);
                proof.enabledRestored = original.enabled == oldCore && enabled == oldApp;
                proof.restored = proof.stateRestored && proof.servicesRestored && proof.screenRestored && proof.inputRestored && proof.enabledRestored;
                proof.outcome = proof.restored && proof.outcome == "passed-pending-restoration" ? "passed" : "failed";
                // The report is written even when the run failed, and it records every flag set up
                // to that point.
                File.WriteAllText(reportPath, JsonUtility.ToJson(proof, true));
                Debug.Log("PORT_BRACHIOSAURUS76_RESTORED: " + proof.restored);
            }
            // This final check sits after the finally block, so a run fails if restoration fails
            // even when every test step passed.
            Brachiosaurus76Require(proof.outcome == "passed", "focused Brachiosaurus76 proof/restoration");
            Debug.Log("PORT_BRACHIOSAURUS76_OK: 20 native previews, four uninterrupted traces, two actor-bound attack pairs, real titan shot and Stage 15 boss events.");
        }
    }
}
