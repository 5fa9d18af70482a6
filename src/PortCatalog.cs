/*
 * Builds fixed, in-memory catalogues of game definitions (upgrades, weapons, allies, towers,
 * prestige and class skills, skills, buffs, achievements) and several skill-tree layouts, all once
 * in the static constructor. Each catalogue comes from its own builder. The tree layouts form a
 * chain: the main tree is rebuilt, then edited by the journey variant, then by the early-arms
 * variant, then extended by PortLootTree192 and scaled into the camp layout. After everything is
 * built, an optional JSON text asset can replace names, descriptions and icons in the definition
 * arrays by id. Find searches those arrays in a fixed order and then falls back to
 * PortLootTree192.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// The fields are readonly, but the arrays and the PortDef objects inside them can still be
    /// changed. The text override in the static constructor relies on this and edits those objects
    /// in place.
    /// </summary>
    public static class PortCatalog
    {
        /// <summary>
        /// Holds 51 entries: 11 written out in full, 8 tiered sets of three from AddTriple, and two
        /// tiers each of shiny and spawn upgrades for four enemy types.
        /// </summary>
        public static readonly PortDef[] NormalUpgrades;
        /// <summary>
        /// Ten weapons. BuildWeapons creates thirteen and drops three before returning.
        /// </summary>
        public static readonly PortDef[] Weapons;
        public static readonly PortDef[] ClassWeapons;
        public static readonly PortDef[] Allies;
        public static readonly PortDef[] Towers;
        public static readonly PortDef[] TowerUpgrades;
        public static readonly PortDef[] OfflineUpgrades;
        public static readonly PortDef[] PrestigeUpgrades;
        public static readonly PortDef[] ClassSkills;
        public static readonly PortDef[] Skills;
        public static readonly PortDef[] Buffs;
        public static readonly PortDef[] Achievements;
        /// <summary>
        /// Node coordinates are centred on the sword root at (1000, 1000). Each node's connections
        /// list the ids of the nodes it leads to.
        /// </summary>
        public static readonly PortTreeNode[] MainTree;
        public static readonly PortTreeNode[] ClassTrees;
        /// <summary>
        /// Holds twenty-five names in a fixed order. Code elsewhere can only reach them by index.
        /// </summary>
        public static readonly string[] BossNames;
        /// <summary>
        /// A copy of the main tree in which zombieSpawn1 hangs off the sword instead of explosion3.
        /// </summary>
        public static readonly PortTreeNode[] JourneyTree191;
        /// <summary>
        /// The camp layout. It is the early-arms variant of the journey tree, extended by
        /// PortLootTree192 and scaled outward around (1000, 1000).
        /// </summary>
        internal static readonly PortTreeNode[] LootTree192;

        /// <summary>
        /// Every definition array is assigned before the override block runs, because the groups
        /// array captures their current references. An array that was still null at that point
        /// would make the inner foreach throw.
        /// </summary>
        static PortCatalog()
        {
            NormalUpgrades = BuildNormal();
            Weapons = BuildWeapons();
            ClassWeapons = BuildClassWeapons();
            Allies = BuildAllies();
            Towers = BuildTowers();
            TowerUpgrades = BuildTowerUpgrades();
            OfflineUpgrades = BuildOffline();
            PrestigeUpgrades = BuildPrestige();
            ClassSkills = BuildClassSkills();
            Skills = BuildSkills();
            Buffs = BuildBuffs();
            Achievements = BuildAchievements();
            MainTree = BuildMainTree();
            ClassTrees = BuildClassTrees();
            // The names are listed inline rather than built, so their order is the only structure
            // they have.
            BossNames = new[] { "Corpse King", "Shadow Lurker", "Venom Spawn", "Bone Crusher", "Blood Reaper", "Frost Wraith", "Plague Bearer", "Iron Golem", "Soul Eater", "Crimson Drake", "Void Walker", "Thunder Lord", "Inferno Titan", "Crystal Guardian", "Abyssal Horror", "Celestial Warden", "Necro Overlord", "Storm Bringer", "Magma Behemoth", "Eternal Sentinel", "Chaos Incarnate", "Dimensional Rift", "Prime Evil", "World Ender", "The Void Emperor" };
            // Each tree builder calls BuildMainTree again and edits a fresh array. Because of
            // that, the changes made for these two layouts never reach MainTree.
            JourneyTree191 = BuildJourneyTree191();
            LootTree192 = BuildCampLayout197();
            // An optional text table overrides names, descriptions and icons by id.
            TextAsset textAsset = Resources.Load<TextAsset>("OriginalText");
            // Resources.Load returns null when no asset has that name. In that case every built-in
            // text stays as written.
            if (textAsset != null)
            {
                OriginalTextTable table = null;
                // JsonUtility throws ArgumentException on malformed JSON. The exception is
                // swallowed and table stays null, so a broken asset leaves the defaults in place
                // and does not stop the class from loading.
                try { table = JsonUtility.FromJson<OriginalTextTable>(textAsset.text); } catch (ArgumentException) { }
                // A well-formed JSON object without an items key leaves items null. That case is
                // skipped as well.
                if (table != null && table.items != null)
                {
                    // Only these twelve definition arrays take overrides. Tree nodes, and any
                    // definitions reached only through PortLootTree192, keep their built-in text.
                    PortDef[][] groups = { NormalUpgrades, Weapons, ClassWeapons, Allies, Towers, TowerUpgrades, OfflineUpgrades, PrestigeUpgrades, ClassSkills, Skills, Buffs, Achievements };
                    // Each item is compared with every definition in every group, and the scan
                    // does not stop at the first match. An id present in several groups is updated
                    // in all of them. When an id appears twice in the table, the later item's
                    // non-empty fields win.
                    foreach (OriginalTextItem source in table.items)
                    {
                        foreach (PortDef[] group in groups)
                        {
                            foreach (PortDef definition in group)
                            {
                                if (definition.id == source.id)
                                {
                                    // Null or empty override fields are ignored. An item can
                                    // therefore change just one field, such as the icon, and leave
                                    // the rest alone.
                                    if (!string.IsNullOrEmpty(source.name)) definition.name = source.name;
                                    if (!string.IsNullOrEmpty(source.desc)) definition.desc = source.desc;
                                    if (!string.IsNullOrEmpty(source.icon)) definition.icon = source.icon;
                                    // Allies keep their display symbol in emoji as well as icon; A
                                    // fills emoji from the first word of the name. For allies
                                    // only, an icon override also replaces emoji so the two stay
                                    // in step.
                                    if (definition.category == "ally" && !string.IsNullOrEmpty(source.icon)) definition.emoji = source.icon;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// JsonUtility only maps [Serializable] classes with public fields. The field names here
        /// must match the JSON keys exactly: items at the top, and id, name, desc and icon on each
        /// item.
        /// </summary>
        [Serializable]
        private sealed class OriginalTextTable
        {
            public OriginalTextItem[] items;
        }

        [Serializable]
        private sealed class OriginalTextItem
        {
            public string id;
            public string name;
            public string desc;
            public string icon;
        }

        /// <summary>
        /// Returns null for a null or empty id. Otherwise it does a linear scan of the groups in
        /// the same order as the override block and returns the first exact, case-sensitive match.
        /// For example, "prestigeCrit" is found in PrestigeUpgrades. An id found in no group goes
        /// to PortLootTree192.Find, and the null-conditional turns a missing node into a null
        /// result.
        /// </summary>
        public static PortDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (PortDef[] group in new[] { NormalUpgrades, Weapons, ClassWeapons, Allies, Towers, TowerUpgrades, OfflineUpgrades, PrestigeUpgrades, ClassSkills, Skills, Buffs, Achievements })
            {
                foreach (PortDef def in group)
                {
                    if (def.id == id) return def;
                }
            }
            return PortLootTree192.Find(id)?.Definition;
        }

        /// <summary>
        /// Wraps the PortDef constructor for the "normal" category. The constructor takes mult, max
        /// and effect in a different order from this helper's parameters. By default mult is 1 and
        /// max is 1.
        /// </summary>
        private static PortDef N(string id, string name, string desc, int cost, float effect, float mult = 1f, int max = 1)
        {
            return new PortDef("normal", id, name, desc, cost, mult, max, effect);
        }

        private static PortDef[] BuildNormal()
        {
            // The capacity of 51 equals the final count: 11 direct entries, plus 8 × 3 from
            // AddTriple, plus 4 × 2 shiny entries, plus 4 × 2 spawn entries.
            List<PortDef> d = new List<PortDef>(51);
            d.Add(N("maxHealth1", "❤️ Max Health I", "+50 max health", 50, 50));
            d.Add(N("maxHealth2", "❤️ Max Health II", "+100 max health", 200, 100));
            d.Add(N("maxHealth3", "❤️ Max Health III", "+150 max health", 500, 150));
            d.Add(N("movementClicks1", "🏃 Movement I", "+2 movement clicks", 100, 2));
            d.Add(N("movementClicks2", "🏃 Movement II", "+3 movement clicks", 300, 3));
            d.Add(N("movementClicks3", "🏃 Movement III", "+5 movement clicks", 800, 5));
            d.Add(N("damageBoost1", "⚔️ Damage I", "+10% damage", 150, 0.1f));
            d.Add(N("damageBoost2", "⚔️ Damage II", "+15% damage", 400, 0.15f));
            d.Add(N("damageBoost3", "⚔️ Damage III", "+25% damage", 900, 0.25f));
            // attackSpeed and projectileSpeed are the only normal entries given mult 1.5 and max
            // 10. Every other normal entry keeps the defaults of 1 and 1.
            d.Add(N("attackSpeed", "⚡ Attack Speed", "+10% attack speed", 50, 0.1f, 1.5f, 10));
            d.Add(N("projectileSpeed", "🚀 Projectile Speed", "+20% projectile speed", 50, 0.2f, 1.5f, 10));
            AddTriple(d, "shinyChance", "✨ Shiny Chance", 100, 300, 800, 0.05f, 0.05f, 0.1f);
            // With firstNoSuffix the first tier has no "1" on its id, so this produces critChance,
            // critChance2 and critChance3. The tree nodes use the same ids.
            AddTriple(d, "critChance", "🎯 Critical Chance", 100, 300, 800, 0.05f, 0.05f, 0.1f, true);
            AddTriple(d, "critDamage", "💥 Critical Damage", 100, 300, 800, 0.5f, 0.5f, 1f);
            // Uses the same unsuffixed first tier, giving coinMultiplier, coinMultiplier2 and
            // coinMultiplier3, which the tree layouts look up by those exact ids.
            AddTriple(d, "coinMultiplier", "💰 Coins", 100, 300, 800, 0.25f, 0.25f, 0.5f, true);
            AddTriple(d, "pierceChance", "🎯 Pierce", 100, 300, 800, 0.1f, 0.1f, 0.15f);
            AddTriple(d, "chainDamage", "⚡ Chain Damage", 200, 500, 1000, 0.1f, 0.1f, 0.15f);
            AddTriple(d, "explosion", "💣 Explosion", 250, 600, 1200, 0.02f, 0.02f, 0.03f);
            AddTriple(d, "xpBoost", "⭐ XP Boost", 150, 400, 1000, 0.25f, 0.25f, 0.5f);
            // The lowercase enemy name goes into both the id and the display name. For example,
            // "zombie" gives id zombieShiny1 and name "✨ zombie Shiny I". Tree nodes such as
            // zombieShiny1 and soldierSpawn1 depend on these ids.
            foreach (string enemy in new[] { "zombie", "soldier", "tank", "chaser" })
            {
                d.Add(N(enemy + "Shiny1", "✨ " + enemy + " Shiny I", "+10% shiny chance", 150, 0.1f));
                d.Add(N(enemy + "Shiny2", "✨ " + enemy + " Shiny II", "+15% shiny chance", 500, 0.15f));
            }
            foreach (string enemy in new[] { "zombie", "soldier", "tank", "chaser" })
            {
                d.Add(N(enemy + "Spawn1", enemy + " Spawn I", "+50% spawn rate", 200, 0.5f));
                d.Add(N(enemy + "Spawn2", enemy + " Spawn II", "+100% spawn rate", 600, 1f));
            }
            return d.ToArray();
        }

        /// <summary>
        /// Adds three tiers named I, II and III with an empty description and the given cost and
        /// effect for each tier. For example, shinyChance gets costs 100, 300 and 800 with effects
        /// 0.05, 0.05 and 0.1.
        /// </summary>
        private static void AddTriple(List<PortDef> d, string prefix, string name, int c1, int c2, int c3, float e1, float e2, float e3, bool firstNoSuffix = false)
        {
            d.Add(N(prefix + (firstNoSuffix ? "" : "1"), name + " I", "", c1, e1));
            d.Add(N(prefix + "2", name + " II", "", c2, e2));
            d.Add(N(prefix + "3", name + " III", "", c3, e3));
        }

        /// <summary>
        /// Every weapon gets category "weapon", an empty description, max 10 and effect 0. Damage
        /// and the special keyword are set through the initializer.
        /// </summary>
        private static PortDef W(string id, string name, int cost, float mult, float damage, string special)
        {
            return new PortDef("weapon", id, name, "", cost, mult, 10, 0) { baseDamage = damage, special = special };
        }

        private static PortDef[] BuildWeapons()
        {
            // The index-based tweaks below depend on this order. Index 4 is staff, 6 is hammer, 10
            // is shuriken and 12 is celestial, counted before any entries are removed.
            PortDef[] d = new[]
            {
                W("sword", "⚔️ Iron Sword", 0, 1.5f, 20, "normal"), W("dagger", "🗡️ Shadow Dagger", 500, 1.4f, 15, "pierce"), W("bow", "🏹 Elven Bow", 500, 1.5f, 18, "pierce"), W("axe", "🪓 Battle Axe", 500, 1.6f, 30, "normal"), W("staff", "🪄 Magic Staff", 500, 1.7f, 22, "shotgun"), W("wand", "✨ Crystal Wand", 500, 1.6f, 20, "homing"), W("hammer", "🔨 War Hammer", 1500, 1.8f, 50, "rocket"), W("crossbow", "🎯 Heavy Crossbow", 1500, 1.7f, 45, "pierce"), W("spear", "🔱 Dragon Spear", 1500, 1.7f, 40, "pierce"), W("chakram", "⭕ Chakram", 1500, 1.8f, 48, "boomerang"), W("shuriken", "⭐ Ninja Star", 1500, 1.7f, 35, "shotgun"), W("flail", "⛓️ Spiked Flail", 1500, 1.85f, 52, "spin"), W("celestial", "🌟 Celestial Blade", 5000, 2f, 100, "celestial")
            };
            d[4].shotgunCount = 3;
            d[6].areaRadius = 50;
            d[10].shotgunCount = 5;
            d[12].areaRadius = 70;
            // The celestial weapon's prestige requirement of 5 matches the prestigeCost of 5 on
            // its main-tree node.
            d[12].unlockPrestige = 5;
            // A parallel array matched to d by index. It must keep the same length and order as
            // the thirteen weapons, or the loop will assign the wrong colours or run past its end.
            string[] colors = { "#95a5a6", "#34495e", "#27ae60", "#e67e22", "#9b59b6", "#3498db", "#7f8c8d", "#8b4513", "#e74c3c", "#16a085", "#34495e", "#95a5a6", "#ffd700" };
            for (int i = 0; i < d.Length; i++)
            {
                d[i].color = colors[i];
                // The icon is the first space-separated token of the name, so "⚔️ Iron Sword"
                // gives "⚔️". This runs before the text override, so an override icon replaces it.
                d[i].icon = d[i].name.Split(' ')[0];
            }

            List<PortDef> catalogue = new List<PortDef>(d);
            // Axe, chakram and flail are fully configured and then removed. Neither the Weapons
            // array nor Find's group scan can reach them.
            catalogue.RemoveAll(item => item.id == "axe" || item.id == "chakram" || item.id == "flail");
            return catalogue.ToArray();
        }

        /// <summary>
        /// There are three class weapons, each costing 0 with a single level. Unlike the W helper,
        /// these entries set attackSpeed, icon and color inline.
        /// </summary>
        private static PortDef[] BuildClassWeapons()
        {
            return new[]
            {
                new PortDef("classWeapon", "battleAxe", "🪓 Battle Axe", "Warrior class weapon", 0, 1, 1, 0) { baseDamage = 40, attackSpeed = 0.7f, special = "cleave", icon = "🪓", color = "#c0392b" },
                new PortDef("classWeapon", "arcaneStaff", "🪄 Arcane Staff", "Mage class weapon", 0, 1, 1, 0) { baseDamage = 25, attackSpeed = 1.2f, special = "magic", icon = "🪄", color = "#8e44ad" },
                new PortDef("classWeapon", "hunterBow", "🏹 Hunter Bow", "Ranger class weapon", 0, 1, 1, 0) { baseDamage = 20, attackSpeed = 1.5f, special = "crit", icon = "🏹", color = "#229954" }
            };
        }

        /// <summary>
        /// Creates an ally with category "ally", whose boss-token price goes into bossTokenCost.
        /// The cost parameter defaults to 0. emoji is the name's first token, so "😈 Crazymen" gives
        /// "😈". Unlike weapons, icon is not set here.
        /// </summary>
        private static PortDef A(string id, string name, int tokens, float damage, string special = "none", int cost = 0)
        {
            return new PortDef("ally", id, name, "", cost, 1, 1, 0) { bossTokenCost = tokens, damageMultiplier = damage, special = special, emoji = name.Split(' ')[0] };
        }

        private static PortDef[] BuildAllies()
        {
            // The array has twelve entries in order. Most take a token price and a damage
            // multiplier; some add a special keyword and a cost.
            PortDef[] d = new[] { A("crazymen", "😈 Crazymen", 5, 1.5f), A("crazybitch", "😤 Crazybitch", 8, 1.6f, "charm"), A("yumi", "🌸 ChiChi", 10, 1.4f), A("nessie", "🐉 Nessie", 12, 1.8f, "none", 3), A("ripper", "🔪 Ripper", 15, 1.7f, "instakill", 2), A("blaze", "🔥 Blaze", 18, 1.5f), A("frost", "❄️ Frost", 20, 1.4f, "none", 4), A("thunder", "⚡ Thunder", 22, 1.6f, "none", 5), A("shadow", "👻 Shadow", 25, 1.5f, "none", 3), A("crow", "🦅 Crow", 28, 1.8f, "flying", 4), A("titan", "💪 Titan", 30, 2f, "none", 6), A("yumii", "🐺 Yumi", 0, 2.5f, "achievement_unlock") };
            // A parallel array with one colour per ally by index. It must stay twelve entries long
            // and in the same order as d.
            string[] colors = { "#e74c3c", "#e91e63", "#f48fb1", "#26a69a", "#424242", "#ff5722", "#03a9f4", "#ffeb3b", "#9c27b0", "#000000", "#795548", "#8b7355" };
            for (int i = 0; i < d.Length; i++) d[i].color = colors[i];
            return d;
        }

        private static PortDef[] BuildTowers()
        {
            // Each tower has a base damage, range and cooldown. The three towers are also
            // main-tree nodes, each leading to its own upgrade nodes.
            return new[] { new PortDef("tower", "flameTower", "🔥 Flammenwerfer", "Feuert Flammen auf nächsten Zombie", 500, 1.6f, 1, 0) { baseDamage = 15, range = 150, cooldown = 1, icon = "🔥", color = "#ff6b00" }, new PortDef("tower", "gasTower", "☁️ Gaswolke", "Gift-DoT in Area", 500, 1.7f, 1, 0) { baseDamage = 8, range = 120, cooldown = 2, icon = "☁️", color = "#9b59b6" }, new PortDef("tower", "midasTower", "👑 Midas Tower", "Verwandelt Zombies zu Gold", 1500, 1.8f, 1, 0) { baseDamage = 999999, range = 100, cooldown = 5, icon = "👑", color = "#ffd700" } };
        }

        private static PortDef[] BuildTowerUpgrades()
        {
            // Each upgrade has max 10 and stores a per-level amount in effect. The cooldown
            // entries are negative, and their descriptions state the same amounts in milliseconds:
            // -0.08 goes with "-80ms".
            return new[] { new PortDef("towerUpgrade", "flameTowerDamage", "🔥 Flamme: Schaden", "+5 Schaden pro Level", 100, 1.4f, 10, 5), new PortDef("towerUpgrade", "flameTowerRange", "🔥 Flamme: Reichweite", "+15 Reichweite pro Level", 100, 1.4f, 10, 15), new PortDef("towerUpgrade", "flameTowerCooldown", "🔥 Flamme: Geschwindigkeit", "-80ms Cooldown pro Level", 100, 1.4f, 10, -0.08f), new PortDef("towerUpgrade", "gasTowerDamage", "☁️ Gas: Schaden", "+4 Gift-Schaden pro Level", 120, 1.5f, 10, 4), new PortDef("towerUpgrade", "gasTowerRange", "☁️ Gas: Reichweite", "+20 Reichweite pro Level", 120, 1.5f, 10, 20), new PortDef("towerUpgrade", "gasTowerCooldown", "☁️ Gas: Geschwindigkeit", "-150ms Cooldown pro Level", 120, 1.5f, 10, -0.15f), new PortDef("towerUpgrade", "midasTowerRange", "👑 Midas: Reichweite", "+15 Reichweite pro Level", 200, 1.6f, 10, 15), new PortDef("towerUpgrade", "midasTowerCooldown", "👑 Midas: Geschwindigkeit", "-300ms Cooldown pro Level", 200, 1.6f, 10, -0.3f), new PortDef("towerUpgrade", "midasTowerGold", "👑 Midas: Gold Bonus", "+20 Bonus Gold pro Level", 200, 1.6f, 10, 20) };
        }

        private static PortDef[] BuildOffline()
        {
            // For the storage tiers, the effect is in seconds: 7200, 14400 and 21600 match the
            // stated 2, 4 and 6 hours. For the efficiency tiers, it is a fraction: 0.2 means +20%.
            return new[] { new PortDef("offline", "offlineStorage1", "📦 Offline Storage I", "+2 hours offline time", 500, 1, 1, 7200), new PortDef("offline", "offlineStorage2", "📦 Offline Storage II", "+4 hours offline time", 2000, 1, 1, 14400), new PortDef("offline", "offlineStorage3", "📦 Offline Storage III", "+6 hours offline time", 5000, 1, 1, 21600), new PortDef("offline", "offlineEfficiency1", "⚙️ Idle Efficiency I", "+20% offline rewards", 1000, 1, 1, 0.2f), new PortDef("offline", "offlineEfficiency2", "⚙️ Idle Efficiency II", "+30% offline rewards", 3000, 1, 1, 0.3f), new PortDef("offline", "offlineEfficiency3", "⚙️ Idle Efficiency III", "+50% offline rewards", 8000, 1, 1, 0.5f) };
        }

        private static PortDef[] BuildPrestige()
        {
            // The damage boosts form a chain through parent, from prestigeDamage1 to
            // prestigeDamage2 to prestigeDamage3. Their max levels drop from 5 to 3 to 2 while
            // their costs rise from 1 to 3 to 5.
            return new[] { new PortDef("prestige", "combatChoices", "🎲 Combat Choices", "Unlock special buffs before each combat", 1, 1, 1, 0), new PortDef("prestige", "prestigeDamage1", "⚔️ Damage Boost I", "+50% damage", 1, 1, 5, 0.5f), new PortDef("prestige", "prestigeDamage2", "⚔️ Damage Boost II", "+100% damage", 3, 1, 3, 1) { parent = "prestigeDamage1" }, new PortDef("prestige", "prestigeDamage3", "⚔️ Damage Boost III", "+150% damage", 5, 1, 2, 1.5f) { parent = "prestigeDamage2" }, new PortDef("prestige", "prestigeShiny", "✨ Shiny Hunter", "+5% shiny chance", 2, 1, 5, 0.05f), new PortDef("prestige", "prestigeGold", "💰 Gold Master", "+50% gold gain", 10, 1, 5, 0.5f), new PortDef("prestige", "prestigePierce", "🎯 Piercing", "+25% pierce chance", 3, 1, 4, 0.25f), new PortDef("prestige", "prestigeCrit", "💥 Critical Master", "+10% crit chance", 3, 1, 5, 0.1f), new PortDef("prestige", "prestigeXP", "⭐ XP Master", "+50% XP gain", 10, 1, 5, 0.5f) };
        }

        private static PortDef[] BuildClassSkills()
        {
            // Every class skill has effect 0, so the strength described in each entry is not
            // stored as a number here. The three gates cost 0 and are the roots of the class
            // trees.
            return new[] { new PortDef("classSkill", "warriorGate", "⚔️ Warrior Path", "Unlocks Warrior class skills", 0, 1, 1, 0), new PortDef("classSkill", "mageGate", "🔮 Mage Path", "Unlocks Mage class skills", 0, 1, 1, 0), new PortDef("classSkill", "rangerGate", "🏹 Ranger Path", "Unlocks Ranger class skills", 0, 1, 1, 0), new PortDef("classSkill", "cleaveMastery", "🌀 Cleave Mastery I", "Attacks hit +1 additional enemy", 200, 1.5f, 3, 0), new PortDef("classSkill", "advancedCleave", "🌀 Advanced Cleave", "Attacks hit +2 additional enemies", 500, 1, 1, 0), new PortDef("classSkill", "warriorwhirlwind", "Spin Attack (Ultimate)", "Activate: Spin attack hitting all nearby enemies", 2000, 1, 1, 0), new PortDef("classSkill", "heavySwing", "💪 Heavy Swing", "+20% damage, -10% attack speed", 300, 1.4f, 5, 0), new PortDef("classSkill", "crushingBlows", "💥 Crushing Blows", "15% chance to deal double damage", 800, 1, 1, 0), new PortDef("classSkill", "ironSkin", "🛡️ Iron Skin", "Reduce all damage by 5", 250, 1.5f, 5, 0), new PortDef("classSkill", "battleHardened", "⚡ Battle Hardened", "Gain 2 armor per enemy hit (max 20)", 600, 1, 1, 0), new PortDef("classSkill", "lastStand", "🔥 Last Stand", "+100% damage when below 30% HP", 1000, 1, 1, 0), new PortDef("classSkill", "manaFlow", "💫 Mana Flow", "+10% attack speed", 200, 1.5f, 5, 0), new PortDef("classSkill", "spellEcho", "📖 Spell Echo", "20% chance to cast twice", 800, 1, 1, 0), new PortDef("classSkill", "arcanePower", "✨ Arcane Power", "Damage scales with player level (+2% per level)", 400, 1.5f, 3, 0), new PortDef("classSkill", "meteorStorm", "☄️ Meteor Storm (Ultimate)", "Summon meteors that deal massive AoE damage", 2000, 1, 1, 0), new PortDef("classSkill", "fireMagic", "🔥 Fire Magic", "Attacks burn enemies for 50% damage over 3s", 600, 1, 1, 0), new PortDef("classSkill", "iceMagic", "❄️ Ice Magic", "Attacks slow enemies by 50% for 2s", 600, 1, 1, 0), new PortDef("classSkill", "lightningMagic", "⚡ Lightning Magic", "Attacks chain to 2 nearby enemies", 600, 1, 1, 0), new PortDef("classSkill", "rapidFire", "⚡ Rapid Fire", "+15% attack speed", 200, 1.5f, 5, 0), new PortDef("classSkill", "perfectShot", "🎯 Arrow Barrage (Ultimate)", "Fire a devastating volley of 12 piercing arrows", 2000, 1, 1, 0), new PortDef("classSkill", "eagleEye", "👁️ Eagle Eye", "+10% crit chance", 300, 1.5f, 5, 0), new PortDef("classSkill", "deadlyPrecision", "💀 Deadly Precision", "+50% crit damage", 800, 1, 3, 0), new PortDef("classSkill", "poisonArrows", "☠️ Poison Arrows", "Attacks poison enemies for 30% damage over 4s", 400, 1.5f, 3, 0), new PortDef("classSkill", "bleedingShot", "🩸 Bleeding Shot", "+50% damage to bosses", 1000, 1, 1, 0), new PortDef("classSkill", "exposeWeakness", "🎯 Expose Weakness", "Enemies take +20% damage from all sources", 1200, 1, 1, 0) };
        }

        private static PortDef[] BuildSkills()
        {
            // The second number is the unlock level and the third the cooldown. For example,
            // freezeSkill unlocks at level 5 with a cooldown of 20.
            return new[] { Skill("freezeSkill", "❄️ Freeze", 5, 20), Skill("focusShot", "🎯 Focus Shot", 10, 3), Skill("echoGuard", "🪞 Echo Guard", 15, 28), Skill("healSkill", "✨ Restoration", 20, 30), Skill("shockwave", "💥 Shockwave", 25, 15), Skill("voidBlast", "🌌 Void Blast", 30, 25), Skill("meteor", "🔥 Firefield", 35, 35), Skill("chainLightning", "⚡ Chain Lightning", 40, 18), Skill("invincible", "🛡️ Invincibility", 45, 60), Skill("deathMark", "💀 Execute", 50, 45) };
        }

        private static PortDef Skill(string id, string name, int unlock, float cooldown)
        {
            // Each skill has cost 0 and max 10, and its unlock level is stored in unlockLevel.
            return new PortDef("skill", id, name, "", 0, 1, 10, 0) { unlockLevel = unlock, cooldown = cooldown };
        }

        private static PortDef[] BuildBuffs()
        {
            // Every buff has cost 0 and a single level. The effect value is left at 0, and what
            // each buff does is only given in its description.
            return new[] { new PortDef("buff", "damage50", "💪 Power Surge", "+50% damage for this combat", 0, 1, 1, 0), new PortDef("buff", "damage100", "⚡ Mega Power", "+100% damage for this combat", 0, 1, 1, 0), new PortDef("buff", "chain", "🔗 Chain Lightning", "All projectiles chain once", 0, 1, 1, 0), new PortDef("buff", "explode", "💣 Explosive Death", "All enemies explode on death", 0, 1, 1, 0), new PortDef("buff", "allySpeed", "🎯 Rapid Allies", "Allies attack 2x faster", 0, 1, 1, 0), new PortDef("buff", "freeze", "❄️ Time Slow", "Enemies move 50% slower", 0, 1, 1, 0), new PortDef("buff", "coins", "💰 Gold Rush", "Triple coin drops", 0, 1, 1, 0), new PortDef("buff", "crit", "🎯 Critical Master", "+25% crit chance", 0, 1, 1, 0), new PortDef("buff", "pierce", "🏹 Piercing Shot", "All attacks pierce through enemies", 0, 1, 1, 0) };
        }

        private static PortDef[] BuildAchievements()
        {
            // The array is not sorted by target. For example, kill_1000 comes before boss_1 and
            // level_5.
            return new[] { Achievement("kill_10", "First Blood", "Kill 10 zombies", 10), Achievement("kill_50", "Zombie Hunter", "Kill 50 zombies", 50), Achievement("kill_250", "Slayer", "Kill 250 zombies", 250), Achievement("kill_1000", "Executioner", "Kill 1,000 zombies", 1000), Achievement("boss_10", "Boss Hunter", "Defeat 10 bosses", 10), Achievement("prestige_1", "New Beginning", "Prestige once", 1), Achievement("level_10", "Experienced", "Reach level 10", 10), Achievement("stage_10", "Stage Master", "Complete stage 10", 10), Achievement("stage_25", "Ultimate Champion", "Complete stage 25", 25), Achievement("click_100", "Clicker", "Click 100 times in combat", 100), Achievement("boss_1", "First Boss", "Defeat your first boss", 1), Achievement("level_5", "Getting Started", "Reach level 5", 5), Achievement("stage_3", "Stage Climber", "Complete stage 3", 3), Achievement("stage_5", "Halfway Hero", "Complete stage 5", 5), Achievement("weapon_1", "Armed", "Unlock your first weapon", 1), Achievement("weapon_3", "Arsenal", "Unlock 3 weapons", 3), Achievement("ally_1", "First Friend", "Recruit your first ally", 1), Achievement("upgrade_5", "Upgrader", "Purchase 5 upgrades", 5), Achievement("coins_1000", "Coin Collector", "Earn 1,000 total coins", 1000) };
        }

        private static PortDef Achievement(string id, string name, string desc, int target)
        {
            // The achievement's target count is stored in unlockLevel, reusing that field. For
            // example, coins_1000 has target 1000.
            return new PortDef("achievement", id, name, desc, 0, 1, 1, 0) { unlockLevel = target };
        }
        /// <summary>
        /// Starts from the early-arms tree and lets PortLootTree192.Extend add its nodes. It then
        /// pins dagger and both zombieSpawn nodes to new spots, and finally moves every node 1.48
        /// times farther from (1000, 1000). These pins overwrite the dagger and zombieSpawn
        /// positions set by the earlier builders.
        /// </summary>
        private static PortTreeNode[] BuildCampLayout197()
        {
            PortTreeNode[] d = PortLootTree192.Extend(BuildEarlyArms194());
            foreach (PortTreeNode node in d)
            {
                if (node.id == "dagger") { node.x = 835f; node.y = 1080f; }
                if (node.id == "zombieSpawn1") { node.x = 820f; node.y = 1240f; }
                if (node.id == "zombieSpawn2") { node.x = 685f; node.y = 1165f; }
            }
            // For example, dagger pinned at (835, 1080) ends at x = 1000 + (835 − 1000) × 1.48 =
            // 755.8 and y = 1000 + 80 × 1.48 = 1118.4. Each new node is built from id, the scaled
            // coordinates, icon and connections, and is given only prestigeCost, classOnly and
            // materialCost in its initializer.
            return d.Select(node => new PortTreeNode(node.id, 1000f + (node.x - 1000f) * 1.48f, 1000f + (node.y - 1000f) * 1.48f, node.icon, node.connections)
            {
                prestigeCost = node.prestigeCost,
                classOnly = node.classOnly,
                materialCost = node.materialCost
            }).ToArray();
        }

        /// <summary>
        /// Moves bow and dagger from the end of the damage branch to the sword root, and removes
        /// them from damageBoost3 so each keeps a single parent. The coin chain is then moved down
        /// to 1330 and 1490, with coinMultiplier3 shifted left, because bow now sits at (1000,
        /// 1160).
        /// </summary>
        private static PortTreeNode[] BuildEarlyArms194()
        {
            PortTreeNode[] d = BuildJourneyTree191();
            // Array.Find returns null when no node has the id, and the next line would then throw.
            // Every id looked up here must remain in the trees that BuildJourneyTree191 returns.
            PortTreeNode sword = Array.Find(d, node => node.id == "sword");
            sword.connections = sword.connections.Concat(new[] { "bow", "dagger" }).ToArray();
            PortTreeNode damage = Array.Find(d, node => node.id == "damageBoost3");
            damage.connections = damage.connections.Where(id => id != "bow" && id != "dagger").ToArray();
            PortTreeNode bow = Array.Find(d, node => node.id == "bow"); bow.x = 1000f; bow.y = 1160f;
            PortTreeNode dagger = Array.Find(d, node => node.id == "dagger"); dagger.x = 850f; dagger.y = 540f;
            PortTreeNode c1 = Array.Find(d, node => node.id == "coinMultiplier"); c1.x = 1000f; c1.y = 1330f;
            PortTreeNode c2 = Array.Find(d, node => node.id == "coinMultiplier2"); c2.x = 1000f; c2.y = 1490f;
            PortTreeNode c3 = Array.Find(d, node => node.id == "coinMultiplier3"); c3.x = 825f; c3.y = 1510f;
            return d;
        }

        /// <summary>
        /// Moves zombieSpawn1 from the far end of the explosion branch to the sword root. It
        /// removes the old link from explosion3 and places both spawn nodes near the sword.
        /// zombieSpawn2 stays reachable through zombieSpawn1's own connection.
        /// </summary>
        private static PortTreeNode[] BuildJourneyTree191()
        {
            // The main tree is rebuilt here rather than reusing MainTree, so the edits below only
            // change this copy.
            PortTreeNode[] d = BuildMainTree();
            PortTreeNode sword = Array.Find(d, node => node.id == "sword");
            sword.connections = sword.connections.Concat(new[] { "zombieSpawn1" }).ToArray();
            PortTreeNode explosion3 = Array.Find(d, node => node.id == "explosion3");
            explosion3.connections = explosion3.connections.Where(id => id != "zombieSpawn1").ToArray();
            PortTreeNode spawn1 = Array.Find(d, node => node.id == "zombieSpawn1"); spawn1.x = 850f; spawn1.y = 1150f;
            PortTreeNode spawn2 = Array.Find(d, node => node.id == "zombieSpawn2"); spawn2.x = 690f; spawn2.y = 1140f;
            return d;
        }

        /// <summary>
        /// Sword at (1000, 1000) is the root, and its seven connections start every branch. Node
        /// ids match definition ids, such as critChance and coinMultiplier without a suffix. Leaves
        /// use Array.Empty. The celestial node carries prestigeCost 5, matching its weapon's
        /// unlockPrestige.
        /// </summary>
        private static PortTreeNode[] BuildMainTree()
        {
            return new[] { new PortTreeNode("sword", 1000, 1000, "⚔️", new[] { "attackSpeed", "damageBoost1", "projectileSpeed", "chainDamage1", "critDamage1", "shinyChance1", "coinMultiplier" }), new PortTreeNode("attackSpeed", 1000, 850, "⚡", new[] { "maxHealth1" }), new PortTreeNode("maxHealth1", 1000, 700, "❤️", new[] { "maxHealth2" }), new PortTreeNode("maxHealth2", 1000, 550, "❤️", new[] { "maxHealth3" }), new PortTreeNode("maxHealth3", 1000, 400, "❤️", new[] { "hammer" }), new PortTreeNode("hammer", 1000, 250, "🔨", Array.Empty<string>()), new PortTreeNode("damageBoost1", 1150, 850, "⚔️", new[] { "damageBoost2" }), new PortTreeNode("damageBoost2", 1300, 700, "⚔️", new[] { "damageBoost3" }), new PortTreeNode("damageBoost3", 1450, 550, "⚔️", new[] { "bow", "dagger" }), new PortTreeNode("bow", 1550, 450, "🏹", Array.Empty<string>()), new PortTreeNode("dagger", 1350, 450, "🗡️", Array.Empty<string>()), new PortTreeNode("projectileSpeed", 1200, 1000, "🚀", new[] { "pierceChance1" }), new PortTreeNode("pierceChance1", 1400, 1000, "🎯", new[] { "pierceChance2" }), new PortTreeNode("pierceChance2", 1600, 1000, "🎯", new[] { "pierceChance3" }), new PortTreeNode("pierceChance3", 1800, 1000, "🎯", new[] { "flameTower", "crossbow", "soldierShiny1", "soldierSpawn1" }), new PortTreeNode("flameTower", 1900, 900, "🔥", new[] { "flameTowerDamage", "flameTowerRange", "flameTowerCooldown" }), new PortTreeNode("crossbow", 1900, 1100, "🎯", Array.Empty<string>()), new PortTreeNode("xpBoost1", 650, 850, "⭐", new[] { "xpBoost2" }), new PortTreeNode("xpBoost2", 500, 700, "⭐", new[] { "xpBoost3" }), new PortTreeNode("xpBoost3", 350, 550, "⭐", Array.Empty<string>()), new PortTreeNode("critChance", 700, 1300, "🎯", new[] { "critChance2" }), new PortTreeNode("critChance2", 550, 1450, "🎯", new[] { "critChance3" }), new PortTreeNode("critChance3", 400, 1600, "🎯", new[] { "staff", "spear" }), new PortTreeNode("staff", 250, 1750, "🪄", Array.Empty<string>()), new PortTreeNode("spear", 550, 1750, "🔱", Array.Empty<string>()), new PortTreeNode("critDamage1", 1200, 1150, "💥", new[] { "critDamage2", "movementClicks1" }), new PortTreeNode("critDamage2", 1350, 1300, "💥", new[] { "critDamage3" }), new PortTreeNode("critDamage3", 1500, 1450, "💥", new[] { "gasTower" }), new PortTreeNode("gasTower", 1650, 1600, "☁️", new[] { "gasTowerDamage", "gasTowerRange", "gasTowerCooldown" }), new PortTreeNode("coinMultiplier", 1000, 1200, "💰", new[] { "coinMultiplier2" }), new PortTreeNode("coinMultiplier2", 1000, 1350, "💰", new[] { "coinMultiplier3" }), new PortTreeNode("coinMultiplier3", 1000, 1500, "💰", new[] { "midasTower", "tankShiny1", "tankSpawn1" }), new PortTreeNode("midasTower", 1000, 1650, "👑", new[] { "midasTowerRange", "midasTowerCooldown", "midasTowerGold" }), new PortTreeNode("movementClicks1", 1350, 1200, "🏃", new[] { "movementClicks2" }), new PortTreeNode("movementClicks2", 1500, 1300, "🏃", new[] { "movementClicks3" }), new PortTreeNode("movementClicks3", 1650, 1400, "🏃", new[] { "shuriken" }), new PortTreeNode("shuriken", 1800, 1500, "🔫", Array.Empty<string>()), new PortTreeNode("shinyChance1", 850, 850, "✨", new[] { "shinyChance2" }), new PortTreeNode("shinyChance2", 700, 700, "✨", new[] { "shinyChance3" }), new PortTreeNode("shinyChance3", 550, 550, "✨", new[] { "wand", "explosion1" }), new PortTreeNode("wand", 400, 400, "✨", Array.Empty<string>()), new PortTreeNode("explosion1", 550, 400, "💣", new[] { "explosion2" }), new PortTreeNode("explosion2", 450, 300, "💣", new[] { "explosion3" }), new PortTreeNode("explosion3", 350, 200, "💣", new[] { "zombieShiny1", "zombieSpawn1" }), new PortTreeNode("zombieShiny1", 150, 150, "✨", new[] { "zombieShiny2" }), new PortTreeNode("zombieShiny2", 50, 100, "✨", Array.Empty<string>()), new PortTreeNode("zombieSpawn1", 150, 50, "🧟", new[] { "zombieSpawn2" }), new PortTreeNode("zombieSpawn2", 50, 0, "🧟", Array.Empty<string>()), new PortTreeNode("soldierShiny1", 2100, 1000, "✨", new[] { "soldierShiny2" }), new PortTreeNode("soldierShiny2", 2250, 1000, "✨", Array.Empty<string>()), new PortTreeNode("soldierSpawn1", 2100, 900, "🪖", new[] { "soldierSpawn2" }), new PortTreeNode("soldierSpawn2", 2250, 900, "🪖", Array.Empty<string>()), new PortTreeNode("tankShiny1", 750, 1700, "✨", new[] { "tankShiny2" }), new PortTreeNode("tankShiny2", 600, 1900, "✨", Array.Empty<string>()), new PortTreeNode("tankSpawn1", 1250, 1700, "🚜", new[] { "tankSpawn2" }), new PortTreeNode("tankSpawn2", 1400, 1900, "🚜", Array.Empty<string>()), new PortTreeNode("chaserShiny1", 250, 1100, "✨", new[] { "chaserShiny2" }), new PortTreeNode("chaserShiny2", 100, 1200, "✨", Array.Empty<string>()), new PortTreeNode("chaserSpawn1", 300, 1200, "👹", new[] { "chaserSpawn2" }), new PortTreeNode("chaserSpawn2", 200, 1350, "👹", Array.Empty<string>()), new PortTreeNode("chainDamage1", 800, 1000, "⚡", new[] { "chainDamage2", "xpBoost1" }), new PortTreeNode("chainDamage2", 600, 1000, "⚡", new[] { "chainDamage3", "offlineStorage1" }), new PortTreeNode("chainDamage3", 400, 1000, "⚡", new[] { "chaserShiny1", "chaserSpawn1", "offlineEfficiency1" }), new PortTreeNode("offlineStorage1", 500, 1150, "📦", new[] { "offlineStorage2", "critChance" }), new PortTreeNode("offlineStorage2", 400, 1300, "📦", new[] { "offlineStorage3" }), new PortTreeNode("offlineStorage3", 300, 1500, "📦", Array.Empty<string>()), new PortTreeNode("offlineEfficiency1", 200, 950, "⚙️", new[] { "offlineEfficiency2" }), new PortTreeNode("offlineEfficiency2", 0, 900, "⚙️", new[] { "offlineEfficiency3" }), new PortTreeNode("offlineEfficiency3", -200, 850, "⚙️", Array.Empty<string>()), new PortTreeNode("celestial", 850, 700, "🌟", Array.Empty<string>()) { prestigeCost = 5 }, new PortTreeNode("flameTowerDamage", 1800, 800, "⚔️", Array.Empty<string>()), new PortTreeNode("flameTowerRange", 2000, 800, "🎯", Array.Empty<string>()), new PortTreeNode("flameTowerCooldown", 1900, 750, "⚡", Array.Empty<string>()), new PortTreeNode("gasTowerDamage", 1550, 1700, "☠️", Array.Empty<string>()), new PortTreeNode("gasTowerRange", 1750, 1700, "🎯", Array.Empty<string>()), new PortTreeNode("gasTowerCooldown", 1650, 1750, "⚡", Array.Empty<string>()), new PortTreeNode("midasTowerRange", 900, 1750, "🎯", Array.Empty<string>()), new PortTreeNode("midasTowerCooldown", 1000, 1800, "⚡", Array.Empty<string>()), new PortTreeNode("midasTowerGold", 1100, 1750, "💰", Array.Empty<string>()) };
        }

        /// <summary>
        /// Each class has a gate node leading to its skills, and every node is tagged with
        /// classOnly. The coordinates use the same space as the main tree, so these positions
        /// overlap the main tree's area.
        /// </summary>
        private static PortTreeNode[] BuildClassTrees()
        {
            return new[] { new PortTreeNode("warriorGate", 400, 1000, "⚔️", new[] { "cleaveMastery", "heavySwing", "ironSkin" }) { classOnly = "warrior" }, new PortTreeNode("cleaveMastery", 300, 850, "🌀", new[] { "advancedCleave" }) { classOnly = "warrior" }, new PortTreeNode("advancedCleave", 250, 700, "🌀", new[] { "warriorwhirlwind" }) { classOnly = "warrior" }, new PortTreeNode("warriorwhirlwind", 200, 550, "🪓", Array.Empty<string>()) { classOnly = "warrior" }, new PortTreeNode("heavySwing", 500, 850, "💪", new[] { "crushingBlows" }) { classOnly = "warrior" }, new PortTreeNode("crushingBlows", 550, 700, "💥", Array.Empty<string>()) { classOnly = "warrior" }, new PortTreeNode("ironSkin", 400, 1150, "🛡️", new[] { "battleHardened" }) { classOnly = "warrior" }, new PortTreeNode("battleHardened", 350, 1300, "⚡", new[] { "lastStand" }) { classOnly = "warrior" }, new PortTreeNode("lastStand", 400, 1450, "🔥", Array.Empty<string>()) { classOnly = "warrior" }, new PortTreeNode("mageGate", 1600, 1000, "🔮", new[] { "manaFlow", "arcanePower", "fireMagic", "iceMagic", "lightningMagic" }) { classOnly = "mage" }, new PortTreeNode("manaFlow", 1500, 850, "💫", new[] { "spellEcho" }) { classOnly = "mage" }, new PortTreeNode("spellEcho", 1450, 700, "📖", Array.Empty<string>()) { classOnly = "mage" }, new PortTreeNode("arcanePower", 1700, 850, "✨", new[] { "meteorStorm" }) { classOnly = "mage" }, new PortTreeNode("meteorStorm", 1750, 700, "☄️", Array.Empty<string>()) { classOnly = "mage" }, new PortTreeNode("fireMagic", 1450, 1150, "🔥", Array.Empty<string>()) { classOnly = "mage" }, new PortTreeNode("iceMagic", 1600, 1150, "❄️", Array.Empty<string>()) { classOnly = "mage" }, new PortTreeNode("lightningMagic", 1750, 1150, "⚡", Array.Empty<string>()) { classOnly = "mage" }, new PortTreeNode("rangerGate", 1450, 550, "🏹", new[] { "rapidFire", "eagleEye", "poisonArrows" }) { classOnly = "ranger" }, new PortTreeNode("rapidFire", 1350, 400, "⚡", new[] { "perfectShot" }) { classOnly = "ranger" }, new PortTreeNode("perfectShot", 1300, 250, "🎯", Array.Empty<string>()) { classOnly = "ranger" }, new PortTreeNode("eagleEye", 1550, 400, "👁️", new[] { "deadlyPrecision" }) { classOnly = "ranger" }, new PortTreeNode("deadlyPrecision", 1600, 250, "💀", Array.Empty<string>()) { classOnly = "ranger" }, new PortTreeNode("poisonArrows", 1450, 700, "☠️", new[] { "bleedingShot" }) { classOnly = "ranger" }, new PortTreeNode("bleedingShot", 1400, 850, "🩸", new[] { "exposeWeakness" }) { classOnly = "ranger" }, new PortTreeNode("exposeWeakness", 1450, 1000, "🎯", Array.Empty<string>()) { classOnly = "ranger" } };
        }
    }
}
