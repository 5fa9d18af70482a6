// The start as a user runs it: the full walkthrough (-portSmoke <dir>) and a plain start on the welcome screen.
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class WalkthroughTests
    {
        // The walkthrough runs the UI flow (tree, skills, combat, achievements, prestige and class, boss and death
        // fixtures, stage continuation, auto hunt, offline claim) and its expansion suites up to the biome suite,
        // which checks the pose of a creature drawn from its atlas: that needs the real art (README, QA modes).
        [Fact]
        public void WalkthroughRunsUpToTheBiomeArtCheck()
        {
            var run = PlayerRun.Start("walkthrough", null, line => line.Contains("_FAILED"), 900, "-portSmoke", "{out}");
            Assert.True(run.Done);
            Assert.Contains("PORT_STAGE_CONTINUATION_OK", run.Log);
            Assert.Contains("PORT_SMOKE: screen=combat", run.Log);
            Assert.Equal("PORT_BIOME_SMOKE_FAILED: actual pose mismatch ankylosaur neutral col=-1",
                Regex.Match(run.Log, @"PORT_\w+_FAILED: [^\r\n]*").Value);
            Assert.True(File.Exists(Path.Combine(run.Output, "15-final-tree.png")));
        }

        [Fact]
        public void PlainStartStaysUpWithoutErrors()
        {
            var run = PlayerRun.Start("plain", null, null, 15);
            Assert.Equal(-1, run.ExitCode);
            Assert.DoesNotContain("Exception", run.Log);
            Assert.DoesNotContain("Error", run.Log);
        }

    }
}
