/*
 * Runs an in-game check of the frost window encounter event as a coroutine. It copies a verified
 * earned save family into a new GUID-named profile, binds a fresh PortGame and its journey
 * services to the app, and uses real button presses to select the event and biome and start
 * combat. A per-frame loop orders mouse moves into and out of each frost zone and samples phases,
 * pulses and frozen enemies. It also checks that the Help modal pauses only the frost clock.
 * Afterwards it saves, reloads and compares state, chronicle, journal, dig and trail, while the
 * session d holds shared fixtures and its record d.p collects every measured result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Frost126Session
        {
            internal sealed partial class Frost126HuntRoutine : IEnumerator<object>, System.Collections.IEnumerator, IDisposable
            {
                /// <summary>
                /// Resumes at the case stored in state. Each yielding case sets current to what
                /// Unity should wait on (a settle frame, a capture, a realtime wait, or null for
                /// one frame), stores the next case in state, and returns true. A "c = n; continue"
                /// instead jumps to another case within the same frame without yielding.
                /// </summary>
                bool System.Collections.IEnumerator.MoveNext()
                {
                    // These two jump targets lie outside the 0..31 range accepted on entry. They
                    // are only reached through continue inside one call and are never stored in
                    // state.
                    const int frameLoop = 32;
                    const int afterLoop = 33;
                    int c = state;
                    PortApp.Frost126Session d = session;
                    // The -1 written next is also outside this range. So once the routine
                    // finishes, or a case throws partway through, every later call returns false.
                    if (c < 0 || c > 31) return false;
                    state = -1;
                    while (true)
                    {
                        switch (c)
                        {
                            case 0:
                                {
                                    // Holds the per-run window flags, panel and source family
                                    // list, and keeps a reference back to the session.
                                    scope = new PortApp.Frost126HuntScope(); scope.run = d;

                                    // Requires a clean starting point before anything is touched:
                                    // the Welcome screen, no overlay or selection, no onboarding
                                    // objects or buttons, no tutorial, an EventSystem and
                                    // raycaster present, and a time scale of 1.
                                    PortApp.Frost126Require(d.oldScreen == "welcome" && d.app.overlay == null && d.oldSelection == null && d.es != null && d.ray != null && d.app.onboardingLease81 == null && d.app.onboardingCoach81 == null && d.app.onboardingBrisato81 == null && d.app.onboardingButtons81.Count == 0 && d.oldTutorial == null && d.oldTutorialCard == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome and coroutine/input baseline");
                                    // True only when a startup profile is set, it is the session's
                                    // old path, and no file in the output directory starts with
                                    // its file name yet.
                                    d.p.earlyIsolation = !string.IsNullOrEmpty(d.app.frostStartupProfile135) && d.oldPath == d.app.frostStartupProfile135 && Directory.GetFiles(d.output, Path.GetFileName(d.app.frostStartupProfile135) + "*").Length == 0;
                                    d.p.settingsIsolated = d.p.settingsPath == Path.Combine(d.output, "desktop-display119.json");
                                    PortApp.Frost126Require(d.p.earlyIsolation && d.p.settingsIsolated, "early GUID/no startup saves/owned smoke settings");
                                    // The physical screen may be either of two sizes, but the
                                    // app's reference canvas must be 1600x900 within one unit
                                    // either way.
                                    PortApp.Frost126Require((d.p.width == 1600 && d.p.height == 900) || (d.p.width == 1280 && d.p.height == 720), "native 1600x900 or 1280x720 screen");
                                    PortApp.Frost126Require(Mathf.Abs(d.app.Width - 1600) < 1 && Mathf.Abs(d.app.Height - 900) < 1, "strict 1600x900 reference canvas");
                                    // Each normal save is archived here before the run. File.Copy
                                    // with overwrite false throws if an archive of that name
                                    // already exists. The hashes of both the original and the
                                    // archive are kept in guardedSaves.
                                    Directory.CreateDirectory(Path.Combine(d.output, "protected-normal-before"));
                                    foreach (string save in PortApp.Campaign107NormalSavePaths())
                                    {
                                        string archive = Path.Combine(d.output, "protected-normal-before", Path.GetFileName(save));
                                        File.Copy(save, archive, false);
                                        d.p.guardedSaves.Add(new PortApp.Frost126File { path = save, sha256 = PortApp.ProgressionSha256(save), archive = archive, copySha256 = PortApp.ProgressionSha256(archive) });
                                    }
                                    // App, original component, desktop input and module stay
                                    // disabled while the services are swapped. Only the fixture
                                    // and app are re-enabled, at the end of this case, after
                                    // binding.
                                    d.original.enabled = false; d.app.enabled = false; d.app.isolatedPolicyInput = true;
                                    if (d.app.desktopInput != null) d.app.desktopInput.enabled = false;
                                    if (d.module != null) d.module.enabled = false;
                                    d.es.enabled = true; d.es.sendNavigationEvents = false; d.ray.enabled = true;
                                    string[] args = Environment.GetCommandLineArgs();
                                    int igo = Array.IndexOf(args, "-portFrostWindowSource126");
                                    // Takes the argument after the flag when the flag is present
                                    // and not last. Otherwise it uses a sibling folder of the
                                    // output directory; for example, output C:\runs\out falls back
                                    // to C:\runs\PortRuntime107Campaign900.
                                    d.p.sourceDirectory = Path.GetFullPath(igo >= 0 && igo + 1 < args.Length ? args[igo + 1] : Path.Combine(Path.GetDirectoryName(d.output), "PortRuntime107Campaign900"));
                                    // Trailing slashes are trimmed and the comparison ignores
                                    // case, so "D:\Src\" and "d:\src" count as the same folder and
                                    // are rejected as source.
                                    PortApp.Frost126Require(Directory.Exists(d.p.sourceDirectory) && !string.Equals(d.output.TrimEnd('\\', '/'), d.p.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct earned107 source directory");
                                    string[] profiles = Directory.GetFiles(d.p.sourceDirectory, "campaign107-*.profile.json");
                                    // Zero or several matching profiles both fail; only a single
                                    // candidate is accepted.
                                    PortApp.Frost126Require(profiles.Length == 1, "exact earned107 source profile");
                                    d.p.sourceProfile = profiles[0];
                                    string sourceName = Path.GetFileName(d.p.sourceProfile);
                                    // The same six suffixes are checked again in case 31 against
                                    // the copied family in the output directory.
                                    familySuffixes = new string[] { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" };
                                    scope.family = Directory.GetFiles(d.p.sourceDirectory, sourceName + "*");
                                    // The glob must return exactly six files, and the suffix test
                                    // must hold for all six listed suffixes.
                                    PortApp.Frost126Require(scope.family.Length == 6 && familySuffixes.All(scope.HasFamilySuffix), "six exact107 source family files");
                                    string summary = Path.Combine(d.p.sourceDirectory, "campaign-audit107-summary.json");
                                    string proof107 = Path.Combine(d.p.sourceDirectory, "campaign-audit107-proof.json");
                                    foreach (string source in new string[] { summary, proof107 }.Concat(scope.family))
                                    {
                                        PortApp.Frost126Require(File.Exists(source), "protected source exists");
                                        d.p.sources.Add(new PortApp.Frost126File { path = source, sha256 = PortApp.ProgressionSha256(source) });
                                    }
                                    PortCampaignAudit107Probe.Report report = JsonUtility.FromJson<PortCampaignAudit107Probe.Report>(File.ReadAllText(summary));
                                    PortApp.Campaign107HostProof hostProof = JsonUtility.FromJson<PortApp.Campaign107HostProof>(File.ReadAllText(proof107));
                                    // Requires the earlier run's summary and host proof to
                                    // describe a completed, restored run with 20 initial and 5 new
                                    // victory receipts and no save failures. Both must name the
                                    // same source profile file as the one found here.
                                    PortApp.Frost126Require(report.version == 107 && report.completed && report.goalReached && !report.budgetLimited && report.finalStageMask == 33554431 && report.stageVictories == 5 && report.newVictoryReceipts.Count == 5 && report.initialVictoryReceipts.Count == 20 && report.reloadMatched && report.nativeVictoryReceiptsMatched && report.frameOwnershipMatched && report.apexIntegrityMatched && report.noOfflineClaim && report.saveFailures == 0 && hostProof.completed && hostProof.restored && hostProof.objectsDestroyed && hostProof.existingSavesUnchanged && hostProof.sourceUnchanged && hostProof.copyMatched && hostProof.earnedBaselineMatched && hostProof.accessCacheRestored && Path.GetFileName(hostProof.profile) == sourceName && Path.GetFileName(report.profile) == sourceName, "verified107 natural five-victory/source/restore report lineage");

                                    // Reads the source chronicle, not a copy. Its receipt list
                                    // becomes the prefix that the final chronicle is compared
                                    // against in case 28.
                                    d.initialChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(d.p.sourceProfile + ".chronicle.json"));

                                    // Receipts must equal the report's 20 initial receipts
                                    // followed by its 5 new ones, in order, with 25 distinct
                                    // values, each a 32-hex-digit GUID in "N" format, and all
                                    // three mode masks zero.
                                    PortApp.Frost126Require(d.initialChronicle.clearedStageMask == 33554431 && d.initialChronicle.meteorStageMask == 0 && d.initialChronicle.broodStageMask == 0 && d.initialChronicle.frenzyStageMask == 0 && d.initialChronicle.victories == 25 && d.initialChronicle.victoryReceipts.SequenceEqual(report.initialVictoryReceipts.Concat(report.newVictoryReceipts)) && d.initialChronicle.victoryReceipts.Distinct().Count() == 25 && d.initialChronicle.victoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)), "25 actual native GUID receipts and no prior mode bits");
                                    // A fresh GUID makes the family name unique; the next line
                                    // still rejects it if any file with that prefix already
                                    // exists.
                                    d.p.profile = Path.Combine(d.output, "frost-window126-" + Guid.NewGuid().ToString("N") + ".profile.json");
                                    PortApp.Frost126Require(Directory.GetFiles(d.output, Path.GetFileName(d.p.profile) + "*").Length == 0, "unique absent GUID family");
                                    foreach (PortApp.Frost126File source in d.p.sources)
                                    {
                                        // Rehashing right before copying catches any change to a
                                        // source file since it was hashed in the loop above.
                                        PortApp.Frost126Require(PortApp.ProgressionSha256(source.path) == source.sha256, "source hash immediately before copy");
                                        // Only family files are copied; summary and proof are
                                        // hashed but left in place.
                                        if (Path.GetFileName(source.path).StartsWith(sourceName, StringComparison.Ordinal))
                                        {
                                            // Keeps whatever follows the source name. For example,
                                            // a source name plus ".journal.json" becomes the new
                                            // profile path plus ".journal.json".
                                            string copy = d.p.profile + Path.GetFileName(source.path).Substring(sourceName.Length);
                                            File.Copy(source.path, copy, false); source.copySha256 = PortApp.ProgressionSha256(copy);
                                            PortApp.Frost126Require(source.copySha256 == source.sha256, "byte-identical family copy");
                                        }
                                    }
                                    // Summary and proof never get a copy hash in this case, so a
                                    // full match means eight sources with exactly the six family
                                    // copies equal to their source hashes.
                                    d.p.copyMatched = d.p.sources.Count == 8 && d.p.sources.Count(s => s.copySha256 == s.sha256) == 6;
                                    d.holder = new GameObject("Isolated earned107 frost-window126"); d.fixture = d.holder.AddComponent<PortGame>(); d.fixture.enabled = false;
                                    d.fixture.SavePathOverride = d.p.profile; d.fixture.Notice += d.notices; d.fixture.Notice += d.app.Notify;
                                    Application.logMessageReceived += d.logger;
                                    // The order is: start the journey, build the legacy, journal,
                                    // dig and trail services on this fixture, load each one, then
                                    // install them on the app and subscribe to chronicle, combat
                                    // and creature events. The bound flag is set last.
                                    PortApp.Frost126Require(d.fixture.StartJourney(), "native107 copy StartJourney"); d.legacy = new PortLegacyJourney(d.fixture, null); d.fixture.LegacyJourney = d.legacy; d.journal = new PortFieldJournal(d.fixture); d.dig = new PortExcavation(d.fixture); d.trail = new PortFieldTrail(d.fixture, d.dig); d.legacy.Load(); d.journal.Load(); d.dig.Load(); d.trail.Load(); d.app.game = d.fixture; d.app.legacyJourney = d.legacy; d.app.fieldJournal = d.journal; d.app.excavation = d.dig; d.app.fieldTrail = d.trail; d.legacy.Changed += d.app.ChronicleChanged; d.fixture.CombatEvent += d.app.HandleCombatEvent; d.fixture.CombatEvent += d.combat; d.fixture.CreatureEvent += d.creature; d.bound = true;
                                    // These snapshots of state, chronicle text, dig and (next
                                    // lines) trail, mode victories, offline offer and journal
                                    // values are the "initial" side of the reload comparisons in
                                    // case 28.
                                    d.p.initialStateJson = JsonUtility.ToJson(d.fixture.State); d.p.initialChronicleJson = File.ReadAllText(d.p.profile + ".chronicle.json"); d.p.initialDigJson = JsonUtility.ToJson(d.dig.State);
                                    d.p.initialTrail = d.TrailSnapshot();
                                    d.p.initialModeVictories = d.legacy.ModeVictories; d.p.initialOfflineOffer = PortApp.Frost126Offline(d.fixture.State); d.p.initialJournalValues = JsonUtility.ToJson(new PortJournalSave { records = System.Linq.Enumerable.ToList(d.journal.Records) });
                                    // The copy counts as the earned baseline only if its
                                    // normalized state equals the earlier run's reloaded state,
                                    // all 25 stages and 5 chapters are complete, dawn is unlocked,
                                    // standard mode and natural cosmetic are selected, and the 30
                                    // journal records equal the earlier run's. The host proof's
                                    // file names must also match the source family after ordinal
                                    // sorting.
                                    d.p.earnedBaselineMatched = PortCampaignAudit107Probe.NormalizeState(d.p.initialStateJson) == PortCampaignAudit107Probe.NormalizeState(report.reloadedStateJson) && d.legacy.CompletedStages == 25 && d.legacy.CompletedChapters == 5 && d.legacy.TotalVictories == 25 && Enumerable.Range(1,25).All(d.legacy.HasCompletedStage) && d.legacy.IsCosmeticUnlocked("dawn") && d.legacy.SelectedMode == "standard" && d.legacy.SelectedCosmetic == "natural" && d.IsJournalReady() && System.Linq.Enumerable.Count(d.journal.Records) == 30 && d.p.initialJournalValues == JsonUtility.ToJson(new PortJournalSave { records = report.journalAfterReload }) && System.Linq.Enumerable.SequenceEqual(hostProof.profileFiles.Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal), scope.family.Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal));
                                    PortApp.Frost126Require(d.p.earnedBaselineMatched, "native five-service copy matches exact earned107 baseline");
                                    // Dig must start fresh with no view source, and Trail must be unused.
                                    // The reload check later requires both to stay unchanged, with
                                    // no .excavation.json or .fieldtrail.json file created.
                                    PortApp.Frost126Require(d.dig.StorageState == PortDigStorageState.Fresh && d.dig.ViewSource == PortDigViewSource.None && d.dig.CanSave && d.dig.CanMutateBoard && !d.dig.CanUseForTrail && !d.dig.HasPendingSync && !d.trail.OptIn && !d.trail.HasPendingVictory && !d.trail.HasHint && string.IsNullOrEmpty(d.trail.StorageProblem), "fresh Dig102 and unused Trail105");
                                    // The screen and onboarding profile are set while the app is
                                    // still disabled, so its first enabled Update already sees the
                                    // skill tree.
                                    d.app.ShowScreen("skillTree"); d.app.BeginOnboardingProfile81(true);
                                    d.fixture.enabled = true; d.app.enabled = true;
                                    d.p.enabledNativeUpdates = d.fixture.enabled && d.app.enabled;
                                    // Re-reads every input switch after enabling. The app and game
                                    // run their own Update, while the original component, desktop
                                    // input, module and navigation stay off.
                                    d.p.inputIsolated = !d.original.enabled && d.app.isolatedPolicyInput && d.es.enabled && d.ray.enabled && !d.es.sendNavigationEvents && (d.module == null || !d.module.enabled) && (d.app.desktopInput == null || !d.app.desktopInput.enabled);
                                    PortApp.Frost126Require(d.p.inputIsolated, "native updates with foreign input isolated");
                                    // Case 31 requires that no more than 12 captures were
                                    // requested and that all of them were written.
                                    d.captures = new PortQaFrameCapture(d.output, 12, 30f);
                                    current = PortApp.SettleCanvasFrame(); state = 1; return true;
                                }
                            case 1:
                                // From here on, each case usually performs one action and yields.
                                // The following call resumes at the next case, so every button
                                // press gets a settled canvas before the next step reads the UI.
                                current = d.CaptureFrame("126-00-earned-hub.png"); state = 2; return true;
                            case 2:
                                d.Press("Journey discoveries 81"); current = PortApp.SettleCanvasFrame(); state = 3; return true;
                            case 3:
                                d.Press("Encounter events 81"); current = PortApp.SettleCanvasFrame(); state = 4; return true;
                            case 4:
                                {
                                    // Finds the selector's modal panel under the overlay; every
                                    // active Text beneath it is measured.
                                    scope.panel126 = d.app.overlay.Find("Original modal") as RectTransform;
                                    foreach (Text text in scope.panel126.GetComponentsInChildren<Text>(false))
                                    {
                                        RectTransform rt = text.rectTransform;
                                        Vector3[] corners = new Vector3[4]; rt.GetWorldCorners(corners);
                                        // A text counts as inside only when all four world-space
                                        // corners pass the panel test.
                                        bool inside = corners.All(scope.InsidePanel);
                                        // Height may exceed the rect by at most one unit; width is
                                        // checked only for texts that do not wrap. For example,
                                        // preferredHeight 40.8 in a 40 rect passes, but 41.5
                                        // fails.
                                        bool fits = text.preferredHeight <= rt.rect.height + 1 && (text.horizontalOverflow == HorizontalWrapMode.Wrap || text.preferredWidth <= rt.rect.width + 1);
                                        // The font size is recorded in screen pixels; for example,
                                        // size 20 at a scale factor of 0.8 gives 16.
                                        d.p.geometry.Add(new PortApp.Frost126Geometry { name = text.name, text = text.text, width = rt.rect.width, height = rt.rect.height, preferredWidth = text.preferredWidth, preferredHeight = text.preferredHeight, fontPixels = text.fontSize * d.app.canvas.scaleFactor, inside = inside, fits = fits });
                                        PortApp.Frost126Require(inside && fits, "event selector text geometry " + text.name + " preferred=" + text.preferredWidth + "/" + text.preferredHeight + " rect=" + rt.rect.width + "/" + rt.rect.height);
                                    }
                                    // Requires at least 15 measured texts, so a nearly empty
                                    // selector cannot pass.
                                    d.p.frostUiMatched = d.p.geometry.Count >= 15;
                                    current = d.CaptureFrame("126-01-event-selector.png"); state = 5; return true;
                                }
                            case 5:
                                d.Press("Enable frost window126"); current = PortApp.SettleCanvasFrame(); state = 6; return true;
                            case 6:
                                // Pressing the UI button must have changed the game's own selected
                                // event, not just the view.
                                PortApp.Frost126Require(d.fixture.SelectedEncounterEventId == "frostWindow126", "UI/Core same event choice");
                                d.Press("Close"); current = PortApp.SettleCanvasFrame(); state = 7; return true;
                            case 7:
                                // Commit is judged from the profile file on disk, so the event
                                // choice must already be saved when the biome is set.
                                PortApp.Frost126Require(d.fixture.SetBiome("frostHollows"), "legal native earned biome selection"); d.p.selectionCommitted = JsonUtility.FromJson<PortState>(File.ReadAllText(d.p.profile)).selectedEncounterEvent == "frostWindow126" && d.fixture.SelectedBiome.id == "frostHollows";
                                PortApp.Frost126Require(d.p.selectionCommitted, "selected event and biome actually committed");
                                d.Press("Start Combat");
                                // Waits one frame so a combat choice prompt, if any, has appeared
                                // before case 8 checks for it.
                                current = null;
                                state = 8;
                                return true;
                            case 8:
                                // When a buff choice is pending, the canvas settles and case 9
                                // presses it. Otherwise control jumps straight to case 10 in the
                                // same frame.
                                if (d.fixture.State.pendingCombatChoice)
                                {
                                    current = PortApp.SettleCanvasFrame();
                                    state = 9;
                                    return true;
                                }
                                c = 10;
                                continue;
                            case 9:
                                d.Press("Choose buff");
                                current = null;
                                state = 10;
                                return true;
                            case 10:
                                // Confirms the hunt really runs at stage 25 in standard mode, in
                                // frostHollows, with the frost window event active.
                                PortApp.Frost126Require(d.fixture.State.inCombat && d.fixture.State.currentStageLevel == 25 && d.fixture.ChronicleMode == "standard" && d.fixture.ActiveBiome.id == "frostHollows" && d.fixture.ActiveEncounterEvent == "frostWindow126", "actual manual Frost25 native hunt");

                                d.p.startMovementClicks = d.fixture.State.movementClicks;
                                PortApp.Frost126Require(d.p.startMovementClicks == 5 && !d.fixture.KeyboardMoving, "exact earned five-click native hunt");
                                d.p.firstCombatTimer = d.fixture.State.combatTimer;
                                current = d.CaptureFrame("126-02-native-waiting.png"); state = 11; return true;
                            case 11:
                                // Resets per-hunt flags before the first loop pass. A
                                // nextSampleCore of 0 makes the first frame always record a
                                // sample.
                                warningACaptured = armedCaptured = firstPulseCaptured = warningBCaptured = spentCaptured = false; nextSampleCore = 0f; suspensionChecked = false;
                                // Each two-slot array is indexed by the frost window index, so
                                // only windows 0 and 1 can be tracked; any other index throws
                                // IndexOutOfRangeException.
                                scope.entered = new bool[2]; scope.exited = new bool[2]; scope.actualInside = new bool[2]; scope.actualOutside = new bool[2];
                                // The null phase and -1 window force the first pass to count as a
                                // phase change. A spentWall of -1 marks the Spent time as not yet
                                // recorded.
                                lastPhase = null; lastWindow = -1; lastZone = null; spentWall = spentCore = -1f; previousEnemies = new Dictionary<string, Vector3>();
                                c = frameLoop;
                                continue;
                            case frameLoop:
                                {
                                    // The loop ends when combat stops or 60 real seconds have
                                    // passed since the session started, whichever comes first.
                                    if (!(d.fixture.State.inCombat && Time.realtimeSinceStartup - d.started < 60f)) { c = afterLoop; continue; }
                                    d.RequireSavesAndHealth(); d.p.combatFrames++;
                                    PortApp.Frost126Require(d.fixture.enabled && d.app.enabled && !d.original.enabled, "actual App/Core Update ownership");
                                    // Read once per pass. Cases 16 to 20 reuse this snapshot,
                                    // including after a capture yield, until case 21 clears it.
                                    frostSnapshot = d.fixture.FrostWindow126; liveState = d.fixture.State;
                                    d.p.peakEnemies = Math.Max(d.p.peakEnemies, liveState.enemies.Count);
                                    d.p.peakDraw = Math.Max(d.p.peakDraw, d.app.combatView.PeakFrostDrawCommands126);
                                    // Every pass re-requires no keyboard movement and no active
                                    // skill. Any skill targeting or key input during the hunt
                                    // fails the run.
                                    PortApp.Frost126Require(!d.fixture.KeyboardMoving && string.IsNullOrEmpty(liveState.activeSkill), "mouse-only movement without skill targeting");
                                    // The first warning opens Help once, before any movement, to
                                    // test suspension. suspensionChecked stays false until the modal closes, so
                                    // movement waits for it.
                                    if (frostSnapshot.Phase == PortFrostWindowPhase126.Warning && !suspensionChecked)
                                    {
                                        // Opens Help and yields. Case 12 resumes after the canvas
                                        // settles, and the loop only re-enters from case 15 once
                                        // the modal is closed.
                                        d.app.ShowDesktopHelp();
                                        current = PortApp.SettleCanvasFrame(); state = 12; return true;
                                    }
                                    if (frostSnapshot.Phase == PortFrostWindowPhase126.Warning && suspensionChecked)
                                    {
                                        // Distance runs from the player's position to the current
                                        // zone center. The arrays below are keyed by this window's
                                        // index.
                                        int window = frostSnapshot.WindowIndex; float dist = Vector2.Distance(new Vector2(liveState.player.x, liveState.player.y), frostSnapshot.Center);
                                        // Inside needs the player within the radius while armed;
                                        // outside needs the whole player circle clear. For
                                        // example, radius 2 and player radius 0.5 need a distance
                                        // above 2.5.
                                        if (scope.entered[window] && dist <= frostSnapshot.Radius && frostSnapshot.Armed) scope.actualInside[window] = true;
                                        if (scope.exited[window] && dist > frostSnapshot.Radius + liveState.player.radius) scope.actualOutside[window] = true;
                                        // The first frame a pending move's target condition holds
                                        // stamps its frame, core time, position, distance and
                                        // armed flag; later frames leave it unchanged.
                                        foreach (var move in d.p.movement.Where(m => m.window == window && !m.arrived))
                                        {
                                            bool arrived = move.action == "enter" ? (dist <= frostSnapshot.Radius && frostSnapshot.Armed) : dist > frostSnapshot.Radius + liveState.player.radius;
                                            if (arrived)
                                            {
                                                move.arrived = true; move.observedFrame = Time.frameCount; move.observedCore = liveState.combatTimer; move.observedX = liveState.player.x; move.observedY = liveState.player.y; move.observedDistance = dist; move.observedArmed = frostSnapshot.Armed;
                                            }
                                        }
                                        // The entry move is ordered on the first warning frame of
                                        // a window. The exit move comes once Seconds falls to the
                                        // exit threshold, and only after an armed entry was
                                        // actually seen. The entered and exited flags allow each
                                        // move only once per window.
                                        if (!scope.entered[window]) { d.OrderFrostMove(window, false); scope.entered[window] = true; }
                                        else if (frostSnapshot.Seconds <= d.p.exitWarningSeconds && !scope.exited[window])
                                        {
                                            PortApp.Frost126Require(scope.actualInside[window] && frostSnapshot.Armed, "actual armed entry before exit"); d.OrderFrostMove(window, true); scope.exited[window] = true;
                                        }
                                    }
                                    // A change of either the phase name or the window index counts
                                    // as a transition.
                                    string phase = frostSnapshot.Phase.ToString(); bool phaseChanged = phase != lastPhase || frostSnapshot.WindowIndex != lastWindow;
                                    PortApp.Frost136Zone currentZone = PortApp.Frost136ObserveZone(d.fixture, frostSnapshot, null);
                                    // Samples on a transition, every 0.1 core seconds, whenever
                                    // the pulse count differs from the recorded one, and on every
                                    // frame in the last 0.15 s of a warning. For example, a sample
                                    // at core 3.02 schedules the next regular one at 3.12.
                                    if (phaseChanged || liveState.combatTimer >= nextSampleCore || frostSnapshot.Pulses != d.p.pulseCount || frostSnapshot.Phase == PortFrostWindowPhase126.Warning && frostSnapshot.Seconds <= .15f)
                                    {
                                        d.p.frostSamples.Add(new PortApp.Frost126Sample { frame = Time.frameCount, window = frostSnapshot.WindowIndex, pulses = frostSnapshot.Pulses, affected = frostSnapshot.LastAffected, total = frostSnapshot.TotalAffected, enemies = liveState.enemies.Count, phase = phase, core = liveState.combatTimer, seconds = frostSnapshot.Seconds, x = liveState.player.x, y = liveState.player.y, cx = frostSnapshot.Center.x, cy = frostSnapshot.Center.y, radius = frostSnapshot.Radius, armed = frostSnapshot.Armed, suspended = frostSnapshot.Suspended, phaseChanged = phaseChanged, currentZone = currentZone,
                                            previousObservedZone = phaseChanged ? lastZone : null, previousZoneAfterTransition = phaseChanged && lastZone != null ? PortApp.Frost136ObserveZone(d.fixture, frostSnapshot, lastZone) : null,
                                            timing = phaseChanged ? "Observed after Core.Update phase/window transition; previousObservedZone is earlier read-only observation, previousZoneAfterTransition rereads that old center now; neither is an instrumented pulse hook" : "Read-only between Core.Update calls; current warning eligibility does not guarantee next pulse eligibility" });
                                        // The schedule restarts from the core time of this sample,
                                        // so irregular samples push the next regular one later.
                                        nextSampleCore = liveState.combatTimer + .1f;
                                    }
                                    // The Spent time is stored only the first time, because spentWall
                                    // starts at -1. The post-Spent budget is measured from that
                                    // moment.
                                    lastPhase = phase; lastWindow = frostSnapshot.WindowIndex; lastZone = currentZone; if (frostSnapshot.Phase == PortFrostWindowPhase126.Spent && spentWall < 0f) { spentWall = Time.realtimeSinceStartup; spentCore = liveState.combatTimer; d.p.spentWall = spentWall - d.started; d.p.spentCore = spentCore; }
                                    // A new pulse is detected by comparing with the last recorded
                                    // count. The pulse's own center is stored, which can differ
                                    // from the current zone center.
                                    if (frostSnapshot.Pulses > d.p.pulseCount)
                                    {
                                        d.p.pulses.Add(new PortApp.Frost126Pulse { frame = Time.frameCount, count = frostSnapshot.Pulses, affected = frostSnapshot.LastAffected, core = liveState.combatTimer, cx = frostSnapshot.LastPulseCenter.x, cy = frostSnapshot.LastPulseCenter.y, radius = frostSnapshot.Radius, px = liveState.player.x, py = liveState.player.y, playerRadius = liveState.player.radius });
                                        // Only living, currently frozen enemies that are not boss,
                                        // elite or charmed can become witnesses.
                                        foreach (var enemy in liveState.enemies.Where(e => e.health > 0f && e.freezeTimer > 0f && !e.isBoss && !e.isElite && !e.isCharmed))
                                        {
                                            Vector3 before;
                                            // The previous frame's record keeps freezeTimer in z.
                                            // A witness needs a zero freeze last frame and a
                                            // position within the radius plus 0.001 of the pulse
                                            // center, so its freeze began with this pulse. On the
                                            // first pass the dictionary is empty, so no witness
                                            // can appear yet.
                                            if (previousEnemies.TryGetValue(enemy.id, out before) && before.z <= 0f && Vector2.Distance(new Vector2(enemy.x, enemy.y), frostSnapshot.LastPulseCenter) <= frostSnapshot.Radius + .001f)
                                                d.p.frozen.Add(new PortApp.Frost126Frozen { id = enemy.id, type = enemy.type, pulse = frostSnapshot.Pulses, frame = Time.frameCount, beforeFreeze = before.z, afterFreeze = enemy.freezeTimer, x = enemy.x, y = enemy.y, alive = true, ordinary = true, inside = true, lastCore = liveState.combatTimer });
                                        }
                                        // Recording the count here stops the same pulse from being
                                        // handled again on later frames.
                                        d.p.pulseCount = frostSnapshot.Pulses; d.p.totalAffected = frostSnapshot.TotalAffected;
                                    }
                                    // An unrecovered witness gains an observation each frame it
                                    // stays frozen within 0.001 of its pulse position.
                                    // stillSeconds is measured from the core time at the pulse.
                                    // When its freeze ends it becomes recovered; dead or missing
                                    // enemies are skipped.
                                    foreach (var witness in d.p.frozen.Where(w => !w.recovered))
                                    {
                                        PortEnemy enemy = liveState.enemies.FirstOrDefault(e => e.id == witness.id);
                                        if (enemy != null && enemy.health > 0f)
                                        {
                                            if (enemy.freezeTimer > 0f)
                                            {
                                                if (Vector2.Distance(new Vector2(enemy.x, enemy.y), new Vector2(witness.x, witness.y)) < .001f) { witness.observations++; witness.stillSeconds = liveState.combatTimer - witness.lastCore; }
                                            }
                                            else { witness.recovered = true; d.p.freezeRecovered = true; }
                                        }
                                    }
                                    // A freeze counts as seen only when some witness stayed still
                                    // for at least three frames and at least 0.05 core seconds
                                    // after freezing.
                                    d.p.freezeObserved = d.p.frozen.Any(w => w.alive && w.ordinary && w.inside && w.beforeFreeze <= 0f && w.afterFreeze > 0f && w.observations >= 3 && w.stillSeconds >= .05f);
                                    // Outside a warning, the warning and armed captures are
                                    // skipped and checks resume at case 17.
                                    if (frostSnapshot.Phase != PortFrostWindowPhase126.Warning) { c = 17; continue; }
                                    d.p.warningSeen = true;
                                    // The warning capture is taken only once. After that yield,
                                    // resumption continues at case 16 with the snapshot read
                                    // before the capture.
                                    if (!warningACaptured) { warningACaptured = true; current = d.CaptureFrame("126-03-warning-A.png"); state = 16; return true; }
                                    c = 16;
                                    continue;
                                }
                            case 12:
                                {
                                    PortFrostWindowSnapshot126 frost = d.fixture.FrostWindow126;
                                    // liveState is still the state object read at the top of the
                                    // loop, so its combat timer here is the current core time.
                                    d.p.modalCoreBefore = liveState.combatTimer; d.p.modalSecondsBefore = frost.Seconds;
                                    // The Help modal must carry the keyboard id, and frost must
                                    // report itself suspended while it is open.
                                    PortApp.Frost126Require(d.app.modalId == "keyboard" && frost.Suspended, "normal Help suspends Frost only");
                                    current = d.CaptureFrame("126-03a-modal-suspended.png"); state = 13; return true;
                                }
                            case 13:
                                // A realtime wait keeps running at any time scale, so core time
                                // can keep advancing during the check.
                                current = new WaitForSecondsRealtime(.2f); state = 14; return true;
                            case 14:
                                d.p.modalCoreAfter = liveState.combatTimer; d.p.modalSecondsAfter = d.fixture.FrostWindow126.Seconds;
                                // Across the 0.2 s wait, core time must increase while frost
                                // seconds change by less than 0.001.
                                d.p.modalCoreContinued = d.p.modalCoreAfter > d.p.modalCoreBefore; d.p.modalClockStopped = Mathf.Abs(d.p.modalSecondsAfter - d.p.modalSecondsBefore) < .001f;
                                PortApp.Frost126Require(d.p.modalCoreContinued && d.p.modalClockStopped, "Core continues while Frost clock stops");
                                d.Press("Close"); current = null; state = 15; return true;
                            case 15:
                                d.p.resumeSeconds = d.fixture.FrostWindow126.Seconds;
                                // After closing, the warning must restart with 5.7 to 6.001
                                // seconds left rather than continue. For example, a warning
                                // showing 3.2 s when Help opened must read about 6 again after
                                // close.
                                d.p.modalResumeReset = d.app.overlay == null && !d.fixture.FrostWindow126.Suspended && d.fixture.FrostWindow126.Phase == PortFrostWindowPhase126.Warning && d.p.resumeSeconds >= 5.7f && d.p.resumeSeconds <= 6.001f; d.p.suspendObserved = d.p.modalResumeReset && d.p.modalClockStopped && d.p.modalCoreContinued;
                                // Only now may movement orders begin, and the loop re-enters in
                                // the same frame without yielding.
                                PortApp.Frost126Require(d.p.suspendObserved, "normal modal close resumes full six-second warning"); suspensionChecked = true;
                                c = frameLoop;
                                continue;
                            case 16:
                                // The armed flag is recorded every time; the capture happens only
                                // on the first armed frame.
                                if (frostSnapshot.Armed)
                                {
                                    d.p.armedSeen = true;
                                    if (!armedCaptured) { armedCaptured = true; current = d.CaptureFrame("126-04-armed-A.png"); state = 17; return true; }
                                }
                                c = 17;
                                continue;
                            case 17:
                                if (frostSnapshot.Pulses >= 1 && !firstPulseCaptured) { firstPulseCaptured = true; current = d.CaptureFrame("126-05-first-pulse.png"); state = 18; return true; }
                                c = 18;
                                continue;
                            case 18:
                                // The second-window warning frame is captured once, on window
                                // index 1.
                                if (frostSnapshot.Phase == PortFrostWindowPhase126.Warning && frostSnapshot.WindowIndex == 1 && !warningBCaptured) { warningBCaptured = true; current = d.CaptureFrame("126-06-warning-B.png"); state = 19; return true; }
                                c = 19;
                                continue;
                            case 19:
                                if (frostSnapshot.Phase == PortFrostWindowPhase126.Spent && !spentCaptured) { spentCaptured = true; current = d.CaptureFrame("126-07-spent.png"); state = 20; return true; }
                                c = 20;
                                continue;
                            case 20:
                                // Observation ends once Spent with no effective pulse, with a living
                                // ordinary freeze witness, or when the bounded post-Spent budget is exhausted.
                                if (frostSnapshot.Phase == PortFrostWindowPhase126.Spent)
                                {
                                    // Both post-Spent durations are measured from the first Spent
                                    // frame recorded in the loop.
                                    d.p.postSpentCoreSeconds = liveState.combatTimer - spentCore; d.p.postSpentWallSeconds = Time.realtimeSinceStartup - spentWall;
                                    // Reasons are checked in priority order: no pulse at all, then
                                    // a living witness, then either clock reaching the witness
                                    // limit. Without a reason, observation continues.
                                    if (frostSnapshot.Pulses == 0) d.p.spentExitReason = "no-effective-pulse";
                                    else if (d.p.freezeObserved) d.p.spentExitReason = "living-freeze-witness";
                                    else if (d.p.postSpentCoreSeconds >= d.p.postSpentWitnessLimit || d.p.postSpentWallSeconds >= d.p.postSpentWitnessLimit) d.p.spentExitReason = "living-witness-budget-exhausted";
                                    if (d.p.spentExitReason != null) { c = afterLoop; continue; }
                                }
                                // Stores position and freeze timer for each living enemy, for the
                                // next frame's new-freeze test. Enemy ids must be unique, because
                                // ToDictionary throws on a duplicate key.
                                previousEnemies = liveState.enemies.Where(e => e.health > 0f).ToDictionary(e => e.id, e => new Vector3(e.x, e.y, e.freezeTimer));
                                // Case 22 requires this last value to exceed the first combat
                                // timer, proving that core time advanced.
                                d.p.lastCombatTimer = d.fixture.State.combatTimer;
                                current = null; state = 21; return true;
                            case 21:
                                // Clearing the snapshot and the state reference makes the next
                                // loop pass read fresh values.
                                frostSnapshot = default(PortFrostWindowSnapshot126);
                                liveState = null;
                                c = frameLoop;
                                continue;
                            case afterLoop:
                                d.p.finalMovementClicks = d.fixture.State.movementClicks;
                                // Exactly four moves are required (enter and exit for each of two
                                // windows), all matched and accepted, with no keyboard movement
                                // and no other recorded actions.
                                d.p.mouseOnly = d.p.movement.Count == 4 && d.p.movement.All(m => m.matched && m.accepted) && !d.fixture.KeyboardMoving && d.p.actions.Count == 0;
                                // Clicks must fall 5 then 4, 3, 2, 1 with one click used per move,
                                // every move must have arrived, and both windows must have been
                                // observed.
                                d.p.routeMatched = d.p.mouseOnly && d.p.startMovementClicks == 5 && d.p.finalMovementClicks == 1 && d.p.movement.Select(m => m.afterClicks).SequenceEqual(new int[] { 4, 3, 2, 1 }) && d.p.movement.All(m => m.arrived) && Enumerable.Range(0, 2).All(scope.WindowObserved);
                                // Requires one or two pulses, warning samples from both windows, a
                                // Spent sample, at least one affected enemy, and a confirmed
                                // freeze witness.
                                d.p.frostEffectsMatched = d.p.routeMatched && d.p.suspendObserved && d.p.warningSeen && d.p.armedSeen && d.p.pulseCount >= 1 && d.p.pulseCount <= 2 && d.p.frostSamples.Any(v => v.phase == "Warning" && v.window == 0) && d.p.frostSamples.Any(v => v.phase == "Warning" && v.window == 1) && d.p.frostSamples.Any(v => v.phase == "Spent") && d.p.totalAffected > 0 && d.p.freezeObserved;
                                PortApp.Frost126Require(d.p.frostEffectsMatched, "two native windows and at least one effective pulse with armed exit and alive ordinary movement-freeze witness");
                                // Combat still running means the loop stopped on a Spent reason or
                                // the 60 s limit, so the Exit button ends it. Otherwise the
                                // recorded victory or death counters decide the outcome, and
                                // anything else throws.
                                if (d.fixture.State.inCombat)
                                {
                                    d.Press("Exit Combat"); d.p.normalExit = !d.fixture.State.inCombat; d.p.outcome = "frost-witness-normal-exit";
                                    PortApp.Frost126Require(d.p.normalExit, "normal Exit UI after two windows and freeze witness");
                                    // Waits one frame after the exit press before the progression
                                    // check in case 22.
                                    current = null; state = 22; return true;
                                }
                                else if (d.p.victories == 1) { d.p.goalReached = true; d.p.outcome = "frost25-native-victory"; }
                                else if (d.p.deaths == 1) { d.p.death = true; d.p.outcome = "native-death"; }
                                else throw new InvalidOperationException("hunt ended without native result event");
                                c = 22;
                                continue;
                            case 22:
                                // At most one victory and one death are allowed; the hunt must
                                // have spent frames in the loop and advanced the core timer.
                                PortApp.Frost126Require(d.p.victories <= 1 && d.p.deaths <= 1 && d.p.lastCombatTimer > d.p.firstCombatTimer && d.p.combatFrames > 0, "single natural hunt progressed through Core.Update");
                                // A normal exit has no result modal, so it goes straight to the
                                // final hub capture.
                                if (!d.p.goalReached && !d.p.death) { c = 26; continue; }
                                // Allows two real seconds for the matching result modal to appear.
                                resultDeadline = Time.realtimeSinceStartup + 2f;
                                c = 23;
                                continue;
                            case 23:
                                // Polls once per frame until the modal id matches the outcome or
                                // the deadline passes; the check that follows decides pass or
                                // fail.
                                if (d.app.modalId != (d.p.goalReached ? "bossResult" : "death") && Time.realtimeSinceStartup < resultDeadline)
                                {
                                    current = null; state = 23; return true;
                                }
                                d.p.resultSeen = d.app.overlay != null && d.app.modalId == (d.p.goalReached ? "bossResult" : "death") && d.resultFrame >= 0; d.p.resultWall = Time.realtimeSinceStartup - d.started;
                                PortApp.Frost126Require(d.p.resultSeen, "actual native ResultNextFrame modal");
                                current = d.CaptureFrame("126-02-native-result.png"); state = 24; return true;
                            case 24:
                                // After a death the return button is pressed; after a victory,
                                // case 25 waits for the automatic return instead.
                                if (!d.p.goalReached)
                                {
                                    d.Press("Return to Skill Tree"); current = PortApp.SettleCanvasFrame(); state = 26; return true;
                                }
                                c = 25;
                                continue;
                            case 25:
                                // Waits while the boss result modal stays open, up to 176 real
                                // seconds after the session started.
                                if (d.app.modalId == "bossResult" && Time.realtimeSinceStartup - d.started < 176f)
                                {
                                    current = null; state = 25; return true;
                                }
                                // The hub must appear on its own at least 3.7 s after the result
                                // was seen. For example, a result at 40.0 s and the hub at 44.1 s
                                // gives 4.1 and passes.
                                d.p.naturalHubWall = Time.realtimeSinceStartup - d.started; d.p.naturalHub = d.app.overlay == null && d.app.currentScreen == "skillTree" && !d.fixture.State.inCombat && d.p.naturalHubWall - d.p.resultWall >= 3.7f;
                                PortApp.Frost126Require(d.p.naturalHub, "actual four-second VictoryReturn without manual hub synchronization");
                                c = 26;
                                continue;
                            case 26:
                                current = PortApp.SettleCanvasFrame(); state = 27; return true;
                            case 27:
                                current = d.CaptureFrame("126-08-native-hub.png"); state = 28; return true;
                            case 28:
                                {
                                    PortApp.Frost126Require(d.p.frostUiMatched && d.p.navigationReadOnly, "selector geometry/navigation passed");
                                    // The pending victory, journal and profile must all save
                                    // successfully before the final snapshots are taken, so disk
                                    // and memory describe the same moment.
                                    d.RequireSavesAndHealth(); PortApp.Frost126Require(d.legacy.TryCommitPendingVictory() && d.journal.TrySave() && d.fixture.TrySave(), "named native final Chronicle/Journal/Profile checkpoints"); d.p.journalReadyBeforeReload = d.IsJournalReady();
                                    d.p.finalStateJson = JsonUtility.ToJson(d.fixture.State); d.p.finalProfileJson = File.ReadAllText(d.p.profile);
                                    // The saved profile is parsed and re-serialized with the same
                                    // serializer, so formatting differences cannot cause a
                                    // mismatch with the in-memory state.
                                    d.p.profileBeforeReloadMatches = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(d.p.finalProfileJson)) == d.p.finalStateJson;
                                    d.p.finalChronicleJson = File.ReadAllText(d.p.profile + ".chronicle.json"); d.p.finalJournalJson = File.ReadAllText(d.p.profile + ".journal.json");
                                    // This journal file hash is compared again after reload to
                                    // prove that the reload left the bytes unchanged.
                                    string journalValues = JsonUtility.ToJson(new PortJournalSave { records = System.Linq.Enumerable.ToList(d.journal.Records) }); string journalDisk = PortApp.ProgressionSha256(d.p.profile + ".journal.json");
                                    d.p.finalJournalValues = journalValues; d.p.finalOfflineOffer = PortApp.Frost126Offline(d.fixture.State); d.p.finalDigJson = JsonUtility.ToJson(d.dig.State);
                                    d.p.finalTrail = d.TrailSnapshot();
                                    d.p.finalModeVictories = d.legacy.ModeVictories; var final107 = JsonUtility.FromJson<PortLegacyJourneySave>(d.p.finalChronicleJson);
                                    // New receipts are whatever follows the initial list. For
                                    // example, 25 initial and 26 final receipts give exactly one
                                    // new one.
                                    d.p.newReceipts = final107.victoryReceipts.Skip(d.initialChronicle.victoryReceipts.Count).ToList();
                                    // The original receipts must remain an unchanged prefix. A
                                    // victory must add exactly one valid, unseen GUID and other
                                    // outcomes none, and the victory count must grow by the run's
                                    // victories.
                                    d.p.receiptMatched = final107.victoryReceipts.Take(d.initialChronicle.victoryReceipts.Count).SequenceEqual(d.initialChronicle.victoryReceipts) && d.p.newReceipts.Count == (d.p.goalReached ? 1 : 0) && d.p.newReceipts.All(id => Guid.TryParseExact(id, "N", out _) && !d.initialChronicle.victoryReceipts.Contains(id)) && final107.victories == d.initialChronicle.victories + d.p.victories;
                                    d.p.modeBitMatched = final107.meteorStageMask == 0 && final107.broodStageMask == 0 && final107.frenzyStageMask == 0 && d.p.finalModeVictories == 0;
                                    d.p.stageBitsPreserved = final107.clearedStageMask == 33554431 && d.legacy.CompletedStages == 25 && d.legacy.CompletedChapters == 5;
                                    // Journal rows must keep the same count and id order, and no
                                    // row's encounter or defeat count may decrease.
                                    var initialRows = JsonUtility.FromJson<PortJournalSave>(d.p.initialJournalValues).records; bool rowsPreserved = System.Linq.Enumerable.Count(d.journal.Records) == initialRows.Count && d.journal.Records.Select(r => r.id).SequenceEqual(initialRows.Select(r => r.id)) && initialRows.All(a => d.journal.Records.Any(b => b.id == a.id && b.encounters >= a.encounters && b.defeats >= a.defeats));
                                    PortApp.Frost126Require(rowsPreserved, "ordered earned30 journal rows preserved with native monotonic counts");
                                    // Also requires an unchanged offline offer, no apex calls, no
                                    // pending victory, and exactly one boss spawn and kill when
                                    // the hunt was won.
                                    PortApp.Frost126Require(d.p.profileBeforeReloadMatches && d.p.journalReadyBeforeReload && d.p.receiptMatched && d.p.modeBitMatched && d.p.stageBitsPreserved && journalValues == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(d.p.finalJournalJson)) && !d.legacy.HasPendingVictory && d.p.initialOfflineOffer == d.p.finalOfflineOffer && d.p.apexCalls == 0 && (!d.p.goalReached || d.p.bossSpawns == 1 && d.p.bossKills == 1), "committed RAM/disk/receipt/modebit/25-stage/ReadyJournal before reload; no offline claim");
                                    // Reloads by starting the journey again and loading the four
                                    // services in the same order as the first setup.
                                    PortApp.Frost126Require(d.fixture.StartJourney(), "native profile reload"); d.legacy.Load(); d.journal.Load(); d.dig.Load(); d.trail.Load();
                                    d.p.reloadedStateJson = JsonUtility.ToJson(d.fixture.State); d.p.reloadedProfileJson = File.ReadAllText(d.p.profile); d.p.reloadedChronicleJson = File.ReadAllText(d.p.profile + ".chronicle.json"); d.p.reloadedJournalJson = File.ReadAllText(d.p.profile + ".journal.json"); d.p.reloadedDigJson = JsonUtility.ToJson(d.dig.State);
                                    d.p.reloadedTrail = d.TrailSnapshot();
                                    d.p.profileAfterReloadMatches = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(d.p.reloadedProfileJson)) == d.p.reloadedStateJson;
                                    // State is compared after normalization, while the chronicle
                                    // must match its saved text exactly and keep its selections
                                    // with nothing pending.
                                    d.p.earnedReloadMatched = PortCampaignAudit107Probe.NormalizeState(d.p.finalStateJson) == PortCampaignAudit107Probe.NormalizeState(d.p.reloadedStateJson); d.p.chronicleReloadMatched = d.p.finalChronicleJson == d.p.reloadedChronicleJson && d.legacy.SelectedMode == "standard" && d.legacy.SelectedCosmetic == "natural" && !d.legacy.HasPendingVictory;
                                    // The journal must match both by file hash and by serialized
                                    // records across the reload. Dig and trail must be identical
                                    // across all three snapshots.
                                    d.p.journalReadyAfterReload = d.IsJournalReady(); d.p.journalBytesReloadMatched = journalDisk == PortApp.ProgressionSha256(d.p.profile + ".journal.json"); d.p.reloadedJournalValues = JsonUtility.ToJson(new PortJournalSave { records = System.Linq.Enumerable.ToList(d.journal.Records) }); d.p.journalValuesReloadMatched = journalValues == d.p.reloadedJournalValues; d.p.digReloadMatched = d.p.initialDigJson == d.p.finalDigJson && d.p.finalDigJson == d.p.reloadedDigJson && d.dig.StorageState == PortDigStorageState.Fresh && d.dig.ViewSource == PortDigViewSource.None && !File.Exists(d.p.profile + ".excavation.json"); d.p.trailReloadMatched = d.p.initialTrail == d.p.finalTrail && d.p.finalTrail == d.p.reloadedTrail && !File.Exists(d.p.profile + ".fieldtrail.json");
                                    d.app.ShowScreen("skillTree");
                                    current = PortApp.SettleCanvasFrame(); state = 29; return true;
                                }
                            case 29:
                                // After reload, the frost runtime token must be zero while the
                                // selected event and biome are still set.
                                d.p.frostGoneAfterReload = d.fixture.FrostWindow126.RunToken == 0L && d.fixture.SelectedEncounterEventId == "frostWindow126" && d.fixture.SelectedBiome.id == "frostHollows";
                                PortApp.Frost126Require(d.p.frostGoneAfterReload, "real reload clears Frost runtime and preserves selected event/biome");
                                current = d.CaptureFrame("126-09-reload-hub.png"); state = 30; return true;
                            case 30:
                                // The flush result is yielded, so the next step runs only after
                                // pending captures have been handled.
                                current = d.captures.Flush(); state = 31; return true;
                            case 31:
                                PortApp.Frost126Require(d.captures.Succeeded && d.captures.Written == d.captures.Requested && d.captures.Requested <= 12, "all actual capture writes");
                                // The output directory must hold exactly the six family files for
                                // the new profile name and nothing else with that prefix.
                                d.p.profileFiles = Directory.GetFiles(d.output, Path.GetFileName(d.p.profile) + "*").ToList(); PortApp.Frost126Require(d.p.profileFiles.Count == 6 && familySuffixes.All(s => d.p.profileFiles.Contains(d.p.profile + s)), "only six-file isolated family");
                                // Combines every reload, frost, UI, receipt and stage check, and
                                // accepts any one of the four recognised outcomes.
                                d.p.completed = d.p.profileAfterReloadMatches && d.p.earnedReloadMatched && d.p.chronicleReloadMatched && d.p.journalReadyAfterReload && d.p.journalBytesReloadMatched && d.p.journalValuesReloadMatched && d.p.digReloadMatched && d.p.trailReloadMatched && d.p.frostEffectsMatched && d.p.frostUiMatched && d.p.frostGoneAfterReload && d.p.stageBitsPreserved && d.p.receiptMatched && d.p.modeBitMatched && (d.p.normalExit || d.p.goalReached || d.p.death || d.p.budgetLimited);
                                PortApp.Frost126Require(d.p.completed, "five-service native reload integrity");
                                d.RequireSavesAndHealth();
                                // State is still -1 from entry, so any later MoveNext also returns
                                // false.
                                return false;
                            default:
                                // No case outside the listed ones can be reached, because entry
                                // already rejects state values outside 0..31.
                                return false;
                        }
                    }
                }
            }
        }
    }
}
