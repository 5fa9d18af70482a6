/*
 * Builds a modal where the player picks up to three owned weapons and at most one owned ally for a
 * single focus hunt, previews the damage base and launches combat through `game`. The draft lives
 * in `focusDraft112` and is honoured only while `FocusDraftBound112` confirms it still belongs to
 * the same game, state, save path and class. Each selection button changes the draft and rebuilds
 * the whole modal with keepDraft true, which carries the scroll positions over. Focus loss, pause
 * and disable all cancel the preparation. Test helpers click UI buttons through real raycasts,
 * check that text fits, and steer a combat bot while recording skill use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Waits 0.3 s of scaled time, then until the end of the frame, so the screenshot captures
        /// a fully rendered frame; the file goes to directory combined with name.
        /// </summary>
        private IEnumerator CaptureSmoke(string directory, string name)
        {
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, name));
        }

        /// <summary>
        /// Picks the first interactable button whose GameObject name or child label equals name,
        /// then sends a left click through the EventSystem raycast at its centre, so an element
        /// lying on top of the button makes the call fail instead of clicking past it.
        /// </summary>
        private void SmokeButton(string name)
        {
            var button = canvas.GetComponentsInChildren<Button>().FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name));
            if (button == null) throw new InvalidOperationException("PORT_SMOKE_FAILED: Button missing or locked: " + name);
            // Layout is refreshed first so the rect centre used for the click position reflects
            // the current frame.
            Canvas.ForceUpdateCanvases();
            var rect = (RectTransform)button.transform;
            // A null camera maps world to screen directly, which matches a screen-space overlay
            // canvas.
            var data = new PointerEventData(EventSystem.current)
            {
                position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)),
                button = PointerEventData.InputButton.Left
            };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            // ExecuteHierarchy walks up from the topmost hit and returns the object that handled
            // the click; if that is not the button, a covering element took the click and it
            // counts as blocked.
            if (results.Count == 0 || ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, ExecuteEvents.pointerClickHandler) != button.gameObject)
                throw new InvalidOperationException("PORT_SMOKE_FAILED: UI raycast blocked: " + name);
        }

        /// <summary>
        /// True only when the draft exists, belongs to the current game and state object, uses the
        /// current save path and class, and the game is in journey mode; a profile or class switch
        /// makes every draft callback refuse to act.
        /// </summary>
        private bool FocusDraftBound112
        { get { return focusDraft112 != null && ReferenceEquals(focusDraft112.owner, game) && ReferenceEquals(focusDraft112.state, game.State) && focusDraft112.path == game.ProfileSavePath && focusDraft112.cls == game.State.currentClass && game.IsJourney; } }
        private void ShowFocusHunt112() { BuildFocusHunt112(false); }
        /// <summary>
        /// keepDraft false always starts an empty draft; true reuses the stored draft only while it
        /// is still bound, otherwise it also starts fresh.
        /// </summary>
        private void BuildFocusHunt112(bool keepDraft)
        {
            if (!game.FocusUnlocked112) { Notify(game.Access(PortJourneyFeature.FocusHunt112).Requirement); return; }
            // The modal cannot open during combat, a pending combat choice or auto-combat.
            if (game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active) { Notify("Beende zuerst die laufende Jagd oder Vorbereitung."); return; }
            // For example, a rebuild after a profile switch gets a new draft tied to the new
            // owner, state, path and class.
            var draft = !keepDraft || !FocusDraftBound112 ? new FocusDraft112 { owner = game, state = game.State, path = game.ProfileSavePath, cls = game.State.currentClass } : focusDraft112;
            // Scroll positions are read from the old overlay before Modal builds the new one, so a
            // rebuild keeps each list where the player left it.
            if (keepDraft && FocusDraftBound112 && overlay != null)
                foreach (var existing in overlay.GetComponentsInChildren<ScrollRect>(false))
                {
                    if (existing.name == "Focus weapons112") draft.weaponScroll = existing.verticalNormalizedPosition;
                    else if (existing.name == "Focus allies112") draft.allyScroll = existing.verticalNormalizedPosition;
                }
            var rect = Modal("FOKUSJAGD · DEIN AUFBAU FÜR EINE JAGD", "focusHunt112", 1180, 790, true);
            // The local draft is stored only after Modal runs, so clearing `focusDraft112` while
            // the modal is set up cannot lose it.
            focusDraft112 = draft;
            float width = rect.rect.width;
            // 25-unit margins on the outside and between the columns use 75 units; with width 1180
            // the left column is 1105 × 0.61 = 674.05, the right is 430.95 and starts at 724.05.
            float leftW = (width - 75f) * 0.61f;
            float rightW = width - 75f - leftW;
            float rightX = 50f + leftW;
            PortWidgets.Text(rect, "Focus invitation112", "Bis zu 3 eigene Waffen und 1 Begleiter. Deine Klassenwaffe hat einen festen Zusatzplatz.", 25f, 76f, width - 50f, 32f, 17, PortWidgets.TealLight, TextAnchor.MiddleCenter, false);
            // An empty problem string means the hunt can start and turns the line teal; any text
            // is shown in amber instead.
            var problem = game.FocusStartProblem112;
            PortWidgets.Text(rect, "Focus conditions112", string.IsNullOrEmpty(problem) ? "BEREIT · Etappe " + game.State.currentStageLevel + " · Urwald · Standard-Jagdstil · Klassische Chronik · Ereignisse aus" : problem, 25f, 115f, width - 50f, 47f, 16, string.IsNullOrEmpty(problem) ? PortWidgets.TealLight : PortWidgets.Amber, TextAnchor.MiddleCenter, false);
            PortWidgets.Text(rect, "Focus weapons heading112", "DEINE WAFFEN · " + draft.weapons.Count + " / 3", 25f, 172f, leftW, 29f, 20, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(rect, "Focus allies heading112", "DEIN BEGLEITER · " + (string.IsNullOrEmpty(draft.ally) ? "KEINER" : "1 / 1"), rightX, 172f, rightW, 29f, 20, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // Only weapons with a level above zero are listed.
            var ownedWeapons = PortCatalog.Weapons.Where(d => Level(d.id) > 0).ToArray();
            // Each row takes 72 units and the content is at least 339 tall; six weapons give 432.
            var weaponScroll = PortWidgets.ScrollVisible(rect, "Focus weapons112", 25f, 211f, leftW, 338f, Mathf.Max(339, ownedWeapons.Length * 72));
            for (int i = 0; i < ownedWeapons.Length; i++)
            {
                var def = ownedWeapons[i]; var id = def.id; bool selected = draft.weapons.Contains(id); float rowW = leftW - 20f;
                var row = PortWidgets.Shape(weaponScroll, "Focus weapon row112 " + id, 0, i*72, rowW, 65, PortWidgets.PanelTop, PortWidgets.PanelBottom, 9f, selected ? PortWidgets.Amber : PortWidgets.TealDark, selected ? 2f : 1f);
                PortWidgets.Text(row.transform, "Focus weapon icon112", def.icon, 10f, 8f, 38f, 44f, 27, null, TextAnchor.MiddleCenter, false);
                PortWidgets.Text(row.transform, "Focus weapon name112", DisplayName(def) + " · Stufe " + Level(id), 58f, 4f, rowW - 220f, 29f, 17, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
                PortWidgets.Text(row.transform, "Focus weapon role112", FocusWeaponRole112(def) + " · " + PortWidgets.Number(def.baseDamage * Level(id)) + " Basis", 58f, 33f, rowW - 220f, 27f, 16, PortWidgets.Muted, TextAnchor.MiddleLeft, false);
                // The callback checks the binding again, because the modal can outlive a profile
                // switch. A failed Remove means the weapon was not selected, so it is added only
                // while fewer than three are chosen; then the modal is rebuilt.
                var pick = PortWidgets.Button(row.transform, "Focus weapon112 " + id, selected ? "ENTFERNEN" : "WÄHLEN", rowW-148f, 13f, 136f, 39f, () => {
                    if (!FocusDraftBound112) { CloseModal(); return; }
                    if (!focusDraft112.weapons.Remove(id)) { if (focusDraft112.weapons.Count >= 3) return; focusDraft112.weapons.Add(id); }
                    BuildFocusHunt112(true);
                }, selected ? PortWidgets.AmberDark : PortWidgets.Teal, null, 16);
                // At three picks only the selected rows stay clickable, so they can still be
                // removed.
                pick.interactable = selected || draft.weapons.Count < 3;
            }
            // An empty ally string stands for "no companion" everywhere in the draft.
            PortWidgets.Button(rect, "Focus ally112 none", "OHNE BEGLEITER", rightX, 211f, rightW - 20f, 38f, () => { if (FocusDraftBound112) { focusDraft112.ally = ""; BuildFocusHunt112(true); } }, string.IsNullOrEmpty(draft.ally) ? PortWidgets.AmberDark : PortWidgets.TealDark, null, 16);
            var ownedAllies = PortCatalog.Allies.Where(d => Level(d.id) > 0).ToArray();
            // Ally rows take 63 units each, with a minimum content height of 290.
            var allyScroll = PortWidgets.ScrollVisible(rect, "Focus allies112", rightX, 260f, rightW, 289f, Mathf.Max(290, ownedAllies.Length * 63));
            for (int i = 0; i < ownedAllies.Length; i++)
            {
                var def = ownedAllies[i]; var id = def.id; bool selected = draft.ally == id; float rowW = rightW - 20f;
                var row = PortWidgets.Shape(allyScroll, "Focus ally row112 " + id, 0,i*63,rowW,56,PortWidgets.PanelTop,PortWidgets.PanelBottom,8f,selected?PortWidgets.Amber:PortWidgets.TealDark,selected?2f:1f);
                PortWidgets.AllyPortrait(row.transform, id, 8f, 8f, 38f, 38f);
                PortWidgets.Text(row.transform,"Focus ally name112",DisplayName(def),53f,3f,rowW-183f,27f,16,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
                PortWidgets.Text(row.transform,"Focus ally role112",FocusAllyRole112(def)+" · ×"+def.damageMultiplier,53f,29f,rowW-183f,22f,16,PortWidgets.Muted,TextAnchor.MiddleLeft,false);
                // Choosing an ally replaces any earlier choice, so at most one ally is ever held.
                PortWidgets.Button(row.transform,"Focus ally112 "+id,selected?"GEWÄHLT":"WÄHLEN",rowW-121f,11f,111f,35f,()=>{if(FocusDraftBound112){focusDraft112.ally=id;BuildFocusHunt112(true);} },selected?PortWidgets.AmberDark:PortWidgets.Teal,null,16);
            }
            // The restore must use the final population and layout, not the transient pre-layout release height.
            Canvas.ForceUpdateCanvases();
            // ScrollVisible returns the content, so the ScrollRect is found on a parent to restore
            // the saved position.
            weaponScroll.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = draft.weaponScroll;
            allyScroll.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = draft.allyScroll;
            // Warrior, mage and ranger map to their class weapon; any other class gets an empty
            // id.
            string fixedWeapon = game.State.currentClass=="warrior"?"battleAxe":(game.State.currentClass=="mage"?"arcaneStaff":(game.State.currentClass=="ranger"?"hunterBow":""));
            // With no definition or no owned level, a fallback text stands in for the class slot.
            var fixedDef = PortCatalog.Find(fixedWeapon); string fixedName = fixedDef==null||Level(fixedWeapon)<=0 ? "Keine besessene Klassenwaffe" : DisplayName(fixedDef)+" · Stufe "+Level(fixedWeapon);
            PortWidgets.Text(rect,"Focus fixed class112","FESTER KLASSENPLATZ: "+fixedName,25f,565f,width-50f,31f,17,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
            // The preview both checks the draft and computes its damage base; on failure
            // previewProblem replaces the figure.
            float preview; string previewProblem; bool hasPreview = game.TryPreviewFocusDamage112(draft.weapons.ToArray(),draft.ally,out preview,out previewProblem);
            PortWidgets.Text(rect,"Focus damage preview112",hasPreview?"SCHADENSBASIS DIESES AUFBAUS: "+PortWidgets.Number(preview)+"  ·  voller Besitz: "+PortWidgets.Number(game.State.toolDamage):previewProblem,25f,606f,width-50f,32f,18,hasPreview?PortWidgets.TealLight:PortWidgets.Amber,TextAnchor.MiddleCenter,true);
            PortWidgets.Text(rect,"Focus rules112","Auswahl nur für diese Jagd. Türme pausieren; Besitz und Käufe bleiben erhalten.\nSkills und Begleiter nutzen die gewählte Schadensbasis. Keine zusätzliche Prämie.",25f,647f,width-50f,48f,16,PortWidgets.Muted,TextAnchor.MiddleCenter,false);
            var launch = PortWidgets.Button(rect, "Launch focus112", "FOKUSJAGD STARTEN", width / 2f - 300f, 719f, 350f, 45f, LaunchFocusHunt112, PortWidgets.AmberDark, PortWidgets.Rust, 17);
            // Launch needs a valid preview and CanStartFocus112 for the same weapons and ally.
            launch.interactable = hasPreview && game.CanStartFocus112(draft.weapons.ToArray(), draft.ally);
            var close = rect.Find("Close") as RectTransform;
            // The modal's own close button becomes the discard button, moved to sit beside the
            // launch button, which spans width/2 − 300 to width/2 + 50; the negative y mirrors the
            // 719 top offset used for launch.
            if (close != null) { close.anchoredPosition = new Vector2(width/2f + 75f,-719f); close.sizeDelta=new Vector2(225f,45f); close.GetComponentInChildren<Text>().text="VERWERFEN"; close.GetComponentInChildren<Text>().fontSize=16; }
        }
        /// <summary>
        /// Any special value not listed, including null, falls through to the orbital label.
        /// </summary>
        private static string FocusWeaponRole112(PortDef d)
        { switch(d.special) { case "pierce": return "Durchschlag"; case "shotgun": return d.shotgunCount+" Streuschüsse"; case "homing": return "Zielsuchend"; case "rocket": return "Flächentreffer"; case "celestial": return "Sternentreffer"; default: return "Orbitaltreffer"; } }
        /// <summary>
        /// Any ally special other than flying, charm or slow is labelled as a ranged attack.
        /// </summary>
        private static string FocusAllyRole112(PortDef d){ return d.special=="flying"?"Fliegender Nahkontakt":d.special=="charm"?"Bezauberung":d.special=="slow"?"Verlangsamung":"Fernangriff"; }
        private void LaunchFocusHunt112()
        {
            if(!FocusDraftBound112) { Notify("Öffne deinen Aufbau nach einem Profilwechsel erneut."); return; }
            // The draft is copied out before the canvas resize and start, so the values used are
            // the ones shown.
            string[] weapons=focusDraft112.weapons.ToArray(); string ally=focusDraft112.ally; SetCanvasSize(CombatCanvasSize);
            // When the start fails, the game's start problem is shown if there is one, otherwise a
            // generic message.
            if(!game.StartFocusCombat112(weapons,ally)) { Notify(string.IsNullOrEmpty(game.FocusStartProblem112)?"Dieser Aufbau konnte nicht gestartet werden.":game.FocusStartProblem112); return; }
            // A pending combat choice after the start opens the buff picker before the combat
            // screen.
            CloseModal(); if(game.State.pendingCombatChoice) ShowBuffs(); else ShowScreen("combat");
        }
        /// <summary>
        /// The draft is cleared only when the focus modal itself is the one open.
        /// </summary>
        private void CloseFocusDraft112() { if(modalId=="focusHunt112") focusDraft112=null; }
        /// <summary>
        /// Returns true when it handled escape: only in the buff modal while a focus hunt is
        /// pending, where it drops the preparation but keeps purchases.
        /// </summary>
        private bool FocusEscape112()
        {
            if(modalId!="buffs" || game==null || !game.PendingFocus112) return false;
            game.CancelPendingFocus112(); CloseModal(); Notify("Fokusvorbereitung verworfen. Deine Käufe bleiben erhalten."); return true;
        }
        private void CancelFocusPreparation112()
        {
            // Both flags are read before anything changes, because closing the modal or cancelling
            // the pending hunt would alter them.
            bool wasFocus=modalId=="focusHunt112"; bool pending=game!=null && game.PendingFocus112;
            focusDraft112=null;
            if(pending) game.CancelPendingFocus112();
            // The modal closes only if it belongs to the focus flow, either the picker or the buff
            // modal of a pending focus hunt.
            if(wasFocus || (pending && modalId=="buffs")) CloseModal();
        }
        /// <summary>
        /// Losing focus, pausing and disabling all run the same sequence: suspend the frost window,
        /// cancel the focus preparation, cancel the display with a reason.
        /// </summary>
        private void OnApplicationFocus(bool focused) { frostFocused126=focused; if(!focused) { SuspendFrostWindow126(); CancelFocusPreparation112(); CancelDisplay119("Fokus verloren."); } }
        private void OnApplicationPause(bool paused) { frostPaused126=paused; if(paused) { SuspendFrostWindow126(); CancelFocusPreparation112(); CancelDisplay119("Anwendung pausiert."); } }
        private void OnDisable() { SuspendFrostWindow126(); CancelFocusPreparation112(); CancelDisplay119("Ansicht deaktiviert."); }

        private void AddFocusHuntHud112()
        {
            // The field is cleared first so a HUD from an earlier screen is never refreshed once
            // no focus hunt is running.
            focusHuntHud112=null; if(!game.FocusHuntActive112) return;
            var panel=PortWidgets.Shape(screenRoot,"Focus hunt HUD112",18f,96f,268f,118f,new Color(0.04f,0.08f,0.07f,0.88f),new Color(0.035f,0.065f,0.06f,0.88f),12f,PortWidgets.TealLight,1f);
            focusHuntHud112=PortWidgets.Text(panel.transform,"Focus hunt status112","",12f,9f,244f,100f,15,PortWidgets.TealLight,TextAnchor.UpperLeft,true);
            RefreshFocusHuntHud112();
        }
        /// <summary>
        /// Does nothing without a HUD or an active focus hunt, so it can be called on every update.
        /// </summary>
        private void RefreshFocusHuntHud112()
        {
            if(focusHuntHud112==null || !game.FocusHuntActive112) return;
            string ally=string.IsNullOrEmpty(game.RunningAllyId112)?"Ohne Begleiter":DisplayName(PortCatalog.Find(game.RunningAllyId112));
            string weapon=string.IsNullOrEmpty(game.RunningClassWeaponId112)?"Keine Klassenwaffe":DisplayName(PortCatalog.Find(game.RunningClassWeaponId112));
            focusHuntHud112.text="FOKUSJAGD · DEIN AUFBAU\n"+game.RunningWeaponIds112.Count+" Waffen + "+weapon+"\n"+ally+" · Türme pausieren\nSchadensbasis: "+PortWidgets.Number(game.CombatToolDamage112);
        }

        /// <summary>
        /// Records readability samples into the proof and fails at once on the first miss. Picker
        /// buttons and Close must fit their label on one line within 0.5 units, so a preferred
        /// width of 110.3 fits a 110 frame. The HUD must also stay at least 1 world unit left of a
        /// visible notice.
        /// </summary>
        private void ObserveFocusReadability116(Focus112Proof p)
        {
            if(modalId=="focusHunt112" && overlay!=null)
                foreach(var button in overlay.GetComponentsInChildren<Button>(false))
                {
                    if(!button.name.StartsWith("Focus weapon112 ",StringComparison.Ordinal) && !button.name.StartsWith("Focus ally112 ",StringComparison.Ordinal) && button.name!="Close") continue;
                    var t=button.GetComponentInChildren<Text>(); if(t==null) continue;
                    float w=t.rectTransform.rect.width; float preferred=t.preferredWidth;
                    var sample=new Readability116Sample{kind="button",name=button.name,text=t.text,frame=Time.frameCount,width=w,preferredWidth=preferred,fits=preferred<=w+.5f};
                    p.readability116.Add(sample); Focus112Require(sample.fits,"single-line button width116 "+button.name+" "+preferred+"/"+w);
                }
            if(game.FocusHuntActive112 && noticePanel!=null && noticePanel.gameObject.activeInHierarchy && focusHuntHud112!=null)
            {
                var hud=focusHuntHud112.transform.parent as RectTransform; Vector3[] hudCorners=new Vector3[4],noticeCorners=new Vector3[4]; hud.GetWorldCorners(hudCorners); noticePanel.rectTransform.GetWorldCorners(noticeCorners);
                // Gap is the notice's leftmost world x minus the HUD's rightmost world x; a
                // negative value means they overlap.
                float gap=noticeCorners.Min(v=>v.x)-hudCorners.Max(v=>v.x);
                var sample=new Readability116Sample{kind="active-notice",name="Focus HUD / native notice",text=notice.text,frame=Time.frameCount,gap=gap,fits=gap>=1f}; p.readability116.Add(sample);
                Focus112Require(sample.fits,"Focus HUD stays clear of actual active notice116");
            }
        }
        /// <summary>
        /// Moves the hero and fires skills for one step of an automated focus hunt, logging each
        /// skill attempt into the proof.
        /// </summary>
        private static void Focus112Bot(PortGame game,Focus112Proof p,float started)
        {
            var s=game.State; var hero=new Vector2(s.player.x,s.player.y);
            // Bosses come first (true sorts above false), then the nearest living enemy.
            var target=s.enemies.Where(e=>e.health>0).OrderByDescending(e=>e.isBoss).ThenBy(e=>(new Vector2(e.x,e.y)-hero).sqrMagnitude).FirstOrDefault();
            float bestScore=float.NegativeInfinity; Vector2 bestDir=Vector2.right;
            // Tests 16 directions 22.5° apart, each with a probe point 24 units ahead of the hero.
            for(int i=0;i<16;i++)
            {
                float a=i*Mathf.PI/8f; var dir=new Vector2(Mathf.Cos(a),Mathf.Sin(a)); var probe=hero+dir*24f; float clear=300f;
                foreach(var e in s.enemies) if(e.health>0) clear=Mathf.Min(clear,Vector2.Distance(probe,new Vector2(e.x,e.y))-e.radius-s.player.radius);
                // Clearance to the nearest enemy edge is capped at 80 and weighted by 1.3, so it
                // adds at most 104; probes within 35 of the canvas border lose 1000.
                float score=Mathf.Min(80f,clear)*1.3f; if(probe.x<35||probe.y<35||probe.x>game.OriginalCanvasWidth-35||probe.y>game.OriginalCanvasHeight-35) score-=1000f;
                // Prefers distance contact + 25 from a boss or 80 from others; for example, a
                // probe 100 from a normal enemy loses 20. A probe within contact + 8 loses a
                // further 500.
                if(target!=null){float d=Vector2.Distance(probe,new Vector2(target.x,target.y)); score-=Mathf.Abs(d-(target.isBoss?target.radius+s.player.radius+25f:80f)); if(d<target.radius+s.player.radius+8f)score-=500f;}
                if(score>bestScore){bestScore=score;bestDir=dir;}
            }
            // Movement is updated every call, even without a target, starting a keyboard move if
            // none is active.
            if(game.KeyboardMoving) game.UpdateKeyboardMove(bestDir); else game.BeginKeyboardMove(bestDir);
            // Skills are tried only with a target and after three seconds of combat.
            if(target==null)return; if(s.combatTimer<3f)return;
            // The catalog skills are followed by the class finisher; any class other than warrior
            // or mage gets perfectShot.
            foreach(var id in PortCatalog.Skills.Select(d=>d.id).Concat(new[]{s.currentClass=="warrior"?"warriorwhirlwind":(s.currentClass=="mage"?"meteorStorm":"perfectShot")}))
            {
                if(!s.inCombat)return;
                // Class finishers are gated by owned level, all other skills by unlock.
                if((id=="warriorwhirlwind"||id=="meteorStorm"||id=="perfectShot")?game.Level(id)<=0:!game.IsSkillUnlocked(id)) continue;
                // Skills still cooling down are skipped, and so is healSkill while health is at or
                // above 75 % of max.
                if(game.SkillCooldownRemaining(id)>.001f) continue; if(id=="healSkill"&&s.currentHealth>=s.maxHealth*.75f) continue;
                float before=game.SkillCooldownRemaining(id); bool acc=game.UseSkill(id); bool targeted=false;
                // These skills aim by a canvas click on the target, made only after the skill was
                // accepted.
                if(acc&&(id=="focusShot"||id=="meteor"||id=="deathMark")) targeted=game.CanvasClick(target.x,target.y);
                // Cooldown before and after is logged so the proof can show whether each use
                // actually started a cooldown.
                p.actions.Add(new Focus112Action{id=id,frame=Time.frameCount,wall=Time.realtimeSinceStartup-started,before=before,after=game.SkillCooldownRemaining(id),accepted=acc,target=targeted});
            }
        }
        /// <summary>
        /// Fails the proof with a fixed prefix and the reason.
        /// </summary>
        private static void Focus112Require(bool yes,string reason){if(!yes)throw new InvalidOperationException("PORT_FOCUS_HUNT112_FAILED: "+reason);}
        /// <summary>
        /// Joins every pending offline reward value with "|", so two snapshots can be compared as a
        /// single string.
        /// </summary>
        private static string Focus112Offline(PortState s){return string.Join("|",s.pendingOfflineSeconds,s.pendingOfflineKills,s.pendingOfflineCoins,s.pendingOfflineXP,s.pendingCrystalShards,s.pendingDarkEssence,s.pendingAncientRunes,s.pendingSoulFragments,s.pendingDivineOrbs);}
        private void AddFossilWorkshopNavigation()
        {
            // The workshop button sits just right of the screen centre and is passed to
            // TrialFocus.
            TrialFocus(PortWidgets.Button(screenRoot,"Fossil workshop","FOSSILIENWERKSTATT",Width/2f+12f,174f,244f,50f,ShowFossilWorkshop,PortWidgets.Teal,PortWidgets.TealDark,17));
        }
    }
}
