// The stepping half of the onboarding 81 iterator Onboarding81Routine (PortApp.NativeTextRender161.cs): its creator
// RunOnboarding81Probe, the host snapshot, MoveNext (which steps the run on a stack, restores
// through RestoreOnboarding and checks the destroyed probe objects one frame later) and the run.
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
        /// <summary>
        /// The routine starts in state 0, so its first MoveNext takes the snapshot before any step
        /// runs.
        /// </summary>
        private IEnumerator RunOnboarding81Probe(string directory)
        {
            Onboarding81Routine run = new Onboarding81Routine(0);
            run.app = this;
            run.directory = directory;
            return run;
        }

        private sealed partial class Onboarding81Routine
        {
            /// <summary>
            /// Every feature here must report unavailable on a fresh Journey; the fresh step checks
            /// them all at once.
            /// </summary>
            static readonly PortJourneyFeature[] LockedOnFresh = { PortJourneyFeature.Bestiary, PortJourneyFeature.Allies, PortJourneyFeature.AmberSavanna, PortJourneyFeature.HuntStyles, PortJourneyFeature.Excavation, PortJourneyFeature.EncounterEvents, PortJourneyFeature.FrostHollows, PortJourneyFeature.AutoHunt, PortJourneyFeature.FossilCavern, PortJourneyFeature.EmberCoast, PortJourneyFeature.StarMarsh };
            private Stack<IEnumerator> steps;

            /// <summary>
            /// State 0 snapshots the host and pushes the run; state 1 resumes it. Nested
            /// IEnumerators are pushed and stepped in place, and any other yielded value goes out
            /// to Unity. After the run ends, the host is restored and one null frame is yielded as
            /// state 38 before the final check.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        Snapshot();
                        steps = new Stack<IEnumerator>();
                        steps.Push(Onboarding());
                        break;
                    case 1:
                        state = -1;
                        break;
                    case 38:
                        state = -1;
                        // Destroy took effect at the end of the restoring frame.
                        scope.p.objectsDestroyed = probeRoot == null && probeOverlay == null;
                        // The proof is written before the final requirement, so a failed run still
                        // leaves its record on disk.
                        File.WriteAllText(proofPath, JsonUtility.ToJson(scope.p, true));
                        Onboarding81Require(scope.p.completed && scope.p.restored && scope.p.sourceUnchanged && scope.p.objectsDestroyed, "full source/state/service/input/object restoration");
                        return false;
                    default:
                        return false;
                }
                // An exception from any step restores the host first and is then rethrown
                // unchanged.
                try
                {
                    while (steps.Count > 0)
                    {
                        IEnumerator top = steps.Peek();
                        if (!top.MoveNext()) { (steps.Pop() as IDisposable)?.Dispose(); continue; }
                        if (top.Current is IEnumerator nested) { steps.Push(nested); continue; }
                        current = top.Current;
                        state = 1;
                        return true;
                    }
                }
                catch (Exception)
                {
                    RestoreOnboarding();
                    throw;
                }
                RestoreOnboarding();
                current = null;
                // Yielding one more frame lets the objects destroyed during the restore compare
                // equal to null when state 38 checks them.
                state = 38;
                return true;
            }

            private void Snapshot()
            {
                // Captures the output location and every host value this run changes, before any
                // step touches them.
                outputDirectory = Path.GetFullPath(directory);
                Directory.CreateDirectory(outputDirectory);
                proofPath = Path.Combine(outputDirectory, "onboarding81-proof.json");
                // The proof records the screen size at the start, which the layout check later
                // compares with the allowed reference sizes.
                scope = new Onboarding81Scope { p = new Onboarding81Proof { width = Screen.width, height = Screen.height } };
                originalGame = app.game; originalState = originalGame.State; originalScreen = app.currentScreen; originalSavePath = originalGame.SavePathOverride;
                originalLegacyJourney = app.legacyJourney; originalFieldJournal = app.fieldJournal; originalExcavation = app.excavation; originalFieldTrail = app.fieldTrail;
                gameEnabled = originalGame.enabled; appEnabled = app.enabled; policyInputIsolated = app.isolatedPolicyInput;
                desktopInputEnabled = app.desktopInput != null && app.desktopInput.enabled;
                eventSystem = EventSystem.current;
                inputModule = eventSystem != null ? eventSystem.GetComponent<StandaloneInputModule>() : null;
                raycaster = app.canvas.GetComponent<GraphicRaycaster>();
                eventSystemEnabled = eventSystem != null && eventSystem.enabled; inputModuleEnabled = inputModule != null && inputModule.enabled;
                raycasterEnabled = raycaster != null && raycaster.enabled; sendNavigationEvents = eventSystem != null && eventSystem.sendNavigationEvents;
                selectedObject = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
                onboardingSource = app.onboardingSource81; onboardingState = app.onboardingState81; onboardingArrival = app.onboardingArrival81;
                onboardingSessionDismissed = app.onboardingSessionDismissed81; onboardingCoaching = app.onboardingCoaching81; onboardingSkipFailed = app.onboardingSkipFailed81;
                onboardingRetryPractice = app.onboardingRetryPractice81; onboardingConsumedFrame = app.onboardingConsumedFrame81; onboardingGoal = app.onboardingGoal81;
                onboardingPage = app.onboardingPage81; onboardingNextRefresh = app.onboardingNextRefresh81;
                onboardingHunted = app.onboardingHunted81; onboardingMoved = app.onboardingMoved81; onboardingFired = app.onboardingFired81; onboardingKilled = app.onboardingKilled81;
                onboardingBossSeen = app.onboardingBossSeen81; onboardingWon = app.onboardingWon81; onboardingReturned = app.onboardingReturned81;
                onboardingCombatOrigin = app.onboardingCombatOrigin81; onboardingStartMoves = app.onboardingStartMoves81;
                accessProfile = app.accessProfile81; nextAccessRefresh = app.nextAccessRefresh81;
                // A new dictionary, so later changes to app.previousAccess81 do not alter the copy
                // kept here.
                previousAccess = new Dictionary<PortJourneyFeature, bool>(app.previousAccess81);
                // Only save failures count; the final gate needs none.
                noticeHandler = m => { if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) scope.p.saveFailures++; };
            }

            private void Step(string name)
            {
                // stepStarted is the clock that the fresh walk's five-second budget is measured
                // against.
                stepName = scope.p.phase = name;
                stepStarted = Time.realtimeSinceStartup;
            }

            /// <summary>
            /// Waits until the app reports ready, clicks the named button, then yields one frame so
            /// the click's effects can be read.
            /// </summary>
            private IEnumerator Press(string name)
            {
                yield return app.Onboarding81Ready();
                Click(app.Onboarding81Button(name), name);
                yield return null;
            }

            /// <summary>
            /// Back on Welcome, the profile path changes in the same frame as the Start Journey
            /// click, so no Core autosave can write the old state under the new path.
            /// </summary>
            private IEnumerator Relaunch(string profile)
            {
                app.ShowScreen("welcome");
                yield return app.Onboarding81Ready();
                // probeGame.SavePathOverride is set in the same frame as the click below.
                probeGame.SavePathOverride = profile;
                Click(app.Onboarding81Button("Start Journey"), "Start Journey");
                yield return null;
            }

            private void Click(Button button, string label)
            {
                // Each click advances the step counter and stamps its label, frame and time before
                // the click is sent.
                stepIndex++; stepLabel = label; stepFrame = Time.frameCount; stepTime = Time.realtimeSinceStartup;
                app.Onboarding81Click(button, eventSystem, raycaster, scope.p);
            }

            private IEnumerator Capture(string file)
            {
                return app.Onboarding81Capture(outputDirectory, file, scope.p, captures);
            }

            /// <summary>
            /// Uses unscaled time, so a changed timeScale does not stretch the limit. A timeout is
            /// not an error here; each caller checks the condition itself afterwards.
            /// </summary>
            private IEnumerator Wait(float seconds, Func<bool> done)
            {
                waiting = true; deadline = Time.unscaledTime + seconds;
                while (!done() && Time.unscaledTime < deadline) yield return null;
                waiting = false;
            }

            private Text OverlayText(string name)
            {
                return app.overlay == null ? null : app.overlay.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.name == name);
            }

            private PortState Disk()
            {
                // Reads the profile file itself, so checks that use it prove a value was saved,
                // not only held in memory.
                return JsonUtility.FromJson<PortState>(File.ReadAllText(probeGame.ProfileSavePath));
            }

            private bool GuidePage(int page)
            {
                Text category = OverlayText("Brisato page category");
                // Page numbers are zero-based while the label counts from one, so page 2 must show
                // a category ending in "3 / 6".
                return app.modalId == GuideModal81 && app.onboardingPage81 == page && category != null && category.text.EndsWith((page + 1) + " / 6", StringComparison.Ordinal);
            }

            private IEnumerator Onboarding()
            {
                Onboarding81Proof p = scope.p;
                Step("baseline");
                // The run only starts from Welcome with no overlay, no selection, no lease and
                // normal time scale.
                Onboarding81Require(originalScreen == "welcome" && app.overlay == null && selectedObject == null && eventSystem != null && raycaster != null && app.onboardingLease81 == null && Mathf.Approximately(Time.timeScale, 1f), "clean Welcome/input baseline");
                // Core keeps its own Update with the rendered-frame dt; App updates and every
                // physical input path are parked, so only the synthetic raycasts below act.
                originalGame.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                if (inputModule != null) inputModule.enabled = false;
                eventSystem.enabled = true;
                // The EventSystem stays on while the input module and the canvas raycaster are
                // off.
                raycaster.enabled = false;
                p.inputIsolated = !originalGame.enabled && !app.enabled && app.isolatedPolicyInput && eventSystem.enabled && !raycaster.enabled && (inputModule == null || !inputModule.enabled) && (app.desktopInput == null || !app.desktopInput.enabled);
                Onboarding81Require(p.inputIsolated, "App/Core/physical input isolation");
                yield return null;
                Canvas.ForceUpdateCanvases();
                // The app canvas must be 1600 by 900 within one unit, and the screen recorded at
                // the start must be exactly 1600x900 or 1280x720.
                p.referenceLayoutReady = Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f && ((p.width == 1600 && p.height == 900) || (p.width == 1280 && p.height == 720));
                Onboarding81Require(p.referenceLayoutReady, "native 900p/720p reference canvas");

                Step("earned-source");
                string[] args = Environment.GetCommandLineArgs();
                // The source directory is the argument that follows "-portProgressionSource"; a
                // missing flag or a flag in last position fails the requirement.
                int sourceArg = Array.IndexOf(args, "-portProgressionSource");
                Onboarding81Require(sourceArg >= 0 && sourceArg + 1 < args.Length, "earned74 source argument");
                p.sourceDirectory = Path.GetFullPath(args[sourceArg + 1]);
                p.copiedProfile = Path.Combine(outputDirectory, "onboarding81-earned.profile.json");
                // Trailing separators are trimmed and case is ignored, so "Out/" and "out" count
                // as the same directory and are refused.
                Onboarding81Require(!string.Equals(outputDirectory.TrimEnd('\\', '/'), p.sourceDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase), "source/output differ");
                for (int i = 0; i < Apex74Names.Length; i++)
                {
                    string source = Path.Combine(p.sourceDirectory, Apex74Names[i]);
                    // Each pinned source file must exist with its exact pinned hash; the receipts
                    // kept here let the scope check the sources again later.
                    Onboarding81Require(File.Exists(source) && ProgressionSha256(source) == Apex74Hashes[i], "earned74 source SHA " + Apex74Names[i]);
                    p.sources.Add(new ApexSourceReceipt { name = Apex74Names[i], sha256 = Apex74Hashes[i] });
                }
                // The first two pinned files are read as the journey report and the host proof
                // whose flags are checked below.
                PortProgressionJourneyProbe.Report sourceReport = JsonUtility.FromJson<PortProgressionJourneyProbe.Report>(File.ReadAllText(Path.Combine(p.sourceDirectory, Apex74Names[0])));
                ProgressionJourneyHostProof hostSource = JsonUtility.FromJson<ProgressionJourneyHostProof>(File.ReadAllText(Path.Combine(p.sourceDirectory, Apex74Names[1])));
                // The report must also carry exactly the final stage mask shown here.
                Onboarding81Require(sourceReport.completed && sourceReport.reloadMatched && sourceReport.chronicleReloadMatched && sourceReport.journalReloadMatched && sourceReport.excavationReloadMatched && sourceReport.fieldTrailReloadMatched && sourceReport.finalStageMask == 33554431 && hostSource.completed && hostSource.restored && hostSource.sourceUnchanged && hostSource.copyMatched && hostSource.earnedBaselineMatched, "earned74 five-service evidence");
                for (int i = 2; i < Apex74Names.Length; i++)
                {
                    // Each family file from the third name on is copied to copiedProfile plus the
                    // part of its name that follows the third name, so the copies form one family
                    // under the new base path.
                    string copy = p.copiedProfile + Apex74Names[i].Substring(Apex74Names[2].Length);
                    // Overwrite is false, so a file already at a copy path throws instead of being
                    // replaced.
                    File.Copy(Path.Combine(p.sourceDirectory, Apex74Names[i]), copy, false);
                    Onboarding81Require(ProgressionSha256(copy) == Apex74Hashes[i], "copied earned family SHA");
                }
                p.copyMatched = true;

                Step("fresh");
                // A new GUID in the name means the fresh profile starts with no file on disk.
                p.freshProfile = Path.Combine(outputDirectory, "onboarding81-" + Guid.NewGuid().ToString("N") + ".profile.json");
                probeRoot = new GameObject("Isolated onboarding81 QA");
                probeGame = probeRoot.AddComponent<PortGame>();
                // The probe game stays disabled while its path, notice handler and bindings are
                // set, and is enabled only after binding.
                probeGame.enabled = false;
                probeGame.SavePathOverride = p.freshProfile;
                probeGame.Notice += noticeHandler;
                app.DisposeOnboarding81();
                app.Onboarding81Bind(probeGame, out probeLegacyJourney, out probeFieldJournal, out probeFieldTrail);
                probeGame.enabled = true;
                // The capture queue is built for twelve images, the count the final gate demands.
                captures = new PortQaFrameCapture(outputDirectory, 12, 30f);
                // Capture only ever clears these two; every frame must keep them.
                p.layoutsInside = p.navNoOverlap = true;
                app.ShowScreen("welcome");
                yield return Press("Start Journey");
                PortState fresh = probeGame.State;
                // Fresh means a pending-intro Journey at level 1 with zero coins, sword at level
                // 1, no upgrades or completed stages, on the skill tree, with the onboarding state
                // pointing at this exact state object.
                p.freshNative = probeGame.IsJourney && probeGame.JourneyIntroPending && fresh.playerLevel == 1 && fresh.coins == 0 && probeGame.Level("sword") == 1 && fresh.achievementStats.upgradesPurchased == 0 && probeLegacyJourney.CompletedStages == 0 && app.currentScreen == "skillTree" && ReferenceEquals(app.onboardingState81, fresh);
                Onboarding81Require(p.freshNative, "actual first-hit native fresh Level1/zero-coin Journey");
                p.freshGates = LockedOnFresh.All(f => !probeGame.Access(f).Available);
                Onboarding81Require(p.freshGates, "fresh Journey keeps every later feature locked");

                Step("fresh-walk");
                yield return Press("Brisato guide navigation 81");
                PortBrisatoGuideView view = app.onboardingBrisato81;
                Onboarding81Require(view != null && GuidePage(0), "guide page 1 with authored Brisato");
                // Runs until the guide figure arrives, the view disappears or five seconds pass
                // since the step began. Each new walk-row column is recorded when it differs from
                // the previous entry, and the first walk-row frame is captured once.
                for (frameCount = 0; view != null && !view.Arrived && Time.realtimeSinceStartup < stepStarted + 5f; frameCount++)
                {
                    if (view.PoseRow == 1 && (p.walkPoseColumns.Count == 0 || p.walkPoseColumns[p.walkPoseColumns.Count - 1] != view.PoseColumn)) p.walkPoseColumns.Add(view.PoseColumn);
                    if (p.captures.Count == 0 && view.PoseRow == 1) yield return Capture("onboarding81-01-fresh-walk.png");
                    else yield return null;
                }
                // Gives the figure up to one second to return to the idle row; the capture checks
                // below fail if it never does.
                yield return Wait(1f, () => view != null && view.PoseRow == 0);
                Step("fresh-idle");
                yield return Capture("onboarding81-02-fresh-idle.png");
                // The walk must show exactly four distinct columns across all recorded frames.
                p.walkColumns = p.walkPoseColumns.Distinct().Count() == 4;
                // Exactly two captures so far, the first in the walk row and the second in the
                // idle row; a walk frame that was never captured fails this.
                p.walkThenIdle = p.captures.Count == 2 && p.captures[0].poseRow == 1 && p.captures[1].poseRow == 0;
                Onboarding81Require(p.walkColumns && p.walkThenIdle, "actual authored walk columns, then idle");
                p.leaseEventSystemCurrent = EventSystem.current == eventSystem;
                p.leaseEventSystemEnabled = eventSystem.enabled;
                p.leaseNavigationSuppressed = !eventSystem.sendNavigationEvents;
                p.leaseGuideVisible = app.modalId == GuideModal81 && app.overlay != null && app.overlay.gameObject.activeInHierarchy;
                p.leaseViewPresent = view != null && view.gameObject.activeInHierarchy;
                p.leaseConsumesInput = app.OnboardingConsumesEscape81;
                // The lease holds only when the app owns a lease and every listed condition holds
                // at once.
                p.modalInputLease = app.onboardingLease81 != null && p.leaseEventSystemCurrent && p.leaseEventSystemEnabled && p.leaseNavigationSuppressed && p.leaseGuideVisible && p.leaseViewPresent && p.leaseConsumesInput;
                Onboarding81Require(p.modalInputLease, "guide modal input lease");
                // Kept so the final check can confirm the guide overlay object was destroyed.
                probeOverlay = app.overlay.gameObject;

                Step("fresh-skip");
                yield return Press("Brisato skip");
                // Skipping must clear the pending flag, set intro version 2 both in memory and in
                // the saved file, close the overlay and not start coaching.
                p.skipCommitted = !probeGame.JourneyIntroPending && probeGame.State.journeyIntroVersion == 2 && Disk().journeyIntroVersion == 2 && app.overlay == null && !app.onboardingCoaching81;
                Onboarding81Require(p.skipCommitted, "skip committed to the fresh profile");
                // The acknowledgement belongs to one profile: a second new profile still starts
                // pending, and the skipped one reloads acknowledged.
                Step("other-profile");
                yield return Relaunch(Path.Combine(outputDirectory, "onboarding81-other-" + Guid.NewGuid().ToString("N") + ".profile.json"));
                // A second new profile must still be at version 1 with its intro pending.
                p.otherProfilePending = probeGame.JourneyIntroPending && probeGame.State.journeyIntroVersion == 1 && app.currentScreen == "skillTree";
                Onboarding81Require(p.otherProfilePending, "another new profile keeps its intro pending");
                Step("fresh-reload");
                yield return Relaunch(p.freshProfile);
                // Reloading the skipped profile by its path must bring back version 2 with no
                // pending intro at level 1.
                p.ackReloaded = probeGame.ProfileSavePath == p.freshProfile && !probeGame.JourneyIntroPending && probeGame.State.journeyIntroVersion == 2 && probeGame.State.playerLevel == 1 && app.currentScreen == "skillTree";
                Onboarding81Require(p.ackReloaded, "skip reloads acknowledged");

                Step("fresh-gates");
                // Three refresh-and-frame rounds before the visual gates are checked.
                for (retryCount = 0; retryCount < 3; retryCount++) { app.Refresh(); yield return null; }
                app.Onboarding81CheckFreshVisualGates(p);
                yield return Capture("onboarding81-03-fresh-gates.png");

                Step("guide-pages");
                // Page 0 is reached by pointer, page 1 by one keyboard-style submit and pages 2 to
                // 5 by pointer presses; all six must be seen.
                bool[] pages = new bool[6];
                yield return Press("Brisato guide navigation 81");
                pages[0] = GuidePage(0);
                // Enter on the preselected primary is a native submit on the shared button.
                yield return app.Onboarding81Ready();
                Button primary = app.Onboarding81Button("Brisato next");
                Onboarding81Require(eventSystem.currentSelectedGameObject == primary.gameObject, "guide primary preselected");
                // The submit is sent straight to the preselected button; the final gate needs
                // exactly one such submit in the whole run.
                ExecuteEvents.Execute(primary.gameObject, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
                p.syntheticSubmits++;
                yield return null;
                p.replaySharedSubmit = GuidePage(1);
                pages[1] = p.replaySharedSubmit;
                Text voice = OverlayText("Brisato voice");
                p.firstWeaponName = app.FirstWeaponName81;
                // The guide's voice line must contain the first weapon's name, and the sword must
                // be owned.
                p.firstWeaponNamedCorrectly = voice != null && voice.text.Contains(p.firstWeaponName) && probeGame.Level("sword") >= 1;
                for (int page = 2; page < 6; page++)
                {
                    yield return Press("Brisato next");
                    pages[page] = GuidePage(page);
                }
                p.guidePages = pages.All(seen => seen);
                Onboarding81Require(p.replaySharedSubmit && p.firstWeaponNamedCorrectly && p.guidePages, "six guide pages by submit and pointer, first weapon named");
                yield return Capture("onboarding81-04-guide-final.png");
                // Pressing next on the last page must close the guide and start practice coaching.
                yield return Press("Brisato next");
                Onboarding81Require(app.overlay == null && app.onboardingCoaching81, "guide finished into practice");

                Step("purchase");
                yield return app.Onboarding81Ready();
                Button node;
                app.nodeButtons.TryGetValue("sword", out node);
                PortState s = probeGame.State;
                double coins = s.coins, cost = probeGame.Cost("sword");
                int level = probeGame.Level("sword"), bought = s.achievementStats.upgradesPurchased;
                Click(node, "sword");
                yield return null;
                // The first weapon must cost zero, gain one level, leave coins unchanged and add
                // exactly one purchase to the stats.
                p.purchaseAccepted = cost == 0 && probeGame.Level("sword") == level + 1 && s.coins == coins && s.achievementStats.upgradesPurchased == bought + 1;
                Onboarding81Require(p.purchaseAccepted, "native free first-weapon purchase");
                app.Refresh();
                app.RefreshOnboardingCoach81();
                yield return null;
                // The coach must have moved to goal one or later, with a heading that no longer
                // starts with "01".
                p.coachObservedPurchase = app.onboardingCoach81 != null && app.onboardingGoal81 >= 1 && app.onboardingCoachHeading81 != null && !app.onboardingCoachHeading81.text.StartsWith("01", StringComparison.Ordinal);
                Onboarding81Require(p.coachObservedPurchase, "coach observed the purchase");
                yield return Capture("onboarding81-05-first-purchase.png");

                Step("combat");
                yield return Press("Start Combat");
                p.noCombatModal = s.inCombat && !s.pendingCombatChoice && app.overlay == null;
                Onboarding81Require(p.noCombatModal, "native combat start without a modal");
                app.ShowScreen("combat");
                yield return app.Onboarding81Ready();
                float w = probeGame.OriginalCanvasWidth, h = probeGame.OriginalCanvasHeight;
                // The target is placed on the half of the arena away from the hero, at mid height;
                // with width 1600 and the hero at x 400, the target is 1120.
                Vector2 target = new Vector2(s.player.x < w * .5f ? w * .7f : w * .3f, h * .5f);
                Vector2 before = new Vector2(s.player.targetX, s.player.targetY);
                int clicks = s.movementClicks;
                RectTransform field = (RectTransform)app.combatView.transform;
                // Arena y grows downward while the view's local y grows upward, hence the minus
                // sign.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, field.TransformPoint(new Vector3(target.x / w * field.rect.width, -target.y / h * field.rect.height)));
                stepIndex++; stepLabel = "move"; stepFrame = Time.frameCount; stepTime = Time.realtimeSinceStartup;
                Onboarding81Pointer(eventSystem, raycaster, point, app.combatView.gameObject, p);
                // Accepted means exactly one click spent and a stored destination different from
                // the one before the click.
                p.acceptedMovement = s.movementClicks == clicks - 1 && new Vector2(s.player.targetX, s.player.targetY) != before;
                Onboarding81Require(p.acceptedMovement, "accepted pointer movement");
                // Waits up to one second or until combat ends; combat must still be running
                // afterwards for the check below to pass.
                yield return Wait(1f, () => !s.inCombat);
                p.noCombatModal &= s.inCombat && app.overlay == null;
                Onboarding81Require(p.noCombatModal, "unobstructed combat");
                yield return Capture("onboarding81-06-combat.png");
                yield return Press("Exit Combat");
                Onboarding81Require(!s.inCombat, "native combat exit");
                app.ShowScreen("skillTree");

                Step("earned");
                probeGame.SavePathOverride = p.copiedProfile;
                // The probe game now points at the copied earned profile, and the load must report
                // success.
                Onboarding81Require(probeGame.StartJourney(), "native earned Journey load");
                probeLegacyJourney.Load(); probeFieldJournal.Load(); app.excavation.Load(); probeFieldTrail.Load();
                // The loaded state must match the source report's final state, with 25 completed
                // stages in the chronicle.
                p.earnedBaselineMatched = ProgressionSourceMatches(probeGame.State, sourceReport.final) && probeLegacyJourney.CompletedStages == 25;
                Onboarding81Require(p.earnedBaselineMatched, "earned74 baseline");
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);

                Step("earned-classes");
                string chosen = probeGame.State.currentClass;
                yield return Press("Class Skills");
                // Only active buttons named "Choose ..." in the overlay are taken; there must be
                // three, all interactable, and opening the dialog must not change the current
                // class.
                Button[] choices = app.overlay == null ? new Button[0] : app.overlay.GetComponentsInChildren<Button>(false).Where(b => b.name.StartsWith("Choose ", StringComparison.Ordinal)).ToArray();
                p.classRevealUsable = app.modalId == "classes" && choices.Length == 3 && choices.All(b => b.interactable) && probeGame.State.currentClass == chosen;
                Onboarding81Require(p.classRevealUsable, "usable three-choice class selection");
                yield return Capture("onboarding81-07-class-selection.png");
                app.CloseModal();

                Step("earned-prestige");
                int playerLevel = probeGame.State.playerLevel;
                var prestigePoints = probeGame.State.prestigePoints;
                yield return Press("Prestige");
                Text copyText = OverlayText("Prestige information");
                p.prestigeCopy = copyText != null ? copyText.text : null;
                // The copy must state the exact prestige gain and the reset and retention lines,
                // while level and prestige points stay unchanged because nothing is confirmed.
                p.prestigeCopyAccurate = app.modalId == "prestige" && p.prestigeCopy != null && p.prestigeCopy.Contains("Du erhältst " + probeGame.GetPrestigeGain() + " Prestige-Punkte") && p.prestigeCopy.Contains("Neu: Level1, Etappe1, Coins") && p.prestigeCopy.Contains("Erhalten: Chronik-Entdeckungen, Verbündete, Materialien und Prestige-Upgrades") && probeGame.State.playerLevel == playerLevel && probeGame.State.prestigePoints == prestigePoints;
                Onboarding81Require(p.prestigeCopyAccurate, "Prestige reset/retention copy without confirming");
                yield return Capture("onboarding81-08-prestige-copy.png");
                app.CloseModal();

                Step("earned-maps");
                yield return Press("Biomes");
                yield return Press("Choose biome emberCoast");
                // Each biome choice must show up both in memory and in the saved profile.
                p.emberSelected = probeGame.State.selectedBiome == "emberCoast" && Disk().selectedBiome == "emberCoast";
                Onboarding81Require(p.emberSelected, "Ember Coast selected through native UI");
                yield return Capture("onboarding81-09-ember-coast.png");
                yield return Press("Choose biome starMarsh");
                p.marshSelected = probeGame.State.selectedBiome == "starMarsh" && Disk().selectedBiome == "starMarsh";
                Onboarding81Require(p.marshSelected, "Star Marsh selected through native UI");
                yield return Capture("onboarding81-10-star-marsh.png");
                app.CloseModal();

                Step("earned-event");
                yield return Press("Journey discoveries 81");
                yield return Press("Encounter events 81");
                yield return Press("Enable encounter81");
                // The event must be selected in the game and saved in the profile.
                p.eventSelected = probeGame.SelectedEncounterEventId == "trailRoute" && Disk().selectedEncounterEvent == "trailRoute";
                Onboarding81Require(p.eventSelected, "Funkenpfad selected through native UI");
                yield return Capture("onboarding81-11-funkenpfad.png");
                app.CloseModal();

                Step("earned-marker");
                yield return Press("Start Combat");
                // When combat start offers a buff first, the first offered buff is chosen and the
                // dialog closed, so combat can begin.
                if (probeGame.State.pendingCombatChoice)
                {
                    Onboarding81Require(probeGame.ChooseCombatBuff(probeGame.BuffChoiceIds[0]), "native offered buff");
                    app.CloseModal();
                }
                Onboarding81Require(probeGame.State.inCombat, "native earned combat start");
                app.ShowScreen("combat");
                // Waits up to thirty seconds for the encounter marker, stopping early if combat
                // ends; the marker must be active afterwards.
                yield return Wait(30f, () => probeGame.EncounterMarkerActive || !probeGame.State.inCombat);
                p.eventMarker = probeGame.EncounterMarkerActive;
                Onboarding81Require(p.eventMarker, "first naturally timed Funkenpfad marker");
                yield return Capture("onboarding81-12-event-marker.png");
                yield return Press("Exit Combat");
                Onboarding81Require(!probeGame.State.inCombat, "native earned combat exit");
                app.ShowScreen("skillTree");

                Step("flush");
                // Waits for the queued captures to be written before the final count is checked.
                yield return captures.Flush();
                // Completion needs twelve captures written and recorded, no save failures, exactly
                // one synthetic submit, at least one UI raycast action, and every flag set by the
                // steps above.
                p.completed = captures.Succeeded && captures.Written == 12 && p.captures.Count == 12 && p.saveFailures == 0 && p.syntheticSubmits == 1 && p.uiRaycastActions > 0
                    && p.inputIsolated && p.referenceLayoutReady && p.copyMatched && p.freshNative && p.freshGates && p.walkColumns && p.walkThenIdle && p.modalInputLease
                    && p.skipCommitted && p.otherProfilePending && p.ackReloaded && p.freshVisualGates && p.replaySharedSubmit && p.firstWeaponNamedCorrectly && p.guidePages
                    && p.purchaseAccepted && p.coachObservedPurchase && p.noCombatModal && p.acceptedMovement && p.earnedBaselineMatched && p.classRevealUsable && p.prestigeCopyAccurate
                    && p.emberSelected && p.marshSelected && p.eventSelected && p.eventMarker && p.layoutsInside && p.navNoOverlap;
                Onboarding81Require(p.completed, "twelve async captures and every onboarding check");
            }
        }
    }
}
