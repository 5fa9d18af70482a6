/*
 * Builds and drives several UI pieces of the app: a proof harness that fires real UI raycast
 * clicks and checks on-screen layout before capturing frames, the post-journey modal whose cards
 * navigate only while a completion condition holds, a combat bot step that picks a movement
 * heading and fires skills, a pressure-vent HUD button, and an XP progress bar with the last
 * upgrade receipt. The pieces share the app's game, overlay and screenRoot state. Click handlers
 * re-check their conditions at press time rather than trusting the state from when the widgets
 * were built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    /// <summary>
    /// Onboarding81Pointer enables the raycaster for the duration of one simulated left click and
    /// restores its previous state in finally. It logs up to 12 hits as hierarchy paths and runs
    /// the click handler found from the first hit upward, then throws unless that handler is
    /// exactly the intended target. Onboarding81Capture waits for end of frame, snapshots game
    /// state and measures either the modal and its "Brisato " buttons or the named navigation
    /// rects. Every rect must lie within the screen with half a pixel of tolerance, and the
    /// navigation rects must not overlap pairwise. layoutsInside and navNoOverlap only ever turn
    /// false, so one failure fails all later captures.
    /// </summary>
    static void Onboarding81Pointer(UnityEngine.EventSystems.EventSystem es, GraphicRaycaster ray, Vector2 point, GameObject target, Onboarding81Proof p) { var wasEnabled = ray.enabled; try { ray.enabled = true; Canvas.ForceUpdateCanvases(); var data = new UnityEngine.EventSystems.PointerEventData(es) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left, position = point }; var results = new List<UnityEngine.EventSystems.RaycastResult>(); es.RaycastAll(data, results); var receipt = new Onboarding81PointerReceipt { frame = Time.frameCount, phase = p.phase, x = point.x, y = point.y, hits = results.Count, target = Onboarding81Hierarchy(target), firstHit = results.Count > 0 ? Onboarding81Hierarchy(results[0].gameObject) : "<none>" }; for (var index = 0; index < Mathf.Min(results.Count, 12); index++) receipt.hitHierarchy.Add(Onboarding81Hierarchy(results[index].gameObject) + " | depth=" + results[index].depth + " | sorting=" + results[index].sortingOrder); var handlerObject = results.Count > 0 ? UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler) : null; receipt.handler = Onboarding81Hierarchy(handlerObject); p.pointerReceipts.Add(receipt); Debug.Log("PORT_ONBOARDING81_POINTER: " + JsonUtility.ToJson(receipt)); Onboarding81Require(results.Count > 0 && handlerObject == target, "actual first raycast hits intended native handler; target=" + receipt.target + " first=" + receipt.firstHit + " handler=" + receipt.handler + " point=" + point); p.uiRaycastActions++; } finally { ray.enabled = wasEnabled; } } static string Onboarding81Hierarchy(GameObject value) { if (value == null) return "<none>"; var path = value.name; for (var parent = value.transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path; return path; } IEnumerator Onboarding81Capture(string output, string file, Onboarding81Proof p, PortQaFrameCapture batch) { Canvas.ForceUpdateCanvases(); yield return new WaitForEndOfFrame(); var frame = new Onboarding81Frame { file = file, phase = p.phase, frame = Time.frameCount, level = game.State.playerLevel, stage = game.State.currentStageLevel, kills = game.State.combatKills, health = game.State.currentHealth, combatSeconds = game.State.combatTimer, biome = game.State.inCombat ? game.ActiveBiome.id : game.SelectedBiome.id, selectedEvent = game.SelectedEncounterEventId, marker = game.EncounterMarkerActive }; if (onboardingBrisato81 != null) { frame.poseRow = onboardingBrisato81.PoseRow; frame.poseColumn = onboardingBrisato81.PoseColumn; } if (overlay != null) { var modal = overlay.Find("Original modal"); if (modal != null) Onboarding81Measure((RectTransform)modal, frame, p); foreach (var button in overlay.GetComponentsInChildren<Button>(false)) if (button.name.StartsWith("Brisato ", StringComparison.Ordinal)) Onboarding81Measure((RectTransform)button.transform, frame, p); } else { var names = new[] { "Brisato guide navigation 81", "Journey discoveries 81", "Encounter events 81", "Tree explorer search", "Exit Combat" }; var rects = new List<RectTransform>(); foreach (var name in names) { var rect = screenRoot.GetComponentsInChildren<RectTransform>(false).FirstOrDefault(r => r.name == name); if (rect != null) { Onboarding81Measure(rect, frame, p); rects.Add(rect); } } for (var first = 0; first < rects.Count; first++) for (var second = first + 1; second < rects.Count; second++) if (Onboarding81Rect(rects[first]).Overlaps(Onboarding81Rect(rects[second]))) p.navNoOverlap = false; } Onboarding81Require(p.layoutsInside && p.navNoOverlap, "on-screen modal/navigation bounds without navigation overlap " + file); Onboarding81Require(batch.Capture(Path.Combine(output, file)), "async capture " + file + ": " + batch.Error); p.captures.Add(frame); } static Rect Onboarding81Rect(RectTransform rect) { var corners = new Vector3[4]; rect.GetWorldCorners(corners); return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y); } static void Onboarding81Measure(RectTransform rect, Onboarding81Frame frame, Onboarding81Proof p) { var bounds = Onboarding81Rect(rect); var inside = bounds.xMin >= -0.5f && bounds.yMin >= -0.5f && bounds.xMax <= Screen.width + 0.5f && bounds.yMax <= Screen.height + 0.5f; frame.bounds.Add(new Onboarding81Bounds { name = rect.name, xMin = bounds.xMin, yMin = bounds.yMin, xMax = bounds.xMax, yMax = bounds.yMax, inside = inside }); p.layoutsInside &= inside; } static void Onboarding81Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("PORT_ONBOARDING81_FAILED: " + message); }

    /// <summary>
    /// Every clause must hold: all 25 stages completed and unlocked, a screen other than welcome,
    /// and no combat, pending combat choice or auto combat.
    /// </summary>
    bool PostJourneyAvailable110 =>
        JourneyGuideAvailable &&
        legacyJourney.SuppliesJourneyAccess(game) &&
        game.Access(PortJourneyFeature.Chronicle).Available &&
        legacyJourney.CompletedStages == 25 &&
        game.State.maxStageUnlocked == 25 &&
        game.State.screen != "welcome" &&
        !game.State.inCombat && !game.State.pendingCombatChoice &&
        !game.State.autoCombat.active;

    void NavigatePostJourney110(Action destination)
    {
        // This is re-checked when a card button is pressed, so a modal that is still open cannot
        // navigate once the condition stops holding.
        if (!PostJourneyAvailable110)
        { Notify("Neue Pfade sind nach einer gesicherten Reise im ruhenden Lager verfügbar."); return; }
        destination();
    }

    void ShowPostJourney110()
    {
        if (!PostJourneyAvailable110)
        { Notify("Deine Reise muss vollständig gespeichert sein, bevor du neue Pfade wählst."); return; }
        // The modal width m drives the layout. The cards sit at y 164, 310 and 456, and each is
        // 132 tall, which leaves a 14 unit gap between them.
        var modal = Modal("NACH DER LETZTEN ÄRA", "postJourney110", 1040, 720, true); var m = modal.rect.width;
        PortWidgets.Text(modal, "Post journey completion", "25 / 25 Wächter · 5 / 5 Kapitel · DEINE REISE IST VOLLENDET", 25, 76, m - 50, 28, 19, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        PortWidgets.Text(modal, "Post journey invitation", "Drei freiwillige Wege. Dein Abschluss bleibt bestehen – wähle, worauf du Lust hast.", 25, 111, m - 50, 34, 17, PortWidgets.Muted, TextAnchor.MiddleCenter);
        // Each of the three modes counts out of 25, which is why the card title shows
        // ModeVictories out of 75.
        var mode = "Titanenhatz " + legacyJourney.ModeCompletedStages("meteor") + " / 25 · Brutsturm " + legacyJourney.ModeCompletedStages("brood") + " / 25 · Urahn-Rausch " + legacyJourney.ModeCompletedStages("frenzy") + " / 25";
        AddPostJourneyCard110(modal, "modes", 164, m, "SONDERJAGDEN · " + legacyJourney.ModeVictories + " / 75", "Andere Jagdregeln für bekannte Etappen. Du wählst Modus und Etappe selbst.", mode, "MODI ANSEHEN", () => ShowChronicle(1));
        var dawn = legacyJourney.IsCosmeticUnlocked("dawn");
        // The body text depends on whether the dawn cosmetic is unlocked, and the detail text
        // depends on whether it is currently selected.
        AddPostJourneyCard110(modal, "cosmetics", 310, m, "VERDIENTE AUREN", dawn ? "Nyras Vermächtnis: das Morgenlicht deiner vollendeten Reise." : "Sieh nach, welche Auren du auf deiner Reise verdient hast.", legacyJourney.SelectedCosmetic == "dawn" ? "Nyras Vermächtnis ist angelegt. Rein kosmetisch – keine Kampfwerte." : "Auren legst du bewusst an. Dein Besitz bleibt bei Prestige erhalten.", "AUREN ANSEHEN", () => ShowChronicle(2));
        AddPostJourneyCard110(modal, "discoveries", 456, m, "DEINE ENTDECKUNGEN", "Reviere, Jagdstile, Grabung und weitere Wege bleiben frei erkundbar.", "Lies gespeicherte Freigaben und noch offene Voraussetzungen nach.", "ZUGÄNGE ANSEHEN", ShowDiscoveries81);
        PortWidgets.Text(modal, "Post journey optional goals", "Fünf unterschiedliche Siege je Sonderjagd verdienen eine Meister-Aura. Alles bleibt freiwillig.", 25, 607, m - 50, 38, 16, PortWidgets.TealLight, TextAnchor.MiddleCenter);
        var close = modal.Find("Close");
        // The close button is centred horizontally and placed 58 units above the modal's bottom
        // edge. With m = 1040, x = (1040 − 210) / 2 = 415.
        if (close != null) { var rect = (RectTransform)close; rect.anchoredPosition = new Vector2((m - 210) / 2, -modal.rect.height + 58); rect.sizeDelta = new Vector2(210, 40); var label = close.GetComponentInChildren<Text>(); label.text = "ZURÜCK INS LAGER"; label.fontSize = 16; }
    }

    /// <summary>
    /// The text column width is t = width − 326 and starts at x 18, so it ends at width − 308. The
    /// 210 wide button starts at width − 282, leaving a 26 unit gap. With width 1040, t = 714 and
    /// the button sits at x 758.
    /// </summary>
    void AddPostJourneyCard110(RectTransform parent, string id, float y, float width, string title, string body, string detail, string button, Action destination)
    {
        var card = PortWidgets.Shape(parent, "Post journey card " + id, 25, y, width - 50, 132, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12, PortWidgets.TealDark, 1f);
        var t = width - 326f;
        PortWidgets.Text(card.transform, "Post journey heading " + id, title, 18, 10, t, 29, 20, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
        PortWidgets.Text(card.transform, "Post journey body " + id, body, 18, 44, t, 36, 16, PortWidgets.Muted, TextAnchor.MiddleLeft);
        PortWidgets.Text(card.transform, "Post journey detail " + id, detail, 18, 86, t, 34, 16, PortWidgets.TealLight, TextAnchor.MiddleLeft);
        // The destination is wrapped so that the availability check runs again at click time.
        PortWidgets.Button(card.transform, "Post journey " + id, button, width - 282, 41, 210, 50, () => NavigatePostJourney110(destination), PortWidgets.Teal, PortWidgets.TealDark, 15);
    }

    /// <summary>
    /// A heuristic bot step. The target is a living enemy, with bosses first and then the nearest
    /// one. The bot samples 16 headings 22.5° apart, scores the point 24 units along each heading,
    /// and moves toward the best one.
    /// </summary>
    static void Post110Bot(PortGame game, Post110Proof p, float started)
    {
        var b = game.State; var hero = new Vector2(b.player.x, b.player.y);
        var target = b.enemies.Where(e => e.health > 0).OrderByDescending(e => e.isBoss).ThenBy(e => (new Vector2(e.x, e.y) - hero).sqrMagnitude).FirstOrDefault();
        var best = float.NegativeInfinity; var direction = Vector2.right;
        for (var index = 0; index < 16; index++)
        {
            var angle = index * Mathf.PI / 8; var candidate = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); var p0 = hero + candidate * 24;
            // The clearance is the smallest edge-to-edge distance from the probe point to any
            // living enemy, starting from 300.
            var clear = 300f; foreach (var enemy in b.enemies) if (enemy.health > 0) clear = Mathf.Min(clear, Vector2.Distance(p0, new Vector2(enemy.x, enemy.y)) - enemy.radius - b.player.radius);
            // Clearance counts only up to 80, so spreading out past that adds no score.
            var score = Mathf.Min(80, clear) * 1.3f;
            // A probe within 35 units of the canvas edge loses 1000, which outweighs every other
            // term.
            if (p0.x < 35 || p0.y < 35 || p0.x > game.OriginalCanvasWidth - 35 || p0.y > game.OriginalCanvasHeight - 35) score -= 1000;
            // The preferred gap is the combined radii plus 25 for a boss, and 80 otherwise. For a
            // boss of radius 40 and a player of radius 12, the ideal gap is 77. A gap of 70 costs
            // 7, and a gap below 60 (radii plus 8) costs another 500.
            if (target != null) { var gap = Vector2.Distance(p0, new Vector2(target.x, target.y)); score -= Mathf.Abs(gap - (target.isBoss ? target.radius + b.player.radius + 25 : 80)); if (gap < target.radius + b.player.radius + 8) score -= 500; }
            // Since best starts at negative infinity, index 0 is always taken first. Ties keep the
            // earlier heading because the comparison is strict.
            if (score > best) { best = score; direction = candidate; }
        }
        // The existing keyboard move is updated if one is running; otherwise a new one is started.
        if (game.KeyboardMoving) game.UpdateKeyboardMove(direction); else game.BeginKeyboardMove(direction);
        if (target == null) return;
        // The loop covers the catalog skills plus one class ultimate: warriorwhirlwind for
        // warrior, meteorStorm for mage, and perfectShot for any other class.
        foreach (var id in PortCatalog.Skills.Select(d => d.id).Concat(new[] { b.currentClass == "warrior" ? "warriorwhirlwind" : b.currentClass == "mage" ? "meteorStorm" : "perfectShot" }))
        {
            // A skill fired earlier in the loop can end combat, so the loop stops at that point.
            if (!b.inCombat) return;
            // Ultimates count as usable at level 1 or above, and catalog skills count as usable
            // once unlocked.
            var active = id is "warriorwhirlwind" or "meteorStorm" or "perfectShot" ? game.Level(id) > 0 : game.IsSkillUnlocked(id);
            // Skills still cooling down past a 0.001 tolerance are skipped, as is the heal while
            // health is at least 75% of maximum.
            if (!active || game.SkillCooldownRemaining(id) > .001f || id == "healSkill" && b.currentHealth >= b.maxHealth * .75f) continue;
            var before = game.SkillCooldownRemaining(id); var accepted = game.UseSkill(id); var aimed = false;
            // The three aimed skills get a canvas click on the target, and only when UseSkill
            // accepted them.
            if (accepted && id is "focusShot" or "meteor" or "deathMark") aimed = game.CanvasClick(target.x, target.y);
            // Cooldown before and after, together with wall time since started, record whether the
            // skill actually fired.
            p.actions.Add(new Post110Action { id = id, frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, before = before, after = game.SkillCooldownRemaining(id), accepted = accepted, target = aimed });
        }
    }

    static void Post110Require(bool yes, string reason) { if (!yes) throw new InvalidOperationException("PORT_POSTGAME110_FAILED: " + reason); } 
    /// <summary>
    /// The nine pending offline reward fields are joined with "|" into one string, so two states
    /// can be compared by a single equality check.
    /// </summary>
    static string Post110Offline(PortState s) => string.Join("|", s.pendingOfflineSeconds, s.pendingOfflineKills, s.pendingOfflineCoins, s.pendingOfflineXP, s.pendingCrystalShards, s.pendingDarkEssence, s.pendingAncientRunes, s.pendingSoulFragments, s.pendingDivineOrbs);

    bool PressureVentDock92 => game.SelectedEncounterEventId == "pressureVent";

    void AddPressureVentHud92()
    {
        // The references are cleared first, so when there is no vent dock the refresh hits its
        // null check and leaves the HUD alone.
        pressureVentButton92 = null;
        pressureVentLabel92 = pressureVentStatus92 = null;
        if (!PressureVentDock92) return;
        var bound = game;
        // The game instance and run token are captured at build time. A click from a button built
        // for an earlier game or run is dropped by the source check or rejected by the token.
        var token = game.PressureVent.RunToken;
        pressureVentHudToken92 = token;
        var shape = PortWidgets.Shape(
            screenRoot, "Pressure vent action92", Width - 199, 128, 176, 56,
            PortWidgets.AmberDark, PortWidgets.Rust, 10,
            PortWidgets.TealLight, 1f);
        // Without raycastTarget the shape would not receive pointer clicks.
        shape.raycastTarget = true;
        var button = shape.gameObject.AddComponent<PortPressureVentButton92>();
        button.targetGraphic = shape;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // The lambda reads pressureVentHudRevision92 when clicked, so the revision sent is the one
        // from the latest refresh, not from build time.
        button.onClick.AddListener(() => DispatchPressureVent92(bound, token, pressureVentHudRevision92));
        PortButtonMotion.Attach(button, false);
        pressureVentButton92 = button;
        pressureVentLabel92 = PortWidgets.Text(shape.transform, "Label", "GLUTVENTIL · G", 6, 0, 164, 56, 16, null, TextAnchor.MiddleCenter, true);
        pressureVentStatus92 = PortWidgets.Text(screenRoot, "Pressure vent status92", "", Width - 199, 188, 176, 44, 15, PortWidgets.Muted);
        // These sentinel values cannot match a real phase or tenth, so the first refresh always
        // writes the label.
        pressureVentHudPhase92 = (PortPressureVentPhase)(-1);
        pressureVentHudTenth92 = -1;
        RefreshPressureVentHud92();
    }

    void DispatchPressureVent92(PortGame source, long expectedRunToken, int expectedRevision)
    {
        // Input is dropped when the game has been replaced, an overlay is open, onboarding owns
        // escape, the screen is not combat, or the app is unfocused. It is also dropped when input
        // was already handled this frame, so two triggers in one frame act once.
        if (source != game || overlay != null || OnboardingConsumesEscape81 || currentScreen != "combat" || !Application.isFocused || Time.frameCount == lastPressureVentInputFrame92) return;
        lastPressureVentInputFrame92 = Time.frameCount;
        game.TryPressureVentAction(expectedRunToken, expectedRevision);
        RefreshPressureVentHud92();
    }

    void RefreshPressureVentHud92()
    {
        if (game == null || game.State == null) return;
        // This runs before the widget null check, so pending vent input is cancelled whenever the
        // UI blocks it, even without a HUD.
        if (overlay != null || OnboardingConsumesEscape81 || !Application.isFocused)
            game.CancelPressureVentInput(game.PressureVent.RunToken);
        if (pressureVentButton92 == null || pressureVentStatus92 == null || pressureVentLabel92 == null) return;
        var snapshot = game.PressureVent;
        pressureVentHudRevision92 = snapshot.Revision;
        // The button is interactable only for the run it was built for.
        pressureVentButton92.interactable = snapshot.RunToken == pressureVentHudToken92 && snapshot.CanInteract && overlay == null && !OnboardingConsumesEscape81;
        // Seconds round up to tenths, so 1.23 s becomes 13. While charging, the charge time is
        // shown instead.
        var tenth = Mathf.CeilToInt((snapshot.Phase == PortPressureVentPhase.Charging ? snapshot.ChargeSeconds : snapshot.Seconds) * 10);
        // If the phase, the tenth and the status are all unchanged, the label is not rewritten.
        if (snapshot.Phase == pressureVentHudPhase92 && tenth == pressureVentHudTenth92 && pressureVentStatus92.text == snapshot.Reason) return;
        pressureVentHudPhase92 = snapshot.Phase;
        pressureVentHudTenth92 = tenth;
        var spent = snapshot.Phase == PortPressureVentPhase.Spent;
        // Once the vent is spent the button is hidden, while the status text stays visible.
        pressureVentButton92.gameObject.SetActive(!spent);
        switch (snapshot.Phase)
        {
            case PortPressureVentPhase.Waiting: pressureVentLabel92.text = "GLUTVENTIL · " + snapshot.Seconds.ToString("0.0") + " s"; break;
            case PortPressureVentPhase.Ready: pressureVentLabel92.text = "[G] AUFLADEN"; break;
            // The full window takes precedence over the small window; before either opens, the
            // label shows the charge time building up.
            case PortPressureVentPhase.Charging: pressureVentLabel92.text = snapshot.FullWindow ? "[G] VOLL ABLASSEN\n2,5 s Kontaktschutz" : snapshot.SmallWindow ? "[G] ABLASSEN\n1 s Kontaktschutz" : "DRUCK BAUT SICH AUF\n" + snapshot.ChargeSeconds.ToString("0.0") + " s"; break;
            case PortPressureVentPhase.Recovering: pressureVentLabel92.text = "NEU BEREIT IN\n" + snapshot.Seconds.ToString("0.0") + " s"; break;
            case PortPressureVentPhase.Protected: pressureVentLabel92.text = "KONTAKTSCHUTZ\n" + snapshot.Seconds.ToString("0.0") + " s"; break;
            default: pressureVentLabel92.text = "GLUTVENTIL · PAUSIERT"; break;
        }
        pressureVentStatus92.text = snapshot.Phase == PortPressureVentPhase.Paused ? "Pausiert · Auswahl im Lager prüfen." : snapshot.Reason;
        pressureVentLabel92.color = snapshot.FullWindow || snapshot.Phase == PortPressureVentPhase.Protected ? PortWidgets.TealLight : Color.white;
    }

    /// <summary>
    /// The track is 220 wide, and the fill starts at zero width until refresh sizes it.
    /// </summary>
    void BuildProgress194(Transform panel)
    {
        var track = PortWidgets.Shape(panel, "Journey XP track", 15, 50, 220, 9, new Color(.15f,.24f,.20f), PortWidgets.TealDark, 4);
        xpFill194 = PortWidgets.Shape(track.transform, "Journey XP fill", 0, 0, 0, 9, PortWidgets.Amber, PortWidgets.AmberDark, 4);
        lastUpgrade194 = PortWidgets.Text(panel, "Last committed upgrade", "", 15, 70, 220, 59, 14, PortWidgets.TealLight);
        lastUpgrade194.verticalOverflow = VerticalWrapMode.Truncate;
    }

    void RefreshProgress194()
    {
        if (xpFill194 == null || lastUpgrade194 == null) return;
        var state = game.State;
        // The fill width is 220 times the XP fraction. For example, 150 of 400 XP gives 0.375,
        // which is 82.5 units.
        xpFill194.rectTransform.sizeDelta = new Vector2(220f * XpFraction194(state), 9);
        // The receipt is shown only if it was recorded for this same state object and save path;
        // otherwise the line is blank.
        var current = receiptOwner194 == state && receiptPath194 == game.ProfileSavePath;
        lastUpgrade194.text = current ? receiptTitle194 + "\n" + receiptDetail194 : "";
        var progressPanel = (RectTransform)lastUpgrade194.transform.parent;
        // When the weapons panel is visible, the progress panel sits 14 units below its bottom
        // edge. A panel at y −120 with height 200 puts it at 334. Otherwise the panel sits at 120.
        var weaponsY = weaponsPanel != null && weaponsPanel.gameObject.activeSelf
            ? -weaponsPanel.rectTransform.anchoredPosition.y + weaponsPanel.rectTransform.rect.height + 14f
            : 120f;
        progressPanel.anchoredPosition = new Vector2(Width - 270f, -weaponsY);
    }

    static float XpFraction194(PortState state) =>
        Mathf.Clamp01((float)(state.currentXP / Math.Max(1d, state.requiredXP)));

    void AddResultXp194(Transform panel, float width)
    {
        var state = game.State;
        // The 47 unit inset on each side gives a track width of width − 94, and the fill scales
        // with that.
        var track = PortWidgets.Shape(panel, "Result XP track", 47, 179, width - 94, 5, PortWidgets.TealDark, PortWidgets.PanelBottom, 2);
        PortWidgets.Shape(track.transform, "Result XP fill", 0, 0, (width - 94) * XpFraction194(state), 5, PortWidgets.Amber, PortWidgets.AmberDark, 2);
    }
}
}
