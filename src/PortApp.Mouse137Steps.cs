/*
 * Drives the running game as a scripted render check and records proof of what it saw.
 * Mouse137RenderSteps captures frames together with HUD and inspector text geometry. It buys tree
 * nodes through the Inspector UI or through BuyNode, and checks every level, counter and coin
 * delta against the profile on disk. A shared proof object `p` gathers the flags, transactions and
 * frames; its flags are AND-ed, so one failure stays recorded. The smaller classes check click
 * context, saved-file hashes, enemy distance and pending moves, park input, hash-check guard files
 * and verify the profile path each service is bound to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        partial class Mouse137RenderSteps
        {
            /// <summary>
            /// Records one captured frame. A snapshot of progress, screen and modal state is built,
            /// each named HUD or inspector text is measured, and the PNG capture is requested only
            /// after the geometry check passes.
            /// </summary>
            internal System.Collections.IEnumerator Text161Persist(string file)
            {
                UnityEngine.Canvas.ForceUpdateCanvases();
                // Together with ForceUpdateCanvases, this lets the frame finish, so text sizes and
                // bounds are measured after layout and match what the capture will show.
                yield return new WaitForEndOfFrame();
                egg();
                PortState progress = fixture.State;
                Mouse137Frame frame = new Mouse137Frame
                {
                    file = file,
                    frame = Time.frameCount,
                    hunt = activeHunt?.index ?? 0,
                    screen = app.currentScreen,
                    modal = app.modalId,
                    stage = progress.currentStageLevel,
                    clicks = progress.movementClicks,
                    capacity = progress.maxMovementClicks,
                    kills = progress.combatKills,
                    sword = fixture.Level("sword"),
                    core = progress.combatTimer,
                    health = progress.currentHealth,
                    x = progress.player.x,
                    y = progress.player.y,
                    coins = progress.coins,
                    combat = progress.inCombat,
                    coreEnabled = ((Behaviour)fixture).enabled,
                    appEnabled = ((Behaviour)app).enabled
                };
                // The overlay is searched when present, otherwise the screen root, and only active
                // Text components count. A text inside a button qualifies only when its parent
                // button is named "Movement path inspect137".
                var texts = ((app.overlay != null) ? app.overlay : app.screenRoot).GetComponentsInChildren<Text>(false)
                    .Where(t => t.name == "Health and movement" || t.name == "Inspected skill" || t.name == "Skill cost" || t.name == "Skill state" || t.name == "Movement path heading137" || t.name == "Movement path explanation137" || t.GetComponentInParent<Button>() != null && t.GetComponentInParent<Button>().name == "Movement path inspect137");
                foreach (var t in texts)
                {
                    RectTransform rt = t.rectTransform; Rect b = Excavation102Bounds(rt);
                    // Text fits if its preferred height is at most the rect height plus one pixel;
                    // a 40 px rect accepts 41 but not 41.5. fontPixels is the size on screen, so
                    // fontSize 14 at scaleFactor 1.5 gives 21.
                    var g = new Tutorial132Geometry { name = t.name, text = t.text, width = rt.rect.width, height = rt.rect.height, preferredHeight = t.preferredHeight, fontPixels = t.fontSize * app.canvas.scaleFactor, inside = Excavation102Inside(b), fits = t.preferredHeight <= rt.rect.height + 1.0f };
                    // AND-ing into geometryMatched means a single bad text fails the check for
                    // this frame and for every later one.
                    frame.geometry.Add(g); p.geometryMatched &= g.inside && g.fits;
                }
                Mouse137Require(p.geometryMatched, "actual HUD/inspector text fit/bounds");
                // The && short-circuits, so Capture is not called once eight captures have been
                // requested. The capture error is added to the failure message.
                Mouse137Require(captures.Requested < 8 && captures.Capture(Path.Combine(output, file)), "eight dynamic native async captures; " + captures.Error);
                p.frames.Add(frame);
            }

            /// <summary>
            /// Buys one node and proves the purchase took effect. Before values are read, the
            /// purchase is made by Inspector click or by BuyNode, and after values are read again.
            /// The profile file is then reloaded, and the purchase counts only if it was written to
            /// disk.
            /// </summary>
            internal System.Collections.IEnumerator Mouse137TransactDuringRender(string id, bool ui)
            {
                PortState st = fixture.State;
                // Only the BuyNode path gets a return value, so nativeReturnKnown is true only
                // when ui is false. The state JSON is taken before anything changes.
                var t = new Mouse137Transaction { kind = "purchase", id = id, invocation = ui ? "first-hit Inspector UI" : "native BuyNode", frame = Time.frameCount, hunt = activeHunt?.index ?? 0, cost = fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = st.achievementStats.upgradesPurchased, coinsBefore = st.coins, tokensBefore = st.bossTokens, eligible = fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st), nativeReturnKnown = !ui };
                p.transactions.Add(t); Mouse137Require(t.eligible, "native purchase eligibility " + id);
                if (ui)
                {
                    // The Inspector is opened only when it is closed or is showing a different
                    // node, and Settle runs before the buy button is pressed.
                    if (app.treeInspector == null || app.inspectedNodeId != id) { p.operation = "open Inspector:" + id; app.OpenTreeInspector(id, false, true); yield return Settle(); }
                    Press("Inspector buy " + id, null);
                }
                else { p.operation = "native BuyNode:" + id; t.nativeReturn = fixture.BuyNode(id); Mouse137Require(t.nativeReturn, "actual native BuyNode return " + id); }
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens; t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                // The disk state is round-tripped through JsonUtility so that both sides are
                // serialized the same way. Example: cost 50 with coins going from 200 to 150 gives
                // |200-150-50| = 0, which is within the .001 tolerance.
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile)); t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001 && JsonUtility.ToJson(disk) == t.afterState;
                Mouse137Require(t.committed, "actual native purchase deltas and committed disk " + id);
                // Free purchases pass the same delta check with cost 0 and are also counted.
                if (t.cost == 0) p.zeroCostPurchases++;
                // Only the UI path opened the Inspector, so only that path closes it.
                if (ui) { Press("Inspector close", null); yield return Settle(); }
            }

            /// <summary>
            /// Runs the order of steps after a battle settles: claim upgrade_5, inspect and buy
            /// critDamage1, then inspect and buy movementClicks1. Each step is skipped once its
            /// node is owned, so a rerun resumes where the last one stopped.
            /// </summary>
            internal System.Collections.IEnumerator Mouse137ExerciseRender()
            {
                Mouse137Require(p.settlements > 0 && !fixture.State.inCombat && app.overlay == null, "claims only after actual natural settlement");
                // If movementClicks1 is already owned, nothing is exercised. The run then counts
                // as earned only when maxMovementClicks is already 7.
                if (fixture.Level("movementClicks1") == 1) { p.movementEarned = fixture.State.maxMovementClicks == 7; yield break; }
                if (fixture.Level("upgrade_5") == 0)
                {
                    string id = "upgrade_5"; PortDef d = PortCatalog.Find(id); PortState st = fixture.State;
                    var t = new Mouse137Transaction { kind="achievement", id=id, invocation="first-hit Claim UI; callback discards native bool", provenance="300 coins for five actual purchases; not combat earnings", frame=Time.frameCount, hunt=activeHunt.index, progress=fixture.AchievementProgress(id), threshold=d.unlockLevel, beforeLevel=fixture.Level(id), beforeCounter=st.achievementStats.claimedCount, coinsBefore=st.coins, tokensBefore=st.bossTokens, beforeState=JsonUtility.ToJson(st), nativeReturnKnown=false };
                    // The achievement is claimable only when its progress has reached the catalog
                    // unlockLevel. The transaction is stored before the check, so a failed attempt
                    // is still recorded.
                    t.eligible = t.progress >= t.threshold; p.transactions.Add(t); Mouse137Require(t.eligible, "actual upgrade_5 eligibility after nine free purchases");
                    p.operation = "native achievement menu"; app.ShowAchievements(); yield return Settle();
                    Transform row = app.overlay.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "Achievement upgrade_5");
                    Mouse137Require(row != null, "actual upgrade achievement row"); ScrollRect scroll = row.GetComponentInParent<ScrollRect>();
                    // Scrolls the row to about 35% down the viewport. Example: row at 500,
                    // viewport 400 and content 1400 gives (500-140)/1000 = 0.36, so the normalized
                    // position is 0.64. Max(1, …) avoids dividing by zero when the content is no
                    // taller than the viewport.
                    if (scroll != null) { float local = -((RectTransform)row).anchoredPosition.y; scroll.verticalNormalizedPosition = 1.0f - Mathf.Clamp01((local - scroll.viewport.rect.height * .35f) / Mathf.Max(1.0f, scroll.content.rect.height - scroll.viewport.rect.height)); yield return Settle(); }
                    Press("Claim", "Achievement upgrade_5");
                    t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.claimedCount; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens; t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                    // The claim counts only if the level becomes exactly 1, claimedCount rises by
                    // one, coins rise by exactly 300, and the reloaded disk state equals the
                    // in-memory state.
                    t.committed = t.afterLevel == 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsAfter - t.coinsBefore - 300) < .001 && JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile))) == t.afterState;
                    Mouse137Require(t.committed, "native upgrade achievement300 persisted separately from combat earnings"); p.upgradeClaimAfterSettlement = true; yield return Settle();
                    // Closes the achievement menu before the tree steps, because the precondition
                    // above and the card presses expect no overlay.
                    yield return PressThenWait("Close", null);
                    yield return Settle();
                }
                if (fixture.Level("critDamage1") == 0 && fixture.CanBuy("critDamage1"))
                {
                    // Inspecting the movement path card must not write anything: the serialized
                    // state and the FamilySnapshot snapshot are compared before and after the click, and the
                    // read-only flag is AND-ed so one failure sticks.
                    string before = JsonUtility.ToJson(fixture.State), ov = FamilySnapshot(); Press("Movement path inspect137", null); p.critPathInspected = app.inspectedNodeId == "critDamage1"; p.movementPathReadOnly &= before == JsonUtility.ToJson(fixture.State) && ov == FamilySnapshot(); Mouse137Require(p.critPathInspected && p.movementPathReadOnly, "real movement card shows next missing critDamage1 without writes"); yield return Settle();
                    // The frame is captured while critDamage1 is still unbought, so it shows the
                    // card pointing at the missing node.
                    yield return Text161Persist("137-04-earned-movement-path.png");
                    // critDamage1 is bought through BuyNode; movementClicks1 below goes through
                    // the Inspector UI, so both ways of buying are exercised.
                    yield return Mouse137TransactDuringRender("critDamage1", false);
                    // Refresh lets the movement card show the next missing node before it is
                    // inspected again.
                    app.Refresh(); yield return Settle();
                }
                // This runs after critDamage1 is owned: the same card must now point at
                // movementClicks1, and pressing it must still write nothing.
                if (fixture.Level("movementClicks1") == 0 && fixture.CanBuy("movementClicks1"))
                {
                    string before = JsonUtility.ToJson(fixture.State), ov = FamilySnapshot(); Press("Movement path inspect137", null); p.movementPathInspected = app.inspectedNodeId == "movementClicks1"; p.movementPathReadOnly &= before == JsonUtility.ToJson(fixture.State) && ov == FamilySnapshot(); Mouse137Require(p.movementPathInspected && p.movementPathReadOnly, "same actual card follows native purchased parent without writes"); yield return Settle();
                    yield return Mouse137TransactDuringRender("movementClicks1", true);
                }
                // Both purchases must be at level 1 and max movement clicks must reach 7; an
                // earlier skipped step makes this false.
                p.movementEarned = fixture.Level("critDamage1") == 1 && fixture.Level("movementClicks1") == 1 && fixture.State.maxMovementClicks == 7;
            }
        }

        /// <summary>
        /// Stores the view, game, state, language, path and target as they were when the button was
        /// bound. A click acts only if all of these still hold, so a click that lands after the
        /// screen is rebuilt, the language changes or the profile changes is ignored.
        /// </summary>
        class HealthPathClick179
        {
            public PortHealthPath179View view; public int generation; public PortGame owner; public PortApp app; public PortState state; public bool journey; public string path;
            public RectTransform root; public RectTransform card; public Button button; public string language, target;
            /// <summary>
            /// Every listed condition must hold. For example, changing
            /// PortLocalization142.Language, or the card no longer being the root's "Movement
            /// path137" child, makes the click invalid. The profile path is compared without regard
            /// to case.
            /// </summary>
            public bool StillValid() => view!=null && view.isActiveAndEnabled && view.Generation==generation && owner!=null && app.game!=null && state!=null && app.game==owner && app.game.State==state && app.game.IsJourney==journey && path!=null && string.Equals(path, app.HealthPathProfile179(), StringComparison.OrdinalIgnoreCase) && app.screenRoot==root && root!=null && root.gameObject.activeInHierarchy && card!=null && view.transform==card && card.parent==root && root.Find("Movement path137")==card && card.gameObject.activeInHierarchy && view.Button==button && button!=null && button.isActiveAndEnabled && button.IsInteractable() && button.transform.parent==card && button.name=="Health path inspect179" && PortLocalization142.Language==language && target!=null && app.HealthPathTarget179()==target && app.HealthPathContext179() && HealthPathGroups179(button.transform);
            /// <summary>
            /// Onboarding input is consumed only when ShowHealthPath179 reports it showed the path.
            /// </summary>
            public void OnClick() { if (StillValid() && app.ShowHealthPath179(target)) app.ConsumeOnboardingInput81(); }
        }
        /// <summary>
        /// A guard is unchanged only if its path is in normalNow, the file still exists, and its
        /// current SHA-256 equals the recorded one.
        /// </summary>
        class Mouse137SaveCheck { public List<string> normalNow; public bool IsUnchanged(Mouse137Guard f) => normalNow.Contains(f.path) && File.Exists(f.path) && ProgressionSha256(f.path)==f.sha256; }
        class Mouse137ThreatCheck
        {
            public Vector2 hero; public PortState st; public PortEnemy[] enemies;
            /// <summary>
            /// The reach is the two radii plus a margin: 110 for normal enemies, or aura plus 60
            /// for bosses. Example: enemy radius 20 and player 15 make a non-boss close below 145.
            /// </summary>
            public bool IsEnemyClose(PortEnemy e) => Vector2.Distance(hero,new Vector2(e.x,e.y))<e.radius+st.player.radius+(e.isBoss?e.auraRadius+60:110);
            /// <summary>
            /// Clearance is the distance to the nearest enemy's edge minus the player radius. It
            /// can go negative when they overlap, and it is 0 when there are no enemies.
            /// </summary>
            public bool IsFarFromHero(Vector2 v) => Vector2.Distance(hero,v)>120; public float EnemyClearance(Vector2 v) => enemies.Length>0?enemies.Min(e=>Vector2.Distance(v,new Vector2(e.x,e.y))-e.radius-st.player.radius):0;
        }
        /// <summary>
        /// A pointer is pending when it is a movement in this attempt's hunt that has not yet
        /// produced an actual move.
        /// </summary>
        class Mouse137AttemptScope { public int attempt; public Func<Mouse137Pointer,bool> isPendingMove; public bool IsPendingMove(Mouse137Pointer m) => m.movement && m.hunt==attempt && !m.actualMove; }
        partial class TextRender161Session
        {
            public PortApp host; public StandaloneInputModule module; public GraphicRaycaster ray; public EventSystem es; public Text161Proof p; public float began; public PortGame owner; public PortDisplayStore119 display; public PortLanguageStore142 language; public GameObject qa; public PortQaFrameCapture captures;
            /// <summary>
            /// inputParked is recomputed from the components' real state after they are disabled. A
            /// missing component counts as parked, so a null module or raycaster does not fail the
            /// check.
            /// </summary>
            public void ParkInput() { host.isolatedPolicyInput = true; if (host.desktopInput != null) host.desktopInput.enabled = false; if (module != null) module.enabled = false; if (ray != null) ray.enabled = false; if (es != null) { es.sendNavigationEvents = false; es.SetSelectedGameObject(null); } p.inputParked = host.isolatedPolicyInput && (host.desktopInput == null || !host.desktopInput.enabled) && (module == null || !module.enabled) && (ray == null || !ray.enabled) && (es == null || !es.sendNavigationEvents); }
            /// <summary>
            /// Save failures are found by the exact, case-sensitive "Save failed: " prefix. Every
            /// notice is still logged, including null.
            /// </summary>
            public void RecordNotice(string m) { p.notices.Add(m); if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++; }
            public void RecordCombatEvent(string m) { p.combatEvents++; p.notices.Add("Combat:" + m); }
            /// <summary>
            /// Only LogType.Exception is counted; errors and warnings pass without being recorded.
            /// </summary>
            public void RecordLog(string message, string stack, LogType type) { if (type == LogType.Exception) { p.runtimeExceptions++; p.notices.Add(message + " " + stack); } }
            /// <summary>
            /// Fails if more than 90 real-time seconds have passed since began, or if the game or
            /// app was disabled, or any save failure, combat event or exception was recorded.
            /// </summary>
            public void RequireBoundedQuietRun() { PortApp.TextRender161Require(Time.realtimeSinceStartup-began<90f,"bounded90second passive render body"); PortApp.TextRender161Require(((Behaviour)host.game).enabled && ((Behaviour)host).enabled && p.saveFailures==0 && p.combatEvents==0 && p.runtimeExceptions==0,"normal updates/zero save/combat/managed exception"); }
            /// <summary>
            /// Call once with final false before the run and once with true after. A guard matches
            /// only if both passes agree with its recorded identity. The overall result also needs
            /// exactly five guards and the guard list file's hash unchanged.
            /// </summary>
            public void CheckNormalGuards(bool final) { foreach(var guard in p.normalGuards) { bool exists=File.Exists(guard.path); string hash=null,error=null; try{ if(exists)hash=ProgressionSha256(guard.path);}catch(Exception e){error=e.ToString();} bool identityMatches=PortApp.Manual153ShouldMatch(guard.exists,guard.sha256,exists,hash,error); if(final){guard.afterExists=exists;guard.afterSha256=hash;guard.afterError=error;guard.matched=guard.beforeMatched&&identityMatches;} else {guard.beforeExists=exists;guard.beforeSha256=hash;guard.beforeError=error;guard.beforeMatched=identityMatches;} } if(final){p.normalGuardsChecked=true;p.normalGuardsFinalSha256=ProgressionSha256(p.normalGuardsPath);p.normalGuardsUnchanged=p.normalGuards.Count==5 && p.normalGuards.All(g=>g.matched) && p.normalGuardsFinalSha256==p.normalGuardsSha256;}}
            /// <summary>
            /// Rebuilds the bindings: the profile itself plus four services whose game, path and
            /// boundProfile fields are read through Manual150Field. Each service's expected path is
            /// the profile plus its suffix, for example profile + ".journal.json". A service with
            /// no path counts as matching only when the profile is missing, the welcome screen is
            /// showing, and the game is not a journey.
            /// </summary>
            public void RecordServiceBindings() { p.bindings.Clear(); p.bindings.Add(new Manual150Binding{service="Profile",path=host.game.ProfileSavePath,expectedPath=p.profile,loaded=true,ownerMatches=host.game==owner,pathMatches=PortApp.Manual150SamePath(host.game.ProfileSavePath,p.profile)}); var services=new object[]{host.fieldJournal,host.excavation,host.fieldTrail,host.legacyJourney}; string[] names={"Journal","Excavation","FieldTrail","Chronicle"},suffix={".journal.json",".excavation.json",".fieldtrail.json",".chronicle.json"}; for(int i=0;i<services.Length;i++){string path=PortApp.Manual150Field(services[i],"path") as string; string bound=PortApp.Manual150Field(services[i],"boundProfile") as string; bool loaded=!string.IsNullOrEmpty(path); p.bindings.Add(new Manual150Binding{service=names[i],path=path,boundProfile=bound,expectedPath=p.profile+suffix[i],loaded=loaded,ownerMatches=PortApp.Manual150Field(services[i],"game")==(object)owner,pathMatches=loaded?PortApp.Manual150SamePath(path,p.profile+suffix[i])&&(bound==null || PortApp.Manual150SamePath(bound,p.profile)):p.profileMissing&&host.currentScreen=="welcome"&&!host.game.IsJourney});} p.servicePathsOwned=p.bindings.Count==5 && p.bindings.All(b=>b.ownerMatches && b.pathMatches);}
        }
    }
}
