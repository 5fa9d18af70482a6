/*
 * Runs a staged coroutine that copies a fixed, hash-checked saved profile family into its own
 * output folder and binds fresh game services to the app. It then enters the journey natively,
 * claims the kill_10 achievement once through the Hub UI, and calls the claim API directly to show
 * a second claim is refused. Finally it reloads the profile and four sidecar services and compares
 * them with the pre-reload checkpoint. Each stage stores JSON, hashes and flags on p and passes a
 * labelled condition to Reward178Require. The order matters: input is parked before services are
 * rebound, sources are verified before copying, copies before entry, and the checkpoint before the
 * reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class FirstReward178Session
        {
            // Imports the earned176 profile family, claims the first earned
            // achievement reward once through the native Hub UI, proves the
            // duplicate claim is refused and reloads all five services.
            internal IEnumerator Run()
            {
                // The scope holds the source family list, the report paths and the reloaded
                // journal rows that the predicate methods used below read; it gets a back
                // reference to this session.
                var scope = new Reward178SourceScope();
                scope.session = this;
                // The run must start from an idle Welcome screen with no overlay, onboarding
                // objects, tutorial, hint or achievement counter, and with time running at normal
                // speed.
                Reward178Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && oldTutorial == null && oldTutorialCard == null && oldHintPanel == null && oldAchievementCount == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/guide/hint/input baseline");
                // The physical size may be 1600x900 or 1280x720, but the app's design size must
                // stay 1600x900 in both cases; at 1280x720 the first clause passes and app.Width
                // must still be within 1 of 1600.
                Reward178Require((p.width == 1600 && p.height == 900 || p.width == 1280 && p.height == 720) && Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "native900/720 and1600x900 design");
                // The appended separator stops a sibling folder from counting as inside output,
                // for example "out2\x" against "out". The glob must find no file that starts with
                // the startup profile's name.
                p.earlyIsolation = original.SavePathOverride == p.startupProfile && Path.GetFullPath(p.startupProfile).StartsWith(output + Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase) && Directory.GetFiles(output, Path.GetFileName(p.startupProfile) + "*").Length == 0;
                p.settingsIsolated = p.displayPath == Path.Combine(output, "desktop-display119.json") && p.languagePath == Path.Combine(output, "desktop-language142.json");
                Reward178Require(p.earlyIsolation && p.settingsIsolated && p.initialLanguage == "de" && p.initialStoreLanguage == "de", "early GUID/settings/default DE isolation");
                p.normalGuardsSha256 = FileSha256(p.normalGuardsPath);
                // JsonUtility cannot parse a top-level array, so the raw guard array is wrapped as
                // the files field of an object first.
                p.normalGuards = JsonUtility.FromJson<Manual150Guards>("{\"files\":" + File.ReadAllText(p.normalGuardsPath) + "}").files;
                CompareNormalGuards(false);
                // After CompareNormalGuards(false), exactly five guards must exist and every one
                // must report beforeMatched.
                Reward178Require(p.normalGuards.Count == 5 && p.normalGuards.All(guard => guard.beforeMatched), "five frozen normal states");

                // Disabling both behaviours stops their Update loops, so nothing but this
                // coroutine changes the state during the run.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null)
                    app.desktopInput.enabled = false;
                if (module != null)
                    module.enabled = false;
                es.enabled = true;
                // The EventSystem stays on with navigation events off, so only pointer raycasts
                // from the enabled raycaster reach the UI.
                es.sendNavigationEvents = false;
                ray.enabled = true;
                // The flag re-reads every switch set above rather than trusting the assignments.
                p.inputIsolated = !original.enabled && !app.enabled && app.isolatedPolicyInput && (app.desktopInput == null || !app.desktopInput.enabled) && (module == null || !module.enabled) && es.enabled && !es.sendNavigationEvents && ray.enabled;
                Reward178Require(p.inputIsolated, "parked Core/App/physical input, native EventSystem raycaster");

                string[] args = Environment.GetCommandLineArgs();
                int sourceIndex = Array.IndexOf(args, "-portFirstReward178Source");
                // The flag must appear exactly once and be followed by a value; with args [...,
                // flag, "m.json"], the index n passes because n+1 is less than the length.
                Reward178Require(sourceIndex >= 0 && sourceIndex + 1 < args.Length && args.Count(arg => arg == "-portFirstReward178Source") == 1, "one explicit earned176 manifest");
                p.sourceManifest = Path.GetFullPath(args[sourceIndex + 1]);
                p.sourceManifestSha256 = FileSha256(p.sourceManifest);
                // The manifest is accepted only at its fixed hash and at a fixed location relative
                // to Application.dataPath.
                Reward178Require(p.sourceManifestSha256 == "4DC44807E7304DF17D27C1918182EAD8B454A8AD0F6E093B0E2EB659932E6086" && Manual150SamePath(p.sourceManifest, Path.Combine(Application.dataPath, "../../../../Logs/pass176-natural-start900-source.json")), "exact frozen earned176900 manifest");
                Reward178Manifest manifest = JsonUtility.FromJson<Reward178Manifest>(File.ReadAllText(p.sourceManifest));
                // Paths are compared case-insensitively, so two entries that differ only in letter
                // case count as one and fail the six-unique rule.
                bool manifestMatched = manifest != null && manifest.version == 176 && manifest.protectedInputs == 6 && manifest.familyFiles == 4 && manifest.files != null && manifest.files.Count == 6 && manifest.files.Select(file => file.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 6
                    && Manual150SamePath(manifest.sourceDirectory, Path.Combine(Path.GetDirectoryName(p.sourceManifest), "PortRuntime176Start900"));
                Reward178Require(manifestMatched, "exact six unique protected176 inputs");
                p.sources = manifest.files;
                p.sourceDirectory = manifest.sourceDirectory;
                p.sourceProfile = manifest.sourceProfile;
                // Each input must sit directly in the manifest's source directory and still match
                // its recorded hash before anything is read from it.
                Reward178Require(p.sources.All(file => Manual150SamePath(Path.GetDirectoryName(file.path), p.sourceDirectory) && FileSha256(file.path) == file.sha256), "all6 original source hashes before import");

                string[] suffixes = new string[] { "", ".bak", ".journal.json", ".journal.json.bak" };
                // The family is every file in the source directory whose name starts with the
                // profile's file name.
                scope.family = Directory.GetFiles(p.sourceDirectory, Path.GetFileName(p.sourceProfile) + "*");
                // Exactly four such files must exist, one for each suffix, and all four must be
                // manifest inputs; a chronicle sidecar must not exist.
                Reward178Require(scope.family.Length == 4 && suffixes.All(scope.HasFamilySuffix) && p.sources.Count(scope.IsFamilyInput) == 4 && !File.Exists(p.sourceProfile + ".chronicle.json"), "only actual four P/B and JournalP/B source family");
                scope.sourceProof = Path.Combine(p.sourceDirectory, "start-journey170-proof.json");
                scope.sourceJudge = Path.Combine(p.sourceDirectory, "independent-start-journey170.json");
                // The remaining two manifest inputs must be the proof report and the independent
                // judge report.
                Reward178Require(p.sources.Any(scope.IsSourceProof) && p.sources.Any(scope.IsSourceJudge), "two exact actual176900 proof reports");
                Reward178Prior prior = JsonUtility.FromJson<Reward178Prior>(File.ReadAllText(scope.sourceProof));
                Reward178Independent independent = JsonUtility.FromJson<Reward178Independent>(File.ReadAllText(scope.sourceJudge));
                // The prior run must show one native start and one death, two purchases and no
                // claims. The judge's proofSha256 must equal the proof file's current hash, which
                // ties the two reports together.
                p.sourceProven = prior.version == 170 && prior.completed && prior.restored && prior.objectsDestroyed && prior.fiveServicesReloadMatched && prior.normalGuardsUnchanged && prior.normalWelcomeJourneyUiProven && prior.freshNative && prior.finiteClicksMatched && prior.nativeStarts == 1 && prior.nativeDeaths == 1 && prior.nativeVictories == 0 && prior.nativeExits == 0 && prior.settlements == 1 && prior.purchaseCalls == 2 && prior.claimCalls == 0 && prior.offlineClaims == 0 && prior.startJourneyClicks == 1 && independent.completed && independent.safeToClose && independent.proofSha256 == FileSha256(scope.sourceProof);
                Reward178Require(p.sourceProven, "actual fresh176900/two buys/one native death/no claims provenance");

                p.sourceStateJson = File.ReadAllText(p.sourceProfile);
                p.sourceBackupStateJson = File.ReadAllText(p.sourceProfile + ".bak");
                // Primary and backup need only be equal after NormalizedState, not byte-identical.
                p.sourceProfileBackupEquivalent = NormalizedState(p.sourceStateJson) == NormalizedState(p.sourceBackupStateJson);
                // The primary must also equal the state the prior run reloaded, and the output
                // folder must not yet hold any file of this run's own profile family.
                Reward178Require(p.sourceProfileBackupEquivalent && NormalizedState(p.sourceStateJson) == NormalizedState(prior.reloadedStateJson) && !Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Any(), "earned exact Primary and equivalent original Backup; absent own family");
                // With overwrite false, File.Copy throws if the target already exists, so an
                // existing copy is never replaced.
                File.Copy(p.sourceManifest, Path.Combine(output, "source-manifest178.json"), false);
                p.manifestCopySha256 = FileSha256(Path.Combine(output, "source-manifest178.json"));
                foreach (Reward178Input input in p.sources)
                {
                    // Each input is re-hashed right before copying, so a change made after the
                    // earlier check is still caught.
                    Reward178Require(FileSha256(input.path) == input.sha256, "source hash immediately before copy");
                    if (scope.family.Contains(input.path))
                    {
                        // The suffix after the source profile path is kept and moved onto the own
                        // profile path; for example, sourceProfile + ".journal.json.bak" becomes
                        // p.profile + ".journal.json.bak".
                        input.copyTo = p.profile + input.path.Substring(p.sourceProfile.Length);
                        File.Copy(input.path, input.copyTo, false);
                        input.copySha256 = FileSha256(input.copyTo);
                        Reward178Require(input.copySha256 == input.sha256, "byte-identical initial own family input");
                    }
                }
                // Only the four family inputs receive a copy hash here, so exactly four matches
                // are required, plus an identical manifest copy.
                p.copyMatched = p.sources.Count(file => file.copySha256 == file.sha256) == 4 && p.manifestCopySha256 == p.sourceManifestSha256;
                Reward178Require(p.copyMatched, "all4 import bytes verified BEFORE native entry");

                holder = new GameObject("Own earned176 first reward178");
                // The game component starts disabled so its Update does not run. Every save and
                // load goes to the imported profile through SavePathOverride.
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                fixture.Notice += app.Notify;
                fixture.CombatEvent += combat;
                Application.logMessageReceived += logger;
                // All four services are built on the same fixture; the trail also takes the
                // excavation service.
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                // Onboarding is disposed before the app's references are swapped to the fixture
                // and its services.
                app.DisposeOnboarding81();
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                legacy.Changed += app.ChronicleChanged;
                fixture.CombatEvent += app.HandleCombatEvent;
                // bound records that the app now points at the fixture's services and handlers.
                bound = true;

                p.operation = "one native StartJourney entry; Welcome/offline modal bypass disclosed";
                // The counter is raised before the call, so the check below requires that this was
                // the only entry attempt.
                p.entryCalls++;
                object entryResult = app.Call("StartJourney", Array.Empty<object>());
                // The entry counts as accepted only if the call returns a boxed bool that is true.
                p.nativeStartJourneyAccepted = entryResult is bool accepted && accepted;
                Reward178Require(p.nativeStartJourneyAccepted && p.entryCalls == 1, "native earned Journey entry");
                p.entryStateJson = JsonUtility.ToJson(fixture.State);
                // Entry may change only what NormalizedState ignores; after normalization the
                // state must equal the source primary.
                p.initialSourceDeltaWhitelisted = NormalizedState(p.entryStateJson) == NormalizedState(p.sourceStateJson);
                p.sourceEntryBackupHash = FileSha256(p.profile + ".bak");
                // The own backup must hold exactly the source primary's bytes, which shows the
                // entry save moved the imported primary into .bak.
                Reward178Require(p.initialSourceDeltaWhitelisted && p.sourceEntryBackupHash == FileSha256(p.sourceProfile), "only native timestamp/pending-offer entry delta, backup originalPrimary bytes");

                p.operation = "actual private Load/four native sidecar Loads before hint";
                // The non-public Load is called through reflection and must return true. The four
                // service loads follow in the same order as the final reload.
                Reward178Require((bool)typeof(PortGame).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fixture, null), "private entry profile Load");
                p.privateLoads++;
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                p.entryLoadedStateJson = JsonUtility.ToJson(fixture.State);
                p.entryLoadedProfileJson = File.ReadAllText(p.profile);
                // Reloading right after entry must leave the state JSON unchanged and matching the
                // profile on disk.
                p.entryPrivateLoadMatched = p.entryLoadedStateJson == p.entryStateJson && ProfileMatchesState();
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                app.Refresh();
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                // The offline offer signature is captured here and compared after the claim and
                // after the reload.
                p.initialOfflineOffer = OfflineOfferSignature(fixture.State);
                // The source journal is parsed and re-serialized so it can be compared as text
                // with JournalJson() later.
                p.sourceJournal = JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(File.ReadAllText(p.sourceProfile + ".journal.json")));
                VerifyServicesOwned();
                // The baseline requires no claimed achievements, a ready journal, a fresh dig
                // store and a trail with no opt-in, hint or pending victory.
                p.sourceBaselineMatched = FamilyGuardsHold() && p.initialStateJson == p.entryLoadedStateJson && ProfileMatchesState() && JournalJson() == p.sourceJournal && JournalHash() == FileSha256(p.sourceProfile + ".journal.json") && p.entryPrivateLoadMatched && p.initialSourceDeltaWhitelisted && fixture.State.claimedAchievements.Count == 0 && fixture.State.achievementStats.claimedCount == 0 && JournalReady() && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory;
                p.sourcePrimaryMatched = p.sourceBaselineMatched;
                p.sourceBackupEquivalent = p.sourceProfileBackupEquivalent;
                p.updatesParked = !fixture.enabled && !app.enabled && !original.enabled;
                Reward178Require(p.sourceBaselineMatched && p.fiveServicesOwned && p.updatesParked, "exact earned120/12/XP36/sword3/intro2/inactive run0, all5 loaded before hint");
                // The capture helper is sized for four frames, and the final check requires four
                // requested and four written.
                captures = new PortQaFrameCapture(output, 4, 30f);
                yield return Settle();

                p.readyHintSeen = ReadyHintVisible();
                Reward178Require(p.readyHintSeen, "actual derived earned reward Hub hint and bound component");
                // The pre-hint frame is captured only at the 900-pixel height.
                if (p.height == 900)
                    yield return Capture("178-00-before-hint.png");
                yield return SampleLocales();

                // After locale sampling, the language must be back to DE and the ready hint must
                // still show.
                Reward178Require(ReadyHintVisible() && PortLocalization142.Language == "de", "same ready DE Hub after11passive locales");
                p.navigationBeforeRam = JsonUtility.ToJson(fixture.State);
                p.navigationBeforeFamily = FamilyFingerprint();
                PortState navigationState = fixture.State;
                yield return ClickButton("Achievements title", null, true, true);

                p.navigationAfterRam = JsonUtility.ToJson(fixture.State);
                p.navigationAfterFamily = FamilyFingerprint();
                // Opening the achievements modal must keep the same State object, identical JSON
                // and an identical family fingerprint.
                p.navigationReadOnly = ReferenceEquals(fixture.State, navigationState) && p.navigationBeforeRam == p.navigationAfterRam && p.navigationBeforeFamily == p.navigationAfterFamily && app.modalId == "achievements" && app.overlay != null;
                Reward178Require(p.navigationReadOnly, "actual first-hit Hub button opens existing achievements read-only");
                yield return WaitForModal();
                yield return Capture("178-01-earned-row.png");

                p.beforeClaimRam = JsonUtility.ToJson(fixture.State);
                var claimRefs = new Reward178Refs(fixture.State);
                // The pre-claim primary hash is kept because the claim's save must move these
                // exact bytes into .bak.
                string backupBeforeClaim = FileSha256(p.profile);
                ArchiveStage("before-claim");
                // Eligibility comes from the saved data: 12 kills against an unlock level of 10,
                // level 0 and 120 coins, with no funding added.
                Reward178Require(PortCatalog.Find("kill_10").unlockLevel == 10 && fixture.AchievementProgress("kill_10") == 12d && fixture.Level("kill_10") == 0 && fixture.State.coins == 120d && fixture.State.achievementStats.claimedCount == 0, "actual saved12kills native kill10 eligibility, no funding fixture");
                // nativeReturnKnown is false because the claim runs through a UI click, whose bool
                // result is not visible here.
                var claim = new Build160Transaction
                {
                    kind = "claim",
                    id = "kill_10",
                    invocation = "native first-hit Claim UI; bool not exposed",
                    beforeState = p.beforeClaimRam,
                    coinsBefore = 120d,
                    tokensBefore = fixture.State.bossTokens,
                    beforeCounter = 0,
                    beforeLevel = 0,
                    eligible = true,
                    nativeReturnKnown = false
                };
                p.transactions.Add(claim);
                yield return ClickButton("Claim", "Achievement kill_10", true, true);

                p.claimCalls++;
                p.afterClaimRam = JsonUtility.ToJson(fixture.State);
                // The expected state is built from the pre-claim JSON: coins 120+100=220, claimed
                // count 0 to 1, and kill_10 added at level 1.
                PortState expected = JsonUtility.FromJson<PortState>(p.beforeClaimRam);
                expected.coins += 100d;
                expected.achievementStats.claimedCount++;
                expected.claimedAchievements.Add(new PortLevel("kill_10", 1));
                // The save timestamp is copied from the live state, so only the claim's payload
                // decides the exact JSON comparison.
                expected.lastSaveTimeUtcTicks = fixture.State.lastSaveTimeUtcTicks;
                claim.afterState = p.afterClaimRam;
                claim.coinsAfter = fixture.State.coins;
                claim.tokensAfter = fixture.State.bossTokens;
                claim.afterCounter = fixture.State.achievementStats.claimedCount;
                claim.afterLevel = fixture.Level("kill_10");
                claim.profileHash = FileSha256(p.profile);
                // The same result is stored both as the claim transaction's committed flag and as
                // claimMatched.
                p.claimMatched = claim.committed = JsonUtility.ToJson(expected) == p.afterClaimRam && claimRefs.Matches(fixture.State, fixture.State.claimedAchievements) && ProfileMatchesState() && FileSha256(p.profile + ".bak") == backupBeforeClaim && p.claimCalls == 1 && fixture.State.coins == 220d && fixture.State.claimedAchievements.Count == 1 && fixture.Level("kill_10") == 1;
                Reward178Require(p.claimMatched, "one native100coin claim120to220/count1/onlykill10 wholeState refs disk and Backup beforePayload");
                ArchiveStage("after-claim");
                yield return WaitForModal();
                // After the modal rebuilds, the row is targeted again; the lines below require its
                // button to be disabled and labelled Claimed.
                yield return ClickButton("Claim", "Achievement kill_10", false, false);

                p.claimedRowMatched = ClaimButton() != null && !ClaimButton().IsInteractable() && TextOf(ClaimButton().GetComponentInChildren<Text>()) == "Claimed";
                p.hintCleared = ClaimedHubVisible();
                Reward178Require(p.claimedRowMatched && p.hintCleared, "rebuilt disabled claimed row and normal Achievements heading after claim");
                yield return Capture("178-02-claimed.png");

                p.beforeDuplicateRam = JsonUtility.ToJson(fixture.State);
                var duplicateRefs = new Reward178Refs(fixture.State);
                string familyBefore = FamilyFingerprint();
                p.duplicateCalls++;
                // The duplicate goes straight to the API and must return false, leaving the state
                // JSON, refs and family bytes untouched.
                bool duplicateResult = fixture.ClaimAchievement("kill_10");
                p.afterDuplicateRam = JsonUtility.ToJson(fixture.State);
                p.duplicateRefused = !duplicateResult && p.duplicateCalls == 1 && p.beforeDuplicateRam == p.afterDuplicateRam && duplicateRefs.Matches(fixture.State, null) && FamilyFingerprint() == familyBefore && ProfileMatchesState() && FamilyGuardsHold();
                Reward178Require(p.duplicateRefused, "one actual native duplicate API false, exact fullState refs family bytes and no second payout");
                ArchiveStage("after-duplicate");
                yield return ClickButton("Close", null, true, true);

                // After Close, a Refresh and a settle run before the Hub is checked for the
                // claimed entry.
                app.Refresh();
                yield return Settle();

                Reward178Require(app.overlay == null && ClaimedHubVisible(), "native modal Close leaves correct claimed Hub entry");
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = FileSha256(p.profile);
                // A null hash is recorded as "<missing>"; the reload check later requires that the
                // chronicle file does not exist.
                p.finalChronicleHash = FileSha256(p.profile + ".chronicle.json") ?? "<missing>";
                p.finalChronicle = ChronicleJson();
                p.finalJournal = JournalJson();
                p.finalJournalHash = JournalHash();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = TrailJson();
                // The final state must equal both the post-claim and post-duplicate snapshots,
                // which shows nothing changed it after the claim.
                p.profileCheckpointMatched = ProfileMatchesState() && p.finalStateJson == p.afterClaimRam && p.finalStateJson == p.afterDuplicateRam;
                p.journalCheckpointReady = JournalReady();
                // The external fingerprint is taken before the reload so the reload can be shown
                // to leave it unchanged.
                string externalBefore = ExternalFingerprint();
                Reward178Require(p.profileCheckpointMatched && p.journalCheckpointReady, "already UI-committed exact RAM/Primary before reload; no extra Save");
                ArchiveStage("final");

                p.operation = "final private profile Load plus4 native service Loads";
                // The second reflective Load brings privateLoads to 2, the count the reload check
                // requires.
                Reward178Require((bool)typeof(PortGame).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fixture, null), "final private native profile Load");
                p.privateLoads++;
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                app.Refresh();
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.reloadedProfileHash = FileSha256(p.profile);
                p.reloadedChronicleHash = FileSha256(p.profile + ".chronicle.json") ?? "<missing>";
                p.reloadedChronicle = ChronicleJson();
                p.reloadedJournal = JournalJson();
                p.reloadedJournalHash = JournalHash();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = TrailJson();
                // The reload must reproduce the checkpoint state and leave the primary's hash
                // unchanged, so the load itself saved nothing new.
                p.profileReloadMatched = ProfileMatchesState() && p.reloadedStateJson == p.finalStateJson && p.reloadedProfileHash == p.finalProfileHash;
                p.journalReloadReady = JournalReady();
                VerifyServicesOwned();
                List<PortCreatureRecord> sourceRows = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                scope.afterRows = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records;
                // The source journal rows must survive as a prefix: the reloaded list may be
                // longer, and each original row must pass RowPreserved.
                p.sourceJournalPrefixPreserved = scope.afterRows.Count >= sourceRows.Count && sourceRows.Select<PortCreatureRecord, bool>(scope.RowPreserved).All(value => value);
                // Every sidecar snapshot must equal its reloaded form, and no excavation, trail or
                // chronicle file may have been created.
                p.fiveServicesReloadMatched = p.privateLoads == 2 && p.fiveServicesOwned && p.profileCheckpointMatched && p.profileReloadMatched && p.journalCheckpointReady && p.journalReloadReady && p.sourceJournalPrefixPreserved && externalBefore == ExternalFingerprint() && p.sourceJournal == p.finalJournal && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.finalChronicle == p.reloadedChronicle && p.finalChronicleHash == p.reloadedChronicleHash && p.finalDig == p.reloadedDig && p.finalTrail == p.reloadedTrail && dig.StorageState == PortDigStorageState.Fresh && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory && !File.Exists(p.profile + ".excavation.json") && !File.Exists(p.profile + ".fieldtrail.json") && !File.Exists(p.profile + ".chronicle.json");
                // The final signature is computed from the parsed checkpoint JSON, so all three
                // offer snapshots are compared in the same way.
                p.finalOfflineOffer = OfflineOfferSignature(JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = OfflineOfferSignature(fixture.State);
                p.offlineOfferPreserved = p.initialOfflineOffer == p.finalOfflineOffer && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0;
                Reward178Require(p.fiveServicesReloadMatched && p.offlineOfferPreserved && FamilyGuardsHold(), "final all5 loads exact State/disk/sidecars/journal prefix, no offline reroll or entitlement");
                ArchiveStage("reloaded");
                yield return Settle();

                // The reloaded Hub must show the claimed entry with no overlay, the tutorial at
                // its default phase, run generation 0 and no arrival flag.
                p.reloadHintSeen = app.overlay == null && ClaimedHubVisible() && app.TutorialPractice132.Phase == default && app.TutorialPractice132.RunGeneration == 0 && !app.onboardingArrival81;
                Reward178Require(p.reloadHintSeen, "actual reloaded claimed Hub/sourcebound entry, no automatic Arrival or run");
                yield return Capture("178-03-reloaded-hub.png");

                p.exactlyOneClaim = p.claimCalls == 1 && p.duplicateCalls == 1 && fixture.State.achievementStats.claimedCount == 1 && fixture.State.claimedAchievements.Count == 1 && fixture.State.claimedAchievements[0].id == "kill_10" && fixture.State.claimedAchievements[0].level == 1 && p.transactions.Count == 1;
                // Two purchased upgrades must remain from the imported profile, with no purchase
                // made in this run.
                p.noPurchases = p.purchaseCalls == 0 && p.zeroCostPurchases == 0 && fixture.State.achievementStats.upgradesPurchased == 2;
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // The final family is the imported four files, since no chronicle or service
                // sidecar may appear.
                Reward178Require(p.profileFiles.Count == 4, "actual four-file owned final family, no fabricated Chronicle/sidecar");
                // Captures are flushed before their counts and error are read.
                yield return captures.Flush();

                p.captureRequested = captures.Requested;
                p.captureWritten = captures.Written;
                p.captureError = captures.Error ?? "";
                p.zeroCombat = p.combatEvents == 0 && p.nativeStarts == 0 && p.nativeExits == 0 && p.nativeDeaths == 0 && p.nativeVictories == 0;
                // ArchiveStage runs five times (before-claim, after-claim, after-duplicate, final,
                // reloaded), which matches the required archive count of 5. Eleven locale samples
                // must all pass, and normalWelcomeResumeUiProven must stay false.
                p.integrityComplete = p.sourceProven && p.copyMatched && p.sourceBaselineMatched && p.initialSourceDeltaWhitelisted && p.entryPrivateLoadMatched && p.readyHintSeen && p.navigationReadOnly && p.claimMatched && p.claimedRowMatched && p.duplicateRefused && p.hintCleared && p.reloadHintSeen && p.localeReadOnly && p.localeSamples.Count == 11 && p.localeSamples.All(sample => sample.passed) && p.exactlyOneClaim && p.noPurchases && p.fiveServicesReloadMatched && p.offlineOfferPreserved && p.updatesParked && p.zeroCombat && p.purchaseCalls == 0 && p.zeroCostPurchases == 0 && p.skillCalls == 0 && p.autoCalls == 0 && p.offlineClaims == 0 && p.archives.Count == 5 && p.geometryMatched && p.entryBypassesOfflineModal && !p.normalWelcomeResumeUiProven && captures.Succeeded && captures.Requested == 4 && captures.Written == 4;
                p.completed = p.integrityComplete;
                // The outcome label is set before the last requirement, and Complete runs only
                // after that requirement.
                p.outcome = "earned-first-reward-claimed";
                Reward178Require(p.completed, "complete bounded earned claim/navigation/private reload proof");
                Complete();
            }
        }
    }
}
