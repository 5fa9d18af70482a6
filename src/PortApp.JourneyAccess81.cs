/*
 * Keeps PortApp's combat and camp screens in step with which journey features the game reports as
 * available, and builds the discovery and encounter-event modals. RecordProgressPurchase194
 * compares a BeforeUpgrade194 snapshot taken before a purchase with a fresh one. When the rank
 * rose, it fills the receipt fields, refreshes progress and animates the pressed button.
 * RefreshJourneyAccess81 runs at most once per 0.3 s of unscaled time and tracks availability for
 * each feature per profile state. It then shows, hides and re-lays out widgets found by name under
 * screenRoot, for the "combat" or "skillTree" screen only. The modal buttons save the chosen
 * encounter event through game and reopen the modal so it shows the new selection.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// The caller passes the snapshot taken before the purchase, and a second snapshot is built
        /// here to diff against it. The receipt fields are written only when the rank actually
        /// rose.
        /// </summary>
        private void RecordProgressPurchase194(string id, BeforeUpgrade194 before, Button button)
        {
            // Nothing is recorded unless the game uses ground loot and LegacyOpeningProbe191 is
            // false.
            if (!game.UsesGroundLoot || LegacyOpeningProbe191)
            {
                return;
            }
            // A purchase that changed nothing leaves after.Rank equal to before.Rank, so it is
            // filtered out by the check below.
            var after = new BeforeUpgrade194(game, id);
            if (after.Rank <= before.Rank)
            {
                return;
            }
            PlayUpgrade196();
            var def = PortCatalog.Find(id);
            // The state object and save path are stored together with the title and detail, so all
            // four receipt fields describe the same profile.
            receiptOwner194 = game.State;
            receiptPath194 = game.ProfileSavePath;
            // Example: a rise from rank 2 to rank 3 gives the translated name, the separator, then
            // "2 → 3".
            receiptTitle194 = PortLocalization142.Translate(CampUpgradeName192(def)) + "  ·  " + before.Rank + " → " + after.Rank;
            PortLootUpgrade committed = PortLootTree192.Find(id);
            // Only the first stat that differs is shown, checked in this fixed order: clicks,
            // strike, damage, health, attack, projectile, critical, critical power, coins, herd,
            // pickup. Floats are compared with Mathf.Approximately so rounding noise does not
            // count. Critical chance is multiplied by 100 to show a percent. For "sword", a strike
            // going from a positive value below 50 to 50 or more (for example 45 → 50) adds a
            // second line. If no stat differs, technique upgrades show a count: dagger 1, or 2
            // with "-2"; other weapons 2, or 3 with "-2".
            receiptDetail194 = after.Clicks != before.Clicks ? ValueChangeText("Movement clicks: ", before.Clicks, after.Clicks, "", 1f) :
                !Mathf.Approximately(after.Strike, before.Strike) ? ValueChangeText("Damage: ", before.Strike, after.Strike, "", 1f) +
                    (id == "sword" && before.Strike > 0f && before.Strike < 50f && after.Strike >= 50f ? "\n" + PortLocalization142.Translate("Featherclaw in one normal hit") : "") :
                !Mathf.Approximately(after.Damage, before.Damage) ? ValueChangeText("Damage: ", before.Damage, after.Damage, "", 1f) :
                !Mathf.Approximately(after.Health, before.Health) ? ValueChangeText("Max Health: ", before.Health, after.Health, "", 1f) :
                !Mathf.Approximately(after.Attack, before.Attack) ? ValueChangeText("Attack Speed: ", before.Attack, after.Attack, "×", 1f) :
                !Mathf.Approximately(after.Projectile, before.Projectile) ? ValueChangeText("Projectile Speed: ", before.Projectile, after.Projectile, "×", 1f) :
                !Mathf.Approximately(after.Critical, before.Critical) ? ValueChangeText("Critical Chance: ", before.Critical, after.Critical, "%", 100f) :
                !Mathf.Approximately(after.CriticalPower, before.CriticalPower) ? ValueChangeText("Critical Damage: ", before.CriticalPower, after.CriticalPower, "×", 1f) :
                !Mathf.Approximately(after.Coins, before.Coins) ? ValueChangeText("Coins: ", before.Coins, after.Coins, "×", 1f) :
                !Mathf.Approximately(after.Herd, before.Herd) ? ValueChangeText("Featherclaw spawn rate: ", before.Herd, after.Herd, "×", 1f) :
                after.Pickup != before.Pickup ? ValueChangeText("Loot pickup radius: ", before.Pickup, after.Pickup, "", 1f) :
                committed != null && committed.Effect == PortLootEffect.Technique ? string.Format(
                    PortLocalization142.Translate(PortWeaponTechniques205.Weapon(id) == "sword" ? "Targets: {0}. Later hits: half damage." :
                        PortWeaponTechniques205.Weapon(id) == "bow" ? "Arrows: {0}. Total damage is shared." : "Redirects: {0}. Later hits: half damage."),
                    PortWeaponTechniques205.Weapon(id) == "dagger" ? (id.EndsWith("-2", StringComparison.Ordinal) ? 2 : 1) : (id.EndsWith("-2", StringComparison.Ordinal) ? 3 : 2)) :
                committed != null ? LocalizedLootEffect192(committed) : PortLocalization142.Translate(def.desc ?? "");
            // Progress is refreshed before any button work, so the refresh still happens when no
            // button is passed.
            RefreshProgress194();
            if (button == null)
            {
                return;
            }
            PortTreeStone197 stone;
            // A button with a PortTreeStone197 plays its own purchase effect. Any other button
            // gets an 80×80 amber pulse instead.
            if (button.TryGetComponent(out stone))
            {
                stone.PlayPurchase();
            }
            else
            {
                AddCampPulse194(button.transform, 80f, 80f, PortWidgets.Amber);
            }
            // The floating label shows the rank gain, so 2 → 3 gives "+1". Its x is half the
            // button's width minus 29, with a 58-wide box.
            var rank = PortWidgets.Text(button.transform, "Committed rank194", "+" + (after.Rank - before.Rank), ((RectTransform)button.transform).rect.width * .5f - 29f, -22f, 58f, 23f, 21, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            rank.gameObject.AddComponent<PortRankRise194>().Play(rank);
        }
        /// <summary>
        /// True only with ground loot, for "sword", once its level has reached
        /// game.SpearRankLimit194 while that limit is below 10. Example: limit 4 and level 4 means
        /// waiting; a limit of 10 never does.
        /// </summary>
        private bool SpearWaiting194(string id) { return game.UsesGroundLoot && id == "sword" && game.Level(id) >= game.SpearRankLimit194 && game.SpearRankLimit194 < 10; }
        /// <summary>
        /// When no defeats remain (zero or less), the hint names the second guardian; otherwise it
        /// shows the text from DefeatProgress197.
        /// </summary>
        private string SpearRankHint194() { return game.NextSpearDefeats197 <= 0 ? "Defeat the second guardian." : DefeatProgress197(); }

        /// <summary>
        /// Callers can simply return on false, because the player has already been notified with
        /// the feature's title and requirement.
        /// </summary>
        private bool RequireFeature81(PortJourneyFeature feature)
        {
            var access = game.Access(feature);
            if (access.Available)
                return true;
            Notify(access.Title + " · " + access.Requirement);
            return false;
        }

        /// <summary>
        /// Meant to be called repeatedly. The profile tracking and feature notices run in every
        /// journey pass; after that, only the "combat" or "skillTree" branch does any work.
        /// </summary>
        private void RefreshJourneyAccess81()
        {
            // Unscaled time keeps the 0.3 s throttle running while timeScale is zero. A null game
            // or screenRoot skips the whole pass without moving the timestamp.
            if (game == null || screenRoot == null || Time.unscaledTime < nextAccessRefresh81)
                return;
            nextAccessRefresh81 = Time.unscaledTime + 0.3f;
            // A different State object means another profile. Clearing the recorded availability
            // stops that profile's already-open features from being announced as new, because the
            // first pass only records without notifying.
            if (!ReferenceEquals(accessProfile81, game.State))
            {
                accessProfile81 = game.State;
                previousAccess81.Clear();
            }
            // Outside journey mode the throttle and profile tracking above are still updated, but
            // no widget changes.
            if (!game.IsJourney)
                return;

            // A notice fires only on a false → true change seen on "skillTree" while
            // LegacyOpeningProbe191 is set. A feature seen for the first time is only recorded.
            foreach (PortJourneyFeature feature in Enum.GetValues(typeof(PortJourneyFeature)))
            {
                var available = game.Access(feature).Available;
                bool previous;
                if (LegacyOpeningProbe191 && previousAccess81.TryGetValue(feature, out previous) && !previous && available && currentScreen == "skillTree")
                    Notify("NEU ENTDECKT · " + game.Access(feature).Title);
                // The value is recorded on every screen, so a feature that opens while another
                // screen is showing is never announced later.
                previousAccess81[feature] = available;
            }

            if (currentScreen == "combat")
            {
                var showSkillDock = false;
                // The dock counts as needed as soon as VisibleCombatSkills yields one item; the
                // loop stops at that first item.
                foreach (PortLevel ignored in VisibleCombatSkills())
                {
                    showSkillDock = true;
                    break;
                }
                if (combatBar != null)
                {
                    // combatBar must sit two levels deep; its grandparent is the object that gets
                    // toggled.
                    combatBar.parent.parent.gameObject.SetActive(showSkillDock);
                }
                var waitingForFirstGuardian = game.State.bossSpawned && game.FirstGuardianPursues194;
                // Without ground loot this is always true. With ground loot it holds only before
                // HasReturnedFromHunt194, and while the combat timer is under 8 s or the first
                // guardian is pursuing. Example: timer 5 with no return gives true; timer 10 with
                // no pursuit gives false.
                var undiscoveredGloop = !game.UsesGroundLoot || (!game.HasReturnedFromHunt194 && (game.State.combatTimer < 8f || waitingForFirstGuardian));
                // The first-hunt guide gives way to the skill dock and to PressureVentDock92.
                var showFirstGuide = !showSkillDock && !PressureVentDock92 && undiscoveredGloop;
                // The dock frame stays visible whenever any dock content applies, and always when
                // ground loot is off.
                bool showAny = showSkillDock || showFirstGuide || PressureVentDock92 || FrostWindowDock126 || !game.UsesGroundLoot;

                var skillDock = screenRoot.Find("Skill dock");
                if (skillDock != null)
                {
                    skillDock.gameObject.SetActive(showAny);
                }
                var title = screenRoot.Find("Skill dock title");
                if (title != null)
                {
                    title.gameObject.SetActive(showAny);
                    // The title shows the skills key hint when skills exist, otherwise the
                    // first-hunt heading.
                    title.GetComponent<Text>().text = showSkillDock ? "SKILLS · 1–0 / Q" : "DIE ERSTE JAGD";
                }
                // The note is created once and then found by name on later passes, so it is never
                // duplicated.
                if (showFirstGuide && screenRoot.Find("First hunt note81") == null)
                {
                    PortWidgets.Text(screenRoot, "First hunt note81", game.UsesGroundLoot
                        ? "We gather ground loot when the hunt ends. You can still pick it up early with the mouse."
                        : "Brisato greift selbst an. Du bestimmst den Weg. Klicke auf freien Boden.",
                        Width - 199f, 145f, 176f, 192f, 16, PortWidgets.Muted, TextAnchor.UpperLeft, false);
                }
                var hint = screenRoot.Find("First hunt note81");
                if (hint != null)
                {
                    hint.gameObject.SetActive(showFirstGuide);
                    // In ground-loot mode the text is reset on every pass, switching to the
                    // guardian instruction while the guardian is pursuing.
                    if (game.UsesGroundLoot)
                    {
                        hint.GetComponent<Text>().text = waitingForFirstGuardian
                            ? "The guardian follows your position. Click outside the marked area."
                            : "We gather ground loot when the hunt ends. You can still pick it up early with the mouse.";
                    }
                }
                // The apex controls appear only when legacyJourney exists and has completed stage
                // 20.
                var apexUnknown = legacyJourney != null && legacyJourney.HasCompletedStage(20);
                if (apexButton != null)
                {
                    apexButton.gameObject.SetActive(apexUnknown);
                }
                if (apexMeter != null)
                {
                    apexMeter.gameObject.SetActive(apexUnknown);
                }
                if (chronicleHud != null)
                {
                    chronicleHud.transform.parent.gameObject.SetActive(game.Access(PortJourneyFeature.Chronicle).Available);
                }
                // Returning here skips the skillTree layout below.
                return;
            }
            if (currentScreen != "skillTree")
                return;

            bool showSkills = game.Access(PortJourneyFeature.Skills).Available;
            bool showClasses = game.Access(PortJourneyFeature.Classes).Available;
            bool showPrestige = game.Access(PortJourneyFeature.Prestige).Available;
            if (skillsButton != null) skillsButton.gameObject.SetActive(showSkills);
            if (classButton != null)
            {
                classButton.gameObject.SetActive(showClasses);
                // An empty class, or the pending-selection marker, shows the choose-class prompt.
                // Any other value shows the class name with the tree suffix.
                classButton.GetComponentInChildren<Text>().text = string.IsNullOrEmpty(game.State.currentClass) || game.State.currentClass == "PENDING_CLASS_SELECTION"
                    ? "KLASSE WÄHLEN"
                    : PortNames.ClassName(game.State.currentClass) + " · BAUM";
            }
            if (prestigeButton != null) prestigeButton.gameObject.SetActive(showPrestige);
            if (prestigeUpgradesButton != null) prestigeUpgradesButton.gameObject.SetActive(showPrestige);

            var progression = screenRoot.Find("Progression");
            if (progression != null)
            {
                progression.gameObject.SetActive(showSkills || showClasses || showPrestige);
                // Active cards stack 55 apart from y −43 in the order prestige, prestige upgrades,
                // skills, class. Example: three active cards sit at −43, −98 and −153, and the
                // panel height is 43 + 3×55 = 208. With none active the height is 80.
                int visibleCards = 0;
                foreach (var button in new[] { prestigeButton, prestigeUpgradesButton, skillsButton, classButton })
                {
                    if (button == null || !button.gameObject.activeSelf) continue;
                    ((RectTransform)button.transform).anchoredPosition = new Vector2(12f, -43f - visibleCards * 55f);
                    visibleCards++;
                }
                ((RectTransform)progression).sizeDelta = new Vector2(230f, Mathf.Max(80, 43 + visibleCards * 55));
            }

            var resources = screenRoot.Find("Resources");
            if (resources != null)
            {
                // The index order here matches "Resource icon i" and resourceValues[i]; the loop
                // below covers all eight.
                var values = new[] { game.State.coins, game.State.bossTokens, game.State.crystalShards, game.State.darkEssence, game.State.ancientRunes, game.State.soulFragments, game.State.divineOrbs, game.State.prestigePoints };
                int visibleResources = 0;
                for (int i = 0; i < 8; i++)
                {
                    // Coins always show. The others show when above zero; in addition, boss tokens
                    // show once Allies is available and prestige points once prestige is
                    // available.
                    bool visible = i == 0 || values[i] > 0 || (i == 1 && game.Access(PortJourneyFeature.Allies).Available) || (i == 7 && showPrestige);
                    var icon = resources.Find("Resource icon " + i);
                    if (icon != null)
                    {
                        icon.gameObject.SetActive(visible);
                        if (visible)
                        {
                            ((RectTransform)icon).anchoredPosition = new Vector2(16f, -10f - visibleResources * 35f);
                        }
                    }
                    if (resourceValues[i] != null)
                    {
                        resourceValues[i].gameObject.SetActive(visible);
                        if (visible)
                        {
                            resourceValues[i].rectTransform.anchoredPosition = new Vector2(58f, -10f - visibleResources * 35f);
                        }
                    }
                    // Only visible rows advance the slot, so rows stack 35 apart with no gaps.
                    // Coins alone gives a panel height of 20 + 35 = 55.
                    if (visible) visibleResources++;
                }
                ((RectTransform)resources).sizeDelta = new Vector2(230f, 20f + visibleResources * 35f);
            }

            var ally = screenRoot.Find("Allies");
            if (ally != null) ally.gameObject.SetActive(game.Access(PortJourneyFeature.Allies).Available);

            var regions = screenRoot.Find("Field navigation");
            if (regions != null)
            {
                // The names and features are paired by index.
                var regionNames = new[] { "Expeditions", "Biomes", "Bestiary", "Excavation", "Field trials" };
                var regionFeatures = new[] { PortJourneyFeature.HuntStyles, PortJourneyFeature.AmberSavanna, PortJourneyFeature.Bestiary, PortJourneyFeature.Excavation, PortJourneyFeature.FieldTrials };
                // Available regions are counted first so the width can be split before any card is
                // placed.
                int visibleRegions = 0;
                for (int i = 0; i < regionNames.Length; i++)
                    if (game.Access(regionFeatures[i]).Available) visibleRegions++;
                regions.gameObject.SetActive(visibleRegions > 0);
                int visibleRegionIndex = 0;
                float available = ((RectTransform)regions).rect.width;
                for (int i = 0; i < regionNames.Length; i++)
                {
                    var card = regions.Find(regionNames[i]);
                    if (card == null) continue;
                    bool visible = game.Access(regionFeatures[i]).Available;
                    card.gameObject.SetActive(visible);
                    if (!visible) continue;
                    var rect = (RectTransform)card;
                    // The width minus 10 of padding on each side and 8 between cards is shared
                    // equally. Example: width 500 with 3 cards gives (500 − 20 − 16) / 3 ≈ 154.7,
                    // placed at x 10, 172.7 and 335.3.
                    float cardWidth = (available - 20f - (visibleRegions - 1) * 8f) / Mathf.Max(1, visibleRegions);
                    rect.anchoredPosition = new Vector2(10f + visibleRegionIndex * (cardWidth + 8f), -32f);
                    rect.sizeDelta = new Vector2(cardWidth, 33f);
                    visibleRegionIndex++;
                }
            }
            RefreshMovementPath137();

            // These camp sections are driven only while LegacyOpeningProbe191 is false.
            if (!LegacyOpeningProbe191)
            {
                // Collection and chronicle rows expand only after broader discovery, avoiding an early wall of empty shelves.
                var bestiary = game.Access(PortJourneyFeature.Bestiary).Available;
                var archive = game.State.playerLevel >= 2 || game.Access(PortJourneyFeature.Chronicle).Available;
                // In ground-loot mode AchievementsVisible199 decides. Otherwise achievements
                // appear with the bestiary, or after at least 5 upgrade purchases.
                SetCampSection191("Achievements", game.UsesGroundLoot ? AchievementsVisible199() : bestiary || game.State.achievementStats.upgradesPurchased >= 5);
                // Weapon Stats opens after the chronicle/level milestone, or earlier once the hunt exposes loot rules.
                SetCampSection191("Weapon Stats", archive || (game.UsesGroundLoot && (game.Level("bow") > 0 || game.Level("dagger") > 0)));
                SetCampSection191("Player Stats", archive || game.UsesGroundLoot);
                SetCampSection191("Tree explorer search", archive);
                // When archive is true, the results' visibility is left untouched here.
                if (!archive)
                    SetCampSection191("Tree explorer results", false);
                SetCampSection191("Journey discoveries 81", bestiary);
                if (!game.UsesGroundLoot)
                    SetCampSection191("Camp tip", !game.Access(PortJourneyFeature.Allies).Available);

                // Level selection appears once a stage above 1 is unlocked.
                SetJourneyNavigation81("Select Level", game.State.maxStageUnlocked > 1);
            }
            SetJourneyNavigation81("Chronicle", game.Access(PortJourneyFeature.Chronicle).Available);

            SetJourneyNavigation81("Savanna rest", game.Access(PortJourneyFeature.SavannaRest).Available);
            SetJourneyNavigation81("Fossil workshop", game.Access(PortJourneyFeature.FossilWorkshop).Available);
            // The auto button also stays visible while auto combat is active, even if AutoHunt
            // reports unavailable.
            if (autoButton != null) autoButton.gameObject.SetActive(game.Access(PortJourneyFeature.AutoHunt).Available || game.State.autoCombat.active);
        }


        /// <summary>
        /// Transform.Find matches only direct children of screenRoot unless a slash path is given.
        /// A missing name is ignored.
        /// </summary>
        private void SetCampSection191(string name, bool visible)
        {
            var target = screenRoot.Find(name);
            if (target != null)
            {
                target.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// This searches every descendant Button, including inactive ones, so a hidden button can
        /// be found and shown again. Every button with exactly this name is toggled.
        /// </summary>
        private void SetJourneyNavigation81(string name, bool visible)
        {
            foreach (var button in screenRoot.GetComponentsInChildren<Button>(true))
            {
                if (button.name == name) button.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// The button's name is the one that RefreshJourneyAccess81 shows or hides by bestiary
        /// availability.
        /// </summary>
        private void AddDiscoveryNavigation81()
        {
            if (currentScreen != "skillTree")
                return;
            PortWidgets.Button(screenRoot, "Journey discoveries 81", "ENTDECKUNGEN", 270f, 64f, 214f, 32f, ShowDiscoveries81,
                PortWidgets.TealDark, PortWidgets.TealDark, 14);
        }

        private void ShowDiscoveries81()
        {
            var modal = Modal("NYRAS ENTDECKUNGEN · Eine Welt, die mit dir wächst", "discoveries81", 1040f, 720f);
            float width = modal.rect.width;
            PortWidgets.Text(modal, "Discovery explanation81",
                "Hier findest du die Möglichkeiten, die du auf deiner Reise schon entdeckt hast.",
                25f, 76f, width - 50f, 38f, 17, PortWidgets.TealLight, TextAnchor.MiddleCenter, false);
            // The encounter events button is added only when that feature is available.
            if (game.Access(PortJourneyFeature.EncounterEvents).Available)
                PortWidgets.Button(modal, "Encounter events 81", "REVIEREREIGNISSE", 25f, modal.rect.height - 61f, 260f, 40f,
                    ShowEncounterEvents81, PortWidgets.AmberDark, PortWidgets.Rust, 15);

            var sections = new[] {
                PortJourneyFeature.Skills, PortJourneyFeature.Classes, PortJourneyFeature.Prestige,
                PortJourneyFeature.Bestiary, PortJourneyFeature.Allies, PortJourneyFeature.AmberSavanna,
                PortJourneyFeature.HuntStyles, PortJourneyFeature.Excavation, PortJourneyFeature.EncounterEvents,
                PortJourneyFeature.FocusHunt112, PortJourneyFeature.FrostHollows, PortJourneyFeature.FossilCavern,
                PortJourneyFeature.EmberCoast, PortJourneyFeature.StarMarsh, PortJourneyFeature.AutoHunt };
            // Outside journey mode, or with LegacyOpeningProbe191 set, every feature is listed.
            // Otherwise only available ones are kept, and an empty list shows a hint about the
            // first defeat instead.
            if (game.IsJourney && !LegacyOpeningProbe191)
            {
                var available = sections.Where(feature => game.Access(feature).Available).ToArray();
                if (available.Length == 0)
                    PortWidgets.Text(modal, "Next discovery", "Besiege dein erstes Wesen, um das Bestiarium zu öffnen.",
                        45f, 139f, width - 90f, 52f, 18, PortWidgets.Amber, TextAnchor.MiddleCenter, false);
                sections = available;
            }
            // Each card takes 83 of scroll height: 73 for the card plus 10 of gap.
            var list = PortWidgets.ScrollVisible(modal, "Discoveries81 scroll", 25f, 126f, width - 50f, modal.rect.height - 214f, sections.Length * 83);
            for (int order = 0; order < sections.Length; order++)
            {
                var access = game.Access(sections[order]);
                float cardWidth = width - 86f;
                var card = PortWidgets.Shape(list, "Discovery81 " + sections[order], 0f, order * 83f, cardWidth, 73f,
                    PortWidgets.PanelTop, PortWidgets.PanelBottom, 9f, access.Available ? PortWidgets.TealLight : PortWidgets.TealDark);
                // The state label shows a stage number when RequiredStage is above 0 and the
                // feature is unavailable, otherwise a "soon" label. Unavailable cards appear only
                // in the unfiltered list.
                PortWidgets.Text(card.transform, "Discovery state", access.Available ? "ENTDECKT" : access.RequiredStage > 0 ? "ETAPPE " + access.RequiredStage : "BALD", 12f, 17f, 128f, 25f, 14,
                    access.Available ? PortWidgets.TealLight : PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(card.transform, "Discovery title", access.Title, 154f, 8f, cardWidth - 166f, 25f, 18,
                    PortWidgets.Amber, TextAnchor.MiddleLeft, true);
                PortWidgets.Text(card.transform, "Discovery requirement", access.Available ? "Im Lager verfügbar. Die Regeln deiner Jagd bleiben sichtbar." : access.Requirement, 154f, 36f, cardWidth - 166f, 29f,
                    15, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            }
        }

        private void ShowEncounterEvents81()
        {
            // The select buttons reopen this modal after saving, so the feature check runs again
            // on each reopen.
            if (!RequireFeature81(PortJourneyFeature.EncounterEvents))
                return;
            var modal = Modal("REVIEREREIGNISSE · Wähle eine freiwillige Handlung", "events81", 1260f, 740f);
            float width = modal.rect.width;
            // Three equal columns: 86 is 25 of margin on each side plus two 18 gaps. Column k
            // starts at 25 + k × (column + 18).
            float column = (width - 86f) / 3f;
            var trailCard = PortWidgets.Shape(modal, "Funkenpfad card81", 25f, 87f, column, 490f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.AmberDark);
            var ventCard = PortWidgets.Shape(modal, "Glutventil card92", 43f + column, 87f, column, 490f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealDark);
            var frostCard = PortWidgets.Shape(modal, "Frost window card126", 61f + column * 2f, 87f, column, 490f,
                PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight);
            PortWidgets.Picture(trailCard.transform, "Event illustrated map81",
                Resources.Load<Texture2D>("Redesign/arena-star-marsh81"), 0f, 0f, column, 107f);
            PortWidgets.Picture(ventCard.transform, "Pressure vent map92",
                Resources.Load<Texture2D>("Redesign/arena-ember-coast81"), 0f, 0f, column, 107f);
            PortWidgets.Picture(frostCard.transform, "Frost window map126",
                Resources.Load<Texture2D>("Redesign/arena-frost"), 0f, 0f, column, 107f);
            PortWidgets.Text(trailCard.transform, "Event heading81", "FUNKENPFAD", 16f, 116f, column - 32f, 30f, 22,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(trailCard.transform, "Event explanation81",
                "Drei Leuchtzeichen erreichen. Jedes bleibt 9 Sekunden; ein verpasstes Zeichen startet den Pfad nach kurzer Pause neu.\n\nEin voller Pfad heilt bis zu 10% deiner maximalen HP und friert nahe gewöhnliche Gegner kurz ein.",
                16f, 158f, column - 32f, 255f, 16, Color.white, TextAnchor.UpperLeft, false);
            PortWidgets.Text(ventCard.transform, "Pressure vent heading92", "GLUTVENTIL", 16f, 116f, column - 32f, 30f, 22,
                PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(ventCard.transform, "Pressure vent explanation92", "Glutküste · Standard-Jagdstil · klassische Chronik. Nach 6 Sekunden bereit.\n\nIm Ring: G / Button lädt, erneuter Druck lässt ab. Ab 0,8 s: 1 s Kontaktschutz. Bei 1,8–2,6 s: 2,5 s. Zu früh gelöst: verbraucht. Überladen: 4 s Pause.",
                16f, 158f, column - 32f, 255f, 16, Color.white, TextAnchor.UpperLeft, false);
            PortWidgets.Text(frostCard.transform, "Frost heading126", "FROSTFENSTER", 16f, 116f, column - 32f, 30f, 22,
                PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(frostCard.transform, "Frost explanation126", "Frostsenken · Standard · klassische Chronik.\nA und B: je 6 s Vorwarnung, Start nach 6 s.\n\nHineinklicken, Gegner locken, ganz heraus! Gewöhnliche Gegner im Kreis erstarren 1,2 s. Kontakt bleibt gefährlich.\n\nNach Pause neu betreten; Klicks bleiben verbraucht. Verpasst: keine Zusatzstrafe.",
                16f, 158f, column - 32f, 255f, 16, Color.white, TextAnchor.UpperLeft, false);

            // Choosing is blocked during combat, while a combat choice is pending, and while auto
            // combat is active.
            bool canSelect = !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active;
            // On success the choice is saved and the modal reopens so the labels show the new
            // selection. On failure the player is notified.
            PortWidgets.Button(trailCard.transform, "Enable encounter81", game.SelectedEncounterEventId == "trailRoute" ? "FUNKENPFAD · GEWÄHLT" : "FUNKENPFAD AKTIVIEREN",
                16f, 430f, column - 32f, 44f, () => {
                    if (game.SetEncounterEvent("trailRoute"))
                        ShowEncounterEvents81();
                    else Notify("Ereignis konnte nicht gespeichert werden.");
                }, PortWidgets.AmberDark, PortWidgets.Rust, 16).interactable = canSelect;
            // The vent needs journey mode and EmberCoast access; otherwise its button stays
            // disabled and shows the locked label.
            var ventUnlocked = game.IsJourney && game.Access(PortJourneyFeature.EmberCoast).Available;
            PortWidgets.Button(ventCard.transform, "Enable pressure vent92", game.SelectedEncounterEventId == "pressureVent" ? "GLUTVENTIL · GEWÄHLT" : ventUnlocked ? "GLUTVENTIL AKTIVIEREN" : "GLUTKÜSTE NOCH GESPERRT",
                16f, 430f, column - 32f, 44f, () => {
                    if (game.SetEncounterEvent("pressureVent"))
                        ShowEncounterEvents81();
                    else Notify("Ventilauswahl konnte nicht gespeichert werden.");
                }, PortWidgets.Teal, PortWidgets.TealDark, 16).interactable = canSelect && ventUnlocked;
            // Both the frost label and the interactable flag follow CanSelectFrostWindow126.
            PortWidgets.Button(frostCard.transform, "Enable frost window126", game.SelectedEncounterEventId == "frostWindow126" ? "FROSTFENSTER · GEWÄHLT" : game.CanSelectFrostWindow126 ? "FROSTFENSTER AKTIVIEREN" : "GESPEICHERTER SIEG 5 FEHLT",
                16f, 430f, column - 32f, 44f, () => {
                    if (game.SetEncounterEvent("frostWindow126"))
                        ShowEncounterEvents81();
                    else Notify("Frostauswahl konnte nicht gespeichert werden.");
                }, PortWidgets.Teal, PortWidgets.TealDark, 16).interactable = canSelect && game.CanSelectFrostWindow126;
            PortWidgets.Text(modal, "Event rules81",
                "Nur ein Ereignis je Jagd · keine Extrawährung · Auswahl bleibt bis zur Änderung gespeichert.\nFrostfenster: zwei Versuche. Kein Schutz vor Kontakt, Bossen, Elites oder bezauberten Gegnern.",
                25f, 590f, width - 50f, 57f, 16, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            // Unlike the other choices, a failed save here gives no notice.
            PortWidgets.Button(modal, "Disable encounter81", game.SelectedEncounterEventId == "off" ? "OHNE EREIGNIS · GEWÄHLT" : "OHNE EREIGNIS",
                25f, modal.rect.height - 58f, (width - 68f) / 2f, 40f, () => {
                    if (game.SetEncounterEvent("off"))
                        ShowEncounterEvents81();
                }, PortWidgets.TealDark, PortWidgets.TealDark, 16).interactable = canSelect;
            // This reuses the modal's own "Close" child and resizes it to match the off button, 18
            // to its right. Example: width 1260 gives two 596-wide buttons, at x 25 and x 639.
            var close = (RectTransform)modal.Find("Close");
            close.anchoredPosition = new Vector2(43f + (width - 68f) / 2f, -modal.rect.height + 58f);
            close.sizeDelta = new Vector2((width - 68f) / 2f, 40f);
            close.GetComponentInChildren<Text>().text = "SCHLIESSEN";
        }
    }
}
