/*
 * Declares the serializable record types that PortApp fills in while it runs its scripted proof
 * routes, plus one snapshot struct. Each proof class is a flat set of public fields: counters,
 * flags, captured JSON and hash strings, and lists of per-frame, per-click or per-file receipts
 * held in the smaller nested record classes. Field initializers give each fresh record a version
 * number, a route name and a fixed policy or purpose text before anything else is filled.
 * BeforeUpgrade194 is the only type with logic: it copies current player stats out of a PortGame
 * when it is constructed. Warning 1591 is switched off here and restored after the last
 * declaration.
 */
#pragma warning disable 1591
using System; using System.Collections.Generic; using System.Reflection; using System.IO; using UnityEngine; using UnityEngine.UI; using Object = UnityEngine.Object; using Random = UnityEngine.Random; using Assembly = System.Reflection.Assembly; namespace AlbeTec {
public sealed partial class PortApp:MonoBehaviour {
    /// <summary>
    /// One sampled frame of the 137 route: names of the file, screen and modal, integer counters,
    /// float readings including x and y, and three flags for combat and the enabled state of Core
    /// and App. coins is a double, unlike the other numeric readings, which are float or int.
    /// </summary>
    [Serializable] private sealed class Mouse137Frame {
        public string file, screen, modal;
        public int frame, hunt, stage, clicks, capacity, kills, sword;
        public float core, health, x, y;
        public double coins;
        public bool combat, coreEnabled, appEnabled;
        /// <summary>
        /// Initialized to an empty list so Tutorial132Geometry entries can be added to a new frame
        /// without a null check.
        /// </summary>
        public List<Tutorial132Geometry> geometry=new List<Tutorial132Geometry>();
    }
    /// <summary>
    /// Collects one whole run of the 137 route. version is 137 and route is a fixed name, so a
    /// freshly created record already identifies itself before any result is stored.
    /// </summary>
    [Serializable] private sealed class Mouse137Proof {
        public int version=137;
        /// <summary>
        /// These four strings start empty rather than null, so an untouched record carries no error
        /// or outcome text. The strings declared later without initializers stay null until
        /// assigned.
        /// </summary>
        public string route="mouse-journey137-only", error="", captureError="", outcome="", operation="";
        /// <summary>
        /// Policy is fixed descriptive text joined from several literals. The limits it mentions
        /// are only words here; of its figures, only the 240 wall-second budget also exists as a
        /// value, in budgetSeconds.
        /// </summary>
        public string policy="Genuinely new Journey via first-hit Start Journey/normal Brisato skip. Nine original free Sword1-to10 purchases; no price/resource/HP/position/spawn/timer/charge/victory fixtures. Normal Core/App Update, native service ticks and result/VictoryReturn. At most"+"3 Stage1 hunts/"+"65wall seconds each/"+"240activity wall/"+"260Healthy ceiling plus bounded result/capture drainage; only retry after natural death, stop first victory; also stop after second settlement once the earned seven-click start was tested, leaving goalReached false on death. Finite first-hit arena destinations triggered by observed threats; reserve one original click for boss. No held movement/manual ticks/skills/offline/auto/optional events. Claim upgrade_5 only after actual death or boss settlement; its"+"300coins are a purchase-count achievement, NOT combat earnings. Native critDamage1(100) then movementClicks1(100) if affordable. Capacity7 after win is persisted/reloaded proof only, no postwin hunt or seven-click claim. Synthetic APIs/EventSystem are not physical input/human fairness/time.";
        public string sourceScope="No source profile imported or loaded; normal profile files are read-only hashed. Root independently checks frozen source and normal settings.";
        public string output, startupProfile, profile, settingsPath, lastNotice;
        public string failureStateJson, failureStatsJson;
        /// <summary>
        /// State and profile snapshots are kept as JSON text in initial, final and reloaded
        /// variants, so two stages of one run can be compared as plain strings.
        /// </summary>
        public string initialStateJson, finalStateJson, reloadedStateJson, finalProfileJson, reloadedProfileJson;
        public string finalChronicle, reloadedChronicle, finalJournal, reloadedJournal;
        /// <summary>
        /// Each final hash or text field has a reloaded field of the same type beside it, so every
        /// checked value can be set next to its counterpart after reload.
        /// </summary>
        public string finalJournalHash, reloadedJournalHash, finalDig, reloadedDig, finalTrail, reloadedTrail, finalProfileHash, reloadedProfileHash, finalChronicleHash, reloadedChronicleHash;
        /// <summary>
        /// Every bool from here on defaults to false, so each check reads as not passed until code
        /// sets it true.
        /// </summary>
        public bool critPathInspected, movementPathInspected, completed, integrityComplete, goalReached, budgetLimited;
        public bool freshNative, introSkipped, earlyIsolation, startupUnused, settingsIsolated, inputIsolated, normalUpdates;
        public bool finiteClicksMatched, upgradeClaimAfterSettlement, movementEarned, sevenClickStartObserved;
        public bool victoryReceiptMatched, noPostWinHunt, normalExit;
        public bool journalCheckpointReady, journalReloadReady, profileCheckpointMatched, profileReloadMatched;
        public bool fiveServicesReloadMatched, existingSavesUnchanged, coroutinesDrained;
        public bool restored, objectsDestroyed, stateRestored, originalStateUnchanged, servicesRestored, screenRestored;
        public bool inputRestored, enabledRestored, savePathRestored, accessCacheRestored, journalNoticeRestored;
        public bool pendingNoticeCacheRestored, onboardingRestored, tutorialStateRestored, frostStateRestored, reportStateRestored;
        /// <summary>
        /// movementPathReadOnly and geometryMatched are the only flags in this class initialized to
        /// true. They hold until something clears them, the reverse of every other flag here.
        /// </summary>
        public bool movementPathReadOnly=true;
        public bool geometryMatched=true;
        /// <summary>
        /// The 240-second default matches the 240 figure in the policy text. wallSeconds, declared
        /// separately, starts at 0.
        /// </summary>
        public float budgetSeconds=240f;
        /// <summary>
        /// All counters start at 0. A count left at 0 cannot be told apart from a count that was
        /// never updated.
        /// </summary>
        public int width, height, nativeStarts, nativeExits, nativeVictories, nativeDeaths, bossSpawns, bossKills;
        public int saveFailures, runtimeExceptions, captureRequested, captureWritten;
        public int zeroCostPurchases, settlements, offlineClaims, skillCalls;
        public float wallSeconds;
        /// <summary>
        /// Every receipt list is created empty, so a record can take entries at once and a run with
        /// no events still holds lists rather than nulls.
        /// </summary>
        public List<Mouse137Guard> guardedSaves = new List<Mouse137Guard>();
        public List<Mouse137Pointer> pointers = new List<Mouse137Pointer>();
        public List<Mouse137Transaction> transactions = new List<Mouse137Transaction>();
        public List<Mouse137Hunt> hunts = new List<Mouse137Hunt>();
        public List<Mouse137Frame> frames = new List<Mouse137Frame>();
        public List<string> notices = new List<string>();
        public List<string> events = new List<string>();
        public List<string> profileFiles = new List<string>();
        public List<string> victoryReceipts = new List<string>();
    }
    /// <summary>
    /// One source string paired with the text it is expected to render as.
    /// </summary>
    [Serializable] private sealed class Text161ExpectedRow {
        public string source, expected;
    }
    /// <summary>
    /// The expected rows for one locale, keyed by its code and autonym. The rows array has no
    /// initializer, so it stays null until assigned.
    /// </summary>
    [Serializable] private sealed class Text161ExpectedLocale {
        public string code, autonym;
        public Text161ExpectedRow[] rows;
    }
    /// <summary>
    /// Root of the expected-text tree: a version number and an array of locales, each holding its
    /// own rows.
    /// </summary>
    [Serializable] private sealed class Text161Expected {
        public int version;
        public Text161ExpectedLocale[] locales;
    }
    /// <summary>
    /// Result of checking one rendered label. It holds the source, expected and rendered strings,
    /// the font and its pixel size, the label's width and height next to its preferred size, and
    /// pass or fail flags for the text match, placement, fit and glyph coverage.
    /// </summary>
    [Serializable] private sealed class Text161Label {
        public string source, expected, rendered, font;
        public float width, height, fontPixels, preferredWidth, preferredHeight;
        public bool matches, inside, fits, glyphsPresent;
        /// <summary>
        /// Both glyph lists start empty. missingGlyphCodes stays empty when every glyph that was
        /// checked is present.
        /// </summary>
        public List<string> glyphCodes = new List<string>();
        public List<string> missingGlyphCodes = new List<string>();
    }
    /// <summary>
    /// Receipt for one captured image in the 161 route: file name, language, byte count and hash,
    /// whether the file exists and was written, the archive copy, and the heading and labels
    /// checked in that frame.
    /// </summary>
    [Serializable] private sealed class Text161Frame {
        /// <summary>
        /// The three error strings default to empty, so a frame with no read, validation or archive
        /// problem carries empty text rather than null.
        /// </summary>
        public string file, language, autonym, sha256, archiveFile, readError = "", validationError = "", archiveError = "";
        /// <summary>
        /// bytes is a long, so sizes past 2,147,483,647 still fit.
        /// </summary>
        public long bytes;
        public int frame, width, height;
        public bool exists, written, completedArtifact, writerConfirmed;
        public Text161Label heading;
        public List<Text161Label> labels = new List<Text161Label>();
    }
    /// <summary>
    /// Whole-run record for the 161 route. version 161 and the route and expectedResource names are
    /// preset, and error and captureError start empty.
    /// </summary>
    [Serializable] private sealed class Text161Proof {
        public int version=161;
        public int pid, width, height, firstFrame, lastFrame;
        public int localeSelections, labelChecks, captureRequested, captureWritten, captureReadbacks;
        public int captureWorkers, captureQueue, saveFailures, combatEvents, runtimeExceptions;
        /// <summary>
        /// A long, the width .NET uses for DateTime tick counts, which are far outside int range.
        /// </summary>
        public long processStartUtcTicks;
        public float wallSeconds;
        public string route="native-text-render161-only";
        public string expectedResource="Localization161Expected";
        public string output, profile, exe, exeSha256, commandLine, logFile, displayPath;
        public string languagePath, initialLanguage, finalLanguage, initialStoreLanguage, finalStoreLanguage;
        public string error="", captureError="";
        /// <summary>
        /// Policy is descriptive text only. Its locale, label and capture figures are not held in
        /// any field of this class.
        /// </summary>
        public string policy="Passive own Welcome render binding fixture only; no profile Start/Load/Save, purchase, claim, selector UI, hunt or fixture game. Normal App/Core update enabled, physical input parked through regular close, without input/host restore claim. Three observed text bodies rendered from actual authored English catalog names (trophy glyph excluded) with actual W.Text/PortLocalizedText142 in"+"11 transient native Select locales; no language Store commit. Expected literal triples are independently frozen QA Resource, never Translate as an oracle. One"+"900p PNG per"+"locale/33label receipts; original language restored and QA panel destroyed. Missing own profile/settings and normal five guard statuses checked; native161 cannot claim gameplay actions/settings persistence/hardware/wholeUI coverage or historical shutdown fix.";
        public string initialStateJson, finalStateJson, expectedResourceSha256;
        public string normalGuardsPath;
        /// <summary>
        /// Two hashes of the same guards path, one from the start and one from the end, so equal
        /// strings show the file bytes did not change in between.
        /// </summary>
        public string normalGuardsSha256, normalGuardsFinalSha256;
        public bool completed, readyForClose, earlyIsolation, settingsIsolated;
        public bool settingsMissing, profileMissing;
        public bool stateUnchanged, servicesUnchanged, servicePathsOwned, welcomeUnchanged;
        public bool normalUpdates, inputParked, languageRestored, storeUnchanged;
        public bool qaObjectDestroyed, normalGuardsChecked, normalGuardsUnchanged;
        public bool capturesDrained, captureSucceeded, writerPathReceiptsAvailable;
        public List<Text161Frame> frames = new List<Text161Frame>();
        /// <summary>
        /// Guard and binding entries reuse the Manual150Guard and Manual150Binding record types
        /// rather than new ones.
        /// </summary>
        public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
        public List<Manual150Binding> bindings = new List<Manual150Binding>();
        public List<string> notices = new List<string>();
    }
    /// <summary>
    /// A named rectangle stored as minimum and maximum corners plus an inside flag; its width is
    /// xMax minus xMin.
    /// </summary>
    [Serializable] private sealed class Onboarding81Bounds {
        public string name;
        public float xMin, yMin, xMax, yMax;
        public bool inside;
    }
    /// <summary>
    /// One onboarding capture: phase, biome and selected event, level, stage and kill counts,
    /// health and combat seconds, a marker flag, and the bounds checked in that frame.
    /// </summary>
    [Serializable] private sealed class Onboarding81Frame {
        public string file, phase, biome, selectedEvent;
        public int frame, level, stage, kills;
        /// <summary>
        /// These start at -1 rather than 0, so a frame with no pose recorded is distinct from row 0
        /// or column 0.
        /// </summary>
        public int poseRow=-1, poseColumn=-1;
        public float health, combatSeconds;
        public bool marker;
        public List<Onboarding81Bounds> bounds=new List<Onboarding81Bounds>();
    }
    /// <summary>
    /// Receipt for one pointer probe: frame, screen position, hit count, first hit, handler, and
    /// the hierarchy of hit objects in hitHierarchy.
    /// </summary>
    [Serializable] private sealed class Onboarding81PointerReceipt {
        public int frame, hits;
        public float x, y;
        public string phase, target, firstHit, handler;
        public List<string> hitHierarchy=new List<string>();
    }
    /// <summary>
    /// version here is 3, so it does not track the number in the class name the way 137, 161 and
    /// 110 do for their classes.
    /// </summary>
    [Serializable] private sealed class Onboarding81Proof {
        public int version=3;
        public string phase="initial", captureError="";
        /// <summary>
        /// Purpose is descriptive text only; none of the flags below derive from it.
        /// </summary>
        public string purpose="Twelve native async frames: fresh Level1/zero-coin Journey and actual authored walk/idle, guide pages, committed profile-scoped skip/reload, active-hierarchy visual gates with only Coins and one guide entry after repeated production Refresh, native free first-weapon purchase (sword/Fossil-Edge Blade), accepted pointer movement and unobstructed combat. An exact hash-pinned earned74 family copy opens usable three-choice class selection without choosing, checks honest Prestige reset/retention copy without confirming, then selects two new maps and Funkenpfad through native UI. Input is synthetic Raycast/ExecuteEvents and native submit callbacks, not physical keys. Core Update uses normal rendered-frame dt; no HP, unlock, funding, win, spawn, clock, charge or position fixtures. The earned source was previously bot-played and is not a new human progression/balance claim. The event frame observes the first naturally timed marker; no healing/reward completion claim.";
        public int width, height, asyncRequested, asyncWritten, saveFailures, uiRaycastActions, syntheticSubmits;
        public string sourceDirectory, freshProfile, copiedProfile;
        public bool completed, restored, objectsDestroyed, stateRestored, servicesRestored, screenRestored, inputRestored;
        public bool enabledRestored, savePathRestored, onboardingRestored;
        public bool inputIsolated, referenceLayoutReady, freshNative, freshGates, walkColumns, walkThenIdle, modalInputLease, guidePages;
        public bool leaseEventSystemCurrent, leaseEventSystemEnabled, leaseNavigationSuppressed;
        public bool leaseGuideVisible, leaseViewPresent, leaseConsumesInput;
        public bool skipCommitted, ackReloaded, otherProfilePending;
        public bool replaySharedSubmit, purchaseAccepted, coachObservedPurchase, acceptedMovement, noCombatModal;
        public bool sourceUnchanged, copyMatched, earnedBaselineMatched;
        public bool emberSelected, marshSelected, eventSelected, eventMarker, layoutsInside, navNoOverlap;
        public bool freshVisualGates, classRevealUsable, prestigeCopyAccurate;
        public bool firstWeaponNamedCorrectly;
        public string firstWeaponName;
        /// <summary>
        /// Counts from the fresh state, stored beside freshVisibleGatedObjects, which lists objects
        /// by name.
        /// </summary>
        public int freshVisibleGuideCount, freshVisibleResourceIcons, freshVisibleResourceValues;
        public string prestigeCopy;
        public List<string> freshVisibleGatedObjects=new List<string>();
        public List<int> walkPoseColumns=new List<int>();
        public List<ApexSourceReceipt> sources=new List<ApexSourceReceipt>();
        public List<Onboarding81Frame> captures=new List<Onboarding81Frame>();
        public List<Onboarding81PointerReceipt> pointerReceipts=new List<Onboarding81PointerReceipt>();
    }
    /// <summary>
    /// One tracked file: its path, the SHA-256 of the source and of its copy, and an archive name.
    /// Equal sha256 and copySha256 strings mean the copy holds the same bytes.
    /// </summary>
    [Serializable] private sealed class Post110File {
        public string path, sha256, copySha256, archive;
    }
    /// <summary>
    /// Receipt for one click: target name, position, first hit, handler, and the before and after
    /// family strings. matched and navigation record the outcome.
    /// </summary>
    [Serializable] private sealed class Post110Click {
        public string name, firstHit, handler, beforeFamily, afterFamily;
        public int frame;
        public float x, y;
        public bool matched, navigation;
    }
    /// <summary>
    /// One sampled frame of the 110 route, with wall time, combat seconds, health and an apex
    /// reading next to the screen, modal and mode names.
    /// </summary>
    [Serializable] private sealed class Post110Frame {
        public string file, screen, modal, mode;
        public int frame, stage, kills;
        public float wall, combatSeconds, health, apex;
        public bool combat, coreEnabled, appEnabled;
    }
    /// <summary>
    /// One attempted action: its id, frame and wall time, a float reading before and after, and
    /// whether it was accepted and whether it had a target.
    /// </summary>
    [Serializable] private sealed class Post110Action {
        public string id;
        public int frame;
        public float wall, before, after;
        public bool accepted, target;
    }
    /// <summary>
    /// Whole-run record for the 110 route, with version 110 and the route name preset. Outcome,
    /// error and lastNotice start empty, while the other strings stay null until assigned.
    /// </summary>
    [Serializable] private sealed class Post110Proof {
        public int version=110;
        public int width, height;
        public string route="postgame110-only";
        public string policy="Only the earned107 six-file family plus its two reports is a source. A new byte-identical GUID profile is used. Core.Update and App.Update own all native combat and service ticks. Native Notice, CombatEvent and Chronicle Changed callbacks are bound as in the application. Buttons use the first EventSystem raycast and ExecuteEvents. The position-aware bot uses only native keyboard movement, skills, targeting and naturally ready Apex. No physical keyboard claim, purchases, offline claims, combat/state/HP/spawn/timer/charge fixtures or reflected ticks. One hunt only. A real bossResult and its natural four-second VictoryReturn are required for a victory result-flow claim. Death/bounded exit remain honest outcomes. Native autosave remains enabled. Final explicit checkpoint and reload are named operations; navigation must not write profile-family bytes.";
        public string outcome="", profile, sourceDirectory, sourceProfile;
        public string initialStateJson, finalStateJson, reloadedStateJson, finalProfileJson, reloadedProfileJson;
        public string initialChronicleJson, finalChronicleJson, reloadedChronicleJson;
        public string initialJournalValues, finalJournalValues, reloadedJournalValues;
        public string finalJournalJson, reloadedJournalJson;
        public string initialDigJson, finalDigJson, reloadedDigJson;
        public string initialTrail, finalTrail, reloadedTrail;
        public string initialOfflineOffer, finalOfflineOffer;
        public string error="", failureStateJson;
        public string lastNotice="", modeCommitJson, dawnCommitJson;
        public float wallSeconds, resultWall, naturalHubWall, firstCombatTimer, lastCombatTimer;
        public bool completed, goalReached, budgetLimited, death, copyMatched, earnedBaselineMatched, inputIsolated;
        /// <summary>
        /// navigationReadOnly is the only flag in this class that starts true, so it holds unless
        /// something clears it; every other bool starts false.
        /// </summary>
        public bool navigationReadOnly=true, enabledNativeUpdates;
        public bool modeCommitted, dawnCommitted, resultSeen, naturalHub;
        public bool profileBeforeReloadMatches, profileAfterReloadMatches;
        public bool journalReadyBeforeReload, journalReadyAfterReload, journalBytesReloadMatched;
        public bool journalValuesReloadMatched, chronicleReloadMatched, earnedReloadMatched;
        public bool digReloadMatched, trailReloadMatched;
        public bool receiptMatched, modeBitMatched, stageBitsPreserved, sourceUnchanged, existingSavesUnchanged;
        public bool restored, objectsDestroyed, stateRestored, servicesRestored, screenRestored, inputRestored;
        public bool enabledRestored, savePathRestored, accessCacheRestored, journalNoticeRestored;
        public bool pendingNoticeCacheRestored, onboardingRestored, coroutinesDrained;
        /// <summary>
        /// Counters all start at 0. initialModeVictories and finalModeVictories are a before/after
        /// pair.
        /// </summary>
        public int saveFailures, runtimeExceptions, combatFrames, acceptedSkills, apexCalls;
        public int victories, deaths, bossSpawns, bossKills;
        public int initialModeVictories, finalModeVictories;
        public int captureRequested, captureWritten;
        public List<Post110File> sources=new List<Post110File>();
        public List<Post110File> guardedSaves=new List<Post110File>();
        public List<Post110Click> clicks=new List<Post110Click>();
        public List<Post110Frame> frames=new List<Post110Frame>();
        public List<Post110Action> actions=new List<Post110Action>();
        public List<string> notices=new List<string>();
        public List<string> events=new List<string>();
        public List<string> profileFiles=new List<string>();
        public List<string> newReceipts=new List<string>();
    }
    /// <summary>
    /// A readonly snapshot of ten float and two int stats taken at construction. Its fields are
    /// value types, so later changes to the game state cannot alter a snapshot already taken.
    /// </summary>
    private readonly struct BeforeUpgrade194 { public readonly float Damage,Health,Attack,Projectile,Critical,CriticalPower,Pickup,Coins,Herd,Strike; public readonly int Clicks,Rank;
        /// <summary>
        /// Reads source.State once, so a null source or a null State throws on entry. Rank is set
        /// before Strike because WeaponStrike201 takes the rank. Strike stays 0 when Find returns
        /// null or the entry's category is anything other than "weapon". Pickup comes from the game
        /// itself, not from State. Every field is assigned here, as a struct constructor must.
        /// </summary>
        public BeforeUpgrade194(PortGame source,string id){var state=source.State;Damage=state.toolDamage;Health=state.maxHealth;Attack=state.attackSpeed;Projectile=state.projectileSpeed;Critical=state.critChance;Pickup=source.GroundLootPickupRadius;Clicks=state.maxMovementClicks;Rank=source.Level(id);CriticalPower=state.critMultiplier;Coins=state.coinMultiplier;Herd=state.zombieSpawnRate;var definition=PortCatalog.Find(id);Strike=definition!=null&&definition.category=="weapon"?source.WeaponStrike201(definition,Rank):0;}}
    /// <summary>
    /// Record for the progression journey route, with version 3 and the route name preset and
    /// captureError starting empty. Its string lists hold copied file names, source hashes and
    /// skipped frame names.
    /// </summary>
    [Serializable] private sealed class ProgressionJourneyHostProof {
        public int version=3,sourceStageMask,captureRequested,captureWritten;
        public string route="progression-journey-only",sourceKind,sourceDirectory,sourceProfile,copiedProfile,captureError="";
        public bool sourceUnchanged,copyMatched,earnedBaselineMatched,completed,restored,stateRestored,savePathRestored,servicesRestored,screenRestored;
        public bool inputIsolated,inputRestored,enabledRestored;
        public int saveFailures,captures;
        public List<string> copiedFiles=new List<string>(),sourceSha256=new List<string>(),skippedFrames=new List<string>();
        public List<ProgressionFrameReceipt> frames=new List<ProgressionFrameReceipt>();
    }
    /// <summary>
    /// Per-frame readings for the journey route: mode, biome and expedition names, stage and enemy
    /// counts, and apex charge, timing, draw and visual activation and expiry counts.
    /// </summary>
    [Serializable] private sealed class ProgressionFrameReceipt {
        public string name,mode,biome,expedition,apexVisualPhase;
        public int stage,livingEnemies,apexDrawCommands,apexVisualActivations,apexVisualExpiries;
        public float apexCharge,apexRemaining,apexVisualRemaining;
        public bool apexActive;
    }
    /// <summary>
    /// Record for the 78 route. Flags cover mapping, purchase, flight, movement, contact and lethal
    /// checks, with before and after HP and timer values for the contact check.
    /// </summary>
    [Serializable] private sealed class Pterodactyl78Proof {
        public int version=2,width,height,authoredPngs,mirrorChecks,asyncRequested,asyncWritten,eventPngs;
        public float referenceWidth,referenceHeight,startupReferenceWidth,startupReferenceHeight;
        public bool referenceLayoutReady,mapping,purchased,nativeFlying,playerMoved,flightMoved,lastWalkMirrorChecked;
        public bool contactHpDrop,contactTimerReset,noRangedSignal,noProjectile,nativeAttackRow,eventAttackRow;
        /// <summary>
        /// Before and after pairs: contactHpBefore against contactHpAfter backs contactHpDrop, and
        /// the two timer values back contactTimerReset.
        /// </summary>
        public float contactHpBefore,contactHpAfter,contactTimerBefore,contactTimerAfter;
        public int rangedSignals,nativeContactCount;
        public bool contactTargetUnchanged,firstCycleReturnedBeforeRepeat,repeatContactObserved;
        public int contactEventSignals,lethalEventDelta,lethalCueDelta;
        public float lastContactX,lastContactY,lethalAllyX,lethalTargetX;
        public bool contactEventsMatched,lethalRemoved,lethalSavedRight,lethalFacingRight,lethalDecoySurvived;
        public bool servicesRestored,stateRestored,screenRestored,inputRestored,enabledRestored,restored;
        public string purpose="Purchased crow keeps its native flying special and melee damage path; FireAllies skips flying allies, so zero AllyFired/projectiles is required. Presentation uses the native AllyContact event with target coordinates saved before damage; Pterodactyl attack artwork lasts .28s within the unchanged native .3s contact cadence. Isolated fixtures: 1000 boss tokens/prestige, stationary ordinary enemy with 100000 HP/radius20 and a 1px destination offset to keep speed0 enemy present, controlled initial actor positions, Wave29Guard spawn/weapon isolation and player invincibility. The contact target remains unchanged through one complete first-cycle 0-3 visual and rendered recovery before the next contact, followed by a second paired native HP drop/timer reset and matching events. Missing the narrow .02s recovery window fails this entire attempt. A final explicit HP1 target at right30px and living decoy at left60px test one native lethal contact, one cue and right-facing attack after the target disappears. No ally HP/death path exists; hit/defeat rows are previews only. Core ticks use min(Time.deltaTime,.1), once per rendered frame. Interrupted 0-3 attempts fail in full; no stitching. This bounded repeated-contact evidence is not natural progression, general framerate, gait or foot-sliding acceptance.";
        /// <summary>
        /// Outcome starts as "aborted", so a record that is never updated reports that outcome
        /// instead of empty text.
        /// </summary>
        public string outcome="aborted",captureError="";
        public List<string> poses=new List<string>();
        public List<Brachiosaurus76Trace> traces=new List<Brachiosaurus76Trace>();
    }
    /// <summary>
    /// One locale's expected title and subtitle text, keyed by its code.
    /// </summary>
    [Serializable] private sealed class Replay165Locale {
        public string code, title, subtitle;
    }
    /// <summary>
    /// Root of the replay expected-text tree: a version, the title and subtitle source strings, and
    /// one entry per locale. The locales array stays null until assigned.
    /// </summary>
    [Serializable] private sealed class Replay165Expected {
        public int version;
        public string titleSource, subtitleSource;
        public Replay165Locale[] locales;
    }
    /// <summary>
    /// Result of checking one rendered replay label. Besides the rect size and fit flags, it keeps
    /// the bounds and vertex count of the drawn text, so quadInside can fail even when inside
    /// passes.
    /// </summary>
    [Serializable] private sealed class Replay165Label {
        public string name, source, rendered, expected, font;
        public float width, height, preferredWidth, preferredHeight, fontPixels;
        public float quadMinX, quadMaxX, quadMinY, quadMaxY;
        public int vertices;
        public bool matches, inside, fits, quadInside, glyphsPresent;
        public List<string> glyphCodes = new List<string>();
        public List<string> missingGlyphs = new List<string>();
    }
    /// <summary>
    /// Per-locale sample, with stateSame and filesSame recording whether state and files matched at
    /// that frame, plus the labels checked there.
    /// </summary>
    [Serializable] private sealed class Replay165LocaleSample {
        public string code;
        public int frame;
        public bool stateSame, filesSame;
        public List<Replay165Label> labels = new List<Replay165Label>();
    }
    /// <summary>
    /// Capture receipt for the replay route. It keeps the same fields as Text161Frame except the
    /// labels, and adds the modal name.
    /// </summary>
    [Serializable] private sealed class Replay165Frame {
        public string file, language, modal, sha256, archiveFile;
        public string readError = "", validationError = "", archiveError = "";
        public long bytes;
        public int frame, width, height;
        public bool exists, written, completedArtifact, writerConfirmed;
    }
    /// <summary>
    /// How long a phase took to become ready: its start and end frames, elapsed time, number of
    /// observations and the lowest alpha seen, with the first hit and handler compared in
    /// firstHitMatched.
    /// </summary>
    [Serializable] private sealed class Replay165Readiness {
        public string phase, firstHit, handler;
        public int observations, startFrame, endFrame;
        public float elapsed, minimumAlpha;
        public bool active, groupsReady, firstHitMatched, ready;
    }
    [Serializable] private sealed partial class Replay165Proof {
        public int pid, width, height;
        public int replayCalls, returnClicks, localeSelections, literalChecks;
        public int saveFailures, runtimeExceptions, combatEvents;
        public int captureRequested, captureWritten, captureReadbacks;
        public int captureWorkers, captureQueue;
        public long processStartUtcTicks;
        public float wallSeconds;
        public string output, profile, startupProfile, exe, exeSha256, commandLine;
        public string logFile, displayPath, languagePath;
        public string sourceManifest, sourceManifestSha256, manifestCopySha256;
        public string sourceProfile, sourceDirectory;
        public string sourceStateJson, startStateJson, replayBaselineJson, afterReturnJson;
        public string sourceOfflineOffer, initialOfflineOffer, finalOfflineOffer;
        public string initialLanguage, finalLanguage, initialStoreLanguage, finalStoreLanguage;
        public string profileSha256, diskStateJson;
        /// <summary>
        /// Before and after hashes for the primary, backup and family files; equal pairs show those
        /// bytes were left unchanged.
        /// </summary>
        public string beforePrimarySha, beforeBackupSha, afterPrimarySha, afterBackupSha;
        public string beforeFamilySha, afterFamilySha, sourceJournal;
        public string expectedResourceSha256;
        public string normalGuardsPath;
        public string normalGuardsSha256, normalGuardsFinalSha256;
        public bool completed, readyForClose, copyMatched, sourceBaselineMatched, entryDeltaMatched, sourceUnchanged;
        public bool normalWelcomeResumeUiProven, offlineOfferPreserved, sourceStoredDeath;
        public bool replayStateUnchanged, replayFilesUnchanged, returnedHub;
        public bool returnNativeBoolObserved, exitAlreadyInactive;
        public bool languageRestored, storeUnchanged, fiveServicesOwned, candidateServicesReadOnly;
        public bool earlyIsolation, startupUnused, settingsIsolated, inputIsolated;
        public bool stateRestored, originalStateUnchanged, savePathRestored, servicesRestored;
        public bool screenRestored, enabledRestored, inputRestored, hostCachesRestored, accessCacheRestored;
        public bool tutorialStateRestored, frostStateRestored, reportStateRestored;
        public bool journalNoticeRestored, pendingNoticeCacheRestored, objectsDestroyed, restored;
        public bool capturesDrained, captureSucceeded, normalGuardsChecked, normalGuardsUnchanged;
        public bool writerPathReceiptsAvailable;
    }
#pragma warning restore 1591
}
}
