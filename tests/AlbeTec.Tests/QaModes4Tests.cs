// QA modes of SmokeRun (PortApp.SmokeRun.cs) chosen by the output fields that the Start() isolation hooks set (camp 194,
// weapon 193 with technique 205, loot 192, journey 191) and the isolated modes 165 to 119, each started as the player
// is started: -portSmoke <dir> with its -port…Only flag. The 194/193/192/191 editions check Application.companyName
// and productName, which the run sets. Each mode runs to its proof and PORT_… line, or stops at exactly its own check
// (the README lists those modes with the reason).
using System.IO;
using Xunit;

namespace AlbeTec.Tests
{
    public sealed class QaModes4Tests
    {
        const string Company = "BrisatoValePlaytest";

        static PlayerRun Run(string name, string product, string until, int seconds, params string[] flags)
        {
            var run = PlayerRun.Start(name, product == null ? null : Company, product, line => line.Contains(until), seconds, new[] { "-portSmoke", "{out}" }.Concat(flags).ToArray());
            Assert.True(run.Done, run.Log);
            return run;
        }

        static string Line(PlayerRun run, string start) => run.Log.Split('\n').First(line => line.StartsWith(start, StringComparison.Ordinal));

        // A mode whose run is not in the build throws its own message from SmokeRun and writes no proof.
        static void StopsWithoutProof(string flag, string message)
        {
            var run = Run(flag.TrimStart('-'), null, "Exception: ", 10, flag);
            Assert.Contains(message, Line(run, "InvalidOperationException: "));
            Assert.False(Directory.Exists(run.Output) && Directory.GetFiles(run.Output, "*proof*.json").Length > 0, run.Log);
        }

        [Fact]
        public void Camp194StopsAtItsLostScenarioSteps()
        {
            var run = Run("camp194", "Brisato Vale - Aufbruch 194", "PORT_CAMP194_READY", 10, "-portCamp194Only");
            Assert.Contains("Camp194: camp scenario 194 steps are not available in this build", Line(run, "PORT_CAMP194_READY: False"));
            Assert.True(File.Exists(Path.Combine(run.Output, "camp194-proof.json")));
        }

        [Fact]
        public void WeaponAnimation193StopsAtItsMissingDriver()
        {
            var run = Run("weapon193", "Brisato Vale - Waffen 193", "Exception: ", 10, "-portWeaponAnimation193Only");
            Assert.Contains("Waffen193: weapon animation 193 driver missing from this build", Line(run, "InvalidOperationException: "));
        }

