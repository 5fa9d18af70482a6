using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Debug = UnityEngine.Debug;
using TextAnchor = UnityEngine.TextAnchor;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarlyBuildRun
        {
            internal void CheckNormalGuards(bool final)
            {
                foreach (PortApp.Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path);
                    string sha256 = null;
                    string error = null;
                    try
                    {
                        if (exists)
                        {
                            sha256 = PortApp.ProgressionSha256(guard.path);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.ToString();
                    }
                    // The first pass stores the pre-run match. The final pass passes only when
                    // both passes matched, so one mismatch in either pass fails the guard.
                    bool matches = PortApp.Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha256, error);
                    if (final)
                    {
                        guard.afterExists = exists;
                        guard.afterSha256 = sha256;
                        guard.afterError = error;
                        guard.matched = guard.beforeMatched && matches;
                    }
                    else
                    {
                        guard.beforeExists = exists;
                        guard.beforeSha256 = sha256;
                        guard.beforeError = error;
                        guard.beforeMatched = matches;
                    }
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = PortApp.ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    PortApp.Early179Proof proof = p;
                    bool unchanged;
                    // All five guards must have matched before the guard file hash is compared;
                    // any other count counts as changed.
                    if (p.normalGuards.Count == 5 && p.normalGuards.All((PortApp.Manual150Guard g) =>
                    {
                        return g.matched;
                    }))
                    {
                        unchanged = p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                    }
                    else
                    {
                        unchanged = false;
                    }
                    proof.normalGuardsUnchanged = unchanged;
                }
            }
            internal void RecordServiceBindings()
            {
                p.bindings.Clear();
                p.bindings.Add(new PortApp.Manual150Binding
                {
                    service = "Profile",
                    path = fixture.ProfileSavePath,
                    expectedPath = p.profile,
                    loaded = true,
                    ownerMatches = app.game == fixture,
                    pathMatches = PortApp.Manual150SamePath(fixture.ProfileSavePath, p.profile)
                });
                // services, names and suffixes are parallel by index and must stay in the same
                // order.
                object[] services = new object[]
                {
                    journal,
                    dig,
                    trail,
                    legacy
                };
                string[] names = new string[]
                {
                    "Journal",
                    "Excavation",
                    "FieldTrail",
                    "Chronicle"
                };
                string[] suffixes = new string[]
                {
                    ".journal.json",
                    ".excavation.json",
                    ".fieldtrail.json",
                    ".chronicle.json"
                };
                for (int index = 0; index < services.Length; index++)
                {
                    // Path and owner are read through a field lookup by name. An empty path marks
                    // the service as not loaded.
                    string path = PortApp.Manual150Field(services[index], "path") as string;
                    p.bindings.Add(new PortApp.Manual150Binding
                    {
                        service = names[index],
                        path = path,
                        expectedPath = p.profile + suffixes[index],
                        loaded = !string.IsNullOrEmpty(path),
                        ownerMatches = PortApp.Manual150Field(services[index], "game") == (object)fixture,
                        pathMatches = PortApp.Manual150SamePath(path, p.profile + suffixes[index])
                    });
                }
                // Profile plus four sidecars make five bindings; every one needs a correct owner
                // and path.
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All((PortApp.Manual150Binding b) =>
                {
                    return b.ownerMatches && b.pathMatches;
                });
            }
            internal bool IsBaselineHub()
            {
                // Journey intro version 2, idle skill tree with no overlay, sword at 10, both
                // other skills at 0, standard expedition with events off, and first reward
                // upgrade_5.
                return fixture.IsJourney && fixture.State.journeyIntroVersion == 2 && !fixture.State.inCombat && !fixture.State.pendingCombatChoice && app.currentScreen == "skillTree" && app.overlay == null && fixture.Level("sword") == 10 && fixture.Level("critDamage1") == 0 && fixture.Level("movementClicks1") == 0 && fixture.State.selectedExpedition == "standard" && fixture.State.selectedEncounterEvent == "off" && app.FirstRewardId178() == "upgrade_5";
            }
