/*
 * Runs a charge-and-release vent timer, picks per-weapon shot rules from learned technique levels,
 * and defines undo records that snapshot parts of PortState. TickPressureVent92 advances a phase
 * machine on each valid tick, turns a queued press or release flag into phase changes, and bumps
 * ventRevision92 on every change. The weapon helpers all go through WeaponTechniqueTier205, so a
 * tier found by level lookups decides pellet count, shot special, pierce count and dagger homing.
 * Each undo record copies fields when built and writes them back in Restore; NodeLevelUndo99 also
 * applies its own row change when built, and AchievementClaimUndo162 needs CaptureWrittenRow
 * between the claim and Restore.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace AlbeTec
{
    public sealed partial class PortGame:MonoBehaviour
    {
        /// <summary>
        /// Advances the vent by one frame. ventPending92 is a one-shot input flag: it is cleared
        /// wherever it is read, so one press starts a charge and a later one releases it. Spent and
        /// Inactive have no case, so once there the vent stays put until ClearPressureVent92 runs.
        /// </summary>
        internal void TickPressureVent92(float dt)
        {
            // Losing the context wipes every vent field, so a later context starts again from
            // Inactive with revision and attempt counts at zero.
            if(!VentContext92){ClearPressureVent92();return;}
            // Bad or non-positive steps are ignored. The clamp limits a long frame, so a 2-second
            // hitch moves the timers and the charge by only 0.25 seconds.
            if(float.IsNaN(dt)||float.IsInfinity(dt)||dt<=0f)return;dt=Mathf.Min(dt,.25f);
            switch(ventPhase92)
            {
            // Counts down to Ready. Mathf.Max keeps the timer at 0 instead of going negative.
            case PortPressureVentPhase.Waiting: ventSeconds92=Mathf.Max(0,ventSeconds92-dt);if(ventSeconds92<=0){ventPhase92=PortPressureVentPhase.Ready;ventRevision92++;}break;
            // A press is used up even when the charge cannot start: if the player is out of range,
            // aiming a skill or has a skill active, it is dropped and must be pressed again.
            case PortPressureVentPhase.Ready: if(ventPending92){ventPending92=false;if(VentInRange92&&!inSkillTarget&&string.IsNullOrEmpty(State.activeSkill)){ventPhase92=PortPressureVentPhase.Charging;ventCharge92=0;ventAttempts92++;ventRevision92++;}}break;
            case PortPressureVentPhase.Charging:
                // The charge grows by the clamped dt, so the thresholds are measured in game
                // seconds.
                ventCharge92+=dt;
                // Walking out of range or holding until overheat without a release both force the
                // 4-second recovery, and the charge is lost.
                if(!VentInRange92||ventCharge92>=PressureVentOverheatAt92&&!ventPending92){VentRecover92();return;}
                // Because && binds tighter than ||, a release that arrives on the tick the charge
                // crosses the overheat point skips the recovery above and is handled here, where
                // it spends the vent.
                if(ventPending92)
                {
                    ventPending92=false;
                    // Releasing while a skill is being aimed or is active gives no protection and
                    // starts the 4-second recovery instead.
                    if(inSkillTarget||!string.IsNullOrEmpty(State.activeSkill)){VentRecover92();return;}
                    // A release before the small threshold or at the overheat point spends the
                    // vent for this hunt without protection.
                    if(ventCharge92<PressureVentSmallAt92||ventCharge92>=PressureVentOverheatAt92){ventSeconds92=0;ventPhase92=PortPressureVentPhase.Spent;ventRevision92++;return;}
                    // Releasing between the small and full thresholds grants 1 second of
                    // protection. Releasing at or past the full threshold grants the configured
                    // full duration. A release at or past the overheat point was spent above.
                    ventSeconds92=ventCharge92<PressureVentFullAt92?1:PressureVentFullProtection92;ventPhase92=PortPressureVentPhase.Protected;ventRevision92++;
                    return;
                }
                break;
            // Recovery ends in Ready, not Spent, so after a walk-out or overheat the player may
            // charge again and ventAttempts92 counts each new try.
            case PortPressureVentPhase.Recovering: ventSeconds92=Mathf.Max(0,ventSeconds92-dt);if(ventSeconds92<=0){ventPhase92=PortPressureVentPhase.Ready;ventRevision92++;}break;
            // Protection is counted down and ends early if the player leaves range; either way the
            // vent is spent with its timer at 0.
            case PortPressureVentPhase.Protected:
                ventSeconds92=Mathf.Max(0,ventSeconds92-dt);
                if(!VentInRange92||ventSeconds92<=0){ventSeconds92=0;ventPhase92=PortPressureVentPhase.Spent;ventRevision92++;}
                break;
            }
        }
        /// <summary>
        /// Shared by every forced failure: drops any queued input and the charge, and sets a fixed
        /// 4-second recovery.
        /// </summary>
        void VentRecover92(){ventPending92=false;ventCharge92=0;ventSeconds92=4;ventPhase92=PortPressureVentPhase.Recovering;ventRevision92++;}
        /// <summary>
        /// Resets every vent field, including the revision counter, so anything that tracks
        /// ventRevision92 sees it restart at 0.
        /// </summary>
        internal void ClearPressureVent92(){ventState92=null;ventProfile92=null;ventToken92=0;ventRevision92=0;ventAttempts92=0;ventPhase92=PortPressureVentPhase.Inactive;ventCenter92=Vector2.zero;ventSeconds92=ventCharge92=0;ventPending92=false;}
        string encounterActive81="off";float encounterPulse81=999;readonly Vector2[] encounterPoints81=new Vector2[3];
        float frostPulseAge126=999;
        string chronicleMode = "standard";readonly Dictionary<string, float> skillCooldowns = new Dictionary<string, float>();
        /// <summary>
        /// Returns 2 if the level-2 technique is owned, whether or not level 1 is, else 1 or 0. For
        /// "sword" it checks "tech-sword-2" and then "tech-sword-1". It is always 0 when
        /// UsesGroundLoot is false.
        /// </summary>
        internal int WeaponTechniqueTier205(string weapon)
        {
            if(!UsesGroundLoot)return 0;
            string baseId="tech-"+weapon+"-2";
            if(Level(baseId)>0)return 2;
            return Level("tech-"+weapon+"-1")>0?1:0;
        }
        /// <summary>
        /// With GroundLootActive a bow fires 1 plus its tier, so tier 2 gives 3 pellets. Otherwise
        /// a shotgun fires at least 1 even if shotgunCount is 0 or negative, and any other weapon
        /// fires 1.
        /// </summary>
        int WeaponPelletCount205(PortOrbital weapon)
        {
            if(GroundLootActive&&weapon.weaponId=="bow")return 1+WeaponTechniqueTier205("bow");
            return weapon.special=="shotgun"?Math.Max(1,weapon.shotgunCount):1;
        }
        /// <summary>
        /// A sword with any technique tier always pierces, even while a spear is held; otherwise a
        /// held spear replaces the weapon's own special.
        /// </summary>
        string WeaponShotSpecial205(PortOrbital weapon,bool heldSpear)
        {
            if(GroundLootActive&&weapon.weaponId=="sword"&&WeaponTechniqueTier205("sword")>0)return "pierce";
            return heldSpear?"brisatoSpear":weapon.special;
        }
        /// <summary>
        /// A technique sword pierces 1 plus its tier (2 or 3) and a tierless sword does not pierce.
        /// Other piercing weapons get 3 with ground loot active and 100 without it.
        /// </summary>
        int WeaponPierceCount205(PortOrbital weapon)
        {
            if(GroundLootActive&&weapon.weaponId=="sword")
            {
                int tier=WeaponTechniqueTier205("sword");
                return tier>0?1+tier:0;
            }
            if(weapon.special!="pierce")return 0;
            return GroundLootActive?3:100;
        }
        /// <summary>
        /// Only swords and daggers with a tier are changed. Each call halves shot.damage, so two
        /// calls turn 40 into 10. A dagger then turns toward the nearest living, uncharmed enemy
        /// that it has not hit yet, keeping its speed.
        /// </summary>
        void ApplyWeaponTechniqueImpact205(PortProjectile shot)
        {
            if(!GroundLootActive||(shot.weaponId!="sword"&&shot.weaponId!="dagger"))return;
            int tier=WeaponTechniqueTier205(shot.weaponId);if(tier==0)return;
            shot.damage*=.5f;
            // Homing stops once the hit count passes the tier or at most one pierce is left. For
            // tier 2 the shot can turn while it has 1 or 2 recorded hits, but not at 3.
            if(shot.weaponId!="dagger"||shot.hitEnemyIds.Count>tier||shot.pierceLeft<=1)return;
            PortEnemy best=null;float bestDist=float.MaxValue;
            foreach(var other in State.enemies)
            {
                if(other.health<=0||other.isCharmed||shot.hitEnemyIds.Contains(other.id))continue;
                // Squared distances avoid a square root. Enemies within 0.1 units (0.01 squared)
                // are skipped, and a tie keeps the enemy found first.
                float ex=other.x-shot.x,ey=other.y-shot.y;float dist=ex*ex+ey*ey;
                if(dist<=.01f||dist>=bestDist)continue;
                best=other;bestDist=dist;
            }
            if(best==null)return;
            // Only the direction changes; for a shot moving at (3,4), speed 5, the new velocity is
            // 5 times the unit vector toward the target.
            float speed=new Vector2(shot.vx,shot.vy).magnitude;
            Vector2 direction=new Vector2(best.x-shot.x,best.y-shot.y).normalized;
            shot.vx=direction.x*speed;
            shot.vy=direction.y*speed;
        }
        readonly System.Collections.Generic.HashSet<string> announcedAchievements = new System.Collections.Generic.HashSet<string>();
        readonly List<PortDangerZone> guardianZones203=new List<PortDangerZone>(5);
        public PortState State = new PortState();
        public float OriginalCanvasWidth { get; set; } = 900;
        public float OriginalCanvasHeight { get; set; } = 600;
        readonly System.Random random = new System.Random();
        readonly List<PortGroundLoot> groundLoot = new List<PortGroundLoot>();
        static readonly int[] SpearDefeats197 = {12,30,52,80,112};
        /// <summary>
        /// Orders enemies by squared distance to the player, nearest first, for use as a sort
        /// comparison; both sides use the same player position, so the order matches true distance.
        /// </summary>
        int abc(PortEnemy first, PortEnemy second) { return ((first.x - State.player.x) * (first.x - State.player.x) + (first.y - State.player.y) * (first.y - State.player.y)).CompareTo((second.x - State.player.x) * (second.x - State.player.x) + (second.y - State.player.y) * (second.y - State.player.y)); }
        /// <summary>
        /// Undoes one achievement claim. Build it before the claim, call CaptureWrittenRow after
        /// the claim has written its row, then Restore to put back the seven currencies, the
        /// claimed count and the row.
        /// </summary>
        sealed class AchievementClaimUndo162 {
            readonly PortState state;readonly PortAchievementStats stats;readonly List<PortLevel> rows;readonly PortLevel existing;
            readonly int oldLevel,oldCount,claimedCount;readonly double coins,bossTokens,crystalShards,darkEssence,ancientRunes,prestigePoints,divineOrbs;
            PortLevel added;
            internal AchievementClaimUndo162(PortState original,string id) {
                state=original;stats=original.achievementStats;rows=original.claimedAchievements;
                oldCount=rows.Count;claimedCount=stats.claimedCount;
                coins=original.coins;bossTokens=original.bossTokens;crystalShards=original.crystalShards;darkEssence=original.darkEssence;
                ancientRunes=original.ancientRunes;prestigePoints=original.prestigePoints;divineOrbs=original.divineOrbs;
                // Only the first row with a matching id is recorded. If none matches, existing
                // stays null and the claim is expected to append a new row.
                foreach(var row in rows)if(row.id==id){existing=row;oldLevel=row.level;break;}
            }
            /// <summary>
            /// Assumes the claim appended exactly at index oldCount. If nothing was appended, that
            /// index is past the end and List throws.
            /// </summary>
            internal void CaptureWrittenRow() { if(existing==null)added=rows[oldCount]; }
            internal void Restore() {
                state.coins=coins;state.bossTokens=bossTokens;state.crystalShards=crystalShards;state.darkEssence=darkEssence;
                state.ancientRunes=ancientRunes;state.prestigePoints=prestigePoints;state.divineOrbs=divineOrbs;stats.claimedCount=claimedCount;
                // A claimed row that already existed gets its old level back; a newly added row is
                // removed by reference. Without CaptureWrittenRow, added is null and no new row is
                // removed.
                if(existing!=null)existing.level=oldLevel;else rows.Remove(added);
            }
        }
        /// <summary>
        /// Snapshots the class name and the scalar stat fields that a class choice can change, and
        /// Restore writes the same fields back. Fields not listed here are not restored.
        /// </summary>
        sealed class ClassSelectionUndo159 {
            readonly PortState state;
            readonly string currentClass;readonly float maxHealth,currentHealth,clickDamage,toolDamage,attackSpeed,projectileSpeed,coinMultiplier,xpMultiplier;
            readonly float critChance,critMultiplier,shinyChance,zombieShinyChance,soldierShinyChance,tankShinyChance,chaserShinyChance;
            readonly float zombieSpawnRate,soldierSpawnRate,tankSpawnRate,chaserSpawnRate,pierceChance,chainDamageChance,explosionChance;
            readonly float damageReduction,flatDamageReduction,battleArmor,crushingBlowChance,spellEchoChance,poisonDamage,burnDamage,slowAmount;
            readonly int maxMovementClicks,cleaveTargets,chainCount;readonly string elementalChoice;
            internal ClassSelectionUndo159(PortState s) {
                state=s;currentClass=s.currentClass;maxHealth=s.maxHealth;currentHealth=s.currentHealth;clickDamage=s.clickDamage;
                toolDamage=s.toolDamage;attackSpeed=s.attackSpeed;projectileSpeed=s.projectileSpeed;coinMultiplier=s.coinMultiplier;
                xpMultiplier=s.xpMultiplier;critChance=s.critChance;critMultiplier=s.critMultiplier;shinyChance=s.shinyChance;
                zombieShinyChance=s.zombieShinyChance;soldierShinyChance=s.soldierShinyChance;tankShinyChance=s.tankShinyChance;chaserShinyChance=s.chaserShinyChance;
                zombieSpawnRate=s.zombieSpawnRate;soldierSpawnRate=s.soldierSpawnRate;tankSpawnRate=s.tankSpawnRate;chaserSpawnRate=s.chaserSpawnRate;
                pierceChance=s.pierceChance;chainDamageChance=s.chainDamageChance;explosionChance=s.explosionChance;
                damageReduction=s.damageReduction;flatDamageReduction=s.flatDamageReduction;battleArmor=s.battleArmor;crushingBlowChance=s.crushingBlowChance;
                spellEchoChance=s.spellEchoChance;poisonDamage=s.poisonDamage;burnDamage=s.burnDamage;slowAmount=s.slowAmount;
                maxMovementClicks=s.maxMovementClicks;cleaveTargets=s.cleaveTargets;chainCount=s.chainCount;elementalChoice=s.elementalChoice;
            }
            internal void Restore() {
                state.currentClass=currentClass;state.maxHealth=maxHealth;state.currentHealth=currentHealth;state.clickDamage=clickDamage;
                state.toolDamage=toolDamage;state.attackSpeed=attackSpeed;state.projectileSpeed=projectileSpeed;state.coinMultiplier=coinMultiplier;
                state.xpMultiplier=xpMultiplier;state.critChance=critChance;state.critMultiplier=critMultiplier;state.shinyChance=shinyChance;
                state.zombieShinyChance=zombieShinyChance;state.soldierShinyChance=soldierShinyChance;state.tankShinyChance=tankShinyChance;state.chaserShinyChance=chaserShinyChance;
                state.zombieSpawnRate=zombieSpawnRate;state.soldierSpawnRate=soldierSpawnRate;state.tankSpawnRate=tankSpawnRate;state.chaserSpawnRate=chaserSpawnRate;
                state.pierceChance=pierceChance;state.chainDamageChance=chainDamageChance;state.explosionChance=explosionChance;
                state.damageReduction=damageReduction;state.flatDamageReduction=flatDamageReduction;state.battleArmor=battleArmor;state.crushingBlowChance=crushingBlowChance;
                state.spellEchoChance=spellEchoChance;state.poisonDamage=poisonDamage;state.burnDamage=burnDamage;state.slowAmount=slowAmount;
                state.maxMovementClicks=maxMovementClicks;state.cleaveTargets=cleaveTargets;state.chainCount=chainCount;state.elementalChoice=elementalChoice;
            }
        }
        sealed class FocusContext112 { internal PortState state;internal PortLegacyJourney legacy;internal string path,className,classWeapon,ally,runId;internal bool journey,running;internal int stage;internal string[] weapons,equipmentIds;internal int[] equipmentLevels;internal float allBase,chosenBase,ratio;internal string[] previousChoices,generatedChoices;internal bool previousPending;internal string previousBuff; }
        /// <summary>
        /// Skill keys use ordinal comparison, so ids that differ only in case or culture rules are
        /// counted apart.
        /// </summary>
        sealed class HuntCollector124 { internal readonly List<string> weapons=new List<string>(),allies=new List<string>();internal readonly Dictionary<string,int> skills=new Dictionary<string,int>(StringComparer.Ordinal);internal PortState state;internal string profile,biome,expedition,chronicle;internal bool journey,focus;internal int stage,contacts;internal double damage,lost;internal double[] startingMaterials; }
        /// <summary>
        /// Holds a copy of the pending offline reward fields so they can be written back later with
        /// Restore. Only Coins and Supplies can be read from outside.
        /// </summary>
        readonly struct OfflineOffer198
        {
            internal readonly double Coins;internal readonly bool Supplies;
            readonly float seconds;readonly int kills;readonly double xp;readonly double crystal,dark,rune,soul,divine;
            /// <summary>
            /// Offers for less than 300 seconds away count as invalid; exactly 300 passes.
            /// </summary>
            internal bool ValidDuration { get { return seconds>=300; } }
            internal OfflineOffer198(PortState state)
            {
                seconds=state.pendingOfflineSeconds;Coins=state.pendingOfflineCoins;Supplies=state.journeySupplyOffer;xp=state.pendingOfflineXP;kills=state.pendingOfflineKills;
                crystal=state.pendingCrystalShards;dark=state.pendingDarkEssence;rune=state.pendingAncientRunes;soul=state.pendingSoulFragments;divine=state.pendingDivineOrbs;
            }
            internal void Restore(PortState state)
            {
                state.pendingOfflineSeconds=seconds;state.pendingOfflineCoins=Coins;state.journeySupplyOffer=Supplies;state.pendingOfflineXP=xp;state.pendingOfflineKills=kills;
                state.pendingCrystalShards=crystal;state.pendingDarkEssence=dark;state.pendingAncientRunes=rune;state.pendingSoulFragments=soul;state.pendingDivineOrbs=divine;
            }
        }
        /// <summary>
        /// Applies a level change when built and remembers how to undo it: it sets the level on the
        /// first row with the id, or appends a new row when there is none.
        /// </summary>
        sealed class NodeLevelUndo99 {
            readonly List<PortLevel> rows;readonly PortLevel existing,added;readonly int oldLevel;
            internal NodeLevelUndo99(List<PortLevel> rows,string id,int level) {
                this.rows=rows;
                foreach(var row in rows)if(row.id==id){existing=row;oldLevel=row.level;row.level=level;return;}
                added=new PortLevel(id,level);rows.Add(added);
            }
            /// <summary>
            /// Appended rows are removed by reference, so another row with the same id and level is
            /// left alone.
            /// </summary>
            internal void Restore() { if(existing!=null)existing.level=oldLevel;else rows.Remove(added); }
        }
        /// <summary>
        /// Copies currencies, purchase counters and stats at construction; the Set methods then
        /// apply and record row level changes. Restore undoes the rows, then writes back every
        /// copied field.
        /// </summary>
        sealed class NodePurchaseUndo99 {
            readonly PortState state;readonly PortAchievementStats stats;
            readonly double coins,crystals,essence,runes,fragments;readonly int upgradesPurchased,weaponsUnlocked;
            readonly float maxHealth,currentHealth,clickDamage,toolDamage,attackSpeed,projectileSpeed,coinMultiplier,xpMultiplier,critChance,critMultiplier,shinyChance,zombieShinyChance,soldierShinyChance,tankShinyChance,chaserShinyChance,zombieSpawnRate,soldierSpawnRate,tankSpawnRate,chaserSpawnRate,pierceChance,chainDamageChance,explosionChance,damageReduction,flatDamageReduction,battleArmor,crushingBlowChance,spellEchoChance,poisonDamage,burnDamage,slowAmount;
            readonly int maxMovementClicks,cleaveTargets,chainCount;readonly string elementalChoice;
            NodeLevelUndo99 primary,unlocked;
            public NodePurchaseUndo99(PortState s) {
                state=s;stats=s.achievementStats;coins=s.coins;upgradesPurchased=stats.upgradesPurchased;weaponsUnlocked=stats.weaponsUnlocked;
                crystals=s.crystalShards;essence=s.darkEssence;runes=s.ancientRunes;fragments=s.soulFragments;
                maxHealth=s.maxHealth;currentHealth=s.currentHealth;clickDamage=s.clickDamage;toolDamage=s.toolDamage;attackSpeed=s.attackSpeed;projectileSpeed=s.projectileSpeed;
                coinMultiplier=s.coinMultiplier;xpMultiplier=s.xpMultiplier;critChance=s.critChance;critMultiplier=s.critMultiplier;shinyChance=s.shinyChance;
                zombieShinyChance=s.zombieShinyChance;soldierShinyChance=s.soldierShinyChance;tankShinyChance=s.tankShinyChance;chaserShinyChance=s.chaserShinyChance;
                zombieSpawnRate=s.zombieSpawnRate;soldierSpawnRate=s.soldierSpawnRate;tankSpawnRate=s.tankSpawnRate;chaserSpawnRate=s.chaserSpawnRate;
                pierceChance=s.pierceChance;chainDamageChance=s.chainDamageChance;explosionChance=s.explosionChance;
                damageReduction=s.damageReduction;flatDamageReduction=s.flatDamageReduction;battleArmor=s.battleArmor;crushingBlowChance=s.crushingBlowChance;
                spellEchoChance=s.spellEchoChance;poisonDamage=s.poisonDamage;burnDamage=s.burnDamage;slowAmount=s.slowAmount;
                maxMovementClicks=s.maxMovementClicks;cleaveTargets=s.cleaveTargets;chainCount=s.chainCount;elementalChoice=s.elementalChoice;
            }
            /// <summary>
            /// Each call replaces the earlier record, so calling it twice means only the latest
            /// change is undone.
            /// </summary>
            public void SetPrimaryLevel(List<PortLevel> rows, string id, int level) { primary = new NodeLevelUndo99(rows, id, level); }
            public void SetUnlockedLevel(List<PortLevel> rows, string id, int level) { unlocked = new NodeLevelUndo99(rows, id, level); }
            public void Restore() {
                // Rows are undone in reverse order. If both records change the same row from 1 to
                // 2 and then to 3, undoing unlocked gives 2 and undoing primary gives 1; the other
                // order would leave 2.
                unlocked?.Restore();primary?.Restore();
                state.coins=coins;stats.upgradesPurchased=upgradesPurchased;stats.weaponsUnlocked=weaponsUnlocked;
                state.crystalShards=crystals;state.darkEssence=essence;state.ancientRunes=runes;state.soulFragments=fragments;
                state.maxHealth=maxHealth;state.currentHealth=currentHealth;state.clickDamage=clickDamage;state.toolDamage=toolDamage;state.attackSpeed=attackSpeed;state.projectileSpeed=projectileSpeed;
                state.coinMultiplier=coinMultiplier;state.xpMultiplier=xpMultiplier;state.critChance=critChance;state.critMultiplier=critMultiplier;state.shinyChance=shinyChance;
                state.zombieShinyChance=zombieShinyChance;state.soldierShinyChance=soldierShinyChance;state.tankShinyChance=tankShinyChance;state.chaserShinyChance=chaserShinyChance;
                state.zombieSpawnRate=zombieSpawnRate;state.soldierSpawnRate=soldierSpawnRate;state.tankSpawnRate=tankSpawnRate;state.chaserSpawnRate=chaserSpawnRate;
                state.pierceChance=pierceChance;state.chainDamageChance=chainDamageChance;state.explosionChance=explosionChance;
                state.damageReduction=damageReduction;state.flatDamageReduction=flatDamageReduction;state.battleArmor=battleArmor;state.crushingBlowChance=crushingBlowChance;
                state.spellEchoChance=spellEchoChance;state.poisonDamage=poisonDamage;state.burnDamage=burnDamage;state.slowAmount=slowAmount;
                state.maxMovementClicks=maxMovementClicks;state.cleaveTargets=cleaveTargets;state.chainCount=chainCount;state.elementalChoice=elementalChoice;
            }
        }
    }
}
