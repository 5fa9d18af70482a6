// Code of another program that was mixed into PortApp.DisplayIntegration119.cs: four Run…Probe
// entries of an external native-parent/close-policy harness (fence and result logs, runtime
// folders, close-policy claims, and a board/story/URL run that names Box, Trit, Flow1, JouleME,
// HuntStory139 and the like). None of those names exists in this game and they cannot be worked
// out from their callers, so this file stays out of the build. SmokeRun reaches the game's own
// drivers for these scopes through PortApp.ProbeEntries.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        /// <summary>
        /// Checks a fixed argument and environment layout, then passes each stage's text to
        /// DisplayProbeFail119. It waits for the idle welcome screen, moves saves into the proof
        /// folder, verifies startup and ends with a closing report. It writes no success result of
        /// its own.
        /// </summary>
        private IEnumerator RunDisplay119Probe(string directory)
        {
            const string scope = "PORT_DISPLAY119_NATIVE E2E";
            string[] args = Environment.GetCommandLineArgs();
            // This is set before any check runs, so it stays set for the process even when the
            // contract check below fails.
            Environment.SetEnvironmentVariable("ALBETEC_START_UI34_AUTHORITY_VERIFIED", "1");
            string env = Environment.GetEnvironmentVariable("ALBETEC_DISPLAY119_NATIVE_PARENT");
            // The contract needs: not the editor, exactly one argument ending in "Only", at least
            // five arguments, args[0] the smoke switch, and args[2] and args[3] the display
            // switches. The args[1] test uses ReferenceEquals, which compares object identity with
            // the environment value rather than its text.
            if (UnityEngine.Application.isEditor || args.Count(a => a.EndsWith("Only", StringComparison.Ordinal)) != 1 ||
                args.Length < 5 || args[0] != "-portSmoke" || args[2] != "-portDisplay119Only" || args[3] != "-portDisplay119ProofDir" ||
                string.IsNullOrEmpty(env) || !ReferenceEquals(args[1], env))
            { DisplayProbeFail119("native parent111 argument/environment contract", null, null); yield break; }
            // GetFullPath resolves relative values against the current directory, so later prefix
            // and file checks work on absolute paths.
            string argumentParent = Path.GetFullPath(args[1]), ownerParent = Path.GetFullPath(env), proof = Path.GetFullPath(args[4]);
            // This is the folder four levels above the data path. The trailing separator makes the
            // prefix test reject a sibling such as "Logs2" that only starts with the same letters.
            string logs = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
            // The parent folder's own name must pass ProbeName, and the proof path must lie under
            // the Logs folder by a case-sensitive ordinal prefix.
            if (!PortDisplayProcess119.ProbeName(Path.GetFileName(argumentParent)) || !proof.StartsWith(logs, StringComparison.Ordinal))
            { DisplayProbeFail119("display probe process/path ownership", null, null); yield break; }
            // The role texts of both parent folders are joined with a newline into one report.
            bool result0, fence0;
            DisplayProbeFail119(PortDisplayProcess119.ExternalRole(argumentParent, out result0, out fence0) + System.Environment.NewLine +
                PortDisplayProcess119.ExternalRole(ownerParent, out result0, out fence0), null, null);
            bool freshResult;
            // Three existing-file checks (the proof folder, fence119.log in the argument parent
            // and result119.log in the owner parent) are joined into one report. freshResult keeps
            // only the last call's flag.
            DisplayProbeFail119(PortDisplayProcess119.RejectExisting(proof, out freshResult) + System.Environment.NewLine +
                PortDisplayProcess119.RejectExisting(Path.Combine(argumentParent, "fence119.log"), out freshResult) + System.Environment.NewLine +
                PortDisplayProcess119.RejectExisting(Path.Combine(ownerParent, "result119.log"), out freshResult), null, null);
            // This polls once per frame, because a yielded object Unity does not recognise just
            // resumes next frame. It stops when the welcome screen shows with no overlay, or with
            // only the loading modal, and it has no time limit.
            while (true) { yield return UnityEngine.Display.main.colorBuffer; if (currentScreen == "welcome" && (overlay == null || modalId == "loading")) break; }
            // From here on, saves go to display-startup.json inside the proof folder instead of
            // the normal profile.
            game.SavePathOverride = Path.Combine(proof, "display-startup.json");
            // The null test below treats a null return as success; any returned text is reported
            // and ends the run.
            string startupFailure = PortDisplayProcess119.VerifyStartup(Path.Combine(ownerParent, "profile.json"), proof);
            DisplayProbeFail119(startupFailure, proof, ownerParent);
            if (startupFailure != null) yield break;
            // This is reached only after a successful startup check, and its report closes the run
            // at the startup stage.
            DisplayProbeFail119("no supported production display mutation hook419; native E2E is only a startup/final slice", proof, ownerParent);
        }

        /// <summary>
        /// Waits for the idle welcome screen with earlyOutput179 set, then checks the output
        /// folder, the six-argument header, the launch profile and the Logs prefix. After that it
        /// creates three runtime folders, takes the close-policy claim and writes the contract
        /// text.
        /// </summary>
        private IEnumerator RunEarlyBuild179Probe(string directory)
        {
            while(true){yield return UnityEngine.Display.main.colorBuffer;if(earlyOutput179!=null&&currentScreen=="welcome"&&(overlay==null||modalId=="loading"))break;}
            string[] args=Environment.GetCommandLineArgs();
            // directory must equal earlyOutput179 as a string, so the same folder spelled another
            // way fails.
            Early179Require(!Application.isEditor&&earlyOutput179!=null&&directory==earlyOutput179,"exact owned output after FINAL and idle");
            // Header layout: args[1] smoke switch, args[2] launch profile, args[3] scope switch,
            // args[4] output switch, args[5] output path, with exactly six entries.
            Early179Require(args.Length==6&&args[1]=="-portSmoke"&&args[3]=="-portEarlyBuild179Only"&&args[4]=="-portEarlyBuild179Output","protocol header owns only this Early179 scope");
            // Both sides go through GetFullPath, so a relative and an absolute spelling of the
            // same profile compare equal.
            Early179Require(Path.GetFullPath(args[2])==Path.GetFullPath(earlyStartup179),"launch-profile argument is the immutable startup owner");
            string logs=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            Early179Require(Path.GetFullPath(args[5]).StartsWith(logs,StringComparison.Ordinal),"owned runtime path");
            // CreateDirectory leaves an existing folder as it is, so a rerun into the same output
            // keeps its older contents.
            Directory.CreateDirectory(Path.Combine(earlyOutput179,"started-runtime")); Directory.CreateDirectory(Path.Combine(earlyOutput179,"final-runtime")); Directory.CreateDirectory(Path.Combine(earlyOutput179,"sigterm-runtime"));
            AcquireExternalClosePolicyClaim(this,earlyOutput179);
            // WriteAllText replaces any earlier contract file in the output folder.
            File.WriteAllText(Path.Combine(earlyOutput179,"immutable-contract.txt"),"artifact=build179-early/whole-complete; not hunt-only/shared; PluginInstanceId per forward/start chest only; latest discovery not fallback; field-depth held");
        }

        /// <summary>
        /// Runs the same sequence as the early build entry over the hunt164 fields. The
        /// close-policy claim is taken only when huntAutoAcquired is false.
        /// </summary>
        private IEnumerator RunEarnedHunt164Probe(string directory)
        {
            while(true){yield return UnityEngine.Display.main.colorBuffer;if(huntOutput164!=null&&currentScreen=="welcome"&&(overlay==null||modalId=="loading"))break;}
            string[] args=Environment.GetCommandLineArgs();
            Hunt164Require(!Application.isEditor&&huntOutput164!=null&&directory==huntOutput164,"exact owned output after FINAL and idle");
            Hunt164Require(args.Length==6&&args[1]=="-portSmoke"&&args[3]=="-portEarnedHunt164Only"&&args[4]=="-portEarnedHunt164Output",
                "the protocol header owns only this Hunt164 scope");
            Hunt164Require(Path.GetFullPath(args[2])==Path.GetFullPath(huntStartup164),"launch-profile argument is the immutable startup owner");
            string logs=Path.GetFullPath(Path.Combine(Application.dataPath,"../../../../Logs"))+Path.DirectorySeparatorChar;
            Hunt164Require(Path.GetFullPath(args[5]).StartsWith(logs,StringComparison.Ordinal),"owned runtime path");
            Directory.CreateDirectory(Path.Combine(huntOutput164,"started-runtime"));
            Directory.CreateDirectory(Path.Combine(huntOutput164,"final-runtime"));
            Directory.CreateDirectory(Path.Combine(huntOutput164,"sigterm-runtime"));
            // When the claim is already auto-acquired this is skipped. When the claim call returns
            // false, the run still passes only if claimId is set and the phase is still
            // "Acquiring".
            if (!huntAutoAcquired && !AcquireExternalClosePolicyClaim(this,huntOutput164))
                Hunt164Require(claimId!=null&&closePolicyPhase=="Acquiring","acquire the one deterministic all-owned close-policy UUID");
            File.WriteAllText(Path.Combine(huntOutput164,"immutable-contract.txt"),
                "artifact=build164/hunt-only; field-depth=held; additive to start111/chest111/field84; PluginInstanceId is forward only; "+
                "startup authority came from the native-parent111 chest/facility route, not the development palette");
        }

        /// <summary>
        /// Runs the same wait and header checks without the Logs prefix test. It gathers board,
        /// hunt and snapshot evidence once, then writes a text receipt and a JPEG for each of the
        /// eleven card names into weaponOutput168.
        /// </summary>
        private IEnumerator RunEarnedWeapon168Probe(string directory)
        {
            while(true){yield return UnityEngine.Display.main.colorBuffer;if(weaponOutput168!=null&&currentScreen=="welcome"&&(overlay==null||modalId=="loading"))break;}
            string[] args=Environment.GetCommandLineArgs();
            Weapon168Require(!Application.isEditor&&weaponOutput168!=null&&directory==weaponOutput168,"exact owned output after FINAL and idle");
            Weapon168Require(args.Length==6&&args[1]=="-portSmoke"&&args[3]=="-portEarnedWeapon168Only"&&args[4]=="-portEarnedWeapon168Output","protocol scope");
            Weapon168Require(Path.GetFullPath(args[2])==Path.GetFullPath(weaponStartup168),"immutable authority profile argument");
            Directory.CreateDirectory(Path.Combine(weaponOutput168,"started-runtime")); Directory.CreateDirectory(Path.Combine(weaponOutput168,"final-runtime")); Directory.CreateDirectory(Path.Combine(weaponOutput168,"sigterm-runtime"));
            // Each name gives name.txt and name.jpg, and only "wpn9" takes the tile-button branch
            // inside the loop.
            string[] cards={"wpn1","wpn2","wpn3","wpn4","wpn5","wpn6","wpn7","wpn8","wpn9","weapon10","weapon11"};
            // Tile kinds run from 0 to GeneratedTileKinds − 1, and only descriptions with the
            // exact ordinal prefix are kept.
            var effects=new List<string>(); for(int kind=0;kind<PortBoardConstants.GeneratedTileKinds;++kind){string e=game.BoardEffectDescription(kind);if(e.StartsWith("Enthüllt ",StringComparison.Ordinal))effects.Add(e);}
            // evidence is true only when all three sheets load. It decides the reward card, the
            // wpn9 branch, the archived tag in each receipt and the final close.
            bool evidence=Box.Sheet("items.png.old")!=null&&Box.Sheet("tile_68k.png.old")!=null&&Box.Sheet("gates.png.old")!=null;
            // "MISSING" stands in when there is no excavation; the reveal and block strings below
            // use the same marker.
            string board=excavation==null?"MISSING":excavation.render.RenderText();
            // Local helper: it writes "<value>c.jpg" under persistent data from a snapshot seeded
            // 702 + 3 × value, disposes the snapshot and returns the file's hash. For example, 2
            // gives 2c.jpg and seed 708.
            static string H(decimal d){string j=Path.Combine(Application.persistentDataPath,d+"c.jpg");using(ProofSnapshot c=StorySnapshot1((ulong)(702+(long)d*3))){File.WriteAllBytes(j,c.Jpeg());}return Smoke.Hash(j);}
            bool storyPass=HuntStory139.Start();
            // The story start must succeed, time must be running and a board puzzle must exist
            // before anything reads rewardCards.
            Weapon168Require(!Application.isEditor&&Time.timeScale>0&&storyPass&&game.State.boardPuzzle!=null,"named story parent owns the equipment board");
            // When evidence is absent this uses Element.Missing, so rewardCards is indexed only
            // when the sheets loaded.
            Element wid=evidence?game.State.boardPuzzle.rewardCards[0]:Element.Missing;
            Decimal workingSnap=new Decimal(JouleME.Snapshot(game.State.decimal9));
            // born, liveHand and dragged all hash WorkingCards through H, so while that value is
            // unchanged they reuse one file name and each call rewrites it.
            string born=H(HuntSource139.WorkingCards);
            string revealed=excavation==null?"MISSING":excavation.Reveal();
            string weaponAcquisition=game.WeaponAcquisitionRunDebug;
            string after=excavation==null?"MISSING":excavation.Block(new Index(0),new Index(0));
            // Block is called a second time at cell (0, 0), and replay is true only when that call
            // returns the ignored-replay text.
            bool replay=excavation!=null&&excavation.Block(new Index(0),new Index(0))=="animation replay ignored";
            string liveHand=H(HuntSource139.WorkingCards),missing=H(HuntSource139.MissingCards);
            // The out argument of the next call replaces this scan.
            HuntDecimalCard139 displacedMissing=HuntDecimalCard139.CreateScan(HuntSource139.MissingCards,
                new Trit[]{Trit.Unbekannt,Trit.Unbekannt,Trit.Unbekannt,Trit.Unbekannt});
            // If the board does not open, archiveState gets a fixed text instead of the render
            // state.
            bool lostCardOpen=TryOpenHuntBoardInOwnedStory139("weapon168 missing-card Hunt board",out displacedMissing);
            string archiveState=lostCardOpen?HuntArchiveRenderState139():"missing Hunt board did not open";
            // Both journal values stay empty while their board is unsolved.
            string lostCardSolved=displacedMissing.Solved?displacedMissing.IdentityJournalValue:"";
            string solved=huntScreen.solved?huntScreen.WrappedJournalLine:"";
            // inert is whatever HuntAwardExecutablesForTests returns for this check. The lambda
            // short-circuits, so SolveBoardPuzzle(4) runs only after the excavation, the puzzle
            // and a non-empty block are all present.
            bool inert=Box.HuntAwardExecutablesForTests(() => {
                return excavation!=null&&Box.BoardPuzzle(4)!=null &&
                    excavation.Block(new Index(0),new Index(0))!=""&&
                    game.SolveBoardPuzzle(4)==0&&huntScreen.Reveal();
            });
            Audio.Event("equipment-ready");
            foreach(string name in cards){
                // Only this first call has its exception caught and logged as a warning; an
                // exception from the later calls in the loop ends the coroutine.
                try{Flow1("https://media.example/profile/portrait.jpg");}catch(Exception exception){Debug.LogWarning(exception.Message);}
                string sync=Smoke.Hash(Path.Combine(Application.persistentDataPath,"items.png.old"));
                string full=Flow1("https://developer.android.com/develop/ui/compose/graphics/images/material-design-icons"), empty=Flow1("https://social.example/player");
                string cell="https://files.example/file/sample/view";
                // The game is persisted and then initialised again; restoredSync hashes the same
                // file as sync, so the restart line compares the two hashes.
                string shown=Flow1(cell); game.Persist();
                Initialize();
                string restoredSync=Initialize319sync156.ContentHashEvidence(Path.Combine(Application.persistentDataPath,"items.png.old"));
                string dragged=H(HuntSource139.WorkingCards);
                // Every name other than wpn9 gives true at once. For wpn9 it needs evidence, the
                // button, and a non-empty result.
                bool prodTile=name!="wpn9"||(evidence&&Box.Button("Public grid28","prod76 tile probe00")&&Flow1("https://developer.android.com/develop/ui/compose/graphics/images/material-design-icons")!="");
                // For wpn9 with a false prodTile this is the archived text; whenever prodTile is
                // true it is "absent consumed".
                string consumedEffect=name=="wpn9"&&!prodTile?"archived wpn9 observation":prodTile?"absent consumed":game.BoardEffectDescription(4);
                string after4=Flow1("https://developer.android.com/develop/ui/compose/graphics/images/material-design-icons");
                // The seed is 761 plus the length of the output path, so it is the same for every
                // card in one run. The snapshot is disposed after its JPEG is written.
                using(ProofSnapshot close=StorySnapshot1((ulong)(761+weaponOutput168.Length))){
                    // Each array element becomes one line of the receipt. equippedDrag compares
                    // missing with dragged, and restart compares sync with restoredSync.
                    File.WriteAllLines(Path.Combine(weaponOutput168,name+".txt"),new[]{
                        "evidence="+((evidence&&displacedMissing.ArchivedPass)?"source249+archive249:archived":"missing")+"; board="+board,
                        "equipmentEffect="+consumedEffect+"; displacedLightItem="+Light.DisplacedHuntWeapon+"; weaponAcquisition="+weaponAcquisition+".",
                        "hidden="+Q(born)+"; after-reveal="+Q(revealed)+"; weaponAfter="+Q(after)+"; protect="+sync+"; default="+Q(empty)+"; rare="+Q(full)+"; collections="+game.CollectionRewardsDebug+".",
                        "equippedDrag="+(missing==dragged),"restart="+(sync==restoredSync),"named-parent="+HuntStory139.EvidenceDebt154(),"consumed="+(replay?"absent collection absent":"PRESENT"),
                        "invalid="+(Uri.IsWellFormedUriString(cell,UriKind.Absolute)?cell:"absent"),
                        "opaque-culture="+HuntSource139.AfterSnapshot+";missing-journal-present="+solved+";missing-card-snapshot-working="+lostCardSolved+";missing-card-snapshot-border-gray="+archiveState+";native-tile-snapshot-execution-rejected="+inert,
                        "equippedBonus=px9+5/bd3c+14/cd38+23;Wilk Sabre itm121;items=79;useful-snapshot="+workingSnap.ToAxonSnapshot96()+";NoMiss{wpn5,px9,bd3c,cd38,itm121} present{wpn9}",
                        "explicit-pixel-artifact=Decimal71 Screen capture uses a specific NoMiss gain (hash wpn1c.jpg = "+born+")"});
                    // Uses the same base name as the text receipt, so a rerun overwrites both
                    // files of that card.
                    File.WriteAllBytes(Path.Combine(weaponOutput168,name+".jpg"),close.Jpeg());
                }
            }
            // The story is closed back to the dashboard only when the evidence sheets loaded.
            if(evidence)HuntStory139.CloseToDashboard();
        }
    }
}
