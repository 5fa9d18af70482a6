/*
 * Runs one stage of a combat QA pass against the live game and records the evidence in a shared
 * Wave29Proof. Each coroutine selects a stage, starts combat and places the player and boss. It
 * then drives the core update through Wave29CoreTick with a Wave29Clock. Along the way it checks
 * sprite rows, contact, hits and defeat-result columns, and writes PNG captures to the given
 * directory. Wave29Observe links each frame's on-screen picture to a temporal sequence and
 * captures the first and fourth frames of one clean attack cycle. Wave29CaptureFiles later checks
 * that those paired files exist. Any failed check throws an exception tagged
 * PORT_ROSTER_WAVE29_FAILED, which stops the coroutine.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Observes one frame of a temporal sequence for an actor at the given position. It first
        /// requires that the actor's picture can be bound without ambiguity and that a texture
        /// lookup would find that same picture. It then advances the sequence through
        /// RosterTemporalObserve. When a slug and a capture helper are given, it records a
        /// start/end PNG pair in the sequence's evidence entry. The pair uses the column
        /// transitions seen across calls: arriving at column 1 captures file "-0", and moving from
        /// column 3 to 4 captures file "-3".
        /// </summary>
        private void Wave29Observe(
            string directory,
            RosterTemporalProof tracker,
            RosterTemporalSequence seq,
            Vector2 position,
            float radius,
            float phase,
            string imageSlug,
            PortQaFrameCapture captures,
            Wave29Proof proof)
        {
            Wave29BoundPicture picture;
            bool ambiguous;
            // A failed or ambiguous bind marks the sequence as missing its picture and skips
            // observation entirely for this frame.
            if (!Wave29BindRole(seq.identity, position, radius, out picture, out ambiguous) || ambiguous)
            {
                seq.missingPicture = true;
                return;
            }
            RawImage first = null;
            // Only active objects are searched, and the loop keeps the first enabled RawImage, in
            // hierarchy order, that shows the bound picture's texture.
            foreach (RawImage candidate in combatView.GetComponentsInChildren<RawImage>(false))
            {
                if (candidate.isActiveAndEnabled && candidate.texture == picture.image.texture)
                {
                    first = candidate;
                    break;
                }
            }
            // If another active image with the same texture comes before the bound one, any lookup
            // by texture alone would land on a different actor, so the run stops here.
            if (first != picture.image)
            {
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: first-texture sample would merge actor roles.");
            }
            // The column is read before the observe call so that the change made during this frame
            // can be compared against it below.
            int previousColumn = seq.expectedColumn;
            RosterTemporalObserve(
                directory,
                tracker,
                seq,
                position,
                radius,
                phase,
                null);
            // The walk and the first attack sequence pass a null slug or capture helper, so for
            // them the method ends after the temporal observation.
            if (imageSlug == null || captures == null) return;
            // The indexer throws if this sequence was never registered in evidenceBySequence, so
            // evidence sequences must be set up beforehand.
            Wave29EvidencePair evidence = proof.evidenceBySequence[seq];
            // Any gap, interrupted row or skip seen by the tracker marks the pair as unusable,
            // which blocks the later "-3" capture.
            if (seq.gapInsideAttempt || seq.interruptedRow || seq.skippedWithDenseFrames)
            {
                evidence.gapOrReset = true;
            }
            if (seq.expectedColumn == 1)
            {
                // A start is counted when the column arrives at 1 from 0, the first frame, or from
                // a column past 1, which is a wrap into a new cycle. Staying on column 1 across
                // frames does not count again.
                if (previousColumn == 0 || previousColumn > 1)
                {
                    evidence.starts++;
                    // Only the first cycle may supply evidence: a second start flags the pair and
                    // returns before any new file is named.
                    if (evidence.starts > 1) { evidence.gapOrReset = true; return; }
                    // Example: the slug "smilodon-boss-attack" gives the cycle id
                    // "smilodon-boss-attack-attempt1" and the file
                    // "wave29-temporal-smilodon-boss-attack-attempt1-0.png".
                    evidence.cycleId = imageSlug + "-attempt1";
                    evidence.zeroFile = "wave29-temporal-" +
                        evidence.cycleId + "-0.png";
                    evidence.zeroCaptured = captures.Capture(
                        System.IO.Path.Combine(directory, evidence.zeroFile));
                    // Only files that were actually written are listed in temporalFiles. On
                    // failure the helper's error text is stored instead.
                    if (evidence.zeroCaptured) proof.temporalFiles.Add(evidence.zeroFile);
                    else proof.captureError = captures.Error;
                }
            }
            // The closing frame is captured only for the same uninterrupted first cycle whose
            // opening frame was captured, when the column steps from 3 to 4.
            if (previousColumn == 3 && seq.expectedColumn == 4 &&
                evidence.zeroCaptured && !evidence.gapOrReset && evidence.starts == 1)
            {
                evidence.threeFile = "wave29-temporal-" +
                    evidence.cycleId + "-3.png";
                evidence.threeCaptured = captures.Capture(
                    System.IO.Path.Combine(directory, evidence.threeFile));
                if (evidence.threeCaptured) proof.temporalFiles.Add(evidence.threeFile);
                else proof.captureError = captures.Error;
            }
        }

        /// <summary>
        /// Returns true only when the proof holds exactly four evidence pairs and eight temporal
        /// file names, that is, one opening and one closing file per pair. Every pair must be
        /// accepted, have a cycle id, and name two different files from that set. Each named file
        /// must also exist on disk with a non-zero length.
        /// </summary>
        private static bool Wave29CaptureFiles(string directory, Wave29Proof proof)
        {
            if (proof.evidencePairs.Count != 4 || proof.temporalFiles.Count != 8) return false;
            // Names are compared without regard to case. Two entries differing only in letter case
            // collapse into one, and the count check that follows then fails.
            HashSet<string> expected = new HashSet<string>(proof.temporalFiles, StringComparer.OrdinalIgnoreCase);
            if (expected.Count != 8) return false;
            foreach (Wave29EvidencePair pair in proof.evidencePairs)
            {
                if (!pair.accepted || !expected.Contains(pair.zeroFile) ||
                    !expected.Contains(pair.threeFile) ||
                    pair.zeroFile == pair.threeFile || String.IsNullOrEmpty(pair.cycleId))
                {
                    return false;
                }
            }
            foreach (string name in expected)
            {
                string path = System.IO.Path.Combine(directory, name);
                // A file that exists but is empty fails the check just like a missing one.
                if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length <= 0L)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Records the same frame twice, once as the "ally" role and once as the "boss" role, for
        /// one shared identity. Later checks can then compare both uses of one sprite sheet.
        /// </summary>
        private static void Wave29AddRoles(
            Wave29Proof proof,
            string identity,
            int row,
            int column,
            PortDinoFrames.Frame frame)
        {
            // The identity "creature-inferno-triceratops" pairs with the ally id "blaze" and stage
            // 3. Any other identity pairs with "ripper" and stage 14.
            string allyId = identity == "creature-inferno-triceratops" ? "blaze" : "ripper";
            int stage = identity == "creature-inferno-triceratops" ? 3 : 14;
            // sameSheet is true when the ally key and the boss key for the paired stage resolve to
            // the same animation key.
            bool sameSheet = PortRosterAnimationFrames.AllyKey(allyId) ==
                PortRosterAnimationFrames.BossKey(stage);
            foreach (string role in new[] { "ally", "boss" })
            {
                proof.roleUses.Add(new Wave29RoleUse
                {
                    identity = identity, role = role,
                    legacyId = allyId, stage = stage, row = row, column = column,
                    uv = frame.uv, flippedUv = frame.Uv(true),
                    footPivot = frame.footPivot, sameSheet = sameSheet,
                    validFoot = frame.footPivot.x >= 0f &&
                        frame.footPivot.x <= 1f && frame.footPivot.y >= 0f &&
                        frame.footPivot.y <= 1f
                });
            }
        }

        /// <summary>
        /// Checks the boss table for twelve stages using three parallel arrays indexed together.
        /// For each stage it expects a non-empty catalog name, an expected slot and an expected
        /// animation key. When a key exists, it also requires a frame and a defeat frame to load.
        /// Each check is added to the proof before its result is judged, so the first failing stage
        /// is recorded and then thrown.
        /// </summary>
        private static void Wave29CheckSlots(Wave29Proof proof)
        {
            // Worked entry: at index 2, stage 3 must map to "creature-inferno-triceratops" in slot
            // 2 and read BossNames[2]. At index 7, stage 16 must map back to "boss-00" in slot 0.
            int[] stages = { 1, 2, 3, 7, 12, 13, 14, 16, 17, 18, 22, 25 };
            // A null entry, for stages 12 and 13, means BossKey must return null for that stage.
            string[] mapped = {
                "boss-00", "boss-01", "creature-inferno-triceratops", "ally-thunder", null, null,
                "creature-smilodon", "boss-00", "boss-01",
                "creature-inferno-triceratops", "ally-thunder", "boss-00"
            };
            int[] slots = { 0, 1, 2, 6, 11, 12, 13, 0, 1, 2, 6, 0 };
            for (int i = 0; i < stages.Length; i++)
            {
                int stage = stages[i];
                string key = PortRosterAnimationFrames.BossKey(stage);
                Wave29SlotCheck check = new Wave29SlotCheck
                {
                    stage = stage, slot = PortDinoFrames.BossSlot(stage),
                    catalogName = PortCatalog.BossNames[stage - 1],
                    animationKey = key,
                    nameIndexed = !String.IsNullOrEmpty(PortCatalog.BossNames[stage - 1]),
                    slotExpected = PortDinoFrames.BossSlot(stage) == slots[i],
                    mapped = key == mapped[i],
                    resourceAvailable = key == null ||
                        PortRosterAnimationFrames.TryFrame(key, 0, 0, out _),
                    resultFrameAvailable = key == null ||
                        PortRosterAnimationFrames.TryDefeat(key, 0f, out _)
                };
                proof.slotChecks.Add(check);
                if (!check.nameIndexed || !check.slotExpected || !check.mapped ||
                    !check.resourceAvailable || !check.resultFrameAvailable)
                {
                    throw new Exception("PORT_ROSTER_WAVE29_FAILED: source stage/slot/name/result mapping " + stage);
                }
            }
        }

        /// <summary>
        /// Nested coroutine for stage 3, where the ally "blaze" and the boss share the
        /// "creature-inferno-triceratops" sheet. It waits for the ally to fire, then lands a
        /// one-point hit on the boss. It then binds both on-screen pictures under that one
        /// identity. Both must be separate images: the ally on the attack row 2 and the boss on the
        /// hit row 3, with the boss over 1.2 times wider. Both feet must sit within 24 units of
        /// ground, and the two must be more than 160 units apart.
        /// </summary>
        private System.Collections.IEnumerator Wave29SharedRoles(
            string directory,
            PortGame fixture,
            MethodInfo tick,
            MethodInfo damage,
            PortState state,
            PortEnemy boss,
            Wave29Clock clock,
            Wave29Proof proof,
            WaitForEndOfFrame end,
            HashSet<string> firedIds)
        {
            Wave29SharedRoleProof report = proof.sharedRole;
            report.identity = "creature-inferno-triceratops";
            report.allyId = "blaze";
            report.bossName = boss.name;
            PortAlly ally = null;
            // If several allies carry the id "blaze", the last one in the list is used.
            foreach (PortAlly candidate in state.allies)
                if (candidate.id == "blaze") ally = candidate;
            if (ally == null)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Inferno ally absent for shared-texture QA.");
            // The player and the boss are pinned to the same height at 22% and 75% of the canvas
            // width. Their targets equal their positions, so movement does not pull them away.
            state.player.x = fixture.OriginalCanvasWidth * 0.22f;
            state.player.y = fixture.OriginalCanvasHeight * 0.53f;
            state.player.targetX = state.player.x;
            state.player.targetY = state.player.y;
            boss.x = fixture.OriginalCanvasWidth * 0.75f; boss.y = state.player.y;
            boss.targetX = boss.x; boss.targetY = boss.y;
            float started = Time.unscaledTime;
            bool fired = false;
            // The loop ticks for up to 1.3 seconds of unscaled time. firedIds is cleared before
            // each tick, so only a fire during the latest tick counts.
            while (Time.unscaledTime - started < 1.3f && !fired)
            {
                firedIds.Clear();
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                fired = firedIds.Contains("blaze");
            }
            report.nativeAllyFire = fired;
            if (!fired) throw new Exception("PORT_ROSTER_WAVE29_FAILED: shared Inferno ally did not fire at native boss.");
            float bossHealth = boss.health;
            // The damage method is invoked by reflection with the target, the amount 1, the hit
            // position and false. A drop in health shows the hit was applied.
            damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false });
            report.nativeBossHit = boss.health < bossHealth;
            yield return end;
            Wave29BoundPicture allyPicture, bossPicture;
            bool allyAmbiguous, bossAmbiguous;
            // The ally is bound with a fixed radius of 32 and the boss with its own radius, both
            // under the shared identity.
            bool allyBound = Wave29BindRole(
                "creature-inferno-triceratops", new Vector2(ally.x, ally.y), 32f,
                out allyPicture, out allyAmbiguous);
            bool bossBound = Wave29BindRole(
                "creature-inferno-triceratops", new Vector2(boss.x, boss.y), boss.radius,
                out bossPicture, out bossAmbiguous);
            report.ambiguous = allyAmbiguous || bossAmbiguous;
            // distinctPictures and distinctScale need both binds to have succeeded. The row and
            // foot-error fields are copied from the out values even when a bind failed.
            report.distinctPictures = allyBound && bossBound && allyPicture.image != bossPicture.image;
            report.allyRow = allyPicture.row; report.bossRow = bossPicture.row;
            report.allyFootError = allyPicture.footError;
            report.bossFootError = bossPicture.footError;
            report.screenSeparation = Vector2.Distance(new Vector2(ally.x, ally.y), new Vector2(boss.x, boss.y));
            report.distinctRows = allyPicture.row == 2 && bossPicture.row == 3;
            report.distinctScale = allyBound && bossBound && bossPicture.width > allyPicture.width * 1.2f;
            report.groundBound = report.screenSeparation > 160f && allyPicture.footError <= 24f
                && bossPicture.footError <= 24f;
            if (!report.nativeBossHit || !report.distinctPictures || !report.distinctRows ||
                !report.distinctScale || !report.groundBound || report.ambiguous)
            {
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: shared atlas ally/boss roles merged or wrong event pose.");
            }
            // The PNG is written only after every check above has passed.
            BiomeCapture(Path.Combine(directory, "wave29-native-shared-inferno-ally-attack-boss-hit.png"));
            proof.eventPngs += 1;
        }

        /// <summary>
        /// Runs two alias cases in sequence. First, buying the ally "nessie" must resolve to the
        /// boss key "boss-01". In stage 2 it must fire at that boss, Ember, which is then hit, with
        /// both pictures bound separately. Second, stage 7 must spawn a boss whose key is
        /// "ally-thunder". That boss is checked through contact (row 2), a hit (row 3), a single
        /// defeat signal and the result overlay's column over time. Each passing event adds one
        /// alias PNG.
        /// </summary>
        private System.Collections.IEnumerator Wave29AliasRuns(
            string directory,
            PortGame fixture,
            MethodInfo tick,
            MethodInfo spawn,
            MethodInfo damage,
            Wave29Proof proof,
            WaitForEndOfFrame end,
            HashSet<string> firedIds)
        {
            Wave29AliasProof alias = proof.aliases;
            alias.nessieIdentity = PortRosterAnimationFrames.AllyKey("nessie");
            alias.nessiePurchased = fixture.BuyAlly("nessie") &&
                fixture.Level("nessie") > 0 && alias.nessieIdentity == "boss-01";
            // SelectStage is called only after the purchase check passes, because the || stops at
            // the first failed term.
            if (!alias.nessiePurchased || !fixture.SelectStage(2))
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: actual Nessie purchase/Stage 2 selection.");
            RequestCombat();
            // When the game offers a pre-combat buff choice, the first offered buff is taken and
            // the modal closed, so combat can start.
            if (fixture.State.pendingCombatChoice)
            {
                fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]);
                CloseModal();
            }
            if (!fixture.State.inCombat)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Nessie combat start.");
            ShowScreen("combat");
            // Two end-of-frame waits let the combat screen draw before the state is read.
            yield return end; yield return end;
            PortState state = fixture.State;
            Wave29Guard(state);
            PortAlly nessie = null;
            foreach (PortAlly ally in state.allies)
                if (ally.id == "nessie") nessie = ally;
            if (nessie == null) throw new Exception("PORT_ROSTER_WAVE29_FAILED: purchased Nessie absent.");
            spawn.Invoke(fixture, null);
            PortEnemy target = null;
            foreach (PortEnemy enemy in state.enemies) if (enemy.isBoss) { target = enemy; break; }
            // Stage 2's boss must use image index 1, the zero-based slot for that stage.
            if (target == null || target.imageIndex != 1)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Nessie/Ember boss target.");
            state.player.x = fixture.OriginalCanvasWidth * 0.22f;
            state.player.y = fixture.OriginalCanvasHeight * 0.55f;
            state.player.targetX = state.player.x; state.player.targetY = state.player.y;
            target.x = fixture.OriginalCanvasWidth * 0.75f; target.y = state.player.y;
            target.targetX = target.x; target.targetY = target.y;
            // A very large health pool keeps the boss alive through the fire loop and the
            // one-point hit below.
            target.health = target.maxHealth = 100000f;
            // Each clock is opened for its stage and state here and closed with Wave29CloseClock
            // before the next stage's clock is made.
            Wave29Clock clock = Wave29ClockFor(proof, 2, state);
            float started = Time.unscaledTime;
            while (Time.unscaledTime - started < 1.3f && !alias.nessieFired)
            {
                firedIds.Clear();
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                alias.nessieFired = firedIds.Contains("nessie");
            }
            if (!alias.nessieFired)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: actual Nessie AllyFired absent.");
            float emberHealth = target.health;
            damage.Invoke(fixture, new object[] { target, 1f, target.x, target.y, false });
            yield return end;
            alias.emberNativeHit = target.health < emberHealth;
            Wave29BoundPicture nessiePicture, emberPicture;
            bool nessieAmbiguous, emberAmbiguous;
            // The nessie picture is bound with radius 32 and must be on row 2 with its feet within
            // 24 units. The boss picture is bound with the boss radius and must be on row 3.
            bool nessieBound = Wave29BindRole("boss-01", new Vector2(nessie.x, nessie.y), 32f,
                out nessiePicture, out nessieAmbiguous);
            alias.nessieAttackRow = nessieBound && !nessieAmbiguous && nessiePicture.row == 2;
            alias.nessieGroundBound = nessieBound && !nessieAmbiguous && nessiePicture.footError <= 24f;
            bool emberBound = Wave29BindRole("boss-01", new Vector2(target.x, target.y), target.radius,
                out emberPicture, out emberAmbiguous);
            alias.emberHitRow = emberBound && !emberAmbiguous && emberPicture.row == 3;
            // Coexistence needs two different images, the boss more than 1.2 times wider, and
            // centres more than 160 units apart.
            alias.nessieEmberCoexistence = nessieBound && emberBound &&
                nessiePicture.image != emberPicture.image &&
                emberPicture.width > nessiePicture.width * 1.2f &&
                Vector2.Distance(new Vector2(nessie.x, nessie.y), new Vector2(target.x, target.y)) > 160f;
            if (!alias.nessieAttackRow || !alias.nessieGroundBound || !alias.emberNativeHit ||
                !alias.emberHitRow || !alias.nessieEmberCoexistence)
            {
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Nessie/Ember shared atlas roles or native event poses.");
            }
            BiomeCapture(Path.Combine(directory, "wave29-native-nessie-attack-ember-hit.png"));
            proof.aliasPngs += 1;
            Wave29CloseClock(clock, state);
            // Leaving combat and returning to the skill tree is needed before the next stage can
            // be selected.
            fixture.ExitCombat();
            ShowScreen("skillTree");
            yield return end;
            alias.kaelSelected = fixture.SelectStage(7) &&
                PortRosterAnimationFrames.BossKey(7) == "ally-thunder";
            if (!alias.kaelSelected) throw new Exception("PORT_ROSTER_WAVE29_FAILED: Kael Stage 7 selection.");
            RequestCombat();
            if (fixture.State.pendingCombatChoice)
            {
                fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]);
                CloseModal();
            }
            if (!fixture.State.inCombat) throw new Exception("PORT_ROSTER_WAVE29_FAILED: Kael combat start.");
            ShowScreen("combat");
            yield return end; yield return end;
            state = fixture.State;
            Wave29Guard(state);
            // Allies are removed so no ally fire can hit the stage 7 boss before the contact and
            // hit checks.
            state.allies.Clear();
            for (int n = 0; n < 2; n++)
            {
                // Two elite enemies are added before the spawn call. They have a million health,
                // zero speed and radius 1, and sit 20 units in from the bottom-right corner, 22
                // units apart.
                state.enemies.Add(new PortEnemy
                {
                    id = "qa-kael-elite-guard-" + n,
                    type = "elite", isElite = true,
                    health = 1000000f, maxHealth = 1000000f,
                    x = fixture.OriginalCanvasWidth - 20f - n * 22,
                    y = fixture.OriginalCanvasHeight - 20f,
                    targetX = fixture.OriginalCanvasWidth - 20f - n * 22,
                    targetY = fixture.OriginalCanvasHeight - 20f,
                    speed = 0f, radius = 1f
                });
            }
            spawn.Invoke(fixture, null);
            PortEnemy boss = null;
            foreach (PortEnemy enemy in state.enemies) if (enemy.isBoss) { boss = enemy; break; }
            // Stage 7 is zero-based image index 6, so both the slot and the catalog name read
            // index 6.
            alias.kaelSpawned = boss != null && boss.imageIndex == 6 &&
                boss.name == PortCatalog.BossNames[6] &&
                PortRosterAnimationFrames.BossKey(7) == "ally-thunder";
            if (!alias.kaelSpawned) throw new Exception("PORT_ROSTER_WAVE29_FAILED: Kael native boss/name/slot.");
            alias.kaelName = boss.name;
            alias.kaelIdentity = PortRosterAnimationFrames.BossKey(7);
            boss.health = boss.maxHealth = 100000f;
            state.player.x = fixture.OriginalCanvasWidth * 0.22f;
            state.player.y = fixture.OriginalCanvasHeight * 0.55f;
            state.player.targetX = state.player.x; state.player.targetY = state.player.y;
            // The boss is first set 10 units beyond touching distance, the sum of both radii, and
            // ticked once. It is then moved 4 units into overlap, so the next tick is a fresh
            // contact.
            boss.x = state.player.x + boss.radius + state.player.radius + 10f;
            boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
            boss.contactTimer = 0f;
            clock = Wave29ClockFor(proof, 7, state);
            Wave29CoreTick(fixture, tick, clock);
            yield return end;
            boss.x = state.player.x + boss.radius + state.player.radius - 4f;
            boss.targetX = boss.x;
            Wave29CoreTick(fixture, tick, clock);
            yield return end;
            // Contact counts only if the contact timer started and the boss picture is bound
            // unambiguously on the attack row 2.
            alias.kaelContact = boss.contactTimer > 0f;
            Wave29BoundPicture kaelPicture;
            bool kaelAmbiguous;
            alias.kaelContact &= Wave29BindRole(
                "ally-thunder", new Vector2(boss.x, boss.y), boss.radius,
                out kaelPicture, out kaelAmbiguous) &&
                !kaelAmbiguous && kaelPicture.row == 2;
            if (!alias.kaelContact)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Kael actual contact pose.");
            BiomeCapture(Path.Combine(directory, "wave29-native-stage7-kael-contact.png"));
            proof.aliasPngs += 1;
            // The clock is closed before the hit and defeat, so the damage calls run outside the
            // controlled ticking.
            Wave29CloseClock(clock, state);
            float health = boss.health;
            damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false });
            yield return end;
            alias.kaelHit = boss.health < health;
            alias.kaelHitRow = Wave29BindRole(
                "ally-thunder", new Vector2(boss.x, boss.y), boss.radius,
                out kaelPicture, out kaelAmbiguous) &&
                !kaelAmbiguous && kaelPicture.row == 3;
            if (!alias.kaelHit || !alias.kaelHitRow)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Kael actual HP hit pose.");
            BiomeCapture(Path.Combine(directory, "wave29-native-stage7-kael-hit.png"));
            proof.aliasPngs += 1;
            int before = combatView.RosterDefeatEventCount;
            // Damage of the current health plus one is lethal. Exactly one defeat event must be
            // raised, and combat must have ended with bossDefeated set.
            damage.Invoke(fixture, new object[] {
                boss, boss.health + 1f, boss.x, boss.y, false });
            alias.kaelDefeatSignals = combatView.RosterDefeatEventCount - before;
            alias.kaelSingleDefeat = alias.kaelDefeatSignals == 1 &&
                !state.inCombat && state.bossDefeated;
            // After about 0.22 s the result animation should be partway through, on column 1 or 2.
            // After a further 0.5 s it should rest on column 3.
            yield return new WaitForSecondsRealtime(0.22f);
            yield return end;
            // The result view is looked up only among active children of the overlay, and null
            // overlay leaves it null.
            PortRosterDefeatView result = overlay != null
                ? overlay.GetComponentInChildren<PortRosterDefeatView>(false) : null;
            alias.kaelEarlyResult = modalId == "bossResult" && result != null
                && result.Identity == "ally-thunder" && result.CurrentColumn >= 1
                && result.CurrentColumn < 3;
            BiomeCapture(Path.Combine(directory, "wave29-native-stage7-kael-result-early.png"));
            proof.aliasPngs += 1;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return end;
            // The final check reuses the view found earlier rather than searching again.
            alias.kaelFinalResult = result != null && result.CurrentColumn == 3;
            BiomeCapture(Path.Combine(directory, "wave29-native-stage7-kael-result-final.png"));
            proof.aliasPngs += 1;
            CloseModal();
            ShowScreen("skillTree");
            yield return end;
        }

        /// <summary>
        /// Full native pass for one boss stage, with each outcome stored in a new Wave29BossProof
        /// added to the proof. The pass covers selection, spawn slot and key, and a walk sequence
        /// on row 1. It then runs a contact attack on row 2 and a second contact used as capture
        /// evidence. A third contact is captured as an image. After that come a one-point hit on
        /// row 3, a lethal hit with a single defeat signal, and the early and final result columns.
        /// Stage 3 also adds elite guards before the spawn and runs Wave29SharedRoles before the
        /// walk.
        /// </summary>
        private System.Collections.IEnumerator Wave29BossRun(
            string directory,
            PortGame fixture,
            MethodInfo tick,
            MethodInfo spawn,
            MethodInfo damage,
            int stage,
            string identity,
            Wave29Proof proof,
            RosterTemporalProof tracker,
            PortQaFrameCapture captures,
            WaitForEndOfFrame end,
            HashSet<string> firedIds)
        {
            CloseModal();
            ShowScreen("skillTree");
            yield return end;
            bool telegraph;
            Wave29BossProof report = new Wave29BossProof
            {
                stage = stage, identity = identity, slot = PortDinoFrames.BossSlot(stage)
            };
            proof.bosses.Add(report);
            // The stage must be selectable and its boss key must equal the identity passed in.
            report.selected = fixture.SelectStage(stage) &&
                PortRosterAnimationFrames.BossKey(stage) == identity;
            if (!report.selected) throw new Exception("PORT_ROSTER_WAVE29_FAILED: native Stage " + stage + " selection.");
            RequestCombat();
            if (fixture.State.pendingCombatChoice)
            {
                fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]);
                CloseModal();
            }
            if (!fixture.State.inCombat)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: Stage " + stage + " did not start.");
            ShowScreen("combat");
            yield return end; yield return end;
            PortState state = fixture.State;
            Wave29Guard(state);
            if (stage == 3)
            {
                for (int n = 0; n < 2; n++)
                {
                    state.enemies.Add(new PortEnemy
                    {
                        id = "qa-elite-guard-" + n,
                        type = "elite", isElite = true, health = 1000000f,
                        maxHealth = 1000000f,
                        x = fixture.OriginalCanvasWidth - 20f - n * 22,
                        y = fixture.OriginalCanvasHeight - 20f,
                        targetX = fixture.OriginalCanvasWidth - 20f - n * 22,
                        targetY = fixture.OriginalCanvasHeight - 20f,
                        speed = 0f, radius = 1f
                    });
                }
            }
            spawn.Invoke(fixture, null);
            PortEnemy boss = null;
            foreach (PortEnemy enemy in state.enemies) if (enemy.isBoss) { boss = enemy; break; }
            // The spawned boss's image index must be stage minus 1, and that index plus one must
            // map back to the same key. Example: stage 14 needs index 13.
            report.nativeSpawn = boss != null && boss.imageIndex == stage - 1 &&
                PortRosterAnimationFrames.BossKey(boss.imageIndex + 1) == identity;
            if (!report.nativeSpawn) throw new Exception("PORT_ROSTER_WAVE29_FAILED: wrong native boss spawn " + stage);
            report.name = boss.name; report.imageIndex = boss.imageIndex;
            boss.health = boss.maxHealth = 100000f;
            Wave29Clock clock = Wave29ClockFor(proof, stage, state);
            if (stage == 3)
            {
                // Yielding the inner enumerator runs the shared-role check to completion before
                // this run continues.
                yield return Wave29SharedRoles(
                    directory, fixture, tick, damage, state, boss, clock, proof, end, firedIds);
            }
            // Allies, projectiles and damage numbers are cleared so only the player and the boss
            // remain for the row checks.
            state.allies.Clear();
            state.projectiles.Clear();
            state.damageNumbers.Clear();
            state.player.x = fixture.OriginalCanvasWidth * 0.18f;
            state.player.y = fixture.OriginalCanvasHeight * 0.53f;
            state.player.targetX = state.player.x; state.player.targetY = state.player.y;
            // The boss starts at 82% width and 25% height with a target 300 units to its left, so
            // the core update walks it.
            boss.x = fixture.OriginalCanvasWidth * 0.82f; boss.y = fixture.OriginalCanvasHeight * 0.25f;
            boss.targetX = boss.x - 300f; boss.targetY = boss.y;
            Wave29CoreTick(fixture, tick, clock);
            yield return end;
            RosterTemporalSequence walk = Wave29Sequence(proof, identity, "boss stage " + stage + " walk", 1, false);
            float startX = boss.x;
            float walkStart = Time.unscaledTime;
            // The walk is observed for up to 2.2 seconds or until the sequence completes. No slug
            // is passed, so no PNGs are taken.
            while (Time.unscaledTime - walkStart < 2.2f &&
                   !RosterTemporalAllComplete(new[] { walk }))
            {
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                Wave29Observe(directory, tracker, walk, new Vector2(boss.x, boss.y),
                    boss.radius, 0f, null, captures, proof);
            }
            // coreMoved records whether the core update actually moved the boss more than one unit
            // horizontally.
            walk.coreMoved = Mathf.Abs(boss.x - startX) > 1f;

            boss.wanderTimer = 0f;
            // The radius is fixed at 60 for the contact phase, so contact distance is 60 plus the
            // player radius.
            boss.radius = 60f;
            boss.x = state.player.x + boss.radius + state.player.radius + 10f;
            boss.y = state.player.y; boss.targetX = boss.x; boss.targetY = boss.y;
            boss.contactTimer = 0f;
            Wave29CoreTick(fixture, tick, clock);
            yield return end;
            RosterTemporalSequence attack = Wave29Sequence(proof, identity,
                "boss stage " + stage + " contact attack", 2, false);
            // Example with player radius r: the boss was set at 70 plus r from the player and is
            // now moved to 56 plus r, 4 units into overlap.
            boss.x = state.player.x + boss.radius + state.player.radius - 4f;
            boss.targetX = boss.x;
            // The event time is stamped before the tick that should start the contact.
            attack.eventAt = Time.unscaledTime;
            Wave29CoreTick(fixture, tick, clock);
            yield return end;
            report.contact = boss.contactTimer > 0f;
            if (!report.contact) throw new Exception("PORT_ROSTER_WAVE29_FAILED: no Stage " + stage + " contact.");
            Wave29Observe(directory, tracker, attack, new Vector2(boss.x, boss.y), boss.radius,
                0f, null, null, proof);
            RequireRosterRow(identity, 2);
            float attackStart = Time.unscaledTime;
            // Observation continues for up to 1.5 seconds until the sequence completes and has
            // returned from the attack pose.
            while (Time.unscaledTime - attackStart < 1.5f &&
                   (!RosterTemporalAllComplete(new[] { attack }) || !attack.returnedAfterAttack))
            {
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                Wave29Observe(directory, tracker, attack, new Vector2(boss.x, boss.y),
                    boss.radius, 0f, null, null, proof);
            }
            // A separate sequence, created with true as its last argument, observes a fresh
            // contact for the capture evidence.
            RosterTemporalSequence evidence = Wave29Sequence(proof, identity,
                "boss stage " + stage + " evidence contact attack", 2, true);
            string slug = stage == 3 ? "inferno-boss-attack" : "smilodon-boss-attack";
            telegraph = false;
            float contactStart = Time.unscaledTime;
            // The boss is pressed into overlap each frame. A new contact is taken as the contact
            // timer rising by more than 0.001 over the previous frame.
            while (Time.unscaledTime - contactStart < 1.2f && !telegraph)
            {
                boss.x = state.player.x + boss.radius + state.player.radius - 4f;
                boss.y = state.player.y;
                boss.targetX = boss.x;
                boss.targetY = boss.y;
                float previousContact = boss.contactTimer;
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                telegraph = boss.contactTimer > previousContact + 0.001f;
            }
            if (!telegraph) throw new Exception("PORT_ROSTER_WAVE29_FAILED: second native boss contact absent at stage " + stage);
            evidence.eventAt = Time.unscaledTime;
            // This observe passes the slug and the capture helper, so Wave29Observe can record the
            // "-0" and "-3" PNG pair for this cycle.
            Wave29Observe(directory, tracker, evidence, new Vector2(boss.x, boss.y), boss.radius,
                0f, slug, captures, proof);
            attackStart = Time.unscaledTime;
            while (Time.unscaledTime - attackStart < 1.5f &&
                   (!RosterTemporalAllComplete(new[] { evidence }) || !evidence.returnedAfterAttack))
            {
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                Wave29Observe(directory, tracker, evidence, new Vector2(boss.x, boss.y),
                    boss.radius, 0f, slug, captures, proof);
            }
            telegraph = false;
            contactStart = Time.unscaledTime;
            // A further fresh contact is awaited for the illustrative contact PNG, which requires
            // row 2 at the moment of capture.
            while (Time.unscaledTime - contactStart < 1.2f && !telegraph)
            {
                boss.x = state.player.x + boss.radius + state.player.radius - 4f;
                boss.y = state.player.y;
                boss.targetX = boss.x;
                boss.targetY = boss.y;
                float previousContact = boss.contactTimer;
                Wave29CoreTick(fixture, tick, clock);
                yield return end;
                telegraph = boss.contactTimer > previousContact + 0.001f;
            }
            if (!telegraph)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: illustrative boss contact absent at stage " + stage);
            RequireRosterRow(identity, 2);
            BiomeCapture(Path.Combine(directory,
                "wave29-native-stage" + stage + "-boss-contact.png"));
            proof.eventPngs += 1;
            Wave29CloseClock(clock, state);
            float hp = boss.health;
            damage.Invoke(fixture, new object[] { boss, 1f, boss.x, boss.y, false });
            // Two frames are waited so the hit pose is shown before row 3 is required.
            yield return end; yield return end;
            report.hpDrop = boss.health < hp;
            RequireRosterRow(identity, 3);
            report.hitRow = true;
            // At stage 3 the separate boss-hit PNG is skipped.
            if (stage != 3)
            {
                BiomeCapture(Path.Combine(directory,
                    "wave29-native-stage" + stage + "-boss-hit.png"));
                proof.eventPngs += 1;
            }
            PortCombatView view = combatView;
            int signalsBefore = view.RosterDefeatEventCount;
            // The lethal hit is the current health plus one. The defeat counter is read before and
            // after the call, and exactly one new event is required.
            damage.Invoke(fixture, new object[] { boss, boss.health + 1f, boss.x, boss.y, false });
            report.defeatSignals = view.RosterDefeatEventCount - signalsBefore;
            report.singleDefeat = report.defeatSignals == 1 && !state.inCombat && state.bossDefeated;
            // Same timing as the stage 7 result: the column should be between 1 and 2 after about
            // 0.22 s, and on 3 after a further 0.5 s.
            yield return new WaitForSecondsRealtime(0.22f);
            yield return end;
            PortRosterDefeatView result = overlay != null
                ? overlay.GetComponentInChildren<PortRosterDefeatView>(false) : null;
            report.resultOverlay = modalId == "bossResult" && result != null
                && result.Identity == identity;
            report.earlyResult = result != null && result.CurrentColumn >= 1
                && result.CurrentColumn < 3;
            BiomeCapture(Path.Combine(directory,
                "wave29-native-stage" + stage + "-boss-result-early.png"));
            proof.eventPngs += 1;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return end;
            report.finalResult = result != null && result.CurrentColumn == 3;
            BiomeCapture(Path.Combine(directory,
                "wave29-native-stage" + stage + "-boss-result-final.png"));
            proof.eventPngs += 1;
            CloseModal();
            ShowScreen("skillTree");
            yield return end;
        }

        /// <summary>
        /// Adds a button with the labels "Savanna rest" and "SAVANNENRAST" that calls
        /// ShowSavannaRest. It sits 12 units right of the screen centre at height 106, is 244 by 56
        /// units, and is passed through TrialFocus.
        /// </summary>
        private void AddSavannaRestNavigation()
        {
            TrialFocus(PortWidgets.Button(
                screenRoot, "Savanna rest", "SAVANNENRAST", Width / 2f + 12f, 106f,
                244f, 56f, ShowSavannaRest, PortWidgets.AmberDark,
                PortWidgets.Rust, 17));
        }

    }
}
