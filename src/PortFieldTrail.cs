/*
 * Offers a one-time hint for a board of 4 rows by 5 cells, kept in a JSON file next to the
 * player's profile save with a ".bak" backup. During a combat on an optional expedition, a marker
 * appears near the player after a delay. Walking into it captures the row with the most hidden
 * bones. A boss victory witnessed in that same combat, with the board unchanged, stores that row
 * as the hint. All state is bound to one profile path, one game state object and the journey flag,
 * and every write first checks the primary and backup files byte for byte against the snapshots
 * taken at bind time. The call order is: Load binds; the combat Start event takes a snapshot; a
 * boss defeat sets the witness; BossVictory commits, and RetryPendingVictory repeats a commit that
 * failed.
 */
using System;
using System.IO;
using UnityEngine;
namespace AlbeTec {
public sealed class PortFieldTrail : IDisposable {
    /// <summary>
    /// Reach is both the pickup radius and the margin the marker keeps from the canvas edges;
    /// Offset is how far to the side of the player the marker is placed.
    /// </summary>
    public const float SpawnDelay = 1.5f, Reach = 22f, Offset = 72f;
    private enum ReadKind { Missing, Valid, Corrupt, Unsupported, ReadFailed }
    /// <summary>
    /// bytes are kept so later reads can be compared byte for byte; they are null for Missing and
    /// ReadFailed.
    /// </summary>
    private sealed class ReadResult { public ReadKind kind; public byte[] bytes; public PortFieldTrailSave data; }
    private readonly PortGame game; private readonly PortExcavation excavation;
    /// <summary>
    /// familyReady is true only while the primary and backup pair is healthy and matches its
    /// snapshots. Every hint and write path requires it. writing and retrying block re-entry while
    /// file work is in progress.
    /// </summary>
    private string path, boundProfile; private bool boundJourney, familyReady, preview, writing, retrying, disposed;
    /// <summary>
    /// expectedPrimary and expectedBackup are the last contents read or confirmed; if a later read
    /// differs from them, the files are treated as changed by something else.
    /// </summary>
    private PortState boundState; private ReadResult expectedPrimary, expectedBackup; private PortFieldTrailSave saved = new PortFieldTrailSave();
    /// <summary>
    /// won outlives ResetCombat, so a victory whose save failed keeps its candidate until
    /// CompletePending runs or the board no longer matches.
    /// </summary>
    private bool combatOpen, markerVisible, collectedThisCombat, startValid, bossWitness, won, profileCommitted;
    /// <summary>
    /// generation increases at every combat Start, so a snapshot from an earlier combat never
    /// passes StartMatches.
    /// </summary>
    private float combatClock, pickupRetry, markerX, markerY; private long generation, startGeneration;
    private string startProfile, startTrail, startExpedition, candidateBoardId, candidateProfilePath, witnessBoss, problem = "";
    private bool startJourney; private PortState startState; private int startStage, candidateRow = -1;
    /// <summary>
    /// These hold the bytes and prior state of a write whose outcome could not be confirmed, so a
    /// retry can first check whether the file already contains them.
    /// </summary>
    private byte[] attemptedPayload; private ReadResult attemptedPrior;
    /// <summary>
    /// Both handlers stay subscribed until Dispose removes them.
    /// </summary>
    public PortFieldTrail(PortGame game, PortExcavation excavation) { this.game = game ?? throw new ArgumentNullException(nameof(game)); this.excavation = excavation ?? throw new ArgumentNullException(nameof(excavation)); game.CombatEvent += OnCombatEvent; game.CreatureEvent += OnCreatureEvent; }
    public bool OptIn => !disposed && MatchesBinding() && familyReady && saved.optIn;
    public bool HasPendingVictory => !disposed && won && MatchesBinding();
    public bool CanRetryPending => HasPendingVictory && !writing && !retrying && !Busy;
    public string PendingBoardId => HasPendingVictory ? candidateBoardId : null;
    public int PendingRow => HasPendingVictory ? candidateRow : -1;
    private bool Busy => game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active;
    public string StorageProblem => won && !MatchesBinding() ? "BindingBlocked" : problem;
    /// <summary>
    /// The checks run in priority order: an unsaved victory from another binding, a pending
    /// victory, an invalidated hint, unusable files (a read-only backup preview or unavailable
    /// files), then any other stored problem.
    /// </summary>
    public string StatusText { get { if (disposed) return ""; if (won && !MatchesBinding()) return "Feldspur einer anderen Sitzung noch ungespeichert. In diesem Profil sind keine alten Hinweisrechte verfügbar."; if (HasPendingVictory) return "Jagd gewonnen. Feldnotiz noch nicht gespeichert. Erneut sichern; kein neuer Sieg nötig. Nur in dieser Sitzung erhalten."; if (problem == "HintInvalidated") return "Die gewonnene Spur passt nicht mehr zur aktiven Fundstelle oder zur noch verborgenen Zeile. Kein Hinweis vergeben."; if (!familyReady) return preview ? "Ältere Feldspursicherung als Vorschau; Aktualität unbekannt. Hinweise und Änderungen gesperrt." : "Feldspurdatei derzeit geschützt oder nicht verfügbar. Vorhandene Dateien bleiben erhalten."; if (!string.IsNullOrEmpty(problem)) return "Feldspuränderung nicht gespeichert. Bitte die Datei erneut prüfen."; return ""; } }
    /// <summary>
    /// The hint only counts for the active board whose runId matches and while its row still has a
    /// hidden bone, so revealing the whole row hides the hint without touching the file.
    /// </summary>
    public bool HasHint => !disposed && MatchesBinding() && familyReady && excavation.CanUseForTrail && excavation.State.active && !string.IsNullOrEmpty(saved.hintBoardId) && saved.hintBoardId == excavation.State.runId && saved.hintRow >= 0 && saved.hintRow < 4 && RowHasHiddenBone(saved.hintRow) && !string.IsNullOrEmpty(saved.hintReceipt);
    public int HintRow => HasHint ? saved.hintRow : -1; public string HintBoardId => HasHint ? saved.hintBoardId : null; public string HintReceipt => HasHint ? saved.hintReceipt : null;
    /// <summary>
    /// The phase is chosen in this order: Won, Hidden when the binding, files or board are
    /// unusable, Hint, Collected, then Visible or Pending. For example, with combatClock at 0.4,
    /// secondsUntilVisible is 1.5 − 0.4 = 1.1.
    /// </summary>
    public PortFieldTrailRenderState RenderState => new PortFieldTrailRenderState { phase = HasPendingVictory ? PortFieldTrailPhase.Won : !MatchesBinding() || !familyReady || !excavation.CanUseForTrail ? PortFieldTrailPhase.Hidden : HasHint ? PortFieldTrailPhase.Hint : combatOpen && candidateRow >= 0 ? PortFieldTrailPhase.Collected : CanOffer() ? (markerVisible ? PortFieldTrailPhase.Visible : PortFieldTrailPhase.Pending) : PortFieldTrailPhase.Hidden, x=markerX,y=markerY,radius=Reach, secondsUntilVisible=CanOffer()&&!markerVisible?Mathf.Max(0f,SpawnDelay-combatClock):0f,hintRow=HintRow };
    /// <summary>
    /// While a victory is pending, Load never rebinds to a different profile, because that would
    /// drop the candidate. It only rechecks the files, and only when the binding still matches.
    /// </summary>
    public void Load() { if (disposed || writing || retrying) return; ResetCombat(); if (won) { if (MatchesBinding()) RecheckBound(); return; } BindCurrent(); }
    /// <summary>
    /// When the primary is not Valid but the backup is, the backup data is shown as a preview.
    /// Healthy rejects that pair, so the preview stays read-only. A missing primary next to a stray
    /// ".tmp" file also blocks writes.
    /// </summary>
    private void BindCurrent() { boundProfile = CurrentProfile(); path = boundProfile + ".fieldtrail.json"; boundJourney = game.IsJourney; boundState = game.State; expectedPrimary = Read(path); expectedBackup = Read(path + ".bak"); preview = expectedPrimary.kind != ReadKind.Valid && expectedBackup.kind == ReadKind.Valid; saved = expectedPrimary.kind == ReadKind.Valid ? expectedPrimary.data : preview ? expectedBackup.data : new PortFieldTrailSave(); familyReady = Healthy(expectedPrimary,expectedBackup) && (expectedPrimary.kind != ReadKind.Missing || !ForeignTemp()); problem = familyReady?"":FamilyProblem(expectedPrimary,expectedBackup); attemptedPayload=null; attemptedPrior=null; }
    public bool RetryStorage() { if (disposed || writing || retrying) return false; if (won) { return MatchesBinding() && RecheckBound(); } ResetCombat(); BindCurrent(); return familyReady; }
    /// <summary>
    /// Files that are healthy but differ from the snapshots report "ExternalChange"; unhealthy
    /// files report the specific FamilyProblem.
    /// </summary>
    private bool RecheckBound() { if (!MatchesBinding()) return false; var a = Read(path); var b = Read(path + ".bak"); familyReady = Same(expectedPrimary,a) && Same(expectedBackup,b) && Healthy(a,b) && (a.kind != ReadKind.Missing || !ForeignTemp()); if (!familyReady) problem = Healthy(a,b)?"ExternalChange":FamilyProblem(a,b); else problem = ""; return familyReady; }
    /// <summary>
    /// Writing the value that is already stored only re-verifies the files. Otherwise a clone is
    /// written, and saved is replaced only after Write succeeds.
    /// </summary>
    public bool SetOptIn(bool value) { EnsureProfile(); if (disposed || won || Busy || !MatchesBinding() || !familyReady) return false; if (saved.optIn == value) return RecheckBound(); var c = Clone(saved); c.optIn = value; if (!Write(c)) return false; saved = c; problem = ""; return true; }
    /// <summary>
    /// dt is clamped, so one long frame adds at most 0.1 s. Leaving combat resets everything except
    /// a won candidate. Pickup compares squared distances: dx 15 and dy 16 give 481 ≤ 484, which is
    /// in reach. A failed capture waits 0.75 s before trying again.
    /// </summary>
    public void Tick(float deltaTime) { EnsureProfile(); if (disposed || !MatchesBinding()) return; if (!game.State.inCombat) { if (combatOpen || (!won && candidateRow >= 0)) ResetCombat(); return; } if (won || !combatOpen || !startValid || !CanOffer()) { markerVisible = false; return; } float dt = Mathf.Clamp(deltaTime, 0f, .1f); combatClock += dt; pickupRetry = Mathf.Max(0f, pickupRetry - dt); if (!markerVisible && combatClock >= SpawnDelay) PlaceMarker(); if (!markerVisible || pickupRetry > 0f) return; var p = game.State.player; float dx = p.x - markerX, dy = p.y - markerY; if (dx*dx+dy*dy>Reach*Reach) return; if (CaptureCandidate()) { collectedThisCombat=true; markerVisible=false; } else pickupRetry=.75f; }
    /// <summary>
    /// Start may rebind through EnsureProfile before taking the snapshot. BossVictory needs a
    /// witness recorded by OnCreatureEvent in this combat. The ResetCombat that follows keeps the
    /// candidate while won is still set.
    /// </summary>
    private void OnCombatEvent(string e) { if (disposed) return; if (e=="Start") { EnsureProfile(); ResetCombat(); if (won || !MatchesBinding()) return; generation++; startGeneration=generation; startProfile=CurrentProfile(); startTrail=path; startJourney=game.IsJourney; startState=game.State; startStage=game.State.currentStageLevel; startExpedition=game.State.activeExpedition; combatOpen=true; startValid=game.State.inCombat && !game.State.autoCombat.active && !game.State.pendingCombatChoice && OptionalExpedition(startExpedition) && OptIn && excavation.CanUseForTrail; return; } if (e=="BossVictory") { if (!won && candidateRow>=0 && bossWitness && !string.IsNullOrEmpty(witnessBoss) && StartMatches() && game.State.bossDefeated && !game.State.inCombat && !game.State.autoCombat.active && BoardMatches()) { won=true;profileCommitted=false; TryCommitCandidate(); } ResetCombat(); return; } if (e=="Exit"||e=="Death") ResetCombat(); }
    /// <summary>
    /// This records the defeated boss only while a candidate has been captured in this same
    /// validated combat.
    /// </summary>
    private void OnCreatureEvent(PortEnemy enemy, bool defeated) { if (!disposed && !won && defeated && enemy!=null && enemy.isBoss && enemy.health<=0 && combatOpen && startValid && candidateRow>=0 && game.State.inCombat && StartMatches() && BoardMatches()) { bossWitness=true; witnessBoss=enemy.id; } }
    /// <summary>
    /// Profile and trail paths are compared case-insensitively, the same way as in MatchesBinding.
    /// </summary>
    private bool StartMatches()=>startValid && startGeneration==generation && ReferenceEquals(startState,game.State)&&startJourney==game.IsJourney&&string.Equals(startProfile,CurrentProfile(),StringComparison.OrdinalIgnoreCase)&&string.Equals(startTrail,path,StringComparison.OrdinalIgnoreCase)&&startStage==game.State.currentStageLevel&&startExpedition==game.State.activeExpedition;
    private void ResetCombat() { combatOpen=false; combatClock=0; pickupRetry=0; markerVisible=false; collectedThisCombat=false; startValid=false; bossWitness=false; witnessBoss=null; if(!won) ClearCandidate(); }
    private void ClearCandidate() { candidateBoardId=candidateProfilePath=null; candidateRow=-1; }
    /// <summary>
    /// If the player is at x 900 on a canvas 960 wide, right is 938 and 900 + 72 = 972 exceeds it,
    /// so the marker goes to 828. y is clamped to [22, height − 22].
    /// </summary>
    private void PlaceMarker() { var p=game.State.player; float right=game.OriginalCanvasWidth-Reach, x=p.x+Offset<=right?p.x+Offset:p.x-Offset; markerX=Mathf.Clamp(x,Reach,right); markerY=Mathf.Clamp(p.y,Reach,game.OriginalCanvasHeight-Reach); markerVisible=true; }
    /// <summary>
    /// The "standard" expedition never offers the trail.
    /// </summary>
    private static bool OptionalExpedition(string id)=>id!="standard" && PortExpeditions.Exists(id);
    /// <summary>
    /// CanOffer also requires a row with a hidden bone; with none, FindHintRow returns −1 and
    /// nothing is offered.
    /// </summary>
    private bool CanOffer()=>!disposed&&!won&&MatchesBinding()&&familyReady&&combatOpen&&startValid&&StartMatches()&&game.State.inCombat&&!game.State.pendingCombatChoice&&!game.State.autoCombat.active&&OptionalExpedition(game.State.activeExpedition)&&saved.optIn&&!collectedThisCombat&&candidateRow<0&&!HasHint&&excavation.CanUseForTrail&&excavation.State.active&&!string.IsNullOrEmpty(excavation.State.runId)&&FindHintRow()>=0;
    /// <summary>
    /// Cells are stored row by row, so index = row × 5 + col; row 2, column 3 is index 13. Arrays
    /// that are missing or the wrong size count as no hidden bone.
    /// </summary>
    private bool RowHasHiddenBone(int row) { var s=excavation.State; if(row<0||row>=4||s.cells==null||s.cells.Length!=20||s.revealed==null||s.revealed.Length!=20) return false; for(int col=0;col<5;col++){int i=row*5+col; if(s.cells[i]>0&&!s.revealed[i]) return true;} return false; }
    /// <summary>
    /// The strict comparison keeps the lower row on a tie: counts 2, 3, 3, 1 choose row 1. With no
    /// hidden bones the result stays −1.
    /// </summary>
    private int FindHintRow() { int best=-1,bestCount=0; for(int r=0;r<4;r++){int c=0; for(int col=0;col<5;col++){int i=r*5+col; if(excavation.State.cells[i]>0&&!excavation.State.revealed[i]) c++;} if(c>bestCount){bestCount=c;best=r;}} return best; }
    /// <summary>
    /// This captures the board id and path at pickup time so the commit can check that the same
    /// board is still active.
    /// </summary>
    private bool CaptureCandidate() { if(!CanOffer()) return false; candidateRow=FindHintRow(); candidateBoardId=excavation.State.runId; candidateProfilePath=path; return candidateRow>=0; }
    private bool BoardMatches()=>excavation.CanUseForTrail&&excavation.State.active&&excavation.State.runId==candidateBoardId&&RowHasHiddenBone(candidateRow);
    private bool TryCommitCandidate() => CommitPending(false);
    public bool RetryPendingVictory() => CommitPending(true);
    private bool CommitPending(bool explicitRetry) {
        if(!CanRetryPending) return false;
        retrying=true;
        try {
            // If an earlier write may already have landed, this confirms it before anything is
            // written again, so the same payload is never applied twice.
            if(attemptedPayload!=null&&attemptedPrior!=null&&Confirm(attemptedPayload,attemptedPrior)){saved=PortFieldTrailJson105.Parse(attemptedPayload).data;CompletePending();return true;}
            // An explicit retry re-reads the files first. Any board state that is pending or
            // blocked postpones the commit and leaves the victory pending.
            if(explicitRetry)RecheckBound(); if(!familyReady)return false; if(excavation.HasPendingSync||excavation.ViewSource==PortDigViewSource.PendingMemory||excavation.StorageState==PortDigStorageState.BindingBlocked){problem="BoardSyncPending";return false;}
            if(explicitRetry&&(excavation.StorageState==PortDigStorageState.Protected||excavation.StorageState==PortDigStorageState.SaveFailed))excavation.RetryStorage();
            if(!excavation.CanUseForTrail){problem="BoardReadFailed";return false;}
            // A board that changed or a row that is now fully revealed drops the victory entirely;
            // a new win is needed.
            if(!BoardMatches()){won=false;profileCommitted=false;ClearCandidate();problem="HintInvalidated";return false;}
            // The profile is saved first, and profileCommitted stops a retry from saving it again
            // after a later step fails.
            if(!profileCommitted){if(!game.TrySave()){problem="ProfileSaveFailed";return false;}profileCommitted=true;}
            // After the board save, the board is checked again, because saving could change what
            // BoardMatches sees.
            if(!excavation.TrySave()){problem="BoardReadFailed";return false;}if(!BoardMatches()){problem="BoardChanged";return false;}
            // For board "abc" and row index 2, the receipt is "abc:row-3".
            var next=Clone(saved);next.hintBoardId=candidateBoardId;next.hintRow=candidateRow;next.hintReceipt=candidateBoardId+":row-"+(candidateRow+1);
            if(!Write(next))return false; saved=next; CompletePending(); return true;
        } finally { retrying=false; }
    }
    private void CompletePending() { won=false;profileCommitted=false;ClearCandidate();attemptedPayload=null;attemptedPrior=null;problem=""; }
    /// <summary>
    /// The write goes to a unique temp file, which then replaces the primary; the old primary
    /// becomes the backup. If an exception occurs but the files already show the payload, the write
    /// still counts as successful. Otherwise, files that are still trusted give "TrailWriteFailed",
    /// and files that are not give "CommitUncertain", keeping the payload for a confirmation on
    /// retry.
    /// </summary>
    private bool Write(PortFieldTrailSave candidate) {
        // The files are verified against the snapshots before any work starts, so a change made
        // elsewhere marks the files not ready instead of being overwritten.
        if(writing||!MatchesBinding()||!familyReady||!PortFieldTrailJson105.Valid(candidate))return false; ReadResult before,priorBackup;if(!Trusted(out before,out priorBackup)){familyReady=false;problem="ExternalChange";return false;} writing=true;
        // The encoder writes no BOM and throws on invalid characters instead of replacing them.
        var payload=new System.Text.UTF8Encoding(false,true).GetBytes(JsonUtility.ToJson(candidate,true)); string temp=null;
        try {
            // The serialized bytes are parsed back, so a payload that would read back as invalid
            // is never written.
            if(PortFieldTrailJson105.Parse(payload).kind!=PortFieldTrailJson105.Kind.Valid){problem="InvalidMemory";return false;}
            // CreateNew fails rather than reusing a temp file that already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));temp=path+".write-"+Guid.NewGuid().ToString("N")+".tmp";
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(payload,0,payload.Length);}
            // The files are checked again after the temp write, to catch changes made while it was
            // being written, before the primary is replaced.
            ReadResult afterWrite,afterBackup;if(!Trusted(out afterWrite,out afterBackup)){familyReady=false;problem="ExternalChange";return false;}
            // File.Replace keeps the old primary as ".bak". Move is used when the primary was not
            // Valid, which, given the earlier checks, means it was missing.
            if(before.kind==ReadKind.Valid)File.Replace(temp,path,path+".bak",true);else File.Move(temp,path);
            if(Confirm(payload,before))return true;
            // The files no longer match what was expected, so they are blocked until a retry or a
            // confirmation settles their state.
            attemptedPayload=payload;attemptedPrior=before;familyReady=false;problem="CommitUncertain";return false;
        } catch(Exception error){ if(Confirm(payload,before))return true; familyReady=Trusted(out _,out _);problem=familyReady?"TrailWriteFailed":"CommitUncertain";if(!familyReady){attemptedPayload=payload;attemptedPrior=before;} Debug.LogWarning("PORT_FIELD_TRAIL_SAVE: "+problem+"; "+error.GetType().Name+": "+error.Message);return false; }
        finally { writing=false; }
    }
    /// <summary>
    /// Success requires the new primary to equal the payload and the backup to equal the old
    /// primary; when there was no old primary, the backup must still be missing. On success the
    /// snapshots are updated.
    /// </summary>
    private bool Confirm(byte[] payload,ReadResult oldPrimary){var p=Read(path);var b=Read(path+".bak");var oldBackupCurrent=oldPrimary.kind==ReadKind.Valid?b.kind==ReadKind.Valid&&Equal(b.bytes,oldPrimary.bytes):b.kind==ReadKind.Missing;if(p.kind!=ReadKind.Valid||!Equal(p.bytes,payload)||!oldBackupCurrent)return false;expectedPrimary=p;expectedBackup=b;familyReady=true;preview=false;return true;}
    private bool Trusted(out ReadResult p,out ReadResult b){p=Read(path);b=Read(path+".bak");return Same(expectedPrimary,p)&&Same(expectedBackup,b)&&Healthy(p,b)&&(p.kind!=ReadKind.Missing||!ForeignTemp());}
    /// <summary>
    /// Only two pairs are healthy: a valid primary with a valid or missing backup, or both files
    /// missing.
    /// </summary>
    private static bool Healthy(ReadResult p,ReadResult b)=>(p.kind==ReadKind.Valid&&(b.kind==ReadKind.Valid||b.kind==ReadKind.Missing))||(p.kind==ReadKind.Missing&&b.kind==ReadKind.Missing);
    /// <summary>
    /// For example, a corrupt primary gives "PrimaryCorrupt"; a missing primary with any backup
    /// gives "PrimaryMissing"; a valid primary gives "Backup" followed by the backup's kind.
    /// </summary>
    private static string FamilyProblem(ReadResult p,ReadResult b)=>p.kind!=ReadKind.Valid?(p.kind!=ReadKind.Missing?"Primary"+p.kind:(b.kind!=ReadKind.Missing?"PrimaryMissing":"ForeignTemp")):"Backup"+b.kind;
    /// <summary>
    /// A null snapshot never matches. Missing matches only Missing, and Valid needs identical
    /// bytes, so a snapshot of any other kind never matches.
    /// </summary>
    private static bool Same(ReadResult e,ReadResult a)=>e!=null&&(e.kind==ReadKind.Missing?a.kind==ReadKind.Missing:e.kind==ReadKind.Valid&&a.kind==ReadKind.Valid&&Equal(e.bytes,a.bytes));
    private static bool Equal(byte[] a,byte[] b){if(a==null||b==null||a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
    /// <summary>
    /// Changes are made on a copy, so a failed write leaves saved untouched.
    /// </summary>
    private static PortFieldTrailSave Clone(PortFieldTrailSave from)=>new PortFieldTrailSave{version=from.version,optIn=from.optIn,hintBoardId=from.hintBoardId,hintReceipt=from.hintReceipt,hintRow=from.hintRow};
    /// <summary>
    /// Any error other than "not found" counts as the temp file being present.
    /// </summary>
    private bool ForeignTemp(){try{File.GetAttributes(path+".tmp");return true;}catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;}catch(Exception){return true;}}
    /// <summary>
    /// FileShare.Read lets other readers open the file at the same time. Parse results other than
    /// Valid or Unsupported become Corrupt, and any other I/O error becomes ReadFailed.
    /// </summary>
    private static ReadResult Read(string file){try{byte[] bytes;using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){using(var memory=new MemoryStream()){stream.CopyTo(memory);bytes=memory.ToArray();}} var r=PortFieldTrailJson105.Parse(bytes);return new ReadResult{kind=r.kind==PortFieldTrailJson105.Kind.Valid?ReadKind.Valid:r.kind==PortFieldTrailJson105.Kind.Unsupported?ReadKind.Unsupported:ReadKind.Corrupt,bytes=bytes,data=r.data};}catch(FileNotFoundException){return new ReadResult{kind=ReadKind.Missing};}catch(DirectoryNotFoundException){return new ReadResult{kind=ReadKind.Missing};}catch(Exception){return new ReadResult{kind=ReadKind.ReadFailed};}}
    private string CurrentProfile()=>Path.GetFullPath(game.ProfileSavePath);
    /// <summary>
    /// An exception while resolving the profile path counts as a binding mismatch.
    /// </summary>
    private bool MatchesBinding(){try{return !disposed&&!string.IsNullOrEmpty(path)&&ReferenceEquals(boundState,game.State)&&boundJourney==game.IsJourney&&string.Equals(boundProfile,CurrentProfile(),StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
    /// <summary>
    /// A pending victory is never rebound away; it waits until it is committed or invalidated.
    /// </summary>
    private void EnsureProfile(){if(!MatchesBinding()&&!won)Load();}
    /// <summary>
    /// Unsubscribing happens before the flag is set, so later events are no longer delivered; the
    /// handlers also ignore events once disposed.
    /// </summary>
    public void Dispose(){if(disposed)return;game.CombatEvent-=OnCombatEvent;game.CreatureEvent-=OnCreatureEvent;disposed=true;ResetCombat();}
} }
