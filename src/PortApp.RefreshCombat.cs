/*
 * Pushes the current game state into the port's Unity UI. Refresh reads game.State and updates
 * resource counters, player text, tree nodes and branches, the auto-hunt panel and the combat HUD.
 * The ally and weapon lists and the skill bar rebuild their widgets only when a signature string
 * changes. Combat builds the combat screen once and hands PortCombatView delegates, so it reads
 * live state rather than a snapshot. Combat events save the journal and show the result one frame
 * later. The opening note is offered once per instance and remembered through PlayerPrefs outside
 * smoke mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    /// <summary>
    /// The journey guide and hunt report refresh before the null check, so they still run when game
    /// or its state is missing; everything after returns early in that case.
    /// </summary>
    private void Refresh()
    {
        RefreshJourneyGuide();
        RefreshHuntReportEntry124();
        if (game == null || game.State == null) return;
        var s = game.State;
        // The order of this array must match the indices of resourceTweens, and the loop assumes
        // at least eight tween slots; null slots are skipped.
        double[] values = { s.coins, s.bossTokens, s.crystalShards, s.darkEssence, s.ancientRunes, s.soulFragments, s.divineOrbs, s.prestigePoints };
        for (int i = 0; i < 8; i++) if (resourceTweens[i] != null) resourceTweens[i].SetValue(values[i]);

        // Ground-loot mode without the legacy probe shows a translated level line plus XP; the
        // other branch uses a fixed multi-line layout padded with spaces.
        if (playerStats != null)
            playerStats.text = game.UsesGroundLoot &&
                !LegacyOpeningProbe191
                ? PortLocalization142.Translate("Level: ") + s.playerLevel + "\n" +
                    "XP  " + PortWidgets.Number(s.currentXP) + " / " + PortWidgets.Number(s.requiredXP)
                : "Name:     Brisato Vale\nLevel:      " + s.playerLevel + "\nXP:          " +
                PortWidgets.Number(s.currentXP) + " / " + PortWidgets.Number(s.requiredXP);
        // Shows claimed entries against the catalog total, e.g. 3 claimed of 40 gives "3 / 40
        // Claimed".
        if (achievementsCount != null) achievementsCount.text = s.claimedAchievements.Count + " / " + PortCatalog.Achievements.Length + " Claimed";
        RefreshOwnedPanels();
        FitCampColumns195();
        RefreshProgress194();
        // These buttons are managed only outside journey mode; in journey mode their active state
        // is left untouched.
        if (!game.IsJourney)
        {
            if (prestigeButton != null) prestigeButton.gameObject.SetActive(s.playerLevel >= 5);
            // Counting totalPrestigeEarned keeps the upgrades button visible after every point has
            // been spent.
            if (prestigeUpgradesButton != null) prestigeUpgradesButton.gameObject.SetActive(s.prestigePoints > 0 || s.totalPrestigeEarned > 0);
            if (skillsButton != null) skillsButton.gameObject.SetActive(s.playerLevel >= 5);
            if (classButton != null)
            {
                // Hidden while no class is chosen or the class is still the placeholder
                // "PENDING_CLASS_SELECTION", but the label below is set either way.
                classButton.gameObject.SetActive(!string.IsNullOrEmpty(s.currentClass) && s.currentClass != "PENDING_CLASS_SELECTION");
                classButton.GetComponentInChildren<Text>().text = PortNames.ClassName(s.currentClass) + " Skills";
            }
        }
        // Entries with a null button or an id unknown to the catalog are skipped.
        foreach (var kv in nodeButtons)
        {
            if (kv.Value == null) continue;
            var d = PortCatalog.Find(kv.Key); if (d == null) continue;
            // The IsVisible flag is consulted only on the skillTree screen; on any other screen
            // every node counts as visible.
            int lvl = Level(kv.Key); bool visible = currentScreen != "skillTree" || Flag("IsVisible", kv.Key), unlocked = Flag("IsUnlocked", kv.Key), can = Flag("CanBuy", kv.Key);
            // The parent object is toggled, so the whole node container hides with the button.
            kv.Value.transform.parent.gameObject.SetActive(visible);
            kv.Value.interactable = can;
            int maximum = game.TreeMaximum197(d);
            // Needs a child named "Level"; a node at level 2 of 5 reads "2/5".
            kv.Value.transform.Find("Level").GetComponent<Text>().text = lvl + "/" + maximum;
            // Stone-style nodes take the camp stone path; other nodes use the PortTreeMotion found
            // on a parent, including inactive ones, plus a pulse observer.
            if (kv.Value.TryGetComponent(out PortTreeStone197 stone))
                RefreshCampStone197(stone, d, lvl, maximum, unlocked, can);
            else
            {
                var motion = kv.Value.GetComponentInParent<PortTreeMotion>(true);
                motion?.SetState(lvl, maximum, unlocked, can);
                if (kv.Key == "sword")
                {
                    // The sword node shows a free-cost marker only when it can be bought and its
                    // cost is exactly zero.
                    motion?.ShowFreeCost179(can && game.Cost(kv.Key) == 0);
                    // When SpearWaiting194 holds for this key, the state text set just above is
                    // replaced with "Rank limit".
                    if (SpearWaiting194(kv.Key) && motion != null) motion.stateLabel.text = "Rank limit";
                }
                PortNodePulse.Attach(kv.Value).Observe(unlocked, lvl);
            }
        }
        // Each tuple holds the line object, the prerequisite id and the skill id; a line shows
        // only when both ends are visible.
        foreach (var c in treeConnections)
        {
            if (c.Item1 == null) continue;
            string difficulty = c.Item2, skill = c.Item3;
            c.Item1.SetActive(Flag("IsVisible", difficulty)&&Flag("IsVisible", skill));
            // The branch takes both levels, but its unlocked and buyable state comes from the
            // skill end only.
            c.Item1.GetComponent<PortTreeBranch>().SetState(Level(difficulty),Level(skill),Flag("IsUnlocked", skill),Flag("CanBuy", skill));
        }
        if (autoButton != null)
        {
            // The auto-hunt toggle appears once at least one prestige has been earned.
            autoButton.gameObject.SetActive(s.totalPrestigeEarned >= 1);
            autoButton.GetComponentInChildren<Text>().text = "Auto Hunt: " + (s.autoCombat.active ? "ON" : "OFF");
        }
        if (autoPanel != null) autoPanel.gameObject.SetActive(s.autoCombat.active);
        if (autoStats != null)
        {
            var a = s.autoCombat;
            autoStats.text = "Stage: " + a.currentStage + "          Progress: " + a.progress.ToString("0") + "%\n\n" +
                "Total Earned: " + PortWidgets.Number(a.totalCoins) + " coins\n\n" +
                "Total XP: " + PortWidgets.Number(a.totalXp) + "\n\n" +
                "Kills: " + a.zombiesKilled + "          Bosses: " + a.bossesKilled;
        }
        // Before the boss spawns, the countdown is rounded up (4.2 s reads "Boss in 5s"), while
        // the combat timer is floored.
        if (combatStats != null) combatStats.text = "Coins: " + PortWidgets.Number(s.combatCoins) + "    XP: " + PortWidgets.Number(s.combatXP) + "    Kills: " + s.zombieKills + " | " + (s.bossSpawned ? "BOSS!" : "Boss in " + Mathf.CeilToInt(s.bossSpawnTimer) + "s") + "    Hit-Basis: " + game.CombatToolDamage112.ToString("0") + "    " + Mathf.FloorToInt(s.combatTimer) + "s";
        if (healthText != null) healthText.text = Mathf.CeilToInt(s.currentHealth) + "/" + Mathf.CeilToInt(s.maxHealth) + "      Klicks: " + s.movementClicks + "/" + s.maxMovementClicks;
        // The bar is 200 px at full health and scales with the clamped ratio, e.g. 30 of 120 HP
        // gives 50 px.
        if (healthFill != null) healthFill.rectTransform.sizeDelta = new Vector2(200 * Mathf.Clamp01(s.currentHealth / s.maxHealth), 25);
        if (bossFill != null)
        {
            // The wave timer is hidden once the boss has spawned.
            bossFill.transform.parent.gameObject.SetActive(!s.bossSpawned);
            // Width is the track minus 6 px (the fill sits 3 px in on each side) times the elapsed
            // share of the countdown. The divisor is floored at 1. Example: a 184 px track with 15
            // s left of 60 gives 178 × 0.75 = 133.5 px.
            bossFill.rectTransform.sizeDelta = new Vector2((((RectTransform)bossFill.transform.parent).rect.width - 6f) *
             (1 - Mathf.Clamp01(s.bossSpawnTimer / Mathf.Max(1f, game.ActiveExpedition.bossCountdown))), 19);
        }
        if (bossTimerText != null)
            bossTimerText.text = "WÄCHTER · " + Mathf.CeilToInt(Mathf.Max(0, s.bossSpawnTimer)) + " s";
        if (combatBar != null) RefreshSkillBar();
        RefreshPressureVentHud92();
        if (game.IsJourney)
        {
            // In journey mode nextAccessRefresh81 is cleared on every Refresh before the access
            // refresh runs.
            nextAccessRefresh81 = 0;
            RefreshJourneyAccess81();
        }
        RefreshFirstReward178();
    }

    /// <summary>
    /// Strips a leading icon, or the emoji when icon is null, from the name, e.g. "🗡 Blade" with
    /// icon "🗡" gives "Blade". An empty icon string does not fall back to emoji, and a null def
    /// yields "".
    /// </summary>
    private static string DisplayName(PortDef d) { string n=d?.name??"", i=d?.icon??d?.emoji??""; return !string.IsNullOrEmpty(i)&&n.StartsWith(i,StringComparison.Ordinal)?n.Substring(i.Length).Trim():n; }
    private void RefreshOwnedPanels()
    {
        var s = game.State;
        if (alliesContent != null)
        {
            // Collapsing hides the content's grandparent (the scroll view) and shrinks the panel
            // to a 48 px header.
            alliesContent.parent.parent.gameObject.SetActive(!alliesCollapsed);
            alliesPanel.rectTransform.sizeDelta = new Vector2(280, alliesCollapsed ? 48 : 156);
            // Pins the panel 20 px above the bottom edge; with Height 720 and the panel expanded,
            // y = -720 + 20 + 156 = -544.
            alliesPanel.rectTransform.anchoredPosition = new Vector2(20, -Height + 20 + alliesPanel.rectTransform.sizeDelta.y);
            var owned = PortCatalog.Allies.Where(d => Level(d.id) > 0).ToArray();
            // The ally signature lists only ids, because ally rows show no level; a level change
            // alone does not rebuild the list.
            string signature = String.Join(",", owned.Select(d => d.id));
            // An empty content also forces a rebuild, which covers the first pass after the
            // content was created.
            if (signature != allySignature || alliesContent.childCount == 0)
            {
                allySignature = signature;
                PortWidgets.Clear(alliesContent);
                // Each row takes 58 px, with a floor of 102 px so the empty state still fits.
                alliesContent.sizeDelta = new Vector2(250, Mathf.Max(102, owned.Length * 58));
                if (owned.Length == 0) PortWidgets.Text(alliesContent, "Empty", "No allies recruited", 0, 0, 250, 35, 12, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
                for (int i = 0; i < owned.Length; i++)
                {
                    var d = owned[i];
                    // Prefers a portrait and falls back to the emoji as text when AllyPortrait
                    // returns false.
                    if (!PortWidgets.AllyPortrait(alliesContent, d.id, 0, i * 58, 36, 36))
                        PortWidgets.Text(alliesContent, "Ally icon " + d.id, d.emoji, 0, i * 58, 34, 30, 24, null, TextAnchor.MiddleCenter, false);
                    PortWidgets.Text(alliesContent, "Ally " + d.id, DisplayName(d), 42, i * 58, 200, 26, 13, null, TextAnchor.MiddleLeft, true);
                    PortWidgets.Text(alliesContent, "Damage " + d.id, d.damageMultiplier + "x damage", 42, i * 58 + 26, 200, 22, 12, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
                }
            }
        }
        if (weaponsContent != null)
        {
            weaponsContent.parent.parent.gameObject.SetActive(!weaponsCollapsed);
            weaponsPanel.rectTransform.sizeDelta = new Vector2(250, weaponsCollapsed ? 48 : 300);
            var owned = PortCatalog.Weapons.Where(d => Level(d.id) > 0).ToArray();
            // Weapon signatures include the level because the damage line below depends on it; any
            // upgrade rebuilds the list.
            string signature = String.Join(",", owned.Select(d => d.id + ":" + Level(d.id)));
            if (signature != weaponSignature || weaponsContent.childCount == 0)
            {
                weaponSignature = signature;
                PortWidgets.Clear(weaponsContent);
                weaponsContent.sizeDelta = new Vector2(220, Mathf.Max(240, owned.Length * 58));
                if (owned.Length == 0) PortWidgets.Text(weaponsContent, "Empty", "No weapons unlocked", 0, 0, 220, 35, 12, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
                for (int i = 0; i < owned.Length; i++)
                {
                    var d = owned[i];
                    PortWidgets.Text(weaponsContent, "Weapon icon " + d.id, d.icon, 0, i * 58, 34, 36, 24, null, TextAnchor.MiddleCenter, false);
                    PortWidgets.Text(weaponsContent, "Weapon " + d.id, CampUpgradeName192(d), 42, i * 58, 176, 26, 13, null, TextAnchor.MiddleLeft, true);
                    // Damage is computed by WeaponBasis201 at the weapon's current level.
                    PortWidgets.Text(weaponsContent, "Damage " + d.id, PortWidgets.Number(game.WeaponBasis201(d, Level(d.id))) + " damage", 42, i * 58 + 26, 176, 22, 12, PortWidgets.Amber, TextAnchor.MiddleLeft, false);
                }
            }
        }
    }
    /// <summary>
    /// Hiding first keeps at most one tooltip alive, and hoverId is set before the tooltip is
    /// built.
    /// </summary>
    private void ShowTooltip(string id) { HideTooltip(); hoverId = id; BuildNodeTooltip192(id); PositionNodeTooltip(); }

    private void PositionNodeTooltip()
    {
        if (tooltip == null) return;
        // Uses a null camera, which matches a screen-space overlay canvas; the local point is
        // relative to the canvas centre.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, Input.mousePosition, null, out Vector2 local);
        // Shifts the centre-based point to top-left anchoring (x + Width/2, Height/2 - y), offsets
        // it 18/16 px from the cursor and clamps it 10 px inside the canvas edges.
        tooltip.anchoredPosition = new Vector2(Mathf.Clamp(local.x + Width / 2 + 18, 10, Width - tooltip.rect.width - 10), -Mathf.Clamp(Height / 2 - local.y + 16, 10, Height - tooltip.rect.height - 10));
    }
    /// <summary>
    /// The tooltip is destroyed, not pooled, so each hover builds a new one.
    /// </summary>
    private void HideTooltip() { if (tooltip != null) { tooltip.gameObject.SetActive(false); Destroy(tooltip.gameObject); } tooltip = null; hoverId = ""; }

    private void Notify(string message)
    {
        // In ground-loot mode, messages shaped like an achievement-ready notice are dropped while
        // the achievements view is not visible.
        if (game.UsesGroundLoot &&
            !LegacyOpeningProbe191 && !AchievementsVisible199() &&
            message.StartsWith("🏆 ", StringComparison.Ordinal) &&
            message.EndsWith(" ready to claim!", StringComparison.Ordinal)) return;
        EnsureNotice(); notice.text = message; PositionNotice();
        SetNoticeActive(true); RaiseNotice();
        // The notice expires after 3 seconds of unscaled time, so pausing timeScale does not hold
        // it open.
        noticeExpiry = Time.unscaledTime + 3f;
    }

    private void Combat()
    {
        PortWidgets.Shape(screenRoot, "Original combat screen", 0, 0, Width, Height, PortWidgets.Charcoal, PortWidgets.PanelBottom);
        var viewRoot = PortWidgets.Rect(screenRoot, "Combat canvas", 0, 80, CombatViewWidth, Height - 80);
        // The view must exist and the canvas size must be set before Initialize; the size and
        // state are passed as delegates so later resizes and state changes reach the view.
        combatView = viewRoot.gameObject.AddComponent<PortCombatView>();
        SetCanvasSize(CombatCanvasSize);
        combatView.Initialize(() => game.State, () => CombatCanvasSize, CombatCanvasAction, PortWidgets.regular);
        combatView.SetupSkillObserver(game);
        combatView.LootInputAllowed = CanPointerCollect192;
        combatView.SelectedTargetId = () => desktopInput.SelectedEnemyId;

        PortWidgets.Shape(screenRoot, "Combat HUD", 0, 0, Width, 80, PortWidgets.PanelTop, PortWidgets.PanelBottom, 0, PortWidgets.TealLight, 1);
        PortWidgets.Button(screenRoot, "Exit Combat", "← Exit Combat", 20, 19, 165, 43, () => Call("ExitCombat"), PortWidgets.Rust, PortWidgets.AmberDark, 16);
        PortWidgets.Shape(screenRoot, "HP background", 210, 18, 204, 29, PortWidgets.Charcoal, PortWidgets.Charcoal, 12, PortWidgets.TealLight, 2);
        healthFill = PortWidgets.Shape(screenRoot, "HP fill", 212, 20, 200, 25, PortWidgets.Rust, PortWidgets.AmberDark, 10);
        healthText = PortWidgets.Text(screenRoot, "Health and movement", "", 426, 18, 310, 30, 16, null, TextAnchor.MiddleLeft, true);
        combatStats = PortWidgets.Text(screenRoot, "Combat stats", "", 755, 8, Width - 775, 66, 15, null, TextAnchor.MiddleLeft, true);
        PortWidgets.Shape(screenRoot, "Skill dock", Width - 212, 90, 204, Height - 102, new Color(.055f, .1f, .095f, .9f), new Color(.035f, .07f, .065f, .94f), 13, PortWidgets.TealLight, 1.5f);
        PortWidgets.Text(screenRoot, "Skill dock title", "SKILLS · 1–0 / Q", Width - 203, 97, 184, 24, 15, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        // The space reserved under the skill dock depends on which extra dock is active: 300 px
        // for the frost dock, 238 px for the vent dock, otherwise 128 px.
        float reservedBottom = FrostWindowDock126 ? 300 : PressureVentDock92 ? 238 : 128;
        // Journey mode reserves 198 px at the top instead of 58, and the dock never drops below 64
        // px.
        float dockHeight = Mathf.Max(64, Height - (game.IsJourney ? 198 : 58) - reservedBottom);
        // Content is 64 px per visible skill and at least one pixel taller than the viewport.
        combatBar = PortWidgets.ScrollVisible(screenRoot, "Combat Skill Bar", Width - 203, reservedBottom, 184, dockHeight,
            Mathf.Max(dockHeight + 1, VisibleCombatSkills().Count() * 64));
        // Must follow the assignment of combatBar, which RefreshSkillBar clears and fills.
        RefreshSkillBar();
        // In journey mode the boss track sits 180 px from the bottom instead of 42.
        var bossTrack = PortWidgets.Shape(screenRoot, "Boss spawn bar", Width - 203, Height - (game.IsJourney ? 180 : 42), 184, 25, PortWidgets.Charcoal, PortWidgets.Charcoal, 8,
            PortWidgets.Amber, 2);
        // The fill starts at zero width; Refresh sizes it from the boss timer.
        bossFill = PortWidgets.Shape(bossTrack.transform, "Fill", 3, 3, 0, 19, PortWidgets.AmberDark, PortWidgets.Rust, 6);
        bossTimerText = PortWidgets.Text(bossTrack.transform, "Boss Spawning", "",
            0, 0, 184, 25, 15, null, TextAnchor.MiddleCenter, true);
        combatView.EncounterSource81 = () => game;
        combatView.FieldTrailState = () => fieldTrail.RenderState;
        combatView.FieldTrialProvider = () => legacyJourney;
        AddExpeditionHud();
        AddFieldTrailHud();
        AddChronicleCombatHud(); AddFieldTrialHud(); AddPressureVentHud92(); AddFocusHuntHud112(); AddFrostWindow126();
    }

    /// <summary>
    /// Leaves 220 px on the right for the skill dock and never returns less than 1.
    /// </summary>
    float CombatViewWidth => Mathf.Max(1f, Width - 220f);
    Vector2 CombatCanvasSize
    {
        get
        {
            // Narrow screens (≤768 px) use a 2× canvas, others 0.8×; with Width 1280 and Height
            // 720 that is 1060 × 0.8 = 848 by 640 × 0.8 = 512.
            float ratio = Width <= 768f ? 2f : .8f;
            return new Vector2(CombatViewWidth * ratio, (Height - 80f) * ratio);
        }
    }
    void SetCanvasSize(Vector2 size)
    {
        game.OriginalCanvasWidth = size.x;
        game.OriginalCanvasHeight = size.y;
    }

    /// <summary>
    /// Does nothing while the display is busy. The canvas size is pushed before StartCombat so the
    /// game starts with the current size, and a pending combat choice opens the buff picker right
    /// away.
    /// </summary>
    void RequestCombat()
    {
        if (DisplayBusy119) return;
        SetCanvasSize(CombatCanvasSize);
        Call("StartCombat");
        if (game.State.pendingCombatChoice) ShowBuffs();
    }

    private IEnumerable<PortLevel> VisibleCombatSkills()
    {
        // The current class's ultimate id is admitted even when it is absent from
        // PortCatalog.Skills; unknown classes admit none.
        string ultimate = game.State.currentClass == "warrior" ? "warriorwhirlwind" : game.State.currentClass == "mage" ? "meteorStorm" : game.State.currentClass == "ranger" ? "perfectShot" : "";
        return game.State.unlockedSkills.Where(e => e.level > 0 && (PortCatalog.Skills.Any(d => d.id == e.id) || e.id == ultimate));
    }

    private void RefreshSkillBar()
    {
        var skills = VisibleCombatSkills().ToArray();
        // The rounded screen height is part of the signature, so a resize also rebuilds the
        // buttons.
        string signature = string.Join(",", skills.Select(x => x.id)) + "@" + Mathf.RoundToInt(Height);
        if (signature != skillSignature)
        {
            skillSignature = signature;
            PortWidgets.Clear(combatBar);
            combatSkillButtons.Clear();
            float width = combatBar.rect.width - 8;
            int row = 0;
            foreach (var entry in skills)
            {
                string id = entry.id;
                var d = PortCatalog.Find(id);
                // The loop-local id is captured per iteration, so each button casts its own skill.
                var button = PortWidgets.Button(combatBar, "Skill " + id, "", 0, row * 64, width, 59,
                    () => CastCombatSkill(id), PortWidgets.PanelTop, PortWidgets.PanelBottom, 15);
                PortWidgets.Text(button.transform, "Icon", d?.icon ?? "", 7, 8, 42, 42, 29, null, TextAnchor.MiddleCenter, false);
                PortWidgets.Text(button.transform, "Name", "[" + SkillShortcut(id) + "] " + (d==null ? id : TreeCaption(DisplayName(d))),
                    54, 5, width - 60, 35, 15, null, TextAnchor.MiddleLeft, true);
                combatSkillButtons[id] = button;
                row++;
            }
            // Content height is the larger of the viewport height and 64 px per row.
            combatBar.sizeDelta = new Vector2(combatBar.rect.width, Mathf.Max(((RectTransform)combatBar.parent).rect.height, row * 64));
        }
        foreach (var entry in combatSkillButtons)
        {
            // The per-button state is updated every call, even when the buttons were not rebuilt.
            float remaining = game.SkillCooldownRemaining(entry.Key);
            // A skill is disabled during its cooldown and while it is the active skill awaiting a
            // target.
            entry.Value.interactable = remaining <= 0 && game.State.activeSkill != entry.Key;
            var text = entry.Value.transform.Find("Label").GetComponent<Text>();
            // A cooldown shows whole seconds rounded up (2.1 s reads "3 s"); otherwise the active
            // skill asks for a target and the rest read as ready.
            text.text = remaining > 0 ? Mathf.CeilToInt(remaining) + " s"
                : game.State.activeSkill == entry.Key ? "ZIEL WÄHLEN" : "BEREIT";
            text.color = remaining > 0 ? PortWidgets.Amber : PortWidgets.Muted;
            text.fontSize = 15; text.alignment = TextAnchor.MiddleLeft;
            // Moves the button's "Label" child into the row under the name text.
            var r = (RectTransform)text.transform; r.anchoredPosition = new Vector2(54, -41); r.sizeDelta = new Vector2(((RectTransform)entry.Value.transform).rect.width - 60f, 18);
        }
    }

    private void HandleCombatEvent(string evt)
    {
        // These exact event names save the field journal before any result handling.
        if (evt == "Exit" || evt == "Death" || evt == "BossVictory")
            fieldJournal?.Save();
        // Result matching is a case-insensitive substring test: "boss" together with "vict" counts
        // as a victory, otherwise "death" or "died" counts as a defeat. Other events show no
        // result.
        if (evt.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0 && evt.IndexOf("vict", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The defeated roster key is read now, before the one-frame delay.
            resultRosterIdentity = combatView != null ? combatView.LastDefeatedRosterKey : null;
            StartCoroutine(ResultNextFrame(true));
        }
        else if (evt.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0 || evt.IndexOf("died", StringComparison.OrdinalIgnoreCase) >= 0) StartCoroutine(ResultNextFrame(false));
    }

    /// <summary>
    /// Waits one frame and then shows the result.
    /// </summary>
    private IEnumerator ResultNextFrame(bool victory) { yield return null; ShowResult(victory); }

    /// <summary>
    /// The offer runs at most once per instance because the flag is set before the check. It also
    /// waits for the welcome screen, no overlay, an idle display and no legacy probe.
    /// </summary>
    void TickOpening200()
    {
        if (offeredOpening200 || currentScreen != "welcome" || overlay != null || DisplayBusy119 ||
            LegacyOpeningProbe191) return;
        offeredOpening200 = true;
        // Smoke launches never read the saved preference; they offer the
        // note only when an explicit command-line flag asks for it.
        if (smokeMode ? campOutput194 != null && OpeningProbe201(Environment.GetCommandLineArgs()) :
            PlayerPrefs.GetInt(SeenOpening201, 0) == 0) ShowOpening200();
    }

    /// <summary>
    /// True when either opening flag appears among the process arguments.
    /// </summary>
    static bool OpeningProbe201(string[] args) =>
        Array.IndexOf(args, "-portOpening200") >= 0 ||
        Array.IndexOf(args, "-portPlayability201") >= 0;

    bool FinishOpening201()
    {
        // Returns false unless the opening modal is the one open.
        if (modalId != OpeningModal200 || overlay == null) return false;
        // The seen flag is written and saved only outside smoke mode, matching the read in
        // TickOpening200.
        if (!smokeMode && PlayerPrefs.GetInt(SeenOpening201, 0) == 0)
        {
            PlayerPrefs.SetInt(SeenOpening201, 1); PlayerPrefs.Save();
        }
        CloseModal();
        // After the modal closes, the Start Journey button takes the EventSystem selection for
        // keyboard or gamepad navigation.
        var camp = screenRoot.Find("Welcome actions200/Start Journey");
        if (camp != null) EventSystem.current?.SetSelectedGameObject(camp.gameObject);
        return true;
    }
}
}
