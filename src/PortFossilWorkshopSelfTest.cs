/*
 * Runs an in-engine self-test of the fossil workshop against real PortGame, PortExcavation and
 * PortLegacyJourney objects, and throws on the first failed expectation. Run calls three scenario
 * groups in order. Each group works inside its own Fixture, which builds a disabled PortGame on
 * unique save paths derived from the source game's profile path and deletes those files when
 * disposed. The groups cover access gating and transactional writes, then session invalidation and
 * profile switches, then schema migration and corrupt-file handling. Blocked fakes a failing write
 * by putting a directory where a file is expected, and Invoke reaches private PortGame methods to
 * spawn and kill a boss.
 */
using System.Reflection;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>Disposable native proof for the fossil workshop.</summary>
    public static class PortFossilWorkshopSelfTest
    {
        /// <summary>
        /// Instance, non-public flags that Invoke uses to find private PortGame methods such as
        /// SpawnBoss and DamageEnemy.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Correct placement: piece i goes in slot i for all six slots. The bad placements below
        /// are variations of this array.
        /// </summary>
        private static readonly int[] Pieces = { 0, 1, 2, 3, 4, 5 };
        /// <summary>
        /// Correct rotations, all zero. The rotation loop changes only entry 2 and expects each
        /// change to be rejected.
        /// </summary>
        private static readonly int[] Turns = { 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Runs the groups one after another. A failed Require throws, so the success log is
        /// reached only when every check passed. Each using block still disposes its fixture and
        /// deletes its files when a check throws.
        /// </summary>
        public static void Run(PortGame source)
        {
            AccessAndTransactions(source);
            SessionsAndProfiles(source);
            MigrationsAndCorruption(source);
            Debug.Log("PORT_FOSSIL_WORKSHOP_CORE_OK: explicit native dig/claim and boss fixtures; durable neutral source, one fund/three puzzles, solution validation, real source/Chronicle I/O failure rollback/retry, generation/profile/Original/Prestige/pending guards, schema1-3->4/future5/corrupt preservation, unchanged source files. No natural or visual acceptance.");
        }

        /// <summary>
        /// Walks one profile through the whole workshop life cycle: it stays locked until a durable
        /// claim, rejects wrong solutions, rolls back on failed writes, and accepts a retry. It
        /// then confirms that the three plans share one claim, that source files stay untouched,
        /// and that the exhibit is gated on the Savanna win and survives reload and prestige.
        /// </summary>
        private static void AccessAndTransactions(PortGame source)
        {
            using (Fixture f = new Fixture(source))
            {
                // BeginFossilReconstruction returns 0 to refuse a session; a positive value is a
                // session token.
                Require(
                    !f.Journal.FossilWorkshopUnlocked &&
                        f.Journal.BeginFossilReconstruction("triceratops") == 0L,
                    "Fresh profile opened workshop.");
                // Adds a random receipt to the in-memory claimed list only, with no profile write.
                // Access must still stay closed after a refresh.
                f.Game.State.claimedExcavations.Add(System.Guid.NewGuid().ToString("N"));
                f.Journal.RefreshFossilWorkshopAccess();
                Require(
                    !f.Journal.FossilWorkshopUnlocked,
                    "RAM-only claim opened workshop.");
                // Removes the fake receipt so it cannot affect the checks that follow.
                f.Game.State.claimedExcavations.Clear();
                // Digs every bone cell but does not claim. The board's runId is kept to compare
                // with the receipt the later claim records.
                PortExcavation dig = f.CompleteBoard();
                string claim = dig.State.runId;
                Require(
                    !f.Journal.FossilWorkshopUnlocked,
                    "Unclaimed board opened workshop.");
                // With the profile path turned into a directory, the claim's save cannot finish.
                // Claim must return false, and the run id must not stay in the in-memory claimed
                // list.
                Blocked(
                    f.Profile,
                    delegate
                    {
                        Require(
                            !dig.Claim() &&
                                !f.Game.State.claimedExcavations.Contains(claim),
                            "Failed native claim leaked source receipt.");
                    });
                f.Journal.RefreshFossilWorkshopAccess();
                Require(
                    !f.Journal.FossilWorkshopUnlocked,
                    "Failed claim opened workshop.");
                // Blocked has put the profile file back, so the same completed board can now be
                // claimed.
                Require(dig.Claim(), "Native claim failed.");
                f.Journal.RefreshFossilWorkshopAccess();
                // The claim opens the workshop but must not set SavannaRestUnlocked; that comes
                // only from WinSavanna later.
                Require(
                    f.Journal.FossilWorkshopUnlocked &&
                        !f.Journal.SavannaRestUnlocked,
                    "Claim failed to open neutral workshop or invented Savanna provenance.");
                // Before-images of the profile, the board file and the serialized Core state. The
                // check after all three plans compares them to prove the workshop wrote only the
                // sidecar.
                string profileBefore =
                    System.IO.File.ReadAllText(f.Profile);
                string boardBefore = System.IO.File.ReadAllText(f.Board);
                string stateBefore =
                    JsonUtility.ToJson(f.Game.State);
                // The token ties later ReconstructFossil calls to this session.
                // SessionsAndProfiles shows which events invalidate it.
                long token = f.Journal.BeginFossilReconstruction("triceratops");
                Require(token > 0L, "Puzzle session not created.");
                // A plan id that does not exist is reported as InvalidId, not Incomplete.
                Require(
                    f.Journal.ReconstructFossil(
                        "bogus", token, Pieces, Turns) ==
                    PortFossilWorkshopResult.InvalidId,
                    "Unknown plan accepted.");
                // Four wrong placements: a repeated piece, two swapped pieces, an index of 6 past
                // the last slot, and an array that is too short. Each must return Incomplete, and
                // the token stays usable afterwards.
                int[][] badPlacements =
                {
                    new[] { 0, 1, 2, 3, 4, 4 },
                    new[] { 1, 0, 2, 3, 4, 5 },
                    new[] { 0, 1, 2, 3, 4, 6 },
                    new[] { 0, 1 }
                };
                foreach (int[] placement in badPlacements)
                    {
                        Require(
                        f.Journal.ReconstructFossil(
                            "triceratops", token, placement, Turns) ==
                        PortFossilWorkshopResult.Incomplete,
                        "Invalid piece placement completed.");
                }
                // Values 1, 3, -1 and 4 are tried in slot 2. Turns is cloned so the shared array
                // stays all zeros for later calls.
                foreach (int bad in new[] { 1, 3, -1, 4 })
                {
                    int[] rot = (int[])Turns.Clone();
                    rot[2] = bad;
                    Require(
                        f.Journal.ReconstructFossil(
                            "triceratops", token, Pieces, rot) ==
                        PortFossilWorkshopResult.Incomplete,
                        "Wrong rotation completed.");
                }
                // A null placement array counts as Incomplete rather than throwing, and the plan
                // stays unfinished.
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, null, Turns) ==
                        PortFossilWorkshopResult.Incomplete &&
                    !f.Journal.IsFossilReconstructed("triceratops"),
                    "Null solution completed.");
                // The Changed handler records whether a listener could see the plan as
                // reconstructed while the sidecar write was failing. A true value means the state
                // became visible before it was durable.
                bool leaked = false;
                System.Action sawVisible = delegate
                {
                    leaked |= f.Journal.IsFossilReconstructed("triceratops");
                };
                f.Journal.Changed += sawVisible;
                // The sidecar path becomes a directory, so the Chronicle write fails and the call
                // must report StorageFailure.
                Blocked(
                    f.Sidecar,
                    delegate
                    {
                        Require(
                            f.Journal.ReconstructFossil(
                                "triceratops", token, Pieces, Turns) ==
                            PortFossilWorkshopResult.StorageFailure,
                            "Sidecar failure falsely succeeded.");
                    });
                // Unsubscribes before the successful retry, so the Changed event that retry raises
                // cannot set leaked.
                f.Journal.Changed -= sawVisible;
                // An empty LastReward shows that the failed commit published no reward.
                Require(!leaked &&
                    !f.Journal.IsFossilReconstructed("triceratops") &&
                    f.Journal.LastReward == "",
                    "Failed commit leaked visible reconstruction.");
                // The same token still works after the storage failure, so a failed write does not
                // use up the session.
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                    PortFossilWorkshopResult.Saved,
                    "Solved session did not retry.");
                // Captures the saved sidecar so the duplicate submission can be shown to leave the
                // file byte-identical.
                string sidecarSolved = System.IO.File.ReadAllText(f.Sidecar);
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.AlreadyReconstructed &&
                    System.IO.File.ReadAllText(f.Sidecar) == sidecarSolved,
                    "Duplicate solution rewrote receipt.");
                // Choosing an exhibit needs the Savanna origin as well as the claim. With
                // SavannaRestUnlocked false, the call returns Locked and the exhibit stays "none".
                Require(
                    f.Journal.SelectFossilDisplay("triceratops") ==
                        PortFossilWorkshopResult.Locked &&
                    f.Journal.SelectedFossilDisplay == "none",
                    "Source claim bypassed Savanna display gate.");
                // Each remaining plan gets its own new session, and the single source claim covers
                // both.
                foreach (string id in new[] { "featherclaw", "brachiosaurus" })
                {
                    long later =
                        f.Journal.BeginFossilReconstruction(id);
                    Require(
                        later > 0L &&
                        f.Journal.ReconstructFossil(
                            id, later, Pieces, Turns) ==
                        PortFossilWorkshopResult.Saved,
                        "One claim did not open all three plans.");
                }
                // 7 is binary 111, one bit for each completed plan. The receipt must equal the
                // runId of the claimed board.
                Require(
                    f.Data().fossilWorkshop.completedMask == 7 &&
                    f.Data().fossilWorkshop.sourceClaimReceipt ==
                    claim,
                    "Three completion bits/source receipt differ.");
                Require(
                    System.IO.File.ReadAllText(f.Profile) ==
                        profileBefore &&
                    System.IO.File.ReadAllText(f.Board) ==
                        boardBefore &&
                    JsonUtility.ToJson(f.Game.State) == stateBefore,
                    "Workshop changed source profile, board or Core state.");
                // A reload from disk must restore both the completion and the access, which proves
                // both came from files.
                f.Journal.Load();
                Require(
                    f.Journal.IsFossilReconstructed("brachiosaurus") &&
                    f.Journal.FossilWorkshopUnlocked,
                    "Completion/source reload failed.");
                // Wins the amberSavanna boss fight and commits the victory. The next check expects
                // that to set SavannaRestUnlocked.
                f.WinSavanna();
                Require(
                    f.Journal.SavannaRestUnlocked,
                    "Native Savanna origin missing.");
                Require(
                    f.Journal.SelectFossilDisplay("triceratops") ==
                        PortFossilWorkshopResult.Saved,
                    "Earned display failed.");
                // Before-image of the sidecar, used to show that the blocked equip below writes
                // nothing.
                string beforeBadEquip =
                    System.IO.File.ReadAllText(f.Sidecar);
                // While the sidecar is blocked, the equip fails and the in-memory selection must
                // stay on triceratops.
                Blocked(
                    f.Sidecar,
                    delegate
                    {
                        Require(
                            f.Journal.SelectFossilDisplay("featherclaw") ==
                                PortFossilWorkshopResult.StorageFailure &&
                            f.Journal.SelectedFossilDisplay == "triceratops",
                            "Failed equip did not retain old exhibit.");
                    });
                Require(
                    System.IO.File.ReadAllText(f.Sidecar) ==
                        beforeBadEquip,
                    "Failed exhibit changed durable file.");
                Require(
                    f.Journal.SelectFossilDisplay("featherclaw") ==
                        PortFossilWorkshopResult.Saved,
                    "Exhibit retry failed.");
                // Choosing the exhibit that is already selected returns AlreadySelected, and an
                // unknown id returns InvalidId. Neither changes the selection.
                Require(
                    f.Journal.SelectFossilDisplay("featherclaw") ==
                        PortFossilWorkshopResult.AlreadySelected &&
                    f.Journal.SelectFossilDisplay("unknown") ==
                        PortFossilWorkshopResult.InvalidId,
                    "Equip identity rules failed.");
                f.Journal.Load();
                Require(
                    f.Journal.SelectedFossilDisplay == "featherclaw",
                    "Equipped exhibit lost on reload.");
                // Level 5 lets native Prestige succeed. The reload then shows that the selection
                // and the completion mask survive it.
                f.Game.State.playerLevel = 5;
                Require(f.Game.Prestige(), "Native prestige failed.");
                f.Journal.Load();
                Require(
                    f.Journal.SelectedFossilDisplay == "featherclaw" &&
                    f.Data().fossilWorkshop.completedMask == 7,
                    "Prestige erased cosmetic rights.");
                // "none" is accepted as a real choice that clears the exhibit.
                Require(
                    f.Journal.SelectFossilDisplay("none") ==
                        PortFossilWorkshopResult.Saved &&
                    f.Journal.SelectedFossilDisplay == "none",
                    "Exhibit could not be removed.");
            }
        }

        /// <summary>
        /// Checks that a session token dies on cancel, on a new plan, on Load, on combat, on
        /// prestige and on a replaced State. Busy game states must refuse completion. Access must
        /// follow the active profile and the Journey route. A bad source file, a pending victory
        /// and disposal must each block workshop actions.
        /// </summary>
        private static void SessionsAndProfiles(PortGame source)
        {
            using (Fixture f = new Fixture(source))
            {
                f.Claim();
                long token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Cancelling invalidates the token, so the correct solution is refused as
                // InvalidSession.
                f.Journal.CancelFossilReconstruction(token);
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Canceled session accepted.");
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Beginning another plan replaces the open session, so the earlier triceratops
                // token is refused.
                f.Journal.BeginFossilReconstruction("featherclaw");
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Prior plan callback accepted.");
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Load drops any open session.
                f.Journal.Load();
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Pre-load callback accepted.");
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // The same token is reused through four Busy cases: a pending buff choice, active
                // auto-combat, the welcome screen and live combat. Only after combat starts and
                // ends is it refused as InvalidSession.
                f.Game.State.pendingCombatChoice = true;
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Busy,
                    "Buff choice allowed completion.");
                f.Game.State.pendingCombatChoice = false;
                f.Game.State.autoCombat.active = true;
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Busy,
                    "Auto allowed completion.");
                f.Game.State.autoCombat.active = false;
                f.Game.State.screen = "welcome";
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Busy,
                    "Welcome allowed completion.");
                // The "tree" screen is set so that native StartCombat can succeed.
                f.Game.State.screen = "tree";
                Require(f.Game.StartCombat(), "Native combat start failed.");
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Busy,
                    "Combat allowed completion.");
                f.Game.ExitCombat();
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Combat-crossing session survived.");
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Level 5 allows prestige, and the session begun before it must then be refused.
                f.Game.State.playerLevel = 5;
                Require(f.Game.Prestige(), "Session prestige failed.");
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Pre-prestige session survived.");
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // StartJourney replaces the game State instance. A token issued against the old
                // instance must be refused.
                Require(
                    PortLegacyFixture81.StartJourney(f.Game),
                    "Native state reload failed.");
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.InvalidSession,
                    "Different State instance accepted old callback.");
                f.Journal.Load();
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Pointing the save path at Other, which has no claim, turns the same token into
                // Locked and closes access, so sessions do not carry across profiles.
                f.Game.SavePathOverride = f.Other;
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Locked &&
                    !f.Journal.FossilWorkshopUnlocked,
                    "Foreign profile inherited session/access.");
                Require(
                    PortLegacyFixture81.StartJourney(f.Game),
                    "Foreign Journey failed.");
                f.Journal.Load();
                Require(
                    !f.Journal.FossilWorkshopUnlocked,
                    "New profile inherited claim.");
                // Switching back to the claimed profile restores access from that profile's files
                // alone.
                f.Game.SavePathOverride = f.Profile;
                Require(
                    PortLegacyFixture81.StartJourney(f.Game),
                    "Return Journey failed.");
                f.Journal.Load();
                Require(
                    f.Journal.FossilWorkshopUnlocked,
                    "Returning profile lost fund.");
                // StartAdventure takes the Original route. After reload, every workshop action is
                // refused, including clearing the exhibit.
                Require(
                    f.Game.StartAdventure(),
                    "Original route failed.");
                f.Journal.Load();
                Require(
                    !f.Journal.FossilWorkshopUnlocked &&
                    f.Journal.BeginFossilReconstruction("triceratops") == 0L &&
                        f.Journal.SelectFossilDisplay("none") ==
                            PortFossilWorkshopResult.Locked,
                    "Original allowed new workshop actions.");
                Require(
                    PortLegacyFixture81.StartJourney(f.Game),
                    "Restore Journey failed.");
                f.Journal.Load();
                token =
                    f.Journal.BeginFossilReconstruction("triceratops");
                // Corrupts the source profile in the middle of a session. Completion is refused as
                // Locked, and restoring the file lets the same token succeed, so the source is
                // read again at commit time.
                string validProfile =
                    System.IO.File.ReadAllText(f.Profile);
                System.IO.File.WriteAllText(
                    f.Profile, "{ broken");
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Locked &&
                    !f.Journal.IsFossilReconstructed("triceratops"),
                    "Unreadable source allowed new completion.");
                System.IO.File.WriteAllText(
                    f.Profile, validProfile);
                Require(
                    f.Journal.ReconstructFossil(
                        "triceratops", token, Pieces, Turns) ==
                        PortFossilWorkshopResult.Saved,
                    "Restored source could not retry same solution.");
                // Starts a Savanna fight and kills the boss while the sidecar is blocked, so the
                // victory stays pending. While it is pending, Begin returns 0 and selection
                // returns Busy.
                f.Game.SetBiome("amberSavanna");
                Require(f.Game.StartCombat(), "Pending fixture start failed.");
                Blocked(
                    f.Sidecar,
                    delegate
                    {
                        f.KillBoss();
                        Require(
                            f.Journal.HasPendingVictory &&
                            f.Journal.BeginFossilReconstruction(
                                "featherclaw") == 0L &&
                            f.Journal.SelectFossilDisplay("triceratops") ==
                                PortFossilWorkshopResult.Busy,
                            "Pending victory allowed new cosmetic action.");
                    });
                // The sidecar is back, so the pending victory can now commit.
                Require(
                    f.Journal.TryCommitPendingVictory(),
                    "Pending fixture retry failed.");
                // Disposes early. The fixture's own Dispose calls this again when the using block
                // ends, so a second Dispose must not throw.
                f.Journal.Dispose();
                Require(
                    f.Journal.BeginFossilReconstruction("featherclaw") == 0L &&
                        f.Journal.SelectFossilDisplay("none") ==
                            PortFossilWorkshopResult.Locked,
                    "Disposed service accepted delayed UI work.");
            }
        }

        /// <summary>
        /// Checks that version 1–3 records keep stage progress and access but drop their finished
        /// plans and exhibit, and that loading does not rewrite the file. It also checks that a
        /// corrupt primary falls back to the backup, and that future or inconsistent records are
        /// locked and left unchanged.
        /// </summary>
        private static void MigrationsAndCorruption(PortGame source)
        {
            using (Fixture f = new Fixture(source))
            {
                f.Claim();
                // Each pass writes an old record claiming all three plans, a random receipt and
                // triceratops on display, then reloads it.
                for (int version = 1; version <= 3; version++)
                {
                    PortLegacyJourneySave old =
                        new PortLegacyJourneySave
                        {
                            version = version,
                            clearedStageMask = 1,
                            fossilWorkshop =
                                new PortFossilWorkshopSave
                                {
                                    completedMask = 7,
                                    sourceClaimReceipt =
                                        System.Guid.NewGuid()
                                            .ToString("N"),
                                    selectedExhibit = "triceratops"
                                }
                        };
                    System.IO.File.WriteAllText(
                        f.Sidecar,
                        JsonUtility.ToJson(old));
                    string raw =
                        System.IO.File.ReadAllText(f.Sidecar);
                    f.Journal.Load();
                    // Stage 1 and access carry over, but the finished plan and the exhibit from
                    // the old schema do not.
                    Require(
                        f.Journal.ProgressionAvailable &&
                        f.Journal.HasCompletedStage(1) &&
                        f.Journal.FossilWorkshopUnlocked &&
                        !f.Journal.IsFossilReconstructed(
                            "triceratops") &&
                        f.Journal.SelectedFossilDisplay == "none",
                        "Old schema imported invented finished work or lost stage.");
                    // Loading alone must leave the old file byte-identical. The first real save
                    // below writes version 4.
                    Require(
                        System.IO.File.ReadAllText(f.Sidecar) ==
                            raw,
                        "Migration eagerly rewrote sidecar.");
                    long token =
                        f.Journal.BeginFossilReconstruction(
                            "triceratops");
                    Require(
                        f.Journal.ReconstructFossil(
                            "triceratops", token, Pieces, Turns) ==
                            PortFossilWorkshopResult.Saved &&
                        f.Data().version == 4,
                        "Schema4 completion/migration failed.");
                }
                // Saves featherclaw as a second write. The check after the corruption expects only
                // triceratops, so the previous record must remain as the backup.
                f.Journal.Load();
                long later =
                    f.Journal.BeginFossilReconstruction("featherclaw");
                Require(
                    f.Journal.ReconstructFossil(
                        "featherclaw", later, Pieces, Turns) ==
                        PortFossilWorkshopResult.Saved,
                    "Backup setup failed.");
                System.IO.File.WriteAllText(
                    f.Sidecar, "{ broken");
                f.Journal.Load();
                Require(
                    f.Journal.IsFossilReconstructed("triceratops") &&
                    !f.Journal.IsFossilReconstructed("featherclaw") &&
                    f.Journal.ProgressionAvailable,
                    "Valid prior backup did not recover.");
                // Four records: version 5, a mask of 1 with no sourceClaimReceipt, a mask of 8
                // outside the three plan bits, and an exhibit selected with nothing completed.
                // Each must load as unavailable, refuse actions and stay byte-for-byte on disk.
                foreach (string future in new[]
                {
                    "{\"version\":5}",
                    "{\"version\":4,\"fossilWorkshop\":" +
                        "{\"completedMask\":1,\"selectedExhibit\":" +
                        "\"none\"}}",
                    "{\"version\":4,\"fossilWorkshop\":" +
                        "{\"completedMask\":8,\"selectedExhibit\":" +
                        "\"none\"}}",
                    "{\"version\":4,\"fossilWorkshop\":" +
                        "{\"completedMask\":0,\"selectedExhibit\":" +
                        "\"triceratops\"}}"
                })
                {
                    System.IO.File.WriteAllText(
                        f.Sidecar, future);
                    f.Journal.Load();
                    Require(
                        !f.Journal.ProgressionAvailable &&
                        f.Journal.BeginFossilReconstruction(
                            "triceratops") == 0L &&
                            f.Journal.SelectFossilDisplay("none") ==
                                PortFossilWorkshopResult.Locked &&
                        System.IO.File.ReadAllText(f.Sidecar) ==
                            future,
                        "Future/inconsistent record was overwritten or actionable.");
                }
                // With the primary and the backup both unreadable, nothing is recovered and the
                // primary keeps its broken text.
                System.IO.File.WriteAllText(f.Sidecar, "{ broken");
                System.IO.File.WriteAllText(
                    f.Sidecar + ".bak", "{ broken");
                f.Journal.Load();
                Require(
                    !f.Journal.ProgressionAvailable &&
                    System.IO.File.ReadAllText(f.Sidecar) ==
                        "{ broken",
                    "Unreadable primary/backup overwritten.");
            }
        }

        /// <summary>
        /// Finds a private instance method of PortGame by name and calls it. If the name is not
        /// found, GetMethod returns null and the call throws NullReferenceException.
        /// </summary>
        private static object Invoke(
            PortGame game,
            string name,
            params object[] args)
        {
            return typeof(PortGame)
                .GetMethod(name, Private)
                .Invoke(game, args);
        }

        /// <summary>
        /// Moves the real file aside to path.held and puts an empty directory at path, so any write
        /// to that file fails while the action runs. The finally block undoes this even when the
        /// action throws, and deletes a leftover path.tmp so later writes start clean.
        /// </summary>
        private static void Blocked(
            string path,
            System.Action action)
        {
            string held = path + ".held";
            bool existed = System.IO.File.Exists(path);
            if (existed)
                System.IO.File.Move(path, held);
            System.IO.Directory.CreateDirectory(path);
            try
            {
                action();
            }
            finally
            {
                // A non-recursive delete, which throws if anything was created inside the
                // directory.
                System.IO.Directory.Delete(path, false);
                if (existed)
                    System.IO.File.Move(held, path);
                if (System.IO.File.Exists(path + ".tmp"))
                    System.IO.File.Delete(path + ".tmp");
            }
        }

        /// <summary>
        /// Throws with a fixed prefix so failures can be found in the log. Every check in the test
        /// goes through here.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
                throw new System.InvalidOperationException(
                    "PORT_FOSSIL_WORKSHOP_TEST_FAILED: " + message);
        }

        /// <summary>
        /// Gives one scenario group an isolated game on fresh files. The profile path adds a random
        /// GUID to the source game's save path, so the real save is never touched. The constructor
        /// disables the component, points saving at the new path before StartJourney, and attaches
        /// the journal before its first Load.
        /// </summary>
        private sealed class Fixture : System.IDisposable
        {
            public readonly string Profile;
            public readonly string Other;
            public readonly string Sidecar;
            public readonly string Board;
            public readonly PortGame Game;
            public readonly PortLegacyJourney Journal;
            private readonly GameObject holder;

            public Fixture(PortGame source)
            {
                Profile = source.ProfileSavePath +
                    ".workshop-" +
                    System.Guid.NewGuid().ToString("N");
                Other = Profile + ".other";
                // The checks read Sidecar and Board directly, so these names have to be the files
                // the services write. Dispose deletes the same suffixes.
                Sidecar = Profile + ".chronicle.json";
                Board = Profile + ".excavation.json";
                holder = new GameObject(
                    "Isolated fossil workshop fixture");
                Game = holder.AddComponent<PortGame>();
                // Disabled so Unity does not run the component's own update while the tests drive
                // it by hand.
                Game.enabled = false;
                Game.SavePathOverride = Profile;
                PortFossilWorkshopSelfTest.Require(
                    PortLegacyFixture81.StartJourney(Game),
                    "Fresh native Journey failed.");
                Journal =
                    new PortLegacyJourney(Game, null);
                Game.LegacyJourney = Journal;
                Journal.Load();
            }

            /// <summary>
            /// Begins a native excavation and digs every cell whose value is above zero. It
            /// requires the board to finish with six bones found, and returns the board unclaimed.
            /// </summary>
            public PortExcavation CompleteBoard()
            {
                PortExcavation board =
                    new PortExcavation(Game);
                board.Load();
                PortFossilWorkshopSelfTest.Require(
                    board.Begin(),
                    "Native board begin failed.");
                for (int i = 0;
                    i < board.State.cells.Length;
                    i++)
                {
                    // Cells of zero or below hold no bone and are skipped.
                    if (board.State.cells[i] <= 0)
                        continue;
                    PortFossilWorkshopSelfTest.Require(
                        board.Dig(i),
                        "Native known-bone dig failed.");
                }
                PortFossilWorkshopSelfTest.Require(
                    board.State.complete &&
                    board.State.found == 6,
                    "Six native digs did not complete.");
                return board;
            }

            /// <summary>
            /// Completes and claims a board, then refreshes access so the journal sees the new
            /// receipt at once.
            /// </summary>
            public void Claim()
            {
                PortFossilWorkshopSelfTest.Require(
                    CompleteBoard().Claim(),
                    "Native claim failed.");
                Journal.RefreshFossilWorkshopAccess();
            }

            /// <summary>
            /// Switches to amberSavanna, starts combat, kills the boss and commits the victory.
            /// Each step must succeed.
            /// </summary>
            public void WinSavanna()
            {
                PortFossilWorkshopSelfTest.Require(
                    Game.SetBiome("amberSavanna") &&
                    Game.StartCombat(),
                    "Savanna fixture start failed.");
                KillBoss();
                PortFossilWorkshopSelfTest.Require(
                    Journal.TryCommitPendingVictory(),
                    "Native victory did not commit.");
            }

            /// <summary>
            /// Calls the private SpawnBoss and finds the first enemy marked isBoss. It then deals
            /// health × 100 + 1000 damage through the private DamageEnemy; for 500 health that is
            /// 51,000. The boss must be defeated and combat over.
            /// </summary>
            public void KillBoss()
            {
                PortFossilWorkshopSelfTest.Invoke(Game, "SpawnBoss");
                PortEnemy boss = Game.State.enemies.Find(
                    delegate(PortEnemy enemy)
                    {
                        return enemy.isBoss;
                    });
                PortFossilWorkshopSelfTest.Require(
                    boss != null,
                    "Native boss absent.");
                PortFossilWorkshopSelfTest.Invoke(
                    Game,
                    "DamageEnemy",
                    boss,
                    boss.health * 100f + 1000f,
                    boss.x,
                    boss.y,
                    false);
                PortFossilWorkshopSelfTest.Require(
                    Game.State.bossDefeated &&
                    !Game.State.inCombat,
                    "Native boss did not end hunt.");
            }

            /// <summary>
            /// Parses the sidecar again on each call, so it shows what is on disk rather than the
            /// journal's memory.
            /// </summary>
            public PortLegacyJourneySave Data()
            {
                return JsonUtility.FromJson<
                    PortLegacyJourneySave>(
                        System.IO.File.ReadAllText(
                            Sidecar));
            }

            /// <summary>
            /// Disposes the journal, destroys the host object, then deletes every profile, backup,
            /// temp, Chronicle and board variant for both Profile and Other.
            /// </summary>
            public void Dispose()
            {
                Journal.Dispose();
                Object.DestroyImmediate(holder);
                foreach (string path in new[]
                {
                    Profile,
                    Other
                })
                {
                    foreach (string suffix in new[]
                    {
                        "",
                        ".bak",
                        ".tmp",
                        ".chronicle.json",
                        ".chronicle.json.bak",
                        ".chronicle.json.tmp",
                        ".excavation.json",
                        ".excavation.json.bak",
                        ".excavation.json.tmp"
                    })
                    {
                        if (System.IO.File.Exists(path + suffix))
                            System.IO.File.Delete(path + suffix);
                    }
                }
            }
        }
    }
}
