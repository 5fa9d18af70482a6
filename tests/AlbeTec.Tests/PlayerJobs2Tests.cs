// Player jobs, second set: hunt styles and field trail, focus hunt, biomes, bestiary, excavation, fossil workshop,
// savanna rest, field trials, chronicle and Apex burst, discoveries, encounter events, post-journey hub, hunt report,
// display, language, audio and keyboard help; each from the start through the UI, as player/Program.cs starts the game.
using System.IO;
using System.Linq;
using System.Reflection;
using AlbeTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace AlbeTec.Tests
{
    [Collection("Engine")]
    public sealed class PlayerJobs2Tests : IDisposable
    {
        readonly string persistent = Path.Combine(TestFolders.Root, "jobs2-" + Guid.NewGuid().ToString("N"));
        readonly string previous = Environment.GetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH");
        readonly ITestOutputHelper output;
        readonly List<string> errors = new List<string>();
        GameObject host;

        public PlayerJobs2Tests(ITestOutputHelper output)
        {
            this.output = output;
            Environment.SetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH", persistent);
            StandIn.Reset();
            Application.logMessageReceived += Logged;
        }

        void Logged(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) { errors.Add(type + ": " + condition); output.WriteLine("LOG " + type + ": " + condition + "\n" + stackTrace); }
        }

        // Every job ends with no error or exception in the game's log.
        public void Dispose()
        {
            try { Assert.Empty(errors); }
            finally
            {
                if (host != null) Object.DestroyImmediate(host);
                StandIn.Reset();
                Environment.SetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH", previous);
            }
        }

        PortApp App => host.GetComponent<PortApp>();
        PortGame Game => host.GetComponent<PortGame>();
        string DisplayPhase => ((PortDisplayRuntime119)typeof(PortApp).GetField("displayRuntime119", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App)).Phase.ToString();
        string ModalId => (string)typeof(PortApp).GetField("modalId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);

        // The start as player/Program.cs makes it, run to the welcome screen.
        void Start()
        {
            host = new GameObject("AlbeTec", typeof(PortGame), typeof(PortApp));
            StandIn.RunFrames(30);
        }

        // A restart: the old scene object goes, the engine resets (files stay on disk) and the start runs again.
        void Restart()
        {
            Object.DestroyImmediate(host);
            StandIn.Reset();
            Application.logMessageReceived += Logged;
            Start();
        }

        Button[] Buttons() => Object.FindObjectsOfType<Button>().Where(b => b.gameObject.activeInHierarchy).ToArray();

        static string Label(Button b) => b.GetComponentInChildren<Text>()?.text;

        // Presses a button by its label or name as SmokeButton does: a raycast at its centre, the click dispatched to the top hit.
        void Press(string label, int frames = 15)
        {
            Button button = Buttons().FirstOrDefault(b => b.interactable && (b.name == label || Label(b) == label));
            Assert.True(button != null, "Button missing or locked: " + label);
            Canvas.ForceUpdateCanvases();
            var rect = (RectTransform)button.transform;
            var data = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)), button = PointerEventData.InputButton.Left };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            Assert.True(results.Count > 0 && ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, ExecuteEvents.pointerClickHandler) == button.gameObject, "UI raycast blocked: " + label + " at " + data.position + " top: " + string.Join(" | ", results.Take(4).Select(r => PathOf(r.gameObject.transform))));
            StandIn.RunFrames(frames);
        }

        // A guardian win as the game's own access self-test makes it: a one-health boss joins the fight and falls to the
        // game's own damage path, so its kill, victory and chronicle receipt run.
        void KillBoss()
        {
            var boss = new PortEnemy { id = Guid.NewGuid().ToString("N"), type = "boss", isBoss = true, name = "Guardian", health = 1f, maxHealth = 1f, x = 100f, y = 100f };
            Game.State.enemies.Add(boss);
            typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game, new object[] { boss, 100f, 100f, 100f, false });
        }

        static string PathOf(Transform t) => t == null ? "" : PathOf(t.parent) + "/" + t.name;

        void Key(KeyCode key, int frames = 15) { Input.PressKey(key); StandIn.RunFrames(frames); }

        // Guardian wins of the given stages, prepared through the game's own API where the UI path would take hours.
        void WinStages(int from, int to, string biome = null)
        {
            for (int stage = from; stage <= to; stage++)
            {
                Assert.True(Game.SelectStage(stage), "select stage " + stage);
                if (biome != null && Game.CanAccessBiome(biome)) Assert.True(Game.SetBiome(biome), "biome " + biome);
                Assert.True(Game.StartCombat(), "start stage " + stage);
                if (Game.State.pendingCombatChoice) Assert.True(Game.ChooseCombatBuff(Game.State.buffChoiceIds[0]));
                KillBoss();
                Assert.True(Game.LegacyJourney.TryCommitPendingVictory() && Game.LegacyJourney.HasCompletedStage(stage), "win stage " + stage);
            }
            StandIn.RunFrames(250);
            DismissGuide();
        }

        // Brisato's camp scenes that follow a start or a win: each page read to its end.
        void DismissGuide()
        {
            for (int i = 0; i < 120 && ModalId != ""; i++)
            {
                Button next = Buttons().FirstOrDefault(b => b.interactable && b.name == "Brisato next");
                if (next != null) Press(next.name, 10); else StandIn.RunFrames(15);
            }
        }

        // The start on a fresh profile: the intro film covers the welcome screen once, and the player skips it.
        void StartPastIntro()
        {
            Start();
            Assert.Equal("opening200", ModalId);
            Press("Skip intro");
            Assert.Equal("", ModalId);
        }

        void StartAdventure()
        {
            StartPastIntro();
            Press("Free exploration · Sandbox");
            Assert.False(Game.IsJourney);
        }

        // A new journey from the welcome screen, past Brisato's arrival at the camp.
        void StartJourney()
        {
            StartPastIntro();
            Press("Nyras Reise spielen");
            Assert.True(Game.IsJourney);
            DismissGuide();
            Assert.Equal("", ModalId);
        }

        void KillEnemy()
        {
            var enemy = new PortEnemy { id = Guid.NewGuid().ToString("N"), type = "zombie", name = "Creature", health = 1f, maxHealth = 1f, x = 100f, y = 100f };
            Game.State.enemies.Add(enemy);
            typeof(PortGame).GetMethod("DamageEnemy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game, new object[] { enemy, 100f, 100f, 100f, false });
        }

        bool Interactable(string label) => Buttons().Any(b => b.interactable && (b.name == label || Label(b) == label));

        // Adventure profile (hunt styles are open there): pick a style, turn the field trail on, launch the hunt; J reopens it.
        [Fact]
        public void HuntStyleWithFieldTrailLaunchesTheHunt()
        {
            StartAdventure();
            Press("Jagdstil");
            Assert.Equal("expeditions", ModalId);
            Press("Choose expedition stampede");
            Assert.Equal("stampede", Game.State.selectedExpedition);
            Press("FELDSPUREN: AUS");
            Assert.True(Interactable("FELDSPUREN: AN"));
            Assert.True(File.Exists(Game.ProfileSavePath + ".fieldtrail.json"));
            Press("Jagd starten · Herdenansturm");
            if (ModalId == "buffs") Press("Choose buff");
            Assert.True(Game.State.inCombat);
            Assert.Equal("stampede", Game.State.activeExpedition);
            Key(KeyCode.Escape);
            Assert.False(Game.State.inCombat);
            Key(KeyCode.J);
            Assert.Equal("expeditions", ModalId);
            Assert.True(Interactable("FELDSPUREN: AN"));
        }

        // Adventure profile: the biome list by key R, a biome chosen, the bestiary by key B with its filters.
        [Fact]
        public void BiomesAndBestiary()
        {
            StartAdventure();
            Key(KeyCode.R);
            Assert.Equal("biomes", ModalId);
            Press("Choose biome amberSavanna");
            Assert.Equal("amberSavanna", Game.State.selectedBiome);
            Key(KeyCode.Escape);
            Press("Bestiarium");
            Assert.Equal("bestiary", ModalId);
            Press("Wächter");
            Press("Kreaturen");
            Press("Alle");
            Assert.Equal("bestiary", ModalId);
        }

        PortExcavation Excavation => (PortExcavation)typeof(PortApp).GetField("excavation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);

        // Uncovers the six fossil pieces of a running field (the test knows where they lie) and claims the find.
        void DigAndClaim()
        {
            Press("Graben");
            Assert.Equal("excavation", ModalId);
            Press("Begin excavation");
            Assert.True(Excavation.State.active);
            for (int i = 0; i < 20; i++) if (Excavation.State.cells[i] > 0) Press("Dig tile " + i);
            Assert.True(Excavation.State.complete);
            Press("Fund bergen");
            Assert.True(Excavation.State.rewarded);
        }

        // Adventure profile: begin a field, dig, claim the find, upgrade the brush; the claim lands in the profile.
        [Fact]
        public void ExcavationClaimsTheFind()
        {
            StartAdventure();
            int claimed = Game.State.claimedExcavations.Count;
            DigAndClaim();
            Assert.Equal(claimed + 1, Game.State.claimedExcavations.Count);
            Key(KeyCode.Escape);
            Assert.Equal("", ModalId);
            Key(KeyCode.L);
            Assert.Equal("excavation", ModalId);
            int brush = Excavation.State.brushLevel;
            Press("Upgrade brush");
            Assert.Equal(brush + 1, Excavation.State.brushLevel);
        }

        // Adventure profile: discoveries, then the encounter events, one switched on.
        [Fact]
        public void DiscoveriesAndEncounterEvents()
        {
            StartAdventure();
            Press("ENTDECKUNGEN");
            Assert.Equal("discoveries81", ModalId);
            Press("REVIEREREIGNISSE");
            Assert.Equal("events81", ModalId);
            Press("FUNKENPFAD AKTIVIEREN");
            Assert.Equal("trailRoute", Game.State.selectedEncounterEvent);
            Assert.True(Interactable("FUNKENPFAD · GEWÄHLT"));
        }

        // Journey profile: stage 1 won through the UI (hunt started by its button; the guardian's kill as the game's own
        // access self-test makes it), then the hunt report from the hub.
        [Fact]
        public void HuntReportAfterAJourneyHunt()
        {
            StartJourney();
            Press("Jagd beginnen");
            if (ModalId == "buffs") Press("Choose buff");
            Assert.True(Game.State.inCombat);
            KillBoss();
            StandIn.RunFrames(250);
            DismissGuide();
            Assert.True(Game.LegacyJourney.HasCompletedStage(1));
            Press("JAGDBERICHT");
            Assert.Equal("huntReport124", ModalId);
            Assert.StartsWith("Etappe 1", Object.FindObjectsOfType<Text>().First(t => t.name == "Hunt124 context").text);
            Press("ZURÜCK");
            Assert.Equal("", ModalId);
        }

        // Journey profile with stages 1-5 won (Amber Savanna from stage 2), prepared through the game's API: focus hunt,
        // field trial, savanna rest, excavation and the fossil workshop, each opened and used through the UI.
        [Fact]
        public void JourneyCampActivities()
        {
            StartJourney();
            WinStages(1, 5, "amberSavanna");

            Key(KeyCode.R);
            Press("Follow the stage route");
            Assert.False(Game.State.journeyManualBiome);
            Press("Choose biome jungle");
            Assert.Equal("jungle", Game.State.selectedBiome);
            Key(KeyCode.Escape);
            Press("Jagdstil");
            Press("FOKUSJAGD");
            Assert.Equal("focusHunt112", ModalId);
            Press("Focus weapon112 sword");
            Press("OHNE BEGLEITER");
            Press("FOKUSJAGD STARTEN");
            if (ModalId == "buffs") Press("Choose buff");
            Assert.True(Game.State.inCombat);
            Key(KeyCode.Escape);
            Assert.False(Game.State.inCombat);
            DismissGuide();

            Key(KeyCode.R);
            Press("Choose biome amberSavanna");
            Key(KeyCode.Escape);
            Key(KeyCode.J);
            Press("Choose expedition stampede");
            Key(KeyCode.Escape);
            Key(KeyCode.F);
            Assert.Equal("fieldTrials", ModalId);
            Press("Field trial read");
            Assert.NotEqual(PortLegacyJourney.FieldTrialOff, Game.LegacyJourney.SelectedFieldTrial);
            Press("Field trial launch");
            if (ModalId == "buffs") Press("Choose buff");
            Assert.True(Game.State.inCombat);
            Key(KeyCode.Escape);
            DismissGuide();

            Press("SAVANNENRAST");
            Assert.Equal("savannaRest", ModalId);
            Press("DACH HERRICHTEN");
            for (int i = 0; i < 5; i++) Key(KeyCode.UpArrow, 2);
            Key(KeyCode.Return);
            Assert.True(Game.LegacyJourney.IsSavannaRestPrepared("shelter"));
            Assert.True(Interactable("STEINRING HERRICHTEN"));
            Press("ZURÜCK");

            DigAndClaim();
            Press("WERKSTATT");
            Assert.Equal("fossilWorkshop", ModalId);
            Press("Fossil plan triceratops");
            Assert.True(Interactable("Q · 90° LINKS") && Interactable("E · 90° RECHTS"));
            var workshop = Object.FindObjectOfType<PortFossilWorkshopView>();
            Press("Fossil plate 0");
            int turns = workshop.PlateRotationAt(workshop.SelectedPlate);
            Press("E · 90° RECHTS");
            Assert.Equal((turns + 1) % 4, workshop.PlateRotationAt(workshop.SelectedPlate));
        }

        // Journey profile with all 25 guardians won, prepared through the game's API: the chronicle by key V (a special
        // hunt chosen, a cosmetic worn), the Apex burst by Space in a hunt, and the post-journey hub.
        [Fact]
        public void ChronicleApexAndPostJourneyHub()
        {
            StartJourney();
            WinStages(1, 25);

            Key(KeyCode.V, 30);
            Assert.Equal("chronicle", ModalId);
            Press("SONDERJAGDEN");
            Press("WÄHLEN");
            Assert.NotEqual("standard", Game.LegacyJourney.SelectedMode);
            Press("KOSMETIK");
            Press("ANLEGEN");
            Assert.NotEqual("natural", Game.LegacyJourney.SelectedCosmetic);
            Key(KeyCode.Escape);

            Press("Jagd beginnen");
            if (ModalId == "buffs") Press("Choose buff");
            Assert.True(Game.State.inCombat);
            for (int i = 0; i < 20; i++) KillEnemy();
            StandIn.RunFrames(2);
            Assert.True(Game.CanApex);
            Key(KeyCode.Space, 2);
            Assert.True(Game.ApexActive);
            Key(KeyCode.Escape);
            Assert.False(Game.State.inCombat);

            Press("Journey next stage");
            Assert.Equal("postJourney110", ModalId);
        }

        // Display settings from the welcome screen: borderless kept; a 1280 × 720 window discarded returns to it with the
        // menu closed; after a restart the kept preset is confirmed and the start buttons are live; a 1600 × 900 preview
        // left alone returns too. Music and effects switched off; keyboard help from the settings and by F1.
        [Fact]
        public void DisplayAudioAndKeyboardHelp()
        {
            StartPastIntro();
            Press("EINSTELLUNGEN");
            Assert.Equal("display119", ModalId);
            Press("Randloses Vollbild");
            Press("BEHALTEN");
            Assert.Equal(1920, Screen.width);
            Assert.True(File.Exists(System.IO.Path.Combine(persistent, "desktop-display119.json")));
            Press("Fenster · 1280 × 720");
            Assert.Equal(1280, Screen.width);
            Press("VERWERFEN", 8 * 60);
            Assert.Equal(1920, Screen.width);
            Assert.Equal("Idle", DisplayPhase);
            Assert.Equal("", ModalId);

            Restart();
            StandIn.RunFrames(8 * 60);
            Assert.Equal(1920, Screen.width);
            Assert.Equal("Idle", DisplayPhase);
            Assert.Equal("", ModalId);
            Assert.True(Interactable("Nyras Reise spielen"));
            Press("EINSTELLUNGEN");
            Press("Fenster · 1600 × 900");
            Assert.Equal(1600, Screen.width);
            StandIn.RunFrames(16 * 60);
            Assert.Equal(1920, Screen.width);
            Press("Musik: An");
            Assert.True(Interactable("Musik: Aus"));
            Assert.Equal(0, PlayerPrefs.GetInt("brisato.audio.music.196", 1));
            Press("Soundeffekte: An");
            Assert.Equal(0, PlayerPrefs.GetInt("brisato.audio.effects.196", 1));
            Press("Tastaturhilfe · F1");
            Assert.Equal("keyboard", ModalId);
            Key(KeyCode.Escape);
            Assert.Equal("", ModalId);
            Key(KeyCode.F1);
            Assert.Equal("keyboard", ModalId);
        }

        // Language: from de to English in the settings; the welcome screen changes, and the choice survives a restart.
        [Fact]
        public void LanguageSwitchSurvivesRestart()
        {
            StartPastIntro();
            Press("EINSTELLUNGEN");
            Press("SPRACHE");
            Assert.Equal("language142", ModalId);
            Press("English");
            Press("Übernehmen");
            Key(KeyCode.Escape);
            Assert.Equal("", ModalId);
            Assert.Equal("Play Nyra's journey", Label(Buttons().First(b => b.name == "Start Journey")));
            Assert.Equal("SETTINGS", Label(Buttons().First(b => b.name == "Display options119")));

            Restart();
            Assert.Equal("", ModalId);
            Assert.Equal("Play Nyra's journey", Label(Buttons().First(b => b.name == "Start Journey")));
            Press("Display options119");
            Press("Language entry142");
            Press("Deutsch");
            Press("Language apply142");
            Key(KeyCode.Escape);
            Assert.Equal("Nyras Reise spielen", Label(Buttons().First(b => b.name == "Start Journey")));
        }

        // The intro film: offered on the first start and skipped; "Play intro" then plays it to its end, and the next
        // start no longer offers it.
        [Fact]
        public void PlayIntroPlaysTheFilmToItsEnd()
        {
            StartPastIntro();
            Press("Play intro", 1);
            Assert.Equal("opening200", ModalId);
            float began = Time.unscaledTime;
            for (int i = 0; i < 60 && ModalId == "opening200"; i++) StandIn.RunFrames(30);
            Assert.Equal("", ModalId);
            Assert.True(Time.unscaledTime - began >= 8.8f, "the film ends after its last shot");
            Assert.Equal(1, PlayerPrefs.GetInt("brisato.opening.201.seen", 0));
            Restart();
            Assert.Equal("", ModalId);
            Assert.True(Interactable("Nyras Reise spielen"));
        }
    }
}
