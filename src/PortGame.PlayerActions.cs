/*
 * Player actions for a Unity game controller: taking guardian hits, collecting per-hunt combat
 * reports, camp-supply offers after time away, ally recruitment rules, route-based biome choice,
 * keyboard movement, weapon damage helpers, entering either game mode, and buying from the upgrade
 * trees. Hunt reporting runs BeginHuntReport124, then the Record calls during combat, then
 * FinishHuntReport124. Each step first checks that the collector still belongs to the current
 * State object, save path and mode, and any exception discards all hunt data. Many state changes
 * edit State, call TrySave, and put the old values back if the save fails, so unsaved changes are
 * not kept in memory. Update runs combat ticks with a capped delta and autosaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortGame : MonoBehaviour
    {
        /// <summary>
        /// Invincibility ignores the hit entirely. An active echo guard with charges left uses up
        /// one charge and lowers every skill cooldown instead of dealing damage. Otherwise the
        /// damage is (24 + 2·stage) scaled by expedition damage, chronicle factor and percentage
        /// reduction, minus the flat reduction and battle armor, and never below zero. For example,
        /// stage 3 gives 30; with both multipliers at 1, damageReduction 0.2, flat 2 and armor 4,
        /// that is 30·0.8 − 2 − 4 = 18 health lost.
        /// </summary>
        void HitByGuardian203()
        {
            if (State.invincibleTimer > 0f) return;
            if (State.echoGuardTimer > 0f && State.echoGuardCharges > 0)
            {
                State.echoGuardCharges--;
                float reduce = 1f + EncounterHealFraction81 * Math.Max(1, Level("echoGuard"));
                // The keys are copied first so the dictionary is not written to while its own key
                // collection is being enumerated.
                foreach (string key in new List<string>(skillCooldowns.Keys)) skillCooldowns[key] -= reduce;
                return;
            }
            float before = State.currentHealth;
            State.currentHealth -= Mathf.Max(0f, (24 + 2 * guardianStage203) * ActiveExpedition.enemyDamage * ChronicleIncoming * (1f - State.damageReduction) - State.flatDamageReduction - State.battleArmor);
            // Only the lost total is updated here; the hit is not counted as a contact.
            RecordHuntHealthLoss124(before, State.currentHealth);
            // Each hit with battleHardened adds 2 armor, capped at 20, which reduces the damage of
            // later hits.
            if (Level("battleHardened") > 0) State.battleArmor = Mathf.Min(20f, State.battleArmor + 2f);
            RaiseCombatEvent("Hit");
        }
        /// <summary>
        /// The binding is validated before the report is read, so a report made under another
        /// State, save profile or mode is dropped rather than returned. Any exception clears all
        /// hunt data and reports false.
        /// </summary>
        public bool TryGetLastHuntReport124(out PortHuntReport124 report)
        {
            report = null;
            try
            {
                ValidateHuntBinding124();
                report = lastHuntReport124;
                return report != null;
            }
            catch (Exception)
            {
                DiscardHuntReport124();
                return false;
            }
        }
        /// <summary>
        /// Clears both the collector in progress and the finished report together with the identity
        /// stored for that report.
        /// </summary>
        void DiscardHuntReport124()
        {
            huntCollector124 = null;
            lastHuntReport124 = null;
            lastHuntState124 = null;
            lastHuntProfile124 = null;
        }
        /// <summary>
        /// True only when the given state is the same object as State (compared with ==), State is
        /// non-null, the mode matches, and the absolute save path matches ignoring case.
        /// Path.GetFullPath can throw on a bad path, which is why every caller wraps this in
        /// try/catch.
        /// </summary>
        bool HuntIdentity124(PortState state, string profile, bool journey)
        {
            return State == state && State != null && IsJourney == journey &&
                   string.Equals(Path.GetFullPath(ProfileSavePath), profile,
                       StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The first two checks discard everything if the collector or the finished report belongs
        /// to another state, profile or mode. The third check drops only the collector, keeping any
        /// finished report, once combat has ended or auto combat is active. After that, Record
        /// calls do nothing until a new hunt begins.
        /// </summary>
        void ValidateHuntBinding124()
        {
            if (huntCollector124 != null &&
                !HuntIdentity124(huntCollector124.state, huntCollector124.profile,
                    huntCollector124.journey))
                DiscardHuntReport124();
            if (lastHuntReport124 != null &&
                !HuntIdentity124(lastHuntState124, lastHuntProfile124, lastHuntJourney124))
                DiscardHuntReport124();
            if (huntCollector124 != null &&
                (!State.inCombat || State.autoCombat.active))
                huntCollector124 = null;
        }
        /// <summary>
        /// Every Record and Finish call comes through here, so the binding is checked again on each
        /// use.
        /// </summary>
        HuntCollector124 CurrentHuntCollector124()
        {
            ValidateHuntBinding124();
            return huntCollector124;
        }
        /// <summary>
        /// The previous report is cleared first. Starting a hunt therefore forgets the last report
        /// even when no collector is created because the game is out of combat or in auto combat.
        /// </summary>
        void BeginHuntReport124()
        {
            try
            {
                DiscardHuntReport124();
                if (State == null || !State.inCombat || State.autoCombat.active) return;
                HuntCollector124 collector = new HuntCollector124
                {
                    state = State,
                    profile = Path.GetFullPath(ProfileSavePath),
                    journey = IsJourney,
                    stage = State.currentStageLevel,
                    biome = ActiveBiome.id,
                    expedition = ActiveExpedition.id,
                    chronicle = chronicleMode,
                    focus = focusContext112 != null && focusContext112.running
                };
                // Material balances are saved at the start only when ground loot is in use, so
                // that FinishHuntReport124 can compute what was gained during the hunt.
                if (UsesGroundLoot)
                {
                    collector.startingMaterials = new double[PortHuntReport124.MaterialIds.Count];
                    for (int index = 0; index < collector.startingMaterials.Length; index++)
                        collector.startingMaterials[index] =
                            LootMaterialBalance(PortHuntReport124.MaterialIds[index]);
                }
                // Weapon and ally ids are captured at the start; changes made during the hunt are
                // not reflected.
                foreach (PortOrbital orbital in State.orbitals) collector.weapons.Add(orbital.weaponId);
                foreach (PortAlly ally in State.allies) collector.allies.Add(ally.id);
                huntCollector124 = collector;
            }
            catch (Exception)
            {
                DiscardHuntReport124();
            }
        }
        /// <summary>
        /// Both health values are clamped at zero first, so overkill is not counted. For example,
        /// going from 10 to −5 counts as 10. A heal (after above before) gives 0. A NaN or infinite
        /// result also gives 0, because the comparison or the explicit checks reject it.
        /// </summary>
        static double PositiveHealthLoss124(float before, float after)
        {
            double loss = Math.Max(0d, before) - Math.Max(0d, after);
            return loss > 0d && !double.IsNaN(loss) && !double.IsInfinity(loss) ? loss : 0d;
        }
        /// <summary>
        /// Adds only positive losses to damage and counts each such event as one contact. A zero or
        /// negative change adds neither.
        /// </summary>
        void RecordHuntDamage124(float before, float after)
        {
            try
            {
                HuntCollector124 collector = CurrentHuntCollector124();
                if (collector == null) return;
                double loss = PositiveHealthLoss124(before, after);
                if (loss <= 0d) return;
                collector.damage += loss;
                collector.contacts++;
            }
            catch (Exception)
            {
                DiscardHuntReport124();
            }
        }
        void RecordHuntHealthLoss124(float before, float after)
        {
            try
            {
                HuntCollector124 collector = CurrentHuntCollector124();
                if (collector != null) collector.lost += PositiveHealthLoss124(before, after);
            }
            catch (Exception)
            {
                DiscardHuntReport124();
            }
        }
        /// <summary>
        /// A skill id not seen before starts at 0, because TryGetValue leaves the count at its
        /// default, so the first use stores 1.
        /// </summary>
        void RecordHuntSkill124(string id)
        {
            try
            {
                HuntCollector124 collector = CurrentHuntCollector124();
                if (collector == null || string.IsNullOrEmpty(id)) return;
                collector.skills.TryGetValue(id, out int count);
                collector.skills[id] = count + 1;
            }
            catch (Exception)
            {
                DiscardHuntReport124();
            }
        }
        /// <summary>
        /// Coins are the sum of the current GroundLoot entries when the hunt finishes. Each
        /// material gain is its current balance minus the balance at the start, never below zero.
        /// When no snapshot was taken, the gains are an empty array. The collector's identity is
        /// copied alongside the report so TryGetLastHuntReport124 can check it later, and clearing
        /// the collector stops any further recording.
        /// </summary>
        void FinishHuntReport124(string outcome, double coinsAtEnd = 0d)
        {
            try
            {
                HuntCollector124 collector = CurrentHuntCollector124();
                if (collector == null) return;
                double coins = 0d;
                foreach (PortGroundLoot loot in GroundLoot) coins += loot.Coins;
                double[] materials = collector.startingMaterials == null
                    ? Array.Empty<double>()
                    : new double[collector.startingMaterials.Length];
                for (int index = 0; index < materials.Length; index++)
                    materials[index] = Math.Max(0d,
                        LootMaterialBalance(PortHuntReport124.MaterialIds[index]) -
                        collector.startingMaterials[index]);
                PortHuntReport124 report = new PortHuntReport124(outcome,
                    combatDuration, collector.damage, collector.lost,
                    collector.contacts, collector.stage, collector.biome,
                    collector.expedition, collector.chronicle, collector.focus,
                    collector.weapons, collector.allies, collector.skills,
                    coins, materials, coinsAtEnd);
                lastHuntState124 = collector.state;
                lastHuntProfile124 = collector.profile;
                lastHuntJourney124 = collector.journey;
                lastHuntReport124 = report;
                huntCollector124 = null;
            }
            catch (Exception)
            {
                DiscardHuntReport124();
            }
        }
        /// <summary>
        /// Camp supplies become available after six journey hunt defeats.
        /// </summary>
        internal bool CanCollectCampSupplies198 { get { return State.journeyHuntDefeats >= 6; } }
        /// <summary>
        /// Returns 0, meaning no stage requirement, outside journey mode or when
        /// journeyIntroVersion is 0. Otherwise the required stage follows boss token cost: up to 5
        /// → 3, up to 8 → 5, up to 12 → 7, 13–18 → 10, above 18 → 14. For example, a cost of 15
        /// skips the first three checks and the &gt;18 check, so it needs stage 10. "yumii" always
        /// needs stage 8.
        /// </summary>
        internal int RecruitStage198(PortDef ally)
        {
            if (!IsJourney || State.journeyIntroVersion == 0) return 0;
            if (ally.id == "yumii") return 8;
            if (ally.bossTokenCost <= 5) return 3;
            if (ally.bossTokenCost <= 8) return 5;
            if (ally.bossTokenCost <= 12) return 7;
            if (ally.bossTokenCost > 18) return 14;
            return 10;
        }
        /// <summary>
        /// The current offer is snapshotted, then the offer fields are reset using a default
        /// OfflineOffer198, so an ineligible player ends with no offer. Storage starts at 5400
        /// seconds plus the effects of offlineStorage upgrades; income starts at 1 plus every other
        /// owned offline upgrade. Absences under 300 seconds add nothing. Otherwise coins =
        /// floor(capped seconds / 300 · income), at most 120. For example, 3600 seconds at income
        /// 1.5 gives floor(12 · 1.5) = 18.
        /// </summary>
        void CalculateCampSupplies198(double seconds)
        {
            OfflineOffer198 previous = new OfflineOffer198(State);
            default(OfflineOffer198).Restore(State);
            if (!CanCollectCampSupplies198) return;
            const double limit = 120d;
            double storage = 90d * 60d;
            double income = 1d;
            foreach (PortDef upgrade in PortCatalog.OfflineUpgrades)
            {
                if (Level(upgrade.id) == 0) continue;
                if (upgrade.id.StartsWith("offlineStorage", StringComparison.Ordinal)) storage += upgrade.effect;
                else income += upgrade.effect;
            }
            if (seconds >= 300d)
            {
                State.pendingOfflineSeconds = (float)Math.Min(seconds, storage);
                State.pendingOfflineCoins = Math.Min(limit,
                    Math.Floor(State.pendingOfflineSeconds / 300f * income));
            }
            // An earlier supply offer with a valid duration is put back when its coins are in (0,
            // 120] and at least the new amount. A larger unclaimed offer is therefore not replaced
            // by a smaller one.
            if (previous.Supplies && previous.ValidDuration && previous.Coins > 0d &&
                previous.Coins <= limit && previous.Coins >= State.pendingOfflineCoins)
            {
                previous.Restore(State);
                return;
            }
            if (State.pendingOfflineCoins > 0d)
            {
                State.journeySupplyOffer = true;
                return;
            }
            default(OfflineOffer198).Restore(State);
        }
        /// <summary>
        /// Claiming is refused during combat, a pending choice or auto combat, and when there is no
        /// flagged offer with at least 300 seconds and positive coins. The !(x &gt; 0) form also
        /// rejects NaN. The payout is capped at 120. The offer is cleared before saving so the
        /// saved file does not hold a claimed offer. If the save fails, coins, the lifetime total
        /// and the offer are all restored.
        /// </summary>
        bool ClaimCampSupplies198()
        {
            if (!CanCollectCampSupplies198 || !State.journeySupplyOffer ||
                State.pendingOfflineSeconds < 300f || !(State.pendingOfflineCoins > 0d) ||
                State.inCombat || State.pendingCombatChoice || State.autoCombat.active) return false;
            OfflineOffer198 pending = new OfflineOffer198(State);
            double coinsBefore = State.coins, totalBefore = State.achievementStats.totalCoinsEarned;
            double reward = Math.Min(120d, pending.Coins);
            State.coins += reward;
            State.achievementStats.totalCoinsEarned += reward;
            default(OfflineOffer198).Restore(State);
            if (TrySave())
            {
                CheckAchievements();
                return true;
            }
            State.coins = coinsBefore;
            State.achievementStats.totalCoinsEarned = totalBefore;
            pending.Restore(State);
            return false;
        }
        /// <summary>
        /// Recruiting needs the stage requirement to be met, the ally feature to be available, no
        /// active combat state in journey mode, enough boss tokens and prestige points, and, for
        /// "yumii", at least 10 claimed achievements.
        /// </summary>
        bool CanRecruit198(PortDef ally)
        {
            return !RecruitStageLocked198(ally) && Access(PortJourneyFeature.Allies).Available && (!IsJourney || (!State.inCombat && !State.pendingCombatChoice && !State.autoCombat.active)) && State.bossTokens >= ally.bossTokenCost && State.prestigePoints >= ally.baseCost && (ally.id != "yumii" || State.achievementStats.claimedCount >= 10);
        }
        /// <summary>
        /// A stage of 0 never locks an ally.
        /// </summary>
        internal bool RecruitStageLocked198(PortDef ally) { int stage = RecruitStage198(ally); return stage > 0 && !HasJourneyStage(stage); }
        /// <summary>
        /// The route is followed only when jungle was chosen automatically rather than by hand,
        /// with the standard expedition and no encounter event. A null LegacyJourney counts as
        /// standard mode with no field trial.
        /// </summary>
        internal bool RouteSelected198 { get { return UsesGroundLoot && !State.journeyManualBiome && State.selectedBiome == "jungle"; } }
        internal bool CanSelectRoute198 { get { return UsesGroundLoot && State.selectedExpedition == "standard" && State.selectedEncounterEvent == EncounterOff && (LegacyJourney?.SelectedMode ?? "standard") == "standard" && (LegacyJourney?.SelectedFieldTrial ?? EncounterOff) == EncounterOff; } }
        internal bool FollowingRoute198 { get { return RouteSelected198 && CanSelectRoute198; } }
        /// <summary>
        /// When following the route, the biome moves forward with the stage, but each step also
        /// requires the previous gate stage to have been reached. The checks run from the highest
        /// down. For example, stage 10 with stage 8 reached gives fossilCavern; with only stage 5
        /// reached it falls to frostHollows.
        /// </summary>
        internal PortBiomeProfile BiomeForStage198(int stage)
        {
            if (!FollowingRoute198) return PortBiomes.Get(State.selectedBiome);
            if (stage >= 14 && HasJourneyStage(13)) return PortBiomes.Get("starMarsh");
            if (stage >= 11 && HasJourneyStage(10)) return PortBiomes.Get("emberCoast");
            if (stage >= 9 && HasJourneyStage(8)) return PortBiomes.Get("fossilCavern");
            if (stage >= 6 && HasJourneyStage(5)) return PortBiomes.Get("frostHollows");
            return PortBiomes.Get(stage >= 3 && HasJourneyStage(1) ? "amberSavanna" : "jungle");
        }
        /// <summary>
        /// Stores jungle with manual = false, which is exactly what RouteSelected198 checks for.
        /// </summary>
        internal bool SelectRoute198() { return CanSelectRoute198 && ChangeBiomePreference198("jungle", false); }
        /// <summary>
        /// An unchanged biome and manual flag returns true without saving. A failed save puts both
        /// old values back.
        /// </summary>
        bool ChangeBiomePreference198(string id, bool manual)
        {
            if (State.inCombat || State.autoCombat.active || State.pendingCombatChoice || !CanAccessBiome(id)) return false;
            string oldValue = State.selectedBiome;
            bool oldManual = State.journeyManualBiome;
            if (oldValue == id && oldManual == manual) return true;
            State.selectedBiome = id;
            State.journeyManualBiome = manual;
            if (TrySave()) return true;
            State.selectedBiome = oldValue;
            State.journeyManualBiome = oldManual;
            return false;
        }
        public bool KeyboardMoving { get { return keyboardMoving; } }
        /// <summary>
        /// A single movement click is spent when a keyboard move starts, not when its direction
        /// changes; calls made while already moving only update the direction. Inputs with squared
        /// length below 0.001 are ignored. The click-to-move target is set to the current position
        /// so it cannot pull the player elsewhere.
        /// </summary>
        public bool BeginKeyboardMove(Vector2 direction)
        {
            if (!ValidateFocusCombat112()) { EndKeyboardMove(); return false; }
            if (!State.inCombat || State.pendingCombatChoice || State.autoCombat.active || direction.sqrMagnitude < 0.001f) return false;
            if (keyboardMoving) { UpdateKeyboardMove(direction); return true; }
            if (State.movementClicks <= 0) { Notify("❌ No movement clicks left!"); return false; }
            State.movementClicks--;
            State.achievementStats.totalClicks++;
            CheckAchievements();
            keyboardMoving = true;
            keyboardDirection = direction.normalized;
            State.player.targetX = State.player.x;
            State.player.targetY = State.player.y;
            LegacyJourney?.TrialAcceptedMovement();
            RecordEncounterMovement81();
            return true;
        }
        public void UpdateKeyboardMove(Vector2 direction)
        {
            if (!ValidateFocusCombat112()) { EndKeyboardMove(); return; }
            if (!keyboardMoving) return;
            // A near-zero direction ends the move. A direction change larger than the tiny
            // threshold is reported to the legacy journey trial as accepted movement.
            if (direction.sqrMagnitude < 0.001f) { EndKeyboardMove(); return; }
            Vector2 next = direction.normalized;
            if ((next - keyboardDirection).sqrMagnitude > 0.000001f) LegacyJourney?.TrialAcceptedMovement();
            keyboardDirection = next;
        }
        /// <summary>
        /// Both flags are read before the state is cleared. The target is reset to the current
        /// position only if a move was actually in progress and focus has not become detached.
        /// </summary>
        public void EndKeyboardMove()
        {
            bool detachedFocus = FocusOccupied112 && !FocusBinding112(), stop = keyboardMoving;
            keyboardMoving = false;
            keyboardDirection = UnityEngine.Vector2.zero;
            if (!stop || detachedFocus) return;
            State.player.targetX = State.player.x;
            State.player.targetY = State.player.y;
        }
        internal event System.Action<PortProjectile, UnityEngine.Vector2, float> WeaponImpact204;
        /// <summary>
        /// Damage dealt is measured from health before and after the hit, with the result clamped
        /// at zero, so overkill is not counted. For example, health 5 hit for 12 ends at −7 and
        /// counts as 5 dealt. The impact event and the technique effect fire only when some damage
        /// landed.
        /// </summary>
        void DamageWeaponProjectile204(PortEnemy enemy, PortProjectile shot)
        {
            float before = enemy.health; bool pose = UsesWeaponPoses193; DamageEnemy(enemy, shot.damage, shot.x, shot.y, true); float dealt = Mathf.Max(0f, before - Mathf.Max(0f, enemy.health));
            if (pose && dealt > 0f) WeaponImpact204?.Invoke(shot, new Vector2(enemy.x, enemy.y), dealt);
            if (dealt > 0f) ApplyWeaponTechniqueImpact205(shot);
        }
        /// <summary>
        /// Returns the journey stage this weapon still needs, or 0 when ground loot is off, the
        /// weapon is already owned, or the stage has been reached. Bow and dagger need stage 2 only
        /// once the other one is owned, so whichever is bought first has no stage requirement.
        /// </summary>
        internal int MissingWeaponGuardian201(string id)
        {
            if (!UsesGroundLoot || Level(id) > 0) return 0; int stage;
            switch (id)
            {
                case "bow": stage = Level("dagger") > 0 ? 2 : 0; break;
                case "dagger": stage = Level("bow") > 0 ? 2 : 0; break;
                case "staff": stage = 3; break; case "wand": stage = 5; break;
                case "crossbow": stage = 7; break; case "hammer": stage = 9; break;
                case "spear": stage = 12; break; case "shuriken": stage = 15; break; case "celestial": stage = 18; break;
                default: stage = 0; break;
            }
            return stage > 0 && !HasJourneyStage(stage) ? stage : 0;
        }
        /// <summary>
        /// For ground-loot weapons other than sword, each rank above 2 adds only 0.55. For example,
        /// rank 6 gives 2 + 4 · 0.55 = 4.2 times base damage, instead of 6.
        /// </summary>
        internal float WeaponBasis201(PortDef definition, int rank)
        {
            float scaled = rank; if (UsesGroundLoot && definition.category == "weapon" && definition.id != "sword" && rank > 2) scaled = 2f + (rank - 2) * 0.55f;
            return definition.baseDamage * scaled;
        }
        internal float WeaponStrike201(PortDef definition, int rank) { return WeaponBasis201(definition, rank) * JourneyWeaponPower197; }
        internal event System.Action<PortOrbital, PortProjectile> WeaponReleased193;
        internal bool UsesWeaponPoses193 { get { return GroundLootActive; } }
        /// <summary>
        /// The attack interval is 1 / attack speed, with attack speed multiplied by 4 during apex.
        /// The floor inside Max prevents division by zero. Subtracting attackTimer gives the
        /// seconds left until the next release.
        /// </summary>
        internal float SecondsToWeaponRelease193 { get { return 1f / Mathf.Max(EncounterHealFraction81, State.attackSpeed * (ApexActive ? 4 : 1)) - attackTimer; } }
        /// <summary>
        /// With weapon poses, the shot starts 10 units below the player's y; otherwise it starts at
        /// the orbital's point on its circle. The method returns false when there is no enemy or
        /// the nearest enemy sits exactly at the start point.
        /// </summary>
        internal bool TryWeaponAim193(PortOrbital orbital, out Vector2 direction)
        { float angle = orbital.angle, distance = orbital.distance; float startX = State.player.x + (UsesWeaponPoses193 ? 0f : Mathf.Cos(angle) * distance), startY = State.player.y + (UsesWeaponPoses193 ? -10f : Mathf.Sin(angle) * distance); PortEnemy target = Nearest(startX, startY); direction = target == null ? UnityEngine.Vector2.zero : new UnityEngine.Vector2(target.x - startX, target.y - startY).normalized; return direction.sqrMagnitude > 0.001f; }
        public event System.Action<string> Notice;
        public event System.Action<string> CombatEvent;
        public event System.Action<PortAlly, PortProjectile> AllyFired;
        public event System.Action<PortAlly, float, float> AllyContact;
        public bool CanPrestige => State.playerLevel >= 5;
        public bool PendingCombatChoice { get { return State.pendingCombatChoice; } }
        public string[] BuffChoiceIds { get { return State.buffChoiceIds; } }
        public bool IsJourney { get; private set; }
        public string SavePathOverride { get; set; }
        public string ProfileSavePath { get { return SavePath; } }
        public PortLegacyJourney LegacyJourney { get; set; }
        /// <summary>
        /// A non-empty override replaces the default path. Otherwise each mode gets its own file
        /// under persistentDataPath.
        /// </summary>
        string SavePath { get { return !string.IsNullOrEmpty(SavePathOverride) ? SavePathOverride : Path.Combine(Application.persistentDataPath, IsJourney ? "brisato-vale-journey.json" : "brisato-vale-port.json"); } }
        void Awake() { if (State == null) State = new PortState(); RepairState(); }
        /// <summary>
        /// The delta is capped so a long frame cannot advance combat in one large step. The
        /// autosave timer uses unscaled time, so it keeps counting even when the time scale is
        /// zero.
        /// </summary>
        void Update()
        {
            if (!ValidateFocusUpdate112()) return;
            float cappedDelta = Mathf.Min(Time.deltaTime, EncounterHealFraction81);
            if (State.inCombat) CombatTick(cappedDelta);
            if (State.autoCombat.active) AutoCombatTick(cappedDelta);
            autosaveTimer += Time.unscaledDeltaTime;
            if (autosaveTimer >= 30f && State.screen != "welcome") { autosaveTimer = 0f; Save(); }
        }
        /// <summary>
        /// A pending journey victory must be committed first, and the call is refused during any
        /// combat state. The mode switches to non-journey before SavePath is read, so the
        /// non-journey file is used. On a failed load or save, the previous mode and State object
        /// are restored.
        /// </summary>
        public bool StartAdventure()
        {
            if (LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) return false;
            if (State.inCombat || State.pendingCombatChoice || State.autoCombat.active) return false;
            bool originalMode = IsJourney; PortState original = State; IsJourney = false; ClearChronicleCombat();
            // With neither the save nor its .bak present, a fresh state is created before Load is
            // still called. StartJourney skips Load in this case.
            if (!File.Exists(SavePath) && !File.Exists(SavePath + ".bak")) { State = new PortState(); RepairState(); }
            if (!Load()) { IsJourney = originalMode; State = original; return false; }
            // Makes sure sword is at least rank 1 and every skill has at least rank 1.
            SetLevel(State.weaponUpgrades, "sword", Math.Max(1, Level("sword")));
            foreach (PortDef skill in PortCatalog.Skills) if (Level(skill.id) == 0) SetLevel(State.skillLevels, skill.id, 1);
            CalculateOffline();
            State.coins += 99999999;
            State.bossTokens += 9999;
            State.crystalShards += 9999;
            State.darkEssence += 9999;
            State.ancientRunes += 9999;
            State.soulFragments += 9999;
            State.divineOrbs += 9999;
            State.prestigePoints += 999;
            State.playerLevel = 100;
            State.currentXP = 0;
            State.requiredXP = 99999;
            State.maxStageUnlocked = 25; State.screen = "tree"; ApplyUpgrades(); Notify("💰 DEBUG: MEGA Resources unlocked!");
            if (TrySave()) { ClearFocusHunt112(); return true; }
            State = original; IsJourney = originalMode; return false;
        }
        /// <summary>
        /// A brand-new journey state sets journeyIntroVersion to 1, which RecruitStage198 needs
        /// before it applies stage requirements. Combat flags are cleared and the tree screen is
        /// shown. If the save fails, the previous mode and State are restored.
        /// </summary>
        public bool StartJourney()
        {
            if (LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) return false;
            if (State.inCombat || State.pendingCombatChoice || State.autoCombat.active) return false;
            bool originalMode = IsJourney; PortState original = State; IsJourney = true; ClearChronicleCombat();
            if (!File.Exists(SavePath) && !File.Exists(SavePath + ".bak")) { State = new PortState { journeyIntroVersion = 1 }; RepairState(); }
            else if (!Load()) { IsJourney = originalMode; State = original; return false; }
            SetLevel(State.weaponUpgrades, "sword", Math.Max(1, Level("sword")));
            foreach (PortDef skill in PortCatalog.Skills) if (Level(skill.id) == 0) SetLevel(State.skillLevels, skill.id, 1);
            CalculateOffline();
            State.inCombat = false;
            State.pendingCombatChoice = false;
            State.screen = "tree";
            ApplyUpgrades();
            if (TrySave()) { ClearFocusHunt112(); return true; }
            State = original; IsJourney = originalMode;
            return false;
        }
        /// <summary>
        /// The catalog definition decides which level list to search. Unknown ids and ids with no
        /// entry both return 0.
        /// </summary>
        public int Level(string id)
        {
            PortDef definition = PortCatalog.Find(id);
            if (definition == null) return 0;
            foreach (PortLevel entry in ListFor(definition)) if (entry.id == id) return entry.level;
            return 0;
        }
        /// <summary>
        /// Unknown ids cost positive infinity, so every resource comparison fails. Skills cost 1000
        /// times their current rank. Under ground loot, bow and dagger below rank 3 use a quadratic
        /// cost; for example, bow at rank 1 costs 110 + 100 + 22 = 232 and dagger at rank 2 costs
        /// 75 + 200 + 88 = 363. Everything else costs floor(base · multiplier^level).
        /// </summary>
        public double Cost(string id)
        {
            PortDef definition = PortCatalog.Find(id);
            if (definition == null) return double.PositiveInfinity;
            if (definition.category == "ally") return definition.bossTokenCost;
            if (definition.category == "prestige") return definition.baseCost;
            if (definition.category == "skill") return 1000 * Math.Max(1, Level(id));
            int level = Level(id);
            if (UsesGroundLoot && level < 3 && (id == "bow" || id == "dagger")) return (id == "bow" ? 110 : 75) + level * 100 + level * level * 22;
            return Math.Floor(definition.baseCost * Math.Pow(definition.costMultiplier, level));
        }
        /// <summary>
        /// Loot-tree upgrades are checked first. Class skills appear only for their matching class.
        /// Celestial appears after 1 prestige point earned, although IsUnlocked needs 3. The tree
        /// categories need a purchased parent; sword and all other categories are visible by
        /// default.
        /// </summary>
        public bool IsVisible(string id)
        {
            PortLootUpgrade loot = PortLootTree192.Find(id);
            if (loot != null)
                return LootUpgradeAvailable(loot) && HasPurchasedParent(CampTree191, id);
            PortDef definition = PortCatalog.Find(id);
            if (definition == null || !CampNodeAvailable191(id)) return false;
            if (definition.category == "classSkill")
            {
                PortTreeNode node = FindNode(PortCatalog.ClassTrees, id);
                return node != null && node.classOnly == State.currentClass;
            }
            if (definition.category == "weapon" && definition.id == "celestial") return State.totalPrestigeEarned >= 1;
            return (definition.category != "normal" && definition.category != "offline" && definition.category != "weapon" && definition.category != "tower" && definition.category != "towerUpgrade") || id == "sword" || HasPurchasedParent(CampTree191, id);
        }
        /// <summary>
        /// Weapons whose guardian stage has not been reached stay locked. Class-skill ids ending in
        /// "Gate" open without a parent.
        /// </summary>
        public bool IsUnlocked(string id)
        {
            PortLootUpgrade loot = PortLootTree192.Find(id);
            if (loot != null)
                return LootUpgradeAvailable(loot) && HasPurchasedParent(CampTree191, id);
            PortDef definition = PortCatalog.Find(id);
            if (definition == null || !CampNodeAvailable191(id) ||
                (definition.category == "weapon" && MissingWeaponGuardian201(id) > 0)) return false;
            if (definition.category == "prestige") return string.IsNullOrEmpty(definition.parent) || Level(definition.parent) > 0;
            if (definition.category == "classSkill")
            {
                if (!IsVisible(id)) return false;
                if (id.EndsWith("Gate", StringComparison.Ordinal)) return true;
                return HasPurchasedParent(PortCatalog.ClassTrees, id);
            }
            if (definition.category == "normal" || definition.category == "offline" || definition.category == "weapon" ||
                definition.category == "tower" || definition.category == "towerUpgrade")
            {
                return id == "sword" || (id == "celestial" && State.totalPrestigeEarned >= 3) || HasPurchasedParent(CampTree191, id);
            }
            return true;
        }
        /// <summary>
        /// Nothing can be bought while focus is occupied, at maximum rank, or with sword at the
        /// spear rank limit. Loot-tree upgrades check the material balance and are blocked during
        /// combat; other items check prestige points, allies' recruit rules, skill unlock level, or
        /// coins.
        /// </summary>
        public bool CanBuy(string id)
        {
            if (FocusOccupied112) return false;
            PortDef definition = PortCatalog.Find(id);
            if (definition == null || Level(id) >= TreeMaximum197(definition) ||
                (id == "sword" && Level(id) >= SpearRankLimit194) || !IsUnlocked(id)) return false;
            if (PortLootTree192.Find(id) is PortLootUpgrade loot)
                return !State.inCombat && !State.pendingCombatChoice &&
                    !State.autoCombat.active && LootMaterialBalance(loot.Material) >= loot.Cost;
            if (definition.category == "prestige") return State.prestigePoints >= Cost(id);
            if (id == "celestial") return State.totalPrestigeEarned >= 3 && State.coins >= Cost(id);
            if (definition.category == "ally") return CanRecruit198(definition);
            if (definition.category == "skill") return State.playerLevel >= definition.unlockLevel && State.coins >= Cost(id);
            return State.coins >= Cost(id);
        }
        /// <summary>
        /// Only tree categories are handled here; allies, prestige and skills have their own
        /// methods. The undo object captures State before anything changes, so a failed save
        /// reverts coins, materials, levels and stats together. The three listed ids also unlock
        /// their skill, and the first rank of a weapon counts toward weaponsUnlocked.
        /// </summary>
        public bool BuyNode(string id)
        {
            PortDef definition = PortCatalog.Find(id);
            if (definition == null || (definition.category != "normal" && definition.category != "offline" && definition.category != "weapon" && definition.category != "tower" && definition.category != "towerUpgrade" && definition.category != "classSkill")) return false;
            if (!CanBuy(id)) { Notify("Not enough resources or node locked."); return false; }
            double cost = Cost(id);
            int oldLevel = Level(id);
            NodePurchaseUndo99 undo = new NodePurchaseUndo99(State);
            State.coins -= cost;
            if (PortLootTree192.Find(id) is PortLootUpgrade loot) AddMaterial(loot.Material, -loot.Cost);
            undo.SetPrimaryLevel(ListFor(definition), id, oldLevel + 1);
            if (id == "warriorwhirlwind" || id == "meteorStorm" || id == "perfectShot") undo.SetUnlockedLevel(State.unlockedSkills, id, 1);
            State.achievementStats.upgradesPurchased++;
            if (definition.category == "weapon" && Level(id) == 1) State.achievementStats.weaponsUnlocked++;
            if (id == "fireMagic") State.elementalChoice = "fire"; else if (id == "iceMagic") State.elementalChoice = "ice"; else if (id == "lightningMagic") State.elementalChoice = "lightning";
            ApplyUpgrades();
            if (!TrySave()) { undo.Restore(); return false; }
            CheckAchievements();
            Notify("Upgraded " + (id == "sword" && UsesGroundLoot ? "Fossil Throwing Spear" : definition.name) + "!");
            return true;
        }
        /// <summary>
        /// Tokens, points, the recruited count and the level entry are restored by hand if the save
        /// fails. An existing entry is reset to its old level; a newly added one is removed.
        /// </summary>
        public bool BuyAlly(string id)
        {
            PortDef definition = PortCatalog.Find(id); if (definition == null || definition.category != "ally" || !CanBuy(id)) return false;
            double originalTokens = State.bossTokens, originalPoints = State.prestigePoints;
            int originalRecruited = State.achievementStats.alliesRecruited;
            var entries = State.allyUpgrades; PortLevel existing = null, created = null;
            foreach (PortLevel entry in entries) if (entry != null && entry.id == id) { existing = entry; break; }
            int originalLevel = existing != null ? existing.level : 0;
            State.bossTokens -= definition.bossTokenCost; State.prestigePoints -= definition.baseCost;
            if (existing != null) existing.level = 1; else { created = new PortLevel(id, 1); entries.Add(created); }
            State.achievementStats.alliesRecruited++;
            if (!TrySave()) { State.bossTokens = originalTokens; State.prestigePoints = originalPoints; State.achievementStats.alliesRecruited = originalRecruited; if (existing != null) existing.level = originalLevel; else entries.Remove(created); return false; }
            CheckAchievements(); return true;
        }
        /// <summary>
        /// Journey mode also requires the prestige feature to be available. Save is called without
        /// checking its result.
        /// </summary>
        public bool BuyPrestige(string id)
        {
            if (IsJourney && !Access(PortJourneyFeature.Prestige).Available) return false;
            PortDef definition = PortCatalog.Find(id); if (definition == null || definition.category != "prestige" || !CanBuy(id)) return false;
            State.prestigePoints -= Cost(id); SetLevel(State.prestigeUpgrades, id, Level(id) + 1); ApplyUpgrades(); Save(); return true;
        }
        public bool BuyClass(string id) { return SelectClass(id); }
        public bool SelectClass(string id)
        {
            if (FocusOccupied112) return false;
            if (IsJourney && !Access(PortJourneyFeature.Classes).Available) return false;
            if (id != "warrior" && id != "mage" && id != "ranger") return false;
            return CommitClassSelection159(id);
        }
        public bool UnlockSkill(string id) { if (FocusOccupied112) return false; PortDef definition = PortCatalog.Find(id); if (definition == null || definition.category != "skill" || State.playerLevel < definition.unlockLevel || LevelUnlockedSkill(id) > 0) return false; SetLevel(State.unlockedSkills, id, 1); Save(); return true; }
        public bool UpgradeSkill(string id) { PortDef definition = PortCatalog.Find(id); if (definition == null || definition.category != "skill" || LevelUnlockedSkill(id) == 0 || Level(id) >= definition.maxLevel || !CanBuy(id)) return false; State.coins -= Cost(id); SetLevel(State.skillLevels, id, Level(id) + 1); Save(); return true; }
        /// <summary>
        /// The stage must lie between 1 and 25 and not above the highest unlocked stage. A failed
        /// save restores the old stage.
        /// </summary>
        public bool SelectStage(int stage)
        {
            if (FocusOccupied112) return false;
            if (LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) return false;
            if (stage < 1 || stage > 25 || stage > State.maxStageUnlocked || State.inCombat) return false;
            int oldStage = State.currentStageLevel;
            State.currentStageLevel = stage;
            if (TrySave()) return true;
            State.currentStageLevel = oldStage;
            return false;
        }
        /// <summary>
        /// One prestige point per five player levels, using integer division. For example, level 23
        /// gives 4.
        /// </summary>
        public int GetPrestigeGain() { return State.playerLevel / 5; }
        /// <summary>
        /// Resets level, stages, coins and all tree, weapon, class and skill progress. It then
        /// gives every skill rank 1 and sword rank 1 again, and marks the class as pending
        /// selection. Prestige points, totalPrestigeEarned and the other currencies are kept.
        /// </summary>
        public bool Prestige()
        {
            if (FocusOccupied112) return false;
            if (IsJourney && !Access(PortJourneyFeature.Prestige).Available) return false;
            if (LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) return false;
            int gain = GetPrestigeGain();
            if (gain <= 0 || State.inCombat) return false;
            ClearChronicleCombat();
            ClearFocusHunt112();
            State.prestigePoints += gain;
            State.totalPrestigeEarned += gain;
            State.achievementStats.prestigeCount++;
            State.playerLevel = 1;
            State.currentXP = 0;
            State.requiredXP = 100;
            State.currentStageLevel = 1;
            State.maxStageUnlocked = 1;
            State.coins = 0;
            State.normalUpgrades.Clear();
            State.weaponUpgrades.Clear();
            State.classSkills.Clear();
            State.unlockedSkills.Clear();
            State.skillLevels.Clear();
            foreach (PortDef skill in PortCatalog.Skills) SetLevel(State.skillLevels, skill.id, 1);
            SetLevel(State.weaponUpgrades, "sword", 1);
            State.currentClass = "PENDING_CLASS_SELECTION";
            State.elementalChoice = "";
            ApplyUpgrades(); CheckAchievements(); Save();
            return true;
        }
        /// <summary>
        /// Updates the first entry with a matching id, or appends a new entry if none matches.
        /// </summary>
        static void SetLevel(List<PortLevel> list, string id, int level) { foreach (PortLevel entry in list) if (entry.id == id) { entry.level = level; return; } list.Add(new PortLevel(id, level)); }
        int LevelUnlockedSkill(string id) { foreach (PortLevel entry in State.unlockedSkills) if (entry.id == id) return entry.level; return 0; }
        public bool IsSkillUnlocked(string id) { return LevelUnlockedSkill(id) > 0; }
    }
}
