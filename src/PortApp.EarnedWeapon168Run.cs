/*
 * Runs one scripted coroutine that takes a copied save profile through one achievement claim, one
 * weapon purchase, one combat hunt and a full reload, checking each step with Weapon168Require. It
 * first checks the Welcome screen, resolution and file-path baselines and parks physical input. It
 * then reads a manifest named on the command line, verifies six hashed inputs and two report
 * files, and copies the four-file profile family into the output folder. A new PortGame and its
 * services replace the app's game, StartJourney is invoked, and the claim and purchase are made
 * through UI presses and compared with expected states rebuilt from JSON snapshots. After the hunt
 * it saves, reloads every service, compares disk and memory, and derives the completion flags and
 * outcome label from everything recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarnedWeapon168Run
        {
            /// <summary>
            /// The steps must run in this order: each stage reads state that earlier stages
            /// produced and earlier Weapon168Require calls confirmed. Every yield returns control
            /// to Unity for at least a frame, so UI presses, frame captures, combat updates and
            /// event handlers can run between the checks.
            /// </summary>
            internal IEnumerator RunEarnedWeapon168 ()
            {
                // The run needs a bare Welcome screen: no overlay, selection, onboarding objects
                // or tutorial card, es and ray present, and Time.timeScale at 1 so real-time
                // deadlines and combat time advance together.
                Weapon168Require (oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && oldTutorial == null && oldTutorialCard == null && Mathf.Approximately (Time.timeScale, 1f), "clean Welcome/guide/input baseline");
                // Both the values on p and the app's own Width/Height must agree on 1600x900,
                // within one unit for the floats, so every frame capture comes from that one
                // resolution.
                Weapon168Require (p.width == 1600 && p.height == 900 && Mathf.Abs (app.Width - 1600f) < 1f && Mathf.Abs (app.Height - 900f) < 1f, "one native900p/1600x900 reference condition");
                // The prefix test appends a directory separator to output, so a sibling folder
                // whose name merely starts with the output name does not count as inside it; the
                // file count requires that nothing with the startup profile's name exists there
                // yet.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile && Path.GetFullPath (p.startupProfile).StartsWith (output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.GetFiles (output, Path.GetFileName (p.startupProfile) + "*").Length == 0;
                // Settings and language files must be exactly these two names directly inside
                // output, so no display or language write can land outside the run's folder.
                p.settingsIsolated = p.settingsPath == Path.Combine (output, "desktop-display119.json") && p.languagePath == Path.Combine (output, "desktop-language142.json");
                Weapon168Require (p.earlyIsolation && p.settingsIsolated, "early owned missing GUID/startup/settings");
                p.normalGuardsSha256 = ProgressionSha256 (p.normalGuardsPath);
                // The guards file holds a bare JSON array; it is wrapped in a "files" object
                // because JsonUtility cannot parse a top-level array.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards> ("{\"files\":" + File.ReadAllText (p.normalGuardsPath) + "}").files;
                // After CompareNormalGuards(false), the next check demands exactly five guard
                // entries, each with beforeMatched set.
                CompareNormalGuards (false);
                Weapon168Require (p.normalGuards.Count == 5 && p.normalGuards.All (g => g.beforeMatched), "five expected normal states");
                // Disables the original game, desktop input and module, and keeps es and ray on
                // with navigation events off, so only pointer presses reach the UI; the flag below
                // re-reads every setting instead of trusting these assignments.
                original.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = true;
                es.sendNavigationEvents = false;
                ray.enabled = true;
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput && (app.desktopInput == null || !app.desktopInput.enabled) && (module == null || !module.enabled) && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Weapon168Require (p.inputIsolated, "physical input parked; native EventSystem first hits");
                var args = Environment.GetCommandLineArgs ();
                // The manifest path is the argument after the flag. The flag must occur exactly
                // once and be followed by another argument, otherwise args[index + 1] would be out
                // of range.
                int index = Array.IndexOf (args, "-portEarnedWeapon168Source");
                Weapon168Require (index >= 0 && index + 1 < args.Length && args.Count (a => a == "-portEarnedWeapon168Source") == 1, "one explicit six-input manifest");
                p.sourceManifest = Path.GetFullPath (args [index + 1]);
                p.sourceManifestSha256 = ProgressionSha256 (p.sourceManifest);
                // The manifest file's SHA-256 must equal this fixed value before it is parsed, so
                // any change to the manifest stops the run here.
                Weapon168Require (p.sourceManifestSha256 == "7AFC06F680867E140C16F1BB00D39CAEA79FB49DF8ACDE57EF3F78547D3BB108", "frozen exact164900 manifest hash");
                Weapon168Manifest manifest = JsonUtility.FromJson<Weapon168Manifest> (File.ReadAllText (p.sourceManifest));
                // Besides the counts, the manifest's sourceDirectory must be the
                // PortRuntime164Earned900 folder beside the manifest, and its six paths must be
                // distinct when compared without regard to case.
                Weapon168Require (manifest != null && manifest.sourceDirectory == Path.Combine (Path.GetDirectoryName (p.sourceManifest), "PortRuntime164Earned900") && manifest.version == 164 && manifest.protectedInputs == 6 && manifest.familyFiles == 4 && manifest.files != null && manifest.files.Count == 6 && manifest.files.Select (f => f.path).Distinct (StringComparer.OrdinalIgnoreCase).Count () == 6, "six unique exact protected inputs");
                p.sources = manifest.files;
                p.sourceDirectory = Path.Combine (Path.GetDirectoryName (p.sourceManifest), "PortRuntime164Earned900");
                // Each input must sit directly in the source directory, since a file in a
                // subfolder gives a different GetDirectoryName, must exist, and must hash to its
                // recorded sha256.
                Weapon168Require (p.sources.All (f => string.Equals (Path.GetDirectoryName (Path.GetFullPath (f.path)), p.sourceDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists (f.path) && ProgressionSha256 (f.path) == f.sha256), "six bound164900 SHA values; never720/107/fixture");
                // Single requires exactly one entry ending in .profile.json; zero or two such
                // entries make it throw.
                p.sourceProfile = p.sources.Single (f => f.path.EndsWith (".profile.json", StringComparison.Ordinal)).path;
                Weapon168Require (p.sourceProfile == manifest.sourceProfile, "manifest exact source profile");
                string profileName = Path.GetFileName (p.sourceProfile);
                // Example: for a profile named X.profile.json the family is X.profile.json,
                // X.profile.json.bak, X.profile.json.journal.json and
                // X.profile.json.journal.json.bak; every file starting with the profile name is
                // counted, so any fifth match fails the check.
                string[] suffixes = new []{ "", ".bak", ".journal.json", ".journal.json.bak" };
                var family = Directory.GetFiles (p.sourceDirectory, profileName + "*");
                Weapon168Require (family.Length == 4 && suffixes.All (x => family.Contains (p.sourceProfile + x)) && !File.Exists (p.sourceProfile + ".chronicle.json") && !File.Exists (p.sourceProfile + ".chronicle.json.bak"), "only four actual P/B JournalP/B family files; Chronicle absent");
                string sourceProof = Path.Combine (p.sourceDirectory, "earned-hunt164-proof.json");
                string sourceIndependent = Path.Combine (p.sourceDirectory, "independent-earned-hunt164.json");
                // Each report must be listed with its exact role; together with the four family
                // files these account for all six manifest entries.
                Weapon168Require (p.sources.Any (f => f.path == sourceProof && f.role == "readonly-exact-hunt") && p.sources.Any (f => f.path == sourceIndependent && f.role == "readonly-independent"), "two exact readonly reports");
                Hunt164Proof proof = JsonUtility.FromJson<Hunt164Proof> (File.ReadAllText (sourceProof));
                Weapon168Independent independent = JsonUtility.FromJson<Weapon168Independent> (File.ReadAllText (sourceIndependent));
                // The proof report must describe a finished earlier run with one start, one death,
                // no victory or exit, one settlement and no purchases, claims, save failures or
                // exceptions. The independent report must hold the proof file's current hash,
                // which ties the two reports together.
                Weapon168Require (proof.completed && proof.restored && proof.objectsDestroyed && proof.sourceUnchanged && proof.fiveServicesReloadMatched && proof.nativeStarts == 1 && proof.nativeDeaths == 1 && proof.nativeVictories == 0 && proof.nativeExits == 0 && proof.settlements == 1 && proof.noNewPurchases && proof.noNewClaims && proof.saveFailures == 0 && proof.runtimeExceptions == 0 && independent.safeToClose && independent.completed && independent.proofSha256 == ProgressionSha256 (sourceProof) && Path.GetFileName (proof.profile) == profileName, "actual164 one native death/no extra transactions provenance");
                p.sourceStateJson = File.ReadAllText (p.sourceProfile);
                PortState sourceState = JsonUtility.FromJson<PortState> (p.sourceStateJson);
                p.sourceOfflineOffer = Weapon168OfferJson (sourceState);
                // The backup's raw text is kept so that later code can compare it with the primary
                // after stripping.
                p.sourceBackupStateJson = File.ReadAllText (p.sourceProfile + ".bak");
                // No file of the destination profile family may exist; the File.Copy calls below
                // also pass overwrite false and would fail on an existing target.
                Weapon168Require (!Directory.GetFiles (output, Path.GetFileName (p.profile) + "*").Any (), "absent unique copy family");
                // A copy of the manifest is kept beside the results, and its hash is later
                // compared with the source manifest hash.
                File.Copy (p.sourceManifest, Path.Combine (output, "source-manifest168.json"), false);
                p.manifestCopySha256 = ProgressionSha256 (Path.Combine (output, "source-manifest168.json"));
                foreach (var input in p.sources) {
                    // Each input is hashed again just before copying, so a change made after the
                    // earlier check is still caught.
                    Weapon168Require (ProgressionSha256 (input.path) == input.sha256, "source hash immediately before copy");
                    if (family.Contains (input.path)) {
                        // The copy name keeps the source file's suffix after the profile name: the
                        // .bak source becomes p.profile + ".bak". The two report files are not
                        // copied and keep no copySha256.
                        input.copyTo = p.profile + input.path.Substring (p.sourceProfile.Length);
                        File.Copy (input.path, input.copyTo, false);
                        input.copySha256 = ProgressionSha256 (input.copyTo);
                        Weapon168Require (input.copySha256 == input.sha256, "byte-identical own family copy");
                    }
                }
                // Exactly four inputs may have matching copy hashes: the two reports have none,
                // and a missing or wrong family copy lowers the count.
                p.copyMatched = p.sources.Count == 6 && p.sources.Count (f => f.copySha256 == f.sha256) == 4 && p.manifestCopySha256 == p.sourceManifestSha256;
                Weapon168Require (p.copyMatched, "copyMatched BEFORE native StartJourney");
                // A new PortGame is pointed at the copied profile, and its journal, excavation,
                // trail and legacy services are built around that instance.
                holder = new GameObject ("Own earned164900 weapon168");
                fixture = holder.AddComponent<PortGame> ();
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                fixture.Notice += app.Notify;
                // The logger receives every Unity log message from here on.
                Application.logMessageReceived += logger;
                journal = new PortFieldJournal (fixture);
                dig = new PortExcavation (fixture);
                trail = new PortFieldTrail (fixture, dig);
                legacy = new PortLegacyJourney (fixture, null);
                fixture.LegacyJourney = legacy;
                // The onboarding objects are disposed before app.game and the other app service
                // fields are switched to the new instances.
                app.DisposeOnboarding81 ();
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                // Event handlers are attached before StartJourney, so the start events of the hunt
                // reach both the app and this run's recorders.
                legacy.Changed += app.ChronicleChanged;
                fixture.CombatEvent += app.HandleCombatEvent;
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                bound = true;
                app.enabled = true;
                // Seven captures are expected: the run calls Capture seven times when the rocket
                // image is taken and one of the two 06 images is written, and the final check
                // requires seven requested and written.
                captures = new PortQaFrameCapture (output, 7, 30f);
                p.operation = "native Call StartJourney; offline modal bypass disclosed";
                // app.Call returns an object; the start only counts when that object is a boxed
                // bool equal to true.
                object startResult = app.Call ("StartJourney");
                p.nativeStartJourneyAccepted = startResult is bool && (bool)startResult;
                Weapon168Require (p.nativeStartJourneyAccepted, "actual native StartJourney bool on byte copy");
                app.ShowScreen ("skillTree");
                app.BeginOnboardingProfile81 (true);
                // The initial state JSON and offline offer are recorded here and compared with the
                // final and reloaded values near the end.
                p.initialStateJson = JsonUtility.ToJson (fixture.State);
                p.initialOfflineOffer = Weapon168OfferJson (fixture.State);
                p.initialHealth = fixture.State.currentHealth;
                // The source journal is parsed and serialized again so it has the same JSON form
                // as JournalJson() when the two are compared.
                p.sourceJournal = JsonUtility.ToJson (JsonUtility.FromJson<PortJournalSave> (File.ReadAllText (p.sourceProfile + ".journal.json")));
                var sourceRecords = JsonUtility.FromJson<PortJournalSave> (p.sourceJournal).records;
                // Both states go through StripOfflineStateWeapon168 before comparing, so they may
                // differ only in what that method removes.
                p.initialSourceDeltaWhitelisted = StripOfflineStateWeapon168 (p.initialStateJson) == StripOfflineStateWeapon168 (JsonUtility.ToJson (sourceState));
                // The baseline must also match the proof's reloaded state and a set of exact
                // values, for example level 2, 1090 coins, 0 health, sword level 10, hammer 0, 170
                // zombie kills, two claimed achievements and journal defeats summing to 170.
                p.sourceBaselineMatched = p.initialSourceDeltaWhitelisted && StripOfflineStateWeapon168 (p.initialStateJson) == StripOfflineStateWeapon168 (proof.reloadedStateJson) && fixture.IsJourney && fixture.State.journeyIntroVersion == 2 && fixture.State.playerLevel == 2 && fixture.State.coins == 1090 && fixture.State.bossTokens == 0 && fixture.State.currentXP == 313 && fixture.State.requiredXP == 360 && fixture.State.currentStageLevel == 1 && fixture.State.maxStageUnlocked == 1 && fixture.State.currentHealth == 0f && fixture.State.movementClicks == 0 && fixture.State.maxHealth == 400f && fixture.State.toolDamage == 220f && fixture.Level ("sword") == 10 && fixture.Level ("hammer") == 0 && fixture.Level ("maxHealth3") == 1 && fixture.State.maxMovementClicks == 10 && fixture.State.achievementStats.zombieKills == 170 && fixture.State.achievementStats.bossKills == 0 && fixture.State.achievementStats.weaponsUnlocked == 0 && fixture.State.achievementStats.upgradesPurchased == 17 && fixture.State.achievementStats.claimedCount == 2 && fixture.Level ("upgrade_5") == 1 && fixture.Level ("coins_1000") == 1 && fixture.Level ("kill_50") == 0 && legacy.TotalVictories == 0 && legacy.CompletedStages == 0 && JournalReady () && JournalJson () == p.sourceJournal && sourceRecords.Sum (r => r.defeats) == 170 && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                p.sourcePrimaryMatched = p.sourceBaselineMatched;
                // Primary and backup must agree after stripping; this flag is not required here
                // and only takes part in the final integrity check.
                p.sourceBackupEquivalent = StripOfflineStateWeapon168 (p.sourceBackupStateJson) == StripOfflineStateWeapon168 (p.sourceStateJson);
                CheckServicesOwned ();
                Weapon168Require (p.sourceBaselineMatched && p.fiveServicesOwned && app.overlay == null && !fixture.JourneyIntroPending, "actual Primary164 earned baseline before one claim/purchase");
                p.normalUpdates = fixture.enabled && app.enabled;
                app.ShowAchievements ();
                yield return ScrollToKill50Row ();
                yield return Capture ("168-01-claim-ready.png");
                p.beforeClaimRam = JsonUtility.ToJson (fixture.State);
                // claimRefs is built from the state before the press and later checked against the
                // state and its claimedAchievements list after the press.
                var claimRefs = new Weapon168Refs (fixture.State);
                // The hash of the primary profile before the claim; after the claim the .bak file
                // must have this same hash.
                var claimBackupHash = ProgressionSha256 (p.profile);
                // Claiming is only possible when kill_50 progress is at least 50 and the
                // achievement is still unclaimed at level 0.
                Weapon168Require (fixture.AchievementProgress ("kill_50") >= 50 && fixture.Level ("kill_50") == 0, "actual earned kill50 eligibility");
                var claim = new Build160Transaction { kind = "claim", id = "kill_50", invocation = "native first-hit Achievement UI; bool not exposed", beforeState = p.beforeClaimRam, coinsBefore = fixture.State.coins, tokensBefore = fixture.State.bossTokens, beforeCounter = fixture.State.achievementStats.claimedCount, beforeLevel = fixture.Level ("kill_50"), eligible = true, nativeReturnKnown = false };
                p.transactions.Add (claim);
                yield return Press ("Claim", "Achievement kill_50");
                p.claimCalls++;
                p.afterClaimRam = JsonUtility.ToJson (fixture.State);
                // The expected state is rebuilt from the snapshot and changed by the claim's
                // rewards only: 500 coins, one boss token, one more claimed count and a kill_50
                // entry at level 1. With 1090 coins that gives 1590.
                PortState expected = JsonUtility.FromJson<PortState> (p.beforeClaimRam);
                expected.coins += 500;
                expected.bossTokens += 1;
                expected.achievementStats.claimedCount += 1;
                expected.claimedAchievements.Add (new PortLevel ("kill_50", 1));
                // The save timestamp cannot be predicted, so it is copied from the live state; any
                // other differing field makes the whole-JSON comparison fail.
                expected.lastSaveTimeUtcTicks = fixture.State.lastSaveTimeUtcTicks;
                claim.afterState = p.afterClaimRam;
                claim.coinsAfter = fixture.State.coins;
                claim.tokensAfter = fixture.State.bossTokens;
                claim.afterCounter = fixture.State.achievementStats.claimedCount;
                claim.afterLevel = fixture.Level ("kill_50");
                claim.profileHash = ProgressionSha256 (p.profile);
                // The claim counts only if the full JSON matches, the references match, the
                // profile on disk matches memory, the backup holds the pre-claim primary, and
                // exactly one claim press was made.
                p.claimMatched = claim.committed = JsonUtility.ToJson (expected) == p.afterClaimRam && claimRefs.Matches (fixture.State, fixture.State.claimedAchievements) && ProfileMatchesState () && ProgressionSha256 (p.profile + ".bak") == claimBackupHash && p.claimCalls == 1;
                Weapon168Require (p.claimMatched, "one earned500coins/token1/receipt/count wholeState refs and persisted P/B");
                yield return ScrollToKill50Row ();
                yield return Capture ("168-02-claimed.png");
                yield return Press ("Close");
                // Before buying, the catalog must link maxHealth3 to hammer and give hammer cost
                // 1500, damage 50, special rocket and area radius 50, and the game must allow the
                // purchase.
                Weapon168Require (PortCatalog.MainTree.Any (n => n.id == "maxHealth3" && n.connections.Contains ("hammer")) && PortCatalog.Find ("hammer").baseCost == 1500 && PortCatalog.Find ("hammer").baseDamage == 50 && PortCatalog.Find ("hammer").special == "rocket" && PortCatalog.Find ("hammer").areaRadius == 50 && fixture.Cost ("hammer") == 1500 && fixture.CanBuy ("hammer"), "actual owned parent/hammer price/formula/eligibility");
                app.OpenTreeInspector ("hammer", false, true);
                yield return null;
                yield return Capture ("168-03-hammer-inspector.png");
                var purchaseRefs = new Weapon168Refs (fixture.State);
                var beforePurchase = JsonUtility.ToJson (fixture.State);
                var purchaseBackupHash = ProgressionSha256 (p.profile);
                // beforeLevel is set to 0 because the baseline already required the hammer level
                // to be 0.
                var purchase = new Build160Transaction { kind = "purchase", id = "hammer", invocation = "native first-hit Inspector UI; bool not exposed", cost = fixture.Cost ("hammer"), beforeState = beforePurchase, coinsBefore = fixture.State.coins, tokensBefore = fixture.State.bossTokens, beforeLevel = 0, beforeCounter = fixture.State.achievementStats.upgradesPurchased, eligible = fixture.CanBuy ("hammer"), nativeReturnKnown = false };
                p.transactions.Add (purchase);
                yield return Press ("Inspector buy hammer");
                p.purchaseCalls++;
                p.afterPurchaseRam = JsonUtility.ToJson (fixture.State);
                // The expected purchase state subtracts 1500 coins, adds hammer at level 1, raises
                // the weapon and upgrade counters by one, and recomputes toolDamage from sword
                // damage times 10 plus hammer damage, times one plus the damageBoost1 effect.
                expected = JsonUtility.FromJson<PortState> (beforePurchase);
                expected.coins -= 1500;
                expected.weaponUpgrades.Add (new PortLevel ("hammer", 1));
                expected.achievementStats.weaponsUnlocked += 1;
                expected.achievementStats.upgradesPurchased += 1;
                expected.toolDamage = (PortCatalog.Find ("sword").baseDamage * 10 + PortCatalog.Find ("hammer").baseDamage) * (1f + PortCatalog.Find ("damageBoost1").effect);
                expected.lastSaveTimeUtcTicks = fixture.State.lastSaveTimeUtcTicks;
                purchase.afterState = p.afterPurchaseRam;
                purchase.coinsAfter = fixture.State.coins;
                purchase.tokensAfter = fixture.State.bossTokens;
                purchase.afterLevel = fixture.Level ("hammer");
                purchase.afterCounter = fixture.State.achievementStats.upgradesPurchased;
                purchase.profileHash = ProgressionSha256 (p.profile);
                p.weaponPurchaseMatched = purchase.committed = JsonUtility.ToJson (expected) == p.afterPurchaseRam && purchaseRefs.Matches (fixture.State, fixture.State.weaponUpgrades) && ProfileMatchesState () && ProgressionSha256 (p.profile + ".bak") == purchaseBackupHash && p.purchaseCalls == 1;
                // Worked numbers: 1090 + 500 − 1500 leaves 90 coins; toolDamage must reach 275
                // from the baseline 220, within 0.001; upgradesPurchased goes from 17 to 18.
                Weapon168Require (p.weaponPurchaseMatched && fixture.State.coins == 90 && Mathf.Abs (fixture.State.toolDamage - 275f) < .001f, "one legal hammer1500/weaponcounter1/buy18/tool275/HP0 exact full State and persisted P/B");
                app.Refresh ();
                // Coin display is settled before the purchase capture.
                yield return SettleCoins ();
                yield return Capture ("168-04-purchased.png");
                yield return Press ("Inspector close");
                // These row signatures are taken after both transactions and compared again after
                // the reload, so combat and reload must leave the upgrade and achievement rows
                // unchanged.
                p.sourceNormalRows = LevelSignatureWeapon168 (fixture.State.normalUpgrades);
                p.sourceWeaponRows = LevelSignatureWeapon168 (fixture.State.weaponUpgrades);
                p.sourceClaimRows = LevelSignatureWeapon168 (fixture.State.claimedAchievements);
                p.claimPurchaseMatched = p.claimMatched && p.weaponPurchaseMatched && p.transactions.Count == 2;
                p.totalSpent = 1500;
                p.preCombatCoins = fixture.State.coins;
                p.preCombatHealth = fixture.State.currentHealth;
                p.preCombatMaxHealth = fixture.State.maxHealth;
                p.preCombatAttackSpeed = fixture.State.attackSpeed;
                p.preCombatToolDamage = fixture.State.toolDamage;
                p.preCombatStateJson = JsonUtility.ToJson (fixture.State);
                // The hunt starts from 0 health and 0 movement clicks; the start witness below
                // must show the game itself setting health to 400 and clicks to 10.
                p.noHealingFixture = p.preCombatHealth == 0 && fixture.State.movementClicks == 0;
                Weapon168Require (p.claimPurchaseMatched && p.noHealingFixture, "exactly one claim/one purchase committed before ordinary hunt");
                int attempt = 1;
                // startWall is measured from started, and the 240 second budget of the combat loop
                // is counted from it.
                activeHunt = new Weapon168Hunt { index = 1, stage = 1, startWall = Time.realtimeSinceStartup - started, coinsBefore = fixture.State.coins };
                p.hunts.Add (activeHunt);
                // lastMoveCore starts far in the past so the first move is not held back by the
                // three-second spacing.
                lastMoveCore = -100f;
                yield return Press ("Start Combat");
                yield return null;
                // If a combat choice is pending after Start, a buff is chosen first; otherwise
                // combat would not begin.
                if (fixture.State.pendingCombatChoice) {
                    yield return Settle ();
                    yield return Press ("Choose buff");
                    yield return null;
                }
                // Waits up to three real seconds for both inCombat and the combat screen.
                float startDeadline = Time.realtimeSinceStartup + 3f;
                while ((!fixture.State.inCombat || app.currentScreen != "combat") && Time.realtimeSinceStartup < startDeadline) {
                    yield return null;
                }
                // The start count recorded on activeHunt must be exactly one, on stage 1, with no
                // overlay.
                Weapon168Require (fixture.State.inCombat && activeHunt.starts == 1 && fixture.State.currentStageLevel == 1 && app.overlay == null, "one ordinary native Start/normal App screen");
                activeHunt.startCore = fixture.State.combatTimer;
                activeHunt.startClicks = fixture.State.movementClicks;
                // The start values recorded on activeHunt must show 400 health, 10 clicks,
                // capacity 10 and a combat timer of 0.
                p.beginWitnessMatched = activeHunt.nativeStartHealth == 400 && activeHunt.nativeStartClicks == 10 && activeHunt.nativeStartCapacity == 10 && activeHunt.nativeStartCore == 0;
                Weapon168Require (p.beginWitnessMatched, "actual native Start event400HP/10click refill witness before subsequent Core frames");
                // The loop runs while combat lasts and less than 240 real seconds have passed
                // since the hunt began.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started - activeHunt.startWall < 240f) {
                    RequireHealthy ();
                    var st = fixture.State;
                    Weapon168Require (fixture.enabled && app.enabled && !original.enabled && !fixture.KeyboardMoving && string.IsNullOrEmpty (st.activeSkill), "normal single App/Core ownership, mouse-only no skills");
                    // attempt stays 1, so only movement pointers from this single hunt that have
                    // not yet arrived are checked.
                    foreach (var pointer in p.pointers.Where (m => m.hunt == attempt && m.movement && !m.actualMove)) {
                        float distance = Vector2.Distance (new Vector2 (st.player.x, st.player.y), new Vector2 (pointer.x, pointer.y));
                        // A movement click counts as really moved only once the player has come
                        // within 16 units of the clicked point; it is recorded once and then
                        // skipped.
                        if (distance <= 16f) {
                            pointer.actualMove = true;
                            pointer.observedFrame = Time.frameCount;
                            pointer.observedX = st.player.x;
                            pointer.observedY = st.player.y;
                            pointer.distance = distance;
                        }
                    }
                    // orbital may be null; the witness then records 0 orbital damage and cannot
                    // match.
                    var orbital = st.orbitals.FirstOrDefault (o => o.weaponId == "hammer" && o.special == "rocket");
                    // ToArray takes a snapshot of the live hammer rockets this frame; each rocket
                    // id is recorded once, and only the first 16 become witnesses.
                    foreach (var rocket in st.projectiles.Where (v => v.weaponId == "hammer" && v.special == "rocket" && v.life > 0f).ToArray ()) {
                        if (!observedAttacks.Contains (rocket.id)) {
                            observedAttacks.Add (rocket.id);
                            if (p.attackWitnesses.Count < 16) {
                                var witness = new Weapon168Attack { frame = Time.frameCount, core = st.combatTimer, wall = Time.realtimeSinceStartup - started, id = rocket.id, weaponId = rocket.weaponId, special = rocket.special, x = rocket.x, y = rocket.y, damage = rocket.damage, radius = rocket.radius, areaRadius = rocket.areaRadius, life = rocket.life, speed = new Vector2 (rocket.vx, rocket.vy).magnitude, projectileSpeed = st.projectileSpeed, orbitalDamage = orbital == null ? 0f : orbital.damage };
                                Guid rocketGuid;
                                // A witness matches when the id parses as a 32-digit GUID ("N"
                                // format), an orbital is present, damage is 50, radius 8, area 50,
                                // life at most 100, speed exactly 5 times projectileSpeed and
                                // orbital damage 50; the |= below means one match is enough.
                                witness.nativeMatched = Guid.TryParseExact (rocket.id, "N", out rocketGuid) && orbital != null && Mathf.Abs (rocket.damage - 50f) < .001f && rocket.radius == 8f && rocket.areaRadius == 50f && rocket.life <= 100f && Mathf.Abs (witness.speed - 5f * st.projectileSpeed) < .001f && orbital.damage == 50f;
                                p.attackWitnesses.Add (witness);
                                p.actualHammerAttack |= witness.nativeMatched;
                            }
                        }
                    }
                    // The rocket image is taken once, after the first matched rocket;
                    // attackCaptured stays false if no new capture was requested, so it is tried
                    // again on a later frame, and the loop ends if combat finished during the
                    // capture.
                    if (p.actualHammerAttack && !attackCaptured) {
                        int requested = captures.Requested;
                        yield return Capture ("168-05-native-rocket.png");
                        attackCaptured = captures.Requested > requested;
                        if (!fixture.State.inCombat) break;
                    }
                    // About one observation per second of combat time; nextObservation is set from
                    // the current timer, so a long frame does not create a backlog.
                    if (st.combatTimer >= nextObservation) {
                        nextObservation = st.combatTimer + 1f;
                        p.combatObservations.Add (new Weapon168CombatObservation { frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, core = st.combatTimer, level = st.playerLevel, health = st.currentHealth, maxHealth = st.maxHealth, clicks = st.movementClicks, kills = st.combatKills, coins = st.coins, xp = st.currentXP, boss = st.bossSpawned });
                    }
                    var hero = new Vector2 (st.player.x, st.player.y);
                    var enemies = st.enemies.Where (e => e.health > 0f).ToArray ();
                    // threatened guarantees at least one live enemy, so the Min over enemies below
                    // never runs on an empty list.
                    bool threatened = enemies.Any (e => Vector2.Distance (hero, new Vector2 (e.x, e.y)) < 160f);
                    bool arrived = Vector2.Distance (hero, new Vector2 (st.player.targetX, st.player.targetY)) < 3f;
                    // A move needs a threat, the hero within 3 units of its target, and clicks
                    // left; below that, boss or more than 2 clicks keeps two clicks in reserve
                    // until the boss appears, and moves are at least 3 combat seconds apart.
                    if (threatened && arrived && st.movementClicks > 0) {
                        if (st.bossSpawned || st.movementClicks > 2) {
                            if (st.combatTimer - lastMoveCore >= 3f) {
                                // Candidates are the four corners inset 80 units; corners within
                                // 160 units of the hero are dropped, and the one whose nearest
                                // enemy is farthest wins. Example: a hero at (100, 100) drops (80,
                                // 80), and the other three are ranked.
                                var corner = new []{ new Vector2 (80f, 80f), new Vector2 (fixture.OriginalCanvasWidth - 80f, 80f), new Vector2 (fixture.OriginalCanvasWidth - 80f, fixture.OriginalCanvasHeight - 80f), new Vector2 (80f, fixture.OriginalCanvasHeight - 80f) }.Where (v => Vector2.Distance (hero, v) > 160f).OrderByDescending (v => enemies.Min (e => Vector2.Distance (v, new Vector2 (e.x, e.y)))).First ();
                                Move (corner);
                            }
                        }
                    }
                    yield return null;
                }
                // Still in combat after the loop means the 240 second budget ran out; one Exit
                // Combat press is made, and exit fields are only recorded when exactly one exit
                // was counted.
                if (fixture.State.inCombat) {
                    p.budgetLimited = true;
                    yield return Press ("Exit Combat");
                    if (p.nativeExits == 1) {
                        yield return Settle ();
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
                        yield return Capture ("168-06-bounded-exit.png");
                    }
                }
                // Without a bounded exit, the hunt must have settled as death or victory, and the
                // matching modal, bossResult or death, must open within three real seconds.
                if (!p.boundedExit) {
                    Weapon168Require (activeHunt.settled && (activeHunt.outcome == "death" || activeHunt.outcome == "victory"), "actual native result event");
                    p.operation = "native result wait";
                    var resultDeadline = Time.realtimeSinceStartup + 3f;
                    string resultModal = activeHunt.outcome == "victory" ? "bossResult" : "death";
                    while (app.modalId != resultModal && Time.realtimeSinceStartup < resultDeadline) {
                        yield return null;
                    }
                    activeHunt.resultSeen = app.overlay != null && app.modalId == resultModal;
                    Weapon168Require (activeHunt.resultSeen, "native ResultNextFrame");
                    yield return Settle ();
                    yield return Capture ("168-06-native-result.png");
                    // A victory also needs exactly one boss spawn and one boss kill, and then the
                    // bossResult modal must close by itself within six seconds; a death instead
                    // needs the Return to Skill Tree press.
                    if (activeHunt.outcome == "victory") {
                        Weapon168Require (activeHunt.bossSpawns == 1 && activeHunt.bossKills == 1, "native boss CreatureEvent defeat before victory");
                        float victoryDeadline = Time.realtimeSinceStartup + 6f;
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup < victoryDeadline) {
                            yield return null;
                        }
                        activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat;
                        Weapon168Require (activeHunt.naturalHub, "actual native VictoryReturn");
                    } else {
                        yield return Press ("Return to Skill Tree");
                        yield return Settle ();
                        activeHunt.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat;
                        Weapon168Require (activeHunt.naturalHub, "one actual native Death Return reaches hub");
                    }
                }
                Weapon168Require (app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree", "settled final hub");
                // The three saves are joined with &&, so a later one is skipped once an earlier
                // one returns false.
                Weapon168Require (legacy.TryCommitPendingVictory () && journal.TrySave () && fixture.TrySave (), "actual final Chronicle/Journal/Profile checkpoints");
                // && binds tighter than ||: with no settlement, JournalReady alone is enough;
                // otherwise the journal must also be Ready and viewing Primary.
                p.journalCheckpointReady = JournalReady () && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                p.finalStateJson = JsonUtility.ToJson (fixture.State);
                p.finalProfileJson = File.ReadAllText (p.profile);
                p.finalProfileHash = ProgressionSha256 (p.profile);
                // The "<missing>" marker lets a chronicle that is absent both before and after the
                // reload compare as equal.
                p.finalChronicleHash = File.Exists (p.profile + ".chronicle.json") ? ProgressionSha256 (p.profile + ".chronicle.json") : "<missing>";
                // The disk profile is parsed and serialized again so only content, not formatting,
                // is compared with the state in memory.
                p.profileCheckpointMatched = JsonUtility.ToJson (JsonUtility.FromJson<PortState> (p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicle = ChronicleSummary ();
                p.finalJournal = JournalJson ();
                p.finalJournalHash = JournalHash ();
                p.finalDig = JsonUtility.ToJson (dig.State);
                p.finalTrail = TrailSummary ();
                Weapon168Require (p.profileCheckpointMatched && p.journalCheckpointReady, "already committed disk/RAM and clean ready Journal before reload");
                PortLegacyJourneySave chronicle = File.Exists (p.profile + ".chronicle.json") ? JsonUtility.FromJson<PortLegacyJourneySave> (File.ReadAllText (p.profile + ".chronicle.json")) : null;
                p.victoryReceipts = chronicle == null || chronicle.victoryReceipts == null ? new List<string> () : chronicle.victoryReceipts.ToList ();
                // Receipts must equal the victory count, each parse as an "N" GUID, be distinct,
                // match CompletedStages, and include stage 1 when any victory exists. Example:
                // after a death, zero receipts and zero completed stages pass.
                p.victoryReceiptMatched = p.victoryReceipts.Count == p.nativeVictories && p.victoryReceipts.All (x => { Guid receiptGuid; return Guid.TryParseExact (x, "N", out receiptGuid); }) && p.victoryReceipts.Distinct ().Count () == p.victoryReceipts.Count && legacy.CompletedStages == p.nativeVictories && (p.nativeVictories == 0 || legacy.HasCompletedStage (1));
                if (p.nativeVictories > 0) p.hunts.First (h => h.outcome == "victory").receipt = p.victoryReceipts.Single ();
                p.operation = "native private Load; no second offline roll";
                // PortGame's private instance Load is called through reflection and its object
                // result cast to bool; then every service reloads and onboarding restarts, as at
                // the start.
                Weapon168Require ((bool)typeof (PortGame).GetMethod ("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (fixture, null), "native final profile Load");
                legacy.Load ();
                journal.Load ();
                dig.Load ();
                trail.Load ();
                app.BeginOnboardingProfile81 (true);
                p.reloadedStateJson = JsonUtility.ToJson (fixture.State);
                p.reloadedProfileJson = File.ReadAllText (p.profile);
                // Same normalization as for the checkpoint: the reloaded disk JSON is compared
                // with the reloaded state.
                p.profileReloadMatched = JsonUtility.ToJson (JsonUtility.FromJson<PortState> (p.reloadedProfileJson)) == p.reloadedStateJson;
                p.reloadedChronicle = ChronicleSummary ();
                p.reloadedJournal = JournalJson ();
                p.reloadedJournalHash = JournalHash ();
                p.reloadedDig = JsonUtility.ToJson (dig.State);
                p.reloadedTrail = TrailSummary ();
                p.journalReloadReady = JournalReady ();
                p.reloadedProfileHash = ProgressionSha256 (p.profile);
                p.reloadedChronicleHash = File.Exists (p.profile + ".chronicle.json") ? ProgressionSha256 (p.profile + ".chronicle.json") : "<missing>";
                // Same precedence as before: with no settlement the journal only has to be ready.
                p.journalReloadReady &= p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary;
                CheckServicesOwned ();
                var journalAfter = JsonUtility.FromJson<PortJournalSave> (p.reloadedJournal).records;
                var journalBefore = JsonUtility.FromJson<PortJournalSave> (p.sourceJournal).records;
                // Every source journal record must still sit at the same index with the same id,
                // encounters and defeats; new records may only follow. Example: 3 source records
                // and 5 reloaded records compare the first 3.
                p.sourceJournalPrefixPreserved = journalAfter.Count >= journalBefore.Count && journalBefore.Select ((r, i) => journalAfter [i].id == r.id && journalAfter [i].encounters == r.encounters && journalAfter [i].defeats == r.defeats).All (ok => ok);
                // Profile, chronicle, journal, excavation and trail must be identical before and
                // after the reload; excavation stays fresh and the trail stays off, with neither
                // of their files written.
                p.fiveServicesReloadMatched = p.fiveServicesOwned && p.sourceJournalPrefixPreserved && p.profileReloadMatched && p.finalStateJson == p.reloadedStateJson && p.finalChronicle == p.reloadedChronicle && p.finalChronicleHash == p.reloadedChronicleHash && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.journalReloadReady && p.finalDig == p.reloadedDig && dig.StorageState == PortDigStorageState.Fresh && !File.Exists (p.profile + ".excavation.json") && p.finalTrail == p.reloadedTrail && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory && !File.Exists (p.profile + ".fieldtrail.json");
                p.finalOfflineOffer = Weapon168OfferJson (JsonUtility.FromJson<PortState> (p.finalStateJson));
                p.reloadedOfflineOffer = Weapon168OfferJson (JsonUtility.FromJson<PortState> (p.reloadedStateJson));
                // The offline offer must be unchanged from the initial state through final and
                // reloaded states, with no offline claim made.
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0;
                // The claimed count of 3 is the source's 2 plus kill_50, and the claim rows must
                // equal the signature recorded after the purchase.
                p.exactlyOneClaim = p.claimCalls == 1 && fixture.State.achievementStats.claimedCount == 3 && fixture.State.claimedAchievements.Count == 3 && fixture.Level ("kill_50") == 1 && LevelSignatureWeapon168 (fixture.State.claimedAchievements) == p.sourceClaimRows;
                // upgradesPurchased 18 is the source's 17 plus the hammer, weaponsUnlocked goes
                // from 0 to 1, and the normal and weapon rows must match their post-purchase
                // signatures.
                p.exactlyOnePurchase = p.purchaseCalls == 1 && fixture.State.achievementStats.upgradesPurchased == 18 && fixture.State.achievementStats.weaponsUnlocked == 1 && LevelSignatureWeapon168 (fixture.State.normalUpgrades) == p.sourceNormalRows && LevelSignatureWeapon168 (fixture.State.weaponUpgrades) == p.sourceWeaponRows && p.transactions.Count == 2 && p.totalSpent == 1500;
                // Every movement pointer must have been accepted and matched, cost exactly one
                // click, and obey the same reserve rule as the loop; at most 10 may exist, and at
                // least one must have really moved.
                p.finiteClicksMatched = p.hunts.Count == 1 && p.hunts [0].startClicks == 10 && p.pointers.Count (m => m.movement) <= 10 && p.pointers.Where (m => m.movement).All (m => m.accepted && m.matched && m.beforeClicks > 0 && m.afterClicks == m.beforeClicks - 1 && (m.bossSpawned || m.beforeClicks > 2)) && p.pointers.Any (m => m.movement && m.actualMove);
                p.nativeWin = p.nativeStarts == 1 && p.nativeVictories == 1 && p.nativeDeaths == 0 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.nativeDeath = p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 1 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                // The three outcomes exclude one another: victory, death, or a bounded exit with
                // no victory, death or settlement and exactly one exit.
                p.outcomeMatched = p.nativeWin || p.nativeDeath || p.boundedExit && p.normalExit && p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 0 && p.settlements == 0 && p.nativeExits == 1;
                // goalReached needs a victory with matching receipts and one boss kill; a death or
                // bounded exit can still complete the run without it.
                p.reachedVictory = p.nativeWin && p.victoryReceiptMatched && activeHunt.bossKills == 1;
                p.goalReached = p.reachedVictory;
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                yield return Settle ();
                Weapon168Require (app.overlay == null, "explicit native reload host path has no added modal");
                yield return Capture ("168-07-reloaded-hub.png");
                // Flush waits for pending captures so the requested, written and error values
                // below are final.
                yield return captures.Flush ();
                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.profileFiles = Directory.GetFiles (output, Path.GetFileName (p.profile) + "*").ToList ();
                // Integrity joins every flag recorded during the run, together with exactly one
                // claim, no zero-cost purchases and no skill or auto calls, and requires exactly
                // seven captures requested and written with no failure.
                p.integrityComplete = p.outcomeMatched && p.copyMatched && p.sourceBaselineMatched && p.sourcePrimaryMatched && p.sourceBackupEquivalent && p.claimPurchaseMatched && p.purchasedCounterSettled && p.actualHammerAttack && p.exactlyOnePurchase && p.beginWitnessMatched && p.noHealingFixture && p.exactlyOneClaim && p.offlineOfferPreserved && p.normalUpdates && p.finiteClicksMatched && p.noPostWinHunt && p.victoryReceiptMatched && p.profileCheckpointMatched && p.fiveServicesReloadMatched && p.geometryMatched && p.zeroCostPurchases == 0 && p.skillCalls == 0 && p.claimCalls == 1 && p.autoCalls == 0 && p.entryBypassesOfflineModal && !p.normalWelcomeResumeUiProven && captures.Succeeded && captures.Requested == captures.Written && captures.Requested == 7;
                p.completed = p.integrityComplete && (p.nativeWin || p.nativeDeath || p.boundedExit);
                // The label follows priority: victory, then death, then bounded exit, otherwise
                // incomplete.
                p.outcome = p.nativeWin ? "native-stage1-victory" : p.nativeDeath ? "native-stage1-death" : p.boundedExit ? "240second-bounded-native-exit" : "incomplete";
                Weapon168Require (p.completed, "one build choice/one bounded native hunt/integrity; victory separately reported");
                RequireHealthy ();
            }
        }
    }
}
