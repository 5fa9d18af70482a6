/*
 * Runs the PortApp lifecycle on one Unity object. Start binds the PortGame component and runs a
 * fixed series of isolation initializers. It then builds the journal, excavation, trail and legacy
 * helpers and a screen-space overlay canvas with input, and opens the welcome screen. Update
 * drives the per-frame ticks, picks the screen from game state, refreshes the interface five times
 * a second and routes Escape. Call reaches PortGame's public methods by reflection and reloads the
 * helpers after a successful start. ShowScreen tears down the current widget tree and resets every
 * cached widget reference before building the next screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {

        /// <summary>
        /// Returns at once unless -portWeaponAnimation193Only is on the command line. Otherwise it
        /// demands a standalone build with the expected company and product names, a value after
        /// -portSmoke, and exactly one argument of the form -port…Only. The value after -portSmoke
        /// must then resolve to a directory under the Logs root that is missing or empty. That
        /// directory becomes the output folder, and a new profile file inside it redirects the
        /// game's saves.
        /// </summary>
        private void InitializeWeaponAnimation193Isolation()
        {
            string[] commandLine = Environment.GetCommandLineArgs();
            if (!commandLine.Contains("-portWeaponAnimation193Only"))
            {
                return;
            }

            // This is -1 when -portSmoke is absent, and the separator >= 0 test below fails in
            // that case before anything indexes past it.
            int separator = Array.IndexOf(commandLine, "-portSmoke");
            // Exactly one -portWeapon204 switches the product name the build must carry; zero or
            // several copies keep the Waffen 193 name.
            bool isolated204 = commandLine.Count(
                                   argument => argument == "-portWeapon204") == 1;

            bool ownWindowsEdition =
                !Application.isEditor &&
                Application.companyName == "BrisatoValePlaytest" &&
                Application.productName == (isolated204
                    ? "Brisato Vale - Aufbruch 194"
                    : "Brisato Vale - Waffen 193") &&
                separator >= 0 && separator + 1 < commandLine.Length &&
                commandLine.Count(
                    argument => argument.StartsWith("-port", StringComparison.Ordinal) &&
                                argument.EndsWith("Only", StringComparison.Ordinal)) == 1;
            // The throw leaves Start, so every initializer and all the interface setup after the
            // current call are skipped.
            RequireWeapon193(
                ownWindowsEdition,
                "one owned Windows edition");

            // The guard above already required separator + 1 to be in range, so this index cannot
            // run past the arguments.
            string fullPath = Path.GetFullPath(commandLine[separator + 1]);
            // The appended separator makes the prefix test match only real children of Logs. A
            // path such as ..\LogsOld\run fails, while ..\Logs\run passes.
            string logsRoot = Path.GetFullPath(Path.Combine(
                                    Application.dataPath, "../../../../Logs")) +
                                Path.DirectorySeparatorChar;
            // The prefix match ignores case. A directory that already exists passes only when it
            // has no files and no subfolders.
            RequireWeapon193(
                fullPath.StartsWith(logsRoot, StringComparison.OrdinalIgnoreCase) &&
                (!Directory.Exists(fullPath) ||
                 !Directory.EnumerateFileSystemEntries(fullPath).Any()),
                "fresh QA directory");
            // This has no effect if the empty directory already exists.
            Directory.CreateDirectory(fullPath);
            weaponOutput193 = fullPath;
            // The N format writes the Guid as 32 hex digits without hyphens, so each run gets its
            // own profile file name.
            weaponProfile193 = Path.Combine(fullPath,
                                string.Format("weapon193-{0:N}.profile.json",
                                              Guid.NewGuid()));
            // This must run after game is assigned in Start, because it writes to that component.
            game.SavePathOverride = weaponProfile193;
        }

        static void RequireWeapon193(bool yes, string reason)
        {
            if (!yes)
            {
                throw new InvalidOperationException(
                    "Waffen193: " + reason);
            }
        }

        /// <summary>
        /// Sibling order sets the drawing order. The landscape, trail scene and firelight are
        /// layered under root, the contrast shade comes next on screenRoot, and the menu is created
        /// last so it draws on top.
        /// </summary>
        void BuildWelcome196()
        {
            RectTransform root = PortWidgets.Fill(screenRoot,
                                                 "Living landscape200");
            root.pivot = new Vector2(0.5f, 0.5f);
            var backdrop = PortWidgets.Fill(root,
                                            "Living welcome backdrop")
                               .gameObject.AddComponent<PortBackdrop>();
            backdrop.welcome = true;
            backdrop.UseLandscape("Redesign/welcome-trail196");
            PortWidgets.Fill(root, "Welcome trail scene")
                      .gameObject.AddComponent<PortWelcomeTrail196>().Build();
            PortOpeningAtmosphere200 weather =
                PortWidgets.Fill(root, "Welcome firelight200")
                           .gameObject.AddComponent<PortOpeningAtmosphere200>();
            weather.AnimateLandscape(root, backdrop.mainTexture);
            // The shade is parented to screenRoot rather than root, so it covers the whole
            // landscape stack but stays under the menu.
            PortWidgets.Fill(screenRoot, "Welcome contrast200")
                      .gameObject.AddComponent<PortWelcomeShade200>();

            // MenuHeight is used only to place the menu vertically; the menu rectangle itself is
            // 329 high. At 1600x900 the menu is 532 wide at x = 120, and topMargin = max(28, (900
            // - 317) * 0.43) ≈ 250.7.
            const float MenuHeight = 317f;
            float width = Mathf.Min(532f, Width * 0.45f);
            float x = Width * 0.075f;
            float topMargin = Mathf.Max(28f, (Height - MenuHeight) * 0.43f);
            RectTransform menu = PortWidgets.Rect(screenRoot, "Welcome actions200",
                                                  x, topMargin, width, 329f);
            menu.gameObject.AddComponent<CanvasGroup>();
            // At a width of 532 the font size is min(94, floor(532 * 0.17)) = 90.
            Shadow shadow = PortWidgets.Text(menu, "Game title", "BRISATO VALE",
                                        0, 20, width, 108,
                                        Mathf.Min(94, Mathf.FloorToInt(width * 0.17f)),
                                        new Color(1f, .873f, .654f),
                                        TextAnchor.MiddleLeft, heavy: true)
                           .gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(.02f, .023f, .02f, .78f);
            shadow.effectDistance = new Vector2(2, -3);
            PortWidgets.Shape(menu, "Title divider", 0, 128, width * 0.81f, 2,
                              PortWidgets.AmberDark, PortWidgets.AmberDark);
            // The small bar sits on the divider line, and AnimateTitle receives the divider's
            // width of 0.81 * width as its travel span.
            PortShape titleLight = PortWidgets.Shape(menu, "Title light sweep200",
                                                  0, 127, 52, 4,
                                                  new Color(1f, .84f, .40f, .8f),
                                                  PortWidgets.AmberDark,
                                                  radius: 2);
            weather.AnimateTitle(titleLight, width * 0.81f);
            // BeginProfile(true) opens the story journey; the secondary button below passes false
            // for sandbox mode.
            PortShape primary = PortWidgets.Button(menu, "Start Journey",
                                                   "Nyras Reise spielen", 0, 157, width, 64,
                                                   () => BeginProfile(true),
                                                   new Color(.63f, .38f, .16f),
                                                   new Color(.30f, .15f, .088f),
                                                   23).GetComponent<PortShape>();
            primary.borderColor = new Color(.87f, .67f, .35f, .94f);
            primary.borderWidth = 1.5f;
            PortWidgets.Button(menu, "Start Adventure",
                               "Free exploration · Sandbox", 0, 233, width, 43,
                               () => BeginProfile(false),
                               new Color(.09f, .20f, .19f),
                               PortWidgets.PanelBottom, 17);
            // Two buttons share one row with a 12-unit gap. At a width of 532 each is 260 wide,
            // and the second starts at x = 272.
            float choiceWidth = (width - 12) * 0.5f;
            PortWidgets.Button(menu, "Display options119", "EINSTELLUNGEN",
                               0, 289, choiceWidth, 40, ShowDisplay119,
                               PortWidgets.PanelTop, PortWidgets.PanelBottom,
                               15);
#pragma warning disable 618
            PortWidgets.Button(menu, "Replay opening200", "Play intro",
                               choiceWidth + 12, 289, choiceWidth, 40,
                               ShowOpening200, PortWidgets.PanelTop,
                               PortWidgets.PanelBottom, 15)
                .interactable = PortOpening200.HasIllustrations;
#pragma warning restore 618
            AlignFirstPathText170(screenRoot);
        }


        /// <summary>
        /// Order matters here. game must be set before the isolation initializers, since at least
        /// one of them writes game.SavePathOverride. The trail helper also needs the excavation
        /// instance.
        /// </summary>
        void Start()
        {
            game=GetComponent<PortGame>();
            InitializeCamp194Isolation();
            InitializeWeaponAnimation193Isolation();
            InitializeLoot192Isolation();
            InitializeJourney191Isolation();
            InitializeEarlyBuild179Isolation();
            InitializeFirstReward178Isolation();
            InitializeStartJourney170Isolation();
            InitializeEarnedWeapon168Isolation();
            InitializeResultReplay165Isolation();
            InitializeEarnedHunt164Isolation();
            InitializeClaim162Isolation();
            InitializeNativeTextRender161Isolation();
            InitializeBuildChoice160Isolation();
            InitializeClassSelection159Isolation();
            InitializeLanguageManual150Isolation();
            InitializeLocalizationIsolation142();
            InitializeBuildChoice140Isolation();
            InitializeMouseJourneyIsolation137();
            InitializeTutorialPracticeIsolation132();
            InitializeFrostIsolation135();
            InitializeShutdownIsolation125();
            fieldJournal=new PortFieldJournal(game);
            excavation=new PortExcavation(game);
            fieldTrail=new PortFieldTrail(game,excavation);
            fieldTrail.Load();
            // smokeMode is only a presence check on the flag and does not need the value that
            // follows it.
            smokeMode=Array.IndexOf(Environment.GetCommandLineArgs(),"-portSmoke")>=0;
            ApplyOriginalTexts();
            PortNames.Apply();
            PortWidgets.regular=Resources.Load<Font>("Fonts/Arial");
            PortWidgets.bold=Resources.Load<Font>("Fonts/ArialBold");
            var rootObject=new GameObject("Original HTML native interface",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            canvas=rootObject.GetComponent<Canvas>();
            canvas.renderMode=RenderMode.ScreenSpaceOverlay;
            // A sorting order of 10 draws this overlay above overlay canvases that have a lower
            // order.
            canvas.sortingOrder=10;
            var scaler=rootObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution=new Vector2(1600,900);
            // A 0.5 match blends width and height scaling; at 1920x1080 both ratios are 1.2, so
            // the interface scales by 1.2.
            scaler.matchWidthOrHeight=0.5f;
            Canvas.ForceUpdateCanvases();
            // An EventSystem is added only when the scene has none, which avoids running two of
            // them.
            if(FindFirstObjectByType<EventSystem>()==null)
                new GameObject("EventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
            screenRoot=PortWidgets.Fill(canvas.transform,"Screen");
            game.Notice+=Notify;
            InitializeAudio196();
            game.AllyFired += RecordAllyScene198;
            game.AllyContact += RecordContactScene198;
            desktopInput=gameObject.AddComponent<PortDesktopInput>();
            // The lambda passed here is true while display work is busy, an overlay is open, a
            // combat choice is pending, auto-combat is running or the welcome screen is shown.
            desktopInput.Setup(game,
                () =>DisplayBusy119||overlay!=null||game.State.pendingCombatChoice||
                      game.State.autoCombat.active||currentScreen=="welcome",
                CastDesktopSkill,
                TargetDesktopSkill,
                DesktopAction);
            game.CombatEvent+=HandleCombatEvent;
            // The legacy journey is published to the game before its Changed handler is attached.
            legacyJourney=new PortLegacyJourney(game,null);
            game.LegacyJourney=legacyJourney;
            legacyJourney.Changed+=ChronicleChanged;
            InitializeOnboarding81();
            InitializeLanguage142();
            InitializeDisplay119();
            // screenRoot and every helper must exist before this point, because ShowScreen clears
            // and rebuilds screenRoot and then calls Refresh.
            ShowScreen("welcome");
            BeginDisplayStartup119();
            StartCoroutine(SmokeRun());
        }
        /// <summary>
        /// Takes the first public instance method whose name and parameter count match; methods are
        /// not chosen by parameter type. A missing method logs PORT_UI_UNBOUND and returns null.
        /// </summary>
        object Call(string method,params object[] args)
        {
            var found=((object)game).GetType().GetMethods(BindingFlags.Public|BindingFlags.Instance).FirstOrDefault(m=>m.Name==method&&m.GetParameters().Length==args.Length);
            if(found==null){Debug.LogWarning("PORT_UI_UNBOUND: "+method);return null;}
            try
            {
                var result=found.Invoke(game,args);
                // A non-bool result, including null from a void method, counts as success, so the
                // helpers reload their data after every start except one that returned false.
                if((method=="StartAdventure"||method=="StartJourney")&&(!(result is bool)||(bool)result))
                {
                    fieldJournal.Load();
                    excavation.Load();
                    fieldTrail.Load();
                    legacyJourney?.Load();
                }
                return result;
            }catch(TargetInvocationException error){Debug.LogException(error.InnerException ?? error);return null;}
        }

        /// <summary>
        /// A null result becomes 0, so an unbound or failing Level call reads as level 0.
        /// </summary>
        int Level(string id)=>Convert.ToInt32(Call("Level",id)??0);
        double Cost(string id)=>Convert.ToDouble(Call("Cost",id)??0);
        bool Flag(string method,string id)=>Convert.ToBoolean(Call(method,id)??false);
        /// <summary>
        /// Refresh runs after the optional callback, so the screen shows any changes made in after.
        /// </summary>
        void Act(string method,string id,Action after=null){Call(method,id);after?.Invoke();Refresh();}
        /// <summary>
        /// A null list or a missing id both give level 0.
        /// </summary>
        int In(List<PortLevel> list,string id)=>list?.FirstOrDefault(x=>x.id==id)?.level??0;

        void Update()
        {
            // Nothing ticks until the game component and its state exist.
            if(game==null||game.State==null)return;
            TickDisplay119();
            TickOpening200();
            fieldJournal?.Tick();
            legacyJourney?.Tick(Time.unscaledDeltaTime);
            RefreshChronicleHud();
            RefreshExpeditionHud();
            RefreshTreeExplorer();
            if(game.enabled)
                fieldTrail?.Tick(Mathf.Min(Time.deltaTime,.1f));
            RefreshFieldTrailHud();RefreshFieldTrialHud();RefreshPressureVentHud92();RefreshFocusHuntHud112();
            RefreshFrostWindow126();UpdateSavannaRestInput();UpdateFossilWorkshopInput();
            TickOnboarding81();
            // Combat takes priority over welcome, and any other state maps to the skill tree.
            string wanted=game.State.inCombat?"combat":game.State.screen=="welcome"?"welcome":"skillTree";
            if(wanted!=currentScreen)ShowScreen(wanted);
            // The modalId checks stop the buff and class dialogs from reopening on every frame.
            if(game.State.pendingCombatChoice&&modalId!="buffs")ShowBuffs();
            if(currentScreen=="skillTree"&&game.State.currentClass=="PENDING_CLASS_SELECTION"&&modalId!="classes")ShowClassSelection();
            TickBattleLesson198();
            // Full refreshes run every 0.2 s of unscaled time, so they continue while time is
            // paused.
            if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.2f;Refresh();}
            if(notice!=null){PositionNotice();if(noticePanel!=null && noticePanel.gameObject.activeSelf!=notice.gameObject.activeSelf)noticePanel.gameObject.SetActive(notice.gameObject.activeSelf);}
            if(notice!=null && Time.unscaledTime>noticeExpiry)SetNoticeActive(false);
            PositionNodeTooltip();
            if(!isolatedPolicyInput && !OnboardingConsumesEscape81 && Input.GetKeyDown(KeyCode.Escape))
            {
                if(overlay!=null)
                {
                    // Each escape helper returns true when it used the key, which stops the
                    // search. Otherwise the modal closes unless it is a pending combat choice, a
                    // forced class selection, or an offline, boss result or death dialog.
                    if(!FinishOpening201()&&!FocusEscape112()&&!FossilWorkshopEscape()&&
                       !SavannaRestEscape()&&
                       !game.State.pendingCombatChoice&&
                       (modalId!="classes"||game.State.currentClass!="PENDING_CLASS_SELECTION")&&
                       modalId!="offline"&&modalId!="bossResult"&&modalId!="death")
                        CloseModal();
                }
                else if(game.State.inCombat)Call("ExitCombat");
                else if(treeInspector!=null)CloseTreeInspector();
                else if(treeSearch!=null && treeSearch.isFocused){treeSearch.text="";EventSystem.current?.SetSelectedGameObject(null);}
            }
        }

        void ShowScreen(string screen)
        {
            HideTooltip();CloseModal();
            // Old children are deactivated at once and renamed with their instance IDs before
            // Clear, so they stop drawing and their names no longer match the new screen's
            // widgets.
            foreach (Transform child in screenRoot) { child.gameObject.SetActive(false); child.name = "Retired screen " + child.GetInstanceID(); }
                PortWidgets.Clear(screenRoot);nodeButtons.Clear();treeConnections.Clear();combatSkillButtons.Clear();
            // Every cached widget reference and signature is reset here, so Refresh cannot touch
            // widgets from the retired screen and the next refresh rebuilds the lists.
            Array.Clear(resourceValues,0,8);Array.Clear(resourceTweens,0,8);currentScreen=screen;focusHuntHud112=null;resources=weaponStats=playerStats=alliesText=achievementsCount=combatStats=healthText=autoStats=null;combatBar=autoPanel=alliesContent=weaponsContent=null;alliesPanel=weaponsPanel=null;combatView=null;skillSignature=allySignature=weaponSignature="";nextAccessRefresh81=0;
            if(screen=="welcome")Welcome();
            else if(screen=="combat")Combat();
            else Hub();
            // The onboarding guide and discovery navigation are added everywhere except the
            // welcome screen.
            if(screen!="welcome") { AddOnboardingGuide81(); AddDiscoveryNavigation81(); }
            Refresh();PortScreenFade.Play(screenRoot,smokeMode);
        }

        void Welcome()
        {
#pragma warning disable 618
            if(LegacyOpeningProbe191)BuildFirstPathWelcome170(); else BuildWelcome196();
#pragma warning restore 618
        }

        /// <summary>
        /// Draws a shape on screenRoot with the shared panel colours and a fixed translucent teal
        /// colour, so every hub panel looks the same.
        /// </summary>
        PortShape Panel(string name,float x,float y,float w,float h)
        =>PortWidgets.Shape(screenRoot,name,x,y,w,h,PortWidgets.PanelTop,PortWidgets.PanelBottom,13,new Color(.42f,.76f,.67f,.48f),1.5f);
    }
}
