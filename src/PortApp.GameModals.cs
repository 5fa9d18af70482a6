/*
 * Builds the game's modal screens: class choice and the class skill tree, the per-combat buff
 * choice, the auto-combat tutorial, achievements, the offline report and the boss-victory or
 * defeat result overlay. It also includes a loader that overwrites catalog texts. Each screen
 * reads game.State when it opens. Its buttons act either through game methods or through Call with
 * an action name, then usually close the modal and Refresh. Some screens hand off to others: the
 * tree falls back to class selection, cancelling a focus buff reopens ShowFocusHunt112, and
 * claiming an achievement rebuilds the list with that row on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        private void ShowClassSelection()
        {
            // Nothing opens unless the Classes feature check passes. The final Modal argument is
            // false only while currentClass still holds the PENDING_CLASS_SELECTION marker.
            if (!RequireFeature81(PortJourneyFeature.Classes)) return;
            var modal = Modal("Choose Your Class", "classes", 1120, 660, game.State.currentClass != "PENDING_CLASS_SELECTION");
            // The arrays below are parallel, so entry i of each one describes the same class. All
            // of them must keep three entries in warrior, mage, ranger order to match the loop
            // bound of 3.
            var classes = new[] { "warrior", "mage", "ranger" };
            var titles = new[] { "Warrior", "Mage", "Ranger" };
            // Display names come from PortNames.ClassName, while titles stay fixed and only feed
            // object names and the choose-button identifier.
            var names = classes.Select(PortNames.ClassName).ToArray();
            var descriptions = new[] { "Fossil-armored defender with sweeping close strikes", "Channels amber spirits and elemental power", "Tracks prey with rapid precision" };
            var weapons = new[] { "Obsidian Cleaver\nDamage: 40 | Speed: 0.7x", "Ancestor Staff\nDamage: 25 | Speed: 1.2x", "Primal Bow\nDamage: 20 | Speed: 1.5x" };
            var bonuses = new[] { "+50 Max HP\n10% Damage Reduction", "+20% XP\n+5% Crit Chance", "+15% Crit Chance\n+50% Crit Damage\n+30% Attack Speed" };
            var borders = new[] { PortWidgets.Rust, PortWidgets.TealLight, PortWidgets.Amber };
            var accents = new[] { PortWidgets.Coral, PortWidgets.TealLight, PortWidgets.Amber };
            var iconEmojis = new[] { "🪓", "🪄", "🏹" };
            for (var index = 0; index < 3; index++)
            {
                var classIndex = index;
                // Cards are 344 wide and placed every 363 units, leaving a 19-unit gap. The third
                // card starts at 25 + 2 × 363 = 751 and ends at 1095, inside the 1120-wide modal.
                var card = PortWidgets.Shape(modal, "Choose " + titles[index], 25 + index * 363f, 95, 344, 520, PortWidgets.PanelTop, PortWidgets.PanelBottom, 15, borders[index], 2);
                PortWidgets.Text(card.transform, "Class name", names[index], 20, 17, 304, 43, 28, accents[index], TextAnchor.MiddleCenter, true);
                PortWidgets.Text(card.transform, "Class weapon icon", iconEmojis[index], 104, 64, 136, 126, 96, null, TextAnchor.MiddleCenter);
                PortWidgets.Text(card.transform, "Class description", descriptions[index], 20, 196, 304, 46, 14, PortWidgets.Muted, TextAnchor.MiddleCenter);
                PortWidgets.Text(card.transform, "Class weapon", weapons[index], 20, 259, 304, 72, 20, null, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(card.transform, "Class bonuses", bonuses[index], 20, 346, 304, 76, 15, PortWidgets.TealLight, TextAnchor.MiddleCenter);
                // BindClassChoice159 receives both the modal and the class id, so it produces the
                // handler that applies that class choice.
                PortWidgets.Button(card.transform, "Choose " + titles[index], "Choose " + names[index], 20, 451, 304, 46, BindClassChoice159(modal, classes[classIndex]), PortWidgets.Teal, PortWidgets.TealDark, 18);
            }
        }
        private void ShowClassTree()
        {
            if (!RequireFeature81(PortJourneyFeature.Classes)) return;
            // In journey mode, a class that is empty or still pending has no tree to show, so the
            // player is sent to class selection instead.
            if (game.IsJourney && (string.IsNullOrEmpty(game.State.currentClass) || game.State.currentClass == "PENDING_CLASS_SELECTION"))
            {
                ShowClassSelection();
                return;
            }
            var modal = Modal(PortNames.ClassName(game.State.currentClass) + " Skills", "classTree", Width * .95f, Height * .9f, true);
            // One skill point per ten player levels, rounded down; for example, level 27 gives 2
            // and level 9 gives 0.
            PortWidgets.Text(modal, "Class skill points", "Skill Points: " + Mathf.FloorToInt(game.State.playerLevel / 10f), 20, 62, modal.rect.width - 40, 28, 16, PortWidgets.Amber, TextAnchor.MiddleCenter);
            // The viewport starts 95 below the modal top and stops 92 short of its bottom, which
            // leaves room for the hint line placed at height minus 88.
            var viewport = PortWidgets.Rect(modal, "Class tree viewport", 5, 95, modal.rect.width - 10, modal.rect.height - 187);
            viewport.gameObject.AddComponent<Image>().color = PortWidgets.Charcoal;
            // RectMask2D clips the oversized node canvas to the viewport, so panning never draws
            // nodes over the rest of the modal.
            viewport.gameObject.AddComponent<RectMask2D>();
            // A 4000 by 4000 surface with centered anchors, so anchoredPosition is an offset from
            // the viewport center; fit and PortTreePan both move and scale this rect.
            var content = PortWidgets.Rect(viewport, "Class skill nodes", 0, 0, 4000, 4000);
            content.anchorMin = content.anchorMax = new Vector2(.5f, .5f);
            var pan = viewport.gameObject.AddComponent<PortTreePan>();
            pan.content = content;
            // Only catalog nodes whose classOnly equals the current class belong to this tree.
            var nodes = PortCatalog.ClassTrees.Where(n => n.classOnly == game.State.currentClass).ToArray();
            // Three rows by four columns per class, where an empty string leaves a gap. Any class
            // other than warrior or mage gets the ranger layout.
            var grid = game.State.currentClass == "warrior"
                ? new[] { new[] { "", "cleaveMastery", "advancedCleave", "warriorwhirlwind" }, new[] { "warriorGate", "heavySwing", "crushingBlows", "" }, new[] { "", "ironSkin", "battleHardened", "lastStand" } }
                : game.State.currentClass == "mage"
                ? new[] { new[] { "", "manaFlow", "spellEcho", "" }, new[] { "mageGate", "arcanePower", "meteorStorm", "" }, new[] { "", "fireMagic", "iceMagic", "lightningMagic" } }
                : new[] { new[] { "", "rapidFire", "perfectShot", "" }, new[] { "rangerGate", "eagleEye", "deadlyPrecision", "" }, new[] { "", "poisonArrows", "bleedingShot", "exposeWeakness" } };
            var positions = new Dictionary<string, Vector2>();
            // Grid cell to position: x = 140 + c × 360, y = 25 + r × 210. For example, row 1,
            // column 2 lands at (860, 235).
            for (var r = 0; r < grid.Length; r++) for (var c = 0; c < grid[r].Length; c++) if (!string.IsNullOrEmpty(grid[r][c])) positions[grid[r][c]] = new Vector2(140 + c * 360, 25 + r * 210);
            // Each node is rebuilt as a new PortTreeNode, so catalog entries keep their own
            // coordinates. Ids present in the grid take the grid position, and the rest keep their
            // catalog x and y. classOnly and both costs are copied across.
            var nodesWithFlow = nodes.Select(n => positions.TryGetValue(n.id, out var p)
                ? new PortTreeNode(n.id, p.x, p.y, n.icon, n.connections) { classOnly = n.classOnly, materialCost = n.materialCost, prestigeCost = n.prestigeCost }
                : new PortTreeNode(n.id, n.x, n.y, n.icon, n.connections) { classOnly = n.classOnly, materialCost = n.materialCost, prestigeCost = n.prestigeCost }).ToArray();
            // Scales and centers the tree to fill the viewport; it runs once after drawing and
            // again from the Fit button. The node bounding box is padded by 34 and 114
            // horizontally and by 5 and 146 vertically. Zoom is the smaller of the two ratios of
            // viewport size (minus margins) to box size, then clamped to the pan limits.
            Action fit = () =>
            {
                // Min and Max throw on an empty sequence, so a class with no nodes leaves the view
                // untouched.
                if (nodesWithFlow.Length == 0) return;
                var minX = nodesWithFlow.Min(n => n.x) - 34;
                var maxX = nodesWithFlow.Max(n => n.x) + 114;
                var minY = nodesWithFlow.Min(n => n.y) - 5;
                var maxY = nodesWithFlow.Max(n => n.y) + 146;
                // Example: with nodes spanning x 140 to 1220 and y 25 to 445, the box is 106 to
                // 1334 by 20 to 591, so 1228 by 571. In a 1000 by 500 viewport, zoom is
                // min(952/1228, 466/571), which is about 0.775.
                var zoom = Mathf.Min((viewport.rect.width - 48) / (maxX - minX), (viewport.rect.height - 34) / (maxY - minY));
                pan.zoom = Mathf.Clamp(zoom, pan.minZoom, pan.maxZoom);
                content.localScale = Vector3.one * pan.zoom;
                // Moves the box center onto the viewport center at the chosen scale; x is negated
                // and y is not.
                content.anchoredPosition = new Vector2(-(minX + maxX) * .5f * pan.zoom, (minY + maxY) * .5f * pan.zoom);
            };
            // The tree is drawn before fit runs, although fit only reads node coordinates and
            // viewport size.
            DrawTree(content, nodesWithFlow, true);
            fit();
            PortWidgets.Button(modal, "Fit class tree", "Fit tree", modal.rect.width - 105, 62, 85, 28, fit, PortWidgets.TealDark, PortWidgets.TealDark, 12);
            PortWidgets.Text(modal, "Class tree hint", "Drag to pan  •  Scroll to zoom  •  Click nodes to upgrade", 20, modal.rect.height - 88, modal.rect.width - 40, 20, 12, PortWidgets.Muted, TextAnchor.MiddleCenter);
        }
        private void ShowBuffs()
        {
            // Captured when the modal opens. It decides the texts, the click path and the cancel
            // button for the modal's whole life.
            var focusChoice = game.PendingFocus112;
            var modal = Modal(focusChoice
                ? "FOKUSJAGD · WÄHLE DEINE STÄRKUNG"
                : "Choose Your Power", "buffs", 1080, 470, false);
            PortWidgets.Text(modal, "Buff selection hint", focusChoice
                ? "Dein Aufbau ist für diese Jagd fest. Wähle eine Stärkung oder verwirf die Vorbereitung."
                : "Select one buff for this combat", 20, 70, 1040, 35, 18, null, TextAnchor.MiddleCenter);
            var choices = game.State.buffChoiceIds;
            for (var index = 0; index < choices.Length; index++)
            {
                var choiceId = choices[index];
                // A buff id missing from the catalog still gets a card, with its id as the name
                // and an empty description.
                var def = PortCatalog.Find(choiceId);
                // Cards are 330 wide and spaced every 350, so three choices span 25 to 1055 inside
                // the 1080-wide modal.
                var choice = PortWidgets.Shape(modal, "Buff " + choiceId, 25 + index * 350, 135, 330, 280, PortWidgets.PanelTop, PortWidgets.PanelBottom, 15, PortWidgets.TealLight, 2);
                PortWidgets.Text(choice.transform, "Buff name", def?.name ?? choiceId, 20, 30, 290, 65, 24, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(choice.transform, "Buff effect", def?.desc ?? "", 20, 120, 290, 70, 16, PortWidgets.Muted, TextAnchor.MiddleCenter);
                PortWidgets.Button(choice.transform, "Choose buff", "Choose", 20, 216, 290, 42, () =>
                {
                    if (focusChoice)
                    {
                        // The pending focus can change while the modal is open, so it is checked
                        // again at click time. If it is gone or the game rejects the buff, the
                        // player is told and the modal stays open.
                        if (!game.PendingFocus112 || !game.ChooseCombatBuff(choiceId))
                        {
                            Notify("Diese Fokusvorbereitung ist nicht mehr gültig. Verwirf sie und wähle deinen Aufbau erneut.");
                            return;
                        }
                    }
                    else Call("ChooseCombatBuff", choiceId);
                    CloseModal();
                    Refresh();
                }, PortWidgets.Teal, PortWidgets.TealDark, 18);
            }
            // Discards the pending focus preparation and returns to the focus hunt screen, where
            // the build can be chosen again.
            if (focusChoice) PortWidgets.Button(modal, "Cancel focus preparation112", "VORBEREITUNG VERWERFEN", modal.rect.width / 2 - 180, 426, 360, 31, () => { game.CancelPendingFocus112(); CloseModal(); ShowFocusHunt112(); }, PortWidgets.Rust, PortWidgets.AmberDark, 14);
        }
        private void ToggleAuto()
        {
            // The feature check guards only starting. A running auto-combat can always be stopped,
            // even when the feature check would fail.
            if (!game.State.autoCombat.active && !RequireFeature81(PortJourneyFeature.AutoHunt)) return;
            if (game.State.autoCombat.active) { Call("ToggleAutoCombat"); Refresh(); return; }
            // Starting needs at least one ally upgrade. After that, the tutorial appears unless
            // the stored preference says it was already dismissed.
            if (game.State.allyUpgrades.Count == 0) { Notify("You need at least 1 ally to start Auto-Combat."); return; }
            if (PlayerPrefs.GetInt("AlbeTec.AutoTutorialSeen", 0) > 0) { Call("ToggleAutoCombat"); Refresh(); return; }
            var modal = Modal("NEW FEATURE: Auto-Combat!", "autoTutorial", 600, 650, true);
            PortWidgets.Text(modal, "Auto-combat tutorial", "Step 1: Recruit Allies\nYou need at least 1 ally to start Auto-Combat. Allies fight for you automatically!\n\nStep 2: How It Works\nYour allies fight wild creatures automatically. Starts at Stage 1, progresses to Stage 25. Earns 30% of normal combat rewards. Runs even when you're AFK!\n\nStep 3: Claim Rewards\nRewards are buffered until you click the STOP button or close the game. Check the panel for live stats!", 30, 100, 540, 415, 18, null, TextAnchor.MiddleLeft);
            // Shared by the checkbox and start handlers. It is saved only when the player starts
            // from this dialog, so closing the dialog any other way keeps the tutorial on.
            var dontShow = false;
            // The button is created with an empty action, and its toggle listener is added on the
            // next line. That listener needs the preference reference to update its own label.
            var preference = PortWidgets.Button(modal, "Tutorial preference", "☐ Don't show this again", 30, 506, 540, 30, () => { }, new Color(0, 0, 0, 0), default, 14);
            preference.onClick.AddListener(() => { dontShow = !dontShow; preference.GetComponentInChildren<Text>().text = (dontShow ? "☑" : "☐") + " Don't show this again"; });
            PortWidgets.Button(modal, "Start Auto Combat", "Got It! Start Auto-Combat", 30, 543, 540, 48, () =>
            {
                if (dontShow) PlayerPrefs.SetInt("AlbeTec.AutoTutorialSeen", 1);
                Call("ToggleAutoCombat");
                CloseModal();
                Refresh();
            }, PortWidgets.Teal, PortWidgets.TealDark, 18);
        }
        private void ShowAchievements()
        {
            ShowAchievements(null);
        }

        /// <summary>
        /// firstRewardId marks an achievement that was just claimed. Its row is listed first and
        /// shows the NEW! label.
        /// </summary>
        private void ShowAchievements(string firstRewardId)
        {
            var modal = Modal("Achievements", "achievements", 1100, Height * .9f, true);
            var achievements = PortCatalog.Achievements;
            // Content height allows 120 per achievement: a 110-high row plus a 10-unit gap.
            var content = PortWidgets.Scroll(modal, "Achievement list", 25, 85, 1050, modal.rect.height - 165, achievements.Length * 120);
            var rowIndex = 0;
            // Every call lays its row at the shared rowIndex and then increments it, so the order
            // of calls alone sets the vertical order.
            void addRow(PortDef a)
            {
                // An achievement counts as unlocked once its level is above zero, which is when
                // the claim has gone through.
                var unlocked = Level(a.id) > 0;
                var popup = firstRewardId != null && a.id == firstRewardId;
                var row = PortWidgets.Shape(content, "Achievement " + a.id, 0, rowIndex * 120, 1050, 110, PortWidgets.PanelTop, PortWidgets.PanelBottom, 10, unlocked ? PortWidgets.Teal : PortWidgets.AmberDark, 2);
                // The two accent shapes sit in the same place, and row parity decides which one is
                // shown: even rows use the first, odd rows the second.
                var left = PortWidgets.Shape(row.transform, "Achievement active accent", 0, 0, 88, row.rectTransform.rect.height, PortWidgets.TealDark, PortWidgets.TealDark, 0); left.gameObject.SetActive((rowIndex & 1) == 0);
                var right = PortWidgets.Shape(row.transform, "Achievement inactive accent", 0, 0, 88, row.rectTransform.rect.height, PortWidgets.TealDark, PortWidgets.TealDark, 0); right.gameObject.SetActive((rowIndex & 1) != 0);
                PortWidgets.Text(row.transform, "Achievement celebration", "NEW!", 860, 0, 38, 110, 1, PortWidgets.Amber, TextAnchor.MiddleCenter, true).gameObject.SetActive(popup);
                PortWidgets.Text(row.transform, "Achievement icon", unlocked ? "🏆" : "🔒", 14, 1, 50, 50, 20, unlocked ? PortWidgets.Amber : PortWidgets.Muted);
                PortWidgets.Text(row.transform, "Achievement name", a.name, 64, 0, 590, 45, 26, PortWidgets.Amber, heavy: true);
                PortWidgets.Text(row.transform, "Achievement description", a.desc, 64, 43, 590, 30, 16, PortWidgets.Muted);
                var reward = AchievementRewardText(a.id);
                PortWidgets.Text(row.transform, "Achievement reward", (unlocked ? "Claimed: " : "Reward: ") + reward, 64, 71, 590, 40, 15, unlocked ? new Color(.58f, .82f, .58f) : PortWidgets.Gold);
                // Progress toward the goal is floored to a percentage. For example, 0.456 is
                // shown as "45%".
                PortWidgets.Text(row.transform, "Achievement progress", unlocked ? "✅ Complete" : "⏳ " + Mathf.FloorToInt(Mathf.Clamp01((float)(game.AchievementProgress(a.id) / Math.Max(1, a.unlockLevel))) * 100f) + "%\n" + PortWidgets.Number(game.AchievementProgress(a.id)) + " / " + PortWidgets.Number(a.unlockLevel), 898, 0, 150, 45, 14, PortWidgets.Muted, TextAnchor.MiddleCenter);
                // The Claim button appears only when progress has reached the goal but the reward
                // is unclaimed. A successful claim rebuilds the list with this row on top.
                if (!unlocked && game.AchievementProgress(a.id) >= a.unlockLevel) PortWidgets.Button(row.transform, "Claim " + a.name, "Claim!", 971, 25, 70, 40, () => { if (game.ClaimAchievement(a.id)) { ShowAchievements(a.id); Refresh(); } });
                if (unlocked)
                {
                    // Unlocked rows get a bell toggle. After toggling, the list is rebuilt without
                    // a first row, so any NEW! highlight goes away.
                    bool disabled = game.State.disabledAchievementIds.Contains(a.id);
                    PortWidgets.Button(row.transform, "Achievement notifications " + a.id, disabled ? "🔕" : "🔔", 1020, 0, 30, 30, () => { Call("ToggleAchievementDisabled", a.id); ShowAchievements(); });
                }
                rowIndex++;
            }
            // If the id is not in the catalog, no row goes first. The filter below then excludes
            // nothing, so every achievement is still listed once.
            if (firstRewardId != null)
            {
                var first = achievements.FirstOrDefault(a => a.id == firstRewardId);
                if (first != null) addRow(first);
            }
            foreach (var achievement in achievements.Where(a => a.id != firstRewardId)) addRow(achievement);
        }
        /// <summary>
        /// A fixed reward label per achievement id. Any other id returns an empty string, which
        /// leaves that row showing just "Reward: " or "Claimed: ".
        /// </summary>
        private static string AchievementRewardText(string id) =>
            id switch { "kill_10" => "100 coins", "kill_50" => "500 coins, 1 Boss Token", "kill_250" => "2,000 coins, 5 Crystal Shards", "kill_1000" => "1 Prestige Point, 3 Divine Orbs", "boss_10" => "10 Boss Tokens", "prestige_1" => "3 Divine Orbs", "level_10" => "1,000 coins", "stage_10" => "5 Boss Tokens", "stage_25" => "3 Prestige Points, 10 Divine Orbs", "click_100" => "200 coins", "boss_1" => "300 coins, 2 Boss Tokens", "level_5" => "500 coins", "stage_3" => "400 coins, 2 Crystal Shards", "stage_5" => "600 coins, 2 Dark Essence", "weapon_1" => "250 coins", "weapon_3" => "800 coins, 3 Ancient Runes", "ally_1" => "500 coins, 1 Boss Token", "upgrade_5" => "300 coins", "coins_1000" => "500 coins", _ => "" };
        private void ShowOffline()
        {
            // Games with ground loot show the camp supplies screen instead of this report.
            if (game.UsesGroundLoot)
            {
                ShowCampSupplies198();
                return;
            }
            var state = game.State;
            var modal = Modal("Welcome Back!", "offline", 680, 650, false);
            // Every figure comes from the pending offline fields in state. The time is formatted
            // from the hours, minutes and seconds of the TimeSpan.
            PortWidgets.Text(modal, "Offline report", "Your allies kept fighting while you were away!\n\nOffline time: " + TimeSpan.FromSeconds(state.pendingOfflineSeconds).ToString(@"hh\:mm\:ss") + "\n\nCoins: " + PortWidgets.Number(state.pendingOfflineCoins) + "\nXP: " + PortWidgets.Number(state.pendingOfflineXP) + "\nEnemies defeated: " + state.pendingOfflineKills + "\n\nCrystal Shards: " + PortWidgets.Number(state.pendingCrystalShards) + "\nDark Essence: " + PortWidgets.Number(state.pendingDarkEssence) + "\nAncient Runes: " + PortWidgets.Number(state.pendingAncientRunes) + "\nSoul Fragments: " + PortWidgets.Number(state.pendingSoulFragments) + "\nDivine Orbs: " + PortWidgets.Number(state.pendingDivineOrbs), 35, 88, 610, 455, 18, null, TextAnchor.MiddleCenter);
            // Claiming goes through the ClaimOffline action, and then the view refreshes to show
            // the new totals.
            PortWidgets.Button(modal, "Claim Rewards", "Claim Rewards", 35, 560, 610, 48, () => { Call("ClaimOffline"); CloseModal(); Refresh(); }, PortWidgets.Teal, PortWidgets.TealDark, 18);
        }
        private void ShowResult(bool victory)
        {
            // The result screen is built directly on the canvas instead of through Modal, so it
            // clears any open modal and tooltip itself. It also sets modalId and overlay by hand.
            CloseModal();
            HideTooltip();
            var state = game.State;
            // VictoryReturn compares this id later to tell whether the victory screen is still
            // open.
            modalId = victory ? "bossResult" : "death";
            overlay = PortWidgets.Fill(canvas.transform, victory ? "Boss Defeated Overlay" : "Death Screen Overlay");
            var shade = overlay.gameObject.AddComponent<PortShape>();
            shade.radius = 0;
            shade.color = victory ? PortWidgets.TealDark : PortWidgets.Rust;
            shade.bottomColor = PortWidgets.Charcoal;
            // The overlay catches raycasts, so clicks do not reach the UI behind it.
            shade.raycastTarget = true;
            PortWidgets.Fill(overlay, "Original result particles").gameObject.AddComponent<PortResultParticles>().victory = victory;
            // Recovery mode needs a last-hunt report that recovered at least one material. It
            // changes the defeat title, the card height and the return button position.
            var portRecovery = game.TryGetLastHuntReport124(out var recoveryReport)
                && recoveryReport.MaterialsRecovered.Count > 0;
            // The panel is at most 700 wide and never wider than 90% of the screen, centered
            // horizontally.
            var resultWidth = Mathf.Min(700f, Width * .9f);
            var resultX = (Width - resultWidth) / 2f;
            var title = victory ? "BOSS DEFEATED!" : portRecovery ? "DEFEAT" : "HUNT ENDED";
            var subtitle = victory ? VictorySubtitle() : portRecovery ? "You keep recovered loot and XP. The guardian is still undefeated." : "The journey continues. Improve your equipment at camp, then start the next hunt.";
            PortWidgets.Text(overlay, "Result title", title, resultX, 60, resultWidth, victory ? 95 : 110, victory ? 56 : 72, victory ? PortWidgets.Amber : new Color(.98f, .58f, .43f), TextAnchor.MiddleCenter, true);
            PortWidgets.Text(overlay, "Result subtitle", subtitle, resultX, victory ? 82 + 89 : 171, resultWidth, 64, 20, PortWidgets.Muted, TextAnchor.MiddleCenter);
            var card = PortWidgets.Shape(overlay, "Result stats", resultX, victory ? 168 + 78 : 246, resultWidth, victory || portRecovery ? 312 : 260, PortWidgets.PanelTop, PortWidgets.PanelBottom, 15, victory ? PortWidgets.Amber : PortWidgets.Rust, 2);
            PortModalMotion.Show(card.transform);
            PortWidgets.Text(card.transform, "Victory Stats", victory ? "Victory Stats:" : "Combat Stats:", 20, 12, resultWidth - 40, 35, 16, Color.white, TextAnchor.MiddleCenter, true);
            // A victory reports the stored last-boss totals, and a defeat reports the running
            // combat counters.
            var coins = victory ? state.lastBossCoins : state.combatCoins;
            var xp = victory ? state.lastBossXP : state.combatXP;
            var kills = victory ? state.lastBossKills : state.combatKills;
            var time = victory ? state.lastBossTime : state.combatTimer;
            PortWidgets.Text(card.transform, "Result numbers", "Coins: " + PortWidgets.Number(coins) + "                     XP: " + PortWidgets.Number(xp) + "\n\nKills: " + kills + "                         Time: " + Mathf.FloorToInt(time) + "s", 25, 70, resultWidth - 50, 104, 18, Color.white, TextAnchor.MiddleCenter);
            if (game.UsesGroundLoot)
            {
                AddResultXp194(card.transform, resultWidth);
            }
            // With recovered materials, the run-loot section fills the lower card. On a victory,
            // this also replaces the boss materials text below.
            if (portRecovery) AddRunLoot199(card.transform, resultWidth, recoveryReport);
            if (victory)
            {
                if (!portRecovery) PortWidgets.Text(card.transform, "Materials earned", "Materials Earned:\n\nCrystal Shards: " + PortWidgets.Number(state.lastBossCrystalShards) + "   Dark Essence: " + PortWidgets.Number(state.lastBossDarkEssence) + "\nAncient Runes: " + PortWidgets.Number(state.lastBossAncientRunes) + "   Soul Fragments: " + PortWidgets.Number(state.lastBossSoulFragments) + "\nDivine Orbs: " + PortWidgets.Number(state.lastBossDivineOrbs), 20, 186, resultWidth - 40, 108, 14, PortWidgets.Gold, TextAnchor.MiddleCenter);
                // The roster identity is used once for the victory animation and then cleared.
                PortRosterDefeatView.PlayDefeat(overlay, new Vector2(Width / 2f, Height - 35f), 150, resultRosterIdentity);
                resultRosterIdentity = null;
                // The victory screen has no button and returns on its own after a delay.
                StartCoroutine(VictoryReturn());
            }
            else
            {
                // The taller card used in recovery mode (312 instead of 260, starting at 246) ends
                // at 558, so the button moves down to 570.
                var returnButtonY = portRecovery ? 570 : 550;
                PortWidgets.Button(overlay, "Return to Skill Tree", "Return to Skill Tree", Width / 2 - 150, returnButtonY, 300, 58, () => { Call("ExitCombat"); CloseModal(); ShowScreen("skillTree"); }, PortWidgets.Rust, PortWidgets.AmberDark, 18);
                PortBrisatoReactionView.PlayDefeat(overlay, new Vector2(Width / 2f, Height - 54f), 135);
            }

            // Any expedition other than standard adds a settlement line. It shows the coins and
            // boss tokens awarded on a victory, and the text for no contract reward on a defeat.
            if (state.activeExpedition != "standard")
            {
                PortWidgets.Text(overlay, "Expedition settlement", ExpeditionName(state.activeExpedition) + " · Jagdaufträge\n" + (victory ? "+" + PortWidgets.Number(state.expeditionCoinsAwarded) + " Coins · +" + state.expeditionBossTokensAwarded + " Boss Token" : "Keine Auftragsbelohnung"), resultX, victory ? 580 : 635, resultWidth, 62, 18, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            }
        }
        /// <summary>
        /// Waits four seconds and then goes back to the skill tree. If modalId no longer reads
        /// bossResult, it does nothing, so a screen opened in the meantime is not closed.
        /// </summary>
        private System.Collections.IEnumerator VictoryReturn()
        {
            yield return new WaitForSeconds(4);
            if (modalId != "bossResult") yield break;
            CloseModal();
            ShowScreen("skillTree");
        }

        /// <summary>
        /// Loads a JSON TextAsset from Resources and writes its non-empty name, desc and icon
        /// values over the matching catalog definitions. These are shared objects, so every later
        /// screen shows the new text. A missing resource does nothing, and item ids that are not in
        /// the catalog are skipped.
        /// </summary>
        private static void ApplyOriginalTexts()
        {
            var file = Resources.Load<TextAsset>("OriginalText");
            if (file == null) return;
            foreach (var item in JsonUtility.FromJson<OriginalTextFile>(file.text).items)
            {
                var def = PortCatalog.Find(item.id);
                if (def == null) continue;
                if (!string.IsNullOrEmpty(item.name)) def.name = item.name;
                if (!string.IsNullOrEmpty(item.desc)) def.desc = item.desc;
                if (!string.IsNullOrEmpty(item.icon)) def.icon = item.icon;
            }
        }
    }
}
