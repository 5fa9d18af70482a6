/*
 * Runs a diagnostic that puts a newly started, isolated PortGame and its services in place of the
 * app's live game, lets a progression probe drive it, records milestone frames and writes a JSON
 * proof of the result. The main coroutine first saves the host's game, services, screen, input
 * components and access cache, and fingerprints existing saves. It then hands the probe two
 * callbacks: one to resync the screen and one to request captures, which run as coroutines sharing
 * a pending counter. A finally block puts every saved value back and records a restored flag per
 * area. Any failed check throws through the Require helpers; the remaining methods serve the
 * frost-window HUD, frost zone observation, frost launch isolation and camp/loot display text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Runs in fixed stages: check the baseline, isolate input, check the layout, build and
        /// load the fixture, run the probe, verify its summary, drain captures, then restore. The
        /// proof file is written in the finally block and again after a frame, so a failed run
        /// still leaves a proof on disk.
        /// </summary>
        private IEnumerator RunFreshProgression91Probe(string directory)
        {
            string output=Path.GetFullPath(directory); Directory.CreateDirectory(output);
            string proofPath=Path.Combine(output,"fresh-progression91-proof.json"), summaryPath=Path.Combine(output,"fresh-progression91-summary.json");
            // Both output files must be absent, so an earlier run's results are never overwritten.
            Fresh91Require(!File.Exists(proofPath)&&!File.Exists(summaryPath),"refuse existing diagnostic overwrite");
            var proof=new Fresh91HostProof{summary=summaryPath};
            // These saved values are what the finally block restores and what the restored flags
            // are later compared against.
            PortGame original=game; PortState oldState=original.State; string oldPath=original.SavePathOverride; string oldScreen=currentScreen;
            var oldLegacy=legacyJourney; var oldJournal=fieldJournal; var oldDig=excavation; var oldTrail=fieldTrail;
            bool oldCore=original.enabled, oldApp=enabled, oldGuard=isolatedPolicyInput, oldDesktop=desktopInput!=null&&desktopInput.enabled;
            var es=EventSystem.current; var module=es!=null?es.GetComponent<StandaloneInputModule>():null; var ray=canvas.GetComponent<GraphicRaycaster>();
            bool oldEs=es!=null&&es.enabled, oldModule=module!=null&&module.enabled, oldRay=ray!=null&&ray.enabled, oldNavigation=es!=null&&es.sendNavigationEvents;
            GameObject oldSelection=es!=null?es.currentSelectedGameObject:null;
            // The dictionary is copied because the restore step clears previousAccess81 and
            // refills it from this copy.
            var oldAccessProfile=accessProfile81; float oldAccessRefresh=nextAccessRefresh81; var oldAccess=new Dictionary<PortJourneyFeature,bool>(previousAccess81);
            GameObject holder=null; PortGame fixture=null; PortLegacyJourney legacy=null; PortFieldJournal journal=null; PortFieldTrail trail=null; PortQaFrameCapture batch=null; int pending=0;
            // Counts only fixture notices that start with "Save failed: " (ordinal match); a null
            // notice is ignored.
            Action<string> notices=text=>{ if(text!=null&&text.StartsWith("Save failed: ",StringComparison.Ordinal)) proof.saveFailures++; };
            try {
                // The run requires an idle Welcome screen with no overlay, no selection, no
                // onboarding lease and normal time scale.
                Fresh91Require(oldScreen=="welcome"&&overlay==null&&oldSelection==null&&es!=null&&ray!=null&&onboardingLease81==null&&Mathf.Approximately(Time.timeScale,1f),"clean Welcome/input baseline");
                Fresh91Require(Mathf.Abs(Width-1600f)<1f&&Mathf.Abs(Height-900f)<1f,"native startup reference canvas");
                // Hashes every existing save now so the finally block can show none of them
                // changed.
                foreach(string path in Fresh91NormalSavePaths()) proof.guardedSaves.Add(new Fresh91SaveGuard{path=path,sha256=ProgressionSha256(path)});
                original.enabled=false; enabled=false; isolatedPolicyInput=true;
                if(desktopInput!=null) desktopInput.enabled=false;
                if(module!=null) module.enabled=false;
                // With the raycaster off, pointer input can no longer reach the UI, while the
                // EventSystem itself stays enabled.
                es.enabled=true; ray.enabled=false;
                proof.inputIsolated=!enabled&&!original.enabled&&isolatedPolicyInput&&es.enabled&&!ray.enabled&&(module==null||!module.enabled)&&(desktopInput==null||!desktopInput.enabled);
                Fresh91Require(proof.inputIsolated,"single-owner diagnostic/physical input isolation");
                // Waits one frame so the disabled input and the canvas settle before the layout is
                // measured.
                yield return null;
                Canvas.ForceUpdateCanvases();
                proof.referenceLayoutReady=Mathf.Abs(Width-1600f)<1f&&Mathf.Abs(Height-900f)<1f&&Screen.width==1600&&Screen.height==900;
                Fresh91Require(proof.referenceLayoutReady,"configured native1600x900 and1104x656 arena");
                // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets a new
                // profile name.
                proof.profile=Path.Combine(output,"fresh91-"+Guid.NewGuid().ToString("N")+".profile.json");
                // The trailing wildcard also matches files named from the profile plus a suffix,
                // so the whole family must be absent.
                proof.freshFamilyAbsentBeforeStart=Directory.GetFiles(output,Path.GetFileName(proof.profile)+"*").Length==0;
                Fresh91Require(proof.freshFamilyAbsentBeforeStart,"new unique profile family absent before native start");
                holder=new GameObject("Isolated truly fresh progression91");
                // The fixture is disabled so Unity never calls its own update; only the probe
                // drives it, and its notices feed the save-failure counter.
                fixture=holder.AddComponent<PortGame>(); fixture.enabled=false; fixture.SavePathOverride=proof.profile; fixture.Notice+=notices;
                Fresh91Require(fixture.StartJourney(),"native StartJourney on new path");
                legacy=new PortLegacyJourney(fixture,null); fixture.LegacyJourney=legacy;
                // The excavation object is created before the trail because the trail takes it in
                // its constructor.
                journal=new PortFieldJournal(fixture); var dig=new PortExcavation(fixture); trail=new PortFieldTrail(fixture,dig);
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                // Swapping the host fields makes every screen and refresh render the fixture
                // instead of the original game.
                game=fixture; legacyJourney=legacy; fieldJournal=journal; excavation=dig; fieldTrail=trail;
                ShowScreen("skillTree");
                yield return null;
                batch=new PortQaFrameCapture(output,6,30f);
                Action sync=()=>Fresh91SyncScreen(proof);
                // Counts both written requests and captures still pending, so queued coroutines
                // cannot push the total past six; each request raises pending, and the coroutine's
                // callback lowers it.
                Action<string> milestone=name=>{ Fresh91Require(batch.Requested+pending<6,"six milestone capture cap"); proof.milestoneRequests++; pending++; StartCoroutine(Fresh91CaptureRequested(output,name,fixture,legacy,batch,proof,()=>pending--)); };
                yield return PortFreshProgression91Probe.Run(fixture,legacy,journal,dig,trail,output,milestone,sync);
                // The probe is expected to have written its report to summaryPath; a missing file
                // throws here.
                var report=JsonUtility.FromJson<PortFreshProgression91Probe.Report>(File.ReadAllText(summaryPath));
                // Integrity checks are kept apart from the goal: a run passes them even if the
                // goal was not reached.
                Fresh91Require(report!=null&&report.completed&&report.startedFresh&&report.introAcknowledged&&report.checkpointSaved&&report.reloadMatched&&report.chronicleReloadMatched&&report.journalReloadMatched&&report.excavationReloadMatched&&report.fieldTrailReloadMatched&&report.stageRightsMatched&&report.zeroCostPurchases==9&&report.cooldownMismatches==0&&report.saveFailures==0&&proof.saveFailures==0,"fresh diagnostic integrity, with goal separately reported");
                proof.goalReached=report.goalReached; proof.budgetLimited=report.budgetLimited; proof.outcome=report.outcome;
                // Accepts either a reached goal with the low four stage-mask bits set and the
                // event complete, or a budget-limited run that did not reach the goal.
                Fresh91Require((report.goalReached&&(report.stageMask&15)==15&&report.eventCompleted)||(report.budgetLimited&&!report.goalReached),"honest goal-reached or budget-limited outcome");
                // Waits at most five seconds of real time, which Time.timeScale does not affect,
                // for capture coroutines to finish.
                float drainDeadline=Time.realtimeSinceStartup+5f;
                while(pending>0&&Time.realtimeSinceStartup<drainDeadline) yield return null;
                Fresh91Require(pending==0,"milestone coroutine drainage");
                proof.captureRequested=batch.Requested;
                // Every milestone request must end as exactly one frame or one skip entry, and
                // only frames count as capture requests.
                Fresh91Require(report.captures.Count==proof.milestoneRequests&&proof.milestoneRequests==proof.frames.Count+proof.skippedMilestones.Count&&batch.Requested==proof.frames.Count&&batch.Requested<=6&&string.IsNullOrEmpty(proof.captureError),"opportunistic actual capture accounting");
                // Images are written only by Flush, so a run with no captures skips it entirely.
                if(batch.Requested>0) { yield return batch.Flush(); proof.captureWritten=batch.Written; Fresh91Require(batch.Succeeded&&batch.Requested==batch.Written,"all requested actual images written"); }
                proof.profileFiles=Directory.GetFiles(output,Path.GetFileName(proof.profile)+"*").ToList();
                // Adding the separator before the prefix test stops a sibling folder such as
                // "Logs\ab" from passing for output "Logs\a".
                proof.profileScope=proof.profileFiles.Count>0&&proof.profileFiles.All(path=>Path.GetFullPath(path).StartsWith(output+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
                Fresh91Require(proof.profileScope,"only isolated profile family belongs to diagnostic");
                proof.completed=true;
            } finally {
                // Capture totals are copied before Dispose so a partial run still reports them.
                if(batch!=null) { proof.captureRequested=batch.Requested; proof.captureWritten=batch.Written; batch.Dispose(); if(!string.IsNullOrEmpty(batch.Error)) proof.captureError=batch.Error; }
                if(fixture!=null) { fixture.Notice-=notices; fixture.EndKeyboardMove(); }
                // Services are disposed before the host fields point back to the original ones.
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                game=original; legacyJourney=oldLegacy; fieldJournal=oldJournal; excavation=oldDig; fieldTrail=oldTrail;
                accessProfile81=oldAccessProfile; nextAccessRefresh81=oldAccessRefresh;
                // The cache is refilled in place, so other code holding the same dictionary
                // instance sees the restored entries.
                previousAccess81.Clear(); foreach(var entry in oldAccess) previousAccess81[entry.Key]=entry.Value;
                CloseModal(); ShowScreen(oldScreen);
                original.enabled=oldCore; enabled=oldApp; isolatedPolicyInput=oldGuard;
                if(desktopInput!=null) desktopInput.enabled=oldDesktop;
                if(module!=null) module.enabled=oldModule;
                if(ray!=null) ray.enabled=oldRay;
                if(es!=null) { es.enabled=oldEs; es.sendNavigationEvents=oldNavigation; es.SetSelectedGameObject(oldSelection); }
                // Unity's Destroy is deferred until the end of the frame, so holder is tested
                // again only after the yield below.
                if(holder!=null) Destroy(holder);
                // Casting to object compares references directly and avoids UnityEngine.Object's
                // overloaded equality.
                proof.stateRestored=(object)game==(object)original&&(object)original.State==(object)oldState;
                proof.savePathRestored=original.SavePathOverride==oldPath;
                proof.servicesRestored=(object)legacyJourney==(object)oldLegacy&&(object)original.LegacyJourney==(object)oldLegacy&&(object)fieldJournal==(object)oldJournal&&(object)excavation==(object)oldDig&&(object)fieldTrail==(object)oldTrail;
                proof.screenRestored=currentScreen==oldScreen&&overlay==null;
                proof.enabledRestored=original.enabled==oldCore&&enabled==oldApp;
                proof.inputRestored=isolatedPolicyInput==oldGuard&&(desktopInput==null||desktopInput.enabled==oldDesktop)&&(module==null||module.enabled==oldModule)&&(ray==null||ray.enabled==oldRay)&&(es==null||(es.enabled==oldEs&&es.sendNavigationEvents==oldNavigation&&es.currentSelectedGameObject==oldSelection));
                var now=Fresh91NormalSavePaths();
                // Passes only if the same set of save files exists and each one still has its
                // recorded hash.
                proof.existingSavesUnchanged=now.Count==proof.guardedSaves.Count&&proof.guardedSaves.All(guard=>now.Contains(guard.path)&&ProgressionSha256(guard.path)==guard.sha256);
                proof.restored=proof.stateRestored&&proof.savePathRestored&&proof.servicesRestored&&proof.screenRestored&&proof.enabledRestored&&proof.inputRestored;
                // Written inside finally so the proof exists even when an exception is on its way
                // out.
                File.WriteAllText(proofPath,JsonUtility.ToJson(proof,true));
                UnityEngine.Debug.Log("PORT_FRESH_PROGRESSION91_RESTORED: "+proof.restored);
            }
            yield return null;
            proof.objectsDestroyed=holder==null;
            // The proof is rewritten now that objectsDestroyed can be measured after the deferred
            // destroy.
            File.WriteAllText(proofPath,JsonUtility.ToJson(proof,true));
            Fresh91Require(proof.completed&&proof.restored&&proof.objectsDestroyed&&proof.existingSavesUnchanged,"host/source/input/object restoration");
            UnityEngine.Debug.Log("PORT_FRESH_PROGRESSION91_OK: valid bounded diagnostic outcome="+proof.outcome+" goalReached="+proof.goalReached+" captures="+proof.captureWritten);
        }

        /// <summary>
        /// Clears any open overlay through its own close button, then shows combat or skill tree to
        /// match the fixture's combat flag and refreshes.
        /// </summary>
        private void Fresh91SyncScreen(Fresh91HostProof proof) {
            if(overlay!=null) {
                var close=overlay.GetComponentsInChildren<Button>(false).FirstOrDefault(b=>b.interactable&&(b.name=="Return to Skill Tree"||b.name=="Close"));
                Fresh91Require(close!=null,"unexpected mandatory/result overlay has no native dismissal handler");
                // Invoking the native onClick handler makes the overlay close itself instead of
                // being removed by force.
                close.onClick.Invoke(); proof.unexpectedModalHandlers++;
                Fresh91Require(overlay==null,"native overlay handler must actually dismiss");
            }
            string screen=game.State.inCombat?"combat":"skillTree"; if(currentScreen!=screen) ShowScreen(screen);
            Refresh();
        }

        /// <summary>
        /// Waits until the frame has rendered, checks the fixture still matches the milestone,
        /// records a state row, then queues the capture; the done callback runs in finally, so
        /// pending always falls, even on a skip.
        /// </summary>
        private IEnumerator Fresh91CaptureRequested(string output,string name,PortGame fixture,PortLegacyJourney legacy,PortQaFrameCapture batch,Fresh91HostProof proof,Action done) {
            // Milestones named "earned" wait one extra frame before the end-of-frame wait.
            if(name.Contains("earned")) yield return null;
            yield return new WaitForEndOfFrame();
            try {
                bool hub=name.Contains("hub")||name.Contains("earned"), marker=name.Contains("first-marker"), complete=name.Contains("event-complete");
                // If the state no longer fits the milestone name, the milestone is logged as
                // skipped and no image is taken.
                if((object)game!=(object)fixture||(hub&&fixture.State.inCombat)||(!hub&&!fixture.State.inCombat)||(marker&&!fixture.EncounterMarkerActive)||(complete&&(!fixture.EncounterCompleted||fixture.EncounterProgress!=3))) { proof.skippedMilestones.Add(name+": native state changed before rendered frame; no substitute image"); yield break; }
                Fresh91SyncScreen(proof); Canvas.ForceUpdateCanvases();
                // Bit stage-1 is set per completed stage: stages 1 and 3 give 1 + 4 = 5, and
                // stages 1 to 4 give 15.
                int mask=0; for(int stage=1;stage<=25;stage++) if(legacy.HasCompletedStage(stage)) mask|=1<<(stage-1);
                var s=fixture.State;
                proof.frames.Add(new Fresh91Frame{name=name,frame=Time.frameCount,screen=currentScreen,stage=s.currentStageLevel,mask=mask,level=s.playerLevel,coins=s.coins,health=s.currentHealth,maxHealth=s.maxHealth,x=s.player.x,y=s.player.y,biome=fixture.SelectedBiome.id,eventId=fixture.SelectedEncounterEventId,eventProgress=fixture.EncounterProgress,eventComplete=fixture.EncounterCompleted,eventSeconds=fixture.EncounterSecondsLeft,livingEnemies=s.enemies.Count(e=>e.health>0f)});
                // Capture only queues the frame; files are written later by the host's Flush.
                Fresh91Require(batch.Capture(Path.Combine(output,name)),"actual native milestone capture: "+batch.Error);
            } catch(Exception error) { proof.captureError=error.GetType().Name+": "+error.Message; }
            finally { done(); }
        }

        private static List<string> Fresh91NormalSavePaths() {
            // Only top-level "brisato-*" files are taken, sorted case-insensitively, so two listings
            // can be compared.
            string root=Application.persistentDataPath; if(!Directory.Exists(root)) return new List<string>();
            return Directory.GetFiles(root,"brisato-*",SearchOption.TopDirectoryOnly).OrderBy(path=>path,StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Every diagnostic failure becomes one exception whose message carries a fixed prefix and
        /// the reason.
        /// </summary>
        private static void Fresh91Require(bool yes,string why) { if(!yes) throw new InvalidOperationException("PORT_FRESH_PROGRESSION91_FAILED: "+why); }

        /// <summary>
        /// Suspends the window whenever the app is disabled, unfocused, paused, off the combat
        /// screen, under an overlay or in onboarding, then rereads the snapshot before drawing
        /// text. Outside is tested with squared distances: radius 3 plus player radius 0.5 gives
        /// 3.5, squared 12.25, so a player 4 units away (16) is outside.
        /// </summary>
        private void RefreshFrostWindow126() { if (game == null) return; var f = game.FrostWindow126; bool suspended = !enabled || !frostFocused126 || frostPaused126 || !Application.isFocused || currentScreen != "combat" || overlay != null || OnboardingConsumesEscape81; game.SetFrostWindowSuspended126(f.RunToken, suspended); f = game.FrostWindow126; if (frostStatus126 == null) return; string tag=f.WindowIndex == 0 ? "A" : "B"; float enter = f.Radius + game.State.player.radius; bool outside = ((new Vector2(game.State.player.x,game.State.player.y) - f.Center).sqrMagnitude > enter*enter); int tent=PortCombatView.CountFrostTargets135(game, f); frostStatus126.text = f.Phase == PortFrostWindowPhase126.Inactive ? "FROSTFENSTER\nNur Frostsenken, Standard und klassische Chronik; ohne Fokus / Feldprüfung." : f.Suspended ? "FROSTFENSTER\nWarnzeit pausiert.\nDanach neu betreten.\nVerbrauchte Klicks bleiben verbraucht." : f.Phase == PortFrostWindowPhase126.Waiting ? "FROSTFENSTER\nStart in "+f.Seconds.ToString("0.0")+" s\nHineinlocken, dann ganz heraus.\nKontakt gefährlich." : f.Phase == PortFrostWindowPhase126.Spent ? "FROSTFENSTER\nBeide vorbei.\n"+f.TotalAffected+" Gegner erfasst.\nKeine weiteren Pulse." : "FROSTFENSTER "+tag+" · "+f.Seconds.ToString("0.0")+" s\n"+(f.Armed ? (outside ? (tent>0 ? "Bereit: außen bleiben." : "Leer: Gegner locken.") : "Geschärft: ganz heraus!") : "Kreis betreten.")+"\nZiele im Kreis: "+tent+"\nKontakt gefährlich."; }

        /// <summary>
        /// Uses the current run token with the suspend flag set to true.
        /// </summary>
        private void SuspendFrostWindow126() { if (game!=null) game.SetFrostWindowSuspended126(game.FrostWindow126.RunToken,true); }

        private bool FrostWindowDock126 { get { return game.SelectedEncounterEventId=="frostWindow126"; } }

        /// <summary>
        /// The label field is cleared first, so refresh returns early whenever the frost event is
        /// not selected.
        /// </summary>
        private void AddFrostWindow126() { frostStatus126=null; if(!FrostWindowDock126) return; var p=PortWidgets.Shape(screenRoot,"Frost HUD126",Width-203f,128f,184f,159f,PortWidgets.PanelTop,PortWidgets.PanelBottom,10f,PortWidgets.TealLight,1f); frostStatus126=PortWidgets.Text(p.transform,"Frost status126","",9f,8f,166f,143f,16,PortWidgets.TealLight); RefreshFrostWindow126(); }

        /// <summary>
        /// Once a previous zone is given, its centre, radius and window are reused, so repeated
        /// observations measure against the same circle even if the live window moves.
        /// </summary>
        private static PortApp.Frost136Zone Frost136ObserveZone(PortGame source,PortFrostWindowSnapshot126 frost,PortApp.Frost136Zone previous=null) {
            var state=source.State; var center=previous==null?frost.Center:new Vector2(previous.cx,previous.cy); float radius=previous==null?frost.Radius:previous.radius;
            var zone=new PortApp.Frost136Zone{frame=UnityEngine.Time.frameCount,window=previous==null?frost.WindowIndex:previous.window,phase=frost.Phase.ToString(),core=state.combatTimer,seconds=frost.Seconds,cx=center.x,cy=center.y,radius=radius};
            // Only living enemies that are not boss, elite or charmed are counted, sorted by id in
            // ordinal order so the lists are stable; a negative nearest distance is treated as
            // unset.
            foreach(var e in state.enemies.Where(e=>e!=null&&e.health>0f&&!e.isBoss&&!e.isElite&&!e.isCharmed).OrderBy(e=>e.id,StringComparer.Ordinal)) { zone.aliveOrdinary++; float d=Vector2.Distance(new Vector2(e.x,e.y),center); if(zone.nearestOrdinaryDistance<0||d<zone.nearestOrdinaryDistance) zone.nearestOrdinaryDistance=d; if(d>radius) continue; zone.aliveOrdinaryInside++; zone.insideIds.Add(e.id); zone.inside.Add(new PortApp.Frost136Target{id=e.id,type=e.type,x=e.x,y=e.y,health=e.health,distance=d,freeze=e.freezeTimer}); }
            return zone;
        }

        /// <summary>
        /// Runs only when the frost-only flag is given, and then needs a standalone build with
        /// -portSmoke followed by an output path and exactly one "-port…Only" flag.
        /// </summary>
        private void InitializeFrostIsolation135() {
            var args=Environment.GetCommandLineArgs(); if(!args.Contains("-portFrostWindow126Only")) return;
            int smoke=Array.IndexOf(args,"-portSmoke"); Frost126Require(!Application.isEditor && smoke>=0 && smoke+1<args.Length && args.Count(a=>a.StartsWith("-port",StringComparison.Ordinal)&&a.EndsWith("Only",StringComparison.Ordinal))==1,"one explicit native Frost scope and output");
            // The output folder must lie under the Logs folder four levels above the data path and
            // must be new or empty.
            string output=Path.GetFullPath(args[smoke+1]); string root=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar; Frost126Require(output.StartsWith(root,StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(output)||!Directory.EnumerateFileSystemEntries(output).Any()),"new empty workspace Logs output");
            // Sends the game's saves to a unique profile in that folder.
            Directory.CreateDirectory(output); frostOutput135=output; frostStartupProfile135=Path.Combine(output,"frost135-startup-"+Guid.NewGuid().ToString("N")+".profile.json"); game.SavePathOverride=frostStartupProfile135;
        }

        private static void Frost126Require(bool yes,string reason) { if(!yes) throw new InvalidOperationException("PORT_FROST_WINDOW126_FAILED: "+reason); }
        /// <summary>
        /// Joins the pending offline values with "|" so two states compare as one string.
        /// </summary>
        private static string Frost126Offline(PortState s) { return string.Join("|",s.pendingOfflineSeconds,s.pendingOfflineKills,s.pendingOfflineCoins,s.pendingOfflineXP,s.pendingCrystalShards,s.pendingDarkEssence,s.pendingAncientRunes,s.pendingSoulFragments,s.pendingDivineOrbs); }
        private string CampUpgradeName192(PortDef definition) => game.UsesGroundLoot && definition?.id == "sword" ? "Fossil Throwing Spear" : DisplayName(definition);

        /// <summary>
        /// Shown only in journey mode and not during the legacy opening probe.
        /// </summary>
        private void AddCampTip192() {
            if(!game.IsJourney || LegacyOpeningProbe191) return;
            PortWidgets.Text(PortWidgets.Shape(screenRoot,"Camp tip",20,Height-210,255,52,new Color(.04f,.08f,.07f,.94f),PortWidgets.PanelBottom,9,PortWidgets.TealDark,1f).transform,"Node hover tip","Hover over an upgrade to see its effect and cost.",12,5,231,42,15,PortWidgets.Muted,TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Technique descriptions are translated whole; otherwise the first word is kept as is and
        /// the rest, leading space included, is translated, so "+5 damage" becomes "+5" plus
        /// Translate(" damage"). A text with no space is returned unchanged.
        /// </summary>
        private static string LocalizedLootEffect192(PortLootUpgrade upgrade) {
            string desc=upgrade.Definition.desc;
            if(upgrade.Effect==PortLootEffect.Technique) return PortLocalization142.Translate(desc);
            int split=desc.IndexOf(' '); return split>=0 ? desc.Substring(0,split)+PortLocalization142.Translate(desc.Substring(split)) : desc;
        }

        /// <summary>
        /// Formats the translated material name, two spaces, the current balance, then " / " and
        /// the cost.
        /// </summary>
        private static string LootPrice192(PortGame game,PortLootUpgrade node) => PortLocalization142.Translate(PortLootTree192.Name(node.Material))+"  "+PortWidgets.Number(game.LootMaterialBalance(node.Material))+" / "+node.Cost;
        /// <summary>
        /// Materials not listed here fall back to amber.
        /// </summary>
        internal static Color LootColor192(string material) {
            switch(material) { case "crystalShards": return new Color(.34f,.95f,.9f); case "darkEssence": return new Color(.86f,.66f,1f); case "ancientRunes": return new Color(1,.78f,.54f); case "soulFragments": return new Color(.69f,.92f,.4f); default: return PortWidgets.Amber; }
        }
    }
}
