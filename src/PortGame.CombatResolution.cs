/*
 * Resolves a running fight and settles what it earns. Each frame, the update methods move
 * projectiles, fire towers and advance timed effects, and every hit goes through
 * DamageEnemyResolved. That method stacks damage modifiers, starts follow-up hits (chain, cleave,
 * echo, area) and passes a kill to DefeatEnemy or DefeatBoss. DefeatBoss and Die move run earnings
 * into State and set State.inCombat to false, and callers test that flag after each damage call
 * because those paths clear the lists being looped over. ApplyUpgrades rebuilds derived stats from
 * levels, AutoCombatTick simulates fights in fixed steps, and CalculateOffline and ClaimOffline
 * compute and pay out idle earnings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortGame : MonoBehaviour
    {
        /// <summary>
        /// Runs back to front so RemoveAt(i) never skips the next projectile. Life is counted in
        /// 60-per-second frames, so at dt = 1/60 a projectile with life 30 lasts half a second.
        /// </summary>
        private void UpdateProjectiles(float dt)
        {
            for (int i = State.projectiles.Count - 1; i >= 0; i--)
            {
                PortProjectile p = State.projectiles[i];
                p.life -= dt * 60f;
                if (p.life <= 0f) { State.projectiles.RemoveAt(i); continue; }
                // Turns the velocity 15% of the way per update toward a speed-6 vector aimed at
                // the nearest enemy. The magnitude is kept at least 1 so a target on top of the
                // projectile cannot cause a division by zero.
                if (p.special == "homing")
                {
                    PortEnemy target = Nearest(p.x, p.y);
                    if (target != null)
                    {
                        float dx = target.x - p.x, dy = target.y - p.y, magnitude = Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy));
                        p.vx = Mathf.Lerp(p.vx, dx / magnitude * 6f, 0.15f);
                        p.vy = Mathf.Lerp(p.vy, dy / magnitude * 6f, 0.15f);
                    }
                }
                p.x += p.vx * dt * 60f; p.y += p.vy * dt * 60f;
                bool removeProjectile = false;
                // Each projectile damages at most one enemy per update because of the break below.
                // hitEnemyIds stops a surviving projectile from hitting the same enemy again, and
                // a hit is a circle overlap tested on squared distances.
                for (int j = State.enemies.Count - 1; j >= 0; j--)
                {
                    PortEnemy e = State.enemies[j];
                    float dx = e.x - p.x, dy = e.y - p.y;
                    if (e.health <= 0f || p.hitEnemyIds.Contains(e.id) || dx * dx + dy * dy > (e.radius + p.radius) * (e.radius + p.radius)) continue;
                    p.hitEnemyIds.Add(e.id);
                    DamageWeaponProjectile204(e, p);
                    // Return rather than continue: a kill here can reach DefeatBoss, which clears
                    // State.projectiles, so index i would no longer be valid.
                    if (!State.inCombat) { return; }
                    // Rocket and celestial projectiles also splash half their damage over at least
                    // a 50-unit radius. That splash can end combat too, hence the second check.
                    if (p.special == "rocket" || p.special == "celestial") AreaDamage(p.x, p.y, Mathf.Max(50f, p.areaRadius), p.damage * .5f);
                    if (!State.inCombat) { return; }
                    // A pierce projectile is removed only when pierceLeft is positive,
                    // GroundLootActive holds, and the pre-decrement takes it to zero. With
                    // pierceLeft = 2, the first hit leaves 1 and the second removes it;
                    // short-circuiting means no decrement happens otherwise. Any other projectile
                    // is removed on its first hit unless the active buff is "chain" or "pierce".
                    if (p.special == "pierce" ? p.pierceLeft > 0 && GroundLootActive && --p.pierceLeft == 0 : State.activeCombatBuff != "chain" && State.activeCombatBuff != "pierce")
                    {
                        removeProjectile = true;
                    }
                    break;
                }
                if (removeProjectile) State.projectiles.RemoveAt(i);
            }
        }
        /// <summary>
        /// Entry point for ordinary hits; freshPower is false, so nested hits do not get the Apex
        /// multiplier again.
        /// </summary>
        private void DamageEnemy(PortEnemy e, float baseDamage, float x, float y, bool effects = true) { DamageEnemyResolved(e, baseDamage, x, y, effects, false); }
        /// <summary>
        /// chronicleDamageDepth counts nested damage calls. Only the outermost call, or one marked
        /// freshPower (area damage), applies the Apex multiplier, so chain, cleave and echo hits
        /// built from already-multiplied damage are not boosted twice. The finally block restores
        /// the depth on every early return.
        /// </summary>
        private void DamageEnemyResolved(PortEnemy e, float baseDamage, float x, float y, bool effects, bool freshPower)
        {
            if (!ValidateFocusCombat112()) return;
            bool transaction = chronicleDamageDepth == 0;
            chronicleDamageDepth++;
            try
            {
                if ((transaction || freshPower) && ApexActive) baseDamage *= FossilSignalDuration196;
                if (e == null || e.health <= 0f) return;
                // Snapshot taken after the Apex step but before buffs, crits and other modifiers;
                // spell echo replays this value.
                float echoDamage = baseDamage;
                // Buff "damage50" gives ×1.5 and "damage100" gives ×2; any other buff leaves the
                // damage unchanged.
                float activeDamage = State.activeCombatBuff == "damage50" ? .5f : State.activeCombatBuff == "damage100" ? 1f : 0f; baseDamage *= 1f + activeDamage;
                if (ActiveBiome.id != "jungle" && e.variant == "ankylosaur") baseDamage *= .85f;
                // The modifiers below multiply together. Example: 10 base, "damage50" (15),
                // exposeWeakness (18) and a crit at critMultiplier 2 gives 36.
                if (e.isBoss && Level("bleedingShot") > 0) baseDamage *= 1.5f;
                if (Level("exposeWeakness") > 0) baseDamage *= 1.2f;
                if (State.currentClass == "warrior" && Level("lastStand") > 0 && State.currentHealth < State.maxHealth * .3f) baseDamage *= 2f;
                // Crushing blows need effects to be true, so secondary hits never crush, although
                // they can still crit.
                if (effects && random.NextDouble() < State.crushingBlowChance) baseDamage *= 2f;
                bool crit = random.NextDouble() < State.critChance + (State.activeCombatBuff == "crit" ? .25f : 0f);
                if (crit) baseDamage *= State.critMultiplier;
                float before = e.health;
                e.health -= baseDamage;
                // Health may go below zero; the recorder receives both the before and after
                // values.
                RecordHuntDamage124(before, e.health);
                // The timers are reset to fixed lengths rather than extended, so repeated hits
                // only refresh them.
                if (effects && State.burnDamage > 0f) { e.burnTimer = 3f; }
                if (effects && State.poisonDamage > 0f) { e.poisonTimer = 4f; }
                if (effects && State.slowAmount > 0f) { e.slowTimer = 2f; }
                // The number shown is the floor of the final damage after crit.
                if (effects) State.damageNumbers.Add(new PortEffect { kind = crit ? "crit" : "damage", text = Mathf.FloorToInt(baseDamage).ToString(), x = x, y = y, life = .8f, duration = .8f });
                // Any positive chainCount makes the chain certain; otherwise chainDamageChance is
                // rolled. One random other living enemy takes half damage with effects off, so the
                // chain cannot branch further.
                if (effects && (random.NextDouble() < State.chainDamageChance || State.chainCount > 0))
                {
                    PortEnemy other = RandomOtherEnemy(e);
                    if (other != null) DamageEnemy(other, baseDamage * .5f, other.x, other.y, false);
                }
                // baseDamage here is the fully modified hit, passed as the killing damage that
                // DefeatEnemy uses for its pierce follow-up.
                if (e.health <= 0f) { if (e.isBoss) DefeatBoss(e); else DefeatEnemy(e, baseDamage); }
                // A boss kill ends combat and clears state, so no follow-up hits may run.
                if (!State.inCombat) return;
                // Iterates a copy because a cleave kill removes enemies from State.enemies. The
                // counter advances for each living other enemy before the range test, so the limit
                // covers the first cleaveTargets living enemies in list order, and only those
                // among them within 120 units are hit, at half damage.
                if (effects && State.cleaveTargets > 0)
                {
                    int hit = 0;
                    foreach (PortEnemy other in new List<PortEnemy>(State.enemies))
                        if (other != e && other.health > 0f && hit++ < State.cleaveTargets && (other.x - e.x) * (other.x - e.x) + (other.y - e.y) * (other.y - e.y) < 120f * 120f) DamageEnemy(other, baseDamage * .5f, other.x, other.y, false);
                }
                // Echo fires only if the target survived. It replays echoDamage with effects off,
                // and because it is nested it skips Apex but gets buffs, modifiers and a crit roll
                // again.
                if (effects && State.spellEchoChance > 0f && random.NextDouble() < State.spellEchoChance && e.health > 0f)
                    DamageEnemy(e, echoDamage, x, y, false);
            }
            finally { chronicleDamageDepth--; }
        }
        /// <summary>
        /// Picks uniformly among living enemies other than the excluded one, and returns null when
        /// there are none.
        /// </summary>
        private PortEnemy RandomOtherEnemy(PortEnemy excluded)
        {
            List<PortEnemy> choices = new List<PortEnemy>();
            foreach (var e in State.enemies) if (e != excluded && e.health > 0f) choices.Add(e);
            return choices.Count == 0 ? null : choices[random.Next(choices.Count)];
        }
        /// <summary>
        /// The explosion visual is added even when nothing is in range. The loop walks a copy
        /// because kills remove enemies, and it checks inCombat each step because a hit may defeat
        /// the boss. freshPower is true, so each enemy gets the Apex multiplier even when this runs
        /// nested. The edge is inclusive (&lt;=).
        /// </summary>
        private void AreaDamage(float x, float y, float radius, float damage)
        {
            State.explosions.Add(new PortEffect { kind = "explosion", x = x, y = y, radius = radius, life = .5f, duration = .5f });
            foreach (var e in new List<PortEnemy>(State.enemies))
            {
                if (!State.inCombat) { return; }
                if ((e.x - x) * (e.x - x) + (e.y - y) * (e.y - y) <= radius * radius) DamageEnemyResolved(e, damage, e.x, e.y, false, true);
            }
        }
        /// <summary>
        /// The enemy leaves State.enemies before rewards, so the RandomOtherEnemy and AreaDamage
        /// calls below cannot pick it again.
        /// </summary>
        private void DefeatEnemy(PortEnemy e, float killingDamage)
        {
            ChargeApex(5f);
            State.enemies.Remove(e);
            RecordExpeditionKill();
            CreatureEvent?.Invoke(e, true);
            // Example: a shiny enemy at coinMultiplier 1.5 under the "coins" buff yields 50 × 1.5
            // × 3 = 225.
            double coin = (e.isShiny ? 50 : 10) * State.coinMultiplier * (State.activeCombatBuff == "coins" ? 3 : 1);
            bool groundLoot = GroundLootActive;
            // In ground-loot mode coins are dropped as loot instead of going to combatCoins, and
            // material drops below are skipped.
            if (groundLoot) { RecordHuntDefeat197(e); DropGroundLoot(e, coin); }
            else State.combatCoins += coin;
            State.zombieKills++; State.combatKills++; State.achievementStats.zombieKills++;
            // Kill XP is 3 per stage level, doubled for shiny enemies. AddXP applies xpMultiplier
            // on top of this.
            double xp = 3 * State.currentStageLevel * (e.isShiny ? 2 : 1);
            State.combatXP += xp; AddXP(xp);
            // Elites always give 1–3 of their material. Others have a 30% chance of 1–2,
            // multiplied by 5 if shiny (5 or 10).
            if (!groundLoot && e.isElite) AddMaterial(e.materialDrop, 1 + random.Next(3));
            else if (!groundLoot && random.NextDouble() < 0.3) AddMaterial(e.materialDrop, (e.isShiny ? 5 : 1) * (1 + random.Next(2)));
            // The kill explosion can kill more enemies and recurse back here, or defeat the boss,
            // hence the inCombat check before the pierce follow-up.
            if (State.activeCombatBuff == "explode" || random.NextDouble() < State.explosionChance) AreaDamage(e.x, e.y, 60, CombatToolDamage112);
            if (State.inCombat && random.NextDouble() < State.pierceChance)
            {
                PortEnemy second = RandomOtherEnemy(e);
                if (second != null) DamageEnemy(second, killingDamage * .5f, second.x, second.y, false);
            }
            CheckAchievements();
            RaiseCombatEvent("Kill");
        }
        /// <summary>
        /// Ends the run as a victory. Material counts are snapshotted before the rolls so the
        /// lastBoss* fields report only what this boss gave. Example at stage 4: 9 tokens (10 on
        /// first clear), 200 boss XP into combatXP, 3 material rolls, plus a further AddXP(400).
        /// </summary>
        private void DefeatBoss(PortEnemy e)
        {
            if (!ValidateFocusCombat112()) return;
            EndKeyboardMove();
            State.enemies.Remove(e); State.bossDefeated = true; CreatureEvent?.Invoke(e, true); double bossHuntCoins = SettleGroundLoot203(); State.lastBossName = e.name; State.lastBossCoins = State.combatCoins; State.lastBossKills = State.zombieKills; State.lastBossTime = Mathf.Floor(combatDuration);
            double c = State.crystalShards, d = State.darkEssence, a = State.ancientRunes, s = State.soulFragments, o = State.divineOrbs;
            State.bossTokens += 5 + State.currentStageLevel;
            State.achievementStats.bossKills++;
            double xp = 50 * State.currentStageLevel;
            State.combatXP += xp;
            State.lastBossXP = State.combatXP;
            // The first clear of a stage credits the boss XP directly once more and adds one extra
            // token; stageRewardGiven blocks this on later calls.
            if (!State.stageRewardGiven) { State.stageRewardGiven = true; AddXP(xp); State.bossTokens += 1; }
            State.coins += State.combatCoins;
            AddXP(State.combatXP);
            State.achievementStats.totalCoinsEarned += State.combatCoins;
            int materialRolls = State.currentStageLevel / 2 + 1;
            for (int i = 0; i < materialRolls; i++) RollBossMaterial();
            State.lastBossCrystalShards = State.crystalShards - c;
            State.lastBossDarkEssence = State.darkEssence - d;
            State.lastBossAncientRunes = State.ancientRunes - a;
            State.lastBossSoulFragments = State.soulFragments - s;
            State.lastBossDivineOrbs = State.divineOrbs - o;
            AddXP(100 * State.currentStageLevel);
            // The unlock advances only when the current stage is the highest unlocked, and it is
            // capped at 25.
            if (State.currentStageLevel == State.maxStageUnlocked) State.maxStageUnlocked = Math.Min(25, State.maxStageUnlocked + 1);
            // totalPlayTime has not yet had this fight added (next line), so combatDuration is
            // added here. The value is overwritten on each stage-25 clear.
            if (State.currentStageLevel == 25) State.stage25CompletedTime = State.totalPlayTime + combatDuration;
            State.totalPlayTime += Mathf.Floor(combatDuration);
            // Setting inCombat to false is the signal every damage loop checks. Clearing
            // projectiles and towers is why those loops must return at once.
            FinishHuntReport124("Victory", bossHuntCoins); ClearGroundLoot(); State.inCombat = false; State.screen = "tree"; State.projectiles.Clear(); State.towers.Clear();
            FinalizeExpeditionCombat(true); ClearChronicleCombat();
            ClearFocusHunt112();
            CheckAchievements(); Save();
            RaiseCombatEvent("BossVictory");
        }
        /// <summary>
        /// Bands: under 0.3 gives 1–2 crystal shards, then 20% dark essence, 15% runes, 10% soul
        /// fragments, 10% divine orbs, and the top 15% gives nothing.
        /// </summary>
        private void RollBossMaterial()
        {
            double roll = random.NextDouble();
            if (roll < .3) State.crystalShards += 1 + random.Next(2);
            else if (roll < .5) State.darkEssence++;
            else if (roll < .65) State.ancientRunes++;
            else if (roll < .75) State.soulFragments++;
            else if (roll < .85) State.divineOrbs++;
        }
        /// <summary>
        /// Same bands as RollBossMaterial, except that crystal shards always come out as exactly
        /// one.
        /// </summary>
        private void RollAutoBossMaterial()
        {
            double roll = random.NextDouble();
            if (roll < .3) State.crystalShards++;
            else if (roll < .5) State.darkEssence++;
            else if (roll < .65) State.ancientRunes++;
            else if (roll < .75) State.soulFragments++;
            else if (roll < .85) State.divineOrbs++;
        }
        /// <summary>
        /// An unknown id adds nothing.
        /// </summary>
        private void AddMaterial(string id, int n)
        {
            if (id == "crystalShards") State.crystalShards += n;
            if (id == "darkEssence") State.darkEssence += n;
            if (id == "ancientRunes") State.ancientRunes += n;
            if (id == "soulFragments") State.soulFragments += n;
            if (id == "divineOrbs") State.divineOrbs += n;
        }
        /// <summary>
        /// Ends the run as a defeat. Coins earned in the run are kept, kill XP was already granted
        /// per kill through AddXP, and no boss rewards or stage unlock apply.
        /// </summary>
        private void Die()
        {
            if (!ValidateFocusCombat112()) return;
            EndKeyboardMove();
            FinishHuntReport124("Death", SettleGroundLoot203()); ClearGroundLoot(); State.isDead = true; State.inCombat = false; State.screen = "tree"; State.totalPlayTime += Mathf.Floor(combatDuration);
            State.coins += State.combatCoins;
            State.achievementStats.totalCoinsEarned += State.combatCoins;
            FinalizeExpeditionCombat(false); ClearChronicleCombat();
            ClearFocusHunt112();
            CheckAchievements(); Save();
            RaiseCombatEvent("Death");
        }
        /// <summary>
        /// Each tower counts down its own cooldown and fires at the nearest living non-boss enemy
        /// strictly within range. Midas adds coins (50 × stage + goldBonus) and deals
        /// ExecutionDamage. Gas only sets a 3-second poison timer. Others deal their flat damage.
        /// </summary>
        private void UpdateTowers(float dt)
        {
            foreach (var t in State.towers)
            {
                t.timer -= dt;
                if (t.timer > 0) continue;
                t.timer = t.cooldown;
                PortEnemy target = null; float best = float.MaxValue;
                foreach (var e in State.enemies)
                {
                    if (e.isBoss || e.health <= 0) continue;
                    float d = (e.x - t.x) * (e.x - t.x) + (e.y - t.y) * (e.y - t.y);
                    if (d < t.range * t.range && d < best) { best = d; target = e; }
                }
                if (target == null) continue;
                if (t.id == "midasTower") { State.combatCoins += 50 * State.currentStageLevel + t.goldBonus; DamageEnemy(target, ExecutionDamage(target), t.x, t.y); }
                else if (t.id == "gasTower") target.poisonTimer = 3;
                else DamageEnemy(target, t.damage, target.x, target.y);
                // A kill may defeat the boss, and DefeatBoss clears State.towers during this
                // foreach, so the loop must stop before the enumerator moves on.
                if (!State.inCombat) return;
                State.explosions.Add(new PortEffect { kind = t.id, x = t.x, y = t.y, life = .4f, duration = .4f, radius = 40 });
            }
        }
        /// <summary>
        /// Back-to-front so effects can be removed while new ones are appended. Each timed cast
        /// uses a while loop so a long frame catches up on every emission it missed.
        /// </summary>
        private void UpdateEffects(float dt)
        {
            for (int i = State.explosions.Count - 1; i >= 0; i--)
            {
                var ef = State.explosions[i]; ef.life -= dt;
                if (ef.kind == "whirlwindCast")
                {
                    ef.timer += dt;
                    // Up to 12 beats, one every 1/6 s. Each beat fires 5 piercing projectiles with
                    // offsets of −0.2π, −0.12π, −0.04π, 0.04π and 0.12π, rotated by beat /
                    // FossilSignalDuration196 of a full turn.
                    while (ef.timer >= 1 / 6f && ef.count < 12)
                    {
                        ef.timer -= 1 / 6f;
                        int beat = ef.count++;
                        for (int lane = 0; lane < 5; lane++)
                        {
                            float angle = beat / FossilSignalDuration196 * Mathf.PI * 2 + lane / 5f * Mathf.PI * .4f - Mathf.PI * .2f;
                            State.projectiles.Add(new PortProjectile { id = Guid.NewGuid().ToString("N"), weaponId = "warriorwhirlwind", special = "pierce", icon = "🌪️", color = "#ff4444", x = State.player.x, y = State.player.y, vx = Mathf.Cos(angle) * 6, vy = Mathf.Sin(angle) * 6, damage = CombatToolDamage112 * 2, life = 30, radius = 10 });
                        }
                    }
                }
                if (ef.kind == "barrageCast")
                {
                    ef.timer += dt;
                    // Fires 100 projectiles, one every 0.05 s, spread evenly around the circle
                    // 3.6° apart, at speed 9 with 120 frames of life.
                    while (ef.timer >= .05f && ef.count < 100)
                    {
                        ef.timer -= .05f;
                        float angle = ef.count++ / 100f * Mathf.PI * 2;
                        State.projectiles.Add(new PortProjectile { id = Guid.NewGuid().ToString("N"), weaponId = "perfectShot", special = "pierce", icon = "", color = "transparent", x = State.player.x, y = State.player.y, vx = Mathf.Cos(angle) * 9, vy = Mathf.Sin(angle) * 9, damage = CombatToolDamage112 * 2.5f, life = 120, radius = 5 });
                    }
                }
                if (ef.kind == "firefield")
                {
                    ef.timer += dt;
                    // A fire field deals its area damage every half second for as long as it
                    // lives.
                    if (ef.timer >= .5f)
                    {
                        ef.timer -= .5f;
                        AreaDamage(ef.x, ef.y, ef.radius, ef.damage);
                    }
                }
                if (ef.life <= 0)
                {
                    State.explosions.RemoveAt(i);
                    // When a meteor lands it deals its damage. Its timer field, which this method
                    // does not advance for meteors, becomes the lifetime of a fire field that
                    // deals toolDamage-based damage × (0.3 + 0.05 × meteor level, at least level
                    // 1). At level 4 that is ×0.5.
                    if (ef.kind == "meteorPending")
                    {
                        AreaDamage(ef.x, ef.y, ef.radius, ef.damage);
                        if (ef.timer > 0) State.explosions.Add(new PortEffect { kind = "firefield", x = ef.x, y = ef.y, radius = ef.radius, damage = CombatToolDamage112 * (.3f + Math.Max(1, Level("meteor")) * .05f), life = ef.timer, duration = ef.timer });
                    }
                    // The whirlwind ends with a 250-radius blast of six times CombatToolDamage112
                    // around the player.
                    if (ef.kind == "whirlwindCast") AreaDamage(State.player.x, State.player.y, 250, CombatToolDamage112 * 6);
                }
            }
            // Damage numbers drift upward 20 units per second and are removed when their life runs
            // out.
            for (int i = State.damageNumbers.Count - 1; i >= 0; i--) { State.damageNumbers[i].life -= dt; State.damageNumbers[i].y -= 20 * dt; if (State.damageNumbers[i].life <= 0) State.damageNumbers.RemoveAt(i); }
        }
        private void AddXP(double amount)
        {
            // xpMultiplier is applied and the result floored before leveling.
            State.currentXP += Math.Floor(amount * State.xpMultiplier);
            // Several levels can be gained from one grant. The requirement is 200 × 1.8^(level −
            // 1), so level 2 needs 360 and level 3 needs 648. The requiredXP > 0 guard stops an
            // endless loop if the requirement is zero.
            while (State.currentXP >= State.requiredXP && State.requiredXP > 0)
            {
                State.currentXP -= State.requiredXP; State.playerLevel++; State.requiredXP = Math.Floor(200 * Math.Pow(1.8, State.playerLevel - 1));
            }
            CheckAchievements();
        }
        private void ApplyUpgrades()
        {
            // Every derived stat is reset to its base first, so calling this again after any level
            // change rebuilds from scratch instead of stacking.
            State.maxHealth = 100f; State.maxMovementClicks = 5; State.clickDamage = 10; State.toolDamage = 5; State.attackSpeed = 1; State.projectileSpeed = 1; State.coinMultiplier = 1; State.xpMultiplier = 1; State.critChance = .05f; State.critMultiplier = 2; State.shinyChance = 0; State.zombieShinyChance = 0; State.soldierShinyChance = 0; State.tankShinyChance = 0; State.chaserShinyChance = 0; State.zombieSpawnRate = 1; State.soldierSpawnRate = .8f; State.tankSpawnRate = .3f; State.chaserSpawnRate = 1; State.pierceChance = 0; State.chainDamageChance = 0; State.explosionChance = 0; State.damageReduction = 0; State.flatDamageReduction = 0; State.battleArmor = 0; State.crushingBlowChance = 0; State.spellEchoChance = 0; State.poisonDamage = 0; State.burnDamage = 0; State.slowAmount = 0; State.cleaveTargets = 0; State.chainCount = 0;
            float bonusDamage = 0f;
            // An owned normal upgrade adds its effect once, whatever its level; ids are matched by
            // prefix.
            foreach (var u in PortCatalog.NormalUpgrades)
            {
                int lv = Level(u.id);
                if (lv == 0) continue;
                if (u.id.StartsWith("maxHealth")) State.maxHealth += u.effect;
                else if (u.id.StartsWith("movementClicks")) State.maxMovementClicks += (int)u.effect;
                else if (u.id == "attackSpeed") State.attackSpeed += u.effect;
                else if (u.id == "projectileSpeed") State.projectileSpeed += u.effect;
                else if (u.id.StartsWith("coinMultiplier")) State.coinMultiplier += u.effect;
                else if (u.id.StartsWith("critChance")) State.critChance += u.effect;
                else if (u.id.StartsWith("critDamage")) State.critMultiplier += u.effect;
                else if (u.id.StartsWith("shinyChance")) State.shinyChance += u.effect;
                else if (u.id.StartsWith("pierceChance")) State.pierceChance += u.effect;
                else if (u.id.StartsWith("chainDamage")) State.chainDamageChance += u.effect;
                else if (u.id.StartsWith("explosion")) State.explosionChance += u.effect;
                else if (u.id.StartsWith("xpBoost")) State.xpMultiplier += u.effect;
                else if (u.id.StartsWith("damageBoost")) bonusDamage += u.effect;
                else if (u.id.StartsWith("zombieShiny")) State.zombieShinyChance += u.effect;
                else if (u.id.StartsWith("soldierShiny")) State.soldierShinyChance += u.effect;
                else if (u.id.StartsWith("tankShiny")) State.tankShinyChance += u.effect;
                else if (u.id.StartsWith("chaserShiny")) State.chaserShinyChance += u.effect;
                else if (u.id.StartsWith("zombieSpawn")) State.zombieSpawnRate += u.effect;
                else if (u.id.StartsWith("soldierSpawn")) State.soldierSpawnRate += u.effect;
                else if (u.id.StartsWith("tankSpawn")) State.tankSpawnRate += u.effect;
                else if (u.id.StartsWith("chaserSpawn")) State.chaserSpawnRate += u.effect;
            }
            float basis = 0f;
            foreach (var w in AllCombatWeapons()) { basis += (float)WeaponBasis201(w, Level(w.id)); }
            // Tool damage is the sum of every weapon's level-based basis, with a floor of 20,
            // before any multipliers.
            State.toolDamage = Mathf.Max(20f, basis);
            State.toolDamage *= 1f + bonusDamage;
            State.clickDamage *= 1f + bonusDamage;
            // Class adjustments come after the damage-boost step and before the skill modifiers,
            // and that order affects the result. The ranger's speed becomes ×1.5 + 0.3.
            if (State.currentClass == "warrior") { State.maxHealth += 50; State.damageReduction = EncounterHealFraction81; State.attackSpeed *= .7f; }
            if (State.currentClass == "mage") { State.xpMultiplier += .2f; State.critChance += .05f; State.attackSpeed *= 1.2f; }
            if (State.currentClass == "ranger") { State.critChance += .15f; State.critMultiplier += .5f; State.attackSpeed = State.attackSpeed * 1.5f + .3f; }
            // Example: cleaveMastery 2 and advancedCleave 1 give 4 cleave targets.
            State.cleaveTargets = Level("cleaveMastery") + 2 * Level("advancedCleave");
            if (Level("heavySwing") > 0) { State.toolDamage *= 1 + .2f * Level("heavySwing"); State.attackSpeed *= 1 - EncounterHealFraction81 * Level("heavySwing"); }
            State.crushingBlowChance = .15f * Level("crushingBlows");
            State.flatDamageReduction = 5 * Level("ironSkin");
            State.attackSpeed += EncounterHealFraction81 * Level("manaFlow") + .15f * Level("rapidFire");
            State.spellEchoChance = .2f * Level("spellEcho");
            // Arcane power scales with playerLevel, so this bonus changes only when this method
            // runs again.
            if (Level("arcanePower") > 0) State.toolDamage *= 1 + .02f * Level("arcanePower") * State.playerLevel;
            // If several elements are learned, the last one here (lightning) sets elementalChoice.
            if (Level("fireMagic") > 0) { State.burnDamage = .5f; State.elementalChoice = "fire"; }
            if (Level("iceMagic") > 0) { State.slowAmount = .5f; State.elementalChoice = "ice"; }
            if (Level("lightningMagic") > 0) { State.chainCount = 2; State.elementalChoice = "lightning"; }
            State.critChance += EncounterHealFraction81 * Level("eagleEye");
            State.critMultiplier += .5f * Level("deadlyPrecision");
            State.poisonDamage = .3f * Level("poisonArrows");
            float prestige = 0f;
            // Prestige upgrades other than damage scale by level; prestige damage multiplies both
            // click and tool damage.
            foreach (var p in PortCatalog.PrestigeUpgrades)
            {
                int lv = Level(p.id); if (lv == 0) continue;
                if (p.id.StartsWith("prestigeDamage")) prestige += p.effect;
                else if (p.id == "prestigeShiny") State.shinyChance += (float)(p.effect * lv);
                else if (p.id == "prestigeGold") State.coinMultiplier += (float)(p.effect * lv);
                else if (p.id == "prestigePierce") State.pierceChance += (float)(p.effect * lv);
                else if (p.id == "prestigeCrit") State.critChance += (float)(p.effect * lv);
                else if (p.id == "prestigeXP") State.xpMultiplier += (float)(p.effect * lv);
            }
            State.clickDamage *= 1f + prestige;
            State.toolDamage *= 1f + prestige;
            ApplyGroundLootBonuses();
            // Keeps current health within a maximum that may have just dropped.
            State.currentHealth = Mathf.Min(State.currentHealth, State.maxHealth);
        }

        /// <summary>
        /// Standard weapons come first, then class weapons.
        /// </summary>
        private IEnumerable<PortDef> AllCombatWeapons()
        {
            foreach (var w in PortCatalog.Weapons) yield return w;
            foreach (var w in PortCatalog.ClassWeapons) yield return w;
        }
        /// <summary>
        /// Simulates combat in fixed 0.1 s steps. Rewards collect in State.autoCombat, scaled to
        /// 30%, and are paid only when ToggleAutoCombat stops the run.
        /// </summary>
        private void AutoCombatTick(float dt)
        {
            PortAutoCombat auto = State.autoCombat;
            auto.tickAccumulator += dt; auto.elapsed += dt;
            const float tick = 0.1f;
            while (auto.tickAccumulator >= tick)
            {
                auto.tickAccumulator -= tick;
                float allyDPS = 0;
                foreach (var a in PortCatalog.Allies) if (Level(a.id) > 0) allyDPS += State.toolDamage * a.damageMultiplier;
                float dps = allyDPS * .5f + State.toolDamage * .3f;
                // No damage output stops auto-combat, which pays out what has collected.
                if (dps <= 0) { ToggleAutoCombat(); return; }
                float scale = 1f + (auto.currentStage - 1) * .3f;
                // Kills per second = dps / (50 × scale), with the fraction carried over. Example:
                // toolDamage 100 and one ally at ×1 give dps 80; at stage 3 (scale 1.6) that is
                // one kill per second, 5 progress each, reaching 100 in 20 s.
                auto.zombieAccumulator += dps / (50f * scale) * tick;
                int killed = (int)auto.zombieAccumulator;
                auto.zombieAccumulator -= killed;
                auto.progress += killed * 5;
                auto.zombiesKilled += killed;
                auto.totalCoins += killed * 10 * State.coinMultiplier * .3f * scale;
                auto.totalXp += killed * 3 * .3f * scale;
                if (auto.progress >= 100f)
                {
                    // The boss is beaten only if 500 × scale / dps is under 30 s; in the example
                    // that is 10 s. Otherwise progress is held at 95, so the next kill retries.
                    float timeToBeat = 500f * scale / dps;
                    if (timeToBeat < 30f)
                    {
                        auto.totalCoins += 100f * scale * State.coinMultiplier * .3f;
                        auto.totalXp += 50 * auto.currentStage * .3f;
                        State.bossTokens += Math.Floor((5 + auto.currentStage) * .3f);
                        int rolls = auto.currentStage / 2 + 1;
                        for (int i = 0; i < rolls; i++) RollAutoBossMaterial();
                        auto.bossesKilled++;
                        auto.progress = 0f; auto.zombieAccumulator = 0f;
                        // Stages advance only up to the highest unlocked one.
                        if (auto.currentStage < State.maxStageUnlocked) auto.currentStage++;
                    }
                    else { auto.progress = 95f; Notify($"⚠️ Too weak for Stage {auto.currentStage} boss!"); }
                }
            }
        }
        public bool ToggleAutoCombat()
        {
            if (FocusOccupied112) return false;
            // Starting requires any pending journey victory to commit first.
            if (!State.autoCombat.active && LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) return false;
            if (State.autoCombat.active)
            {
                // The stop path credits all collected totals; AddXP applies xpMultiplier on top.
                State.autoCombat.active = false;
                PortAutoCombat auto = State.autoCombat;
                State.coins += auto.totalCoins;
                AddXP(auto.totalXp);
                State.achievementStats.zombieKills += auto.zombiesKilled;
                State.achievementStats.bossKills += auto.bossesKilled;
                State.achievementStats.totalCoinsEarned += auto.totalCoins;
                CheckAchievements();
                Save();
                RaiseCombatEvent("AutoStop");
                return true;
            }
            // Starting needs no active fight, at least one prestige and, on a journey, the
            // AutoHunt feature; a new PortAutoCombat clears all totals.
            if (State.inCombat || State.achievementStats.prestigeCount < 1 || IsJourney && State.journeyIntroVersion > 0 && !Access(PortJourneyFeature.AutoHunt).Available) return false;
            bool hasAlly = false;
            foreach (var a in PortCatalog.Allies) if (Level(a.id) > 0) hasAlly = true;
            if (!hasAlly) { Notify("Recruit an ally to use Auto-Combat."); return false; }
            State.autoCombat = new PortAutoCombat { active = true, currentStage = State.currentStageLevel };
            RaiseCombatEvent("AutoStart");
            return true;
        }
        private void CalculateOffline()
        {
            // Ticks are 100 ns, so dividing by 10,000,000 gives seconds. Ground-loot mode uses
            // camp supplies instead, with 0 seconds when no save time exists.
            if (UsesGroundLoot) { double supplyElapsed = State.lastSaveTimeUtcTicks <= 0 ? 0 : (DateTime.UtcNow.Ticks - State.lastSaveTimeUtcTicks) / 10000000.0; CalculateCampSupplies198(supplyElapsed); return; }
            if (State.lastSaveTimeUtcTicks <= 0) return;
            double elapsed = (DateTime.UtcNow.Ticks - State.lastSaveTimeUtcTicks) / 10000000.0;
            if (elapsed < 60) return;
            // Offline time is capped at 8 hours plus storage upgrades; other offline upgrades
            // raise the 0.3 rate.
            double maxSeconds = 8 * 3600;
            double rate = .3;
            foreach (var u in PortCatalog.OfflineUpgrades)
            {
                if (Level(u.id) <= 0) continue;
                if (u.id.StartsWith("offlineStorage")) maxSeconds += u.effect; else rate += u.effect;
            }
            elapsed = Math.Min(elapsed, maxSeconds);
            State.pendingOfflineSeconds = (float)elapsed;
            float allyDPS = 0;
            // Unlike AutoCombatTick, ally damage is not halved here; the rate applies to the total
            // instead.
            foreach (var a in PortCatalog.Allies) if (Level(a.id) > 0) allyDPS += State.toolDamage * a.damageMultiplier;
            allyDPS += State.toolDamage * .3f;
            double scale = 1 + (State.currentStageLevel - 1) * .3;
            // Example: one hour, toolDamage 100, no allies, stage 1: 3600 × 30 × 0.3 / 50 = 648
            // kills, giving 6480 × coinMultiplier coins and 1944 XP.
            int kills = (int)Math.Floor(elapsed * allyDPS * rate / (50 * scale));
            State.pendingOfflineKills = kills;
            State.pendingOfflineCoins = Math.Floor(kills * 10 * State.coinMultiplier * scale);
            State.pendingOfflineXP = Math.Floor(kills * 3 * scale);
            // One material roll per full 10 minutes: 40% crystal, 25% dark essence, 15% runes, 10%
            // soul fragments, 10% divine orbs.
            int offlineRolls = (int)(elapsed / 600);
            for (int i = 0; i < offlineRolls; i++)
            {
                double roll = random.NextDouble();
                if (roll < .4) State.pendingCrystalShards++;
                else if (roll < .65) State.pendingDarkEssence++;
                else if (roll < .8) State.pendingAncientRunes++;
                else if (roll < .9) State.pendingSoulFragments++;
                else State.pendingDivineOrbs++;
            }
        }
        public bool ClaimOffline()
        {
            if (UsesGroundLoot) return ClaimCampSupplies198();
            // CalculateOffline only stores pending seconds for gaps of at least 60 s, so this gate
            // means there is something to claim.
            if (State.pendingOfflineSeconds < 60) return false;
            State.coins += State.pendingOfflineCoins;
            AddXP(State.pendingOfflineXP);
            State.crystalShards += State.pendingCrystalShards;
            State.darkEssence += State.pendingDarkEssence;
            State.ancientRunes += State.pendingAncientRunes;
            State.soulFragments += State.pendingSoulFragments;
            State.divineOrbs += State.pendingDivineOrbs;
            State.achievementStats.zombieKills += State.pendingOfflineKills;
            State.achievementStats.totalCoinsEarned += State.pendingOfflineCoins;
            // Everything pending is zeroed after crediting, so a second claim returns false.
            State.pendingOfflineSeconds = 0f;
            State.pendingOfflineCoins = State.pendingOfflineXP = 0; State.pendingOfflineKills = 0;
            State.pendingCrystalShards = State.pendingDarkEssence = State.pendingAncientRunes = State.pendingSoulFragments = State.pendingDivineOrbs = 0;
            CheckAchievements();
            Save();
            return true;
        }
    }
}
