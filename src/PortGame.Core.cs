/*
 * Runs player skills with per-skill cooldowns, tracks and pays out achievements, and manages a
 * focus hunt: a combat mode limited to chosen weapons and one ally, with damage scaled down to
 * match. A focus hunt starts in StartFocusCombat112, which validates the selection, records a
 * snapshot context and starts combat. While a buff choice is pending the hunt can be cancelled;
 * PrepareFocusBegin112 then marks it running. The Validate and Binding checks compare live state
 * with the snapshot and set a quarantine flag on any mismatch, which blocks focus combat and
 * zeroes tool damage until ClearFocusHunt112 runs. The file also drives a one-time ground-loot
 * fossil pickup and a guardian's telegraphed danger zones, both timed against the combat clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlbeTec {
public sealed partial class PortGame : MonoBehaviour {
    /// <summary>
    /// Passes at once when no focus session or quarantine exists. Otherwise it needs a valid,
    /// running context in combat. ValidateFocusUpdate112 may quarantine as a side effect, so
    /// calling this can change later results.
    /// </summary>
    bool ValidateFocusCombat112() => !FocusOccupied112 || ValidateFocusUpdate112() && focusContext112 != null && focusContext112.running && State.inCombat;

    /// <summary>
    /// Order of gates: focus validity, combat, ownership, then cooldown. The three ultimates are
    /// checked by Level, the rest by category "skill" and LevelUnlockedSkill. Targeted skills only
    /// enter aiming mode here; their cooldown is set later by ExecuteTargetSkill. Returns true
    /// whenever a cast or aiming mode began.
    /// </summary>
    public bool UseSkill(string id) {
        if (!ValidateFocusCombat112()) {
            return false;
        }
        if (!State.inCombat) {
            return false;
        }
        PortDef d = PortCatalog.Find(id);
        bool ultimate = id is "warriorwhirlwind" or "meteorStorm" or "perfectShot";
        if (d == null || (ultimate ? Level(id) == 0 : d.category != "skill" || LevelUnlockedSkill(id) == 0)) {
            return false;
        }
        bool capsuleTestProgress = chronicleMode != "standard";
        float now = Time.realtimeSinceStartup;
        // A cooldown is stored as an absolute realtimeSinceStartup deadline, so it keeps running
        // while Time.timeScale is changed. An id with no entry is ready.
        if (skillCooldowns.TryGetValue(id, out float until) && now < until) {
            return false;
        }
        if (ultimate) {
            RecordHuntSkill124(id);
            RecordExpeditionSkillCast();
            ExecuteUltimate(id);
            // The cooldown is written after the cast, and only if combat is still on or both
            // chronicle mode and expedition are "standard". Ultimates use a fixed 45 s base, e.g.
            // with multipliers 1 and 0.8 the deadline is now + 36 s.
            if (State.inCombat || !capsuleTestProgress && State.activeExpedition == "standard") {
                skillCooldowns[id] = now + 45f * ActiveExpedition.skillCooldown * ChronicleCooldown;
            }
            return true;
        }
        // No cooldown or statistics here. They are recorded only when ExecuteTargetSkill finds a
        // valid target.
        if (id is "focusShot" or "meteor" or "deathMark") {
            State.activeSkill = id;
            inSkillTarget = true;
            return true;
        }
        RecordHuntSkill124(id);
        RecordExpeditionSkillCast();
        ExecuteInstantSkill(id);
        if (State.inCombat || !capsuleTestProgress && State.activeExpedition == "standard") {
            skillCooldowns[id] = now + d.cooldown * ActiveExpedition.skillCooldown * ChronicleCooldown;
        }
        return true;
    }

    /// <summary>
    /// Returns seconds left, clamped at 0. An id that was never cast also gives 0.
    /// </summary>
    public float SkillCooldownRemaining(string id) => skillCooldowns.TryGetValue(id, out float until) ? Mathf.Max(0f, until - Time.realtimeSinceStartup) : 0f;

    /// <summary>
    /// Level is raised to at least 1, so scaling works even at level 0. Examples at level 4: freeze
    /// lasts 3.8 s and bosses get a 0.28 slow (non-bosses 0); heal restores floor(60 % of max
    /// health), capped at max; echoGuard gives 8 s and 2 + 4/3 = 3 charges (integer division).
    /// </summary>
    void ExecuteInstantSkill(string id) {
        int level = Math.Max(1, Level(id));
        switch (id) {
            case "freezeSkill":
                foreach (var e in State.enemies) {
                    e.freezeTimer = 3 + level * 0.2f;
                    e.frozenSlow = e.isBoss ? 0.4f - level * 0.03f : 0;
                }
                break;
            case "healSkill":
                State.currentHealth = Mathf.Min(State.maxHealth, State.currentHealth + Mathf.Floor(State.maxHealth * (0.4f + level * 0.05f)));
                break;
            case "shockwave":
                AreaDamage(State.player.x, State.player.y, 200 + level * 15, CombatToolDamage112 * (2 + level * .3f));
                break;
            case "voidBlast":
                // Loops over a copy, so changes to State.enemies while damage is dealt do not
                // break the enumeration. Bosses take an extra factor, e.g. ×1.8 at level 3.
                foreach (var e in new List<PortEnemy>(State.enemies)) DamageEnemy(e, CombatToolDamage112 * (1.2f + level * .15f) * (e.isBoss ? 1.5f + level * .1f : 1), e.x, e.y, true);
                break;
            case "chainLightning": {
                var list = new List<PortEnemy>(State.enemies);
                // Sorts a copy by squared distance to the player (no square root needed for
                // ordering). The loop then hits the nearest min(5 + level, count) enemies, e.g. 8
                // at level 3.
                list.Sort((a, b) => ((a.x - State.player.x) * (a.x - State.player.x) + (a.y - State.player.y) * (a.y - State.player.y)).CompareTo((b.x - State.player.x) * (b.x - State.player.x) + (b.y - State.player.y) * (b.y - State.player.y)));
                for (int i = 0; i < Math.Min(5 + level, list.Count); i++) DamageEnemy(list[i], CombatToolDamage112 * (1 + level * .05f), list[i].x, list[i].y, true);
                break;
            }
            case "invincible":
                State.invincibleTimer = 3 + level * .3f;
                break;
            case "echoGuard":
                State.echoGuardTimer = 6 + level * .5f;
                State.echoGuardCharges = 2 + level / 3;
                break;
        }
        RaiseCombatEvent("Skill");
    }

    /// <summary>
    /// Meteor needs no enemy: it queues a delayed explosion at the clicked point. Other targeted
    /// skills hit the first enemy, in list order, whose radius contains the point, then return.
    /// Statistics and cooldown are recorded only on that success path. A click on empty ground
    /// cancels with a notice and no cooldown.
    /// </summary>
    bool ExecuteTargetSkill(string id, float x, float y) {
        bool capsuleTestProgress = chronicleMode != "standard";
        var d = PortCatalog.Find(id);
        if (d == null) return false;
        int level = Math.Max(1, Level(id));
        if (id == "meteor") {
            RecordHuntSkill124(id);
            RecordExpeditionSkillCast();
            // The pending meteor carries its damage and radius at queue time, e.g. level 2 gives
            // radius 170 and 6× combat tool damage.
            State.explosions.Add(new PortEffect { kind = "meteorPending", x = x, y = y, radius = 150 + level * 10, damage = CombatToolDamage112 * (5 + level * .5f), life = 1.5f, duration = 1.5f, timer = 2 + level * .2f });
            if (State.inCombat || !capsuleTestProgress && State.activeExpedition == "standard") {
                skillCooldowns[id] = Time.realtimeSinceStartup + d.cooldown * ActiveExpedition.skillCooldown * ChronicleCooldown;
            }
            return true;
        }
        foreach (var e in new List<PortEnemy>(State.enemies)) {
            float dx = e.x - x, dy = e.y - y;
            if (dx * dx + dy * dy > e.radius * e.radius) continue;
            RecordHuntSkill124(id);
            RecordExpeditionSkillCast();
            if (id == "focusShot") {
                float damage = CombatToolDamage112 * (1.1f + level * .15f);
                // Crit chance grows by 5 percentage points per level on top of the player's base
                // chance.
                if (random.NextDouble() < State.critChance + level * .05f) damage *= State.critMultiplier;
                DamageEnemy(e, damage, x, y, true);
            }
            // Execution is used below a health fraction of 0.3 + 0.02·level, e.g. under 40 % at
            // level 5. Above that it deals 5 + 0.5·level times combat tool damage.
            if (id == "deathMark") DamageEnemy(e, e.health / e.maxHealth < .3f + level * .02f ? ExecutionDamage(e) : CombatToolDamage112 * (5 + level * .5f), x, y, true);
            if (State.inCombat || !capsuleTestProgress && State.activeExpedition == "standard") {
                skillCooldowns[id] = Time.realtimeSinceStartup + d.cooldown * ActiveExpedition.skillCooldown * ChronicleCooldown;
            }
            return true;
        }
        Notify("❌ Skill cancelled - No valid target!");
        return false;
    }

    /// <summary>
    /// Ultimates only queue effects; damage comes from whatever processes those effects later.
    /// meteorStorm drops 8 meteors at random canvas points with lifetimes .75, 1.5, … 6 s, so they
    /// land one after another.
    /// </summary>
    void ExecuteUltimate(string id) {
        if (id == "warriorwhirlwind") {
            State.explosions.Add(new PortEffect { kind = "whirlwindCast", x = State.player.x, y = State.player.y, radius = 250, life = 2f, duration = 2f });
        } else if (id == "meteorStorm") {
            for (int i = 0; i < 8; i++) State.explosions.Add(new PortEffect { kind = "meteorPending", x = (float)random.NextDouble() * OriginalCanvasWidth, y = (float)random.NextDouble() * OriginalCanvasHeight, radius = 150, damage = CombatToolDamage112 * 2.5f, life = .75f + i * .75f, duration = .75f + i * .75f });
        } else if (id == "perfectShot") {
            State.explosions.Add(new PortEffect { kind = "barrageCast", x = State.player.x, y = State.player.y, radius = 120, life = 5f, duration = 5f });
        }
        RaiseCombatEvent("Skill");
    }

    /// <summary>
    /// When State becomes a different object, the set of announced achievements is emptied, so
    /// notices restart for the new state. Each achievement is announced once per state: unclaimed,
    /// progress at or above unlockLevel, and HashSet.Add true (false means already announced).
    /// </summary>
    void CheckAchievements() {
        if (!ReferenceEquals(achievementNoticeState, State)) {
            achievementNoticeState = State;
            announcedAchievements.Clear();
        }
        foreach (var def in PortCatalog.Achievements) {
            if (Level(def.id) > 0 || AchievementProgress(def.id) < def.unlockLevel || !announcedAchievements.Add(def.id)) continue;
            Notify("🏆 " + def.name + " ready to claim!");
        }
    }

    /// <summary>
    /// Progress is chosen by id prefix. An unknown prefix returns 0, so such an achievement can
    /// only be claimed if its unlockLevel is 0 or less.
    /// </summary>
    public double AchievementProgress(string id) {
        var stats = State.achievementStats;
        if (id.StartsWith("kill_")) return stats.zombieKills;
        if (id.StartsWith("boss_")) return stats.bossKills;
        if (id.StartsWith("prestige_")) return stats.prestigeCount;
        if (id.StartsWith("level_")) return State.playerLevel;
        if (id.StartsWith("stage_")) return State.maxStageUnlocked;
        if (id.StartsWith("click_")) return stats.totalClicks;
        if (id.StartsWith("weapon_")) return stats.weaponsUnlocked;
        if (id.StartsWith("ally_")) return stats.alliesRecruited;
        if (id.StartsWith("upgrade_")) return stats.upgradesPurchased;
        if (id.StartsWith("coins_")) return stats.totalCoinsEarned;
        return 0;
    }

    /// <summary>
    /// Uses the same readiness test as CheckAchievements, plus a category check. The undo record is
    /// captured before any change; CommitAchievementClaim162 decides the final result. Ids not in
    /// the switch only set the claimed mark and raise claimedCount.
    /// </summary>
    public bool ClaimAchievement(string id) {
        var def = PortCatalog.Find(id);
        if (def == null || def.category != "achievement" || Level(id) > 0 || AchievementProgress(id) < def.unlockLevel) return false;
        var undo = new AchievementClaimUndo162(State, id);
        SetLevel(State.claimedAchievements, id, 1);
        State.achievementStats.claimedCount++;
        switch (id) {
            case "kill_10": State.coins += 100; break;
            case "kill_50": State.coins += EarlyAchievementCoins202(id); State.bossTokens += 1; break;
            case "kill_250": State.coins += EarlyAchievementCoins202(id); State.crystalShards += 5; break;
            case "kill_1000": State.prestigePoints += 1; State.divineOrbs += 3; break;
            case "boss_10": State.bossTokens += 10; break;
            case "prestige_1": State.divineOrbs += 3; break;
            case "level_10": State.coins += 1000; break;
            case "stage_10": State.bossTokens += 5; break;
            case "stage_25": State.prestigePoints += 3; State.divineOrbs += 10; break;
            case "click_100": State.coins += 200; break;
            case "boss_1": State.coins += 300; State.bossTokens += 2; break;
            case "level_5": State.coins += 500; break;
            case "stage_3": State.coins += 400; State.crystalShards += 2; break;
            case "stage_5": State.coins += 600; State.darkEssence += 2; break;
            case "weapon_1": State.coins += 250; break;
            case "weapon_3": State.coins += 800; State.ancientRunes += 3; break;
            case "ally_1": State.coins += 500; State.bossTokens += 1; break;
            case "upgrade_5": State.coins += EarlyAchievementCoins202(id); break;
            case "coins_1000": State.coins += 500; break;
        }
        return CommitAchievementClaim162(undo);
    }

    /// <summary>
    /// Lower coin rewards apply when ground loot is in use. Any id not listed gives 0 coins.
    /// </summary>
    internal int EarlyAchievementCoins202(string id) => id switch {
        "kill_50" => UsesGroundLoot ? 150 : 500,
        "kill_250" => UsesGroundLoot ? 500 : 2000,
        "upgrade_5" => UsesGroundLoot ? 100 : 300,
        _ => 0
    };
    public bool FocusUnlocked112 => Access(PortJourneyFeature.FocusHunt112).Available;

    /// <summary>
    /// Returns the first blocking reason in check order, or the configuration check's result; an
    /// empty string means a focus hunt may start. Callers test for IsNullOrEmpty, not for specific
    /// text.
    /// </summary>
    public string FocusStartProblem112 {
        get {
            if (FocusOccupied112) return "Die Fokusjagd ist bereits vorbereitet oder läuft. Beende sie zuerst oder lade die Reise neu.";
            if (!FocusUnlocked112) return "Gewinne Etappe 5 und sichere den Sieg in deiner Reisechronik.";
            if (LegacyJourney.HasPendingVictory) return "Sichere zuerst den ausstehenden Chroniksieg.";
            if (State.screen == "welcome" || State.inCombat || State.pendingCombatChoice || State.autoCombat.active) return "Bereite den Aufbau im ruhenden Lager vor.";
            // Stage must lie in 1..25 and not exceed the highest unlocked stage.
            if (State.currentStageLevel < 1 || State.currentStageLevel > 25 || State.currentStageLevel > State.maxStageUnlocked) return "Wähle eine bereits zugängliche Etappe.";
            if (!CanStartJourneyLoadout) return "Die gewählte Jagd ist noch nicht zugänglich.";
            return FocusConfigurationProblem112();
        }
    }

    /// <summary>
    /// Applies both the global start conditions and the selection rules. Selection outputs are
    /// thrown away here.
    /// </summary>
    public bool CanStartFocus112(string[] ids, string ally) {
        if (!string.IsNullOrEmpty(FocusStartProblem112)) {
            return false;
        }

        return ValidateFocusSelection112(ids, ally, out _, out _, out _, out _, out _);
    }

    /// <summary>
    /// Preview damage = toolDamage × chosen/all, e.g. 100 × 60/200 = 30. A non-finite or zero
    /// result is reported as unavailable, not returned.
    /// </summary>
    public bool TryPreviewFocusDamage112(string[] ids, string ally, out float damage, out string problem) {
        damage = 0f;
        if (!ValidateFocusSelection112(ids, ally, out _, out _, out float allBase, out float chosenBase, out problem)) {
            return false;
        }

        damage = State.toolDamage * (chosenBase / allBase);
        if (!FocusFinitePositive112(damage)) {
            damage = 0f;
            problem = "Die Schadensbasis dieses Aufbaus ist nicht verfügbar.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Re-checks start conditions and selection, then stores a snapshot context before
    /// StartCombatCore112 runs. The snapshot holds levels of every weapon, class weapon, ally and
    /// tower, which lets FocusBinding112 detect any later equipment change. It also keeps the prior
    /// choice state so CancelPendingFocus112 can restore it.
    /// </summary>
    public bool StartFocusCombat112(string[] ids, string ally) {
        if (!string.IsNullOrEmpty(FocusStartProblem112)) {
            return false;
        }
        if (!ValidateFocusSelection112(ids, ally, out var selected, out var classWeapon, out var all, out var chosen, out _)) {
            return false;
        }

        var presentation = PortCatalog.Weapons.Concat(PortCatalog.ClassWeapons)
            .Concat(PortCatalog.Allies).Concat(PortCatalog.Towers).Select(d => d.id).ToArray();
        focusContext112 = new FocusContext112 {
            state = State, legacy = LegacyJourney, path = ProfileSavePath, journey = IsJourney,
            stage = State.currentStageLevel, className = State.currentClass, classWeapon = classWeapon,
            ally = string.IsNullOrEmpty(ally) ? "" : ally, weapons = selected, equipmentIds = presentation,
            equipmentLevels = presentation.Select(Level).ToArray(), allBase = all, chosenBase = chosen,
            ratio = chosen / all, runId = Guid.NewGuid().ToString("N"),
            previousChoices = State.buffChoiceIds, previousPending = State.pendingCombatChoice, previousBuff = State.activeCombatBuff
        };
        // If combat does not start, the context is cleared. If starting throws, the session is
        // quarantined before rethrowing, so FocusOccupied112 stays true and no second hunt can
        // start over the half-built one.
        try {
            bool started = StartCombatCore112();
            if (!started) ClearFocusHunt112();
            return started;
        } catch {
            focusQuarantined112 = true;
            throw;
        }
    }

    /// <summary>True only for the completely untouched generated choice.</summary>
    public bool PendingFocus112 => focusContext112 != null && !focusContext112.running &&
        FocusBinding112() && State.pendingCombatChoice && State.buffChoiceIds == focusContext112.generatedChoices;

    /// <summary>
    /// Only works for a context that exists and is not running. buffChoiceIds is compared by
    /// reference against the choices generated for this hunt, so any replaced choice list counts as
    /// a newer session.
    /// </summary>
    public bool CancelPendingFocus112() {
        var context = focusContext112;
        if (context is not { running: false }) {
            return false;
        }
        if (!ReferenceEquals(State, context.state) || ProfileSavePath != context.path || IsJourney != context.journey ||
            !State.pendingCombatChoice || State.buffChoiceIds != context.generatedChoices) {
            // Never restore one session over a newer one or overwrite its mementos.
            focusQuarantined112 = true;
            focusContext112 = null;
            return false;
        }
        // Restores the choice state captured at start, then clears the context and quarantine.
        State.pendingCombatChoice = context.previousPending;
        State.buffChoiceIds = context.previousChoices;
        State.activeCombatBuff = context.previousBuff;
        ClearFocusHunt112();
        return true;
    }

    /// <summary>
    /// A hunt counts as active only while running, still bound to the same session and in combat. A
    /// failed binding check also quarantines.
    /// </summary>
    public bool FocusHuntActive112 => focusContext112 != null && focusContext112.running &&
        FocusBinding112() && State.inCombat;
    /// <summary>
    /// Returns a read-only view of a cloned array, so callers cannot change the context's weapon
    /// list.
    /// </summary>
    public IReadOnlyList<string> RunningWeaponIds112 => FocusHuntActive112
        ? Array.AsReadOnly((string[])focusContext112.weapons.Clone())
        : Array.Empty<string>();
    public string RunningAllyId112 => FocusHuntActive112 ? focusContext112.ally : "";
    public string RunningClassWeaponId112 => FocusHuntActive112 ? focusContext112.classWeapon : "";
    public string FocusRunId112 => FocusHuntActive112 ? focusContext112.runId : "";
    /// <summary>
    /// Without a focus session, full tool damage. In an invalid or quarantined session, 0, so
    /// skills deal nothing. While the choice is still pending, full damage. While running, damage
    /// scaled by ratio; a non-finite or non-positive result quarantines and yields 0.
    /// </summary>
    public float CombatToolDamage112 {
        get {
            if (!FocusOccupied112) return State.toolDamage;
            if (!ValidateFocusUpdate112()) return 0f;
            if (!focusContext112.running) return State.toolDamage;
            float value = State.toolDamage * focusContext112.ratio;
            if (!FocusFinitePositive112(value)) { focusQuarantined112 = true; return 0f; }
            return value;
        }
    }
    /// <summary>
    /// Quarantine alone keeps the session occupied, even after the context is set to null.
    /// </summary>
    bool FocusOccupied112 => focusContext112 != null || focusQuarantined112;

    /// <summary>
    /// Focus hunts require the jungle biome, standard expedition and chronicle mode, and both
    /// encounter options off. Returns "" when all hold; a null LegacyJourney also fails.
    /// </summary>
    string FocusConfigurationProblem112() {
        if (State.selectedBiome != "jungle") return "Wähle für die Fokusjagd den Urwald.";
        if (State.selectedExpedition != "standard") return "Wähle den normalen Jagdstil.";
        if (LegacyJourney == null || LegacyJourney.SelectedMode != "standard") return "Wähle in der Chronik die klassische Jagd.";
        if (State.selectedEncounterEvent != EncounterOff) return "Schalte das Revierereignis aus.";
        if (LegacyJourney.SelectedFieldTrial != EncounterOff) return "Schalte die Feldprüfung aus.";
        return "";
    }

    /// <summary>
    /// Accepts up to three distinct owned normal weapons plus an optional owned ally. The owned
    /// class weapon is always counted as chosen. all sums the basis of every combat weapon at its
    /// level; both totals are raised to at least 20. Example: chosen 5 and all 15 both become 20,
    /// giving ratio 1; chosen 40 and all 160 give 0.25.
    /// </summary>
    bool ValidateFocusSelection112(string[] ids, string ally, out string[] copied, out string classWeapon,
        out float all, out float chosen, out string problem) {
        copied = null; classWeapon = ""; all = chosen = 0f; problem = "";
        if (State == null || ids == null || ids.Length > 3) {
            problem = "Wähle höchstens drei besessene normale Waffen."; return false;
        }
        // An empty class is allowed and gives no class weapon. A non-empty class outside the three
        // known ones fails below.
        classWeapon = State.currentClass switch { "warrior" => "battleAxe", "mage" => "arcaneStaff",
            "ranger" => "hunterBow", _ => "" };
        if (!string.IsNullOrEmpty(State.currentClass) && classWeapon.Length == 0) {
            problem = "Schließe zuerst die Klassenwahl ab."; return false;
        }
        // A class weapon the player does not own is dropped rather than failing the selection.
        if (classWeapon.Length > 0 && Level(classWeapon) <= 0) classWeapon = "";
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in ids) {
            var d = PortCatalog.Weapons.FirstOrDefault(w => w.id == id);
            // Rejects ids not in PortCatalog.Weapons, unowned weapons and duplicate slots.
            if (d == null || Level(id) <= 0 || !wanted.Add(id)) {
                problem = "Jeder Waffenslot braucht eine andere besessene normale Waffe."; return false;
            }
            chosen += WeaponBasis201(d, Level(id));
        }
        if (wanted.Count == 0 && classWeapon.Length == 0) {
            problem = "Mindestens eine besessene Waffe muss aktiv sein."; return false;
        }
        if (!string.IsNullOrEmpty(ally) && !PortCatalog.Allies.Any(d => d.id == ally && Level(ally) > 0)) {
            problem = "Wähle einen besessenen Begleiter oder keinen."; return false;
        }
        foreach (var d in AllCombatWeapons()) {
            int level = Level(d.id);
            if (level < 0) { problem = "Die Waffenbasis ist nicht verfügbar."; return false; }
            all += WeaponBasis201(d, level);
            if (d.id == classWeapon) chosen += WeaponBasis201(d, level);
        }
        all = Mathf.Max(20, all); chosen = Mathf.Max(20, chosen);
        // Besides finiteness, chosen may not exceed all, which keeps the damage ratio at most 1.
        if (!FocusFinitePositive112(all) || !FocusFinitePositive112(chosen) ||
            !FocusFinitePositive112(State.toolDamage) || chosen > all) {
            problem = "Die Schadensbasis dieses Aufbaus ist nicht verfügbar."; return false;
        }
        // The copy is in catalog order, not the order the ids were given.
        copied = PortCatalog.Weapons.Where(d => wanted.Contains(d.id)).Select(d => d.id).ToArray();
        return true;
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and both infinities.
    /// </summary>
    static bool FocusFinitePositive112(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// With no context and no quarantine this passes. Otherwise every captured field must still
    /// match, journey access and stage-5 completion must still hold, and each equipment level must
    /// equal its snapshot. Any mismatch sets quarantine, which stays until ClearFocusHunt112.
    /// </summary>
    bool FocusBinding112() {
        if (focusQuarantined112) return false;
        var context = focusContext112;
        if (context == null) return true;
        bool valid = ReferenceEquals(State, context.state) && ReferenceEquals(LegacyJourney, context.legacy) &&
            ProfileSavePath == context.path && IsJourney == context.journey &&
            State.currentStageLevel == context.stage && State.currentClass == context.className &&
            IsJourney && LegacyJourney != null && LegacyJourney.SuppliesJourneyAccess(this) &&
            LegacyJourney.HasCompletedStage(5) && !LegacyJourney.HasPendingVictory &&
            !State.autoCombat.active && State.screen != "welcome" &&
            State.currentStageLevel is >= 1 and <= 25 && State.currentStageLevel <= State.maxStageUnlocked &&
            string.IsNullOrEmpty(FocusConfigurationProblem112());
        if (valid) for (int i = 0; i < context.equipmentIds.Length; i++)
            if (Level(context.equipmentIds[i]) != context.equipmentLevels[i]) { valid = false; break; }
        if (!valid) focusQuarantined112 = true;
        return valid;
    }

    /// <summary>
    /// On top of the binding check, a running hunt must be in combat with no pending buff choice;
    /// otherwise it is quarantined.
    /// </summary>
    bool ValidateFocusUpdate112() {
        if (!FocusOccupied112) return true;
        if (!FocusBinding112()) return false;
        if (focusContext112.running && (!State.inCombat || State.pendingCombatChoice)) {
            focusQuarantined112 = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Used during the pending-choice phase. The context must be unstarted and the choice list must
    /// be the same generated object. The selection must also give exactly the stored class weapon
    /// and basis totals; float equality holds because the same inputs give the same sums.
    /// </summary>
    bool ValidateFocusChoice112() {
        if (!FocusOccupied112) return true;
        if (!FocusBinding112()) return false;
        var context = focusContext112;
        if (context is null || context.running || !State.pendingCombatChoice ||
            State.buffChoiceIds != context.generatedChoices) {
            focusQuarantined112 = true;
            return false;
        }
        if (!FocusSelectionStillValid112(context)) { focusQuarantined112 = true; return false; }
        return true;
    }

    bool FocusSelectionStillValid112(FocusContext112 context) =>
        ValidateFocusSelection112(context.weapons, context.ally, out _, out string weapon, out float all,
            out float chosen, out _) && weapon == context.classWeapon && all == context.allBase &&
            chosen == context.chosenBase;

    /// <summary>
    /// Switches a pending hunt to running. It must not already be running, in combat, in
    /// auto-combat or facing a pending victory, and its selection must be unchanged. The ratio is
    /// recomputed from the stored totals just before running is set.
    /// </summary>
    bool PrepareFocusBegin112() {
        if (!FocusOccupied112) return true;
        if (!FocusBinding112()) return false;
        var context = focusContext112;
        if (context == null || context.running || State.inCombat || State.autoCombat.active ||
            LegacyJourney.HasPendingVictory || !FocusSelectionStillValid112(context)) {
            focusQuarantined112 = true;
            return false;
        }
        context.ratio = context.chosenBase / context.allBase;
        context.running = true;
        return true;
    }

    /// <summary>
    /// With no hunt, or a hunt not yet running, every weapon is allowed. A running hunt allows its
    /// chosen weapons and the class weapon.
    /// </summary>
    bool FocusAllowsWeapon112(string id) => focusContext112 == null || !focusContext112.running ||
        Array.IndexOf(focusContext112.weapons, id) >= 0 || focusContext112.classWeapon == id;

    /// <summary>
    /// A running hunt allows only its recorded ally; the empty string stands for no ally.
    /// </summary>
    bool FocusAllowsAlly112(string id) => focusContext112 == null || !focusContext112.running ||
        focusContext112.ally == id;

    /// <summary>
    /// Clears the quarantine as well as the context, and is the way out of a quarantined session.
    /// </summary>
    void ClearFocusHunt112() {
        focusContext112 = null;
        focusQuarantined112 = false;
    }

    void OnDestroy() => ClearFocusHunt112();
#region Scene injury

    /// <summary>
    /// Both events fire only for ground loot: travel orders when ground loot is active, gathering
    /// when a fossil is picked up.
    /// </summary>
    internal event Action TravelOrdered196;
    internal event Action LootGathered196;
    /// <summary>
    /// The signal lasts while ground loot is on, a material is still waiting and the combat clock
    /// is before the deadline.
    /// </summary>
    internal bool FossilSignalActive196 => GroundLootActive && fossilMaterial196 != null &&
        State.combatTimer < fossilUntil196;
    internal Vector2 FossilSignalPosition196 => fossilPosition196;
    internal float FossilSignalRemaining196 => Mathf.Max(0f, fossilUntil196 - State.combatTimer);
    internal bool FossilSignalArmed196 => FossilSignalActive196 && fossilArmed196;

    /// <summary>
    /// Also clears the offered flag, which lets OfferFossilSignal196 place a new fossil.
    /// </summary>
    void ResetFossilSignal196() {
        fossilOffered196 = fossilArmed196 = false;
        fossilMaterial196 = null;
        fossilUntil196 = 0f;
    }

    /// <summary>
    /// Places at most one fossil until the next reset, and only for an ordinary enemy that drops
    /// material on a standard non-boss stage with movement used. The spot is 154 px to the player's
    /// side away from the enemy, flipped if within 96 px of an edge: player x 100 with the enemy to
    /// the right gives -54, so x becomes 254. Vertically it sits 52 below early on, else 78 away
    /// from the enemy, clamped to [86, height − 150].
    /// </summary>
    void OfferFossilSignal196(PortEnemy enemy) {
        if (fossilOffered196 || !GroundLootActive || State.movementClicks <= 0 ||
            State.currentStageLevel < 1 || State.bossSpawned || State.activeExpedition != "standard" ||
            LegacyJourney?.ActiveMode is not (null or "standard") || FocusHuntActive112 ||
            enemy.isBoss || enemy.isElite || enemy.isShiny || string.IsNullOrEmpty(enemy.materialDrop)) {
            return;
        }
        var player = State.player;
        const float planeOffset = 154f, humanMargin = 96f;
        float left = player.x - planeOffset, right = player.x + planeOffset;
        float x = enemy.x > player.x ? left : right;
        if (x < humanMargin || x > OriginalCanvasWidth - humanMargin) x = x == left ? right : left;
        float preferred = State.currentStageLevel <= 2 ? 52f : enemy.y > player.y ? -78f : 78f;
        fossilPosition196 = new Vector2(x, Mathf.Clamp(player.y + preferred, 86f, OriginalCanvasHeight - 150f));
        fossilMaterial196 = enemy.materialDrop;
        fossilUntil196 = State.combatTimer + FossilSignalDuration196;
        fossilOffered196 = true;
    }

    /// <summary>
    /// A move order arms the fossil when its destination is within 25 px (625 = 25²) of the fossil.
    /// Later orders can disarm it again.
    /// </summary>
    void RecordTravelOrder196() {
        if (GroundLootActive) TravelOrdered196?.Invoke();
        if (!FossilSignalActive196) return;
        var destination = new Vector2(State.player.targetX, State.player.targetY);
        fossilArmed196 = (destination - fossilPosition196).sqrMagnitude <= 625f;
    }

    /// <summary>
    /// Collection needs an armed signal and the player within 25 px. Clearing the material first
    /// makes the signal inactive, so it pays out once.
    /// </summary>
    void TickFossilSignal196() {
        if (!FossilSignalArmed196) return;
        var player = new Vector2(State.player.x, State.player.y);
        if ((player - fossilPosition196).sqrMagnitude > 625f) return;
        string material = fossilMaterial196;
        fossilMaterial196 = null;
        fossilArmed196 = false;
        AddMaterial(material, 1);
        State.damageNumbers.Add(new PortEffect { kind = "loot", text = "+1 " + PortLootTree192.Name(material),
            color = "#a9f7e3", x = fossilPosition196.x, y = fossilPosition196.y, life = 1.2f, duration = 1.2f });
        LootGathered196?.Invoke();
    }

    /// <summary>
    /// The guardian stays bound while ground loot is on, it is alive and still in the enemy list,
    /// and the stage has not changed.
    /// </summary>
    bool GuardianStillBound203 => GroundLootActive && guardian203 != null && guardian203.health > 0f &&
        State.currentStageLevel == guardianStage203 && State.enemies.Contains(guardian203);

    internal IReadOnlyList<PortDangerZone> GuardianZones203 => GuardianStillBound203 ? guardianZones203 : Array.Empty<PortDangerZone>();

    internal bool HasGuardianPattern203(PortEnemy enemy) => ReferenceEquals(guardian203, enemy) && GuardianStillBound203;
    internal bool GuardianImpact203 => guardianImpact203;
    internal float GuardianCountdown203 => guardianClock203;

    /// <summary>
    /// The pattern sequence starts at total play time modulo 7. The first layout comes after 0.75
    /// s.
    /// </summary>
    void BeginGuardian203(PortEnemy guardian) {
        if (!GroundLootActive) return;
        guardian203 = guardian;
        guardianStage203 = State.currentStageLevel;
        guardianBeat203 = Mathf.FloorToInt((float)State.totalPlayTime) % 7;
        guardianClock203 = .75f;
    }

    void ClearGuardian203() {
        guardian203 = null;
        guardianZones203.Clear();
        guardianImpact203 = false;
    }

    /// <summary>
    /// Three-step cycle on one clock. With no zones, lay out zones and telegraph for 2.6 s (stages
    /// ≤ 3) or 2.15 s. With zones shown, enter impact, hit the player at most once and wait
    /// ImpactDuration203. After impact, clear the zones and rest 7 s (stages ≤ 4) or 5.8 s. The
    /// binding is lost when the guardian dies, leaves or the player's health reaches 0, and the
    /// guardian is then released.
    /// </summary>
    void TickGuardian203(float dt) {
        if (guardian203 == null) return;
        if (!GuardianStillBound203 || State.currentHealth <= 0f) { ClearGuardian203(); return; }
        guardianClock203 -= dt;
        if (guardianClock203 > 0f) return;
        if (guardianImpact203) {
            guardianZones203.Clear();
            guardianImpact203 = false;
            guardianClock203 = guardianStage203 <= 4 ? 7f : 5.8f;
            return;
        }
        var player = new Vector2(State.player.x, State.player.y);
        if (guardianZones203.Count == 0) {
            // Each layout advances the beat, so successive cycles step through patterns.
            PortGuardianPatterns203.Layout(guardianZones203, guardianStage203, guardianBeat203++,
                new Vector2(guardian203.x, guardian203.y), player,
                new Vector2(OriginalCanvasWidth, OriginalCanvasHeight));
            guardianClock203 = guardianStage203 <= 3 ? 2.6f : 2.15f;
        } else {
            guardianImpact203 = true;
            guardianClock203 = ImpactDuration203;
            var body = new Vector2(State.player.x, State.player.y);
            foreach (var zone in guardianZones203)
                if (zone.Touches(body, State.player.radius)) { HitByGuardian203(); break; }
            // Death is triggered here only if the hit took health to 0 and the player is not
            // already dead.
            if (State.currentHealth <= 0f && !State.isDead) Die();
        }
    }
#endregion
}
}
