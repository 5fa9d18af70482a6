/*
 * Runs a scripted, frame-by-frame check of the focus-hunt feature against a private copy of an
 * earned campaign profile. Run first demands a clean Welcome baseline and screen size, archives
 * and hashes the normal saves, switches input to the isolated path, and finds a source directory
 * whose summary, proof and six-file profile family must all match. It copies that family under a
 * fresh GUID name and binds a new PortGame with its Chronicle, Journal, Dig and Trail services
 * into the app. It then plays two focus builds and one ordinary hunt through Press calls and a
 * bot, saves, reloads, and compares the initial, final and reloaded snapshots. Shared state lives
 * in the session fields (p, fixture, the four services, captures, currentBuild), and each named
 * condition goes through Focus112Require.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Runs two focused hunts on an isolated copy of an earned profile, then proves that the
        /// native profile, Chronicle, Journal, Dig and Trail state survive a reload.
        /// </summary>
        private sealed partial class Focus112Session
        {
            /// <summary>
            /// Each yield hands control back for a frame, so the order of yields decides which
            /// frame each check sees. Combat loops are bounded by 195 s of real time since
            /// `started`, and the wait on a victory result by 215 s.
            /// </summary>
            internal IEnumerator Run()
            {
                // The app must be at Welcome with no overlay, no selection, no onboarding
                // leftovers, an event system and raycaster present, and normal time scale. Later
                // Press calls and timings then start from a known state.
                Focus112Require(oldScreen == "welcome" && app.overlay == null && oldSelection == null && es != null && ray != null && app.onboardingLease81 == null && app.onboardingCoach81 == null && app.onboardingBrisato81 == null && app.onboardingButtons81.Count == 0 && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome and coroutine/input baseline");
                // The physical screen may be either 16:9 size, but the app's own reference canvas
                // must still be 1600x900 within one unit, so layout is the same in both cases.
                Focus112Require((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720), "native 1600x900 or 1280x720 screen");
                Focus112Require(Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f, "strict 1600x900 reference canvas");

                // Each normal save is copied into protected-normal-before with overwrite off, so
                // File.Copy throws if an archive of that name already exists. The source and
                // archive hashes are kept in p.guardedSaves.
                Directory.CreateDirectory(Path.Combine(output, "protected-normal-before"));
                foreach (string savePath in Campaign107NormalSavePaths())
                {
                    string archive = Path.Combine(output, "protected-normal-before", Path.GetFileName(savePath));
                    File.Copy(savePath, archive, false);
                    p.guardedSaves.Add(new Focus112File { path = savePath, sha256 = ProgressionSha256(savePath), archive = archive, copySha256 = ProgressionSha256(archive) });
                }

                // The `original` behaviour, the app, desktop input and the input module are
                // switched off, while the event system and raycaster stay on with navigation
                // events off. The app stays disabled until the services are bound, so Unity does
                // not call its Update against half-built state.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null)
                {
                    app.desktopInput.enabled = false;
                }
                if (module != null)
                {
                    module.enabled = false;
                }
                es.enabled = true;
                es.sendNavigationEvents = false;
                ray.enabled = true;

                // The source comes from the argument after -portFocusSource. When the flag is
                // missing or is the last argument, it falls back to PortRuntime107Campaign900
                // beside the output folder, made absolute by GetFullPath.
                string[] args = Environment.GetCommandLineArgs();
                int sourceIndex = Array.IndexOf(args, "-portFocusSource");
                p.sourceDirectory = Path.GetFullPath(sourceIndex >= 0 && sourceIndex + 1 < args.Length ? args[sourceIndex + 1] : Path.Combine(Path.GetDirectoryName(output), "PortRuntime107Campaign900"));
                // The comparison trims trailing slashes and ignores case, so the output folder
                // cannot pass as the source through a different case or a trailing separator.
                Focus112Require(Directory.Exists(p.sourceDirectory) && !string.Equals(output.TrimEnd('\\', '/'), p.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "distinct earned107 source directory");
                // Exactly one matching profile is accepted; zero or several fail the requirement.
                string[] profiles = Directory.GetFiles(p.sourceDirectory, "campaign107-*.profile.json");
                Focus112Require(profiles.Length == 1, "exact earned107 source profile");
                p.sourceProfile = profiles[0];
                string sourceName = Path.GetFileName(p.sourceProfile);
                // The six suffixes define a family: the profile, its Chronicle and Journal files,
                // and a .bak of each. The prefix search must return exactly these six, so any
                // other file starting with the profile name fails it.
                string[] suffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json", ".journal.json.bak" };
                string[] family = Directory.GetFiles(p.sourceDirectory, sourceName + "*");
                Focus112Require(family.Length == 6 && suffixes.All(s => family.Contains(p.sourceProfile + s)), "six exact107 source family files");

                // The summary and proof files are hashed along with the family, giving eight
                // protected sources. Only the six family members are copied later.
                string summaryPath = Path.Combine(p.sourceDirectory, "campaign-audit107-summary.json");
                string proofPath = Path.Combine(p.sourceDirectory, "campaign-audit107-proof.json");
                foreach (string sourcePath in new[] { summaryPath, proofPath }.Concat(family))
                {
                    Focus112Require(File.Exists(sourcePath), "protected source exists");
                    p.sources.Add(new Focus112File { path = sourcePath, sha256 = ProgressionSha256(sourcePath) });
                }

                PortCampaignAudit107Probe.Report report = JsonUtility.FromJson<PortCampaignAudit107Probe.Report>(File.ReadAllText(summaryPath));
                Campaign107HostProof hostProof = JsonUtility.FromJson<Campaign107HostProof>(File.ReadAllText(proofPath));
                // The summary must show a completed version-107 run with five new stage victories
                // on top of 20 earlier receipts, every integrity flag true and no save failures.
                // Both reports must name this same profile file.
                Focus112Require(report.version == 107 && report.completed && report.goalReached && !report.budgetLimited && report.finalStageMask == 33554431 && report.stageVictories == 5 && report.newVictoryReceipts.Count == 5 && report.initialVictoryReceipts.Count == 20 && report.reloadMatched && report.nativeVictoryReceiptsMatched && report.frameOwnershipMatched && report.apexIntegrityMatched && report.noOfflineClaim && report.saveFailures == 0 && hostProof.completed && hostProof.restored && hostProof.objectsDestroyed && hostProof.existingSavesUnchanged && hostProof.sourceUnchanged && hostProof.copyMatched && hostProof.earnedBaselineMatched && hostProof.accessCacheRestored && Path.GetFileName(hostProof.profile) == sourceName && Path.GetFileName(report.profile) == sourceName, "verified107 natural five-victory/source/restore report lineage");

                // The Chronicle receipts must equal the report's initial receipts followed by its
                // new ones, in that order: 25 distinct GUIDs in 32-hex "N" form, with no meteor,
                // brood or frenzy stage bits. New victories are later checked as an extension of
                // this list.
                initialChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.sourceProfile + ".chronicle.json"));
                Focus112Require(initialChronicle.clearedStageMask == 33554431 && initialChronicle.meteorStageMask == 0 && initialChronicle.broodStageMask == 0 && initialChronicle.frenzyStageMask == 0 && initialChronicle.victories == 25 && initialChronicle.victoryReceipts.SequenceEqual(report.initialVictoryReceipts.Concat(report.newVictoryReceipts)) && initialChronicle.victoryReceipts.Distinct().Count() == 25 && initialChronicle.victoryReceipts.All(id => Guid.TryParseExact(id, "N", out _)), "25 actual native GUID receipts and no prior mode bits");

                // A new GUID gives the copy a family name of its own; the glob confirms that no
                // file with that prefix exists yet in output.
                p.profile = Path.Combine(output, "focus-hunt112-" + Guid.NewGuid().ToString("N") + ".profile.json");
                Focus112Require(Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "unique absent GUID family");
                foreach (Focus112File source in p.sources)
                {
                    // Rehashing right before the copy catches a source that changed after it was
                    // recorded. Family files keep their suffix: with source name X,
                    // X.chronicle.json becomes p.profile + ".chronicle.json". Summary and proof do
                    // not start with X and are only hashed.
                    Focus112Require(ProgressionSha256(source.path) == source.sha256, "source hash immediately before copy");
                    if (Path.GetFileName(source.path).StartsWith(sourceName, StringComparison.Ordinal))
                    {
                        string copy = p.profile + Path.GetFileName(source.path).Substring(sourceName.Length);
                        File.Copy(source.path, copy, false);
                        source.copySha256 = ProgressionSha256(copy);
                        Focus112Require(source.copySha256 == source.sha256, "byte-identical family copy");
                    }
                }
                // Holds when all eight sources were recorded and exactly six have a matching copy
                // hash. Summary and proof never get a copy hash set here, so they cannot add to
                // that count.
                p.copyMatched = p.sources.Count == 8 && p.sources.Count(s => s.copySha256 == s.sha256) == 6;

                // The PortGame stays disabled, and SavePathOverride is set to the copied profile
                // before StartJourney runs.
                holder = new GameObject("Isolated earned107 focus-hunt112");
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                // Notices go to both the session handler and the app, and Unity log messages go to
                // logger. `bound` marks that these hookups were made.
                fixture.Notice += notices;
                fixture.Notice += app.Notify;
                Application.logMessageReceived += logger;
                Focus112Require(fixture.StartJourney(), "native107 copy StartJourney");
                // The services are built on the fixture, with Trail also taking the Dig instance,
                // then loaded and placed in the app fields so the UI reads the copy. Chronicle
                // change and combat events are wired after that.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                legacy.Changed += app.ChronicleChanged;
                fixture.CombatEvent += app.HandleCombatEvent;
                fixture.CombatEvent += combat;
                fixture.CreatureEvent += creature;
                fixture.AllyFired += allyShot;
                bound = true;

                // These baseline snapshots come before any UI interaction. The final and reloaded
                // JSON, Trail snapshot, mode victories and offline offer are later compared
                // against them.
                p.initialStateJson = JsonUtility.ToJson(fixture.State);
                p.initialChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.initialDigJson = JsonUtility.ToJson(dig.State);
                p.initialTrail = TrailSnapshot();
                p.initialModeVictories = legacy.ModeVictories;
                p.initialOfflineOffer = Focus112Offline(fixture.State);
                p.initialJournalValues = JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
                // The baseline holds when the normalised state equals the report's reloaded state,
                // all 25 stages and 5 chapters are done, and mode and cosmetic are standard and
                // natural. The journal must also have 30 records equal to the report's, and the
                // proof's file names must match the family in ordinal order.
                p.earnedBaselineMatched = PortCampaignAudit107Probe.NormalizeState(p.initialStateJson) == PortCampaignAudit107Probe.NormalizeState(report.reloadedStateJson)
                    && legacy.CompletedStages == 25 && legacy.CompletedChapters == 5 && legacy.TotalVictories == 25
                    && Enumerable.Range(1, 25).All(legacy.HasCompletedStage)
                    && legacy.IsCosmeticUnlocked("dawn") && legacy.SelectedMode == "standard" && legacy.SelectedCosmetic == "natural"
                    && JournalReady() && journal.Records.Count() == 30
                    && p.initialJournalValues == JsonUtility.ToJson(new PortJournalSave { records = report.journalAfterReload })
                    && hostProof.profileFiles.Select(x => Path.GetFileName(x)).OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(family.Select(x => Path.GetFileName(x)).OrderBy(s => s, StringComparer.Ordinal));
                Focus112Require(p.earnedBaselineMatched, "native five-service copy matches exact earned107 baseline");
                // Dig and Trail must be untouched: fresh storage, default view source, no pending
                // sync, and no opt-in, hint or storage problem.
                Focus112Require(dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == default && dig.CanSave && dig.CanMutateBoard && !dig.CanUseForTrail && !dig.HasPendingSync && !trail.OptIn && !trail.HasPendingVictory && !trail.HasHint && string.IsNullOrEmpty(trail.StorageProblem), "fresh Dig102 and unused Trail105");

                // Screen and onboarding are set while updates are off. Only then are the fixture
                // and app enabled, and isolation is checked again now that native updates run.
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                fixture.enabled = true;
                app.enabled = true;
                p.enabledNativeUpdates = fixture.enabled && app.enabled;
                p.inputIsolated = !original.enabled && app.isolatedPolicyInput && es.enabled && ray.enabled && !es.sendNavigationEvents
                    && (module == null || !module.enabled)
                    && (app.desktopInput == null || !app.desktopInput.enabled);
                Focus112Require(p.inputIsolated, "native updates with foreign input isolated");
                // At most 12 captures are allowed; the last check needs every requested capture
                // written.
                captures = new PortQaFrameCapture(output, 12, 40f);
                yield return SettleFrame();

                // Meteor is chosen only to prove the camp label shows the selected mode title. It
                // is set back to standard before any hunt, so the mode checks later expect no mode
                // victory.
                Focus112Require(legacy.SelectMode("meteor"), "earned mode selection for actual camp label116");
                app.RefreshExpeditionHud();
                yield return SettleFrame();

                string modeTitle = PortLegacyJourney.GetMode(legacy.SelectedMode).title;
                // `fits` needs the navigation label text to contain the meteor mode title while
                // meteor is selected.
                Readability116Sample sample = new Readability116Sample
                {
                    kind = "next-hunt",
                    name = "Current expedition",
                    text = app.fieldNavigationLabel.text,
                    frame = Time.frameCount,
                    fits = app.fieldNavigationLabel.text.Contains(modeTitle) && legacy.SelectedMode == "meteor"
                };
                p.readability116.Add(sample);
                Focus112Require(sample.fits, "camp shows selected next Chronicle mode116");
                yield return Capture("112-preclick-hub.png");

                Focus112Require(legacy.SelectMode("standard"), "explicit return to standard for focused pilot116");
                app.RefreshExpeditionHud();
                yield return SettleFrame();

                // Standard configuration means standard mode and expedition, jungle biome, and
                // both the encounter event and field trial off. Focus must also be unlocked.
                p.standardConfig = legacy.SelectedMode == "standard" && fixture.State.selectedExpedition == "standard" && fixture.State.selectedBiome == "jungle" && fixture.SelectedEncounterEventId == "off" && legacy.SelectedFieldTrial == "off";
                Focus112Require(p.standardConfig && fixture.FocusUnlocked112, "earned Stage5 and explicit standard focus configuration");
                Press("Expeditions");
                yield return SettleFrame();
                Press("Open focus hunt112");
                yield return SettleFrame();
                yield return Capture("112-00-empty-selection.png");

                // Picking a weapon and then closing must leave no draft, no pending or active
                // focus, and unchanged state JSON and guarded-file snapshot. This shows the draft
                // exists only in the panel.
                string stateBefore = JsonUtility.ToJson(fixture.State);
                string filesBefore = SnapshotGuardedFiles();
                Press("Focus weapon112 wand");
                yield return SettleFrame();
                Press("Close");
                yield return SettleFrame();
                p.draftCancelMatched = app.focusDraft112 == null && !fixture.PendingFocus112 && !fixture.FocusHuntActive112 && filesBefore == SnapshotGuardedFiles() && stateBefore == JsonUtility.ToJson(fixture.State);
                Focus112Require(p.draftCancelMatched, "discard local draft without state or file mutation");

                // Build A picks two weapons and build B three, each with one ally. The two-build
                // check later expects homing and rocket specials from A and pierce from B.
                string[][] rosters = { new[] { "wand", "hammer" }, new[] { "dagger", "bow", "crossbow" } };
                string[] allies = { "crazybitch", "yumii" };
                for (int build = 0; build < 2; build++)
                {
                    string buildName = build == 0 ? "A" : "B";
                    string[] ids = rosters[build];
                    string ally = allies[build];
                    Press("Expeditions");
                    yield return SettleFrame();
                    Press("Open focus hunt112");
                    yield return SettleFrame();

                    foreach (string weapon in ids)
                    {
                        // The list is scrolled to the bottom (0) for crossbow and to the top (1)
                        // otherwise before the button is pressed. The ally list below is handled
                        // the same way, using yumii as the bottom case.
                        app.overlay.GetComponentsInChildren<ScrollRect>(false).First(x => x.name == "Focus weapons112").verticalNormalizedPosition = weapon == "crossbow" ? 0f : 1f;
                        yield return SettleFrame();
                        Press("Focus weapon112 " + weapon);
                        yield return SettleFrame();
                    }
                    app.overlay.GetComponentsInChildren<ScrollRect>(false).First(x => x.name == "Focus allies112").verticalNormalizedPosition = ally == "yumii" ? 0f : 1f;
                    yield return SettleFrame();
                    Press("Focus ally112 " + ally);
                    yield return SettleFrame();
                    yield return Capture(build == 0 ? "112-01-A-selected.png" : "112-05-B-selected.png");

                    // The build's victory and death counts are taken as deltas of the session
                    // totals, counted from these values.
                    int victoriesBefore = p.victories;
                    int deathsBefore = p.deaths;
                    // rawDamage is the tool damage before launch, and startWall is the number of
                    // seconds since `started`.
                    currentBuild = new Focus112Build { name = buildName, chosen = ids, ally = ally, rawDamage = fixture.State.toolDamage, startWall = Time.realtimeSinceStartup - started };
                    p.builds.Add(currentBuild);
                    // Weapon and ally upgrade levels are serialised before launch. After the hunt
                    // they are compared again to show the focus hunt did not change purchased
                    // levels.
                    string levelsBefore = JsonUtility.ToJson(new Focus112Levels { weapons = fixture.State.weaponUpgrades, allies = fixture.State.allyUpgrades });
                    // A launch may first raise a combat choice. One frame later, if it is pending,
                    // a buff is picked so combat can begin.
                    Press("Launch focus112");
                    yield return null;
                    if (fixture.State.pendingCombatChoice)
                    {
                        yield return SettleFrame();
                        Press("Choose buff");
                        yield return null;
                    }

                    Focus112Require(fixture.State.inCombat && fixture.FocusHuntActive112 && fixture.ChronicleMode == "standard", "native single focus launch");
                    currentBuild.classWeapon = fixture.RunningClassWeaponId112;
                    currentBuild.runId = fixture.FocusRunId112;
                    currentBuild.orbitals = fixture.State.orbitals.Select(o => o.weaponId).ToArray();
                    currentBuild.actualAllies = fixture.State.allies.Select(o => o.id).ToArray();
                    currentBuild.effectiveDamage = fixture.CombatToolDamage112;
                    // ratio is the share of owned weapon damage that the chosen set keeps, with
                    // both sums floored at 20. Example: owned 200 and chosen 50 give 0.25, so
                    // effective damage must equal raw × 0.25 within 0.01. Chosen 10 and owned 15
                    // both become 20, giving a ratio of 1.
                    float ownedDamage = PortCatalog.Weapons.Concat(PortCatalog.ClassWeapons).Sum(d => d.baseDamage * fixture.Level(d.id));
                    float chosenDamage = PortCatalog.Weapons.Where(d => ids.Contains(d.id)).Sum(d => d.baseDamage * fixture.Level(d.id))
                        + PortCatalog.ClassWeapons.Where(d => d.id == currentBuild.classWeapon).Sum(d => d.baseDamage * fixture.Level(d.id));
                    currentBuild.ratio = Mathf.Max(20f, chosenDamage) / Mathf.Max(20f, ownedDamage);
                    // Orbitals, sorted, must be exactly the chosen weapons plus the class weapon
                    // (left out if empty). There must be only the chosen ally and no towers.
                    currentBuild.rosterMatched = currentBuild.orbitals.OrderBy(x => x).SequenceEqual(ids.Concat(new[] { currentBuild.classWeapon }).Where(x => !string.IsNullOrEmpty(x)).OrderBy(x => x))
                        && currentBuild.actualAllies.SequenceEqual(new[] { ally })
                        && fixture.State.towers.Count == 0;
                    currentBuild.damageMatched = Mathf.Abs(currentBuild.effectiveDamage - currentBuild.rawDamage * currentBuild.ratio) < 0.01f;
                    Focus112Require(currentBuild.rosterMatched && currentBuild.damageMatched, "exact chosen roster and selected-only damage");
                    yield return Capture(build == 0 ? "112-02-A-native-combat.png" : "112-06-B-native-combat.png");

                    // Each frame, the loop runs the guard checks, counts frames and tracks peak
                    // enemies and the timer. It also collects weapon ids (skipping "ally") and
                    // specials from live projectiles, then lets the bot act.
                    bool noticeCaptured = false;
                    bool apexUsed = false;
                    while (fixture.State.inCombat && Time.realtimeSinceStartup - started < 195f)
                    {
                        CheckGuards();
                        currentBuild.frames++;
                        p.combatFrames++;
                        currentBuild.maxPopulation = Mathf.Max(currentBuild.maxPopulation, fixture.State.enemies.Count);
                        currentBuild.combatSeconds = fixture.State.combatTimer;
                        p.lastCombatTimer = fixture.State.combatTimer;
                        Focus112Require(fixture.enabled && app.enabled && fixture.FocusHuntActive112, "native App/Core and focus context remain bound");
                        foreach (PortProjectile projectile in fixture.State.projectiles)
                        {
                            if (projectile.weaponId != "ally" && !string.IsNullOrEmpty(projectile.weaponId) && !currentBuild.observedWeapons.Contains(projectile.weaponId))
                            {
                                currentBuild.observedWeapons.Add(projectile.weaponId);
                            }
                            if (!string.IsNullOrEmpty(projectile.special) && !currentBuild.observedSpecials.Contains(projectile.special))
                            {
                                currentBuild.observedSpecials.Add(projectile.special);
                            }
                        }
                        Focus112Bot(fixture, p, started);

                        // Apex is fired at most once per build, only when CanApex is true. The
                        // charge must have been at least 100 before and must drop to zero with
                        // Apex active.
                        if (!apexUsed && fixture.CanApex)
                        {
                            float chargeBefore = fixture.ApexCharge;
                            bool accepted = fixture.ActivateApex();
                            p.actions.Add(new Focus112Action { id = "ActivateApex", frame = Time.frameCount, wall = Time.realtimeSinceStartup - started, before = chargeBefore, after = fixture.ApexCharge, accepted = accepted });
                            Focus112Require(accepted && chargeBefore >= 100f && fixture.ApexActive && Mathf.Approximately(fixture.ApexCharge, 0f), "naturally ready Apex");
                            apexUsed = true;
                            p.apexCalls++;
                        }
                        // One screenshot is taken once combat has run 6 s, Apex is active and the
                        // notice panel is visible. The build fails if that moment never came.
                        if (!noticeCaptured && fixture.State.inCombat && fixture.State.combatTimer >= 6f && fixture.ApexActive && app.noticePanel != null && app.noticePanel.gameObject.activeInHierarchy)
                        {
                            noticeCaptured = true;
                            yield return Capture(build == 0 ? "112-03-A-native-patterns.png" : "112-07-B-native-patterns.png");
                        }
                        yield return null;
                    }

                    Focus112Require(noticeCaptured, "active naturally charged Apex notice captured116");
                    // Keyboard movement is stopped before the outcome is recorded.
                    fixture.EndKeyboardMove();
                    currentBuild.victories = p.victories - victoriesBefore;
                    currentBuild.deaths = p.deaths - deathsBefore;
                    currentBuild.endWall = Time.realtimeSinceStartup - started;
                    // If combat is still running here, the time budget ran out. The hunt is left
                    // through the native exit, flagged budget-limited, and the build loop stops
                    // after this build.
                    if (fixture.State.inCombat)
                    {
                        p.budgetLimited = true;
                        Focus112Require(fixture.ExitCombat(), "bounded native exit");
                        currentBuild.outcome = "bounded-native-exit";
                    }
                    else
                    {
                        // Otherwise exactly one victory counts as a native win, and anything else
                        // is recorded as a death.
                        currentBuild.outcome = currentBuild.victories == 1 ? "native-victory" : "native-death";
                    }
                    currentBuild.contextCleared = !fixture.FocusHuntActive112 && !fixture.PendingFocus112;
                    currentBuild.liveLevelsPreserved = levelsBefore == JsonUtility.ToJson(new Focus112Levels { weapons = fixture.State.weaponUpgrades, allies = fixture.State.allyUpgrades });
                    Focus112Require(currentBuild.contextCleared && currentBuild.liveLevelsPreserved, "focus ended without purchase loss");

                    // Waits up to 2 s of real time for the modal that matches the outcome.
                    // resultFrame must also be non-negative.
                    if (currentBuild.victories == 1 || currentBuild.deaths == 1)
                    {
                        float deadline = Time.realtimeSinceStartup + 2f;
                        string expectedModal = currentBuild.victories == 1 ? "bossResult" : "death";
                        while (app.modalId != expectedModal && Time.realtimeSinceStartup < deadline)
                        {
                            yield return null;
                        }
                        currentBuild.hasResult = app.modalId == expectedModal && resultFrame >= 0;
                        currentBuild.resultWall = Time.realtimeSinceStartup - started;
                        Focus112Require(currentBuild.hasResult, "actual native result modal");
                        yield return Capture(build == 0 ? "112-04-A-result.png" : "112-08-B-result.png");

                        // After a win, the result modal is left to close by itself, bounded by 215
                        // s since start. The screen must then be skillTree with no overlay, at
                        // least 3.7 s after the result. After a death, the return button is
                        // pressed instead.
                        if (currentBuild.victories == 1)
                        {
                            while (app.modalId == "bossResult" && Time.realtimeSinceStartup - started < 215f)
                            {
                                yield return null;
                            }
                            currentBuild.hubWall = Time.realtimeSinceStartup - started;
                            currentBuild.naturalHub = app.overlay == null && app.currentScreen == "skillTree" && currentBuild.hubWall - currentBuild.resultWall >= 3.7f;
                            Focus112Require(currentBuild.naturalHub, "normal result coroutine returns focus to hub");
                        }
                        else
                        {
                            Press("Return to Skill Tree");
                            yield return SettleFrame();
                        }
                    }

                    // Activity needs the patterns capture, at least one frame, at least one ally
                    // shot, and a projectile seen from every chosen weapon.
                    bool activityObserved = noticeCaptured && currentBuild.frames > 0 && currentBuild.allyShots > 0 && ids.All(id => currentBuild.observedWeapons.Contains(id));
                    Focus112Require(activityObserved, "real chosen weapon and ally activity, not just materialization");
                    currentBuild = null;
                    yield return SettleFrame();
                    if (p.budgetLimited)
                    {
                        break;
                    }
                }

                // Both builds must pass their checks and have different run ids. If the budget
                // stopped the loop after A, the count is 1 and this fails.
                p.twoBuildsMatched = p.builds.Count == 2
                    && p.builds.All(b => b.rosterMatched && b.damageMatched && b.contextCleared && b.liveLevelsPreserved)
                    && p.builds[0].observedSpecials.Contains("homing") && p.builds[0].observedSpecials.Contains("rocket") && p.builds[1].observedSpecials.Contains("pierce")
                    && p.builds[0].runId != p.builds[1].runId;
                Focus112Require(p.twoBuildsMatched, "two distinct owned builds actually fire different patterns");
                // A plain Start Combat after the focus hunts must give every owned weapon and ally
                // (level above zero) and full tool damage. This shows the focus context does not
                // carry over.
                Press("Start Combat");
                yield return null;
                if (fixture.State.pendingCombatChoice)
                {
                    yield return SettleFrame();
                    Press("Choose buff");
                    yield return null;
                }

                string[] ownedWeapons = PortCatalog.Weapons.Concat(PortCatalog.ClassWeapons).Where(d => fixture.Level(d.id) > 0).Select(d => d.id).OrderBy(x => x).ToArray();
                string[] ownedAllies = PortCatalog.Allies.Where(d => fixture.Level(d.id) > 0).Select(d => d.id).OrderBy(x => x).ToArray();
                p.normalRosterRestored = fixture.State.inCombat && !fixture.FocusHuntActive112 && !fixture.PendingFocus112
                    && fixture.State.orbitals.Select(o => o.weaponId).OrderBy(x => x).SequenceEqual(ownedWeapons)
                    && fixture.State.allies.Select(o => o.id).OrderBy(x => x).SequenceEqual(ownedAllies)
                    && fixture.CombatToolDamage112 == fixture.State.toolDamage;
                Focus112Require(p.normalRosterRestored, "next ordinary start restores all actual owned roster and full base");
                yield return Capture("112-09-normal-following-hunt.png");
                Press("Exit Combat");
                yield return SettleFrame();

                // goalReached needs two victories; otherwise the outcome names a death or a
                // bounded comparison. The Chronicle text read here serves as both the config and
                // the terminal snapshot.
                p.resultSeen = p.builds.All(b => b.hasResult);
                p.naturalHub = p.builds.Where(b => b.victories == 1).All(b => b.naturalHub);
                p.goalReached = p.victories == 2;
                p.death = p.deaths > 0;
                p.outcome = p.goalReached ? "two-native-focus-victories" : p.death ? "native-death-observed" : "bounded-natural-build-comparison";
                p.cosmeticPreserved = legacy.SelectedCosmetic == "natural";
                p.configChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.terminalChronicleJson = p.configChronicleJson;
                // The flag p.navigationReadOnly must show that presentation navigation caused no
                // writes.
                Focus112Require(p.navigationReadOnly, "postjourney/chronicle presentation navigation has no implicit writes");
                CheckGuards();
                // The pending Chronicle victory is committed, then Journal and profile are saved.
                // All three must succeed before the disk snapshots below are read.
                Focus112Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(), "named native final Chronicle/Journal/Profile checkpoints");

                p.journalReadyBeforeReload = JournalReady();
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                // Deserialising and reserialising the profile text makes it comparable to the live
                // state JSON, whatever its formatting.
                p.profileBeforeReloadMatches = JsonUtility.ToJson(JsonUtility.FromJson<PortState>(p.finalProfileJson)) == p.finalStateJson;
                p.finalChronicleJson = File.ReadAllText(p.profile + ".chronicle.json");
                p.finalJournalJson = File.ReadAllText(p.profile + ".journal.json");
                string finalJournalValues = JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
                // The journal hash is taken now so the reload can prove its bytes were not
                // rewritten.
                string finalJournalHash = ProgressionSha256(p.profile + ".journal.json");
                p.finalJournalValues = finalJournalValues;
                p.finalOfflineOffer = Focus112Offline(fixture.State);
                p.finalDigJson = JsonUtility.ToJson(dig.State);
                p.finalTrail = TrailSnapshot();
                p.finalModeVictories = legacy.ModeVictories;

                PortLegacyJourneySave savedChronicle = JsonUtility.FromJson<PortLegacyJourneySave>(p.finalChronicleJson);
                // New receipts are those after the initial count. The old prefix must be
                // unchanged, and each victory must add one new N-form GUID and one to the total.
                // Example: 25 initial receipts and 2 wins give 27 receipts and 27 victories.
                p.newReceipts = savedChronicle.victoryReceipts.Skip(initialChronicle.victoryReceipts.Count).ToList();
                p.receiptMatched = savedChronicle.victoryReceipts.Take(initialChronicle.victoryReceipts.Count).SequenceEqual(initialChronicle.victoryReceipts)
                    && p.newReceipts.Count == p.victories
                    && p.newReceipts.All(id => Guid.TryParseExact(id, "N", out _) && !initialChronicle.victoryReceipts.Contains(id))
                    && savedChronicle.victories == initialChronicle.victories + p.victories;
                // Standard hunts must leave every mode stage mask and the mode victory count at
                // zero. The cleared mask must keep its baseline value, with 25 stages and 5
                // chapters.
                p.modeBitMatched = savedChronicle.meteorStageMask == 0 && savedChronicle.broodStageMask == 0 && savedChronicle.frenzyStageMask == 0 && p.finalModeVictories == 0;
                p.stageBitsPreserved = savedChronicle.clearedStageMask == 33554431 && legacy.CompletedStages == 25 && legacy.CompletedChapters == 5;

                PortJournalSave initialJournal = JsonUtility.FromJson<PortJournalSave>(p.initialJournalValues);
                // Journal rows keep their ids and order, and each row's encounters and defeats may
                // only stay the same or grow.
                bool journalRowsPreserved = journal.Records.Count() == initialJournal.records.Count
                    && journal.Records.Select(row => row.id).SequenceEqual(initialJournal.records.Select(row => row.id))
                    && initialJournal.records.All(a => journal.Records.Any(b => b.id == a.id && b.encounters >= a.encounters && b.defeats >= a.defeats));
                Focus112Require(journalRowsPreserved, "ordered earned30 journal rows preserved with native monotonic counts");
                // Before reload: disk and RAM must agree, and journal values must equal the parsed
                // journal file. No victory may be pending, and the offline offer must be
                // unchanged. Apex may be used at most twice, boss kills must equal victories, and
                // spawns must lie between kills and two.
                Focus112Require(p.profileBeforeReloadMatches && p.journalReadyBeforeReload && p.receiptMatched && p.modeBitMatched && p.stageBitsPreserved && finalJournalValues == JsonUtility.ToJson(JsonUtility.FromJson<PortJournalSave>(p.finalJournalJson)) && !legacy.HasPendingVictory && p.initialOfflineOffer == p.finalOfflineOffer && p.apexCalls <= 2 && p.bossKills == p.victories && p.bossSpawns >= p.bossKills && p.bossSpawns <= 2, "committed RAM/disk/receipt/modebit/25-stage/ReadyJournal before reload; no offline claim");

                // The reload runs StartJourney again on the same fixture and reloads every
                // service, then snapshots RAM and disk again.
                Focus112Require(fixture.StartJourney(), "native profile reload");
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
                // The normalised state must equal the pre-reload state and the Chronicle text must
                // be identical. Dig and Trail must equal their initial snapshots, with no
                // excavation or fieldtrail file created.
                p.earnedReloadMatched = PortCampaignAudit107Probe.NormalizeState(p.finalStateJson) == PortCampaignAudit107Probe.NormalizeState(p.reloadedStateJson);
                p.chronicleReloadMatched = p.finalChronicleJson == p.reloadedChronicleJson && legacy.SelectedMode == "standard" && legacy.SelectedCosmetic == "natural" && !legacy.HasPendingVictory;
                p.journalReadyAfterReload = JournalReady();
                p.journalBytesReloadMatched = finalJournalHash == ProgressionSha256(p.profile + ".journal.json");
                p.reloadedJournalValues = JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
                p.journalValuesReloadMatched = finalJournalValues == p.reloadedJournalValues;
                p.digReloadMatched = p.initialDigJson == p.finalDigJson && p.finalDigJson == p.reloadedDigJson && dig.StorageState == PortDigStorageState.Fresh && dig.ViewSource == default && !File.Exists(p.profile + ".excavation.json");
                p.trailReloadMatched = p.initialTrail == p.finalTrail && p.finalTrail == p.reloadedTrail && !File.Exists(p.profile + ".fieldtrail.json");
                yield return SettleFrame();
                yield return Capture("112-10-reload-hub.png");
                // Flush waits for pending capture writes before their counts are checked.
                yield return captures.Flush();

                Focus112Require(captures.Succeeded && captures.Written == captures.Requested && captures.Requested <= 12, "all actual capture writes");
                // Output must hold exactly the six family files for the copy and no other file
                // with that prefix.
                p.profileFiles = Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").ToList();
                Focus112Require(p.profileFiles.Count == 6 && suffixes.All(s => p.profileFiles.Contains(p.profile + s)), "only six-file isolated family");
                // completed combines the reload results with the earlier flags. It also needs an
                // ending: two wins, a death, or a budget stop.
                p.completed = p.profileAfterReloadMatches && p.earnedReloadMatched && p.chronicleReloadMatched && p.journalReadyAfterReload && p.journalBytesReloadMatched && p.journalValuesReloadMatched && p.digReloadMatched && p.trailReloadMatched && p.standardConfig && p.cosmeticPreserved && p.draftCancelMatched && p.twoBuildsMatched && p.normalRosterRestored && !fixture.FocusHuntActive112 && !fixture.PendingFocus112 && p.stageBitsPreserved && p.receiptMatched && p.modeBitMatched && (p.goalReached || p.death || p.budgetLimited);
                Focus112Require(p.completed, "five-service native reload integrity");
                // A final guard check runs after all writes and the reload.
                CheckGuards();
            }
        }
    }
}
