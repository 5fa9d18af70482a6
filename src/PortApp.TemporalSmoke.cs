/*
 * Drives on-device QA probes: simulated drags and size checks on the rest view, command-line-gated
 * setup of isolated output folders, a temporal visual smoke test, and helpers for a Stage 10 boss
 * hunt. Probes run as Unity coroutines and wait for real time or end of frame so captures show the
 * state just set. They fail by throwing with a scenario prefix. The temporal smoke swaps the app's
 * shared game, journal, excavation and trail fields for an isolated fixture, restores them in a
 * finally block and writes its proof JSON either way. The boss-hunt helpers share one proof object
 * that collects spawn records, tick counts and traces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Simulates a left-button drag of the roof handle through the EventSystem. It moves the
        /// pointer to rest-view local (250, -355 + 180 * lift), so lift 0 ends at y -355 and lift 1
        /// at y -175. End-drag is sent only when finish is true, which leaves the drag open for a
        /// later call.
        /// </summary>
        private void RestRoofDrag(float lift, bool finish)
        {
            // Layout must be current before handle and rest-view points are turned into screen
            // coordinates.
            Canvas.ForceUpdateCanvases();
            RectTransform handle = savannaRestView.RoofHandle;
            RectTransform rect = (RectTransform)savannaRestView.transform;
            PointerEventData e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, handle.TransformPoint(handle.rect.center)) };
            // The topmost raycast hit must resolve to the handle as its begin-drag receiver, so an
            // overlay covering the handle fails here rather than being bypassed by the direct
            // Execute calls.
            var hits = new List<RaycastResult>(); EventSystem.current.RaycastAll(e, hits); RestRequire(hits.Count > 0 && ExecuteEvents.GetEventHandler<IBeginDragHandler>(hits[0].gameObject) == handle.gameObject, "native draggable handle raycast");
            ExecuteEvents.Execute(handle.gameObject, e, ExecuteEvents.beginDragHandler); e.position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(new Vector3(250, -355 + 180 * lift)));
            ExecuteEvents.Execute(handle.gameObject, e, ExecuteEvents.dragHandler); if (finish) ExecuteEvents.Execute(handle.gameObject, e, ExecuteEvents.endDragHandler);
        }
        private void RestMeasure(SavannaRestProof proof)
        {
            // Only these three named status texts count; if none is present, Min below throws
            // because the sequence is empty.
            var text = overlay.GetComponentsInChildren<Text>().Where(t => t.name == "Savanna rest status" || t.name == "Savanna shelter state" || t.name == "Savanna ring state");
            // Sizes are converted to screen pixels with the canvas scale factor, e.g. font 14 at
            // scale 0.9 gives 12.6 px, which passes the 12 px floor.
            proof.minimumCriticalFontPixels = text.Min(t => t.fontSize * canvas.scaleFactor); proof.minimumButtonHeightPixels = Mathf.Min(savannaShelterButton.GetComponent<RectTransform>().rect.height, savannaRingButton.GetComponent<RectTransform>().rect.height) * canvas.scaleFactor;
            RestRequire(proof.minimumCriticalFontPixels >= 12f && proof.minimumButtonHeightPixels >= 44f, "critical text/buttons at current native resolution");
        }
        /// <summary>
        /// A negative stone index observes the roof settle; any other value observes that stone's
        /// rendered position.
        /// </summary>
        private System.Collections.IEnumerator RestObserveMotion(SavannaRestProof proof, int stone)
        {
            double started = Time.realtimeSinceStartupAsDouble; Vector2 first = Vector2.zero; int moved = 0, n = 0;
            // Samples once per rendered frame for at most one real second and stops early once
            // motion ends. The first position is the baseline, and each later sample more than 0.1
            // units away from it (squared 0.01) counts as moved. Roof samples always record
            // position zero.
            do { bool active = stone < 0 ? savannaRestView.RoofSettling : savannaRestView.ActiveStoneMotions > 0; Vector2 p = stone < 0 ? Vector2.zero : savannaRestView.StoneRenderPositionAt(stone); if (n++ == 0) first = p; else if ((p - first).sqrMagnitude > .01f) moved++; proof.motion.Add(new RestMotionSample { objectId = stone < 0 ? "roof-settle" : "stone-" + stone, frame = Time.frameCount, time = Time.realtimeSinceStartupAsDouble, x = p.x, y = p.y, active = active }); if (!active) break; yield return new WaitForEndOfFrame(); } while (Time.realtimeSinceStartupAsDouble - started < 1);
            // A stone passes only with at least three moved samples and no stone motions still
            // active. The roof instead relies on roofSettleObserved being set elsewhere and on
            // settling having stopped.
            if (stone >= 0) { proof.stoneMotionObserved = moved >= 3 && savannaRestView.ActiveStoneMotions == 0; RestRequire(proof.stoneMotionObserved, "native rendered stone motion over several frames and cleanup"); }
            else { RestRequire(proof.roofSettleObserved && !savannaRestView.RoofSettling, "native saved roof settle and cleanup"); }
        }
        /// <summary>
        /// Waits 0.3 real seconds and then the frame end so the shot shows settled UI. A new
        /// capture batch starts when none exists or the last batch's Requested count has reached
        /// 12.
        /// </summary>
        private System.Collections.IEnumerator RestCapture(string directory, string filename, SavannaRestProof proof, List<PortQaFrameCapture> batches)
        { yield return new WaitForSecondsRealtime(.3f); yield return new WaitForEndOfFrame(); if (batches.Count == 0 || batches[batches.Count - 1].Requested == 12) batches.Add(new PortQaFrameCapture(directory, 12, 30)); RestRequire(batches[batches.Count - 1].Capture(Path.Combine(directory, filename)), "capture " + filename); proof.captures.Add(filename); }
        private static void RestRequire(bool condition, string message) { if (!condition) throw new InvalidOperationException("PORT_SAVANNA_REST_FAILED: " + message); }

        /// <summary>
        /// Does nothing unless the shutdown-only flag is on the command line. The flag itself
        /// counts as the single allowed "-port…Only" argument, so any second scope flag is
        /// rejected.
        /// </summary>
        private void InitializeShutdownIsolation125()
        {
            string[] args=Environment.GetCommandLineArgs();
            if(!args.Contains("-portShutdown125Only"))return;
            int i=Array.IndexOf(args,"-portSmoke");
            // The argument after -portSmoke is taken as the output directory, so it must exist.
            if(UnityEngine.Application.isEditor||i<0||i+1>=args.Length||args.Count(x=>x.StartsWith("-port",StringComparison.Ordinal)&&x.EndsWith("Only",StringComparison.Ordinal))!=1)
                throw new InvalidOperationException("Shutdown125 needs exactly one native isolated scope.");
            // The trailing separator stops a sibling such as a "Logs2" folder from passing the
            // prefix check.
            string dir=Path.GetFullPath(args[i+1]); string logs=Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            // An existing folder with any entry is refused, so earlier output is never mixed with
            // this run.
            if(!dir.StartsWith(logs,StringComparison.OrdinalIgnoreCase)||(Directory.Exists(dir)&&Directory.EnumerateFileSystemEntries(dir).Any()))
                throw new InvalidOperationException("Shutdown125 requires a new empty workspace Logs directory.");
            // The random GUID makes the profile file name unique, and the game's saves are
            // redirected into it, away from the normal save path.
            Directory.CreateDirectory(dir); shutdownOutput125=dir; shutdownProfile125=Path.Combine(dir,"shutdown125-"+Guid.NewGuid().ToString("N")+".profile.json");
            game.SavePathOverride=shutdownProfile125;
        }
        private IEnumerator RunShutdown125Probe()
        {
            // Yielding the nested enumerator makes Unity run the whole scenario before this
            // coroutine finishes.
            yield return RunShutdown125Scenarios();
        }


        /// <summary>
        /// Same gating as the shutdown setup, plus a rule that no "-port" argument may contain
        /// "Source" in any letter case.
        /// </summary>
        private void InitializeStartJourney170Isolation()
        {
            string[] args=Environment.GetCommandLineArgs();
            if(!args.Contains("-portStartJourney170Only"))return;
            int i=Array.IndexOf(args,"-portSmoke");
            Start170Require(!UnityEngine.Application.isEditor&&i>=0&&i+1<args.Length&&args.Count(x=>x.StartsWith("-port",StringComparison.Ordinal)&&x.EndsWith("Only",StringComparison.Ordinal))==1,"one explicit native scope/output");
            string dir=Path.GetFullPath(args[i+1]); string logs=Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            Start170Require(dir.StartsWith(logs,StringComparison.OrdinalIgnoreCase)&&(!Directory.Exists(dir)||!Directory.EnumerateFileSystemEntries(dir).Any()),"new empty workspace Logs output");
            Start170Require(!args.Any(v=>v.StartsWith("-port",StringComparison.Ordinal)&&v.IndexOf("Source",StringComparison.OrdinalIgnoreCase)>=0),"no source argument accepted");
            Directory.CreateDirectory(dir); startOutput170=dir; startStartup170=Path.Combine(dir,"start170-startup-"+Guid.NewGuid().ToString("N")+".profile.json");
            game.SavePathOverride=startStartup170;
        }
        private IEnumerator RunStartJourney170Probe(string directory)
        {
            yield return RunStartJourney170Scenario(directory);
        }
        private static void Start170Require(bool value,string reason){if(!value)throw new InvalidOperationException("PORT_START_JOURNEY170_FAILED: "+reason);}

        private IEnumerator RunTechnique205Probe()
        {
            yield return RunTechnique205Matrix();
        }

        /// <summary>
        /// Must start from the hub. The live game and desktop input are disabled while an isolated
        /// fixture game drives the UI, and the finally block restores every swapped field even when
        /// a check throws.
        /// </summary>
        private IEnumerator RunTemporalSmoke(string directory)
        {
            if (game.State.inCombat) throw new InvalidOperationException("PORT_TEMPORAL_FAILED: run from hub.");
            var proof = new TemporalProof();
            var original = game; var oldJournal = fieldJournal; var oldExcavation = excavation; var oldTrail = fieldTrail;
            bool originalEnabled = game.enabled; bool inputEnabled = desktopInput != null && desktopInput.enabled; string oldScreen = currentScreen; GameObject holder = null; PortFieldJournal fixtureJournal = null; PortFieldTrail fixtureTrail = null;
            WaitForEndOfFrame end = new WaitForEndOfFrame(); const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // With the live game disabled and input off, the only state that changes during
                // the probe is the fixture's.
                game.enabled = false; if (desktopInput != null) desktopInput.enabled = false;
                holder = new GameObject("Isolated temporal visual QA"); var fixture = holder.AddComponent<PortGame>(); fixture.enabled = false;
                // The fixture saves into the output folder under a unique name.
                fixture.SavePathOverride = Path.Combine(directory, "temporal-fixture-" + Guid.NewGuid().ToString("N") + ".json"); fixture.StartAdventure();
                if (!fixture.SelectClass("mage")) throw new Exception("PORT_TEMPORAL_FAILED: native Mage selection.");
                // Pointing the shared fields at the fixture makes ShowScreen, the skill tree and
                // the combat view all read fixture state.
                game = fixture; fixtureJournal = new PortFieldJournal(fixture); fieldJournal = fixtureJournal; fieldJournal.Load();
                excavation = new PortExcavation(fixture); excavation.Load(); fixtureTrail = new PortFieldTrail(fixture, excavation); fieldTrail = fixtureTrail; fieldTrail.Load();
                ShowScreen("skillTree"); ShowClassTree(); yield return new WaitForSecondsRealtime(.3f); yield return end;
                // The purchase goes through the node button, so it counts only if the level rose
                // by exactly one.
                int before = fixture.Level("lightningMagic"); SmokeButton("Node lightningMagic"); proof.nativePurchase = fixture.Level("lightningMagic") == before + 1;
                if (!proof.nativePurchase) throw new Exception("PORT_TEMPORAL_FAILED: native routed-node purchase.");
                // The first route is driven by the real purchase; the second is a replay that only
                // plays the animation and buys nothing.
                var route = TemporalBranch("lightningMagic"); yield return CaptureRouteSequence(directory, route, "native-buy-lightning", false, proof);
                route = TemporalBranch("iceMagic"); yield return CaptureRouteSequence(directory, route, "cosmetic-replay-ice", true, proof);
                CloseModal();

                // Spawning and movement are private methods, reached by reflection.
                var spawn = typeof(PortGame).GetMethod("SpawnEnemy", flags); var move = typeof(PortGame).GetMethod("MoveEnemies", flags);
                string[] roleIds = { "zombie", "soldier", "tank", "chaser" };
                foreach (var biome in PortBiomes.Profiles)
                {
                    fixture.SetExpedition("standard"); if (!fixture.SetBiome(biome.id)) throw new Exception("PORT_TEMPORAL_FAILED: biome selection.");
                    // Any offered start buff is resolved by taking the first choice so combat can
                    // proceed.
                    SetCanvasSize(CombatCanvasSize); fixture.StartCombat(); if (fixture.State.pendingCombatChoice) fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); ShowScreen("combat"); combatView.SetupSkillObserver(fixture);
                    // All combat collections are emptied so the screenshot shows only the 20
                    // placed enemies.
                    var state = fixture.State; state.enemies.Clear(); state.projectiles.Clear(); state.explosions.Clear(); state.damageNumbers.Clear(); state.allies.Clear(); state.orbitals.Clear(); state.towers.Clear(); state.charmedZombies.Clear();
                    // A long invincibility and boss timer keep the player alive and bosses out of
                    // the shot, and the player is pinned at 50% width and 56% height.
                    state.invincibleTimer = 100f; state.bossSpawnTimer = 9999f; state.player.x = fixture.OriginalCanvasWidth * .5f; state.player.y = fixture.OriginalCanvasHeight * .56f; state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                    var report = new PopulationView { biome = biome.id, screenshot = "temporal-population-" + biome.id + ".png" };
                    for (int i = 0; i < 20; i++)
                    {
                        // Roles cycle zombie, soldier, tank, chaser. Each spawn must add exactly
                        // one enemy, so a spawn refused by a cap fails here.
                        int role = i % 4; spawn.Invoke(fixture, new object[] { roleIds[role] }); if (state.enemies.Count != i + 1) throw new Exception("PORT_TEMPORAL_FAILED: native population cap.");
                        // Enemies go on a 5 x 4 grid: columns at 18, 34, 50, 66 and 82% width;
                        // rows at 20, 39, 58 and 77% height.
                        var enemy = state.enemies[i]; enemy.x = fixture.OriginalCanvasWidth * (.18f + (i % 5) * .16f); enemy.y = fixture.OriginalCanvasHeight * (.20f + (i / 5) * .19f);
                        // Counts how many enemies carry each known variant id, matched by index
                        // into the variant list.
                        report.roles[role]++; for (int v = 0; v < PortBiomes.VariantIds.Count; v++) if (enemy.variant == PortBiomes.VariantIds[v]) report.variants[v]++;
                    }
                    // 36 movement steps of 0.016 s, about 0.58 simulated seconds, each followed by
                    // a rendered frame.
                    for (int frame = 0; frame < 36; frame++) { move.Invoke(fixture, new object[] { .016f }); yield return end; }
                    // The pteranodon's screen rectangle is recorded only if such a sprite was
                    // found.
                    report.population = state.enemies.Count; var ptero = FindBiomeSprite("pteranodon", out _); if (ptero != null) { report.pteranodonRendered = true; report.firstPteranodonScreenRect = ScreenBounds(ptero.rectTransform); }
                    BiomeCapture(Path.Combine(directory, report.screenshot)); proof.populations.Add(report); fixture.ExitCombat(); ShowScreen("skillTree"); yield return end;
                }
                // One population report per biome is expected, and two routes that each passed
                // every check with three screenshots.
                if (proof.routes.Count != 2 || proof.populations.Count != PortBiomes.Profiles.Count || proof.routes.Any(r => !r.positionsMatch || !r.monotonic || !r.reachedEnd || r.screenshots.Count != 3)) throw new Exception("PORT_TEMPORAL_FAILED: incomplete temporal evidence.");
                // Logged only after every check above has passed.
                Debug.Log("PORT_TEMPORAL_OK: native Mage route purchase, cosmetic second route, measured full-length glint sweeps and one native 20-actor readability fixture per biome.");
            }
            finally
            {
                // Disposes only the journal and trail the fixture created, then puts back the
                // original references.
                CloseModal(); fixtureJournal?.Dispose(); fixtureTrail?.Dispose(); game = original; fieldJournal = oldJournal; excavation = oldExcavation; fieldTrail = oldTrail;
                if (holder != null) Destroy(holder); game.enabled = originalEnabled; if (desktopInput != null) desktopInput.enabled = inputEnabled; ShowScreen(oldScreen);
                // Casting to object compares references and bypasses Unity's overloaded equality
                // for its objects.
                proof.restored = (object)game == original && (object)fieldJournal == oldJournal && (object)excavation == oldExcavation && (object)fieldTrail == oldTrail;
                // The proof is written even after a failure, so partial evidence stays on disk.
                File.WriteAllText(Path.Combine(directory, "temporal-visual-probe.json"), JsonUtility.ToJson(proof, true));
            }
        }
        private PortTreeBranch TemporalBranch(string id)
        {
            // Searches only active branches and returns the first one running from mageGate to the
            // given node.
            var branch = overlay.GetComponentsInChildren<PortTreeBranch>(false).FirstOrDefault(b => b.fromId == "mageGate" && b.toId == id);
            if (branch == null) throw new Exception("PORT_TEMPORAL_FAILED: missing routed branch " + id); return branch;
        }
        private IEnumerator CaptureRouteSequence(string directory, PortTreeBranch branch, string label, bool replay, TemporalProof proof)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic; Type type = typeof(PortTreeBranch);
            // The route polyline is private and is read by reflection; at least three points are
            // required.
            var points = (Vector2[])type.GetField("routePoints", flags).GetValue(branch); if (points == null || points.Length < 3) throw new Exception("PORT_TEMPORAL_FAILED: missing polyline points.");
            var report = new RouteSequence { target = branch.toId, source = replay ? "Explicit cosmetic PlayPurchase replay" : "Native UI purchase with original StartAdventure grants", points = (Vector2[])points.Clone() };
            // Total length is the sum of the segment lengths, e.g. (0,0), (10,0), (10,10) gives
            // 20.
            for (int i = 1; i < points.Length; i++) report.totalLength += Vector2.Distance(points[i - 1], points[i]); proof.routes.Add(report);
            if (replay) branch.PlayPurchase();
            float[] captureAt = { .05f, .26f, .47f }; int shot = 0; float previous = -1f;
            for (int frame = 0; frame < 180; frame++)
            {
                // Progress is purchase time over 0.52 s, clamped to 0..1, and is mapped to
                // distance along the polyline.
                yield return new WaitForEndOfFrame(); float time = (float)type.GetField("purchaseTime", flags).GetValue(branch); float progress = Mathf.Clamp01(time / .52f); float distance = report.totalLength * progress;
                // Walks the segments, subtracting full lengths. With the 20-long example at
                // progress 0.5, d is 10, which is not greater than the first segment's 10, so the
                // expected point is (10,0). The last segment absorbs any remainder.
                float d = distance; var expected = points[points.Length - 1]; for (int i = 1; i < points.Length; i++)
                {
                    float seg = Vector2.Distance(points[i - 1], points[i]); if (d > seg && i < points.Length - 1) d -= seg; else { expected = Vector2.Lerp(points[i - 1], points[i], seg > 0 ? d / seg : 0); break; }
                }
                // The glint's anchored y is negated to compare it with route points, which have y
                // growing downward.
                var p = branch.glint.rectTransform.anchoredPosition; var actual = new Vector2(p.x, -p.y); float err = Vector2.Distance(actual, expected);
                // Every frame must lie within 0.8 px of the expected point, and progress must
                // never go down.
                report.positionsMatch &= err < .8f; report.monotonic &= progress >= previous; previous = progress;
                report.samples.Add(new RouteMoment { seconds = time, progress = progress, distance = distance, actual = actual, expected = expected, errorPixels = err, visible = branch.glint.gameObject.activeInHierarchy });
                // At most one screenshot per frame, taken once time passes 0.05, 0.26 and 0.47 s
                // in turn.
                if (shot < 3 && time >= captureAt[shot]) { string filename = "temporal-route-" + label + "-" + (++shot) + ".png"; BiomeCapture(Path.Combine(directory, filename)); report.screenshots.Add(filename); }
                // The loop ends once progress reaches 1. The route reached its end only if the
                // glint is then within 0.8 px of the last point, and 180 frames is the upper
                // bound.
                if (progress >= 1) { report.reachedEnd = Vector2.Distance(actual, points[points.Length - 1]) < .8f; break; }
            }
        }
        private IEnumerator RunTheriz94Probe(string directory)
        {
            yield return RunTheriz94Scenario(directory);
        }
        private void Theriz94BeginHunt(PortGame fixture)
        {
            // Short-circuit evaluation means combat is not started if stage selection fails.
            Theriz94Require(fixture.SelectStage(10)&&fixture.StartCombat(),"native Stage10 hunt start");
            if(fixture.State.pendingCombatChoice)Theriz94Require(fixture.ChooseCombatBuff(fixture.BuffChoiceIds[0]),"native offered combat buff");
            Theriz94Require(fixture.State.inCombat,"actual combat entered");
        }
        /// <summary>
        /// Spawns through the reflected method and requires exactly one boss in play. Single throws
        /// on none or several.
        /// </summary>
        private PortEnemy Theriz94Spawn(PortGame fixture,MethodInfo spawn,Theriz94Proof p,int hunt)
        {
            var s=fixture.State; Wave29Guard(s); s.allies.Clear();
            spawn.Invoke(fixture,null);
            var e=s.enemies.Single(x=>x.isBoss);
            // Slot and identity are looked up with imageIndex + 1.
            var b=new Theriz94Boss{hunt=hunt,id=e.id,name=e.name,stage=s.currentStageLevel,imageIndex=e.imageIndex,slot=PortDinoFrames.BossSlot(e.imageIndex+1),identity=PortRosterAnimationFrames.BossKey(e.imageIndex+1),biome=fixture.ActiveBiome.id,spawnFrame=Time.frameCount,
                nativeHealth=e.health,nativeMaximumHealth=e.maxHealth,nativeSpeed=e.speed,nativeRadius=e.radius,nativeAuraRadius=e.auraRadius};
            // Expected Stage 10 values: image index 9, slot 9, jungle biome, 14000 health and
            // maximum, speed 1.5, radius 60, aura 320.
            b.nativeStats=b.stage==10&&b.imageIndex==9&&b.slot==9&&b.name==PortCatalog.BossNames[9]&&b.identity==Theriz94Key&&b.biome=="jungle"&&Mathf.Approximately(b.nativeHealth,14000)&&Mathf.Approximately(b.nativeMaximumHealth,14000)&&Mathf.Approximately(b.nativeSpeed,1.5f)&&Mathf.Approximately(b.nativeRadius,60)&&Mathf.Approximately(b.nativeAuraRadius,320);
            // The record is stored before the check, so a failed spawn still appears in the proof.
            p.bosses.Add(b);
            Theriz94Require(b.nativeStats,"native Stage10 spawn/stats before position/damage fixtures");
            return e;
        }
        private static Theriz94Trace Theriz94NewTrace(Theriz94Proof p,string action,int row,bool core)
        {
            // The clock label records whether the trace is timed by core combat ticks or by
            // cosmetic unscaled time.
            var t=new Theriz94Trace{action=action,row=row,clock=core?"native CombatTick + production pose clock":"production post-combat Time.unscaledTime cosmetic lifetime"};
            p.traces.Add(t);
            return t;
        }
        private static void Theriz94Tick(PortGame fixture,PortLegacyJourney legacy,PortFieldJournal journal,PortFieldTrail trail,MethodInfo tick,Theriz94Trace trace,Theriz94Proof p)
        {
            // Allows one tick per rendered frame, only while in combat, and only with the fixture
            // component disabled.
            Theriz94Require(fixture.State.inCombat&&!fixture.enabled&&p.lastCoreFrame!=Time.frameCount,"one active-combat Core tick per rendered frame");
            p.lastCoreFrame=Time.frameCount; p.coreTicks++; p.coreTickFrames.Add(Time.frameCount);
            // Delta is capped at 0.1 s, so a 0.25 s frame hitch advances combat by only 0.1 s.
            float d=Mathf.Min(Time.deltaTime,.1f);
            Theriz94Require(d>0&&!float.IsNaN(d)&&!float.IsInfinity(d),"actual bounded Core delta");
            // Services tick before combat: the legacy journey uses unscaled delta, the trail the
            // capped delta, and the journal none.
            legacy.Tick(Time.unscaledDeltaTime); journal.Tick(); trail.Tick(d); p.serviceTicks++;
            // The starting combat timer is taken on the trace's first tick, before the combat tick
            // runs.
            if(trace!=null&&trace.coreTicks==0)trace.combatTimerStart=fixture.State.combatTimer;
            tick.Invoke(fixture,new object[]{d});
            if(trace!=null){trace.coreTicks++;trace.coreDtSum+=d;trace.coreMinDt=Mathf.Min(trace.coreMinDt,d);trace.coreMaxDt=Mathf.Max(trace.coreMaxDt,d);trace.combatTimerEnd=fixture.State.combatTimer;}
        }
        private void Theriz94ObserveWorld(Theriz94Trace trace,PortEnemy boss,PortQaFrameCapture captures,string output,Theriz94Proof p)
        {
            Wave29BoundPicture pic;bool ambiguous;
            // If no picture binds to the boss's position and radius, or the binding is ambiguous,
            // the trace is marked and nothing is measured.
            if(!Wave29BindRole(Theriz94Key,new Vector2(boss.x,boss.y),boss.radius,out pic,out ambiguous)||ambiguous){trace.ambiguous=true;return;}
            if(p.caption97Enabled&&boss.health>0&&game.State.inCombat)
                ThornCaption97Measure(trace,boss,pic,p);
            // Row 1 frames must follow the unscaled clock at 10 frames per second over four
            // columns, e.g. time 12.37 s expects column 123 % 4 = 3.
            if(trace.row==1&&pic.row==1&&pic.column!=Mathf.FloorToInt(Time.unscaledTime*10)%4)trace.clockMatches=false;
            // A negative UV width marks a horizontally mirrored picture.
            Theriz94Observe(trace,pic.row,pic.column,pic.footError,pic.image.uvRect.width<0,captures,output,p);
        }
    }
}
