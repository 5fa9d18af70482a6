/*
 * Runs a coroutine smoke test of the Journey guide and holds several hub and combat UI helpers
 * that share this class's screen state. RunJourneyGuideSmoke swaps an isolated PortGame, built on
 * copies of an earned profile, into the host's game and service fields. It then drives the hub and
 * stage selector, takes screenshots and records each check in a JourneyGuideProof, and in its
 * finally block puts back the original game, services, input, selection and screen. Battle lessons
 * flow from QueueAllyScene198 into TickBattleLesson198, which shows at most one lesson bubble at a
 * time. The language menu snapshots its context in ShowLanguage142, and every button callback
 * compares against that snapshot before acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Each failed check throws from JourneyGuideRequire, which ends the coroutine, but the
        /// finally block still restores the host and writes the proof. The source directory must
        /// hold a fresh-journey-summary.json whose completed and reloadMatched flags are both true.
        /// </summary>
        private IEnumerator RunJourneyGuideSmoke(string directory, string sourceDirectory)
        {
            Directory.CreateDirectory(directory);
            string proofPath = Path.Combine(directory, "journey-guide-proof.json");
            // Runs before the try, so a leftover proof stops the run before any host state is
            // touched and nothing needs restoring.
            if (File.Exists(proofPath)) throw new IOException("Existing guide proof protected.");
            var proof = new JourneyGuideProof();
            // These snapshots serve two purposes: the finally block restores from them, and the
            // restoration flags compare against them by reference.
            var original = game;
            var originalState = game.State;
            string oldPath = game.SavePathOverride, oldScreen = currentScreen;
            var oldLegacy = legacyJourney;
            var oldJournal = fieldJournal;
            var oldDig = excavation;
            var oldTrail = fieldTrail;
            bool oldEnabled = game.enabled, oldGuard = isolatedPolicyInput,
                oldDesktop = desktopInput.enabled;
            var es = EventSystem.current;
            var module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            bool oldModule = module != null && module.enabled;
            var oldSelection = es != null ? es.currentSelectedGameObject : null;
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortExcavation dig = null;
            PortFieldTrail trail = null;
            Action<string> noticeObserver = null;
            // Maps each source file path to its SHA-256 taken before copying, so the end of the
            // run can prove the source files were never written.
            var hashes = new Dictionary<string, string>();
            try
            {
                // Restoration can only return to a known baseline, so the run starts from the
                // Welcome screen with no overlay and no selected UI object.
                JourneyGuideRequire(oldScreen == "welcome" && overlay == null && oldSelection == null, "clean Welcome");
                // Disables the real game, the desktop input component and any
                // StandaloneInputModule, so only the scripted calls below move the UI.
                game.enabled = false;
                isolatedPolicyInput = true;
                desktopInput.enabled = false;
                if (module != null) module.enabled = false;
                proof.inputIsolated = isolatedPolicyInput && !desktopInput.enabled
                    && (module == null || !module.enabled);
                JourneyGuideRequire(proof.inputIsolated, "input isolation");
                string sourceRoot = Path.GetFullPath(sourceDirectory);
                var source = JsonUtility.FromJson<PortFreshJourneyProbe.Report>(
                    File.ReadAllText(Path.Combine(sourceRoot, "fresh-journey-summary.json")));
                JourneyGuideRequire(source.completed && source.reloadMatched, "earned source report");
                string sourceProfile = Path.GetFullPath(source.profile);
                string activeProfile = Path.Combine(Path.GetFullPath(directory), "guide-copy.profile.json");
                // The profile must sit directly in the source root. The copy target must differ
                // from it and must not exist yet, so the fixture never writes to the earned source
                // files.
                JourneyGuideRequire(Path.GetDirectoryName(sourceProfile) == sourceRoot
                    && sourceProfile != activeProfile && !File.Exists(activeProfile), "isolated copy");
                // Matches the profile name plus any suffix and keeps that suffix on the copy. For
                // example, a source profile.json.chronicle.json becomes
                // guide-copy.profile.json.chronicle.json, which is the sidecar that the Chronicle
                // step later overwrites.
                foreach (var file in Directory.GetFiles(sourceRoot,
                    Path.GetFileName(sourceProfile) + "*"))
                {
                    hashes[file] = ProgressionSha256(file);
                    string suffix = Path.GetFileName(file).Substring(Path.GetFileName(sourceProfile).Length);
                    // Uses overwrite false, so an existing target throws instead of being
                    // replaced. The hash comparison on the next line proves each copy is
                    // byte-identical to its source.
                    File.Copy(file, activeProfile + suffix, false);
                    JourneyGuideRequire(ProgressionSha256(activeProfile + suffix) == hashes[file], "copy SHA");
                }
                holder = new GameObject("Isolated Journey guide QA");
                fixture = holder.AddComponent<PortGame>();
                // The fixture stays disabled and saves only to the copied profile path.
                fixture.enabled = false;
                fixture.SavePathOverride = activeProfile;
                // Counts notices that start with "Save failed: ". The final check requires this
                // count to be zero.
                noticeObserver = m =>
                {
                    if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal))
                        proof.saveFailures++;
                };
                fixture.Notice += noticeObserver;
                JourneyGuideRequire(fixture.StartJourney(), "native copied Journey");
                // Builds the services against the fixture and loads them after the Journey has
                // started. The trail takes the excavation instance as well.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load(); journal.Load(); dig.Load(); trail.Load();
                // Points the host's fields at the fixture, so ShowScreen and the widgets render
                // the copied profile instead of the real one.
                game = fixture; legacyJourney = legacy; fieldJournal = journal;
                excavation = dig; fieldTrail = trail;
                yield return null;
                Canvas.ForceUpdateCanvases();
                // Accepts the canvas only when it measures 1600 by 900 within one unit, checked
                // after one frame and a forced canvas update.
                proof.referenceLayoutReady = Mathf.Abs(Width - 1600f) < 1f
                    && Mathf.Abs(Height - 900f) < 1f;
                JourneyGuideRequire(proof.referenceLayoutReady,
                    "reference canvas before Hub construction");

                ShowScreen("skillTree");
                yield return null;
                // The copied profile must show exactly one earned stage: stage 1 completed,
                // current stage 1, stage 2 unlocked, and the route button enabled.
                proof.earnedGuide = legacy.CompletedStages == 1 && legacy.HasCompletedStage(1)
                    && fixture.State.currentStageLevel == 1 && fixture.State.maxStageUnlocked == 2
                    && journeyRouteButton.interactable;
                JourneyGuideRequire(proof.earnedGuide, "earned hub model");
                yield return GuideCapture(directory, "00-earned-hub.png", proof);

                SmokeButton("Journey next stage");
                yield return null;
                // The next-stage button must select stage 2 without starting combat or leaving a
                // combat choice pending.
                proof.nextSelect = fixture.State.currentStageLevel == 2;
                proof.selectionNoCombat = !fixture.State.inCombat && !fixture.State.pendingCombatChoice;
                JourneyGuideRequire(proof.nextSelect && proof.selectionNoCombat, "explicit next selection only");
                yield return GuideCapture(directory, "01-next-selected.png", proof);

                ShowStages();
                // Waits a quarter second of real time, so the wait does not depend on
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(0.25f);
                // First throws if no Stage 1 evidence text exists, which also fails the run. Stage
                // 1 must read as defeated, while stage 2 only needs to be selectable.
                string evidence = overlay.GetComponentsInChildren<Text>().First(t => t.name ==
                    "Stage evidence" && t.transform.parent.name == "Stage 1").text;
                proof.selectorEvidence = evidence.Contains("Besiegt")
                    && overlay.GetComponentsInChildren<Button>().First(b => b.name == "Stage 2").interactable;
                JourneyGuideRequire(proof.selectorEvidence, "earned versus unlocked");
                yield return GuideCapture(directory, "02-selector-top.png", proof);
                // Selecting locked stage 25 must return false and leave the "stages" modal open
                // with stage 2 still current.
                proof.rejectedSelectionKept = !SelectStageFromUi(25) && overlay != null
                    && modalId == "stages" && fixture.State.currentStageLevel == 2;
                JourneyGuideRequire(proof.rejectedSelectionKept, "false selection keeps modal and stage");
                var scroll = overlay.GetComponentInChildren<ScrollRect>();
                // A normalized position of 0 scrolls to the bottom. The forced update and the
                // frame let the rects settle before they are measured.
                scroll.verticalNormalizedPosition = 0f;
                Canvas.ForceUpdateCanvases();
                yield return null;
                var last = overlay.GetComponentsInChildren<Button>().First(b => b.name == "Stage 25");
                var lastRect = (RectTransform)last.transform;
                var viewport = scroll.viewport;
                var corners = new Vector3[4];
                lastRect.GetWorldCorners(corners);
                // Stage 25 must be locked, and its centre, converted to a screen point with a null
                // camera, must fall inside the scroll viewport.
                proof.bottomReachable = !last.interactable
                    && RectTransformUtility.RectangleContainsScreenPoint(viewport,
                        RectTransformUtility.WorldToScreenPoint(null, lastRect.TransformPoint(lastRect.rect.center)),
                        null);
                JourneyGuideRequire(proof.bottomReachable, "bottom locked stage inside scroll viewport");
                yield return GuideCapture(directory, "03-selector-bottom.png", proof);

                CloseModal();
                // Replaces the copied Chronicle sidecar with version 99 and reloads. The hub must
                // then report progression as unavailable, disable the route button and avoid
                // showing "0 / 25".
                File.WriteAllText(activeProfile + ".chronicle.json", "{\"version\":99}");
                legacy.Load();
                ShowScreen("skillTree");
                yield return null;
                proof.unavailableHonest = !legacy.ProgressionAvailable
                    && !journeyRouteButton.interactable
                    && !journeyProgressLabel.text.Contains("0 / 25");
                JourneyGuideRequire(proof.unavailableHonest, "future Chronicle is not fresh or earned");
                ShowStages();
                yield return GuideCapture(directory, "04-future-chronicle.png", proof);
                CloseModal();

                // Switches the fixture out of Journey mode. The hub must then show 25 unlocked
                // stages and a Start Combat button, with no Journey next-stage button.
                JourneyGuideRequire(fixture.StartAdventure(), "native Original debug start fixture");
                legacy.Load();
                ShowScreen("skillTree");
                yield return null;
                proof.originalPreserved = !fixture.IsJourney && fixture.State.maxStageUnlocked == 25
                    && screenRoot.GetComponentsInChildren<Button>().Any(b => b.name == "Start Combat")
                    && !screenRoot.GetComponentsInChildren<Button>().Any(b => b.name == "Journey next stage");
                JourneyGuideRequire(proof.originalPreserved, "Original presentation retained");
                yield return GuideCapture(directory, "05-original-hub.png", proof);

                // Each case fixes the expected result and flags for a stage argument and a
                // completion predicate. For example, argument 5 with stages 1 and 3 completed must
                // return 2, and argument 25 with every stage completed must return 0 with the
                // second flag set.
                JourneyGuideRequire(JourneyRoute(1, _ => false, out bool cur, out bool fr) == 1 && !cur && !fr, "fresh route");
                JourneyGuideRequire(JourneyRoute(2, s => s == 1, out cur, out fr) == 2 && !cur, "earned route");
                JourneyGuideRequire(JourneyRoute(5, s => s == 1 || s == 3, out cur, out fr) == 2 && !cur, "sparse route");
                JourneyGuideRequire(JourneyRoute(1, s => s <= 20, out cur, out fr) == 1 && cur && !fr, "prestige route");
                JourneyGuideRequire(JourneyRoute(25, _ => true, out cur, out fr) == 0 && fr, "completed route");
                JourneyGuideRequire(JourneyRoute(25, s => s != 4, out cur, out fr) == 4 && !fr, "no Stage26 inference");
                proof.routeCases = true;
                // Every hashed source file must still exist and still hash to its pre-copy value.
                proof.sourceUnchanged = hashes.All(kv => File.Exists(kv.Key)
                    && ProgressionSha256(kv.Key) == kv.Value);
                JourneyGuideRequire(proof.sourceUnchanged && proof.saveFailures == 0, "source files and native commits");
                proof.completed = true;
            }
            finally
            {
                // Unhooks the observer before teardown, so no later notice from the fixture
                // reaches this proof.
                if (fixture != null && noticeObserver != null) fixture.Notice -= noticeObserver;
                trail?.Dispose(); journal?.Dispose(); legacy?.Dispose();
                // Host fields are restored before CloseModal and ShowScreen, so the redraw uses
                // the original game and services rather than the fixture.
                game = original; legacyJourney = oldLegacy; fieldJournal = oldJournal;
                excavation = oldDig; fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                isolatedPolicyInput = oldGuard;
                desktopInput.enabled = oldDesktop;
                if (module != null) module.enabled = oldModule;
                es?.SetSelectedGameObject(oldSelection);
                CloseModal();
                ShowScreen(oldScreen);
                // Unity's Destroy takes effect at the end of the frame, after the screen has
                // already been rebuilt from the original game.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                // Restoration is proven by reference identity. The host's game and State must be
                // the exact instances captured at the start, and so must the legacy service stored
                // on the game.
                proof.stateRestored = ReferenceEquals(game, original)
                    && ReferenceEquals(game.State, originalState);
                proof.servicesRestored = ReferenceEquals(legacyJourney, oldLegacy)
                    && ReferenceEquals(game.LegacyJourney, oldLegacy)
                    && ReferenceEquals(fieldJournal, oldJournal)
                    && ReferenceEquals(excavation, oldDig)
                    && ReferenceEquals(fieldTrail, oldTrail);
                proof.inputRestored = isolatedPolicyInput == oldGuard
                    && desktopInput.enabled == oldDesktop
                    && (module == null || module.enabled == oldModule)
                    && (es == null || es.currentSelectedGameObject == oldSelection);
                proof.enabledRestored = original.enabled == oldEnabled;
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.restored = proof.stateRestored && proof.servicesRestored
                    && proof.inputRestored && proof.enabledRestored && proof.screenRestored
                    && proof.savePathRestored;
                // Written inside finally, so a failed run still leaves a proof file with the flags
                // it had reached and its capture list.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
                Debug.Log("PORT_JOURNEY_GUIDE_RESTORED: " + proof.restored);
            }
            // Reached only when no exception escaped the try. It still fails the run if the
            // completed or restored flag is false.
            JourneyGuideRequire(proof.completed && proof.restored, "guide host restoration");
            Debug.Log("PORT_JOURNEY_GUIDE_OK: earned selection, false selection, scroll, unavailable Chronicle, Original and six routes.");
        }

        /// <summary>
        /// Records the file name and raises the count only after the capture coroutine has
        /// finished, so the proof lists only screenshots that completed.
        /// </summary>
        private IEnumerator GuideCapture(string directory, string name, JourneyGuideProof proof)
        {
            yield return CaptureSmoke(directory, name);
            proof.files.Add(name);
            proof.captures++;
        }

        /// <summary>
        /// Every smoke failure goes through here with a common prefix, so logs and callers can tell
        /// guide failures apart from other errors.
        /// </summary>
        private static void JourneyGuideRequire(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException("PORT_JOURNEY_GUIDE_FAILED: " + message);
        }

        /// <summary>
        /// Appends the raw stage number to the translated prefix, so stage 3 gives the translation
        /// of "Win stage: " followed by 3.
        /// </summary>
        private static string StageRequired198(int stage) =>
            PortLocalization142.Translate("Win stage: ") + stage;

        /// <summary>
        /// Shows pending offline coins and time, and claims them from a button. The time uses a
        /// custom hh:mm:ss format, so 3723 seconds reads 01:02:03.
        /// </summary>
        private void ShowCampSupplies198()
        {
            var panel = Modal("Camp supplies", "offline", 620, 342, false);
            float width = panel.rect.width;
            PortWidgets.Text(panel, "Camp supply explanation",
                "Small reserves from camp. Your next breakthrough comes from the hunt.",
                35, 84, width - 70, 58, 17, PortWidgets.TealLight);
            PortWidgets.Text(panel, "Camp supply value",
                PortLocalization142.Translate("Coins: ") + PortWidgets.Number(game.State.pendingOfflineCoins),
                35, 151, width - 70, 42, 25, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            PortWidgets.Text(panel, "Camp supply time",
                System.TimeSpan.FromSeconds(game.State.pendingOfflineSeconds).ToString(@"hh\:mm\:ss"),
                35, 195, width - 70, 28, 15, PortWidgets.Muted);
            PortWidgets.Button(panel, "Claim Rewards", "Claim Rewards", 35, 253, width - 70, 46, () =>
            {
                // Closes and refreshes only when ClaimOffline returns true. Otherwise the modal
                // stays open.
                if (game.ClaimOffline()) { CloseModal(); Refresh(); }
            }, PortWidgets.Teal, PortWidgets.TealDark, 19);
        }

        /// <summary>
        /// The projectile and, below, the contact coordinates are ignored. Both events only queue
        /// the ally.
        /// </summary>
        private void RecordAllyScene198(PortAlly ally, PortProjectile shot) => QueueAllyScene198(ally);

        private void RecordContactScene198(PortAlly ally, float x, float y) => QueueAllyScene198(ally);

        /// <summary>
        /// Stores both the owning State and the ally id, so TickBattleLesson198 can ignore a queued
        /// ally once the State instance changes. Nothing is queued after the ally lesson has been
        /// seen or outside ground-loot play.
        /// </summary>
        private void QueueAllyScene198(PortAlly ally)
        {
            if (!game.UsesGroundLoot || LegacyOpeningProbe191 || seenBattleLessons198.Contains("ally") || ally == null) return;
            allyLessonOwner198 = game.State;
            allyLessonId198 = ally.id;
        }

        /// <summary>
        /// First retires an expired bubble. Then, only on the combat screen with no overlay, during
        /// combat and with no bubble showing, it picks one lesson in this priority order: new
        /// biome, approaching first guardian, enemy in warning phase, queued ally. HashSet.Add
        /// returns false for keys already seen, so each lesson shows once, and the key is marked
        /// only when its lesson is shown.
        /// </summary>
        private void TickBattleLesson198()
        {
            if (battleLesson198 != null && Time.unscaledTime >= battleLessonUntil198)
            {
                // Clears the field before destroying the bubble and hides it at once, because
                // Destroy is deferred to the end of the frame.
                var doomed = battleLesson198;
                battleLesson198 = null;
                doomed.gameObject.SetActive(false);
                Destroy(doomed.gameObject);
            }
            if (!game.UsesGroundLoot || LegacyOpeningProbe191
                || currentScreen != "combat" || overlay != null || !game.State.inCombat || battleLesson198 != null)
                return;
            PortBiomeProfile biome = game.ActiveBiome;
            // The jungle never gets a biome lesson. Every other biome id is shown only the first
            // time it is met.
            if (biome.id != "jungle" && seenBattleLessons198.Add(biome.id))
            {
                ShowBattleLesson198(biome.name, biome.description);
                return;
            }
            // Fires while the boss has not spawned and its timer is at or below 8, meaning shortly
            // before the guardian appears.
            if (game.FirstGuardianPursues194 && !game.State.bossSpawned
                && game.State.bossSpawnTimer <= 8f && seenBattleLessons198.Add("firstGuardian199"))
            {
                ShowBattleLesson198(PortCatalog.BossNames[0],
                    "Watch the warning line. Click to move sideways before the rush.");
                return;
            }
            // Only an enemy in behaviour phase 1 that is neither charmed nor frozen triggers the
            // warning lesson.
            PortEnemy dangerous = game.State.enemies.FirstOrDefault(e => e.behaviorPhase == 1 && !e.isCharmed && e.freezeTimer <= 0f);
            if (dangerous != null && seenBattleLessons198.Add("warning"))
            {
                ShowBattleLesson198(PortBiomes.VariantName(dangerous.variant),
                    "Watch the warning line. Click to move sideways before the rush.");
                return;
            }
            if (ReferenceEquals(allyLessonOwner198, game.State) && allyLessonId198 != null && seenBattleLessons198.Add("ally"))
            {
                PortDef def = PortCatalog.Find(allyLessonId198);
                ShowBattleLesson198(DisplayName(def),
                    "Your companion just attacked. Recruited companions fight alongside you.");
            }
        }

        private void ShowBattleLesson198(string title, string lesson)
        {
            // The width is capped at 510, or at the combat view width minus 44 when that is
            // narrower.
            float width = Mathf.Min(510f, CombatViewWidth - 44f);
            var bubble = PortWidgets.Shape(screenRoot, "Brisato live hunt lesson198",
                22, Height - 103f, width, 85,
                new Color(0.060f, 0.105f, 0.090f, 0.96f), PortWidgets.PanelBottom, 12,
                PortWidgets.AmberDark, 1);
            // Selects the top-left cell of a sheet split into four columns and three rows, because
            // uvRect y runs upward from the bottom.
            PortWidgets.Picture(bubble.transform, "Brisato battle portrait",
                Resources.Load<Texture2D>("Redesign/brisato-sheet-final"), 4, 5, 71, 71)
                .uvRect = new Rect(0f, 2f / 3f, 0.25f, 1f / 3f);
            PortWidgets.Text(bubble.transform, "Brisato live title",
                "BRISATO   ·   " + PortLocalization142.Translate(title), 83, 7, width - 96, 22, 15,
                PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            // The lesson text wraps within a fixed height and is cut off rather than overflowing
            // the bubble.
            PortWidgets.Text(bubble.transform, "Brisato live guidance",
                lesson, 83, 32, width - 99, 45, 15, Color.white, TextAnchor.UpperLeft)
                .verticalOverflow = VerticalWrapMode.Truncate;
            // Storing the bubble blocks further lessons, and TickBattleLesson198 removes it after
            // six seconds of real time.
            battleLesson198 = ((Graphic)bubble).rectTransform;
            battleLessonUntil198 = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Skips features that have no biome and any position with less than 260 units to the
        /// right. The image keeps a 16:9 ratio: at Width 1600 and x 1200 the card is 376 wide with
        /// a 211.5-unit image area, plus 39 units for the title.
        /// </summary>
        private void BuildDiscoveryPreview198(Transform parent, CampDiscovery194 item, float x, float y)
        {
            string key = CampDiscovery194.Biome(item.Feature);
            if (key == null || Width - x < 260) return;
            PortBiomeProfile biome = PortBiomes.Get(key);
            float width = Mathf.Min(510f, Width - x - 24f), height = width * 9f / 16f;
            var card = PortWidgets.Shape(parent, "Next biome scene198", x, y, width, height + 39, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12, PortWidgets.AmberDark);
            PortWidgets.Picture(card.transform, "Native arena preview198", Resources.Load<Texture2D>(biome.backgroundResource), 9, 9, width - 18, height - 10);
            PortWidgets.Text(card.transform, "Next biome scene title198", biome.name, 16, height, width - 32,
                34, 18, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        }

        private void ShowDiscoveredLessons198()
        {
            // Lists only the discoveries whose access is currently available.
            var available = BrisatoDiscoveries191.Select(game.Access).Where(access => access.Available).ToArray();
            var panel = Modal("NYRAS WEGWEISER", "journeyLessons198", 850, 640, true);
            float width = panel.rect.width;
            // Gives each row 51 units, with 128 as the minimum content height, so an empty list
            // still has room for the hint.
            var guide = PortWidgets.ScrollVisible(panel, "Discovered lessons198",
                26, 82, width - 52, panel.rect.height - 160,
                Mathf.Max(128, available.Length * 51));
            if (available.Length == 0)
                PortWidgets.Text(guide, "First hunt hint198", "Besiege dein erstes Wesen.",
                    15, 17, width - 95, 37, 18, PortWidgets.Muted, TextAnchor.MiddleCenter);
            for (int index = 0; index < available.Length; index++)
            {
                // Declared inside the loop, so each button's callback captures its own item.
                var item = new CampDiscovery194(available[index].Title, null, available[index].Feature);
                PortWidgets.Button(guide, "Replay lesson " + available[index].Feature, item.Title,
                    6, index * 51, width - 82, 43, () =>
                    {
                        // Rechecks availability on click, because game state can change while the
                        // modal is open.
                        if (!CampDiscoveryAvailable195(item)) return;
                        CloseModal();
                        var lesson = new CampLesson195(item, null, false);
                        ShowBrisatoCamp191(new[] { lesson.Hint }, lesson, false);
                    }, PortWidgets.Teal, PortWidgets.TealDark, 16);
            }
        }

        /// <summary>
        /// Under -portSmoke the next argument must name a directory, and a missing one throws
        /// instead of falling back. A smoke run therefore reads and writes language settings only
        /// inside that directory, for example &lt;dir&gt;/desktop-language142.json.
        /// </summary>
        private void InitializeLanguage142()
        {
            var arguments = Environment.GetCommandLineArgs();
            int sandbox = Array.IndexOf(arguments, "-portSmoke");
            string settingsPath;
            if (sandbox >= 0)
            {
                if (sandbox + 1 >= arguments.Length || string.IsNullOrWhiteSpace(arguments[sandbox + 1]))
                    throw new ArgumentException("Isolated language directory missing; no normal settings fallback.");
                settingsPath = Path.Combine(Path.GetFullPath(arguments[sandbox + 1]),
                    "desktop-language142.json");
            }
            else settingsPath = Path.Combine(Application.persistentDataPath, "desktop-language142.json");
            languageStore142 = new PortLanguageStore142(settingsPath);
            languageStore142.Load();
            PortLocalization142.Select(languageStore142.Language);
        }

        /// <summary>
        /// True only while the display menu is allowed and not busy, and the game, State, profile
        /// path, Journey flag and screen still match the snapshot from ShowLanguage142, with the
        /// language modal open. Callbacks use it to ignore clicks that arrive after the context has
        /// changed.
        /// </summary>
        private bool LanguageContext142 => DisplayStartAllowed119 && !DisplayBusy119
            && ReferenceEquals(game, languageOwner142) && ReferenceEquals(game.State, languageState142)
            && game.ProfileSavePath == languageProfile142 && game.IsJourney == languageJourney142
            && currentScreen == languageScreen142 && modalId == "language142";

        private void ShowLanguage142()
        {
            // Records the context that LanguageContext142 later compares against. The draft starts
            // at the active language, so nothing changes until it is applied.
            if (!DisplayStartAllowed119 || DisplayBusy119) return;
            languageOwner142 = game;
            languageState142 = game.State;
            languageProfile142 = game.ProfileSavePath;
            languageJourney142 = game.IsJourney;
            languageScreen142 = currentScreen;
            languageDraft142 = PortLocalization142.Language;
            BuildLanguageMenu142();
        }

        private void BuildLanguageMenu142()
        {
            var panel = Modal("Sprache wählen", "language142", 880, 650, false);
            float w = panel.rect.width;
            PortWidgets.Text(panel, "Language explanation142",
                "Die Sprache wird erst nach dem Speichern gewechselt.",
                28, 78, w - 56, 48, 18, PortWidgets.TealLight);
            // Lays the options out in three columns with a 12-unit gap and a 69-unit row pitch.
            // With a width of 880, each card is about 270.7 wide, and option 4 lands in column 1,
            // row 1, at x ≈ 304.7, y 219.
            float card = (w - 68) / 3f;
            for (int i = 0; i < PortLocalization142.Supported.Length; i++)
            {
                string code = PortLocalization142.Supported[i];
                int index = i;
                var button = PortWidgets.Button(panel, "Language option142 " + code,
                    PortLocalization142.NativeNames[i],
                    22 + (i % 3) * (card + 12), 150 + (i / 3) * 69, card, 54,
                    () =>
                    {
                        if (!LanguageContext142) return;
                        ClearLanguageNotice147();
                        // Changes only the draft. The language itself switches later, in
                        // ApplyLanguage142.
                        languageDraft142 = code;
                        RefreshLanguageMenu142();
                    }, PortWidgets.Teal, PortWidgets.TealDark, 20);
                var label = button.GetComponentInChildren<PortLocalizedText142>();
                // Marks the label as literal and shows the native name, using a per-language font
                // with a FontFor fallback so each name renders in its own script.
                label.Literal142 = true;
                label.text = PortLocalization142.NativeNames[index];
                label.font = Resources.Load<Font>("Fonts142/" + code)
                    ?? PortLocalization142.FontFor(PortLocalization142.NativeNames[index], true);
            }
            languageStatus142 = PortWidgets.Text(panel, "Language status142", "",
                28, 446, w - 56, 78, 17, PortWidgets.Muted);
            languageApply142 = PortWidgets.Button(panel, "Language apply142", "Übernehmen",
                w / 2f - 240, 545, 224, 48, ApplyLanguage142,
                PortWidgets.AmberDark, PortWidgets.Rust, 18);
            PortWidgets.Button(panel, "Language cancel142", "Abbrechen",
                w / 2f + 16, 545, 224, 48, () => { if (LanguageContext142) BuildDisplayMenu119(); },
                PortWidgets.Teal, PortWidgets.TealDark, 18);
            // Runs last, after the status text and apply button exist.
            RefreshLanguageMenu142();
        }
    }
}
