/*
 * Builds parts of the camp and hunt screens from PortWidgets shapes, text and buttons: an
 * upgrade-node tooltip, the arrival example pages, the weapons column fit, and the hunt report
 * button and modal. The UI methods read the shared `game` state and write back into component
 * fields such as `tooltip`, `weaponsCollapsed` and `huntReportEntry124`. The report button and the
 * modal use the same combat guard, so a report never opens during combat, auto-combat or a pending
 * combat choice. Static helpers format report values, and a bot routine steers the player and
 * fires skills, logging each attempt into a `Hunt124Proof`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Height depends on the node kind. A loot node gets 179, plus 64 for a technique. A
        /// non-loot node gets 191 with a strike preview and 143 without. A technique loot node is
        /// therefore 243 tall. The same 64 extra is added to the effect text height and to the y of
        /// every row below it, so the longer description pushes the level, status and source rows
        /// down.
        /// </summary>
        private void BuildNodeTooltip192(string id)
        {
            var definition = PortCatalog.Find(id);
            // An unknown id draws nothing and leaves `tooltip` as it was.
            if (definition == null) return;
            var loot = PortLootTree192.Find(id);
            var maximumLevel = game.TreeMaximum197(definition);
            // Completion is measured against the game's tree maximum for this definition, not
            // against the definition's own level cap.
            var complete = Level(id) >= maximumLevel;
            var preview = StrikePreview197(definition);
            var technique = loot != null && loot.Effect == PortLootEffect.Technique;
            var techniqueTextHeight = technique ? 64 : 0;
            var height = loot != null
                ? 179 + techniqueTextHeight
                : preview.Length > 0 ? 191 : 143;
            var plate = PortWidgets.Shape(canvas.transform, "Node tooltip", 0, 0, 345, height,
                new Color(0.07f, 0.13f, 0.11f, 0.99f), PortWidgets.PanelBottom, 9, loot == null
                    ? PortWidgets.TealLight
                    : PortApp.LootColor192(loot.Material), 1.5f);
            tooltip = plate.rectTransform;
            PortWidgets.Text(plate.transform, "Upgrade name", CampUpgradeName192(definition), 14, 10, 317, 27,
                technique ? 17 : 19, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(plate.transform, "Upgrade effect",
                loot != null ? LocalizedLootEffect192(loot) : WeaponDescription201(definition), 14, 42, 317,
                39 + techniqueTextHeight, 15, Color.white);
            PortWidgets.Text(plate.transform, "Upgrade level",
                PortLocalization142.Translate("Level: ") + Level(id) + " / " + maximumLevel, 14, 86 + techniqueTextHeight, 317, 20, 14,
                PortWidgets.Muted, TextAnchor.MiddleLeft);
            // Only weapon nodes look up a missing guardian. Zero means no guardian blocks the
            // purchase.
            var missingGuardian = definition.category == "weapon" ? game.MissingWeaponGuardian201(id) : 0;
            // The first matching case sets the status: fully bought, a guardian stage needed,
            // spear waiting on rank, then the coin cost for normal nodes or the loot price for
            // loot nodes.
            var status = complete ? "Alle Stufen erworben"
                : missingGuardian > 0 ? StageRequired198(missingGuardian)
                : SpearWaiting194(id) ? SpearRankHint194()
                : loot == null ? PortLocalization142.Translate("Coins: ") + PortWidgets.Number(Cost(id))
                : PortApp.LootPrice192(game, loot);
            // The colour comes from `CanBuy` alone, whichever status text was picked. The
            // spear-rank hint uses a smaller font size (13) than the others (16).
            PortWidgets.Text(plate.transform, "Upgrade cost", status, 14,
                109 + techniqueTextHeight, 317, 30, SpearWaiting194(id) ? 13 : 16,
                game.CanBuy(id) ? PortWidgets.TealLight : PortWidgets.Coral,
                TextAnchor.MiddleLeft, true);
            if (loot != null)
                PortWidgets.Text(plate.transform, "Loot source", PortLocalization142.Translate("Found on: ") + PortLootTree192.Source(loot.Material),
                    14, 142 + techniqueTextHeight, 317, 30, 14, PortWidgets.Muted);
            // The preview sits at a fixed y of 140, in the extra 48 units that non-loot nodes with
            // a preview reserve (191 against 143).
            if (preview.Length > 0)
                PortWidgets.Text(plate.transform, "Weapon strike preview", preview, 14, 140,
                    317, 43, 15, PortWidgets.TealLight, TextAnchor.UpperLeft, true);
        }

        /// <summary>
        /// Collecting by pointer needs every condition at once: the component enabled, the window
        /// focused, desktop input present and enabled, no busy display, no overlay, no pending
        /// combat choice, and the combat screen showing.
        /// </summary>
        private bool CanPointerCollect192()
        {
            return enabled && Application.isFocused && !isolatedPolicyInput && desktopInput != null && desktopInput.enabled
                && !DisplayBusy119 && overlay == null && !game.State.pendingCombatChoice && currentScreen == "combat";
        }

        private bool CampDiscoveryAvailable195(CampDiscovery194 item)
        {
            // A node-backed discovery uses node visibility, and any other item uses feature
            // access. An item with neither a node nor a feature is unavailable.
            return item.Node != null ? game.IsVisible(item.Node) : item.Feature.HasValue && game.Access(item.Feature.Value).Available;
        }

        /// <summary>
        /// Builds three sibling pages under one host: the sword spotlight with its card, a movement
        /// example and a loot example. The two example cards share the same x and size, and all
        /// three are handed to the returned component in that order.
        /// </summary>
        private PortCampArrivalExamples195 BuildArrivalExamples195(Transform parent, float x, float y)
        {
            var host = PortWidgets.Fill(parent, "Brisato arrival examples195");
            var examples = host.gameObject.AddComponent<PortCampArrivalExamples195>();
            // The sword node is focused before the highlight ring is drawn. The ring is a 106-unit
            // circle centred on the screen.
            FocusTreeExplorerNode("sword", false);

            var spotlight = PortWidgets.Fill(host, "Arrival spear spotlight195");
            PortWidgets.Shape(spotlight, "Highlighted spear", Width * 0.5f - 53f, Height * 0.5f - 53f, 106f, 106f,
                Color.clear, Color.clear, 53f, PortWidgets.Amber, 3f).circle = true;
            // The card is at most 294 wide and otherwise fills the space right of x, less 275.
            // When that space is under 174, the card moves to Width−190 and is forced to 174 wide.
            // For example, Width 1280 and x 900 give 105, so x becomes 1090.
            var width = Mathf.Min(294f, Width - x - 275f);
            if (width < 174f)
                x = Width - 190f;
            width = Mathf.Max(174f, width);

            var definition = PortCatalog.Find("sword");
            var spearCard = PortWidgets.Shape(spotlight, "Arrival spear card199", x, y + 22f, width, 139f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.AmberDark, 1f);
            PortWidgets.Text(spearCard.transform, "Spear name", CampUpgradeName192(definition),
                12f, 8f, width - 24f, 29f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // The first matching label is shown: MAX at the level cap, FREE when buyable at zero
            // cost, defeat progress while more journey hunt defeats are needed, otherwise the coin
            // cost.
            var priceText = game.Level("sword") >= definition.maxLevel ? "MAX"
                : game.CanBuy("sword") && game.Cost("sword") == 0 ? "FREE"
                : game.NextSpearDefeats197 > game.State.journeyHuntDefeats ? DefeatProgress197()
                : PortLocalization142.Translate("Coins: ") + PortWidgets.Number(game.Cost("sword"));
            PortWidgets.Text(spearCard.transform, "Spear price", priceText,
                12f, 40f, width - 24f, 26f, 17, Color.white, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(spearCard.transform, "Spear damage", StrikePreview197(definition),
                12f, 72f, width - 24f, 61f, 16, PortWidgets.TealLight);

            var movementCard = PortWidgets.Shape(host, "Arrival movement example195", x, y + 18f, width, 148f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 1f);
            PortWidgets.Text(movementCard.transform, "Arrival title", "Movement",
                12f, 7f, width - 24f, 25f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            var ground = PortWidgets.Shape(movementCard.transform, "Example ground", 15f, 39f, width - 30f, 62f,
                new Color(0.14f, 0.26f, 0.22f), PortWidgets.TealDark, 10f, null, 0f);
            PortWidgets.Shape(ground.transform, "Example player", 17f, 23f, 17f, 17f,
                PortWidgets.TealLight, PortWidgets.Teal, 8f, null, 0f).circle = true;
            // The dashes are spread evenly across width−108, starting at 41. A 294-wide card
            // spaces them about 26.6 apart.
            const int dashCount = 7;
            for (var i = 0; i < dashCount; i++)
                PortWidgets.Shape(ground.transform, "Example path dash", 41f + i * (width - 108f) / dashCount, 29f, 5f, 3f,
                    PortWidgets.Muted, PortWidgets.TealLight, 1f, null, 0f);
            PortWidgets.Shape(ground.transform, "Example clicked target", width - 56f - 13f, 16f, 29f, 29f,
                Color.clear, Color.clear, 14f, PortWidgets.Amber, 3f).circle = true;
            PortWidgets.Text(movementCard.transform, "Click budget example",
                "5 → 4", 12f, 109f, width - 24f, 26f, 23,
                PortWidgets.Amber, TextAnchor.MiddleCenter, true);

            var lootCard = PortWidgets.Shape(host, "Arrival loot example195", x, y + 18f, width, 148f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 1f);
            PortWidgets.Text(lootCard.transform, "Arrival title", "Loot",
                12f, 7f, width - 24f, 25f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            var lootGround = PortWidgets.Shape(lootCard.transform, "Example loot ground", 15f, 39f, width - 30f,
                82f, new Color(0.14f, 0.26f, 0.22f), PortWidgets.TealDark, 10f, null, 0f);
            var atlas = Resources.Load<Texture2D>("Redesign/icon-atlas");
            var coinExample = PortWidgets.Picture(lootGround.transform, "Example coin", atlas, 14f, 12f, 49f, 49f);
            // The UV rect shows only the left quarter of the atlas's top third as the coin image.
            coinExample.uvRect = new Rect(0f, 2f / 3f, 0.25f, 1f / 3f);
            PortWidgets.Text(lootGround.transform, "Collect coin example", "→   +10", 69f, 11f,
                width - 105f, 52f, 22, PortWidgets.Amber, TextAnchor.MiddleCenter, true);

            examples.SetPages(new[] { spotlight.gameObject, movementCard.gameObject, lootCard.gameObject });
            return examples;
        }

        private void FitCampColumns195()
        {
            // Fitting applies only when the weapons panel exists, the game uses ground loot and
            // the legacy opening probe is off.
            if (weaponsPanel == null || !game.UsesGroundLoot || LegacyOpeningProbe191) return;
            var leftBottom = screenRoot.Find("Adventure actions") as RectTransform;
            if (leftBottom == null) return;
            // The free height is the depth of the actions block minus fixed 120, 154 and 18
            // reservations. An actions block at y −500 leaves 208, so the panel is 208 tall and
            // its viewport 153.
            var affordable = -leftBottom.anchoredPosition.y - 120 - 154 - 18;
            // Below 92 the panel is forced collapsed. Nothing in this method sets it back to
            // expanded.
            if (affordable < 92) weaponsCollapsed = true;
            if (!weaponsCollapsed)
            {
                var panelHeight = Mathf.Clamp(affordable, 92f, 300f);
                weaponsPanel.rectTransform.sizeDelta = new Vector2(250, panelHeight);
                // The scroll viewport is taken to be the grandparent of `weaponsContent`. The
                // explicit cast throws if that object is not a RectTransform.
                var viewport = (RectTransform)weaponsContent.parent.parent;
                viewport.sizeDelta = new Vector2(viewport.sizeDelta.x, panelHeight - 55);
            }
            else weaponsPanel.rectTransform.sizeDelta = new Vector2(250, 48);
            weaponsContent.parent.parent.gameObject.SetActive(!weaponsCollapsed);
        }

        private void AddHuntReportEntry124()
        {
            // The button is placed at a fixed offset from the right edge and opens the report
            // modal when clicked.
            huntReportEntry124 = PortWidgets.Button(screenRoot, "Hunt report124",
                "JAGDBERICHT", Width - 410, 60, 140, 36, ShowHuntReport124,
                PortWidgets.Teal, PortWidgets.TealDark, 13);
            // Sets visibility and interactability straight after creation, so a button added while
            // no report exists starts hidden.
            RefreshHuntReportEntry124();
        }

        private void RefreshHuntReportEntry124()
        {
            if (huntReportEntry124 == null) return;
            // Only whether a report exists matters here; the report itself is not used.
            var available = game != null && game.TryGetLastHuntReport124(out var report);
            huntReportEntry124.gameObject.SetActive(available);
            // The button stays visible during combat but cannot be clicked. This matches the early
            // return in `ShowHuntReport124`.
            huntReportEntry124.interactable = available && !game.State.inCombat
                && !game.State.autoCombat.active && !game.State.pendingCombatChoice;
        }

        private void AddRunLoot199(Transform panel, float width, PortHuntReport124 report)
        {
            // Counts are paired with material ids by position, so `MaterialsRecovered` must have
            // at least as many entries as `MaterialIds`. Zero counts are dropped, and each
            // remaining one becomes a "+count name" string.
            var materials = PortHuntReport124.MaterialIds
                .Select((id, i) => (id, report.MaterialsRecovered[i]))
                .Where(material => material.Item2 > 0)
                .Select(material => "+" + PortWidgets.Number(material.Item2) + " " + PortLocalization142.Translate(PortLootTree192.Name(material.id)));
            PortWidgets.Text(panel, "Materials recovered199", "Materials recovered", 18, 190, width - 36, 22, 16,
                PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            var recovered = string.Join("   ·   ", materials);
            // An empty join means every count was zero, so the fallback text is shown instead.
            PortWidgets.Text(panel, "Recovered materials list199", recovered.Length == 0 ? "No materials recovered" : recovered,
                18, 216, width - 36, 47, 16, PortWidgets.TealLight, TextAnchor.MiddleCenter);
            // Victory and Death report the coins gathered at the end. Any other outcome reports
            // the coins left on the ground.
            var persistedCoins = report.Outcome == "Victory" || report.Outcome == "Death";
            var coinLabel = persistedCoins ? "Coins gathered at the end: {0}" : "Coins left on the ground: {0}";
            var coinValue = persistedCoins ? report.CoinsCollectedAtEnd : report.CoinsLeftOnGround;
            PortWidgets.Text(panel, "Uncollected coins199", string.Format(PortLocalization142.Translate(coinLabel), PortWidgets.Number(coinValue)),
                18, 269, width - 36, 24, 16, PortWidgets.Muted, TextAnchor.MiddleCenter);
        }

        private void ShowHuntReport124()
        {
            // The modal refuses to open during combat, auto-combat or a pending choice, or when no
            // report exists.
            if (game == null || game.State.inCombat || game.State.autoCombat.active
                || game.State.pendingCombatChoice || !game.TryGetLastHuntReport124(out var report)) return;
            var panel = Modal("LETZTE JAGD", "huntReport124", 1000, 720, false);
            var width = panel.rect.width;
            // Any outcome other than Victory or Death is shown as an abandoned hunt.
            var heading = report.Outcome == "Victory" ? "WÄCHTER BESIEGT" : report.Outcome == "Death" ? "NIEDERLAGE" : "JAGD VERLASSEN";
            PortWidgets.Text(panel, "Hunt124 outcome", heading, 28, 72, width - 56, 30, 20,
                PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            PortWidgets.Text(panel, "Hunt124 context", "Etappe " + report.Stage + "  ·  " + PortBiomes.Get(report.BiomeId).name
                + "  ·  " + PortExpeditions.Get(report.ExpeditionId).name + "  ·  " + Hunt124Mode(report.ChronicleModeId)
                + (report.Focus ? "  ·  Fokusjagd" : ""), 28, 108, width - 56, 28, 16, PortWidgets.Muted,
                TextAnchor.MiddleCenter);
            // Four boxes sit between 28-unit side margins with 12-unit gaps: 28 + 4w + 3·12 + 28 =
            // width. A 1000-wide panel gives 227 per box.
            var metricWidth = (width - 92f) / 4f;
            void Metric(string label, string label2, string value, float x)
            {
                var metric = PortWidgets.Shape(panel, "Hunt124 metric " + label, x, 154, metricWidth, 94,
                    PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 1f);
                PortWidgets.Text(metric.transform, "Hunt124 label " + label, label2, 8, 8, metricWidth - 16, 27, 15, PortWidgets.Muted,
                    TextAnchor.MiddleCenter);
                PortWidgets.Text(metric.transform, "Hunt124 value " + label, value, 8, 39, metricWidth - 16, 42, 27, PortWidgets.Amber,
                    TextAnchor.MiddleCenter, true);
            }
            Metric("damage", "Gegner-HP abgetragen", Hunt124Number(report.DamageApplied), 28);
            Metric("health", "Eigene HP verloren", Hunt124Number(report.HealthLost), 40 + metricWidth);
            Metric("time", "Kampfzeit", report.CombatSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s", 52 + 2 * metricWidth);
            // The total is the sum of `SkillCount` over every listed skill id.
            Metric("skills", "Skills angenommen", report.SkillIds.Sum(report.SkillCount).ToString(), 64 + 3 * metricWidth);
            PortWidgets.Text(panel, "Hunt124 weapons heading", "WAFFEN BEIM START", 28, 274, (width - 80) / 2, 26, 16,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(panel, "Hunt124 allies heading", "BEGLEITER BEIM START", width / 2 + 12, 274, (width - 80) / 2, 26, 16,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(panel, "Hunt124 weapons", Hunt124Names(report.WeaponIds, false), 28, 306, (width - 80) / 2, 90, 16,
                null, TextAnchor.UpperLeft);
            PortWidgets.Text(panel, "Hunt124 allies", Hunt124Names(report.AllyIds, true), width / 2 + 12, 306, (width - 80) / 2, 90, 16,
                null, TextAnchor.UpperLeft);
            PortWidgets.Text(panel, "Hunt124 skill heading", "EINGESETZTE SKILLS", 28, 410, width - 56, 28, 16,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // The scroll content grows by 30 per skill, with a minimum of 132 so a short list
            // still fills the viewport.
            var skills = PortWidgets.Scroll(panel, "Hunt124 skills", 28, 448, width - 56, 132,
                Mathf.Max(132, report.SkillIds.Count * 30));
            if (report.SkillIds.Count == 0)
                PortWidgets.Text(skills, "Hunt124 no skills", "Keine Skills angenommen.", 4, 0, width - 76, 30, 16,
                    PortWidgets.Muted, TextAnchor.MiddleLeft);
            for (var i = 0; i < report.SkillIds.Count; i++)
            {
                var skillId = report.SkillIds[i];
                // The id is searched in skills, then class weapons, then class skills, and the
                // first match wins. An unmatched id is shown raw, followed by its count.
                var definition = PortCatalog.Skills.Concat(PortCatalog.ClassWeapons).Concat(PortCatalog.ClassSkills)
                    .FirstOrDefault(d => d.id == skillId);
                PortWidgets.Text(skills, "Hunt124 skill " + skillId, (definition == null ? skillId : DisplayName(definition))
                    + "  × " + report.SkillCount(skillId), 4, i * 30, width - 76, 30, 16, null, TextAnchor.MiddleLeft);
            }
            PortWidgets.Text(panel, "Hunt124 limits", "HP-Verlust zählt auch vor späterer Heilung. Kampfzeit folgt der Simulation.\nBericht nur für diese Sitzung; nach Neuladen leer.",
                28, 596, width - 56, 58, 14, PortWidgets.Muted, TextAnchor.MiddleCenter);
            PortWidgets.Button(panel, "Hunt124 close", "ZURÜCK", width / 2 - 100, 662, 200, 40, CloseModal,
                PortWidgets.Rust, PortWidgets.AmberDark, 17);
        }

        private string Hunt124Names(IReadOnlyList<string> ids, bool allies)
        {
            if (ids.Count == 0) return allies ? "Ohne Begleiter" : "Ohne Waffen";
            // Weapon ids are resolved against both normal and class weapons. Any id without a
            // definition is shown as the id itself.
            var defs = allies ? PortCatalog.Allies : PortCatalog.Weapons.Concat(PortCatalog.ClassWeapons).ToArray();
            return string.Join(" · ", ids.Select(id => {
                var d = defs.FirstOrDefault(x => x.id == id);
                return d == null ? id : DisplayName(d);
            }));
        }

        private static string Hunt124Number(double value)
        {
            // Uses German grouping with no decimals, so 12345.6 becomes "12.346".
            return value.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));
        }

        private static string Hunt124Mode(string id)
        {
            // Any other id, including null, is shown as the classic chronicle.
            return id == "meteor" ? "Titanenhatz" : id == "brood" ? "Brutsturm"
                : id == "frenzy" ? "Urahn-Rausch" : "Klassische Chronik";
        }

        /// <summary>
        /// Runs one bot step. It targets living enemies, bosses first and then the nearest one, and
        /// scores 16 directions at 22.5° steps, each probed 24 units ahead of the hero.
        /// </summary>
        private static void Hunt124Bot(PortGame game, Hunt124Proof p, float started)
        {
            var state = game.State;
            var hero = new Vector2(state.player.x, state.player.y);
            var target = state.enemies.Where(e => e.health > 0).OrderByDescending(e => e.isBoss)
                .ThenBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
            Vector2 chosenDirection = Vector2.right; float bestScore = float.NegativeInfinity;
            for (var i = 0; i < 16; i++)
            {
                var angle = i * Mathf.PI / 8;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var probe = hero + direction * 24;
                var free = 300f;
                // Clearance is the smallest gap from the probe to any living enemy's edge, capped
                // at 300.
                foreach (var e in state.enemies) if (e.health > 0) free = Mathf.Min(free, Vector2.Distance(probe, new Vector2(e.x, e.y)) - e.radius - state.player.radius);
                // Clearance counts up to 80, times 1.3, so a 50-unit gap scores 65. Probes within
                // 35 of the canvas edge lose 1000.
                var score = Mathf.Min(80, free) * 1.3f; if (probe.x < 35 || probe.y < 35 || probe.x > game.OriginalCanvasWidth - 35 || probe.y > game.OriginalCanvasHeight - 35) score -= 1000;
                // The score drops by the distance from a preferred range: contact plus 25 for a
                // boss, 80 for other enemies. Coming within contact plus 8 costs another 500.
                if (target != null) { var d = Vector2.Distance(probe, new Vector2(target.x, target.y)); score -= Mathf.Abs(d - (target.isBoss ? target.radius + state.player.radius + 25 : 80)); if (d < target.radius + state.player.radius + 8) score -= 500; }
                if (score > bestScore) { bestScore = score; chosenDirection = direction; }
            }
            // Movement is issued even without a target, so the bot still steers toward clearance.
            // An ongoing move is updated rather than restarted.
            if (game.KeyboardMoving) game.UpdateKeyboardMove(chosenDirection); else game.BeginKeyboardMove(chosenDirection);
            if (target == null) return;
            // The skill list is every catalog skill plus one class special. Any class other than
            // warrior or mage gets perfectShot.
            var variants = PortCatalog.Skills.Select(d => d.id).Concat(new[] {
                state.currentClass == "warrior" ? "warriorwhirlwind" : state.currentClass == "mage" ? "meteorStorm" : "perfectShot" });
            foreach (var id in variants)
            {
                // Stops firing skills as soon as combat ends partway through the list.
                if (!state.inCombat) break;
                // Class specials count as usable once their level is above zero. Other skills need
                // to be unlocked.
                var canUse = id == "warriorwhirlwind" || id == "meteorStorm" || id == "perfectShot" ? game.Level(id) > 0 : game.IsSkillUnlocked(id);
                if (!canUse || game.SkillCooldownRemaining(id) > .001f) continue;
                // The heal is saved while health is at or above 75% of maximum.
                if (id == "healSkill" && state.currentHealth >= state.maxHealth * .75f) continue;
                var before = game.SkillCooldownRemaining(id);
                var started2 = game.UseSkill(id);
                var target2 = false;
                // Targeted skills that started are followed by a click on the target's position,
                // and whether that click was accepted is recorded.
                if (started2 && (id == "focusShot" || id == "meteor" || id == "deathMark")) target2 = game.CanvasClick(target.x, target.y);
                // Each attempt is logged with the frame, the seconds since `started`, and the
                // cooldown before and after the use call.
                p.actions.Add(new Hunt124Action { id = id, frame = Time.frameCount, wall = Time.realtimeSinceStartup - started,
                    before = before, after = game.SkillCooldownRemaining(id), accepted = started2, target = target2 });
            }
        }

        private static void Hunt124Require(bool yes, string reason)
        {
            // A false condition throws with a fixed prefix, so a failed check stops the caller
            // with its reason attached.
            if (!yes) throw new InvalidOperationException("PORT_HUNT_REPORT124_FAILED: " + reason);
        }

        private static string Hunt124Offline(PortState s)
        {
            // Joins the nine pending offline values with "|" into one string, so two snapshots can
            // be compared as plain text.
            return string.Join("|", s.pendingOfflineSeconds, s.pendingOfflineKills, s.pendingOfflineCoins,
                s.pendingOfflineXP, s.pendingCrystalShards, s.pendingDarkEssence, s.pendingAncientRunes,
                s.pendingSoulFragments, s.pendingDivineOrbs);
        }
    }
}
