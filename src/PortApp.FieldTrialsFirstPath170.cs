/*
 * Builds the field-trial selection modal, the in-combat trial status box, the savanna seal badge
 * and the first-path welcome and tutorial screens out of PortWidgets calls. The trial screens read
 * their state from legacyJourney. When a choice is saved, ShowFieldTrials is called again, so the
 * whole modal is rebuilt instead of being patched. The trial buttons get a focus component through
 * TrialFocus and are then linked into one wrapping keyboard and gamepad ring by TrialNavigation.
 * The first-path builders finish by running AlignFirstPathText170 over everything they created.
 * FirstPathCardSignature170 flattens the tutorial and game state into one comparable string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole trial modal from scratch: header texts, a scrolling dossier with two
        /// strategy cards and the notes block, then a bottom row of off, launch and close buttons.
        /// It finishes by wiring navigation and choosing the first selected button.
        /// </summary>
        private void ShowFieldTrials()
        {
            // Nothing is built when the feature is locked or there is no legacy journey, so every
            // later line can use legacy without a null check.
            if (!RequireFeature81(PortJourneyFeature.FieldTrials)) return; var legacy = legacyJourney; if (legacy == null) return;
            var panel = Modal("FELDPR\u00DCFUNG \u00B7 Pachys Ansturm", "fieldTrials", 1100f, 810f, true); float w = panel.rect.width;
            PortWidgets.Text(panel, "Field trial introduction", "Zwei Antworten auf dieselbe Bedrohung. W\u00E4hle dein Vorgehen vor der Jagd.", 25f, 70f, w - 50f, 27f, 16, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            PortWidgets.Text(panel, "Field trial configuration", "Bernsteinsavanne  /  Herdenansturm  /  Keine zus\u00E4tzliche Chronik-Regel", 25f, 105f, w - 50f, 23f, 15, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            // The dossier is the panel height minus 280 tall. The notes block ends at 376 + 140 =
            // 516, which is the same value passed as the last argument. fw leaves 24 less than the
            // dossier width.
            var dossier = PortWidgets.ScrollVisible(panel, "Field trial dossier", 25f, 142f, w - 50f, panel.rect.height - 280f, 516f); float fw = w - 74f;
            var preview = PortWidgets.Shape(dossier, "Field trial preview", 0f, 0f, fw, 136f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealDark, 1f);
            // The Pachy portrait is drawn only when a variant portrait is found. Its uvRect is
            // copied so that only the variant's region of the texture is shown.
            if (journalFrames.TryVariantPortrait("pachy", out var pachyPortrait)) PortWidgets.Picture(preview.transform, "Field trial Pachy portrait", pachyPortrait.texture, 9f, 5f, 136f, 115f).uvRect = pachyPortrait.uv;
            PortWidgets.Text(preview.transform, "Field trial preview heading", "EIN MARKIERTES HERDENZIEL", 155f, 10f, fw - 174f, 25f, 18, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(preview.transform, "Field trial preview rules", "Der erste regul\u00E4r erzeugte Herdengegner wird ein Pachy. Kein zus\u00E4tzlicher Spawn; seine Kampfwerte und normalen Drops bleiben gleich.\nDer Feldnachweis z\u00E4hlt erst mit dem W\u00E4chter-Sieg desselben Laufs. Tod und Abbruch verwerfen ihn.", 155f, 43f, fw - 174f, 80f, 16, PortWidgets.Muted, TextAnchor.UpperLeft, false);
            // Choices may change only when progression is available and no combat is running,
            // pending or on auto, and no victory is still waiting to be saved. The cards, the off
            // button and the launch button all depend on this flag.
            bool editable = legacy.ProgressionAvailable && !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active && !legacy.HasPendingVictory;
            // Two cards share the row with a 16 gap. For fw = 1026 each card is (1026 - 16) / 2 =
            // 505 wide, and the second starts at 521.
            float cardW = (fw - 16f) / 2f;
            var read = FieldTrialCard(dossier, "read", "LESEN", "Lies den Sto\u00DF. Weiche mit Bewegung seitlich aus seiner Bahn, \u00FCberstehe ihn ohne Kontakt mit diesem Pachy und besiege ihn danach.", "Nach Festlegung der Sto\u00DFrichtung neu seitlich bewegen. Fr\u00FCh t\u00F6ten erf\u00FCllt Lesen nicht.", 0f, 150f, cardW, editable && legacy.FieldTrialCanRun);
            var breakButton = FieldTrialCard(dossier, "break", "BRECHEN", "Besiege den markierten Pachy, bevor sein erster Sto\u00DF in die Erholung \u00FCbergeht.", "Fr\u00FChe St\u00E4rke z\u00E4hlt: auch ein Kill w\u00E4hrend der Ann\u00E4herung erf\u00FCllt die Aufgabe.", cardW + 16f, 150f, cardW, editable && legacy.FieldTrialCanRun);
            var notes = PortWidgets.Shape(dossier, "Field trial collected notes", 0f, 376f, fw, 140f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, legacy.SavannaSealUnlocked ? PortWidgets.Amber : PortWidgets.TealDark, 1f);
            PortWidgets.Text(notes.transform, "Field trial collection heading", "NYRAS FELDNOTIZEN", 16f, 9f, fw - 32f, 25f, 16, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // The two note columns are each (fw - 48) / 2 wide. The right column starts at fw / 2
            // + 8 and therefore ends at fw - 16, which mirrors the left column's 16 inset.
            FieldTrialNote(notes.transform, "pachy_read", "GELESENE F\u00C4HRTE", "Dem Sto\u00DF ausgewichen und den markierten Pachy besiegt.", 16f, 41f, (fw - 48f) / 2f);
            FieldTrialNote(notes.transform, "pachy_break", "GEBROCHENER ANSTURM", "Den markierten Pachy vor seiner ersten Erholung besiegt.", fw / 2f + 8f, 41f, (fw - 48f) / 2f);
            PortWidgets.Text(notes.transform, "Field trial seal", legacy.SavannaSealUnlocked ? "SAVANNENSIEGEL VERDIENT \u00B7 Rein kosmetisch, ohne Kampfwerte" : "Beide Feldnotizen schalten das kosmetische Savannensiegel frei \u00B7 keine Kampfwerte.", 16f, 108f, fw - 32f, 24f, 15, legacy.SavannaSealUnlocked ? PortWidgets.Amber : PortWidgets.Muted, TextAnchor.MiddleCenter, true);
            // armX is the row width left after the 25 outer margins and the two 18 gaps. The
            // fractions add up to 1.0. For w = 1100, armX = 1014, so off is about 243.4, launch
            // about 567.8 and close about 202.8, and the row ends at 1075.
            float armX = w - 86f, off = armX * 0.24f, launch = armX * 0.56f, close = armX * 0.20f;
            // The label shows whether "off" is already selected. A successful save rebuilds the
            // modal so that labels and borders show the new choice. A failed save only notifies
            // the player and keeps the old screen.
            var offButton = TrialFocus(PortWidgets.Button(panel, "Field trial off", legacy.SelectedFieldTrial == "off" ? "PR\u00DCFUNG AUS" : "OHNE PR\u00DCFUNG", 25f, panel.rect.height - 61f, off, 40f, () => { if (legacy.SelectFieldTrial("off")) ShowFieldTrials(); else Notify("Auswahl konnte nicht gespeichert werden."); }, PortWidgets.TealDark, PortWidgets.TealDark, 15));
            offButton.interactable = editable;
            // The reasons are checked in priority order: an unsaved victory first, then the
            // eligibility problem, then no selection, then an already documented note for "pachy_"
            // plus the selection, and otherwise the default hint.
            string launcherReason = legacy.HasPendingVictory ? "Sieg noch nicht gespeichert. Erst den ausstehenden Chronik-Commit sichern." : !legacy.FieldTrialCanRun ? legacy.FieldTrialEligibilityProblem : legacy.SelectedFieldTrial == "off" ? "W\u00E4hle Lesen oder Brechen. Die gew\u00F6hnliche Jagd bleibt jederzeit verf\u00FCgbar." : legacy.HasFieldNote("pachy_" + legacy.SelectedFieldTrial) ? "Bereits dokumentiert \u00B7 erneut spielbar, ohne weitere Auftragspr\u00E4mie." : "Vorgemerkt bis zum W\u00E4chter-Sieg. Keine zus\u00E4tzliche W\u00E4hrung; Feldnotiz bleibt bei Prestige erhalten.";
            PortWidgets.Text(panel, "Field trial eligibility", launcherReason, 25f, panel.rect.height - 126f, w - 50f, 46f, 16, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            // Any selection other than "off" or "read" is labelled with the break title.
            string label = legacy.SelectedFieldTrial == "off" ? "PR\u00DCFUNG STARTEN" : "PR\u00DCFUNG STARTEN \u00B7 " + (legacy.SelectedFieldTrial == "read" ? "LESEN" : "BRECHEN");
            // Launching closes the modal before requesting combat. The chosen trial has already
            // been stored by SelectFieldTrial when the card was clicked.
            var launchButton = TrialFocus(PortWidgets.Button(panel, "Field trial launch", label, 43f + off, panel.rect.height - 61f, launch, 40f, () => { CloseModal(); RequestCombat(); }, PortWidgets.AmberDark, PortWidgets.Rust, 15));
            // Launch also needs a real selection, so "off" can never start a trial run from here.
            launchButton.interactable = editable && legacy.FieldTrialCanRun && legacy.SelectedFieldTrial != "off";
            var closeButton = panel.Find("Close") == null ? null : panel.Find("Close").GetComponent<Button>();
            // The modal's own close button, when present, is moved into the third slot at 61 + off
            // + launch. Its y is negated because this offset is measured downward from the panel
            // top, matching the other buttons at height - 61.
            if (closeButton != null) { var rect = (RectTransform)closeButton.transform; rect.anchoredPosition = new Vector2(61f + off + launch, -panel.rect.height + 61f); rect.sizeDelta = new Vector2(close, 40f); TrialFocus(closeButton); }
            // Buttons that are not interactable or are missing are left out of the navigation
            // ring.
            TrialNavigation(read, breakButton, offButton, launchButton, closeButton);
            // Focus starts on the control matching the stored selection, so reopening after a save
            // keeps the cursor on the chosen option.
            var first = legacy.SelectedFieldTrial == "read" ? read : legacy.SelectedFieldTrial == "break" ? breakButton : offButton;
            // If that control is disabled, focus falls back to the close button, or to nothing
            // when there is no close button.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject((first.interactable ? first.gameObject : closeButton == null ? null : closeButton.gameObject));
        }
        /// <summary>
        /// Draws one 210-tall strategy card and returns its choose button. The card id doubles as
        /// the value passed to SelectFieldTrial.
        /// </summary>
        private UnityEngine.UI.Button FieldTrialCard(RectTransform parent, string id, string title, string goal, string detail, float x, float y, float width, bool available)
        {
            // The selected card gets an amber border twice as thick as the teal border of the
            // others.
            var legacy = legacyJourney; bool selected = legacy.SelectedFieldTrial == id; var card = PortWidgets.Shape(parent, "Field trial card " + id, x, y, width, 210f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, selected ? PortWidgets.Amber : PortWidgets.TealDark, selected ? 2f : 1f);
            PortWidgets.Text(card.transform, "Field trial strategy " + id, title, 16f, 10f, width - 32f, 29f, 21, PortWidgets.Amber, TextAnchor.MiddleLeft, true); PortWidgets.Text(card.transform, "Field trial goal " + id, goal, 16f, 47f, width - 32f, 76f, 16, PortWidgets.Muted, TextAnchor.UpperLeft, false); PortWidgets.Text(card.transform, "Field trial detail " + id, detail, 16f, 123f, width - 32f, 40f, 15, PortWidgets.TealLight, TextAnchor.UpperLeft, false);
            // Label priority is selected, then available, then missing requirements. interactable
            // follows only available, so a selected card stays clickable, and clicking it saves
            // and rebuilds again.
            var button = TrialFocus(PortWidgets.Button(card.transform, "Field trial " + id, selected ? "AUSGEW\u00C4HLT" : available ? "VORGEHEN W\u00C4HLEN" : "VORAUSSETZUNGEN FEHLEN", 16f, 168f, width - 32f, 32f, () => { if (legacy.SelectFieldTrial(id)) ShowFieldTrials(); else Notify("Auswahl konnte nicht gespeichert werden."); }, selected ? PortWidgets.AmberDark : PortWidgets.Teal, null, 15)); button.interactable = available; return button;
        }
        private void FieldTrialNote(Transform parent, string id, string title, string text, float x, float y, float width)
        {
            // The note's own description appears only once the note is documented. Until then both
            // notes show the same generic hint and a lighter title colour.
            var legacy = legacyJourney; bool complete = legacy.HasFieldNote(id); PortWidgets.Text(parent, "Field note " + id, (complete ? "DOKUMENTIERT \u00B7 " : "NOCH OFFEN \u00B7 ") + title, x, y, width, 21f, 15, complete ? PortWidgets.Amber : PortWidgets.TealLight, TextAnchor.MiddleLeft, true); PortWidgets.Text(parent, "Field note description " + id, complete ? text : "Erf\u00FClle dieses Vorgehen und gewinne denselben Lauf.", x, y + 26f, width, 35f, 15, PortWidgets.Muted, TextAnchor.UpperLeft, false);
        }
        /// <summary>
        /// Creates the combat status box only while a field trial is active.
        /// </summary>
        private void AddFieldTrialHud()
        {
            // fieldTrialHud is cleared first so that a stale reference from an earlier screen is
            // not updated when no box is built this time. The heading shows the break title for
            // any selection other than "read".
            fieldTrialHud = null; var legacy = legacyJourney; if (legacy == null || !legacy.FieldTrialActive) return; var panel = PortWidgets.Shape(screenRoot, "Field trial combat note", 18f, 370f, 268f, 112f, new Color(.04f, .08f, .07f, .92f), new Color(.035f, .065f, .06f, .92f), 12f, PortWidgets.AmberDark, 1f); PortWidgets.Text(panel.transform, "Field trial combat heading", "PACHY \u00B7 " + (legacy.SelectedFieldTrial == "read" ? "LESEN" : "BRECHEN"), 13f, 8f, 242f, 23f, 15, PortWidgets.Amber, TextAnchor.MiddleLeft, true); fieldTrialHud = PortWidgets.Text(panel.transform, "Field trial combat status", "", 13f, 36f, 242f, 68f, 15, PortWidgets.Muted, TextAnchor.UpperLeft, false); RefreshFieldTrialHud();
        }
        private void RefreshFieldTrialHud()
        {
            // Both checks matter: the box may not exist, and legacyJourney may be missing. In
            // either case the call does nothing.
            if (fieldTrialHud != null && legacyJourney != null) fieldTrialHud.text = legacyJourney.FieldTrialStatus;
        }
        private void AddSavannaFieldSeal(Transform parent, float x, float y)
        {
            // The badge appears only in journey mode and only after the seal is unlocked.
            // Otherwise nothing is added to parent.
            var legacy = legacyJourney; if (legacy == null || !game.IsJourney || !legacy.SavannaSealUnlocked) return; var seal = PortWidgets.Shape(parent, "Savanna field seal", x, y, 160f, 24f, PortWidgets.AmberDark, PortWidgets.Rust, 8f, PortWidgets.Amber, 1f); PortWidgets.Text(seal.transform, "Savanna field seal label", "SAVANNENSIEGEL", 4f, 0f, 152f, 24f, 15, Color.white, TextAnchor.MiddleCenter, true);
        }
        /// <summary>
        /// Adds the focus component at most once, so buttons that are reused or rebuilt are not
        /// given duplicates. The same button is returned so that the call can wrap a creation
        /// expression.
        /// </summary>
        private static UnityEngine.UI.Button TrialFocus(UnityEngine.UI.Button button) { if (button.GetComponent<PortFieldTrialFocus>() == null) button.gameObject.AddComponent<PortFieldTrialFocus>(); return button; }
        /// <summary>
        /// Links the interactable buttons in argument order into a cycle. Left and up go to the
        /// previous button, right and down go to the next.
        /// </summary>
        private static void TrialNavigation(params UnityEngine.UI.Button[] buttons)
        {
            var active = new List<UnityEngine.UI.Button>(); foreach (var button in buttons) if (button != null && button.interactable) active.Add(button);
            // Every given button loses automatic navigation first, so disabled buttons can never
            // be reached by the default spatial search.
            foreach (var button in buttons) if (button != null) button.navigation = new Navigation { mode = Navigation.Mode.None };
            for (int i = 0; i < active.Count; i++)
            {
                // Adding Count - 1 before the modulo keeps the index non-negative. With three
                // active buttons, index 0 gets index 2 as left and up, and index 1 as right and
                // down.
                var nav = new Navigation { mode = Navigation.Mode.Explicit }; var left = active[(i + active.Count - 1) % active.Count]; Selectable vertical = left; nav.selectOnLeft = left; nav.selectOnUp = vertical;
                // With a single active button, both neighbours are the button itself.
                var right = active[(i + 1) % active.Count]; vertical = right; nav.selectOnRight = right; nav.selectOnDown = vertical; active[i].navigation = nav;
            }
        }
        private static void AlignFirstPathText170(Transform root)
        {
            // The true argument includes inactive children, so hidden texts are aligned too.
            foreach (var text in root.GetComponentsInChildren<Text>(true)) text.alignByGeometry = true;
        }
        /// <summary>
        /// Lays out the welcome screen: a framed camp illustration with the hero on the left, and
        /// the title, three step cards, the two start buttons and the help button on the right.
        /// </summary>
        private void BuildFirstPathWelcome170()
        {
            PortWidgets.Fill(screenRoot, "Original welcome background").gameObject.AddComponent<PortBackdrop>().welcome = true;
            // For Width 1920 and Height 1080, portraitW is 825.6, the frame is 761.6 wide and
            // innerH is 884.
            float portraitW = Width * 0.43f, innerW = portraitW - 64f, innerH = Height - 196f;
            var portrait = PortWidgets.Shape(screenRoot, "First path illustrated camp170", 32f, 98f, innerW, innerH, PortWidgets.PanelTop, PortWidgets.PanelBottom, 24f, PortWidgets.AmberDark, 1.5f);
            var clip = PortWidgets.Rect(portrait.transform, "Illustrated camp viewport170", 5f, 5f, innerW - 10f, innerH - 10f);
            // RectMask2D clips the oversized hero picture below to the rounded frame's inner area.
            clip.gameObject.AddComponent<RectMask2D>();
            var camp = PortWidgets.Picture(clip, "Own camp illustration170", Resources.Load<Texture2D>("Redesign/savanna-rest-background-v1"), 0f, 0f, innerW - 10f, innerH - 10f);
            // The shade covers the lower 52% of the viewport and fades from fully transparent to
            // 0.85 alpha. raycastTarget is off so that the overlay does not catch clicks.
            PortWidgets.Shape(clip, "Camp foreground shade170", 0f, (innerH - 10f) * 0.48f, innerW - 10f, (innerH - 10f) * 0.52f, new Color(0.03f, 0.06f, 0.05f, 0f), new Color(0.03f, 0.06f, 0.05f, 0.85f), 0f).raycastTarget = false;
            // side is chosen to be wider than the viewport. With the numbers above it is
            // min(831.6, 919) = 831.6, so the picture starts at x = (751.6 - 831.6) / 2 = -40 and
            // the mask trims the overflow evenly.
            float side = Mathf.Min(innerW + 70f, innerH + 35f);
            // uvRect is normalized with its origin at the bottom left, so this region is the
            // top-left quarter-width, third-height part of the sheet.
            var brisato = PortWidgets.Picture(clip, "Brisato Vale idle portrait", Resources.Load<Texture2D>("Redesign/brisato-sheet-final"), (innerW - 10f - side) / 2f, 8f, side, side); brisato.uvRect = new Rect(0f, 0.666667f, 0.250000f, 0.333333f);
            PortWidgets.Text(portrait.transform, "First path hero name170", "BRISATO VALE", 20f, innerH - 82f, innerW - 40f, 38f, 26, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            PortWidgets.Text(portrait.transform, "First path hero invitation170", "Your first path", 20f, innerH - 45f, innerW - 40f, 30f, 17, Color.white, TextAnchor.MiddleCenter, false);
            float x = portraitW + 42f, width = Width - x - 44f;
            var panel = PortWidgets.Rect(screenRoot, "First path welcome170", x, 82f, width, Height - 86f);
            PortWidgets.Text(panel, "Game title", "Brisato Vale", 0f, 4f, width, 106f, 62, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(panel, "First path welcome heading170", "Your first path", 3f, 116f, width - 6f, 48f, 28, PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(panel, "First path welcome voice170", "Hunt, gather, and shape your own path.", 3f, 174f, width - 6f, 65f, 20, Color.white, TextAnchor.UpperLeft, false);
            string[] titles = { "Prepare", "Hunt", "Return" };
            string[] bodies = { LegacyOpeningProbe191 ? "Strengthen your blade at camp." : "Choose your upgrades at camp.", "Choose a destination. Brisato attacks automatically.", "Use your spoils for your next improvement." };
            for (int index = 0; index < 3; index++)
            {
                // The cards are 72 tall on an 82 step, which leaves a 10 gap. The last card ends
                // at 249 + 164 + 72 = 485.
                int y = 249 + index * 82;
                var card = PortWidgets.Shape(panel, "First path welcome step170 " + index, 0f, y, width, 72f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, new Color(.42f, .76f, .67f, .28f), 1f);
                PortWidgets.Text(card.transform, "First path welcome number170 " + index, (index + 1).ToString(), 12f, 16f, 35f, 36f, 26, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(card.transform, "First path welcome step heading170 " + index, titles[index], 60f, 10f, 160f, 50f, 20, PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
                PortWidgets.Text(card.transform, "First path welcome step body170 " + index, bodies[index], 230f, 9f, width - 248f, 54f, 18, Color.white, TextAnchor.MiddleLeft, false);
            }
            // The buttons are centred and at most 470 wide. by is never above 515, which keeps
            // them below the step cards. For Height 1080, by = max(515, 760) = 760.
            float buttonW = Mathf.Min(470f, width), bx = (width - buttonW) / 2f, by = Mathf.Max(515f, Height - 82f - 238f);
            // The journey button's shape radius is raised to 18 after creation. The true or false
            // passed to BeginProfile is the only difference between the two starts.
            PortWidgets.Button(panel, "Start Journey", "Nyras Reise spielen", bx, by, buttonW, 58f, () => BeginProfile(true), PortWidgets.AmberDark, PortWidgets.Rust, 21).GetComponent<PortShape>().radius = 18f;
            PortWidgets.Button(panel, "Start Adventure", "Freie Erkundung · Alle Stages", bx, by + 71f, buttonW, 42f, () => BeginProfile(false), PortWidgets.Teal, PortWidgets.TealDark, 17);
            PortWidgets.Text(panel, "First path welcome resume170", "New journey: level 1. Existing journey: continue.", 0f, by + 128f, width, 48f, 16, PortWidgets.Muted, TextAnchor.MiddleCenter, false);
            PortWidgets.Button(screenRoot, "Keyboard help", "Tastatur · F1", Width - 160f, 20f, 140f, 32f, ShowDesktopHelp, PortWidgets.Teal, PortWidgets.TealDark, 13);
            // Alignment runs last so that it also reaches the text added by AddDisplayEntry119.
            AddDisplayEntry119(true); AlignFirstPathText170(screenRoot);
        }
        /// <summary>
        /// Draws one tutorial dialogue into panel: a three-step phase bar, a portrait or guide
        /// view, the heading and voice text, the blade damage and cost preview, and the movement
        /// capacity.
        /// </summary>
        private void DrawFirstPathDialogue170(RectTransform panel, PortTutorialSnapshot132 snapshot)
        {
            var phase = snapshot.Phase; float panelW = panel.rect.width; float actWidth = 300f, textX = 348f, textW = panelW - textX - 28f;
            // Arrival maps to step 0 and both purchase phases to step 1. Every other phase falls
            // to step 2.
            int active = phase == PortTutorialPhase132.Arrival ? 0 : (phase == PortTutorialPhase132.Purchase || phase == PortTutorialPhase132.PurchaseConfirmed) ? 1 : 2;
            string[] steps = { "Arrival", "Blade", "First hunt" };
            for (int index = 0; index < 3; index++)
            {
                // Each marker is 8 narrower than its column, which leaves gaps between the three
                // markers inside the 24 margins.
                float columnW = (panelW - 48f) / 3f;
                var marker = PortWidgets.Shape(panel, "First path step170 " + index, 24f + index * columnW, 63f, columnW - 8f, 29f, index == active ? PortWidgets.TealDark : PortWidgets.PanelBottom, index == active ? PortWidgets.TealDark : PortWidgets.PanelBottom, 7f, null, 0f);
                PortWidgets.Text(marker.transform, "First path phase number170 " + index, (index + 1).ToString(), 8f, 2f, 22f, 25f, 15, index == active ? PortWidgets.Amber : PortWidgets.Muted, TextAnchor.MiddleCenter, true);
                PortWidgets.Text(marker.transform, "First path phase170 " + index, steps[index], 38f, 2f, columnW - 54f, 25f, 15, index == active ? Color.white : PortWidgets.Muted, TextAnchor.MiddleLeft, true);
            }
            // The purchase phases show the ally portrait. All other phases create a new Brisato guide
            // view, whose Initialize is told whether this is the Arrival phase.
            if (phase == PortTutorialPhase132.PurchaseConfirmed || phase == PortTutorialPhase132.Purchase) { PortWidgets.Shape(panel, "First path Tweak stage170", 24f, 110f, actWidth, 280f, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.AmberDark, 1f); PortWidgets.AllyPortrait(panel, "crazymen", 40f, 111f, actWidth - 32f, 276f); }
            else { var scene = PortWidgets.Rect(panel, "Tutorial132 Brisato scene", 24f, 110f, actWidth, 280f); onboardingBrisato81 = scene.gameObject.AddComponent<PortBrisatoGuideView>(); onboardingBrisato81.Initialize(actWidth, 280f, phase == PortTutorialPhase132.Arrival); }
            // The speaker name follows the same step index as the portrait branch, so Tweak
            // appears exactly when the ally portrait is drawn.
            PortWidgets.Text(panel, "First path speaker170", active == 1 ? "TWEAK" : "BRISATO VALE", 24f, 398f, actWidth, 28f, 19, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            string heading = phase == PortTutorialPhase132.Arrival ? "Welcome to camp." : phase == PortTutorialPhase132.Purchase ? "Make it yours." : phase == PortTutorialPhase132.PurchaseConfirmed ? "Blade ready." : "You choose the path.";
            string body = phase == PortTutorialPhase132.Arrival ? "I'm Brisato. Let's prepare your blade, then head into the wild." : phase == PortTutorialPhase132.Purchase ? "Your blade grows with each improvement. Choose how far to strengthen it before the hunt." : phase == PortTutorialPhase132.PurchaseConfirmed ? "Your improvement is ready. Keep preparing, or come hunting with me." : "I attack automatically. Click clear ground to choose my next destination.";
            PortWidgets.Text(panel, "Tutorial132 heading", heading, textX, 113f, textW, 70f, 27, PortWidgets.Amber, TextAnchor.UpperLeft, true);
            // On step 2 the voice text is shortened to 70 tall, ending at 265, so the movement
            // briefing at 274 fits below it.
            PortWidgets.Text(panel, "Tutorial132 voice", body, textX, 195f, textW, active == 2 ? 70f : 125f, 19, Color.white, TextAnchor.UpperLeft, false);
            var blade = PortWidgets.Shape(panel, "First path blade preview170", textX, 335f, textW, 96f, PortWidgets.PanelBottom, PortWidgets.PanelBottom, 10f, PortWidgets.TealDark, 1f);
            PortWidgets.Text(blade.transform, "Tutorial132 actual weapon", FirstWeaponName81, 12f, 5f, textW - 24f, 27f, 17, PortWidgets.TealLight, TextAnchor.MiddleLeft, true);
            // canIncrease is false at the catalog maximum. affordable comes from the live game,
            // not from the snapshot.
            var sword = PortCatalog.Find("sword"); bool canIncrease = snapshot.SwordLevel < sword.maxLevel; bool affordable = game.CanBuy("sword");
            PortWidgets.Text(blade.transform, "First path base label170", "Weapon base", 12f, 36f, 172f, 22f, 14, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            // Damage is shown as baseDamage times level. For baseDamage 5 and level 3 the value is
            // 15, and the next improvement shows 5 × 4 = 20.
            PortWidgets.Text(blade.transform, "First path base value170", PortWidgets.Number(sword.baseDamage * snapshot.SwordLevel), 12f, 60f, 172f, 28f, 22, Color.white, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(blade.transform, "First path next label170", "Next improvement", 207f, 36f, 218f, 22f, 14, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            PortWidgets.Text(blade.transform, "First path next value170", canIncrease ? PortWidgets.Number(sword.baseDamage * (snapshot.SwordLevel + 1)) : "MASTERED", 207f, 60f, 218f, 28f, canIncrease ? 22 : 16, Color.white, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(blade.transform, "First path cost label170", "Cost", textW - 160f, 36f, 148f, 22f, 14, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            // "MASTERED" takes priority. "FREE" needs a cost of exactly zero and a purchase that
            // CanBuy allows. A zero cost that cannot be bought is shown as a number.
            PortWidgets.Text(blade.transform, "First path cost value170", !canIncrease ? "MASTERED" : snapshot.Cost == 0d && affordable ? "FREE" : PortWidgets.Number(snapshot.Cost), textW - 160f, 60f, 148f, 28f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(panel, "First path capacity label170", "Movement clicks per hunt", 24f, 438f, 238f, 26f, 14, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
            PortWidgets.Text(panel, "First path capacity170", game.State.maxMovementClicks.ToString(), 269f, 435f, 55f, 31f, 23, PortWidgets.TealLight, TextAnchor.MiddleCenter, true);
            // The briefing is added only on the hunt step, into the space freed by the shorter
            // voice text.
            if (active == 2) PortWidgets.Text(panel, "First path movement briefing170", "Every destination uses one movement click. Upgrades give you more for each hunt.", textX, 274f, textW, 50f, 16, PortWidgets.Muted, TextAnchor.UpperLeft, false);
            AlignFirstPathText170(panel);
        }
        /// <summary>
        /// Joins the snapshot fields, the movement counters, the combat flag, the current screen
        /// and the language into one '|'-separated string. Two calls return equal strings only when
        /// all of these values match.
        /// </summary>
        private string FirstPathCardSignature170(PortTutorialSnapshot132 snapshot)
        {
            var state = game.State; return snapshot.Phase + "|" + snapshot.Generation + "|" + snapshot.RunGeneration + "|" + snapshot.RunStarted.ToString() + "|" + snapshot.SwordLevel + "|" + snapshot.Cost + "|" + state.movementClicks + "|" + state.maxMovementClicks + "|" + state.inCombat + "|" + currentScreen + "|" + PortLocalization142.Language;
        }
    }
}
