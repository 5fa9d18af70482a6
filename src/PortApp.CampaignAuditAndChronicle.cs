/*
 * Test-only campaign audits and the Chronicle screens of the main UI. Each audit number (98, 104,
 * 107) has its own capture coroutine. The coroutine waits for the rendered frame and skips the
 * capture if the game has moved to a different combat or hub state. Otherwise it syncs the visible
 * screen, appends a snapshot of game and legacy state to the proof, and writes an image through
 * the batch capturer, always finishing with the done callback. The Chronicle section builds a
 * navigation button, a combat HUD with an apex meter, and a tabbed modal. Tab and select buttons
 * re-open the modal to rebuild it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec {
  public sealed partial class PortApp : MonoBehaviour {
    /// <summary>
    /// Lists top-level "brisato-*" files sorted ordinally and case-insensitively, so two listings
    /// compare in a stable order. A missing directory yields an empty list rather than an
    /// exception.
    /// </summary>
    static List<string> Campaign103NormalSavePaths() {
      string directory = Application.persistentDataPath;
      return Directory.Exists(directory) ? Directory.GetFiles(directory, "brisato-*", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
    }
    /// <summary>
    /// Throws only on a false condition. The message prefix names audit 103, so a failure can be
    /// traced to the audit that raised it.
    /// </summary>
    static void Campaign103Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_CAMPAIGN_AUDIT103_FAILED: " + why); }
    /// <summary>
    /// Refuses to run while any modal is open rather than dismissing it. It switches only when the
    /// current screen differs: combat while in combat, otherwise the skill tree. It then refreshes
    /// the main, chronicle and expedition views so the captured frame shows current values.
    /// </summary>
    void Campaign104SyncScreen(Campaign104HostProof proof) {
      Campaign104Require(overlay == null, "unexpected modal during isolated coroutine-free campaign synchronization");
      string expected = game.State.inCombat ? "combat" : "skillTree";
      if (currentScreen != expected) ShowScreen(expected);
      Refresh(); RefreshChronicleHud(); RefreshExpeditionHud();
    }
    /// <summary>
    /// The done callback runs in the finally block, so it fires once whether the milestone is
    /// captured, skipped or fails. Any exception after the waits ends up as the proof's
    /// captureError instead of stopping the caller.
    /// </summary>
    IEnumerator Campaign104CaptureRequested(string output, string name, PortGame fixture, PortLegacyJourney legacy, PortQaFrameCapture batch, Campaign104HostProof proof, Action done) {
      // Milestones named with "earned" wait one extra frame before the end-of-frame wait.
      if (name.Contains("earned")) yield return null;
      // Waiting for end of frame means the checks and the capture see the frame that was actually
      // rendered.
      yield return new WaitForEndOfFrame();
      try {
        // Names containing "hub" or "earned" expect the fixture out of combat, and all others
        // expect it in combat. For example, "stage5-hub" with the fixture in combat is recorded as
        // skipped and no image is made. A different active game also causes a skip.
        bool isHub=name.Contains("hub")|| name.Contains("earned"); if (game!=fixture || (isHub&&fixture.State.inCombat)||(!isHub&&!fixture.State.inCombat)) { proof.skippedMilestones.Add(name + ": native state changed before rendered frame; no substitute image"); yield break; }
        // Bit stage-1 is set for each completed stage from 1 to 25. For example, completing stages
        // 1 and 3 gives mask 0b101 = 5.
        Campaign104SyncScreen(proof); Canvas.ForceUpdateCanvases(); int mask=0; for (int stage=1;stage<=25;stage++) if (legacy.HasCompletedStage(stage)) mask|=1<<(stage-1); PortState s=fixture.State;
        // The snapshot is added before capturing, so a failed capture still leaves its frame
        // record in the proof.
        proof.frames.Add(new Campaign104Frame{ apexUnlocked=legacy.ApexUnlocked, canApex=fixture.CanApex, apexActive=fixture.ApexActive, apexCharge=fixture.ApexCharge, apexRemaining=fixture.ApexRemaining, name=name, frame=Time.frameCount, screen=currentScreen, stage=s.currentStageLevel, mask=mask, level=s.playerLevel, coins=s.coins, health=s.currentHealth, maxHealth=s.maxHealth, x=s.player.x, y=s.player.y, biome=fixture.SelectedBiome.id, eventId=fixture.SelectedEncounterEventId, eventProgress=fixture.EncounterProgress, eventComplete=fixture.EncounterCompleted, eventSeconds=fixture.EncounterSecondsLeft, journalStorage=fieldJournal.StorageState.ToString(), journalView=fieldJournal.ViewSource.ToString(), journalDirty=fieldJournal.HasUnsavedObservations, starMarshRight=fixture.CanAccessBiome("starMarsh"), frenzyRight=legacy.IsModeUnlocked("frenzy"), livingEnemies=s.enemies.Count(e=>e.health>0f) });
        // A false result from Capture becomes an exception carrying batch.Error, which the catch
        // below stores.
        Campaign104Require(batch.Capture(Path.Combine(output,name)), "actual native milestone capture: "+batch.Error);
      } catch (Exception exception) { proof.captureError=exception.GetType().Name+": "+exception.Message; }
      finally { done(); }
    }
    /// <summary>
    /// Same sorted listing of top-level "brisato-*" files as the 103 helper; a missing directory
    /// yields an empty list.
    /// </summary>
    static List<string> Campaign104NormalSavePaths() {
      string directory = Application.persistentDataPath;
      return Directory.Exists(directory) ? Directory.GetFiles(directory, "brisato-*", SearchOption.TopDirectoryOnly).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
    }
    /// <summary>
    /// Failure messages carry the 104 prefix.
    /// </summary>
    static void Campaign104Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_CAMPAIGN_AUDIT104_FAILED: " + why); }
    /// <summary>
    /// Same behaviour as the 104 synchronizer: an open modal is an error, not something to dismiss.
    /// </summary>
    void Campaign107SyncScreen(Campaign107HostProof proof) {
      Campaign107Require(overlay == null, "unexpected modal during isolated coroutine-free campaign synchronization");
      string expected = game.State.inCombat ? "combat" : "skillTree";
      if (currentScreen != expected) ShowScreen(expected);
      Refresh(); RefreshChronicleHud(); RefreshExpeditionHud();
    }
    /// <summary>
    /// Same flow as the 104 capture: optional extra frame, end-of-frame wait, state check, sync,
    /// snapshot, capture, and done in finally.
    /// </summary>
    IEnumerator Campaign107CaptureRequested(string output, string name, PortGame fixture, PortLegacyJourney legacy, PortQaFrameCapture batch, Campaign107HostProof proof, Action done) {
      if (name.Contains("earned")) yield return null;
      yield return new WaitForEndOfFrame();
      try {
        bool isHub = name.Contains("hub") || name.Contains("earned");
        // Hub or "earned" milestones must be out of combat and all others in combat; otherwise the
        // milestone is logged as skipped.
        if (game != fixture || (isHub && fixture.State.inCombat) || (!isHub && !fixture.State.inCombat)) { proof.skippedMilestones.Add(name + ": native state changed before rendered frame; no substitute image"); yield break; }
        Campaign107SyncScreen(proof); Canvas.ForceUpdateCanvases();
        // Stage completion is packed into a 25-bit mask, with stage n in bit n-1.
        int mask = 0; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage)) mask |= 1 << (stage - 1); PortState state = fixture.State;
        // Records the same fields as the 104 frame, including apex values, field-journal storage
        // and view state, and the starMarsh and frenzy unlock rights.
        proof.frames.Add(new Campaign107Frame { apexUnlocked=legacy.ApexUnlocked, canApex=fixture.CanApex, apexActive=fixture.ApexActive, apexCharge=fixture.ApexCharge, apexRemaining=fixture.ApexRemaining, name=name, frame=Time.frameCount, screen=currentScreen, stage=state.currentStageLevel, mask=mask, level=state.playerLevel, coins=state.coins, health=state.currentHealth, maxHealth=state.maxHealth, x=state.player.x, y=state.player.y, biome=fixture.SelectedBiome.id, eventId=fixture.SelectedEncounterEventId, eventProgress=fixture.EncounterProgress, eventComplete=fixture.EncounterCompleted, eventSeconds=fixture.EncounterSecondsLeft, journalStorage=fieldJournal.StorageState.ToString(), journalView=fieldJournal.ViewSource.ToString(), journalDirty=fieldJournal.HasUnsavedObservations, starMarshRight=fixture.CanAccessBiome("starMarsh"), frenzyRight=legacy.IsModeUnlocked("frenzy"), livingEnemies=state.enemies.Count(e => e.health > 0f) });
        Campaign107Require(batch.Capture(Path.Combine(output, name)), "actual native milestone capture: " + batch.Error);
      } catch (Exception exception) { proof.captureError = exception.GetType().Name + ": " + exception.Message; }
      finally { done(); }
    }
    /// <summary>
    /// Sorted "brisato-*" listing, identical to the other audit variants.
    /// </summary>
    static List<string> Campaign107NormalSavePaths() {
      string directory = Application.persistentDataPath;
      return Directory.Exists(directory) ? Directory.GetFiles(directory, "brisato-*", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
    }
    /// <summary>
    /// Failure messages carry the 107 prefix.
    /// </summary>
    static void Campaign107Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_CAMPAIGN_AUDIT107_FAILED: " + why); }
    /// <summary>
    /// Unlike the 104 and 107 variants, an open overlay is dismissed through its own button instead
    /// of being treated as an error. Each dismissal is counted in unexpectedModalHandlers. Only the
    /// main view is refreshed afterward.
    /// </summary>
    void Campaign98SyncScreen(Campaign98HostProof proof) {
      if (overlay != null) {
        // Only active, interactable buttons named "Return to Skill Tree" or "Close" qualify, and
        // the first match is used.
        Button close = overlay.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == "Return to Skill Tree" || b.name == "Close"));
        Campaign98Require(close != null, "unexpected mandatory/result overlay has no native dismissal handler"); close.onClick.Invoke(); proof.unexpectedModalHandlers++;
        // Invoking the handler must leave overlay null, otherwise the audit fails.
        Campaign98Require(overlay == null, "native overlay handler must actually dismiss");
      }
      string expected = game.State.inCombat ? "combat" : "skillTree";
      if (currentScreen != expected) ShowScreen(expected);
      Refresh();
    }
    IEnumerator Campaign98CaptureRequested(string output, string name, PortGame fixture, PortLegacyJourney legacy, PortQaFrameCapture batch, Campaign98HostProof proof, Action done) {
      if (name.Contains("earned")) yield return null;
      yield return new WaitForEndOfFrame();
      try {
        bool isHub = name.Contains("hub") || name.Contains("earned");
        if (game != fixture || (isHub && fixture.State.inCombat) || (!isHub && !fixture.State.inCombat)) { proof.skippedMilestones.Add(name + ": native state changed before rendered frame; no substitute image"); yield break; }
        Campaign98SyncScreen(proof); Canvas.ForceUpdateCanvases();
        // Completion mask, with bit stage-1 set for each completed stage 1–25.
        int mask = 0; for (int stage = 1; stage <= 25; stage++) if (legacy.HasCompletedStage(stage)) mask |= 1 << (stage - 1); PortState state = fixture.State;
        // The 98 frame has no apex, field-journal or unlock-right fields, only position, progress,
        // encounter and enemy data.
        proof.frames.Add(new Campaign98Frame { name=name, frame=Time.frameCount, screen=currentScreen, stage=state.currentStageLevel, mask=mask, level=state.playerLevel, coins=state.coins, health=state.currentHealth, maxHealth=state.maxHealth, x=state.player.x, y=state.player.y, biome=fixture.SelectedBiome.id, eventId=fixture.SelectedEncounterEventId, eventProgress=fixture.EncounterProgress, eventComplete=fixture.EncounterCompleted, eventSeconds=fixture.EncounterSecondsLeft, livingEnemies=state.enemies.Count(e=>e.health>0f) });
        Campaign98Require(batch.Capture(Path.Combine(output,name)), "actual native milestone capture: "+batch.Error);
      } catch (Exception exception) { proof.captureError=exception.GetType().Name+": "+exception.Message; }
      finally { done(); }
    }
    static List<string> Campaign98NormalSavePaths() {
      string directory = Application.persistentDataPath;
      return Directory.Exists(directory) ? Directory.GetFiles(directory, "brisato-*", SearchOption.TopDirectoryOnly).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
    }
    static void Campaign98Require(bool yes, string why) { if (!yes) throw new InvalidOperationException("PORT_CAMPAIGN_AUDIT98_FAILED: " + why); }
    /// <summary>
    /// Shows a notification only when a legacy journey exists and its last reward text is
    /// non-empty.
    /// </summary>
    void ChronicleChanged() { if (legacyJourney != null && !string.IsNullOrEmpty(legacyJourney.LastReward)) Notify(legacyJourney.LastReward); }
    /// <summary>
    /// Does nothing while DisplayBusy119 is set. Continues only if the reflective StartJourney or
    /// StartAdventure call returns the boolean true; null or any other result stops here. If
    /// offline time is pending, the offline dialog opens after onboarding begins.
    /// </summary>
    void BeginProfile(bool journey) {
      if (DisplayBusy119) return;
      if (!(Call(journey ? "StartJourney" : "StartAdventure", Array.Empty<object>()) is bool started) || !started) return;
      ShowScreen("skillTree");
      BeginOnboardingProfile81(journey);
      if (game.State.pendingOfflineSeconds > 0f) ShowOffline();
    }
    void AddChronicleNavigation() {
      // Button width is Width-740, kept between 120 and 452. For example, Width 1920 gives 452,
      // and Width 1000 gives 260.
      float width = Mathf.Min(452f, Mathf.Max(120f, Width - 740f));
      // Centered, but never left of 450 nor beyond Width-290-width. For example, Width 1000 with
      // width 260 centers at 370, which is raised to 450.
      float x = Mathf.Clamp(Width / 2f - width / 2f, 450f, Mathf.Max(450f, Width - 290f - width));
      // Widths under 400 get the short label.
      PortWidgets.Button(screenRoot, "Chronicle", width < 400f ? "REISE-CHRONIK · V" : "REISE-CHRONIK · Kapitel / Modus / Kosmetik", x, Height - 61f, width, 41f, () => ShowChronicle(0), PortWidgets.AmberDark, PortWidgets.Rust, 15);
    }
    void AddChronicleCombatHud() {
      // References are cleared first so refreshes do nothing when no HUD was built. Non-journey
      // games get no combat HUD.
      chronicleHud = null; apexButton = null; apexMeter = null;
      if (!game.IsJourney) return;
      PortShape panel = Panel("Chronicle combat", Width - 212f, Height - 148f, 204f, 136f);
      chronicleHud = PortWidgets.Text(panel.transform, "Chronicle combat status", "", 12f, 8f, 180f, 52f, 15, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
      // The fill is a child of the track and starts at zero width; RefreshChronicleHud sets its
      // size.
      PortShape track=PortWidgets.Shape(panel.transform,"Apex meter track",12f,64f,180f,5f,PortWidgets.Charcoal,PortWidgets.Charcoal,2f); apexMeter=PortWidgets.Shape(track.transform,"Apex native fill",0f,0f,0f,5f,PortWidgets.Amber,PortWidgets.AmberDark,2f);
      // Activating apex refreshes the HUD immediately so the text, meter and button reflect the
      // new state.
      apexButton = PortWidgets.Button(panel.transform, "Apex burst", "", 12f, 72f, 180f, 52f, () => { game.ActivateApex(); RefreshChronicleHud(); }, PortWidgets.AmberDark, PortWidgets.Rust, 15);
      RefreshChronicleHud();
    }
    void RefreshChronicleHud() {
      if (chronicleHud == null) return;
      // A mode unknown to GetMode shows the fallback title.
      string mode=PortLegacyJourney.GetMode(game.ChronicleMode)?.title??"Klassische Jagd";
      // Second line: while apex is active it shows "APEX ENDET" at 2 s or less left, otherwise the
      // ×12 label, followed by the remaining seconds to one decimal. When apex is unlocked it
      // shows ready or the charge out of 100. Otherwise it shows the stage-20 hint.
      chronicleHud.text=mode+"\n"+(game.ApexActive?(game.ApexRemaining<=2f?"APEX ENDET · ":"APEX ×12 · ")+game.ApexRemaining.ToString("0.0")+" s":legacyJourney!=null&&legacyJourney.ApexUnlocked?(game.CanApex?"APEX BEREIT · LEERTASTE":"Urahnenkraft "+game.ApexCharge.ToString("0")+" / 100"):"Apex ab Stage 20");
      // Fill width is 180 × remaining/12 while active, else 180 × charge/100, clamped to 0–1. For
      // example, charge 45 gives 81 px, and 6 s remaining gives 90 px.
      if (apexMeter != null) apexMeter.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,180f*Mathf.Clamp01(game.ApexActive?game.ApexRemaining/12f:game.ApexCharge/100f));
      // The button is usable only when CanApex is true; its label switches while apex is active.
      if (apexButton != null) { apexButton.interactable = game.CanApex; apexButton.GetComponentInChildren<Text>().text = game.ApexActive ? "ORBITWAFFEN ×4\nENTFESSELT" : "APEX-AUSBRUCH\nLEERTASTE"; }
    }
    void ShowChronicle(int tab) {
      // Requires the Chronicle feature and a legacy journey, otherwise no modal opens.
      if (!RequireFeature81(PortJourneyFeature.Chronicle)) return;
      PortLegacyJourney legacy = legacyJourney; if (legacy == null) return;
      RectTransform panel=Modal("NYRAS CHRONIK · Vom ersten Pfad zur letzten Ära","chronicle",1100f,800f,true); float width=panel.rect.width;
      // Journey games show stage, chapter and special-hunt totals; other games show a note that
      // rewards come only from the journey.
      PortWidgets.Text(panel,"Chronicle summary",game.IsJourney?legacy.CompletedStages.ToString()+" / 25 Wächter · "+legacy.CompletedChapters.ToString()+" / 5 Kapitel · "+legacy.ModeVictories.ToString()+" / 75 Sonderjagden":"Freie Erkundung · Die Chronik verdient ihre Belohnungen ausschließlich in der Level-1-Reise.",26f,70f,width-52f,28f,16,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
      string[] tabs={"REISEKAPITEL","SONDERJAGDEN","KOSMETIK"}; float tabWidth=(width-72f)/3f;
      // The copy in chosen is needed because the for-loop variable is shared by all closures and
      // would be 3 by the time any tab is clicked. Clicking rebuilds the whole modal on that tab.
      for (int value=0;value<3;value++){int chosen=value;PortWidgets.Button(panel,"Chronicle tab "+value,tabs[value],26f+value*(tabWidth+10f),110f,tabWidth,36f,()=>ShowChronicle(chosen),tab==value?PortWidgets.AmberDark:PortWidgets.Teal,null,14);}
      // Tab 0 lists chapters, tab 1 lists modes, and any other value lists cosmetics.
      int count=tab==0?PortLegacyJourney.Chapters.Count:tab==1?PortLegacyJourney.Modes.Count:PortLegacyJourney.Cosmetics.Count;
      // Content height allows 120 px per row. Cards are 110 px tall at row×120, leaving a 10 px
      // gap.
      RectTransform rows=PortWidgets.ScrollVisible(panel,"Chronicle cards",26f,164f,width-52f,panel.rect.height-243f,count*120); float rowWidth=width-76f;
      for (int row=0;row<count;row++){
        PortShape card=PortWidgets.Shape(rows,"Chronicle card "+tab+" "+row,0,row*120,rowWidth,110f,PortWidgets.PanelTop,PortWidgets.PanelBottom,12f,PortWidgets.TealDark,1f);
        // Completed chapters get an amber title. Rows 4 and 3 get their own reward text, and all
        // other chapters share a generic goal.
        if(tab==0){var chapter=PortLegacyJourney.Chapters[row];bool done=legacy.IsChapterComplete(row);PortWidgets.Text(card.transform,"Chapter title",chapter.title,18f,12f,rowWidth-36f,28f,21,done?PortWidgets.Amber:Color.white,TextAnchor.MiddleLeft,true);PortWidgets.Text(card.transform,"Chapter progress","Stage "+chapter.firstStage+"–"+chapter.lastStage+" · "+legacy.ChapterProgress(row)+" / 5 tatsächlich besiegte Wächter",18f,47f,rowWidth-36f,25f,15,PortWidgets.Muted,TextAnchor.MiddleLeft);PortWidgets.Text(card.transform,"Chapter reward",row==4?"Stage 25: Nyras Vermächtnis · danach Sonderjagden meistern":row==3?"Stage 20: Urahnenfunke (kosmetisch) + Apex-Ausbruch (unabhängig von der Aura)":"Kapitelziel: neue Aura verdienen und deinen Build weiterführen",18f,78f,rowWidth-36f,23f,14,PortWidgets.TealLight,TextAnchor.MiddleLeft);}
        else if(tab==1){PortLegacyMode mode=PortLegacyJourney.Modes[row];string id=mode.id;bool unlocked=legacy.IsModeUnlocked(id)&&game.IsJourney;PortWidgets.Text(card.transform,"Mode title",mode.title,18f,10f,rowWidth-245f,29f,21,PortWidgets.Amber,TextAnchor.MiddleLeft,true);PortWidgets.Text(card.transform,"Mode rules",ChronicleModeRules(id),18f,45f,rowWidth-245f,57f,14,PortWidgets.Muted,TextAnchor.MiddleLeft);var choose=PortWidgets.Button(card.transform,"Choose chronicle "+id,legacy.SelectedMode==id?"AUSGEWÄHLT":unlocked?"WÄHLEN":"STAGE "+mode.unlockStage,rowWidth-214f,19f,196f,34f,()=>{if(legacy.SelectMode(id))ShowChronicle(1);},PortWidgets.Teal,PortWidgets.TealDark,14);choose.interactable=unlocked&&legacy.ProgressionAvailable&&!game.State.pendingCombatChoice&&!game.State.inCombat&&!game.State.autoCombat.active;PortWidgets.Text(card.transform,"Mode mastery",id=="standard"?"Keine zusätzliche Sonderregel":legacy.ModeCompletedStages(id)+" / 25 Stages · 5 für Meister-Aura",rowWidth-214f,66f,196f,36f,12,PortWidgets.TealLight,TextAnchor.MiddleCenter);}
        else{PortLegacyCosmetic cosmetic=PortLegacyJourney.Cosmetics[row];string id=cosmetic.id;bool unlocked=legacy.IsCosmeticUnlocked(id);PortWidgets.Shape(card.transform,"Cosmetic halo",16f,19f,72f,72f,Color.clear,Color.clear,36f,cosmetic.tint,2f).circle=true;PortWidgets.Picture(card.transform,"Cosmetic Brisato",Resources.Load<Texture2D>("Redesign/brisato-sheet-final"),14f,9f,76f,86f).uvRect=new Rect(0,2f/3f,.25f,1f/3f);PortWidgets.Text(card.transform,"Cosmetic name",cosmetic.title,106f,12f,rowWidth-335f,27f,20,PortWidgets.Amber,TextAnchor.MiddleLeft,true);PortWidgets.Text(card.transform,"Cosmetic requirement",cosmetic.description+"\nRein kosmetisch · keine Kampfwerte",106f,47f,rowWidth-335f,49f,14,PortWidgets.Muted,TextAnchor.MiddleLeft);var equip=PortWidgets.Button(card.transform,"Equip cosmetic "+id,legacy.SelectedCosmetic==id?"ANGELEGT":unlocked?"ANLEGEN":"GESPERRT",rowWidth-207f,35f,189f,36f,()=>{if(legacy.Equip(id))ShowChronicle(2);},unlocked?PortWidgets.Teal:PortWidgets.TealDark,null,14);equip.interactable=unlocked&&legacy.ProgressionAvailable&&!game.State.pendingCombatChoice&&!game.State.inCombat&&!game.State.autoCombat.active;}
      }
      // Hint priority: a save problem first, then the pending-victory warning, then the general
      // note.
      PortWidgets.Text(panel,"Chronicle hint",!string.IsNullOrEmpty(legacy.SaveProblem)?legacy.SaveProblem:(legacy.HasPendingVictory?"Speichern fehlgeschlagen: Chronik-Sieg wird erneut gesichert. Bitte die Reise noch nicht wechseln.":"Sonderjagden ergänzen Jagdstil und Biom. Freischaltungen bleiben bei Prestige erhalten. Neue Werte sind vorläufig."),26f,panel.rect.height-80f,width-52f,18f,13,PortWidgets.Muted,TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Ids other than meteor, brood and frenzy, including "standard", get the default text.
    /// </summary>
    static string ChronicleModeRules(string id){switch(id){case "meteor":return"Wächter nach 12 s · ×4 Wächter-HP · halbe normale Spawnchance.\nFreischaltung: tatsächlicher Sieg Stage 3.";case "brood":return"×3 Spawnchance · ×2 Limit (max. 80) · normale Gegner haben 65% HP.\nFreischaltung: tatsächlicher Sieg Stage 8.";case "frenzy":return"Skills benötigen nur 20% Cooldown · Kontakt/Aura verursachen ×1,75 Schaden.\nFreischaltung: tatsächlicher Sieg Stage 15.";default:return"Keine zusätzliche Chronik-Regel. Deine bisherigen Jagdstile und Biome bleiben wählbar.";}}
  }
}
