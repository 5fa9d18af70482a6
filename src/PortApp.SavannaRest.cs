/*
 * Builds and drives the savanna rest modal: a scene view, two action cards (roof and stone ring),
 * a status panel, and retry, workshop and close buttons. ShowSavannaRest creates the widgets and a
 * PortSavannaRestView, and hands it RefreshSavannaRest and FocusSavannaRest as callbacks so the
 * view can push state back into labels, interactability and focus. UpdateSavannaRestInput
 * refreshes on every call, cycles focus on Tab, and forwards work keys to the view only while
 * uncommitted work exists and storage has not failed. SavannaRestEscape cancels such work.
 * RunSavannaRestSmoke swaps in an isolated PortGame fixture and its services, drives every
 * interaction route while capturing screenshots, restores the host, and then writes a JSON proof.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private void ShowSavannaRest()
        {
            // The view is initialised from the legacy journey, so without one no modal is opened
            // at all.
            if(legacyJourney==null)
                return;
            // The buttons are about to be recreated, so this reset makes the first refresh always
            // build the navigation chain for the new objects.
            savannaNavigationBuilt=false;
            // The "savannaRest" id is what RefreshSavannaRest, UpdateSavannaRestInput and
            // SavannaRestEscape compare modalId against; they do nothing under any other modal.
            RectTransform root=Modal("SAVANNENRAST","savannaRest",1160,810,false);
            PortWidgets.Text(root,"Savanna rest introduction","Dach und Steinring kannst du in beliebiger Reihenfolge herrichten.",24,73,1112,30,17,PortWidgets.Muted,TextAnchor.MiddleCenter);
            RectTransform sceneRoot=PortWidgets.Rect(root,"Savanna rest scene",24,120,800,450);
            savannaRestView=sceneRoot.gameObject.AddComponent<PortSavannaRestView>();
            // The view gets the journey plus both callbacks, so its own state changes can re-label
            // the buttons and move focus without going through this class's input loop.
            savannaRestView.Initialize(legacyJourney,RefreshSavannaRest,FocusSavannaRest);

            PortShape shelterCard=PortWidgets.Shape(root,"Savanna shelter card",844,120,292,214,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealDark,1);
            AddSavannaRestIcon(shelterCard.transform,false);
            PortWidgets.Text(shelterCard.transform,"Savanna shelter heading","SCHILFDACH",76,16,200,30,20,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
            savannaShelterStatus=PortWidgets.Text(shelterCard.transform,"Savanna shelter state","",16,62,260,80,16,PortWidgets.Muted,TextAnchor.UpperLeft);
            // The ids "shelter" and "stone_ring" must match the ones passed to CanBegin, compared
            // with WorkingObject in StyleSavannaAction, and checked through IsSavannaRestPrepared
            // by the smoke run. The lambda reads the savannaRestView field at click time, not at
            // build time.
            savannaShelterButton=TrialFocus(PortWidgets.Button(shelterCard.transform,"Savanna shelter","DACH HERRICHTEN",16,146,260,56,()=>savannaRestView.BeginWork("shelter"),PortWidgets.AmberDark,PortWidgets.Rust,16));

            PortShape ringCard=PortWidgets.Shape(root,"Savanna ring card",844,346,292,224,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealDark,1);
            AddSavannaRestIcon(ringCard.transform,true);
            PortWidgets.Text(ringCard.transform,"Savanna ring heading","STEINRING",76,16,200,30,20,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
            savannaRingStatus=PortWidgets.Text(ringCard.transform,"Savanna ring state","",16,62,260,90,16,PortWidgets.Muted,TextAnchor.UpperLeft);
            savannaRingButton=TrialFocus(PortWidgets.Button(ringCard.transform,"Savanna stone ring","STEINRING HERRICHTEN",16,156,260,56,()=>savannaRestView.BeginWork("stone_ring"),PortWidgets.Teal,PortWidgets.TealDark,16));

            PortShape prompt=PortWidgets.Shape(root,"Savanna work instruction",24,590,1112,118,PortWidgets.PanelTop,PortWidgets.PanelBottom,12,PortWidgets.TealDark,1);
            savannaRestStatus=PortWidgets.Text(prompt.transform,"Savanna rest status","",18,12,1076,94,17,PortWidgets.Muted,TextAnchor.UpperLeft);
            // The retry button is built unconditionally, but RefreshSavannaRest shows it only
            // while the view reports StorageFailed.
            savannaRetryButton=TrialFocus(PortWidgets.Button(root,"Savanna retry","ERNEUT SICHERN",24,730,260,56,()=>savannaRestView.RetrySave(),PortWidgets.AmberDark,PortWidgets.Rust,17));
            savannaWorkshopButton=TrialFocus(PortWidgets.Button(root,"Savanna fossil workshop","FOSSILIENWERKSTATT",326,730,300,56,ShowFossilWorkshop,PortWidgets.Teal,PortWidgets.TealDark,16));
            savannaCloseButton=TrialFocus(PortWidgets.Button(root,"Savanna close","ZURÜCK",876,730,260,56,CloseModal,PortWidgets.Teal,PortWidgets.TealDark,17));
            // Refresh fills the empty status texts and sets interactability before
            // FocusSavannaRest picks a button from those states. Focus refreshes again, which only
            // restyles.
            RefreshSavannaRest();
            FocusSavannaRest();
        }
        /// <summary>
        /// The shelter icon and the ring icon come from one shared texture, split side by side at a
        /// fixed horizontal UV fraction. The shelter card shows the left part (x from 0 to split)
        /// and the ring card shows the remainder (x from split to 1). If the texture fails to load,
        /// the card is simply left without an icon.
        /// </summary>
        private static void AddSavannaRestIcon(Transform parent,bool ring)
        {
            Texture2D icon=Resources.Load<Texture2D>("Redesign/savanna-rest-icons-v1");
            if(icon==null)
                return;
            RawImage image=PortWidgets.Picture(parent,"Savanna authored action icon",icon,16,8,48,45);
            const float split=0.53438556f;
            image.uvRect=ring?new Rect(split,0,1-split,1):new Rect(0,0,split,1);
        }
        /// <summary>
        /// This guard makes the method a no-op when it is called after this modal has closed or
        /// before its widgets exist. The view's callbacks and the per-frame input loop can both
        /// reach it.
        /// </summary>
        private void RefreshSavannaRest()
        {
            if(modalId!="savannaRest"||savannaRestView==null||savannaRestStatus==null)
                return;
            PortSavannaRestView view=savannaRestView;
            savannaShelterStatus.text=view.SavedShelter?"Dach hergerichtet.\nDas Schilfdach steht wieder.":"Stelle das Schilfdach wieder auf.\nZiehe die Seilschlaufe nach oben oder nutze Auf / Ab und Enter.";
            savannaRingStatus.text=view.SavedRing?"Steinring hergerichtet.\nDer Steinring ist wieder zusammengesetzt.":"Wähle einen losen Stein, dann eine freie Lücke.\nDrei Steine, freie Reihenfolge.";
            bool canShelter=view.CanBegin("shelter");
            bool canRing=view.CanBegin("stone_ring");
            // The layout flag has to be computed before the assignments below change interactable
            // and retry visibility; otherwise old and new values would always compare equal. The
            // navigation chain is rebuilt only on the first refresh or when one of those three
            // states actually flips.
            bool layout=!savannaNavigationBuilt||savannaShelterButton.interactable!=canShelter||savannaRingButton.interactable!=canRing||savannaRetryButton.gameObject.activeSelf!=view.StorageFailed;
            savannaShelterButton.interactable=canShelter;
            savannaRingButton.interactable=canRing;
            // Styling has to follow the interactable assignments, because StyleSavannaAction reads
            // button.interactable to choose the label, colours and border.
            StyleSavannaAction(savannaShelterButton,"shelter",view.SavedShelter,"DACH HERRICHTEN",PortWidgets.AmberDark,PortWidgets.Rust);
            StyleSavannaAction(savannaRingButton,"stone_ring",view.SavedRing,"STEINRING HERRICHTEN",PortWidgets.Teal,PortWidgets.TealDark);
            savannaRetryButton.gameObject.SetActive(view.StorageFailed);
            savannaRetryButton.interactable=view.StorageFailed;
            savannaRestStatus.text=view.Status;
            if(layout)
            {
                // While the retry button is hidden, it enters the chain as null rather than as an
                // inactive button.
                TrialNavigation(new[]{savannaShelterButton,savannaRingButton,savannaRetryButton.gameObject.activeSelf?savannaRetryButton:null,savannaWorkshopButton,savannaCloseButton});
                savannaNavigationBuilt=true;
            }
        }
        /// <summary>
        /// The label follows a fixed precedence: saved shows "FERTIG", then a storage failure, then
        /// this object being the one in progress, then the available label, and finally the locked
        /// label. For example, a saved roof still reads "FERTIG" during a ring storage failure. An
        /// unsaved ring being worked on reads "IN ARBEIT" whether or not its button is
        /// interactable.
        /// </summary>
        private void StyleSavannaAction(Button button,string id,bool saved,string availableLabel,Color top,Color bottom)
        {
            PortSavannaRestView view=savannaRestView;
            Text label=button.GetComponentInChildren<Text>();
            label.text=saved?"FERTIG":view.StorageFailed?"ERST SICHERN":view.WorkingObject==id?"IN ARBEIT":button.interactable?availableLabel:"GESPERRT";
            bool disabled=!button.interactable;
            label.color=disabled?PortWidgets.Muted:Color.white;
            // The native disabled tint is too transparent over the warm desert;
            // the explicit panel/border states remain authored by PortShape.
            var colors=button.colors;
            // The struct is reassigned only when the value differs, because this runs on every
            // refresh and each assignment to button.colors would update the button again.
            if(colors.disabledColor!=Color.white)
            {
                colors.disabledColor=Color.white;
                button.colors=colors;
            }
            // Focus styling applies only to an enabled button that is the EventSystem's current
            // selection; a selected but disabled button keeps the disabled look.
            bool focused=!disabled&&EventSystem.current!=null&&EventSystem.current.currentSelectedGameObject==button.gameObject;
            PortShape shape=button.GetComponent<PortShape>();
            Color panel=disabled?PortWidgets.PanelBottom:top;
            Color panelBottom=disabled?PortWidgets.PanelBottom:bottom;
            // A disabled button gets a fixed grey-green border. A focused button gets an amber
            // border 2.5 wide, and any other button gets a TealLight border 0.75 wide.
            Color border=disabled?new Color(.27f,.34f,.31f):focused?PortWidgets.Amber:PortWidgets.TealLight;
            float width=focused?2.5f:.75f;
            // The shape is written and its vertices dirtied only when one of the four values
            // changed, so the per-frame refresh does not rebuild the mesh every frame.
            if(shape.color!=panel||shape.bottomColor!=panelBottom||shape.borderColor!=border||shape.borderWidth!=width){shape.color=panel;shape.bottomColor=panelBottom;shape.borderColor=border;shape.borderWidth=width;shape.SetVerticesDirty();}
        }
        /// <summary>
        /// This method refreshes first so that interactability is current, then selects in priority
        /// order: retry during a storage failure, otherwise the roof if enabled, otherwise the ring
        /// if enabled, otherwise close.
        /// </summary>
        private void FocusSavannaRest()
        {
            RefreshSavannaRest();
            if(EventSystem.current==null)
                return;
            Button first=savannaRestView!=null&&savannaRestView.StorageFailed?savannaRetryButton:savannaShelterButton!=null&&savannaShelterButton.interactable?savannaShelterButton:savannaRingButton!=null&&savannaRingButton.interactable?savannaRingButton:savannaCloseButton;
            if(first!=null)
                EventSystem.current.SetSelectedGameObject(first.gameObject);
        }
        private void UpdateSavannaRestInput()
        {
            if(modalId!="savannaRest"||savannaRestView==null)
                return;
            // Refreshing here on every call keeps labels, colours and the focus border in step
            // with the view even when no callback fires.
            RefreshSavannaRest();
            // Modal screenshot routes are isolated fixtures only.
            if(isolatedPolicyInput||savannaRestView.SuppressPhysicalInput)
                return;
            // Tab is handled fully here and returns early, so it never also reaches the view as a
            // work key.
            if(Input.GetKeyDown(KeyCode.Tab))
            {
                // Abandon an uncommitted local choice before focus traversal.
                if(savannaRestView.HasUncommittedWork&&!savannaRestView.StorageFailed)
                    savannaRestView.CancelWork();
                var focusable=new[]{savannaShelterButton,savannaRingButton,savannaRetryButton,savannaWorkshopButton,savannaCloseButton};
                int current=-1;
                // The current index stays -1 when nothing in the list is selected; if several
                // buttons matched, the last one would win.
                for(int i=0;i<focusable.Length;i++)if(EventSystem.current!=null&&focusable[i]!=null&&focusable[i].gameObject==EventSystem.current.currentSelectedGameObject)current=i;
                int direction=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)?-1:1;
                for(int step=1;step<=focusable.Length;step++)
                {
                    // Adding twice the length keeps the dividend non-negative before the modulo.
                    // With 5 buttons and nothing selected (-1), forward step 1 gives (0+10)%5=0,
                    // the roof button. Shift step 1 gives (-2+10)%5=3, the workshop button. At
                    // step equal to the length the loop returns to the current button.
                    int index=(current+direction*step+focusable.Length*2)%focusable.Length;
                    Button candidate=focusable[index];
                    // Hidden or disabled buttons are skipped. If no button qualifies, the
                    // selection stays as it was.
                    if(candidate!=null&&candidate.gameObject.activeInHierarchy&&candidate.interactable)
                    {
                        EventSystem.current?.SetSelectedGameObject(candidate.gameObject);
                        break;
                    }
                }
                return;
            }
            // Outside an active piece of work, or while a save has failed, work keys are ignored.
            if(!savannaRestView.HasUncommittedWork||savannaRestView.StorageFailed)
                return;
            // Every key from SavannaWorkKeys pressed this frame reaches the view, in list order,
            // so two keys pressed in one frame are both handled.
            foreach(KeyCode key in SavannaWorkKeys)if(Input.GetKeyDown(key))savannaRestView.HandleKey(key);
        }
        /// <summary>
        /// This returns true only when it actually cancelled uncommitted work and re-focused; it
        /// returns false, changing nothing, under another modal or when there is nothing to cancel.
        /// </summary>
        private bool SavannaRestEscape()
        {
            if(modalId!="savannaRest"||savannaRestView==null||!savannaRestView.HasUncommittedWork)
                return false;
            savannaRestView.CancelWork();
            FocusSavannaRest();
            return true;
        }
        private IEnumerator RunSavannaRestSmoke(string directory)
        {
            string proofPath=Path.Combine(directory,"savanna-rest-proof.json");
            // The check runs before any host state is touched, so an existing proof leaves
            // everything untouched.
            if(File.Exists(proofPath))
                throw new IOException("Refusing to overwrite Savanna rest proof.");
            // The block below snapshots everything the run replaces or disables, and the finally
            // block restores each item and records whether that worked. The code reads
            // EventSystem.current without a null check, so an EventSystem must exist.
            var proof=new SavannaRestProof{width=Screen.width,height=Screen.height};
            PortGame original=game;
            PortState oldState=original.State;
            PortLegacyJourney oldLegacy=legacyJourney;
            PortFieldJournal oldJournal=fieldJournal;
            PortExcavation oldDig=excavation;
            PortFieldTrail oldTrail=fieldTrail;
            string oldPath=original.SavePathOverride;
            string oldScreen=currentScreen;
            bool oldEnabled=original.enabled;
            bool oldGuard=isolatedPolicyInput;
            bool oldDesktop=desktopInput!=null&&desktopInput.enabled;
            EventSystem es=EventSystem.current;
            StandaloneInputModule module=es.GetComponent<StandaloneInputModule>();
            bool oldModule=module!=null&&module.enabled;
            GameObject oldSelection=es.currentSelectedGameObject;
            GameObject holder=null;
            PortGame fixture=null;
            PortLegacyJourney legacy=null;
            PortFieldJournal journal=null;
            PortFieldTrail trail=null;
            Action<string> notices=null;
            var batches=new List<PortQaFrameCapture>();
            string blockedTemp=null;
            try
            {
                // The run starts only from the Welcome screen with no overlay and no selection, so
                // the state to restore is fully known.
                RestRequire(oldScreen=="welcome"&&overlay==null&&oldSelection==null,"clean Welcome host");
                original.enabled=false;
                // With this flag set, UpdateSavannaRestInput returns before reading any keys.
                // Together with disabling desktop input and the input module, this means only the
                // scripted events below drive the UI.
                isolatedPolicyInput=true;
                if(desktopInput!=null)
                {
                    desktopInput.enabled=false;
                }
                if(module!=null)
                {
                    module.enabled=false;
                }
                holder=new GameObject("Isolated Savanna rest QA");
                fixture=holder.AddComponent<PortGame>();
                fixture.enabled=false;
                // Each profile saves to its own file with a fresh Guid name inside the proof
                // directory, so the original game's save path is never used.
                fixture.SavePathOverride=Path.Combine(directory,"rest-a-"+Guid.NewGuid().ToString("N")+".json");
                // Only notices starting with "Save failed: " (ordinal comparison) are counted. The
                // final assertion requires the count to be zero.
                notices=new Action<string>(message=>
                {
                    if(message!=null&&message.StartsWith("Save failed: ",StringComparison.Ordinal))
                        proof.saveFailures++;
                });
                fixture.Notice+=notices;
                RestRequire(fixture.StartJourney(),"fresh Journey");
                legacy=new PortLegacyJourney(fixture,null);
                fixture.LegacyJourney=legacy;
                legacy.Load();
                // The host's fields are pointed at the fixture's services so that the modal and
                // screens read the isolated profile.
                game=fixture;
                legacyJourney=legacy;
                journal=fieldJournal=new PortFieldJournal(fixture);
                journal.Load();
                excavation=new PortExcavation(fixture);
                excavation.Load();
                trail=fieldTrail=new PortFieldTrail(fixture,excavation);
                trail.Load();
                // Real host+modal lifecycle in a non-Welcome screen.
                ShowScreen("skillTree");
                yield return TrialUiReady();
            SmokeButton("Savanna rest");
            yield return TrialUiReady();
                proof.artReady=savannaRestView.ArtReady;
                // A fresh profile must show the rest as locked, with both action buttons disabled.
                proof.freshLocked=!legacy.SavannaRestUnlocked&&!savannaShelterButton.interactable&&!savannaRingButton.interactable;
                RestRequire(proof.artReady&&proof.freshLocked,"fresh locked view and actual art");
                RestMeasure(proof);
                yield return RestCapture(directory,"rest-01-locked.png",proof,batches);
                SmokeButton("Savanna close");
                // Complete the native play route: select the Amber Savanna,
                // start the hunt and win it.
                RestRequire(fixture.SetBiome("amberSavanna")&&fixture.StartCombat(),"new manual Savanna hunt");
                TrialBossVictory();
                RestRequire(legacy.SavannaRestUnlocked,"native boss kill/victory fixture origin");
                ShowScreen("skillTree");
                yield return TrialUiReady();
                SmokeButton("Savanna rest");
                yield return TrialUiReady();
                // Core state is serialised here and compared after all rest actions at
                // "coreUnchanged", to show the roof and ring work alter only rest data.
                string before=JsonUtility.ToJson(fixture.State);
                yield return RestCapture(directory,"rest-02-unlocked-00.png",proof,batches);
                es.SetSelectedGameObject(savannaShelterButton.gameObject);
                // A Down move from the roof button has to land on the ring button, which shows
                // that the navigation chain links the two enabled actions.
                ExecuteEvents.Execute<IMoveHandler>(savannaShelterButton.gameObject,new AxisEventData(es){moveDir=MoveDirection.Down},ExecuteEvents.moveHandler);
                proof.focusNavigation=es.currentSelectedGameObject==savannaRingButton.gameObject;
                RestRequire(proof.focusNavigation,"Selectable navigation between active actions");
                RestSubmit(savannaShelterButton);
                yield return null;
                // Two Up presses lift the roof past 0.25, yet nothing may be prepared in the
                // journey yet: the lift is a local preview.
                savannaRestView.HandleKey(KeyCode.UpArrow);
                savannaRestView.HandleKey(KeyCode.UpArrow);
                RestRequire(savannaRestView.RoofLift>.25f&&!legacy.IsSavannaRestPrepared("shelter"),"local half roof only");
                yield return RestCapture(directory,"rest-03-roof-half-preview.png",proof,batches);
                savannaRestView.HandleKey(KeyCode.Escape);
                proof.cancelRestored=!savannaRestView.HasUncommittedWork&&!savannaRestView.SavedShelter;
                RestRequire(proof.cancelRestored,"roof cancel restores durable silhouette");
                RestSubmit(savannaShelterButton);
                yield return null;
                // Five Up presses and Return commit the roof, and the ring must still be unsaved.
                for(int i=0;i<5;i++)
                    savannaRestView.HandleKey(KeyCode.UpArrow);
                savannaRestView.HandleKey(KeyCode.Return);
                proof.keyboardRoof=savannaRestView.SavedShelter&&!savannaRestView.SavedRing;
                RestRequire(proof.keyboardRoof,"keyboard roof saved");
                proof.roofSettleObserved=savannaRestView.RoofSettling;
                yield return RestObserveMotion(proof,-1);
                yield return RestCapture(directory,"rest-04-roof-only-10.png",proof,batches);

                SmokeButton("Savanna stone ring");
                yield return TrialUiReady();
                SmokeButton("Savanna stone2");
                SmokeButton("Savanna gap0");
                RestRequire(savannaRestView.PlacedStoneCount==1&&!savannaRestView.SavedRing,"one placed stone remains local");
                yield return RestObserveMotion(proof,2);
                yield return RestCapture(directory,"rest-05-one-stone-preview.png",proof,batches);
                savannaRestView.HandleKey(KeyCode.Escape);
                // The &= makes cancelRestored true only if both the roof cancel and this ring
                // cancel restored their state.
                proof.cancelRestored&=savannaRestView.PlacedStoneCount==0&&savannaRestView.SavedShelter;
                SmokeButton("Savanna stone ring");
                yield return TrialUiReady();
                SmokeButton("Savanna stone2");
                SmokeButton("Savanna gap0");
                SmokeButton("Savanna stone0");
                SmokeButton("Savanna gap2");
                yield return RestCapture(directory,"rest-06-two-stones-preview.png",proof,batches);
                // Use the application's actual profile-file failure path before
                // valid native placement #3. Only the ring bit rolls back.
                blockedTemp=fixture.ProfileSavePath+".chronicle.json.tmp";
                // A directory occupying the temporary file's path makes writing that file fail,
                // which produces a real I/O error during the third stone placement.
                Directory.CreateDirectory(blockedTemp);
                SmokeButton("Savanna stone1");
                SmokeButton("Savanna gap1");
                proof.storageRollback=savannaRestView.StorageFailed&&!legacy.IsSavannaRestPrepared("stone_ring")&&legacy.IsSavannaRestPrepared("shelter");
                RestRequire(proof.storageRollback,"actual file error rolls back only ring bit");
                yield return RestCapture(directory,"rest-07-storage-failure.png",proof,batches);
                // The blocker is removed before retrying so the retry can succeed. Nulling the
                // path stops the finally block from deleting it twice.
                Directory.Delete(blockedTemp);
                blockedTemp=null;
                SmokeButton("Savanna retry");
                proof.retrySaved=savannaRestView.SavedRing&&savannaRestView.SavedShelter&&!savannaRestView.StorageFailed;
                // The ring stones were placed with button clicks, so a successful retry also
                // counts as the mouse route for the ring.
                proof.mouseRing=proof.retrySaved;
                RestRequire(proof.retrySaved,"native retry once saves complete object");
                yield return RestCapture(directory,"rest-08-both-11.png",proof,batches);
                proof.coreUnchanged=JsonUtility.ToJson(fixture.State)==before;
                RestRequire(proof.coreUnchanged,"cosmetic actions leave full core state unchanged");

                CloseModal();
                // The journey is reloaded from disk before reopening, so the saved flags shown
                // next come from storage, not from memory.
                legacy.Load();
                ShowSavannaRest();
                yield return TrialUiReady();
                proof.reloadStable=savannaRestView.SavedShelter&&savannaRestView.SavedRing;
                RestRequire(proof.reloadStable,"reload preserves both prepared objects");
                yield return RestCapture(directory,"rest-09-reloaded-11.png",proof,batches);
                CloseModal();

                // Second profile: no carry-over of local state or external
                // trigger; ring-first, mouse roof and native finished revisit.
                fixture.SavePathOverride=Path.Combine(directory,"rest-b-"+Guid.NewGuid().ToString("N")+".json");
                RestRequire(fixture.StartJourney(),"second isolated profile");
                legacy.Load();
                journal.Load();
                excavation.Load();
                trail.Load();
                ShowScreen("skillTree");
                yield return TrialUiReady();
            ShowSavannaRest();
            yield return TrialUiReady();
                proof.profileSeparated=!legacy.SavannaRestUnlocked&&!savannaRestView.SavedShelter&&!savannaRestView.SavedRing;
                RestRequire(proof.profileSeparated,"fresh second profile has no old origin or bits");
                yield return RestCapture(directory,"rest-10-profile-b-locked.png",proof,batches);
                CloseModal();
                RestRequire(fixture.SetBiome("amberSavanna")&&fixture.StartCombat(),"second native Savanna hunt");
                TrialBossVictory();
                ShowScreen("skillTree");
                yield return TrialUiReady();
                ShowSavannaRest();
                yield return TrialUiReady();
                RestSubmit(savannaRingButton);
                yield return null;
                // Each round moves the ring selection with Right and Down and confirms with
                // Return; three rounds are expected to complete the ring through the keyboard
                // alone.
                for(int i=0;i<3;i++)
                {
                    savannaRestView.HandleKey(KeyCode.RightArrow);
                    savannaRestView.HandleKey(KeyCode.DownArrow);
                    savannaRestView.HandleKey(KeyCode.Return);
                    yield return null;
                }
                proof.keyboardRing=savannaRestView.SavedRing&&!savannaRestView.SavedShelter;
                RestRequire(proof.keyboardRing,"keyboard ring-first independent order");
                yield return RestCapture(directory,"rest-11-ring-only-01.png",proof,batches);
                SmokeButton("Savanna shelter");
                yield return TrialUiReady();
                RestRoofDrag(.45f,false);
                RestRequire(savannaRestView.RoofLift>.25f&&!savannaRestView.SavedShelter,"mouse native pointer half roof");
                yield return RestCapture(directory,"rest-12-mouse-half-preview.png",proof,batches);
                // The drag to full lift with the flag set must save the roof. The ring saved
                // earlier has to stay saved, which shows the two objects can be finished in either
                // order.
                RestRoofDrag(1f,true);
                proof.mouseRoof=savannaRestView.SavedShelter&&savannaRestView.SavedRing;
                RestRequire(proof.mouseRoof,"mouse roof final saved");
                yield return RestCapture(directory,"rest-13-mouse-both-11.png",proof,batches);
                SmokeButton("Savanna close");
                yield return TrialUiReady();
                ShowSavannaRest();
                yield return TrialUiReady();
                RestRequire(savannaRestView.SavedShelter&&savannaRestView.SavedRing&&!savannaRestView.HasUncommittedWork,"finished revisit");
                yield return RestCapture(directory,"rest-14-finished-revisit.png",proof,batches);

                // Captures are only queued during the run; they are flushed here, in capture
                // order, and a failed batch stops the run with its error.
                foreach(PortQaFrameCapture batch in batches)
                {
                    yield return batch.Flush();
                    RestRequire(batch.Succeeded,"capture drainage: "+batch.Error);
                    proof.asyncRequested+=batch.Requested;
                    proof.asyncWritten+=batch.Written;
                }
                // This point is reached only when every RestRequire above has passed.
                proof.completed=true;
            }
            finally
            {
                // If an exception hit between creating and removing the blocking directory, it is
                // removed here so it does not outlive the run.
                if(blockedTemp!=null&&Directory.Exists(blockedTemp))
                    Directory.Delete(blockedTemp);
                foreach(PortQaFrameCapture batch in batches)
                {
                    // Batch errors are collected before disposal, even when the run failed, so the
                    // proof records them.
                    if(!string.IsNullOrEmpty(batch.Error))
                        proof.captureError+=batch.Error;
                    batch.Dispose();
                }
                if(fixture!=null&&notices!=null)
                    fixture.Notice-=notices;
                // The fixture services created in try are disposed here; the host's original
                // services are reassigned just below.
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                CloseModal();
                game=original;
                legacyJourney=oldLegacy;
                fieldJournal=oldJournal;
                excavation=oldDig;
                fieldTrail=oldTrail;
                original.enabled=oldEnabled;
                isolatedPolicyInput=oldGuard;
                if(desktopInput!=null)
                    desktopInput.enabled=oldDesktop;
                if(module!=null)
                    module.enabled=oldModule;
                ShowScreen(oldScreen);
                es.SetSelectedGameObject(oldSelection);
                // These flags check by reference that every service, the original game state, the
                // save path, the screen and the input settings are back to their snapshots.
                proof.servicesRestored=ReferenceEquals(legacyJourney,oldLegacy)&&ReferenceEquals(original.LegacyJourney,oldLegacy)&&ReferenceEquals(fieldJournal,oldJournal)&&ReferenceEquals(excavation,oldDig)&&ReferenceEquals(fieldTrail,oldTrail);
                proof.inputRestored=isolatedPolicyInput==oldGuard&&(desktopInput==null||desktopInput.enabled==oldDesktop)&&(module==null||module.enabled==oldModule)&&es.currentSelectedGameObject==oldSelection;
                proof.restored=ReferenceEquals(game,original)&&ReferenceEquals(original.State,oldState)&&original.SavePathOverride==oldPath&&original.enabled==oldEnabled&&currentScreen==oldScreen&&overlay==null&&proof.servicesRestored&&proof.inputRestored;
                if(holder!=null)
                    UnityEngine.Object.Destroy(holder);
                // The proof is written inside finally, so a failed run still leaves a record with
                // completed false.
                File.WriteAllText(proofPath,JsonUtility.ToJson(proof,true));
            }
            // This check runs only when the try block finished without throwing. It additionally
            // requires full restoration and no counted save-failure notices.
            RestRequire(proof.completed&&proof.restored&&proof.saveFailures==0,"complete restored run without native profile-save failures");
            Debug.Log("PORT_SAVANNA_REST_UI_OK: new origin fixture, four authored states, local work/cancel, real file failure/retry, both interaction routes, profile-separated reload and full host restoration.");
        }
        /// <summary>
        /// The button has to be enabled; it is selected first, and then a submit event is sent
        /// through the EventSystem, the same route Enter takes on the focused button.
        /// </summary>
        private void RestSubmit(Button button)
        {
            RestRequire(button!=null&&button.interactable,"submit available button");
            EventSystem.current.SetSelectedGameObject(button.gameObject);
            ExecuteEvents.Execute<ISubmitHandler>(button.gameObject,new BaseEventData(EventSystem.current),ExecuteEvents.submitHandler);
        }
    }
}
