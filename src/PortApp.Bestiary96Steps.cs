/*
 * Runs UI verification passes as Unity coroutines and collects their results into proof objects.
 * Focus112CaptureRoutine records one frame snapshot and one PNG for a Focus112Twin session.
 * Bestiary96Steps.Run copies an earned progression profile into the output directory and loads it
 * into a disabled PortGame fixture. It then clicks the bestiary modal and its three filters with
 * screenshots, and checks that journal bytes, counts and core state survive save and reload.
 * Frost126Session tallies notices, combat events, boss spawns and kills, and exceptions. Each
 * check goes through a Require call with a message, and the flags on p are combined into
 * p.completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        sealed partial class Focus112Twin
        {
            internal sealed partial class Focus112SettleRoutine : IEnumerator<object>
            {
                /// <summary>
                /// Holds the value last yielded to the Unity coroutine runner. Reset throws, so a
                /// routine cannot be rewound and run a second time.
                /// </summary>
                private object current;
                object IEnumerator<object>.Current{get{return current;}}
                void IEnumerator.Reset(){throw new NotSupportedException();}
                object IEnumerator.Current{get{return current;}}
            }

            /// <summary>
            /// Two-step state machine. Step 0 forces a canvas rebuild and waits for end of frame.
            /// Step 1 stamps the time, records a Focus112Frame and writes the capture. Each case
            /// sets state to -1 first, so a later MoveNext, even after an exception, returns false.
            /// </summary>
            internal sealed class Focus112CaptureRoutine : IEnumerator<object>
            {
                int state;object current;
                public Focus112Twin session;
                public string file;
                /// <summary>
                /// Pass 0 to start from the top. Any state other than 0 or 1 makes MoveNext return
                /// false at once.
                /// </summary>
                public Focus112CaptureRoutine(int state){this.state=state;}
                void IDisposable.Dispose(){}
                bool IEnumerator.MoveNext()
                {
                    switch(state)
                    {
                        case 0:
                            state=-1;
                            // Rebuilds pending UI layout now, so the frame captured in step 1
                            // shows current text and positions.
                            Canvas.ForceUpdateCanvases();
                            // Resumes after rendering has finished for this frame, which is what
                            // the capture in step 1 reads.
                            current=new WaitForEndOfFrame();state=1;return true;
                        case 1:
                            state=-1;
                            session.StampWallSeconds();
                            session.app.ObserveFocusReadability116(session.p);
                            PortState s=session.fixture.State;
                            // wall is seconds since session.started, measured with
                            // realtimeSinceStartup, so it does not depend on Time.timeScale.
                            session.p.frames.Add(new PortApp.Focus112Frame{file=file,screen=session.app.currentScreen,modal=session.app.modalId,mode=session.fixture.ChronicleMode,frame=Time.frameCount,stage=s.currentStageLevel,kills=s.combatKills,wall=Time.realtimeSinceStartup-session.started,combatSeconds=s.combatTimer,health=s.currentHealth,apex=session.fixture.ApexCharge,combat=s.inCombat,coreEnabled=session.fixture.enabled,appEnabled=session.app.enabled});
                            // The frame record is added before the capture runs, so a failed
                            // capture still leaves its record in p.frames. The failure message
                            // includes captures.Error.
                            PortApp.Focus112Require(session.captures.Capture(Path.Combine(session.output,file)),"native capture "+file+": "+session.captures.Error);
                            return false;
                    }
                    return false;
                }
                object IEnumerator<object>.Current{get{return current;}}
                void IEnumerator.Reset(){throw new NotSupportedException();}
                object IEnumerator.Current{get{return current;}}
            }
        }

        sealed class Focus112SourceFamilyFilter
        {
            public string[] family; public Focus112Twin session;
            /// <summary>
            /// Joins the session's source profile with the suffix and checks for an exact entry.
            /// For example, profile "x.json" with suffix ".journal.json" looks up
            /// "x.json.journal.json".
            /// </summary>
            internal bool InSourceFamily(string s)=>family.Contains(session.p.sourceProfile+s);
        }

        sealed class DefIdFilter
        {
            public string[] ids;
            internal bool IsListed(PortDef d)=>ids.Contains(d.id);
        }

        sealed class Focus112GuardedSaveCheck
        {
            public List<string> now;
            /// <summary>
            /// Short-circuits, so files no longer listed in now are not hashed. Both the live file
            /// and its archive must hash to the recorded sha256.
            /// </summary>
            internal bool IsUnchanged(PortApp.Focus112File f)=>now.Contains(f.path)&&ProgressionSha256(f.path)==f.sha256&&ProgressionSha256(f.archive)==f.sha256;
        }

        sealed class Bestiary96Steps
        {
            public PortApp.Bestiary96Proof p;
            /// <summary>
            /// Run reads oldScreen, app, oldSelection, es, ray, original, module, output, notices
            /// and p, so these must be set before it starts. Run itself assigns holder, fixture,
            /// legacy, journal, trail and captures.
            /// </summary>
            public string oldScreen; public PortApp app; public GameObject oldSelection; public EventSystem es; public GraphicRaycaster ray; public PortGame original; public StandaloneInputModule module; public string output; public GameObject holder; public PortGame fixture; public Action<string> notices; public PortLegacyJourney legacy;
            public PortFieldJournal journal;public PortFieldTrail trail;public PortQaFrameCapture captures;
            internal void OnNotice(string m)
            {if(m!=null&&m.StartsWith("Save failed: ",StringComparison.Ordinal))p.saveFailures++;}
            internal IEnumerator Run()
            {
                // Precondition: the Welcome screen is shown, there is no overlay, no selection and
                // no onboarding lease, and timeScale is exactly 1.
                PortApp.Bestiary96Require(oldScreen=="welcome"&&app.overlay==null&&oldSelection==null&&es!=null&&ray!=null&&app.onboardingLease81==null&&Mathf.Approximately(Time.timeScale,1),"clean Welcome/input baseline");
                // Disabling the game and app components stops their per-frame Update while the
                // fixture drives the UI.
                original.enabled=false;app.enabled=false;app.isolatedPolicyInput=true;
                if(app.desktopInput!=null)app.desktopInput.enabled=false;
                if(module!=null)module.enabled=false;
                // The EventSystem stays on so scripted clicks still dispatch, while the
                // GraphicRaycaster is turned off.
                es.enabled=true;ray.enabled=false;
                // Recomputed from the live objects rather than assumed from the assignments above.
                // A null module or desktopInput counts as disabled.
                p.inputIsolated=!app.enabled&&!original.enabled&&app.isolatedPolicyInput&&es.enabled&&!ray.enabled&&(module==null||!module.enabled)&&(app.desktopInput==null||!app.desktopInput.enabled);
                PortApp.Bestiary96Require(p.inputIsolated,"native Updates/physical input isolated");
                // Waits one frame so the disabled components and canvas settle before layout is
                // measured.
                yield return null;
                Canvas.ForceUpdateCanvases();
                // The app size must be within 1 unit of 1600x900, and p.width and p.height must be
                // exactly 1600 and 900.
                p.referenceLayoutReady=Mathf.Abs(app.Width-1600f)<1f&&Mathf.Abs(app.Height-900f)<1f&&p.width==1600&&p.height==900;
                PortApp.Bestiary96Require(p.referenceLayoutReady,"single bounded900p reference run");
                string[]a=Environment.GetCommandLineArgs();
                // The source directory is the argument that follows this flag. The check below
                // requires that such an argument exists.
                int j=Array.IndexOf(a,"-portProgressionSource");
                PortApp.Bestiary96Require(j>=0&&j+1<a.Length,"earned74 source argument");
                p.sourceDirectory=Path.GetFullPath(a[j+1]);
                p.copiedProfile=Path.Combine(output,"bestiary96-earned.profile.json");
                // Compared case-insensitively after trimming trailing slashes, so the same folder
                // written as "dir" and "dir/" is rejected as equal.
                PortApp.Bestiary96Require(!string.Equals(output.TrimEnd('\\','/'),p.sourceDirectory.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase),"source/output differ");
                // Each name must exist in the source directory and hash to the entry at the same
                // index of Apex74Hashes. A receipt is kept for each name.
                for(int i=0;i<Apex74Names.Length;i++){var path=Path.Combine(p.sourceDirectory,Apex74Names[i]);PortApp.Bestiary96Require(File.Exists(path)&&ProgressionSha256(path)==Apex74Hashes[i],"earned source SHA "+Apex74Names[i]);p.sources.Add(new ApexSourceReceipt{ name=Apex74Names[i],sha256=Apex74Hashes[i]});}
                // Entry 0 is read as the probe report and entry 1 as the host proof. Entries from
                // 2 on form the profile family copied below.
                var probe=JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(Path.Combine(p.sourceDirectory,Apex74Names[0])));
                var source=JsonUtility.FromJson<PortApp.ProgressionJourneyHostProof>(File.ReadAllText(Path.Combine(p.sourceDirectory,Apex74Names[1])));
                PortApp.Bestiary96Require(probe.completed&&probe.reloadMatched&&probe.chronicleReloadMatched&&probe.journalReloadMatched&&probe.excavationReloadMatched&&probe.fieldTrailReloadMatched&&probe.finalStageMask==33554431&&source.completed&&source.restored&&source.sourceUnchanged&&source.copyMatched&&source.earnedBaselineMatched,"actual earned74 five-service evidence");
                // The destination is copiedProfile plus whatever follows entry 2's length in each
                // name, so entry 2 becomes the profile itself and later entries keep their suffix.
                // For example, "p.json.journal.json" after "p.json" maps to
                // "...earned.profile.json.journal.json". With overwrite false, File.Copy throws if
                // a destination already exists.
                for(int n=2;n<Apex74Names.Length;n++){var dest=p.copiedProfile+Apex74Names[n].Substring(Apex74Names[2].Length);File.Copy(Path.Combine(p.sourceDirectory,Apex74Names[n]),dest,false);PortApp.Bestiary96Require(ProgressionSha256(dest)==Apex74Hashes[n],"byte-identical copied family");}
                p.copyMatched=true;
                // Uses the same suffix scheme as the copy. The hash taken here is the baseline for
                // both byte-equality checks later.
                string journalPath=p.copiedProfile+".journal.json";p.journalShaBefore=ProgressionSha256(journalPath);p.sourceJournalMatches=p.sources.Any(s=>s.name.EndsWith(".journal.json",StringComparison.Ordinal)&&s.sha256==p.journalShaBefore);PortApp.Bestiary96Require(p.sourceJournalMatches,"journal copy exactly source bytes");
                // The fixture stays disabled so it never runs Update. SavePathOverride sends all
                // its saves to the copy, never the source.
                holder=new GameObject("Isolated earned Bestiary96 UI QA");fixture=holder.AddComponent<PortGame>();fixture.enabled=false;fixture.SavePathOverride=p.copiedProfile;fixture.Notice+=notices;
                PortApp.Bestiary96Require(File.Exists(p.copiedProfile)&&fixture.StartJourney(),"native load of existing earned copy");
                // Services are wired into app and loaded in this order. Excavation is loaded
                // before the field trail, which receives it in its constructor.
                app.game=fixture;app.legacyJourney=legacy=new PortLegacyJourney(fixture,null);fixture.LegacyJourney=legacy;legacy.Load();
                app.fieldJournal=journal=new PortFieldJournal(fixture);journal.Load();
                app.excavation=new PortExcavation(fixture);app.excavation.Load();
                app.fieldTrail=trail=new PortFieldTrail(fixture,app.excavation);trail.Load();
                p.earnedBaselineMatched=ProgressionSourceMatches(fixture.State,probe.final)&&legacy.CompletedStages==25;
                PortApp.Bestiary96Require(p.earnedBaselineMatched&&fixture.Access(PortJourneyFeature.Bestiary).Available,"earned baseline and actual bestiary access");
                // CreatureIds followed by "boss1" to "bossN", one per PortCatalog.BossNames entry.
                // The check below requires 33 in total.
                string[] catalogIds=CreatureIds.Concat(Enumerable.Range(1,PortCatalog.BossNames.Length).Select(i=>"boss"+i)).ToArray();
                p.rawRecords=journal.Records.Count();p.rawDiscovered=journal.Discovered;p.rawIds=journal.Records.Select(r=>r.id).OrderBy(id=>id,StringComparer.Ordinal).ToList();
                p.catalogEntryCount=BestiaryEntryCount;p.catalogDiscoveredCount=app.BestiaryDiscoveredCount;
                var h=journal.Get("elite");
                // Worked count: 34 distinct journal records minus the 33 catalog IDs must leave
                // exactly "elite". Every catalog ID and elite must show a positive encounter or
                // defeat.
                PortApp.Bestiary96Require(p.rawRecords==34&&p.rawDiscovered==34&&p.rawIds.Distinct().Count()==34&&catalogIds.Length==33&&p.catalogEntryCount==33&&p.catalogDiscoveredCount==33&&catalogIds.All(id=>{var r=journal.Get(id);return r!=null&&(r.encounters>0||r.defeats>0);})&&p.rawIds.Except(catalogIds).SequenceEqual(new[]{"elite"})&&h!=null&&(h.encounters>0||h.defeats>0),"real34-record journal includes33 known catalog IDs and extra positive elite");
                // Snapshots elite's counters and the serialized core state for comparison after
                // the UI actions and the reload.
                int eliteEncounters=h.encounters;int eliteDefeats=h.defeats;string stateJson=JsonUtility.ToJson(fixture.State);
                p.noCombat=!fixture.State.inCombat&&!fixture.State.autoCombat.active&&!fixture.State.pendingCombatChoice;
                PortApp.Bestiary96Require(p.noCombat,"hub-only source state");
                // Yields a frame after switching screens so the HUD label exists before it is
                // refreshed and read.
                app.ShowScreen("skillTree");
                yield return null;
                app.RefreshExpeditionHud();
                p.hubLabel=app.fieldNavigationLabel!=null?app.fieldNavigationLabel.text:"";
                // The hub must count only catalog entries. "34 / 33" would mean the extra elite
                // record had leaked into the counter.
                p.hubCountMatched=p.hubLabel.Contains("Spuren 33 / 33")&&!p.hubLabel.Contains("34 / 33");
                PortApp.Bestiary96Require(p.hubCountMatched,"actual hub fieldNavigationLabel catalog counter");
                captures=new PortQaFrameCapture(output,4,30f);
                yield return app.Bestiary96Capture(output,"96-00-hub.png",p,captures);
                // Single throws unless exactly one active button is named "Bestiary".
                PortApp.Bestiary96Click(app.screenRoot.GetComponentsInChildren<Button>(false).Single(b=>b.name=="Bestiary"),es,ray,p);
                // Waits in real time, so the wait does not depend on timeScale, then waits to the
                // end of the frame so the modal is built and rendered.
                yield return new WaitForSecondsRealtime(.35f);
                yield return new WaitForEndOfFrame();
                PortApp.Bestiary96Require(app.modalId=="bestiary"&&app.overlay!=null,"native Bestiary button opens real modal");
                for(int filter=0;filter<3;filter++)
                {
                    PortApp.Bestiary96Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b=>b.name=="Bestiary filter "+filter),es,ray,p);
                    yield return new WaitForSecondsRealtime(.35f);
                    yield return new WaitForEndOfFrame();
                    var dir=app.overlay.GetComponentsInChildren<ScrollRect>(false).Single(s=>s.name=="Bestiary entries");
                    var ids=new List<string>();bool known=true;
                    // Every direct child must be an active card named "Bestiary card <id>". known
                    // becomes false if any card lacks an identity Text or shows "Unbekannte Spur".
                    foreach(Transform c in dir.content){PortApp.Bestiary96Require(c.gameObject.activeInHierarchy&&c.name.StartsWith("Bestiary card ",StringComparison.Ordinal),"actual active direct UI card");var id=c.name.Substring("Bestiary card ".Length);ids.Add(id);var t=c.Find("Creature identity")?.GetComponent<Text>();known&=t!=null&&t.text!="Unbekannte Spur";}
                    // Filter 1 expects CreatureIds, filter 2 the remaining catalog IDs (the
                    // bosses), and filter 0 all of them. SequenceEqual also requires the same
                    // order.
                    var ex=filter==1?CreatureIds:filter==2?catalogIds.Skip(CreatureIds.Length).ToArray():catalogIds;
                    var count=app.overlay.GetComponentsInChildren<Text>(false).Single(label=>label.name=="Discovery count");
                    string file=filter==0?"96-01-all.png":filter==1?"96-02-creatures.png":"96-03-bosses.png";
                    var f=new PortApp.Bestiary96Filter{filter=filter,file=file,header=count.text,cards=ids.Count,frame=Time.frameCount,identitiesKnown=known,eliteAbsent=!ids.Contains("elite"),ids=ids};p.filters.Add(f);
                    PortApp.Bestiary96Require(f.cards==ex.Length&&ids.SequenceEqual(ex)&&f.identitiesKnown&&f.eliteAbsent&&f.header.StartsWith("33 / 33 Spuren entdeckt",StringComparison.Ordinal),"native filter card IDs/count/header "+filter);
                    yield return app.Bestiary96Capture(output,file,p,captures);
                }
                // 33 = 8 creatures + 25 bosses, matching filters 0, 1 and 2.
                p.filtersMatched=p.filters.Count==3&&p.filters[0].cards==33&&p.filters[1].cards==8&&p.filters[2].cards==25;
                PortApp.Bestiary96Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b=>b.name=="Close"),es,ray,p);
                // Checked without yielding, so the Close handler must clear overlay within the
                // click itself.
                PortApp.Bestiary96Require(app.overlay==null,"native close handler");
                // Waits for queued captures to finish writing: the hub plus three filters make the
                // four required below.
                yield return captures.Flush();
                p.asyncRequested=captures.Requested;p.asyncWritten=captures.Written;p.captureError=captures.Error??"";
                PortApp.Bestiary96Require(captures.Succeeded&&p.asyncRequested==4&&p.asyncWritten==4&&p.files.Count==4,"four native PNGs fully drained");
                captures.Dispose();captures=null;
                // Exact JSON string comparison, so any change to core state, however small, fails
                // the run.
                p.uiStateUnchanged=stateJson==JsonUtility.ToJson(fixture.State);
                PortApp.Bestiary96Require(p.uiStateUnchanged,"UI-only actions changed no Core state");
                // A save-and-load round trip must reproduce the journal file byte for byte.
                journal.Save();journal.Load();p.journalShaAfter=ProgressionSha256(journalPath);p.journalByteEquality=p.journalShaAfter==p.journalShaBefore;
                // Reloads the copied profile and every service in the same order as the first
                // load.
                PortApp.Bestiary96Require(fixture.StartJourney(),"native copied-profile reload");legacy.Load();journal.Load();app.excavation.Load();trail.Load();
                p.reloadedRawRecords=journal.Records.Count();p.reloadedRawDiscovered=journal.Discovered;p.reloadedCatalogCount=app.BestiaryDiscoveredCount;
                var reloadedElite=journal.Get("elite");p.extraElitePreserved=reloadedElite!=null&&reloadedElite.encounters==eliteEncounters&&reloadedElite.defeats==eliteDefeats;
                // The second hash is taken after the full reload, so both the save and the reload
                // must leave the bytes unchanged.
                p.journalByteEquality&=ProgressionSha256(journalPath)==p.journalShaBefore;
                // IDs are sorted ordinally on both sides, so only the set of IDs matters, not the
                // enumeration order.
                p.reloadCountsMatched=p.reloadedRawRecords==34&&p.reloadedRawDiscovered==34&&p.reloadedCatalogCount==33&&BestiaryEntryCount==33&&p.rawIds.SequenceEqual(journal.Records.Select(r=>r.id).OrderBy(id=>id,StringComparer.Ordinal));
                app.ShowScreen("skillTree");app.RefreshExpeditionHud();
                p.hubLabelAfterReload=app.fieldNavigationLabel!=null?app.fieldNavigationLabel.text:"";p.reloadCountsMatched&=p.hubLabelAfterReload.Contains("Spuren 33 / 33");
                p.noCombat&=!fixture.State.inCombat&&!fixture.State.autoCombat.active&&!fixture.State.pendingCombatChoice;
                // raycasts must be 5: one Bestiary click, three filter clicks and one Close.
                p.completed=p.referenceLayoutReady&&p.inputIsolated&&p.copyMatched&&p.earnedBaselineMatched&&p.sourceJournalMatches&&p.hubCountMatched&&p.filtersMatched&&p.extraElitePreserved&&p.journalByteEquality&&p.reloadCountsMatched&&p.uiStateUnchanged&&p.noCombat&&p.raycasts==5&&p.saveFailures==0;
                PortApp.Bestiary96Require(p.completed,"catalog scope, extra record, bytes/reload and hub-only integrity");
            }
            /// <summary>
            /// Same test as the inline lambda in Run: the receipt is a journal file whose hash
            /// equals the copied journal's hash before the UI pass.
            /// </summary>
            internal bool MatchesSourceJournal(ApexSourceReceipt s)=>s.name.EndsWith(".journal.json",StringComparison.Ordinal)&&s.sha256==p.journalShaBefore;
            internal bool IsDiscovered(string id)
            {var r=journal.Get(id);return r!=null&&(r.encounters>0||r.defeats>0);}
            /// <summary>
            /// Re-hashes the source file at check time. It returns false if the file is gone.
            /// </summary>
            internal bool SourceMatches(ApexSourceReceipt s)=>File.Exists(Path.Combine(p.sourceDirectory,s.name))&&ProgressionSha256(Path.Combine(p.sourceDirectory,s.name))==s.sha256;
        }

        sealed partial class Frost126Session
        {
            public PortApp.Frost126Proof p;
            /// <summary>
            /// started is the realtimeSinceStartup base for the wall offsets in logged lines.
            /// resultFrame keeps the frame of the latest victory or death.
            /// </summary>
            public float started; public int resultFrame; public PortGame fixture; public PortApp app; public PortQaFrameCapture captures;public string output; public EventSystem es; public PortFieldTrail trail;public PortFieldJournal journal;
            public string oldScreen;public GameObject oldSelection;public GraphicRaycaster ray;public PortTutorialPractice132 oldTutorial;public RectTransform oldTutorialCard;public string oldPath;public PortGame original;public StandaloneInputModule module;public PortLegacyJourneySave initialChronicle;public GameObject holder;public Action<string> notices;public Application.LogCallback logger;public PortLegacyJourney legacy;public PortExcavation dig;
            public Action<string> combat;public Action<PortEnemy,bool> creature;public bool bound;
            internal void OnNotice(string message)
            {p.lastNotice=message;p.notices.Add("frame="+Time.frameCount+" wall="+(Time.realtimeSinceStartup-started)+" "+message);if(message!=null&&message.StartsWith("Save failed: ",StringComparison.Ordinal))p.saveFailures++;}
            internal void OnCombat(string evt)
            {p.events.Add(Time.frameCount+"|"+(Time.realtimeSinceStartup-started)+"|"+evt);if(evt=="ChronicleSkill")p.acceptedSkills++;if(evt=="BossVictory"){p.victories++;resultFrame=Time.frameCount;}if(evt=="Death"){p.deaths++;resultFrame=Time.frameCount;}}
            /// <summary>
            /// Non-boss and null enemies are ignored. killed selects the kill counter or the spawn
            /// counter, and current and max health are logged.
            /// </summary>
            internal void OnCreature(PortEnemy enemy,bool killed){if(enemy==null||!enemy.isBoss)return;if(killed)p.bossKills++;else p.bossSpawns++;p.events.Add(Time.frameCount+"|"+(Time.realtimeSinceStartup-started)+"|NativeBoss"+(killed?"Killed":"Spawn")+"|"+enemy.name+"|hp="+enemy.health+"/"+enemy.maxHealth);}
            /// <summary>
            /// Only LogType.Exception is counted. Errors and assertions are not counted.
            /// </summary>
            internal void OnLog(string message,string stack,LogType type){if(type==LogType.Exception){p.runtimeExceptions++;p.events.Add("Exception: "+message+" "+stack);}}
        }
    }
}
