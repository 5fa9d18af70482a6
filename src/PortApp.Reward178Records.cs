/*
 * Declares, inside the partial PortApp class, nested record types whose public fields hold the
 * outcome of scripted runs: per-frame samples, file and hash entries, click and readiness records,
 * locale and archive checks, and large summary records. Most are marked [Serializable], and most
 * list fields are created empty so code can append at once. Only Reward178Refs has logic. Its
 * constructor snapshots the public reference-typed fields of one PortState and the elements of
 * those that are lists. Matches later confirms that nothing was swapped, dropped or reordered,
 * allowing one appended element in one chosen list. The other types hold data only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// One sampled frame of a Trail105 run. It has no initializers, so a new instance has null
        /// strings, zero numbers and false flags until each field is set. Nothing in the type ties
        /// the flags to the numbers.
        /// </summary>
        [Serializable]
        private sealed class Trail105Frame
        {
            public string file;
            public string screen;
            public string phase;
            public string text;
            public string receipt;
            public int frame;
            public int row;
            public int energy;
            public int probes;
            public bool hasHint;
            public bool pending;
            public bool inside;
            public bool textFits;
            public bool retryInside;
            public bool retrySeparate;
            public float fontPixels;
            public float retryHeight;
        }

        /// <summary>
        /// Summary record for a whole Trail105 run. Its first fields carry fixed defaults and its
        /// lists start empty rather than null. Every other field keeps its type default until the
        /// run code fills it.
        /// </summary>
        [Serializable]
        private sealed class Trail105Proof
        {
            /// <summary>
            /// version, route and outcome start with fixed values. Because outcome begins as
            /// "failed", an instance written out before any code changes it reports a failure
            /// rather than an empty outcome.
            /// </summary>
            public int version = 105; public string route = "field-trail-pending105-only"; public string outcome = "failed";
            public int width; public int height; public int asyncRequested; public int asyncWritten; public int raycasts; public int scrollRaycasts; public int coreTicks; public int movePasses; public int trailPasses;
            public int saveFailures; public int trailWriteWarnings; public int bossSpawns; public int bossKills; public int bossVictories; public int chargesBefore; public int chargesAfter; public int securedRow; public int reloadedRow;
            /// <summary>
            /// error and captureError default to the empty string rather than null, so a reader can
            /// test their length without a null guard. The other strings on this line start null.
            /// </summary>
            public string error = ""; public string captureError = ""; public string sourceDirectory; public string profile; public string boardId; public string receipt;
            /// <summary>
            /// The policy text is a fixed default carried in every new instance; nothing in this
            /// file reads or changes it.
            /// </summary>
            public string policy = "Exact earned104 six-file family plus two reports/eight hashes copied to a unique isolated profile. All five services load natively. Begin generates the normal random active Board; no Board data fixture. Opt-in and Stampede use native APIs. Controlled Trail.Tick(.1) and reflected native MovePlayer(.05), explicit invincibleTimer=40 protection, reflected SpawnBoss and DamageEnemy overkill are declared QA fixtures; this is NOT an organically earned win or physical input. No CombatTick/Core autosave/App resultlistener is used. Trail subscribes BEFORE Chronicle as the app does. A real FileShare.Read handle blocks only the existing Trail primary Replace; main Profile and Board stay healthy. Explicit Retry is one first-raycast native button activation after releasing the lock. No funding/unlock/position/receipt fixture or automatic Recovery; no historical103 IO cause claim. Dossier bottom is reached through actual first-raycast ScrollRect scroll-handler events, not physical wheel input.";
            /// <summary>
            /// Both lists are created with the record, so appending a source or a guarded save
            /// never needs to allocate the list first. Trail105Source and Trail105Guard are
            /// declared elsewhere.
            /// </summary>
            public List<Trail105Source> sources = new List<Trail105Source>(); public List<Trail105Guard> guardedSaves = new List<Trail105Guard>();
            public string profileBeforeRetry; public string profileAfterRetry; public string boardBeforeRetry; public string boardAfterRetry; public string trailBeforeWin; public string trailAfterFailure; public string trailAfterRetry;
            public bool completed; public bool inputIsolated; public bool referenceLayoutReady; public bool copyMatched; public bool earnedBaselineMatched; public bool sourceUnchanged; public bool existingSavesUnchanged;
            public string initialStateJson; public string postVictoryStateJson; public string afterRetryStateJson; public string reloadedStateJson;
            public bool trailBeforeChronicle; public bool nativeBegin; public bool nativeOptIn; public bool nativeMovement; public bool securedWithoutHint; public bool nativeBossSequence;
            public bool journalFixtureDeltaMatched; public bool chronicleFixtureDeltaMatched; public bool pendingAfterVictory; public bool noHintBeforeRetry; public bool trailBytesPreserved;
            public string profileBeforeReload; public string profileAfterReload; public string chronicleBeforeReload; public string chronicleAfterReload; public string journalBeforeReload; public string journalAfterReload;
            public bool profileBoardHealthy; public bool pendingUiVisible; public bool oneRetryClick; public bool retryCommitted; public bool noSecondReward; public bool reloadMatched;
            public string boardBeforeReload; public string boardAfterReload;
            public bool journalCheckpointReady; public bool journalReloadReady; public string storageProblem; public string boardJsonBeforeWin; public string boardJsonAfterRetry;
            public string trailPendingState; public string trailRetriedState; public string initialJournalJson; public string initialChronicleJson;
            public bool objectsDestroyed; public bool restored; public bool stateRestored; public bool servicesRestored; public bool screenRestored; public bool inputRestored;
            public bool enabledRestored; public bool savePathRestored; public bool accessCacheRestored; public bool journalNoticeRestored; public bool pendingNoticeCacheRestored;
            /// <summary>
            /// frames, pointers, events, notices and files also start as empty lists. The strings
            /// placed in them follow no format defined here.
            /// </summary>
            public List<Trail105Frame> frames = new List<Trail105Frame>(); public List<string> pointers = new List<string>(); public List<string> events = new List<string>();
            public List<string> notices = new List<string>(); public List<string> files = new List<string>();
        }

        /// <summary>
        /// Compact result record for a FieldTrail check: a flag for each checked condition, a few
        /// counts and a travel distance, plus the board and receipt strings. Only purpose has a
        /// non-default starting value.
        /// </summary>
        [Serializable]
        private sealed class FieldTrailProof
        {
            public bool defaultOff; public bool nativeToggle; public bool nativeMovement; public bool candidateNotSaved; public bool abortNoHint; public bool victoryHint; public bool reloadSameBoard;
            public bool standardNoMarker; public bool rowBorders; public bool restored; public int movementChargesSpent; public int hintRow; public int peakDrawCommands; public float travelPixels;
            public string boardId; public string receipt;
            /// <summary>
            /// purpose is a fixed default text copied into each new instance.
            /// </summary>
            public string purpose = "Isolated level-1 Journey, real UI toggle and existing movement; boss win explicitly uses an HP fixture. Not natural progression or final balance.";
        }

        /// <summary>
        /// Result record for a FieldTrialActivity run: a long row of independent flags, counts and
        /// float measurements, a fixed purpose string, and two lists that start empty. Nothing in
        /// the type relates one flag to another, so each one must be set by the code that runs the
        /// check.
        /// </summary>
        [Serializable]
        private sealed class FieldTrialActivityProof
        {
            public string profilePath;
            public bool completed;
            public bool freshLocked;
            public bool nativeFocusNavigation;
            public bool nativeConfiguration;
            public bool nativeSelection;
            public bool nativeLaunch;
            public bool exactNativeTarget;
            public bool selectionLocked;
            public bool targetMarker;
            public bool contactRejectedWithoutDamage;
            public bool nativeMovement;
            public bool fullRushThenKill;
            public bool candidateNotPersistent;
            public bool abortDiscarded;
            public bool readCommitted;
            public bool breakCommitted;
            public bool sealUnlocked;
            public bool reloadStable;
            public bool repeatIdempotent;
            public bool restored;
            public int saveFailures;
            public int movementChargesSpent;
            public int peakMarkerCommands;
            public float arenaWidth;
            public float arenaHeight;
            public float nativeTravelPixels;
            public float lateralPixels;
            /// <summary>
            /// As with the other purpose fields, this text is set at construction and is not read
            /// by anything in this file.
            /// </summary>
            public string purpose =
 "Isolated native UI/Core fixtures. Stage-1/boss HP, target HP, pre-lock position/phase clock and contact invincibility are controlled explicitly. Actual spawn, phase transitions, canvas raycast movement, kill, boss victory and save/reload remain native. Not organic progression, natural fairness or final balance.";
            /// <summary>
            /// captures holds strings and trace holds one FieldTrialActivityTrace per recorded
            /// step. Both begin empty so entries can be appended straight away.
            /// </summary>
            public List<string> captures = new List<string>();
            public List<FieldTrialActivityTrace> trace = new List<FieldTrialActivityTrace>();
        }

        /// <summary>
        /// One step of a FieldTrialActivity trace: scenario, phase and status labels, the
        /// combatSeconds clock, hero and target coordinates, targetHp and targetPhase, the charge
        /// count and two note flags. The coordinates are plain floats with no unit fixed by this
        /// type.
        /// </summary>
        [Serializable]
        private sealed class FieldTrialActivityTrace
        {
            public string scenario;
            public string phase;
            public string status;
            public float combatSeconds;
            public float heroX;
            public float heroY;
            public float targetX;
            public float targetY;
            public float targetHp;
            public int targetPhase;
            public int charges;
            public bool readNote;
            public bool breakNote;
        }

        /// <summary>
        /// One protected input file: its path, a sha256 string, a copySha256 string and the copyTo
        /// location. The type only stores these strings; no hash is computed or compared here.
        /// </summary>
        [Serializable]
        private sealed class Reward178Input
        {
            public string path; public string sha256; public string copySha256; public string copyTo;
        }

        /// <summary>
        /// Manifest holding Reward178 input entries with counts and source locations. Unlike the
        /// list fields in the summary records, files has no initializer, so it stays null until
        /// assigned.
        /// </summary>
        [Serializable]
        private sealed class Reward178Manifest
        {
            public string scope; public int version; public int protectedInputs; public int familyFiles;
            public string sourceDirectory; public string sourceProfile;
            public List<Reward178Input> files;
        }

        /// <summary>
        /// Small record with three flags and a proofSha256 string. It has no defaults, so every
        /// flag starts false.
        /// </summary>
        [Serializable]
        private sealed class Reward178Independent
        {
            public bool safeToClose; public bool completed; public bool goalReached; public string proofSha256;
        }

        /// <summary>
        /// Amounts paired with a seconds value and a kill count. The seven amount fields are
        /// doubles, so they can hold values far beyond int range, though whole numbers above 2^53
        /// lose exact precision.
        /// </summary>
        [Serializable]
        private sealed class Reward178Offer
        {
            public float seconds; public int kills;
            public double coins; public double xp; public double crystals; public double dark; public double runes; public double souls; public double divine;
        }

        /// <summary>
        /// One pointer action: the action name, the firstHit and handler strings, the frame and a
        /// matched flag. matched is stored, not derived, so it stays false unless code sets it.
        /// </summary>
        [Serializable]
        private sealed class Reward178Pointer
        {
            public string action; public string firstHit; public string handler; public int frame; public bool matched;
        }

        /// <summary>
        /// Readiness sample for one action across the frame window from startFrame to endFrame,
        /// with counters, elapsed time, minimumAlpha and several flags. ready is an ordinary field,
        /// so it is not recomputed when the other flags change.
        /// </summary>
        [Serializable]
        private sealed class Reward178Readiness
        {
            public string action; public string phase; public string firstHit; public string handler;
            public int startFrame; public int endFrame; public int observations; public int nativeStarts; public int nativeVictories; public int nativeDeaths; public int nativeExits; public int settlements;
            public float elapsed; public float minimumAlpha;
            public bool active; public bool buttonInteractable; public bool groupsReady; public bool firstHitMatched; public bool ready; public bool abortedNaturalEnd;
        }

        /// <summary>
        /// Per-frame sample for a Reward178 run. It combines file facts (name, hash, byte count,
        /// existence and write flags) with screen size, run counters, position and health readings,
        /// enable flags and a geometry list.
        /// </summary>
        [Serializable]
        private sealed class Reward178Frame
        {
            public string file; public string language; public string screen; public string modal; public string sha256; public string archiveFile;
            public long bytes; public bool exists; public bool written; public bool completedArtifact; public bool writerConfirmed;
            public int frame; public int width; public int height; public int hunt; public int stage; public int clicks; public int capacity; public int kills; public int sword; public int liveBosses; public int liveOrdinary;
            public bool bossSpawned; public float core; public float health; public float x; public float y; public double coins;
            public bool combat; public bool coreEnabled; public bool appEnabled;
            /// <summary>
            /// The three error strings start empty rather than null, so a frame with no read,
            /// validation or archive problem still holds a non-null value for each.
            /// </summary>
            public string readError = ""; public string validationError = ""; public string archiveError = "";
            /// <summary>
            /// geometry starts as an empty list of Tutorial132Geometry entries, a type declared
            /// elsewhere.
            /// </summary>
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }

        /// <summary>
        /// One locale sample: the language code, before and after strings for state and family, the
        /// title and detail sources, and a flag for each comparison. passed is stored separately
        /// and is not computed here from stateSame, filesSame or sidecarsSame.
        /// </summary>
        [Serializable]
        private sealed class Reward178Locale
        {
            public string code; public string beforeState; public string afterState; public string beforeFamily; public string afterFamily; public string titleSource; public string detailSource;
            public int frame; public int generation;
            public bool stateSame; public bool filesSame; public bool sidecarsSame; public bool bound; public bool passed;
            public List<Replay165Label> labels = new List<Replay165Label>();
        }

        /// <summary>
        /// Primary and backup paths with their sha256 strings, recorded at one phase together with
        /// a state string.
        /// </summary>
        [Serializable]
        private sealed class Reward178Archive
        {
            public string phase; public string primary; public string backup; public string primarySha256; public string backupSha256; public string stateJson;
        }

        /// <summary>
        /// Counts, flags and state strings carried over from an earlier run record, plus a profile
        /// hash. No field has a default.
        /// </summary>
        [Serializable]
        private sealed class Reward178Prior
        {
            public int version; public int nativeStarts; public int nativeDeaths; public int nativeVictories; public int nativeExits; public int settlements;
            public int purchaseCalls; public int claimCalls; public int offlineClaims; public int startJourneyClicks;
            public bool completed; public bool restored; public bool objectsDestroyed; public bool fiveServicesReloadMatched; public bool normalGuardsUnchanged;
            public bool normalWelcomeJourneyUiProven; public bool finiteClicksMatched; public bool freshNative;
            public string finalStateJson; public string reloadedStateJson; public string profileSha256;
        }

        /// <summary>
        /// Main Reward178 summary record. Fields are grouped into counters, before and after string
        /// pairs, flags and lists. Most lists start empty, two flags start true and several strings
        /// start empty. Every other field keeps its type default until the run code sets it.
        /// </summary>
        [Serializable]
        private sealed class Reward178Proof
        {
            public int combatEvents; public int entryCalls; public int privateLoads; public int duplicateCalls; public int hintPanelsTracked;
            public string initialLanguage; public string finalLanguage; public string initialStoreLanguage; public string finalStoreLanguage;
            public string entryStateJson; public string entryLoadedStateJson; public string entryLoadedProfileJson;
            public string beforeClaimRam; public string afterClaimRam; public string beforeDuplicateRam; public string afterDuplicateRam;
            public string navigationBeforeRam; public string navigationAfterRam; public string navigationBeforeFamily; public string navigationAfterFamily; public string sourceEntryBackupHash;
            public bool readyHintSeen; public bool reloadHintSeen; public bool navigationReadOnly; public bool duplicateRefused; public bool hintCleared; public bool localeReadOnly;
            public bool languageRestored; public bool storeUnchanged; public bool zeroCombat; public bool updatesParked; public bool entryPrivateLoadMatched; public bool sourceProven;
            public bool hintViewRestored; public bool hintObjectsDestroyed; public bool claimedRowMatched; public bool sourceProfileBackupEquivalent; public bool noPurchases;
            public long processStartUtcTicks; public int pid; public int captureReadbacks; public int captureWorkers; public int captureQueue;
            public string profileSha256; public string diskStateJson; public string exe; public string exeSha256; public string commandLine; public string logFile;
            public string displayPath; public string languagePath; public string normalGuardsPath; public string normalGuardsSha256; public string normalGuardsFinalSha256;
            public bool readyForClose; public bool capturesDrained; public bool captureSucceeded; public bool writerPathReceiptsAvailable;
            public bool normalGuardsChecked; public bool normalGuardsUnchanged; public bool fiveServicesOwned; public bool initialSourceDeltaWhitelisted;
            public int width; public int height; public int nativeStarts; public int nativeExits; public int nativeVictories; public int nativeDeaths;
            public int saveFailures; public int runtimeExceptions; public int captureRequested; public int captureWritten; public int zeroCostPurchases;
            public int offlineClaims; public int skillCalls; public int purchaseCalls; public int claimCalls; public int autoCalls;
            public float wallSeconds;
            public string output; public string startupProfile; public string profile; public string settingsPath; public string lastNotice;
            public string failureStateJson; public string failureStatsJson; public string initialStateJson; public string finalStateJson; public string reloadedStateJson;
            public string finalProfileJson; public string reloadedProfileJson; public string finalChronicle; public string reloadedChronicle;
            public string finalJournal; public string reloadedJournal; public string finalJournalHash; public string reloadedJournalHash;
            public string finalDig; public string reloadedDig; public string finalTrail; public string reloadedTrail;
            public string finalProfileHash; public string reloadedProfileHash; public string finalChronicleHash; public string reloadedChronicleHash;
            public bool claimMatched; public bool sourcePrimaryMatched; public bool sourceBackupEquivalent; public bool sourceJournalPrefixPreserved;
            public string sourceJournal; public string sourceStateJson; public string sourceBackupStateJson;
            public bool copyMatched; public bool sourceBaselineMatched; public bool sourceUnchanged; public bool exactlyOneClaim;
            public bool normalWelcomeResumeUiProven; public bool nativeStartJourneyAccepted; public bool offlineOfferPreserved;
            public string sourceManifest; public string sourceManifestSha256; public string manifestCopySha256; public string sourceProfile; public string sourceDirectory;
            public string initialOfflineOffer; public string finalOfflineOffer; public string reloadedOfflineOffer;
            public bool completed; public bool integrityComplete; public bool earlyIsolation; public bool startupUnused; public bool settingsIsolated; public bool inputIsolated;
            public bool journalCheckpointReady; public bool journalReloadReady; public bool profileCheckpointMatched; public bool profileReloadMatched; public bool fiveServicesReloadMatched;
            public bool existingSavesUnchanged; public bool coroutinesDrained; public bool restored; public bool objectsDestroyed; public bool stateRestored; public bool originalStateUnchanged;
            public bool servicesRestored; public bool screenRestored; public bool inputRestored; public bool enabledRestored; public bool savePathRestored; public bool accessCacheRestored;
            public bool journalNoticeRestored; public bool pendingNoticeCacheRestored; public bool onboardingRestored; public bool tutorialStateRestored; public bool frostStateRestored; public bool reportStateRestored;
            /// <summary>
            /// localeSamples and archives start empty and take Reward178Locale and Reward178Archive
            /// entries.
            /// </summary>
            public List<Reward178Locale> localeSamples = new List<Reward178Locale>(); public List<Reward178Archive> archives = new List<Reward178Archive>();
            /// <summary>
            /// These lists hold Manual150Guard, Manual150Binding and Manual150File entries, types
            /// declared elsewhere, and also start empty.
            /// </summary>
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>(); public List<Manual150Binding> bindings = new List<Manual150Binding>(); public List<Manual150File> ownedFiles = new List<Manual150File>();
            /// <summary>
            /// version, budgetSeconds and route start with fixed values that a new record carries
            /// until changed. budgetSeconds is the float 60.
            /// </summary>
            public int version = 178; public float budgetSeconds = 60f; public string route = "first-reward178-only";
            /// <summary>
            /// All four status strings start empty, so a record that never sets an outcome shows an
            /// empty string rather than null. This differs from Trail105Proof, whose outcome starts
            /// as "failed".
            /// </summary>
            public string error = ""; public string captureError = ""; public string outcome = ""; public string operation = "";
            /// <summary>
            /// policy and the sourceScope below are fixed default texts stored in each instance;
            /// nothing in this file reads them.
            /// </summary>
            public string policy = "Exact six protected176900 inputs and four byte-identical family imports before one disclosed native StartJourney Welcome/offline-modal bypass; only native timestamp/pending-offer delta,0offlineclaims. Actual private Load+four native sidecar Loads before intro2/Inactive/run0 Hub. Eleven transient strict2label locale contexts read-only State/ref/family/sidecars; no Store commit. Native first-hit Achievements entry readonly; one original earned kill10 UI claim100:120to220/count0to1/onlykill10; full expectedState/ref/Primary/Backup beforePayload and five exact byte archive pairs. One actual duplicate API false, no second payout. Final native private Load+four services exact, normal claimed hint. No Save-denial/retry fixture, combat/manualticks/keyboard/hold/purchases/otherclaims/Auto/offline/HPcurrencyunlockpositionspawntimerchargewin fixtures. Core/App/physical inputs parked for exact transaction policy. Four native async captures per independent900or720 sourcecopy, strict existing geometry. Full source6/normal5/host services/state/input/cache/tutorial/onboarding/Frost/report/hint-panel restore and partial-safe drain; no physicalinput/balance/shutdown-cause claim.";
            public string sourceScope = "Only frozen actual176900 four P/B JournalP/B family and two completed/native-safe-close reports, six original inputs; source-manifest178.json. Never720/173/earned168/107; no Chronicle fabricated.";
            /// <summary>
            /// entryBypassesOfflineModal starts true, unlike almost every other flag in the record,
            /// and stays true unless code clears it.
            /// </summary>
            public bool entryBypassesOfflineModal = true;
            public List<Reward178Input> sources = new List<Reward178Input>();
            /// <summary>
            /// geometryMatched also starts true, so a run that records no geometry at all still
            /// reads true. A check that finds a mismatch has to set it to false.
            /// </summary>
            public bool geometryMatched = true;
            /// <summary>
            /// readiness and pointers collect Reward178Readiness and Reward178Pointer entries in
            /// the order code appends them.
            /// </summary>
            public List<Reward178Readiness> readiness = new List<Reward178Readiness>(); public List<Reward178Pointer> pointers = new List<Reward178Pointer>();
            /// <summary>
            /// transactions holds Build160Transaction entries, a type declared elsewhere, and
            /// frames holds Reward178Frame samples.
            /// </summary>
            public List<Build160Transaction> transactions = new List<Build160Transaction>(); public List<Reward178Frame> frames = new List<Reward178Frame>();
            public List<string> notices = new List<string>(); public List<string> events = new List<string>(); public List<string> profileFiles = new List<string>();
        }

        /// <summary>
        /// Reference snapshot of one PortState. For each public field whose type is neither a value
        /// type nor string, the constructor records the object the field holds. For fields holding
        /// an IList, it also copies that list's element references at that moment. Matches compares
        /// a PortState against this snapshot by reference only. The type is not marked
        /// [Serializable].
        /// </summary>
        private sealed class Reward178Refs
        {
            /// <summary>
            /// The exact instance that was snapshotted. Matches rejects any other instance
            /// outright, even one with equal contents.
            /// </summary>
            private readonly PortState state;
            /// <summary>
            /// The selected fields in the order reflection returned them. refs and rows use the
            /// same indexes.
            /// </summary>
            private readonly FieldInfo[] fields;
            /// <summary>
            /// The object each field held at construction, compared later with reference equality.
            /// </summary>
            private readonly object[] refs;
            /// <summary>
            /// Element arrays copied from the list-valued fields, or null for fields whose value
            /// was not an IList, including null values. ToArray keeps the snapshot fixed even if
            /// the live list grows later.
            /// </summary>
            private readonly object[][] rows;

            /// <summary>
            /// Builds the snapshot in three passes over the same index order. The caller must pass
            /// a non-null state, because GetValue on an instance field throws when given null.
            /// </summary>
            public Reward178Refs(PortState s)
            {
                state = s;
                // GetFields() with no binding flags returns public fields, static ones included.
                // Value types (structs, enums, Nullable) and strings are excluded, leaving the
                // fields whose identity can be compared.
                fields = typeof(PortState).GetFields().Where(f => !f.FieldType.IsValueType && f.FieldType != typeof(string)).ToArray();
                refs = fields.Select(f => f.GetValue(s)).ToArray();
                // Arrays also implement IList, so array fields are snapshotted element by element
                // just like List fields. A field holding any other reference type gets a null row
                // and is later checked only for identity.
                rows = refs.Select(v =>
                {
                    IList list = v as IList;
                    return list == null ? null : list.Cast<object>().ToArray();
                }).ToArray();
            }

            /// <summary>
            /// Returns true only when s is the snapshotted instance, every selected field still
            /// holds the same object, and every snapshotted list still starts with the same element
            /// references in the same order. The single allowed change is one extra item in the
            /// list passed as appended. Pass null to allow no change at all.
            /// </summary>
            public bool Matches(PortState s, object appended)
            {
                // Checked first so that fields read from a different PortState are never compared
                // against this snapshot.
                if (!ReferenceEquals(s, state)) return false;
                for (int i = 0; i < fields.Length; i++)
                {
                    object current = fields[i].GetValue(s);
                    // Both sides are typed object, so != compares references. A field replaced by
                    // a new but equal object fails here.
                    if (current != refs[i]) return false;
                    // Once its identity matches, a field with no snapshotted list needs no further
                    // check.
                    if (rows[i] == null) continue;
                    IList list = (IList)current;
                    // Worked example: a list that held 3 elements at construction must now hold
                    // exactly 3, or exactly 4 if that same list object was passed as appended. Any
                    // other count fails, including 3 for the appended list, so the expected append
                    // must really have happened.
                    int expected = rows[i].Length + (current == appended ? 1 : 0);
                    // Each snapshotted position j is compared by reference with list[j]. The
                    // appended element at the end is not inspected, and changes inside an
                    // element's own fields are not visible here.
                    if (list.Count != expected || rows[i].Where((row, j) => row != list[j]).Any()) return false;
                }
                // Reached only when every field passed, so a PortState with no selected fields
                // also yields true for the snapshotted instance.
                return true;
            }
        }

        /// <summary>
        /// Plain record of id, name, desc and icon strings. Unlike most records here, it is not
        /// sealed.
        /// </summary>
        [Serializable]
        private class OriginalTextItem
        {
            public string id; public string name; public string desc; public string icon;
        }

        /// <summary>
        /// Holds an array of OriginalTextItem. The array has no initializer and stays null until
        /// assigned.
        /// </summary>
        [Serializable]
        private class OriginalTextFile
        {
            public OriginalTextItem[] items;
        }

        /// <summary>
        /// Mutable working data for a Focus112 draft: the owner and state objects, the path and cls
        /// strings, the ally string (empty by default), two scroll values that start at 1, and a
        /// set of weapon names. weapons is readonly, so the set itself is never replaced, but its
        /// contents can change, and HashSet ignores duplicate names. The type is not marked
        /// [Serializable].
        /// </summary>
        private sealed class FocusDraft112 { public PortGame owner; public PortState state; public string path; public string cls; public string ally = ""; public float weaponScroll = 1f; public float allyScroll = 1f; public readonly HashSet<string> weapons = new HashSet<string>(); }

        /// <summary>
        /// Result of one Focus112 build: name strings, string arrays, damage figures and wall
        /// readings, match flags, counters and three lists that start empty. The three arrays have
        /// no initializer and stay null until set.
        /// </summary>
        [Serializable]
        private sealed class Focus112Build
        {
            public string name; public string ally; public string classWeapon; public string runId; public string outcome;
            public string[] chosen; public string[] orbitals; public string[] actualAllies;
            /// <summary>
            /// ratio is stored beside rawDamage and effectiveDamage but is not computed from them
            /// in this type.
            /// </summary>
            public float rawDamage; public float effectiveDamage; public float ratio; public float startWall; public float endWall; public float resultWall; public float hubWall; public float combatSeconds;
            public bool rosterMatched; public bool damageMatched; public bool liveLevelsPreserved; public bool hasResult; public bool naturalHub; public bool contextCleared;
            public int frames; public int maxPopulation; public int victories; public int deaths; public int allyShots;
            public List<string> observedWeapons = new List<string>(); public List<string> observedSpecials = new List<string>(); public List<float> allyDamages = new List<float>();
        }

        /// <summary>
        /// One text measurement sample with width, preferredWidth, gap and a fits flag. fits is
        /// stored and is not derived from the numbers here.
        /// </summary>
        [Serializable]
        private sealed class Readability116Sample { public string kind; public string name; public string text; public int frame; public float width; public float preferredWidth; public float gap; public bool fits; }

        /// <summary>
        /// Two lists of PortLevel, neither initialized, so both are null until assigned.
        /// </summary>
        [Serializable]
        private sealed class Focus112Levels
        {
            public List<PortLevel> weapons;
            public List<PortLevel> allies;
        }

        /// <summary>
        /// Path, sha256, copySha256 and archive strings for one file. Focus112Proof uses this type
        /// for both its sources and its guardedSaves lists.
        /// </summary>
        [Serializable]
        private sealed class Focus112File
        {
            public string path; public string sha256; public string copySha256; public string archive;
        }

        /// <summary>
        /// One Focus112 click: firstHit and handler strings, family strings from before and after
        /// the click, the frame, the x and y position, and the matched and navigation flags.
        /// </summary>
        [Serializable]
        private sealed class Focus112Click
        {
            public string name; public string firstHit; public string handler;
            public string beforeFamily; public string afterFamily;
            public int frame; public float x; public float y;
            public bool matched; public bool navigation;
        }

        /// <summary>
        /// Per-frame Focus112 sample of screen, modal and mode strings, stage and kill counts, wall
        /// and combat times, health and apex readings, and enable flags.
        /// </summary>
        [Serializable]
        private sealed class Focus112Frame
        {
            public string file; public string screen; public string modal; public string mode;
            public int frame; public int stage; public int kills;
            public float wall; public float combatSeconds; public float health; public float apex;
            public bool combat; public bool coreEnabled; public bool appEnabled;
        }

        /// <summary>
        /// One Focus112 action with its id, frame, wall time, before and after values, and accepted
        /// and target flags.
        /// </summary>
        [Serializable]
        private sealed class Focus112Action
        {
            public string id; public int frame; public float wall;
            public float before; public float after; public bool accepted; public bool target;
        }

        /// <summary>
        /// Main Focus112 summary record, holding screen size, source locations, many state-string
        /// snapshots, flags, counters and lists. version, route, readabilityVersion116 and policy
        /// carry fixed defaults, outcome, error and lastNotice start empty, and navigationReadOnly
        /// starts true.
        /// </summary>
        [Serializable]
        private sealed class Focus112Proof
        {
            public int width; public int height; public string profile; public string sourceDirectory; public string sourceProfile;
            public string initialStateJson; public string finalStateJson; public string reloadedStateJson;
            public string finalProfileJson; public string reloadedProfileJson;
            public string initialChronicleJson; public string finalChronicleJson; public string reloadedChronicleJson;
            public string initialJournalValues; public string finalJournalValues; public string reloadedJournalValues;
            public string finalJournalJson; public string reloadedJournalJson;
            public string initialDigJson; public string finalDigJson; public string reloadedDigJson;
            public string initialTrail; public string finalTrail; public string reloadedTrail;
            public string initialOfflineOffer; public string finalOfflineOffer;
            public string failureStateJson; public string configChronicleJson; public string terminalChronicleJson;
            public bool completed; public bool goalReached; public bool budgetLimited; public bool death;
            public bool copyMatched; public bool earnedBaselineMatched; public bool inputIsolated; public bool enabledNativeUpdates;
            public bool standardConfig; public bool cosmeticPreserved; public bool resultSeen; public bool naturalHub;
            public bool profileBeforeReloadMatches; public bool profileAfterReloadMatches;
            public bool journalReadyBeforeReload; public bool journalReadyAfterReload;
            public bool journalBytesReloadMatched; public bool journalValuesReloadMatched; public bool chronicleReloadMatched;
            public bool earnedReloadMatched; public bool digReloadMatched; public bool trailReloadMatched; public bool receiptMatched;
            /// <summary>
            /// readabilityVersion116 is a fixed 116 stored beside the readability116 list, which
            /// starts empty.
            /// </summary>
            public int readabilityVersion116 = 116; public List<Readability116Sample> readability116 = new List<Readability116Sample>();
            public bool modeBitMatched; public bool stageBitsPreserved; public bool sourceUnchanged; public bool existingSavesUnchanged;
            public bool restored; public bool objectsDestroyed; public bool stateRestored; public bool servicesRestored;
            public bool screenRestored; public bool inputRestored; public bool enabledRestored; public bool savePathRestored;
            public bool accessCacheRestored; public bool journalNoticeRestored; public bool pendingNoticeCacheRestored; public bool onboardingRestored;
            public bool coroutinesDrained; public bool draftCancelMatched; public bool twoBuildsMatched; public bool normalRosterRestored;
            public bool focusRestored;
            public int saveFailures; public int runtimeExceptions; public int combatFrames; public int acceptedSkills; public int apexCalls;
            public int victories; public int deaths; public int bossSpawns; public int bossKills; public int initialModeVictories; public int finalModeVictories;
            public float wallSeconds; public float resultWall; public float naturalHubWall; public float firstCombatTimer; public float lastCombatTimer;
            public int captureRequested; public int captureWritten;
            public int version = 112; public string route = "focus-hunt112-only";
            /// <summary>
            /// Like the other policy fields, this is a default text set at construction and not
            /// read in this file.
            /// </summary>
            public string policy = "Only the earned107 six-file family plus its two reports is a source. A new byte-identical GUID profile is used. Core.Update and App.Update own all native combat and service ticks. Native Notice, CombatEvent and Chronicle Changed callbacks are bound as in the application. Buttons use the first EventSystem raycast and ExecuteEvents. The position-aware bot uses only native keyboard movement, skills, targeting and naturally ready Apex. No physical keyboard claim, purchases, offline claims, combat/state/HP/spawn/timer/charge fixtures or reflected ticks. Two different owned loadouts in the same Stage25, then one ordinary exit. A real bossResult and its natural four-second VictoryReturn are required for a victory result-flow claim. Death/bounded exit remain honest outcomes. Native autosave remains enabled. Final explicit checkpoint and reload are named operations; navigation must not write profile-family bytes.";
            public string outcome = ""; public string error = ""; public string lastNotice = "";
            /// <summary>
            /// navigationReadOnly starts true, so it reads true for any run that never sets it, and
            /// code that detects a write must clear it. builds starts as an empty list.
            /// </summary>
            public bool navigationReadOnly = true; public List<Focus112Build> builds = new List<Focus112Build>();
            public List<Focus112File> sources = new List<Focus112File>(); public List<Focus112File> guardedSaves = new List<Focus112File>();
            public List<Focus112Click> clicks = new List<Focus112Click>(); public List<Focus112Frame> frames = new List<Focus112Frame>();
            public List<Focus112Action> actions = new List<Focus112Action>(); public List<string> notices = new List<string>();
            public List<string> events = new List<string>(); public List<string> profileFiles = new List<string>(); public List<string> newReceipts = new List<string>();
        }
    }
}
