/*
 * Builds and shows the opening film overlay on the welcome screen, and holds PortApp's
 * per-instance UI fields and fixed lookup tables. The overlay is shown only when nothing else is
 * open. It closes through HideModal200 with OpeningModal200, either from the film's own finish
 * callback or from the skip button. The static helpers come in a few repeated shapes: serialize
 * pending offline rewards to JSON, zero the same fields in a saved state so two saves can be
 * compared, hash a file or return null, poll a condition against a real-time deadline, and throw a
 * tagged InvalidOperationException when a requirement is false. Several helpers exist as identical
 * copies under different suffixes, so a change to one shape has to be repeated in each copy to
 * keep them matching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
		/// <summary>
		/// Returns without doing anything unless the welcome screen is current, no overlay is open,
		/// DisplayBusy119 is false and the opening has illustrations, so the film never stacks on
		/// another modal. Before anything is built, it marks the opening as offered and stores
		/// OpeningModal200 in modalId, which is the same id that both close paths pass to
		/// HideModal200.
		/// </summary>
		private void ShowOpening200()
		{
			if (currentScreen!="welcome" || overlay!=null || DisplayBusy119 || !PortOpening200.HasIllustrations) return;
			// The root is stored in overlay as well as in the local, so the overlay!=null guard
			// above turns away a second call while this film is showing.
			offeredOpening200=true; modalId=OpeningModal200; var openingRoot=overlay=PortWidgets.Fill(canvas.transform,"Opening film200");
			// An Image with a clear color is still a raycast target unless raycastTarget is turned
			// off, so the full-screen root catches pointer clicks meant for the welcome screen
			// underneath.
			var backdrop=openingRoot.gameObject.AddComponent<Image>(); backdrop.color=Color.clear;
			// The film gets music196 only while musicOn196 is set, and null otherwise. The ?.
			// makes the last argument null when "Welcome actions200" is missing, and GetComponent
			// also gives null when that child has no CanvasGroup.
			openingRoot.gameObject.AddComponent<PortOpening200>().Build(()=>HideModal200(OpeningModal200),musicOn196?music196:null,screenRoot.Find("Welcome actions200")?.GetComponent<CanvasGroup>());
			var skip=PortWidgets.Button(openingRoot,"Skip opening200","",0,0,262,47,()=>HideModal200(OpeningModal200),new Color(.095f,.125f,.114f,.98f),new Color(.048f,.061f,.053f,.98f),17);
			// The label is narrowed to 188 of the button's 262 width to leave room for the Esc
			// badge added next. Best fit shrinks longer text between 12 and 17 points instead of
			// letting it overflow.
			var skipText=skip.GetComponentInChildren<Text>(); skipText.text="Skip intro"; skipText.rectTransform.sizeDelta=new Vector2(188,47); skipText.resizeTextForBestFit=true; skipText.resizeTextMinSize=12; skipText.resizeTextMaxSize=17;
			// The amber "Esc" badge is a child of the skip button, so it moves and hides together
			// with it.
			PortWidgets.Text(PortWidgets.Shape(skip.transform,"Escape key201",199,9,50,29,PortWidgets.PanelTop,PortWidgets.PanelBottom,4,PortWidgets.AmberDark,1).transform,"Escape shortcut201","Esc",0,0,50,29,14,PortWidgets.Amber,TextAnchor.MiddleCenter,true);
			// Anchor and pivot both sit at the bottom-right corner, so the offset (-32, 22) puts
			// the button's own corner 32 units left of and 22 units above the parent's corner.
			// Selecting the button gives it keyboard focus, so a submit key press skips the film.
			// EventSystem.current can be null, which is why ?. is used.
			var r=(RectTransform)skip.transform; r.anchorMax=r.anchorMin=new Vector2(1,0); r.pivot=new Vector2(1,0); r.anchoredPosition=new Vector2(-32,22); EventSystem.current?.SetSelectedGameObject(skip.gameObject); AlignFirstPathText170(openingRoot);
		}
        string displayInitProblem119="";
        /// <summary>
        /// Fixed at twenty entries; the array length never changes after construction.
        /// </summary>
        readonly DigTileView[] digTiles=new DigTileView[20];
        readonly PortDinoFrames journalFrames=new PortDinoFrames();
        readonly Button[] fossilPlanButtons=new Button[3];
        /// <summary>
        /// 24 is only the starting capacity; the list grows past it.
        /// </summary>
        readonly List<Button> fossilWorkshopFocus=new List<Button>(24);
        bool frostFocused126=true;
        readonly HashSet<string> seenBattleLessons198=new HashSet<string>();
        readonly HashSet<PortJourneyFeature> discoveriesAtStart191=new HashSet<PortJourneyFeature>();
        readonly HashSet<string> visibleNodesAtStart194=new HashSet<string>();
        readonly Queue<CampLesson195> campLessons195=new Queue<CampLesson195>();
        /// <summary>
        /// Time.frameCount is never negative, so -1 can never match a real frame number.
        /// </summary>
        int returnAfterFrame191=-1;
        readonly List<Button> onboardingButtons81=new List<Button>();
        int onboardingConsumedFrame81=-1;
        int onboardingGoal81=-1;
		int lastPressureVentInputFrame92=-1;
		PortPressureVentPhase pressureVentHudPhase92=(PortPressureVentPhase)(-1);
		int pressureVentHudTenth92=-1;
        readonly Dictionary<PortJourneyFeature,bool> previousAccess81=new Dictionary<PortJourneyFeature,bool>();
        readonly List<string> explorerResults=new List<string>();
        readonly List<PortTreeBranch> highlightedTreeBranches=new List<PortTreeBranch>();
        readonly Dictionary<string,Button> nodeButtons=new Dictionary<string,Button>();
        readonly List<Tuple<GameObject,string,string>> treeConnections=new List<Tuple<GameObject,string,string>>();
        /// <summary>
        /// All four start as empty strings rather than null, so comparisons such as
        /// currentScreen!="welcome" work before any screen has been set.
        /// </summary>
        string currentScreen="",modalId="",hoverId="",skillSignature="";
        /// <summary>
        /// Eight entries, the same length as resourceTweens below.
        /// </summary>
        readonly Text[] resourceValues=new Text[8];
        readonly PortCounterTween[] resourceTweens=new PortCounterTween[8];
        readonly Dictionary<string,Button> combatSkillButtons=new Dictionary<string,Button>();
        string allySignature="",weaponSignature="";
        /// <summary>
        /// Apex74Names and Apex74Hashes each hold seven entries that match by position, and each
        /// hash is 64 hex characters. Adding, removing or reordering a name needs the same change
        /// at the same index in the hash list.
        /// </summary>
        static readonly string[] Apex74Names=new[]{"progression-journey-summary.json","progression-journey-proof.json","progression-be18d88833204889bf7a5c41f1d123d5.profile.json","progression-be18d88833204889bf7a5c41f1d123d5.profile.json.bak","progression-be18d88833204889bf7a5c41f1d123d5.profile.json.chronicle.json","progression-be18d88833204889bf7a5c41f1d123d5.profile.json.chronicle.json.bak","progression-be18d88833204889bf7a5c41f1d123d5.profile.json.journal.json"};
        static readonly string[] Apex74Hashes=new[]{"8FB06C9625F5E82C9D30484E3E3F28962AFEBC0CB979D81A5B231E1A20B26CBA","00EBC97318403C694A00EC3EE3BCAA4C316CFA8217864A59461EB4CB355320D0","F57CCFCDAD965D2F1E16ADEC422DC462F46E037287462AF839B4D371C50B08F1","A654EABFE31F240712ED74525E8DAF92FC2F4716DA882979BF9095EDF38F596A","9015F0E66B2A2F3D3EB8B83CE8C6607D2F2499F74893FE43C3344A35823DB183","75C94D2E238DF84071CC0C1E6B4EE80A966BC365731961E4257163B4C25D2F66","8FFCA217AFD2E61E745D4A102BE70D143DD15DD0829AEDF50E59B2A7BEBEBE9D"};
		/// <summary>
		/// CreatureIds, CreatureNames and CreatureLore each hold eight entries in the same order.
		/// For example, index 6 is "raptor", "Velociraptor" and the seventh lore line, so all three
		/// arrays must be kept aligned.
		/// </summary>
		static readonly string[] CreatureIds=new[]{"zombie","soldier","tank","chaser","ankylosaur","pachy","raptor","pteranodon"};
		static readonly string[] CreatureNames=new[]{"Featherclaw","Dilophosaurus","Triceratops","Smilodon","Ankylosaurus","Pachycephalosaurus","Velociraptor","Pteranodon"};
		static readonly string[] CreatureLore=new[]{"Leichte Krallen ritzen den weichen Boden. Wo eine Spur endet, beginnen meist schon die nächsten.","Ein raues Zischen verrät ihn, bevor sich das Farnblatt bewegt. Beobachte seine Haltung.","Die Erde bebt unter schweren Schritten. Seine Hörner zeichnen breite Bögen durch den Staub.","Zwischen den Schatten blitzen Zähne auf. Dann ist die Spur schon wieder kalt.","Knochenplatten bilden einen ruhigen Panzer. Sein schwerer Schwanz zieht eine breite Spur.","Ein gesenkter Schädel kündigt den Ansturm an. Behalte die freie Seite im Blick.","Federn streifen durch den Farn. Er sucht die Flanke, ehe er vorstößt.","Ein Schatten kreist über dem Revier. Sein Blick bleibt auf die nächste Öffnung gerichtet."};
		/// <summary>
		/// Fifteen German lore lines. The count is not tied to the eight-entry creature arrays.
		/// </summary>
		static readonly string[] BossLore=new[]{"Tiefe Fußspuren durchziehen das Revier. Kleinere Kreaturen weichen seinem Weg aus.","Glut sammelt sich an den Schuppen wie Abendlicht auf dunklem Stein.","Heißer Dunst liegt über der Schneise, lange bevor die Hörner sichtbar werden.","Alte Knochenplatten klirren bei jedem Schritt. Sie tragen die Spuren vieler Zeitalter.","Im Farn schillert ein dünner Film. Brisato markiert die Stelle, ohne sich ihr zu nähern.","Sein Atem zieht weiße Schleier durch die kalte Luft. Unter seinen Spuren bleibt der Boden hart.","Federn fahren im Wind auf. Ferner Donner rollt über das Revier.","Abgenutzte Rüstung und alte Kerben erzählen von längst vergangenen Kämpfen.","Nasse Spuren führen vom Ufer fort, obwohl der Himmel seit Stunden trocken ist.","Dornige Äste hängen an langen Krallen. Das Unterholz ist hier ungewöhnlich still.","Knochen zeichnen sich gegen den Staub ab. Bei jedem Schritt rieselt Erde herab.","Am Rand des Feuers erscheint eine Kontur. Im nächsten Augenblick ist sie verschwunden.","Die Stirnplatte trägt Spuren früherer Zusammenstöße. Der Boden ist festgetreten.","Zwei helle Reißzähne blitzen zwischen Farn und Stein. Der Wind trägt keine weiteren Hinweise.","Sein Schatten wandert über die Ruinen, bevor sein Kopf über dem Blätterdach erscheint."};
		/// <summary>
		/// Nine keys: the four arrows, Q, E, H and both Enter keys.
		/// </summary>
		static readonly KeyCode[] FossilWorkKeys=new[]{KeyCode.LeftArrow,KeyCode.RightArrow,KeyCode.UpArrow,KeyCode.DownArrow,KeyCode.Q,KeyCode.E,KeyCode.H,KeyCode.Return,KeyCode.KeypadEnter};
		/// <summary>
		/// Read once per process, when the class is loaded. It is true when any of the three listed
		/// switches is on the command line, or when BRISATO_OPENING_PROOF is "legacy": any casing of
		/// "legacy" switches every screen to the older opening layout.
		/// </summary>
		static readonly bool LegacyOpeningProbe191=Array.Exists(Environment.GetCommandLineArgs(),arg=>arg=="-portTutorialPractice132Only"||arg=="-portStartJourney170Only"||arg=="-portOnboarding81Only")||string.Equals(Environment.GetEnvironmentVariable("BRISATO_OPENING_PROOF"),"legacy",StringComparison.OrdinalIgnoreCase);
		/// <summary>
		/// Nineteen features, each listed once.
		/// </summary>
		static readonly PortJourneyFeature[] BrisatoDiscoveries191=new[]{PortJourneyFeature.Bestiary,PortJourneyFeature.Allies,PortJourneyFeature.AmberSavanna,PortJourneyFeature.Chronicle,PortJourneyFeature.HuntStyles,PortJourneyFeature.Classes,PortJourneyFeature.Excavation,PortJourneyFeature.EncounterEvents,PortJourneyFeature.Skills,PortJourneyFeature.Prestige,PortJourneyFeature.FrostHollows,PortJourneyFeature.FocusHunt112,PortJourneyFeature.FossilCavern,PortJourneyFeature.EmberCoast,PortJourneyFeature.StarMarsh,PortJourneyFeature.SavannaRest,PortJourneyFeature.FossilWorkshop,PortJourneyFeature.FieldTrials,PortJourneyFeature.AutoHunt};
		/// <summary>
		/// Fifteen node ids, held as plain strings.
		/// </summary>
		static readonly string[] CampDiscoverableNodes194=new[]{"bow","dagger","zombieSpawn1","coinMultiplier","projectileSpeed","loot-crystal-1","loot-essence-1","loot-rune-1","loot-soul-1","tech-sword-1","tech-bow-1","tech-dagger-1","tech-sword-2","tech-bow-2","tech-dagger-2"};
		/// <summary>
		/// Six keys: the four arrows and both Enter keys, in a different order from FossilWorkKeys.
		/// </summary>
		static readonly KeyCode[] SavannaWorkKeys=new[]{KeyCode.UpArrow,KeyCode.DownArrow,KeyCode.LeftArrow,KeyCode.RightArrow,KeyCode.Return,KeyCode.KeypadEnter};
		/// <summary>
		/// Copies the nine pending offline values (seconds, kills, coins, XP and five currencies)
		/// into a Build140Offer and serializes it, leaving st unchanged. Early179OfferJson,
		/// Hunt164OfferJson, Weapon168OfferJson, Reward178OfferJson and OfferJsonClaim162 follow
		/// the same mapping, each with its own offer type.
		/// </summary>
		internal static string Build140OfferJson(PortState st) { return JsonUtility.ToJson(new Build140Offer{seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,divine=st.pendingDivineOrbs}); }
		/// <summary>
		/// Parses the JSON into a PortState, zeroes the last-save ticks and every pending offline
		/// field, then serializes it again. Two saves that differ only in offline earnings
		/// therefore come out equal. The Claim162, Early179, Hunt164, Weapon168 and Reward178
		/// versions have the same body.
		/// </summary>
		internal static string StripOfflineStateBuild160(string json) { var s=JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks=0; s.pendingOfflineSeconds=0; s.pendingOfflineCoins=s.pendingOfflineXP=0; s.pendingOfflineKills=0; s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0; return JsonUtility.ToJson(s); }
		/// <summary>
		/// Calls take once per frame until it returns true or until time real seconds have passed.
		/// realtimeSinceStartup keeps a timeScale of 0 from stretching the wait. take is called one
		/// more time after the loop and that result goes to NeedCamp194. With time 0, the loop
		/// exits at once and only that final check counts.
		/// </summary>
		internal static IEnumerator WaitForCamp194(Func<bool> take,float time,string label) { float until=Time.realtimeSinceStartup+time; while(!take()&&Time.realtimeSinceStartup<until) yield return null; NeedCamp194(take(),label); }
		/// <summary>
		/// Throws only when ok is false, with the reason appended after a fixed tag so failures can
		/// be told apart by prefix.
		/// </summary>
		internal static void RequireClaim162(bool ok,string why) { if(!ok) throw new InvalidOperationException("PORT_CLAIM162_NATIVE_FAILED: "+why); }
		/// <summary>
		/// Gives null for a missing file instead of throwing, so "no file" can be compared like any
		/// other hash value.
		/// </summary>
		internal static string FileHashClaim162(string path) { return File.Exists(path)?ProgressionSha256(path):null; }
		internal static string StripOfflineStateClaim162(string json) { var s=JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks=0; s.pendingOfflineSeconds=0; s.pendingOfflineCoins=s.pendingOfflineXP=0; s.pendingOfflineKills=0; s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0; return JsonUtility.ToJson(s); }
		internal static string OfferJsonClaim162(PortState s) { return JsonUtility.ToJson(new Build160Offer{seconds=s.pendingOfflineSeconds,kills=s.pendingOfflineKills,coins=s.pendingOfflineCoins,xp=s.pendingOfflineXP,crystals=s.pendingCrystalShards,dark=s.pendingDarkEssence,runes=s.pendingAncientRunes,souls=s.pendingSoulFragments,divine=s.pendingDivineOrbs}); }
		/// <summary>
		/// A null button gives null. GetComponentInChildren looks at the button and then its
		/// children, skipping inactive objects. For localized text it returns Source142 instead of
		/// the text shown on screen.
		/// </summary>
		internal static string ButtonSourceText(Button b) { if(b==null)return null; var t=b.GetComponentInChildren<Text>(); var l=t as PortLocalizedText142; return l!=null?l.Source142:(t!=null?t.text:null); }
		internal static void RequireClassSelection159(bool ok,string why) { if(!ok)throw new InvalidOperationException("PORT_CLASS_SELECTION159_FAILED: "+why); }
		internal static string FileHashClassSelection159(string path) { return File.Exists(path)?ProgressionSha256(path):null; }
		/// <summary>
		/// Lists only top-level "brisato-*" files, plus the display file if it exists, in ordinal
		/// order. The ordering is stable, so two listings can be compared one by one. It returns an
		/// empty array when the data folder doesn't exist.
		/// </summary>
		internal static string[] DisplayFiles119() { if(!Directory.Exists(Application.persistentDataPath))return Array.Empty<string>(); var display=Path.Combine(Application.persistentDataPath,"desktop-display119.json"); return Directory.GetFiles(Application.persistentDataPath,"brisato-*",SearchOption.TopDirectoryOnly).Concat(new[]{display}.Where(File.Exists)).OrderBy(x=>x,StringComparer.Ordinal).ToArray(); }
		internal static void RequireDisplay119(bool yes,string why) { if(!yes)throw new InvalidOperationException("PORT_DISPLAY119_FAILED: "+why); }
		internal static string Early179OfferJson(PortState st) { return JsonUtility.ToJson(new Early179Offer{seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,divine=st.pendingDivineOrbs}); }
		internal static string FileHashEarly179(string path) { return File.Exists(path)?ProgressionSha256(path):null; }
		/// <summary>
		/// Joins "id:level" pairs with "|" in list order. For example, rows (a, 2) and (b, 0) give
		/// "a:2|b:0", so the same levels in a different order give a different string.
		/// </summary>
		internal static string LevelSignatureEarly179(List<PortLevel> rows) { return string.Join("|",rows.Select(row=>row.id+":"+row.level)); }
		internal static string StripOfflineStateEarly179(string json) { var s=JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks=0; s.pendingOfflineSeconds=0; s.pendingOfflineCoins=s.pendingOfflineXP=0; s.pendingOfflineKills=0; s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0; return JsonUtility.ToJson(s); }
		/// <summary>
		/// Same lookup as ButtonSourceText but starts from a Text; a null text gives null.
		/// </summary>
		internal static string TextSourceEarly179(Text text) { var l=text as PortLocalizedText142; return l!=null?l.Source142:(text!=null?text.text:null); }
		/// <summary>
		/// The result starts true only when the object is active in the hierarchy, then the loop
		/// climbs through the parents. At each level, every enabled CanvasGroup must have alpha at
		/// least 0.99, interactable and blocksRaycasts; one failure makes the result false and ends
		/// the climb. A group with ignoreParentGroups stops the climb after its own level. For
		/// example, a child with alpha 1 and ignoreParentGroups under a parent with alpha 0 still
		/// returns true. IsInteractableReward178 has the same body.
		/// </summary>
		internal static bool IsInteractableEarly179(Transform transform) { bool affected=transform!=null&&transform.gameObject.activeInHierarchy; while(transform!=null&&affected){bool stop=false;foreach(var g in transform.GetComponents<CanvasGroup>()){if(!g.isActiveAndEnabled)continue;affected&=g.alpha>=.99f&&g.interactable&&g.blocksRaycasts;stop|=g.ignoreParentGroups;} if(stop)break;transform=transform.parent;} return affected; }
		internal static string Hunt164OfferJson(PortState st) { return JsonUtility.ToJson(new Hunt164Offer{seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,divine=st.pendingDivineOrbs}); }
		/// <summary>
		/// Same "id:level" joining as LevelSignatureEarly179.
		/// </summary>
		internal static string LevelSignatureHunt164(List<PortLevel> rows){return string.Join("|",rows.Select(row=>row.id+":"+row.level));}
		internal static string StripOfflineStateHunt164(string json){var s=JsonUtility.FromJson<PortState>(json);s.lastSaveTimeUtcTicks=0;s.pendingOfflineSeconds=0;s.pendingOfflineCoins=s.pendingOfflineXP=0;s.pendingOfflineKills=0;s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0;return JsonUtility.ToJson(s);}
		internal static string Weapon168OfferJson(PortState st) { return JsonUtility.ToJson(new Weapon168Offer{seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,divine=st.pendingDivineOrbs}); }
		/// <summary>
		/// Same "id:level" joining as LevelSignatureEarly179.
		/// </summary>
		internal static string LevelSignatureWeapon168(List<PortLevel> rows){return string.Join("|",rows.Select(row=>row.id+":"+row.level));}
		internal static string StripOfflineStateWeapon168(string json){var s=JsonUtility.FromJson<PortState>(json);s.lastSaveTimeUtcTicks=0;s.pendingOfflineSeconds=0;s.pendingOfflineCoins=s.pendingOfflineXP=0;s.pendingOfflineKills=0;s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0;return JsonUtility.ToJson(s);}
		internal static string Reward178OfferJson(PortState st) { return JsonUtility.ToJson(new Reward178Offer{seconds=st.pendingOfflineSeconds,kills=st.pendingOfflineKills,coins=st.pendingOfflineCoins,xp=st.pendingOfflineXP,crystals=st.pendingCrystalShards,dark=st.pendingDarkEssence,runes=st.pendingAncientRunes,souls=st.pendingSoulFragments,divine=st.pendingDivineOrbs}); }
		internal static string FileHashReward178(string path){ return File.Exists(path)?ProgressionSha256(path):null; }
		internal static string StripOfflineStateReward178(string json){ var s=JsonUtility.FromJson<PortState>(json); s.lastSaveTimeUtcTicks=0; s.pendingOfflineSeconds=0; s.pendingOfflineCoins=s.pendingOfflineXP=0; s.pendingOfflineKills=0; s.pendingCrystalShards=s.pendingDarkEssence=s.pendingAncientRunes=s.pendingSoulFragments=s.pendingDivineOrbs=0; return JsonUtility.ToJson(s); }
		internal static string TextSourceReward178(UnityEngine.UI.Text text){var l=text as PortLocalizedText142; return l!=null?l.Source142:(text!=null?text.text:null);}
		internal static bool IsInteractableReward178(UnityEngine.Transform transform){bool affected=transform!=null&&transform.gameObject.activeInHierarchy;while(transform!=null&&affected){bool stop=false;foreach(var g in transform.GetComponents<UnityEngine.CanvasGroup>()){if(!g.isActiveAndEnabled)continue;affected&=g.alpha>=.99f&&g.interactable&&g.blocksRaycasts;stop|=g.ignoreParentGroups;}if(stop)break;transform=transform.parent;}return affected;}
        /// <summary>
        /// Waits one frame, then 0.31 real seconds, then forces the canvas rebuild, so layout sizes
        /// and positions read afterwards are current. The three SettleCanvases variants below run
        /// the same steps.
        /// </summary>
        internal static IEnumerator SettleCanvases() { yield return null; yield return new WaitForSecondsRealtime(.31f); Canvas.ForceUpdateCanvases(); }
        internal static IEnumerator SettleCanvasesBeforeJourney191() { yield return null; yield return new WaitForSecondsRealtime(.31f); Canvas.ForceUpdateCanvases(); }
        internal static IEnumerator SettleCanvasesForJourney191() { yield return null; yield return new WaitForSecondsRealtime(.31f); Canvas.ForceUpdateCanvases(); }
        /// <summary>
        /// Same polling as WaitForCamp194, but the final check goes to RequireJourney191.
        /// WaitForLoot192 works the same way and ends in RequireLoot192.
        /// </summary>
        internal static IEnumerator WaitForJourney191(Func<bool> predicate,float seconds,string why) { float until=Time.realtimeSinceStartup+seconds; while(!predicate() && Time.realtimeSinceStartup<until) yield return null; RequireJourney191(predicate(),why); }
        internal static void RequireLanguageManual150(bool value,string reason) { if(!value) throw new InvalidOperationException("PORT_LANGUAGE_MANUAL150_FAILED: "+reason); }
        internal static void RequireLocalization142(bool yes,string why) { if(!yes) throw new InvalidOperationException("PORT_LOCALIZATION142_FAILED: "+why); }
        internal static IEnumerator WaitForLoot192(Func<bool> predicate,float seconds,string why) { float until=Time.realtimeSinceStartup+seconds; while(!predicate() && Time.realtimeSinceStartup<until) yield return null; RequireLoot192(predicate(),why); }
        internal static void RequireNativeTextRender161(bool ok,string reason) { if(!ok) throw new InvalidOperationException("PORT_NATIVE_TEXT_RENDER161_FAILED: "+reason); }
	/// <summary>
	/// Passes false to DismissOnboardingSession81.
	/// </summary>
	private void OnDismissOnboarding81() { DismissOnboardingSession81(false); }
	/// <summary>
	/// Reads onboardingRetryPractice81 when clicked, so it uses whatever value the field holds at
	/// that moment.
	/// </summary>
	private void OnFinishOnboarding81() { FinishOnboarding81(onboardingRetryPractice81); }
	internal static IEnumerator SettleCanvasesOnboarding81() { yield return null; yield return new WaitForSecondsRealtime(.31f); Canvas.ForceUpdateCanvases(); }
/// <summary>
/// Puts the translated source text before a before → after pair, both multiplied by scale and
/// followed by suffix. For example, before 0.25, after 0.3, suffix "%" and scale 100 give "25% →
/// 30%" after the label. The format "0.##" drops trailing zeros (2 becomes "2") and keeps at most
/// two decimals. The invariant culture always writes "." as the decimal point.
/// </summary>
internal static string ValueChangeText(string source,float before,float after,string suffix="",float scale=1f) { return PortLocalization142.Translate(source)+(before*scale).ToString("0.##",CultureInfo.InvariantCulture)+suffix+" → "+(after*scale).ToString("0.##",CultureInfo.InvariantCulture)+suffix; }
}}
