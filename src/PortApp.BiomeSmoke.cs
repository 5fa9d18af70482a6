/*
 * Runs an in-game smoke test of biome handling and builds the player-facing biome selection modal.
 * RunBiomeSmoke is a coroutine that reaches private PortGame methods by reflection. It first sends
 * every biome profile through save/reload and the combat lock, then checks rendered atlas poses
 * per enemy variant through FindBiomeSprite and RecordBiomePose, and finally times 300 live
 * enemies. Screenshots go through BiomeCapture, and results collect in one BiomeProbeEvidence that
 * the finally block writes to disk even when a check throws. The test changes shared game state
 * (enabled flag, timers, entity lists, selected biome) and restores a standard jungle setup at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Clicks a button the way a pointer would: it raycasts at the button's screen centre,
        /// sends the click up the first hit's handler hierarchy, and requires the handling object
        /// to be the button itself, so any element covering it fails the check. The raycaster is
        /// forced on for the probe and its earlier state is restored in finally. The receipt is
        /// logged before the identity check, and the raycast count rises only after it passes.
        /// </summary>
        static void Bestiary96Click(Button button, EventSystem es, GraphicRaycaster ray, Bestiary96Proof p){Bestiary96Require(button!=null && button.interactable && button.gameObject.activeInHierarchy,"actual interactable UI target");bool one=ray.enabled;try{ray.enabled=true;Canvas.ForceUpdateCanvases();RectTransform rt=(RectTransform)button.transform;Vector2 screen=RectTransformUtility.WorldToScreenPoint(null,rt.TransformPoint(rt.rect.center));var pointer=new PointerEventData(es){button=PointerEventData.InputButton.Left,position=screen};var hits=new List<RaycastResult>();es.RaycastAll(pointer,hits);GameObject handled=hits.Count>0?ExecuteEvents.ExecuteHierarchy(hits[0].gameObject,pointer,ExecuteEvents.pointerClickHandler):null;p.pointerReceipts.Add(button.name+" @ "+screen+" first="+(hits.Count>0?hits[0].gameObject.name:"<none>")+" handler="+(handled!=null?handled.name:"<none>"));Bestiary96Require(handled==button.gameObject,"first raycast handler identity "+button.name);p.raycasts++;}finally{ray.enabled=one;}}
        /// <summary>
        /// Every failure shares this prefix so log scans can find it.
        /// </summary>
        static void Bestiary96Require(bool yes, string why){if(!yes)throw new InvalidOperationException("PORT_BESTIARY96_FAILED: "+why);}
        System.Collections.IEnumerator RunBiomeSmoke(string smokeRoot)
        {
            var evidence = new BiomeProbeEvidence();
            // If one of these names is not found, GetMethod returns null and the first Invoke on
            // it throws.
            BindingFlags privateFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            MethodInfo spawn = typeof(PortGame).GetMethod("SpawnEnemy", privateFlags);
            MethodInfo move = typeof(PortGame).GetMethod("MoveEnemies", privateFlags);
            MethodInfo load = typeof(PortGame).GetMethod("Load", privateFlags);
            // These values are captured before anything changes so finally can restore them;
            // stressStarted guards the boss timer restore, because that timer is only overwritten
            // in the stress phase.
            bool wasEnabled = game.enabled; float stressOriginalBossTimer = 0f; bool stressStarted=false;
            var end = new WaitForEndOfFrame();
            try
            {
                if (game.State.inCombat) game.ExitCombat();
                game.SetExpedition("standard");
                foreach (PortBiomeProfile biome in PortBiomes.Profiles)
                {
                    if (!game.SetBiome(biome.id)) throw new Exception("PORT_BIOME_SMOKE_FAILED: select " + biome.id);
                    // Saving and then reloading through the private Load shows that the selection
                    // survives persistence, not just memory.
                    game.Save(); load.Invoke(game, null);
                    if (game.SelectedBiome.id != biome.id) throw new Exception("PORT_BIOME_SMOKE_FAILED: saved selection " + biome.id);
                    evidence.selectedStateReloaded = true;
                    game.StartCombat();
                    // A pending buff choice keeps a modal open, so the first offered buff is taken
                    // and the modal closed to let combat run.
                    if (game.State.pendingCombatChoice) { game.ChooseCombatBuff(game.State.buffChoiceIds[0]); CloseModal(); }
                    yield return end; yield return end;
                    // SetBiome must refuse while combat is running, so a true return here means
                    // the lock failed.
                    if (!game.State.inCombat || game.ActiveBiome.id != biome.id || game.SetBiome("jungle")) throw new Exception("PORT_BIOME_SMOKE_FAILED: active selection not locked " + biome.id);
                    evidence.activeSelectionLocked = true;
                    // Updates are frozen and the arena emptied so the screenshot shows only the
                    // staged enemies; the large invincibility timer keeps the player alive
                    // meanwhile.
                    game.enabled = false; game.State.enemies.Clear(); game.State.projectiles.Clear(); game.State.explosions.Clear(); game.State.invincibleTimer = 100f;
                    string[] arenaRoles = new[]{"tank","zombie","chaser","soldier"};
                    // Each spawn appends to the list, so its last entry is the new enemy; x steps
                    // through 0.35, 0.49, 0.63 and 0.77 of the canvas width.
                    for (int i=0;i<arenaRoles.Length;i++){spawn.Invoke(game,new object[]{arenaRoles[i]});PortEnemy listed=game.State.enemies[game.State.enemies.Count-1];listed.x=game.OriginalCanvasWidth*(0.35f+i*0.14f);listed.y=game.OriginalCanvasHeight*.4f;}
                    yield return CaptureSmoke(smokeRoot,"biome-"+biome.id+"-arena.png");
                    game.ExitCombat(); game.enabled=wasEnabled; yield return end;
                }
                game.SetBiome("amberSavanna"); game.StartCombat();
                if (game.State.pendingCombatChoice){game.ChooseCombatBuff(game.State.buffChoiceIds[0]);CloseModal();}
                yield return end; yield return end; game.enabled=false;
                // The game stays disabled, so only the explicit MoveEnemies calls below advance
                // enemies.
                PortState st=game.State;st.invincibleTimer=100f;st.projectiles.Clear();st.explosions.Clear();st.allies.Clear();st.charmedZombies.Clear();st.orbitals.Clear();st.towers.Clear();
                string[] nativeRoles = new[]{"tank","zombie","chaser","soldier"};
                for (int variantIndex=0;variantIndex<PortBiomes.VariantIds.Count;variantIndex++){
                    string variant=PortBiomes.VariantIds[variantIndex];
                    // Each variant is paired with the role at the same index.
                    string role=nativeRoles[variantIndex];
                    st.enemies.Clear();
                    PortEnemy enemy=null;
                    // SpawnEnemy chooses the variant itself, so the spawn is repeated (up to 40
                    // draws, clearing the list each time) until the wanted variant appears as the
                    // sole entry.
                    for(int draw=0; draw<40 && enemy==null; draw++){st.enemies.Clear();spawn.Invoke(game,new object[]{role});PortEnemy candidate=st.enemies[0];if(candidate.variant==variant)enemy=candidate;}
                    if(enemy==null)throw new Exception("PORT_BIOME_SMOKE_FAILED: native variant lottery "+variant);
                    // Setting the target equal to the position keeps the player standing still
                    // during the probe.
                    st.player.x=game.OriginalCanvasWidth*.4f;st.player.y=game.OriginalCanvasHeight*.55f;st.player.targetX=st.player.x;st.player.targetY=st.player.y;
                    enemy.x=game.OriginalCanvasWidth*.58f;enemy.y=st.player.y;
                    // The realtime wait lets the view render the staged scene before the neutral
                    // pose, atlas column 0, is read.
                    yield return new WaitForSecondsRealtime(.30f);yield return end;
                    RecordBiomePose(evidence,smokeRoot,variant,role,"neutral",0);
                    bool walkA=false,walkB=false;
                    // Movement is stepped at a fixed 16 ms outside the disabled update loop. After
                    // each frame the rendered atlas column is read, and the first frames showing
                    // columns 1 and 2 are recorded; 120 steps is about two seconds of game time.
                    for(int frame=0; frame<120 && !(walkA&&walkB); frame++){move.Invoke(game,new object[]{.016f});yield return end;int column;RawImage image=FindBiomeSprite(variant,out column);if(image!=null&&column==1&&!walkA){RecordBiomePose(evidence,smokeRoot,variant,role,"walk-a",1);walkA=true;}if(image!=null&&column==2&&!walkB){RecordBiomePose(evidence,smokeRoot,variant,role,"walk-b",2);walkB=true;}}if(!(walkA&&walkB))throw new Exception("PORT_BIOME_SMOKE_FAILED: walking frames "+variant);
                    // The ankylosaur skips the windup/rush check: it is placed so the centre
                    // distance is the radius sum minus 3, overlapping the player, and stepped once
                    // to reach its attack pose.
                    if(variant=="ankylosaur"){enemy.x=st.player.x+enemy.radius+st.player.radius-3f;enemy.y=st.player.y;move.Invoke(game,new object[]{.016f});yield return end;}
                    else
                    {
                        // behaviorPhase 1 is checked as the windup and 2 as the rush, each with
                        // its own frame budget before failing.
                        for(int frame=0; frame<300 && enemy.behaviorPhase!=1; frame++){move.Invoke(game,new object[]{.016f});yield return end;}
                        if(enemy.behaviorPhase!=1)throw new Exception("PORT_BIOME_SMOKE_FAILED: windup "+variant);
                        BiomeCapture(Path.Combine(smokeRoot,"variant-"+variant+"-telegraph.png"));
                        for(int frame=0; frame<90 && enemy.behaviorPhase!=2; frame++){move.Invoke(game,new object[]{.016f});yield return end;}
                        if(enemy.behaviorPhase!=2)throw new Exception("PORT_BIOME_SMOKE_FAILED: rush "+variant);
                    }
                    // The attack pose is expected in atlas column 3.
                    RecordBiomePose(evidence,smokeRoot,variant,role,"attack",3);
                    enemy=null;
                }
                // Four poses (neutral, walk-a, walk-b, attack) times four variants.
                if(evidence.poses.Count!=16)throw new Exception("PORT_BIOME_SMOKE_FAILED: expected sixteen rendered poses.");
                // Build the exact 300-slot grid with the same native
                // spawn and filter settings. The update loop itself
                // stays enabled: timing below includes real enemy
                // movement, animation and standard view updates.
                var stressClones=new List<PortEnemy>(300);
                st.enemies.Clear();st.projectiles.Clear();st.explosions.Clear();st.damageNumbers.Clear();
                for(int slot=0;slot<300;slot++){
                    // On a 20-column grid, slots 0 to 299 fill rows 0 to 14, and the role cycles
                    // every four slots so each role gets 75; for example, slot 47 is row 2, column
                    // 7, role 3.
                    int row=slot/20,column=slot%20,role=slot%4;PortEnemy e=null;
                    for(int draw=0; draw<40 && e==null; draw++){st.enemies.Clear();spawn.Invoke(game,new object[]{nativeRoles[role]});PortEnemy candidate=st.enemies[0];if(candidate.variant==PortBiomes.VariantIds[role])e=candidate;}
                    if(e==null)throw new Exception("PORT_BIOME_SMOKE_FAILED: stress native variant lottery.");
                    // Column 0 sits at x=35 and column 19 at width minus 35, and rows run the same
                    // way vertically, leaving a 35-unit margin on every side.
                    e.x=35f+column*(game.OriginalCanvasWidth-70f)/19f;e.y=35f+row*(game.OriginalCanvasHeight-70f)/14f;
                    // The very large health keeps every enemy alive, so the end population can be
                    // required to stay at 300.
                    e.health=e.maxHealth=1000000f;stressClones.Add(e);evidence.stressVariantCounts[role]++;
                }
                // Each draw cleared the list, so the kept enemies are added back all at once here.
                st.enemies.Clear();st.enemies.AddRange(stressClones);evidence.stressPopulation=st.enemies.Count;
                // Pushing the boss timer far out keeps a boss from joining, and re-enabling the
                // game makes the timing include real updates.
                st.invincibleTimer=100f;stressOriginalBossTimer=st.bossSpawnTimer;stressStarted=true;st.bossSpawnTimer=9999f;game.enabled=true;
                for(int warmup=0;warmup<evidence.stressWarmupFrames;warmup++)yield return end;
                var samples=new float[evidence.stressSampleFrames];
                for(int frame=0;frame<samples.Length;frame++)
                {
                    yield return end;
                    float ms=Time.unscaledDeltaTime*1000f;
                    // Valid samples are packed at the front, so stressValidSamples is both the
                    // count and the next index; zero, NaN or infinite deltas are dropped.
                    if(ms>0f && !float.IsNaN(ms) && !float.IsInfinity(ms))samples[evidence.stressValidSamples++]=ms;
                }
                game.enabled=false;
                evidence.stressEndPopulation=st.enemies.Count;
                if(evidence.stressValidSamples>0)
                {
                    int n=evidence.stressValidSamples;
                    Array.Sort(samples,0,n);
                    // With n=4 the median averages samples[1] and samples[2]; with n=5 it takes
                    // samples[2].
                    evidence.stressMedianMs=n%2==0?(samples[n/2-1]+samples[n/2])*.5f:samples[n/2];
                    // This is a nearest-rank 95th percentile: n=100 gives index 94, and n=10 gives
                    // ceil(9.5)-1=9, the maximum.
                    evidence.stressP95Ms=samples[Mathf.Clamp(Mathf.CeilToInt(n*.95f)-1,0,n-1)];
                    evidence.stressMaxMs=samples[n-1];
                    evidence.stressCompleted=true;
                }
                BiomeCapture(Path.Combine(smokeRoot,"biome-stress-300.png"));
                // Losing any enemy during the live run, or getting no valid samples, fails the
                // test after the screenshot is taken.
                if(!evidence.stressCompleted || evidence.stressEndPopulation!=300)throw new Exception("PORT_BIOME_SMOKE_FAILED: live stress population/sample loss.");
                Debug.Log("PORT_BIOME_STRESS "+JsonUtility.ToJson(evidence));
                Debug.Log("PORT_BIOME_SMOKE_OK: four native biome launches, selection save/reload and combat lock, sixteen real atlas pose renders, three native windup/rush paths, 300 native variants with live core/view timing.");
            }
            finally
            {
                game.enabled=wasEnabled;
                // The boss timer is restored only if the stress phase overwrote it.
                if(stressStarted)game.State.bossSpawnTimer=stressOriginalBossTimer;
                if (game.State.inCombat) game.ExitCombat();
                game.State.invincibleTimer = 0f;
                // The jungle reset result is recorded because SetBiome can refuse.
                evidence.restoredJungle=game.SetBiome("jungle"); game.SetExpedition("standard"); game.Save();
                // The evidence is written even after a thrown check, so partial results stay on
                // disk.
                File.WriteAllText(Path.Combine(smokeRoot,"biome-probe.json"), JsonUtility.ToJson(evidence,true));
            }
        }

        RawImage FindBiomeSprite(string variant,out int column)
        {
            column=-1;
            if(combatView==null)return null;
            // Ankylosaur, pachy and raptor map to atlas rows 0 to 2, and any other variant to row
            // 3.
            int row=variant=="ankylosaur"?0:variant=="pachy"?1:variant=="raptor"?2:3;
            Texture2D atlas=Resources.Load<Texture2D>("Redesign/dino-variety");
            foreach(RawImage image in combatView.GetComponentsInChildren<RawImage>(false))
            {
                // Only active images showing this atlas count; the first one whose row matches is
                // returned.
                if(!image.isActiveAndEnabled||image.texture!=atlas)continue;
                // UV origin is bottom-left, so atlas row 0 (the top) has uvRect.y 0.75 and row 3
                // has 0.
                if(Mathf.Abs(image.uvRect.y-(3-row)*.25f)>.001f)continue;
                // Taking the minimum of x and xMax handles mirrored sprites with negative width: x
                // 0.75 with width -0.25 gives xMax 0.5 and column 2, the same as unmirrored x 0.5.
                column=Mathf.RoundToInt(Mathf.Min(image.uvRect.x,image.uvRect.xMax)*4f);
                return image;
            }
            return null;
        }
        void RecordBiomePose(BiomeProbeEvidence evidence,string directory,string variant,string role,string pose,int expected)
        {
            // A missing sprite leaves column at -1, which never matches an expected column.
            int column;RawImage image=FindBiomeSprite(variant,out column);
            var item=new BiomePoseEvidence{variant=variant,role=role,pose=pose,expectedColumn=expected,actualColumn=column,
                rendered=image!=null&&column==expected,screenshot="variant-"+variant+"-"+pose+".png"};
            if(image!=null)item.uv=image.uvRect;
            evidence.poses.Add(item);
            // The screenshot is saved before the mismatch throw, so failures keep their image.
            BiomeCapture(Path.Combine(directory,item.screenshot));
            if(!item.rendered)throw new Exception("PORT_BIOME_SMOKE_FAILED: actual pose mismatch "+variant+" "+pose+" col="+column);
        }
        static void BiomeCapture(string path)
        {
            Texture2D capture=ScreenCapture.CaptureScreenshotAsTexture();
            if(capture==null)throw new Exception("PORT_BIOME_SMOKE_FAILED: no screenshot texture.");
            // Destroying the capture in finally frees the texture even when encoding or writing
            // throws.
            try{File.WriteAllBytes(path,capture.EncodeToPNG());}finally{Destroy(capture);}
        }
        void ShowBiomes()
        {
            if (!RequireFeature81(PortJourneyFeature.AmberSavanna)) return;
            RectTransform modal=Modal("REVIERE · Neue Spuren, neue Gefahren","biomes",1120,740,true);
            // There are two card columns, and 86 units of the width go to side margins and the
            // 15-unit gap.
            float w=modal.rect.width,bw=(w-86f)/2f;
            PortWidgets.Text(modal,"Biome overview","Wähle ein Revier und kombiniere es mit deinem Jagdstil.",25,69,w-50,29,17,PortWidgets.TealLight,TextAnchor.MiddleCenter,false);
            // The scroll height is card rows times 257; six profiles give 3 rows, 771 units.
            RectTransform list=PortWidgets.ScrollVisible(modal,"Biome cards",25,116,w-50,modal.rect.height-215,Mathf.CeilToInt(PortBiomes.Profiles.Count/2f)*257);
            for(int i=0;i<PortBiomes.Profiles.Count;i++)
            {
                PortBiomeProfile biome=PortBiomes.Profiles[i];string id=biome.id;bool selected=game.SelectedBiome.id==id;
                // Even indices go left and odd indices right, and each pair shares a row.
                PortShape card=PortWidgets.Shape(list,"Biome card "+id,(i%2)*(bw+15),(i/2)*257,bw,241,PortWidgets.PanelTop,PortWidgets.PanelBottom,14,selected?PortWidgets.Amber:PortWidgets.TealDark,selected?2.5f:1);
                PortWidgets.Picture(card.transform,"Biome preview",Resources.Load<Texture2D>(biome.backgroundResource),13,13,160,90);
                if(id=="amberSavanna")
                {
                    AddSavannaFieldSeal(card.transform,13,79);
                }
                PortWidgets.Text(card.transform,"Biome identity",biome.name,188,15,bw-203,42,23,PortWidgets.Amber,TextAnchor.MiddleLeft,true);
                PortWidgets.Text(card.transform,"Biome mood",id=="jungle"?"FARN · RUINEN · WARME SCHATTEN":id=="amberSavanna"?"STAUB · BERNSTEIN · WEITES LAND":id=="frostHollows"?"EIS · STILLE · KALTER ATEM":id=="emberCoast"?"BASALT · GLUT · GEZEITEN":id=="starMarsh"?"WURZELN · LICHT · STILLWASSER":"KNOCHEN · STEIN · TIEFES LICHT",188,61,bw-203,36,12,PortWidgets.TealLight,TextAnchor.MiddleLeft,true);
                PortWidgets.Text(card.transform,"Biome encounters",biome.description,17,116,bw-34,49,15,null,TextAnchor.UpperLeft,false);
                PortWidgets.Text(card.transform,"Biome behavior note",id=="jungle"?"Das vertraute Revier mit den klassischen Kreaturen.":"Achte auf Vorwarnungen, Flanken und den Panzer der Dinos.",17,169,bw-34,29,13,PortWidgets.Muted,TextAnchor.MiddleLeft,false);
                // Each delegate captures its own id; a successful choice rebuilds this modal and
                // the HUD so the selected state refreshes.
                Button button=PortWidgets.Button(card.transform,"Choose biome "+id,selected&&!game.RouteSelected198?"REVIER AUSGEWÄHLT":"Dieses Revier erkunden",17,203,bw-34,29,delegate{if(game.SetBiome(id)){ShowBiomes();RefreshExpeditionHud();}},selected?PortWidgets.AmberDark:PortWidgets.Teal);
                // Choosing is blocked during manual or auto combat and for biomes the player
                // cannot access yet.
                button.interactable=!game.State.inCombat&&!game.State.autoCombat.active&&game.CanAccessBiome(id);
                // A locked card shows the required stage of the journey feature paired with its
                // id; ids not listed fall back to the AmberSavanna feature.
                if(!game.CanAccessBiome(id))button.GetComponentInChildren<Text>().text="GESPERRT · ETAPPE "+game.Access(id=="emberCoast"?PortJourneyFeature.FossilCavern:id=="starMarsh"?PortJourneyFeature.EmberCoast:id=="frostHollows"?PortJourneyFeature.StarMarsh:id=="fossilCavern"?PortJourneyFeature.FrostHollows:PortJourneyFeature.AmberSavanna).RequiredStage;
            }
            // Ground-loot mode replaces the safety note with a stage-route button and the next
            // destination.
            if(game.UsesGroundLoot)
            {
                PortWidgets.Button(modal,"Follow stage route198","Follow the stage route",25,modal.rect.height-55,258,36,delegate{if(game.SelectRoute198()){ShowBiomes();RefreshExpeditionHud();}},game.RouteSelected198?PortWidgets.AmberDark:PortWidgets.Teal).interactable=game.CanSelectRoute198;
                PortWidgets.Text(modal,"Next destination198",PortLocalization142.Translate("Next hunting ground: ")+PortLocalization142.Translate(game.SelectedBiome.name),25,modal.rect.height-101,w-50,31,16,PortWidgets.TealLight,TextAnchor.MiddleCenter,true);
            }
            else PortWidgets.Text(modal,"Biome selection safety","Deine Wahl gilt für die nächste Jagd. Im laufenden Kampf bleibt das Revier fest.\nNeue Arten werden durch echte Begegnungen im Bestiarium entdeckt.",25,modal.rect.height-96,w-50,35,13,PortWidgets.Muted,TextAnchor.MiddleCenter,false);
        }
    }
}
