/*
 * Keeps a per-profile journal of creature encounters and defeats, counted in memory from the
 * game's creature events and stored as JSON in a primary file with a .bak copy. Binding resolves
 * the file path from the game's current profile, reads both files and picks a storage state.
 * Fresh, Ready and SaveFailed allow writes; any unexpected file state becomes Protected and the
 * files are left as they are. Each save checks that both files still hold the bytes last seen,
 * swaps in a temp file, then rereads both files to confirm. Changed fires after each state change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StaticFile = System.IO.File;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlbeTec {
    /// <summary>
    /// Plain serializable values: version starts at 1, hintRow at -1, and the rest take their type
    /// defaults.
    /// </summary>
    [Serializable]
    public sealed class PortFieldTrailSave {
        public int version = 1;
        public int hintRow = -1;
        public bool optIn;
        public string hintBoardId;
        public string hintReceipt;
    }

    /// <summary>
    /// The constructor subscribes to the game's CreatureEvent, and only Dispose removes that
    /// subscription.
    /// </summary>
    public sealed class PortFieldJournal : IDisposable {
        /// <summary>
        /// Snapshot of one file read. The bytes are kept for byte-exact comparison. Missing and
        /// ReadFailed results carry no bytes.
        /// </summary>
        private sealed class ReadResult { public ReadKind kind; public byte[] bytes; public PortJournalSave data; public string code = ""; public string detail = ""; }
        /// <summary>
        /// Unsupported mirrors the parser's Unsupported kind; Corrupt covers every other non-valid
        /// parse.
        /// </summary>
        private enum ReadKind { Missing, Valid, Corrupt, Unsupported, ReadFailed }

        private readonly PortGame game;
        public event Action Changed;
        private PortJournalSave data = new PortJournalSave();
        /// <summary>
        /// Full paths captured at bind time and compared case-insensitively in MatchesBinding.
        /// </summary>
        private string path, boundProfile;
        /// <summary>
        /// dirty marks observations not yet committed. writing blocks re-entry, for example a
        /// Changed handler calling TrySave during a flush.
        /// </summary>
        private bool boundJourney, dirty, disposed, writing;
        /// <summary>
        /// Unscaled time before which Tick will not autosave.
        /// </summary>
        private float nextSave;
        /// <summary>
        /// What the primary and .bak files held at the last bind or commit. A save proceeds only
        /// while the disk still matches these.
        /// </summary>
        private ReadResult expectedPrimary, expectedBackup;
        private string problem = "";
        private PortJournalStorageState storage = PortJournalStorageState.Missing;
        private PortJournalViewSource source = PortJournalViewSource.None;

        public PortFieldJournal(PortGame game) { this.game = game ?? throw new ArgumentNullException("game"); game.CreatureEvent += Observe; }
        /// <summary>
        /// Before any bind the path is empty, so the raw storage state is returned. After a bind, a
        /// changed profile setting reports BindingBlocked.
        /// </summary>
        public PortJournalStorageState StorageState => disposed ? PortJournalStorageState.Disposed : string.IsNullOrEmpty(path) || MatchesBinding() ? storage : PortJournalStorageState.BindingBlocked;
        public PortJournalViewSource ViewSource => disposed || !MatchesBinding() ? PortJournalViewSource.None : source;
        /// <summary>
        /// Fresh counts even though source is None, so a new profile shows an empty journal.
        /// </summary>
        public bool HasCurrentProfileData => !disposed && MatchesBinding() && (source != PortJournalViewSource.None || storage == PortJournalStorageState.Fresh);
        public bool HasUnsavedObservations => dirty;
        public bool CanObserve => !disposed && MatchesBinding() && WritableSlot;
        public bool CanSave => CanObserve;
        public string ProblemCode => StorageState == PortJournalStorageState.BindingBlocked ? "BindingBlocked" : problem;
        /// <summary>
        /// Checks run in priority order: binding block, failed save, then Protected states worded
        /// by problem, dirty and source. Ready and Fresh yield an empty string.
        /// </summary>
        public string StatusText {
            get {
                if (StorageState == PortJournalStorageState.BindingBlocked) return "Beobachtungen des vorherigen Profils sind noch nicht gespeichert. Feldtagebuch vorübergehend gesperrt.";
                if (StorageState == PortJournalStorageState.SaveFailed) return "Beobachtungen noch nicht gespeichert. Erneut sichern.";
                if (StorageState != PortJournalStorageState.Protected) return "";
                if (problem == "FutureVersion") return "Dieses Feldtagebuch benötigt eine neuere Spielversion. Vorhandene Dateien bleiben erhalten.";
                if (dirty) return "Dateien seit dem Laden verändert. Deine neuen Beobachtungen bleiben vorerst ungespeichert.";
                if (source == PortJournalViewSource.BackupPreview) return "Ältere Sicherung angezeigt. Feldtagebuch geschützt; neue Beobachtungen werden derzeit nicht gespeichert.";
                if (source == PortJournalViewSource.Primary) return "Feldtagebuch angezeigt. Die Sicherungsdatei bleibt geschützt; neue Beobachtungen werden derzeit nicht gespeichert.";
                return "Feldtagebuch derzeit nicht lesbar. Die vorhandene Sammlung bleibt geschützt.";
            }
        }

        /// <summary>
        /// Yields the in-memory list itself while current data is available.
        /// </summary>
        public IEnumerable<PortCreatureRecord> Records => HasCurrentProfileData ? data.records : Array.Empty<PortCreatureRecord>();
        public PortCreatureRecord Get(string id) => !HasCurrentProfileData ? null : data.records.Find(x => x.id == id);
        public int Discovered { get { int c = 0; foreach (PortCreatureRecord r in Records) { if (r.encounters > 0 || r.defeats > 0) ++c; } return c; } }
        /// <summary>
        /// SaveFailed stays writable so Tick and TrySave can retry it.
        /// </summary>
        private bool WritableSlot => storage == PortJournalStorageState.Fresh || storage == PortJournalStorageState.Ready || storage == PortJournalStorageState.SaveFailed;

        public void Load() {
            if (disposed) return;
            // Unsaved observations are flushed to the old binding first. If that fails, the old
            // binding stays and the memory is kept instead of being replaced by a rebind.
            if (dirty && !FlushBound(false)) { Publish(); return; }
            BindCurrent();
        }

        private void BindCurrent() {
            ResolveBinding(out string journal, out string profile, out bool journey); path = journal; boundProfile = profile; boundJourney = journey; dirty = false; nextSave = 0; source = PortJournalViewSource.None; problem = "";
            expectedPrimary = Read(path); expectedBackup = Read(path + ".bak");
            // A valid primary is shown; otherwise a valid backup is shown only as a preview.
            source = expectedPrimary.kind == ReadKind.Valid ? PortJournalViewSource.Primary : expectedBackup.kind == ReadKind.Valid ? PortJournalViewSource.BackupPreview : PortJournalViewSource.None;
            data = source == PortJournalViewSource.Primary ? expectedPrimary.data : source == PortJournalViewSource.BackupPreview ? expectedBackup.data : new PortJournalSave();
            // Example problem codes: a valid primary with an unreadable backup gives
            // "BackupReadFailed". A missing primary with a present backup gives "PrimaryMissing".
            // Both files missing with a stray .tmp gives "ForeignTemp".
            if ((expectedPrimary.kind == ReadKind.Valid && (expectedBackup.kind == ReadKind.Valid || expectedBackup.kind == ReadKind.Missing))) storage = PortJournalStorageState.Ready;
            else if (expectedPrimary.kind == ReadKind.Missing && expectedBackup.kind == ReadKind.Missing && !ForeignTempPresent(path)) storage = PortJournalStorageState.Fresh;
            else { storage = PortJournalStorageState.Protected; problem = expectedPrimary.kind == ReadKind.Valid ? "Backup" + expectedBackup.code : expectedPrimary.kind == ReadKind.Missing ? expectedBackup.kind == ReadKind.Missing ? "ForeignTemp" : "PrimaryMissing" : expectedPrimary.code; UnityEngine.Debug.LogWarning("PORT_JOURNAL_LOAD: " + problem + "; existing family protected: " + path); }
            Publish();
        }
        public bool TrySave() { return !disposed && MatchesBinding() && WritableSlot && FlushBound(false); }
        public void Save() { TrySave(); }
        public bool RetryStorage() {
            if (disposed || writing) return false;
            // With pending data, the files must be unchanged since binding. The flush then runs as
            // an explicit retry so a Protected slot can still commit. Afterwards the binding is
            // refreshed from disk.
            if (dirty) { ReadResult p, b; if (!TrustedFamily(out p, out b)) { Protect("ExternalChange"); return false; } if (!FlushBound(true)) return false; }
            BindCurrent(); return CanSave;
        }
        /// <summary>
        /// nextSave is set before the attempt, so a failing save is retried at most every 10
        /// seconds. It starts at 0, so the first dirty tick saves at once.
        /// </summary>
        public void Tick() { if (CanSave && dirty && Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 10; TrySave(); } }

        private void Observe(PortEnemy enemy, bool killed) {
            if (!CanObserve) return;
            if (enemy == null) return;
            // A boss on stage level 3 is keyed "boss3". Other enemies use variant, falling back to
            // type.
            string id = enemy.isBoss ? "boss" + game.State.currentStageLevel : string.IsNullOrEmpty(enemy.variant) ? enemy.type : enemy.variant;
            if (string.IsNullOrWhiteSpace(id)) return;
            PortCreatureRecord r = data.records.Find(x => x.id == id);
            if (r == null) { r = new PortCreatureRecord { id = id }; data.records.Add(r); }
            // A counter stuck at int.MaxValue leaves the journal untouched and not dirty.
            if (killed) { if (r.defeats == int.MaxValue) return; ++r.defeats; } else { if (r.encounters == int.MaxValue) return; ++r.encounters; }
            dirty = true; source = PortJournalViewSource.UnsavedMemory; Publish();
        }

        private bool FlushBound(bool explicitRetry) {
            // explicitRetry lets RetryStorage write from a non-writable slot.
            if (writing || string.IsNullOrEmpty(path) || (!WritableSlot && !explicitRetry)) return false;
            // Nothing to write, so success means only that the slot is writable.
            if (!dirty) return WritableSlot;
            writing = true;
            try {
                ReadResult before, prior;
                if (!TrustedFamily(out before, out prior)) { Protect("ExternalChange"); return false; }
                string dir = Path.GetDirectoryName(path); Directory.CreateDirectory(dir);
                // No BOM, and invalid characters throw, ending in the catch below.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(JsonUtility.ToJson(data, true));
                // The exact bytes are parsed back before the disk is touched.
                var check = PortJournalJson100.Parse(bytes); if (check.kind != PortJournalJson100.Kind.Valid) { Protect("InvalidMemory"); return false; }
                // The unique name plus FileMode.CreateNew means an existing file is never
                // overwritten here.
                string temp = path + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) fs.Write(bytes, 0, bytes.Length);
                // The family is checked again after the temp write, just before the swap.
                ReadResult lastPrimary, lastBackup; if (!TrustedFamily(out lastPrimary, out lastBackup)) { Protect("ExternalChange"); return false; }
                // File.Replace moves the old primary into .bak. Without a previous primary, the
                // temp file is simply moved into place.
                if (before.kind == ReadKind.Valid) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
                var p = Read(path); var b = Read(path + ".bak");
                // If a primary existed, .bak must now equal its old bytes exactly. Otherwise .bak
                // must be absent.
                bool backupOk = before.kind == ReadKind.Valid ? b.kind == ReadKind.Valid && Equal(b.bytes, before.bytes) : b.kind == ReadKind.Missing;
                if (p.kind != ReadKind.Valid || !Equal(p.bytes, bytes) || !backupOk) { Protect("CommitUncertain"); return false; }
                // The verified files become the new expected snapshots.
                expectedPrimary = p; expectedBackup = b; dirty = false; storage = PortJournalStorageState.Ready; source = PortJournalViewSource.Primary; problem = ""; Publish();
                return true;
            } catch (Exception e) {
                // If the files still match the expected snapshots, the failure counts as retryable
                // SaveFailed with a 10-second delay. Otherwise the slot is Protected.
                if (TrustedFamily(out ReadResult tp, out ReadResult tb)) { storage = PortJournalStorageState.SaveFailed; source = PortJournalViewSource.UnsavedMemory; problem = "WriteFailed"; nextSave = Time.unscaledTime + 10; Publish(); }
                else Protect("CommitUncertain");
                UnityEngine.Debug.LogWarning("PORT_JOURNAL_SAVE: " + problem + "; " + e.GetType().Name + ": " + e.Message);
                return false;
            } finally { writing = false; }
        }
        /// <summary>
        /// Both files must equal the expected snapshots byte for byte, with Missing staying
        /// Missing, and each must be Valid or Missing. A stray .tmp beside two missing files also
        /// fails.
        /// </summary>
        private bool TrustedFamily(out ReadResult primary, out ReadResult backup) {
            primary = Read(path); backup = Read(path + ".bak");
            if (expectedPrimary == null || expectedBackup == null || !SameExpected(expectedPrimary, primary) || !SameExpected(expectedBackup, backup)) return false;
            if (primary.kind == ReadKind.Missing && backup.kind == ReadKind.Missing && ForeignTempPresent(path)) return false;
            return (primary.kind == ReadKind.Valid || primary.kind == ReadKind.Missing) && (backup.kind == ReadKind.Valid || backup.kind == ReadKind.Missing);
        }
        /// <summary>
        /// An expected Corrupt, Unsupported or ReadFailed result never matches, so slots protected
        /// for those reasons cannot be written.
        /// </summary>
        private static bool SameExpected(ReadResult expected, ReadResult current) { return expected.kind == ReadKind.Missing ? current.kind == ReadKind.Missing : expected.kind == ReadKind.Valid && current.kind == ReadKind.Valid && Equal(expected.bytes, current.bytes); }
        private static bool Equal(byte[] a, byte[] b) { return a != null && b != null && a.SequenceEqual(b); }
        /// <summary>
        /// Pending observations stay in memory and are shown as unsaved.
        /// </summary>
        private void Protect(string code) { storage = PortJournalStorageState.Protected; problem = code; if (dirty) source = PortJournalViewSource.UnsavedMemory; Publish(); }
        /// <summary>
        /// Without an override and outside a journey, a single file in persistentDataPath is used.
        /// Otherwise the journal sits beside the profile save with ".journal.json" appended.
        /// GetFullPath can throw; MatchesBinding catches that.
        /// </summary>
        private void ResolveBinding(out string journal, out string profile, out bool journey){journey=game.IsJourney;profile=Path.GetFullPath(game.ProfileSavePath);journal=Path.GetFullPath(string.IsNullOrEmpty(game.SavePathOverride)&&!journey?Path.Combine(Application.persistentDataPath,"brisato-fieldjournal.json"):game.ProfileSavePath+".journal.json");}
        /// <summary>
        /// Any resolution error counts as a mismatch, which blocks the journal.
        /// </summary>
        private bool MatchesBinding(){ if(string.IsNullOrEmpty(path))return false;try{ResolveBinding(out string journal,out string profile,out bool journey);return journey==boundJourney&&string.Equals(path,journal,StringComparison.OrdinalIgnoreCase)&&string.Equals(boundProfile,profile,StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
        /// <summary>
        /// Only "not found" errors mean no temp file. Any other error counts as present.
        /// </summary>
        private static bool ForeignTempPresent(string journal) { try { StaticFile.GetAttributes(journal + ".tmp"); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } catch (Exception) { return true; } }
        /// <summary>
        /// A missing file or directory reads as Missing; any other exception becomes ReadFailed
        /// with its type and message.
        /// </summary>
        private static ReadResult Read(string file) { try { byte[] b; using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var m = new MemoryStream()) { f.CopyTo(m); b = m.ToArray(); } var p = PortJournalJson100.Parse(b); return new ReadResult { kind = p.kind == PortJournalJson100.Kind.Valid ? ReadKind.Valid : p.kind == PortJournalJson100.Kind.Unsupported ? ReadKind.Unsupported : ReadKind.Corrupt, bytes = b, data = p.data, code = p.code, detail = p.detail }; } catch (FileNotFoundException) { return new ReadResult { kind = ReadKind.Missing, code = "Missing" }; } catch (DirectoryNotFoundException) { return new ReadResult { kind = ReadKind.Missing, code = "Missing" }; } catch (Exception e) { return new ReadResult { kind = ReadKind.ReadFailed, code = "ReadFailed", detail = e.GetType().Name + ": " + e.Message }; } }
        private void Publish() { Changed?.Invoke(); }
        public void Dispose() {
            if (disposed) return;
            // Unsubscribing first stops new observations from arriving during the final flush.
            game.CreatureEvent -= Observe;
            if (dirty && WritableSlot && !FlushBound(false)) UnityEngine.Debug.LogWarning("PORT_JOURNAL_SAVE: Final bound-slot flush failed; observations remain uncommitted in this disposed session.");
            // disposed is set after the flush so FlushBound can still run, and Publish lets
            // listeners see the Disposed state.
            disposed = true; Publish();
        }
    }
}
