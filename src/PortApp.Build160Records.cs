/*
 * Declares the record types that carry evidence from scripted game runs: proofs for routes 140 and
 * 160, a camp proof 194, host proofs for campaign audits 101, 103 and 104, and the row types these
 * proofs hold in lists (inputs, pointer clicks, transactions, hunts, captured frames, save guards,
 * sources). All the types except CampDiscovery194 hold only public fields and no behavior, so
 * their meaning comes from whatever code fills and reads them. CampDiscovery194 is the one type
 * with logic: it picks a translated location label for a discovery from its node and feature. The
 * proofs that carry row lists create those lists in their initializers, so a new proof can take
 * entries without allocating first. As private nested classes of PortApp, only PortApp code can
 * create or read them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
    public sealed partial class PortApp : MonoBehaviour {
        /// <summary>
        /// Result record for the build-choice140 route. Unity serializes the public fields of a
        /// [Serializable] class, so every field here is written out. The defaults describe a run
        /// that has not succeeded: success and match flags start false, counters start at zero, and
        /// the text fields that record errors and outcome start as empty strings rather than null.
        /// </summary>
        [Serializable]
        private sealed class Build140Proof {
            /// <summary>
            /// Defaults to 140, so a serialized record carries 140 even if no code ever assigns
            /// this field.
            /// </summary>
            public int version = 140;
            public bool completed;
            public bool integrityComplete;
            public bool goalReached;
            public bool budgetLimited;
            /// <summary>
            /// The 65-second wall budget is a default. The policy text below repeats the same 65
            /// seconds as plain text, so changing one without the other makes the stored record
            /// contradict itself.
            /// </summary>
            public float budgetSeconds = 65f;
            public string route = "build-choice140-only";
            /// <summary>
            /// error and captureError start as "" rather than null. A record that was never touched
            /// therefore serializes empty strings, and readers can test for an empty string without
            /// checking for null first.
            /// </summary>
            public string error = "";
            public string captureError = "";
            /// <summary>
            /// outcome and operation also default to "", while the path, hash and JSON strings
            /// further down have no initializer and start null. An empty string here therefore
            /// means "not set" without meaning "missing".
            /// </summary>
            public string outcome = "";
            public string operation = "";
            public bool earlyIsolation;
            public bool startupUnused;
            public bool settingsIsolated;
            public bool inputIsolated;
            public bool normalUpdates;
            /// <summary>
            /// Fixed descriptive text that is written into every serialized proof of this version.
            /// The code shown never reads it, so editing it changes what the record says about
            /// itself but changes no behavior. The purchase amounts and the time limit in it are
            /// only text; the budget the record carries as a number is budgetSeconds.
            /// </summary>
            public string policy = "Exact four-file earned139900 P/B+Journal P/B copy plus two protected reports/manifest. Native Call(StartJourney) loads the own copy, then normal hub/onboarding; explicitly bypasses forced offline offer modal, so normal Welcome-resume UI is unproved. Raw pending offer retained, zero claims. Exactly attackSpeed50, maxHealth1 50, maxHealth2 200 native purchases; no HP/currency/unlock/position/spawn/timer/charge/pulse/victory fixtures. Native BeginCombat alone refills health. ONE Stage1 hunt, at most65wall seconds, normal Core/App Update/services/results/VictoryReturn and inherited finite position-aware corner destinations; no held APIs/manual ticks/skills/events/farming. Completed means bounded integrity, not victory. Synthetic UI/API inputs are not physical input/human fairness/time.";
            /// <summary>
            /// Another fixed description, this one of the input scope. Like policy, it is stored
            /// with the record and not checked against the actual contents of sources.
            /// </summary>
            public string sourceScope = "Only manifest-bound earned139900 source; six read-only inputs, four copied family files, no invented Chronicle.";
            /// <summary>
            /// Defaults to true, unlike almost every other flag, so each proof states that the
            /// offline modal is bypassed even when no code sets this field.
            /// </summary>
            public bool entryBypassesOfflineModal = true;
            /// <summary>
            /// Created empty, never null, on a new proof. The element type Build140Input differs
            /// from Build160Input, so the rows of the two proof versions cannot be exchanged.
            /// </summary>
            public List<Build140Input> sources = new List<Build140Input>();
            /// <summary>
            /// Starts true while the other match flags start false. It reads as matched until some
            /// code sets it false, so a run that never compares geometry still reports a match.
            /// </summary>
            public bool geometryMatched = true;
            public bool finiteClicksMatched;
            public bool victoryReceiptMatched;
            public bool noPostWinHunt;
            public bool normalExit;
            public bool journalCheckpointReady;
            public bool journalReloadReady;
            public bool profileCheckpointMatched;
            public bool profileReloadMatched;
            public bool fiveServicesReloadMatched;
            public bool existingSavesUnchanged;
            public bool coroutinesDrained;
            /// <summary>
            /// The restore flags from restored through reportStateRestored each start false. A
            /// proof serialized before restore work sets them therefore reports every piece of host
            /// state as not restored.
            /// </summary>
            public bool restored;
            public bool objectsDestroyed;
            public bool stateRestored;
            public bool originalStateUnchanged;
            public bool servicesRestored;
            public bool screenRestored;
            public bool inputRestored;
            public bool enabledRestored;
            public bool savePathRestored;
            public bool accessCacheRestored;
            public bool journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            public bool onboardingRestored;
            public bool tutorialStateRestored;
            public bool frostStateRestored;
            public bool reportStateRestored;
            /// <summary>
            /// These row lists and the string lists below are created empty in the initializer, so
            /// code can append guards, pointers, transactions, hunts, frames, notices and events at
            /// once.
            /// </summary>
            public List<Build140Guard> guardedSaves = new List<Build140Guard>();
            public List<Build140Pointer> pointers = new List<Build140Pointer>();
            public List<Build140Transaction> transactions = new List<Build140Transaction>();
            public List<Build140Hunt> hunts = new List<Build140Hunt>();
            public List<Build140Frame> frames = new List<Build140Frame>();
            public List<string> notices = new List<string>();
            public List<string> events = new List<string>();
            public List<string> profileFiles = new List<string>();
            public List<string> victoryReceipts = new List<string>();
            public string sourceManifest;
            public string sourceManifestSha256;
            public string manifestCopySha256;
            public string sourceProfile;
            public string sourceDirectory;
            public bool copyMatched;
            public bool sourceBaselineMatched;
            public bool sourceUnchanged;
            public bool catalogMatched;
            public bool buildPurchasesMatched;
            public bool noNewClaims;
            public bool noHealingFixture;
            public bool normalWelcomeResumeUiProven;
            public bool nativeStartJourneyAccepted;
            public bool nativeWin;
            public bool nativeDeath;
            public bool boundedExit;
            public bool offlineOfferPreserved;
            /// <summary>
            /// These are four snapshots of the offline offer as text. offlineOfferPreserved is a
            /// separate flag and is not derived from them in this record, so the strings and the
            /// flag can disagree if the code that writes them is changed separately.
            /// </summary>
            public string sourceOfflineOffer;
            public string initialOfflineOffer;
            public string finalOfflineOffer;
            public string reloadedOfflineOffer;
            /// <summary>
            /// The fields ending in Json hold JSON text snapshots as strings. This keeps nested
            /// game state inside a flat record with a single level of fields.
            /// </summary>
            public string postPurchaseStateJson;
            public string output;
            public string startupProfile;
            public string profile;
            public string settingsPath;
            public string lastNotice;
            public string failureStateJson;
            public string failureStatsJson;
            public string initialStateJson;
            public string finalStateJson;
            public string reloadedStateJson;
            public string finalProfileJson;
            public string reloadedProfileJson;
            public string finalChronicle;
            public string reloadedChronicle;
            public string finalJournal;
            public string reloadedJournal;
            /// <summary>
            /// The hash fields come in final/reloaded pairs for journal, profile and chronicle.
            /// Each value captured before the reload has a twin captured after it, so the two can
            /// be compared field by field.
            /// </summary>
            public string finalJournalHash;
            public string reloadedJournalHash;
            public string finalDig;
            public string reloadedDig;
            public string finalTrail;
            public string reloadedTrail;
            public string finalProfileHash;
            public string reloadedProfileHash;
            public string finalChronicleHash;
            public string reloadedChronicleHash;
            /// <summary>
            /// The time values are float, while money values (totalSpent, preCombatCoins) are
            /// double, matching the double coin fields in the other records.
            /// </summary>
            public float wallSeconds;
            public float initialHealth;
            public float preCombatHealth;
            public float preCombatMaxHealth;
            public float preCombatAttackSpeed;
            public double totalSpent;
            public double preCombatCoins;
            /// <summary>
            /// The counters start at zero. The policy text expects zero claims and no skill calls,
            /// but offlineClaims and skillCalls only count; nothing here enforces that they stay at
            /// zero.
            /// </summary>
            public int nativeStarts;
            public int nativeExits;
            public int nativeVictories;
            public int nativeDeaths;
            public int bossSpawns;
            public int bossKills;
            public int saveFailures;
            public int runtimeExceptions;
            public int captureRequested;
            public int captureWritten;
            public int width;
            public int height;
            public int zeroCostPurchases;
            public int settlements;
            public int offlineClaims;
            public int skillCalls;
        }

        /// <summary>
        /// One manifest entry: a source path with its digest, the destination copyTo, and the
        /// digest of the copy. Holding both digests in one row lets a reader compare a source with
        /// its copy without looking anywhere else.
        /// </summary>
        [Serializable]
        private sealed class Build160Input {
            public string path;
            public string sha256;
            public string copySha256;
            public string copyTo;
        }

        /// <summary>
        /// Manifest header with a scope text, a version, two declared counts and the entry list.
        /// protectedInputs and familyFiles are stored apart from files.Count, so a reader can check
        /// the declared counts against the list.
        /// </summary>
        [Serializable]
        private sealed class Build160Manifest {
            public string scope;
            public int version;
            public int protectedInputs;
            public int familyFiles;
            public string sourceDirectory;
            public string sourceProfile;
            /// <summary>
            /// files has no initializer, unlike the proof lists. A manifest built with new
            /// therefore has it null, and code that builds one must allocate the list itself.
            /// </summary>
            public List<Build160Input> files;
        }

        /// <summary>
        /// A short four-field summary of a run: three flags plus proofSha256, a digest tying the
        /// summary to one serialized proof. It can be read without loading the full proof.
        /// </summary>
        [Serializable]
        private sealed class Build160Independent {
            public bool safeToClose;
            public bool completed;
            public bool goalReached;
            public string proofSha256;
        }

        /// <summary>
        /// Resource amounts of an offline offer. Each amount defaults to 0, so a resource that is
        /// never written reads as zero and not as absent. seconds is float and kills is int; the
        /// currency-like amounts are double.
        /// </summary>
        [Serializable]
        private sealed class Build160Offer {
            public float seconds;
            public int kills;
            public double coins;
            public double xp;
            public double crystals;
            public double dark;
            public double runes;
            public double souls;
            public double divine;
        }

        /// <summary>
        /// One recorded click. beforeClicks and afterClicks hold the click counter on either side
        /// of the click. frame and observedFrame are separate fields, so the effect can be noted on
        /// a later frame than the one that sent the click.
        /// </summary>
        [Serializable]
        private sealed class Build160Pointer {
            public string action;
            public string firstHit;
            public string handler;
            public int frame;
            public int hunt;
            public int beforeClicks;
            public int afterClicks;
            public int observedFrame;
            public float core;
            /// <summary>
            /// Four coordinate pairs are kept: x/y sent, targetX/targetY intended, storedX/storedY
            /// as saved, and observedX/observedY seen afterward. distance is a single float stored
            /// alongside them and is not computed in this record.
            /// </summary>
            public float x;
            public float y;
            public float targetX;
            public float targetY;
            public float storedX;
            public float storedY;
            public float observedX;
            public float observedY;
            public float distance;
            public bool matched;
            /// <summary>
            /// movement, accepted and actualMove are independent booleans. A click can therefore be
            /// logged as a movement, as accepted, and with or without an actual move, and each
            /// combination stays distinguishable.
            /// </summary>
            public bool movement;
            public bool accepted;
            public bool actualMove;
            public bool bossSpawned;
        }

        /// <summary>
        /// One shop or state change: kind and id name it, and before/after pairs cover state JSON,
        /// level, counter, coins and tokens. cost is stored apart from coinsBefore minus
        /// coinsAfter, so a reader can check that the difference equals the cost.
        /// </summary>
        [Serializable]
        private sealed class Build160Transaction {
            public string kind;
            public string id;
            public string invocation;
            public string provenance;
            public string beforeState;
            public string afterState;
            public string profileHash;
            public int frame;
            public int hunt;
            public int beforeLevel;
            public int afterLevel;
            public int beforeCounter;
            public int afterCounter;
            public double cost;
            public double coinsBefore;
            public double coinsAfter;
            public double tokensBefore;
            public double tokensAfter;
            /// <summary>
            /// progress and threshold are stored as a pair with eligible next to them. The flag is
            /// recorded, not computed from the two numbers here, so all three must be written
            /// together to stay consistent.
            /// </summary>
            public double progress;
            public double threshold;
            public bool eligible;
            /// <summary>
            /// A C# bool has no "unknown" value and defaults to false, so nativeReturn alone could
            /// not tell "returned false" from "never captured". Readers should check
            /// nativeReturnKnown before trusting nativeReturn.
            /// </summary>
            public bool nativeReturnKnown;
            public bool nativeReturn;
            public bool committed;
        }

        /// <summary>
        /// One combat sample at a frame. wall and core are two separate time readings, and health
        /// and maxHealth allow a refill to be seen as health rising toward the maximum across
        /// samples.
        /// </summary>
        [Serializable]
        private sealed class Build160CombatObservation {
            public int frame;
            public int level;
            public int clicks;
            public int kills;
            public float wall;
            public float core;
            public float health;
            public float maxHealth;
            public double coins;
            public double xp;
            public bool boss;
        }

        /// <summary>
        /// Per-hunt row. Start and end values are kept for clicks, wall time and core time.
        /// coinsBefore, coinsAfter and combatCoins are stored separately, so the combat share can
        /// be compared with the total coin change.
        /// </summary>
        [Serializable]
        private sealed class Build160Hunt {
            public int index;
            public int stage;
            public int startClicks;
            public int endClicks;
            public int kills;
            public int starts;
            public int bossSpawns;
            public int bossKills;
            public float startWall;
            public float endWall;
            public float startCore;
            public float endCore;
            public float health;
            public double coinsBefore;
            public double coinsAfter;
            public double combatCoins;
            /// <summary>
            /// outcome defaults to "" while receipt defaults to null. An unsettled hunt therefore
            /// serializes an empty outcome and a missing receipt.
            /// </summary>
            public string outcome = "";
            public string receipt;
            public bool settled;
            public bool resultSeen;
            public bool naturalHub;
        }

        /// <summary>
        /// Per captured frame: file metadata (name, digest, byte length, archive copy) followed by
        /// a snapshot of game state at capture time. bytes is long, so a file length above int
        /// range still fits.
        /// </summary>
        [Serializable]
        private sealed class Build160Frame {
            public string file;
            public string screen;
            public string modal;
            public string sha256;
            public string archiveFile;
            /// <summary>
            /// The three error strings start empty, so "" means no error was recorded at that
            /// stage: reading, validating or archiving. They are independent, so one frame can
            /// carry several errors.
            /// </summary>
            public string readError = "";
            public string validationError = "";
            public string archiveError = "";
            public long bytes;
            /// <summary>
            /// exists, written, completedArtifact and writerConfirmed are separate flags set by
            /// different steps. A frame can exist on disk without the writer ever confirming it.
            /// </summary>
            public bool exists;
            public bool written;
            public bool completedArtifact;
            public bool writerConfirmed;
            public int frame;
            public int width;
            public int height;
            public int hunt;
            public int stage;
            public int clicks;
            public int capacity;
            public int kills;
            public int sword;
            public float core;
            public float health;
            public float x;
            public float y;
            public double coins;
            /// <summary>
            /// Created empty per frame so geometry rows can be appended directly.
            /// </summary>
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
            public bool combat;
            public bool coreEnabled;
            public bool appEnabled;
        }

        /// <summary>
        /// Result record for the build-choice160 route. It repeats most of Build140Proof's fields
        /// and adds combat observations, tool damage, capture queue counters, the normal-save
        /// guards and process identity. Its lists hold Build160 row types, so Build140 rows do not
        /// fit in it.
        /// </summary>
        [Serializable]
        private sealed class Build160Proof {
            public int version = 160;
            public bool completed;
            public bool integrityComplete;
            public bool goalReached;
            public bool budgetLimited;
            /// <summary>
            /// The 120-second default is almost twice the 65 seconds of version 140. The policy
            /// text also states 120, so the two must change together.
            /// </summary>
            public float budgetSeconds = 120f;
            public string route = "build-choice160-only";
            public string error = "";
            public string captureError = "";
            public string outcome = "";
            public string operation = "";
            public bool earlyIsolation;
            public bool startupUnused;
            public bool settingsIsolated;
            public bool inputIsolated;
            public bool normalUpdates;
            public bool finiteClicksMatched;
            public bool victoryReceiptMatched;
            public bool noPostWinHunt;
            public bool normalExit;
            public bool journalCheckpointReady;
            public bool journalReloadReady;
            public bool profileCheckpointMatched;
            public bool profileReloadMatched;
            public bool fiveServicesReloadMatched;
            public bool existingSavesUnchanged;
            public bool coroutinesDrained;
            public bool restored;
            public bool objectsDestroyed;
            public bool stateRestored;
            public bool originalStateUnchanged;
            public bool servicesRestored;
            public bool screenRestored;
            public bool inputRestored;
            public bool enabledRestored;
            public bool savePathRestored;
            public bool accessCacheRestored;
            public bool journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            public bool onboardingRestored;
            public bool tutorialStateRestored;
            public bool frostStateRestored;
            public bool reportStateRestored;
            /// <summary>
            /// Fixed text stored with each proof. Its two purchase costs, 150 and 300, add up to
            /// the 450 it states as spent. These numbers are text only; the numeric record of
            /// spending is totalSpent together with the transactions list.
            /// </summary>
            public string policy = "Exact earned146900 four-file P/B+Journal P/B copy plus two protected reports and manifest. Native Call StartJourney on own copy bypasses forced Claim-only offline modal explicitly; normalWelcomeResumeUiProven=false. Native pending-only RNG offer deltas recorded;0offlineClaims/skills/claims/fixtures. Exactly two actual first-hit Inspector purchases damageBoost1 150 and movementClicks2 300;450spent/rest30, tool200to220/cap7to10. Source HP-15/movement0 remain unchanged through shop; only native BeginCombat normally refills250HP/10clicks. One Stage1 hunt at most120wall seconds, normal App/Core/AI/results/VictoryReturn, finite position-aware corner-click bot with2reserved until actualboss. No held/manual tick/position/spawn/boss/timer/charge/HP/currency/unlock/win fixtures; no human fairness claim. Native combat rewards/level-up/healing observed separately. Completed is bounded integrity, goalReached only actualVictory. Final private native Load plus4services avoids second offline RNG roll. Full source/normal guards/restores/drain/partial-safe close; no historical shutdown fix.";
            public string sourceScope = "Only manifest-bound earned146900 source; six read-only inputs/four copied family files, absent Chronicle never invented.";
            /// <summary>
            /// Defaults to true, as in version 140, so the bypass is declared even when no code
            /// sets this field.
            /// </summary>
            public bool entryBypassesOfflineModal = true;
            public List<Build160Input> sources = new List<Build160Input>();
            /// <summary>
            /// Starts true, unlike the other match flags, so it stays matched unless some code
            /// clears it.
            /// </summary>
            public bool geometryMatched = true;
            /// <summary>
            /// Created empty, so combat samples can be appended as they are observed. Reward,
            /// level-up and healing can then be read from the samples without any extra state.
            /// </summary>
            public List<Build160CombatObservation> combatObservations = new List<Build160CombatObservation>();
            public List<Build160Pointer> pointers = new List<Build160Pointer>();
            public List<Build160Transaction> transactions = new List<Build160Transaction>();
            public List<Build160Hunt> hunts = new List<Build160Hunt>();
            public List<Build160Frame> frames = new List<Build160Frame>();
            public List<string> notices = new List<string>();
            public List<string> events = new List<string>();
            public List<string> profileFiles = new List<string>();
            public List<string> victoryReceipts = new List<string>();
            public string sourceManifest;
            public string sourceManifestSha256;
            public string manifestCopySha256;
            public string sourceProfile;
            public string sourceDirectory;
            public bool copyMatched;
            public bool sourceBaselineMatched;
            public bool sourceUnchanged;
            public bool catalogMatched;
            public bool buildPurchasesMatched;
            public bool noNewClaims;
            public bool noHealingFixture;
            public bool normalWelcomeResumeUiProven;
            public bool nativeStartJourneyAccepted;
            public bool nativeWin;
            public bool nativeDeath;
            public bool boundedExit;
            public bool offlineOfferPreserved;
            public string sourceOfflineOffer;
            public string initialOfflineOffer;
            public string finalOfflineOffer;
            public string reloadedOfflineOffer;
            public string postPurchaseStateJson;
            public string output;
            public string startupProfile;
            public string profile;
            public string settingsPath;
            public string lastNotice;
            public string failureStateJson;
            public string failureStatsJson;
            public string initialStateJson;
            public string finalStateJson;
            public string reloadedStateJson;
            public string finalProfileJson;
            public string reloadedProfileJson;
            public string finalChronicle;
            public string reloadedChronicle;
            public string finalJournal;
            public string reloadedJournal;
            public string finalJournalHash;
            public string reloadedJournalHash;
            public string finalDig;
            public string reloadedDig;
            public string finalTrail;
            public string reloadedTrail;
            public string finalProfileHash;
            public string reloadedProfileHash;
            public string finalChronicleHash;
            public string reloadedChronicleHash;
            /// <summary>
            /// outcomeMatched and reachedVictory are separate flags. A run can match its expected
            /// outcome without a victory, for example when the bounded time ends first.
            /// </summary>
            public bool outcomeMatched;
            public bool reachedVictory;
            /// <summary>
            /// sourceJournal keeps the source journal text. With sourceJournalPrefixPreserved
            /// stored beside it, a reader can check that the later journal still begins with that
            /// text.
            /// </summary>
            public bool sourceJournalPrefixPreserved;
            public string sourceJournal;
            public string sourceStateJson;
            public float wallSeconds;
            public float initialHealth;
            public float preCombatHealth;
            public float preCombatMaxHealth;
            public float preCombatAttackSpeed;
            /// <summary>
            /// Tool damage added to the pre-combat snapshot, next to health, max health and attack
            /// speed, all stored as float.
            /// </summary>
            public float preCombatToolDamage;
            public double totalSpent;
            public double preCombatCoins;
            public int nativeStarts;
            public int nativeExits;
            public int nativeVictories;
            public int nativeDeaths;
            public int bossSpawns;
            public int bossKills;
            public int saveFailures;
            public int runtimeExceptions;
            public int captureRequested;
            public int captureWritten;
            /// <summary>
            /// Capture bookkeeping beyond the requested/written pair: readbacks, worker count and
            /// queue length. A queue value left above zero pairs with capturesDrained staying
            /// false.
            /// </summary>
            public int captureReadbacks;
            public int captureWorkers;
            public int captureQueue;
            public int width;
            public int height;
            public int zeroCostPurchases;
            public int settlements;
            public int offlineClaims;
            public int skillCalls;
            /// <summary>
            /// These three lists start empty. Their element types are declared under Manual150
            /// names and are reused here unchanged.
            /// </summary>
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            public string profileSha256;
            public string diskStateJson;
            public string exe;
            public string exeSha256;
            public string commandLine;
            public string logFile;
            public string displayPath;
            public string languagePath;
            public string normalGuardsPath;
            /// <summary>
            /// Two digests of the normal-guards file, one at the start and one at the end. Unequal
            /// values show that the file changed. normalGuardsUnchanged is stored separately and is
            /// not computed from the two strings here.
            /// </summary>
            public string normalGuardsSha256;
            public string normalGuardsFinalSha256;
            /// <summary>
            /// A process id can be reused by the operating system over time. Storing the process
            /// start time as a long tick count next to pid narrows the record to a single process
            /// instance.
            /// </summary>
            public long processStartUtcTicks;
            public int pid;
            /// <summary>
            /// readyForClose starts false. Together with capturesDrained and captureSucceeded it
            /// records whether the run was in a state where it could end.
            /// </summary>
            public bool readyForClose;
            public bool capturesDrained;
            public bool captureSucceeded;
            public bool writerPathReceiptsAvailable;
            public bool normalGuardsChecked;
            public bool normalGuardsUnchanged;
            public bool fiveServicesOwned;
            public bool initialSourceDeltaWhitelisted;
        }

        /// <summary>
        /// Camp proof version 194, flat in shape: counters, flags, floats and a few strings, with
        /// no row lists. Fields whose names end in higher numbers share the same record, while
        /// version still defaults to 194.
        /// </summary>
        [Serializable]
        private sealed class CampProof194 {
            public int version = 194;
            public string error = "";
            public string outcome = "";
            public string purchased = "";
            public string receipt = "";
            public string marker = "";
            /// <summary>
            /// Default list of seven frame names, "194-01" through "194-07", in capture order.
            /// captures and written count separately from this array, so comparing written with
            /// frames.Length shows how many named frames were produced.
            /// </summary>
            public string[] frames = new[] {
                "194-01-rank.png", "194-02-guardian.png", "194-03-discovery.png",
                "194-04-camp-marker.png", "194-05-purchase.png",
                "194-06-second-weapon.png", "194-07-next-lesson.png"
            };
            public int pid;
            public int width;
            public int height;
            public int captures;
            public int written;
            public int saveFailures;
            public int exceptions;
            public int clicks;
            public int kills;
            public int guardianTargets;
            /// <summary>
            /// spearTextureWidth is an int counter-like field that sits among the flags; the spear
            /// flags below record separate checks on the same item.
            /// </summary>
            public int spearTextureWidth;
            public string output;
            public string profile;
            public string exe;
            public string exeSha;
            public string logFile;
            public bool completed;
            public bool isolated;
            public bool inputParked;
            public bool drained;
            public bool rankDenied;
            public bool discovery;
            public bool centered;
            public bool ownShot;
            public bool paid;
            public bool guarded;
            public bool recordedXp;
            public bool bestiary;
            /// <summary>
            /// Coin and health readings here are float, unlike the double coin fields of the build
            /// proofs, so large coin values lose precision sooner in this record.
            /// </summary>
            public float coinsFirst;
            public float firstHp;
            public float hitBasis;
            public float firstSeconds;
            public float guardianHp;
            public bool spearBound;
            public bool spearSmall;
            public bool spearRaycast;
            public bool spearProfileSame;
            public bool tutorialSequence;
            public bool quietCamp;
            public bool panelsFit;
            public bool nextLesson;
            public bool replayedArrival;
            public bool movingWelcome;
            public bool campArt;
            public bool audioToggle;
            public bool traceVisible;
            public bool traceClick;
            public bool traceReward;
            public bool traceSaved;
            public bool realSounds;
            /// <summary>
            /// walkedPixels is a float distance in screen pixels, next to flags for the map and the
            /// rank.
            /// </summary>
            public float walkedPixels;
            public bool stoneMap;
            public bool oneFreeRank;
            public bool earnedRank;
            public bool rankPersisted;
            public bool realStrike;
            public bool hitPreview;
            public int hunts;
            public int earlyDefeats;
            /// <summary>
            /// weakStrike and strongStrike are two float readings kept side by side, so the
            /// difference between a weak and a strong strike can be read from one record.
            /// </summary>
            public float weakStrike;
            public float strongStrike;
            public bool supplies198;
            public bool guide198;
            public bool routed198;
            public bool liveBiome198;
            public bool allyGate198;
            public bool liveAlly198;
            public bool preview199;
            public bool center199;
            public bool lootClick199;
            public bool guardianLesson199;
            public bool outcomeLoot199;
            /// <summary>
            /// recovered199 and left199 are double amounts, the only double fields in this record.
            /// </summary>
            public double recovered199;
            public double left199;
            public bool startup200;
            public bool montage200;
            public bool titleMotion200;
            public bool skip200;
            public bool route200;
            public float elapsed200;
            public bool weaponGate201;
            public bool weaponUnlock201;
            public bool noticeClear201;
            /// <summary>
            /// The weapon names have no initializer and start null, unlike error, outcome,
            /// purchased, receipt and marker, which start as "".
            /// </summary>
            public string firstWeapon201;
            public string secondWeapon201;
            public bool earlyBadge202;
            public bool rewardAmounts202;
            public bool weaponPrices202;
            public bool healthSearch202;
            public bool warning203;
            public bool dodge203;
            public bool settled203;
            public bool trace203;
        }

        /// <summary>
        /// Immutable description of one discovery. The three readonly fields are set only in the
        /// constructor. Feature is nullable, so a discovery can have no feature at all.
        /// </summary>
        private sealed class CampDiscovery194 {
            internal readonly string Title;
            internal readonly string Node;
            internal readonly PortJourneyFeature? Feature;
            internal CampDiscovery194(string title, string node, PortJourneyFeature? feature) {
                Title = title;
                Node = node;
                Feature = feature;
            }
            /// <summary>
            /// Picks a label in fixed priority and passes it to PortLocalization142.Translate. The
            /// priority is: a non-null Node gives "Skill Tree"; any biome feature gives "Reviere";
            /// then two specific features; otherwise Title. Example: Node null and Feature
            /// FrostHollows, so Biome returns "frostHollows" and the label is "Reviere". With Node
            /// null and Feature null, every comparison with a null nullable is false, so Title is
            /// used.
            /// </summary>
            internal string Location {
                get { return PortLocalization142.Translate(
                    Node != null ? "Skill Tree" : Biome(Feature) != null ? "Reviere"
                    : Feature == PortJourneyFeature.FocusHunt112 ? "Jagdstil"
                    : Feature == PortJourneyFeature.EncounterEvents ? "ENTDECKUNGEN"
                    : Title); }
            }
            /// <summary>
            /// Maps the five biome features to their keys and returns null both for no feature and
            /// for any other feature. Location relies on that null to fall through to the later
            /// cases.
            /// </summary>
            internal static string Biome(PortJourneyFeature? feature) {
                if (!feature.HasValue) return null;
                switch (feature.Value) {
                    case PortJourneyFeature.AmberSavanna: return "amberSavanna";
                    case PortJourneyFeature.FrostHollows: return "frostHollows";
                    case PortJourneyFeature.FossilCavern: return "fossilCavern";
                    case PortJourneyFeature.EmberCoast: return "emberCoast";
                    case PortJourneyFeature.StarMarsh: return "starMarsh";
                    default: return null;
                }
            }
        }

        /// <summary>
        /// One guarded save: a path and the digest recorded for it. Comparing a later digest of the
        /// same path with sha256 shows whether the save changed.
        /// </summary>
        [Serializable]
        private sealed class Campaign101SaveGuard {
            public string path;
            public string sha256;
        }

        /// <summary>
        /// One source file with three digests: its own, one taken before copying and one of the
        /// copy. Keeping all three lets a reader check that the source stayed the same across the
        /// copy and that the copy equals it.
        /// </summary>
        [Serializable]
        private sealed class Campaign101Source {
            public string name;
            public string sha256;
            public string beforeCopySha256;
            public string copiedSha256;
        }

        /// <summary>
        /// Reduced view of a prior proof: completion and restore flags, the profile and its file
        /// list. profileFiles starts empty, never null.
        /// </summary>
        [Serializable]
        private sealed class Campaign101PriorProof {
            public bool completed;
            public bool restored;
            public bool existingSavesUnchanged;
            public bool objectsDestroyed;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool accessCacheRestored;
            public string profile;
            public List<string> profileFiles = new List<string>();
        }

        /// <summary>
        /// Snapshot of one audit frame. mask is a plain int and journalStorage and journalView are
        /// two separate strings, so the stored journal text and the displayed journal text can be
        /// compared.
        /// </summary>
        [Serializable]
        private sealed class Campaign101Frame {
            public string name;
            public string screen;
            public string biome;
            public string eventId;
            public string journalStorage;
            public string journalView;
            public int frame;
            public int stage;
            public int mask;
            public int level;
            public int livingEnemies;
            public int eventProgress;
            public double coins;
            public float health;
            public float maxHealth;
            public float x;
            public float y;
            public float eventSeconds;
            public bool eventComplete;
            public bool journalDirty;
            public bool starMarshRight;
            public bool frenzyRight;
        }

        /// <summary>
        /// Host proof for campaign-audit101. Its policy text states seven source hashes over a
        /// five-file profile family. error and captureError start as "", while outcome has no
        /// initializer and starts null.
        /// </summary>
        [Serializable]
        private sealed class Campaign101HostProof {
            public int version = 101;
            public string route = "campaign-audit101-only";
            public string error = "";
            public string captureError = "";
            public string outcome;
            public string policy = "Seven source hashes protect the earned98 summary/proof and its exact five-file profile family; a unique byte-identical family copy is created below this output. No existing/source profile is written. No offline offer is claimed; pending offers may legitimately recalculate during native reload, with unchanged earned state and zero claim calls/actions checked separately. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Diagnostic combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
            public List<Campaign101Source> sources = new List<Campaign101Source>();
            public List<Campaign101SaveGuard> guardedSaves = new List<Campaign101SaveGuard>();
            public List<Campaign101Frame> frames = new List<Campaign101Frame>();
            /// <summary>
            /// skippedMilestones lists names, while milestoneRequests only counts, so the two can
            /// be read side by side to see which requested milestones were skipped.
            /// </summary>
            public List<string> skippedMilestones = new List<string>();
            public List<string> profileFiles = new List<string>();
            public string sourceDirectory;
            public string sourceProfile;
            public string profile;
            public string summary;
            public int saveFailures;
            public int captureRequested;
            public int captureWritten;
            public int milestoneRequests;
            public int unexpectedModalHandlers;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool sourceJournalMatched;
            /// <summary>
            /// This flag is named for a backup being created; the 103 and 104 host proofs use a
            /// flag for the backup being maintained instead.
            /// </summary>
            public bool journalNativeBackupCreated;
            public bool completed;
            public bool goalReached;
            public bool budgetLimited;
            public bool newFamilyAbsentBeforeCopy;
            public bool inputIsolated;
            public bool referenceLayoutReady;
            public bool existingSavesUnchanged;
            public bool profileScope;
            public bool objectsDestroyed;
            public bool restored;
            public bool stateRestored;
            public bool servicesRestored;
            public bool screenRestored;
            public bool inputRestored;
            public bool enabledRestored;
            public bool savePathRestored;
            public bool accessCacheRestored;
            public bool journalNoticeRestored;
        }

        /// <summary>
        /// The 103 guard, source, prior-proof and frame types repeat the 101 shapes as separate
        /// types, so each audit version serializes its own records independently.
        /// </summary>
        [Serializable]
        private sealed class Campaign103SaveGuard {
            public string path;
            public string sha256;
        }

        [Serializable]
        private sealed class Campaign103Source {
            public string name;
            public string sha256;
            public string beforeCopySha256;
            public string copiedSha256;
        }

        [Serializable]
        private sealed class Campaign103PriorProof {
            public bool completed;
            public bool restored;
            public bool existingSavesUnchanged;
            public bool objectsDestroyed;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool accessCacheRestored;
            public string profile;
            public List<string> profileFiles = new List<string>();
        }

        /// <summary>
        /// Same as the 101 frame plus five apex fields: charge and remaining as float, and
        /// unlocked, can-use and active as bool.
        /// </summary>
        [Serializable]
        private sealed class Campaign103Frame {
            public string name;
            public string screen;
            public string biome;
            public string eventId;
            public string journalStorage;
            public string journalView;
            public int frame;
            public int stage;
            public int mask;
            public int level;
            public int livingEnemies;
            public int eventProgress;
            public double coins;
            public float health;
            public float maxHealth;
            public float x;
            public float y;
            public float eventSeconds;
            public float apexCharge;
            public float apexRemaining;
            public bool eventComplete;
            public bool journalDirty;
            public bool starMarshRight;
            public bool frenzyRight;
            public bool apexUnlocked;
            public bool canApex;
            public bool apexActive;
        }

        /// <summary>
        /// Host proof for campaign-audit103. Its policy text states eight source hashes over a
        /// six-file family. Compared with 101, it adds two excavation freshness flags, one for the
        /// source and one for the final state.
        /// </summary>
        [Serializable]
        private sealed class Campaign103HostProof {
            public int version = 103;
            public string route = "campaign-audit103-only";
            public string error = "";
            public string captureError = "";
            public string outcome;
            public string policy = "Eight source hashes protect the earned101 summary/proof and its exact six-file profile family; a unique byte-identical family copy is created below this output. No existing/source profile is written. No offline offer is claimed; pending offers may legitimately recalculate during native reload, with unchanged earned state and zero claim calls/actions checked separately. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Diagnostic combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
            public List<Campaign103Source> sources = new List<Campaign103Source>();
            public List<Campaign103SaveGuard> guardedSaves = new List<Campaign103SaveGuard>();
            public List<Campaign103Frame> frames = new List<Campaign103Frame>();
            public List<string> skippedMilestones = new List<string>();
            public List<string> profileFiles = new List<string>();
            public string sourceDirectory;
            public string sourceProfile;
            public string profile;
            public string summary;
            public int saveFailures;
            public int captureRequested;
            public int captureWritten;
            public int milestoneRequests;
            public int unexpectedModalHandlers;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool sourceJournalMatched;
            public bool journalNativeBackupMaintained;
            /// <summary>
            /// excavationSourceFresh and excavationFinalFresh are recorded separately, so freshness
            /// at the start and at the end can differ in one record.
            /// </summary>
            public bool excavationSourceFresh;
            public bool excavationFinalFresh;
            public bool completed;
            public bool goalReached;
            public bool budgetLimited;
            public bool newFamilyAbsentBeforeCopy;
            public bool inputIsolated;
            public bool referenceLayoutReady;
            public bool existingSavesUnchanged;
            public bool profileScope;
            public bool objectsDestroyed;
            public bool restored;
            public bool stateRestored;
            public bool servicesRestored;
            public bool screenRestored;
            public bool inputRestored;
            public bool enabledRestored;
            public bool savePathRestored;
            public bool accessCacheRestored;
            public bool journalNoticeRestored;
        }

        /// <summary>
        /// The 104 guard, source, prior-proof and frame types repeat the 103 shapes field for field
        /// under their own names.
        /// </summary>
        [Serializable]
        private sealed class Campaign104SaveGuard {
            public string path;
            public string sha256;
        }

        [Serializable]
        private sealed class Campaign104Source {
            public string name;
            public string sha256;
            public string beforeCopySha256;
            public string copiedSha256;
        }

        [Serializable]
        private sealed class Campaign104PriorProof {
            public bool completed;
            public bool restored;
            public bool existingSavesUnchanged;
            public bool objectsDestroyed;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool accessCacheRestored;
            public string profile;
            public List<string> profileFiles = new List<string>();
        }

        [Serializable]
        private sealed class Campaign104Frame {
            public string name;
            public string screen;
            public string biome;
            public string eventId;
            public string journalStorage;
            public string journalView;
            public int frame;
            public int stage;
            public int mask;
            public int level;
            public int livingEnemies;
            public int eventProgress;
            public double coins;
            public float health;
            public float maxHealth;
            public float x;
            public float y;
            public float eventSeconds;
            public float apexCharge;
            public float apexRemaining;
            public bool eventComplete;
            public bool journalDirty;
            public bool starMarshRight;
            public bool frenzyRight;
            public bool apexUnlocked;
            public bool canApex;
            public bool apexActive;
        }

        [Serializable]
        private sealed partial class Campaign104HostProof {
            /// <summary>
            /// Two JSON text snapshots taken at failure. failureEvidence holds a structured value
            /// whose type is declared in PortCampaignAudit104Probe.
            /// </summary>
            public string failureStateJson;
            public string failureStatsJson;
            public PortCampaignAudit104Probe.FailureEvidence failureEvidence;
            public int saveFailures;
            public int captureRequested;
            public int captureWritten;
            public int milestoneRequests;
            public int unexpectedModalHandlers;
            public string profile;
            public string summary;
            /// <summary>
            /// outcome, profile and summary have no initializer here and start null, and all the
            /// flags in this declaration start false.
            /// </summary>
            public string outcome;
            public string sourceDirectory;
            public string sourceProfile;
            public bool copyMatched;
            public bool earnedBaselineMatched;
            public bool sourceUnchanged;
            public bool sourceJournalMatched;
            public bool journalNativeBackupMaintained;
            public bool excavationSourceFresh;
            public bool excavationFinalFresh;
            public bool completed;
            public bool goalReached;
            public bool budgetLimited;
            public bool newFamilyAbsentBeforeCopy;
            public bool inputIsolated;
            public bool referenceLayoutReady;
            public bool existingSavesUnchanged;
            public bool profileScope;
            public bool objectsDestroyed;
            public bool restored;
            public bool stateRestored;
            public bool servicesRestored;
            public bool screenRestored;
            public bool inputRestored;
            public bool enabledRestored;
            public bool savePathRestored;
            public bool accessCacheRestored;
            public bool journalNoticeRestored;
        }
    }
}
