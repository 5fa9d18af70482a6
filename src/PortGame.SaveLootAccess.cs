/*
 * Saves the game state as JSON and restores it. It also runs the ground loot of journey combat and
 * decides which features, biomes, expeditions and camp nodes a profile may use. A save goes to a
 * temporary file that is then swapped in, and the previous save is kept as a ".bak" copy; Load
 * uses that copy when the main file is missing or fails to parse. Ground loot is only live while
 * the State object and profile path recorded by BeginGroundLoot still match the current ones.
 * Access maps each journey feature to an availability flag and a requirement text, which the
 * biome, expedition and pressure-vent members reuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortGame : MonoBehaviour
    {
        /// <summary>
        /// Picks the state list that stores levels for a definition by its category. Weapon, class
        /// weapon and tower share weaponUpgrades, and any other category, a null one included,
        /// falls through to normalUpgrades.
        /// </summary>
        private List<PortLevel> ListFor(PortDef d)
        {
            switch (d.category)
            {
                case "weapon":
                case "classWeapon":
                case "tower":
                    return State.weaponUpgrades;
                case "ally":
                    return State.allyUpgrades;
                case "prestige":
                    return State.prestigeUpgrades;
                case "classSkill":
                    return State.classSkills;
                case "skill":
                    return State.skillLevels;
                case "achievement":
                    return State.claimedAchievements;
                default:
                    return State.normalUpgrades;
            }
        }
        /// <summary>
        /// Linear scan that returns the first node with a matching id, or null when none matches;
        /// later duplicates are never reached.
        /// </summary>
        private static PortTreeNode FindNode(PortTreeNode[] tree, string id)
        {
            foreach (var n in tree) if (n.id == id) return n;
            return null;
        }
        /// <summary>
        /// A node counts as unlocked here when any node listing it among its connections has a
        /// level above zero. A node that no other node connects to therefore always yields false.
        /// </summary>
        private bool HasPurchasedParent(PortTreeNode[] tree, string id)
        {
            foreach (var n in tree) foreach (var c in n.connections) if (c == id && Level(n.id) > 0) return true;
            return false;
        }
        /// <summary>
        /// Both event helpers invoke only when a subscriber exists; with none, the message is
        /// dropped without error.
        /// </summary>
        private void Notify(string message)
        {
            if (Notice != null) Notice(message);
        }
        private void RaiseCombatEvent(string key)
        {
            if (CombatEvent != null) CombatEvent(key);
        }
        /// <summary>
        /// Discards TrySave's result, so a failure shows only through the Notify message.
        /// </summary>
        public void Save()
        {
            TrySave();
        }
        /// <summary>
        /// Refuses to save when ValidateFocusUpdate112 fails. The timestamp is set before
        /// serializing so the written JSON carries the new time. The previous value is kept so it
        /// can be restored if the write throws.
        /// </summary>
        public bool TrySave()
        {
            if (!ValidateFocusUpdate112()) return false;
            long savedTimestamp = State.lastSaveTimeUtcTicks;
            try
            {
                State.lastSaveTimeUtcTicks = DateTime.UtcNow.Ticks;
                string path = SavePath;
                string temporary = path + ".tmp";
                // GetDirectoryName returns null for a root path, and the fallback keeps
                // CreateDirectory from receiving null; CreateDirectory does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Application.persistentDataPath);
                // Writing to path + ".tmp" first leaves the existing save untouched if
                // serialization or the write fails partway.
                File.WriteAllText(temporary, JsonUtility.ToJson(State));
                // File.Replace swaps the temporary file in and moves the old save to ".bak",
                // ignoring metadata merge errors. The first save has nothing to replace, so it is
                // a plain move.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
                else File.Move(temporary, path);
                return true;
            }
            catch (Exception failure)
            {
                // Rolls the timestamp back so the in-memory state does not record a save that
                // never reached disk.
                State.lastSaveTimeUtcTicks = savedTimestamp;
                Notify("Save failed: " + failure.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true and leaves State untouched when neither the save nor its backup exists, as
        /// on a fresh profile. Any failure is reported through Notify, leaves State unchanged and
        /// returns false.
        /// </summary>
        private bool Load()
        {
            try
            {
                // Reads the main file when present, otherwise the backup.
                string path = File.Exists(SavePath) ? SavePath : (SavePath + ".bak");
                if (!File.Exists(path)) return true;
                PortState loaded;
                // If the main file fails to parse, the backup is tried once. The error is rethrown
                // when there is no backup or the backup was already the file that failed.
                try { loaded = JsonUtility.FromJson<PortState>(File.ReadAllText(path)); }
                catch { string backup = SavePath + ".bak"; if (!File.Exists(backup) || path == backup) throw; loaded = JsonUtility.FromJson<PortState>(File.ReadAllText(backup)); }
                // A null parse result is turned into an exception so it takes the same failure
                // path as corrupt data.
                if (loaded == null) throw new InvalidDataException("Save has no state.");
                // Runs before the loaded state replaces the current one, and only after parsing
                // has succeeded.
                ClearFocusHunt112();
                State = loaded; RepairState(); return true;
            }
            catch (Exception failure) { Notify("Load failed: " + failure.Message); return false; }
        }
        /// <summary>
        /// Stores the id of the definition that PortBiomes.Get or PortExpeditions.Get returns for
        /// each saved biome and expedition id. It then replaces every null reference field with an
        /// empty instance, so code elsewhere can iterate these without null checks.
        /// </summary>
        private void RepairState()
        {
            State.selectedBiome = PortBiomes.Get(State.selectedBiome).id;
            State.activeBiome = PortBiomes.Get(State.activeBiome).id;
            State.selectedExpedition = PortExpeditions.Get(State.selectedExpedition).id;
            State.activeExpedition = PortExpeditions.Get(State.activeExpedition).id;
            if (State.player == null) State.player = new PortPlayer();
            if (State.autoCombat == null) State.autoCombat = new PortAutoCombat();
            if (State.achievementStats == null) State.achievementStats = new PortAchievementStats();
            if (State.enemies == null) State.enemies = new List<PortEnemy>();
            if (State.projectiles == null) State.projectiles = new List<PortProjectile>();
            if (State.orbitals == null) State.orbitals = new List<PortOrbital>();
            if (State.allies == null) State.allies = new List<PortAlly>();
            if (State.towers == null) State.towers = new List<PortTower>();
            if (State.explosions == null) State.explosions = new List<PortEffect>();
            if (State.damageNumbers == null) State.damageNumbers = new List<PortEffect>();
            if (State.charmedZombies == null) State.charmedZombies = new List<PortEnemy>();
            if (State.normalUpgrades == null) State.normalUpgrades = new List<PortLevel>();
            if (State.weaponUpgrades == null) State.weaponUpgrades = new List<PortLevel>();
            if (State.allyUpgrades == null) State.allyUpgrades = new List<PortLevel>();
            if (State.prestigeUpgrades == null) State.prestigeUpgrades = new List<PortLevel>();
            if (State.classSkills == null) State.classSkills = new List<PortLevel>();
            if (State.skillLevels == null) State.skillLevels = new List<PortLevel>();
            if (State.unlockedSkills == null) State.unlockedSkills = new List<PortLevel>();
            if (State.towerUpgrades == null) State.towerUpgrades = new List<PortLevel>();
            if (State.claimedAchievements == null) State.claimedAchievements = new List<PortLevel>();
            // Uses the shared empty array rather than a new list because this field is a string
            // array.
            if (State.buffChoiceIds == null) State.buffChoiceIds = Array.Empty<string>();
        }
        /// <summary>
        /// Only journey profiles whose intro version is at least 1 use ground loot; version 0
        /// profiles do not.
        /// </summary>
        internal bool UsesGroundLoot { get { return IsJourney && State.journeyIntroVersion >= 1; } }
        /// <summary>
        /// Besides being in manual combat, the owner and path captured by BeginGroundLoot must
        /// still equal the current State object (reference equality) and profile path. After a load
        /// replaces State, the old piles become inert even before ClearGroundLoot runs.
        /// </summary>
        private bool GroundLootActive { get { return UsesGroundLoot && State.inCombat && !State.autoCombat.active && groundLootOwner == State && groundLootPath == ProfileSavePath; } }
        /// <summary>
        /// Returns an empty array while inactive, so readers never see piles from another state or
        /// profile.
        /// </summary>
        internal IReadOnlyList<PortGroundLoot> GroundLoot { get { return GroundLootActive ? groundLoot : (IReadOnlyList<PortGroundLoot>)Array.Empty<PortGroundLoot>(); } }
        /// <summary>
        /// Base radius of 34 plus the summed Reach upgrades; for example, one owned Reach upgrade
        /// with effect 10 gives 44.
        /// </summary>
        internal float GroundLootPickupRadius { get { return 34f + LootUpgradeBonus(PortLootEffect.Reach); } }
        /// <summary>
        /// Always clears first, and claims ownership only for ground-loot profiles. Other profiles
        /// leave the owner null, so GroundLootActive stays false for them.
        /// </summary>
        private void BeginGroundLoot() { ClearGroundLoot(); if (UsesGroundLoot) { groundLootOwner = State; groundLootPath = ProfileSavePath; } }
        private void ClearGroundLoot() { groundLoot.Clear(); ResetFossilSignal196(); ClearGuardian203(); groundLootOwner = null; groundLootPath = null; }
        /// <summary>
        /// Pays out every pile at once: coins are summed into combatCoins and materials go through
        /// AddMaterial, then the list is emptied. Piles of 12.5 and 7 coins return 19.5. Returns 0
        /// and changes nothing while inactive.
        /// </summary>
        private double SettleGroundLoot203()
        {
            if (!GroundLootActive) return 0;
            double total = 0;
            foreach (PortGroundLoot loot in groundLoot) { total += loot.Coins; if (loot.Amount > 0) AddMaterial(loot.Material, loot.Amount); }
            groundLoot.Clear();
            State.combatCoins += total;
            return total;
        }
        private void DropGroundLoot(PortEnemy enemy, double coins)
        {
            OfferFossilSignal196(enemy);
            // Keeps the pile 18 units inside every canvas edge.
            Vector2 position = new Vector2(Mathf.Clamp(enemy.x, 18f, OriginalCanvasWidth - 18f), Mathf.Clamp(enemy.y, 18f, OriginalCanvasHeight - 18f));
            string material = enemy.materialDrop;
            // No material yields amount 0. Otherwise elites give 2, shiny enemies give 5 and
            // others give 1. Elite is checked first, so a shiny elite gives 2.
            int amount = string.IsNullOrEmpty(material) ? 0 : (enemy.isElite ? 2 : enemy.isShiny ? 5 : 1);
            // Scans from newest to oldest for a pile of the same material within 22 units (484 is
            // 22 squared) and merges into the first one found. The merged pile keeps its old
            // position but takes the current combatTimer. Two kills 10 units apart, each dropping
            // 5 coins and the same material, end as one pile of 10 coins with amount 2.
            for (int index = groundLoot.Count - 1; index >= 0; index--)
            {
                PortGroundLoot loot = groundLoot[index];
                if (loot.Material != material) continue;
                if ((loot.Position - position).sqrMagnitude <= 484f) { groundLoot[index] = new PortGroundLoot(loot.Position, loot.Coins + coins, material, loot.Amount + amount, State.combatTimer); return; }
            }
            groundLoot.Add(new PortGroundLoot(position, coins, material, amount, State.combatTimer));
        }
        public int CollectGroundLoot(float x, float y)
        {
            // Rejects taps while inactive, while a combat choice is pending, or outside the
            // canvas. NaN is tested explicitly because every comparison with NaN is false and
            // would pass the range checks.
            if (!GroundLootActive || State.pendingCombatChoice || float.IsNaN(x) || float.IsNaN(y) || x < 0 || x > OriginalCanvasWidth || y < 0 || y > OriginalCanvasHeight) return 0;
            Vector2 target = new Vector2(x, y);
            float reach = GroundLootPickupRadius; int collected = 0;
            // Iterates backwards so RemoveAt does not shift piles still to be visited. Every pile
            // within reach is collected, not just the nearest one.
            for (int index = groundLoot.Count - 1; index >= 0; index--)
            {
                PortGroundLoot loot = groundLoot[index];
                if ((loot.Position - target).sqrMagnitude > reach * reach) continue;
                groundLoot.RemoveAt(index); State.combatCoins += loot.Coins; if (loot.Amount > 0) AddMaterial(loot.Material, loot.Amount);
                string materialText = loot.Amount > 0 ? "+" + loot.Amount + " " + PortLootTree192.Name(loot.Material) : "";
                // Coins are floored for display, so 19.7 shows as "+19". Material text is appended
                // only when the pile carried material.
                string coinText = "+" + Math.Floor(loot.Coins).ToString();
                State.damageNumbers.Add(new PortEffect { kind = "loot", text = materialText.Length == 0 ? coinText : coinText + "  ·  " + materialText, color = "#ffe5a0", x = loot.Position.x, y = loot.Position.y, life = .85f, duration = .85f });
                collected++;
            }
            // Fires once per call that gathered anything, not once per pile.
            if (collected > 0) LootGathered196?.Invoke();
            return collected;
        }
        /// <summary>
        /// Maps the five material ids to their balances; any other id reads as 0.
        /// </summary>
        internal double LootMaterialBalance(string material)
        {
            switch (material)
            {
                case "crystalShards": return State.crystalShards;
                case "darkEssence": return State.darkEssence;
                case "ancientRunes": return State.ancientRunes;
                case "soulFragments": return State.soulFragments;
                case "divineOrbs": return State.divineOrbs;
                default: return 0;
            }
        }
        private bool LootUpgradeAvailable(PortLootUpgrade node)
        {
            // Outside ground-loot profiles this is always false. Otherwise a node is available
            // when it is already owned or the player level meets its requirement. Level-2 nodes
            // also open once any zombie kill is recorded.
            return UsesGroundLoot && (Level(node.Definition.id) > 0 || State.playerLevel >= node.RequiredLevel || (node.RequiredLevel == 2 && State.achievementStats.zombieKills > 0));
        }
        /// <summary>
        /// Adds the definition effect of each owned upgrade with the matching effect. Level only
        /// gates ownership, so levels above 1 add nothing more here.
        /// </summary>
        private float LootUpgradeBonus(PortLootEffect effect)
        {
            if (!UsesGroundLoot) return 0;
            float total = 0;
            foreach (PortLootUpgrade upgrade in PortLootTree192.Upgrades) if (upgrade.Effect == effect && Level(upgrade.Definition.id) > 0) total += upgrade.Definition.effect;
            return total;
        }
        /// <summary>
        /// Damage is multiplied by 1 plus the summed Damage bonus, while the other stats are added
        /// to. Each call works on the current values, so two calls apply the bonuses twice. The
        /// Move bonus is truncated by the int cast, so 1.9 becomes 1.
        /// </summary>
        private void ApplyGroundLootBonuses()
        {
            if (!UsesGroundLoot) return;
            float damageMultiplier = 1 + LootUpgradeBonus(PortLootEffect.Damage);
            State.toolDamage *= damageMultiplier;
            State.clickDamage *= damageMultiplier;
            State.projectileSpeed += LootUpgradeBonus(PortLootEffect.Projectile);
            State.attackSpeed += LootUpgradeBonus(PortLootEffect.Cadence);
            State.critChance += LootUpgradeBonus(PortLootEffect.Critical);
            State.maxHealth += LootUpgradeBonus(PortLootEffect.Health);
            State.flatDamageReduction += LootUpgradeBonus(PortLootEffect.Guard);
            State.maxMovementClicks += (int)LootUpgradeBonus(PortLootEffect.Move);
        }
        /// <summary>
        /// Intro version 0 is the welcome state, 1 means the intro is pending and 2 means it was
        /// acknowledged.
        /// </summary>
        public bool JourneyIntroPending { get { return IsJourney && State.journeyIntroVersion == 1; } }
        public bool TryAcknowledgeJourneyIntro()
        {
            // Refuses on the welcome screen, in combat, with a pending choice or during
            // auto-combat. An already acknowledged intro returns true without saving again.
            if (!IsJourney || State.screen == "welcome" || State.inCombat || State.pendingCombatChoice || State.autoCombat.active) return false;
            if (State.journeyIntroVersion == 2) return true;
            if (!JourneyIntroPending) return false;
            int previous = State.journeyIntroVersion; State.journeyIntroVersion = 2;
            // If the save fails, the version is reverted so memory matches disk and the intro
            // stays pending.
            if (TrySave()) return true;
            State.journeyIntroVersion = previous; return false;
        }
        /// <summary>
        /// A stage counts only when LegacyJourney exists and reports that it supplies journey
        /// access for this game.
        /// </summary>
        private bool HasJourneyStage(int stage) { return LegacyJourney != null && LegacyJourney.SuppliesJourneyAccess(this) && LegacyJourney.HasCompletedStage(stage); }
        private bool HasJourneyChronicle { get { return LegacyJourney != null && LegacyJourney.SuppliesJourneyAccess(this); } }
        private bool HasJourneySkill
        {
            get
            {
                if (State.unlockedSkills == null) return false;
                // Any unlocked skill with a level above zero counts; null entries are skipped.
                foreach (PortLevel skill in State.unlockedSkills) if (skill != null && skill.level > 0) return true;
                return false;
            }
        }
        private bool HasJourneyAlly
        {
            get
            {
                if (State.allyUpgrades == null) return false;
                // An entry counts only if it is owned and the catalog confirms its category is
                // "ally"; an unknown id gives a null category and does not count.
                foreach (PortLevel ally in State.allyUpgrades) if (ally != null && ally.level > 0 && PortCatalog.Find(ally.id)?.category == "ally") return true;
                return false;
            }
        }
        private bool HasJourneyExcavation
        {
            get
            {
                if (State.excavationBrushLevel > 0) return true;
                if (State.claimedExcavations != null)
                    foreach (string text in State.claimedExcavations)
                        if (Guid.TryParseExact(text, "N", out Guid value) && value != Guid.Empty) return true;
                return false;
            }
        }
        public PortJourneyAccess Access(PortJourneyFeature feature)
        {
            // "ordinary" is true for non-journey profiles and for journey profiles still at the
            // welcome stage, and it opens most features outright.
            bool welcome = IsJourney && State.journeyIntroVersion == 0;
            bool ordinary = !IsJourney || welcome;
            string title;
            int stage;
            bool open;
            // Hunt, SkillTree and Guide are always open. The stage-gated features break out of the
            // switch to share the tail below, and the other cases return directly.
            switch (feature)
            {
                case PortJourneyFeature.Hunt:
                    return new PortJourneyAccess(feature, "Jagd", true, "", 0);
                case PortJourneyFeature.SkillTree:
                    return new PortJourneyAccess(feature, "Fähigkeitenbaum", true, "", 0);
                case PortJourneyFeature.Guide:
                    return new PortJourneyAccess(feature, "Reiseführer", true, "", 0);
                case PortJourneyFeature.Skills:
                    return new PortJourneyAccess(feature, "Fähigkeiten", ordinary || State.playerLevel >= 5 || HasJourneySkill || HasJourneyStage(5),
                        "Erreiche Stufe 5 oder gewinne Etappe 5. Erlernte Fähigkeiten bleiben verfügbar.", 0);
                case PortJourneyFeature.Classes:
                    // The final && binds tighter than ||, so the last condition is one clause: a
                    // chosen class that is not the pending-selection marker.
                    return new PortJourneyAccess(feature, "Klassen", ordinary || HasJourneyStage(2) || (State.achievementStats != null && State.achievementStats.prestigeCount > 0) || !string.IsNullOrEmpty(State.currentClass) && State.currentClass != "PENDING_CLASS_SELECTION",
                        "Gewinne Etappe 2. Nach einem Prestige-Neustart steht die Klassenwahl immer bereit.", 2);
                case PortJourneyFeature.Prestige:
                    return new PortJourneyAccess(feature, "Prestige", ordinary || CanPrestige || State.prestigePoints > 0 || (State.achievementStats != null && State.achievementStats.prestigeCount > 0),
                        "Erreiche Stufe 5 für deinen ersten Prestige-Neustart.", 0);
                case PortJourneyFeature.Bestiary:
                    return new PortJourneyAccess(feature, "Bestiarium", ordinary || (State.achievementStats != null && (State.achievementStats.zombieKills > 0 || State.achievementStats.bossKills > 0)) || (HasJourneyChronicle && LegacyJourney.CompletedStages > 0),
                        "Besiege dein erstes Wesen.", 0);
                case PortJourneyFeature.Allies:
                    title = "Verbündete"; stage = 3; open = ordinary || HasJourneyAlly || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.HuntStyles:
                    title = "Jagdstile"; stage = 2; open = ordinary || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.Excavation:
                    title = "Fossiliengrabung"; stage = 3; open = ordinary || HasJourneyExcavation || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.EncounterEvents:
                    // Uses !IsJourney instead of ordinary, so a welcome-stage journey profile does
                    // not get this bypass; EmberCoast and StarMarsh follow the same rule.
                    title = "Revierereignisse"; stage = 4; open = !IsJourney || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.AmberSavanna:
                    title = "Bernsteinsavanne"; stage = 1; open = ordinary || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.FrostHollows:
                    title = "Frostsenken"; stage = 5; open = ordinary || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.FossilCavern:
                    title = "Fossilhöhlen"; stage = 8; open = ordinary || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.EmberCoast:
                    title = "Glutküste"; stage = 10; open = !IsJourney || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.StarMarsh:
                    title = "Sternensumpf"; stage = 13; open = !IsJourney || HasJourneyStage(stage);
                    break;
                case PortJourneyFeature.AutoHunt:
                {
                    // An ally and a completed prestige are always required, even for ordinary
                    // profiles; stage 5 is required only for journey profiles past the welcome
                    // stage. The requirement text names the first unmet condition in the order
                    // stage, ally, prestige. For example, an ordinary profile with an ally but no
                    // prestige gets false and the prestige text.
                    bool prestigeReached = State.achievementStats != null && State.achievementStats.prestigeCount > 0;
                    bool available = HasJourneyAlly && prestigeReached && (ordinary || HasJourneyStage(5));
                    string requirement = !ordinary && !HasJourneyStage(5) ? "Gewinne Etappe 5 und speichere den Sieg in der Chronik." :
                        (!HasJourneyAlly ? "Rekrutiere einen Verbündeten." : "Vollziehe deinen ersten Prestige-Neustart.");
                    return new PortJourneyAccess(feature, "Auto-Jagd", available, requirement, 5);
                }
                case PortJourneyFeature.Chronicle:
                    return new PortJourneyAccess(feature, "Chronik", ordinary || (HasJourneyChronicle && LegacyJourney.CompletedStages > 0), "Gewinne eine Etappe und speichere den Sieg in der Chronik.", 1);
                case PortJourneyFeature.FocusHunt112:
                    // Journey profiles only, with no ordinary bypass.
                    return new PortJourneyAccess(feature, "Fokusjagd", IsJourney && HasJourneyChronicle && HasJourneyStage(5), "Gewinne Etappe 5 und speichere den Sieg in deiner Reisechronik.", 5);
                case PortJourneyFeature.FieldTrials:
                    // Needs stage 1, plus either the welcome state or stage 2.
                    return new PortJourneyAccess(feature, "Feldprüfungen", HasJourneyChronicle && HasJourneyStage(1) && (welcome || HasJourneyStage(2)), "Gewinne Etappe 2. Wähle danach Bernsteinsavanne und Herdenansturm ohne Chronik-Sonderregel.", 2);
                case PortJourneyFeature.SavannaRest:
                    // When the chronicle is present, the requirement text comes from LegacyJourney
                    // itself.
                    return new PortJourneyAccess(feature, "Rastplatz", HasJourneyChronicle && LegacyJourney.SavannaRestUnlocked, HasJourneyChronicle ? LegacyJourney.SavannaRestEligibilityProblem : "Ein gespeicherter Wächter-Sieg in der Bernsteinsavanne öffnet diesen Ort.", 0);
                case PortJourneyFeature.FossilWorkshop:
                    return new PortJourneyAccess(feature, "Fossilienwerkstatt", HasJourneyChronicle && LegacyJourney.JourneyWorkshopAccessAvailable, HasJourneyChronicle ? LegacyJourney.FossilWorkshopEligibilityProblem : "Berge und speichere einen vollständigen Fossilfund.", 0);
                default:
                    return new PortJourneyAccess(feature, "Unbekannter Inhalt", false, "Dieser Inhalt ist nicht verfügbar.", 0);
            }
            // Shared tail for the stage-gated features; for example, FrostHollows produces the
            // text for stage 5 with stage 5.
            string text = "Gewinne Etappe " + stage + " und speichere den Sieg in der Chronik.";
            // When the feature is closed and LegacyJourney exists but does not supply access and
            // reports a save problem, that problem replaces the stage text.
            if (!open && LegacyJourney != null && !LegacyJourney.SuppliesJourneyAccess(this) && !string.IsNullOrEmpty(LegacyJourney.SaveProblem)) text = LegacyJourney.SaveProblem;
            return new PortJourneyAccess(feature, title, open, text, stage);
        }
        public bool CanAccessBiome(string id)
        {
            // Unknown ids are refused first. Jungle is always open, and a known biome missing from
            // this switch is refused.
            if (!PortBiomes.Exists(id)) return false;
            switch (id)
            {
                case "jungle": return true;
                case "amberSavanna": return Access(PortJourneyFeature.AmberSavanna).Available;
                case "frostHollows": return Access(PortJourneyFeature.FrostHollows).Available;
                case "fossilCavern": return Access(PortJourneyFeature.FossilCavern).Available;
                case "emberCoast": return Access(PortJourneyFeature.EmberCoast).Available;
                case "starMarsh": return Access(PortJourneyFeature.StarMarsh).Available;
                default: return false;
            }
        }
        public bool CanAccessExpedition(string id)
        {
            // The standard expedition only needs to exist; every other one also needs HuntStyles.
            return PortExpeditions.Exists(id) && (id == "standard" || Access(PortJourneyFeature.HuntStyles).Available);
        }
        /// <summary>
        /// Non-journey profiles can always start; journey profiles need both the selected biome and
        /// the selected expedition to be accessible.
        /// </summary>
        public bool CanStartJourneyLoadout { get { return !IsJourney || (CanAccessBiome(State.selectedBiome) && CanAccessExpedition(State.selectedExpedition)); } }
        /// <summary>
        /// Unlike HasReturnedFromHunt194, a recorded zombie kill also counts here.
        /// </summary>
        internal bool HasHunted191 { get { return State.totalPlayTime > 0 || State.achievementStats.zombieKills > 0 || HasJourneyStage(1); } }
        internal bool HasReturnedFromHunt194 { get { return State.totalPlayTime > 0 || HasJourneyStage(1); } }
        /// <summary>
        /// The limit is 10 outside ground loot or after stage 2. Otherwise it starts at 2 and rises
        /// by one for each defeat threshold in SpearDefeats197 that journeyHuntDefeats meets,
        /// stopping at 7. Meeting the first two thresholds but not the third gives 4. At least five
        /// thresholds must exist when defeats run high.
        /// </summary>
        internal int SpearRankLimit194 { get { if (!UsesGroundLoot || HasJourneyStage(2)) return 10; int rank = 2; while (rank < 7 && State.journeyHuntDefeats >= SpearDefeats197[rank - 2]) rank++; return rank; } }
        internal bool FirstGuardianPursues194 { get { return UsesGroundLoot && !HasJourneyStage(1) && State.currentStageLevel == 1 && ActiveBiome.id == "jungle" && UseJourneySpawnPacing191; } }
        internal PortTreeNode[] CampTree191 { get { return UsesGroundLoot ? PortCatalog.LootTree192 : (IsJourney ? PortCatalog.JourneyTree191 : PortCatalog.MainTree); } }
        private bool CampNodeAvailable191(string id)
        {
            // Non-journey profiles and already owned nodes are always available; ids not listed
            // below are too.
            if (!IsJourney || Level(id) > 0) return true;
            switch (id)
            {
                case "bow":
                case "dagger":
                    // Without stage 1, a ground-loot profile needs a finished hunt and at least
                    // six hunt defeats, since !(defeats < 6) means defeats >= 6.
                    return !UsesGroundLoot || HasJourneyStage(1) || (HasReturnedFromHunt194 && !(State.journeyHuntDefeats < 6));
                case "coinMultiplier":
                case "projectileSpeed":
                    return HasHunted191 || State.playerLevel >= 2;
                case "chainDamage1":
                case "shinyChance1":
                    return State.playerLevel >= 2 || HasJourneyStage(1);
                case "zombieSpawn1":
                    return State.playerLevel >= 2 && (State.achievementStats.zombieKills > 0 || HasJourneyStage(1));
                case "zombieSpawn2":
                    return State.playerLevel >= 4 || HasJourneyStage(1);
                default:
                    return true;
            }
        }
        private bool UseJourneySpawnPacing191 { get { return IsJourney && State.activeExpedition == "standard" && chronicleMode == "standard" && !FocusHuntActive112; } }
        /// <summary>
        /// First delay is 2.4 seconds minus 0.18 per stage above 1, floored at 0.9. Stage 5 gives
        /// 1.68, and stage 10 or later gives 0.9.
        /// </summary>
        private void ResetJourneySpawn191() { nextJourneySpawn191 = Mathf.Max(0.9f, 2.4f - 0.18f * (State.currentStageLevel - 1)); firstJourneySpawn191 = true; }
        private void SpawnJourneyOrdinary191(int originalCap)
        {
            // The stage is clamped to 1 to 25 and the player term to 0 to 8.
            int stage = Mathf.Clamp(State.currentStageLevel, 1, 25), player = Mathf.Clamp(State.playerLevel - 1, 0, 8);
            // Caps the number of living enemies. For example, stage 3 with player level 5 gives 5
            // + 4 + 2 = 11, unless originalCap is lower.
            int pace = Mathf.Min(originalCap, 5 + 2 * (stage - 1) + player / 2);
            // Nothing spawns until the timer reaches the scheduled time and the enemy count is
            // below the cap.
            if (State.combatTimer < nextJourneySpawn191 || State.enemies.Count >= pace) return;
            PortBiomeProfile biome = ActiveBiome;
            float herd = State.zombieSpawnRate * biome.herdWeight;
            float sprinter = .8f * State.soldierSpawnRate * biome.runnerWeight;
            float armored = .3f * State.tankSpawnRate * biome.armorWeight;
            float hunter = State.chaserSpawnRate * biome.hunterWeight;
            // The four weights drive both the spawn rate and the type roll. If all are zero, the
            // rate clamps to 0.3 and the roll falls through to "chaser".
            float total = herd + sprinter + armored + hunter;
            float density = .29f + .085f * (stage - 1) + .04f * player;
            // Grace ramps from 0.78 at 2.4 seconds of combat to 1.2 at 25.4 seconds or later.
            float grace = Mathf.Lerp(.78f, 1.2f, Mathf.Clamp01((State.combatTimer - 2.4f) / 23f));
            float targetRate = Mathf.Clamp(density * total * grace, .3f, 9f);
            // The rate is clamped to 0.3–9 spawns per second; a rate of 2 schedules the next spawn
            // 0.5 seconds later.
            nextJourneySpawn191 = State.combatTimer + 1 / targetRate;
            string type = "zombie";
            // The first spawn of a stage-1 hunt is always a plain zombie.
            if (!firstJourneySpawn191 || stage > 1)
            {
                float roll = (float)random.NextDouble() * total;
                type = roll < herd ? "zombie" : roll < herd + sprinter ? "soldier" : roll < herd + sprinter + armored ? "tank" : "chaser";
            }
            firstJourneySpawn191 = false;
            SpawnEnemy(type);
        }

        /// <summary>
        /// Requires a vent started for this exact State object and profile path with a nonzero
        /// token, plus every encounter condition that BeginPressureVent92 checks. If any condition
        /// stops holding, the vent reads as inactive.
        /// </summary>
        private bool VentContext92 { get { return State != null && IsJourney && ventState92 == State && ventToken92 != 0 && ventProfile92 == ProfileSavePath && State.inCombat && !State.isDead && State.currentHealth > 0 && !State.bossDefeated && !State.pendingCombatChoice && !State.autoCombat.active && SelectedEncounterEventId == EncounterPressureVent && State.selectedBiome == "emberCoast" && State.activeBiome == "emberCoast" && State.selectedExpedition == "standard" && State.activeExpedition == "standard" && ChronicleMode == "standard" && (LegacyJourney == null || !LegacyJourney.FieldTrialActive) && Access(PortJourneyFeature.EncounterEvents).Available && Access(PortJourneyFeature.EmberCoast).Available; } }
        /// <summary>
        /// In range means within 64 units of the vent center.
        /// </summary>
        private bool VentInRange92 { get { return State != null && (new Vector2(State.player.x, State.player.y) - ventCenter92).sqrMagnitude <= 64f * 64f; } }
        /// <summary>
        /// Inactive snapshots carry only the eligibility reason. The small window spans SmallAt to
        /// FullAt and the full window spans FullAt to OverheatAt, both only while charging.
        /// Interaction needs Ready or Charging, range, no pending input and no skill targeting, and
        /// the reason text reports blocking before range.
        /// </summary>
        public PortPressureVentSnapshot PressureVent { get {
            if (!VentContext92) return new PortPressureVentSnapshot { Phase = PortPressureVentPhase.Inactive, Reason = PressureVentEligibility92 };
            bool near = VentInRange92; bool button = ventPhase92 == PortPressureVentPhase.Ready || ventPhase92 == PortPressureVentPhase.Charging;
            bool blocked = inSkillTarget || !string.IsNullOrEmpty(State.activeSkill);
            return new PortPressureVentSnapshot { RunToken = ventToken92, Revision = ventRevision92, Attempts = ventAttempts92, Phase = ventPhase92, Center = ventCenter92, Seconds = ventSeconds92, ChargeSeconds = ventCharge92, InRange = near, Pending = ventPending92, SmallWindow = ventPhase92 == PortPressureVentPhase.Charging && ventCharge92 >= PressureVentSmallAt92 && ventCharge92 < PressureVentFullAt92, FullWindow = ventPhase92 == PortPressureVentPhase.Charging && ventCharge92 >= PressureVentFullAt92 && ventCharge92 < PressureVentOverheatAt92, CanInteract = button && near && !ventPending92 && !blocked, Reason = blocked ? "Skillziel zuerst wählen" : (!near ? "Näher herangehen · in den Ring" : VentReason92) }; } }
        /// <summary>
        /// Returns the first failing selectable check. The final text covers a vent that is
        /// selected and unlocked but paused because another context condition fails.
        /// </summary>
        public string PressureVentEligibility92 { get { if (State == null || !IsJourney) return "Nur im Journey-Profil"; if (!Access(PortJourneyFeature.EncounterEvents).Available) return Access(PortJourneyFeature.EncounterEvents).Requirement; if (!Access(PortJourneyFeature.EmberCoast).Available) return Access(PortJourneyFeature.EmberCoast).Requirement; if (SelectedEncounterEventId != EncounterPressureVent) return "Glutventil im Lager auswählen"; return "Pausiert · Glutküste / Standard-Jagdstil / klassische Chronik / manuelle Jagd"; } }
        private string VentReason92 { get { switch (ventPhase92) { case PortPressureVentPhase.Waiting: return "Ventil erwärmt sich"; case PortPressureVentPhase.Ready: return "G · Aufladen"; case PortPressureVentPhase.Charging: return ventCharge92 < PressureVentSmallAt92 ? "Druck baut sich auf" : ventCharge92 < PressureVentFullAt92 ? "1 s Schutz · warten für 2,5 s" : "VOLL · jetzt ablassen: 2,5 s"; case PortPressureVentPhase.Recovering: return "Druck entwichen · kein Schutz"; case PortPressureVentPhase.Protected: return "Kontaktschutz · im Ring bleiben"; case PortPressureVentPhase.Spent: return "Verbraucht · einmal je Jagd"; default: return "Inaktiv"; } } }
        /// <summary>
        /// Callers must echo the current run token and revision, so stale input is rejected.
        /// Success only records a pending request and bumps the revision, so resubmitting the old
        /// revision fails.
        /// </summary>
        public bool TryPressureVentAction(long expectedRunToken, int expectedRevision)
        {
            if (!VentContext92 || expectedRunToken != ventToken92 || expectedRevision != ventRevision92 || ventPending92 || !VentInRange92 || inSkillTarget || !string.IsNullOrEmpty(State.activeSkill) || (ventPhase92 != PortPressureVentPhase.Ready && ventPhase92 != PortPressureVentPhase.Charging)) return false;
            ventPending92 = true; ventRevision92 += 1; return true;
        }
        public void CancelPressureVentInput(long expectedRunToken)
        {
            // Token 0 and tokens from another run are ignored.
            if (expectedRunToken == 0 || expectedRunToken != ventToken92) return;
            // Clearing a pending request also bumps the revision so earlier input stays invalid.
            if (ventPending92) { ventPending92 = false; ventRevision92 += 1; }
            if (VentContext92 && ventPhase92 == PortPressureVentPhase.Charging) VentRecover92();
        }
        /// <summary>
        /// Blocks contact only while Protected with time left and the player inside the ring. It
        /// applies to living ordinary enemies; bosses, elites and charmed enemies are excluded.
        /// </summary>
        internal bool PressureVentBlocksContact(PortEnemy enemy) { return VentContext92 && ventPhase92 == PortPressureVentPhase.Protected && ventSeconds92 > 0 && VentInRange92 && enemy != null && enemy.health > 0 && !enemy.isBoss && !enemy.isElite && !enemy.isCharmed; }

        internal void BeginPressureVent92()
        {
            // Does nothing while a vent already runs for this state. Otherwise the old vent is
            // cleared and the conditions are rechecked directly, because VentContext92 needs a
            // token that does not exist yet.
            if (VentContext92) return;
            ClearPressureVent92();
            // A canvas of at least 224 in each dimension keeps the 80-unit clamp range below
            // non-empty.
            if (State == null || !IsJourney || !State.inCombat || State.isDead || State.currentHealth <= 0 || State.bossDefeated || State.pendingCombatChoice || State.autoCombat.active || SelectedEncounterEventId != EncounterPressureVent || State.selectedBiome != "emberCoast" || State.activeBiome != "emberCoast" || State.selectedExpedition != "standard" || State.activeExpedition != "standard" || ChronicleMode != "standard" || (LegacyJourney != null && LegacyJourney.FieldTrialActive) || !Access(PortJourneyFeature.EncounterEvents).Available || !Access(PortJourneyFeature.EmberCoast).Available || OriginalCanvasWidth < 224 || OriginalCanvasHeight < 224) return;
            // The token comes from an incrementing serial; if it wraps to zero or below, both
            // reset to 1 so that 0 keeps meaning no run.
            ventState92 = State; ventProfile92 = ProfileSavePath; ventToken92 = ++ventSerial92; if (ventToken92 <= 0) ventSerial92 = ventToken92 = 1;
            // The center sits at 62% of the width and 42% of the height, 80 units in from the
            // edges; an 800 by 600 canvas gives (496, 252). The vent starts Waiting with 6 seconds
            // and revision 1.
            ventCenter92 = new Vector2(Mathf.Clamp(OriginalCanvasWidth * .62f, 80, OriginalCanvasWidth - 80), Mathf.Clamp(OriginalCanvasHeight * .42f, 80, OriginalCanvasHeight - 80)); ventPhase92 = PortPressureVentPhase.Waiting; ventSeconds92 = 6; ventRevision92 = 1;
        }
    }
}
