/*
 * Runs an isolated diagnostic of the active field-trial policy inside the live UI host. It swaps
 * the game and its journey, journal, excavation and trail services for a throwaway fixture with
 * its own save file, switches off physical input, runs the probe coroutine, and checks the JSON
 * summary the probe leaves behind. A finally block puts back every swapped reference, enabled flag
 * and screen, then writes a proof JSON recording which of those came back as they were.
 * ActivePolicyRequire turns each failed check into an exception, so a failed run still writes its
 * proof before the error surfaces. Of the many fields declared here, the run reassigns only
 * isolatedPolicyInput, game, legacyJourney, fieldJournal, excavation and fieldTrail.
 */
namespace AlbeTec {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed partial class PortApp : MonoBehaviour {
        /// <summary>
        /// Set to true only for the length of RunActivePolicySmoke and put back to its saved value
        /// in that method's finally block, so it reads true exactly while the isolated fixture is
        /// in use.
        /// </summary>
        private bool isolatedPolicyInput;
        private const string MusicKey196 = "brisato.audio.music.196";
        private const string EffectsKey196 = "brisato.audio.effects.196";
        private AudioSource music196;
        private AudioSource effects196;
        private AudioClip loot196;
        private AudioClip upgrade196;
        private AudioClip step196;
        private AudioClip spear196;
        private bool musicOn196;
        private bool effectsOn196;
        private float nextThrowSound196;
        private int lootSounds196;
        private int upgradeSounds196;
        private int movementSounds196;
        private int throwSounds196;
        private string buildOutput140;
        private string buildStartupProfile140;
        private string buildOutput160;
        private string buildStartupProfile160;
        private string campOutput194;
        private string campProfile194;
        private Text chronicleHud;
        private Button apexButton;
        private PortShape apexMeter;
        private string claimOutput162;
        private string claimStartup162;
        private string classOutput159;
        private string classStartup159;
        private PortDisplayStore119 displayStore119;
        private PortDisplayRuntime119 displayRuntime119;
        private bool displayBuilding119;
        private bool displayLaunchProtected119;
        private int displayWidth119;
        private int displayHeight119;
        private float displayCanvasWidth119;
        private float displayCanvasHeight119;
        private FullScreenMode displayMode119;
        private Text displayStatus119;
        private Text displayActual119;
        private Text displaySaved119;
        private Button displayKeep119;
        private Button displayReturn119;
        private RectTransform displayBlocker119;
        private Text displayBlockerText119;
        private PortGame displayOwner119;
        private PortState displayState119;
        private string displayPath119;
        private string displayScreen119;
        private bool displayJourney119;
        private string earlyOutput179;
        private string earlyStartup179;
        private string huntOutput164;
        private string huntStartup164;
        private string weaponOutput168;
        private string weaponStartup168;
        private Texture2D digAtlas;
        private Text digStatus;
        private Text digEnergy;
        private Text digFound;
        private Text digProbes;
        private Text digReward;
        private Text digBrush;
        private Text digHistory;
        private Text digHint;
        private Button digBegin;
        private Button digClaim;
        private Button digUpgrade;
        private Button digModeButton;
        private Button digScanButton;
        private Button digMarkButton;
        private Text digStorageMessage;
        private Button digStorageRetry;
        private bool digStorageBand;
        private int digMode;
        private Text fieldNavigationLabel;
        private Text expeditionHud;
        private string lastLockedJournalNotice100;
        private Text fieldTrailHud;
        private Button digTrailRetry105;
        private PortFieldTrail pendingNoticeTrail105;
        private bool pendingNoticeShown105;
        private Text digTrailNote;
        private Text digBoardTrailHeading;
        private Text fieldTrialHud;
        private string rewardOutput178;
        private string rewardStartup178;
        private FocusDraft112 focusDraft112;
        private Text focusHuntHud112;
        private PortFossilWorkshopView fossilWorkshopView;
        private Button fossilRotateLeft;
        private Button fossilRotateRight;
        private Button fossilReset;
        private Button fossilRetry;
        private Button fossilDisplay;
        private Button fossilTemplate;
        private Button fossilReplay;
        private Button fossilBack;
        private Button fossilClose;
        private Text fossilHeading;
        private Text fossilInstructions;
        private Text fossilProgress;
        private Text fossilStatus;
        private Text fossilDisplayStatus;
        private string fossilDisplayPending;
        private string fossilDisplayMessage;
        private UnityEngine.EventSystems.EventSystem fossilQaEventSystem;
        private Text frostStatus126;
        private bool frostPaused126;
        private string frostOutput135;
        private string frostStartupProfile135;
        private Button huntReportEntry124;
        private string journeyOutput191;
        private string journeyProfile191;
        private Text journeyStageLabel;
        private Text journeyBossLabel;
        private Text journeyProgressLabel;
        private Text journeyMovementLabel;
        private Button journeyRouteButton;
        private RectTransform battleLesson198;
        private float battleLessonUntil198;
        private PortState allyLessonOwner198;
        private string allyLessonId198;
        private PortLanguageStore142 languageStore142;
        private string languageDraft142;
        private PortGame languageOwner142;
        private PortState languageState142;
        private string languageProfile142;
        private string languageScreen142;
        private bool languageJourney142;
        private Text languageStatus142;
        private Button languageApply142;
        private string languageManualOutput150;
        private string languageManualProfile150;
        private string localizationOutput142;
        private string localizationProfile142;
        private string lootOutput192;
        private string lootProfile192;
        private string mouseOutput137;
        private string mouseStartupProfile137;
        private string textRenderOutput161;
        private string textRenderProfile161;
        private PortShape noticePanel;
        private PortState storyRun191;
        private const string GuideModal81 = "brisatoGuide81";
        private PortGame onboardingSource81;
        private PortState onboardingState81;
        private PortBrisatoGuideView onboardingBrisato81;
        private PortGuideInputLease81 onboardingLease81;
        private RectTransform onboardingCoach81;
        private Text onboardingCoachHeading81;
        private Text onboardingCoachBody81;
        private Text onboardingCoachStatus81;
        private Text onboardingSaveStatus81;
        private Button onboardingCoachAction81;
        private bool onboardingArrival81;
        private bool onboardingSessionDismissed81;
        private bool onboardingCoaching81;
        private bool onboardingSkipFailed81;
        private bool onboardingRetryPractice81;
        private bool onboardingHunted81;
        private bool onboardingMoved81;
        private bool onboardingFired81;
        private bool onboardingKilled81;
        private bool onboardingBossSeen81;
        private bool onboardingWon81;
        private bool onboardingReturned81;
        private Vector2 onboardingCombatOrigin81;
        private int onboardingStartMoves81;
        private int onboardingPage81;
        private float onboardingNextRefresh81;
        private Button pressureVentButton92;
        private Text pressureVentLabel92;
        private Text pressureVentStatus92;
        private long pressureVentHudToken92;
        private int pressureVentHudRevision92;
        private PortShape xpFill194;
        private Text lastUpgrade194;
        private PortState receiptOwner194;
        private string receiptPath194;
        private string receiptTitle194;
        private string receiptDetail194;
        private float nextAccessRefresh81;
        private PortState accessProfile81;
        private string resultOutput165;
        private string resultStartup165;
        private PortSavannaRestView savannaRestView;
        private Button savannaShelterButton;
        private Button savannaRingButton;
        private Button savannaRetryButton;
        private Button savannaCloseButton;
        private Button savannaWorkshopButton;
        private Text savannaRestStatus;
        private Text savannaShelterStatus;
        private Text savannaRingStatus;
        private bool savannaNavigationBuilt;
        private string shutdownOutput125;
        private string shutdownProfile125;
        private string startOutput170;
        private string startStartup170;
        private const string Theriz94Key = "creature-thorn-therizinosaurus";
        private InputField treeSearch;
        private RectTransform treeSearchResults;
        private RectTransform treeInspector;
        private Text inspectorName;
        private Text inspectorDescription;
        private Text inspectorStatus;
        private Text inspectorCost;
        private Text inspectorEffect;
        private Button inspectorBuy;
        private Button inspectorPin;
        private string inspectedNodeId;
        private string pinnedNodeId;
        private bool inspectedClassTree;
        private bool pinnedClassTree;
        private float nextExplorerRefresh;
        private PortTutorialPractice132 tutorialPractice132;
        private RectTransform tutorialCard132;
        private PortTutorialPhase132 tutorialCardPhase132;
        private bool tutorialDialogue132;
        private bool tutorialPendingStart132;
        private string tutorialPracticeOutput132;
        private string tutorialPracticeStartupProfile132;
        private string weaponOutput193;
        private string weaponProfile193;
        /// <summary>
        /// Points at the live game except during RunActivePolicySmoke, when it points at the
        /// fixture component; the finally block swaps it back.
        /// </summary>
        private PortGame game;
        /// <summary>
        /// This field and the two after it are replaced by fixture-bound instances during the
        /// policy run and restored afterwards, so code reading them mid-run sees the fixture's
        /// data, not the player's.
        /// </summary>
        private PortFieldJournal fieldJournal;
        private PortExcavation excavation;
        private PortFieldTrail fieldTrail;
        private PortDesktopInput desktopInput;
        private Canvas canvas;
        private RectTransform screenRoot;
        /// <summary>
        /// The policy run refuses to start unless this is null, and after restoring counts the
        /// screen as restored only if it is null again.
        /// </summary>
        private RectTransform overlay;
        private RectTransform tooltip;
        private PortTreePan treePan;
        private PortCombatView combatView;
        private Text resources;
        private Text weaponStats;
        private Text playerStats;
        private Text alliesText;
        private Text achievementsCount;
        private Text combatStats;
        private Text healthText;
        private Text autoStats;
        private Text notice;
        private Text bossTimerText;
        private PortShape healthFill;
        private PortShape bossFill;
        private Button prestigeButton;
        private Button prestigeUpgradesButton;
        private Button skillsButton;
        private Button classButton;
        private Button autoButton;
        private string resultRosterIdentity;
        private float nextRefresh;
        private float noticeExpiry;
        private bool smokeMode;
        /// <summary>
        /// Swapped for a fixture-bound journey during the policy run; the proof compares it by
        /// equality with the saved instance afterwards.
        /// </summary>
        private PortLegacyJourney legacyJourney;
        private bool alliesCollapsed;
        private bool weaponsCollapsed;
        private RectTransform combatBar;
        private RectTransform autoPanel;
        private RectTransform alliesContent;
        private RectTransform weaponsContent;
        private PortShape alliesPanel;
        private PortShape weaponsPanel;
        private bool offeredOpening200;
        private const string SeenOpening201 = "brisato.opening.201.seen";
        private const string OpeningModal200 = "opening200";

