/*
 * Runs one scripted pass through a fresh player's first path against the live app, recording
 * evidence into p and stopping through Start170Require whenever a step's observed result differs
 * from what it expects. It first checks a clean Welcome baseline and output files that stay inside
 * the output folder, turns off physical input, then builds a fresh PortGame fixture with its
 * journal, excavation, trail and chronicle services and hands all of them to the app. Clicks then
 * go in a fixed order through Welcome, Arrival, the sword inspector, two purchases, the movement
 * briefing, one hunt with five pointer moves, the camp return and the equipment inspector. Each
 * step relies on the screen, tutorial phase or saved files left by the step before it. After
 * saving, it reloads everything through the fixture's private Load and compares the reloaded state
 * with the saved snapshots. The many booleans are finally combined into p.completed and p.outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Start170Session
        {
            internal IEnumerator Start170FirstPath()
            {
                // Requires the app to still be on Welcome, with no overlay, selection, onboarding
                // objects, buttons or tutorial left over, and with time unscaled; the EventSystem
                // and raycaster must exist because all later clicks go through them.
                Start170Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null
                    && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null && app.onboardingBrisato81 == null
                    && app.onboardingButtons81.Count == 0 && oldTutorial == null && oldTutorialCard == null
                    && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/guide/input baseline");
                // Accepts only a native window of 1600x900 or 1280x720, while the app's design
                // size must stay at 1600x900 within one unit either way.
                Start170Require(((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720))
                    && Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f,
                    "native900or720/design1600x900 reference condition");
                // The original game must save to the startup profile, which must resolve inside
                // output. Appending the separator before the prefix test stops a sibling folder
                // such as output2 from passing. No file starting with the profile's name may exist
                // there yet.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile
                    && Path.GetFullPath(p.startupProfile).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Length == 0;
                // Both settings files must be these exact paths inside output, so display and
                // language writes stay out of the real player's settings.
                p.settingsIsolated = p.settingsPath == Path.Combine(output, "desktop-display119.json")
                    && p.languagePath == Path.Combine(output, "desktop-language142.json");
                Start170Require(p.earlyIsolation && p.settingsIsolated, "early owned missing GUID/startup/settings");
                // The guard file's hash is taken before it is parsed, so it records the bytes that
                // were actually read.
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                // The file holds a bare JSON array, and JsonUtility cannot parse a top-level
                // array, so the text is wrapped in an object with a files field before
                // deserializing.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>(
                    "{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                NativeGuards(false);
                // Exactly five guard entries are required, each with beforeMatched set; one
                // missing or extra entry fails the run.
                Start170Require(p.normalGuards.Count == 5 && p.normalGuards.All(g => g.beforeMatched), "five expected normal states");
                // Only in the 190 edition must the persistent data folder carry the product name,
                // sit under a folder with the company name, and hold no top-level files matching
                // *.json* (which also matches names such as x.json.bak).
                if (edition190)
                {
                    string resolved = Path.GetFullPath(Application.persistentDataPath);
                    var dataInfo = new DirectoryInfo(resolved);
                    bool freshEditionRoot = Application.companyName == "BrisatoValePlaytest"
                        && Application.productName == "Brisato Vale - Neustart 190"
                        && dataInfo.Name == Application.productName
                        && dataInfo.Parent?.Name == Application.companyName
                        && !Directory.EnumerateFiles(resolved, "*.json*", SearchOption.TopDirectoryOnly).Any();
                    Start170Require(freshEditionRoot, "standalone fresh edition data root");
                    Debug.Log("PORT_FRESH_EDITION190_DATA: " + resolved);
                }
                // Turns off the original game, the desktop input and the module, and sets
                // isolatedPolicyInput. The EventSystem and raycaster stay on but send no
                // navigation events, so UI reacts only to the pointer clicks this session issues.
                original.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = true; es.sendNavigationEvents = false; ray.enabled = true;
                // Re-reads every flag after setting it rather than assuming the assignments took
                // effect, and stores the combined result as evidence.
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput
                    && (app.desktopInput == null || !app.desktopInput.enabled)
                    && (module == null || !module.enabled)
                    && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Start170Require(p.inputIsolated, "physical input parked; native EventSystem first hits");
                // Fails if any command-line argument starts with -port and contains Source,
                // ignoring case. It also fails if a file starting with the new profile's name
                // already exists, because the fixture must begin with no save at all.
                Start170Require(!Environment.GetCommandLineArgs().Any(v =>
                    v.StartsWith("-port", StringComparison.Ordinal) && v.IndexOf("Source", StringComparison.OrdinalIgnoreCase) >= 0)
                    && !Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Any(),
                    "no source flags/imports; absent new GUID family");
                // The save path is set on the new fixture before any service is built around it,
                // so nothing it writes reaches the startup profile.
                holder = new GameObject("Own fresh Start Journey170");
                fixture = holder.AddComponent<PortGame>();
                fixture.SavePathOverride = p.profile;
                // Notices go to both the session's handler and the app. The logger also receives
                // every Unity log message while the run lasts.
                fixture.Notice += notices; fixture.Notice += app.Notify; Application.logMessageReceived += logger;
                journal = new PortFieldJournal(fixture);
                // dig is built first because the field trail takes the excavation in its
                // constructor.
                dig = new PortExcavation(fixture); trail = new PortFieldTrail(fixture, dig);
                legacy = new PortLegacyJourney(fixture); fixture.LegacyJourney = legacy;
                // The app's old onboarding is disposed before its references are switched, so the
                // guide that starts next belongs to the fixture and its four services.
                app.DisposeOnboarding81(); app.game = fixture; app.legacyJourney = legacy; app.fieldJournal = journal; app.excavation = dig; app.fieldTrail = trail;
                // Sets bound once the chronicle, combat and creature handlers are all attached to
                // the fixture's services.
                legacy.Changed += app.ChronicleChanged; fixture.CombatEvent += app.HandleCombatEvent; fixture.CombatEvent += combat; fixture.CreatureEvent += creature; bound = true;
                app.enabled = true;
                // The capture helper is created with 11, which matches the final requirement that
                // exactly 11 captures are both requested and written.
                captures = new PortQaFrameCapture(output, 11); app.ShowScreen("welcome"); yield return SettleFrame();
                // A real new Welcome means the fixture is not yet in a journey and no profile file
                // exists on disk.
                p.welcomeSeen = app.currentScreen == "welcome" && app.overlay == null && !fixture.IsJourney && !File.Exists(p.profile);
                Start170Require(p.welcomeSeen, "actual new Welcome before Start Journey");
                yield return Start170Frame("170-00-welcome.png");
                yield return WaitModal("welcome");
                // One click on Start Journey; the proof further down requires the click counter to
                // be exactly 1.
                yield return ClickChild("Start Journey", null);
                p.startJourneyClicks++; yield return SettleFrame();
                // Snapshots of the starting state, offline offer and journal are kept for the
                // comparisons after the reload.
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialOfflineOffer = OfflineFingerprint(fixture.State);
                p.sourceJournal = JournalJson();
                // Every starting value must match a brand-new player: level 1, zero coins, a
                // level-1 sword costing 0, stage 1, five movement clicks, no achievements or
                // skills, a Fresh excavation and an inactive trail.
                p.freshNative = fixture.IsJourney && fixture.JourneyIntroPending
                    && fixture.State.journeyIntroVersion == 1 && fixture.State.playerLevel == 1 && fixture.State.coins == 0d && fixture.Level("sword") == 1 && fixture.Cost("sword") == 0d
                    && fixture.State.achievementStats.upgradesPurchased == 0 && fixture.State.achievementStats.claimedCount == 0
                    && fixture.State.claimedAchievements.Count == 0 && legacy.CompletedStages == 0 && legacy.TotalVictories == 0
                    && fixture.State.currentStageLevel == 1 && fixture.State.maxStageUnlocked == 1 && fixture.State.unlockedSkills.Count == 0
                    && fixture.State.allyUpgrades.Count == 0 && fixture.State.maxMovementClicks == 5
                    && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                WelcomeFiveServices();
                // Welcome-to-journey counts as proven only with one click, fresh values,
                // p.fiveServicesOwned and the guide modal open.
                p.normalWelcomeJourneyUiProven = p.startJourneyClicks == 1 && p.freshNative && p.fiveServicesOwned
                    && app.modalId == GuideModal81;
                // Both the fixture and the app must be enabled, so their own per-frame updates
                // keep running.
                p.normalUpdates = fixture.enabled && app.enabled;
                Start170Require(p.normalWelcomeJourneyUiProven && p.normalUpdates,
                    "actual native BeginProfile(true), fresh values and five owned services");

                // Brisato's arrival animation gets up to four seconds of real time; the time actually
                // waited is recorded either way.
                float arrivalStart = Time.realtimeSinceStartup;
                float arrivalDeadline = arrivalStart + 4f;
                // Stops waiting as soon as the onboarding object exists and reports Arrived, or at
                // the deadline; a timeout does not fail here, but the check below then fails.
                while ((app.onboardingBrisato81 == null || !app.onboardingBrisato81.Arrived) && Time.realtimeSinceStartup < arrivalDeadline)
                    yield return null;
                // For example, if arrival is seen 1.3 seconds after arrivalStart,
                // arrivalWaitSeconds is about 1.3; the full 4 seconds means the deadline was
                // reached.
                p.arrivalWaitSeconds = Time.realtimeSinceStartup - arrivalStart;
                p.arrivalActuallyArrived = app.onboardingBrisato81 != null && app.onboardingBrisato81.Arrived;
                // Arrival also needs the guide modal and the tutorial phase Arrival, not only the
                // animation flag.
                p.arrivalSeen = app.modalId == GuideModal81 && app.TutorialPractice132.Phase == PortTutorialPhase132.Arrival
                    && p.arrivalActuallyArrived;
                Start170Require(p.arrivalSeen, "actual Brisato Arrived before capture");
                yield return Start170Frame("170-01-arrival.png");
                yield return WaitModal("arrival");

                // Before and after the click, state is compared as serialized JSON together with
                // the save-file family. If fixture.State is the same object both times, comparing
                // the objects would prove nothing.
                var inspectBefore = fixture.State;
                p.inspectBeforeState = JsonUtility.ToJson(inspectBefore);
                p.inspectBeforeFamily = SaveFamily();
                // From Arrival, Brisato next should only open the sword inspector without changing
                // state or saves.
                yield return ClickChild("Brisato next", null);
                var inspectAfter = fixture.State;
                p.inspectAfterState = JsonUtility.ToJson(inspectAfter);
                p.inspectAfterFamily = SaveFamily();
                p.inspectReadOnly = p.inspectBeforeState == p.inspectAfterState && p.inspectBeforeFamily == p.inspectAfterFamily;
                yield return SettleFrame();
                // Checked after a settle frame: no overlay, inspector open on sword, and the
                // tutorial advanced to Purchase.
                Start170Require(p.inspectReadOnly && app.overlay == null && app.treeInspector != null
                    && app.inspectedNodeId == "sword" && app.TutorialPractice132.Phase == PortTutorialPhase132.Purchase,
                    "read-only native first sword inspector");
                yield return Start170Frame("170-02-blade-inspector.png");
                // First zero-cost sword purchase. Together with the second one it takes the sword
                // from level 1 to 3, which later checks expect.
                yield return Start170Buy(1, "170-03-first-commit.png");
                // Going back with Brisato previous must not change state or save files and must leave
                // the sword inspector open.
                string sameBefore = JsonUtility.ToJson(fixture.State); string familyBefore = SaveFamily();
                yield return ClickChild("Brisato previous", null);
                Start170Require(sameBefore == JsonUtility.ToJson(fixture.State) && familyBefore == SaveFamily()
                    && app.treeInspector != null && app.inspectedNodeId == "sword",
                    "existing previous action opens Inspector read-only");
                yield return Start170Buy(2, "170-04-second-commit.png");
                // The tutorial must count exactly two committed purchases.
                p.purchaseObserved = app.TutorialPractice132.PurchaseCommits == 2;
                yield return ClickChild("Brisato next", null);
                yield return SettleFrame();
                // The movement briefing must show while journeyIntroVersion is still 1, because
                // the acknowledgement comes with the next click.
                Start170Require(app.TutorialPractice132.Phase == PortTutorialPhase132.MovementBriefing
                    && app.modalId == GuideModal81 && fixture.State.journeyIntroVersion == 1,
                    "native movement briefing before acknowledgement");
                yield return Start170Frame("170-05-movement-brief.png");
                // Pre-combat values are stored for comparison with what the hunt starts with.
                p.preCombatStateJson = JsonUtility.ToJson(fixture.State);
                p.preCombatCoins = fixture.State.coins;
                p.preCombatHealth = fixture.State.currentHealth;
                p.preCombatMaxHealth = fixture.State.maxHealth;
                p.preCombatAttackSpeed = fixture.State.attackSpeed;
                p.preCombatToolDamage = fixture.State.toolDamage;

                // The hunt record exists before the click that starts combat. startWall is
                // measured from started, the same base as the 90-second limit below.
                activeHunt = new Start170Hunt { index = 1, stage = 1, startWall = Time.realtimeSinceStartup - started,
                    coinsBefore = fixture.State.coins };
                p.hunts.Add(activeHunt);
                yield return ClickChild("Brisato next", null);
                // The acknowledgement must be in memory and also in the profile file, read back
                // from disk, before combat is requested.
                p.introCommitted = fixture.State.journeyIntroVersion == 2
                    && JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile)).journeyIntroVersion == 2;
                Start170Require(p.introCommitted, "normal intro2 acknowledgement saved before RequestCombat");
                yield return null;
                // If a pre-combat choice is pending, a buff is picked so that combat can begin.
                if (fixture.State.pendingCombatChoice) { yield return ClickChild("Choose buff", null); yield return null; }
                // Waits up to three real seconds until the state is in combat and the combat
                // screen is showing.
                float combatDeadline = Time.realtimeSinceStartup + 3f;
                while ((!fixture.State.inCombat || app.currentScreen != "combat") && Time.realtimeSinceStartup < combatDeadline) yield return null;
                // activeHunt.starts is not assigned in this method; it must read exactly one
                // start, with the tutorial run started and its generation above zero.
                Start170Require(fixture.State.inCombat && activeHunt.starts == 1 && app.overlay == null
                    && app.TutorialPractice132.RunStarted && app.TutorialPractice132.RunGeneration > 0,
                    "single normal RequestCombat/Begin/ordinary first hunt");
                activeHunt.startCore = fixture.State.combatTimer;
                activeHunt.startClicks = fixture.State.movementClicks;
                // The values recorded when combat began must be 100 health, 5 clicks, capacity 5
                // and a timer at 0.
                p.beginWitnessMatched = activeHunt.nativeStartHealth == 100f && activeHunt.nativeStartClicks == 5
                    && activeHunt.nativeStartCapacity == 5 && activeHunt.nativeStartCore == 0f;
                Start170Require(p.beginWitnessMatched, "actual native Begin100HP/5finiteclicks/timer0");
                // The hunt loop ends when combat ends or when 90 real seconds have passed since
                // the hunt began. For example, with startWall 40 it stops once realtime minus
                // started reaches 130.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started - activeHunt.startWall < 90f)
                {
                    // Progress is written every frame. st is this frame's state object, read by
                    // all checks in the iteration.
                    WriteProgress(); var st = fixture.State;
                    // Every frame the fixture and app must own play, the original must stay off,
                    // and there must be no keyboard movement or active skill.
                    Start170Require(fixture.enabled && app.enabled && !original.enabled && !fixture.KeyboardMoving
                        && string.IsNullOrEmpty(st.activeSkill), "normal App/Core ownership, no held/keyboard/skill route");
                    foreach (var move in p.pointers.Where(m => m.movement && !m.actualMove))
                    {
                        float d = Vector2.Distance(new Vector2(st.player.x, st.player.y), new Vector2(move.x, move.y));
                        // A move counts as actually performed only after the hero has ended up
                        // more than 16 units from where it stood at the click (the pointer's x, y); the frame
                        // and position of that first observation are kept as evidence.
                        if (d > 16f) { move.actualMove = true; move.observedFrame = Time.frameCount; move.observedX = st.player.x; move.observedY = st.player.y; move.distance = d; }
                    }
                    int accepted = p.pointers.Count(m => m.movement);
                    bool allMoved = p.pointers.Where(m => m.movement).All(m => m.actualMove);
                    // A new move is issued only while fewer than five exist, every earlier move
                    // has been seen to happen, clicks remain, and at least one combat-timer second
                    // has passed since lastMoveCore.
                    if (accepted < 5 && allMoved && st.movementClicks > 0 && st.combatTimer - lastMoveCore >= 1f)
                    {
                        var hero = new Vector2(st.player.x, st.player.y);
                        float w = fixture.OriginalCanvasWidth, h = fixture.OriginalCanvasHeight;
                        // Four candidate points at 20% and 80% of the canvas. On 1600x900 they are
                        // (320,180), (1280,180), (1280,720) and (320,720).
                        var raw = new[] { new Vector2(w * .2f, h * .2f), new Vector2(w * .8f, h * .2f), new Vector2(w * .8f, h * .8f), new Vector2(w * .2f, h * .8f) };
                        // Only living enemies count when a target is chosen.
                        var enemies = st.enemies.Where(e => e.health > 0f).ToArray();
                        // Drops points within 140 units of any living enemy and takes the one
                        // farthest from the hero; if all four are dropped, First throws. Example:
                        // with the hero at (1200,200) and no nearby enemy, (320,720) is chosen.
                        var due = raw.Where(q => enemies.All(e => Vector2.Distance(q, new Vector2(e.x, e.y)) >= 140f))
                            .OrderByDescending(q => Vector2.Distance(q, hero)).First();
                        yield return Start170Move(due);
                    }
                    // The finite-move frame is captured once, after at least one move really
                    // happened and the tutorial reports movement as observed.
                    if (!finiteCaptured && p.pointers.Any(m => m.movement && m.actualMove) && app.TutorialPractice132.MovementObserved)
                    { yield return Start170Frame("170-06-finite-move.png"); finiteCaptured = true; }
                    // The zero-clicks card is checked once, after five accepted moves that all
                    // happened and a click count that has reached 0.
                    if (!zeroCaptured && st.movementClicks == 0 && accepted == 5 && allMoved)
                    {
                        // Waits one frame and forces a canvas rebuild so the texts show the zero
                        // count before they are read.
                        yield return null;
                        Canvas.ForceUpdateCanvases();
                        // Looks only at active Text components, found by exact object name.
                        var zeroTitle = app.screenRoot.GetComponentsInChildren<Text>(false)
                            .FirstOrDefault(t => t.name == "First path movement remaining170");
                        var zeroBody = app.screenRoot.GetComponentsInChildren<Text>(false)
                            .FirstOrDefault(t => t.name == "First path movement body170");
                        p.zeroCardText = zeroTitle == null ? null : zeroTitle.text;
                        p.zeroCardBody = zeroBody == null ? null : zeroBody.text;
                        // Passes only with the title "0 / 5", a non-blank body, no overlay, and a
                        // health text ending in 0/5.
                        p.zeroCardMatched = st.inCombat && app.overlay == null && zeroTitle != null && zeroTitle.text == "0 / 5"
                            && zeroBody != null && !string.IsNullOrWhiteSpace(zeroBody.text) && app.healthText != null
                            && app.healthText.text.EndsWith("0/5", StringComparison.Ordinal);
                        Start170Require(p.zeroCardMatched, "actual zero remaining guidance while normal combat");
                        // The zero-clicks screenshot is taken at both supported heights, so the
                        // later check can expect exactly 11 written captures.
                        yield return Start170Frame("170-07-zero-clicks.png");
                        yield return WaitModal("zero");
                        // After the modal wait, combat and the click counts must be the same as
                        // before it.
                        Start170Require(st.inCombat && st.movementClicks == 0 && st.maxMovementClicks == 5,
                            "same live zero phase after transient locales");
                        zeroCaptured = true;
                    }
                    // One observation per combat-timer second: with the timer at 3.2, the next one
                    // is due at 4.2.
                    if (st.combatTimer >= nextObservation)
                    {
                        nextObservation = st.combatTimer + 1f;
                        p.combatObservations.Add(new Start170CombatObservation { frame = Time.frameCount,
                            wall = Time.realtimeSinceStartup - started, core = st.combatTimer, level = st.playerLevel,
                            health = st.currentHealth, maxHealth = st.maxHealth, clicks = st.movementClicks, kills = st.combatKills,
                            coins = st.coins, xp = st.currentXP, boss = st.bossSpawned });
                    }
                    // Yields each iteration so the game advances one frame between checks.
                    yield return null;
                }
                // Both captures must exist whether combat ended by itself or by the time limit.
                Start170Require(finiteCaptured && zeroCaptured, "five accepted real moves/zero card before native end");
                // Still in combat here means the 90-second limit ended the loop, so the hunt is
                // left through the normal Exit Combat button.
                if (fixture.State.inCombat)
                {
                    p.budgetLimited = true;
                    yield return ClickChild("Exit Combat", null);
                    // The exit is recorded only if exactly one native exit was counted; otherwise
                    // boundedExit stays false and the result check below fails.
                    if (p.nativeExits == 1)
                    {
                        yield return SettleFrame();
                        // A normal exit must leave combat and land on the skill tree with no
                        // overlay.
                        p.normalExit = !fixture.State.inCombat && app.overlay == null && app.currentScreen == "skillTree";
                        activeHunt.naturalHub = p.normalExit;
                        p.boundedExit = p.normalExit;
                        activeHunt.outcome = "bounded-native-exit";
                        activeHunt.endWall = Time.realtimeSinceStartup - started;
                        activeHunt.endCore = fixture.State.combatTimer;
                        activeHunt.endClicks = fixture.State.movementClicks;
                        activeHunt.kills = fixture.State.combatKills;
                        activeHunt.health = fixture.State.currentHealth;
                        activeHunt.coinsAfter = fixture.State.coins;
                        activeHunt.combatCoins = fixture.State.combatCoins;
                        yield return Start170Frame("170-08-bounded-exit.png");
                    }
                }
                // Without a bounded exit, combat ended by itself and must have settled as death or
                // victory.
                if (!p.boundedExit)
                {
                    Start170Require(activeHunt.settled && (activeHunt.outcome == "death" || activeHunt.outcome == "victory"), "actual native result event");
                    float resultDeadline = Time.realtimeSinceStartup + 3f;
                    // Victory expects the bossResult modal and death expects the death modal; each
                    // gets up to three seconds to appear.
                    string mid = activeHunt.outcome == "victory" ? "bossResult" : "death";
                    while (app.modalId != mid && Time.realtimeSinceStartup < resultDeadline) yield return null;
                    activeHunt.resultSeen = app.overlay != null && app.modalId == mid;
                    Start170Require(activeHunt.resultSeen, "native result visible");
                    yield return SettleFrame();
                    yield return Start170Frame("170-08-native-result.png");
                    if (activeHunt.outcome == "victory")
                    {
                        // Victory needs exactly one boss spawn and one boss kill. Its result modal
                        // is then given up to six seconds to close by itself, with no click.
                        Start170Require(activeHunt.bossSpawns == 1 && activeHunt.bossKills == 1,
                            "native boss defeat before authentic victory");
                        float victoryDeadline = Time.realtimeSinceStartup + 6f;
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup < victoryDeadline) yield return null;
                    }
                    else
                    {
                        // The death result closes only through its Return to Skill Tree button.
                        yield return ClickChild("Return to Skill Tree", null);
                        yield return SettleFrame();
                    }
                    // Either way, the hunt must end at the camp with no overlay and out of combat.
                    activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat;
                    Start170Require(activeHunt.naturalHub, "actual native return reaches camp");
                }
                yield return SettleFrame();
                // The camp-return card must be active, and the tutorial must show a past run
                // (generation above zero) that is no longer running.
                p.campReturnSeen = app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree"
                    && app.TutorialPractice132.RunGeneration > 0 && !app.TutorialPractice132.RunStarted
                    && app.screenRoot.GetComponentsInChildren<Transform>(false).Any(t => t.name == "First path return170");
                Start170Require(p.campReturnSeen, "actual first-path camp-return card after one ordinary hunt");
                yield return Start170Frame("170-09-camp-return.png");

                // The state and save family are snapshotted around the equipment click to prove
                // the click changes nothing.
                var returnBefore = fixture.State; p.returnBeforeState = JsonUtility.ToJson(returnBefore); p.returnBeforeFamily = SaveFamily();
                yield return ClickChild("First path equipment170", null);
                p.returnEquipmentClicks++;
                var returnAfter = fixture.State; p.returnAfterState = JsonUtility.ToJson(returnAfter); p.returnAfterFamily = SaveFamily();
                // Besides being read-only, the click must open the inspector on a level-3 sword.
                p.returnEquipmentReadOnly = p.returnBeforeState == p.returnAfterState && p.returnBeforeFamily == p.returnAfterFamily
                    && app.treeInspector != null && app.inspectedNodeId == "sword" && app.overlay == null && fixture.Level("sword") == 3;
                Start170Require(p.returnEquipmentReadOnly, "return equipment opens current sword read-only/exact family unchanged");
                yield return ClickChild("Inspector close", null);
                Start170Require(app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree",
                    "settled final hub");
                // Saves chronicle, journal and profile in that order; && stops at the first failed
                // save, so later saves are skipped and the check fails.
                Start170Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(),
                    "actual final Chronicle/Journal/Profile checkpoints");
                // With no settlement, only JournalReady is needed; otherwise the journal must also
                // be Ready and read from its Primary source.
                p.journalCheckpointReady = JournalReady()
                    && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready
                        && journal.ViewSource == PortJournalViewSource.Primary);
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = ProgressionSha256(p.profile);
                // A missing chronicle file is stored as "<missing>", so a file absent both before
                // and after the reload still compares as equal.
                p.finalChronicleHash = File.Exists(p.profile + ".chronicle.json") ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // The disk profile is round-tripped through PortState so that the comparison with
                // the in-memory JSON ignores formatting differences.
                p.profileCheckpointMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicle = ChronicleJson(); p.finalJournal = JournalJson(); p.finalJournalHash = JournalHash();
                p.finalDig = JsonUtility.ToJson(dig.State); p.finalTrail = TrailJson();
                Start170Require(p.profileCheckpointMatched && p.journalCheckpointReady,
                    "already committed disk/RAM and clean ready Journal before reload");
                var cpre = File.Exists(p.profile + ".chronicle.json")
                    ? JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile + ".chronicle.json")) : null;
                p.victoryReceipts = cpre?.victoryReceipts is null ? new List<string>() : cpre.victoryReceipts.ToList();
                // One receipt per native victory, each a 32-hex-digit GUID in "N" form, none
                // repeated. Completed stages must equal victories, and stage 1 must be complete if
                // any victory exists; with no victory, an empty list passes.
                p.victoryReceiptMatched = p.victoryReceipts.Count == p.nativeVictories
                    && p.victoryReceipts.All(x => Guid.TryParseExact(x, "N", out _))
                    && p.victoryReceipts.Distinct().Count() == p.victoryReceipts.Count
                    && legacy.CompletedStages == p.nativeVictories
                    && (p.nativeVictories == 0 || legacy.HasCompletedStage(1));
                // With one victory, its receipt is attached to the victory hunt; Single throws
                // unless exactly one receipt exists.
                if (p.nativeVictories > 0)
                    p.hunts.First(h => h.outcome == "victory").receipt =
                        p.victoryReceipts.Single();
                p.operation = "native private Load; no second offline roll";
                // Calls the fixture's private instance Load through reflection and requires it to
                // return true.
                Start170Require((bool)typeof(PortGame).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(fixture, null), "native final profile Load");
                // Services reload after the profile, then onboarding restarts with true, as it did
                // at Start Journey.
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                app.BeginOnboardingProfile81(true);
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State); p.reloadedProfileJson = File.ReadAllText(p.profile);
                // The same disk-to-memory round-trip check as before the reload, now on the
                // reloaded profile.
                p.profileReloadMatched = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson)) == p.reloadedStateJson;
                p.reloadedChronicle = ChronicleJson(); p.reloadedJournal = JournalJson();
                p.reloadedJournalHash = JournalHash(); p.reloadedDig = JsonUtility.ToJson(dig.State); p.reloadedTrail = TrailJson();
                p.journalReloadReady = JournalReady();
                p.reloadedProfileHash = ProgressionSha256(p.profile);
                p.reloadedChronicleHash = File.Exists(p.profile + ".chronicle.json") ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // The same journal readiness rule as before the reload, added to JournalReady's
                // result.
                p.journalReloadReady &= p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready
                    && journal.ViewSource == PortJournalViewSource.Primary;
                WelcomeFiveServices();
                var after = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records;
                var source = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                // Every journal record from before the run must equal the record at the same index
                // after the reload, compared as JSON of clones. Added records are allowed; with no
                // source records this passes.
                p.sourceJournalPrefixPreserved = after.Count >= source.Count
                    && source.Select((r, i) => JsonUtility.ToJson(PortCreature.Clone(r))
                        == JsonUtility.ToJson(PortCreature.Clone(after[i]))).All(ok => ok);
                // Everything saved before the reload must match after it. The excavation must stay
                // Fresh with no excavation file, and the trail must stay inactive with no
                // fieldtrail file.
                p.fiveServicesReloadMatched = p.fiveServicesOwned && p.sourceJournalPrefixPreserved && p.profileReloadMatched
                    && p.finalStateJson == p.reloadedStateJson && p.finalChronicle == p.reloadedChronicle
                    && p.finalChronicleHash == p.reloadedChronicleHash
                    && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.journalReloadReady
                    && p.finalDig == p.reloadedDig && dig.StorageState == PortDigStorageState.Fresh
                    && !File.Exists(p.profile + ".excavation.json")
                    && p.finalTrail == p.reloadedTrail && !trail.OptIn && !trail.HasHint
                    && !trail.HasPendingVictory && !File.Exists(p.profile + ".fieldtrail.json");
                p.finalOfflineOffer = OfflineFingerprint(JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = OfflineFingerprint(JsonUtility.FromJson<PortState>(p.reloadedStateJson));
                // The offline offer must be identical at start, before the reload and after it,
                // and no offline claim may have happened.
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer
                    && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0;
                // Exactly two committed zero-cost purchases, with no other upgrades, weapons or
                // achievements, leaving the sword at level 3.
                p.exactlyTwoPurchases = p.purchaseCalls == 2 && p.zeroCostPurchases == 2
                    && p.transactions.Count == 2 && p.transactions.All(t => t.committed && t.cost == 0d)
                    && fixture.State.achievementStats.upgradesPurchased == 2
                    && fixture.State.achievementStats.weaponsUnlocked == 0
                    && fixture.State.achievementStats.claimedCount == 0 && fixture.State.claimedAchievements.Count == 0
                    && fixture.Level("sword") == 3
                    && fixture.State.normalUpgrades.Count == 0 && fixture.State.allyUpgrades.Count == 0;
                p.reloadSwordIntroMatched = fixture.Level("sword") == 3
                    && fixture.State.journeyIntroVersion == 2
                    && fixture.State.achievementStats.upgradesPurchased == 2;
                // Each of the five moves must lower the click count by exactly one, for example
                // from 5 to 4, and the hunt must end at 0 clicks.
                p.finiteClicksMatched = activeHunt.startClicks == 5
                    && p.pointers.Count(m => m.movement) == 5
                    && p.pointers.Where(m => m.movement).All(m => m.accepted && m.matched && m.actualMove
                        && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1)
                    && activeHunt.endClicks == 0;
                // A win or a death requires one start, one settlement and no exit.
                p.nativeWin = p.nativeStarts == 1 && p.nativeVictories == 1 && p.nativeDeaths == 0
                    && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.nativeDeath = p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 1
                    && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                // Because && binds tighter than ||, the bounded case forms one group: one exit, no
                // settlement and a normal exit.
                p.outcomeMatched = p.nativeWin || p.nativeDeath
                    || p.boundedExit && p.normalExit && p.nativeStarts == 1
                        && p.nativeVictories == 0 && p.nativeDeaths == 0 && p.settlements == 0 && p.nativeExits == 1;
                // The goal counts only for a native win with matching receipts and one boss kill.
                p.goalReached = p.nativeWin && p.victoryReceiptMatched && activeHunt.bossKills == 1;
                // Exactly one hunt and one start, so nothing ran after the first result.
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                // With intro version 2 saved, reloading must not replay Brisato's arrival by itself.
                yield return SettleFrame(); p.noAutoArrival = app.overlay == null && app.onboardingBrisato81 == null && app.TutorialPractice132.Phase == PortTutorialPhase132.Inactive;
                // After the reload, the tutorial must be Inactive with no onboarding object or
                // overlay.
                Start170Require(p.noAutoArrival, "intro2 reload has no automatic Arrival replay");
                yield return Start170Frame("170-10-reloaded-hub.png");
                // Captures are flushed before their counts are read, so Written reflects files
                // actually on disk.
                yield return captures.Flush();
                p.captureRequested = captures.Requested; p.captureWritten = captures.Written; p.captureError = captures.Error ?? "";
                // Lists every output file in the profile's family, as evidence of what the run
                // left behind.
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // Every step's proof of the first path must hold together.
                p.completedFirstPath = p.freshNative && p.welcomeSeen && p.arrivalSeen && p.arrivalActuallyArrived
                    && p.inspectReadOnly && p.firstPurchaseMatched && p.secondPurchaseMatched && p.purchaseObserved
                    && p.introCommitted && p.normalWelcomeJourneyUiProven && p.beginWitnessMatched && p.finiteClicksMatched
                    && p.zeroCardMatched && p.campReturnSeen && p.returnEquipmentReadOnly && p.reloadSwordIntroMatched && p.noAutoArrival;
                // The integrity roll-up adds outcome, purchases, offline offer, reload checks,
                // geometry, 33 locale samples and selections, zero skill, claim and auto calls,
                // and 11 written captures.
                p.integrityComplete = p.completedFirstPath && p.outcomeMatched && p.exactlyTwoPurchases
                    && p.offlineOfferPreserved && p.normalUpdates && p.noPostWinHunt && p.victoryReceiptMatched
                    && p.profileCheckpointMatched && p.fiveServicesReloadMatched && p.geometryMatched
                    && p.localeReadOnly && p.localeSamples.Count == 33 && p.localeSelections == 33
                    && p.skillCalls == 0 && p.claimCalls == 0 && p.autoCalls == 0
                    && !p.entryBypassesOfflineModal && captures.Succeeded && captures.Requested == 11 && captures.Written == 11;
                p.completed = p.integrityComplete;
                // The label follows a fixed precedence: win, then death, then bounded exit, else
                // incomplete.
                p.outcome = p.nativeWin ? "native-stage1-victory" : p.nativeDeath ? "native-stage1-death" : p.boundedExit ? "90second-bounded-native-exit" : "incomplete";
                // Stops the run unless every integrity check passed; the final progress write
                // follows only when it did.
                Start170Require(p.completed, "one coherent actual fresh path/one bounded hunt/all integrity");
                WriteProgress();
            }
        }
    }
}
