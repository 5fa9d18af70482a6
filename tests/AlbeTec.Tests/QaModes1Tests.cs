// QA modes of SmokeRun (PortApp.SmokeRun.cs), each started as the player is started: -portSmoke <dir> with its -port…Only
// flag. A mode runs to its proof and PORT_… line, or, where it stops at one of its own checks, stops at exactly that
// check (the README lists those modes with the reason).
using System.IO;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class QaModes1Tests
    {
        // Ends the run at the mode's first failure report, checks that it is the expected check's own message and that
        // the mode wrote its proof on the way out.
        static void StopsAt(string name, string proof, string check, int seconds, params string[] flags)
        {
            var run = PlayerRun.Start(name, null, line => line.Contains("Exception: "), seconds, new[] { "-portSmoke", "{out}" }.Concat(flags).ToArray());
            Assert.True(run.Done, run.Log);
            string failure = run.Log.Split('\n').First(line => line.Contains("Exception: "));
            Assert.Contains(check, failure);
            Assert.True(File.Exists(Path.Combine(run.Output, proof)), proof);
        }

        // With the blank creature sheets (src/Resources/Redesign/Animations) these modes capture their poses and then buy
        // the creature's ally on a new journey, whose gate keeps allies locked until stage 3 (PortJourneyAccessSelfTest).
        [Fact]
        public void MammothStopsAtTheJourneyAllyGate() => StopsAt("mammoth", "mammoth-probe.json", "PORT_MAMMOTH_FAILED: native frost purchase", 20, "-portMammothOnly");

        [Fact]
        public void PterodactylStopsAtTheJourneyAllyGate() => StopsAt("pterodactyl", "pterodactyl78-probe.json", "PORT_PTERODACTYL78_FAILED: native crow purchase", 20, "-portPterodactylOnly");

        [Fact]
        public void BrachiosaurusStopsAtTheJourneyAllyGate() => StopsAt("brachiosaurus", "brachiosaurus76-probe.json", "PORT_BRACHIOSAURUS76_FAILED: native titan purchase", 20, "-portBrachiosaurusOnly");

        // The check wants the crow ally unmapped, but the pterodactyl generation maps it to creature-pterodactyl.
        [Fact]
        public void BloodfangStopsAtItsSlotMapping() => StopsAt("bloodfang", "bloodfang-probe.json", "PORT_BLOODFANG_FAILED: identity and adjacent slot mapping", 20, "-portBloodfangOnly");

        // A fresh Journey (intro version 1) keeps allies, the savanna, the rest place, the workshop and field trials
        // locked and their entries hidden, and caps the spear rank at 2, which these earlier probes do not expect.
        [Fact]
        public void AllyPurchaseStopsAtTheHiddenRecruitEntry() => StopsAt("ally", "ally-shop59-proof.json", "PORT_ALLY_SHOP59_FAILED: native Recruit Allies entry", 20, "-portAllyPurchaseOnly");

        [Fact]
        public void MixedFeedbackStopsAtTheLockedSavannaHunt() => StopsAt("mixed", "mixed-feedback-proof.json", "PORT_MIXED_FEEDBACK_FAILED: native standard hunt fixture start", 20, "-portMixedFeedbackOnly");

        [Fact]
        public void SavannaRestStopsAtTheHiddenRestEntry() => StopsAt("rest", "savanna-rest-proof.json", "PORT_SMOKE_FAILED: Button missing or locked: Savanna rest", 20, "-portSavannaRestOnly");

        [Fact]
        public void FieldTrialStopsAtTheHiddenTrialsEntry() => StopsAt("trial", "fieldtrial-activity-proof.json", "PORT_SMOKE_FAILED: Button missing or locked: Field trials", 20, "-portFieldTrialOnly");

        [Fact]
        public void FossilWorkshopStopsAtTheHiddenWorkshopEntry() => StopsAt("workshop", "fossil-workshop-proof.json", "PORT_FOSSIL_WORKSHOP_FAILED: button available: Fossil workshop", 20, "-portFossilWorkshopOnly");

        // Every contact/recovery frame is recorded first; the ending-cast hunt then asks for the stampede hunt style.
        // -portFeedbackSkipActive is read only after this check.
        [Fact]
        public void FeedbackStopsAtTheLockedStampedeHunt() => StopsAt("feedback", "combat-feedback-proof.json", "PORT_FEEDBACK_FAILED: ending-cast fixture hunt", 300, "-portFeedbackOnly");

        [Fact]
        public void ActivePolicyStopsAtTheSpearRankCap()
        {
            var run = PlayerRun.Start("active", null, line => line.Contains("Active diagnostic incomplete"), 20, "-portSmoke", "{out}", "-portActivePolicyOnly");
            Assert.True(run.Done, run.Log);
            Assert.Contains("PORT_FIELD_TRIAL_ACTIVE_ARM: read outcome=diagnostic error", run.Log);
            Assert.Contains("error=InvalidOperationException: Policy purchase rejected: sword", run.Log);
            Assert.Contains("InvalidOperationException: Active diagnostic incomplete", run.Log);
            Assert.True(File.Exists(Path.Combine(run.Output, "field-trial-active-summary.json")));
        }

        // The earned74 source must hold the files of one earlier run, byte for byte (SHA-256 pinned in Apex74Hashes).
        [Fact]
        public void Theriz94StopsAtThePinnedSourceHashes()
        {
            string source = Path.Combine(TestFolders.Root, "source-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            StopsAt("theriz94", "theriz94-proof.json", "PORT_THERIZ94_FAILED: earned74 source SHA progression-journey-summary.json", 20, "-portTheriz94Only", "-portThornCaption97", "-portProgressionSource", source);
        }

        [Fact]
        public void Bestiary96StopsAtThePinnedSourceHashes()
        {
            string source = Path.Combine(TestFolders.Root, "source-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            StopsAt("bestiary96", "bestiary96-proof.json", "PORT_BESTIARY96_FAILED: earned source SHA progression-journey-summary.json", 20, "-portBestiary96Only", "-portProgressionSource", source);
        }
    }
}
