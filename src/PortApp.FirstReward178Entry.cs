/*
 * Builds several PortApp interface pieces: the first-path tutorial card, the Achievements panel
 * entry, a command-line isolation setup, and the shared modal window with its catalog, stage,
 * skill and prestige screens. The Achievements entry is created once by BuildAchievementsEntry178.
 * RefreshFirstReward178 then finds it again through achievementsCount's parent, rewrites its text
 * and colours, and rebinds its click handler whenever the game, state, screen root, profile,
 * journey flag, language or reward id changes. Modal and CloseModal keep modalId and overlay in
 * step, and FirstRewardHub178 reads both to hide the reward shortcut while a modal is open.
 * Purchase buttons go through Act with a callback that rebuilds the same modal.
 */
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour {
    /// <summary>
    /// Returns false outside combat unless the skill-tree screen is showing, RunGeneration is above
    /// zero and the run has not started. In combat the card sits at the right edge at a fixed 204
    /// by 252. On the camp screen it is centred and limited to 640 wide. For example, Width 1920
    /// gives min(640, 1300) = 640 and x = 960 - 320 = 640.
    /// </summary>
    bool TryRenderFirstPathCard170(PortTutorialSnapshot132 snapshot, string signature) {
        PortState state = game.State;
        bool inCombat = state.inCombat;
        if (!inCombat && (currentScreen != "skillTree" || snapshot.RunGeneration <= 0 || snapshot.RunStarted))
            return false;
        // The combat branch also refreshes the shared health line so that it shows the same click
        // count as the card.
        if (inCombat && healthText != null)
            healthText.text = Mathf.CeilToInt(state.currentHealth) + "/" + Mathf.CeilToInt(state.maxHealth) + "      Klicks: " + state.movementClicks + "/" + state.maxMovementClicks;
        float width = inCombat ? 204f : Mathf.Min(640f, Width - 620f), height = inCombat ? 252 : 152;
        float x = inCombat ? Width - 212f : Width / 2f - width / 2f, y = inCombat ? 340f : Height - 440f;
        var card = PortWidgets.Shape(screenRoot, inCombat ? "Tutorial132 current action" : "First path return170", x, y, width, height, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.AmberDark, 1.5f);
        // The card is stored in tutorialCard132 before the guard below is built, so the guard
        // captures this card instance.
        card.raycastTarget = true; tutorialCard132 = card.rectTransform;
        card.gameObject.AddComponent<PortFirstPathCard170>().signature = signature;
        if (inCombat) {
            // Exactly zero clicks switches the heading colour and body text to the exhausted
            // wording.
            bool exhausted = state.movementClicks == 0;
            PortWidgets.Text(card.transform, "First path movement heading170", exhausted ? "No movement clicks left" : "You choose the path.", 12f, 12f, width - 24f, 57f, 16, exhausted ? PortWidgets.Amber : PortWidgets.TealLight, TextAnchor.UpperLeft, true);
            PortWidgets.Text(card.transform, "First path movement remaining170", state.movementClicks + " / " + state.maxMovementClicks, 12f, 76f, width - 24f, 36f, 28, Color.white, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(card.transform, "First path movement body170", exhausted ? "Brisato keeps attacking. Your movement clicks refill when the next hunt starts." : "Click clear ground. One destination uses one movement click.", 12f, 124f, width - 24f, 116f, 16, PortWidgets.Muted);
        } else {
            Texture2D sprites = Resources.Load<Texture2D>("Redesign/brisato-sheet-final");
            var brisato = PortWidgets.Picture(card.transform, "First path returned Brisato170", sprites, 10f, 18f, 105f, 105f);
            // Unity's uvRect origin is bottom-left, so x 0, y 2/3, width 1/4 and height 1/3 select
            // the top-left cell of a four-by-three sprite sheet.
            brisato.uvRect = new Rect(0f, 0.666667f, 0.25f, .333333f);
            PortWidgets.Text(card.transform, "First path return heading170", "Back at camp", 126f, 10f, width - 138f, 30f, 22, PortWidgets.Amber, TextAnchor.MiddleLeft, true);
            PortWidgets.Text(card.transform, "First path return voice170", "Choose your next improvement, then try another hunt.", 126f, 45f, width - 138f, 53f, 16, Color.white);
            // The guard captures this app, game, state, path, practice model, snapshot generation
            // and card, and both buttons below call its methods.
            var guard = new TutorialPracticeGuard { app=this, owner=game, state=state, path=TutorialPath132(), model=tutorialPractice132, generation=snapshot.Generation, card=tutorialCard132 };
            PortWidgets.Button(card.transform, "First path equipment170", "View blade", 126f, 108f, 230f, 32f, guard.OpenSwordInspector, PortWidgets.Teal, PortWidgets.TealDark, 14);
            // The extra movement button appears only while the "movementClicks1" level is still
            // zero.
            if (game.Level("movementClicks1") == 0) PortWidgets.Button(card.transform, "First path movement path170", "MEHR BEWEGUNG", 368f, 108f, width - 380f, 32f, guard.ShowMovementPath, PortWidgets.TealDark, size:14);
        }
        AlignFirstPathText170(card.transform); return true;
    }

    /// <summary>
    /// Any single condition is enough. The kill_10 progress check counts only when the game uses
    /// ground loot, and it compares against that catalog entry's unlockLevel.
    /// </summary>
    bool AchievementsVisible199() => game.State.playerLevel >= 2 || game.Access(PortJourneyFeature.Chronicle).Available || game.Level("bow") > 0 || game.Level("dagger") > 0 || game.State.achievementStats.upgradesPurchased >= 5 || (game.UsesGroundLoot && game.AchievementProgress("kill_10") >= PortCatalog.Find("kill_10").unlockLevel);
    string EarlyAchievementCoinText202(string id) => PortWidgets.Number(game.EarlyAchievementCoins202(id)) + " " + PortLocalization142.Translate("Coins");
    /// <summary>
    /// The title button is created without an action and with a fully transparent colour;
    /// RefreshFirstReward178 adds the real click listener. The original title colour and both
    /// alignByGeometry values are saved so the refresh can restore them when no reward is ready.
    /// </summary>
    void BuildAchievementsEntry178() {
        var panel = Panel("Achievements", Width - 270f, 20f, 250f, 84f);
        var entry = panel.gameObject.AddComponent<PortFirstReward178Entry>();
        entry.Button = PortWidgets.Button(panel.transform, "Achievements title", "Achievements", 12f, 7f, 226f, 31f, null, new Color(0, 0, 0, 0), size:16);
        entry.Title = entry.Button.GetComponentInChildren<Text>();
        entry.OriginalTitleColor = entry.Title.color;
        entry.OriginalTitleAlign = entry.Title.alignByGeometry;
        // achievementsCount doubles as the entry's Detail. The refresh uses it to find the panel
        // and rejects the entry if the two ever differ.
        achievementsCount = PortWidgets.Text(panel.transform, "Claimed achievements", "", 17f, 45f, 218f, 26f, 14, PortWidgets.Muted, TextAnchor.MiddleLeft);
        entry.Detail = achievementsCount;
        entry.OriginalDetailAlign = entry.Detail.alignByGeometry;
        RefreshFirstReward178();
    }
    /// <summary>
    /// Any exception from resolving the path yields null, and a null profile still compares equal
    /// to a null stored profile in the refresh.
    /// </summary>
    string FirstRewardProfile178() { try { return game != null ? Path.GetFullPath(game.ProfileSavePath) : null; } catch { return null; } }
    /// <summary>
    /// True only on the idle skill-tree hub. This rules out combat, auto-combat, a pending combat
    /// choice, pending class selection, a busy display, an overlay, or a non-empty modalId.
    /// </summary>
    bool FirstRewardHub178() => game != null && game.State != null && currentScreen == "skillTree" && game.State.screen == "tree" && !game.State.inCombat && !game.State.autoCombat.active && !game.State.pendingCombatChoice && game.State.currentClass != "PENDING_CLASS_SELECTION" && !DisplayBusy119 && overlay == null && string.IsNullOrEmpty(modalId);
    /// <summary>
    /// Priority order: kill_10, then upgrade_5, then the first qualifying entry in catalog order.
    /// Returns null when off the hub, outside journey mode, or when journeyIntroVersion is not 2.
    /// </summary>
    string FirstRewardId178() {
        if (!FirstRewardHub178() || !game.IsJourney || game.State.journeyIntroVersion != 2) return null;
        if (HasUnclaimedReward("kill_10")) return "kill_10";
        if (HasUnclaimedReward("upgrade_5")) return "upgrade_5";
        foreach (PortDef d in PortCatalog.Achievements) if (HasUnclaimedReward(d.id)) return d.id;
        return null;
    }
    /// <summary>
    /// Qualifies when the id exists in the catalog, has the "achievement" category, its game level
    /// is zero, and its progress has reached unlockLevel.
    /// </summary>
    bool HasUnclaimedReward(string id) { var d=PortCatalog.Find(id); return d!=null && d.category=="achievement" && game.Level(id)==0 && game.AchievementProgress(id)>=d.unlockLevel; }
    bool FirstRewardInputFocused178() => (treeSearch != null && treeSearch.isFocused) || (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponentInParent<InputField>() != null);
    /// <summary>
    /// Returns false for a null or inactive transform. Otherwise it walks up every ancestor and
    /// fails on any enabled CanvasGroup whose alpha is below 0.99, that is not interactable, or
    /// that does not block raycasts.
    /// </summary>
    static bool FirstRewardGroups178(Transform at) { if (at == null || !at.gameObject.activeInHierarchy) return false; while (at!=null) { foreach (var g in at.GetComponents<CanvasGroup>()) if (g.isActiveAndEnabled && (g.alpha < .99f || !g.interactable || !g.blocksRaycasts)) return false; at = at.parent; } return true; }
    /// <summary>
    /// Text and colours are rewritten on every call. The click handler is rebuilt only when the
    /// captured context differs, which keeps repeated refreshes from stacking listeners.
    /// </summary>
    void RefreshFirstReward178() {
        if (game == null || game.State == null || screenRoot == null || achievementsCount == null) return;
        Transform panel = achievementsCount.transform.parent; var e = panel != null ? panel.GetComponent<PortFirstReward178Entry>() : null;
        // Gives up silently unless the panel is still wired exactly as BuildAchievementsEntry178
        // left it and sits directly under the current screen root.
        if (e == null || !e.isActiveAndEnabled || panel.parent != screenRoot || e.Button == null || e.Title == null || e.Detail != achievementsCount || e.Button.transform.parent != panel || !panel.gameObject.activeInHierarchy) return;
        string id = FirstRewardId178(), profile = FirstRewardProfile178(), language = PortLocalization142.Language;
        bool ready = id != null; e.Title.text = ready ? "View earned reward" : "Achievements";
        // With no ready reward the detail shows the claimed count, for example "3 / 20 Claimed"
        // when three of twenty catalog achievements are claimed.
        e.Detail.text = id == "kill_10" ? "First hunt · 100 coins" : id == "upgrade_5" ? (game.UsesGroundLoot ? EarlyAchievementCoinText202(id) : "5 upgrades · 300 coins") : (ready ? DisplayName(PortCatalog.Find(id)) : game.State.claimedAchievements.Count + " / " + PortCatalog.Achievements.Length + " Claimed");
        e.Title.color = ready ? PortWidgets.Amber : e.OriginalTitleColor; e.Detail.color = ready ? PortWidgets.Amber : PortWidgets.Muted;
        // Geometry alignment is forced on while a reward is ready and otherwise falls back to the
        // saved originals.
        e.Title.alignByGeometry = ready || e.OriginalTitleAlign; e.Detail.alignByGeometry = ready || e.OriginalDetailAlign;
        // A null Route forces the first binding. The profile path is compared case-insensitively,
        // and every other field must match exactly.
        if (e.Route != null && e.Owner == game && e.State == game.State && e.Root == screenRoot && string.Equals(e.Profile, profile, StringComparison.OrdinalIgnoreCase) && e.Journey == game.IsJourney && e.Language == language && e.RewardId == id) return;
        if (e.Route != null) e.Button.onClick.RemoveListener(e.Route);
        // Generation is bumped on each rebind, so any closure holding an older number becomes a
        // no-op.
        e.Owner = game; e.State = game.State; e.Root = screenRoot; e.Profile = profile; e.Journey = game.IsJourney; e.Language = language; e.RewardId = id; e.Ready = ready; e.Generation++;
        // These locals freeze the values at bind time. The closure compares them against live
        // fields, while e.Generation is still read live through e.
        var owner = e.Owner; var state = e.State; var root = e.Root; var button = e.Button; var detail = e.Detail; bool journey = e.Journey; int generation = e.Generation;
        // The hub state and wiring are checked again at click time, because the screen may have
        // changed since the last refresh.
        e.Route = () => { if (FirstRewardHub178() && owner == game && state == game.State && root == screenRoot && button != null && button.transform.parent == panel && detail == achievementsCount && journey == game.IsJourney && generation == e.Generation) { ShowAchievements(id); } };
        e.Button.onClick.AddListener(e.Route);
    }
    /// <summary>
    /// Runs only when "-portFirstReward178Only" is passed. It fails with InvalidOperationException
    /// unless this is a player build, "-portSmoke" is followed by a path, and exactly one argument
    /// begins with "-port" and ends with "Only", which counts the flag itself.
    /// </summary>
    void InitializeFirstReward178Isolation() {
        string[] args = Environment.GetCommandLineArgs(); if (!args.Contains("-portFirstReward178Only")) return;
        int i = Array.IndexOf(args, "-portSmoke"); Reward178Require(!Application.isEditor && i >= 0 && i + 1 < args.Length && args.Count(a => a.StartsWith("-port", StringComparison.Ordinal) && a.EndsWith("Only", StringComparison.Ordinal)) == 1, "one explicit native scope/output");
        // The Logs root ends with a separator so the prefix test cannot match a sibling folder
        // whose name only starts with "Logs".
        string output = Path.GetFullPath(args[i + 1]), logs = Path.GetFullPath(Path.Combine(Application.dataPath, "../../../../Logs")) + Path.DirectorySeparatorChar;
        // The output must be inside that Logs folder and either not exist yet or be empty.
        Reward178Require(output.StartsWith(logs, StringComparison.OrdinalIgnoreCase) && (!Directory.Exists(output) || !Directory.EnumerateFileSystemEntries(output).Any()), "new empty workspace Logs output");
        // A GUID in the file name gives each run a new startup profile, and SavePathOverride
        // points the game's saves at it.
        Directory.CreateDirectory(output); rewardOutput178 = output; rewardStartup178 = Path.Combine(output, "reward178-startup-" + Guid.NewGuid().ToString("N") + ".profile.json"); game.SavePathOverride = rewardStartup178;
    }
    static void Reward178Require(bool value, string reason){ if(!value) throw new InvalidOperationException("PORT_FIRST_REWARD178_FAILED: " + reason); }

    /// <summary>
    /// Before building, this cancels pressure-vent input, suspends the frost window, closes any
    /// open modal and hides the tooltip. The size is clamped to 95% of the width and 90% of the
    /// height, then centred; Width 1000 gives min(1100, 950) = 950 at x 25.
    /// </summary>
    RectTransform Modal(string title, string id, float width=1100f, float height=690f, bool close=true) {
        if(game != null){ game.CancelPressureVentInput(game.PressureVent.RunToken); SuspendFrostWindow126(); }
        CloseModal(); HideTooltip(); modalId=id; overlay = PortWidgets.Fill(canvas.transform, "Modal " + id); overlay.gameObject.AddComponent<Image>().color = new Color(.02f,.035f,.03f,.89f);
        width = Mathf.Min(width, Width * .95f); height = Mathf.Min(height, Height * .9f); var win=PortWidgets.Shape(overlay, "Original modal", (Width-width)/2, (Height-height)/2, width, height, PortWidgets.PanelTop, PortWidgets.PanelBottom, 18f, PortWidgets.TealLight, 2f);
        PortWidgets.Text(win.transform, "Modal title", title, 25, 17, width-50, 48, 28, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
        if(close) PortWidgets.Button(win.transform, "Close", "Close", width/2-75, height-58, 150, 40, CloseModal, PortWidgets.Rust, PortWidgets.AmberDark, 16);
        PortModalMotion.Show(win.transform); return win.rectTransform;
    }
    /// <summary>
    /// The overlay is deactivated before Destroy because Unity defers destruction to the end of the
    /// frame. A pending focus is cancelled only when the "buffs" modal closes. Resetting modalId to
    /// "" lets FirstRewardHub178 pass again.
    /// </summary>
    void CloseModal() { ClosingDisplay119(); CloseFocusDraft112(); if(modalId=="buffs" && game!=null && game.PendingFocus112) game.CancelPendingFocus112(); if(overlay!=null){ overlay.gameObject.SetActive(false); Destroy(overlay.gameObject); } overlay=null; modalId=""; }

    /// <summary>
    /// Ally and prestige purchases first require their journey feature, and the method name doubles
    /// as the modal id.
    /// </summary>
    void CatalogModal(string title, PortDef[] defs, string method) {
        if(method=="BuyAlly" && !RequireFeature81(PortJourneyFeature.Allies)) return;
        if(method=="BuyPrestige" && !RequireFeature81(PortJourneyFeature.Prestige)) return;
        RectTransform win=Modal(title, method, Mathf.Min(1440f, Width*.9f), Height*.9f);
        // For example, modalWidth 1440 gives floor(1390 / 320) = 4 columns and cardWidth (1390 -
        // 45) / 4 = 336.25; the Max call keeps at least one column.
        float modalWidth=win.rect.width; int columns=Mathf.Max(1,Mathf.FloorToInt((modalWidth-50)/320)); float cardWidth=(modalWidth-50-(columns-1)*15)/columns, cardHeight=200f;
        // The content height is the number of rows times the 215-pixel row stride, with rows
        // rounded up.
        var scroll=PortWidgets.Scroll(win,"Catalog scroll",25,83,modalWidth-50,win.rect.height-160,Mathf.CeilToInt(defs.Length/(float)columns)*(cardHeight+15));
        for(int i=0;i<defs.Length;i++){ var d=defs[i]; int lvl=Level(d.id); var card=PortWidgets.Shape(scroll,"Card " + d.id,(i%columns)*(cardWidth+15),(i/columns)*(cardHeight+15),cardWidth,cardHeight,PortWidgets.PanelTop,PortWidgets.PanelBottom,12f,lvl>0?PortWidgets.TealLight:PortWidgets.AmberDark,1.5f);
            // Ally cards try a portrait first and fall back to the icon, then the emoji, then an
            // empty string.
            if(d.category!="ally" || !PortWidgets.AllyPortrait(card.transform, d.id, 12, 6, 44, 44)) PortWidgets.Text(card.transform, "Catalog icon", d.icon ?? d.emoji ?? "",16,12,38,32,26,null,TextAnchor.MiddleCenter);
            PortWidgets.Text(card.transform, "Name", DisplayName(d), 57,12,cardWidth-73,32,18,null,TextAnchor.MiddleCenter,true);
            PortWidgets.Text(card.transform, "Description", d.desc,16,52,cardWidth-32,70,14,PortWidgets.Muted,TextAnchor.MiddleCenter);
            string currency = (d.category=="ally" ? "Boss Tokens" : d.category=="prestige" ? "Prestige Points" : "Coins");
            string cost=d.category=="ally" ? d.bossTokenCost + " Boss Tokens + " + d.baseCost + " Prestige Points" : currency + ": " + PortWidgets.Number(Cost(d.id));
            // The yumii card replaces its cost with claim progress while fewer than ten
            // achievements are claimed.
            if(d.id=="yumii" && game.State.claimedAchievements.Count < 10) cost="Claim " + game.State.claimedAchievements.Count + " / 10 achievements";
            PortWidgets.Text(card.transform, "Cost", "Level: " + lvl + "/" + d.maxLevel + "   |   " + cost,16,126,cardWidth-32,34,13,PortWidgets.Amber,TextAnchor.MiddleCenter);
            bool storyLocked=d.category=="ally" && game.RecruitStageLocked198(d) && lvl==0;
            string captured=d.id;
            // The button label takes precedence in this order: a story-locked ally shows its stage
            // requirement, then max level, then Upgrade or Buy. Act receives a callback that
            // rebuilds this modal with the same arguments.
            var button=PortWidgets.Button(card.transform,"Purchase",storyLocked ? StageRequired198(game.RecruitStage198(d)) : (lvl>=d.maxLevel ? "MAX LEVEL" : (lvl>0?"Upgrade":"Buy")),16,161,cardWidth-32,30,()=> {
                Act(method,captured,()=>CatalogModal(title,defs,method));
            },size:14);
            button.interactable=Flag("CanBuy",d.id);
        }
        // A visible notice is repositioned and raised so that it stays above the new overlay.
        if(notice!=null && notice.gameObject.activeInHierarchy){ PositionNotice(); RaiseNotice(); }
    }

    void ShowStages() {
        // Journey games use their own stage selector instead of this fixed grid.
        if(game.IsJourney){ BuildJourneyStageSelector(); return; }
        RectTransform win=Modal("Select Level","stages",1050,700); var scroll=PortWidgets.Scroll(win,"Level grid",25,87,1000,520,620);
        // Draws twenty-five buttons in five columns; stage 7 lands at column 1, row 1, which is
        // (197, 117). Stages above maxStageUnlocked are disabled, and the current stage is drawn
        // in amber.
        for(int i=1;i<=25;i++){ int n=i; var s=PortWidgets.Button(scroll,"Stage " + n,"Stage " + n + "\n" + PortCatalog.BossNames[i-1],(i-1)%5*197,(i-1)/5*117,182,102,()=>SelectStageFromUi(n),n==game.State.currentStageLevel?PortWidgets.AmberDark:PortWidgets.Teal,size:15); s.interactable=n<=game.State.maxStageUnlocked; }
    }
    void ShowSkills() {
        if(!RequireFeature81(PortJourneyFeature.Skills)) return;
        // Class ultimates are added only for the three listed ids, and only once their level is
        // above zero. The number of columns comes from the content width divided by 315, with a
        // minimum of one.
        var defs=PortCatalog.Skills.Concat(PortCatalog.ClassSkills.Where(d=>(d.id=="warriorwhirlwind" || d.id=="meteorStorm" || d.id=="perfectShot") && Level(d.id)>0)).ToArray(); RectTransform win=Modal("Player Skills","skills",Mathf.Min(1440f, Width*.9f),Height*.9f); float modalWidth=win.rect.width, contentWidth=modalWidth-72; int columns=Mathf.Max(1,Mathf.FloorToInt(contentWidth/315)); float cardWidth=(contentWidth-(columns-1)*15)/columns;
        PortWidgets.Text(win,"Your Level","Your Level: " + game.State.playerLevel,25,67,modalWidth-50,30,16,PortWidgets.Amber,TextAnchor.MiddleCenter);
        float viewportHeight=win.rect.height-218f; int rows=Mathf.CeilToInt(defs.Length/(float)columns); var scroll=PortWidgets.ScrollVisible(win,"Player skills grid",25,110,modalWidth-50,viewportHeight,rows*275);
        // The scroll hint appears only when the rows, at 275 pixels each, are taller than the
        // viewport.
        if(rows*275>viewportHeight) PortWidgets.Text(win,"More skills below","↓  Scroll to see the remaining skills",30,win.rect.height-100,modalWidth-60,25,14,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
        // Class skills always count as unlocked, and other skills need a positive unlockedSkills
        // entry. The displayed level is never below 1.
        for(int i=0;i<defs.Length;i++){ var d=defs[i]; bool tree=d.category=="classSkill", unlocked=tree || In(game.State.unlockedSkills,d.id)>0; int lvl=Mathf.Max(1,In(game.State.skillLevels,d.id));
            var card=PortWidgets.Shape(scroll,"Skill card " + d.id,(i%columns)*(cardWidth+15),(i/columns)*275,cardWidth,260,PortWidgets.PanelTop,PortWidgets.PanelBottom,12f,unlocked?PortWidgets.TealLight:PortWidgets.AmberDark,1.5f);
            PortWidgets.Text(card.transform,"Icon",d.icon,15,5,cardWidth-30,55,40,null,TextAnchor.MiddleCenter);PortWidgets.Text(card.transform,"Skill name",DisplayName(d)+(unlocked?" Lv"+lvl:""),15,65,cardWidth-30,30,18,null,TextAnchor.MiddleCenter,true);PortWidgets.Text(card.transform,"Effect",d.desc+"\n"+SkillEffectText(d.id,lvl),15,103,cardWidth-30,75,13,PortWidgets.Muted,TextAnchor.MiddleCenter);PortWidgets.Text(card.transform,"Requirements",tree?"Class Ultimate | Cooldown: 45s":"Unlock at Level " + d.unlockLevel + " | Cooldown: " + d.cooldown + "s",15,182,cardWidth-30,30,12,PortWidgets.Muted,TextAnchor.MiddleCenter);
            // An upgrade costs 1000 times the current level and needs that many coins below max
            // level; unlocking needs the unlock level. Each action reopens ShowSkills afterwards.
            string captured=d.id;var b=PortWidgets.Button(card.transform,"Unlock or upgrade",unlocked?(lvl>=d.maxLevel?"MAX LEVEL":"Upgrade to Level " + (lvl+1) + " — " + PortWidgets.Number(1000*lvl)):(game.State.playerLevel>=d.unlockLevel?"Unlock Skill":"Locked (Level " + d.unlockLevel + ")"),15,222,cardWidth-30,28,()=> { Act(unlocked?"UpgradeSkill":"UnlockSkill",captured,ShowSkills); },unlocked?PortWidgets.Teal:PortWidgets.AmberDark,size:13);b.interactable=unlocked?lvl<d.maxLevel && game.State.coins>=1000*lvl:game.State.playerLevel>=d.unlockLevel; }
    }
    /// <summary>
    /// For example, freezeSkill at level 5 gives "Freeze for 4.0s, boss 75% slower". echoGuard uses
    /// integer division, so levels 1 and 2 both give 2 charges. Unknown ids give an empty string.
    /// </summary>
    static string SkillEffectText(string id,int level)=>id switch {"freezeSkill"=>"Freeze for " + (3f+level*.2f).ToString("0.0") + "s, boss " + (60+level*3) + "% slower","focusShot"=>(110+level*15) + "% damage, +" + (level*5) + "% crit chance","echoGuard"=>(2+level/3) + " charges, -" + (1f+level*.1f).ToString("0.0") + "s cooldown per hit","healSkill"=>"Heal " + (40+level*5) + "% max HP","shockwave"=>(200+level*30) + "% weapon damage, " + (200+level*15) + " range","voidBlast"=>(120+level*15) + "% damage to all enemies, +" + (50+level*10) + "% vs bosses","meteor"=>(5f+level*.5f).ToString("0.0") + "x impact, " + (30+level*5) + "% DoT field","chainLightning"=>"Hit " + (5+level) + " targets for " + (80+level*5) + "% damage each","invincible"=>"Invincible for " + (3f+level*.3f).ToString("0.0") + "s","deathMark"=>"Execute if <" + (30+level*2) + "% HP, else " + (5f+level*.5f).ToString("0.0") + "x damage",_=>""};
    void ShowPrestige() {
        if(!RequireFeature81(PortJourneyFeature.Prestige)) return;
        // A null result from GetPrestigeGain becomes an empty string in the sentence. Journey mode
        // shows German text that lists what is reset and what is kept.
        RectTransform win=Modal("Prestige","prestige",640,380); PortWidgets.Text(win,"Prestige information",game.IsJourney ? "Du erhältst " + Call("GetPrestigeGain")?.ToString() + " Prestige-Punkte.\n\nNeu: Level1, Etappe1, Coins und dein Waffen-/Skillaufbau.\nErhalten: Chronik-Entdeckungen, Verbündete, Materialien und Prestige-Upgrades." : "You will gain " + Call("GetPrestigeGain")?.ToString() + " Prestige Points\n\nCurrent Level: " + game.State.playerLevel + "\n\nThis will reset all progress except Prestige Upgrades!",35,92,570,150,18,null,TextAnchor.MiddleCenter);
        PortWidgets.Button(win,"Confirm Prestige","Confirm Prestige",160,249,320,48,()=> {
            // A null result from Prestige counts as false. Only a true result switches to the
            // skill tree and opens class selection.
            if(Convert.ToBoolean(Call("Prestige") ?? false)) { ShowScreen("skillTree"); ShowClassSelection(); }
        },PortWidgets.Teal,PortWidgets.TealDark,18);
    }
}
}
