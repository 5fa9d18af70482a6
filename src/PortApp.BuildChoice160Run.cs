/*
 * Runs one scripted QA pass as a coroutine, with results accumulated in the shared record `p` and
 * the session fields `app`, `fixture`, `original`, `es` and `ray`. It first demands an untouched
 * Welcome baseline at 1600x900, isolated settings and parked physical input. It then checks a
 * hash-pinned six-file source manifest, copies the four profile-family files into `output` and
 * binds a fresh `PortGame` plus its journal, excavation, trail and legacy services into the app.
 * Next it starts the journey natively, buys two upgrades, drives one combat hunt with automated
 * pointer moves for at most 120 seconds, settles it and checkpoints every service. Finally it
 * reloads from disk, compares the final and reloaded snapshots, derives the outcome flags and
 * writes the proof.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class QaSession
        {
            /// <summary>
            /// Each `Build160Require` call pairs a condition with a short label for what is
            /// demanded, and the steps run strictly in order: validation and copying happen before
            /// the fixture exists, purchases before combat, and checkpoints before the reload that
            /// they are compared against.
            /// </summary>
            IEnumerator Build160Program()
            {
                // Requires the Welcome screen with no overlay, selection, tutorial or onboarding
                // objects and normal time scale, so that every later overlay or screen check
                // reflects only what this run caused.
                Build160Require(
                    oldScreen == "welcome" && app.overlay == null
                    && oldSelection == null && es != null && ray != null
                    && app.onboardingLease81 == null && app.onboardingCoach81 == null
                    && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0
                    && oldTutorial == null && oldTutorialCard == null
                    && Mathf.Approximately(Time.timeScale, 1f),
                    "clean Welcome/guide/input baseline");
                // Requires both the declared size in `p` and the app's measured size to be within
                // one unit of 1600x900, so all screenshots come from one resolution.
                Build160Require(p.width == 1600 && p.height == 900
                                && Mathf.Abs(app.Width - 1600f) < 1f
                                && Mathf.Abs(app.Height - 900f) < 1f,
                    "one native900p/1600x900 reference condition");
                // `startupProfile` must be the original game's save override and must resolve
                // inside `output`. The appended separator stops a sibling folder such as `output2`
                // from passing the prefix test. No file starting with that name may exist yet.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile
                                   && Path.GetFullPath(p.startupProfile).StartsWith(output + Path.DirectorySeparatorChar,
                                       StringComparison.OrdinalIgnoreCase)
                                   && Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Length == 0;
                // The settings and language files must be the fixed names inside `output`, so
                // desktop preferences never touch a shared location.
                p.settingsIsolated = p.settingsPath == Path.Combine(output, "desktop-display119.json")
                                     && p.languagePath == Path.Combine(output, "desktop-language142.json");
                Build160Require(p.earlyIsolation && p.settingsIsolated,
                    "early owned missing GUID/startup/settings");
                // The guards file holds a bare JSON array, which `JsonUtility` cannot parse at top
                // level. Wrapping it as `{"files": ...}` lets it deserialize into the `files`
                // list.
                p.normalGuardsSha256 = ProgressionSha256(p.normalGuardsPath);
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>(
                    "{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                LoadNormalSettings(false);
                // Runs after `LoadNormalSettings(false)` and needs exactly five guard entries,
                // each with `beforeMatched` set.
                Build160Require(p.normalGuards.Count == 5
                                && p.normalGuards.All(g => g.beforeMatched),
                    "five expected normal states");
                // Parks physical input by disabling the original component, the desktop input and
                // the module, while keeping the EventSystem and raycaster on with navigation
                // events off, so only pointer hits reach the UI.
                original.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = true;
                es.sendNavigationEvents = false;
                ray.enabled = true;
                // Re-reads every flag after the assignments, so `inputIsolated` records the real
                // state rather than the intent.
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput
                                  && (app.desktopInput == null || !app.desktopInput.enabled)
                                  && (module == null || !module.enabled)
                                  && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Build160Require(p.inputIsolated, "physical input parked; native EventSystem first hits");

                // The flag must occur exactly once and be followed by a value. For args `[...,
                // "-portBuildChoice160Source", "m.json"]` at index i, i + 1 must be below
                // `args.Length`.
                string[] args = Environment.GetCommandLineArgs();
                int manifestArg = Array.IndexOf(args, "-portBuildChoice160Source");
                Build160Require(manifestArg >= 0 && manifestArg + 1 < args.Length
                                && args.Count(a => a == "-portBuildChoice160Source") == 1,
                    "one explicit six-input manifest");
                // The full path normalizes a relative argument. The manifest's hash must equal the
                // frozen constant before any of its fields are read.
                p.sourceManifest = Path.GetFullPath(args[manifestArg + 1]);
                p.sourceManifestSha256 = ProgressionSha256(p.sourceManifest);
                Build160Require(p.sourceManifestSha256 == "0B47002422B560834552EF9C75E818FAC5C006E84AE4E0D0423B0D43CCE29D90",
                    "frozen exact146900 manifest hash");
                // `sourceDirectory` must be the fixed folder beside the manifest, with version
                // 146, six protected inputs, four family files and six paths that are distinct
                // when compared case-insensitively.
                var manifest = JsonUtility.FromJson<Build160Manifest>(
                    File.ReadAllText(p.sourceManifest));
                Build160Require(manifest != null
                                && manifest.sourceDirectory == Path.Combine(
                                    Path.GetDirectoryName(p.sourceManifest), "PortRuntime146BuildChoice900")
                                && manifest.version == 146 && manifest.protectedInputs == 6 && manifest.familyFiles == 4
                                && manifest.files != null && manifest.files.Count == 6
                                && manifest.files.Select(f => f.path)
                                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 6,
                        "six unique exact protected inputs");
                p.sources = manifest.files;
                // The directory is recomputed from the manifest's own location. Every source must
                // sit directly in it, so a file in a subfolder fails the directory match, and each
                // must exist and hash to its listed `sha256`.
                p.sourceDirectory = Path.Combine(Path.GetDirectoryName(p.sourceManifest), "PortRuntime146BuildChoice900");
                Build160Require(p.sources.All(f => string.Equals(Path.GetDirectoryName(Path.GetFullPath(f.path)),
                                                       p.sourceDirectory,
                                                       StringComparison.OrdinalIgnoreCase)
                                                   && File.Exists(f.path) && ProgressionSha256(f.path) == f.sha256),
                    "six bound146900 SHA values; never720/107/fixture");
                // `Single` throws unless exactly one source path ends with `.profile.json`, and
                // that path must equal the manifest's `sourceProfile`.
                p.sourceProfile = p.sources.Single(f => f.path.EndsWith(".profile.json",
                    StringComparison.Ordinal)).path;
                Build160Require(p.sourceProfile == manifest.sourceProfile,
                    "manifest exact source profile");
                // The `baseName*` search must return exactly the profile, `.bak`, `.journal.json`
                // and `.journal.json.bak` files, with no chronicle pair. `Contains` is an exact
                // string match, so `sourceProfile` must use the same path form that `GetFiles`
                // returns.
                string baseName = Path.GetFileName(p.sourceProfile);
                string[] expectedSuffixes = { "", ".bak", ".journal.json", ".journal.json.bak" };
                var family = Directory.GetFiles(p.sourceDirectory, baseName + "*");
                Build160Require(family.Length == 4
                                && expectedSuffixes.All(s => family.Contains(p.sourceProfile + s))
                                && !File.Exists(p.sourceProfile + ".chronicle.json")
                                && !File.Exists(p.sourceProfile + ".chronicle.json.bak"),
                    "only four actual P/B JournalP/B family files; Chronicle absent");
                // Both report paths are fixed names inside the source directory and must appear in
                // the manifest, so they were already hash-checked above.
                string sourceProof = Path.Combine(p.sourceDirectory,
                    "build-choice140-proof.json");
                string sourceIndependent = Path.Combine(p.sourceDirectory,
                    "independent-build140.json");
                Build160Require(p.sources.Any(f => f.path == sourceProof)
                                && p.sources.Any(f => f.path == sourceIndependent),
                    "two exact readonly reports");
                // The source lineage must be a completed run with no goal, one death, zero
                // victories and no save failures or exceptions. The independent report's
                // `proofSha256` must equal the proof file's current hash, which ties the two
                // reports together, and the summary's profile name must match `baseName`.
                var sourceSummary = JsonUtility.FromJson<Build140Proof>(
                    File.ReadAllText(sourceProof));
                var sourceValidation = JsonUtility.FromJson<Build160Independent>(
                    File.ReadAllText(sourceIndependent));
                Build160Require(sourceSummary.completed && !sourceSummary.goalReached
                                && sourceSummary.restored && sourceSummary.objectsDestroyed
                                && sourceSummary.existingSavesUnchanged
                                && sourceSummary.buildPurchasesMatched
                                && sourceSummary.fiveServicesReloadMatched
                                && sourceSummary.nativeDeaths == 1 && sourceSummary.nativeVictories == 0
                                && sourceSummary.saveFailures == 0 && sourceSummary.runtimeExceptions == 0
                                && sourceValidation.safeToClose && sourceValidation.completed
                                && !sourceValidation.goalReached
                                && sourceValidation.proofSha256 == ProgressionSha256(sourceProof)
                                && Path.GetFileName(sourceSummary.profile) == baseName,
                    "actual completed146900 one-death/zero-victory lineage");
                // The source offer is kept for reference. The next check needs no file in `output`
                // to start with the copy's name, because `File.Copy` without overwrite throws when
                // the target exists.
                p.sourceStateJson = File.ReadAllText(p.sourceProfile);
                var sourceState = JsonUtility.FromJson<PortState>(p.sourceStateJson);
                p.sourceOfflineOffer = OfflineProgressOffer(sourceState);
                Build160Require(!Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Any(),
                    "absent unique copy family");
                // Copying the manifest and hashing the copy feeds the `copyMatched` comparison
                // below.
                File.Copy(p.sourceManifest, Path.Combine(output, "source-manifest160.json"));
                p.manifestCopySha256 = ProgressionSha256(Path.Combine(
                    output, "source-manifest160.json"));
                // Each source is hashed again just before copying. Only the four family members
                // are copied; the two reports never get a `copyTo` or `copySha256`.
                foreach (var source in p.sources)
                {
                    Build160Require(ProgressionSha256(source.path) == source.sha256,
                        "source hash immediately before copy");
                    if (family.Contains(source.path))
                    {
                        // The copy name keeps the family suffix. For example,
                        // `.../x.profile.json.journal.json` minus `.../x.profile.json` leaves
                        // `.journal.json`, which is appended to `p.profile`.
                        source.copyTo = (p.profile ?? "") + source.path.Substring(p.sourceProfile.Length);
                        File.Copy(source.path, source.copyTo);
                        source.copySha256 = ProgressionSha256(source.copyTo);
                        Build160Require(source.copySha256 == source.sha256,
                            "byte-identical own family copy");
                    }
                }
                // Needs six sources, exactly four of them with matching copy hashes (the family)
                // and a matching manifest copy, all before the game reads the copied profile.
                p.copyMatched = p.sources.Count == 6
                                && p.sources.Count(f => f.copySha256 == f.sha256) == 4
                                && p.manifestCopySha256 == p.sourceManifestSha256;
                Build160Require(p.copyMatched, "copyMatched BEFORE native StartJourney");

                // Builds the fixture on its own object with saves pointed at the copy. The
                // services are created in dependency order: trail takes dig, and legacy is created
                // and then assigned back onto the fixture. They replace the app's service fields
                // after onboarding is disposed. Events feed both the app's handlers and this
                // session's recorders.
                holder = new GameObject("Own earned146900 build choice160");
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
                bound = true;
                app.enabled = true;
                captures = new PortQaFrameCapture(output, 6, 30f);

                p.operation = "native Call StartJourney; offline modal bypass disclosed";
                // Only a boxed `true` counts as accepted; null or any non-bool result fails.
                object accepted = app.Call("StartJourney");
                p.nativeStartJourneyAccepted = accepted is bool && (bool)accepted;
                Build160Require(p.nativeStartJourneyAccepted,
                    "actual native StartJourney bool on byte copy");
                // After entry the hub is shown, onboarding restarts and the initial state, offline
                // offer, health and journal digest are snapshotted for later comparison.
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialOfflineOffer = OfflineProgressOffer(fixture.State);
                p.initialHealth = fixture.State.currentHealth;
                p.sourceJournal = JourneyJournalDigest();
                var sourceJournal = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal);
                // Compares journal digests of the live state and the parsed source JSON. The
                // baseline also pins exact earned values: 480 coins, level 2, HP -15, sword at 10
                // and five journal records whose 68 defeats equal `zombieKills` 68, with `boss1`
                // last at one encounter and no defeat. Dig must be fresh and trail off.
                p.initialSourceDeltaWhitelisted = JournalDigest(p.initialStateJson) == JournalDigest(JsonUtility.ToJson(sourceState));
                p.sourceBaselineMatched = p.initialSourceDeltaWhitelisted
                                          && JournalDigest(p.initialStateJson) == JournalDigest(sourceSummary.reloadedStateJson)
                                          && fixture.IsJourney
                                          && fixture.State.journeyIntroVersion == 2
                                          && fixture.State.playerLevel == 2
                                          && fixture.State.coins == 480d
                                          && fixture.State.currentXP == 4d
                                          && fixture.State.currentStageLevel == 1
                                          && fixture.State.maxStageUnlocked == 1
                                          && fixture.State.currentHealth == -15f
                                          && fixture.State.movementClicks == 0
                                          && fixture.State.maxHealth == 250f
                                          && fixture.State.toolDamage == 200f
                                          && Mathf.Abs(fixture.State.attackSpeed - 1.1f) < 0.0001f
                                          && fixture.Level("sword") == 10
                                          && fixture.Level("critDamage1") == 1
                                          && fixture.Level("movementClicks1") == 1
                                          && fixture.Level("attackSpeed") == 1
                                          && fixture.Level("maxHealth1") == 1
                                          && fixture.Level("maxHealth2") == 1
                                          && fixture.State.normalUpgrades.Count == 5
                                          && fixture.State.maxMovementClicks == 7
                                          && fixture.State.achievementStats.zombieKills == 68
                                          && fixture.State.achievementStats.upgradesPurchased == 14
                                          && fixture.State.achievementStats.totalClicks == 16
                                          && fixture.State.achievementStats.totalCoinsEarned == 680d
                                          && fixture.State.achievementStats.claimedCount == 1
                                          && fixture.State.claimedAchievements.Count == 1
                                          && fixture.Level("upgrade_5") == 1
                                          && string.IsNullOrEmpty(fixture.State.currentClass)
                                          && legacy.TotalVictories == 0
                                          && legacy.CompletedStages == 0
                                          && JourneyJournalMatchesSource()
                                          && p.sourceJournal == sourceSummary.reloadedJournal
                                          && sourceJournal.records.Count == 5
                                          && sourceJournal.records.Sum(r => r.defeats) == 68
                                          && sourceJournal.records.Last().id == "boss1"
                                          && sourceJournal.records.Last().encounters == 1
                                          && sourceJournal.records.Last().defeats == 0
                                          && dig.StorageState == PortDigStorageState.Fresh
                                          && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                // Runs before the check that reads `fiveServicesOwned`; entry must also leave no
                // overlay and no pending intro.
                CheckServicesOwned();
                Build160Require(p.sourceBaselineMatched && p.fiveServicesOwned
                                && app.overlay == null && !fixture.JourneyIntroPending,
                    "source earned fields preserved; pending-only native entry deltas separately recorded");
                // Records that both the fixture and the app were running normally at this point.
                p.normalUpdates = fixture.enabled && app.enabled;

                yield return Hold();
                yield return Capture("160-00-earned146-baseline.png");

                // Pins the catalog edges sword→damageBoost1 and movementClicks1→movementClicks2,
                // the costs 150 and 300, and level 0 for both, so each purchase can be traced from
                // level 0 to level 1.
                p.catalogMatched = PortCatalog.MainTree.Any(n => n.id == "sword"
                                                                 && n.connections.Contains("damageBoost1"))
                                   && PortCatalog.MainTree.Any(n => n.id == "movementClicks1"
                                                                    && n.connections.Contains("movementClicks2"))
                                   && PortCatalog.Find("damageBoost1").baseCost == 150
                                   && PortCatalog.Find("movementClicks2").baseCost == 300
                                   && fixture.Level("damageBoost1") == 0
                                   && fixture.Level("movementClicks2") == 0;
                Build160Require(p.catalogMatched,
                    "unchanged actual catalog parents/prices before both UI purchases");
                // `p.transactions` must hold these two buys in order. Traced: 480 - 150 = 330,
                // then 330 - 300 = 30, for 450 spent. Upgrades purchased go from 14 to 16, tool
                // damage from 200 to 220 and the click cap from 7 to 10, while max HP 250 and
                // attack speed 1.1 stay the same.
                yield return BuyUpgrade("damageBoost1");
                yield return BuyUpgrade("movementClicks2");
                p.totalSpent = p.transactions.Sum(t => t.cost);
                p.preCombatCoins = fixture.State.coins;
                p.preCombatHealth = fixture.State.currentHealth;
                p.preCombatMaxHealth = fixture.State.maxHealth;
                p.preCombatAttackSpeed = fixture.State.attackSpeed;
                p.preCombatToolDamage = fixture.State.toolDamage;
                p.postPurchaseStateJson = JsonUtility.ToJson(fixture.State);
                // HP must still be -15 and current clicks 0 after buying, so the purchases
                // themselves neither heal nor grant clicks.
                p.noHealingFixture = p.initialHealth == -15f && p.preCombatHealth == -15f
                                     && fixture.State.movementClicks == 0;
                p.buildPurchasesMatched = p.transactions.Count == 2
                                          && p.transactions.Select(t => t.id).SequenceEqual(new[] { "damageBoost1", "movementClicks2" })
                                          && p.transactions.Select(t => t.cost).SequenceEqual(new[] { 150d, 300d })
                                          && p.transactions.All(t => t.committed && t.beforeLevel == 0 && t.afterLevel == 1)
                                          && p.transactions[0].coinsBefore == 480d && p.transactions[0].coinsAfter == 330d
                                          && p.transactions[1].coinsBefore == 330d && p.transactions[1].coinsAfter == 30d
                                          && fixture.State.achievementStats.upgradesPurchased == 16
                                          && p.totalSpent == 450d && p.preCombatCoins == 30d
                                          && p.preCombatMaxHealth == 250f
                                          && Mathf.Abs(p.preCombatToolDamage - 220f) < 0.001f
                                          && Mathf.Abs(p.preCombatAttackSpeed - 1.1f) < 0.001f
                                          && fixture.State.maxMovementClicks == 10;
                Build160Require(p.buildPurchasesMatched && p.noHealingFixture,
                    "two paid native purchases only;30coins/tool220/cap10; HP-15/currentclicks0 unchanged");
                // The UI is refreshed before the capture so the screenshot shows the post-purchase
                // values.
                app.Refresh();
                yield return Hold();
                yield return Capture("160-01-native-two-purchases.png");

                // `attempt` filters pointer records to this hunt. Setting `lastMoveCore` to -100
                // makes the three-second move gate pass on the first threat.
                int attempt = 1;
                activeHunt = new Build160Hunt
                {
                    index = 1, stage = 1,
                    startWall = Time.realtimeSinceStartup - started,
                    coinsBefore = fixture.State.coins
                };
                p.hunts.Add(activeHunt);
                lastMoveCore = -100f;
                // After clicking Start, one frame passes. If an immediate reward is pending, a
                // buff is chosen, and then the code waits up to three real seconds for both combat
                // and the combat screen.
                yield return ClickButton("Start Combat", null);
                yield return null;
                // One optional immediate reward may be shown before this measured hunt.
                if (fixture.State.pendingCombatChoice)
                {
                    yield return Hold();
                    yield return ClickButton("Choose buff", null);
                    yield return null;
                }
                float startDeadline = Time.realtimeSinceStartup + 3f;
                while ((!fixture.State.inCombat || app.currentScreen != "combat")
                       && Time.realtimeSinceStartup < startDeadline)
                    yield return null;
                // Requires a single recorded start of this hunt on stage 1 with no overlay.
                Build160Require(fixture.State.inCombat && activeHunt.starts == 1
                                && fixture.State.currentStageLevel == 1
                                && app.overlay == null, "one ordinary native Start/normal App screen");
                // Starting combat must refill HP from -15 to 250 and set clicks to 10, which is
                // the cap bought above.
                activeHunt.startCore = fixture.State.combatTimer;
                activeHunt.startClicks = fixture.State.movementClicks;
                Build160Require(activeHunt.startClicks == 10 && fixture.State.currentHealth == 250f,
                    "native BeginCombat health refill and ten-click budget");
                yield return Capture("160-02-normal-hunt-hp250-cap10.png");

                // The loop is bounded by 120 real seconds from the hunt's start. Each frame writes
                // the proof, rechecks ownership, updates pointer observations, samples stats and
                // may issue a move.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started - activeHunt.startWall < 120f)
                {
                    WriteProof();
                    PortState s = fixture.State;
                    Build160Require(fixture.enabled && app.enabled && !original.enabled
                                    && !fixture.KeyboardMoving && string.IsNullOrEmpty(s.activeSkill),
                        "normal single App/Core ownership, mouse-only no skills");
                    // The observed fields are overwritten on every frame where the distance
                    // exceeds 16, so they end up holding the latest such frame rather than the
                    // first.
                    foreach (var m in p.pointers.Where(pointer => pointer.movement && pointer.hunt == attempt))
                    {
                        float dist = Vector2.Distance(
                            new Vector2(s.player.x, s.player.y),
                            new Vector2(m.x, m.y));
                        // A pointer counts as a real move only once the hero is more than 16 units
                        // from where it stood when the pointer was issued.
                        if (dist > 16f)
                        {
                            m.actualMove = true;
                            m.observedFrame = Time.frameCount;
                            m.observedX = s.player.x; m.observedY = s.player.y;
                            m.distance = dist;
                        }
                    }
                    // Samples once per core-timer second. For example, a timer of 4.02 reaching
                    // the threshold sets the next sample at 5.02.
                    if (s.combatTimer >= nextObservation)
                    {
                        nextObservation = s.combatTimer + 1f;
                        p.combatObservations.Add(new Build160CombatObservation
                        {
                            frame = Time.frameCount,
                            wall = Time.realtimeSinceStartup - started,
                            core = s.combatTimer, level = s.playerLevel,
                            health = s.currentHealth, maxHealth = s.maxHealth,
                            clicks = s.movementClicks, kills = s.combatKills,
                            coins = s.coins, xp = s.currentXP,
                            boss = s.bossSpawned
                        });
                    }
                    // Only enemies with positive health count. An enemy is a threat within the sum
                    // of both radii plus 110, or plus its aura radius plus 60 for a boss. For
                    // radii 20 and 15, an ordinary enemy threatens within 145 units.
                    Vector2 hero = new Vector2(s.player.x, s.player.y);
                    PortEnemy[] livingPoint = s.enemies
                        .Where(e => e.health > 0f).ToArray();
                    bool nearThreat = livingPoint.Any(e => Vector2.Distance(
                        hero, new Vector2(e.x, e.y)) < e.radius + s.player.radius
                        + (e.isBoss ? e.auraRadius + 60f : 110f));
                    // `moving` is true when the hero is within three units of its target, so a new
                    // move is issued only once the previous target is reached.
                    bool moving = Vector2.Distance(hero, new Vector2(
                        s.player.targetX, s.player.targetY)) < 3f;
                    // Moves only on a threat, with clicks left, at least three core seconds after
                    // `lastMoveCore`, and, before any boss spawns, only while more than two clicks
                    // remain, which leaves two clicks for the boss.
                    if (nearThreat && moving && s.movementClicks > 0
                        && (s.bossSpawned || s.movementClicks > 2)
                        && s.combatTimer - lastMoveCore >= 3f)
                    {
                        // The candidates are the four corners inset 80 units on the original
                        // canvas. Corners within 120 units of the hero are dropped, and the rest
                        // are ranked by their gap to the nearest living enemy's edge, farthest
                        // first. With no living enemies every score is 0, so the first remaining
                        // corner in list order wins.
                        float w = fixture.OriginalCanvasWidth, h = fixture.OriginalCanvasHeight;
                        // Free combat space far from hero and every living monster.
                        Vector2 p0 = new[] {
                                new Vector2(80f,80f), new Vector2(w-80f,80f), new Vector2(w-80f,h-80f), new Vector2(80f,h-80f)
                            }.Where(v => Vector2.Distance(hero,v) > 120f)
                            .OrderByDescending(v => livingPoint.Length != 0
                                ? livingPoint.Min(e => Vector2.Distance(v,new Vector2(e.x,e.y))
                                    - e.radius - s.player.radius) : 0f)
                            .First();
                        MovePointer(p0);
                        // The threat screenshot is taken at most once per run.
                        if (!threatCaptured)
                        {
                            threatCaptured = true;
                            yield return Capture("160-03-real-threat-mouse-target.png");
                        }
                    }
                    yield return null;
                }
                // Still being in combat here means the 120-second budget ran out. The hunt leaves
                // through the normal Exit button and its end fields are recorded from the state
                // after exit.
                if (fixture.State.inCombat)
                {
                    p.budgetLimited = true;
                    yield return ClickButton("Exit Combat", null);
                    yield return Hold();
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
                    yield return Capture("160-04-bounded-native-exit.png");
                }
                else
                {
                    // A natural end must come with a settled death or victory, after which the
                    // matching modal (`bossResult` or `death`) must appear within three real
                    // seconds.
                    Build160Require(activeHunt.settled && (activeHunt.outcome == "death" || activeHunt.outcome == "victory"),
                        "actual native result event");
                    p.operation = "native result wait";
                    float resultDeadline = Time.realtimeSinceStartup + 3f;
                    string resultModal = activeHunt.outcome == "victory" ? "bossResult" : "death";
                    while (app.modalId != resultModal
                           && Time.realtimeSinceStartup < resultDeadline)
                        yield return null;
                    activeHunt.resultSeen = app.overlay != null
                                            && app.modalId == resultModal;
                    Build160Require(activeHunt.resultSeen, "native ResultNextFrame");
                    yield return Hold();
                    yield return Capture("160-04-natural-result.png");
                    // A victory needs one boss spawn and one boss kill, then waits up to six
                    // seconds for the result modal to close by itself onto the skill tree. A death
                    // instead returns through its button.
                    if (activeHunt.outcome == "victory")
                    {
                        Build160Require(activeHunt.bossSpawns == 1 && activeHunt.bossKills == 1,
                            "native boss CreatureEvent defeat before victory");
                        float finalWait = Time.realtimeSinceStartup + 6f;
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup < finalWait)
                            yield return null;
                        activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree"
                                                && !fixture.State.inCombat;
                        Build160Require(activeHunt.naturalHub, "actual native VictoryReturn");
                    }
                    else
                    {
                        yield return ClickButton("Return to Skill Tree", null);
                        yield return Hold();
                    }
                }

                // The hub must be settled before saving.
                Build160Require(app.overlay == null && !fixture.State.inCombat,
                    "settled final hub");
                // The three saves are chained with `&&`, so a failed save skips the ones after it.
                Build160Require(legacy.TryCommitPendingVictory() && journal.TrySave()
                                && fixture.TrySave(),
                    "actual final Chronicle/Journal/Profile checkpoints");
                // `&&` binds tighter than `||`, so this reads as no settlements, or a Ready
                // journal viewed from Primary.
                p.journalCheckpointReady = JourneyJournalMatchesSource()
                    && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready
                        && journal.ViewSource == PortJournalViewSource.Primary);
                // Disk JSON is round-tripped through `PortState` before being compared, so only
                // content matters and formatting does not. A missing chronicle is recorded as
                // `<missing>` so the reload comparison still works.
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = ProgressionSha256(p.profile);
                p.finalChronicleHash = File.Exists(p.profile + ".chronicle.json")
                    ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                p.profileCheckpointMatched = JsonUtility.ToJson(
                    JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicle = ChronicleDigest();
                p.finalJournal = JourneyJournalDigest();
                p.finalJournalHash = JourneyJournalHash();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = TrailDigest();
                Build160Require(p.profileCheckpointMatched && p.journalCheckpointReady,
                    "already committed disk/RAM and clean ready Journal before reload");
                // Receipts must number exactly the native victories, each a 32-hex-digit `N` GUID,
                // all distinct, with completed stages equal to victories and stage 1 completed if
                // any victory occurred. With no victory and no chronicle, the empty list passes.
                var finalChronicle = File.Exists(p.profile + ".chronicle.json")
                    ? JsonUtility.FromJson<PortLegacyJourneySave>(
                        File.ReadAllText(p.profile + ".chronicle.json")) : null;
                p.victoryReceipts = finalChronicle?.victoryReceipts?.ToList()
                                    ?? new List<string>();
                p.victoryReceiptMatched = p.victoryReceipts.Count == p.nativeVictories
                    && p.victoryReceipts.All(x => Guid.TryParseExact(
                        x, "N", out _))
                    && p.victoryReceipts.Distinct().Count() == p.victoryReceipts.Count
                    && legacy.CompletedStages == p.nativeVictories
                    && (p.nativeVictories == 0 || legacy.HasCompletedStage(1));
                // With a victory, `Single` stores that one receipt on the victory hunt.
                if (p.nativeVictories > 0)
                    p.hunts.First(h => h.outcome == "victory").receipt
                        = p.victoryReceipts.Single();

                // Reflection calls the private instance `Load` and casts its result to bool. The
                // services then reload in the same order they were built, and onboarding restarts
                // as it did at entry.
                p.operation = "native private Load; no second offline roll";
                MethodInfo load = typeof(PortGame).GetMethod("Load",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                Build160Require((bool)load.Invoke(fixture, null), "native final profile Load");
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                app.BeginOnboardingProfile81(true);
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                // The same disk round-trip comparison is applied to the freshly loaded profile.
                p.profileReloadMatched = JsonUtility.ToJson(
                    JsonUtility.FromJson<PortState>(p.reloadedProfileJson))
                                         == p.reloadedStateJson;
                p.reloadedChronicle = ChronicleDigest();
                p.reloadedJournal = JourneyJournalDigest();
                p.reloadedJournalHash = JourneyJournalHash();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = TrailDigest();
                p.journalReloadReady = JourneyJournalMatchesSource();
                p.reloadedProfileHash = ProgressionSha256(p.profile);
                p.reloadedChronicleHash = File.Exists(p.profile + ".chronicle.json")
                    ? ProgressionSha256(p.profile + ".chronicle.json") : "<missing>";
                // Applies the same journal-readiness rule as the checkpoint.
                p.journalReloadReady &= p.settlements == 0
                                        || journal.StorageState == PortJournalStorageState.Ready
                                        && journal.ViewSource == PortJournalViewSource.Primary;
                CheckServicesOwned();
                var journalAfter = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records;
                var sourceCreatures = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                // The source journal records must survive as an unchanged prefix of the reloaded
                // records, with the same id, encounters and defeats (the fields a journal record
                // has). New records may only be appended.
                p.sourceJournalPrefixPreserved = journalAfter.Count >= sourceCreatures.Count
                    && sourceCreatures.Select((r, i) => journalAfter[i] != null
                        && r.id == journalAfter[i].id
                        && r.encounters == journalAfter[i].encounters
                        && r.defeats == journalAfter[i].defeats).All(ok => ok);
                // Every snapshot and hash must be equal across the reload. Dig must stay fresh
                // with no excavation file, and trail must stay off with no field-trail file.
                p.fiveServicesReloadMatched = p.fiveServicesOwned
                    && p.sourceJournalPrefixPreserved
                    && p.profileReloadMatched
                    && p.finalStateJson == p.reloadedStateJson
                    && p.finalChronicle == p.reloadedChronicle
                    && p.finalChronicleHash == p.reloadedChronicleHash
                    && p.finalJournal == p.reloadedJournal
                    && p.finalJournalHash == p.reloadedJournalHash
                    && p.journalReloadReady
                    && p.finalDig == p.reloadedDig
                    && dig.StorageState == PortDigStorageState.Fresh
                    && !File.Exists(p.profile + ".excavation.json")
                    && p.finalTrail == p.reloadedTrail
                    && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory
                    && !File.Exists(p.profile + ".fieldtrail.json");
                // The offline offer computed from the initial, final and reloaded states must be
                // identical and must never have been claimed, so the reload does not roll a second
                // offer.
                p.finalOfflineOffer = OfflineProgressOffer(
                    JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = OfflineProgressOffer(
                    JsonUtility.FromJson<PortState>(p.reloadedStateJson));
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer
                                          && p.finalOfflineOffer == p.reloadedOfflineOffer
                                          && p.offlineClaims == 0;
                // The single existing achievement claim must remain the only one.
                p.noNewClaims = fixture.State.achievementStats.claimedCount == 1
                                && fixture.State.claimedAchievements.Count == 1
                                && fixture.Level("upgrade_5") == 1;
                // One hunt must start at 10 clicks, with at most 10 movement pointers. Each must
                // be accepted and matched, spend exactly one click (before > 0, after = before -
                // 1) and obey the reserve rule, and at least one must have moved the hero.
                p.finiteClicksMatched = p.hunts.Count == 1
                    && p.hunts[0].startClicks == 10
                    && p.pointers.Count(m => m.movement) <= 10
                    && p.pointers.Where(m => m.movement).All(m => m.accepted && m.matched
                        && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1
                        && (m.bossSpawned || m.beforeClicks > 2))
                    && p.pointers.Any(m => m.movement && m.actualMove);
                // Win, death and bounded exit are exclusive shapes. A bounded exit needs one exit
                // and zero settlements, while win and death each need one settlement and no exit.
                p.nativeWin = p.nativeStarts == 1 && p.nativeVictories == 1
                              && p.nativeDeaths == 0 && p.settlements == 1
                              && p.nativeExits == 0 && !p.boundedExit;
                p.nativeDeath = p.nativeStarts == 1 && p.nativeVictories == 0
                                && p.nativeDeaths == 1 && p.settlements == 1
                                && p.nativeExits == 0 && !p.boundedExit;
                p.outcomeMatched = p.nativeWin || p.nativeDeath
                                   || (p.boundedExit && p.normalExit
                                       && p.nativeStarts == 1 && p.nativeVictories == 0
                                       && p.nativeDeaths == 0 && p.settlements == 0
                                       && p.nativeExits == 1);
                // The goal counts only as a native win with a valid receipt and one boss kill.
                p.reachedVictory = p.nativeWin
                                   && p.victoryReceiptMatched && activeHunt.bossKills == 1;
                p.goalReached = p.reachedVictory;
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                // The final screenshot must show no added modal, and the flush then records the
                // requested and written capture counts.
                yield return Hold();
                Build160Require(app.overlay == null,
                    "explicit native reload host path has no added modal");
                yield return Capture("160-05-reloaded-hub.png");
                yield return captures.Flush();
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.profileFiles = Directory.GetFiles(output,
                    Path.GetFileName(p.profile) + "*").ToList();
                // Aggregates every check. Captures must be 5 or 6: the baseline, purchases, hunt
                // start, end or result, and reloaded hub, plus the optional threat shot. It also
                // requires no zero-cost purchases or skill calls and `normalWelcomeResumeUiProven`
                // to be false.
                p.integrityComplete = p.outcomeMatched && p.copyMatched
                                      && p.sourceBaselineMatched && p.catalogMatched
                                      && p.buildPurchasesMatched && p.noHealingFixture
                                      && p.noNewClaims && p.offlineOfferPreserved
                                      && p.normalUpdates && p.finiteClicksMatched
                                      && p.noPostWinHunt
                                      && p.victoryReceiptMatched && p.profileCheckpointMatched
                                      && p.fiveServicesReloadMatched
                                      && p.geometryMatched
                                      && p.zeroCostPurchases == 0
                                      && p.skillCalls == 0
                                      && p.entryBypassesOfflineModal
                                      && !p.normalWelcomeResumeUiProven
                                      && captures.Succeeded
                                      && captures.Requested == captures.Written
                                      && captures.Requested >= 5
                                      && !(captures.Requested > 6);
                // The outcome label takes the first true case in the order win, death, bounded
                // exit, else incomplete.
                p.completed = p.integrityComplete && (p.nativeWin || p.nativeDeath || p.boundedExit);
                p.outcome = p.nativeWin ? "native-stage1-victory"
                            : p.nativeDeath ? "native-stage1-death"
                            : p.boundedExit ? "120second-bounded-native-exit"
                            : "incomplete";
                Build160Require(p.completed,
                    "one build choice/one bounded native hunt/integrity; victory separately reported");
                // Writes the proof once more after every field has been set.
                WriteProof();
            }
        }
    }
}
