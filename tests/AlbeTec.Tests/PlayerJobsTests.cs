// The player's jobs from the welcome screen: the game started as player/Program.cs starts it, on the stand-in's loop,
// driven only by clicks on buttons found by their labels (as PortApp.SmokeButton clicks them).
using System.IO;
using System.Reflection;
using AlbeTec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace AlbeTec.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, never in parallel. These tests touch
    /// static state: StandIn, EventSystem.current, PlayerPrefs and a process-wide environment
    /// variable. Keeping them in the "Engine" collection stops them from overlapping with each
    /// other or with other Engine tests.
    /// </summary>
    [Collection("Engine")]
    public sealed class PlayerJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder under
        /// TestFolders.Root. The GUID in "N" format is 32 hex digits with no dashes, so profiles
        /// written by one test never meet another's.
        /// </summary>
        readonly string dir = Path.Combine(TestFolders.Root, "jobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keeps the variable's value from before the constructor changes it, so Dispose can put it
        /// back. It is null when the variable was unset, and setting null again removes the
        /// variable.
        /// </summary>
        readonly string oldPersistent = Environment.GetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH");
        GameObject host;
        PortGame game;
        PortApp app;
        /// <summary>
        /// Filled by the log handler added in Launch. NoErrors fails the test if anything arrived
        /// here.
        /// </summary>
        readonly List<string> errors = new List<string>();

        /// <summary>
        /// Order matters here. Reset runs before anything is built, and the path is set before
        /// Launch creates the components. ProfilePath later reads files under that same persistent
        /// folder.
        /// </summary>
        public PlayerJobsTests()
        {
            StandIn.Reset();
            // Each test starts as a first launch: its own profiles and PlayerPrefs.
            Environment.SetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH", Path.Combine(dir, "persistent"));
            Launch();
        }

        // The start as player/Program.cs makes it.
        void Launch()
        {
            // Only Exception, Error and Assert messages are recorded, each with its stack trace.
            // Warnings and plain logs are ignored.
            Application.logMessageReceived += (message, trace, type) => { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) errors.Add(type + ": " + message + "\n" + trace); };
            // Both components sit on one GameObject. Dispose and ComeBackLater end the game by
            // destroying this object.
            host = new GameObject("AlbeTec", typeof(PortGame), typeof(PortApp));
            game = host.GetComponent<PortGame>();
            app = host.GetComponent<PortApp>();
            // Ten frames let the components start and build the welcome screen. The tests then
            // read Screen right away and expect "welcome".
            StandIn.RunFrames(10);
        }

        public void Dispose()
        {
            // DestroyImmediate removes the object at once instead of waiting for a frame. The
            // following Reset then never meets it.
            if (host != null) Object.DestroyImmediate(host);
            StandIn.Reset();
            Environment.SetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH", oldPersistent);
            // The delete is recursive. Only IOException is swallowed, so a folder that cannot be
            // removed does not fail the test; other exceptions still propagate.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Reads a private instance field of PortApp by reflection. A wrong name makes GetField
        /// return null, and the call then throws NullReferenceException; a wrong T throws
        /// InvalidCastException.
        /// </summary>
        T Field<T>(string name) => (T)typeof(PortApp).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
        /// <summary>
        /// The values the tests expect include "welcome", "skillTree" and "combat".
        /// </summary>
        string Screen => Field<string>("currentScreen");
        /// <summary>
        /// While no overlay exists this reports null, whatever modalId holds. So
        /// Assert.Null(ModalId) means the overlay is gone.
        /// </summary>
        string ModalId => Field<RectTransform>("overlay") != null ? Field<string>("modalId") : null;

        /// <summary>
        /// GetComponentInChildren also checks the button itself. A button with no Text yields null,
        /// so comparing it with a label just fails.
        /// </summary>
        static string Label(Button b) => b.GetComponentInChildren<Text>()?.text;

        // With a modal open, its own buttons come first.
        IEnumerable<Button> Buttons => (Field<RectTransform>("overlay") != null ? Field<RectTransform>("overlay").GetComponentsInChildren<Button>() : new Button[0]).Concat(Field<Canvas>("canvas").GetComponentsInChildren<Button>()).Distinct().Where(b => b.interactable);

        /// <summary>
        /// Takes the rect's local centre to world space, then to screen space. The null camera is
        /// the form RectTransformUtility uses for screen-space overlay canvases. The cast throws if
        /// the component has no RectTransform.
        /// </summary>
        static Vector2 Centre(Component c)
        {
            var rect = (RectTransform)c.transform;
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
        }

        // True where the raycast at the button's centre finds the button (or its label) on top.
        static bool OnTop(Button b)
        {
            // Applies layout changes made since the last frame, so the raycast sees current
            // positions.
            Canvas.ForceUpdateCanvases();
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = Centre(b) }, results);
            // RaycastAll sorts its results with the topmost hit first. IsChildOf also counts the
            // transform itself, so a hit on the button or its label both count. No hits gives
            // false.
            return results.Count > 0 && results[0].gameObject.transform.IsChildOf(b.transform);
        }

        // Clicks the interactable button named or labelled so, at its centre, through the event system's raycast: the
        // click counts only where that button is the topmost hit.
        void Press(string name, int frames = 15)
        {
            // A player waits for a button that is still fading or walking in.
            Button button = null;
            // Of several buttons so labelled, the player clicks one in sight.
            for (int waited = 0; waited < 600 && (button = Buttons.Where(b => b.name == name || Label(b) == name).OrderBy(b => OnTop(b) ? 0 : 1).FirstOrDefault()) == null; waited++) StandIn.RunFrames(1);
            // The loop above retries once a frame, up to 600 frames. OrderBy is stable, so among
            // equally visible matches the earliest in Buttons wins, which puts modal buttons
            // first. On failure the message lists every interactable button as name=label.
            Assert.True(button != null, "No interactable button " + name + " among: " + string.Join(" | ", Buttons.Select(b => b.name + "=" + Label(b))));
            // The button found is clicked at its centre, not invoked directly. An element covering
            // it therefore fails the test.
            Click(button, frames);
        }

        /// <summary>
        /// ExecuteHierarchy climbs from the topmost hit to the first object handling pointer clicks
        /// and returns it. Requiring that object to be the button lets a click land on its label
        /// but fails when anything else catches it. The default 15 frames give the game time to
        /// react.
        /// </summary>
        void Click(Button button, int frames = 15)
        {
            Canvas.ForceUpdateCanvases();
            var data = new PointerEventData(EventSystem.current) { position = Centre(button), button = PointerEventData.InputButton.Left };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            Assert.True(results.Count > 0 && ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, ExecuteEvents.pointerClickHandler) == button.gameObject,
                "Click on " + button.name + " blocked by " + (results.Count > 0 ? results[0].gameObject.name : "nothing"));
            StandIn.RunFrames(frames);
        }

        // Right-click on a button opens its inspector, as a player's right mouse button does.
        void RightClick(string name)
        {
            // Searches only the main canvas, not the overlay, and does not wait or check
            // interactable. First throws when no button matches.
            var button = Field<Canvas>("canvas").GetComponentsInChildren<Button>().First(b => b.name == name || Label(b) == name);
            // ClickAt returns whichever object handled the right click. Requiring it to be the
            // button's object proves nothing on top took it.
            Assert.Equal(button.gameObject, ClickAt(Centre(button), PointerEventData.InputButton.Right));
        }

        // A click at a screen point goes to whatever the event system's raycast finds on top there.
        GameObject ClickAt(Vector2 position, PointerEventData.InputButton which = PointerEventData.InputButton.Left)
        {
            // Forces layout first, for the same reason as OnTop.
            Canvas.ForceUpdateCanvases();
            var data = new PointerEventData(EventSystem.current) { position = position, button = which };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            // Clicking empty space fails here instead of silently doing nothing.
            Assert.NotEmpty(results);
            // The handler is null when nothing up the hit object's hierarchy handles clicks.
            var handler = ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, ExecuteEvents.pointerClickHandler);
            // Ten frames pass before returning, so callers can read state the click changed.
            StandIn.RunFrames(10);
            return handler;
        }

        // One notch of the mouse wheel over the given element.
        void Wheel(Component over, float notches)
        {
            // The wheel delta goes in y only. The achievements test passes -1 per notch to move
            // further down its list.
            var data = new PointerEventData(EventSystem.current) { position = Centre(over), scrollDelta = new Vector2(0, notches) };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            Assert.NotEmpty(results);
            // scrollHandler climbs from the hit to the first scroll handler, so a wheel over a row
            // still reaches the enclosing list.
            ExecuteEvents.ExecuteHierarchy(results[0].gameObject, data, ExecuteEvents.scrollHandler);
            // One frame per notch keeps the OnTop checks between notches current.
            StandIn.RunFrames(1);
        }

        /// <summary>
        /// done is checked before each frame, so waiting stops as soon as it holds. The final
        /// assert checks it again and reports the screen and modal at that moment. For example,
        /// 1800 allows up to 1800 single frames.
        /// </summary>
        void RunUntil(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) StandIn.RunFrames(1);
            Assert.True(done(), "Not reached within " + frames + " frames; screen=" + Screen + " modal=" + ModalId);
        }

        /// <summary>
        /// Read live on every use, so each assertion sees the state after the latest frames.
        /// </summary>
        PortState S => game.State;
        string ProfilePath(string file) => Path.Combine(dir, "persistent", file);
        /// <summary>
        /// Returns the level of the first entry with that id, or 0 when no entry matches. For
        /// example, after one upgrade from an unlocked skill, In(S.skillLevels, skill) gives 2.
        /// </summary>
        static int In(List<PortLevel> list, string id) => list.FirstOrDefault(x => x.id == id)?.level ?? 0;

        /// <summary>
        /// The route most tests share: close the opening modal, start the sandbox, and require the
        /// skill tree screen.
        /// </summary>
        void Sandbox()
        {
            Press("Skip intro");
            Press("Free exploration · Sandbox");
            Assert.Equal("skillTree", Screen);
        }

        /// <summary>
        /// All recorded messages are joined by newlines into the failure text.
        /// </summary>
        void NoErrors() => Assert.True(errors.Count == 0, string.Join("\n", errors));

        [Fact]
        public void TitleScreenOffersTheIntroOnceAndReplaysIt()
        {
            // A first launch shows the welcome screen with the opening modal already open.
            Assert.Equal("welcome", Screen);
            Assert.Equal("opening200", ModalId);
            Press("Skip intro");
            Assert.Null(ModalId);
            // Skipping must store the seen flag in PlayerPrefs.
            Assert.Equal(1, PlayerPrefs.GetInt("brisato.opening.201.seen", 0));
            Assert.Contains(Buttons, b => Label(b) == "Nyras Reise spielen");
            Assert.Contains(Buttons, b => Label(b) == "Free exploration · Sandbox");
            Assert.Contains(Buttons, b => Label(b) == "EINSTELLUNGEN");
            // The intro can still be replayed after it has been marked seen.
            Press("Play intro");
            Assert.Equal("opening200", ModalId);
            Press("Skip intro");
            Assert.Null(ModalId);
            Assert.Equal("welcome", Screen);
            NoErrors();
        }

        [Fact]
        public void SandboxAdventureStartsWithItsDebugResources()
        {
            Sandbox();
            Assert.False(game.IsJourney);
            // Coins, level and stage limit must match the sandbox's debug values.
            Assert.True(S.coins >= 99999999);
            Assert.Equal(100, S.playerLevel);
            Assert.Equal(25, S.maxStageUnlocked);
            // The sandbox profile must be saved as soon as the adventure starts.
            Assert.True(File.Exists(ProfilePath("brisato-vale-port.json")));
            NoErrors();
        }

        [Fact]
        public void JourneyArrivesWithBrisatoAndTheGuideAcknowledgesTheIntro()
        {
            Press("Skip intro");
            Press("Nyras Reise spielen");
            Assert.True(game.IsJourney);
            Assert.Equal("skillTree", Screen);
            // The intro version is 1 on arrival and becomes 2 only after the guide's final step.
            Assert.Equal(1, S.journeyIntroVersion);
            // The arrival scene: Brisato walks in, then speaks her three pages.
            Assert.Equal("brisatoCamp191", ModalId);
            // Three pages: two WEITER, then VERSTANDEN.
            Press("WEITER"); Press("WEITER"); Press("VERSTANDEN");
            Assert.Null(ModalId);
            Press("NYRAS WEGWEISER");
            Assert.Equal("brisatoGuide81", ModalId);
            // ANKUNFT replays the arrival scene from the guide.
            Press("ANKUNFT");
            Assert.Equal("brisatoCamp191", ModalId);
            Press("WEITER"); Press("WEITER"); Press("VERSTANDEN");
            Press("NYRAS WEGWEISER");
            Press("Discovered lessons");
            Assert.Equal("journeyLessons198", ModalId);
            Press("Close");
            Press("NYRAS WEGWEISER");
            // Five pages of the guide come before the button that sets off with Brisato.
            for (int page = 0; page < 5; page++) Press("WEITER");
            Press("MIT BRISATO AUFBRECHEN");
            Press("JAGD VORBEREITEN");
            Assert.Equal(2, S.journeyIntroVersion);
            // The check relies on the saved JSON having no space after the colon. It shows the
            // save happened before the hunt begins.
            Assert.Contains("\"journeyIntroVersion\":2", File.ReadAllText(ProfilePath("brisato-vale-journey.json")));
            Press("Jagd beginnen");
            // The hunt enters combat, and Exit Combat must return to the skill tree.
            Assert.True(S.inCombat);
            Assert.Equal("combat", Screen);
            Press("← Exit Combat");
            Assert.False(S.inCombat);
            Assert.Equal("skillTree", Screen);
            NoErrors();
        }

        [Fact]
        public void CampTreeBuysNodesAndTheSearchOpensTheInspector()
        {
            Sandbox();
            int before = game.Level("attackSpeed");
            // A click on a camp node buys exactly one level.
            Press("Node attackSpeed");
            Assert.Equal(before + 1, game.Level("attackSpeed"));
            // Press fails if no interactable button has that label, so these two lines check both
            // are present and clickable.
            Press("+");
            Press("−");
            // Single fails when no field, or more than one, shows that placeholder.
            var search = Field<Canvas>("canvas").GetComponentsInChildren<InputField>().Single(f => f.placeholder is Text hint && hint.text == "Skill im Baum suchen…");
            // The player clicks into the field and types.
            ClickAt(Centre(search));
            // The text is set directly rather than typed key by key. Ten frames then let the
            // search results appear.
            search.text = "Crit";
            StandIn.RunFrames(10);
            var result = Buttons.First(b => b.name.StartsWith("Search result "));
            // Result buttons carry the node id after the prefix. "Search result x" gives "x".
            string id = result.name.Substring("Search result ".Length);
            int level = game.Level(id);
            Press(result.name);
            // A non-null treeInspector means the inspector is open, and null after Schließen means
            // it closed.
            Assert.NotNull(Field<RectTransform>("treeInspector"));
            Press("Kaufen");
            Assert.Equal(level + 1, game.Level(id));
            Press("Schließen");
            Assert.Null(Field<RectTransform>("treeInspector"));
            // The search centred the found node; a right-click on it opens its inspector again.
            RightClick("Node " + id);
            Assert.NotNull(Field<RectTransform>("treeInspector"));
            NoErrors();
        }

        [Fact]
        public void StageChoiceSetsTheStage()
        {
            Sandbox();
            Press("Select Level");
            Assert.Equal("stages", ModalId);
            // The stage chosen in the modal becomes the current stage.
            Press("Stage 7");
            Assert.Equal(7, S.currentStageLevel);
            NoErrors();
        }

        [Fact]
        public void PlayerSkillsUnlockAndUpgrade()
        {
            Sandbox();
            Press("Player Skills");
            Assert.Equal("skills", ModalId);
            Press("Unlock Skill");
            // Assert.Single requires exactly one unlocked skill and returns it for the level
            // check.
            var skill = Assert.Single(S.unlockedSkills).id;
            // The label includes the 1,000 cost, so changing that text breaks the press.
            Press("Upgrade to Level 2 — 1,000");
            Assert.Equal(2, In(S.skillLevels, skill));
            NoErrors();
        }

        [Fact]
        public void HuntWithBuffMoveTargetedSkillExitAndDeathResult()
        {
            Sandbox();
            Press("Player Skills");
            // Narrows to the one card for focusShot inside "Original modal". This keeps
            // identically named buttons on other cards out of the way, and Single fails on zero or
            // several matches.
            Click(Field<RectTransform>("overlay").Find("Original modal").GetComponentsInChildren<Button>().Single(b => b.name == "Unlock or upgrade" && b.transform.parent.name == "Skill card focusShot"));
            Assert.Equal(1, In(S.unlockedSkills, "focusShot"));
            Press("Close");
            // Buying the first prestige upgrade raises combatChoices to 1. After that, Start
            // Combat is expected to open the buff choice first.
            Press("Prestige Upgrades"); Press("Buy"); Press("Close");
            Assert.Equal(1, game.Level("combatChoices"));
            Press("Start Combat");
            Assert.Equal("buffs", ModalId);
            Assert.True(S.pendingCombatChoice);
            Press("Choose");
            Assert.True(S.inCombat);
            Assert.Equal("combat", Screen);
            Assert.Contains(S.activeCombatBuff, S.buffChoiceIds);
            // A click on the field moves the hunter and spends a move.
            var view = Field<Canvas>("canvas").GetComponentInChildren<PortCombatView>();
            var field = (RectTransform)view.transform;
            // A screen point on the field's horizontal midline, offset by a fraction of its width.
            // For example, .3 lands 30% of the width right of centre.
            Vector2 Spot(float dx) => RectTransformUtility.WorldToScreenPoint(null, field.TransformPoint(field.rect.center + new Vector2(field.rect.width * dx, 0)));
            int moves = S.movementClicks;
            // The combat view itself handles the click, not a child of it.
            Assert.Equal(view.gameObject, ClickAt(Spot(.3f)));
            Assert.Equal(moves - 1, S.movementClicks);
            // The aimed shot is armed by its button and fired by the next click on the field, which spends no move.
            Press("Skill focusShot", 1);
            Assert.Equal("focusShot", S.activeSkill);
            Assert.Equal(view.gameObject, ClickAt(Spot(.1f)));
            Assert.Equal("", S.activeSkill);
            Assert.Equal(moves - 1, S.movementClicks);
            Press("← Exit Combat");
            Assert.False(S.inCombat);
            Assert.Equal("skillTree", Screen);
            // The last stage is far too strong for the sandbox's bare camp: a hunt there ends in death.
            Press("Select Level"); Press("Stage 25");
            Press("Start Combat");
            Press("Choose");
            // Dying at stage 25 must open the death modal within 1800 frames and leave combat.
            RunUntil(() => ModalId == "death", 1800);
            Assert.False(S.inCombat);
            Press("Return to Skill Tree");
            Assert.Null(ModalId);
            Assert.Equal("skillTree", Screen);
            NoErrors();
        }

        [Fact]
        public void AutoHuntStartsAfterItsTutorialWithAnAlly()
        {
            Sandbox();
            // The auto hunt is offered once a prestige has been earned.
            Press("Prestige"); Press("Confirm Prestige"); Press("Choose Stoneguard");
            // Here the first Buy on the camp screen opens the ally shop, and the second Buy inside
            // it recruits.
            Press("Buy");
            Assert.Equal("BuyAlly", ModalId);
            Press("Buy");
            Assert.Single(S.allyUpgrades);
            Press("Close");
            Press("Auto Hunt: OFF");
            Assert.Equal("autoTutorial", ModalId);
            // The checkbox is expected to store AutoTutorialSeen in PlayerPrefs once the tutorial
            // closes.
            Press("☐ Don't show this again");
            Press("Got It! Start Auto-Combat");
            Assert.True(S.autoCombat.active);
            Assert.Equal(1, PlayerPrefs.GetInt("AlbeTec.AutoTutorialSeen", 0));
            // Auto combat runs 30 frames before it is stopped.
            StandIn.RunFrames(30);
            Press("Stop Auto-Combat");
            Assert.False(S.autoCombat.active);
            NoErrors();
        }

        [Fact]
        public void PrestigeThenClassChoiceThenClassTree()
        {
            Sandbox();
            double points = S.prestigePoints;
            Press("Prestige");
            Assert.Equal("prestige", ModalId);
            Press("Confirm Prestige");
            Assert.True(S.prestigePoints > points);
            // Right after prestige, the class stays pending until one is chosen in the classes
            // modal.
            Assert.Equal("PENDING_CLASS_SELECTION", S.currentClass);
            Assert.Equal("classes", ModalId);
            Press("Choose Spiritcaller");
            Assert.Equal("mage", S.currentClass);
            Assert.Null(ModalId);
            Press("Class Skills");
            Assert.Equal("classTree", ModalId);
            // The class tree is checked in the overlay; the main canvas is not searched.
            Assert.Contains(Field<RectTransform>("overlay").GetComponentsInChildren<Button>(), b => b.name == "Node mageGate");
            Press("Fit tree");
            NoErrors();
        }

        [Fact]
        public void PrestigeUpgradeBuysWithPrestigePoints()
        {
            Sandbox();
            double points = S.prestigePoints;
            Press("Prestige Upgrades");
            Assert.Equal("BuyPrestige", ModalId);
            Press("Buy");
            Assert.Single(S.prestigeUpgrades);
            Assert.True(S.prestigePoints < points);
            // Shiny Hunter adds the 5% shiny chance its card promises.
            float shiny = S.shinyChance;
            // Bought through the game directly, not the UI.
            Assert.True(game.BuyPrestige("prestigeShiny"));
            // Precision 4 compares after rounding to four decimals, absorbing float error in the
            // 0.05 sum.
            Assert.Equal(shiny + 0.05f, S.shinyChance, 4);
            NoErrors();
        }

        [Fact]
        public void AllyRecruitedInTheAlliesPanel()
        {
            Sandbox();
            // The first Buy opens the allies panel, and the second recruits the first ally it
            // offers.
            Press("Buy");
            Press("Buy");
            var ally = Assert.Single(S.allyUpgrades);
            Assert.Equal(1, ally.level);
            Press("Close");
            // The recruit must reach the saved sandbox profile.
            Assert.Contains(ally.id, File.ReadAllText(ProfilePath("brisato-vale-port.json")));
            NoErrors();
        }

        [Fact]
        public void AchievementsListClaimsAReward()
        {
            Sandbox();
            Press("Achievements");
            Assert.Equal("achievements", ModalId);
            // The rewards waiting further down the list are reached with the mouse wheel.
            var list = Field<RectTransform>("overlay").GetComponentsInChildren<ScrollRect>().Single();
            // Scrolls one notch at a time, up to 100, until a visible Claim! button appears.
            for (int notch = 0; notch < 100 && !Buttons.Any(b => Label(b) == "Claim!" && OnTop(b)); notch++) Wheel(list, -1f);
            string name = Buttons.First(b => Label(b) == "Claim!" && OnTop(b)).name;
            Press(name);
            Assert.NotEmpty(S.claimedAchievements);
            // The claimed entry must no longer show Claim!.
            Assert.DoesNotContain(Buttons, b => b.name == name && Label(b) == "Claim!");
            // The claimed reward moves to the top of the list with its notification bell, which mutes it.
            string id = S.claimedAchievements[0].id;
            Press("Achievement notifications " + id);
            Assert.Contains(id, S.disabledAchievementIds);
            // The bell's label turns to the muted bell once the id is in disabledAchievementIds.
            Assert.Equal("🔕", Label(Buttons.Single(b => b.name == "Achievement notifications " + id)));
            NoErrors();
        }

        // The game stops with its profile saved, and the player starts it again an hour later.
        void ComeBackLater(string file, string edit = null, string to = null)
        {
            // Destroying the host and resetting StandIn ends the first session before the profile
            // is edited.
            Object.DestroyImmediate(host);
            StandIn.Reset();
            string path = ProfilePath(file);
            string json = File.ReadAllText(path);
            // Pulls the digits after the key. A missing key leaves an empty group, and long.Parse
            // then throws FormatException.
            long saved = long.Parse(System.Text.RegularExpressions.Regex.Match(json, "\"lastSaveTimeUtcTicks\":(\\d+)").Groups[1].Value);
            Assert.True(saved > 0);
            // One hour is 36,000,000,000 ticks of 100 ns. Every occurrence of that exact key and
            // value is moved back by that amount.
            json = json.Replace("\"lastSaveTimeUtcTicks\":" + saved, "\"lastSaveTimeUtcTicks\":" + (saved - TimeSpan.FromHours(1).Ticks));
            // The optional edit must be present in the saved JSON before it is replaced.
            if (edit != null) { Assert.Contains(edit, json); json = json.Replace(edit, to); }
            File.WriteAllText(path, json);
            // Launch adds a new host and components, which read the edited profile.
            Launch();
            // Unlike a first launch, the relaunch is expected to open on welcome with no modal.
            Assert.Equal("welcome", Screen);
            Assert.Null(ModalId);
        }

        [Fact]
        public void OfflineRewardsAreClaimedOnReturn()
        {
            Sandbox();
            ComeBackLater("brisato-vale-port.json");
            Press("Free exploration · Sandbox");
            Assert.Equal("offline", ModalId);
            // At least 3500 of the 3600 shifted seconds must count.
            Assert.True(S.pendingOfflineSeconds >= 3500);
            double coins = S.coins, reward = S.pendingOfflineCoins;
            Press("Claim Rewards");
            Assert.Equal(0, S.pendingOfflineSeconds);
            // Claiming must add exactly the pending coins.
            Assert.Equal(coins + reward, S.coins);
            NoErrors();
        }

        [Fact]
        public void CampSuppliesAreClaimedOnReturnToTheJourney()
        {
            Press("Skip intro");
            Press("Nyras Reise spielen");
            Press("WEITER"); Press("WEITER"); Press("VERSTANDEN");
            // Camp supplies wait for a journey with six hunt defeats; the saved profile is one that has them.
            ComeBackLater("brisato-vale-journey.json", "\"journeyHuntDefeats\":0", "\"journeyHuntDefeats\":6");
            Press("Nyras Reise spielen");
            Assert.Equal("offline", ModalId);
            // Returning with six defeats must offer camp supplies through the offline modal.
            Assert.True(S.journeySupplyOffer);
            double coins = S.coins, supplies = S.pendingOfflineCoins;
            Assert.True(supplies > 0);
            Press("Claim Rewards");
            Assert.False(S.journeySupplyOffer);
            // Claiming must clear the offer and add exactly the supplies shown.
            Assert.Equal(coins + supplies, S.coins);
            NoErrors();
        }
    }
}
