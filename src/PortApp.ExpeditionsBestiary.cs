/*
 * Builds the field UI on the app's own screen: a navigation bar, an expedition picker, a live
 * hunt-objective panel, and a bestiary grid that reads creature records from fieldJournal. It also
 * holds test drivers. ExpansionSmoke walks each non-standard expedition through launch, kills,
 * skill casts and the boss settlement, calling private PortGame methods through reflection and
 * saving screenshots. Excavation102Click proves that a button really receives a pointer click.
 * RefreshExpeditionHud is the single place that writes fieldNavigationLabel and expeditionHud, so
 * the builders call it after creating those widgets. OnDestroy unsubscribes from game events and
 * releases the journal, journey and trail objects.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Reflection;
using UnityEngine.Rendering;
#pragma warning disable 618
namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    /// <summary>
    /// Simulates a real left click: it raycasts at the button's on-screen centre and fires
    /// pointerClick on whatever the EventSystem hits first. It throws unless that handler is the
    /// button itself. The raycaster is switched on for the probe and restored in finally, even when
    /// the check throws. p.raycasts counts only successful probes.
    /// </summary>
    private static void Excavation102Click(UnityEngine.UI.Button button, UnityEngine.EventSystems.EventSystem es, UnityEngine.UI.GraphicRaycaster ray, Excavation102Proof p)
    {
        // This precondition is checked before the raycaster is touched, so a failure here leaves
        // ray.enabled unchanged.
        Excavation102Require(button != null && button.interactable && button.gameObject.activeInHierarchy, "native interactable target");
        bool wasEnabled = ray.enabled;
        try
        {
            ray.enabled = true;
            // Layout is flushed first so the rect and its world position match what would be
            // drawn.
            UnityEngine.Canvas.ForceUpdateCanvases();
            UnityEngine.RectTransform rt = (UnityEngine.RectTransform)button.transform;
            // Passing a null camera uses the world point as the screen point, which suits a Screen
            // Space - Overlay canvas.
            UnityEngine.Vector2 screen = UnityEngine.RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
            UnityEngine.EventSystems.PointerEventData data = new UnityEngine.EventSystems.PointerEventData(es) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left, position = screen };
            System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
            // RaycastAll sorts its results, so index 0 is the topmost graphic under the point.
            es.RaycastAll(data, results);
            // ExecuteHierarchy climbs from the hit object to the first ancestor that handles
            // pointer clicks, runs the handler and returns that ancestor. A hit on a child label
            // therefore still resolves to its button.
            UnityEngine.GameObject handler = results.Count > 0 ? UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler) : null;
            // The trace line is recorded before the identity check, so a failing probe still
            // leaves its entry in p.pointers.
            p.pointers.Add(button.name + " first=" + (results.Count > 0 ? results[0].gameObject.name : "none") + " handler=" + (handler != null ? handler.name : "none"));
            Excavation102Require(handler == button.gameObject, "actual first raycast handler identity " + button.name);
            p.raycasts++;
        }
        finally { ray.enabled = wasEnabled; }
    }
    /// <summary>
    /// Assertion helper. It throws InvalidOperationException with a fixed prefix and the given
    /// reason, and does nothing when the condition holds.
    /// </summary>
    private static void Excavation102Require(bool yes, string why)
    {
        if (!yes) throw new InvalidOperationException("PORT_EXCAVATION_GUARD102_FAILED: " + why);
    }
    /// <summary>
    /// Coroutine that drives the game through scripted fixtures and takes screenshots into
    /// directory. Every check throws an Exception with a failure prefix, which ends the coroutine
    /// at that point. It changes the live game state: level, unlocked skills, enemies, health and
    /// the journey.
    /// </summary>
    private IEnumerator ExpansionSmoke(string directory)
    {
        game.State.playerLevel = 100;
        Call("UnlockSkill", new object[] { "freezeSkill" });
        Call("UnlockSkill", new object[] { "healSkill" });
        SmokeButton("Expeditions");
        yield return CaptureSmoke(directory, "16-expedition-board.png");
        CloseModal();
        // The lookups include non-public instance methods. If a name is not found, GetMethod
        // returns null and the first Invoke throws.
        MethodInfo damage = typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo spawn = typeof(PortGame).GetMethod("SpawnEnemy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo bossSpawn = typeof(PortGame).GetMethod("SpawnBoss", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Each pass reopens the picker and selects by button name. A modal is therefore shown
        // before every SmokeButton lookup.
        foreach (string id in new[] { "stampede", "amberStorm", "fossilTrial" })
        {
            ShowExpeditions();
            yield return new WaitForSecondsRealtime(0.2f);
            SmokeButton("Choose expedition " + id);
            yield return CaptureSmoke(directory, "17-" + id + "-selected.png");
            SmokeButton("Launch expedition");
            // A pending combat buff choice is resolved with the first offered id so the launch can
            // proceed.
            if (game.State.pendingCombatChoice) { Call("ChooseCombatBuff", new object[] { game.State.buffChoiceIds[0] }); CloseModal(); }
            yield return new WaitForSecondsRealtime(0.4f);
            if (!game.State.inCombat || game.ActiveExpedition.id != id) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: selected mode did not launch " + id);
            // Clearing the enemy list means Last() below always returns the enemy just spawned.
            game.State.enemies.Clear();
            int defeatsBefore = combatView.DefeatVfxCount;
            // CreatureIds[k % 4] cycles the first four ids; a target of 6 spawns ids 0,1,2,3,0,1.
            // Setting health to 1 and then dealing 10 damage makes each hit lethal.
            for (int k = 0; k < game.ExpeditionKillTarget; k++)
            {
                spawn.Invoke(game, new object[] { CreatureIds[k % 4] });
                PortEnemy victim = game.State.enemies.Last();
                victim.health = 1; victim.maxHealth = 1;
                damage.Invoke(game, new object[] { victim, 10f, victim.x, victim.y, false });
            }
            // Health is put at half of the maximum before the two skill casts.
            game.State.currentHealth = game.State.maxHealth * 0.5f;
            CastDesktopSkill("freezeSkill");
            CastDesktopSkill("healSkill");
            yield return CaptureSmoke(directory, "18-" + id + "-objectives.png");
            // Progress must reach the kill target and at least 2 skill casts, matching the freeze
            // and heal casts above.
            if (game.State.expeditionKills < game.ExpeditionKillTarget || game.State.expeditionSkillCasts < 2) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: actual task progress " + id);
            // Each fixture kill must have raised DefeatVfxCount by one, and the peak draw commands
            // for skill effects must stay at or under 320.
            if (combatView.DefeatVfxCount - defeatsBefore < game.ExpeditionKillTarget || combatView.PeakSkillVfxDrawCommands > 320) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: defeat feedback/budget " + id);
            bossSpawn.Invoke(game, null);
            // Last(x => x.isBoss) throws if SpawnBoss added no boss. The boss is then one-shot the
            // same way as the creatures.
            PortEnemy boss = game.State.enemies.Last(x => x.isBoss); boss.health = 1; boss.maxHealth = 1; damage.Invoke(game, new object[] { boss, 10f, boss.x, boss.y, false });
            yield return CaptureSmoke(directory, "19-" + id + "-settlement.png");
            // The settlement must be a victory with some coins and exactly one boss token.
            if (!game.State.expeditionVictory || game.State.expeditionCoinsAwarded <= 0 || game.State.expeditionBossTokensAwarded != 1) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: real settlement " + id);
            yield return new WaitForSecondsRealtime(4.1f);
        }
        ShowBestiary(0);
        yield return CaptureSmoke(directory, "20-bestiary-discovered.png");
        CloseModal();
        // Save then Load must keep the discovered count, and at least four entries must be
        // discovered by now.
        fieldJournal.Save();
        int discovered = fieldJournal.Discovered;
        fieldJournal.Load();
        if (discovered < 4 || fieldJournal.Discovered != discovered) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: journal discovery/reload.");
        ShowDesktopHelp();
        yield return CaptureSmoke(directory, "21-keyboard-help.png");
        CloseModal();
        // The profile path is redirected to a tick-stamped file in directory, so the journey
        // fixture writes its own file. The original path is put back before StartAdventure.
        string originalSave = game.SavePathOverride;
        game.SavePathOverride = Path.Combine(directory, "journey-fixture-" + DateTime.UtcNow.Ticks + ".json");
        Call("StartJourney", new object[0]);
        ShowScreen("skillTree");
        yield return CaptureSmoke(directory, "22-fresh-journey.png");
        // A fresh journey must start at level 1, with 0 coins and only stage 1 unlocked, despite
        // the level-100 grant above.
        if (game.State.playerLevel != 1 || game.State.coins != 0 || game.State.maxStageUnlocked != 1) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: fresh journey has debug grants.");
        game.Save();
        // Starting the journey again after the save must still give level 1 and 0 coins.
        Call("StartJourney", new object[0]);
        if (game.State.playerLevel != 1 || game.State.coins != 0) throw new Exception("PORT_EXPANSION_SMOKE_FAILED: journey reload grants.");
        game.SavePathOverride = originalSave; Call("StartAdventure", new object[0]);
        yield return NewContentSmoke(directory);
        Debug.Log("PORT_EXPANSION_SMOKE_OK: 3 actual mode launches, real spawned creature kills, successful casts, boss fixtures, one-time contract result, collection reload, separate level-1 Journey; fixtures are not organic playthroughs.");
    }
    /// <summary>
    /// Creature entries come first, then one entry per boss, with ids boss1..bossN.
    /// </summary>
    private static int BestiaryEntryCount => CreatureIds.Length + PortCatalog.BossNames.Length;
    /// <summary>
    /// True only when a journal exists and its storage is in one of three problem states.
    /// </summary>
    private bool JournalNeedsAttention100 =>
        fieldJournal != null && (fieldJournal.StorageState == PortJournalStorageState.Protected || fieldJournal.StorageState == PortJournalStorageState.SaveFailed || fieldJournal.StorageState == PortJournalStorageState.BindingBlocked);
    /// <summary>
    /// An entry counts as discovered once it has an encounter or a defeat; a missing record counts
    /// as undiscovered. fieldJournal must not be null here.
    /// </summary>
    private bool BestiaryEntryDiscovered(string id)
    {
        PortCreatureRecord r = fieldJournal.Get(id);
        return r != null && (r.encounters > 0 || r.defeats > 0);
    }
    /// <summary>
    /// Iterates the same ids that BestiaryEntryCount counts, so the result never exceeds that
    /// total.
    /// </summary>
    private int BestiaryDiscoveredCount
    {
        get
        {
            int count = 0;
            foreach (string id in CreatureIds) if (BestiaryEntryDiscovered(id)) count++;
            for (int i = 1; i <= PortCatalog.BossNames.Length; i++) if (BestiaryEntryDiscovered("boss" + i)) count++;
            return count;
        }
    }
    /// <summary>
    /// Any id other than the three listed, "standard" included, gets the classic-hunt name.
    /// ExpeditionIcon falls back the same way.
    /// </summary>
    private static string ExpeditionName(string id) => id == "stampede" ? "Herdenansturm" : id == "amberStorm" ? "Bernsteinsturm" : id == "fossilTrial" ? "Fossilienprüfung" : "Klassische Jagd";
    private static string ExpeditionIcon(string id) => id == "stampede" ? "🦖" : id == "amberStorm" ? "⚡" : id == "fossilTrial" ? "🦴" : "🗺\uFE0F";
    /// <summary>
    /// The text is chosen only by p.id; no numbers are read from the profile.
    /// </summary>
    private static string ExpeditionRules(PortExpeditionProfile p)
    {
        if (p.id == "stampede") return "+60% Spawnchance · +50% Gegnerlimit\nNormale Kreaturen bewegen sich 15% schneller.";
        if (p.id == "amberStorm") return "Aktive Skill-Cooldowns sind 30% kürzer.\nKontakt- und Aura-Schaden der Gegner: +25%.";
        if (p.id == "fossilTrial") return "60% der Bewegungsladungen (aufgerundet, min. 1).\nGegner-HP: +20% · Wächter erscheint nach 24 s.";
        return "Vertraute Kampfregeln, Preise und\nStage-Belohnungen im klassischen Revier.";
    }
    void AddFieldNavigation()
    {
        // The bar is at most 510 px wide and shrinks on narrow screens, centred horizontally.
        float w = Mathf.Min(510f, Width - 570f);
        float x = Width / 2f - w / 2f;
        PortShape bar = Panel("Field navigation", x, 20f, w, 76f);
        fieldNavigationLabel = PortWidgets.Text(bar.transform, "Current expedition", "", 12f, 4f, w - 24f, 22f, 13, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        // Five buttons with 10 px margins and gaps: for w=510, buttonW=90 and the last button
        // spans 410 to 500.
        float buttonW = (w - 60f) / 5f;
        PortWidgets.Button(bar.transform, "Expeditions", "Jagdstil", 10f, 32f, buttonW, 33f, ShowExpeditions, PortWidgets.Teal, PortWidgets.TealDark, 14);
        PortWidgets.Button(bar.transform, "Biomes", "Reviere", 20f + buttonW, 32f, buttonW, 33f, ShowBiomes, PortWidgets.Teal, PortWidgets.TealDark, 14);
        PortWidgets.Button(bar.transform, "Bestiary", "Bestiarium", 30f + buttonW * 2f, 32f, buttonW, 33f, () => ShowBestiary(0), PortWidgets.AmberDark, PortWidgets.Rust, 14);
        PortWidgets.Button(bar.transform, "Excavation", "Graben", 40f + buttonW * 3f, 32f, buttonW, 33f, ShowExcavation, PortWidgets.AmberDark, PortWidgets.Rust, 14);
        PortWidgets.Button(bar.transform, "Field trials", "Prüfung", 50f + buttonW * 4f, 32f, buttonW, 33f, ShowFieldTrials, PortWidgets.AmberDark, PortWidgets.Rust, 13);
        RefreshExpeditionHud();
    }
    void ShowExpeditions()
    {
        // Returns without opening anything when the hunt-style feature is locked.
        if (!RequireFeature81(PortJourneyFeature.HuntStyles)) return;
        RectTransform p = Modal("DAS REVIER · Jagdstil wählen", "expeditions", 1100f, 810f, true);
        float pw = p.rect.width;
        // The intro text is narrowed to make room for the focus-hunt button when that button is
        // shown.
        PortWidgets.Text(p, "Expedition introduction", "Vertraute Fähigkeiten. Neue Bedingungen. Wähle deine nächste Jagd.", 30f, 70f, game.FocusUnlocked112 ? pw - 295f : pw - 60f, 32f, 16, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
        if (game.FocusUnlocked112) PortWidgets.Button(p, "Open focus hunt112", "FOKUSJAGD", pw - 245f, 69f, 215f, 36f, ShowFocusHunt112, PortWidgets.Teal, PortWidgets.TealDark, 16);
        // Cards sit in two columns: index % 2 picks the column and index / 2 the row, with a 225
        // px row pitch and 217 px cards.
        float cardW = (pw - 75f) / 2f;
        RectTransform scroll = PortWidgets.ScrollVisible(p, "Expedition cards", 25f, 112f, pw - 50f, p.rect.height - 352f, 450f);
        for (int index = 0; index < PortExpeditions.Profiles.Count; index++)
        {
            PortExpeditionProfile profile = PortExpeditions.Profiles[index];
            string id = profile.id;
            bool selected = game.SelectedExpedition.id == id;
            string icon = ExpeditionIcon(id), name = ExpeditionName(id);
            Component fx = PortWidgets.Shape(scroll, "Expedition card " + id, index % 2 * (cardW + 25f), index / 2 * 225, cardW, 217f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 14f, selected ? PortWidgets.Amber : PortWidgets.TealDark, selected ? 2.5f : 1f);
            PortWidgets.Text(fx.transform, "Expedition emblem", icon, 18f, 14f, 54f, 54f, 38, default, TextAnchor.MiddleCenter, false);
            PortWidgets.Text(fx.transform, "Expedition name", name, 86f, 14f, cardW - 103f, 34f, 22, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(fx.transform, "Expedition focus", id == "stampede" ? "HALTE DIE LINIE" : id == "amberStorm" ? "ENTFESSELE DEINE SKILLS" : id == "fossilTrial" ? "JEDER SCHRITT ZÄHLT" : "DEIN VERTRAUTER KERNLOOP", 86f, 51f, cardW - 103f, 22f, 12, PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(fx.transform, "Expedition rules", ExpeditionRules(profile), 20f, 82f, cardW - 40f, 58f, 15, default, TextAnchor.UpperLeft, false);
            PortWidgets.Text(fx.transform, "Expedition rewards", id == "standard" ? "Ohne zusätzliche Jagdaufträge" : "3 Jagdaufträge · Auszahlung bei Wächter-Sieg", 20f, 148f, cardW - 40f, 23f, 13, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            // id is a per-iteration local, so each lambda keeps its own expedition. On success the
            // modal is rebuilt to show the new selection. The button is disabled during combat or
            // auto-combat.
            PortWidgets.Button(fx.transform, "Choose expedition " + id, selected ? "AUSGEWÄHLT" : "Diesen Jagdstil wählen", 20f, 177f, cardW - 40f, 30f, () =>
            {
                if (game.SetExpedition(id)) { ShowExpeditions(); RefreshExpeditionHud(); }
            }, selected ? PortWidgets.AmberDark : PortWidgets.Teal, default, 14).interactable = !game.State.inCombat && !game.State.autoCombat.active;
        }
        AddFieldTrailOption(p, pw, p.rect.height - 240f);
        float explanationY = p.rect.height - 146f;
        PortWidgets.Text(p, "Hunt contracts explanation", "Zusätzliche Jagden: " + game.ExpeditionKillTarget + " Kreaturen erlegen · 2 Skills einsetzen · Wächter besiegen.\nSieg: 50 × Stage Coins + 1 Boss Token. Killziel: +30 × Stage. Skillziel: +20 × Stage.\nAbbruch oder Niederlage: keine Auftragsbelohnung. Skills vorher im Baum freischalten.", 25f, explanationY, pw - 50f, 75f, 13, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
        // The modal is closed before combat is requested.
        PortWidgets.Button(p, "Launch expedition", "Jagd starten · " + ExpeditionName(game.SelectedExpedition.id), pw / 2f - 235f, p.rect.height - 65f, 340f, 40f, () => { CloseModal(); RequestCombat(); }, PortWidgets.AmberDark, PortWidgets.Rust, 15);
        // Moves the Close button that Modal created onto the launch row, just right of the launch
        // button. The launch button ends at pw/2+105, and Close starts at pw/2+120.
        Transform close = p.transform.Find("Close");
        if (close != null) { RectTransform hit = close as RectTransform; hit.anchoredPosition = new Vector2(pw / 2f + 120f, -p.rect.height + 65f); hit.sizeDelta = new Vector2(115f, 40f); }
    }
    void AddExpeditionHud()
    {
        // expeditionHud is reset first, so in standard mode RefreshExpeditionHud stops after
        // updating the navigation label.
        expeditionHud = null;
        if (game.ActiveExpedition.id == "standard") return;
        PortShape back = PortWidgets.Shape(screenRoot, "Hunt objectives", 18f, 96f, 268f, 148f, new Color(.04f, .08f, .07f, .88f), new Color(.035f, .065f, .06f, .88f), 12f, PortWidgets.AmberDark, 1f);
        expeditionHud = PortWidgets.Text(back.transform, "Live hunt objectives", "", 13f, 10f, 242f, 126f, 14, default, TextAnchor.UpperLeft, false);
        RefreshExpeditionHud();
    }
    void RefreshExpeditionHud()
    {
        // The storage warning is raised only on an idle skill tree, while the bestiary is
        // unavailable and its own warning panel cannot be opened.
        if (JournalNeedsAttention100 && currentScreen == "skillTree" && overlay == null && !game.JourneyIntroPending
            && !game.Access(PortJourneyFeature.Bestiary).Available)
        {
            // The key joins the profile path, storage state and problem code, so the notice
            // repeats only when one of them changes.
            string n100 = game.ProfileSavePath + "|" + fieldJournal.StorageState + "|" + fieldJournal.ProblemCode;
            if (lastLockedJournalNotice100 != n100)
            {
                lastLockedJournalNotice100 = n100;
                Notify("FELDTAGEBUCH · Speicherproblem. Vorhandene Dateien bleiben erhalten.");
            }
        }
        if (fieldNavigationLabel != null)
        {
            // Falls back to the classic title outside a journey, without legacyJourney, or when
            // the mode or its title is null.
            string mode = !game.IsJourney || legacyJourney == null ? "Klassische Jagd" : PortLegacyJourney.GetMode(legacyJourney.SelectedMode)?.title ?? "Klassische Jagd";
            string route = game.SelectedExpedition.id == "standard" ? mode : ExpeditionName(game.SelectedExpedition.id) + " · " + mode;
            fieldNavigationLabel.text = route + " · " + game.SelectedBiome.name + " · " + (JournalNeedsAttention100 ? "TAGEBUCH PRÜFEN" : "Spuren " + BestiaryDiscoveredCount + " / " + BestiaryEntryCount);
        }
        if (expeditionHud == null) return;
        PortState s = game.State;
        // Progress is clamped to the targets; 7 kills against a target of 6 shows 6 / 6.
        int k = Mathf.Min(s.expeditionKills, game.ExpeditionKillTarget), c = Mathf.Min(s.expeditionSkillCasts, game.ExpeditionSkillTarget);
        expeditionHud.text = ExpeditionName(s.activeExpedition) + "\nJAGDAUFTRÄGE\nKreaturen  " + k + " / " + game.ExpeditionKillTarget + "\nSkills  " + c + " / " + game.ExpeditionSkillTarget + "\nWächter  " + (s.expeditionVictory ? "BESIEGT" : "noch im Revier") + "\nBelohnung bei Wächter-Sieg";
    }

    /// <summary>
    /// filter 0 lists all entries, 1 only creatures, 2 only bosses. The journal is saved before its
    /// state is read for the summary.
    /// </summary>
    void ShowBestiary(int filter)
    {
        if (!RequireFeature81(PortJourneyFeature.Bestiary)) return;
        fieldJournal.Save();
        RectTransform p = Modal("FELDTAGEBUCH · Bestiarium", "bestiary", 1260f, Height * .90f, true);
        float pw = p.rect.width;
        bool gate = JournalNeedsAttention100;
        bool backup = fieldJournal.ViewSource == PortJournalViewSource.BackupPreview;
        // When storage needs attention and there is no profile data or view source, a fixed
        // unavailability line replaces the counts.
        string summary = gate && (!fieldJournal.HasCurrentProfileData || fieldJournal.ViewSource == PortJournalViewSource.None)
            ? "Sammlung derzeit nicht verfügbar · Vorhandene Dateien bleiben erhalten"
            : (backup ? "ÄLTERE SICHERUNG · " : "") + BestiaryDiscoveredCount + " / " + BestiaryEntryCount + " Spuren entdeckt · " + (fieldJournal.HasUnsavedObservations ? "Neue Beobachtungen noch nicht gespeichert" : "Beobachtungen aus deinen echten Kämpfen");
        PortWidgets.Text(p, "Discovery count", summary, 25f, 70f, pw - 50f, 28f, 16, PortWidgets.Amber, TextAnchor.MiddleCenter, false);
        // When the warning panel is shown, the filter row and the scroll area move down 90 px
        // below it.
        float extra = gate ? 90 : 0;
        if (gate)
        {
            Component warning = PortWidgets.Shape(p, "Journal storage status", 25f, 105f, pw - 50f, 76f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 9f, PortWidgets.AmberDark, 1f);
            PortWidgets.Text(warning.transform, "Journal storage explanation", fieldJournal.StatusText, 16f, 8f, pw - 280f, 60f, 16, Color.white, TextAnchor.MiddleLeft, false);
            // Retry rebuilds the modal with the same filter and then refreshes the wider UI.
            PortWidgets.Button(warning.transform, "Journal storage retry", fieldJournal.StorageState == PortJournalStorageState.SaveFailed ? "ERNEUT SICHERN" : "ERNEUT PRÜFEN", pw - 239f, 10f, 170f, 56f, () => { fieldJournal.RetryStorage(); ShowBestiary(filter); Refresh(); }, PortWidgets.Teal, PortWidgets.TealDark, 16);
        }
        string[] filters = { "Alle", "Kreaturen", "Wächter" };
        // captured is copied per pass. Capturing i directly would make every button open filter 3,
        // which has no case and falls back to all entries.
        for (int i = 0; i < 3; i++) { int captured = i; PortWidgets.Button(p, "Bestiary filter " + i, filters[i], 25 + i * 163, 108f + extra, 150f, 32f, () => ShowBestiary(captured), filter == i ? PortWidgets.AmberDark : PortWidgets.Teal, default, 14); }
        int total = filter == 1 ? CreatureIds.Length : filter == 2 ? PortCatalog.BossNames.Length : BestiaryEntryCount;
        // Columns are floor((pw-50)/345), at least 1. For pw=1260 that gives 3 columns, each
        // (1210-32)/3 ≈ 392.7 px wide.
        int columns = Mathf.Max(1, Mathf.FloorToInt((pw - 50f) / 345f));
        int rows = Mathf.CeilToInt(total / (float)columns);
        float cardW = (pw - 50f - (columns - 1) * 16) / columns;
        RectTransform scroll = PortWidgets.ScrollVisible(p, "Bestiary entries", 25f, 157f + extra, pw - 50f, p.rect.height - 225f - extra, rows * 277);
        for (int index = 0; index < total; index++)
        {
            // With the boss filter the index is shifted past the creatures. actual always indexes
            // creatures first, then bosses.
            int actual = filter == 2 ? index + CreatureIds.Length : index;
            bool boss = actual >= CreatureIds.Length;
            // For bosses this is the 1-based stage: actual equal to CreatureIds.Length gives stage
            // 1 and id "boss1". For creatures the value is negative and unused.
            int stage = actual - CreatureIds.Length + 1;
            string id = boss ? "boss" + stage : CreatureIds[actual];
            PortCreatureRecord r = fieldJournal.Get(id);
            bool sighted = BestiaryEntryDiscovered(id);
            string name = boss ? PortCatalog.BossNames[stage - 1] : CreatureNames[actual];
            Component card = PortWidgets.Shape(scroll, "Bestiary card " + id, index % columns * (cardW + 16f), index / columns * 277, cardW, 260f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, sighted ? PortWidgets.TealLight : PortWidgets.TealDark, 1f);
            PortDinoFrames.Frame frame;
            // Bosses take a frame by stage, the first four creatures a standard frame, and the
            // rest a variant portrait. A card without a frame is drawn with no image.
            bool portrait = boss ? journalFrames.TryBoss(stage, out frame) : actual < 4 ? journalFrames.TryGet(CreatureIds[actual], false, -1f, 0f, 0f, out frame) : journalFrames.TryVariantPortrait(CreatureIds[actual], out frame);
            if (portrait)
            {
                RawImage image = PortWidgets.Picture(card.transform, "Creature portrait", frame.texture, cardW / 2f - 74f, 4f, 148f, 111f);
                image.uvRect = frame.uv;
                // Undiscovered portraits are tinted dark and translucent.
                image.color = sighted ? Color.white : new Color(.13f, .19f, .17f, .72f);
            }
            PortWidgets.Text(card.transform, "Creature identity", sighted ? name : "Unbekannte Spur", 13f, 116f, cardW - 26f, 40f, 17, sighted ? PortWidgets.Amber : PortWidgets.Muted, TextAnchor.MiddleCenter, true);
            // Boss lore is indexed through BossSlot(stage) rather than by stage directly.
            PortWidgets.Text(card.transform, "Creature notes", sighted ? (boss ? BossLore[PortDinoFrames.BossSlot(stage)] : CreatureLore[actual]) : "Begegne dieser Kreatur im Revier, um Nyras Feldnotiz freizuschalten.", 16f, 163f, cardW - 32f, 62f, 13, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            // r is dereferenced only when sighted, and sighted implies a non-null record.
            PortWidgets.Text(card.transform, "Creature counters", sighted ? "Begegnungen " + r.encounters + "  ·  Besiegt " + r.defeats : (boss ? "Wächter · Stage " + stage : "Kreatur · Noch nicht entdeckt"), 13f, 233f, cardW - 26f, 21f, 12, sighted ? PortWidgets.TealLight : PortWidgets.Muted, TextAnchor.MiddleCenter, true);
        }
    }
    void OnDestroy()
    {
        // Handlers are removed from game so its events stop calling into this destroyed component.
        if (game != null) { game.AllyFired -= RecordAllyScene198; game.AllyContact -= RecordContactScene198; }
        DisposeAudio196();
        DisposeOnboarding81();
        legacyJourney?.Dispose();
        fieldJournal?.Dispose();
        fieldTrail?.Dispose();
    }
}
}
