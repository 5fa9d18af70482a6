/*
 * Defines the nested record types in which PortApp keeps the results of its proof runs: flags,
 * counters, coordinates, UV rectangles, file names, hashes and JSON snapshots. The records are
 * grouped by run: replay 165, roster poses and animation, roster temporal traces, wave 29, rest,
 * shutdown 125 and start 170. Root records own lists of per-pose, per-sample, per-sequence,
 * per-frame or per-locale entries, and Start170Locale owns its Start170Label rows, so one root
 * object carries the whole nested result. Every List field starts as an empty instance and outcome
 * strings start at non-success values, so a record that is created but never filled still
 * serializes as a complete object. Types marked [Serializable] can be walked by Unity
 * serialization; fields marked [NonSerialized], and the dictionary, stay out of that output.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Replay165Proof
        {
            /// <summary>
            /// version matches the 165 in the class name and in the route value, so a serialized
            /// record still identifies its run once the type name is no longer attached.
            /// </summary>
            public int version = 165;
            public string route = "result-replay165-only";
            /// <summary>
            /// route and expectedResource are fixed identifiers stored with every record; changing
            /// the run number means updating them together with version so the three stay
            /// consistent.
            /// </summary>
            public string expectedResource = "Result165Expected";
            /// <summary>
            /// Both error slots start as empty strings, not null, so they can be read before any
            /// failure is recorded without a null guard.
            /// </summary>
            public string error = "";
            public string captureError = "";
            /// <summary>
            /// Defaults to true, so a record that is never written to reports the bypass; only an
            /// explicit assignment of false records otherwise.
            /// </summary>
            public bool entryBypassesOfflineModal = true;
            /// <summary>
            /// Free text stored inside the serialized record as a statement of the run's scope;
            /// nothing in these records checks or enforces it, so editing it changes no behaviour.
            /// </summary>
            public string policy = "UI replay of one stored real164 death, not new Death/settlement. Exact6source/fourcopies before native StartJourney; only pending-offer/timestamp entry delta, no offline claim/WelcomeResume proof. Core/App/physical input parked, no GameState/HP/currency/position/spawn/death fixture/hunt/purchase/claim/skill. Actual ShowResult(false) once;11transient locales compare22 independent literals. Actual glyphquad/bounds fit, existing720/207/68/floor63 numbers/Return source. DE/EN/JA result+returnedhub only; one firsthit Return, inactive ExitCombat bool not exposed. No Store/font/rect shrink/wholegrammar/hardware/shutdown-fix claim. Full host/state/services/cache/input/language/source/normalguards restores and partial-safe drain.";
            /// <summary>
            /// These four lists reuse entry types from the 150-, 160- and 162-numbered record
            /// families rather than declaring 165-specific ones.
            /// </summary>
            public List<Build160Input> sources = new List<Build160Input>();
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            /// <summary>
            /// The 165-specific entry lists: locale samples, frames and readiness checks each have
            /// their own type.
            /// </summary>
            public List<Replay165LocaleSample> localeSamples = new List<Replay165LocaleSample>();
            public List<Replay165Frame> frames = new List<Replay165Frame>();
            public List<Replay165Readiness> readiness = new List<Replay165Readiness>();
            public List<Claim162Pointer> pointers = new List<Claim162Pointer>();
            /// <summary>
            /// Plain strings kept in insertion order; a List allows duplicates, so the same notice
            /// can appear more than once.
            /// </summary>
            public List<string> notices = new List<string>();
        }

        /// <summary>
        /// One checked pose: the identity and screenshot it belongs to, the sheet cell by row and
        /// column, the UV rectangle actually read, and whether it matched. With all defaults in
        /// place (null strings, cell 0,0, a zero Rect, false) an unfilled entry reads as an
        /// unmatched cell 0,0.
        /// </summary>
        [Serializable]
        private sealed class RosterPoseProof
        {
            public string identity;
            public string screenshot;
            public int row;
            public int column;
            /// <summary>
            /// Rect serializes as x, y, width and height; an all-zero Rect is what an entry holds
            /// when this field is never assigned.
            /// </summary>
            public Rect actualUv;
            public bool matched;
        }

        [Serializable]
        private sealed class RosterAnimationProof
        {
            /// <summary>
            /// The only field in this record that defaults to true; every other flag starts false
            /// and must be set to record a positive result.
            /// </summary>
            public bool allyHitDeathNotInvented = true;
            public bool actualAllyProjectiles;
            public bool instantRetiredAllyShots;
            public bool actualBossContact;
            public bool actualBossHpDrop;
            public bool actualBossDefeat;
            public bool actualDefeatModal;
            public bool finalDefeatFrame;
            public bool restored;
            /// <summary>
            /// Counters start at zero and are independent of the flags above; nothing ties, for
            /// example, allySignals to actualAllyProjectiles, so each must be set on its own.
            /// </summary>
            public int allySignals;
            public int allyShotsBeforeRetirement;
            public int defeatSignals;
            /// <summary>
            /// Descriptive text carried with the record; it limits what the flags mean (allies have
            /// no HP or death rules) but is not read by any logic in these records.
            /// </summary>
            public string purpose = "Synthetic authored-pose coverage plus separate actual Core event-path checks. Ally hit/defeat are atlas previews only; allies have no HP/death rules.";
            /// <summary>
            /// A fixed three-element array created at construction; its order is part of the stored
            /// record, and it keeps three entries unless this initializer changes.
            /// </summary>
            public string[] identities = new[] { "ally-crazymen", "ally-thunder", "boss-00" };
            public List<RosterPoseProof> poses = new List<RosterPoseProof>();
        }

        /// <summary>
        /// Same fields and defaults as RosterPoseProof but a distinct type, so the expansion
        /// proof's pose list cannot take entries built for the animation proof, or the reverse.
        /// </summary>
        [Serializable]
        private sealed class RosterExpansionPose
        {
            public string identity;
            public string screenshot;
            public int row;
            public int column;
            public Rect actualUv;
            public bool matched;
        }

        /// <summary>
        /// Root record of the roster expansion run: purchase, slot, stage, shot and boss-event
        /// flags, three counters, a boss name and a pose list.
        /// </summary>
        [Serializable]
        private sealed class RosterExpansionProof
        {
            public bool nativeElaraPurchase;
            public bool nativeAlissaPurchase;
            public bool slotMapping;
            public bool stageTwoSelected;
            public bool actualElaraAndAlissaShots;
            public bool sameTickRetirement;
            public bool actualEmberContact;
            public bool actualEmberHpDrop;
            public bool actualEmberDefeat;
            /// <summary>
            /// actualResultOverlay and finalResultFrame are separate flags, so the overlay can be
            /// recorded as reached while the final frame check is still false.
            /// </summary>
            public bool actualResultOverlay;
            public bool finalResultFrame;
            public bool restored;
            /// <summary>
            /// All three counters start at zero; defeatSignals is a count, so a value above one is
            /// representable and not collapsed into actualEmberDefeat.
            /// </summary>
            public int shotsBeforeRetirement;
            public int allySignals;
            public int defeatSignals;
            public string[] identities = new[] { "ally-crazybitch", "ally-yumi", "boss-01" };
            /// <summary>
            /// bossName has no initializer and stays null until assigned, unlike purpose and
            /// identities, which are set at construction.
            /// </summary>
            public string bossName;
            /// <summary>
            /// The purpose text speaks of sixty authored UV previews; nothing in the type fixes the
            /// poses list to that length, so its count is whatever has been added.
            /// </summary>
            public string purpose = "Isolated debug-resource fixture. Sixty authored UV previews are separate from actual Core ally shots and Stage 2 boss events. Allies have no HP/death rules; their hit and defeat rows are previews only.";
            public List<RosterExpansionPose> poses = new List<RosterExpansionPose>();
        }

        /// <summary>
        /// One rendered-frame sample of a temporal trace. It stores the source position, the
        /// transformed foot position with its error, the sheet cell shown next to the walk column
        /// expected, the flip state, and both the actual and the expected UV rectangle, so each
        /// sample carries both sides of its comparison with uvMatch as the stored verdict.
        /// </summary>
        [Serializable]
        private sealed class RosterTemporalSample
        {
            public float seconds;
            public float deltaMs;
            public float sourceX;
            public float sourceY;
            public float footX;
            public float footY;
            public float footError;
            public int row;
            public int column;
            public int expectedWalkColumn;
            public bool flip;
            public bool uvMatch;
            public Rect actualUv;
            public Rect expectedUv;
        }

        /// <summary>
        /// One trace of an identity performing an action, with its samples, the columns seen and
        /// their times, summary limits such as the largest gap and largest foot error, and status
        /// flags. The same type serves plain traces and evidence traces; proof roots keep them in
        /// separate lists.
        /// </summary>
        [Serializable]
        private sealed class RosterTemporalSequence
        {
            public string identity;
            public string action;
            public string pass;
            public string status;
            public int targetRow;
            public float eventAt;
            public float maxGapMs;
            public float maxFootError;
            public float acceptedCycleMaxGapMs;
            /// <summary>
            /// These two fields are [NonSerialized]: they live only in memory, are left out of
            /// Unity serialization and read as 0 on any copy rebuilt from serialized data.
            /// </summary>
            [NonSerialized] public int expectedColumn;
            [NonSerialized] public float cycleMaxGapMs;
            /// <summary>
            /// clockMatches is the one flag in this record that defaults to true; all the others
            /// start false.
            /// </summary>
            public bool clockMatches = true;
            public bool coreMoved;
            public bool returnedAfterAttack;
            public bool missingPicture;
            public bool skippedWithDenseFrames;
            public bool gapInsideAttempt;
            public bool interruptedRow;
            /// <summary>
            /// columns and columnTimes are two independent lists; nothing in the type keeps their
            /// lengths equal, so code pairing them by index has to check both counts.
            /// </summary>
            public List<int> columns = new List<int>();
            public List<float> columnTimes = new List<float>();
            public List<RosterTemporalSample> samples = new List<RosterTemporalSample>();
            public List<string> screenshots = new List<string>();
        }

        /// <summary>
        /// Root record of the roster temporal run, holding native-event flags for the trace pass
        /// and the evidence pass, PNG counters, the fixed core step, three outcome strings and the
        /// two sequence lists.
        /// </summary>
        [Serializable]
        private sealed class RosterTemporalProof
        {
            /// <summary>
            /// The native* flags and the evidence* flags are stored separately; one being true says
            /// nothing about its counterpart.
            /// </summary>
            public bool nativePurchases;
            public bool nativeMovementClick;
            public bool nativeAllyFires;
            public bool sameTickRetirement;
            public bool nativeBossContact;
            public bool evidenceMovementClick;
            public bool evidenceAllyFires;
            public bool evidenceBossContact;
            public bool restored;
            public int movementChargesSpent;
            public int shotsBeforeRetirement;
            /// <summary>
            /// arenaPngCount and arenaPngWritten are kept apart, so a shortfall of written files
            /// against the count stays visible in the record.
            /// </summary>
            public int arenaPngCount;
            public int arenaPngWritten;
            public string captureError;
            public string purpose = "Isolated Stage 2 debug-resource fixture: native CanvasClick/MovePlayer/MoveEnemies, AllyFired and same-tick projectile retirement, real boss contact. Core movement/projectiles use a fixed 0.016-second fixture step per rendered frame; measured render times remain real unscaled time. RawImage UV and transformed feet sampled after LateUpdate; no ally HP/death claim.";
            /// <summary>
            /// Per the purpose text, Core advances by this fixed step once per rendered frame: 60
            /// rendered frames move Core by 60 × 0.016 = 0.96 seconds, however long those frames
            /// actually took.
            /// </summary>
            public float fixedCoreStepSeconds = 0.016f;
            /// <summary>
            /// All three outcomes start as non-success values (aborted, skipped, aborted), so a run
            /// that stops before writing them serializes as not passed.
            /// </summary>
            public string traceOutcome = "aborted";
            public string evidenceOutcome = "skipped";
            public string outcome = "aborted";
            /// <summary>
            /// Same element type in both lists; sequences holds the trace pass and
            /// evidenceSequences the evidence pass, and an entry belongs to exactly the list it was
            /// added to.
            /// </summary>
            public List<RosterTemporalSequence> sequences = new List<RosterTemporalSequence>();
            public List<RosterTemporalSequence> evidenceSequences = new List<RosterTemporalSequence>();
        }

        /// <summary>
        /// Per-stage timing summary: tick count, smallest and largest step, summed core step, the
        /// combat timer at start and end, and a flag for whether they agree.
        /// </summary>
        [Serializable]
        private sealed class Wave29Clock
        {
            public int stage;
            public int ticks;
            /// <summary>
            /// minDt starts at 100 rather than 0, because a running minimum seeded with 0 could
            /// never fall to a real step; maxDt starts at 0 for the same reason in reverse. A first
            /// step of 0.016 would replace both.
            /// </summary>
            public float minDt = 100f;
            public float maxDt;
            /// <summary>
            /// ticks starts at 0, so an average taken as coreDtSum / ticks needs a zero check; for
            /// example 100 ticks summing 1.6 give 0.016.
            /// </summary>
            public float coreDtSum;
            public float combatTimerStart;
            public float combatTimerEnd;
            public bool matchesCombatTimer;
        }

        /// <summary>
        /// One metadata use of an authored sheet cell in a given role: identity, role, legacy ID
        /// and stage, the cell by row and column, both uv and flippedUv, the foot pivot, and two
        /// validity flags.
        /// </summary>
        [Serializable]
        private sealed class Wave29RoleUse
        {
            public string identity;
            public string role;
            public string legacyId;
            public int stage;
            public int row;
            public int column;
            public Rect uv;
            public Rect flippedUv;
            /// <summary>
            /// Vector2 defaults to (0, 0), so an unassigned pivot is indistinguishable from a real
            /// pivot at the origin unless validFoot is consulted.
            /// </summary>
            public Vector2 footPivot;
            public bool sameSheet;
            public bool validFoot;
        }

        /// <summary>
        /// A third pose type with the same fields as RosterPoseProof and RosterExpansionPose;
        /// keeping it separate stops wave 29 pose lists from mixing with the roster proofs.
        /// </summary>
        [Serializable]
        private sealed class Wave29Pose
        {
            public string identity;
            public string screenshot;
            public int row;
            public int column;
            public Rect actualUv;
            public bool matched;
        }

        /// <summary>
        /// Native boss-event checks for one stage: which picture index and slot were used, whether
        /// the boss was selected, spawned, touched, lost HP, showed its hit row, and which result
        /// stages were reached.
        /// </summary>
        [Serializable]
        private sealed class Wave29BossProof
        {
            public int stage;
            public int imageIndex;
            public int slot;
            public int defeatSignals;
            public string name;
            public string identity;
            public bool selected;
            public bool nativeSpawn;
            public bool contact;
            public bool hpDrop;
            public bool hitRow;
            /// <summary>
            /// singleDefeat is a flag while defeatSignals is a count; both are stored so a count
            /// other than one can be seen beside the verdict.
            /// </summary>
            public bool singleDefeat;
            public bool resultOverlay;
            public bool earlyResult;
            public bool finalResult;
        }

        /// <summary>
        /// Checks for one species that appears both as an ally and as a boss at the same time:
        /// native events for each side, whether pictures, rows and scale differ, foot errors for
        /// both, and their screen separation.
        /// </summary>
        [Serializable]
        private sealed class Wave29SharedRoleProof
        {
            public string identity;
            public string allyId;
            public string bossName;
            public bool nativeAllyFire;
            public bool nativeBossHit;
            public bool distinctPictures;
            public bool distinctRows;
            public bool distinctScale;
            public bool groundBound;
            /// <summary>
            /// ambiguous defaults to false like every flag here, so an unfilled record does not
            /// report ambiguity.
            /// </summary>
            public bool ambiguous;
            public int allyRow;
            public int bossRow;
            public float allyFootError;
            public float bossFootError;
            public float screenSeparation;
        }

        /// <summary>
        /// One stage and slot check against the catalog: the name and animation key, and whether it
        /// is indexed, expected, available as a resource and as a result frame, and mapped.
        /// </summary>
        [Serializable]
        private sealed class Wave29SlotCheck
        {
            public int stage;
            public int slot;
            public string catalogName;
            public string animationKey;
            public bool nameIndexed;
            public bool slotExpected;
            public bool resourceAvailable;
            public bool resultFrameAvailable;
            public bool mapped;
        }

        /// <summary>
        /// Flags and names for the two alias cases, Nessie and Kael, covering purchase, fire, rows,
        /// ground binding, coexistence with Ember, and Kael's selection, spawn, contact, hit and
        /// result stages.
        /// </summary>
        [Serializable]
        private sealed class Wave29AliasProof
        {
            public bool nessiePurchased;
            public bool nessieFired;
            public bool nessieAttackRow;
            public bool nessieGroundBound;
            public bool nessieEmberCoexistence;
            public bool emberNativeHit;
            public bool emberHitRow;
            public bool kaelSelected;
            public bool kaelSpawned;
            public bool kaelContact;
            public bool kaelHit;
            public bool kaelHitRow;
            public bool kaelSingleDefeat;
            public bool kaelEarlyResult;
            public bool kaelFinalResult;
            public string nessieIdentity;
            public string kaelName;
            public string kaelIdentity;
            public int kaelDefeatSignals;
        }

        /// <summary>
        /// Links one evidence cycle's 0 and 3 captures: the two file names, whether each was
        /// captured, the attempt count, a gap-or-reset flag and the accepted verdict. The wave 29
        /// purpose text requires both files to share one uninterrupted attempt ID, and cycleId
        /// holds that ID once for the pair.
        /// </summary>
        [Serializable]
        private sealed class Wave29EvidencePair
        {
            public string identity;
            public string action;
            public string cycleId;
            public string zeroFile;
            public string threeFile;
            /// <summary>
            /// starts counts attempts as an int; with gapOrReset and accepted stored beside it, a
            /// pair with several starts keeps both its count and its verdict.
            /// </summary>
            public int starts;
            public bool zeroCaptured;
            public bool threeCaptured;
            public bool gapOrReset;
            public bool accepted;
            public float acceptedCycleMaxGapMs;
        }

        /// <summary>
        /// Root record of the wave 29 run: top-level flags, shot and signal counters, async and PNG
        /// counts, the outcome, and lists of poses, role uses, traces, evidence pairs, clocks,
        /// bosses and slot checks, plus one shared-role and one alias record.
        /// </summary>
        [Serializable]
        private sealed class Wave29Proof
        {
            public bool sharing;
            public bool nativePurchases;
            public bool allyMovementClick;
            public bool actualTwoAllyFires;
            public bool sameTickRetirement;
            public bool attackRows;
            public bool allTemporal;
            public bool restored;
            public int allyShots;
            public int allySignals;
            /// <summary>
            /// asyncRequested and asyncWritten are separate counters, so requests still pending or
            /// lost stay visible as the difference.
            /// </summary>
            public int asyncRequested;
            public int asyncWritten;
            public int eventPngs;
            public int aliasPngs;
            public int authoredPngs;
            public string captureError;
            /// <summary>
            /// Long scope text stored with the record, naming the shared sheets, the aliases, the
            /// trace and evidence counts and the tick rule; it is not parsed, so editing it changes
            /// no behaviour.
            /// </summary>
            public string purpose = "Isolated debug-resource fixture. Two new shared 20-pose creature sheets provide 40 unique authored frames and 80 ally/boss metadata uses. Existing Ember and Kael sheets also alias their matching Nessie and Stage 7/22 roles. Ally hit/defeat rows are authored previews only; Core has no ally HP/death rule. Native Stage 1 ally shots, shared-species coexistence and Stage 3/7/14 boss events are separate from previews. Eight screenshot-free temporal traces and four separate native attack evidence cycles invoke CombatTick once per render frame with min(Time.deltaTime,0.1); synchronous stills follow completed cycles. Evidence 0/3 files must share one uninterrupted attempt ID. Controlled placement/spawn guards are not organic progression. Stage 18/22 are indexed resource/result checks, not native combat replays.";
            /// <summary>
            /// Starts as aborted, so the record reports failure unless a result is written.
            /// </summary>
            public string outcome = "aborted";
            public List<Wave29Pose> poses = new List<Wave29Pose>();
            public List<Wave29RoleUse> roleUses = new List<Wave29RoleUse>();
            public List<RosterTemporalSequence> temporal = new List<RosterTemporalSequence>();
            public List<RosterTemporalSequence> evidenceTemporal = new List<RosterTemporalSequence>();
            /// <summary>
            /// [NonSerialized] and a Dictionary, so it is never written out. RosterTemporalSequence
            /// does not override Equals or GetHashCode, so keys match by reference: a lookup must
            /// use the same instance that was stored, and a copy rebuilt from serialized data finds
            /// nothing.
            /// </summary>
            [NonSerialized] public Dictionary<RosterTemporalSequence, Wave29EvidencePair> evidenceBySequence = new Dictionary<RosterTemporalSequence, Wave29EvidencePair>();
            /// <summary>
            /// evidencePairs is the serialized list of pairs; the dictionary above is the in-memory
            /// index from sequence to pair.
            /// </summary>
            public List<Wave29EvidencePair> evidencePairs = new List<Wave29EvidencePair>();
            public List<Wave29Clock> clocks = new List<Wave29Clock>();
            public List<Wave29BossProof> bosses = new List<Wave29BossProof>();
            public List<Wave29SlotCheck> slotChecks = new List<Wave29SlotCheck>();
            /// <summary>
            /// Both sub-records are created at construction, so sharedRole and aliases are never
            /// null on a fresh Wave29Proof.
            /// </summary>
            public Wave29SharedRoleProof sharedRole = new Wave29SharedRoleProof();
            public Wave29AliasProof aliases = new Wave29AliasProof();
            public List<string> temporalFiles = new List<string>();
        }

        /// <summary>
        /// Root record of the rest run: completion and restore flags, input checks for keyboard and
        /// mouse, storage, reload and profile flags, motion observations, save and async counters,
        /// screen size, minimum sizes, captures and motion samples.
        /// </summary>
        [Serializable]
        private sealed class SavannaRestProof
        {
            public bool completed;
            public bool restored;
            public bool inputRestored;
            public bool servicesRestored;
            public bool artReady;
            public bool freshLocked;
            public bool keyboardRoof;
            public bool keyboardRing;
            public bool mouseRoof;
            public bool mouseRing;
            public bool cancelRestored;
            public bool storageRollback;
            public bool retrySaved;
            public bool reloadStable;
            public bool profileSeparated;
            public bool coreUnchanged;
            public bool focusNavigation;
            public bool stoneMotionObserved;
            public bool roofSettleObserved;
            /// <summary>
            /// saveFailures starts at zero and is a count, so several failures in one run are kept
            /// rather than folded into a flag.
            /// </summary>
            public int saveFailures;
            public int asyncRequested;
            public int asyncWritten;
            public int width;
            public int height;
            /// <summary>
            /// Both minimums start at 0, so until measured they read as zero pixels, not as
            /// unknown.
            /// </summary>
            public float minimumCriticalFontPixels;
            public float minimumButtonHeightPixels;
            public string purpose = "Isolated manual Journey profiles and native boss kill/victory with explicit 1HP boss fixtures. Actual native UI raycasts, pointer drag handlers, Selectable submit/navigation and the same keyboard-work handlers; no physically injected keyboard, naturally earned victory or complete temporal-quality claim.";
            /// <summary>
            /// Starts as an empty string, unlike the string fields in most other records here, so
            /// it is never null on a fresh record.
            /// </summary>
            public string captureError = "";
            public List<string> captures = new List<string>();
            public List<RestMotionSample> motion = new List<RestMotionSample>();
        }

        /// <summary>
        /// One sampled position of an object at a frame: id, frame number, time as a double, x and
        /// y, and whether the object was active.
        /// </summary>
        [Serializable]
        private sealed class RestMotionSample
        {
            public string objectId;
            public int frame;
            public double time;
            public float x;
            public float y;
            public bool active;
        }

        /// <summary>
        /// Root record of the shutdown 125 run: identity fields, capture name, policy, process and
        /// frame numbers, capture, save, exception and combat counters, paths, initial and final
        /// state JSON, graphics API name, isolation and unchanged flags, and wall time.
        /// </summary>
        [Serializable]
        private sealed class Shutdown125Proof
        {
            /// <summary>
            /// version matches the 125 in the class name and route value.
            /// </summary>
            public int version = 125;
            public string route = "shutdown125-only";
            public string error = "";
            /// <summary>
            /// The capture file name is fixed at construction and carries the same 125 prefix as
            /// version.
            /// </summary>
            public string capture = "125-welcome.png";
            /// <summary>
            /// Scope text stored with the record; it says native exit success is judged outside
            /// this runtime proof, and no field in this record stands for that exit result.
            /// </summary>
            public string policy = "Passive initial Welcome only. The exact scope binds a fresh GUID profile before service construction/Load and an absent own display setting. No normal profile/settings reads or writes requested; no Start/Load/Save/selection/combat APIs, fixture game, UI Automation or injected inputs. Core/App Update remain enabled. Desktop/module/raycaster are deliberately parked until process close, not falsely restored. One native capture fully drained. The external identity-bound CloseMainWindow receipt alone determines native exit success; this runtime proof does not assert a clean shutdown or fix.";
            public int pid;
            public int width;
            public int height;
            /// <summary>
            /// firstFrame and lastFrame start at 0, so a fresh record shows a zero-length frame
            /// range.
            /// </summary>
            public int firstFrame;
            public int lastFrame;
            /// <summary>
            /// captureRequested and captureWritten are kept as two counts; capturesDrained is a
            /// separate flag, so all three can be compared.
            /// </summary>
            public int captureRequested;
            public int captureWritten;
            public int saveFailures;
            public int runtimeExceptions;
            public int combatEvents;
            public string output;
            public string profile;
            public string settingsPath;
            /// <summary>
            /// Initial and final state are kept as JSON strings so they can be compared as text;
            /// stateUnchanged holds the verdict.
            /// </summary>
            public string initialStateJson;
            public string finalStateJson;
            public string graphicsApi;
            public bool completed;
            public bool earlyIsolation;
            public bool settingsIsolated;
            public bool settingsMissing;
            public bool profileMissing;
            public bool stateUnchanged;
            public bool servicesUnchanged;
            public bool welcomeUnchanged;
            public bool normalUpdates;
            public bool inputParked;
            public bool capturesDrained;
            public float wallSeconds;
        }

        /// <summary>
        /// One offer snapshot: seconds as float, kills as int, and every currency amount as a
        /// double.
        /// </summary>
        [Serializable]
        private sealed class Start170Offer
        {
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
        /// One pointer action during a hunt: where it was aimed, stored and observed, click counts
        /// before and after, the first UI hit and handler, and flags for match, movement,
        /// acceptance, actual move and boss spawn.
        /// </summary>
        [Serializable]
        private sealed class Start170Pointer
        {
            public string action;
            public int frame;
            public int hunt;
            /// <summary>
            /// beforeClicks and afterClicks are both stored, so the click delta of one action is
            /// their difference, for example 4 and 5 give one click.
            /// </summary>
            public int beforeClicks;
            public int afterClicks;
            public int observedFrame;
            public float core;
            public float x;
            public float y;
            public float targetX;
            public float targetY;
            /// <summary>
            /// Three coordinate pairs are kept: target, stored and observed; distance is stored as
            /// its own float.
            /// </summary>
            public float storedX;
            public float storedY;
            public float observedX;
            public float observedY;
            public float distance;
            public string firstHit;
            public string handler;
            public bool matched;
            public bool movement;
            public bool accepted;
            public bool actualMove;
            public bool bossSpawned;
        }

        /// <summary>
        /// One combat snapshot at a frame: level, clicks, kills, wall and core time, health and max
        /// health, coins, xp and whether a boss is present.
        /// </summary>
        [Serializable]
        private sealed class Start170CombatObservation
        {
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
        /// One readiness wait for a UI action: its frame range and elapsed time, observation count,
        /// minimum alpha, first hit and handler, readiness flags, and counts of native starts,
        /// victories, deaths, exits and settlements during the wait.
        /// </summary>
        [Serializable]
        private sealed class Start170Readiness
        {
            public string action;
            public string phase;
            public int startFrame;
            public int endFrame;
            public float elapsed;
            public int observations;
            public float minimumAlpha;
            public string firstHit;
            public string handler;
            public bool active;
            public bool buttonInteractable;
            public bool groupsReady;
            public bool firstHitMatched;
            public bool ready;
            public bool abortedNaturalEnd;
            /// <summary>
            /// These counters record native events seen during the wait; abortedNaturalEnd is the
            /// matching flag for a wait that ended that way.
            /// </summary>
            public int nativeStarts;
            public int nativeVictories;
            public int nativeDeaths;
            public int nativeExits;
            public int settlements;
        }

        /// <summary>
        /// One arena readiness sample at a frame, with remaining and capacity, movement count, run
        /// generation, timing, alpha, view, content and buffer sizes, screen point, first hit and
        /// handler, and readiness flags.
        /// </summary>
        [Serializable]
        private sealed class Start170ArenaObservation
        {
            public int frame;
            public int remaining;
            public int capacity;
            public int movementCount;
            public int runGeneration;
            public float elapsed;
            public float core;
            public float minimumAlpha;
            /// <summary>
            /// View, content and buffer sizes are stored as three separate width and height pairs,
            /// so a mismatch between them stays visible.
            /// </summary>
            public float viewWidth;
            public float viewHeight;
            public float contentWidth;
            public float contentHeight;
            public float bufferWidth;
            public float bufferHeight;
            public float screenX;
            public float screenY;
            public string firstHit;
            public string handler;
            public bool contextReady;
            public bool active;
            public bool geometryReady;
            public bool groupsReady;
            public bool inputReady;
            public bool firstHitMatched;
            public bool ready;
        }

        /// <summary>
        /// Arena readiness wait before a click: frame range, planned clicks and movement count, run
        /// generation, target point, expected canvas size, ready, dispatched and aborted flags, and
        /// its samples.
        /// </summary>
        [Serializable]
        private sealed class Start170ArenaReadiness
        {
            public int startFrame;
            public int endFrame;
            public int plannedClicks;
            public int plannedMovementCount;
            public int runGeneration;
            public float elapsed;
            public float targetX;
            public float targetY;
            public float expectedCanvasWidth;
            public float expectedCanvasHeight;
            public bool ready;
            public bool dispatched;
            public bool abortedNaturalEnd;
            public List<Start170ArenaObservation> samples = new List<Start170ArenaObservation>();
        }

        /// <summary>
        /// One hunt in the start 170 run: index and stage, click and kill counts, starts and boss
        /// counts, the native start snapshot, wall and core times, health, coins before, after and
        /// earned in combat, outcome, receipt and end flags.
        /// </summary>
        [Serializable]
        private sealed class Start170Hunt
        {
            public int index;
            public int stage;
            public int startClicks;
            public int endClicks;
            public int kills;
            public int starts;
            public int bossSpawns;
            public int bossKills;
            public int nativeStartFrame;
            public int nativeStartClicks;
            public int nativeStartCapacity;
            public float nativeStartHealth;
            public float nativeStartCore;
            public string nativeStartRam;
            public float startWall;
            public float endWall;
            public float startCore;
            public float endCore;
            public float health;
            public double coinsBefore;
            public double coinsAfter;
            public double combatCoins;
            /// <summary>
            /// outcome starts empty while receipt stays null until assigned.
            /// </summary>
            public string outcome = "";
            public string receipt;
            public bool settled;
            public bool resultSeen;
            public bool naturalHub;
        }

        /// <summary>
        /// One captured frame: file, language, screen and modal names, SHA-256 and archive name,
        /// size, write and confirmation flags, image size, hunt and game counters, position, coins,
        /// enable flags, three error strings and a geometry list.
        /// </summary>
        [Serializable]
        private sealed class Start170Frame
        {
            public string file;
            public string language;
            public string screen;
            public string modal;
            public string sha256;
            public string archiveFile;
            /// <summary>
            /// bytes is a long, so file sizes past the int range can be stored.
            /// </summary>
            public long bytes;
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
            public int liveBosses;
            public int liveOrdinary;
            public bool bossSpawned;
            public float core;
            public float health;
            public float x;
            public float y;
            public double coins;
            public bool combat;
            public bool coreEnabled;
            public bool appEnabled;
            /// <summary>
            /// The three error strings start empty, so each can be read without a null guard before
            /// any error is stored.
            /// </summary>
            public string readError = "";
            public string validationError = "";
            public string archiveError = "";
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }

        /// <summary>
        /// One label check for a locale: the source, rendered and expected text, font, size and
        /// preferred size, font pixels, glyph quad bounds, vertex count, fit flags, glyph lists,
        /// then a second set of fields with the 177 suffix covering paths, ids, materials, stencil
        /// values, rects, quads and rejection reasons.
        /// </summary>
        [Serializable]
        private sealed class Start170Label
        {
            public string name;
            public string source;
            public string rendered;
            public string expected;
            public string font;
            public float width;
            public float height;
            public float preferredWidth;
            public float preferredHeight;
            public float fontPixels;
            public float quadMinX;
            public float quadMaxX;
            public float quadMinY;
            public float quadMaxY;
            public int vertices;
            public bool matches;
            public bool inside;
            public bool fits;
            public bool quadInside;
            public bool glyphsPresent;
            public List<string> glyphCodes = new List<string>();
            public List<string> missingGlyphs = new List<string>();
            /// <summary>
            /// rule177 starts with a fixed text value, so a label never given a rule still reports
            /// this one.
            /// </summary>
            public string rule177 = "old strict label";
            public string textPath177;
            public int textId177;
            public string parentPath177;
            public int parentId177;
            public int currentCardId177;
            public string rootPath177;
            public int rootId177;
            public string canvasPath177;
            public int canvasId177;
            public int parentRootId177;
            public int rootCanvasId177;
            public string textType177;
            public string material177;
            public string shader177;
            public int materialCount177;
            public int popMaterialCount177;
            public int canvasTransformId177;
            public int textTransformId177;
            public int materialId177;
            public int defaultMaterialId177;
            public int rendererMaterialId177;
            public string rendererMaterial177;
            public string rendererShader177;
            public string canvasRenderMode177;
            public string shaderKeywords177;
            public int invalidVertices177;
            public bool recognizedMovement177;
            public bool rawStrictFits177;
            public bool rectQuadInside177;
            public bool scopeKnown177;
            public bool finiteGeometry177;
            public bool completeQuads177;
            public bool preferredHeightFits177;
            public bool strictVertical177;
            public bool parentSafeArea177;
            public bool screenQuadInside177;
            public bool actualCardReference177;
            public bool uniqueThree177;
            public bool cardMarker177;
            public bool cardName177;
            public bool directRoot177;
            public bool directCanvas177;
            public bool overlayCanvas177;
            public bool active177;
            public bool context177;
            public bool knownLayout177;
            public bool noMask177;
            public bool noRectMask177;
            public bool noNestedCanvas177;
            public bool knownMaterial177;
            public bool noCustomClip177;
            public bool emojiPresent177;
            public bool emojiNotReplacing177;
            public bool noOtherMeshModifier177;
            public bool groupsReady177;
            public List<string> activeMeshModifiers177 = new List<string>();
            public List<string> ancestorComponents177 = new List<string>();
            public bool rendererRectClipping177;
            public bool rendererCull177;
            public bool rendererHasPopInstruction177;
            public List<string> rejections177 = new List<string>();
            /// <summary>
            /// parentInset177 is the only float in this record with a nonzero default (4); every
            /// other bound and position starts at 0.
            /// </summary>
            public float parentInset177 = 4f;
            public float rectXMin177;
            public float rectXMax177;
            public float rectYMin177;
            public float rectYMax177;
            public float parentRectXMin177;
            public float parentRectXMax177;
            public float parentRectYMin177;
            public float parentRectYMax177;
            public float safeXMin177;
            public float safeXMax177;
            public float safeYMin177;
            public float safeYMax177;
            public float labelOriginX177;
            public float labelOriginY177;
            public float labelAnchoredX177;
            public float labelAnchoredY177;
            public float labelScaleX177;
            public float labelScaleY177;
            public float cardAnchoredX177;
            public float cardAnchoredY177;
            public float cardWidth177;
            public float cardHeight177;
            public float canvasScale177;
            public float screenWidth177;
            public float screenHeight177;
            public float units177;
            public float pixelOffsetX177;
            public float pixelOffsetY177;
            public float parentQuadMinX177;
            public float parentQuadMaxX177;
            public float parentQuadMinY177;
            public float parentQuadMaxY177;
            public float worldQuadMinX177;
            public float worldQuadMaxX177;
            public float worldQuadMinY177;
            public float worldQuadMaxY177;
            public float screenQuadMinX177;
            public float screenQuadMaxX177;
            public float screenQuadMinY177;
            public float screenQuadMaxY177;
            public float minimumAlpha177;
            public float stencilComp177;
            public float stencil177;
            public float stencilOp177;
            public float stencilReadMask177;
            public float stencilWriteMask177;
            public float colorMask177;
            public float useUiAlphaClip177;
        }

        /// <summary>
        /// One locale pass: code and phase, state and family before and after, frame, same-state
        /// and same-files flags, expectation and pass flags, failure text, run generation,
        /// remaining and capacity, and the checked labels.
        /// </summary>
        [Serializable]
        private sealed class Start170Locale
        {
            public string code;
            public string phase;
            public string beforeState;
            public string afterState;
            public string beforeFamily;
            public string afterFamily;
            public int frame;
            public bool stateSame;
            public bool filesSame;
            public bool exactStateExpected;
            public bool boundNativeRun;
            public bool passed;
            /// <summary>
            /// failure starts empty, so a passed locale keeps an empty failure string instead of
            /// null.
            /// </summary>
            public string failure = "";
            public bool zeroMembership177;
            public int runGeneration;
            public int remaining;
            public int capacity;
            public List<Start170Label> labels = new List<Start170Label>();
        }

        [Serializable]
        private sealed partial class Start170Proof
        {
            /// <summary>
            /// Process identity is stored as pid together with a 64-bit start value; pid alone can
            /// be reused by a later process.
            /// </summary>
            public int pid;
            public long processStartUtcTicks;
            public string commandLine;
            public string logFile;
            public string output;
            public int startJourneyClicks;
            public int returnEquipmentClicks;
            public int localeSelections;
            public float arrivalWaitSeconds;
            public string initialLanguage;
            public string finalLanguage;
            public string initialStoreLanguage;
            public string finalStoreLanguage;
            public string inspectBeforeState;
            public string inspectAfterState;
            public string inspectBeforeFamily;
            public string inspectAfterFamily;
            public string returnBeforeState;
            public string returnAfterState;
            public string returnBeforeFamily;
            public string returnAfterFamily;
            public string zeroCardText;
            public string zeroCardBody;
            public bool freshNative;
            public bool welcomeSeen;
            public bool arrivalSeen;
            public bool arrivalActuallyArrived;
            public bool inspectReadOnly;
            public bool firstPurchaseMatched;
            public bool secondPurchaseMatched;
            public bool exactlyTwoPurchases;
            public bool introCommitted;
            public bool purchaseObserved;
            public bool normalWelcomeJourneyUiProven;
            public bool zeroCardMatched;
            public bool campReturnSeen;
            public bool returnEquipmentReadOnly;
            public bool reloadSwordIntroMatched;
            public bool noAutoArrival;
            public bool localeReadOnly;
            public bool languageRestored;
            public bool storeUnchanged;
            public bool completedFirstPath;
            public int captureReadbacks;
            public int captureWorkers;
            public int captureQueue;
            public string profileSha256;
            public string diskStateJson;
            public string exe;
            public string exeSha256;
            public string displayPath;
            public string languagePath;
            public string normalGuardsPath;
            public string normalGuardsSha256;
            public string normalGuardsFinalSha256;
            public bool readyForClose;
            public bool capturesDrained;
            public bool captureSucceeded;
            public bool writerPathReceiptsAvailable;
            public bool normalGuardsChecked;
            public bool normalGuardsUnchanged;
            public bool fiveServicesOwned;
            /// <summary>
            /// preCombatToolDamage and the other preCombat fields form one snapshot taken before
            /// combat; preCombatStateJson keeps the same moment as JSON.
            /// </summary>
            public float preCombatToolDamage;
            public int width;
            public int height;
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
            public int zeroCostPurchases;
            public int settlements;
            /// <summary>
            /// Call counters for offline claims, skills, purchases, claims and auto calls start at
            /// zero, so a run that never calls them records zero, not null.
            /// </summary>
            public int offlineClaims;
            public int skillCalls;
            public int purchaseCalls;
            public int claimCalls;
            public int autoCalls;
            public float wallSeconds;
            public string startupProfile;
            public string profile;
            public string settingsPath;
            public string lastNotice;
            /// <summary>
            /// State, profile, chronicle, journal, dig and trail are each kept as a final and a
            /// reloaded string with matching hashes, so a change across reload shows up as a text
            /// or hash difference.
            /// </summary>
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
            public bool beginWitnessMatched;
            public bool outcomeMatched;
            public bool sourceJournalPrefixPreserved;
            public string sourceJournal;
            /// <summary>
            /// Unlike the field with this name in Replay165Proof, this one has no initializer and
            /// starts false.
            /// </summary>
            public bool entryBypassesOfflineModal;
            public bool nativeWin;
            public bool nativeDeath;
            public bool boundedExit;
            public bool offlineOfferPreserved;
            public string initialOfflineOffer;
            public string finalOfflineOffer;
            public string reloadedOfflineOffer;
            public string preCombatStateJson;
            public float preCombatHealth;
            public float preCombatMaxHealth;
            public float preCombatAttackSpeed;
            public double totalSpent;
            public double preCombatCoins;
            public bool completed;
            public bool integrityComplete;
            public bool goalReached;
            public bool budgetLimited;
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
            /// <summary>
            /// Restore outcomes are recorded one flag per area, so a partial restore shows exactly
            /// which area failed while restored holds the overall result.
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
        }
    }
}
