/*
 * Runs a staged onboarding flow. A small coach panel shows a heading, a quote, a status line and
 * an action button, all chosen by a goal index from 0 to 6 that comes from
 * CurrentOnboardingGoal81. A six-page modal guide is built into an overlay, with a scene view, a
 * route map, navigation buttons and Tab focus cycling; each page change rebuilds the whole modal.
 * Closing the guide first tries to acknowledge the journey intro on game. If that fails, the skip
 * and next buttons are rewired in place to retry or to close for this session only. An input lease
 * is held while the guide is open and released on dismissal or disposal. The last helpers bind a
 * fixture game, inspect the active UI hierarchy and drive real pointer clicks for proof checks.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    void RefreshOnboardingCoach81()
    {
        if (onboardingCoach81 == null) return;
        bool hunting = currentScreen == "combat";
        // On the combat screen, once any combat skill is visible, the coach is hidden and nothing
        // below runs, so onboardingGoal81 keeps its previous value.
        if (hunting && VisibleCombatSkills().Any()) { onboardingCoach81.gameObject.SetActive(false); return; }
        // The goal indexes the seven-entry arrays below, so it must be between 0 and 6; any other
        // value throws when indexing.
        int goal = CurrentOnboardingGoal81(); onboardingGoal81 = goal;
        string[] headings = { "01 · Ein erster Knoten", "02 · Der Pfad ruft", "03 · Bleib in Bewegung", "04 · Lass die Waffen arbeiten", "05 · Der Wächter naht", "06 · Dein erster Wächter", "07 · Aus Beute wird Stärke" };
        string[] bodies = { $"„Wähle {FirstWeaponName81} im Baum und kaufe eine Verbesserung.“", "„Gut. Jetzt wird aus Vorbereitung eine Jagd. Beginne die erste Etappe.“", "„Ein Schritt zur Seite. Klicke auf freien Boden. Jeder neue Zielklick kostet einen Bewegungsklick.“", "„Ich greife von selbst an. Halte Abstand und lass einen Gegner in Reichweite kommen.“", "„Der Countdown läuft. Bleib am Leben, bis sich der Wächter zeigt.“", "„Da ist er. Halte Abstand, nutze deine Waffen. Eine Niederlage ist ein guter Grund, stärker zurückzukehren.“", "„Dein erster Sieg ist echt. Investiere Beute im Lager und wähle danach die nächste offene Etappe.“" };
        if (hunting)
        {
            // While hunting, only the quotes change to shorter in-combat wording; the headings
            // stay the same.
            bodies = new[] { "„Ein erster Kauf fehlt noch. Rüste im Lager nach dieser Jagd auf.“", "„Gut gerüstet. Dein erster Pfad wartet schon.“", "„Klicke auf freien Boden. Jeder neue Zielklick kostet einen Bewegungsklick.“", "„Ich greife automatisch an. Halte Abstand und lass die Waffen arbeiten.“", "„Der Wächter kommt. Bleib in Bewegung und halte Abstand.“", "„Da ist er. Halte Abstand. Bei einer Niederlage rüsten wir im Lager nach.“", "„Geschafft. Investiere Beute im Lager und wähle die nächste offene Etappe.“" };
        }
        onboardingCoachHeading81.text = headings[goal]; onboardingCoachBody81.text = bodies[goal];
        // Goal 4 shows the countdown only while in combat (for example, a bossSpawnTimer of 12.2
        // gives "Wächter in 13 s"). Outside combat, goal 4 falls through to the chronicle line,
        // just as goal 6 does.
        bool inCombat = game.State.inCombat;
        onboardingCoachStatus81.text = goal == 3 ? $"{(onboardingFired81 ? "Waffenangriff gesehen" : "Warte auf einen Waffenangriff")} · {(onboardingKilled81 ? "Gegner besiegt" : "Gegner offen")}"
            : goal == 2 ? "Bewegungsklicks: " + game.State.movementClicks + " / " + game.State.maxMovementClicks
            : goal == 1 ? $"Bereit für Etappe {game.State.currentStageLevel}"
            : goal == 0 ? "Gekaufte Verbesserungen: " + game.State.achievementStats.upgradesPurchased
            : goal == 4 && inCombat ? $"Wächter in {Mathf.CeilToInt(game.State.bossSpawnTimer)} s"
            : goal == 5 ? (!onboardingReturned81 || inCombat ? "Ziel: einen Wächter besiegen" : "Zurück im Lager · neu versuchen")
            : $"Chronik: {(legacyJourney == null ? "unverfügbar" : legacyJourney.HasPendingVictory ? "Sieg noch nicht gesichert" : legacyJourney.CompletedStages + " / 25")}";
        // During a hunt, goal 3 replaces the one-line status with a shorter two-line version.
        if (hunting && goal == 3)
            onboardingCoachStatus81.text = $"{(onboardingFired81 ? "Angriff gesehen" : "Angriff offen")}\n{(onboardingKilled81 ? "Gegner besiegt" : "Gegner offen")}";
        // Because && binds tighter than ||, this reads as goal 1, or (not in combat and goal below
        // 6). So goal 1 always offers JAGD BEGINNEN, goals 2 to 5 offer it only outside combat,
        // and they show DU BIST DRAN in combat.
        string action = goal == 0 ? "KNOTEN ANSEHEN" : goal == 1 || !inCombat && goal < 6 ? "JAGD BEGINNEN" : goal == 6 ? "WEGWEISER" : "DU BIST DRAN";
        onboardingCoachAction81.GetComponentInChildren<Text>(true).text = action;
        // This matches the early return in PerformOnboardingGoal81, so the button is never
        // clickable in a state where its action would do nothing.
        onboardingCoachAction81.interactable = !inCombat && overlay == null;
    }

    void PerformOnboardingGoal81()
    {
        // Input is consumed before the guard, so the click is swallowed for this frame even when
        // no action follows.
        ConsumeOnboardingInput81();
        if (game.State.inCombat || overlay != null) return;
        int goal = CurrentOnboardingGoal81();
        if (goal == 0) { CloseTreeInspector(); OpenTreeInspector("sword", false, true); return; }
        if (goal < 6) { RequestCombat(); return; }
        ShowOnboardingGuide81(5);
    }

    void ShowOnboardingGuide81(int page)
    {
        // The guide opens only in journey mode with no combat, no pending combat choice and no
        // auto-combat running; otherwise the call does nothing.
        if (game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active || !game.IsJourney) return;
        // A practice helper is created and bound here if there is none yet or if it is not bound
        // to the current game.
        if (tutorialPractice132 == null || !tutorialPractice132.IsBound(game)) { tutorialPractice132 = new PortTutorialPractice132(); tutorialPractice132.Bind(game, true); }
        tutorialDialogue132 = false;
        HideTutorialCard132();
        // This method calls itself for page navigation, so the lease from the previous page's
        // overlay is released before a new one is taken on the new overlay.
        onboardingLease81?.Release(); onboardingLease81 = null;
        // The button list is cleared so focus cycling only sees this page's buttons. For a 1160 by
        // 720 panel, stageWidth is 1088 × 0.43 = 467.84, the text column starts at 515.84 and is
        // 620.16 wide, and stageHeight is min(300, 410) = 300.
        ConsumeOnboardingInput81(); onboardingPage81 = Mathf.Clamp(page, 0, 5); onboardingButtons81.Clear(); var panel = Modal("NYRAS WEGWEISER", GuideModal81, 1160f, 720f, false); onboardingLease81 = overlay.gameObject.AddComponent<PortGuideInputLease81>(); onboardingLease81.Acquire(); float w = panel.rect.width, h = panel.rect.height; float stageWidth = (w - 72f) * 0.43f, textX = stageWidth + 48f, textWidth = w - textX - 24f, stageHeight = Mathf.Min(300f, h - 310f);
        var stageRect = PortWidgets.Rect(panel, "Brisato illustrated camp stage", 24f, 87f, stageWidth, stageHeight); onboardingBrisato81 = stageRect.gameObject.AddComponent<PortBrisatoGuideView>(); onboardingBrisato81.Initialize(stageWidth, stageHeight, onboardingPage81 == 0);
        PortWidgets.Text(panel, "Brisato scene caption", "DIE ERSTE GLUT · NYRAS LAGER", 24f, 91f + stageHeight, stageWidth, 25f, 13, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        // The map fills what is left below the stage and caption, with at least 100 units; for the
        // 720-high example that is 720 − 300 − 256 = 164.
        BuildOnboardingMap81(panel, 24f, 125f + stageHeight, stageWidth, Mathf.Max(100f, h - stageHeight - 256f));
        string[] phase = { "ANKUNFT", "VORBEREITUNG", "BEWEGUNG", "DEINE WAFFEN", "DER WÄCHTER", "DEIN WEG WÄCHST" };
        string[] titles = { "Da bist du ja.", "Stärke beginnt mit einem Knoten.", "Ich kämpfe. Du hältst uns am Leben.", "Unsere Waffen kennen ihr Ziel.", "Jede Etappe hat einen Hüter.", "Aus einer Jägerin wird eine Legende." };
        string[] voice = { "„Ich bin Brisato. Der Urwald ist groß, aber wir müssen heute nur den ersten Pfad finden. Komm ans Feuer.“", $"„Deine erste Waffe heißt {FirstWeaponName81}. Im Lager verbesserst du sie. Ein heller Knoten zeigt, was du kaufen kannst.“", "„Klicke auf freien Boden, um deinen Weg zu wählen. Jeder Zielklick kostet einen Bewegungsklick. Bewegungsupgrades geben dir mehr Klicks pro Jagd.“", "„Meine Waffen greifen automatisch an. Du sorgst für Abstand. Später kommen Fähigkeiten dazu: erst freischalten, dann ihre Taste drücken.“", "„Der Countdown kündigt den Wächter an. Besiegen wir ihn, zählen Beute und Sieg für unsere Reise. Nach einer Niederlage rüsten wir im Lager nach.“", "„Beute macht unsere Waffen stärker. Später formen Verbündete und eine Klasse deinen Build. Prestige beginnt den Aufbau neu; verdiente Chronik-Siege bleiben. Heute zählt der erste Wächter.“" };
        string[] goalText = { "Dein nächster Schritt\nLerne den Pfad kennen. Danach zeige ich dir ein echtes Ziel im Lager.", $"Im Spiel ausprobieren\n{FirstWeaponName81} im Baum öffnen und eine Verbesserung kaufen. Erst ein tatsächlicher Kauf zählt.", "Im Spiel ausprobieren\nIn einer Jagd eine Bewegung ausführen. Meine Wegkarte merkt sich den gegangenen Schritt.", "Im Spiel ausprobieren\nEinen echten Waffenangriff beobachten und einen Gegner bezwingen. Keine zusätzliche Angriffstaste nötig.", "Im Spiel ausprobieren\nDem Wächter begegnen, einen Sieg verdienen und die Beute im Lager einsetzen.", "Dein Ziel für jetzt\nErster Kauf → erste Jagd → erster Wächter. Den Wegweiser kannst du im Lager jederzeit wieder öffnen." };
        // If "sword" is already at its catalog maximum level, page 1 no longer asks for a
        // purchase.
        if (game.Level("sword") >= PortCatalog.Find("sword").maxLevel)
        {
            voice[1] = $"„Deine {FirstWeaponName81} ist bereits vollständig verbessert. Für die Bewegungsübung brauchst du keinen weiteren Kauf.“";
            goalText[1] = "Vorhandener Aufbau\nMAX · Lies weiter oder übe anschließend die Bewegung. Dein Waffenlevel bleibt unverändert.";
        }
        PortWidgets.Text(panel, "Brisato page category", $"{phase[onboardingPage81]}  ·  {onboardingPage81 + 1} / 6", textX, 85f, textWidth, 26f, 14, PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
        PortWidgets.Text(panel, "Brisato page heading", titles[onboardingPage81], textX, 124f, textWidth, 80f, 29, PortWidgets.Amber, TextAnchor.UpperLeft, true);
        PortWidgets.Text(PortWidgets.Shape(panel, "Brisato speech material", textX, 214f, textWidth, 142f, new Color(0.15f, 0.19f, 0.155f), PortWidgets.PanelBottom, 12f, new Color(0.55f, 0.48f, 0.30f), 1f).transform, "Brisato voice", voice[onboardingPage81], 18f, 15f, textWidth - 36f, 115f, 20, Color.white, TextAnchor.UpperLeft);
        PortWidgets.Text(panel, "Brisato practical goal", goalText[onboardingPage81], textX, 376f, textWidth, 100f, 17, PortWidgets.Muted, TextAnchor.UpperLeft);
        // Milestones appear only on the last page: two rows on panels lower than 690, otherwise
        // three.
        if (onboardingPage81 == 5) BuildOnboardingMilestones81(panel, textX, 450f, textWidth, h < 690f ? 2 : 3);
        onboardingSaveStatus81 = PortWidgets.Text(panel, "Brisato guide save status", onboardingSkipFailed81 ? "Noch nicht gesichert. Erneut versuchen oder nur für diese Sitzung schließen." : "Enter / Leertaste: Auswahl · Tab: wechseln · Escape: überspringen", 24f, h - 113f, w - 48f, 35f, 14, onboardingSkipFailed81 ? PortWidgets.Coral : PortWidgets.Muted, TextAnchor.MiddleCenter);
        float navY = h - 65f;
        // Normally skip tries to save without practice. After a failure it only dismisses the
        // session, so the intro stays pending.
        GuideButton81(panel, "Brisato skip", onboardingSkipFailed81 ? "NUR JETZT SCHLIESSEN" : "ÜBERSPRINGEN", 24f, navY, 240f, 42f, () => { if (onboardingSkipFailed81) DismissOnboardingSession81(false); else FinishOnboarding81(false); }, PortWidgets.TealDark);
        if (onboardingPage81 == 0 && game.UsesGroundLoot && !LegacyOpeningProbe191)
        {
            GuideButton81(panel, "Replay guided arrival195", "ANKUNFT", 280f, navY, 174f, 42f, () => { CloseTutorialDialogue132(); ShowBrisatoArrival191(); }, PortWidgets.TealDark);
            GuideButton81(panel, "Discovered lessons198", "Discovered lessons", 465f, navY, 172f, 42f, () => { CloseTutorialDialogue132(); ShowDiscoveredLessons198(); }, PortWidgets.TealDark);
        }
        // Like the next button, this goes back through ShowOnboardingGuide81, which tears down and
        // rebuilds the whole modal.
        if (onboardingPage81 > 0) GuideButton81(panel, "Brisato previous", "ZURÜCK", w - 438f, navY, 140f, 42f, () => ShowOnboardingGuide81(onboardingPage81 - 1), PortWidgets.TealDark);
        // After a failure this retries with the practice flag that was stored. On the last page it
        // finishes with practice enabled, and otherwise it moves to the next page.
        var next = GuideButton81(panel, "Brisato next", onboardingSkipFailed81 ? "ERNEUT SICHERN" : onboardingPage81 == 5 ? "MIT BRISATO AUFBRECHEN" : "WEITER", w - 282f, navY, 258f, 42f, () => { if (onboardingSkipFailed81) FinishOnboarding81(onboardingRetryPractice81); else if (onboardingPage81 == 5) FinishOnboarding81(true); else ShowOnboardingGuide81(onboardingPage81 + 1); }, PortWidgets.AmberDark);
        // Preselecting next lets Enter or Space continue at once.
        EventSystem.current?.SetSelectedGameObject(next.gameObject);
    }

    /// <summary>
    /// Lists journey features that are not yet available, in ascending order of their required
    /// stage, and shows at most count of them. List.Sort is not stable, so features with equal
    /// stages may come in any order.
    /// </summary>
    void BuildOnboardingMilestones81(RectTransform panel, float x, float y, float width, int count)
    {
        var entries = new List<PortJourneyAccess>();
        foreach (var feature in new[] { PortJourneyFeature.Bestiary, PortJourneyFeature.Allies, PortJourneyFeature.AmberSavanna, PortJourneyFeature.HuntStyles, PortJourneyFeature.Excavation, PortJourneyFeature.EncounterEvents, PortJourneyFeature.FrostHollows, PortJourneyFeature.AutoHunt, PortJourneyFeature.FossilCavern, PortJourneyFeature.EmberCoast, PortJourneyFeature.StarMarsh })
        { var access = game.Access(feature); if (!access.Available) entries.Add(access); }
        entries.Sort((a, b) => a.RequiredStage.CompareTo(b.RequiredStage));
        PortWidgets.Text(panel, "Guide next unlocks heading", entries.Count > 0 ? "AM HORIZONT" : "DEINE REISE GEHT WEITER", x, y, width, 22f, 13, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
        for (int i = 0; i < Mathf.Min(count, entries.Count); i++)
        {
            // A positive required stage gives "Etappe N gewinnen"; otherwise the access object's
            // Requirement text is shown.
            var entry = entries[i]; string reason = entry.RequiredStage > 0 ? $"Etappe {entry.RequiredStage} gewinnen" : entry.Requirement;
            // AutoHunt always shows its Requirement text, even when it has a required stage.
            if (entry.Feature == PortJourneyFeature.AutoHunt) reason = entry.Requirement;
            PortWidgets.Text(panel, "Guide upcoming " + entry.Feature, entry.Title + " · " + reason, x, y + 24f + i * 22, width, 22f, 13, PortWidgets.TealLight, TextAnchor.MiddleLeft);
        }
    }

    /// <summary>
    /// Draws six waypoints spread evenly across the width and joined by rotated line segments; the
    /// waypoint for the current page is highlighted.
    /// </summary>
    void BuildOnboardingMap81(RectTransform parent, float x, float y, float width, float height)
    {
        var panel = PortWidgets.Shape(parent, "Brisato route on hide", x, y, width, height, new Color(0.23f, 0.19f, 0.115f), new Color(0.14f, 0.125f, 0.08f), 12f, new Color(0.55f, 0.43f, 0.23f), 1f);
        PortWidgets.Text(panel.transform, "Route heading", "UNSER ERSTER PFAD", 12f, 9f, width - 24f, 24f, 14, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        // The five gaps span the width minus 38; a width of 467.84 gives a step of 85.968.
        string[] stops = { "Lager", "Knoten", "Schritte", "Waffen", "Wächter", "Wachstum" }; float step = (width - 38f) / 5f;
        for (int i = 0; i < 6; i++)
        {
            // Waypoints zigzag 7 units above and below 55% of the height, starting above on even
            // indexes.
            float cx = 19f + i * step, cy = height * 0.55f + (i % 2 == 0 ? -7 : 7);
            // The vertical offset between neighbours is always 14, so each segment is sqrt(step² +
            // 196) long. With a left-middle pivot, each line turns around its starting waypoint by
            // the negated atan2 of that offset over the step.
            if (i < 5) { float ny = height * 0.55f + ((i + 1) % 2 == 0 ? -7 : 7), len = Mathf.Sqrt(step * step + (ny - cy) * (ny - cy)); var line = PortWidgets.Shape(panel.transform, "Route line " + i, cx, cy, len, 2f, PortWidgets.AmberDark, PortWidgets.AmberDark); line.rectTransform.pivot = new Vector2(0, 0.5f); line.rectTransform.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(ny - cy, step) * Mathf.Rad2Deg); }
            var dot = PortWidgets.Shape(panel.transform, "Route waypoint " + i, cx - 7, cy - 7, 14, 14, i == onboardingPage81 ? PortWidgets.Amber : PortWidgets.TealDark, i == onboardingPage81 ? PortWidgets.Amber : PortWidgets.TealDark, 7f, PortWidgets.AmberDark, 1f); dot.circle = true;
            // The label's x is clamped between 4 and width − 0.96·step − 4, so the first and last
            // labels stay inside the panel.
            PortWidgets.Text(panel.transform, "Route label " + i, stops[i], Mathf.Clamp(cx - step * 0.48f, 4, width - step * 0.96f - 4), cy + 15f, step * 0.96f, 25f, 14, i == onboardingPage81 ? Color.white : PortWidgets.Muted, TextAnchor.MiddleCenter, true);
        }
    }

    /// <summary>
    /// Each guide button runs its action through BoundGuideAction132 and is registered for Tab
    /// cycling.
    /// </summary>
    Button GuideButton81(Transform parent, string name, string label, float x, float y, float w, float h, System.Action action, Color color)
    {
        var bound = BoundGuideAction132(action);
        var button = PortWidgets.Button(parent, name, label, x, y, w, h, () => bound(), color);
        // Unity's automatic arrow-key navigation is turned off; focus moves through
        // CycleOnboardingFocus81 instead.
        var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
        onboardingButtons81.Add(button); return button;
    }

    void CycleOnboardingFocus81()
    {
        // current is −1 when no registered button is selected.
        int current = onboardingButtons81.FindIndex(b => b != null && EventSystem.current != null && b.gameObject == EventSystem.current.currentSelectedGameObject);
        // Holding either Shift key cycles backwards.
        int dir = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
        for (int i = 1; i <= onboardingButtons81.Count; i++)
        {
            // Adding twice the count keeps the index non-negative. With four buttons, current 0
            // and going backwards, (0 − 1 + 8) % 4 = 3. It tries at most count candidates and
            // leaves the selection alone if none is usable or the list is empty.
            var candidate = onboardingButtons81[(current + dir * i + onboardingButtons81.Count * 2) % onboardingButtons81.Count];
            if (candidate != null && candidate.interactable) { EventSystem.current?.SetSelectedGameObject(candidate.gameObject); return; }
        }
    }

    /// <summary>
    /// Records the frame in which guide input was used and tells desktop input to ignore this
    /// frame, so one key press or click is not handled twice.
    /// </summary>
    void ConsumeOnboardingInput81() { onboardingConsumedFrame81 = Time.frameCount; desktopInput?.SuppressThisFrame(); }

    void FinishOnboarding81(bool practice)
    {
        ConsumeOnboardingInput81();
        // Acknowledgement is attempted only while the intro is pending; if it is not pending,
        // dismissal follows directly.
        if (game.JourneyIntroPending && !game.TryAcknowledgeJourneyIntro())
        {
            onboardingSkipFailed81 = true; onboardingRetryPractice81 = practice;
            if (tutorialDialogue132) { TutorialSaveFailed132(); return; }
            if (onboardingSaveStatus81 != null) { onboardingSaveStatus81.text = "Noch nicht gespeichert. Bestätige erneut zum Sichern.\nDu kannst auch nur für diese Sitzung schließen; beim nächsten Start bleibt die Einführung offen."; onboardingSaveStatus81.color = PortWidgets.Coral; }
            var skip = onboardingButtons81.Find(b => b != null && b.name == "Brisato skip"); if (skip != null) { skip.GetComponentInChildren<Text>().text = "NUR JETZT SCHLIESSEN"; skip.onClick.RemoveAllListeners(); var boundSkip = BoundGuideAction132(() => DismissOnboardingSession81(false)); skip.onClick.AddListener(() => boundSkip()); }
            var next = onboardingButtons81.Find(b => b != null && b.name == "Brisato next"); if (next != null) { next.GetComponentInChildren<Text>().text = "ERNEUT SICHERN"; next.onClick.RemoveAllListeners(); var boundRetry = BoundGuideAction132(() => FinishOnboarding81(onboardingRetryPractice81)); next.onClick.AddListener(() => boundRetry()); EventSystem.current?.SetSelectedGameObject(next.gameObject); }
            return;
        }
        // Success clears the failure flag, so a later build of the guide shows the normal labels.
        onboardingSkipFailed81 = false; DismissOnboardingSession81(practice);
    }

    /// <summary>
    /// Ends the guide for this session whether or not the intro was saved. practice turns on
    /// coaching and is passed on to the tutorial layer.
    /// </summary>
    void DismissOnboardingSession81(bool practice)
    {
        ConsumeOnboardingInput81(); onboardingSessionDismissed81 = true; onboardingArrival81 = false; onboardingCoaching81 = practice;
        // The modal is closed only if it is the guide modal, so another modal in its place stays
        // open.
        onboardingLease81?.Release(); onboardingLease81 = null; EventSystem.current?.SetSelectedGameObject(null); if (modalId == GuideModal81) CloseModal(); BuildOnboardingCoach81(); Refresh(); TutorialDismissed132(practice);
    }

    /// <summary>
    /// Tears down the onboarding state: story, practice helper, combat-event subscription and input
    /// lease.
    /// </summary>
    void DisposeOnboarding81()
    {
        ResetBrisatoStory191(true);
        DisposeTutorialPractice132();
        // The handler is detached from the source it was attached to, so a later rebind does not
        // leave a second subscription behind.
        if (onboardingSource81 != null) onboardingSource81.CombatEvent -= ObserveOnboardingCombat81;
        onboardingSource81 = null; onboardingLease81?.Release(); onboardingLease81 = null;
    }

    /// <summary>
    /// Test binding: wires a fixture game and fresh journey systems, loads each one, then
    /// initializes onboarding.
    /// </summary>
    void Onboarding81Bind(PortGame fixture, out PortLegacyJourney legacy, out PortFieldJournal journal, out PortFieldTrail trail)
    {
        game = fixture;
        legacyJourney = legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy; legacy.Load();
        fieldJournal = journal = new PortFieldJournal(fixture); journal.Load();
        excavation = new PortExcavation(fixture); excavation.Load();
        // The trail is built with the excavation object, so excavation has to exist before this
        // line.
        fieldTrail = trail = new PortFieldTrail(fixture, excavation); trail.Load();
        InitializeOnboarding81();
    }

    /// <summary>
    /// Passes only if none of the locked names is active, exactly one guide navigation button is
    /// active, and exactly one resource icon and one value are active, both with index 0.
    /// </summary>
    void Onboarding81CheckFreshVisualGates(Onboarding81Proof p)
    {
        var roots = screenRoot.GetComponentsInChildren<RectTransform>(true); string[] locked = { "Field navigation", "Allies", "Progression", "Chronicle", "Savanna rest", "Fossil workshop" };
        p.freshVisibleGatedObjects.Clear(); foreach (var root in roots) if (root.gameObject.activeInHierarchy && locked.Contains(root.name)) p.freshVisibleGatedObjects.Add(Onboarding81Hierarchy(root.gameObject));
        p.freshVisibleGuideCount = screenRoot.GetComponentsInChildren<Button>(false).Count(b => b.name == "Brisato guide navigation 81" && b.gameObject.activeInHierarchy);
        var icons = roots.Where(r => r.gameObject.activeInHierarchy && r.name.StartsWith("Resource icon ", StringComparison.Ordinal)).ToArray();
        var values = roots.Where(r => r.gameObject.activeInHierarchy && r.name.StartsWith("Resource value ", StringComparison.Ordinal)).ToArray();
        p.freshVisibleResourceIcons = icons.Length; p.freshVisibleResourceValues = values.Length;
        // The short-circuit check on counts keeps icons[0] and values[0] from being read on empty
        // arrays.
        p.freshVisualGates = p.freshVisibleGatedObjects.Count == 0 && p.freshVisibleGuideCount == 1 && icons.Length == 1 && icons[0].name == "Resource icon 0" && values.Length == 1 && values[0].name == "Resource value 0";
        Debug.Log("PORT_ONBOARDING81_FRESH_VISUAL: passed=" + p.freshVisualGates + " guideCount=" + p.freshVisibleGuideCount + " resourceIcons=" + p.freshVisibleResourceIcons + " resourceValues=" + p.freshVisibleResourceValues + " unexpectedVisible=" + string.Join(" | ", p.freshVisibleGatedObjects.ToArray()));
        Onboarding81Require(p.freshVisualGates, "fresh actual active hierarchy hides locked panels/navigation, shows only Coins and exactly one guide entry");
    }

    /// <summary>
    /// Waits one frame, then 0.3 s of real time (not affected by timeScale), forces a canvas layout
    /// pass and waits for the end of the frame, so layout and rendering are settled before checks
    /// run.
    /// </summary>
    IEnumerator Onboarding81Ready() { yield return null; yield return new WaitForSecondsRealtime(0.30f); Canvas.ForceUpdateCanvases(); yield return new WaitForEndOfFrame(); }

    Button Onboarding81Button(string name)
    {
        // Searches the overlay when one is open, otherwise the screen root, and only looks at
        // active buttons.
        var button = (overlay != null ? overlay : screenRoot).GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name);
        Onboarding81Require(button != null, "visible native button " + name); return button;
    }

    void Onboarding81Click(Button button, EventSystem es, GraphicRaycaster ray, Onboarding81Proof p)
    {
        Onboarding81Require(button != null && button.interactable, "native interactable pointer button"); var rect = (RectTransform)button.transform;
        // A null camera turns the world position of the button's centre straight into a screen
        // point, which suits a screen-space overlay canvas; the click then goes through
        // Onboarding81Pointer with the real event system and raycaster.
        Onboarding81Pointer(es, ray, RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)), button.gameObject, p);
    }
}
}