#if PORT_EARLY179_LOST_ITERATORS
            internal IEnumerator dod()
            {
                PortApp.EarlyBuildRun.yu yu = new PortApp.EarlyBuildRun.yu(0);
                yu.jsq = this;
                return yu;
            }
            internal IEnumerator doe()
            {
                PortApp.EarlyBuildRun.yq yq = new PortApp.EarlyBuildRun.yq(0);
                yq.jrm = this;
                return yq;
            }
#endif
            internal void FinalCheckpointAndReload()
            {
                PortApp.Early179Require(app.overlay == null && !fixture.State.inCombat && app.currentScreen == "skillTree" && Early179ClaimsUnchanged(), "one actual settled Hub after native end, original claim retained");
                Early179Manifest179();
                // Commit order is chronicle victory, then journal, then profile. The && stops at
                // the first failed commit, so later saves are skipped and the require fails.
                PortApp.Early179Require(legacy.TryCommitPendingVictory() && journal.TrySave() && fixture.TrySave(), "normal final Chronicle/Journal/Profile checkpoints");
                ((Behaviour)fixture).enabled = false;
                ((Behaviour)app).enabled = false;
                // Updates are disabled before the snapshot so no Update can mutate state between
                // capture and reload. This flag records that the parking took effect.
                p.finalUpdatesParked = !fixture.State.inCombat && !((Behaviour)fixture).enabled && !((Behaviour)app).enabled;
                // With zero settlements the journal storage state is not checked; otherwise the
                // journal must be Ready and reading from the Primary source.
                p.journalCheckpointReady = Early179JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                p.finalStateJson = JsonUtility.ToJson(fixture.State);
                p.finalProfileJson = File.ReadAllText(p.profile);
                p.finalProfileHash = PortApp.FileHashEarly179(p.profile);
                // An absent chronicle hashes as "<missing>", so absent before and absent after
                // still compare equal below.
                p.finalChronicleHash = (PortApp.FileHashEarly179(p.profile + ".chronicle.json") ?? "<missing>");
                p.finalChronicle = Early179ChronicleSnapshot();
                p.finalJournal = Early179JournalSnapshot();
                p.finalJournalHash = Early179JournalFileSha();
                p.finalDig = JsonUtility.ToJson(dig.State);
                p.finalTrail = Early179TrailSnapshot();
                p.profileCheckpointMatched = ProfileMatchesState();
                PortApp.Early179Require(p.profileCheckpointMatched && p.journalCheckpointReady && p.finalUpdatesParked, "already committed exact disk/RAM/Journal, parked only after actual hunt return");
                // A missing chronicle file or a null receipt list both become an empty list, so
                // the check above compares Count 0 against nativeVictories.
                PortLegacyJourneySave portLegacyJourneySave = File.Exists(p.profile + ".chronicle.json") ? JsonUtility.FromJson<PortLegacyJourneySave>(File.ReadAllText(p.profile + ".chronicle.json")) : null;
                PortApp.Early179Proof receiptProof = p;
                List<string> receipts;
                if (portLegacyJourneySave == null)
                {
                    receipts = null;
                }
                else
                {
                    List<string> savedReceipts = portLegacyJourneySave.victoryReceipts;
                    if (savedReceipts == null)
                    {
                        receipts = null;
                    }
                    else
                    {
                        receipts = savedReceipts.ToList<string>();
                    }
                }
                if (receipts == null)
                {
                    receipts = new List<string>();
                }
                receiptProof.victoryReceipts = receipts;
                PortApp.Early179Proof matchProof = p;
                bool receiptMatched;
                // A receipt set passes only if it has one receipt per native victory, every entry
                // is a 32-digit "N" Guid, and there are no duplicates. Completed stages must also
                // equal the victory count, and stage 1 must be done whenever any victory happened.
                if (p.victoryReceipts.Count == p.nativeVictories && p.victoryReceipts.All((string value) =>
                {
                    Guid guid;
                    return Guid.TryParseExact(value, "N", out guid);
                }) && p.victoryReceipts.Distinct<string>().Count<string>() == p.victoryReceipts.Count && legacy.CompletedStages == p.nativeVictories && (p.nativeVictories == 0 || legacy.HasCompletedStage(1)))
                {
                    receiptMatched = true;
                }
                else
                {
                    receiptMatched = false;
                }
                matchProof.victoryReceiptMatched = receiptMatched;
                if (p.nativeVictories > 0)
                {
                    // Single throws unless exactly one receipt exists, so more than one native
                    // victory raises an error here rather than picking one.
                    activeHunt.receipt = p.victoryReceipts.Single<string>();
                }
                p.operation = "final actual private profile Load plus4 native sidecar Loads";
                // The profile Load is non-public and is reached by reflection. A null method or a
                // false return stops the proof at the require.
                MethodInfo method = typeof(PortGame).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic);
                PortApp.Early179Require((bool)method.Invoke(fixture, null), "final private native profile Load");
                p.privateLoads++;
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // The UI is rebuilt on the skill tree after the loads so that the reloaded state,
                // not the pre-reload screen, is what gets captured next.
                app.ShowScreen("skillTree");
                app.BeginOnboardingProfile81(true);
                app.Refresh();
                p.reloadedStateJson = JsonUtility.ToJson(fixture.State);
                p.reloadedProfileJson = File.ReadAllText(p.profile);
                p.reloadedProfileHash = PortApp.FileHashEarly179(p.profile);
                p.reloadedChronicleHash = (PortApp.FileHashEarly179(p.profile + ".chronicle.json") ?? "<missing>");
                p.reloadedChronicle = Early179ChronicleSnapshot();
                p.reloadedJournal = Early179JournalSnapshot();
                p.reloadedJournalHash = Early179JournalFileSha();
                p.reloadedDig = JsonUtility.ToJson(dig.State);
                p.reloadedTrail = Early179TrailSnapshot();
                // Reload must reproduce the committed checkpoint exactly: serialized state and
                // profile file hash both equal the values captured before the private Load.
                p.profileReloadMatched = ProfileMatchesState() && p.reloadedStateJson == p.finalStateJson && p.reloadedProfileHash == p.finalProfileHash;
                p.journalReloadReady = Early179JournalReady() && (p.settlements == 0 || journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary);
                RecordServiceBindings();
                List<PortCreatureRecord> sourceRows = JsonUtility.FromJson<PortJournalSave>(p.sourceJournal).records;
                List<PortCreatureRecord> afterRows = JsonUtility.FromJson<PortJournalSave>(p.reloadedJournal).records;
                // Source journal rows must survive as an ordered prefix: same id at each index,
                // with encounters and defeats never lower. For example, a source row with 3
                // defeats may reload with 4 but not 2. Extra rows after the prefix are allowed.
                p.sourceJournalPrefixPreserved = afterRows.Count >= sourceRows.Count && sourceRows.Select((row, index) =>
                {
                    return afterRows[index].id == row.id && afterRows[index].encounters >= row.encounters && afterRows[index].defeats >= row.defeats;
                }).All((bool value) =>
                {
                    return value;
                });
                // Counts two private loads, the earlier one plus the Load above. Excavation and
                // trail must reload equal to the checkpoint yet have no sidecar file on disk, so a
                // hunt that wrote either sidecar fails the proof.
                p.fiveServicesReloadMatched = p.privateLoads == 2 && p.fiveServicesOwned && p.profileCheckpointMatched && p.profileReloadMatched && p.journalCheckpointReady && p.journalReloadReady && p.sourceJournalPrefixPreserved && p.finalChronicle == p.reloadedChronicle && p.finalChronicleHash == p.reloadedChronicleHash && p.finalJournal == p.reloadedJournal && p.finalJournalHash == p.reloadedJournalHash && p.finalDig == p.reloadedDig && dig.StorageState == PortDigStorageState.Fresh && !File.Exists(p.profile + ".excavation.json") && p.finalTrail == p.reloadedTrail && !trail.OptIn && !trail.HasHint && !trail.HasPendingVictory && !File.Exists(p.profile + ".fieldtrail.json");
                p.finalOfflineOffer = PortApp.Early179OfferJson(JsonUtility.FromJson<PortState>(p.finalStateJson));
                p.reloadedOfflineOffer = PortApp.Early179OfferJson(fixture.State);
                // The offline offer is computed from the checkpoint state and from live reloaded
                // state, and must equal the initial offer with no offline claims made.
                p.offlineOfferPreserved = (p.initialOfflineOffer == p.finalOfflineOffer && p.finalOfflineOffer == p.reloadedOfflineOffer && p.offlineClaims == 0);
            }