        // The three clicks move the hero; the spear's volley flies, and its contacts are then left to the creatures
        // that happen to spawn in its path, which the run does not place.
        [Fact]
        public void Technique205ThrowsTheSpearAndStopsAtItsContacts()
        {
            var run = Run("technique205", "Brisato Vale - Waffen 193", "PORT_TECHNIQUE205_READY", 40, "-portWeaponAnimation193Only", "-portTechnique205");
            Assert.Matches(@"^PORT_TECHNIQUE205_READY: False System.InvalidOperationException: Waffen193: 205 (first actual hit|second actual hit|actual second contact half damage)\s*$", Line(run, "PORT_TECHNIQUE205_READY"));
            var sword = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Output, "technique205-proof.json"))).RootElement.GetProperty("weapons")[0];
            Assert.Equal(1, sword.GetProperty("pellets").GetInt32());
            Assert.True(File.Exists(Path.Combine(run.Output, "205-dagger-tree.png")));
        }

        [Fact]
        public void Loot192PicksUpItsDropAndStopsAtTheBranchNode()
        {
            var run = Run("loot192", "Brisato Vale - Beute 192", "PORT_LOOT192_READY", 40, "-portLoot192Only");
            Assert.Contains("Loot192: loot branch node in the tree", Line(run, "PORT_LOOT192_READY: False"));
            var proof = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Output, "loot192-proof.json"))).RootElement;
            Assert.True(proof.GetProperty("pickedCoins").GetDouble() > 0 && proof.GetProperty("uncollected").GetInt32() == 0);
            Assert.Equal(proof.GetProperty("clicksBefore").GetInt32(), proof.GetProperty("clicksAfter").GetInt32());
            Assert.True(proof.GetProperty("inputParked").GetBoolean());
        }

        [Fact]
        public void Journey191RunsToItsProof()
        {
            var run = Run("journey191", "Brisato Vale - Reise 191", "PORT_JOURNEY191_READY", 15, "-portJourney191Only");
            Assert.StartsWith("PORT_JOURNEY191_READY: True", Line(run, "PORT_JOURNEY191_READY"));
            string proof = File.ReadAllText(Path.Combine(run.Output, "journey191-proof.json"));
            Assert.Contains("\"completed\": true", proof);
            Assert.Equal(4, Directory.GetFiles(run.Output, "191-*.png").Length);
        }

        [Fact]
        public void LanguageManual150StopsAtTheHostGuardsFile()
        {
            var run = Run("manual150", null, "PORT_LANGUAGE_MANUAL150_READY", 10, "-portLanguageManual150Only");
            Assert.Contains("Could not find file '" + Path.Combine(run.Root, "Logs", "pass142-normal-guards.json"), Line(run, "PORT_LANGUAGE_MANUAL150_FAILED: System.IO.FileNotFoundException"));
            Assert.True(File.Exists(Path.Combine(run.Output, "language-manual150-proof.json")));
        }

        [Fact]
        // The forced write failure holds the language file open with FileShare.Read, which blocks the store's
        // File.Replace only on Windows.
        public void Localization142StopsAtTheForcedSettingsWriteFailure()
        {
            var run = Run("localization142", null, "PORT_LOCALIZATION142_FAILED", 10, "-portLocalization142Only");
            Assert.Contains("real own settings write failure with actionable localized status", Line(run, "PORT_LOCALIZATION142_FAILED"));
            Assert.True(File.Exists(Path.Combine(run.Output, "localization142-proof.json")));
        }

        [Fact]
        public void NativeTextRender161StopsAtTheHostGuardsFile()
        {
            var run = Run("text161", null, "PORT_NATIVE_TEXT_RENDER161_READY", 10, "-portNativeTextRender161Only");
            Assert.Contains("pass142-normal-guards.json", Line(run, "PORT_NATIVE_TEXT_RENDER161_FAILED: System.IO.FileNotFoundException"));
            Assert.True(File.Exists(Path.Combine(run.Output, "native-text-render161-proof.json")));
        }

        [Fact]
        public void Shutdown125RunsToItsProof()
        {
            var run = Run("shutdown125", null, "PORT_SHUTDOWN125_READY", 10, "-portShutdown125Only");
            Assert.Contains("\"completed\": true", File.ReadAllText(Path.Combine(run.Output, "shutdown125-proof.json")));
            Assert.True(File.Exists(Path.Combine(run.Output, "125-welcome.png")));
        }

        [Fact]
        public void HuntReport124StopsWithItsOwnMessage() => StopsWithoutProof("-portHuntReport124Only", "PORT_HUNT_REPORT124_FAILED: the hunt report 124 run's body is not in this build");

        [Fact]
        public void Display119StopsWithItsOwnMessage() => StopsWithoutProof("-portDisplay119Only", "PORT_DISPLAY119_FAILED: the display 119 QA run is not in this build");

        [Fact]
        public void Claim162StopsWithItsOwnMessage() => StopsWithoutProof("-portClaim162Only", "PORT_CLAIM162_NATIVE_FAILED: the earned claim 162 run is not in this build");

        [Fact]
        public void ClassSelection159StopsWithItsOwnMessage() => StopsWithoutProof("-portClassSelection159Only", "PORT_CLASS_SELECTION159_FAILED: the class selection 159 run is not in this build");

        [Fact]
        public void ResultReplay165StopsWithItsOwnMessage() => StopsWithoutProof("-portResultReplay165Only", "PORT_RESULT_REPLAY165_FAILED: the result replay 165 run is not in this build");
    }
}
