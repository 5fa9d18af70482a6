/*
 * Runs one isolated, scripted pass over an early-game build, starting from a known save profile.
 * It first confirms a clean Welcome screen and resolution, and that save and settings paths and
 * input are isolated. It then validates a source manifest named on the command line against a
 * fixed SHA-256, copies the four-file profile family into the output directory, and binds a fresh
 * PortGame fixture and its services into the app before a native journey entry. From there one of
 * four variants runs: rewards188, health187, followup184 or the default nine-purchase Inspector
 * route. Except for rewards188, which stops after its own route, every variant then plays one
 * Stage 1 combat within a 65-second budget, settles it, reloads services and folds many p flags
 * into p.integrityComplete. Counters such as p.purchaseCalls, p.nativeStarts and p.settlements are
 * read here but updated outside this method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarlyBuildRun
        {
            /// <summary>
            /// Coroutine whose steps must run in this order: baseline checks come before any file
            /// is written, family bytes are copied and verified before the fixture exists, and the
            /// fixture is bound before the single StartJourney call. Each check goes through
            /// Early179Require with a message naming what was expected.
            /// </summary>
            internal IEnumerator RunEarly179Build()
            {
                // The run must begin on the untouched Welcome screen: no overlay, selection,
                // onboarding lease, coach, buttons or tutorial objects, and a normal time scale.
                // Mathf.Approximately is used because timeScale is a float.
                Early179Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null &&
                    es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null &&
                    app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && oldTutorial == null &&
                    oldTutorialCard == null && Mathf.Approximately(Time.timeScale, 1f),
                    "clean Welcome/guide/input baseline");
                // Accepts either a 1600x900 or a 1280x720 native window, but the app's layout size
                // must be 1600x900 within one unit either way. A 720 run still works in 1600x900
                // design coordinates.
                Early179Require(((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720)) &&
                    Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f,
                    "native900or720/design1600x900");
                // The override must name the startup profile, that profile must sit inside output,
                // and no file starting with its name may exist yet. The separator is appended so
                // that "C:\run2\p.json" does not pass as inside output "C:\run", and the
                // comparison ignores case.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile && Path.GetFullPath(p.startupProfile).StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Length == 0;
                // Display and language settings must point at fixed file names inside output, so
                // the run touches no shared settings files.
                p.settingsIsolated = p.displayPath == Path.Combine(output, "desktop-display119.json") && p.languagePath == Path.Combine(output, "desktop-language142.json");
                // Both the UI language and the stored language must start as German ("de"); later
                // checks compare German captions such as "FREE".
                Early179Require(p.earlyIsolation && p.settingsIsolated && p.initialLanguage == "de" && p.initialStoreLanguage == "de", "early GUID/settings/DE isolation");
                p.normalGuardsSha256 = Sha256(p.normalGuardsPath);
                // The guard file holds a bare JSON array, so it is wrapped in an object with a
                // "files" key before JsonUtility parses it into Manual150Guards. JsonUtility
                // cannot read a top-level array.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                Manual150CaptureEarlyGuards(false);
                // Exactly five guard entries are expected, and each must report beforeMatched
                // after the capture above.
                Early179Require(p.normalGuards.Count == 5 && p.normalGuards.All(guard => guard.beforeMatched), "five frozen normal guards");
                // Parks the original host and the app so their own update loops stop, and sets
                // isolatedPolicyInput so setup runs without those loops acting.
                original.enabled = false; app.enabled = false; app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                // The EventSystem and raycaster stay on so scripted pointer clicks still reach the
                // UI. sendNavigationEvents is off, so move, submit and cancel navigation cannot
                // change the selection.
                es.enabled = true; es.sendNavigationEvents = false; ray.enabled = true;
                // Recomputed from the live flags rather than assumed from the assignments above. A
                // null desktopInput or module counts as parked.
                p.inputIsolated = !original.enabled && !app.enabled && app.isolatedPolicyInput && (app.desktopInput == null || !app.desktopInput.enabled) && (module == null || !module.enabled) && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Early179Require(p.inputIsolated, "parked host/Core/App/physical inputs for exact setup");
                string[] commandArgs = Environment.GetCommandLineArgs();
                // The flag must appear exactly once and be followed by a value. For example, args
                // [..., "-portEarlyBuild179Source", "m.json"] give sourceArg + 1 inside the array,
                // and m.json becomes the manifest path.
                int sourceArg = Array.IndexOf(commandArgs, "-portEarlyBuild179Source");
                Early179Require(sourceArg >= 0 && sourceArg + 1 < commandArgs.Length && commandArgs.Count(arg => arg == "-portEarlyBuild179Source") == 1, "one exact earned178900 source manifest");
                p.sourceManifest = Path.GetFullPath(commandArgs[sourceArg + 1]);
                p.sourceManifestSha256 = Sha256(p.sourceManifest);
                // At most one variant flag may be set. health187 and rewards188 must each be
                // backed by exactly one matching command-line switch; followup184 has no such
                // switch check here.
                Early179Require(((p.health187 ? 1 : 0) + (p.followup184 ? 1 : 0) + (p.rewards188 ? 1 : 0)) <= 1 && (!p.health187 || commandArgs.Count(arg => arg == "-portEarlyHealth187") == 1) && (!p.rewards188 || commandArgs.Count(arg => arg == "-portEarlyRewards188") == 1), "one isolated variant");
                // Chooses the expected manifest file name by variant, in the precedence
                // rewards188, then health187, then followup184, then default. The hash below uses
                // the same order.
                string safeSourceLog = p.rewards188 ? "pass187-natural-health720-source.json" : p.health187 ? "pass186-natural-movement720-source.json" : p.followup184 ? "pass183-natural-earlybuild900-source.json" : "pass178-natural-firstreward900-source.json";
                string safeSourceHash = p.rewards188 ? "B2929D6FF5E63D0C25AF8481E999259FA8496757F6FEE6C9141CD95F9FC86A44" :
                    p.health187 ? "890CE6F69FFB506DB97B97D3886D5A8DF2BB974CDA5CC4C94F45ECB1300B195E" :
                    p.followup184 ? "EB75A38078BBE7FDC0E3F3EE98459D2AD0B644F509A51FFD4408BACF3719E775" :
                    "6177FFF5A6505C1EEA3680EDABF81D7D16763CC2CA890A6463B451911E6EFE17";
                // The manifest's bytes must hash to the chosen value, and its path must equal the
                // chosen file in the Logs folder four levels above Application.dataPath.
                Early179Require(p.sourceManifestSha256 == safeSourceHash && Manual150SamePath(p.sourceManifest, Path.Combine(Application.dataPath, "../../../../Logs", safeSourceLog)), "frozen source manifest");
                Early179Manifest manifest = JsonUtility.FromJson<Early179Manifest>(File.ReadAllText(p.sourceManifest));
                // The manifest version depends on the variant: 187, 186, 183 or 178. It must list
                // six files with six case-insensitively distinct paths, and its sourceDirectory
                // must be the variant's named folder beside the manifest.
                Early179Require(manifest != null && manifest.version == (p.rewards188 ? 187 :p.health187 ? 186 : (p.followup184 ? 183 : 178)) && manifest.protectedInputs == 6 && manifest.familyFiles == 4 && manifest.files != null && manifest.files.Count == 6 && manifest.files.Select(file => file.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 6 && Manual150SamePath(manifest.sourceDirectory, Path.Combine(Path.GetDirectoryName(p.sourceManifest), p.rewards188 ? "PortRuntime187Health720" : (p.health187 ? "PortRuntime186Movement720" : (p.followup184 ? "PortRuntime183Early900" : "PortRuntime178Reward900")))), "six unique exact178 inputs");
                p.sources = manifest.files; p.sourceDirectory = manifest.sourceDirectory; p.sourceProfile = manifest.sourceProfile;
                // Every listed input must sit directly in sourceDirectory, and its current bytes
                // must still hash to the recorded sha256.
                Early179Require(p.sources.All(file => Manual150SamePath(Path.GetDirectoryName(file.path), p.sourceDirectory) && Sha256(file.path) == file.sha256), "all6 actual original source hashes");
                // The profile family is the primary file plus these three suffixes; an empty
                // suffix stands for the primary itself.
                string[] suffixes = { "", ".bak", ".journal.json", ".journal.json.bak" };
                string[] family = Directory.GetFiles(p.sourceDirectory, Path.GetFileName(p.sourceProfile) + "*");
                // Exactly four files may share the profile's name prefix, one for each suffix, and
                // all four must be manifest inputs. A chronicle file must be absent. The other two
                // manifest inputs are the two reports checked next.
                Early179Require(family.Length == 4 && suffixes.All(suffix => family.Contains(p.sourceProfile + suffix)) && p.sources.Count(file => family.Contains(file.path)) == 4 && !File.Exists(p.sourceProfile + ".chronicle.json"), "exact four original source family files; no fabricated Chronicle");
                // When seven is true, the prior proof and the independent report are read under
                // the 179 names; otherwise under the 178 names.
                string priorPath = Path.Combine(p.sourceDirectory, seven ? "early-build179-proof.json" : "first-reward178-proof.json");
                string judgePath = Path.Combine(p.sourceDirectory, seven ? "independent-early-build179.json" : "independent-first-reward178.json");
                // Both reports must be manifest inputs, so their hashes were already checked
                // against the manifest.
                Early179Require(p.sources.Any(file => Manual150SamePath(file.path, priorPath)) && p.sources.Any(file => Manual150SamePath(file.path, judgePath)), "two actual178 report inputs");
                Early179Prior prior = JsonUtility.FromJson<Early179Prior>(File.ReadAllText(priorPath));
                Early179Independent judge = JsonUtility.FromJson<Early179Independent>(File.ReadAllText(judgePath));
                // The independent report must name the current SHA-256 of the prior proof, which
                // ties it to that exact file. The expected counters differ by variant: rewards188
                // expects 1 purchase and 0 claims, health187 expects 2 purchases and 1 claim, and
                // followup184 expects 9 purchases; each of these expects one start and one death.
                // The default expects a version-178 proof with one claim, one refused duplicate,
                // no combat and no purchases.
                p.sourceProven = prior.completed && prior.restored && prior.objectsDestroyed && prior.sourceUnchanged && prior.fiveServicesReloadMatched && prior.privateLoads == 2 && prior.entryCalls == 1 && judge.completed && judge.safeToClose && judge.proofSha256 == Sha256(priorPath) &&
                    (p.rewards188 ? prior.version == 179 && prior.purchaseCalls == 1 && prior.claimCalls == 0 && prior.nativeStarts == 1 && prior.nativeDeaths == 1 && prior.nativeVictories == 0 :
                    p.health187 ? prior.version == 179 && prior.purchaseCalls == 2 && prior.claimCalls == 1 && prior.nativeStarts == 1 && prior.nativeDeaths == 1 && prior.nativeVictories == 0 :
                    p.followup184 ? prior.version == 179 && prior.purchaseCalls == 9 && prior.claimCalls == 0 && prior.nativeStarts == 1 && prior.nativeDeaths == 1 && prior.nativeVictories == 0 : prior.version == 178 && prior.claimMatched && prior.duplicateRefused && prior.zeroCombat && prior.claimCalls == 1 && prior.duplicateCalls == 1 && prior.purchaseCalls == 0);
                Early179Require(p.sourceProven, "native source profile provenance");
                // Raw JSON is kept as text because later checks compare canonical forms and
                // hashes, not only parsed fields.
                p.sourceStateJson = File.ReadAllText(p.sourceProfile); p.sourceBackupStateJson = File.ReadAllText(p.sourceProfile + ".bak");
                PortState sourceState = JsonUtility.FromJson<PortState>(p.sourceStateJson);
                PortState sourceBackupState = JsonUtility.FromJson<PortState>(p.sourceBackupStateJson);
                p.sourceBackupEquivalent = Early179CanonicalState(p.sourceStateJson) == Early179CanonicalState(p.sourceBackupStateJson);
                // Models the single kill_10 claim applied to the backup: +100 coins, claimedCount
                // +1 and a kill_10 entry at level 1. It is only compared in the default branch.
                PortState backupPreClaim = JsonUtility.FromJson<PortState>(p.sourceBackupStateJson); backupPreClaim.coins += 100; backupPreClaim.achievementStats.claimedCount++; backupPreClaim.claimedAchievements.Add(new PortLevel("kill_10", 1));
                if (p.rewards188)
                {
                    // rewards188 source: exact saved numbers (930 coins, HP 0 of 250, 0 of 7
                    // clicks). The state must canonically equal the prior run's reloaded state,
                    // the file must hash to the prior's recorded profileSha256, and no output
                    // profile files may exist yet.
                    Early179Require(sourceState.coins == 930 && sourceState.currentXP == 109 && sourceState.playerLevel == 2 && sourceState.achievementStats.zombieKills == 103 && sourceState.achievementStats.totalCoinsEarned == 1030 && sourceState.achievementStats.upgradesPurchased == 14 && sourceState.achievementStats.claimedCount == 2 && sourceState.maxHealth == 250f && sourceState.currentHealth == 0f && sourceState.maxMovementClicks == 7 && sourceState.movementClicks == 0 && sourceState.maxStageUnlocked == 1 && Early179CanonicalState(p.sourceStateJson) == Early179CanonicalState(prior.reloadedStateJson) && Sha256(p.sourceProfile) == prior.profileSha256 && Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "exact earned187 with two additional unclaimed rewards");
                }
                else if (p.health187)
                {
                    // health187 source: 770 coins, HP 0 of 150, 3 of 7 clicks left and tool damage
                    // 200, held to the same prior-reload, profile-hash and empty-output
                    // conditions.
                    Early179Require(sourceState.coins == 770 && sourceState.currentXP == 1 && sourceState.playerLevel == 2 && sourceState.achievementStats.zombieKills == 67 && sourceState.achievementStats.upgradesPurchased == 13 && sourceState.achievementStats.claimedCount == 2 && sourceState.maxHealth == 150f && sourceState.currentHealth == 0f && sourceState.maxMovementClicks == 7 && sourceState.movementClicks == 3 && sourceState.maxStageUnlocked == 1 && sourceState.toolDamage == 200f && Early179CanonicalState(p.sourceStateJson) == Early179CanonicalState(prior.reloadedStateJson) && Sha256(p.sourceProfile) == prior.profileSha256 && Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "exact earned186 seven-click 770-coin source");
                }
                else if (p.followup184)
                {
                    // followup184 source: 540 coins, one kill_10 claim, HP 0 of 150, 0 of 5 clicks
                    // and tool damage 200, held to the same prior-reload, profile-hash and
                    // empty-output conditions.
                    Early179Require(sourceState.coins == 540 && sourceState.currentXP == 162 && sourceState.achievementStats.zombieKills == 54 && sourceState.achievementStats.upgradesPurchased == 11 && sourceState.achievementStats.claimedCount == 1 && sourceState.claimedAchievements.Count == 1 && sourceState.claimedAchievements[0].id == "kill_10" && sourceState.maxHealth == 150f && sourceState.currentHealth == 0f && sourceState.maxMovementClicks == 5 && sourceState.movementClicks == 0 && sourceState.maxStageUnlocked == 1 && sourceState.toolDamage == 200f && Early179CanonicalState(p.sourceStateJson) == Early179CanonicalState(prior.reloadedStateJson) && Sha256(p.sourceProfile) == prior.profileSha256 && Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "exact earned183 Primary540 and saved five-click build");
                }
                else
                {
                    // Default source: the backup must differ from the primary, hold 120 coins and
                    // no claims, and turn into the primary once the modelled claim is applied. For
                    // example, 120 + 100 = 220 coins and claimedCount 0 + 1 = 1, which the next
                    // check requires of the primary.
                    p.sourceBackupPreClaimMatched = !p.sourceBackupEquivalent && sourceBackupState.coins == 120 && sourceBackupState.achievementStats.claimedCount == 0 && sourceBackupState.claimedAchievements.Count == 0 && Early179CanonicalState(JsonUtility.ToJson(backupPreClaim)) == Early179CanonicalState(p.sourceStateJson);
                    Early179Require(p.sourceBackupPreClaimMatched && sourceState.coins == 220 && sourceState.achievementStats.claimedCount == 1 && sourceState.claimedAchievements.Count == 1 && sourceState.claimedAchievements[0].id == "kill_10" && Early179CanonicalState(p.sourceStateJson) == Early179CanonicalState(prior.reloadedStateJson) && Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "required earned Primary220/kill10; legitimate different preclaim Backup120/count0");
                }
                // Overwrite is false, so File.Copy throws if the destination already exists rather
                // than replacing an earlier copy.
                File.Copy(p.sourceManifest, Path.Combine(output, "source-manifest179.json"), false);
                p.manifestCopySha256 = Sha256(Path.Combine(output, "source-manifest179.json"));
                foreach (Early179Input file in p.sources)
                {
                    // Re-hashes each input just before copying, which narrows the gap between
                    // verification and copy.
                    Early179Require(Sha256(file.path) == file.sha256, "original hash immediately before copy");
                    // Only the four family files are copied. The destination keeps the suffix
                    // after the source profile path: ".../src/prof.json.bak" becomes p.profile +
                    // ".bak". Substring is valid because every family file was shown to be
                    // sourceProfile plus a suffix.
                    if (family.Contains(file.path)) { file.copyTo = p.profile + file.path.Substring(p.sourceProfile.Length); File.Copy(file.path, file.copyTo, false); file.copySha256 = Sha256(file.copyTo); Early179Require(file.copySha256 == file.sha256, "exact initial imported family bytes"); }
                }
                // The manifest copy and exactly four family copies must match their originals byte
                // for byte.
                p.copyMatched = p.manifestCopySha256 == p.sourceManifestSha256 && p.sources.Count(file => file.copySha256 == file.sha256) == 4;
                Early179Require(p.copyMatched, "all4 original bytes verified before native entry");
                // The fixture is created disabled so its Update does not run during setup, and it
                // saves to the copied profile in output.
                holder = new GameObject("Own earned178 early build179"); fixture = holder.AddComponent<PortGame>(); fixture.enabled = false; fixture.SavePathOverride = p.profile;
                // Application.logMessageReceived is a global Unity event, so logger sees log
                // messages from the whole player while subscribed.
                fixture.Notice += notices; fixture.Notice += app.Notify; Application.logMessageReceived += logger;
                // trail is built over both the fixture and dig, so dig must exist first.
                journal = new PortFieldJournal(fixture); dig = new PortExcavation(fixture); trail = new PortFieldTrail(fixture, dig);
                legacy = new PortLegacyJourney(fixture, null); fixture.LegacyJourney = legacy;
                // Onboarding is disposed before the app's game and services are swapped to the
                // fixture and its services.
                app.DisposeOnboarding81(); app.game = fixture; app.legacyJourney = legacy; app.fieldJournal = journal; app.excavation = dig; app.fieldTrail = trail; legacy.Changed += app.ChronicleChanged;
                // bound records that the handlers are attached. entryCalls is raised before the
                // call so the next check can demand exactly one entry.
                fixture.CombatEvent += app.HandleCombatEvent; fixture.CombatEvent += combat; fixture.CreatureEvent += creature; bound = true; p.entryCalls++;
                // The reflective call's result must be a boxed true; null or any non-bool result
                // counts as not accepted.
                p.nativeStartJourneyAccepted = app.Call("StartJourney") is bool journeyStarted && journeyStarted;
                Early179Require(p.nativeStartJourneyAccepted && p.entryCalls == 1, "one disclosed native Journey entry, no Welcome/offline modal claim");
                // The state right after entry must canonically equal the source primary.
                p.entryStateJson = JsonUtility.ToJson(fixture.State); p.initialSourceDeltaWhitelisted = Early179CanonicalState(p.entryStateJson) == Early179CanonicalState(p.sourceStateJson);
                // The imported .bak must now be byte-identical to the source primary profile.
                Early179Require(p.initialSourceDeltaWhitelisted && Sha256(p.profile + ".bak") == Sha256(p.sourceProfile), "native timestamp/pending-offer-only entry and Backup sourcePrimary220");
                // Invokes the fixture's non-public instance Load by reflection and requires it to
                // return true. privateLoads is only raised after that succeeds.
                Early179Require((bool)typeof(PortGame).GetMethod("Load", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(fixture, null), "actual private entry Profile Load"); p.privateLoads++;
                // After all four services load, the state must match the entry JSON exactly, as
                // plain text rather than canonically, and the guards must still be intact.
                legacy.Load(); journal.Load(); dig.Load(); trail.Load(); p.entryLoadedStateJson = JsonUtility.ToJson(fixture.State); p.entryPrivateLoadMatched = p.entryLoadedStateJson == p.entryStateJson && Early179GuardsIntact();
                app.ShowScreen("skillTree"); app.BeginOnboardingProfile81(true); app.Refresh();
                p.initialStateJson = JsonUtility.ToJson(fixture.State); p.initialOfflineOffer = Early179OfferSha(fixture.State);
                // The source journal is round-tripped through PortJournalSave so its text takes
                // the same JsonUtility form as the live snapshot compared later.
                p.sourceClaimRows = Early179ClaimRows(fixture.State.claimedAchievements); p.sourceJournal = JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(File.ReadAllText(p.sourceProfile + ".journal.json"))); p.initialJournalHash = Early179JournalFileSha();
                Early179CaptureGuards();
                // The rewards188 variant hands everything after setup to its own route and then
                // ends this coroutine with yield break. The shared combat and integrity steps
                // below never run for it here.
                if (p.rewards188)
                {
                    p.sourceBaselineMatched = p.entryPrivateLoadMatched && p.initialStateJson == p.entryLoadedStateJson && Early188SourceMatched() && Early179HubModalAbsent() &&
                        Early179JournalSnapshot() == p.sourceJournal && p.initialJournalHash == Sha256(p.sourceProfile + ".journal.json") && legacy.TotalVictories == 0;
                    p.sourcePrimaryMatched = p.initialSourceDeltaWhitelisted && p.sourceBaselineMatched; p.setupParked = !fixture.enabled && !app.enabled && !original.enabled;
                    Early179Require(p.sourcePrimaryMatched && p.fiveServicesOwned && p.setupParked, "earned187 load with five isolated services");
                    // Each variant route captures plannedFrames screenshots at the given rate of
                    // 30; the default route uses 7.
                    captures = new PortQaFrameCapture(output, plannedFrames, 30f);
                    yield return Early188RewardsRoute();
                    yield break;
                }
                if (p.health187)
                {
                    p.sourceBaselineMatched = p.entryPrivateLoadMatched && p.initialStateJson == p.entryLoadedStateJson && Early187SourceMatched() && Early179HubModalAbsent() &&
                        Early179JournalSnapshot() == p.sourceJournal && p.initialJournalHash == Sha256(p.sourceProfile + ".journal.json") && legacy.TotalVictories == 0;
                    p.sourcePrimaryMatched = p.initialSourceDeltaWhitelisted && p.sourceBaselineMatched; p.setupParked = !fixture.enabled && !app.enabled && !original.enabled;
                    Early179Require(p.sourcePrimaryMatched && p.fiveServicesOwned && p.setupParked, "earned186 load with five isolated services");
                    captures = new PortQaFrameCapture(output, plannedFrames, 30f);
                    // Unlike rewards188, the health187 and followup184 routes fall through to the
                    // shared combat step after their routes finish.
                    yield return Early187HealthRoute();
                }
                else if (p.followup184)
                {
                    p.sourceBaselineMatched = p.entryPrivateLoadMatched && p.initialStateJson == p.entryLoadedStateJson && Early179HubModalAbsent() && Early179JournalSnapshot() == p.sourceJournal && p.initialJournalHash == Sha256(p.sourceProfile + ".journal.json") && Early183JourneyIdentityMatchesSource();
                    p.sourcePrimaryMatched = p.initialSourceDeltaWhitelisted && p.sourceBaselineMatched; p.setupParked = !fixture.enabled && !app.enabled && !original.enabled;
                    Early179Require(p.sourcePrimaryMatched && p.fiveServicesOwned && p.setupParked, "earned183 load with five isolated services");
                    captures = new PortQaFrameCapture(output, plannedFrames, 30f);
                    yield return Early184FollowupRoute();
                }
                else
                {
                    // Default baseline: besides matching entry and journal, the loaded state must
                    // show the untouched early build. That means required XP 200, tool damage 60,
                    // attack speed 1, max health 100, 12 kills, no upgrades or skills, the
                    // standard expedition, no events, no victories and fresh dig storage.
                    p.sourceBaselineMatched = Early179CoreReady() && p.initialStateJson == p.entryLoadedStateJson && p.entryPrivateLoadMatched &&
                        Early179JournalSnapshot() == p.sourceJournal && p.initialJournalHash == Sha256(p.sourceProfile + ".journal.json") && fixture.State.requiredXP == 200 &&
                        fixture.State.toolDamage == 60f && fixture.State.attackSpeed == 1f && fixture.State.maxHealth == 100f && fixture.State.achievementStats.zombieKills == 12 &&
                        fixture.State.achievementStats.totalCoinsEarned == 120 && fixture.State.normalUpgrades.Count == 0 && fixture.State.allyUpgrades.Count == 0 &&
                        fixture.State.unlockedSkills.Count == 0 && fixture.State.selectedExpedition == "standard" && fixture.State.selectedEncounterEvent == "off" &&
                        legacy.TotalVictories == 0 && legacy.CompletedStages == 0 && Early179HubModalAbsent() && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint;
                    p.sourcePrimaryMatched = p.sourceBaselineMatched; p.setupParked = !fixture.enabled && !app.enabled && !original.enabled;
                    Early179Require(p.sourceBaselineMatched && p.fiveServicesOwned && p.setupParked, "exact earned220/XP36/12kills/sword3/claim1/intro2Inactive0 source before native choices");
                    // Confirms the catalog chain sword → attackSpeed → maxHealth1 → maxHealth2,
                    // plus the prices and effects the purchase checks below depend on. The Find
                    // calls are assumed to return a node.
                    p.catalogMatched = PortCatalog.MainTree.Any(node => node.id == "sword" && node.connections.Contains("attackSpeed")) &&
                        PortCatalog.MainTree.Any(node => node.id == "attackSpeed" && node.connections.Contains("maxHealth1")) &&
                        PortCatalog.MainTree.Any(node => node.id == "maxHealth1" && node.connections.Contains("maxHealth2")) && PortCatalog.Find("sword").baseDamage == 20f &&
                        PortCatalog.Find("sword").maxLevel == 10 && PortCatalog.Find("attackSpeed").baseCost == 50 && PortCatalog.Find("attackSpeed").effect == 0.1f &&
                        PortCatalog.Find("maxHealth1").baseCost == 50 && PortCatalog.Find("maxHealth1").effect == 50f && PortCatalog.Find("maxHealth2").baseCost == 200 &&
                        PortCatalog.Find("maxHealth2").effect == 100f;
                    Early179Require(p.catalogMatched, "exact unchanged original source prices/effects/parent chain");
                    captures = new PortQaFrameCapture(output, 7, 30f);
                    // inspectBefore keeps a reference to the state object, so the read-only check
                    // can also detect the state being replaced rather than edited.
                    p.inspectBeforeState = JsonUtility.ToJson(fixture.State); p.inspectBeforeFamily = Early179JournalFamilySnapshot(); PortState inspectBefore = fixture.State;
                    app.FocusTreeExplorerNode("sword", false); yield return FrameCapture();
                    yield return PortClickScene("Node sword");
                    p.inspectAfterState = JsonUtility.ToJson(fixture.State); p.inspectAfterFamily = Early179JournalFamilySnapshot();
                    // Opening the Inspector on sword must leave the same state object, the same
                    // state JSON and the same journal family files.
                    p.initialInspectReadOnly = ReferenceEquals(fixture.State, inspectBefore) && p.inspectBeforeState == p.inspectAfterState && p.inspectBeforeFamily == p.inspectAfterFamily && app.treeInspector != null && app.inspectedNodeId == "sword";
                    app.Refresh(); app.UpdateTreeInspector(); p.freeCaption = SemanticVisible(SemanticInspectorAction184());
                    p.freeCaptionSeen = p.initialInspectReadOnly && p.freeCaption == "FREE" && SemanticNodePresent184("attackSpeed") && Early179CoreReady();
                    Early179Require(p.freeCaptionSeen, "actual native sword3 right-click Inspector read-only plus tree FREE/health-link choice");
                    // The initial-choice screenshot is taken only at 900 height, so the 720 run
                    // requests one frame fewer here.
                    if (p.height == 900) yield return PortCapture("179-00-initial-choice.png");
                    yield return SemanticInspector184();
                    Early179Require(PortLocalization142.Language == "de" && Early179CoreReady() && SemanticVisible(SemanticInspectorAction184()) == "FREE", "same source DE choice before all purchases");
                    // Seven free commits take sword from level 3 to 10. Each pass requires level 3
                    // + free at cost 0; for example, free = 6 expects level 9 before the last
                    // click.
                    for (int free = 0; free < 7; free++)
                    {
                        Early179Require(fixture.Level("sword") == 3 + free && fixture.Cost("sword") == 0, "original next free sword level");
                        yield return SemanticClick184("sword");
                    }
                    p.masteredCaption = SemanticVisible(SemanticInspectorAction184());
                    // After the seventh commit, level 10 equals the catalog maxLevel. The caption
                    // must read MASTERED, buying must be refused and the button disabled. Coins
                    // stay at 220, and upgradesPurchased must read 9, which shows the free commits
                    // were counted.
                    p.masteredCaptionSeen = fixture.Level("sword") == 10 && p.masteredCaption == "MASTERED" && p.masteredCaption != "FREE" && !fixture.CanBuy("sword") &&
                        !app.inspectorBuy.IsInteractable() && fixture.State.coins == 220 && fixture.State.achievementStats.upgradesPurchased == 9;
                    Early179Require(p.masteredCaptionSeen && p.freePurchases == 7 && p.zeroCostPurchases == 7, "seven actual free Inspector commits/sword10/MASTERED notFREE");
                    yield return PortCapture("179-01-sword-max.png");
                    yield return PortClickScene("Inspector close");
                    yield return SemanticFocus184("attackSpeed");
                    // The two paid parents each cost 50, so coins go from 220 to 170 to 120.
                    Early179Require(fixture.Cost("attackSpeed") == 50 && fixture.CanBuy("attackSpeed"), "native speed50 eligibility");
                    yield return SemanticClick184("attackSpeed");
                    yield return SemanticFocus184("maxHealth1");
                    Early179Require(fixture.Cost("maxHealth1") == 50 && fixture.CanBuy("maxHealth1"), "native first health50 eligibility");
                    yield return SemanticClick184("maxHealth1");
                    yield return SemanticFocus184("maxHealth2");
                    // maxHealth2 is visible and unlocked but costs 200 against 120 coins, so
                    // buying must be refused and the Inspector button disabled without any state
                    // change.
                    p.unaffordableNextSeen = Early179CoreReady() && fixture.Level("maxHealth2") == 0 && fixture.Cost("maxHealth2") == 200 && fixture.IsVisible("maxHealth2") && fixture.IsUnlocked("maxHealth2") &&
                        !fixture.CanBuy("maxHealth2") && app.inspectorBuy != null && !app.inspectorBuy.IsInteractable() && fixture.State.coins == 120;
                    // Expected totals: 9 purchases (7 free, 2 paid), 100 spent and
                    // upgradesPurchased 11. Attack speed rises from 1 to 1.1 and max health from
                    // 100 to 150, matching the 0.1 and 50 catalog effects. Health stays 0 and the
                    // claims are unchanged.
                    p.purchasesMatched = p.purchaseCalls == 9 && p.freePurchases == 7 && p.paidPurchases == 2 && p.zeroCostPurchases == 7 && p.totalSpent == 100 && p.transactions.Count == 9 &&
                        p.transactions.All(transaction => transaction.committed && transaction.refsMatched) && fixture.State.achievementStats.upgradesPurchased == 11 && fixture.Level("sword") == 10 &&
                        fixture.Level("attackSpeed") == 1 && fixture.Level("maxHealth1") == 1 && fixture.State.toolDamage == 200f && Mathf.Abs(fixture.State.attackSpeed - 1.1f) < 0.0001f &&
                        fixture.State.maxHealth == 150f && fixture.State.currentHealth == 0f && fixture.State.maxMovementClicks == 5 && Early179ClaimsUnchanged();
                    Early179Require(p.unaffordableNextSeen && p.purchasesMatched && p.healthNavigationReadOnly && p.navigation.Count == 3, "exact nine native purchases/two paid source parents and readonly unaffordable200 next step");
                    yield return Early179ShowNextStep();
                    yield return PortCapture("179-02-paid-build-next.png");
                    yield return PortClickScene("Inspector close");
                }
                // Stores the normal and weapon upgrade rows so the post-combat check can confirm
                // combat left them unchanged.
                p.sourceNormalRows = Early179ClaimRows(fixture.State.normalUpgrades); p.sourceWeaponRows = Early179ClaimRows(fixture.State.weaponUpgrades);
                p.preCombatStateJson = JsonUtility.ToJson(fixture.State); p.preCombatCoins = fixture.State.coins; p.preCombatHealth = fixture.State.currentHealth;
                p.preCombatMaxHealth = fixture.State.maxHealth; p.preCombatAttackSpeed = fixture.State.attackSpeed; p.preCombatToolDamage = fixture.State.toolDamage;
                // The saved build must start combat at HP 0. Clicks must be 3 for health187 and 0
                // otherwise.
                p.noHealingFixture = p.preCombatHealth == 0f && fixture.State.movementClicks == (p.health187 ? 3 : 0);
                Early179Require(p.noHealingFixture && p.preCombatCoins == plannedCoins && Early179GuardsIntact(), "saved paid build HP0 before native Begin only");
                // From here the fixture and app run their normal updates; the original host stays
                // parked.
                app.enabled = true; fixture.enabled = true;
                p.normalUpdates = app.enabled && fixture.enabled && !original.enabled;
                // Wall times are stored relative to started, and coinsBefore records the purse at
                // the start of the hunt.
                activeHunt = new Early179Hunt { index = 1, stage = 1, startWall = Time.realtimeSinceStartup - started, coinsBefore = fixture.State.coins };
                p.hunts.Add(activeHunt);
                yield return PortClickScene("Start Combat");
                yield return null;
                // If starting combat raised a buff choice, it is answered through the scene UI
                // before the wait below.
                if (fixture.State.pendingCombatChoice)
                {
                    yield return PortClickScene("Choose buff");
                    yield return null;
                }
                // Allows 3 real seconds for the fixture to enter combat and the app to show the
                // combat screen.
                float deadline = Time.realtimeSinceStartup + 3f;
                while ((!fixture.State.inCombat || app.currentScreen != "combat") && Time.realtimeSinceStartup < deadline) yield return null;
                Early179Require(fixture.State.inCombat && activeHunt.starts == 1 && app.overlay == null && fixture.State.currentStageLevel == 1, "one actual ordinary native Stage1 combat");
                activeHunt.startCore = fixture.State.combatTimer; activeHunt.startClicks = fixture.State.movementClicks;
                // The start values are recorded on activeHunt outside this method. HP, clicks and
                // capacity must equal the planned values, the core timer must be 0, and the state
                // snapshot must show tool damage 200 and attack speed 1.1.
                p.beginWitnessMatched = activeHunt.nativeStartHealth == plannedHealth && activeHunt.nativeStartClicks == plannedCapacity && activeHunt.nativeStartCapacity == plannedCapacity && activeHunt.nativeStartCore == 0f &&
                    JsonUtility.FromJson<PortState>(activeHunt.nativeStartRam).toolDamage == 200f && Mathf.Abs(JsonUtility.FromJson<PortState>(activeHunt.nativeStartRam).attackSpeed - 1.1f) < 0.0001f;
                Early179Require(p.beginWitnessMatched, "native Begin expected HP/cap/timer0/tool200/AS1.1, no fixture");
                // The hunt runs until combat ends on its own or 65 real seconds have passed since
                // the hunt started.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started - activeHunt.startWall < 65f)
                {
                    Early179Manifest179();
                    PortState state = fixture.State;
                    // Each frame must keep the normal app and fixture without the original host,
                    // keyboard movement, skills, auto combat, focus hunts, events or claim
                    // changes.
                    Early179Require(fixture.enabled && app.enabled && !original.enabled && !fixture.KeyboardMoving && string.IsNullOrEmpty(state.activeSkill) && !state.autoCombat.active && state.activeExpedition == "standard" &&
                        state.selectedEncounterEvent == "off" && !fixture.FocusHuntActive112 && !fixture.PendingFocus112 && Early179ClaimsUnchanged(), "normal single App/Core/services, original Stage1, no held/keyboard/skills/Auto/focus/event/claims");
                    foreach (Early179Pointer pending in p.pointers.Where(entry => entry.movement && !entry.actualMove))
                    {
                        float distance = Vector2.Distance(new Vector2(state.player.x, state.player.y), new Vector2(pending.x, pending.y));
                        // A movement pointer is marked as actually moved once the player is more
                        // than 16 units from the point stored on its record. The frame, position
                        // and distance are saved.
                        if (distance > 16f) { pending.actualMove = true; pending.observedFrame = Time.frameCount; pending.observedX = state.player.x; pending.observedY = state.player.y; pending.distance = distance; }
                    }
                    // Only one combat screenshot is taken, on the first frame after any movement
                    // click has shown real displacement.
                    if (!combatCaptured && p.pointers.Any(pointer => pointer.movement && pointer.actualMove))
                    {
                        yield return PortCapture("179-03-native-combat.png");
                        combatCaptured = true;
                    }
                    // Samples at most once per core second. A sample at timer 2.3 sets the next
                    // one for 3.3 or later.
                    if (state.combatTimer >= nextObservation)
                    {
                        nextObservation = state.combatTimer + 1f;
                        p.combatObservations.Add(new Early179CombatObservation { frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, core = state.combatTimer, level = state.playerLevel, health = state.currentHealth, maxHealth = state.maxHealth, clicks = state.movementClicks, kills = state.combatKills, coins = state.coins, xp = state.currentXP, boss = state.bossSpawned });
                    }
                    int moves = p.pointers.Count(pointer => pointer.movement);
                    Vector2 hero = new Vector2(state.player.x, state.player.y);
                    PortEnemy[] enemies = state.enemies.Where(enemy => enemy.health > 0f).ToArray();
                    bool opening = moves == 0 && state.combatTimer >= 0.2f;
                    bool threatened = enemies.Any(enemy => Early179EnemyClose(hero, enemy));
                    bool arrived = Vector2.Distance(hero, new Vector2(state.player.targetX, state.player.targetY)) < 3f;
                    // Moves only while clicks remain below the planned count and at least 3 core
                    // seconds after the last move. The last click is kept for the boss: it may be
                    // used only after the boss spawns, so 2 clicks left without a boss allows a
                    // move and 1 does not. A move also needs either the opening (no moves yet, 0.2
                    // s in) or an enemy close while the player has reached its previous target
                    // within 3 units.
                    if (moves < plannedCapacity && state.movementClicks > 0 && (state.bossSpawned || state.movementClicks > 1) && state.combatTimer - lastMoveCore >= 3f && (opening || threatened && arrived))
                    {
                        float width = fixture.OriginalCanvasWidth; float height = fixture.OriginalCanvasHeight;
                        // Candidates are the four canvas corners inset by 80 units. Those that
                        // fail Early179CornerSafe are dropped and the one ranked highest by
                        // Early179CornerDistance is taken. First throws InvalidOperationException
                        // if no corner remains.
                        Vector2 corner = new[] { new Vector2(80f, 80f), new Vector2(width - 80f, 80f), new Vector2(width - 80f, height - 80f), new Vector2(80f, height - 80f) }
                            .Where(candidate => Early179CornerSafe(hero, enemies, candidate)).OrderByDescending(candidate => Early179CornerDistance(enemies, candidate)).First();
                        yield return Early179MoveClick(corner);
                    }
                    yield return null;
                }
                Early179Require(combatCaptured, "native combat plus actual finite destination displacement captured");
                // Still in combat means the 65-second budget ran out, so the hunt is ended through
                // the native Exit Combat button.
                if (fixture.State.inCombat)
                {
                    p.budgetLimited = true;
                    yield return PortClickScene("Exit Combat");
                    // Results are recorded only when exactly one native exit was counted;
                    // otherwise boundedExit stays false and the natural-result check below
                    // applies.
                    if (p.nativeExits == 1)
                    {
                        yield return FrameCapture();
                        p.normalExit = !fixture.State.inCombat && app.overlay == null && app.currentScreen == "skillTree";
                        activeHunt.naturalHub = p.normalExit; p.boundedExit = p.normalExit; activeHunt.outcome = "bounded-native-exit";
                        activeHunt.endWall = Time.realtimeSinceStartup - started; activeHunt.endCore = fixture.State.combatTimer; activeHunt.endClicks = fixture.State.movementClicks;
                        activeHunt.kills = fixture.State.combatKills; activeHunt.health = fixture.State.currentHealth; activeHunt.coinsAfter = fixture.State.coins; activeHunt.combatCoins = fixture.State.combatCoins;
                        yield return PortCapture("179-04-bounded-exit.png");
                    }
                }
                if (!p.boundedExit)
                {
                    // A natural finish must have been settled as a death or a victory by the event
                    // handlers.
                    Early179Require(activeHunt.settled && (activeHunt.outcome == "death" || activeHunt.outcome == "victory"), "actual native natural result event");
                    deadline = Time.realtimeSinceStartup + 3f;
                    // A victory is expected to show the bossResult modal and a death the death
                    // modal, within 3 real seconds.
                    string resultModal = activeHunt.outcome == "victory" ? "bossResult" : "death";
                    while (app.modalId != resultModal && Time.realtimeSinceStartup < deadline) yield return null;
                    activeHunt.resultSeen = app.overlay != null && app.modalId == resultModal;
                    Early179Require(activeHunt.resultSeen, "actual native ResultNextFrame modal");
                    yield return FrameCapture();
                    yield return PortCapture("179-04-native-result.png");
                    if (activeHunt.outcome == "victory")
                    {
                        Early179Require(activeHunt.bossSpawns == 1 && activeHunt.bossKills == 1, "real native boss spawn/defeat before authentic victory");
                        // The victory modal is given up to 6 seconds to return to the Hub by
                        // itself. A death needs the explicit Return click.
                        deadline = Time.realtimeSinceStartup + 6f;
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup < deadline) yield return null;
                    }
                    else
                    {
                        yield return PortClickScene("Return to Skill Tree");
                    }
                    activeHunt.naturalHub = app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree";
                    Early179Require(activeHunt.naturalHub, "normal native result Return/VictoryReturn reaches Hub");
                }
                // Reloads the services from disk so the checks below see persisted values, not
                // only in-memory ones.
                Early179ReloadServices();
                // followup184 performs one claim during its route, so it expects one claim call;
                // every other variant expects none.
                p.noNewClaims = Early179ClaimsUnchanged() && p.claimCalls == (p.followup184 ? 1 : 0);
                if (!seven)
                {
                    // Uses &= so a failure recorded earlier stays failed. Combat must not have
                    // changed the nine purchases, the stored upgrade rows, the unbought maxHealth2
                    // or the 5-click capacity.
                    p.purchasesMatched &= p.purchaseCalls == 9 && p.zeroCostPurchases == 7 && p.totalSpent == 100 && fixture.State.achievementStats.upgradesPurchased == 11 && fixture.State.achievementStats.weaponsUnlocked == 0 &&
                        Early179ClaimRows(fixture.State.normalUpgrades) == p.sourceNormalRows && Early179ClaimRows(fixture.State.weaponUpgrades) == p.sourceWeaponRows && fixture.Level("sword") == 10 &&
                        fixture.Level("attackSpeed") == 1 && fixture.Level("maxHealth1") == 1 && fixture.Level("maxHealth2") == 0 && fixture.State.maxMovementClicks == 5;
                }
                // Movement rules for the single hunt: combat starts with the full planned clicks,
                // and 1 to that many movement clicks are made. Each one is matched, accepted and
                // uses exactly one click, never the last before a boss spawns, and at least one
                // must have shown real displacement.
                p.finiteClicksMatched = p.hunts.Count == 1 && activeHunt.startClicks == plannedCapacity && p.pointers.Count(pointer => pointer.movement) > 0 && p.pointers.Count(pointer => pointer.movement) <= plannedCapacity &&
                    p.pointers.Where(pointer => pointer.movement).All(pointer => pointer.matched && pointer.accepted && pointer.beforeClicks > 0 && pointer.afterClicks == pointer.beforeClicks - 1 && (pointer.bossSpawned || pointer.beforeClicks > 1)) &&
                    p.pointers.Any(pointer => pointer.movement && pointer.actualMove);
                // Victory and death each need one start and one settlement with no exit. The
                // bounded exit needs one start, one exit and no settlement, so exactly one of the
                // three outcomes can hold.
                p.nativeWin = p.nativeStarts == 1 && p.nativeVictories == 1 && p.nativeDeaths == 0 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.nativeDeath = p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 1 && p.settlements == 1 && p.nativeExits == 0 && !p.boundedExit;
                p.outcomeMatched = p.nativeWin || p.nativeDeath || p.boundedExit && p.normalExit && p.nativeStarts == 1 && p.nativeVictories == 0 && p.nativeDeaths == 0 && p.settlements == 0 && p.nativeExits == 1;
                // Victory counts as reaching the goal only if the victory receipt matched and
                // exactly one boss kill was recorded.
                p.reachedVictory = p.nativeWin && p.victoryReceiptMatched && activeHunt.bossKills == 1;
                p.goalReached = p.reachedVictory;
                p.noPostWinHunt = p.hunts.Count == 1 && p.nativeStarts == 1;
                Early179Require(p.fiveServicesReloadMatched && p.offlineOfferPreserved && p.noNewClaims && p.purchasesMatched && p.outcomeMatched && p.finiteClicksMatched, "nine earned purchases/one actual native outcome/finite movement/source claim and all5 reload");
                yield return FrameCapture();
                // After reload no overlay, tutorial practice phase or run, or onboarding arrival
                // may have started automatically.
                Early179Require(app.overlay == null && app.TutorialPractice132.Phase == default && app.TutorialPractice132.RunGeneration == 0 && !app.onboardingArrival81, "intro2 reload no automatic Arrival/run");
                yield return PortCapture("179-05-reloaded-hub.png");
                // Locale samples are collected only when seven is false; the default integrity
                // check requires 11 passing samples.
                if (!seven) yield return Early179LocaleSamples();
                yield return captures.Flush();
                // A null capture error is stored as an empty string.
                p.captureRequested = captures.Requested; p.captureWritten = captures.Written; p.captureError = captures.Error ?? "";
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // For health187, the reloaded state must have max health 250 and 7 movement
                // clicks, and maxHealth3 must be present but unbought.
                p.healthRouteReload187 = p.health187 && SemanticNodePresent184("maxHealth3") && fixture.Level("maxHealth3") == 0 && fixture.State.maxHealth == 250f && fixture.State.maxMovementClicks == 7;
                // Each variant has its own integrity set, and all of them require complete
                // screenshot writes. The default set also demands zero claims, offline claims,
                // auto and skill calls, plus exactly 7 frames.
                p.integrityComplete = p.health187 ? p.sourceBaselineMatched && p.copyMatched && p.fiveServicesReloadMatched && p.purchasesMatched && p.healthNavigationReadOnly && p.healthRouteReload187 && p.noHealingFixture && p.normalUpdates && p.beginWitnessMatched && p.finiteClicksMatched && p.outcomeMatched && p.victoryReceiptMatched && p.noPostWinHunt && p.offlineOfferPreserved && p.noNewClaims && p.healthLocales187.Count == 11 && p.geometryMatched && captures.Succeeded && captures.Requested == plannedFrames && captures.Written == plannedFrames :
                (p.followup184 ? p.sourceBaselineMatched && p.copyMatched && p.fiveServicesReloadMatched && p.upgradeClaim184 && p.duplicateRefused184 && p.movementUpgrade184 && p.noHealingFixture && p.normalUpdates && p.beginWitnessMatched && p.finiteClicksMatched && p.outcomeMatched && p.victoryReceiptMatched && p.noPostWinHunt && p.offlineOfferPreserved && p.noNewClaims && p.capacityLocales184.Count == 11 && captures.Succeeded && captures.Requested == plannedFrames && captures.Written == plannedFrames :
                p.sourceProven && p.copyMatched && p.sourcePrimaryMatched && p.sourceBackupPreClaimMatched && p.initialSourceDeltaWhitelisted && p.entryPrivateLoadMatched && p.catalogMatched && p.freeCaptionSeen && p.masteredCaptionSeen && p.initialInspectReadOnly && p.healthNavigationReadOnly && p.unaffordableNextSeen && p.purchasesMatched && p.noHealingFixture &&
                    p.noNewClaims && p.coinCounterSettled && p.localeReadOnly && p.localeSamples.Count == 11 && p.localeSamples.All(sample => sample.passed) && p.beginWitnessMatched && p.normalUpdates && p.finalUpdatesParked && p.finiteClicksMatched && p.outcomeMatched && p.victoryReceiptMatched && p.noPostWinHunt && p.fiveServicesReloadMatched && p.offlineOfferPreserved && p.geometryMatched && p.claimCalls == 0 && p.offlineClaims == 0 && p.autoCalls == 0 && p.skillCalls == 0 && p.entryBypassesOfflineModal && !p.normalWelcomeResumeUiProven && captures.Succeeded && captures.Requested == 7 && captures.Written == 7 && p.rewardNavigation182);
                p.completed = p.integrityComplete;
                // The outcome label follows the checks above: victory, then death, then bounded
                // exit; "incomplete" only when none holds.
                p.outcome = p.nativeWin ? "native-stage1-victory" : p.nativeDeath ? "native-stage1-death" : p.boundedExit ? "65second-bounded-native-exit" : "incomplete";
                Early179Require(p.completed, "bounded earned early-build path and one real hunt");
                Early179Manifest179();
            }
        }
    }
}
