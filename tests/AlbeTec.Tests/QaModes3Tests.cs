// QA modes of SmokeRun (PortApp.SmokeRun.cs), each started as the player is started: -portSmoke <dir> with its -port…Only
// flag and the source it reads. The campaign chain runs in its order, each mode from the output of the one before:
// fresh progression 91 → campaign 98 → 101 → 103/104 → 107, with journal 100 and excavation 102 on 98's output and
// field trail 105 on 104's. The earned-build modes read a guards file of the QA host and sources pinned by hash.
// Each mode stops at exactly its own check (the README lists those modes with the reason).
using System.IO;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class QaModes3Tests
    {
        // Ends the run at the mode's first failure report and checks that it is the expected check's own message.
        static PlayerRun StopsAt(string name, string check, params string[] flags)
        {
            var run = PlayerRun.Start(name, null, line => line.Contains("Exception: "), 20, new[] { "-portSmoke", "{out}" }.Concat(flags).ToArray());
            Assert.True(run.Done, run.Log);
            string failure = run.Log.Split('\n').First(line => line.Contains("Exception: "));
            Assert.Contains(check, failure);
            return run;
        }

        // Each link runs once, on first use, the links before it first; its output is the next link's source.
        // A fresh Journey caps the spear rank at 2, so 91's nine free sword ranks are refused and 91 leaves no
        // completed earned family: every later link stops at its check of the source it is given.
        static readonly Lazy<string> Fresh91 = new Lazy<string>(() => StopsAt("fresh91", "Fresh91 selected purchase rejected sword", "-portFreshProgression91Only").Output);
        static readonly Lazy<string> Campaign98 = new Lazy<string>(() => Audit98().Output);
        static readonly Lazy<string> Campaign101 = new Lazy<string>(() => Audit101().Output);
        static readonly Lazy<string> Campaign104 = new Lazy<string>(() => Audit104().Output);

        static PlayerRun Audit98() => StopsAt("campaign98", "PORT_CAMPAIGN_AUDIT98_FAILED: exact five existing earned91 family files", "-portCampaignAudit98Only", "-portCampaignSource", Fresh91.Value);

        static PlayerRun Audit101() => StopsAt("campaign101", "PORT_CAMPAIGN_AUDIT101_FAILED: one exact earned98 source profile prefix", "-portCampaignAudit101Only", "-portCampaignSource", Campaign98.Value);

        static PlayerRun Audit104() => StopsAt("campaign104", "PORT_CAMPAIGN_AUDIT104_FAILED: one exact earned101 source profile prefix", "-portCampaignAudit104Only", "-portCampaignSource", Campaign101.Value);

        [Fact]
        public void CampaignAudit98StopsAtTheEarned91Family()
        {
            var run = Audit98();
            Assert.Contains("PORT_CAMPAIGN_AUDIT98_RESTORED: True", run.Log);
            Assert.True(File.Exists(Path.Combine(run.Output, "campaign-audit98-proof.json")));
        }

        [Fact]
        public void CampaignAudit101StopsAtTheEarned98Profile() => Audit101();

        [Fact]
        public void CampaignAudit103StopsAtTheEarned101Profile() => StopsAt("campaign103", "PORT_CAMPAIGN_AUDIT103_FAILED: one exact earned101 source profile prefix", "-portCampaignAudit103Only", "-portCampaignSource", Campaign101.Value);

        [Fact]
        public void CampaignAudit104StopsAtTheEarned101Profile() => Audit104();

        [Fact]
        public void CampaignAudit107StopsAtTheEarned104Profile() => StopsAt("campaign107", "PORT_CAMPAIGN_AUDIT107_FAILED: one exact earned104 source profile prefix", "-portCampaignAudit107Only", "-portCampaignSource", Campaign104.Value);

        [Fact]
        public void JournalGuard100StopsAtTheCampaign98Summary() => StopsAt("journal100", "Could not find file '" + Path.Combine(Campaign98.Value, "campaign-audit98-summary.json"), "-portJournalGuard100Only", "-portJournalSource", Campaign98.Value);

        [Fact]
        public void ExcavationGuard102StopsAtTheCampaign98Summary() => StopsAt("excavation102", "Could not find file '" + Path.Combine(Campaign98.Value, "campaign-audit98-summary.json"), "-portExcavationGuard102Only", "-portExcavationSource", Campaign98.Value);

        [Fact]
        public void FieldTrailPending105StopsAtTheCampaign104Summary() => StopsAt("trail105", "Could not find file '" + Path.Combine(Campaign104.Value, "campaign-audit104-summary.json"), "-portFieldTrailPending105Only", "-portFieldTrailSource", Campaign104.Value);

        // The six-input manifest is pinned by its SHA-256 (PortApp.BuildChoice140.cs), so only the file of one earlier run passes.
        [Fact]
        public void BuildChoice140StopsAtThePinnedManifestHash()
        {
            string manifest = Path.Combine(TestFolders.Root, "manifest140-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(manifest, "{}");
            StopsAt("build140", "PORT_BUILD_CHOICE140_FAILED: frozen exact139900 manifest hash", "-portBuildChoice140Only", "-portBuildChoice140Source", manifest);
        }

        // These read <dataPath>/../../../../Logs/pass142-normal-guards.json (179: pass181-…), which the QA host writes
        // about its five normal saves before the run; nothing in the game writes it. Their manifests are pinned after it.
        static void StopsAtTheGuards(string name, string failed, string guards, params string[] flags)
        {
            var run = StopsAt(name, failed + ": ; System.IO.FileNotFoundException: Could not find file", flags);
            Assert.Contains("Could not find file '" + Path.Combine(Path.GetDirectoryName(run.Output), guards) + "'", run.Log);
        }

        [Fact]
        public void BuildChoice160StopsAtTheHostGuards() => StopsAtTheGuards("build160", "PORT_BUILD_CHOICE160_FAILED", "pass142-normal-guards.json", "-portBuildChoice160Only");

        [Fact]
        public void FirstReward178StopsAtTheHostGuards() => StopsAtTheGuards("reward178", "PORT_FIRST_REWARD178_FAILED", "pass142-normal-guards.json", "-portFirstReward178Only");

        [Fact]
        public void StartJourney170StopsAtTheHostGuards() => StopsAtTheGuards("start170", "PORT_START_JOURNEY170_FAILED", "pass142-normal-guards.json", "-portStartJourney170Only");

        [Fact]
        public void EarnedWeapon168StopsAtTheHostGuards() => StopsAtTheGuards("weapon168", "PORT_EARNED_WEAPON168_FAILED", "pass142-normal-guards.json", "-portEarnedWeapon168Only");

        [Fact]
        public void EarnedHunt164StopsAtTheHostGuards() => StopsAtTheGuards("hunt164", "PORT_EARNED_HUNT164_FAILED", "pass142-normal-guards.json", "-portEarnedHunt164Only");

        [Fact]
        public void EarlyBuild179StopsAtTheHostGuards() => StopsAtTheGuards("early179", "PORT_EARLY_BUILD179_FAILED", "pass181-normal-guards.json", "-portEarlyBuild179Only");
    }
}
