/*
 * Runs one scripted session that starts from a clean Welcome screen, verifies a six-file source
 * manifest by SHA-256, copies its four profile files to a new GUID-named profile under output, and
 * binds a new PortGame plus its journal, excavation, trail and legacy services to the app. It then
 * starts the journey natively, buys three upgrades, fights one hunt of at most 65 real seconds
 * steered only by mouse targets, settles the result, saves and reloads every service, and compares
 * the states. Results accumulate in p, while activeHunt, captures and the bound services are
 * shared with the session's helpers. Copying must finish before StartJourney, and all saves must
 * commit before the reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        private sealed partial class Build140Session
        {
            /// <summary>
            /// Runs as a coroutine: each yield hands the caller a nested step (Next, Capture, Buy,
            /// Press) or null for a single frame, so the host must drive it frame by frame. Each
            /// Build140Require pairs a condition with a label that names the rule being enforced.
            /// </summary>
            internal IEnumerator Run()
            {
                // Requires the Welcome screen, no overlay or selection, no onboarding lease, coach
                // or buttons, no tutorial, and normal time. Mathf.Approximately is used because
                // timeScale is a float.
                Build140Require(oldScreen == "welcome" && app.overlay == null &&
                    oldSelection == null && es != null && ray != null &&
                    app.onboardingLease81 == null &&
                    app.onboardingCoach81 == null &&
                    app.onboardingBrisato81 == null &&
                    app.onboardingButtons81.Count == 0 &&
                    oldTutorial == null && oldTutorialCard == null &&
                    Mathf.Approximately(Time.timeScale, 1f),
                    "clean Welcome/guide/input baseline");
                // The requested size must be exactly 1600x900, while the app's measured float size
                // only has to fall within one unit of it.
                Build140Require(p.width == 1600 && p.height == 900 &&
                    Mathf.Abs(app.Width - 1600f) < 1f &&
                    Mathf.Abs(app.Height - 900f) < 1f,
                    "one native900p/1600x900reference condition");
                // Early isolation needs three facts: the original game saves to the startup
                // profile, that profile resolves inside output, and no file with its name prefix
                // exists yet. Appending the separator keeps a sibling such as "output2" from
                // passing the prefix test.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile &&
                    Path.GetFullPath(p.startupProfile).StartsWith(
                        output + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) &&
                    Directory.GetFiles(output,
                        Path.GetFileName(p.startupProfile) + "*").Length == 0;
                // This is an ordinal string comparison, so the same path written with different
                // case or separators fails.
                p.settingsIsolated = p.settingsPath ==
                    Path.Combine(output, "desktop-display119.json");
                Build140Require(p.earlyIsolation && p.settingsIsolated,
                    "early owned missing GUID/startup/settings");
                // Hashes every normal save path before the session writes anything, giving a
                // before-image of those files.
                foreach (string path in Campaign107NormalSavePaths())
                {
                    p.guardedSaves.Add(new Build140Guard {
                        path = path, sha256 = ProgressionSha256(path)
                    });
                }
                // Parks the physical input routes: the original game, the desktop input and the
                // module, each only when present. The EventSystem and raycaster stay on so pointer
                // presses still reach the UI, but navigation events are turned off so keys cannot
                // move the selection.
                original.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null)
                    app.desktopInput.enabled = false;
                if (module != null)
                    module.enabled = false;
                es.enabled = true;
                es.sendNavigationEvents = false;
                ray.enabled = true;
                // Recomputed from live component state rather than assumed; a null desktopInput or
                // module counts as parked.
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput &&
                    (app.desktopInput == null || !app.desktopInput.enabled) &&
                    (module == null || !module.enabled) &&
                    es.enabled && !es.sendNavigationEvents && ray.enabled;
                Build140Require(p.inputIsolated,
                    "physical input parked; native EventSystem first hits");

                // The manifest path is the argument after the flag. If the flag is the last
                // argument, index + 1 equals Length and the check fails.
                string[] args = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(args, "-portBuildChoice140Source");
                Build140Require(index >= 0 && index + 1 < args.Length,
                    "explicit six-input manifest");
                // A full path is needed because the source directory below is derived from it and
                // compared as an absolute path.
                p.sourceManifest = Path.GetFullPath(args[index + 1]);
                p.sourceManifestSha256 = ProgressionSha256(p.sourceManifest);
                // The manifest's bytes are hashed and checked against a fixed value before any
                // JSON parsing, so any edit to the file fails here.
                Build140Require(p.sourceManifestSha256 ==
                    "EEB1284A4000FB442885D899670C9667744D287ABBF4BDF4BEAB348A7411E0F2",
                    "frozen exact139900 manifest hash");
                Build140Manifest manifest = JsonUtility.FromJson<Build140Manifest>(
                    File.ReadAllText(p.sourceManifest));
                // Needs exactly six entries with six distinct paths. The comparison ignores case,
                // so two paths that differ only in case count as a duplicate and fail.
                Build140Require(manifest != null && manifest.sourceCount == 6 &&
                    manifest.files != null && manifest.files.Count == 6 &&
                    manifest.files.Select(f => f.path)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 6,
                    "six unique exact protected inputs");
                p.sources = manifest.files;
                // Source files are expected in a fixed subfolder beside the manifest.
                p.sourceDirectory = Path.Combine(
                    Path.GetDirectoryName(p.sourceManifest),
                    "PortRuntime139Mouse900");
                // Each file's parent directory must equal the source directory exactly, so files
                // in nested folders fail as well as files elsewhere. Each file must also exist and
                // hash to its manifest value.
                Build140Require(p.sources.All(f => string.Equals(
                        Path.GetDirectoryName(Path.GetFullPath(f.path)),
                        p.sourceDirectory, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256),
                    "six bound139900 SHA values; never720/107/fixture");
                // Single throws when no entry, or more than one entry, ends with ".profile.json".
                // The suffix match is case-sensitive.
                p.sourceProfile = p.sources.Single(f =>
                    f.path.EndsWith(".profile.json", StringComparison.Ordinal)).path;
                string profileName = Path.GetFileName(p.sourceProfile);
                // The family must be exactly four files: the profile, .bak, .journal.json and
                // .journal.json.bak. For example, with x.profile.json, a stray x.profile.json.tmp
                // makes the count five and fails. Contains is an exact string match, so manifest
                // paths must be spelled the way GetFiles returns them.
                string[] suffixes = { "", ".bak", ".journal.json", ".journal.json.bak" };
                string[] family = Directory.GetFiles(p.sourceDirectory,
                    profileName + "*");
                Build140Require(family.Length == 4 &&
                    suffixes.All(s => family.Contains(p.sourceProfile + s)) &&
                    !File.Exists(p.sourceProfile + ".chronicle.json") &&
                    !File.Exists(p.sourceProfile + ".chronicle.json.bak"),
                    "only four actual P/B JournalP/B family files; Chronicle absent");
                // Both report paths are rebuilt from the source directory and must appear verbatim
                // among the manifest paths.
                string sourceProof = Path.Combine(p.sourceDirectory,
                    "mouse-journey137-proof.json");
                string sourceIndependent = Path.Combine(p.sourceDirectory,
                    "independent-mouse137.json");
                Build140Require(p.sources.Any(f => f.path == sourceProof) &&
                    p.sources.Any(f => f.path == sourceIndependent),
                    "two exact readonly reports");
                Mouse137Proof sourceReport = JsonUtility.FromJson<Mouse137Proof>(
                    File.ReadAllText(sourceProof));
                Build140Independent independent =
                    JsonUtility.FromJson<Build140Independent>(
                        File.ReadAllText(sourceIndependent));
                // The proof must describe a completed run with two deaths, no victories, no save
                // failures and no exceptions. The independent report must hash-link to the proof
                // file, and the proof must name the same profile file.
                Build140Require(sourceReport.completed && !sourceReport.goalReached &&
                    sourceReport.restored && sourceReport.objectsDestroyed &&
                    sourceReport.existingSavesUnchanged && sourceReport.freshNative &&
                    sourceReport.movementEarned &&
                    sourceReport.fiveServicesReloadMatched &&
                    sourceReport.nativeDeaths == 2 &&
                    sourceReport.nativeVictories == 0 &&
                    sourceReport.saveFailures == 0 &&
                    sourceReport.runtimeExceptions == 0 &&
                    independent.safeToClose && independent.completed &&
                    !independent.goalReached &&
                    independent.proofSha256 == ProgressionSha256(sourceProof) &&
                    Path.GetFileName(sourceReport.profile) == profileName,
                    "actual completed139900 two-death/zero-victory lineage");
                // The source profile is parsed separately so its offline-offer hash and state can
                // serve as references for the copied baseline.
                PortState sourceState = JsonUtility.FromJson<PortState>(
                    File.ReadAllText(p.sourceProfile));
                p.sourceOfflineOffer = OfflineOfferHash(sourceState);
                // A "N"-format GUID is 32 hex digits with no hyphens. Any existing file that
                // starts with the new name fails the check, which keeps the copy family from
                // mixing with leftovers.
                p.profile = Path.Combine(output, "build140-" +
                    Guid.NewGuid().ToString("N") + ".profile.json");
                Build140Require(!Directory.GetFiles(output,
                    Path.GetFileName(p.profile) + "*").Any(),
                    "absent unique copy family");
                // Passing false as the overwrite flag makes File.Copy throw if the target already
                // exists. The copy's hash is compared with the source manifest hash below.
                string manifestCopy = Path.Combine(output, "source-manifest140.json");
                File.Copy(p.sourceManifest, manifestCopy, false);
                p.manifestCopySha256 = ProgressionSha256(manifestCopy);
                // Each input is hashed again just before copying, but only the four profile-family
                // files are copied. The copy keeps the source's suffix: for
                // ".../x.profile.json.journal.json", the Substring after the source profile's
                // length is ".journal.json", appended to p.profile.
                foreach (Build140Input input in p.sources)
                {
                    Build140Require(ProgressionSha256(input.path) == input.sha256,
                        "source hash immediately before copy");
                    if (family.Contains(input.path))
                    {
                        input.copyTo = p.profile +
                            input.path.Substring(p.sourceProfile.Length);
                        File.Copy(input.path, input.copyTo, false);
                        input.copySha256 = ProgressionSha256(input.copyTo);
                        Build140Require(input.copySha256 == input.sha256,
                            "byte-identical own family copy");
                    }
                }
                // Exactly four of the six entries must carry a matching copy hash. The two reports
                // are never copied, so their copySha256 stays unset and they are excluded from the
                // count.
                p.copyMatched = p.sources.Count == 6 &&
                    p.sources.Count(f => f.copySha256 == f.sha256) == 4 &&
                    p.manifestCopySha256 == p.sourceManifestSha256;
                Build140Require(p.copyMatched,
                    "copyMatched BEFORE native StartJourney");

                // Builds a new PortGame and points its save path at the copy before any load, so
                // the journey reads the copied bytes. Each service is built on that game, and the
                // trail also receives the excavation.
                holder = new GameObject("Own earned139900 build choice140");
                fixture = holder.AddComponent<PortGame>();
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                fixture.Notice += app.Notify;
                Application.logMessageReceived += logger;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                // Onboarding is disposed before the app's game and services are swapped, so no
                // onboarding object keeps references to the previous game.
                app.DisposeOnboarding81();
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                legacy.Changed += app.ChronicleChanged;
                fixture.CombatEvent += app.HandleCombatEvent;
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                // Marks that the game, log and combat handlers are now attached.
                bound = true;
                app.enabled = true;
                captures = new PortQaFrameCapture(output, 6, 30f);
                p.operation = "native Call StartJourney; offline modal bypass disclosed";
                // The app is invoked by method name. The pattern match treats null or a non-bool
                // result as not accepted.
                object result = app.Call("StartJourney", Array.Empty<object>());
                p.nativeStartJourneyAccepted = result is bool accepted && accepted;
                Build140Require(p.nativeStartJourneyAccepted,
                    "actual native StartJourney bool on byte copy");
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialOfflineOffer = OfflineOfferHash(fixture.State);
                p.initialHealth = fixture.State.currentHealth;
                // The normalized starting state must equal both the source report's reloaded state
                // and the source profile itself. The spot checks (level 1, 430 coins, 99 XP, sword
                // 10, seven movement clicks, one claimed achievement, no victories, fresh dig,
                // empty trail) confirm that loading neither reset nor altered the copy.
                p.sourceBaselineMatched =
                    PortCampaignAudit107Probe.NormalizeState(p.initialStateJson) ==
                        PortCampaignAudit107Probe.NormalizeState(
                            sourceReport.reloadedStateJson) &&
                    PortCampaignAudit107Probe.NormalizeState(p.initialStateJson) ==
                        PortCampaignAudit107Probe.NormalizeState(
                            JsonUtility.ToJson(sourceState)) &&
                    fixture.IsJourney && fixture.State.journeyIntroVersion == 2 &&
                    fixture.State.playerLevel == 1 && fixture.State.coins == 430 &&
                    fixture.State.currentXP == 99 &&
                    fixture.State.currentStageLevel == 1 &&
                    fixture.State.maxStageUnlocked == 1 &&
                    fixture.Level("sword") == 10 &&
                    fixture.Level("critDamage1") == 1 &&
                    fixture.Level("movementClicks1") == 1 &&
                    fixture.State.maxMovementClicks == 7 &&
                    fixture.State.achievementStats.zombieKills == 33 &&
                    fixture.State.achievementStats.claimedCount == 1 &&
                    fixture.State.claimedAchievements.Count == 1 &&
                    fixture.Level("upgrade_5") == 1 &&
                    legacy.TotalVictories == 0 && legacy.CompletedStages == 0 &&
                    JournalReady() &&
                    JournalState() == sourceReport.reloadedJournal &&
                    dig.StorageState == PortDigStorageState.Fresh &&
                    !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                Build140Require(p.sourceBaselineMatched && app.overlay == null &&
                    !fixture.JourneyIntroPending,
                    "exact native source baseline; no fresh reset, intro or free purchases");
                // Records that normal updates are enabled before the first frame is yielded.
                p.normalUpdates = fixture.enabled && app.enabled;
                yield return Next();
                yield return Capture("140-00-earned139-baseline.png");

                // Requires the parent chain sword→attackSpeed→maxHealth1→maxHealth2 with costs 50,
                // 50 and 200, and none of the three already owned.
                p.catalogMatched =
                    PortCatalog.MainTree.Any(n => n.id == "sword" && n.connections.Contains("attackSpeed")) &&
                    PortCatalog.MainTree.Any(n => n.id == "attackSpeed" && n.connections.Contains("maxHealth1")) &&
                    PortCatalog.MainTree.Any(n => n.id == "maxHealth1" && n.connections.Contains("maxHealth2")) &&
                    PortCatalog.Find("attackSpeed").baseCost == 50 &&
                    PortCatalog.Find("maxHealth1").baseCost == 50 &&
                    PortCatalog.Find("maxHealth2").baseCost == 200 &&
                    fixture.Level("attackSpeed") == 0 && fixture.Level("maxHealth1") == 0 &&
                    fixture.Level("maxHealth2") == 0;
                Build140Require(p.catalogMatched,
                    "unchanged catalog prices and actual parent chain before purchases");

                // Buys in parent-chain order, since each node hangs off the previous one. Trace:
                // 430 − 50 − 50 − 200 = 130 coins, total spent 300, max health 250, attack speed
                // 1.1.
                yield return Buy("attackSpeed", true);
                yield return Buy("maxHealth1", true);
                yield return Buy("maxHealth2", true);
                p.totalSpent = p.transactions.Sum(t => t.cost);
                p.preCombatCoins = fixture.State.coins;
                p.preCombatHealth = fixture.State.currentHealth;
                p.preCombatMaxHealth = fixture.State.maxHealth;
                p.preCombatAttackSpeed = fixture.State.attackSpeed;
                p.postPurchaseStateJson = JsonUtility.ToJson(fixture.State);
                // Buying max health must not change the current health value, so it is compared
                // with the pre-purchase reading.
                p.noHealingFixture = p.preCombatHealth == p.initialHealth;
                p.buildPurchasesMatched =
                    p.transactions.Count == 3 &&
                    p.transactions.Select(t => t.id).SequenceEqual(new[] {
                        "attackSpeed", "maxHealth1", "maxHealth2" }) &&
                    p.transactions.Select(t => t.cost).SequenceEqual(new[] {
                        50.0, 50.0, 200.0 }) &&
                    p.transactions.All(t => t.committed && t.beforeLevel == 0 &&
                        t.afterLevel == 1) &&
                    p.totalSpent == 300 && p.preCombatCoins == 130 &&
                    Mathf.Abs(p.preCombatMaxHealth - 250f) < .001f &&
                    Mathf.Abs(p.preCombatAttackSpeed - 1.1f) < .001f &&
                    fixture.State.maxMovementClicks == 7;
                Build140Require(p.buildPurchasesMatched && p.noHealingFixture,
                    "three native spends only;130coins/maxHP250/speed1.1;" +
                    " currentHP not rewritten");
                // Redraws the app so the screenshot shows the purchased nodes.
                app.Refresh();
                yield return Next();
                yield return Capture("140-01-native-three-purchases.png");

                // Wall times are measured from started. lastMoveCore = -100 lets the first move
                // pass the three-unit spacing rule at once, because combatTimer − (−100) ≥ 3.
                activeHunt = new Build140Hunt {
                    index = 1, stage = 1,
                    startWall = Time.realtimeSinceStartup - started,
                    coinsBefore = fixture.State.coins
                };
                p.hunts.Add(activeHunt);
                lastMoveCore = -100;
                yield return Press("Start Combat", null);
                yield return null;
                // A buff choice may be shown before combat; when it is, the buff is picked through
                // the UI before waiting.
                if (fixture.State.pendingCombatChoice)
                {
                    yield return Next();
                    yield return Press("Choose buff", null);
                    yield return null;
                }
                // Waits up to three real seconds for the game to be in combat and for the app to
                // show the combat screen.
                double deadline = Time.realtimeSinceStartup + 3;
                while ((!fixture.State.inCombat ||
                    app.currentScreen != "combat") &&
                    Time.realtimeSinceStartup < deadline)
                    yield return null;
                Build140Require(fixture.State.inCombat &&
                    activeHunt.starts == 1 &&
                    fixture.State.currentStageLevel == 1 &&
                    app.overlay == null,
                    "one ordinary native Start/normal App screen");
                // Start combat must refill health to the new maximum of 250, even though the
                // purchases left current health untouched, and must grant the full seven-click
                // budget.
                activeHunt.startCore = fixture.State.combatTimer;
                activeHunt.startClicks = fixture.State.movementClicks;
                Build140Require(activeHunt.startClicks == 7 &&
                    fixture.State.currentHealth == 250f,
                    "native BeginCombat health refill and seven-click budget");
                yield return Capture("140-02-normal-hunt-hp250.png");

                // The hunt loop runs until combat ends naturally or 65 real seconds pass since the
                // hunt started. Each frame re-checks single ownership, no keyboard movement and no
                // active skill.
                while (fixture.State.inCombat &&
                    Time.realtimeSinceStartup - started -
                        activeHunt.startWall < 65)
                {
                    Send();
                    PortState hs = fixture.State;
                    Build140Require(fixture.enabled && app.enabled &&
                        !original.enabled && !fixture.KeyboardMoving &&
                        string.IsNullOrEmpty(hs.activeSkill),
                        "normal single App/Core ownership, mouse-only no skills");
                    // For every movement pointer, stores the frame, position and distance whenever
                    // the hero stands more than 16 units from that pointer's point. Later frames
                    // overwrite earlier ones.
                    foreach (Build140Pointer m in p.pointers.Where(m => m.movement))
                    {
                        float d = Vector2.Distance(
                            new Vector2(hs.player.x, hs.player.y),
                            new Vector2(m.x, m.y));
                        if (d > 16)
                        {
                            m.actualMove = true;
                            m.observedFrame = Time.frameCount;
                            m.observedX = hs.player.x;
                            m.observedY = hs.player.y;
                            m.distance = d;
                        }
                    }
                    Vector2 hero = new Vector2(hs.player.x, hs.player.y);
                    PortEnemy[] live = hs.enemies.Where(e => e.health > 0)
                        .ToArray();
                    // A live enemy is a threat when it is within both radii plus a margin: 110 for
                    // normal enemies, or aura + 60 for a boss. For example, radii 20 and 15 give a
                    // threat distance under 145.
                    bool threat = live.Any(e => Vector2.Distance(hero,
                        new Vector2(e.x, e.y)) <
                        e.radius + hs.player.radius +
                        (e.isBoss ? e.auraRadius + 60 : 110));
                    // Requiring the hero to be within 3 units of its current target avoids
                    // spending a click while a move is still in progress.
                    bool heroAtTarget = Vector2.Distance(
                        hero, new Vector2(hs.player.targetX,
                        hs.player.targetY)) < 3;
                    // A move also needs clicks left, at least three core-timer units since the
                    // last move, and, before the boss spawns, more than one click remaining, so
                    // the last click is kept for the boss.
                    if (threat && heroAtTarget &&
                        hs.movementClicks > 0 &&
                        (hs.bossSpawned || hs.movementClicks > 1) &&
                        hs.combatTimer - lastMoveCore >= 3)
                    {
                        // Candidate points are the four corners inset by 80. Corners within 120 of
                        // the hero are dropped, and the corner whose nearest enemy edge is
                        // farthest wins. With no live enemies every score is 0, and the stable
                        // sort keeps the listed order.
                        float cw = fixture.OriginalCanvasWidth;
                        float ch = fixture.OriginalCanvasHeight;
                        Vector2 safe = new[] {
                            new Vector2(80, 80), new Vector2(cw - 80, 80),
                            new Vector2(cw - 80, ch - 80),
                            new Vector2(80, ch - 80)
                        }.Where(v => Vector2.Distance(hero, v) > 120)
                            .OrderByDescending(v => live.Length == 0 ? 0 :
                                live.Min(e => Vector2.Distance(v,
                                    new Vector2(e.x, e.y)) - e.radius -
                                    hs.player.radius))
                            .First();
                        MoveTo(safe);
                        // Only the first threat move is captured.
                        if (!threatCaptured)
                        {
                            threatCaptured = true;
                            yield return Capture("140-03-real-threat-mouse-target.png");
                        }
                    }
                    yield return null;
                }
                // Still in combat after the loop means the 65-second budget ran out. The hunt is
                // left through the normal Exit Combat button and its end figures are recorded.
                if (fixture.State.inCombat)
                {
                    p.budgetLimited = true;
                    yield return Press("Exit Combat", null);
                    yield return Next();
                    p.normalExit = !fixture.State.inCombat;
                    p.boundedExit = p.normalExit;
                    activeHunt.outcome = "bounded-native-exit";
                    activeHunt.endWall = Time.realtimeSinceStartup - started;
                    activeHunt.endCore = fixture.State.combatTimer;
                    activeHunt.endClicks = fixture.State.movementClicks;
                    activeHunt.kills = fixture.State.combatKills;
                    activeHunt.health = fixture.State.currentHealth;
                    activeHunt.coinsAfter = fixture.State.coins;
                    activeHunt.combatCoins = fixture.State.combatCoins;
                    yield return Capture("140-04-bounded-native-exit.png");
                }
                else
                {
                    Build140Require(activeHunt.settled &&
                        (activeHunt.outcome == "death" ||
                         activeHunt.outcome == "victory"),
                        "actual native result event");
                    // A natural end must carry a death or victory outcome. The matching modal
                    // ("bossResult" or "death") must appear within three real seconds.
                    p.operation = "native result wait"; string expected =
                        activeHunt.outcome == "victory" ?
                        "bossResult" : "death";
                    double resultDeadline = Time.realtimeSinceStartup + 3;
                    while (app.modalId != expected &&
                        Time.realtimeSinceStartup < resultDeadline)
                    {
                        yield return null;
                    }
                    activeHunt.resultSeen = app.overlay != null &&
                        app.modalId == expected;
                    Build140Require(activeHunt.resultSeen,
                        "native ResultNextFrame");
                    yield return Next();
                    yield return Capture("140-04-natural-result.png");
                    // A victory needs exactly one boss spawn and one boss kill. The boss modal is
                    // then allowed up to six seconds to close by itself and return to the skill
                    // tree.
                    if (activeHunt.outcome == "victory")
                    {
                        Build140Require(activeHunt.bossSpawns == 1 &&
                            activeHunt.bossKills == 1,
                            "native boss CreatureEvent defeat before victory");
                        double settleDeadline = Time.realtimeSinceStartup + 6;
                        while (app.modalId == "bossResult" &&
                            Time.realtimeSinceStartup < settleDeadline)
                        {
                            yield return null;
                        }
                        activeHunt.naturalHub = app.overlay == null &&
                            app.currentScreen == "skillTree" &&
                            !fixture.State.inCombat;
                        Build140Require(activeHunt.naturalHub,
                            "actual native VictoryReturn");
                    }
                    else
                    {
                        // After a death, the return button is pressed explicitly.
                        yield return Press("Return to Skill Tree", null);
                        yield return Next();
                    }
                }
                Build140Require(app.overlay == null &&
                    !fixture.State.inCombat,
                    "settled final hub");
                // Commits the chronicle, the journal and then the profile. The && short-circuit
                // skips later saves as soon as one fails.
                Build140Require(legacy.TryCommitPendingVictory() &&
                    journal.TrySave() && fixture.TrySave(),
                    "actual final Chronicle/Journal/Profile checkpoints");
                // && binds tighter than ||. With no settlements, JournalReady alone is enough;
                // otherwise storage must also be Ready and the view must come from the primary
                // file.
                p.journalCheckpointReady = JournalReady() &&
                    (p.settlements == 0 || journal.StorageState ==
                        PortJournalStorageState.Ready &&
                        journal.ViewSource == PortJournalViewSource.Primary);

                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = ProgressionSha256(p.profile);
                // "<missing>" stands for an absent chronicle, so an absent file before and after
                // the reload still compares equal.
                p.finalChronicleHash = File.Exists(p.profile + ".chronicle.json") ?
                    ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // The disk JSON is round-tripped through PortState, which removes formatting
                // differences before it is compared with the in-memory JSON.
                p.profileCheckpointMatched = JsonUtility.ToJson(JsonUtility
                    .FromJson<PortState>(p.finalProfileJson)) ==
                    p.finalStateJson;
                p.finalChronicle = Chronicle();
                p.finalJournal = JournalState();
                p.finalJournalHash = JournalHash();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = Trail();
                Build140Require(p.profileCheckpointMatched &&
                    p.journalCheckpointReady,
                    "already committed disk/RAM and clean ready Journal before reload");

                PortLegacyJourneySave finalChronicleSave =
                    File.Exists(p.profile + ".chronicle.json") ?
                    JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(
                        p.profile + ".chronicle.json")) : null;
                // A missing chronicle file yields an empty receipt list. Receipts must number the
                // native victories, each must be a distinct 32-digit "N" GUID, and stage 1 must be
                // complete when there was a win.
                p.victoryReceipts = finalChronicleSave?.victoryReceipts?.ToList() ??
                    new List<string>();
                p.victoryReceiptMatched = p.victoryReceipts.Count ==
                        p.nativeVictories &&
                    p.victoryReceipts.All(x => Guid.TryParseExact(x, "N",
                        out Guid _)) &&
                    p.victoryReceipts.Distinct().Count() ==
                        p.victoryReceipts.Count &&
                    legacy.CompletedStages == p.nativeVictories &&
                    (p.nativeVictories == 0 ||
                     legacy.HasCompletedStage(1));
                // Single throws unless exactly one receipt exists, and the receipt count already
                // equals the victory count.
                if (p.nativeVictories > 0)
                {
                    p.hunts.First(h => h.outcome == "victory").receipt =
                        p.victoryReceipts.Single();
                }
                // The reload goes through the game's own StartJourney, and then every service
                // reloads from disk before it is snapshotted again.
                p.operation = "native final StartJourney reload";
                Build140Require(fixture.StartJourney(),
                    "native final profile reload");
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                app.BeginOnboardingProfile81(true);
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.profileReloadMatched = JsonUtility.ToJson(JsonUtility
                    .FromJson<PortState>(p.reloadedProfileJson)) ==
                    p.reloadedStateJson;
                p.reloadedChronicle = Chronicle();
                p.reloadedJournal = JournalState();
                p.reloadedJournalHash = JournalHash();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = Trail();
                p.journalReloadReady = JournalReady();
                p.reloadedProfileHash = ProgressionSha256(p.profile);
                p.reloadedChronicleHash = File.Exists(p.profile + ".chronicle.json") ?
                    ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // Folds in the same readiness rule used at the checkpoint.
                p.journalReloadReady &= p.settlements == 0 ||
                    journal.StorageState == PortJournalStorageState.Ready &&
                    journal.ViewSource == PortJournalViewSource.Primary;
                // All five services must match across the reload: profile, chronicle, journal, dig
                // and trail. The dig must stay fresh and the trail empty, with no excavation or
                // fieldtrail file created.
                p.fiveServicesReloadMatched = p.profileReloadMatched &&
                    PortCampaignAudit107Probe.NormalizeState(p.finalStateJson) ==
                        PortCampaignAudit107Probe.NormalizeState(p.reloadedStateJson) &&
                    p.finalChronicle == p.reloadedChronicle &&
                    p.finalChronicleHash == p.reloadedChronicleHash &&
                    p.finalJournal == p.reloadedJournal &&
                    p.finalJournalHash == p.reloadedJournalHash &&
                    p.journalReloadReady &&
                    p.finalDig == p.reloadedDig &&
                    dig.StorageState == PortDigStorageState.Fresh &&
                    !File.Exists(p.profile + ".excavation.json") &&
                    p.finalTrail == p.reloadedTrail && !trail.OptIn &&
                    !trail.HasHint && !trail.HasPendingVictory &&
                    !File.Exists(p.profile + ".fieldtrail.json");
                p.finalOfflineOffer = OfflineOfferHash(
                    JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = OfflineOfferHash(
                    JsonUtility.FromJson<PortState>(p.reloadedStateJson));
                // The offline offer must hash the same at start, after the hunt and after the
                // reload, with no offline claims made.
                p.offlineOfferPreserved = p.initialOfflineOffer ==
                    p.finalOfflineOffer && p.finalOfflineOffer ==
                    p.reloadedOfflineOffer && p.offlineClaims == 0;
                // The claim count must still be the baseline 1, so the hunt earned or claimed no
                // achievement reward.
                p.noNewClaims = fixture.State.achievementStats.claimedCount == 1 &&
                    fixture.State.claimedAchievements.Count == 1 &&
                    fixture.Level("upgrade_5") == 1;
                // There must be one hunt started with seven clicks and at most seven movement
                // pointers. Each pointer must be accepted, matched and cost exactly one click, and
                // at least one must have produced real movement.
                p.finiteClicksMatched = p.hunts.Count == 1 &&
                    p.hunts[0].startClicks == 7 &&
                    p.pointers.Count(m => m.movement) <= 7 &&
                    p.pointers.Where(m => m.movement).All(m =>
                        m.accepted && m.matched && m.beforeClicks > 0 &&
                        m.afterClicks == m.beforeClicks - 1) &&
                    p.pointers.Any(m => m.movement && m.actualMove);
                p.nativeWin = p.nativeVictories == 1;
                p.nativeDeath = p.nativeDeaths == 1;
                p.goalReached = p.nativeWin;
                // Exactly one hunt and one native start mean no further hunt followed a win.
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                yield return Next();
                Build140Require(app.overlay == null,
                    "explicit native reload host path has no added modal");
                yield return Capture("140-05-reloaded-hub.png");
                // Flushes pending captures before reading their counts.
                yield return captures.Flush();
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.profileFiles = Directory.GetFiles(
                    output, Path.GetFileName(p.profile) + "*").ToList();
                // Captures 00, 01, 02, one of the 04 images and 05 always run, and 03 runs only on
                // a threat move, so a valid total is 5 or 6.
                p.integrityComplete = p.copyMatched && p.sourceBaselineMatched &&
                    p.catalogMatched && p.buildPurchasesMatched &&
                    p.noHealingFixture && p.noNewClaims &&
                    p.offlineOfferPreserved && p.normalUpdates &&
                    p.finiteClicksMatched && p.noPostWinHunt &&
                    p.victoryReceiptMatched && p.profileCheckpointMatched &&
                    p.fiveServicesReloadMatched && p.geometryMatched &&
                    p.zeroCostPurchases == 0 && p.skillCalls == 0 &&
                    p.entryBypassesOfflineModal &&
                    !p.normalWelcomeResumeUiProven &&
                    captures.Succeeded &&
                    captures.Requested == captures.Written &&
                    captures.Requested >= 5 &&
                    captures.Requested <= 6;
                p.completed = p.integrityComplete &&
                    (p.nativeWin || p.nativeDeath || p.boundedExit);
                // Precedence is victory, then death, then bounded exit; anything else is
                // "incomplete".
                p.outcome = p.nativeWin ? "native-stage1-victory" :
                    p.nativeDeath ? "native-stage1-death" : p.boundedExit ?
                    "65second-bounded-native-exit" : "incomplete";
                Build140Require(p.completed,
                    "one build choice/one bounded native hunt/integrity;" +
                    " victory separately reported");
                // A final Send after all checks have passed.
                Send();
            }
        }
    }
}
