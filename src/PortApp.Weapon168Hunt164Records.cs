/*
 * Declares the record types for runs grouped under the prefixes Hunt164, Weapon168, Excavation102
 * and Trail105, plus two helper classes. The record classes hold only public fields and initial
 * values and have no methods. Whatever code fills them decides what the values mean. List fields
 * start as empty lists, so rows can be appended at once. Weapon168Refs is the only type with
 * logic: it records the reference-typed fields of one PortState and the items of each list, and
 * later checks that none were swapped, removed or reordered, allowing one chosen list to grow by
 * exactly one item. DigTileView groups the UI components of one tile.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UDebug = UnityEngine.Debug;
using UApplication = UnityEngine.Application;
using UImage = UnityEngine.UI.Image;
using UText = UnityEngine.UI.Text;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Hunt164Offer
        {
        }

        /// <summary>
        /// Stores one pointer action: the click counts before and after it, the intended target and
        /// stored positions, the position observed afterwards with the distance, and flags for
        /// match, movement and acceptance. Public fields on a [Serializable] class are what Unity's
        /// serializer writes, so rows in the proof's pointers list are saved with it.
        /// </summary>
        [Serializable]
        private sealed class Hunt164Pointer
        {
            public string action, firstHit, handler;
            public int frame, hunt, beforeClicks, afterClicks, observedFrame;
            /// <summary>
            /// Keeps three coordinate pairs apart (x/y, targetX/targetY, storedX/storedY).
            /// observedX/observedY, observedFrame and distance belong to the later observation, not
            /// to the action itself.
            /// </summary>
            public float core, x, y, targetX, targetY, storedX, storedY;
            public float observedX, observedY, distance;
            public bool matched, movement, accepted, actualMove, bossSpawned;
        }

        /// <summary>
        /// Holds one combat sample at a frame: wall time, level, clicks, kills, health against
        /// maxHealth, coins and XP as doubles, and whether a boss was present. Rows collect in
        /// Hunt164Proof.combatObservations.
        /// </summary>
        [Serializable]
        private sealed class Hunt164CombatObservation
        {
            public int frame, level, clicks, kills;
            public float wall, core, health, maxHealth;
            public double coins, xp;
            public bool boss;
        }

        /// <summary>
        /// Holds readiness for one action over the frames from startFrame to endFrame and a count
        /// of observations. It also keeps native start, victory, death, exit and settlement
        /// counters and the lowest alpha in minimumAlpha.
        /// </summary>
        [Serializable]
        private sealed class Hunt164Readiness
        {
            public string action, phase, firstHit, handler;
            public int startFrame, endFrame, observations;
            public int nativeStarts, nativeVictories, nativeDeaths, nativeExits, settlements;
            public float elapsed, minimumAlpha;
            public bool active, buttonInteractable, groupsReady, firstHitMatched, ready, abortedNaturalEnd;
        }

        /// <summary>
        /// Summarises one hunt. It keeps start and end values for clicks, wall time, core and
        /// coins, so differences can be taken between them, along with the outcome, the receipt and
        /// the settlement flags.
        /// </summary>
        [Serializable]
        private sealed class Hunt164Hunt
        {
            public int index, stage;
            public int startClicks, endClicks, kills, starts, bossSpawns, bossKills;
            /// <summary>
            /// The nativeStart* values are a separate set from startClicks, startWall and
            /// startCore, so both sets can be kept side by side. nativeStartRam is stored as text.
            /// </summary>
            public int nativeStartFrame, nativeStartClicks, nativeStartCapacity;
            public float nativeStartHealth, nativeStartCore;
            public string nativeStartRam;
            public float startWall, endWall;
            public float startCore, endCore, health;
            public double coinsBefore, coinsAfter, combatCoins;
            /// <summary>
            /// outcome starts as an empty string rather than null. receipt has no initializer and
            /// stays null until it is set.
            /// </summary>
            public string outcome = "", receipt;
            public bool settled, resultSeen, naturalHub;
        }

        /// <summary>
        /// Describes one captured frame: the written file with its byte count and SHA-256, an
        /// archive copy, the game and UI state at capture time, and the layout geometry rows.
        /// </summary>
        [Serializable]
        private sealed class Hunt164Frame
        {
            public string file;
            public string screen, modal;
            public string sha256;
            public string archiveFile;
            /// <summary>
            /// The three error strings default to empty. A frame that never records an error
            /// therefore serializes them as empty text rather than null.
            /// </summary>
            public string readError = "";
            public string validationError = "";
            public string archiveError = "";
            public long bytes;
            public bool exists, written, completedArtifact, writerConfirmed;
            public int frame, width, height;
            public int hunt, stage, clicks, capacity, kills, sword;
            public int liveBosses, liveOrdinary;
            public bool bossSpawned;
            public float core, health, x, y;
            public double coins;
            public bool combat, coreEnabled, appEnabled;
            /// <summary>
            /// Starts as an empty list, so geometry rows can be added without a null check. Each
            /// frame gets its own list instance.
            /// </summary>
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }

        /// <summary>
        /// Top-level result document for the Hunt164 run. It gathers counters, hashes, JSON and
        /// text snapshots and flags, and owns lists of the records above. Field initializers set
        /// version to 164, the wall budget to 120 seconds and the route, policy and sourceScope
        /// texts, so every new instance starts with them.
        /// </summary>
        [Serializable]
        private sealed class Hunt164Proof
        {
            public int version = 164, width, height;
            public long processStartUtcTicks;
            public int pid;
            public int nativeStarts, nativeExits, nativeVictories, nativeDeaths, bossSpawns, bossKills;
            public int saveFailures, runtimeExceptions;
            public int captureRequested, captureWritten, captureReadbacks, captureWorkers, captureQueue;
            public int zeroCostPurchases, settlements, offlineClaims;
            public int skillCalls, purchaseCalls, claimCalls, autoCalls;
            /// <summary>
            /// budgetSeconds begins at 120 through its initializer, while wallSeconds begins at 0.
            /// </summary>
            public float wallSeconds, budgetSeconds = 120f;
            public string route = "earned-hunt164-only", error = "", captureError = "";
            public string outcome = "", output, startupProfile;
            public string operation = "";
            public string profile, settingsPath, lastNotice;
            public string profileSha256, diskStateJson;
            /// <summary>
            /// policy and sourceScope are fixed descriptive texts stored in every proof beside the
            /// measured values. Editing them changes the serialized proof but none of the fields
            /// that hold results.
            /// </summary>
            public string policy =
                "Exact earned163900 four-file P/B+Journal P/B copy plus two protected Claim reports and manifest. Primary baseline400maxHP/0HP,10capacity/3remaining,370coins/L2XP106/102kills/17buys/2claims; historical Backup250HP is not equivalent. Native Call StartJourney bypasses forced Claim-only offline modal explicitly, only recorded native pending-offer RNG/timestamp deltas whitelisted,0claims. No purchases/claims/skills/Auto/offline rewards or HP/currency/unlock/position/spawn/boss/timer/charge/win fixtures. Only actual native Start event witnesses400HP/10click refill. One Stage1 hunt max120wall seconds, normal App/Core/AI/Spawns/result/VictoryReturn. Finite position-aware first-hit Canvas destination policy max10hardcap/reserve2untilactualboss; no MovePlayer/keyboard/Hold/manualticks/humanfairness claim. Exactly one exclusive native victory/death/exit; completed is bounded integrity, goal only actualbossdefeat+authenticated storedGUID. Final private Load+4services/fullState/journalprefix/source6/normal5/restores/drain. No historical shutdown fix.";
            public string sourceScope =
                "Only exact163 manifest six read-only inputs/four copied family files. Claim proof schema/Primary baseline required; Chronicle source absent, new receipt only native victory.";
            public string exe, exeSha256, commandLine, logFile, displayPath, languagePath;
            public bool readyForClose, capturesDrained, captureSucceeded;
            /// <summary>
            /// Set to false explicitly here. The Weapon168Proof field of the same name has no
            /// initializer and so also starts false.
            /// </summary>
            public bool writerPathReceiptsAvailable = false;
            /// <summary>
            /// These two flags start true on every new proof instead of the bool default of false.
            /// </summary>
            public bool primaryBaselineRequired = true;
            public bool entryBypassesOfflineModal = true;
            public bool normalGuardsChecked, normalGuardsUnchanged, fiveServicesOwned;
            public bool initialSourceDeltaWhitelisted;
            public float preCombatToolDamage;
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public string normalGuardsPath, normalGuardsSha256, normalGuardsFinalSha256;
            public string failureStateJson, failureStatsJson;
            public string initialStateJson, finalStateJson, reloadedStateJson;
            public string finalProfileJson, reloadedProfileJson;
            public string finalChronicle, reloadedChronicle;
            public string finalJournal, reloadedJournal;
            public string finalJournalHash, reloadedJournalHash;
            public string finalDig, reloadedDig, finalTrail, reloadedTrail;
            public string finalProfileHash, reloadedProfileHash;
            public string finalChronicleHash, reloadedChronicleHash;
            public bool noNewPurchases, noNewClaims, noHealingFixture, nativeStartJourneyAccepted;
            public bool beginWitnessMatched, sourcePrimaryMatched, sourceBackupDistinguished;
            public bool outcomeMatched, reachedVictory;
            public bool sourceJournalPrefixPreserved;
            public string sourceJournal, sourceStateJson, sourceBackupStateJson;
            public string sourceNormalRows, sourceWeaponRows, sourceClaimRows;
            public bool copyMatched, sourceBaselineMatched, sourceUnchanged;
            public bool normalWelcomeResumeUiProven;
            public bool nativeWin, nativeDeath, boundedExit, offlineOfferPreserved;
            public string sourceManifest, sourceManifestSha256;
            public string manifestCopySha256, sourceProfile, sourceDirectory;
            public string sourceOfflineOffer, initialOfflineOffer, finalOfflineOffer, reloadedOfflineOffer;
            public string preCombatStateJson;
            public float initialHealth, preCombatHealth, preCombatMaxHealth;
            public float preCombatAttackSpeed;
            public double totalSpent, preCombatCoins;
            public bool completed, integrityComplete, goalReached, budgetLimited;
            public bool earlyIsolation, startupUnused, settingsIsolated, inputIsolated;
            public bool normalUpdates, finiteClicksMatched;
            public bool victoryReceiptMatched, noPostWinHunt, normalExit;
            public bool journalCheckpointReady, journalReloadReady, profileCheckpointMatched;
            public bool profileReloadMatched, fiveServicesReloadMatched;
            public bool existingSavesUnchanged, coroutinesDrained;
            public bool restored, objectsDestroyed;
            public bool stateRestored, originalStateUnchanged, servicesRestored;
            public bool screenRestored, inputRestored, enabledRestored, savePathRestored;
            public bool accessCacheRestored, journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            public bool onboardingRestored, tutorialStateRestored;
            public bool frostStateRestored, reportStateRestored;
            /// <summary>
            /// Typed with Hunt164Input. The matching Weapon168Proof.sources list uses
            /// Weapon168Input.
            /// </summary>
            public List<Hunt164Input> sources = new List<Hunt164Input>();
            /// <summary>
            /// Starts true, unlike the other bool flags, so it stays true unless some code sets it
            /// to false.
            /// </summary>
            public bool geometryMatched = true;
            public List<Hunt164Readiness> readiness = new List<Hunt164Readiness>();
            public List<Hunt164CombatObservation> combatObservations = new List<Hunt164CombatObservation>();
            public List<Hunt164Pointer> pointers = new List<Hunt164Pointer>();
            public List<Build160Transaction> transactions = new List<Build160Transaction>();
            public List<Hunt164Hunt> hunts = new List<Hunt164Hunt>();
            public List<Hunt164Frame> frames = new List<Hunt164Frame>();
            public List<string> notices = new List<string>(), events = new List<string>();
            /// <summary>
            /// Plain string lists for notices, events, profile files and victory receipts, each
            /// created empty.
            /// </summary>
            public List<string> profileFiles = new List<string>(), victoryReceipts = new List<string>();
        }

        /// <summary>
        /// One manifest entry: a source path with its SHA-256, the copy path with its own SHA-256,
        /// and a role label.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Input
        {
            public string path, sha256;
            public string copyTo, copySha256;
            public string role;
        }

        /// <summary>
        /// Manifest holding a scope text, a version, counts of protected inputs and family files,
        /// the source directory and profile, and the list of input entries.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Manifest
        {
            public string scope;
            public int version;
            public int protectedInputs, familyFiles;
            public string sourceDirectory, sourceProfile;
            /// <summary>
            /// Unlike the proof lists, files has no initializer. It is null on a new instance until
            /// it is assigned or filled by deserialization.
            /// </summary>
            public List<Weapon168Input> files;
        }

        /// <summary>
        /// Small record of three flags and a proof hash.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Independent
        {
            public bool safeToClose, completed, goalReached;
            public string proofSha256;
        }

        /// <summary>
        /// Holds seconds, kills and a set of currency amounts, all amounts stored as doubles.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Offer
        {
            public float seconds;
            public int kills;
            public double coins, xp, crystals, dark, runes, souls, divine;
        }

        /// <summary>
        /// Has the same fields as Hunt164Pointer but is declared separately, so the Weapon168 lists
        /// have their own element type. A change to one of the two shapes is not carried over to
        /// the other.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Pointer
        {
            public string action, firstHit, handler;
            public int frame, hunt, beforeClicks, afterClicks, observedFrame;
            public float core, x, y, targetX, targetY, storedX, storedY;
            public float observedX, observedY, distance;
            public bool matched, movement, accepted, actualMove, bossSpawned;
        }

        /// <summary>
        /// Field-for-field copy of Hunt164CombatObservation, used by the Weapon168 proof.
        /// </summary>
        [Serializable]
        private sealed class Weapon168CombatObservation
        {
            public int frame, level, clicks, kills;
            public float wall, core, health, maxHealth;
            public double coins, xp;
            public bool boss;
        }

        /// <summary>
        /// Field-for-field copy of Hunt164Readiness, used by the Weapon168 proof.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Readiness
        {
            public string action, phase, firstHit, handler;
            public int startFrame, endFrame, observations;
            public int nativeStarts, nativeVictories, nativeDeaths, nativeExits, settlements;
            public float elapsed, minimumAlpha;
            public bool active, buttonInteractable, groupsReady, firstHitMatched, ready, abortedNaturalEnd;
        }

        /// <summary>
        /// Field-for-field copy of Hunt164Hunt, including the empty-string default for outcome.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Hunt
        {
            public int index, stage;
            public int startClicks, endClicks, kills, starts, bossSpawns, bossKills;
            public int nativeStartFrame, nativeStartClicks, nativeStartCapacity;
            public float nativeStartHealth, nativeStartCore;
            public string nativeStartRam;
            public float startWall, endWall;
            public float startCore, endCore, health;
            public double coinsBefore, coinsAfter, combatCoins;
            public string outcome = "", receipt;
            public bool settled, resultSeen, naturalHub;
        }

        /// <summary>
        /// Has the same fields and defaults as Hunt164Frame, with one addition, hammerProjectiles.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Frame
        {
            public string file, screen, modal;
            public string sha256, archiveFile;
            public string readError = "", validationError = "", archiveError = "";
            public long bytes;
            public bool exists, written, completedArtifact, writerConfirmed;
            public int frame, width, height, hunt, stage, clicks, capacity;
            public int kills, sword, liveBosses, liveOrdinary;
            public bool bossSpawned;
            public float core, health, x, y;
            /// <summary>
            /// The only field Weapon168Frame has beyond Hunt164Frame.
            /// </summary>
            public int hammerProjectiles;
            public double coins;
            public bool combat, coreEnabled, appEnabled;
            public List<Tutorial132Geometry> geometry = new List<Tutorial132Geometry>();
        }

        /// <summary>
        /// Weapon168 counterpart of Hunt164Proof, with version 168, a 240-second budget and its own
        /// route, policy and scope texts. Beyond the shared fields it adds claim and purchase
        /// flags, RAM text around the claim and purchase, the coin text after the purchase, and a
        /// list of attack witnesses. sourceBackupDistinguished is replaced here by
        /// sourceBackupEquivalent.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Proof
        {
            public int version = 168, width, height;
            public long processStartUtcTicks;
            public int pid;
            public int nativeStarts, nativeExits, nativeVictories, nativeDeaths, bossSpawns, bossKills;
            public int saveFailures, runtimeExceptions;
            public int captureRequested, captureWritten, captureReadbacks, captureWorkers, captureQueue;
            public int zeroCostPurchases, settlements, offlineClaims;
            public int skillCalls, purchaseCalls, claimCalls, autoCalls;
            /// <summary>
            /// Twice the 120-second budget that Hunt164Proof starts with.
            /// </summary>
            public float wallSeconds, budgetSeconds = 240f;
            public string route = "earned-weapon168-only";
            public string error = "", captureError = "";
            public string outcome = "", output, startupProfile;
            public string operation = "";
            public string profile, settingsPath, lastNotice;
            public string profileSha256, diskStateJson;
            public string policy =
                "Exact earned164 six-input/four-family copy; native pending-offer-only entry,0offlineclaims. One real kill_50 UI claim500+token1 then reachable hammer UI purchase1500:1090to1590to90/count2to3/buys17to18/weapons0to1/tool275, HP0 until native Begin400/10. No IOdenial/retry/otherclaims/purchases/skills/Auto/HPcurrencyunlockpositionspawntimerbosswin fixtures. Observe actual native hammer rocket projectile/orbital:base damage50/area50/radius8, no275DPS/hit/explosion attribution. One900p ordinary hunt max240wall seconds, normalAppCore/AI/results;164finiteCanvas-only10clickcap/reserve2untilactualboss. Complete boundeddeath/win/exit distinctfromauthenticVictorygoal. FullState/disk/fiveReload/source6/normal5/hostcache/input/restores/partialdrain; no humanfairness or shutdown-cause claim.";
            public string sourceScope =
                "Only actual164 Primary family and two actual164 reports, six inputs; source-manifest168.json. New Chronicle only actual native victory.";
            public string exe, exeSha256, commandLine, logFile, displayPath, languagePath;
            public bool readyForClose, capturesDrained, captureSucceeded;
            public bool writerPathReceiptsAvailable;
            public bool primaryBaselineRequired = true;
            public bool entryBypassesOfflineModal = true;
            public bool normalGuardsChecked, normalGuardsUnchanged, fiveServicesOwned;
            public bool initialSourceDeltaWhitelisted;
            public float preCombatToolDamage;
            public List<Weapon168Input> sources = new List<Weapon168Input>();
            public List<Manual150Binding> bindings = new List<Manual150Binding>();
            public List<Manual150File> ownedFiles = new List<Manual150File>();
            public List<Manual150Guard> normalGuards = new List<Manual150Guard>();
            public string normalGuardsPath, normalGuardsSha256, normalGuardsFinalSha256;
            public string failureStateJson, failureStatsJson;
            public string initialStateJson, finalStateJson, reloadedStateJson;
            public string finalProfileJson, reloadedProfileJson;
            public string finalChronicle, reloadedChronicle;
            public string finalJournal, reloadedJournal;
            public string finalJournalHash, reloadedJournalHash;
            public string finalDig, reloadedDig, finalTrail, reloadedTrail;
            public string finalProfileHash, reloadedProfileHash;
            public string finalChronicleHash, reloadedChronicleHash;
            /// <summary>
            /// Created empty like the other lists and filled with Weapon168Attack rows.
            /// </summary>
            public List<Weapon168Attack> attackWitnesses = new List<Weapon168Attack>();
            public string purchasedCoinText;
            public bool purchasedCounterSettled, claimMatched, weaponPurchaseMatched;
            public bool claimPurchaseMatched;
            public bool actualHammerAttack, exactlyOnePurchase;
            public bool beginWitnessMatched, sourcePrimaryMatched, sourceBackupEquivalent;
            public bool outcomeMatched, reachedVictory, sourceJournalPrefixPreserved;
            public string sourceJournal, sourceStateJson, sourceBackupStateJson;
            public string sourceNormalRows, sourceWeaponRows, sourceClaimRows;
            /// <summary>
            /// Three text snapshots, named for the points before the claim, after the claim and
            /// after the purchase.
            /// </summary>
            public string beforeClaimRam, afterClaimRam, afterPurchaseRam;
            public bool copyMatched, sourceBaselineMatched, sourceUnchanged;
            public bool exactlyOneClaim, noHealingFixture, normalWelcomeResumeUiProven;
            public bool nativeStartJourneyAccepted;
            public bool nativeWin, nativeDeath, boundedExit, offlineOfferPreserved;
            public string sourceManifest, sourceManifestSha256;
            public string manifestCopySha256, sourceProfile, sourceDirectory;
            public string sourceOfflineOffer, initialOfflineOffer, finalOfflineOffer, reloadedOfflineOffer;
            public string preCombatStateJson;
            public float initialHealth, preCombatHealth, preCombatMaxHealth;
            public float preCombatAttackSpeed;
            public double totalSpent, preCombatCoins;
            public bool completed, integrityComplete, goalReached, budgetLimited;
            public bool earlyIsolation, startupUnused, settingsIsolated, inputIsolated;
            public bool normalUpdates, finiteClicksMatched;
            public bool victoryReceiptMatched, noPostWinHunt, normalExit;
            public bool journalCheckpointReady, journalReloadReady, profileCheckpointMatched;
            public bool profileReloadMatched, fiveServicesReloadMatched;
            public bool existingSavesUnchanged, coroutinesDrained;
            public bool restored, objectsDestroyed;
            public bool stateRestored, originalStateUnchanged, servicesRestored;
            public bool screenRestored, inputRestored, enabledRestored, savePathRestored;
            public bool accessCacheRestored, journalNoticeRestored;
            public bool pendingNoticeCacheRestored;
            public bool onboardingRestored, tutorialStateRestored;
            public bool frostStateRestored, reportStateRestored;
            public bool geometryMatched = true;
            public List<Weapon168Readiness> readiness = new List<Weapon168Readiness>();
            public List<Weapon168CombatObservation> combatObservations = new List<Weapon168CombatObservation>();
            public List<Weapon168Pointer> pointers = new List<Weapon168Pointer>();
            public List<Build160Transaction> transactions = new List<Build160Transaction>();
            public List<Weapon168Hunt> hunts = new List<Weapon168Hunt>();
            public List<Weapon168Frame> frames = new List<Weapon168Frame>();
            public List<string> notices = new List<string>(), events = new List<string>();
            public List<string> profileFiles = new List<string>(), victoryReceipts = new List<string>();
        }

        /// <summary>
        /// One attack record: its identifiers, the frame, core and wall values, position, the
        /// numeric attack parameters (damage, radii, life, speeds, orbital damage) and a
        /// nativeMatched flag.
        /// </summary>
        [Serializable]
        private sealed class Weapon168Attack
        {
            public string id, weaponId, special;
            public int frame;
            public float core, wall, x, y, damage, radius;
            public float areaRadius, life, speed;
            public float projectileSpeed, orbitalDamage;
            public bool nativeMatched;
        }

        /// <summary>
        /// Records one PortState instance and later reports whether that same instance still has
        /// the same reference-typed field values and unchanged list contents. One named list may
        /// have grown by exactly one item. Only identity is compared: value-type and string fields
        /// are left out, and the inner fields of referenced objects are never read.
        /// </summary>
        private sealed class Weapon168Refs
        {
            readonly PortState state;
            /// <summary>
            /// Three arrays share one index: fields[i] was read into refs[i], and rows[i] holds the
            /// items of refs[i] when it is an IList, else null.
            /// </summary>
            readonly System.Reflection.FieldInfo[] fields;
            readonly object[] refs;
            readonly object[][] rows;

            /// <summary>
            /// Builds the snapshot once. List items are copied into new arrays, so later additions
            /// to the live lists leave the stored rows as they were.
            /// </summary>
            public Weapon168Refs(PortState s)
            {
                state = s;
                // GetFields() with no binding flags returns public fields. Value types and strings
                // are dropped, leaving the class, array, list and other reference-typed fields.
                fields = typeof(PortState).GetFields()
                    .Where(f => !f.FieldType.IsValueType && f.FieldType != typeof(string)).ToArray();
                // Captures each field's current object reference, which may be null.
                refs = fields.Select(f => f.GetValue(s)).ToArray();
                // A null value fails the IList test and gets a null row, so it is later checked
                // only for reference equality. Arrays implement IList, so array fields get rows
                // too.
                rows = refs.Select(v => v is IList list ? list.Cast<object>().ToArray() : null)
                    .ToArray();
            }

            /// <summary>
            /// Returns true only when s is the recorded instance, every tracked field still points
            /// at the captured object, and every list keeps its captured items in the same order
            /// with none removed. The list passed as appended must have exactly one more item, and
            /// that extra item is not inspected.
            /// </summary>
            public bool Matches(PortState s, object appended)
            {
                // A different PortState instance fails at once, even if its contents are equal.
                if (!ReferenceEquals(s, state)) return false;
                for (int i = 0; i < fields.Length; i++)
                {
                    var value = fields[i].GetValue(s);
                    // Replacing a field with another object, even an equal one, or with null,
                    // returns false.
                    if (!ReferenceEquals(value, refs[i])) return false;
                    // Non-list fields need only the reference check above.
                    if (rows[i] == null) continue;
                    var list = (IList)value;
                    // Example: a list captured with 3 items passes with 3 items, or with exactly 4
                    // if it is the appended object, provided items 0 to 2 are the same references
                    // in the same order. 2 items fail, as do 4 when the list is not appended, or 3
                    // when it is. The count test runs first through ||, so list[j] is read only
                    // when the list is at least as long as the snapshot.
                    if (list.Count != rows[i].Length + (ReferenceEquals(value, appended) ? 1 : 0)
                        || rows[i].Where((row, j) => !ReferenceEquals(row, list[j])).Any())
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Groups the UI components of one dig tile: a button, two RawImage layers named art and
        /// cover, two Text labels and a PortDigRevealFx. It is not marked Serializable.
        /// </summary>
        private sealed class DigTileView
        {
            public Button button;
            public RawImage art;
            public RawImage cover;
            public Text number;
            public Text marker;
            public PortDigRevealFx reveal;
        }

        /// <summary>
        /// Source record holding a name with the SHA-256 of the source and of its copy. The two
        /// hashes are equal when the copy is byte-identical.
        /// </summary>
        [Serializable]
        private sealed class Excavation102Source
        {
            public string name;
            public string sha256, copiedSha256;
        }

        /// <summary>
        /// A path and its SHA-256, kept for the proof's guardedSaves list.
        /// </summary>
        [Serializable]
        private sealed class Excavation102Guard
        {
            public string path;
            public string sha256;
        }

        /// <summary>
        /// Summary of a prior run: three flags and its profile.
        /// </summary>
        [Serializable]
        private sealed class Excavation102Prior
        {
            public bool completed, restored, sourceUnchanged;
            public string profile;
        }

        /// <summary>
        /// Layout check for one file: text describing status, source, problem, header and message,
        /// pass flags for fit and separation, and measured font, height and retry-button sizes.
        /// </summary>
        [Serializable]
        private sealed class Excavation102Layout
        {
            public string file, status, source, problem, header, found, message;
            public bool warning, inside, textFits, retryInside, notFalseEmpty;
            public bool bandBoardSeparate, messageRetrySeparate, actionsBlocked;
            public float fontPixels, preferredHeight, availableHeight;
            public float retryWidth, retryHeight;
        }

        /// <summary>
        /// Excavation102 result document. version starts at 1 and outcome at "failed", so an
        /// instance that is never updated serializes as a failure with completed false.
        /// </summary>
        [Serializable]
        private sealed class Excavation102Proof
        {
            public int version = 1, width, height;
            public int asyncRequested, asyncWritten, raycasts, coreTicks;
            public int saveFailures, rejectedTile, claimReceiptsBefore, claimReceiptsAfter;
            public bool completed, inputIsolated;
            public string route = "excavation-guard102-only";
            public string outcome = "failed";
            public string error = "", captureError = "";
            /// <summary>
            /// The + pieces are all constant strings, so the field holds one fixed text on every
            /// instance.
            /// </summary>
            public string policy =
                "Exact earned98 five-file copy with two source reports; all five services loaded through " +
                "native Journey. Native synthetic raycast/ExecuteEvents: Graben, Begin, ordinary tiles, Retry, " +
                "Claim and Close. No combat/Core ticks, progression, HP, funding or unlock fixtures. Known " +
                "complete Board and future2/backup/unavailable storage are explicit QA fixtures, not naturally " +
                "dug fossils. A Board-only FileShare.Read handle permits reads/profile commit but denies Board " +
                "replacement. A native Claim against the explicit complete fixture grants its ordinary single " +
                "profile reward, then pending Retry only synchronizes Board. Manual own-file repair is deliberate " +
                "QA action, not product Recovery. No physical input, crash durability, multi-process CAS or " +
                "general Recovery acceptance.";
            /// <summary>
            /// Lists start empty, so sources, guarded saves, files, pointers and layouts can be
            /// appended without null checks.
            /// </summary>
            public List<Excavation102Source> sources = new List<Excavation102Source>();
            public List<Excavation102Guard> guardedSaves = new List<Excavation102Guard>();
            public string sourceDirectory, profile;
            public string originalBoardHash, futureBoardHash;
            public string claimRunId;
            public string claimProfileHashBefore, claimProfileHashAfter;
            public string failedBoardJson, retriedBoardJson;
            public string claimPendingBoardJson, claimReloadBoardJson;
            /// <summary>
            /// Coins, runes and earned amounts before and after the claim, plus the claim reward,
            /// all as doubles.
            /// </summary>
            public double claimCoinsBefore, claimCoinsAfter;
            public double claimRunesBefore, claimRunesAfter;
            public double claimEarnedBefore, claimEarnedAfter;
            public double claimReward;
            public bool referenceLayoutReady, copyMatched, earnedBaselineMatched;
            public bool sourceUnchanged, existingSavesUnchanged, noCombat, nativeBegin;
            public bool normalTileCommitted;
            public bool failedTileExactRollback, failedTileReferencesPreserved;
            public bool noFailedReveal, failedTileStatusVisible, explicitRetryNoAction;
            public bool retryTileCommitted, atomicBackupMatched, futureProtected;
            public bool backupPreview, protectedRetryNoWrite, protectedActionsBlocked;
            public bool noDataProtected, manualRepairAccepted;
            public bool profileUnchangedBeforeClaim, claimProfileCommitted;
            public bool claimBoardPending, pendingActionsBlocked;
            public bool claimRetryNoDuplicate, claimOnlyExpectedProfileChange;
            public bool reloadMatched, objectsDestroyed, restored;
            public bool stateRestored, servicesRestored, screenRestored;
            public bool inputRestored, enabledRestored, savePathRestored;
            public bool accessCacheRestored;
            public List<string> files = new List<string>();
            public List<string> pointers = new List<string>();
            public List<Excavation102Layout> layouts = new List<Excavation102Layout>();
        }

        /// <summary>
        /// Trail105 source record: a name and three hashes, for the source, for what existed before
        /// copying, and for the copy.
        /// </summary>
        [Serializable]
        private sealed class Trail105Source
        {
            public string name;
            public string sha256, beforeCopySha256, copiedSha256;
        }

        /// <summary>
        /// Path and SHA-256 pair, the same shape as Excavation102Guard.
        /// </summary>
        [Serializable]
        private sealed class Trail105Guard
        {
            public string path;
            public string sha256;
        }

        /// <summary>
        /// Prior-run summary flags with its profile and list of profile files. profileFiles starts
        /// as an empty list.
        /// </summary>
        [Serializable]
        private sealed class Trail105Prior
        {
            public bool completed, restored, sourceUnchanged, existingSavesUnchanged, objectsDestroyed;
            public bool copyMatched;
            public string profile;
            public List<string> profileFiles = new List<string>();
        }
    }
}
