// The start as a user runs it: the full walkthrough (-portSmoke <dir>) and a plain start on the welcome screen.
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class WalkthroughTests
    {
        // The walkthrough runs the UI flow (tree, skills, combat, achievements, prestige and class, boss and death
        // fixtures, stage continuation, auto hunt, offline claim), its expansion suites, the roster suites (on blank
        // placeholder sheets) and the temporal suite (one population per biome), up to the field trail suite, whose
        // new journey keeps excavation behind its stage gate.
        [Fact]
        public void WalkthroughRunsUpToTheFieldTrailExcavationGate()
        {
            var run = PlayerRun.Start("walkthrough", null, line => line.Contains("_FAILED"), 900, "-portSmoke", "{out}");
            Assert.True(run.Done);
            Assert.Contains("PORT_SMOKE: screen=combat", run.Log);
            foreach (string ok in new[] { "PORT_STAGE_CONTINUATION_OK", "PORT_BIOME_SMOKE_OK", "PORT_NEW_CONTENT_SMOKE_OK", "PORT_EXPANSION_SMOKE_OK",
                "PORT_ROSTER_ANIMATION_OK", "PORT_ROSTER_EXPANSION_OK", "PORT_ROSTER_TEMPORAL_OK", "PORT_ROSTER_WAVE29_OK", "PORT_TEMPORAL_OK" })
                Assert.Contains(ok + ": ", run.Log);
            Assert.Equal("PORT_SMOKE_FAILED: Button missing or locked: Begin excavation",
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
