/*
 * Runs a bounded progression-journey smoke test against a copy of a previously earned save, then
 * restores the host app and writes a JSON proof of what happened. RunProgressionJourneySmoke first
 * checks the earlier run's summary and proof files in the source directory. It then copies the
 * saved profile and its sidecar files into the output directory and loads that copy into a
 * disabled PortGame fixture. The fixture is swapped into the host's game and service fields while
 * PortProgressionJourneyProbe drives it, and combat frames are captured through
 * ProgressionCaptureRequested. A finally block puts every swapped field and input component back,
 * checks the source files against their pre-copy hashes, and writes the proof whether the run
 * passed or threw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GameJsonUtility = UnityEngine.JsonUtility;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Coroutine; it must start from a clean Welcome screen at normal time scale. Every failed
        /// check throws through ProgressionJourneyRequire, so the first failure stops the run,
        /// while the finally block still restores the host and writes the proof file.
        /// </summary>
        IEnumerator RunProgressionJourneySmoke(string directory, string sourceDirectory)
        {
            // The output directory is created up front so the overwrite check and later file
            // writes have a place to land.
            Directory.CreateDirectory(directory);
            string proofPath = Path.Combine(directory, "progression-journey-proof.json");
            string summaryPath = Path.Combine(directory, "progression-journey-summary.json");
            // Both result files are written unconditionally later (the proof even on failure), so
            // an existing run is rejected rather than silently replaced.
            if (File.Exists(proofPath) || File.Exists(summaryPath))
                throw new IOException("Refusing to overwrite an existing progression Journey run.");
            var proof = new ProgressionJourneyHostProof();
            // Everything the run swaps or disables is captured here so the finally block can
            // restore it and prove, by reference and value comparison, that it did.
            var original = game;
            var oldState = original.State;
            var oldPath = original.SavePathOverride;
            var oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            var oldEnabled = original.enabled;
            var oldInputGuard = isolatedPolicyInput;
            var oldDesktop = desktopInput != null && desktopInput.enabled;
            var eventSystem = EventSystem.current;
            var oldEventEnabled = eventSystem != null && eventSystem.enabled;
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            var oldRaycaster = raycaster != null && raycaster.enabled;
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            // Kept as a variable so the same delegate instance can be unsubscribed in finally.
            Action<string> notices = null;
            var sourceFiles = new List<string>();
            var sourceHashes = new List<string>();
            PortQaFrameCapture frameBatch = null;
            // Number of capture coroutines started but not yet finished; each one decrements it
            // through its done callback.
            int capturePending = 0;
            try
            {
                ProgressionJourneyRequire(Mathf.Approximately(Time.timeScale, 1f), "timeScale=1 required");
                ProgressionJourneyRequire(oldScreen == "welcome" && overlay == null &&
                    (eventSystem == null || eventSystem.currentSelectedGameObject == null), "clean Welcome required");
                // Physical input is cut off by disabling desktop input, the EventSystem and the
                // canvas raycaster, so only the probe's scripted clicks reach the UI.
                isolatedPolicyInput = true;
                original.enabled = false;
                if (desktopInput != null) desktopInput.enabled = false;
                if (eventSystem != null) eventSystem.enabled = false;
                if (raycaster != null) raycaster.enabled = false;
                proof.inputIsolated = isolatedPolicyInput && (desktopInput == null || !desktopInput.enabled) &&
                    (eventSystem == null || !eventSystem.enabled) && (raycaster == null || !raycaster.enabled);
                ProgressionJourneyRequire(proof.inputIsolated, "physical input isolation failed");
                // Both paths are made absolute and stripped of trailing separators so that "a/b"
                // and "a/b/" compare equal; the comparison ignores case.
                string source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string output = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                ProgressionJourneyRequire(!string.Equals(source, output, StringComparison.OrdinalIgnoreCase), "source/output must differ");
                string fresh = Path.Combine(source, "fresh-journey-summary.json");
                string ascension = Path.Combine(source, "progression-journey-summary.json");
                // The source kind is chosen from which summary exists: fresh only if the fresh
                // summary exists and the progression summary does not. If both exist, the
                // progression branch is taken; if neither exists, the next check throws.
                bool isFresh = File.Exists(fresh) && !File.Exists(ascension);
                ProgressionJourneyRequire(isFresh || File.Exists(ascension), "earned source summary missing or ambiguous");
                var earned = new PortProgressionJourneyProbe.EarnedBaseline { kind = isFresh ? "fresh65" : "progression71" };
                string sourceProfile;
                if (isFresh)
                {
                    // Fresh source: the fresh report and its host proof must both say the run
                    // completed, reloads matched and the host was restored.
                    earned.fresh = GameJsonUtility.FromJson<PortFreshJourneyProbe.Report>(File.ReadAllText(fresh));
                    string f6 = Path.Combine(source, "fresh-journey-proof.json");
                    ProgressionJourneyRequire(File.Exists(f6), "Build65 proof missing");
                    var p6 = GameJsonUtility.FromJson<FreshJourneyHostProof>(File.ReadAllText(f6));
                    ProgressionJourneyRequire(earned.fresh != null && earned.fresh.completed && earned.fresh.reloadMatched &&
                        earned.fresh.journalReloadMatched && p6 != null && p6.completed && p6.restored, "Build65 evidence invalid");
                    sourceProfile = Path.GetFullPath(earned.fresh.profile);
                }
                else
                {
                    // Progression source: the prior report must be version 2 with every reload
                    // check matched, and its host proof must show completion, restoration, an
                    // unchanged source and matched copies.
                    earned.prior = GameJsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(ascension));
                    string p7 = Path.Combine(source, "progression-journey-proof.json");
                    ProgressionJourneyRequire(File.Exists(p7), "Build71 proof missing");
                    var host = GameJsonUtility.FromJson<ProgressionJourneyHostProof>(File.ReadAllText(p7));
                    ProgressionJourneyRequire(earned.prior != null && earned.prior.version == 2 && earned.prior.completed &&
                        earned.prior.reloadMatched && earned.prior.chronicleReloadMatched && earned.prior.journalReloadMatched &&
                        earned.prior.excavationReloadMatched && earned.prior.fieldTrailReloadMatched && host != null &&
                        host.completed && host.restored && host.sourceUnchanged && host.copyMatched && host.earnedBaselineMatched,
                        "Build71 evidence invalid");
                    sourceProfile = Path.GetFullPath(earned.prior.profile);
                }
                // The profile named in the report must sit directly in the source directory, so
                // the sidecar files found next to it by name belong to the same run.
                ProgressionJourneyRequire(string.Equals(Path.GetDirectoryName(sourceProfile), source, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(sourceProfile), "earned profile path invalid");
                // The baseline parsed straight from the source profile is what the fixture's
                // loaded state is compared against after StartJourney.
                var baseline = GameJsonUtility.FromJson<PortState>(File.ReadAllText(sourceProfile));
                ProgressionJourneyRequire(baseline != null && baseline.player != null, "source primary profile invalid");
                string sourceChronicle = sourceProfile + ".chronicle.json";
                ProgressionJourneyRequire(File.Exists(sourceChronicle), "source Chronicle missing");
                var parsedChronicle = GameJsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(sourceChronicle));
                ProgressionJourneyRequire(parsedChronicle != null, "source Chronicle invalid");
                // The Chronicle's stage masks are handed to the probe as part of the earned
                // baseline.
                earned.stageMask = parsedChronicle.clearedStageMask;
                earned.meteorMask = parsedChronicle.meteorStageMask;
                earned.broodMask = parsedChronicle.broodStageMask;
                earned.frenzyMask = parsedChronicle.frenzyStageMask;
                proof.sourceKind = earned.kind;
                proof.sourceStageMask = earned.stageMask;
                if (isFresh)
                {
                    // A fresh source must have cleared exactly the first stage (mask 1 << 0 = 1)
                    // and its profile must agree with the fresh report's final snapshot.
                    ProgressionJourneyRequire(earned.stageMask == (1 << 0) && ProgressionSourceMatches(baseline, earned.fresh.final),
                        "Build65 profile/rights mismatch");
                }
                else
                {
                    // A progression source must have all sixteen low mask bits set, player level
                    // 14 and max stage 17, and must agree with the prior report's final snapshot.
                    ProgressionJourneyRequire(earned.stageMask == 0xFFFF && baseline.playerLevel == 14 &&
                        baseline.maxStageUnlocked == 17 && ProgressionSourceMatches(baseline, earned.prior.final),
                        "Build71 profile/rights mismatch");
                }
                // The copy root gets a fresh GUID in "N" form (32 hex digits, no hyphens), so
                // repeated runs in one output directory never collide.
                string copyRoot = Path.Combine(output, "progression-" + Guid.NewGuid().ToString("N") + ".profile.json");
                string baseName = Path.GetFileName(sourceProfile);
                // Every file whose name starts with the profile's file name forms the profile
                // family: the profile itself plus sidecars such as .chronicle.json and
                // .journal.json. Ordinal sorting gives a fixed copy order.
                string[] sourceFamily = Directory.GetFiles(source, baseName + "*");
                Array.Sort(sourceFamily, StringComparer.Ordinal);
                for (int i = 0; i < sourceFamily.Length; i++)
                {
                    // The suffix keeps the sidecar naming on the copy: for base name p.json and
                    // file p.json.journal.json the suffix is .journal.json, so the copy becomes
                    // copyRoot + ".journal.json". The profile itself has an empty suffix and maps
                    // to copyRoot.
                    string suffix = Path.GetFileName(sourceFamily[i]).Substring(baseName.Length);
                    string copy = copyRoot + suffix;
                    ProgressionJourneyRequire(!File.Exists(copy), "copy target exists: " + copy);
                    // The source hash is recorded before copying; it is checked against the copy
                    // now and against the source again in finally to prove the source was never
                    // written.
                    string hash = ProgressionSha256(sourceFamily[i]);
                    sourceFiles.Add(sourceFamily[i]);
                    sourceHashes.Add(hash);
                    // Copy with overwrite false, so an unexpected existing target throws instead
                    // of being replaced.
                    File.Copy(sourceFamily[i], copy, false);
                    ProgressionJourneyRequire(ProgressionSha256(copy) == hash, "copy hash mismatch: " + suffix);
                    proof.copiedFiles.Add(Path.GetFileName(copy));
                    proof.sourceSha256.Add(hash);
                }
                // Both sidecars must have come along, because the services loaded below read them
                // from the copy's path.
                ProgressionJourneyRequire(File.Exists(copyRoot + ".chronicle.json") && File.Exists(copyRoot + ".journal.json"),
                    "earned Chronicle/Journal missing");
                proof.sourceDirectory = source;
                proof.sourceProfile = sourceProfile;
                proof.copiedProfile = copyRoot;
                proof.copyMatched = true;
                holder = new GameObject("Isolated progression Journey QA");
                fixture = holder.AddComponent<PortGame>();
                // The fixture stays disabled so Unity does not call its per-frame callbacks; the
                // probe drives it instead. SavePathOverride points all of its saves at the copy.
                fixture.enabled = false;
                fixture.SavePathOverride = copyRoot;
                // Any notice that starts with "Save failed: " is counted; a nonzero count fails
                // the integrity check after the probe.
                notices = n => { if (n != null && n.StartsWith("Save failed: ", StringComparison.Ordinal)) proof.saveFailures += 1; };
                fixture.Notice += notices;
                ProgressionJourneyRequire(fixture.StartJourney(), "copied earned StartJourney failed");
                // Loading the copy must reproduce the baseline resources, health, position and
                // upgrade/skill/achievement levels exactly.
                ProgressionJourneyRequire(fixture.State.coins == baseline.coins && fixture.State.bossTokens == baseline.bossTokens &&
                    fixture.State.prestigePoints == baseline.prestigePoints && fixture.State.crystalShards == baseline.crystalShards &&
                    fixture.State.darkEssence == baseline.darkEssence && fixture.State.ancientRunes == baseline.ancientRunes &&
                    fixture.State.soulFragments == baseline.soulFragments && fixture.State.divineOrbs == baseline.divineOrbs &&
                    fixture.State.currentHealth == baseline.currentHealth && fixture.State.player.x == baseline.player.x &&
                    fixture.State.player.y == baseline.player.y && ProgressionSameLevels(baseline.normalUpgrades, fixture.State.normalUpgrades) &&
                    ProgressionSameLevels(baseline.weaponUpgrades, fixture.State.weaponUpgrades) && ProgressionSameLevels(baseline.allyUpgrades, fixture.State.allyUpgrades) &&
                    ProgressionSameLevels(baseline.unlockedSkills, fixture.State.unlockedSkills) && ProgressionSameLevels(baseline.claimedAchievements, fixture.State.claimedAchievements),
                    "copied profile load changed earned inventory/resources/position");
                // The services are built against the fixture (the trail also shares the
                // excavation) and loaded from the copy's sidecars before being swapped into the
                // host fields.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                var dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // From here on, host UI code that reads game and the service fields sees the
                // fixture; finally swaps the originals back.
                game = fixture;
                legacyJourney = legacy;
                fieldJournal = journal;
                excavation = dig;
                fieldTrail = trail;
                ShowScreen("skillTree");
                // One frame lets the newly shown skill tree screen settle before the probe starts.
                yield return null;
                // The batch is created with a cap of 12, and the capture delegate enforces the
                // same cap by counting issued and in-flight requests.
                frameBatch = new PortQaFrameCapture(directory, 12, 30f);
                // Scripted Apex trigger handed to the probe: it invokes the button's onClick
                // directly, since raycasting is off. It returns false without clicking if the
                // button is missing, inactive or not interactable; otherwise it returns whether
                // the fixture's Apex became active.
                Func<bool> apex = () =>
                {
                    if (apexButton == null || !apexButton.gameObject.activeInHierarchy || !apexButton.interactable)
                        return false;
                    apexButton.onClick.Invoke();
                    return fixture.ApexActive;
                };
                // Each capture request runs as its own coroutine so it can wait for the end of the
                // frame; the pending count rises now and falls when that coroutine ends.
                Action<string> capture = name =>
                {
                    ProgressionJourneyRequire(frameBatch.Requested + capturePending < 12, "native capture request cap exceeded");
                    capturePending += 1;
                    StartCoroutine(ProgressionCaptureRequested(directory, name, fixture, frameBatch, proof, () => --capturePending));
                };
                // Nested coroutine: the probe runs to completion and writes its summary to
                // summaryPath, which is read back next.
                yield return PortProgressionJourneyProbe.Run(fixture, legacy, journal, dig, trail, directory, earned, apex, capture);
                var report = GameJsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(summaryPath));
                ProgressionJourneyRequire(report != null && report.completed && report.baselineMatched && report.seedApplied &&
                    report.checkpointSaved && report.reloadMatched && report.cooldownMismatches == 0 && proof.saveFailures == 0,
                    "progression integrity check failed");
                while (capturePending > 0) yield return null;
                proof.captureRequested = frameBatch.Requested;
                // Every capture the report recorded must end up either as a frame receipt or as a
                // skip note, and every request the batch accepted must have a receipt.
                ProgressionJourneyRequire(string.IsNullOrEmpty(proof.captureError) &&
                    report.captures.Count == proof.frames.Count + proof.skippedFrames.Count &&
                    frameBatch.Requested == proof.frames.Count, "native capture request mismatch: " + proof.captureError);
                if (frameBatch.Requested > 0)
                {
                    // Accepted captures are written only by Flush, so the written count is checked
                    // after it finishes.
                    yield return frameBatch.Flush();
                    proof.captureWritten = frameBatch.Written;
                    ProgressionJourneyRequire(frameBatch.Succeeded && string.IsNullOrEmpty(proof.captureError) &&
                        frameBatch.Requested == proof.frames.Count && frameBatch.Written == proof.frames.Count,
                        "native capture flush/count failed: " + frameBatch.Error + " / " + proof.captureError);
                }
                // Source hashes are added to the report after the run so the summary records the
                // exact earned files it started from.
                report.sourceProfileSha256 = ProgressionSha256(sourceProfile);
                report.sourceChronicleSha256 = ProgressionSha256(sourceProfile + ".chronicle.json");
                report.sourceJournalSha256 = ProgressionSha256(sourceProfile + ".journal.json");
                File.WriteAllText(summaryPath, GameJsonUtility.ToJson(report, true));
                proof.earnedBaselineMatched = report.baselineMatched;
                proof.completed = true;
            }
            finally
            {
                // Teardown runs on success and failure alike: release the capture batch, detach
                // the notice handler, dispose the fixture's services, then restore host fields and
                // input before measuring the restoration.
                frameBatch?.Dispose();
                if (fixture != null && notices != null) fixture.Notice -= notices;
                trail?.Dispose();
                journal?.Dispose();
                legacy?.Dispose();
                game = original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldDig;
                fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                isolatedPolicyInput = oldInputGuard;
                if (desktopInput != null) desktopInput.enabled = oldDesktop;
                if (eventSystem != null) eventSystem.enabled = oldEventEnabled;
                if (raycaster != null) raycaster.enabled = oldRaycaster;
                // Any modal opened during the run is closed before returning to the saved screen,
                // so the overlay == null check below can hold.
                CloseModal();
                ShowScreen(oldScreen);
                if (holder != null) Destroy(holder);
                // The restoration flags compare references, so the host must hold the exact
                // original objects and not equivalent copies.
                proof.stateRestored = ReferenceEquals(game, original) && ReferenceEquals(original.State, oldState);
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy) && ReferenceEquals(original.LegacyJourney, oldLegacy) &&
                    ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig) && ReferenceEquals(fieldTrail, oldTrail);
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == oldEnabled;
                proof.inputRestored = isolatedPolicyInput == oldInputGuard && (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                    (eventSystem == null || eventSystem.enabled == oldEventEnabled) &&
                    (raycaster == null || raycaster.enabled == oldRaycaster) && (eventSystem == null || eventSystem.currentSelectedGameObject == null);
                proof.restored = proof.stateRestored && proof.savePathRestored && proof.servicesRestored &&
                    proof.screenRestored && proof.enabledRestored && proof.inputRestored;
                // At least three source files are required (the profile plus the Chronicle and
                // Journal sidecars). Each must still exist and hash exactly as it did before
                // copying.
                proof.sourceUnchanged = sourceFiles.Count >= 3;
                for (int i = 0; i < sourceFiles.Count; i++)
                    if (!File.Exists(sourceFiles[i]) || ProgressionSha256(sourceFiles[i]) != sourceHashes[i]) proof.sourceUnchanged = false;
                // The proof is written even when the try block threw, and that exception then
                // propagates past the final check.
                File.WriteAllText(proofPath, GameJsonUtility.ToJson(proof, true));
                Debug.Log("PORT_PROGRESSION_JOURNEY_RESTORED: " + proof.restored);
            }
            // Reached only when the try block finished without throwing; fails the run if it did
            // not complete, restore, keep the source unchanged and match the copies.
            ProgressionJourneyRequire(proof.completed && proof.restored && proof.sourceUnchanged && proof.copyMatched,
                "host completion/restoration/source isolation failed");
            Debug.Log("PORT_PROGRESSION_JOURNEY_DIAGNOSTIC_OK: bounded native earned progression completed.");
        }
        /// <summary>
        /// Returns the file's SHA-256 as 64 uppercase hex characters: BitConverter gives
        /// hyphen-separated pairs and the hyphens are removed.
        /// </summary>
        static string ProgressionSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Capture coroutine. It waits for the end of the frame and then records one frame receipt
        /// plus a native capture request, or a skip note if combat is no longer shown. Errors are
        /// stored in proof.captureError rather than thrown, and done always runs so the host's
        /// pending count reaches zero.
        /// </summary>
        IEnumerator ProgressionCaptureRequested(string directory, string name, PortGame fixture,
            PortQaFrameCapture batch, ProgressionJourneyHostProof proof, Action done)
        {
            yield return new WaitForEndOfFrame();
            try
            {
                // Live combat can end between the request and the end of the frame; that is logged
                // as a skipped frame, not an error.
                if (!ReferenceEquals(game, fixture) || !fixture.State.inCombat || currentScreen != "combat" || combatView == null)
                {
                    proof.skippedFrames.Add(name + ": live combat ended or view changed before end of frame");
                    yield break;
                }
                var type = combatView.GetType();
                // Reads a public instance property of the combat view by name, falling back to a
                // public field; if neither exists the result is null and the receipt uses the
                // default after ??.
                object apex(string member) => type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public)?.GetValue(combatView, null)
                    ?? type.GetField(member, BindingFlags.Instance | BindingFlags.Public)?.GetValue(combatView);
                int living = 0;
                // Only enemies with health above zero count as living.
                foreach (var enemy in fixture.State.enemies) if (enemy.health > 0f) living += 1;
                var receipt = new ProgressionFrameReceipt
                {
                    name = name, stage = fixture.State.currentStageLevel, mode = fixture.ChronicleMode,
                    biome = fixture.ActiveBiome.id, expedition = fixture.ActiveExpedition.id, livingEnemies = living,
                    apexCharge = fixture.ApexCharge, apexRemaining = fixture.ApexRemaining, apexActive = fixture.ApexActive,
                    apexVisualPhase = Convert.ToString(apex("ApexVisualPhase") ?? "unavailable"),
                    apexDrawCommands = Convert.ToInt32(apex("ApexDrawCommands") ?? 0),
                    apexVisualRemaining = Convert.ToSingle(apex("ApexVisualRemaining") ?? 0f),
                    apexVisualActivations = Convert.ToInt32(apex("ApexVisualActivations") ?? 0),
                    apexVisualExpiries = Convert.ToInt32(apex("ApexVisualExpiries") ?? 0)
                };
                // The receipt is added only after the batch accepts the capture, so the frame
                // count matches the batch's request count.
                ProgressionJourneyRequire(batch.Capture(Path.Combine(directory, name)), "native async capture rejected: " + name);
                proof.frames.Add(receipt);
                proof.captures += 1;
            }
            catch (Exception error)
            {
                // The error is stored as type name plus message; the host then fails its count
                // checks, and the message appears in their failure text.
                proof.captureError = error.GetType().Name + ": " + error.Message;
            }
            finally
            {
                done.Invoke();
            }
        }
        /// <summary>
        /// True when both lists are non-null, have the same count, and every entry of a has an
        /// entry in b with the same id and level. Order does not matter.
        /// </summary>
        static bool ProgressionSameLevels(List<PortLevel> a, List<PortLevel> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (var left in a)
            {
                bool found = false;
                foreach (var right in b)
                {
                    if (right.id == left.id && right.level == left.level) { found = true; break; }
                }
                if (!found) return false;
            }
            return true;
        }
        /// <summary>
        /// Compares a profile with a fresh-run snapshot: exact integers, floats within 0.0001, and
        /// only the counts of ally upgrades and claimed achievements.
        /// </summary>
        static bool ProgressionSourceMatches(PortState state, PortFreshJourneyProbe.Snapshot shot)
        {
            if (state == null || shot == null || state.player == null) return false;
            return state.playerLevel == shot.level && state.currentStageLevel == shot.stage &&
                state.maxStageUnlocked == shot.maxStageUnlocked && state.coins == shot.coins && state.currentXP == shot.xp &&
                state.requiredXP == shot.requiredXp && state.bossTokens == shot.bossTokens && state.prestigePoints == shot.prestigePoints &&
                Mathf.Abs(state.currentHealth - shot.health) < 0.0001f && Mathf.Abs(state.maxHealth - shot.maxHealth) < 0.0001f &&
                Mathf.Abs(state.toolDamage - shot.toolDamage) < 0.0001f &&
                state.allyUpgrades.Count == shot.purchasedAllies.Count && state.claimedAchievements.Count == shot.claimedAchievements.Count;
        }
        /// <summary>
        /// Stricter match for a progression snapshot. It also compares kills and player position.
        /// Purchased nodes are rebuilt as "id:level" strings from normal, weapon and tower upgrades
        /// with level above 0, for example "blade:3", and must form the same set as the snapshot's
        /// list.
        /// </summary>
        static bool ProgressionSourceMatches(PortState state, PortProgressionJourneyProbe.Snapshot shot)
        {
            if (state == null || shot == null || state.player == null) return false;
            if (state.playerLevel != shot.level || state.currentStageLevel != shot.stage || state.maxStageUnlocked != shot.maxStageUnlocked ||
                state.coins != shot.coins || state.currentXP != shot.xp || state.requiredXP != shot.requiredXp ||
                state.bossTokens != shot.bossTokens || state.prestigePoints != shot.prestigePoints ||
                state.achievementStats.zombieKills != shot.kills ||
                Mathf.Abs(state.currentHealth - shot.health) > 0.0001f || Mathf.Abs(state.maxHealth - shot.maxHealth) > 0.0001f ||
                Mathf.Abs(state.toolDamage - shot.toolDamage) > 0.0001f ||
                Mathf.Abs(state.player.x - shot.playerX) > 0.0001f || Mathf.Abs(state.player.y - shot.playerY) > 0.0001f ||
                state.allyUpgrades.Count != shot.purchasedAllies.Count || state.claimedAchievements.Count != shot.claimedAchievements.Count)
                return false;
            var nodes = new List<string>();
            foreach (var entry in state.normalUpgrades) if (entry.level > 0) nodes.Add(entry.id + ":" + entry.level);
            foreach (var entry in state.weaponUpgrades) if (entry.level > 0) nodes.Add(entry.id + ":" + entry.level);
            foreach (var entry in state.towerUpgrades) if (entry.level > 0) nodes.Add(entry.id + ":" + entry.level);
            if (nodes.Count != shot.purchasedNodes.Count) return false;
            foreach (var node in nodes) if (!shot.purchasedNodes.Contains(node)) return false;
            return true;
        }
        /// <summary>
        /// Every check in the run throws through here with a common prefix, so a failure shows up
        /// in logs as one searchable marker.
        /// </summary>
        static void ProgressionJourneyRequire(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("PORT_PROGRESSION_JOURNEY_FAILED: " + message);
        }
    }
}
