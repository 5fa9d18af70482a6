/*
 * Runs automated smoke checks as one Unity coroutine, SmokeRun, on the PortApp behaviour, and
 * picks at most one route per launch. It first checks four output fields, then scans the process
 * command line for a '-port...Only' flag, and yields to the matching probe coroutine before
 * ending. Most flagged routes take their output directory from the argument right after
 * '-portSmoke'. When no flag matches and a directory is given, it runs a long scripted UI flow
 * instead. That flow presses buttons, writes screenshots into the directory, checks game state by
 * throwing InvalidOperationException, and chains further smoke coroutines before a final save.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
    /// <summary>
    /// The checks are ordered and the first match wins, because each branch yields to its probe and
    /// then ends with yield break. A command line carrying several '-port...Only' flags therefore
    /// runs only the one tested earliest here. Each test re-reads GetCommandLineArgs rather than
    /// caching it, and every read returns the same process arguments.
    /// </summary>
    private IEnumerator SmokeRun() {
        // The field-driven routes come before any flag test, so a non-null campOutput194 takes
        // precedence over every command-line option and over the weapon, loot and journey fields
        // below.
        if (campOutput194 != null) { yield return RunCamp194Probe(); yield break; }
        if (weaponOutput193 != null) {
            // With weaponOutput193 set, the probe runs only when '-portTechnique205' is also on
            // the command line. Otherwise RequireWeapon193 is called with false and a message, and
            // the coroutine still ends at the following yield break.
            if (new List<string>(System.Environment.GetCommandLineArgs()).Contains("-portTechnique205")) yield return RunTechnique205Probe();
            else RequireWeapon193(false, "weapon animation 193 driver missing from this build");
            yield break;
        }
        if (lootOutput192 != null) { yield return RunLoot192Probe(); yield break; }
        if (journeyOutput191 != null) { yield return RunJourney191Probe(); yield break; }
        // From here each flag selects one probe, and the argument following '-portSmoke' becomes
        // the probe's output location. For example, 'Player -portEarlyBuild179Only -portSmoke out'
        // passes 'out' to RunEarlyBuild179Probe.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portEarlyBuild179Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunEarlyBuild179Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFirstReward178Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunFirstReward178Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portStartJourney170Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunStartJourney170Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portEarnedWeapon168Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunEarnedWeapon168Probe(args[index + 1]);
            yield break;
        }
        // ResultReplay165 takes no directory argument, and neither do Claim162,
        // NativeTextRender161, ClassSelection159, LanguageManual150 or Localization142. Their
        // flags therefore select a probe without reading '-portSmoke'.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portResultReplay165Only") >= 0) {
            yield return RunResultReplay165Probe();
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portEarnedHunt164Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunEarnedHunt164Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portClaim162Only") >= 0) {
            yield return RunClaim162Probe();
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portNativeTextRender161Only") >= 0) {
            yield return RunNativeTextRender161Probe();
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portBuildChoice160Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            yield return RunBuildChoice160Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portClassSelection159Only") >= 0) {
            yield return RunClassSelection159Probe();
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portLanguageManual150Only") >= 0) {
            yield return RunLanguageManual150Probe();
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portLocalization142Only") >= 0) {
            yield return RunLocalization142Probe();
            yield break;
        }
        // From here on, branches check '-portSmoke' before using it. A missing flag, or one that
        // is the last argument, throws InvalidOperationException, which Unity logs and which stops
        // the coroutine. This branch and those for MouseJourney137, TutorialPractice132, Frost126
        // and HuntReport124 also wait half a real-time second, unaffected by Time.timeScale, then
        // until the end of a frame. Only after that do they start the probe.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portBuildChoice140Only") >= 0) { var choiceArgs=System.Environment.GetCommandLineArgs(); int choiceIndex=System.Array.IndexOf(choiceArgs, "-portSmoke"); if (choiceIndex<0 || choiceIndex+1>=choiceArgs.Length) throw new System.InvalidOperationException("BuildChoice140 requires isolated output."); yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunBuildChoice140Probe(choiceArgs[choiceIndex+1]); yield break; }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portMouseJourney137Only") >= 0) { var mouseArgs=System.Environment.GetCommandLineArgs(); int mouseIndex=System.Array.IndexOf(mouseArgs, "-portSmoke"); if (mouseIndex<0 || mouseIndex+1>=mouseArgs.Length) throw new System.InvalidOperationException("MouseJourney137 requires isolated output."); yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunMouseJourney137Probe(mouseArgs[mouseIndex+1]); yield break; }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portTutorialPractice132Only") >= 0) { var tutorialArgs=System.Environment.GetCommandLineArgs(); int tutorialIndex=System.Array.IndexOf(tutorialArgs, "-portSmoke"); if (tutorialIndex<0 || tutorialIndex+1>=tutorialArgs.Length) throw new System.InvalidOperationException("Tutorial132 requires isolated output."); yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunTutorialPractice132Probe(tutorialArgs[tutorialIndex+1]); yield break; }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFrostWindow126Only") >= 0) { var frostArgs=System.Environment.GetCommandLineArgs(); int frostIndex=System.Array.IndexOf(frostArgs, "-portSmoke"); if (frostIndex<0 || frostIndex+1>=frostArgs.Length) throw new System.InvalidOperationException("Frost126 needs isolated output."); yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunFrost126Probe(frostArgs[frostIndex+1]); yield break; }
        // Shutdown125 takes no output directory, so it neither checks '-portSmoke' nor waits
        // before its probe.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portShutdown125Only") >= 0) { yield return RunShutdown125Probe(); yield break; }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portHuntReport124Only") >= 0) { var huntArgs=System.Environment.GetCommandLineArgs(); int huntIndex=System.Array.IndexOf(huntArgs, "-portSmoke"); if (huntIndex<0 || huntIndex+1>=huntArgs.Length) throw new System.InvalidOperationException("HuntReport124 requires isolated output."); yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunHunt124Probe(huntArgs[huntIndex+1]); yield break; }
        // The branches from Display119 down to Onboarding81 check the output argument the same
        // way, but they start the probe at once, with no settling wait.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portDisplay119Only") >= 0) {
            var displayArgs = System.Environment.GetCommandLineArgs();
            int disp = System.Array.IndexOf(displayArgs, "-portSmoke");
            if (disp < 0 || disp + 1 >= displayArgs.Length) throw new System.InvalidOperationException("Display119 QA needs isolated output.");
            yield return RunDisplay119Probe(displayArgs[disp + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFocusHunt112Only") >= 0) {
            var focusArgs = System.Environment.GetCommandLineArgs();
            int foc = System.Array.IndexOf(focusArgs, "-portSmoke");
            if (foc < 0 || foc + 1 >= focusArgs.Length) throw new System.InvalidOperationException("Focus112 QA needs isolated output.");
            yield return RunFocusHunt112Probe(focusArgs[foc + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portPostgame110Only") >= 0) {
            var postArgs = System.Environment.GetCommandLineArgs();
            int post = System.Array.IndexOf(postArgs, "-portSmoke");
            if (post < 0 || post + 1 >= postArgs.Length) throw new System.InvalidOperationException("Postgame110 QA needs isolated output.");
            yield return RunPostgame110Probe(postArgs[post + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFieldTrailPending105Only") >= 0) {
            var pendingArgs = System.Environment.GetCommandLineArgs();
            int pending = System.Array.IndexOf(pendingArgs, "-portSmoke");
            if (pending < 0 || pending + 1 >= pendingArgs.Length) throw new System.InvalidOperationException("Field trail105 QA needs isolated output.");
            yield return RunFieldTrailPending105Probe(pendingArgs[pending + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portCampaignAudit107Only") >= 0) {
            var path107 = System.Environment.GetCommandLineArgs();
            int out107 = System.Array.IndexOf(path107, "-portSmoke");
            if (out107 < 0 || out107 + 1 >= path107.Length) throw new System.InvalidOperationException("Campaign107 QA needs isolated output.");
            yield return RunCampaignAudit107Probe(path107[out107 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portCampaignAudit104Only") >= 0) {
            var path104 = System.Environment.GetCommandLineArgs();
            int out104 = System.Array.IndexOf(path104, "-portSmoke");
            if (out104 < 0 || out104 + 1 >= path104.Length) throw new System.InvalidOperationException("Campaign104 QA needs isolated output.");
            yield return RunCampaignAudit104Probe(path104[out104 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portCampaignAudit103Only") >= 0) {
            var path103 = System.Environment.GetCommandLineArgs();
            int out103 = System.Array.IndexOf(path103, "-portSmoke");
            if (out103 < 0 || out103 + 1 >= path103.Length) throw new System.InvalidOperationException("Campaign103 QA needs isolated output.");
            yield return RunCampaignAudit103Probe(path103[out103 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portExcavationGuard102Only") >= 0) {
            var pathArgs = System.Environment.GetCommandLineArgs();
            int pathOut = System.Array.IndexOf(pathArgs, "-portSmoke");
            if (pathOut < 0 || pathOut + 1 >= pathArgs.Length) throw new System.InvalidOperationException("Excavation102 QA needs isolated output.");
            yield return RunExcavationGuard102Probe(pathArgs[pathOut + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portCampaignAudit101Only") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            if (index < 0 || index + 1 >= args.Length) throw new System.InvalidOperationException("Campaign101 requires an isolated -portSmoke directory.");
            yield return RunCampaignAudit101Probe(args[index + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portJournalGuard100Only") >= 0) {
            var journalArgs = System.Environment.GetCommandLineArgs();
            int jout = System.Array.IndexOf(journalArgs, "-portSmoke");
            if (jout < 0 || jout + 1 >= journalArgs.Length) throw new System.InvalidOperationException("Journal100 QA needs isolated output.");
            yield return RunJournalGuard100Probe(journalArgs[jout + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portCampaignAudit98Only") >= 0) {
            var campaignArgs = System.Environment.GetCommandLineArgs();
            int out98 = System.Array.IndexOf(campaignArgs, "-portSmoke");
            if (out98 < 0 || out98 + 1 >= campaignArgs.Length) throw new System.InvalidOperationException("Campaign98 QA needs isolated output.");
            yield return RunCampaignAudit98Probe(campaignArgs[out98 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portBestiary96Only") >= 0) {
            var bestiaryArgs = System.Environment.GetCommandLineArgs();
            int out96 = System.Array.IndexOf(bestiaryArgs, "-portSmoke");
            if (out96 < 0 || out96 + 1 >= bestiaryArgs.Length) throw new System.InvalidOperationException("Bestiary96 QA needs isolated output.");
            yield return RunBestiary96Probe(bestiaryArgs[out96 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portTheriz94Only") >= 0) {
            var therizArgs = System.Environment.GetCommandLineArgs();
            int out94 = System.Array.IndexOf(therizArgs, "-portSmoke");
            if (out94 < 0 || out94 + 1 >= therizArgs.Length) throw new System.InvalidOperationException("Theriz94 QA needs isolated output.");
            yield return RunTheriz94Probe(therizArgs[out94 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portVent92Only") >= 0) {
            var ventArgs = System.Environment.GetCommandLineArgs();
            int out92 = System.Array.IndexOf(ventArgs, "-portSmoke");
            if (out92 < 0 || out92 + 1 >= ventArgs.Length) throw new System.InvalidOperationException("Vent92 QA needs isolated output.");
            yield return RunVent92Probe(ventArgs[out92 + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFreshProgression91Only") >= 0) {
            var freshArgs = System.Environment.GetCommandLineArgs();
            int out91 = System.Array.IndexOf(freshArgs, "-portSmoke");
            if (out91 < 0 || out91 + 1 >= freshArgs.Length) throw new System.InvalidOperationException("Fresh progression91 QA needs isolated output.");
            yield return RunFreshProgression91Probe(freshArgs[out91 + 1]);
            yield break;
        }
        // The flag here is '-portMiraOnly', with no number, although the probe and the error
        // message name Mira88, so launch scripts must pass the flag exactly as written.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portMiraOnly") >= 0) {
            var miraArgs = System.Environment.GetCommandLineArgs();
            int mira = System.Array.IndexOf(miraArgs, "-portSmoke");
            if (mira < 0 || mira + 1 >= miraArgs.Length) throw new System.InvalidOperationException("Mira88 QA needs isolated output.");
            yield return RunMira88Probe(miraArgs[mira + 1]);
            yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portOnboarding81Only") >= 0) {
            var onboardingArgs = System.Environment.GetCommandLineArgs();
            int onboarding = System.Array.IndexOf(onboardingArgs, "-portSmoke");
            if (onboarding < 0 || onboarding + 1 >= onboardingArgs.Length) throw new System.InvalidOperationException("Onboarding81 QA needs isolated output.");
            yield return RunOnboarding81Probe(onboardingArgs[onboarding + 1]);
            yield break;
        }
        // Pterodactyl and Brachiosaurus also use unnumbered flags, and they dispatch to
        // Run...Smoke coroutines rather than Run...Probe ones.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portPterodactylOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            if (index < 0 || index + 1 >= args.Length) throw new System.InvalidOperationException("Pterodactyl QA needs isolated output.");
            yield return RunPterodactyl78Smoke(args[index + 1]); yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portBrachiosaurusOnly") >= 0)
        { var args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-portSmoke"); if (index < 0 || index + 1 >= args.Length) throw new System.InvalidOperationException("Brachiosaurus QA needs isolated output."); yield return RunBrachiosaurus76Smoke(args[index + 1]); yield break; }
        // The Apex HUD, Journey Guide and Progression Journey routes need two paths: the value
        // after '-portSmoke' for output and the value after '-portProgressionSource' as the
        // source. If either is missing or dangling, the branch throws before anything runs, and
        // the output path is passed first.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portApexHudOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-portSmoke"); int sourceIndex = System.Array.IndexOf(args, "-portProgressionSource"); if (index < 0 || index + 1 >= args.Length || sourceIndex < 0 || sourceIndex + 1 >= args.Length) throw new System.InvalidOperationException("Apex HUD QA needs isolated output and earned74 source.");
            yield return RunApexHudSmoke(args[index + 1], args[sourceIndex + 1]); yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portJourneyGuideOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-portSmoke"); int sourceIndex = System.Array.IndexOf(args, "-portProgressionSource"); if (index < 0 || index + 1 >= args.Length || sourceIndex < 0 || sourceIndex + 1 >= args.Length) throw new System.InvalidOperationException("Guide QA needs isolated output and earned source.");
            yield return RunJourneyGuideSmoke(args[index + 1], args[sourceIndex + 1]); yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portProgressionJourneyOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-portSmoke"); int sourceIndex = System.Array.IndexOf(args, "-portProgressionSource"); if (index < 0 || index + 1 >= args.Length || sourceIndex < 0 || sourceIndex + 1 >= args.Length) throw new System.InvalidOperationException("Progression QA needs isolated output and earned source.");
            yield return RunProgressionJourneySmoke(args[index + 1], args[sourceIndex + 1]); yield break;
        }
        // Fresh Journey checks its output argument and then applies the same half-second real-time
        // wait and end-of-frame wait as the routes above before starting.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFreshJourneyOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs(); int index = System.Array.IndexOf(args, "-portSmoke"); if (index < 0 || index + 1 >= args.Length) throw new System.InvalidOperationException("Fresh Journey QA needs an isolated -portSmoke directory.");
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunFreshJourneySmoke(args[index + 1]); yield break;
        }
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-portFossilWorkshopOnly") >= 0) {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-portSmoke");
            if (index < 0 || index + 1 >= args.Length) throw new System.InvalidOperationException("Fossil workshop QA needs an isolated -portSmoke directory.");
            yield return FossilWorkshopSmoke(args[index + 1]); yield break;
        }
        // On the default path a missing or dangling '-portSmoke' is not an error. The coroutine
        // just ends, so a launch without smoke arguments runs no checks at all.
        var argsAll = System.Environment.GetCommandLineArgs();
        int outIndex = System.Array.IndexOf(argsAll, "-portSmoke");
        if (outIndex < 0 || outIndex + 1 >= argsAll.Length) yield break;
        string directory = argsAll[outIndex + 1];
        // CreateDirectory does nothing when the folder already exists, so repeated runs can share
        // one output directory.
        Directory.CreateDirectory(directory);
        // Mammoth, Bloodfang and AllyPurchase are tested before the save path is redirected below,
        // so they run with whatever save path the game already had.
        if (System.Array.IndexOf(argsAll, "-portMammothOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunMammothSmoke(directory); yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portBloodfangOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunBloodfangSmoke(directory); yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portAllyPurchaseOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame(); yield return RunAllyPurchaseSmoke(directory); yield break;
        }
        // Redirects saving to a new file in the output directory, named from the current UTC tick
        // count, as in 'out/isolated-<ticks>.json'. Each run gets its own file, and every later
        // route in this method, including the full flow, runs with that override set.
        game.SavePathOverride = Path.Combine(directory, "isolated-" + System.DateTime.UtcNow.Ticks + ".json");
        // The five focused routes below each log a fixed success marker once their coroutine
        // returns. An exception inside the smoke coroutine stops SmokeRun before that log line, so
        // the marker appears only when the route completed.
        if (System.Array.IndexOf(argsAll, "-portMixedFeedbackOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            yield return RunMixedFeedbackSmoke(directory);
            Debug.Log("PORT_MIXED_FEEDBACK_FOCUSED_OK: dynamic mixed encounter fixture completed and restored.");
            yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portSavannaRestOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForEndOfFrame();
            yield return RunSavannaRestSmoke(directory);
            Debug.Log("PORT_SAVANNA_REST_FOCUSED_OK: isolated native restplace interaction and persistence checks completed.");
            yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portActivePolicyOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame();
            yield return RunActivePolicySmoke(directory);
            Debug.Log("PORT_ACTIVE_POLICY_FOCUSED_OK: active policy diagnostic completed and restored.");
            yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portFeedbackOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame();
            yield return RunCombatFeedbackSmoke(directory);
            Debug.Log("PORT_COMBAT_FEEDBACK_FOCUSED_OK: focused feedback/active diagnostic completed and restored.");
            yield break;
        }
        if (System.Array.IndexOf(argsAll, "-portFieldTrialOnly") >= 0) {
            yield return new WaitForSecondsRealtime(0.5f); yield return new WaitForEndOfFrame();
            yield return RunFieldTrialActivitySmoke(directory);
            Debug.Log("PORT_FIELD_TRIAL_FOCUSED_OK: isolated field trial flow completed and restored.");
            yield break;
        }
        // Full UI flow. These WaitForSeconds pauses follow scaled game time, unlike the real-time
        // waits above, so a changed Time.timeScale stretches or shrinks them. Each capture follows
        // a WaitForEndOfFrame so the frame it records is fully rendered.
        yield return new WaitForSeconds(0.5f); yield return new WaitForEndOfFrame();
        // CaptureScreenshot records at the end of the current frame, so the short wait after it
        // lets that frame finish before StartAdventure changes the UI.
        ScreenCapture.CaptureScreenshot(Path.Combine(directory, "01-welcome.png")); yield return new WaitForSeconds(0.4f);
        Call("StartAdventure"); ShowScreen("skillTree");
        yield return new WaitForSeconds(0.5f); yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(directory, "02-original-tree.png"));
        ShowSkills(); yield return new WaitForSeconds(0.3f); yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(directory, "03-player-skills.png")); CloseModal();
        // Two tree nodes are pressed through SmokeButton, with a short real-time pause between
        // them. CaptureSmoke then records the tree after both purchases.
        SmokeButton("Node attackSpeed"); yield return new WaitForSecondsRealtime(0.15f);
        SmokeButton("Node maxHealth1"); yield return CaptureSmoke(directory, "02b-tree-after-purchases.png");
        // Buys one ally and unlocks three skills directly, so the later freezeSkill and focusShot
        // presses have unlocked skills to act on.
        Act("BuyAlly", "crazymen"); Call("UnlockSkill", "freezeSkill"); Call("UnlockSkill", "focusShot"); Call("UnlockSkill", "healSkill");
        // If starting combat leaves a buff choice pending, the first offered id, buffChoiceIds[0],
        // is always taken and the modal closed, so the run does not depend on a manual pick. The
        // same pattern repeats after each later combat start.
        RequestCombat(); if (game.State.pendingCombatChoice) { Call("ChooseCombatBuff", game.State.buffChoiceIds[0]); CloseModal(); }
        // Six seconds of scaled time let combat play before the capture and the state log line.
        yield return new WaitForSeconds(6f); yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(directory, "04-combat.png"));
        // Logs the screen, health, enemy and projectile counts and movement charges, plus true or
        // false for whether the Resources texture 'Original/playerImage' loads.
        Debug.Log("PORT_SMOKE: screen=" + game.State.screen + " health=" + game.State.currentHealth + " enemies=" + game.State.enemies.Count + " projectiles=" + game.State.projectiles.Count + " moveCharges=" + game.State.movementClicks + " originalHero=" + (Resources.Load<Texture2D>("Original/playerImage") != null));
        // Saves through Call after the combat log line and before the skill checks, so a save
        // happens mid-run as well as at the end.
        Call("Save");
        // Pressing freezeSkill must start its cooldown. The run fails if SkillCooldownRemaining
        // returns 0 or less, or if the freezeSkill combat button is still interactable.
        SmokeButton("Skill freezeSkill"); yield return CaptureSmoke(directory, "05-skill-cooldown.png");
        if (game.SkillCooldownRemaining("freezeSkill") <= 0f || combatSkillButtons["freezeSkill"].interactable) throw new System.InvalidOperationException("PORT_SMOKE_FAILED: cooldown UI.");
        // PortPresentationProbe.Run receives the game and the output directory, and it finishes
        // before the targeted skill is tried.
        yield return PortPresentationProbe.Run(game, directory);
        // focusShot is pressed, then a canvas click is sent at 60% of the original canvas width
        // and height as its target point. For a 1000 by 600 canvas that is (600, 360).
        SmokeButton("Skill focusShot"); game.CanvasClick(game.OriginalCanvasWidth * 0.6f, game.OriginalCanvasHeight * 0.6f);
        // Leaves combat and returns to the tree, then opens the ally catalog built from
        // PortCatalog.Allies with BuyAlly as its action, so the capture shows ally prices.
        Call("ExitCombat"); ShowScreen("skillTree"); CatalogModal("Recruit Allies", PortCatalog.Allies, "BuyAlly"); yield return CaptureSmoke(directory, "06-ally-prices.png"); CloseModal();
        ShowAchievements(); yield return CaptureSmoke(directory, "07-achievements.png"); CloseModal();
        // Confirming prestige must open the 'classes' modal and set currentClass to the literal
        // 'PENDING_CLASS_SELECTION'. Any other modal id or class value fails the run.
        ShowPrestige(); yield return new WaitForSecondsRealtime(0.25f); SmokeButton("Confirm Prestige"); yield return CaptureSmoke(directory, "08-class-selection.png");
        if (modalId != "classes" || game.State.currentClass != "PENDING_CLASS_SELECTION") throw new System.InvalidOperationException("PORT_SMOKE_FAILED: mandatory class selection.");
        SmokeButton("Choose Warrior"); ShowClassTree(); yield return CaptureSmoke(directory, "09-class-tree.png");
        // Serializes the class-tree view measurement for the chosen class and its screenshot name
        // with JsonUtility, and logs it on one line after a fixed prefix.
        Debug.Log("PORT_CLASS_VIEW_REPORT_JSON:" + JsonUtility.ToJson(MeasureClassTreeView(game.State.currentClass, "09-class-tree.png")));
        CloseModal();
        RequestCombat(); if (game.State.pendingCombatChoice) { Call("ChooseCombatBuff", game.State.buffChoiceIds[0]); CloseModal(); }
        // Boss fixture: all enemies are removed and one boss is placed at the horizontal centre of
        // the original canvas, y = 100, with 1 health. The 10 damage dealt next is therefore more
        // than its whole health.
        game.State.enemies.Clear();
        PortEnemy boss = new PortEnemy { id = "smoke-boss", type = "boss", name = PortCatalog.BossNames[0], isBoss = true, health = 1f, maxHealth = 1f, x = game.OriginalCanvasWidth / 2f, y = 100f };
        game.State.enemies.Add(boss);
        // DamageEnemy is non-public, so it is reached by reflection with the boss, 10 damage, the
        // boss position and true. If the method's name or instance binding changes, GetMethod
        // returns null and the Invoke call throws NullReferenceException.
        typeof(PortGame).GetMethod("DamageEnemy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(game, new object[] { boss, 10f, boss.x, boss.y, true });
        yield return CaptureSmoke(directory, "10-boss-result-fixture.png");
        // The kill must leave the 'bossResult' modal open and combat ended, otherwise the boss
        // result flow fails.
        if (modalId != "bossResult" || game.State.inCombat) throw new System.InvalidOperationException("PORT_SMOKE_FAILED: boss result flow.");
        // After 4.1 seconds the result modal must have closed by itself, leaving modalId empty. A
        // return timer longer than that wait fails this check.
        yield return new WaitForSeconds(4.1f);
        if (modalId != "") throw new System.InvalidOperationException("PORT_SMOKE_FAILED: boss return timer.");
        // Returns to stage selection through the UI with 'Select Level', pausing in real time for
        // the modal before pressing 'Stage 2' and 'Start Combat'.
        SmokeButton("Select Level"); yield return new WaitForSecondsRealtime(0.25f); SmokeButton("Stage 2"); SmokeButton("Start Combat");
        if (game.State.pendingCombatChoice) { Call("ChooseCombatBuff", game.State.buffChoiceIds[0]); CloseModal(); }
        yield return CaptureSmoke(directory, "10b-stage-2-after-victory.png");
        // Stage continuation passes only if combat is running at currentStageLevel 2 after the
        // victory.
        if (!game.State.inCombat || game.State.currentStageLevel != 2) throw new System.InvalidOperationException("PORT_SMOKE_FAILED: stage continuation.");
        SmokeButton("Exit Combat");
        yield return new WaitForSecondsRealtime(0.25f);
        Debug.Log("PORT_STAGE_CONTINUATION_OK: victory fixture → hub → Stage 2 selection → combat → exit; player remains running.");
        RequestCombat();
        // Die is non-public, so it is invoked by reflection with no arguments to force a defeat
        // right after the combat request.
        typeof(PortGame).GetMethod("Die", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(game, null);
        yield return CaptureSmoke(directory, "11-death-result-fixture.png");
        // The 0.85-second real-time wait lets the defeat play on, so the second capture shows its
        // final pose.
        yield return new WaitForSecondsRealtime(0.85f);
        yield return CaptureSmoke(directory, "11b-defeat-final-pose.png");
        // Toggling auto may or may not show the 'autoTutorial' modal, and its start button is
        // pressed only when it does. Either way, autoCombat.active must be true 1.1 seconds later.
        SmokeButton("Return to Skill Tree"); ToggleAuto(); yield return CaptureSmoke(directory, "12-auto-tutorial.png");
        if (modalId == "autoTutorial") SmokeButton("Start Auto Combat");
        yield return new WaitForSeconds(1.1f); yield return CaptureSmoke(directory, "13-auto-hunt.png");
        if (!game.State.autoCombat.active) throw new System.InvalidOperationException("PORT_SMOKE_FAILED: Auto-Hunt UI.");
        SmokeButton("Stop Auto Combat");
        // Offline fixture: 120 seconds away, 25 coins and 10 XP are set directly on the state, so
        // ShowOffline has a pending reward to show and claim.
        game.State.pendingOfflineSeconds = 120f; game.State.pendingOfflineCoins = 25; game.State.pendingOfflineXP = 10;
        ShowOffline(); yield return CaptureSmoke(directory, "14-offline-fixture.png");
        SmokeButton("Claim Rewards"); ShowScreen("skillTree"); yield return CaptureSmoke(directory, "15-final-tree.png");
        // The remaining smoke coroutines run one after another on the state left by the steps
        // above, each starting only when the previous one has finished. The field trial activity
        // smoke also runs alone under '-portFieldTrialOnly'.
        yield return ExpansionSmoke(directory);
        yield return RunRosterAnimationSmoke(directory);
        yield return RunRosterExpansionSmoke(directory);
        yield return RunRosterTemporalSmoke(directory);
        yield return RunRosterWave29Smoke(directory);
        yield return RunTemporalSmoke(directory);
        yield return RunFieldTrailSmoke(directory);
        yield return RunChronicleSmoke(directory);
        yield return RunFieldTrialActivitySmoke(directory);
        // The success marker is logged only if every step above ran without throwing. The final
        // Save runs with SavePathOverride still set to the per-run file.
        Debug.Log("PORT_UI_FLOW_SMOKE_OK: Unity Button callbacks, cooldown, targeted skill, ally prices, achievements, prestige/classes, boss/death fixtures, auto tutorial/hunt, offline claim.");
        game.Save();
    }
}
}
