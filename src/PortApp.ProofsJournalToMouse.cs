/*
 * Holds the plain data records that PortApp's QA proof routes fill in and report. Each route has a
 * proof object with pass flags, counters, timings and file lists, plus small row types such as
 * traces, guards, frames and casts that the proofs collect in lists. Every type is nested and
 * private, so only PortApp code can build one. Most are marked [Serializable] and expose only
 * public fields, the shape Unity's JsonUtility writes; fields marked [NonSerialized] are left out
 * of that output. Field defaults fix each record's version, route and policy text, and result
 * flags start false.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace AlbeTec {
  public sealed partial class PortApp : MonoBehaviour {
    private sealed partial class Journal100Proof {
      /// <summary>
      /// outcome starts as "failed" and both error strings start empty, so a proof that stops early
      /// still reads as a failure. The route and policy strings are fixed text that tag which run
      /// this record describes.
      /// </summary>
      public int version = 1; public string route = "journal-guard100-only"; public string outcome = "failed"; public string error = ""; public string captureError = ""; public string policy = "Byte-identical earned98 profile-family copy; no progress, HP, funding, unlock, position or victory fixtures and no combat ticks. Future-version2 primary, its valid backup and temporary missing-backup state are explicit storage fixtures only. Native UI raycast/ExecuteEvents open, filter, retry and close the Bestiary. Explicit repair restores only the own QA primary/backup; it is not automatic product Recovery. One reflected ordinary observation is a controlled callback fixture, not a naturally earned encounter. Own valid commit/backup/reload and all source/host/input restoration are checked. No physical input, general Recovery, crash durability or new progression acceptance.";
      /// <summary>
      /// All five lists are created at construction rather than left null, so route code can Add to
      /// them at once, and an unfinished record holds empty lists instead of missing ones.
      /// </summary>
      public List<Journal100Source> sources = new List<Journal100Source>(); public List<Journal100Guard> guardedSaves = new List<Journal100Guard>(); public List<string> files = new List<string>(); public List<string> pointers = new List<string>(); public List<Journal100Layout> layouts = new List<Journal100Layout>();
    }

    /// <summary>
    /// Journey191Proof and Loot192Proof open with the same counters, identity strings and flags.
    /// Loot192Proof then adds loot, spear and tree fields, so the two records can be compared field
    /// by field where they overlap.
    /// </summary>
    [Serializable] private sealed class Journey191Proof {
      /// <summary>
      /// pid, width and height record the process and screen size of the run. exe, exeSha and
      /// logFile sit next to output and profile, so the record names the executable and the log it
      /// came from. spawns, kills and maxAlive are plain integer tallies.
      /// </summary>
      public int version = 191; public string error = ""; public int pid; public int width; public int height; public int spawns; public int kills; public int maxAlive; public int captures; public int written; public int saveFailures; public int exceptions; public string output; public string profile; public string exe; public string exeSha; public string logFile;
      /// <summary>
      /// Each of these flags defaults to false, so a check that never runs reads as not met. It
      /// can't pass by omission.
      /// </summary>
      public bool completed; public bool isolated; public bool drained; public bool inputParked; public bool freeChoice; public bool introSaved; public bool returned; public bool returnUtility; public bool quitHunt; public bool quietOpening;
      /// <summary>
      /// clicksBefore and clicksAfter hold one click count taken at two points, so the two values
      /// can be compared.
      /// </summary>
      public float firstSpawn; public float distanceMoved; public int clicksBefore; public int clicksAfter;
      /// <summary>
      /// Four fixed PNG names, numbered 191-01 to 191-04, are set in the initializer. The record
      /// lists the expected captures even when captures and written show that fewer were produced.
      /// </summary>
      public string[] frames = {"191-01-brisato-arrival.png","191-02-starter-tree.png","191-03-first-enemies.png","191-04-brisato-returns.png"};
    }

    /// <summary>
    /// The version stays at 1 and the route is "journey-guide-only". The purpose string is fixed
    /// text carried into every record of this type.
    /// </summary>
    [Serializable] private sealed class JourneyGuideProof {
      public int version = 1; public string route = "journey-guide-only"; public string purpose = "Copied earned Build65 Journey for native UI selection. Six pure route countercases; future-schema Chronicle and Original debug-start are separate explicit presentation fixtures, not new earned rights. Synthetic raycasts/scroll, no physical input or animation-quality acceptance.";
      /// <summary>
      /// restored sits beside separate flags for state, services, input, enabled components, screen
      /// and save path, so a partial restoration shows which area did not return.
      /// </summary>
      public int captures; public int saveFailures; public bool completed; public bool restored; public bool stateRestored; public bool servicesRestored; public bool inputRestored; public bool enabledRestored; public bool screenRestored; public bool savePathRestored;
      /// <summary>
      /// These selection and layout checks all start false and must each be set true.
      /// </summary>
      public bool inputIsolated; public bool referenceLayoutReady; public bool sourceUnchanged; public bool earnedGuide; public bool nextSelect; public bool selectionNoCombat; public bool selectorEvidence; public bool rejectedSelectionKept; public bool bottomReachable; public bool unavailableHonest; public bool originalPreserved; public bool routeCases;
      /// <summary>
      /// The file list starts empty. It is not null.
      /// </summary>
      public List<string> files = new List<string>();
    }

    /// <summary>
    /// One request entry: a version, a running sequence number, a session string, and the action
    /// and label strings. None has a default, so an entry read with missing fields keeps zero or
    /// null.
    /// </summary>
    [Serializable] private sealed class Manual150Request {
      public int version; public int sequence; public string session; public string action; public string label;
    }

    /// <summary>
    /// Each guard holds one path with a before snapshot and an after snapshot: whether the file
    /// exists, its SHA-256 text, and any error text. The bare exists/sha256 pair, beforeMatched and
    /// matched hold further state and comparison results beside those snapshots.
    /// </summary>
    [Serializable] private sealed class Manual150Guard {
      public string path; public bool exists; public string sha256; public bool beforeExists; public string beforeSha256; public string beforeError; public bool afterExists; public string afterSha256; public string afterError; public bool beforeMatched; public bool matched;
    }

    /// <summary>
    /// This wraps the guard list in a class because JsonUtility can't serialize a bare List at top
    /// level. The list has no initializer, so it stays null until assigned.
    /// </summary>
    [Serializable] private sealed class Manual150Guards { public List<Manual150Guard> files; }

    /// <summary>
    /// bytes is a long so that file sizes past the int range still fit.
    /// </summary>
    [Serializable] private sealed class Manual150File { public string path; public long bytes; public string sha256; }

    /// <summary>
    /// path, expectedPath and boundProfile are kept next to the ownerMatches, loaded and
    /// pathMatches results. A failed binding then shows both the values and the verdict.
    /// </summary>
    [Serializable] private sealed class Manual150Binding {
      public string service; public string path; public string expectedPath; public string boundProfile; public string state; public bool ownerMatches; public bool loaded; public bool pathMatches;
    }

    /// <summary>
    /// source and rendered keep the input text and the displayed text side by side. rectX, rectY,
    /// width, height and fontPixels give the label's geometry, and corners holds an array of points
    /// whose length is not fixed here.
    /// </summary>
    [Serializable] private sealed class Manual154Label {
      public string name; public string source; public string rendered; public string font; public float rectX; public float rectY; public float width; public float height; public float fontPixels; public Vector3[] corners;
    }

    /// <summary>
    /// A frame record ties a sequence number and frame index to the written file, its SHA-256 text,
    /// and the screen, modal, language, inspected node and state JSON at that moment.
    /// </summary>
    [Serializable] private sealed class Manual150Frame {
      public int sequence; public int frame; public int width; public int height; public int sword; public string file; public string label; public string sha256; public string screen; public string modal; public string language; public string inspectedNode; public string stateJson;
      /// <summary>
      /// The labels list is created at construction. A frame with no label entries therefore
      /// serializes as an empty list.
      /// </summary>
      public bool written; public List<Manual154Label> labels = new List<Manual154Label>();
    }

    /// <summary>
    /// A generic observation row: a frame index plus free-form kind and value strings.
    /// </summary>
    [Serializable] private sealed class Manual150Observation { public int frame; public string kind; public string value; }

    /// <summary>
    /// Its version 150 matches Manual150Proof. lastSequence, captureWritten and readyForClose can
    /// be compared against the same-named fields there.
    /// </summary>
    [Serializable] private sealed class Manual150Status {
      public int version = 150; public int pid; public int lastSequence; public int captureWritten; public int hunts199; public float journeySeconds199; public float huntSeconds199;
      public string session; public string phase; public string requestFile; public string message; public bool readyForClose;
    }

    [Serializable] private sealed class Manual150Proof {
      /// <summary>
      /// The capture counters are separate so that requested, written, read-back, worker and queue
      /// figures can differ. processStartUtcTicks is a long, wide enough to hold DateTime tick
      /// counts.
      /// </summary>
      public int version = 150; public string route = "language-manual150-only"; public string error = ""; public string captureError = ""; public int pid; public int firstFrame; public int lastFrame; public int captureRequested; public int captureWritten; public int captureReadbacks; public int captureWorkers; public int captureQueue; public int saveFailures; public int runtimeExceptions; public int combatEvents; public int stateTransitions; public int lastSequence; public long processStartUtcTicks;
      /// <summary>
      /// normalGuardsPath, normalGuardsSha256 and normalGuardsFinalSha256 keep the guard file's
      /// location with its hash taken at two points.
      /// </summary>
      public string session; public string output; public string profile; public string displayPath; public string languagePath; public string exe; public string exeSha256; public string commandLine; public string logFile; public string requestFile; public string statusFile; public string normalGuardsPath; public string normalGuardsSha256; public string normalGuardsFinalSha256;
      /// <summary>
      /// The state JSON is kept four times: initial, fresh journey, current and disk. The language
      /// is kept twice, initial and current, next to the stored value, so each pair can be compared
      /// in the record.
      /// </summary>
      public string initialStateJson; public string freshJourneyStateJson; public string currentStateJson; public string diskStateJson; public string profileSha256; public string initialLanguage; public string currentLanguage; public string languageStoreValue; public string screen; public string modal;
      /// <summary>
      /// The fields with the 199 suffix hold durations in seconds and a hunt count. They sit next
      /// to wallSeconds, which holds the run's wall time.
      /// </summary>
      public float wallSeconds; public float journeySeconds199; public float huntSeconds199; public int hunts199;
      /// <summary>
      /// coreEnabledDuringManual and appEnabledDuringManual start true, unlike the other flags.
      /// They read as enabled unless something sets them false.
      /// </summary>
      public bool playtest199; public bool completed; public bool readyForClose; public bool earlyIsolation; public bool initialProfileMissing; public bool settingsIsolated; public bool inputActiveAtStart; public bool coreEnabledDuringManual = true; public bool appEnabledDuringManual = true;
      /// <summary>
      /// These observation flags default false and are set one by one as each observation is
      /// recorded.
      /// </summary>
      public bool freshJourneyObserved; public bool introAcknowledgedObserved; public bool inspectorObserved; public bool languageChangeObserved; public bool manualGoalObserved; public bool finishRequested; public bool quietAtFinish; public bool checkpointSaved; public bool currentProfileDiskMatches; public bool profileUnused;
      /// <summary>
      /// The parking, drain, guard and ownership flags likewise start false.
      /// </summary>
      public bool serviceObjectsStable; public bool servicePathsOwned; public bool profilePathOwned; public bool normalGuardsChecked; public bool normalGuardsUnchanged; public bool capturesDrained; public bool captureSucceeded; public bool coreParkedAtReady; public bool appParkedAtReady; public bool inputParkedAtReady;
      /// <summary>
      /// The policy text is fixed for this route and is copied into every record of this type.
      /// </summary>
      public string policy = "Entire host is disposable own manual QA. GUID save override precedes all five service constructors/loads; display/language use own generic smoke settings. No automatic profile start, skip, purchase, selection, combat, reload, fixture or injected input. Normal App/Core/desktop input remain active throughout manual work. Three fixed native PNGs requested one at a time by nonce-bound own request file. Only a quiet Hub/Welcome finish request is accepted. Then native own checkpoint/disk-RAM check, own App/Core/input parking, complete GPU/worker drain, read-only normal-file guards and five-service path/ref proof. No host restoration or physical-input success inferred; external human/computer-use receipts prove clicks. Source freeze and regular identity-bound CloseMainWindow are external. No historical native exit/crash fix or post-exit hash equality claim.";
      /// <summary>
      /// All seven lists start empty. The frames and ownedFiles lists use the Manual150 row types
      /// declared above.
      /// </summary>
      public List<Manual150Guard> normalGuards = new List<Manual150Guard>(); public List<Manual150Binding> bindings = new List<Manual150Binding>(); public List<Manual150Frame> frames = new List<Manual150Frame>(); public List<Manual150File> ownedFiles = new List<Manual150File>(); public List<Manual150Observation> observations = new List<Manual150Observation>(); public List<string> notices = new List<string>(); public List<string> requests = new List<string>();
    }

    [Serializable] private sealed class Localization142Geometry {
      /// <summary>
      /// width and height are set next to preferredWidth and preferredHeight, and inside and fits
      /// hold the resulting verdicts, so an overflow keeps both the measured sizes and the outcome.
      /// </summary>
      public string name; public string source; public string text; public string font; public float width; public float height; public float preferredHeight; public float preferredWidth; public float fontPixels; public bool inside; public bool fits;
    }

    [Serializable] private sealed class Localization142Frame {
      /// <summary>
      /// The geometry list starts empty, one entry per measured element in the frame.
      /// </summary>
      public string file; public string language; public string modal; public string screen; public int frame; public List<Localization142Geometry> geometry = new List<Localization142Geometry>();
    }

    /// <summary>
    /// One commit compares an expected value with the runtime value and the disk value. matched
    /// holds the result.
    /// </summary>
    [Serializable] private sealed class Localization142Commit { public string expected; public string runtime; public string disk; public bool matched; }

    /// <summary>
    /// One entry per language failure: the desired value, the prior store and runtime values, and
    /// the phase. exceptionType, rawMessage and an int hresult hold the exception details, and
    /// intentional marks the failure's kind.
    /// </summary>
    [Serializable] private sealed class Localization147LanguageFailure { public string desired; public string priorStore; public string priorRuntime; public string phase; public string exceptionType; public string rawMessage; public int hresult; public bool intentional; }

    [Serializable] private sealed class Localization142Proof {
      /// <summary>
      /// The version is 142 and the route is "localization142-only". Several later fields carry a
      /// 147 suffix inside this same record.
      /// </summary>
      public int version = 142; public string route = "localization142-only"; public string error = ""; public string captureError = "";
      public int pid; public int width; public int height; public int firstFrame; public int lastFrame; public int pointerActions; public int captureRequested; public int captureWritten; public int saveFailures;
      public int runtimeExceptions; public int combatEvents;
      /// <summary>
      /// draftReadonly147 starts true, unlike the other flags here. It reads as read-only unless
      /// set false.
      /// </summary>
      public int draftSamples147; public bool draftReadonly147 = true; public bool actionableError147; public bool oldSuccessHidden147;
      public List<Localization147LanguageFailure> languageFailures147 = new List<Localization147LanguageFailure>();
      /// <summary>
      /// geometryMatched and firstRaycastsMatched also start true. A single false write is enough
      /// to record a mismatch.
      /// </summary>
      public bool geometryMatched = true; public bool firstRaycastsMatched = true;
      public string output; public string profile; public string languagePath; public string displayPath; public string initialStateJson; public string finalStateJson;
      /// <summary>
      /// The restoration and unchanged-state flags start false.
      /// </summary>
      public bool completed; public bool earlyIsolation; public bool normalUpdates; public bool profileUnused; public bool displayProtectedPreserved; public bool protectedDisplayLanguageAccessible; public bool stateUnchanged; public bool servicesUnchanged; public bool cancelUnchanged; public bool failedCommitUnchanged; public bool retryCommitted; public bool restored; public bool capturesDrained;
      public string policy = "Ownfutureversion2 display preference fixture remains protected throughout; independent language access must remain available. Initial Welcome only, original App/Core Update and five services enabled; GUID profile and separate display/language settings bound before service construction. No profile start/save/load/combat/HP/currency/unlock or progression fixtures. Eleven explicit language UI commits plus cancel, real own-language-file Replace refusal, conscious retry, final German commit and actual disk reload. First-raycast synthetic pointer handlers, not physical keyboard/mouse input. Full menu geometry and glyph checks, own async PNGs, exact post-input restoration. Native process close is separate; no historical shutdown fix, fullgame translation/progression/fairness/FPS claim.";
      /// <summary>
      /// The frames and commits lists start empty.
      /// </summary>
      public List<Localization142Frame> frames = new List<Localization142Frame>(); public List<Localization142Commit> commits = new List<Localization142Commit>();
    }

    [Serializable] private sealed class Loot192Proof {
      /// <summary>
      /// The first two field lines match Journey191Proof exactly, apart from version 192.
      /// </summary>
      public int version = 192; public string error = ""; public int pid; public int width; public int height; public int spawns; public int kills; public int maxAlive; public int captures; public int written; public int saveFailures; public int exceptions; public string output; public string profile; public string exe; public string exeSha; public string logFile;
      public bool completed; public bool isolated; public bool drained; public bool inputParked; public bool freeChoice; public bool introSaved; public bool returned; public bool returnUtility; public bool quitHunt; public bool quietOpening; public bool groundDrop; public bool paidLootNode;
      /// <summary>
      /// The picked coin, crystal and material amounts are doubles. tooltipName, tooltipPrice and
      /// tooltipSource keep the tooltip text as strings.
      /// </summary>
      public double pickedCoins; public double pickedCrystals; public double pickedMaterialBalance; public string pickedMaterial; public string tooltipName; public string tooltipPrice; public string tooltipSource;
      public bool spearThrown; public float spearOriginDistance; public int dropCount; public int branchNodes; public int uncollected; public float firstSpawn; public float distanceMoved; public int clicksBefore; public int clicksAfter;
      /// <summary>
      /// Six fixed PNG names, numbered 192-01 to 192-06, are listed whether or not that many were
      /// captured.
      /// </summary>
      public string[] frames = {"192-01-starter-tree.png","192-02-spear.png","192-03-ground-loot.png","192-04-pickup.png","192-05-node-tooltip.png","192-06-expanded-tree.png"};
    }

    [Serializable] private sealed class MammothTrace {
      /// <summary>
      /// zeroFile and threeFile pair with zeroCaptured and threeCaptured further down.
      /// maxInnerGapMs and maxFootError hold the worst values seen, and coreDtSum adds up the step
      /// times.
      /// </summary>
      public string role; public string action; public string zeroFile; public string threeFile; public int row; public int starts; public int coreTicks; public float maxInnerGapMs; public float maxFootError; public float coreDtSum;
      /// <summary>
      /// clockMatches starts true, while the other flags start false.
      /// </summary>
      public bool coreMoved; public bool returned; public bool ambiguous; public bool interrupted; public bool zeroCaptured; public bool threeCaptured; public bool clockMatches = true; public bool passed;
      /// <summary>
      /// next and previousAt are marked [NonSerialized], so they stay out of serialized output
      /// while the trace object is in use.
      /// </summary>
      [NonSerialized] public int next; [NonSerialized] public float previousAt;
      public List<int> columns = new List<int>();
    }

    [Serializable] private sealed class MammothProof {
      /// <summary>
      /// The purpose text is fixed for every Mammoth record.
      /// </summary>
      public string purpose = "One isolated 20-pose Mammoth sheet shared by purchased frost and Stage 6/21 bosses. Actual Core CombatTick uses min(Time.deltaTime,0.1) once per rendered frame. QA fixtures: 1000 boss tokens/prestige, Stage 21 unlock, controlled player/boss positions and target positions, boss HP raised to 100000 after native-stat capture, temporary boss radius 180 for same-tick ally shot then 60 for contact, boss wander/contact timers reset, inert corner elite guards (speed 0, radius 1, HP 1000000), unrelated spawns disabled and player invincibility held by Wave29Guard. Native ally cadence and boss movement speed are unchanged. Ally hit/defeat rows are previews only. This is event/UV evidence at fixture population, not organic progression, normal-population readability or natural gait acceptance.";
      public string stage6Name; public string stage21Name; public bool mapping;
      public bool lastWalkMirrorChecked; public int mirrorChecks;
      public bool purchased; public bool allyFired; public bool sameTickRetired; public bool oneAllyCue; public bool sharedDistinct; public bool sharedAttackHit;
      /// <summary>
      /// The Stage 6 fields split the result into stage6EarlyResult and stage6FinalResult, while
      /// Stage 21 has a single stage21Result and adds stage21Stats. The two sets are not fully
      /// parallel.
      /// </summary>
      public bool stage6Spawn; public bool stage6Contact; public bool stage6Hit; public bool stage6Defeat; public bool stage6EarlyResult; public bool stage6FinalResult; public float stage6NativeHp; public int stage6DefeatSignals;
      public bool stage21Spawn; public bool stage21Stats; public bool stage21Contact; public bool stage21Hit; public bool stage21Defeat; public bool stage21Result; public float stage21NativeHp; public int stage21DefeatSignals;
      public bool servicesRestored; public bool stateRestored; public bool screenRestored; public bool inputRestored; public bool enabledRestored; public bool restored;
      public int authoredPngs; public int asyncRequested; public int asyncWritten; public int eventPngs;
      /// <summary>
      /// outcome starts as "aborted", so a run that stops before setting it still reports failure.
      /// </summary>
      public string outcome = "aborted"; public string captureError = "";
      public List<string> poses = new List<string>(); public List<MammothTrace> traces = new List<MammothTrace>();
    }

    [Serializable] private sealed class Mira88Trace {
      /// <summary>
      /// coreMinDt starts at 1 and coreMaxDt at 0. Any real step time below 1 lowers the minimum,
      /// and any above 0 raises the maximum.
      /// </summary>
      public string facing; public bool mirrored; public bool passed; public int coreTicks; public int starts; public int next; public float coreDtSum; public float coreMinDt = 1f; public float coreMaxDt; public float combatTimerStart; public float combatTimerEnd;
      public float maxInnerGapMs; public float maxFootError; public bool returned; public bool interrupted; public bool ambiguous; public bool facingMatched = true;
      /// <summary>
      /// Only previousAt is marked [NonSerialized] here. Unlike MammothTrace, next is an ordinary
      /// serialized field in this trace.
      /// </summary>
      [NonSerialized] public float previousAt;
      public List<int> columns = new List<int>();
    }

    /// <summary>
    /// One shot row: the ally and special strings, the frame and core time, damage and multiplier,
    /// velocity vx/vy with speed, radius, and life.
    /// </summary>
    [Serializable] private sealed class Mira88Shot { public string ally; public string special; public int frame; public float coreTime; public float damage; public float multiplier; public float vx; public float vy; public float speed; public float radius; public float life; }

    /// <summary>
    /// One damage popup row: kind, text, position and remaining life.
    /// </summary>
    [Serializable] private sealed class Mira88DamagePopup { public string kind; public string text; public float x; public float y; public float life; }

    [Serializable] private sealed class Mira88Proof {
      /// <summary>
      /// lastCoreFrame starts at -1, below any frame index of 0 or more.
      /// </summary>
      public int version = 2; public int width; public int height; public int lastCoreFrame = -1;
      /// <summary>
      /// The purpose text is fixed for every record of this type.
      /// </summary>
      public string purpose = "One owned Mira Thorn/yumii from the exact hash-pinned earned74 family, with all five profile services. Twenty paired original/mirrored authored previews plus four frames from one actual AllyFired attack, sampled every rendered frame through recovery, followed by an opposite-facing complete native shot/recovery. Both preview capture batches flush before combat measurement. Native ranged special achievement_unlock and damage factor2.5, .8s standard ally cadence, .4s post-shot presentation remain unchanged; no melee or contact attack is invented. Allies have no HP/death path: rows3/4 are previews only. Explicit art/event QA fixtures in the copied save: only the already-owned Mira is retained in the combat ally list; player/orbital/tower/spawn isolation and invincibility via Wave29Guard; player position and stationary ordinary HP100000 target with speed0/1px destination. Target radius180 remains in effect for the complete first shot's Core collision/retirement tick; that outcome and actual target HP before/after are recorded immediately after the tick. Only then, before rendering evidence, target radius becomes20 and the actual copied-State.damageNumbers count/kind/text/position/lifetime are recorded and cleared ONCE for unobstructed art evidence. popupSuppressedForArtEvidence explicitly marks this QA-only suppression; normal production damage feedback is unchanged. All four event frames require radius20 and no remaining damage popup. The second shot uses radius20 at a controlled right-side position, with its damage and effects unchanged. No funding, achievement entitlement, unlock, win or new ownership fixtures. Each measured iteration yields to the next Update before one CombatTick(min(actual Time.deltaTime,.1)), then observes after EndOfFrame. Shared frame receipts reject any duplicate Core tick, including across cycles. Every observed gap from attack0 THROUGH the first recovery observation must pass80ms; ground-anchor error must pass8px. This fixture population is not natural progression, gait, balance, normal-population performance or physical input acceptance.";
      public string phase = "initial"; public bool mapping; public bool referenceLayoutReady; public bool inputIsolated;
      public string sourceDirectory; public string copiedProfile;
      public bool copyMatched; public bool earnedBaselineMatched; public bool earnedMiraOwned;
      public bool nativeRangedSemantics; public bool sameTickRetired; public bool sameTickHpLoss; public bool oneCueForRetiredShot; public bool retiredShotAttackRow; public bool oppositeProjectilePresent; public bool twoNativeCycles; public bool exitCleanup;
      public bool previewBatchesFlushedBeforeCombat; public bool firstShotRetiredBeforeTargetReduction; public bool firstShotHpLossBeforeTargetReduction; public bool evidenceTargetReducedAfterRetirement; public bool popupSuppressedForArtEvidence; public bool sourceUnchanged; public bool completed; public bool objectsDestroyed; public bool stateRestored; public bool servicesRestored; public bool screenRestored; public bool inputRestored; public bool enabledRestored; public bool savePathRestored; public bool restored;
      public float referenceWidth; public float referenceHeight; public float nativeShotInterval; public float targetRadiusAtFirstShot;
      public float firstShotTargetHealthBefore; public float firstShotTargetHealthAfter;
      /// <summary>
      /// targetReductionFrame and damagePopupSuppressionFrame start at -1, so an unset frame stands
      /// apart from frame 0.
      /// </summary>
      public int targetReductionFrame = -1; public int damagePopupSuppressionFrame = -1;
      /// <summary>
      /// The radius and popup lists start empty and fill with one entry each time they are
      /// recorded.
      /// </summary>
      public List<float> evidenceTargetRadii = new List<float>(); public List<Mira88DamagePopup> suppressedDamagePopups = new List<Mira88DamagePopup>();
      public List<int> evidenceDamageNumberCounts = new List<int>();
      public int authoredPngs; public int eventPngs; public int asyncRequested; public int asyncWritten; public int mirrorChecks; public int saveFailures;
      public int allySignals; public int contactSignals; public int isolatedCombatAllies; public int measuredCoreTicks; public int suppressedDamageNumbers;
      /// <summary>
      /// outcome starts as "aborted", the same default as MammothProof.
      /// </summary>
      public string outcome = "aborted"; public string captureError = "";
      public List<ApexSourceReceipt> sources = new List<ApexSourceReceipt>(); public List<string> previews = new List<string>(); public List<string> events = new List<string>();
      public List<Mira88Trace> traces = new List<Mira88Trace>(); public List<Mira88Shot> shots = new List<Mira88Shot>();
      /// <summary>
      /// coreTickFrames starts empty and holds integer frame indices.
      /// </summary>
      public List<int> coreTickFrames = new List<int>();
    }

    [Serializable] private sealed class MixedFeedbackProof {
      public string route = "mixed-feedback-only";
      public string purpose = "Dynamic encounter fixture, not organic/late Journey: Stage4 selection, 24 native-spawned mixed Savanna roles, authored starting positions (one contact-range enemy), initial enemy HP3000/player HP10000. All10 skills plus Warrior ultimate/class are explicit level1 UI-layout fixtures; exactly Focus/Chain/Shockwave are cast through actual App UI/desktop/pointer handlers. ExecuteEvents/raycasts and desktop callbacks are synthetic, not physical inputs. Standard hunt/mode, native enabled Core.Update with min(Time.deltaTime,.1), native AI/keyboard movement. No cooldown resets, isolated GPU/60FPS or full motion-quality claim. Apex raycast checks a disabled button, never activation.";
      /// <summary>
      /// minPopulation starts at 999, far above standardCap 24, so the first lower population
      /// replaces it. With warmup 30 and samples 120, the record keeps both counts.
      /// </summary>
      public int version = 4; public int stage = 4; public int standardCap = 24; public int minPopulation = 999; public int warmup = 30; public int samples = 120;
      /// <summary>
      /// The arena is fixed at 1104 by 656. The starting enemy and player health, 3000 and 10000,
      /// are stored as data on the record.
      /// </summary>
      public float arenaWidth = 1104f; public float arenaHeight = 656f; public float initialEnemyHp = 3000f; public float initialPlayerHp = 10000f;
      public string armorPurpose = "Two final frozen rendering fixtures after all dynamic metrics: all24 enemy positions/variants snapshotted, first8 Ankylosaurs at source-arena corners/edge centers then dense center, others no variant. No Core ticks, HP/stat/unlock/cooldown changes. Native text rect/font/rotation/count bounds only; overlap is not a failure and unobscured readability is not established.";
      public bool completed; public bool restored; public bool stateRestored; public bool savePathRestored; public bool servicesRestored; public bool screenRestored; public bool inputIsolated; public bool inputRestored; public bool enabledRestored; public bool coreRan; public bool heroMoved; public bool enemyAiMoved; public bool hpLossObserved; public bool castsMatched; public bool cooldownsMatched; public bool commandBudgetHeld;
      public int width; public int height; public int startPopulation; public int maxPopulation; public int endPopulation; public int observedFrames; public int actualSamples; public int acceptedCasts; public int cueCount; public int hitEvents; public int warningFrames; public int aiMovedEnemies; public int saveFailures; public int peakCommands; public int asyncRequested; public int asyncWritten;
      /// <summary>
      /// minCoreDt starts at 999 and maxCoreDt at 0. The first real step time replaces both.
      /// </summary>
      public float wallSeconds; public float coreSeconds; public float heroDistance; public float trackedEnemyHpLost; public float playerHpLost; public float medianMs; public float p95Ms; public float maxMs; public float maxCoreDt; public float minCoreDt = 999f;
      public bool hudRightOfArena; public bool allSkillsReachable; public bool apexDisabledRaycastReachable; public int layoutSkillCount; public float minimumLayoutFontPixels; public float wallGapMedianMs; public float wallGapP95Ms; public float wallGapMaxMs;
      public string captureError = "";
      /// <summary>
      /// repeatCooldownBefore and repeatCooldownAfter hold one cooldown read twice. cueBaseline
      /// keeps a cue count taken before the casts.
      /// </summary>
      public bool uiFocusArmed; public bool desktopMissCleared; public bool desktopFocusArmed; public bool pointerFocusCooldown; public bool desktopChainCooldown; public bool repeatedChainRejected; public bool uiShockwaveCooldown; public float repeatCooldownBefore; public float repeatCooldownAfter; public int cueBaseline; public bool armorEnemySnapshotRestored;
      /// <summary>
      /// All six lists start empty and use the row types declared below.
      /// </summary>
      public List<MixedCast> casts = new List<MixedCast>(); public List<MixedFrame> frames = new List<MixedFrame>(); public List<string> captures = new List<string>(); public List<MixedArmorStage> armorFixtures = new List<MixedArmorStage>(); public List<MixedHudBounds> hudBounds = new List<MixedHudBounds>(); public List<MixedSkillStatus> skillStatuses = new List<MixedSkillStatus>();
    }

    [Serializable] private sealed class MixedSkillStatus { public string route; public string id; public string label; public string activeSkill; public int frame; public int acceptedCasts; public int cues; public float cooldown; }
    /// <summary>
    /// MixedEnemyPose is not marked [Serializable]. It holds a live PortEnemy reference with a
    /// position and a variant string.
    /// </summary>
    private sealed class MixedEnemyPose { public PortEnemy enemy; public float x; public float y; public string variant; }
    /// <summary>
    /// coreFrozen and minimumFontPixels sit beside the positions and badge bounds captured for one
    /// fixture file.
    /// </summary>
    [Serializable] private sealed class MixedArmorStage { public string file; public int frame; public int count; public float coreTime; public float minimumFontPixels; public bool coreFrozen; public List<Vector2> positions = new List<Vector2>(); public List<MixedArmorBounds> badges = new List<MixedArmorBounds>(); }
    /// <summary>
    /// Each badge records pixel bounds and viewport bounds side by side, with insideViewport and
    /// rotationIdentity as checks.
    /// </summary>
    [Serializable] private sealed class MixedArmorBounds { public float xMin; public float xMax; public float yMin; public float yMax; public float viewportXMin; public float viewportXMax; public float viewportYMin; public float viewportYMax; public float fontPixels; public bool insideViewport; public bool rotationIdentity; }
    [Serializable] private sealed class MixedHudBounds { public string phase; public string name; public float arenaRight; public float xMin; public float xMax; public float yMin; public float yMax; public bool outsideArena; }
    /// <summary>
    /// contactCaptured and recoveryCaptured are [NonSerialized], so they stay out of the serialized
    /// cast row.
    /// </summary>
    [Serializable] private sealed class MixedCast { public string id; public int castFrame; public int acceptedDelta; public int cueDelta; public bool accepted; public bool targetArmedWithoutCue; public double firstWall; public double secondWall; public float cooldownFirst; public float cooldownSecond; public float cooldownError; public float hpBefore; public float hpAfter; [NonSerialized] public bool contactCaptured; [NonSerialized] public bool recoveryCaptured; }
    /// <summary>
    /// castAgeSeconds starts at -1, so a frame that is not linked to a cast keeps that value.
    /// </summary>
    [Serializable] private sealed class MixedFrame { public string file; public string castId; public int frame; public int population; public int warnings; public int commands; public int contactCommands; public int recoveryCommands; public int activeContacts; public int activeRecoveries; public int activeBeams; public float elapsed; public float coreTime; public float heroX; public float heroY; public float playerHp; public float castAgeSeconds = -1f; }

    /// <summary>
    /// One guard row: a path and its SHA-256 text.
    /// </summary>
    [Serializable] private sealed class Mouse137Guard { public string path; public string sha256; }
    /// <summary>
    /// targetX/Y, storedX/Y and observedX/Y keep three positions for one pointer action. distance
    /// and matched hold the comparison, and beforeClicks and afterClicks hold a click count taken
    /// twice.
    /// </summary>
    [Serializable] private sealed class Mouse137Pointer { public string action; public string firstHit; public string handler; public int frame; public int hunt; public int beforeClicks; public int afterClicks; public int observedFrame; public float core; public float x; public float y; public float targetX; public float targetY; public float storedX; public float storedY; public float observedX; public float observedY; public float distance; public bool matched; public bool movement; public bool accepted; public bool actualMove; }

    /// <summary>
    /// nativeReturnKnown sits beside nativeReturn, so an unknown return stays separate from a false
    /// one. Level, counter, coin and token pairs keep before and after values.
    /// </summary>
    [Serializable] private sealed class Mouse137Transaction { public string kind; public string id; public string invocation; public string provenance; public string beforeState; public string afterState; public string profileHash; public int frame; public int hunt; public int beforeLevel; public int afterLevel; public int beforeCounter; public int afterCounter; public double cost; public double coinsBefore; public double coinsAfter; public double tokensBefore; public double tokensAfter; public double progress; public double threshold; public bool eligible; public bool nativeReturnKnown; public bool nativeReturn; public bool committed; }

    /// <summary>
    /// outcome starts as an empty string here, not "failed" or "aborted". The start and end wall
    /// and core times bracket one hunt.
    /// </summary>
    [Serializable] private sealed class Mouse137Hunt { public int index; public int stage; public int startClicks; public int endClicks; public int kills; public int starts; public int bossSpawns; public int bossKills; public float startWall; public float endWall; public float startCore; public float endCore; public float health; public double coinsBefore; public double coinsAfter; public double combatCoins; public string receipt; public bool settled; public bool resultSeen; public bool naturalHub; public string outcome = ""; }
  }
}
