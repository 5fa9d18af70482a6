/*
 * Runs a scripted postgame check as a coroutine against a fresh copy of an earned campaign
 * profile, leaving the source files untouched. It first archives and hashes the normal saves. It
 * then finds the single earned source profile and its six-file family, checks them against the
 * summary and proof reports, and copies the family under a new GUID name. A disabled PortGame and
 * four services are bound to the app, and the real UI is driven by presses and settles: select
 * meteor mode, hunt stage 25 with a bot under a wall-clock budget, equip dawn. All services are
 * then committed and reloaded from disk, and RAM, disk and reloaded values are compared, with
 * every gate passed through Post110Require and results accumulated on p.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        private sealed partial class Postgame110Session {
            /// <summary>
            /// Must run as a coroutine. Each yield hands control back for a frame or to a nested
            /// Settle or CaptureFrame routine, so a press has taken effect before the next check
            /// reads app.modalId or the save files.
            /// </summary>
            internal IEnumerator RunPostgame110() {
                // familyScope holds the family file list and a back-reference to this session, so
                // its IncludesSuffix method can be passed straight to All as a predicate.
                var familyScope = new Postgame110FamilyScope();
                familyScope.session = this;
                // Starting from the Welcome screen with no overlay, selection or onboarding
                // leftovers, and at normal time scale, gives later presses and frame timing a
                // known baseline.
                Post110Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome and coroutine/input baseline");
                // Either native resolution is accepted here, but the reference canvas must be
                // 1600x900 within one unit, so layouts and captures match across both.
                Post110Require(p.width == 1600 && p.height == 900 || p.width == 1280 && p.height == 720, "native 1600x900 or 1280x720 screen");
                Post110Require(Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "strict 1600x900 reference canvas");
                // Archives use File.Copy with overwrite false, so a second run into the same
                // output directory fails at the copy instead of replacing earlier archives. Each
                // save and its archive are hashed into guardedSaves.
                Directory.CreateDirectory(Path.Combine(output, "protected-normal-before"));
                foreach (string save in Campaign107NormalSavePaths()) {
                    string archive = Path.Combine(output, "protected-normal-before", Path.GetFileName(save));
                    File.Copy(save, archive, false);
                    p.guardedSaves.Add(new Post110File { path = save, sha256 = ProgressionSha256(save), archive = archive, copySha256 = ProgressionSha256(archive) });
                }
                // The original component and the app are stopped while services are rebound.
                // Desktop input and the input module are also turned off, and the event system
                // keeps running with navigation events off, so keyboard or gamepad navigation
                // cannot move the UI during the run.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                es.enabled = true;
                es.sendNavigationEvents = false;
                ray.enabled = true;
                string[] args = Environment.GetCommandLineArgs();
                // The source directory is the value after -portPostgameSource. If the flag is
                // missing or is the last argument, a sibling PortRuntime107Campaign900 directory
                // next to output is used. For example, output C:\runs\Post110 gives
                // C:\runs\PortRuntime107Campaign900.
                int sourceArgIndex = Array.IndexOf(args, "-portPostgameSource");
                p.sourceDirectory = Path.GetFullPath(sourceArgIndex >= 0 && sourceArgIndex + 1 < args.Length ? args[sourceArgIndex + 1] : Path.Combine(Path.GetDirectoryName(output), "PortRuntime107Campaign900"));
                // Trailing separators are trimmed and case is ignored, so "out\" and "OUT" count
                // as the same directory. The source must exist and must not be the output.
                Post110Require(Directory.Exists(p.sourceDirectory) && !string.Equals(output.TrimEnd('\\', '/'), p.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct earned107 source directory");
                string[] sourceProfiles = Directory.GetFiles(p.sourceDirectory, "campaign107-*.profile.json");
                Post110Require(sourceProfiles.Length == 1, "exact earned107 source profile");
                p.sourceProfile = sourceProfiles[0];
                string sourceName = Path.GetFileName(p.sourceProfile);
                string[] familySuffixes = new[] { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" };
                // The name-prefix search finds the profile plus anything starting with its name.
                // Requiring exactly six files that cover all six suffixes rules out any extra file
                // sharing the prefix.
                familyScope.family = Directory.GetFiles(p.sourceDirectory, sourceName + "*");
                Post110Require(familyScope.family.Length == 6 && familySuffixes.All(familyScope.IncludesSuffix), "six exact107 source family files");
                string summaryPath = Path.Combine(p.sourceDirectory, "campaign-audit107-summary.json");
                string proofPath = Path.Combine(p.sourceDirectory, "campaign-audit107-proof.json");
                // Summary and proof are added first, then the six family files, so p.sources holds
                // eight entries, each hashed before any is parsed.
                foreach (string source in new[] { summaryPath, proofPath }.Concat(familyScope.family)) {
                    Post110Require(File.Exists(source), "protected source exists");
                    p.sources.Add(new Post110File { path = source, sha256 = ProgressionSha256(source) });
                }
                var auditSummary = JsonUtility.FromJson<PortCampaignAudit107Probe.Report>(File.ReadAllText(summaryPath));
                var hostProof = JsonUtility.FromJson<Campaign107HostProof>(File.ReadAllText(proofPath));
                // Lineage gate: the summary must be a finished version 107 run with 20 initial and
                // 5 new receipts, and the host proof must report a full restore. Both reports must
                // name the same profile file as the one found.
                Post110Require(auditSummary.version == 107 && auditSummary.completed && auditSummary.goalReached && !auditSummary.budgetLimited && auditSummary.finalStageMask == 33554431 && auditSummary.stageVictories == 5 && auditSummary.newVictoryReceipts.Count == 5 && auditSummary.initialVictoryReceipts.Count == 20 && auditSummary.reloadMatched && auditSummary.nativeVictoryReceiptsMatched && auditSummary.frameOwnershipMatched && auditSummary.apexIntegrityMatched && auditSummary.noOfflineClaim && auditSummary.saveFailures == 0 && hostProof.completed && hostProof.restored && hostProof.objectsDestroyed && hostProof.existingSavesUnchanged && hostProof.sourceUnchanged && hostProof.copyMatched && hostProof.earnedBaselineMatched && hostProof.accessCacheRestored && Path.GetFileName(hostProof.profile) == sourceName && Path.GetFileName(auditSummary.profile) == sourceName, "verified107 natural five-victory/source/restore report lineage");
                // Read from the source family, not the copy, to fix the expected starting
                // chronicle.
                initialChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.sourceProfile + ".chronicle.json"));
                // Receipts must equal the initial list followed by the new list in order. All 25
                // must be distinct and each a 32-hex-digit GUID in "N" form, and no mode masks may
                // be set yet.
                Post110Require(initialChronicle.clearedStageMask == 33554431 && initialChronicle.meteorStageMask == 0 && initialChronicle.broodStageMask == 0 && initialChronicle.frenzyStageMask == 0 && initialChronicle.victories == 25 && initialChronicle.victoryReceipts.SequenceEqual(auditSummary.initialVictoryReceipts.Concat(auditSummary.newVictoryReceipts)) && initialChronicle.victoryReceipts.Distinct().Count() == 25 && initialChronicle.victoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)), "25 actual native GUID receipts and no prior mode bits");
                p.profile = Path.Combine(output, "postgame110-" + Guid.NewGuid().ToString("N") + ".profile.json");
                // Nothing in output may already start with the new GUID name, so every later file
                // with this prefix belongs to this run.
                Post110Require(Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "unique absent GUID family");
                foreach (Post110File src in p.sources) {
                    // Rehashing right before each copy catches a source that changed after the
                    // first hash.
                    Post110Require(ProgressionSha256(src.path) == src.sha256, "source hash immediately before copy");
                    // Only family files are copied, and the destination keeps the suffix after
                    // sourceName: "campaign107-a.profile.json.journal.json" becomes p.profile +
                    // ".journal.json". Summary and proof are skipped, so their copySha256 stays
                    // unset.
                    if (Path.GetFileName(src.path).StartsWith(sourceName, StringComparison.Ordinal)) {
                        string dst = p.profile + Path.GetFileName(src.path).Substring(sourceName.Length);
                        File.Copy(src.path, dst, false);
                        src.copySha256 = ProgressionSha256(dst);
                        Post110Require(src.copySha256 == src.sha256, "byte-identical family copy");
                    }
                }
                // Eight sources with exactly six matching copy hashes; the summary and proof never
                // match because they have no copy hash.
                p.copyMatched = p.sources.Count == 8 && p.sources.Count(s => s.copySha256 == s.sha256) == 6;
                holder = new GameObject("Isolated earned107 postgame110");
                // The fixture stays disabled until all services are loaded, and SavePathOverride
                // is set before StartJourney so every load and save uses the copied family.
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                fixture.Notice += new Action<string>(app.Notify);
                Application.logMessageReceived += logger;
                // StartJourney loads the copied profile first. The services are then built on that
                // fixture, with trail taking dig, so dig must exist before trail.
                Post110Require(fixture.StartJourney(), "native107 copy StartJourney");
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // The app's own fields are pointed at the isolated services, so the real UI reads
                // and writes the copy.
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                legacy.Changed += new Action(app.ChronicleChanged);
                fixture.CombatEvent += new Action<string>(app.HandleCombatEvent);
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                bound = true;
                // These initial snapshots are compared again after the hunt and after the reload.
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.initialDigJson = JsonUtility.ToJson(dig.State);
                p.initialTrail = TrailSnapshot();
                p.initialModeVictories = legacy.ModeVictories;
                p.initialOfflineOffer = Post110Offline(fixture.State);
                p.initialJournalValues = JsonUtility.ToJson(new PortJournalSave { records = new List<PortCreatureRecord>(journal.Records) });
                // The baseline needs the normalized state to equal the audit's reloaded state, all
                // 25 stages and 5 chapters, dawn unlocked but natural selected, and 30 journal
                // records equal to the audit values. It also needs the proof's file names to equal
                // the family names, both sorted ordinally so directory listing order does not
                // matter.
                p.earnedBaselineMatched = PortCampaignAudit107Probe.NormalizeState(p.initialStateJson) == PortCampaignAudit107Probe.NormalizeState(auditSummary.reloadedStateJson) && legacy.CompletedStages == 25 && legacy.CompletedChapters == 5 && legacy.TotalVictories == 25 && Enumerable.Range(1, 25).All(legacy.HasCompletedStage) && legacy.IsCosmeticUnlocked("dawn") && legacy.SelectedMode == "standard" && legacy.SelectedCosmetic == "natural" && JournalReady() && journal.Records.Count() == 30 && p.initialJournalValues == JsonUtility.ToJson(new PortJournalSave { records = auditSummary.journalAfterReload }) && hostProof.profileFiles.Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(familyScope.family.Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal));
                Post110Require(p.earnedBaselineMatched, "native five-service copy matches exact earned107 baseline");
                // Dig must be fresh with no view and trail must be unused. The same expectations
                // are checked again after reload.
                Post110Require(dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == PortDigViewSource.None && dig.CanSave && dig.CanMutateBoard && !dig.CanUseForTrail && !dig.HasPendingSync && !trail.OptIn && !trail.HasPendingVictory && !trail.HasHint && string.IsNullOrEmpty(trail.StorageProblem), "fresh Dig102 and unused Trail105");
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                // The fixture and app are enabled only after the skill tree and onboarding profile
                // are shown, so native Update starts on a prepared screen. The isolation flags set
                // earlier are then rechecked together.
                fixture.enabled = true;
                app.enabled = true;
                p.enabledNativeUpdates = fixture.enabled && app.enabled;
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput && es.enabled && ray.enabled && !es.sendNavigationEvents && (module == null || !module.enabled) && (app.desktopInput == null || !app.desktopInput.enabled);
                Post110Require(p.inputIsolated, "native updates with foreign input isolated");
                // Eight frame names are used below, 110-00 through 110-07, and 110-04 is only
                // taken on victory or death, so Requested ends at most 8.
                captures = new PortQaFrameCapture(output, 8, 30f);
                yield return Settle();
                yield return CaptureFrame("110-00-completed-hub.png");
                // With every stage cleared, the next-stage button opens the postJourney110 modal
                // instead of combat.
                Press("Journey next stage");
                yield return Settle();
                Post110Require(app.modalId == "postJourney110", "native completion route opens postjourney panel");
                yield return CaptureFrame("110-01-postjourney.png");
                Press("Post journey modes");
                yield return Settle();
                Post110Require(app.modalId == "chronicle", "native postjourney modes");
                yield return CaptureFrame("110-02-modes.png");
                Press("Choose chronicle meteor");
                yield return Settle();
                // Reading the chronicle file right after the press proves the mode reached disk
                // before the hunt. Receipts and the cleared mask must be unchanged and the meteor
                // mask still 0.
                p.modeCommitJson = File.ReadAllText(p.profile + ".chronicle.json");
                var modeSave = JsonUtility.FromJson<PortLegacyJourneySave>(p.modeCommitJson);
                p.modeCommitted = legacy.SelectedMode == "meteor" && modeSave.selectedMode == "meteor" && modeSave.victoryReceipts.SequenceEqual(initialChronicle.victoryReceipts) && modeSave.clearedStageMask == initialChronicle.clearedStageMask && modeSave.meteorStageMask == 0;
                Post110Require(p.modeCommitted, "native mode selection committed before hunt");
                Press("Close");
                yield return Settle();
                // Navigation is skipped if stage 25 is already current. Setting the list's
                // vertical position to 0 scrolls to the bottom, where the Stage 25 button is;
                // First throws if no active ScrollRect exists.
                if (fixture.State.currentStageLevel != 25) {
                    Press("Select Level");
                    yield return Settle();
                    app.overlay.GetComponentsInChildren<ScrollRect>(false).First().verticalNormalizedPosition = 0f;
                    yield return Settle();
                    Press("Stage 25");
                    yield return Settle();
                }
                Press("Start Combat");
                yield return null;
                // A pending combat choice must be answered before combat runs, so the buff is
                // chosen after a settle.
                if (fixture.State.pendingCombatChoice) {
                    yield return Settle();
                    Press("Choose buff");
                    yield return null;
                }
                Post110Require(fixture.State.inCombat && fixture.State.currentStageLevel == 25 && fixture.ChronicleMode == "meteor", "actual meteor25 native hunt");
                // The first timer is kept so it can later be shown to be below the last timer,
                // proving combat time advanced.
                p.firstCombatTimer = fixture.State.combatTimer;
                yield return CaptureFrame("110-03-meteor-combat.png");
                bool apexUsed = false;
                // Each frame runs while combat lasts and under 165 seconds have passed since
                // started. Every iteration checks health and update ownership and runs the bot.
                // Apex fires once, the first time CanApex is true, and the charge before and after
                // is recorded.
                while (fixture.State.inCombat && Time.realtimeSinceStartup - started < 165f) {
                    RequireHealthy();
                    p.combatFrames++;
                    Post110Require(fixture.enabled && app.enabled && !original.enabled, "actual App/Core Update ownership");
                    Post110Bot(fixture, p, started);
                    if (!apexUsed && fixture.CanApex) {
                        float chargeBefore = fixture.ApexCharge;
                        bool accepted = fixture.ActivateApex();
                        p.actions.Add(new Post110Action { id = "ActivateApex", frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, before = chargeBefore, after = fixture.ApexCharge, accepted = accepted });
                        p.apexCalls++;
                        Post110Require(accepted, "naturally ready Apex");
                        apexUsed = true;
                    }
                    p.lastCombatTimer = fixture.State.combatTimer;
                    yield return null;
                }
                // Combat still running means the budget ran out, and a native exit is used.
                // Otherwise exactly one counted victory or death decides the outcome, and neither
                // is treated as an error.
                fixture.EndKeyboardMove();
                if (fixture.State.inCombat) { p.budgetLimited = true; p.outcome = "wall-budget-native-exit"; Post110Require(fixture.ExitCombat(), "native bounded exit"); yield return null; }
                else if (p.victories == 1) { p.goalReached = true; p.outcome = "meteor25-native-victory"; }
                else if (p.deaths == 1) { p.death = true; p.outcome = "native-death"; }
                else throw new InvalidOperationException("hunt ended without native result event");
                // Combat timer growth and at least one frame show the hunt ran through native
                // updates.
                Post110Require(p.victories <= 1 && p.deaths <= 1 && p.lastCombatTimer > p.firstCombatTimer && p.combatFrames > 0, "single natural hunt progressed through Core.Update");
                if (p.goalReached || p.death) {
                    // Waits at most two seconds for the matching result modal, and requires that
                    // resultFrame was recorded.
                    float resultDeadline = Time.realtimeSinceStartup + 2f;
                    while (app.modalId != (p.goalReached ? "bossResult" : "death") && Time.realtimeSinceStartup < resultDeadline) yield return null;
                    p.resultSeen = app.overlay != null && app.modalId == (p.goalReached ? "bossResult" : "death") && resultFrame >= 0;
                    p.resultWall = Time.realtimeSinceStartup - started;
                    Post110Require(p.resultSeen, "actual native ResultNextFrame modal");
                    yield return CaptureFrame("110-04-native-result.png");
                    if (p.goalReached) {
                        while (app.modalId == "bossResult" && Time.realtimeSinceStartup - started < 176f) yield return null;
                        p.naturalHubWall = Time.realtimeSinceStartup - started;
                        p.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && !fixture.State.inCombat && p.naturalHubWall - p.resultWall >= 3.7f;
                        Post110Require(p.naturalHub, "actual four-second VictoryReturn without manual hub synchronization");
                    } else {
                        // After a death the hub is reached by pressing the modal's return button
                        // instead.
                        Press("Return to Skill Tree");
                        yield return Settle();
                    }
                }
                yield return Settle();
                yield return CaptureFrame("110-05-natural-hub.png");
                Press("Journey next stage");
                yield return Settle();
                Press("Post journey cosmetics");
                yield return Settle();
                // Scrolling to 0.35 brings the dawn equip button into view before it is pressed.
                app.overlay.GetComponentsInChildren<ScrollRect>(false).First().verticalNormalizedPosition = .35f;
                yield return Settle();
                Press("Equip cosmetic dawn");
                yield return Settle();
                // The chronicle file is read right away to prove the cosmetic was written to disk,
                // not only set in RAM.
                p.dawnCommitJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.dawnCommitted = legacy.SelectedCosmetic == "dawn" && JsonUtility.FromJson<PortLegacyJourneySave>(p.dawnCommitJson).selectedCosmetic == "dawn";
                Post110Require(p.dawnCommitted, "earned Dawn native cosmetic commit");
                Press("Close");
                yield return Settle();
                Press("Journey next stage");
                yield return Settle();
                yield return CaptureFrame("110-06-postjourney-progress.png");
                Press("Close");
                // p.navigationReadOnly must hold after all postjourney and chronicle navigation.
                Post110Require(p.navigationReadOnly, "postjourney/chronicle presentation navigation has no implicit writes");
                RequireHealthy();
                // Commit all service RAM before cold copied-profile hydration.
                Post110Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(), "named native final Chronicle/Journal/Profile checkpoints");
                // Snapshots are taken after the commits, so disk and RAM are compared at the same
                // point.
                p.journalReadyBeforeReload = JournalReady();
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                // Parsing and re-serializing the profile removes formatting differences before
                // comparing it to the RAM state.
                p.profileBeforeReloadMatches = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.finalJournalJson = File.ReadAllText(p.profile + ".journal.json");
                string finalJournal = JsonUtility.ToJson(new PortJournalSave { records = new List<PortCreatureRecord>(journal.Records) });
                // The journal file hash is taken before reload so its bytes can be compared
                // afterwards.
                string finalJournalHash = ProgressionSha256(p.profile + ".journal.json");
                p.finalJournalValues = finalJournal;
                p.finalOfflineOffer = Post110Offline(fixture.State);
                p.finalDigJson = JsonUtility.ToJson(dig.State);
                p.finalTrail = TrailSnapshot();
                p.finalModeVictories = legacy.ModeVictories;
                PortLegacyJourneySave finalChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(p.finalChronicleJson);
                // New receipts are whatever follows the first 25. A victory adds one and a death
                // or budget exit adds none, so victories becomes 25 plus p.victories.
                p.newReceipts = finalChronicle.victoryReceipts.Skip(initialChronicle.victoryReceipts.Count).ToList();
                p.receiptMatched = finalChronicle.victoryReceipts.Take(initialChronicle.victoryReceipts.Count).SequenceEqual(initialChronicle.victoryReceipts) && p.newReceipts.Count == (p.goalReached ? 1 : 0) && p.newReceipts.All(id => Guid.TryParseExact(id, "N", out _) && !initialChronicle.victoryReceipts.Contains(id)) && finalChronicle.victories == initialChronicle.victories + p.victories;
                // Stage 25 uses bit 24 (16777216) of the meteor mask, and the mask must be set
                // only on a victory. The other mode masks must stay 0.
                p.modeBitMatched = finalChronicle.meteorStageMask == (p.goalReached ? 1 << 24 : 0) && finalChronicle.broodStageMask == 0 && finalChronicle.frenzyStageMask == 0 && legacy.HasModeVictory("meteor", 25) == p.goalReached && p.finalModeVictories == (p.goalReached ? 1 : 0);
                // (1L << 25) - 1 equals 33554431, the same full cleared mask required of the
                // source.
                p.stageBitsPreserved = finalChronicle.clearedStageMask == ((1L << 25) - 1) && legacy.CompletedStages == 25 && legacy.CompletedChapters == 5;
                PortJournalSave beforeJournal = JsonUtility.FromJson<PortJournalSave>(p.initialJournalValues);
                // Journal rows must keep the same ids in the same order, and neither encounters
                // nor defeats may decrease for any row.
                Post110Require(journal.Records.Count() == beforeJournal.records.Count && journal.Records.Select(row => row.id).SequenceEqual(beforeJournal.records.Select(row => row.id)) && beforeJournal.records.All(before => journal.Records.Any(after => after.id == before.id && after.encounters >= before.encounters && !(after.defeats < before.defeats))), "ordered earned30 journal rows preserved with native monotonic counts");
                // Also requires an unchanged offline offer, at most one Apex call, and exactly one
                // boss spawn and kill when the hunt was won.
                Post110Require(p.profileBeforeReloadMatches && p.journalReadyBeforeReload && p.receiptMatched && p.modeBitMatched && p.stageBitsPreserved && finalJournal == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(p.finalJournalJson)) && !legacy.HasPendingVictory && p.initialOfflineOffer == p.finalOfflineOffer && p.apexCalls <= 1 && (!p.goalReached || (p.bossSpawns == 1 && p.bossKills == 1)), "committed RAM/disk/receipt/modebit/25-stage/ReadyJournal before reload; no offline claim");
                // A second StartJourney reloads the profile from disk, and the services then
                // reload in the same order as the first bind.
                Post110Require(fixture.StartJourney(), "native profile reload");
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.reloadedChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.reloadedJournalJson = File.ReadAllText(p.profile + ".journal.json");
                p.reloadedDigJson = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = TrailSnapshot();
                p.profileAfterReloadMatches = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.reloadedProfileJson)) == p.reloadedStateJson;
                // States are normalized before comparing, as was done with the audit baseline.
                p.earnedReloadMatched = PortCampaignAudit107Probe.NormalizeState(p.finalStateJson) == PortCampaignAudit107Probe.NormalizeState(p.reloadedStateJson);
                p.chronicleReloadMatched = p.finalChronicleJson == p.reloadedChronicleJson && legacy.SelectedMode == "meteor" && legacy.SelectedCosmetic == "dawn" && !legacy.HasPendingVictory;
                p.journalReadyAfterReload = JournalReady();
                p.journalBytesReloadMatched = finalJournalHash == ProgressionSha256(p.profile + ".journal.json");
                p.reloadedJournalValues = JsonUtility.ToJson(new PortJournalSave { records = new List<PortCreatureRecord>(journal.Records) });
                p.journalValuesReloadMatched = finalJournal == p.reloadedJournalValues;
                // Dig and trail values must be the same across initial, final and reloaded
                // snapshots, and their own save files must never have been created.
                p.digReloadMatched = p.initialDigJson == p.finalDigJson && p.finalDigJson == p.reloadedDigJson && dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == PortDigViewSource.None && !File.Exists(p.profile + ".excavation.json");
                p.trailReloadMatched = p.initialTrail == p.finalTrail && p.finalTrail == p.reloadedTrail && !File.Exists(p.profile + ".fieldtrail.json");
                yield return Settle();
                yield return CaptureFrame("110-07-reload-hub.png");
                // Flushing waits for pending capture writes before their counts are checked.
                yield return captures.Flush();
                Post110Require(captures.Succeeded && captures.Written == captures.Requested && captures.Requested <= 8, "all actual capture writes");
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                // Exactly the six suffixed files may exist under the new name, which also rules
                // out dig or trail files.
                Post110Require(p.profileFiles.Count == 6 && familySuffixes.All(s => p.profileFiles.Contains(p.profile + s)), "only six-file isolated family");
                // Any of the three outcomes can complete the run, so a budget exit still passes
                // when every integrity check holds.
                p.completed = p.profileAfterReloadMatches && p.earnedReloadMatched && p.chronicleReloadMatched && p.journalReadyAfterReload && p.journalBytesReloadMatched && p.journalValuesReloadMatched && p.digReloadMatched && p.trailReloadMatched && p.modeCommitted && p.dawnCommitted && p.stageBitsPreserved && p.receiptMatched && p.modeBitMatched && (p.goalReached || p.death || p.budgetLimited);
                Post110Require(p.completed, "five-service native reload integrity");
                RequireHealthy();
            }
        }
    }
}