#if PORT_EARLY179_LOST_ITERATORS
            internal IEnumerator dog()
            {
                PortApp.EarlyBuildRun.yn yn = new PortApp.EarlyBuildRun.yn(0);
                yn.jqo = this;
                return yn;
            }
#endif
            internal bool RewardEntryMatches(string id, string caption)
            {
                PortFirstReward178Entry portFirstReward178Entry = app.achievementsCount != null ? app.achievementsCount.GetComponentInParent<PortFirstReward178Entry>() : null;
                // The reward entry is found from the achievements count widget's parent. It must
                // be bound to this state, owner, root, profile and language, and its displayed
                // title and detail must match the expected text.
                return portFirstReward178Entry != null && portFirstReward178Entry.Ready && portFirstReward178Entry.RewardId == id && portFirstReward178Entry.State == fixture.State && portFirstReward178Entry.Owner == fixture && portFirstReward178Entry.Root == app.screenRoot && PortApp.Manual150SamePath(portFirstReward178Entry.Profile, p.profile) && portFirstReward178Entry.Journey && portFirstReward178Entry.Language == PortLocalization142.Language && app.FirstRewardId178() == id && PortApp.TextSourceEarly179(portFirstReward178Entry.Title) == "View earned reward" && PortApp.TextSourceEarly179(portFirstReward178Entry.Detail) == caption;
            }
