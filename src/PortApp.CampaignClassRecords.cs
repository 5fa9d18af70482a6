/*
 * Holds the record types that PortApp's diagnostic runs fill in: campaign audit proofs for three
 * rounds, claim and class-selection proofs with their per-frame, per-phase and pointer entries,
 * class-tree layout reports and a combat feedback proof. Most are plain classes with public fields
 * and field initializers. A new instance therefore already carries its version, route and policy
 * text, empty error strings and empty lists ready for Add. Two helpers do real work:
 * Class159References and Class159HostCache each take a reflection snapshot in their constructor,
 * so they must be built before the run changes any state. Matches later compares against that
 * snapshot, and Class159HostCache.Restore writes it back.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// One guarded source: a name plus three digest strings. Nothing here compares them, so
        /// whatever check relates sha256, beforeCopySha256 and copiedSha256 is done by the code
        /// that fills the list.
        /// </summary>
        [Serializable] private sealed class Campaign107Source { public string name; public string sha256; public string beforeCopySha256; public string copiedSha256; }
        /// <summary>
        /// Pairs a save path with the digest recorded for it, so the same path can be hashed again
        /// later and the two strings compared.
        /// </summary>
        [Serializable] private sealed class Campaign107SaveGuard { public string path; public string sha256; }
        /// <summary>
        /// A snapshot of one moment of a campaign run. Coins are a double while health and position
        /// are floats, so copying these values into narrower types would lose precision.
        /// </summary>
        [Serializable] private sealed class Campaign107Frame {
            /// <summary>
            /// All string fields default to null, unlike the host proof's error strings, so a frame
            /// that is never filled in writes nulls for these fields.
            /// </summary>
            public string name; public string screen; public string biome; public string eventId;
            public string journalStorage; public string journalView;
            public int frame; public int stage; public int mask; public int level; public int livingEnemies; public int eventProgress;
            public double coins; public float health; public float maxHealth; public float x; public float y; public float eventSeconds;
            /// <summary>
            /// Apex and journal fields extend the 98 frame layout; all booleans default to false
            /// until the filler sets them.
            /// </summary>
            public float apexCharge; public float apexRemaining; public bool eventComplete; public bool journalDirty;
            public bool starMarshRight; public bool frenzyRight; public bool apexUnlocked; public bool canApex; public bool apexActive;
        }
        /// <summary>
        /// Result flags carried over from an earlier run, read back so that the current run can
        /// relate itself to that run's outcome and profile file list.
        /// </summary>
        [Serializable] private sealed class Campaign107PriorProof {
            public bool completed; public bool restored; public bool existingSavesUnchanged; public bool objectsDestroyed;
            public bool copyMatched; public bool earnedBaselineMatched; public bool sourceUnchanged; public bool accessCacheRestored;
            /// <summary>
            /// Initialized to an empty list so callers can Add or enumerate without a null check,
            /// even when the earlier record held no files.
            /// </summary>
            public string profile; public List<string> profileFiles = new List<string>();
        }
        /// <summary>
        /// Top-level proof for the 107 audit. Every list and most strings start non-null, so a
        /// partially filled proof can still be stored and read without null handling.
        /// </summary>
        [Serializable] private sealed class Campaign107HostProof {
            /// <summary>
            /// The version and route are fixed by the initializers. Any reader that tells proof
            /// kinds apart can key on these two values, because a fresh instance never leaves them
            /// empty.
            /// </summary>
            public int version = 107;
            public string route = "campaign-audit107-only";
            /// <summary>
            /// Both error strings start empty rather than null, so a non-empty value is the only
            /// sign that something was recorded.
            /// </summary>
            public string error = ""; public string captureError = "";
            /// <summary>
            /// A constant description built from three concatenated literals. It is stored with
            /// every proof instance and is not derived from any run data.
            /// </summary>
            public string policy = "Eight source hashes protect the earned104 summary/proof and its exact six-file profile family; a unique byte-identical family copy is created below this output." + "107 adds every-Notice/native-operation receipts and failure-only byte/RAM archives; the genuine21..25 continuation and earned Apex use cannot explain or repair unknown103 IO." + "103 sources/reports remain historical and unmodified;105/106 fixture families are never sources. No existing/source profile is written. No offline offer is claimed; pending offers may legitimately recalculate during native reload, with unchanged earned state and zero claim calls/actions checked separately. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Diagnostic combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
            public List<Campaign107Source> sources = new List<Campaign107Source>();
            public List<Campaign107SaveGuard> guardedSaves = new List<Campaign107SaveGuard>();
            /// <summary>
            /// Frames are appended in capture order; nothing in this type sorts or de-duplicates
            /// them.
            /// </summary>
            public List<Campaign107Frame> frames = new List<Campaign107Frame>();
            public List<string> skippedMilestones = new List<string>();
            public List<string> profileFiles = new List<string>();
            /// <summary>
            /// Counters start at zero, so a proof that was never updated reports zero failures and
            /// zero captures rather than an unknown value.
            /// </summary>
            public int saveFailures; public int captureRequested; public int captureWritten; public int milestoneRequests; public int unexpectedModalHandlers;
            public string profile; public string summary; public string outcome; public string sourceDirectory; public string sourceProfile;
            public bool copyMatched; public bool earnedBaselineMatched; public bool sourceUnchanged; public bool sourceJournalMatched;
            public bool journalNativeBackupMaintained;
            public bool excavationSourceFresh; public bool excavationFinalFresh;
            public bool completed; public bool goalReached; public bool budgetLimited; public bool newFamilyAbsentBeforeCopy;
            /// <summary>
            /// These flags all default to false; each stays false unless the run explicitly proves
            /// it, so a missing step reads as not proven.
            /// </summary>
            public bool inputIsolated; public bool referenceLayoutReady; public bool existingSavesUnchanged; public bool profileScope; public bool objectsDestroyed;
            public bool restored; public bool stateRestored; public bool servicesRestored; public bool screenRestored;
            public bool inputRestored; public bool enabledRestored; public bool savePathRestored; public bool accessCacheRestored;
            public bool journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            /// <summary>
            /// Starts at "Host.Begin", so an error raised before any step updates it still names
            /// the step that was current.
            /// </summary>
            public string currentOperation = "Host.Begin";
            public string lastNotice = "";
            public string lastSaveFailureNotice = "";
            public string noticeObserverError = "";
            public string failureStateTiming = "";
            /// <summary>
            /// Unlike the surrounding strings, failureStateJson and failureStatsJson start null, so
            /// an absent failure capture stays null instead of empty.
            /// </summary>
            public string failureStateJson;
            public string failureStatsJson;
            /// <summary>
            /// Typed from PortCampaignAudit107Probe and left unset by default; it holds whatever
            /// evidence that probe hands back on failure.
            /// </summary>
            public PortCampaignAudit107Probe.FailureEvidence failureEvidence;
            /// <summary>
            /// Receipts are kept in the order they are added, one entry per recorded notice.
            /// </summary>
            public List<PortCampaignAudit107Probe.NoticeReceipt> notices = new List<PortCampaignAudit107Probe.NoticeReceipt>();
        }

        private sealed partial class Campaign104HostProof {
            /// <summary>
            /// Same initializer pattern as the 107 proof: fixed version and route, empty error
            /// strings, and lists ready for Add.
            /// </summary>
            public int version = 104;
            public string route = "campaign-audit104-only";
            public string error = ""; public string captureError = "";
            /// <summary>
            /// A fixed description text. It differs from the 107 policy only in its wording and is
            /// not computed from the run.
            /// </summary>
            public string policy = "Eight source hashes protect the earned101 summary/proof and its exact six-file profile family; a unique byte-identical family copy is created below this output." + "104 adds every-Notice/native-operation receipts and failure-only byte/RAM archives; a successful retry cannot explain or repair unknown103 IO." + "103 sources/reports remain historical and unmodified. No existing/source profile is written. No offline offer is claimed; pending offers may legitimately recalculate during native reload, with unchanged earned state and zero claim calls/actions checked separately. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Diagnostic combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
            public List<Campaign104Source> sources = new List<Campaign104Source>();
            public List<Campaign104SaveGuard> guardedSaves = new List<Campaign104SaveGuard>();
            public List<Campaign104Frame> frames = new List<Campaign104Frame>();
            public List<string> skippedMilestones = new List<string>();
            public List<string> profileFiles = new List<string>();
            public string currentOperation = "Host.Begin";
            public string lastNotice = "";
            public string lastSaveFailureNotice = "";
            public string noticeObserverError = "";
            public string failureStateTiming = "";
            /// <summary>
            /// Receipts use PortCampaignAudit104Probe's type, so 104 and 107 receipts cannot be
            /// mixed in one list.
            /// </summary>
            public List<PortCampaignAudit104Probe.NoticeReceipt> notices = new List<PortCampaignAudit104Probe.NoticeReceipt>();
        }

        /// <summary>
        /// The 98 source record has the same four string fields as the 107 one, but it is a
        /// separate type, so lists of the two cannot be assigned to each other.
        /// </summary>
        [Serializable] private sealed class Campaign98Source { public string name; public string sha256; public string beforeCopySha256; public string copiedSha256; }
        [Serializable] private sealed class Campaign98SaveGuard { public string path; public string sha256; }
        /// <summary>
        /// A smaller frame than the 107 one: it has no journal or apex fields, only screen, combat
        /// and event progress values.
        /// </summary>
        [Serializable] private sealed class Campaign98Frame {
            public string name; public string screen; public string biome; public string eventId;
            public int frame; public int stage; public int mask; public int level; public int livingEnemies; public int eventProgress;
            public double coins; public float health; public float maxHealth; public float x; public float y; public float eventSeconds;
            public bool eventComplete;
        }
        /// <summary>
        /// The 98 proof has the same shape as the 107 proof without the journal, excavation, notice
        /// and failure-evidence fields.
        /// </summary>
        [Serializable] private sealed class Campaign98HostProof {
            /// <summary>
            /// The version initializer is 1 here, while the route string carries 98; readers that
            /// compare versions will see 1 for this type.
            /// </summary>
            public int version = 1;
            public string route = "campaign-audit98-only";
            public string error = ""; public string captureError = "";
            /// <summary>
            /// A constant text that describes the run's rules; it is stored with each proof and
            /// never built from data.
            /// </summary>
            public string policy = "Seven source hashes protect the earned91 summary/proof and its exact five-file profile family; a unique byte-identical family copy is created below this output." + " No existing/source profile is written. No offline offer is claimed; pending offers may legitimately recalculate during native reload, with unchanged earned state and zero claim calls/actions checked separately. Both host App and Core Update are disabled; the diagnostic alone owns native combat/service ticks. Diagnostic combat events are deliberately not subscribed to PortApp.HandleCombatEvent, so ResultNextFrame/VictoryReturn/class-modal coroutines cannot race bot settlement. Native events and stored Chronicle receipts determine wins, never candidate UI. Screen synchronization and screenshots are presentation only. Native synthetic APIs are not physical input.";
            public List<Campaign98Source> sources = new List<Campaign98Source>();
            public List<Campaign98SaveGuard> guardedSaves = new List<Campaign98SaveGuard>();
            public List<Campaign98Frame> frames = new List<Campaign98Frame>();
            public List<string> skippedMilestones = new List<string>();
            public List<string> profileFiles = new List<string>();
            /// <summary>
            /// Zero by default; the run increments these as saves fail, captures are requested and
            /// written, and milestones are asked for.
            /// </summary>
            public int saveFailures; public int captureRequested; public int captureWritten; public int milestoneRequests; public int unexpectedModalHandlers;
            public string profile; public string summary; public string outcome; public string sourceDirectory; public string sourceProfile;
            public bool copyMatched; public bool earnedBaselineMatched; public bool sourceUnchanged;
            public bool completed; public bool goalReached; public bool budgetLimited; public bool newFamilyAbsentBeforeCopy;
            public bool inputIsolated; public bool referenceLayoutReady; public bool existingSavesUnchanged; public bool profileScope; public bool objectsDestroyed;
            public bool restored; public bool stateRestored; public bool servicesRestored; public bool screenRestored;
            public bool inputRestored; public bool enabledRestored; public bool savePathRestored; public bool accessCacheRestored;
        }
        /// <summary>
        /// A compact earlier-run record holding only four flags, the profile and its file list,
        /// which starts as an empty list.
        /// </summary>
        [Serializable] private sealed class Campaign98PriorProof { public bool completed; public bool restored; public bool existingSavesUnchanged; public bool objectsDestroyed; public string profile; public List<string> profileFiles = new List<string>(); }

        /// <summary>
        /// Records one synthetic pointer action: what was pressed, which object was first hit,
        /// which handler ran, the frame it ran on, and whether the hit matched.
        /// </summary>
        [Serializable] private sealed class Claim162Pointer {
            public string action; public string firstHit; public string handler; public int frame;
            public bool matched;
        }

        /// <summary>
        /// One readiness check for a button over a span of frames. The observations field counts
        /// samples between startFrame and endFrame, and minimumAlpha holds the lowest alpha
        /// recorded.
        /// </summary>
        [Serializable] private sealed class Claim163Readiness {
            public string phase; public string firstHit; public string handler;
            public int startFrame; public int endFrame; public int observations;
            public float elapsed; public float minimumAlpha;
            /// <summary>
            /// The component flags are stored separately from the overall ready flag, so a failed
            /// check shows which condition was false.
            /// </summary>
            public bool requireInteractable; public bool active; public bool buttonInteractable;
            public bool groupsInteractable; public bool groupsBlockRaycasts;
            public bool groupsReady; public bool firstHitMatched; public bool ready;
        }

        /// <summary>
        /// A snapshot tied to one named timing. It holds the in-memory state string, digests of the
        /// primary, backup and temp copies, the visible feedback and the save-failure count at that
        /// moment.
        /// </summary>
        [Serializable] private sealed class Claim162Phase {
            public string timing; public int frame; public string ram; public string primarySha; public string backupSha; public string tempSha;
            public string feedback; public int saveFailures;
        }

        /// <summary>
        /// One screenshot record. The three error strings start empty, so reading, validation and
        /// archive failures can each be reported on their own.
        /// </summary>
        [Serializable] private sealed class Claim162Frame {
            public string file; public string sha256; public string modal; public string archiveFile;
            /// <summary>
            /// bytes is a long, so file sizes are not limited to the int range; width and height
            /// are the captured image size.
            /// </summary>
            public long bytes; public int frame; public int width; public int height;
            public bool exists; public bool written; public bool completedArtifact; public bool writerConfirmed;
            public string readError = ""; public string validationError = ""; public string archiveError = "";
            /// <summary>
            /// The geometry list starts empty and can hold any number of measured rectangles for
            /// this frame.
            /// </summary>
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }

        /// <summary>
        /// Top-level proof for the 162 claim run. expectedUiSaveFailures starts at 1, so comparing
        /// uiSaveFailures with it checks that exactly one UI save failed.
        /// </summary>
        [Serializable] private sealed class Claim162Proof {
            public int version = 162; public int pid; public int width; public int height; public int expectedUiSaveFailures = 1;
            public int uiSaveFailures; public int runtimeExceptions; public int combatEvents;
            /// <summary>
            /// Counters for the capture pipeline: requested, written, read back, and the worker and
            /// queue sizes when they were recorded.
            /// </summary>
            public int captureRequested; public int captureWritten; public int captureReadbacks; public int captureWorkers; public int captureQueue;
            public int retryClicks;
            public string route = "claim162-only"; public string error = ""; public string captureError = ""; public string callbackError = "";
            /// <summary>
            /// Process start time held as UTC ticks in a long; a tick is 100 nanoseconds, as for
            /// DateTime.Ticks.
            /// </summary>
            public long processStartUtcTicks;
            public float wallSeconds;
            /// <summary>
            /// A constant text describing the run's rules; it is written with every instance and
            /// never changes at runtime.
            /// </summary>
            public string policy = "Six exact earned160 inputs; four byte-identical family copies before native StartJourney. That API bypasses pending-offline UI and recalculates only its recorded offer; no offline claim, normal Welcome-resume or physical input claim. App/Core/physical input parked for transaction proof; real visible Canvas first-hit button dispatch. One actual own Primary FileShare.Read denial, full RAM/reference/PB rollback and rebuilt unclaimed row; UI Act return is not exposed. One explicit retry, duplicate native API refusal, one legal maxHealth3 Inspector purchase, private profile Load plus four services. No combat/stats/currency/HP/unlock fixture or automatic retry. Existing shared restoration and PNG validation helpers; failure readiness is separate from successful product proof.";
            public string output;
            /// <summary>
            /// Four in-memory state snapshots in one declaration, all null until each phase stores
            /// its state.
            /// </summary>
            public string beforeRam, afterRetryRam, afterPurchaseRam, reloadedRam;
            public string profile;
            public string startupProfile;
            public string exe;
            public string exeSha256;
            public string commandLine;
            public string logFile;
            public string displayPath;
            public string languagePath;
            public string normalGuardsPath;
            public string normalGuardsSha256;
            public string normalGuardsFinalSha256;
            public string profileSha256;
            public string diskStateJson;
            public string sourceManifest;
            public string sourceManifestSha256;
            public string sourceRam;
            public string startRam;
            public string initialOfflineOffer;
            public string finalOfflineOffer;
            /// <summary>
            /// The only flag here that starts true; every other boolean starts false until it is
            /// proven.
            /// </summary>
            public bool entryBypassesOfflineModal = true;
            public bool writerPathReceiptsAvailable;
            public bool uiReturnObserved;
            public bool normalWelcomeResumeUiProven;
            public bool originalDebugFixture;
            public bool sourceInventoryChecked;
            public bool coreSelfTestExecuted;
            public bool completed; public bool readyForClose; public bool earlyIsolation; public bool startupUnused; public bool settingsIsolated; public bool inputIsolated;
            public bool copyMatched; public bool sourceBaselineMatched; public bool entryDeltaMatched; public bool sourceUnchanged;
            public bool firstDeniedExact; public bool rowUnclaimedAfterDenial; public bool retryAffordance; public bool retryCommitted; public bool duplicateRefused;
            public bool healthPurchaseMatched; public bool fiveServicesReloadMatched; public bool fiveServicesOwned;
            public bool stateRestored; public bool originalStateUnchanged; public bool savePathRestored; public bool servicesRestored;
            public bool screenRestored; public bool enabledRestored; public bool inputRestored;
            public bool accessCacheRestored; public bool tutorialStateRestored; public bool frostStateRestored; public bool reportStateRestored;
            public bool journalNoticeRestored; public bool pendingNoticeCacheRestored; public bool hostCachesRestored;
            public bool objectsDestroyed; public bool capturesDrained; public bool captureSucceeded;
            public bool normalGuardsChecked; public bool normalGuardsUnchanged;
            public bool restored;
            /// <summary>
            /// Every list starts empty and is filled in the order events occur; none is sorted or
            /// capped here.
            /// </summary>
            public List<Claim163Readiness> readiness163 = new List<Claim163Readiness>();
            public List<Build160Input> sources = new List<Build160Input>();
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Claim162Frame> frames = new List<Claim162Frame>();
            public List<Claim162Phase> phases = new List<Claim162Phase>();
            public List<Claim162Pointer> pointers = new List<Claim162Pointer>();
            public List<string> notices = new List<string>();
        }
        /// <summary>
        /// Earlier-run summary read back for the claim run. The death and victory counts default to
        /// zero and proofSha256 to null.
        /// </summary>
        [Serializable] private sealed class Claim162Prior {
            public bool completed; public bool restored; public bool objectsDestroyed; public bool sourceUnchanged;
            public bool fiveServicesReloadMatched; public bool safeToClose;
            public int nativeDeaths; public int nativeVictories;
            public string proofSha256;
        }

        /// <summary>
        /// Same fields as Claim162Pointer, but a separate type, so 159 and 162 pointer lists are
        /// not interchangeable.
        /// </summary>
        [Serializable] private sealed class Class159Pointer {
            public string action; public string firstHit; public string handler; public int frame; public bool matched;
        }
        [Serializable] private sealed class Class159Phase {
            public string timing; public int frame; public string ram; public string primarySha; public string backupSha;
            public string tempSha; public string feedback; public int saveFailures;
        }
        /// <summary>
        /// Screenshot record for the 159 run, with the same empty-string error fields and geometry
        /// list as Claim162Frame.
        /// </summary>
        [Serializable] private sealed class Class159Frame {
            public string file; public string sha256; public string modal; public string archiveFile; public long bytes; public int frame;
            public int width; public int height; public bool exists; public bool written; public bool completedArtifact;
            public bool writerConfirmed;
            public string readError = ""; public string validationError = ""; public string archiveError = "";
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }
        /// <summary>
        /// Top-level proof for the class-selection run. Its defaults set version 159 and route
        /// "class-selection159-only".
        /// </summary>
        [Serializable] private sealed class Class159Proof {
            public int version = 159; public int pid; public int width; public int height;
            /// <summary>
            /// expectedUiSaveFailures starts at 2 here, against 1 in the 162 proof, so each run
            /// checks its own failure count.
            /// </summary>
            public int expectedUiSaveFailures = 2; public int uiSaveFailures; public int coreSelfTestSaveFailures; public int runtimeExceptions;
            public int captureRequested; public int captureWritten; public int captureReadbacks; public int captureWorkers; public int captureQueue;
            /// <summary>
            /// staleInvocations and retryClicks are counts that start at zero and are raised only
            /// by the code that fills the proof.
            /// </summary>
            public int staleInvocations; public int retryClicks;
            public string route = "class-selection159-only"; public string error = ""; public string captureError = ""; public string callbackError = "";
            /// <summary>
            /// A constant rules text stored with each 159 proof; it is not built from run data.
            /// </summary>
            public string policy = "Controlled Original StartAdventure DEBUG fixture, not earned classes or physical input. Native Core/App parked for exact transaction snapshots; real Canvas/EventSystem first-hit synthetic button handlers only. Two actual own Primary FileShare.Read Replace refusals; one stale-before callback and one synchronous Notice dialog replacement; one explicit unlocked retry. No combat, economy fixtures beyond disclosed Original debug start, recovery/CAS or crash-fix claim. Frozen Core159 test is executed once by permanent Builder gate, not duplicated in Player. External source freeze checks are required by close helper; no Player source inventory claim.";
            /// <summary>
            /// Starts true, unlike the 162 proof, where originalDebugFixture starts false.
            /// </summary>
            public bool originalDebugFixture = true;
            public long processStartUtcTicks;
            public float wallSeconds;
            public string output;
            public string profile;
            public string startupProfile;
            public string exe;
            public string exeSha256;
            public string commandLine;
            public string logFile;
            public string displayPath;
            public string languagePath;
            public string normalGuardsPath;
            public string normalGuardsSha256;
            public string normalGuardsFinalSha256;
            public string beforeRam;
            public string afterRetryRam;
            public string reloadedRam;
            public string profileSha256;
            public string diskStateJson;
            public bool writerPathReceiptsAvailable;
            public bool completed;
            public bool readyForClose;
            public bool earlyIsolation;
            public bool startupUnused;
            public bool settingsIsolated;
            public bool inputIsolated;
            public bool sourceInventoryChecked;
            public bool coreSelfTestExecuted;
            public bool firstDeniedExact;
            public bool firstDialogRetained;
            public bool feedbackVisible;
            public bool staleBeforeNoEffect;
            public bool reentryDialogPreserved;
            public bool reentryFeedbackPreserved;
            public bool secondDeniedExact;
            public bool retryCommitted;
            public bool classRulesMatched;
            public bool fiveServicesReloadMatched;
            public bool fiveServicesOwned;
            public bool stateRestored;
            public bool originalStateUnchanged;
            public bool savePathRestored;
            public bool servicesRestored;
            public bool screenRestored;
            public bool enabledRestored;
            public bool inputRestored;
            public bool accessCacheRestored;
            public bool tutorialStateRestored;
            public bool frostStateRestored;
            public bool reportStateRestored;
            public bool journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            public bool hostCachesRestored;
            public bool objectsDestroyed;
            public bool capturesDrained;
            public bool captureSucceeded;
            public bool normalGuardsChecked;
            public bool normalGuardsUnchanged;
            public bool restored;
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Class159Frame> frames = new List<Class159Frame>();
            public List<Class159Phase> phases = new List<Class159Phase>();
            public List<Class159Pointer> pointers = new List<Class159Pointer>();
            public List<string> notices = new List<string>();
        }
        /// <summary>
        /// Snapshots the identity of every reference-typed public field of one PortState, plus the
        /// element identities of any list held in those fields. It can then tell whether the same
        /// objects are still in place. Contents are not compared: an object changed in place still
        /// matches.
        /// </summary>
        private sealed class Class159References {
            private readonly PortState state;
            private readonly System.Reflection.FieldInfo[] fields;
            private readonly object[] values;
            private readonly object[][] rows;
            public Class159References(PortState s){
                state=s;
                // Type.GetFields() with no flags returns public instance and static fields. Value
                // types and strings are filtered out, leaving only fields whose values are object
                // references such as classes, arrays and lists.
                fields=typeof(PortState).GetFields().Where(f=>!f.FieldType.IsValueType&&f.FieldType!=typeof(string)).ToArray();
                // Values are read once, at construction. The snapshot describes the state as it
                // was when new Class159References(s) ran.
                values=fields.Select(f=>f.GetValue(s)).ToArray();
                // For each field whose value is an IList (an array or a List<T>), its elements are
                // copied into a fresh array. Any other value, including null, stores null, so only
                // list fields get element checks.
                rows=values.Select(v=>{ var a=v as System.Collections.IList; return a==null?null:a.Cast<object>().ToArray(); }).ToArray();
            }
            /// <summary>
            /// Returns false as soon as one difference is found. A different PortState, a field now
            /// holding another object, or a list whose count or element identities changed each
            /// fail.
            /// </summary>
            public bool Matches(PortState s){
                if(s!=state)return false;
                for(int i=0;i<fields.Length;i++){
                    object c=fields[i].GetValue(s);
                    // Both operands are typed object, so != compares references. A new object with
                    // equal contents still counts as a change.
                    if(c!=values[i])return false;
                    // Example: a list captured as [A, B] that now holds [A, C], or [A, B, C],
                    // fails. A field captured as null has no row, so it is checked only by the
                    // reference test above.
                    if(rows[i]!=null){ var l=c as System.Collections.IList; if(l==null||l.Count!=rows[i].Length||rows[i].Where((r,j)=>!ReferenceEquals(r,l[j])).Any())return false; }
                }
                return true;
            }
        }
        /// <summary>
        /// Saves, restores and compares the subset of PortApp's non-public instance fields picked
        /// by name, including the contents of any dictionary or list those fields hold.
        /// </summary>
        private sealed class Class159HostCache {
            private readonly System.Reflection.FieldInfo[] fields;
            private readonly object[] values;
            private readonly Dictionary<System.Reflection.FieldInfo,List<System.Collections.DictionaryEntry>> maps=new Dictionary<System.Reflection.FieldInfo,List<System.Collections.DictionaryEntry>>();
            private readonly Dictionary<System.Reflection.FieldInfo,object[]> lists=new Dictionary<System.Reflection.FieldInfo,object[]>();
            /// <summary>
            /// Picks fields by name: the four ordinal prefixes, plus an explicit list of exact
            /// names. A new field is covered only if its name matches one of these rules.
            /// </summary>
            private static bool Cache(System.Reflection.FieldInfo f){return f.Name.StartsWith("onboarding",StringComparison.Ordinal)||f.Name.StartsWith("tutorial",StringComparison.Ordinal)||f.Name.StartsWith("frost",StringComparison.Ordinal)||f.Name.StartsWith("access",StringComparison.Ordinal)||f.Name=="previousAccess81"||f.Name=="nextAccessRefresh81"||f.Name=="lastLockedJournalNotice100"||f.Name=="pendingNoticeTrail105"||f.Name=="pendingNoticeShown105"||f.Name=="digTrailRetry105"||f.Name=="huntReportEntry124"||f.Name=="resultRosterIdentity"||f.Name=="nextRefresh"||f.Name=="noticeExpiry";}
            /// <summary>
            /// Captures each selected field's value. A field holding an IDictionary gets a copy of
            /// its entries; otherwise a field holding an IList gets a copy of its elements.
            /// Dictionary is tested first, and null values get neither copy.
            /// </summary>
            public Class159HostCache(PortApp app){fields=typeof(PortApp).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Where(Cache).ToArray();values=fields.Select(f=>f.GetValue(app)).ToArray();for(int i=0;i<fields.Length;i++){var d=values[i] as System.Collections.IDictionary;if(d!=null){var e=new List<System.Collections.DictionaryEntry>();foreach(System.Collections.DictionaryEntry entry in d)e.Add(entry);maps[fields[i]]=e;}else{var l=values[i] as System.Collections.IList;if(l!=null)lists[fields[i]]=l.Cast<object>().ToArray();}}}
            /// <summary>
            /// First writes each captured value back, unless the field is readonly. It then refills
            /// the collection now in the field from the copied entries or elements. A readonly
            /// field keeps its object but has its contents reset. Lists whose IsFixedSize is true,
            /// such as arrays, are not refilled, because Clear and Add would throw on them.
            /// </summary>
            public void Restore(PortApp app){for(int i=0;i<fields.Length;i++){var f=fields[i];if(!f.IsInitOnly)f.SetValue(app,values[i]);List<System.Collections.DictionaryEntry> e;if(maps.TryGetValue(f,out e)){var d=(System.Collections.IDictionary)f.GetValue(app);d.Clear();foreach(var entry in e)d.Add(entry.Key,entry.Value);}else{object[] items;if(lists.TryGetValue(f,out items)){var l=(System.Collections.IList)f.GetValue(app);if(!l.IsFixedSize){l.Clear();foreach(object item in items)l.Add(item);}}}}}
            /// <summary>
            /// Value-type and string fields are compared with Equals, and others by reference.
            /// Dictionaries must have the same count and hold each captured key with an
            /// Equals-equal value. Lists must SequenceEqual their captured elements, so [1,2]
            /// against [1,2,3] fails.
            /// </summary>
            public bool Matches(PortApp app){for(int i=0;i<fields.Length;i++){var f=fields[i];object c=f.GetValue(app);if(f.FieldType.IsValueType||f.FieldType==typeof(string)){if(!Equals(c,values[i]))return false;}else if(!ReferenceEquals(c,values[i]))return false;List<System.Collections.DictionaryEntry> e;if(maps.TryGetValue(f,out e)){var d=(System.Collections.IDictionary)c;if(d.Count!=e.Count||e.Any(entry=>!d.Contains(entry.Key)||!Equals(d[entry.Key],entry.Value)))return false;}else{object[] items;if(lists.TryGetValue(f,out items)&&!((System.Collections.IList)c).Cast<object>().SequenceEqual(items))return false;}}return true;}
        }

        /// <summary>
        /// Layout measurements for one class tree. The viewport and content bounds are stored as
        /// four edges each, and the minimum pixel sizes are kept per label kind.
        /// </summary>
        [Serializable] private sealed class ClassTreeViewReport {
            public string classId; public string screenshot; public int nodeCount;
            public float zoom; public float minCaptionPixels; public float minStatePixels; public float minLevelPixels;
            /// <summary>
            /// Result flags for the tree view: whether all nodes fit inside the viewport, whether
            /// labels stay separate, and whether the gate takes raycasts.
            /// </summary>
            public bool allNodesInsideViewport; public bool labelsSeparate; public bool gateRaycast;
            public float viewportLeft; public float viewportRight; public float viewportBottom; public float viewportTop;
            public float contentLeft; public float contentRight; public float contentBottom; public float contentTop;
        }

        /// <summary>
        /// Wraps the per-class reports in an array field.
        /// </summary>
        [Serializable] private sealed class ClassTreeViewReportSet {
            public ClassTreeViewReport[] classes;
            /// <summary>
            /// A fixed text stored with every set to explain how the numbers were measured; none of
            /// the values are computed from it.
            /// </summary>
            public string measurement = "Nominal Text.fontSize transformed into 1600x900 screen pixels; icon/caption/state rectangles measured with world corners.";
        }

        [Serializable] private sealed partial class CombatFeedbackProof {
            public bool completed; public bool restored;
            public bool invalidTargetSilent;
            public bool neutralContactObserved;
            public bool strongHitEmphasized;
            public bool beamRecovered;
            public bool commandBudgetHeld;
            public bool nearestTargetsMatched;
            public bool endingCastConfirmedOnce;
            public int saveFailures;
            /// <summary>
            /// peakCommands keeps the highest command count that the check reports.
            /// </summary>
            public int peakCommands;
            public int asyncRequested;
            public int asyncWritten;
            public float weakEmphasis;
            public float strongEmphasis;
            public float damageToFirstObservationSeconds;
            /// <summary>
            /// The NonSerialized attribute keeps serializers from writing these two capture
            /// references, so they exist only on the live instance.
            /// </summary>
            [NonSerialized] public PortQaFrameCapture firstCapture;
            [NonSerialized] public PortQaFrameCapture secondCapture;
        }
    }
}