        /// <summary>
        /// Coroutine that drives one policy run in the given directory and leaves
        /// active-policy-host-proof.json there. It throws if setup, the probe summary or the
        /// restore checks fail. Because the work sits in try/finally with no catch, the proof file
        /// is written even when a check inside the try throws.
        /// </summary>
        private System.Collections.IEnumerator RunActivePolicySmoke(string directory) {
            // Either output file left by an earlier run blocks this one. For example, a directory
            // that still holds field-trial-active-summary.json fails here, before any state is
            // touched.
            string proofPath = System.IO.Path.Combine(directory, "active-policy-host-proof.json");
            if (System.IO.File.Exists(proofPath) || System.IO.File.Exists(System.IO.Path.Combine(
                directory, "field-trial-active-summary.json"))) {
                throw new System.IO.IOException("Refusing to overwrite an existing active policy run.");
            }
            // Everything captured from here down is what the finally block restores and then
            // compares against, so a new swapped service needs both a saved copy here and a
            // matching restore and check below.
            ActivePolicyHostProof proof = new ActivePolicyHostProof();
            PortGame original = game;
            PortState oldState = original.State;
            string oldPath = original.SavePathOverride;
            string oldScreen = currentScreen;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldDig = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            bool oldEnabled = original.enabled;
            bool oldInputGuard = isolatedPolicyInput;
            // The saved flag is false when there is no desktop input, which is harmless: the
            // restore and the check both skip a null desktopInput.
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
            bool oldEventEnabled = eventSystem != null && eventSystem.enabled;
            UnityEngine.UI.GraphicRaycaster raycaster = canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>();
            bool oldRaycaster = raycaster != null && raycaster.enabled;
            // These start as null so the finally block can tell how far setup got and dispose or
            // destroy only what was actually created.
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            Action<string> notices = null;
            try {
                // The run needs real-time scaling and a fresh Welcome screen with no modal overlay
                // and nothing selected; anything else throws before input is touched.
                ActivePolicyRequire(Time.timeScale == 1f, "timeScale1 required");
                ActivePolicyRequire(oldScreen == "welcome" && overlay == null && (eventSystem == null ||
                    eventSystem.currentSelectedGameObject == null),
                    "clean initial Welcome and no selected UI required");
                isolatedPolicyInput = true;
                // A disabled MonoBehaviour gets no Update calls from Unity, so the live game stops
                // ticking while the fixture stands in for it.
                original.enabled = false;
                if (desktopInput != null) {
                    desktopInput.enabled = false;
                }
                if (eventSystem != null) {
                    eventSystem.enabled = false;
                }
                if (raycaster != null) {
                    raycaster.enabled = false;
                }
                // Recomputed from the live components rather than assumed, so the proof records
                // whether isolation actually took effect; a missing component counts as isolated.
                proof.inputIsolated = isolatedPolicyInput && (desktopInput == null || !desktopInput.enabled) &&
                    (eventSystem == null || !eventSystem.enabled) && (raycaster == null || !raycaster.enabled);
                ActivePolicyRequire(proof.inputIsolated, "physical UI inputs isolated");
                holder = new GameObject("Isolated active policy QA");
                // AddComponent attaches the fixture to the throwaway GameObject, and it is
                // disabled at once, so it only advances when the probe drives it.
                fixture = holder.AddComponent<PortGame>();
                fixture.enabled = false;
                // A fresh GUID gives each run its own save file inside the directory, so the
                // fixture never writes to the original game's save path; the original path is
                // checked unchanged later.
                fixture.SavePathOverride = System.IO.Path.Combine(directory,
                    "active-host-" + Guid.NewGuid().ToString("N") + ".json");
                // Counts notices that begin with "Save failed: ", compared by ordinal value. Any
                // nonzero count fails the summary check below, even when both arms report success.
                notices = delegate(string m) {
                    if (m != null && m.StartsWith("Save failed: ", StringComparison.Ordinal)) {
                        proof.saveFailures++;
                    }
                };
                // Detached in finally only when both the fixture and this handler exist, so a
                // failure before this line leaves nothing to unsubscribe.
                fixture.Notice += notices;
                // A journey that fails to start stops the run before any host service is swapped.
                ActivePolicyRequire(fixture.StartJourney(), "isolated host Journey");
                // The fixture and its journey refer to each other, and loading happens only after
                // that link is set.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                legacy.Load();
                // From here on, every host service points at fixture-bound objects, each loaded
                // before use. Excavation is built before the trail because the trail constructor
                // takes it.
                game = fixture;
                legacyJourney = legacy;
                fieldJournal = journal = new PortFieldJournal(fixture);
                journal.Load();
                excavation = new PortExcavation(fixture);
                excavation.Load();
                fieldTrail = trail = new PortFieldTrail(fixture, excavation);
                trail.Load();
                // After the screen switch, yielding null waits one frame and WaitForEndOfFrame
                // waits for that frame to finish, so the skill tree is in place before the probe
                // runs.
                ShowScreen("skillTree");
                yield return null;
                yield return new WaitForEndOfFrame();
                // The summary file is read only after the yielded probe routine finishes.
                yield return PortFieldTrialActiveProbe.Run(fixture, legacy, directory, null);
                PortFieldTrialActiveProbe.Report summary =
                    JsonUtility.FromJson<PortFieldTrialActiveProbe.Report>(
                    System.IO.File.ReadAllText(System.IO.Path.Combine(
                    directory, "field-trial-active-summary.json")));
                // Needs summary version 2, a policy id equal to the proof's, a completed flag,
                // exactly two arms, and no save-failure notices from the fixture.
                ActivePolicyRequire(summary.version == 2 && summary.policyId == proof.policy && summary.completed &&
                    summary.arms.Count == 2 && proof.saveFailures == 0,
                    "two complete error-free arms and matching policy");
                // Each arm must finish with no error text, zero native save failures and zero
                // clock mismatches, and must have saved its checkpoint and matched on reload. For
                // instance, an arm with clockMismatches of 1 throws "PORT_ACTIVE_POLICY_FAILED:
                // arm execution/save/reload integrity".
                foreach (PortFieldTrialActiveProbe.Arm arm in summary.arms) {
                    ActivePolicyRequire(arm.finished && string.IsNullOrEmpty(arm.error) &&
                        arm.nativeSaveFailures == 0 && arm.clockMismatches == 0 &&
                        arm.checkpointSaved && arm.reloadMatched, "arm execution/save/reload integrity");
                }
                // Reached only when every check above passed, so a false value in the proof means
                // the run threw partway through.
                proof.completed = true;
            }
            finally {
                // Runs whether setup, the probe or a check threw. Teardown first unhooks the
                // notice handler, then disposes trail, journal and journey in reverse of their
                // creation order.
                if (fixture != null && notices != null) {
                    fixture.Notice -= notices;
                }
                if (trail != null) {
                    trail.Dispose();
                }
                if (journal != null) {
                    journal.Dispose();
                }
                if (legacy != null) {
                    legacy.Dispose();
                }
                // Restores references and flags from the values saved before the try, not from
                // current state, so a partial setup is still undone in full.
                game = original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldDig;
                fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                isolatedPolicyInput = oldInputGuard;
                if (desktopInput != null) {
                    desktopInput.enabled = oldDesktop;
                }
                if (eventSystem != null) {
                    eventSystem.enabled = oldEventEnabled;
                }
                if (raycaster != null) {
                    raycaster.enabled = oldRaycaster;
                }
                // The modal is closed before the old screen is shown, and the screen check below
                // also requires no overlay.
                CloseModal();
                ShowScreen(oldScreen);
                if (holder != null) {
                    // Unity's Destroy is deferred until the end of the current frame, so the
                    // fixture component is still present while the proof is built.
                    Destroy(holder);
                }
                // The casts to object compare references directly and bypass UnityEngine.Object's
                // overloaded equality, which treats destroyed objects as null.
                proof.stateRestored = (object)game == (object)original && original.State == oldState;
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.servicesRestored = legacyJourney == oldLegacy &&
                    original.LegacyJourney == oldLegacy && fieldJournal == oldJournal &&
                    excavation == oldDig && fieldTrail == oldTrail;
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == oldEnabled;
                // Beyond matching enabled flags, input counts as restored only if the event system
                // still has nothing selected, which was also required at the start.
                proof.inputRestored = isolatedPolicyInput == oldInputGuard &&
                    (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                    (eventSystem == null || eventSystem.enabled == oldEventEnabled) &&
                    (raycaster == null || raycaster.enabled == oldRaycaster) &&
                    (eventSystem == null || eventSystem.currentSelectedGameObject == null);
                // The overall flag is the AND of the six restore checks, so one failed restore,
                // such as a changed save path, makes restored false.
                proof.restored = proof.stateRestored && proof.savePathRestored &&
                    proof.servicesRestored && proof.screenRestored && proof.enabledRestored &&
                    proof.inputRestored;
                // Written inside finally, so a failed run still leaves a proof file; that file
                // also blocks reruns into the same directory.
                System.IO.File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
            }
            // Checked after the proof is written, so a run that did not complete or did not
            // restore cleanly throws here with the proof already on disk.
            ActivePolicyRequire(proof.completed && proof.restored, "host completed and fully restored");
            Debug.Log("PORT_ACTIVE_POLICY_HOST_OK: isolated native realtime diagnostic complete; " +
                "all original services/state/route/input restored, no captures during arms.");
        }

        /// <summary>
        /// Shared guard for the run: a false condition becomes an InvalidOperationException whose
        /// message starts with "PORT_ACTIVE_POLICY_FAILED: " followed by the given text.
        /// </summary>
        private static void ActivePolicyRequire(bool condition, string message) {
            if (!condition) {
                throw new System.InvalidOperationException("PORT_ACTIVE_POLICY_FAILED: " + message);
            }
        }
    }
}
