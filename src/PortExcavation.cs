/*
 * Keeps a 5×4 excavation board in memory and stores it as a JSON file with a ".bak" sibling. Every
 * board or profile action is allowed only while those files still match the bytes last read or
 * written. BindCurrent resolves the paths, reads both files and picks a storage state. Each move
 * builds a candidate copy, Commit writes it through a temp file and File.Replace, and only after
 * confirmation is it copied into data and snapshotted in secured. Claim and UpgradeBrush first
 * change and save the game profile, rolling back if that fails, then project the result onto the
 * board file. The public properties hide the board whenever the current profile paths differ from
 * the bound ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace AlbeTec
{
    public sealed class PortExcavation
    {
        /// <summary>
        /// Columns*Rows gives 20 cells. Begin puts bone numbers 1..6 in six of them and -1 in three
        /// more, so 11 cells stay 0.
        /// </summary>
        public const int Columns = 5, Rows = 4, BoneCount = 6;
        private readonly PortGame game;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Returned by State when the binding no longer matches, so callers never see a board
        /// loaded for another profile.
        /// </summary>
        private readonly PortDigSave placeholder = new PortDigSave();
        /// <summary>
        /// path is the bound board file and boundProfile the full profile path at bind time.
        /// secured is the JSON of data as last confirmed on disk and is compared against to detect
        /// unsaved changes.
        /// </summary>
        private string path, boundProfile, secured;
        private bool boundJourney;
        /// <summary>
        /// dirty means data holds values not yet committed. profilePending means a profile change
        /// was already saved through game.TrySave but is not yet in the board file. writing blocks
        /// re-entry into Commit, Load and TrySave.
        /// </summary>
        private bool dirty, profilePending, writing;
        /// <summary>
        /// The last contents read or confirmed for the primary and backup files. TrustedFamily
        /// compares the disk against these byte for byte.
        /// </summary>
        private ReadResult expectedPrimary, expectedBackup;
        private PortDigSave data = new PortDigSave();
        private PortDigStorageState storage;
        private PortDigViewSource source;
        private string problem = "";
        public event Action Changed;

        public PortExcavation(PortGame game)
        {
            this.game = game ?? throw new ArgumentNullException(nameof(game));
        }

        public PortDigSave State
        {
            get
            {
                return MatchesBinding() ? data : placeholder;
            }
        }
        public PortDigStorageState StorageState
        {
            get
            {
                // BindingBlocked is reported only after something was bound (path set) and the
                // profile paths have changed since then.
                return !string.IsNullOrEmpty(path) && !MatchesBinding() ? PortDigStorageState.BindingBlocked : storage;
            }
        }
        public PortDigViewSource ViewSource
        {
            get
            {
                return MatchesBinding() ? source : PortDigViewSource.None;
            }
        }
        public bool HasCurrentProfileData
        {
            get
            {
                // Fresh counts as having data even with source None: both files were missing and
                // no stray temp existed, so an empty board is legitimate.
                return MatchesBinding() && (source != PortDigViewSource.None || storage == PortDigStorageState.Fresh);
            }
        }
        private bool Writable
        {
            get
            {
                // Protected, SyncPending and BindingBlocked are excluded, so those states allow
                // neither moves nor saves.
                return storage == PortDigStorageState.Fresh || storage == PortDigStorageState.Ready || storage == PortDigStorageState.SaveFailed;
            }
        }
        public bool CanMutateBoard
        {
            get
            {
                // Unlike CanSave, moves also require nothing unsaved, so a move never stacks on
                // uncommitted values. CanSave tolerates dirty so TrySave can flush them.
                return MatchesBinding() && Writable && !dirty && !profilePending;
            }
        }
        public bool CanSave
        {
            get
            {
                return MatchesBinding() && Writable && !profilePending;
            }
        }
        public bool HasPendingSync
        {
            get
            {
                return profilePending;
            }
        }

        public bool CanUseForTrail
        {
            get
            {
                // Claiming needs the shown board to come from a valid primary file and to equal
                // the secured snapshot, meaning memory is exactly what is on disk.
                return MatchesBinding() && Writable && !dirty && !profilePending && source == PortDigViewSource.Primary
                    && expectedPrimary != null && expectedPrimary.kind == ReadKind.Valid && secured == JsonUtility.ToJson(data);
            }
        }
        public string ProblemCode
        {
            get { return StorageState == PortDigStorageState.BindingBlocked ? "BindingBlocked" : problem; }
        }
        public string StatusText
        {
            get
            {
                // Checks run in order: binding, pending profile sync, failed save, then
                // protection. Fresh and Ready fall through to an empty string.
                if (StorageState == PortDigStorageState.BindingBlocked)
                    return "Vorheriges Profil noch nicht abgeglichen. Fundstelle vorübergehend gesperrt.";
                if (profilePending)
                    return "Profilaktion bereits bestätigt; Grabungsdatei noch nicht abgeglichen. Erneut prüfen; keine erneute Zahlung nötig.";
                if (storage == PortDigStorageState.SaveFailed)
                    return dirty ? "Grabungsstand noch nicht gespeichert. Erneut prüfen." : "Aktion nicht gespeichert und nicht ausgeführt. Erneut prüfen, dann Aktion wiederholen.";
                if (storage == PortDigStorageState.Protected)
                {
                    if (source == PortDigViewSource.BackupPreview)
                        return "Ältere Sicherung als Vorschau; Aktualität unbekannt. Aktionen gesperrt. Vorhandene Dateien bleiben erhalten.";
                    return dirty
                        ? "Dateien verändert oder nicht lesbar. Ungesicherte Werte bleiben im Speicher; Aktionen gesperrt."
                        : source == PortDigViewSource.Primary
                            ? "Fundstelle angezeigt; Dateifamilie geschützt. Aktionen gesperrt. Vorhandene Dateien bleiben erhalten."
                            : "Fundstelle derzeit nicht verfügbar. Vorhandene Dateien bleiben geschützt.";
                }
                return "";
            }
        }

        public int MaxEnergy
        {
            // The level is clamped to 0..3. Level 2 gives 16 + 2*2 = 20 energy, and the maximum is
            // 22.
            get { return 16 + Mathf.Clamp(game.State.excavationBrushLevel, 0, 3) * 2; }
        }
        public double BrushCost
        {
            // Level 0 costs 100, level 1 costs 400 and level 2 costs 900. UpgradeBrush refuses at
            // level 3, so the 1600 figure is never charged.
            get { return 100d * Math.Pow(game.State.excavationBrushLevel + 1, 2d); }
        }
        public double RewardCoins
        {
            // Stage values below 1 count as 1, so stage 3 pays 120 coins. Claim recomputes the
            // same formula from data.stage.
            get { return 40 * Math.Max(1, State.stage); }
        }
        private bool Busy
        {
            get { return game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active; }
        }
        private bool Feature
        {
            get { return game.Access(PortJourneyFeature.Excavation).Available; }
        }
        public void Load()
        {
            // A reload during a write is ignored. If unsaved values cannot be flushed, memory is
            // kept rather than replaced from the file, and listeners are told about the failure.
            if (writing) return;
            // Automatischer Ladevorgang darf nicht ungesehene Werte durch eine Datei ersetzen.
            if (dirty && !FlushPending())
            {
                Publish();
                return;
            }
            BindCurrent();
        }
        private void BindCurrent()
        {
            // Re-resolves the paths on every bind, so a profile switch moves the board to that
            // profile's file.
            ResolveBinding(out path, out boundProfile, out boundJourney);
            // Clearing the flags is consistent because callers only get here after a successful
            // flush or with nothing dirty.
            dirty = false;
            profilePending = false;
            expectedPrimary = Read(path);
            expectedBackup = Read(path + ".bak");
            // The primary wins. A valid backup is shown only as a preview, and with neither file
            // valid the view is empty.
            source = expectedPrimary.kind == ReadKind.Valid ? PortDigViewSource.Primary
                : expectedBackup.kind == ReadKind.Valid ? PortDigViewSource.BackupPreview : PortDigViewSource.None;
            data = source == PortDigViewSource.Primary ? expectedPrimary.data
                : source == PortDigViewSource.BackupPreview ? expectedBackup.data
                : new PortDigSave { brushLevel = Mathf.Clamp(game.State.excavationBrushLevel, 0, 3) };
            // The profile's brush level overrides the value in a valid primary. A backup preview
            // keeps its stored value.
            if (source == PortDigViewSource.Primary) data.brushLevel = Mathf.Clamp(game.State.excavationBrushLevel, 0, 3);
            secured = JsonUtility.ToJson(data);
            problem = "";
            // Example: primary corrupt and backup valid gives Protected, a BackupPreview view and
            // the primary's parse code. Primary missing with a valid backup gives
            // "PrimaryMissing". Both missing but path+".tmp" present gives "ForeignTemp".
            if (expectedPrimary.kind == ReadKind.Valid && (expectedBackup.kind == ReadKind.Valid || expectedBackup.kind == ReadKind.Missing))
                storage = PortDigStorageState.Ready;
            else if (expectedPrimary.kind == ReadKind.Missing && expectedBackup.kind == ReadKind.Missing && !ForeignTemp(path))
                storage = PortDigStorageState.Fresh;
            else
            {
                storage = PortDigStorageState.Protected;
                problem = expectedPrimary.kind == ReadKind.Valid ? "Backup" + expectedBackup.code
                    : expectedPrimary.kind == ReadKind.Missing ? expectedBackup.kind == ReadKind.Missing ? "ForeignTemp" : "PrimaryMissing"
                    : expectedPrimary.code;
                Debug.LogWarning("PORT_DIG_LOAD: " + problem + "; existing family protected: " + path);
            }
            Publish();
        }
        public bool RetryStorage()
        {
            // After a successful rebind the storage is Ready, Fresh or Protected, so this returns
            // true only for the first two.
            if (writing) return false;
            if (dirty && !FlushPending()) return false;
            BindCurrent();
            return CanSave;
        }
        private bool FlushPending()
        {
            if (!dirty) return true;
            // On failure dirty stays set, so later Load calls keep refusing to overwrite memory
            // from disk.
            if (!Commit(data)) { Publish(); return false; }
            dirty = false; profilePending = false; source = PortDigViewSource.Primary;
            secured = JsonUtility.ToJson(data);
            Publish();
            return true;
        }
        public bool Begin()
        {
            // A new run needs no active run, any finished run already rewarded, and attempts below
            // int.MaxValue so the increment cannot overflow.
            if (!Feature || Busy || !CanMutateBoard || !PortExcavationJson102.Valid(data)
                || data.active || data.complete && !data.rewarded || data.attempts == int.MaxValue) return false;
            PortDigSave b = new PortDigSave();
            // A fresh id per run. Claim records it in the profile to prevent a second payout for
            // the same run.
            b.runId = Guid.NewGuid().ToString("N");
            b.brushLevel = Mathf.Clamp(game.State.excavationBrushLevel, 0, 3);
            b.completed = data.completed;
            b.attempts = data.attempts + 1;
            b.stage = Mathf.Max(1, game.State.currentStageLevel);
            b.energy = MaxEnergy;
            b.probes = 3;
            b.active = true;
            // Fisher–Yates shuffle of indices 0..19. The first six shuffled indices get bones and
            // the next three get -1.
            int[] order = new int[Columns * Rows];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1), t = order[i]; order[i] = order[j]; order[j] = t;
            }
            for (int i = 0; i < BoneCount; i++) b.cells[order[i]] = i + 1;
            for (int i = BoneCount; i < BoneCount + 3; i++) b.cells[order[i]] = -1;
            // The candidate is committed before it replaces data, so a failed write leaves the
            // previous board in place.
            if (!Commit(b)) { Publish(); return false; }
            data = b; Secured();
            return true;
        }
        public int AdjacentBones(int index)
        {
            // Example: index 7 gives x=2, y=1, so the loops check rows 0..2 and columns 1..3,
            // eight neighbours. Index 0 checks only three. Only cells above 0 count, so -1 cells
            // are ignored.
            int n = 0, x = index % 5, y = index / 5;
            for (int yy = Math.Max(0, y - 1); yy <= Math.Min(Rows - 1, y + 1); yy++)
                for (int xx = Math.Max(0, x - 1); xx <= Math.Min(Columns - 1, x + 1); xx++)
                {
                    if (xx == x && yy == y) continue;
                    if (State.cells[yy * Columns + xx] > 0) n++;
                }
            return n;
        }
        private bool CanAct(int index)
        {
            // Shared guard for Dig, Scan and Mark. It also range-checks index, so the array
            // accesses in those methods stay within the 20 cells.
            return Feature && !Busy && CanMutateBoard && PortExcavationJson102.Valid(data) && index >= 0 && index < Columns * Rows && data.active;
        }
        public bool Dig(int index)
        {
            // A dig that would find the last bone is refused while completed is already
            // int.MaxValue, so completed++ cannot overflow.
            if (!CanAct(index) || data.revealed[index] || data.energy <= 0
                || data.cells[index] > 0 && data.found == BoneCount - 1 && data.completed == int.MaxValue) return false;
            PortDigSave b = Clone(data);
            b.revealed[index] = true;
            b.marked[index] = false;
            // A -1 cell costs 3 energy and any other cell costs 1, floored at 0. For example,
            // energy 2 on a -1 cell drops to 0 and ends the run.
            b.energy = Mathf.Max(0, b.energy - (b.cells[index] < 0 ? 3 : 1));
            if (b.cells[index] > 0) b.found++;
            // Finding the sixth bone completes the run even if that same dig drains the last
            // energy.
            if (b.found == BoneCount)
            {
                b.complete = true;
                b.active = false;
                b.completed++;
            }
            else if (b.energy == 0) b.active = false;
            return BoardAction(b);
        }
        public bool Scan(int index)
        {
            // Each cell can be scanned once, and each run starts with three probes.
            if (!CanAct(index) || data.scanned[index] || data.probes <= 0) return false;
            PortDigSave b = Clone(data);
            b.scanned[index] = true;
            b.probes--;
            return BoardAction(b);
        }
        public bool Mark(int index)
        {
            // Toggles the flag. Revealed cells cannot be marked, and Dig clears any mark on the
            // cell it reveals.
            if (!CanAct(index) || data.revealed[index]) return false;
            PortDigSave b = Clone(data);
            b.marked[index] = !b.marked[index];
            return BoardAction(b);
        }
        private bool BoardAction(PortDigSave next)
        {
            if (!Commit(next)) { Publish(); return false; }
            // The committed values are copied into the existing data object instead of swapping
            // the reference.
            Copy(next, data);
            Secured();
            return true;
        }
        private bool ProfilePreflight()
        {
            if (!Feature || Busy || !CanMutateBoard) return false;
            // Memory that fails validation or files changed on disk both switch to Protected
            // before any profile money moves. The out values are not used.
            if (!PortExcavationJson102.Valid(data)) { Protect("InvalidMemory"); Publish(); return false; }
            ReadResult p, b;
            if (!TrustedFamily(out p, out b)) { Protect("ExternalChange"); Publish(); return false; }
            return true;
        }
        public bool Claim()
        {
            if (!Feature || Busy || !CanMutateBoard || !CanUseForTrail || !data.complete || data.rewarded
                || string.IsNullOrEmpty(data.runId) || !ProfilePreflight()) return false;
            System.Collections.Generic.List<string> oldList = game.State.claimedExcavations;
            // The run id is already in the profile, so an earlier payout was saved but the board
            // was not. The board is only marked rewarded and no coins are added.
            if (oldList != null && oldList.Contains(data.runId))
            {
                // Ein Ausfall zwischen Profiltresor und Grabungssicherung schließt die Belohnung trotzdem;
                // auch nach einem anderen Spielstart wird keine zweite Auszahlung möglich.
                data.rewarded = true; ProjectProfile();
                return false;
            }
            // Snapshot for rollback. The list is copied so its contents can be restored into the
            // same list instance.
            double oldCoins = game.State.coins, oldRunes = game.State.ancientRunes, oldEarned = game.State.achievementStats.totalCoinsEarned;
            System.Collections.Generic.List<string> listCopy = oldList == null ? null : new System.Collections.Generic.List<string>(oldList);
            if (oldList == null) game.State.claimedExcavations = new System.Collections.Generic.List<string>();
            game.State.claimedExcavations.Add(data.runId);
            double reward = 40 * Math.Max(1, data.stage);
            game.State.coins += reward;
            game.State.ancientRunes += 1;
            game.State.achievementStats.totalCoinsEarned += reward;
            // If the profile save fails, every changed profile field is restored and the board is
            // left untouched.
            if (!game.TrySave())
            {
                game.State.coins = oldCoins; game.State.ancientRunes = oldRunes; game.State.achievementStats.totalCoinsEarned = oldEarned;
                if (oldList == null) game.State.claimedExcavations = null;
                else { oldList.Clear(); oldList.AddRange(listCopy); game.State.claimedExcavations = oldList; }
                return false;
            }
            // The payout is durable at this point. If ProjectProfile then fails, profilePending
            // stays set, and the recorded run id still blocks a repeat payout.
            data.rewarded = true;
            ProjectProfile();
            return true;
        }
        public bool UpgradeBrush()
        {
            // Upgrades are refused during an active run and at level 3, and the player must afford
            // BrushCost.
            if (!Feature || Busy || !CanMutateBoard || data.active || game.State.excavationBrushLevel >= 3
                || game.State.coins < BrushCost || !ProfilePreflight()) return false;
            double oldCoins = game.State.coins;
            int oldBrush = game.State.excavationBrushLevel;
            game.State.coins -= BrushCost; game.State.excavationBrushLevel++;
            if (!game.TrySave())
            {
                game.State.coins = oldCoins; game.State.excavationBrushLevel = oldBrush;
                return false;
            }
            data.brushLevel = game.State.excavationBrushLevel;
            ProjectProfile();
            return true;
        }
        private void ProjectProfile()
        {
            // profilePending is set before Commit so that a write failure inside Commit records
            // SyncPending rather than SaveFailed.
            dirty = true; profilePending = true; source = PortDigViewSource.PendingMemory;
            if (Commit(data))
            {
                dirty = false; profilePending = false;
                Secured();
            }
            else
            {
                // SyncPending is not Writable, so further moves and saves stay blocked until
                // RetryStorage rebinds.
                if (storage == PortDigStorageState.SaveFailed) storage = PortDigStorageState.SyncPending;
                Publish();
            }
        }
        public void Save() { TrySave(); }
        public bool TrySave()
        {
            // CanSave is false unless the binding matches, storage is Writable and no profile sync
            // is pending.
            if (!CanSave || writing) return false;
            ReadResult p, b;
            if (!TrustedFamily(out p, out b))
            {
                // If memory differs from the last confirmed state it is marked dirty, so a later
                // Load will not overwrite it with the changed files.
                if (secured != JsonUtility.ToJson(data)) { dirty = true; source = PortDigViewSource.PendingMemory; }
                Protect("ExternalChange");
                Publish();
                return false;
            }
            string json = JsonUtility.ToJson(data);
            // Nothing differs from disk, so no write happens and the call reports success.
            if (!dirty && json == secured) return true;
            dirty = true; source = PortDigViewSource.PendingMemory;
            return FlushPending();
        }
        private void Secured()
        {
            dirty = false;
            profilePending = false;
            source = PortDigViewSource.Primary;
            secured = JsonUtility.ToJson(data);
            Publish();
        }
        private bool Commit(PortDigSave candidate)
        {
            if (writing || string.IsNullOrEmpty(path)) return false;
            // Commit trusts neither memory nor disk. It validates the candidate, then re-checks
            // that both files still equal the expected bytes.
            if (!PortExcavationJson102.Valid(candidate)) { Protect("InvalidMemory"); return false; }
            ReadResult old, oldBackup;
            if (!TrustedFamily(out old, out oldBackup)) { Protect("ExternalChange"); return false; }
            writing = true;
            byte[] payload = null;
            string temp = null;
            try
            {
                // UTF-8 without a byte order mark, throwing on invalid characters. The bytes are
                // re-parsed with the same parser Read uses, so only readable content is written.
                payload = new UTF8Encoding(false, true)
                    .GetBytes(JsonUtility.ToJson(candidate, true));
                if (PortExcavationJson102.Parse(payload).kind != PortExcavationJson102.Kind.Valid)
                { Protect("InvalidMemory"); return false; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The unique name plus CreateNew means an existing file is never overwritten by
                // the temp write.
                temp = path + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    f.Write(payload, 0, payload.Length);
                ReadResult beforeCommit, backupBeforeCommit;
                // The family is checked again after the temp write to catch changes made while it
                // was being written.
                if (!TrustedFamily(out beforeCommit, out backupBeforeCommit))
                { Protect("ExternalChange"); return false; }
                // old is Valid or Missing here, because TrustedFamily never trusts any other
                // expected kind. Replace moves the old primary to .bak, and Move creates the first
                // primary.
                if (old.kind == ReadKind.Valid) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
                if (Confirm(payload, old)) return true;
                Protect("CommitUncertain");
                return false;
            }
            catch (Exception e)
            {
                // Ein ausgefallener Ersetzen-/Bak-Schritt ist erst nach Binnen- und Familien-Confirmation fehlgeschlagen.
                if (payload != null && Confirm(payload, old)) return true;
                ReadResult currentOld, currentBackup;
                bool familyTrusted = TrustedFamily(out currentOld, out currentBackup);
                // If the family is unchanged, the failure is recoverable: SyncPending while a
                // profile change awaits, otherwise SaveFailed.
                if (familyTrusted) { storage = profilePending ? PortDigStorageState.SyncPending : PortDigStorageState.SaveFailed; problem = "WriteFailed"; }
                else Protect("CommitUncertain");
                Debug.LogWarning("PORT_DIG_SAVE: " + problem + "; " + e.GetType().Name + ": " + e.Message);
                return false;
            }
            finally { writing = false; }
        }
        private bool Confirm(byte[] payload, ReadResult old)
        {
            ReadResult r = Read(path), b = Read(path + ".bak");
            // With a previous valid primary, .bak must now hold exactly those old bytes. With
            // none, .bak must not exist.
            bool backupOk = old.kind == ReadKind.Valid ? b.kind == ReadKind.Valid && Equal(b.bytes, old.bytes) : b.kind == ReadKind.Missing;
            if (r.kind != ReadKind.Valid || !Equal(r.bytes, payload) || !backupOk) return false;
            // The confirmed contents become the new expected state for later TrustedFamily checks.
            expectedPrimary = r; expectedBackup = b;
            storage = PortDigStorageState.Ready; problem = "";
            return true;
        }
        private bool TrustedFamily(out ReadResult primary, out ReadResult backup)
        {
            primary = Read(path); backup = Read(path + ".bak");
            // Before the first bind the expectations are null, so nothing is trusted. Two missing
            // files next to a stray path+".tmp" are also untrusted.
            return expectedPrimary != null && expectedBackup != null
                && SameExpected(expectedPrimary, primary) && SameExpected(expectedBackup, backup)
                && !(primary.kind == ReadKind.Missing && backup.kind == ReadKind.Missing && ForeignTemp(path));
        }
        private static bool SameExpected(ReadResult expected, ReadResult current)
        {
            // Only Missing or Valid expectations can ever match. A family bound with corrupt or
            // unreadable files stays untrusted until rebound.
            return expected.kind == ReadKind.Missing ? current.kind == ReadKind.Missing
                : expected.kind == ReadKind.Valid && current.kind == ReadKind.Valid && Equal(expected.bytes, current.bytes);
        }
        private static bool Equal(byte[] a, byte[] b)
        {
            // A null array on either side counts as unequal, even when both are null.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private void Protect(string code)
        {
            // Protect does not notify listeners, so each caller calls Publish itself.
            storage = PortDigStorageState.Protected; problem = code;
            if (dirty) source = PortDigViewSource.PendingMemory;
        }
        private void ResolveBinding(out string board, out string profile, out bool journey)
        {
            journey = game.IsJourney;
            profile = Path.GetFullPath(game.ProfileSavePath);
            // The shared file under persistentDataPath is used only without a path override and
            // outside journey mode. Otherwise the board sits beside the profile file.
            board = Path.GetFullPath(string.IsNullOrEmpty(game.SavePathOverride) && !journey
                ? Path.Combine(Application.persistentDataPath, "brisato-excavation.json")
                : game.ProfileSavePath + ".excavation.json");
        }
        private bool MatchesBinding()
        {
            // Paths compare case-insensitively. Any exception, for example from resolving paths,
            // counts as a mismatch and hides the board.
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string board, profile;
                bool journey;
                ResolveBinding(out board, out profile, out journey);
                return journey == boundJourney && string.Equals(board, path, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(profile, boundProfile, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
        private static bool ForeignTemp(string board)
        {
            // Errors other than not-found count as a temp file being present, which leans toward
            // protecting the files.
            try { File.GetAttributes(board + ".tmp"); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (Exception) { return true; }
        }
        private enum ReadKind
        {
            Missing,
            Valid,
            Corrupt,
            Unsupported,
            ReadFailed
        }
        private sealed class ReadResult
        {
            public ReadKind kind;
            public byte[] bytes;
            public PortDigSave data;
            public string code = "";
        }
        /// <summary>
        /// Reads with FileShare.Read and keeps the raw bytes for comparison. A missing file or
        /// directory gives Missing, any other exception gives ReadFailed, and any non-Valid,
        /// non-Unsupported parse result gives Corrupt.
        /// </summary>
        private static ReadResult Read(string file)
        {
            try
            {
                byte[] bytes;
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); bytes = buffer.ToArray(); }
                PortExcavationJson102.Result r = PortExcavationJson102.Parse(bytes);
                return new ReadResult { kind = r.kind == PortExcavationJson102.Kind.Valid ? ReadKind.Valid
                    : r.kind == PortExcavationJson102.Kind.Unsupported ? ReadKind.Unsupported : ReadKind.Corrupt,
                    bytes = bytes, data = r.data, code = r.code };
            }
            catch (FileNotFoundException) { return new ReadResult { kind = ReadKind.Missing, code = "Missing" }; }
            catch (DirectoryNotFoundException) { return new ReadResult { kind = ReadKind.Missing, code = "Missing" }; }
            catch (Exception) { return new ReadResult { kind = ReadKind.ReadFailed, code = "ReadFailed" }; }
        }
        private static PortDigSave Clone(PortDigSave b)
        {
            PortDigSave c = new PortDigSave(); Copy(b, c); return c;
        }
        /// <summary>
        /// Copies into b's existing arrays, so both saves must already have arrays of at least 20
        /// entries.
        /// </summary>
        private static void Copy(PortDigSave a, PortDigSave b)
        {
            b.version = a.version; b.brushLevel = a.brushLevel; b.completed = a.completed;
            b.attempts = a.attempts; b.runId = a.runId; b.stage = a.stage; b.energy = a.energy;
            b.probes = a.probes; b.found = a.found; b.active = a.active;
            b.complete = a.complete; b.rewarded = a.rewarded;
            Array.Copy(a.cells, b.cells, Columns * Rows);
            Array.Copy(a.revealed, b.revealed, Columns * Rows);
            Array.Copy(a.scanned, b.scanned, Columns * Rows);
            Array.Copy(a.marked, b.marked, Columns * Rows);
        }
        private void Publish()
        {
            // Called after each state transition, including failed ones, so listeners can re-read
            // StatusText and the Can properties.
            if (Changed != null) Changed();
        }
    }
}
