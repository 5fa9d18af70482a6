// QA modes of SmokeRun (fresh journey and its chains, fresh progression 91, the earned74 modes, onboarding 81, the
// earned107 modes, tutorial 132, mouse journey 137) and the standalone self tests 112/124, each run through the start
// on a fresh folder. A mode that stops at a check the stand-in or its chain cannot meet is checked to stop there.
using System.IO;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class QaModes2Tests
    {
        /// <summary>
        /// Lines that end a run: an exception report at the start of a line, or any line with an
        /// _OK marker such as PORT_HUNT124_SELFTEST_OK. A PORT_…_FAILED line alone does not end it.
        /// </summary>
        static bool Ends(string line) { return line.StartsWith("InvalidOperationException: ") || line.Contains("_OK"); }

        /// <summary>
        /// Every mode starts with -portSmoke {out} and then its own flags. Ends decides when to
        /// stop, and seconds is the time limit passed to PlayerRun.Start.
        /// </summary>
        static PlayerRun Mode(string name, int seconds, params string[] flags)
        {
            var args = new List<string> { "-portSmoke", "{out}" };
            args.AddRange(flags);
            return PlayerRun.Start(name, null, Ends, seconds, args.ToArray());
        }

        /// <summary>
        /// Every assertion carries run.Log as its message, so a failure shows the whole player log.
        /// The proof file must exist in the output folder even though the mode stopped at its
        /// check.
        /// </summary>
        static void Stops(PlayerRun run, string proof, string check)
        {
            Assert.True(run.Done, run.Log);
            Assert.True(File.Exists(Path.Combine(run.Output, proof)), run.Log);
            Assert.Contains(check, run.Log);
        }

        /// <summary>
        /// Later modes use this run's output folder as their source.
        /// </summary>
        static PlayerRun Fresh() { return Mode("fresh", 5, "-portFreshJourneyOnly"); }

        /// <summary>
        /// Each call starts two players in turn: a new fresh journey, then progression reading
        /// fresh.Output. Nothing is shared between calls.
        /// </summary>
        static PlayerRun Progression()
        {
            var fresh = Fresh();
            return Mode("progression", 5, "-portProgressionJourneyOnly", "-portProgressionSource", fresh.Output);
        }

        [Fact]
        public void FreshJourneyStopsAtTheSpearRankLimit()
        {
            var run = Fresh();
            Stops(run, "fresh-journey-summary.json", "Fresh Journey diagnostic incomplete: InvalidOperationException: Legal purchase rejected: sword");
            // This is a plain text match on the summary JSON, so it relies on the serializer
            // writing exactly one space after the colon.
            Assert.Contains("\"zeroCostPurchases\": 1", File.ReadAllText(Path.Combine(run.Output, "fresh-journey-summary.json")));
        }

        [Fact]
        public void JourneyGuideStopsAtTheIncompleteFreshSource()
        {
            var fresh = Fresh();
            var run = Mode("guide", 5, "-portJourneyGuideOnly", "-portProgressionSource", fresh.Output);
            Stops(run, "journey-guide-proof.json", "PORT_JOURNEY_GUIDE_FAILED: earned source report");
            // The RESTORED line is still expected after the failure.
            Assert.Contains("PORT_JOURNEY_GUIDE_RESTORED: True", run.Log);
        }

        [Fact]
        public void ProgressionJourneyStopsAtTheMissingFreshProof()
        {
            var run = Progression();
            Stops(run, "progression-journey-proof.json", "PORT_PROGRESSION_JOURNEY_FAILED: Build65 proof missing");
            Assert.Contains("PORT_PROGRESSION_JOURNEY_RESTORED: True", run.Log);
        }

        [Fact]
        public void FreshProgression91StopsAtTheSpearRankLimit()
        {
            var run = Mode("fresh91", 5, "-portFreshProgression91Only");
            Stops(run, "fresh-progression91-summary.json", "Fresh91 diagnostic failed: InvalidOperationException: Fresh91 selected purchase rejected sword");
            // The hub screenshot is written before the purchase that fails.
            Assert.True(File.Exists(Path.Combine(run.Output, "91-00-fresh-hub.png")));
        }

        [Theory]
        [InlineData("-portApexHudOnly", "apex-hud-proof.json", "PORT_APEX_HUD_FAILED: Build74 hash mismatch: progression-journey-summary.json")]
        [InlineData("-portMiraOnly", "mira88-proof.json", "PORT_MIRA88_FAILED: earned74 source SHA progression-journey-summary.json")]
        [InlineData("-portVent92Only", "vent92-proof.json", "PORT_VENT92_FAILED: earned source hash progression-journey-summary.json")]
        [InlineData("-portOnboarding81Only", "onboarding81-proof.json", "PORT_ONBOARDING81_FAILED: earned74 source SHA progression-journey-summary.json")]
        public void Earned74ModeStopsAtThePinnedSourceHash(string flag, string proof, string check)
        {
            // Each case starts three players: fresh, then progression on fresh's output, then the
            // case's own mode on progression's output.
            var source = Progression();
            var run = Mode("earned74", 5, flag, "-portProgressionSource", source.Output);
            Stops(run, proof, check);
        }

        [Theory]
        [InlineData("-portFrostWindow126Only", "frost-window126-proof.json", "PORT_FROST_WINDOW126_FAILED: distinct earned107 source directory")]
        [InlineData("-portFocusHunt112Only", "focus-hunt112-proof.json", "PORT_FOCUS_HUNT112_FAILED: distinct earned107 source directory")]
        [InlineData("-portPostgame110Only", "postgame110-proof.json", "PORT_POSTGAME110_FAILED: distinct earned107 source directory")]
        public void Earned107ModeStopsWithoutACampaign107Source(string flag, string proof, string check)
        {
            // No source flag is passed, so each mode stops at its check for a separate earned107
            // source folder.
            Stops(Mode("earned107", 5, flag), proof, check);
        }

        [Fact]
        public void TutorialPractice132StopsAtTheFadingGuideButton()
        {
            var run = Mode("tutorial132", 5, "-portTutorialPractice132Only");
            Stops(run, "tutorial-practice132-proof.json", "PORT_TUTORIAL_PRACTICE132_FAILED: button present and interactable: Brisato next");
            Assert.True(File.Exists(Path.Combine(run.Output, "132-00-brisato-arrival.png")));
        }

        // With BRISATO_OPENING_PROOF=legacy (any casing) the journey opens with the older guide, so the run passes its
        // arrival check and stops at the skip, pressed one frame after the guide opens, while its fade ignores clicks.
        [Fact]
        public void MouseJourney137MeetsTheOlderOpeningAndStopsAtTheFadingSkip()
        {
            var run = PlayerRun.Start("mouse137", null, null, "Legacy", Ends, 5, "-portSmoke", "{out}", "-portMouseJourney137Only");
            Stops(run, "mouse-journey137-proof.json", "PORT_MOUSE_JOURNEY137_FAILED: first raycast reaches Brisato skip; first=Modal brisatoGuide81 handler=<none>");
            // The log must not contain the "Brisato arrival" text at all.
            Assert.DoesNotContain("Brisato arrival", run.Log);
        }

        [Fact]
        public void FocusHunt112SelfTestStopsAtTheProjectSources()
        {
            // There is no end predicate and no -portSmoke here. The player runs the named static
            // method and exits by itself.
            var run = PlayerRun.Start("focus112-selftest", null, null, 5,
                "-executeMethod", "AlbeTec.PortFocusHunt112SelfTest.RunStandalone112", "-portFocusTestOutput", "{out}");
            // Exit code 1 goes with the FAILED line: the self test stops at a missing project
            // folder.
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("PORT_FOCUS112_TEST_FAILED: System.IO.DirectoryNotFoundException", run.Log);
            Assert.Contains("AlbeTec_Data/Scripts/Core/PortGame.Combat.cs", run.Log);
            // The report is searched for in all subfolders, and Single throws unless exactly one
            // match exists.
            string report = Directory.GetFiles(run.Output, "focus-hunt112-selftest.json", SearchOption.AllDirectories).Single();
            // The report still records eleven passed phases before the failure.
            Assert.Contains("\"passedPhases\": 11,", File.ReadAllText(report));
        }

        [Fact]
        public void HuntReport124SelfTestPasses()
        {
            var run = PlayerRun.Start("hunt124-selftest", null, null, 5,
                "-executeMethod", "AlbeTec.PortHuntReport124SelfTest.RunStandalone124", "-portHuntTestOutput", "{out}");
            // Exit code 0 and the _OK marker both show that the self test passed. The _OK marker
            // is also what Ends would stop on.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("PORT_HUNT124_SELFTEST_OK", run.Log);
            Assert.Single(Directory.GetFiles(run.Output, "hunt-report124-selftest.json", SearchOption.AllDirectories));
        }
    }
}