#if PORT_EARLY179_LOST_ITERATORS
            internal IEnumerator doi()
            {
                PortApp.EarlyBuildRun.yk yk = new PortApp.EarlyBuildRun.yk(0);
                yk.jpt = this;
                return yk;
            }
#endif
            internal bool InputUnchanged(PortApp.Early179Input input)
            {
                // An input is valid only if it sits directly in the source directory and its
                // current hash equals the recorded one.
                return PortApp.Manual150SamePath(Path.GetDirectoryName(input.path), p.sourceDirectory) && PortApp.FileHashEarly179(input.path) == input.sha256;
            }
            internal bool AccessUnchanged(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool value;
                return app.previousAccess81.TryGetValue(entry.Key, out value) && value == entry.Value;
            }
            internal bool IsOwnedOutputFile(string path)
            {
                // Files named with the profile's filename prefix belong to the profile, and the
                // two desktop settings files are also accepted.
                if (!string.IsNullOrEmpty(p.profile) && Path.GetFileName(path).StartsWith(Path.GetFileName(p.profile), StringComparison.Ordinal))
                {
                    return true;
                }
                if (!Path.GetFileName(path).StartsWith("desktop-display119.json", StringComparison.Ordinal))
                {
                    return Path.GetFileName(path).StartsWith("desktop-language142.json", StringComparison.Ordinal);
                }
                return true;
            }
#if PORT_EARLY179_LOST_ITERATORS
            internal sealed partial class yk : IEnumerator<object>, IEnumerator, IDisposable
            {
                private int jpr;

                private object jps;

                public EarlyBuildRun jpt;

                private ht jpu;

                private float jpv;

                private PortState jpw;

                private int jpx;

                private string jpy;
                [DebuggerHidden]
                public yk(int a) => this.jpr = a;
                [DebuggerHidden]
                void IDisposable.Dispose()
                {
                }
            }
#endif
        }
    }
}
