/*
 * Keeps a per-profile progress journal (stage wins, mode wins, kill and skill totals, cosmetics,
 * field notes, a rest landmark and fossil reconstructions) in a JSON file beside the game's
 * profile save, fed by the game's combat and creature events. A combat "Start" opens a record
 * stamped with a fresh receipt, kills and skill casts are tallied, and a matching boss victory
 * becomes a pending victory. CommitVictory saves the game first, then the journal, and Tick
 * retries it until both writes succeed. Changes are made in memory, written through TrySave and
 * rolled back if the write fails. EnsureProfile reloads whenever the profile path or enablement
 * changes, and unreadable or unverifiable data puts the journal into a read-only mode that blocks
 * all writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// Owns the journal for one PortGame. It subscribes to the game's events in the constructor and
    /// must be disposed so that the handlers are removed again.
    /// </summary>
    public sealed class PortLegacyJourney : IDisposable
    {
        public const string FieldTrialOff = "off";
        public const string FieldTrialRead = "read";
        public const string FieldTrialBreak = "break";
        public const string PachyReadNote = "pachy_read";
        public const string PachyBreakNote = "pachy_break";
        public const float FieldTrialLateralDistance = 24f;
        /// <summary>
        /// Field trial run state. It is reset by ResetFieldTrial on every combat start, exit or
        /// commit, and trialChoice holds the trial chosen when the hunt began.
        /// </summary>
        private string trialChoice = FieldTrialOff;
        private string trialFailure = "";
        private string trialSecuredNote;
        private PortEnemy trialTarget;
        private PortFieldTrialPhase trialPhase;
        private bool trialAttempt;
        private bool trialFirstRushEnded;
        private bool trialActualThreat;
        private bool trialQualified;
        private bool trialResponseStarted;
        /// <summary>
        /// Counts accepted movement inputs during a running trial. LockTrialRush copies it into
        /// trialLockInputSerial so that qualification can require at least one input after the
        /// lock.
        /// </summary>
        private long trialInputSerial;
        private long trialLockInputSerial;
        /// <summary>
        /// Hero position at the moment the rush direction locked. Every later hero position is
        /// expected to equal this value plus trialNativeOffset.
        /// </summary>
        private Vector2 trialLockHero;
        private Vector2 trialAim;
        /// <summary>
        /// Sum of all movement seen since the lock. trialResponseOffset is its value when the first
        /// accepted input arrived, so their difference is the player's own response.
        /// </summary>
        private Vector2 trialNativeOffset;
        private Vector2 trialResponseOffset;
        /// <summary>
        /// Sum of the target's radius and the player's radius, used as the touch distance in every
        /// segment test.
        /// </summary>
        private float trialRadius;
        /// <summary>
        /// Predicted rush path as points: the rush start followed by one point per simulated time
        /// slice.
        /// </summary>
        private readonly List<Vector2> trialCorridor = new List<Vector2>(20);
        public const string SavannaShelter = "shelter";
        public const string SavannaStoneRing = "stone_ring";
        public const int CurrentSchema = 4;
        /// <summary>
        /// Low 25 bits set, one per stage 1 to 25. Load uses this mask to drop any higher bits from
        /// the saved cleared-stage mask.
        /// </summary>
        private const int AllStages = 0x01ffffff;

        private readonly PortGame game;
        private readonly Func<bool> enabled;
        private PortLegacyJourneySave saved = new PortLegacyJourneySave();
        private string path;
        private string combatPath;
        private string combatReceipt;
        private PortState combatState;
        private int combatStage;
        private int combatKills;
        private int combatSkills;
        private string combatMode = "standard";
        private bool combatOpen;
        private bool nativeBossDefeated;
        private bool pendingVictory;
        private bool readOnly;
        /// <summary>
        /// Enablement value at the last Load. When it no longer matches Enabled, EnsureProfile
        /// forces a reload and the access checks fail until then.
        /// </summary>
        private bool loadedEnabled;
        /// <summary>
        /// Seconds until the next automatic CommitVictory retry. It only counts down while a
        /// victory is pending.
        /// </summary>
        private float retryClock;
        /// <summary>
        /// True only when the caller is this instance's own game, that game is in journey mode, the
        /// journal is loaded for the current profile and enablement, and the journal is writable.
        /// </summary>
        internal bool SuppliesJourneyAccess(PortGame source)
        {
            return ReferenceEquals(game, source) && game.IsJourney && Enabled && loadedEnabled == Enabled && path == ProfilePath() && !readOnly;
        }

        /// <summary>
        /// Caches the fossil access check. The save file is only read again when the state object,
        /// profile path, prestige, claim count or last-save ticks have changed since the last
        /// check.
        /// </summary>
        internal bool JourneyWorkshopAccessAvailable
        {
            get
            {
                // A null claim list counts as 0 claims. The cache field starts at -1, so the first
                // read with no claims still differs and triggers a refresh.
                int claims = game.State.claimedExcavations == null ? 0 : game.State.claimedExcavations.Count;
                if (!ReferenceEquals(journeyWorkshopAccessState, game.State) || journeyWorkshopAccessPath != game.ProfileSavePath ||
                    journeyWorkshopAccessPrestige != game.State.totalPrestigeEarned || journeyWorkshopAccessClaims != claims ||
                    journeyWorkshopAccessSaveTime != game.State.lastSaveTimeUtcTicks)
                {
                    RefreshFossilWorkshopAccess();
                    journeyWorkshopAccessState = game.State;
                    journeyWorkshopAccessPath = game.ProfileSavePath;
                    journeyWorkshopAccessPrestige = game.State.totalPrestigeEarned;
                    journeyWorkshopAccessClaims = claims;
                    journeyWorkshopAccessSaveTime = game.State.lastSaveTimeUtcTicks;
                }
                return FossilWorkshopUnlocked;
            }
        }
        private PortState journeyWorkshopAccessState;
        /// <summary>
        /// Snapshot of the values that last triggered RefreshFossilWorkshopAccess. The claim count
        /// starts at -1 so it cannot match a real count.
        /// </summary>
        private int journeyWorkshopAccessClaims = -1;
        private string journeyWorkshopAccessPath;
        private double journeyWorkshopAccessPrestige;
        private long journeyWorkshopAccessSaveTime;

        /// <summary>
        /// Outside journey mode the saved choice is ignored and reported as off.
        /// </summary>
        public string SelectedFieldTrial => Enabled && game.IsJourney ? saved.selectedFieldTrial : FieldTrialOff;
        public PortFieldTrialPhase FieldTrialPhase => trialPhase;
        public PortEnemy FieldTrialTarget => trialTarget;
        /// <summary>
        /// A trial only counts as active after a combat start has copied a selection into
        /// trialChoice and the combat record is still valid.
        /// </summary>
        public bool FieldTrialActive => trialChoice != FieldTrialOff && combatOpen && game.IsJourney && ValidCombat();
        public bool FieldTrialCanRun => string.IsNullOrEmpty(FieldTrialEligibilityProblem);
        /// <summary>
        /// The seal needs both notes, one earned in each trial kind.
        /// </summary>
        public bool SavannaSealUnlocked => HasFieldNote(PachyReadNote) && HasFieldNote(PachyBreakNote);
        public bool HasFieldNote(string id) => Enabled && game.IsJourney && IsFieldNote(id) && saved.fieldNotes != null && saved.fieldNotes.Contains(id);
        /// <summary>
        /// Returns the first problem in a fixed order, or an empty string when a trial may run.
        /// FieldTrialCanRun depends on the empty result. The later checks require the amberSavanna
        /// biome, the stampede expedition and the standard mode.
        /// </summary>
        public string FieldTrialEligibilityProblem
        {
            get
            {
                if (!Enabled || !game.IsJourney) return "Nur auf Nyras Reise verfügbar.";
                if (readOnly) return SaveProblem;
                if (!game.Access(PortJourneyFeature.FieldTrials).Available)
                    return game.Access(PortJourneyFeature.FieldTrials).Requirement;
                if (!HasCompletedStage(1)) return "Zuerst Stage 1 tatsächlich gewinnen.";
                if (game.State.autoCombat.active) return "Keine Feldprüfung im Auto-Hunt.";
                if (game.SelectedBiome.id != "amberSavanna") return "Bernsteinsavanne wählen.";
                if (game.SelectedExpedition.id != "stampede") return "Herdenansturm wählen.";
                if (SelectedMode != "standard") return "Klassische Jagd ohne Chronik-Sonderregel wählen.";
                return "";
            }
        }
        /// <summary>
        /// Player-facing text for the current trial phase. The default branch covers the Off phase
        /// and explains why no trial is running or whether the chosen note is already earned.
        /// </summary>
        public string FieldTrialStatus
        {
            get
            {
                switch (trialPhase)
                {
                    case PortFieldTrialPhase.WaitingForTarget: return "Wartet auf den ersten Herdengegner.";
                    case PortFieldTrialPhase.WaitingForThreat:
                        return trialChoice != FieldTrialBreak
                            ? "Lesen: auf eine Warnung in tatsächlicher Stoßreichweite warten."
                            : "Brechen: markierten Pachy vor seinem ersten Stoßende besiegen.";
                    case PortFieldTrialPhase.Windup: return "Stoßrichtung festgelegt. Jetzt neu seitlich bewegen.";
                    case PortFieldTrialPhase.Evading: return "Lesen: diesen Stoß ohne Berührung überstehen.";
                    case PortFieldTrialPhase.DefeatTarget: return "Stoß gelesen. Jetzt genau diesen Pachy besiegen.";
                    case PortFieldTrialPhase.Secured:
                        return pendingVictory ? "Nachweis vorgemerkt · Wächter-Sieg wird gespeichert."
                            : "Nachweis vorgemerkt · noch denselben Wächter besiegen.";
                    case PortFieldTrialPhase.Failed: return trialFailure;
                    default:
                        if (SelectedFieldTrial == FieldTrialOff) return "Feldprüfung ausgeschaltet.";
                        if (!FieldTrialCanRun) return "Feldprüfung pausiert: " + FieldTrialEligibilityProblem;
                        string note = SelectedFieldTrial == FieldTrialRead ? PachyReadNote : PachyBreakNote;
                        return HasFieldNote(note) ? "Bereits dokumentiert · Übung ohne weitere Auftragsprämie."
                            : "Bereit · Nachweis erst nach Wächter-Sieg.";
                }
            }
        }

        /// <summary>
        /// Turning the trial off is allowed whenever selection is allowed. Choosing read or break
        /// also needs FieldTrialCanRun. Choosing the current value succeeds without writing
        /// anything.
        /// </summary>
        public bool SelectFieldTrial(string id)
        {
            EnsureProfile();
            if (!IsFieldTrial(id) || !CanSelect() || !game.IsJourney || id != FieldTrialOff && !FieldTrialCanRun)
                return false;
            if (saved.selectedFieldTrial == id) return true;
            string previous = saved.selectedFieldTrial;
            saved.selectedFieldTrial = id;
            // The new choice is written to disk before the change is reported. If the write fails,
            // the old value is restored and false is returned.
            if (!TrySave())
            {
                saved.selectedFieldTrial = previous;
                return false;
            }
            LastReward = "";
            Changed?.Invoke();
            return true;
        }

        private static bool IsFieldTrial(string id) => id == FieldTrialOff || id == FieldTrialRead || id == FieldTrialBreak;
        private static bool IsFieldNote(string id) => id == PachyReadNote || id == PachyBreakNote;

        /// <summary>
        /// Normalises trial data after loading. An unknown choice becomes off, and the note list
        /// keeps only known ids, each once. For example, ["pachy_read","x","pachy_read"] becomes
        /// ["pachy_read"]. A read-only journal is left untouched.
        /// </summary>
        private void RepairFieldTrialSave()
        {
            if (readOnly) return;
            if (!IsFieldTrial(saved.selectedFieldTrial)) saved.selectedFieldTrial = FieldTrialOff;
            List<string> notes = new List<string>();
            if (saved.fieldNotes != null)
                foreach (string note in saved.fieldNotes)
                    if (IsFieldNote(note) && !notes.Contains(note)) notes.Add(note);
            saved.fieldNotes = notes;
        }

        /// <summary>
        /// Called on combat start. It copies the saved choice so that the rest of the hunt uses the
        /// trial kind that was chosen when the hunt began.
        /// </summary>
        private void BeginFieldTrial()
        {
            if (!FieldTrialCanRun || SelectedFieldTrial == FieldTrialOff) return;
            trialChoice = SelectedFieldTrial;
            SetTrialPhase(PortFieldTrialPhase.WaitingForTarget);
        }

        private void ResetFieldTrial()
        {
            trialChoice = FieldTrialOff;
            trialTarget = null;
            trialPhase = PortFieldTrialPhase.Off;
            trialFailure = "";
            trialSecuredNote = null;
            trialAttempt = trialFirstRushEnded = trialActualThreat = trialQualified = trialResponseStarted = false;
            trialInputSerial = trialLockInputSerial = 0L;
            trialNativeOffset = trialResponseOffset = Vector2.zero;
            trialCorridor.Clear();
        }

        /// <summary>
        /// Besides an active trial, the running check also requires manual combat in amberSavanna
        /// on the stampede expedition with the mode that was captured at start still standard.
        /// </summary>
        private bool TrialRunning()
        {
            return FieldTrialActive && game.State.inCombat && !readOnly && game.State.activeBiome == "amberSavanna" &&
                   game.State.activeExpedition == "stampede" && combatMode == "standard";
        }
        /// <summary>
        /// The tracked enemy must be the marked target, compared by reference, and the trial must
        /// not have ended in Failed or Secured.
        /// </summary>
        private bool TrialTracks(PortEnemy enemy) => TrialRunning() && ReferenceEquals(enemy, trialTarget) &&
                                                      trialPhase != PortFieldTrialPhase.Failed && trialPhase != PortFieldTrialPhase.Secured;

        /// <summary>
        /// Raises Changed only when the phase actually changes, so repeated calls with the same
        /// phase stay silent.
        /// </summary>
        private void SetTrialPhase(PortFieldTrialPhase phase)
        {
            if (trialPhase == phase) return;
            trialPhase = phase;
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears the attempt, the qualification and any secured note before entering Failed, so a
        /// later victory cannot award a note from this run.
        /// </summary>
        private void FailTrial(string reason)
        {
            trialAttempt = false; trialQualified = false; trialSecuredNote = null;
            trialFailure = reason; SetTrialPhase(PortFieldTrialPhase.Failed);
        }

        /// <summary>
        /// Per-frame guard. It fails the trial if the marked target has become charmed or is no
        /// longer in the game's enemy list.
        /// </summary>
        private void TickFieldTrial()
        {
            if (!TrialRunning() || trialTarget == null || trialPhase == PortFieldTrialPhase.Failed || trialPhase == PortFieldTrialPhase.Secured) return;
            if (trialTarget.isCharmed) { FailTrial("Prüfung gescheitert: Ziel wurde verzaubert."); return; }
            if (!game.State.enemies.Contains(trialTarget)) FailTrial("Prüfung gescheitert: Ziel ist verschwunden.");
        }

        /// <summary>
        /// Marks the first spawn that qualifies: type "zombie", not a boss, not elite and not
        /// charmed. It only applies while waiting for a target and while no target is set, so only
        /// one enemy is marked per hunt. Returns whether the enemy was marked.
        /// </summary>
        internal bool TrialMarkSpawn(PortEnemy enemy)
        {
            if (!TrialRunning() || trialTarget != null || trialPhase != PortFieldTrialPhase.WaitingForTarget ||
                enemy == null || enemy.type != "zombie" || enemy.isBoss || enemy.isElite || enemy.isCharmed) return false;
            trialTarget = enemy;
            SetTrialPhase(PortFieldTrialPhase.WaitingForThreat);
            return true;
        }

        /// <summary>
        /// Counts an accepted input. The first input after an attempt starts records the offset
        /// moved so far, so that the later response excludes movement made before the player
        /// reacted.
        /// </summary>
        internal void TrialAcceptedMovement()
        {
            if (!TrialRunning()) return;
            trialInputSerial++;
            if (trialAttempt && !trialResponseStarted)
            {
                trialResponseStarted = true;
                trialResponseOffset = trialNativeOffset;
            }
        }

        /// <summary>
        /// Checks each hero move during an attempt. The move must start where the lock position
        /// plus accumulated offset says the hero is, within 0.1 units (squared 0.01), and the swept
        /// path must not touch the target. Then the move is added to the offset.
        /// </summary>
        internal void TrialPlayerMoved(Vector2 from, Vector2 to)
        {
            if (!TrialTracks(trialTarget) || !trialAttempt) return;
            if ((from - (trialLockHero + trialNativeOffset)).sqrMagnitude > 0.01f) { FailTrial("Prüfung gescheitert: Bewegung nicht nachvollziehbar."); return; }
            if (SegmentTouches(new Vector2(trialTarget.x, trialTarget.y), from, to, trialRadius)) { FailTrial("Prüfung gescheitert: markierten Pachy berührt."); return; }
            trialNativeOffset += to - from;
        }

        internal void TrialCharmed(PortEnemy enemy)
        {
            if (TrialTracks(enemy)) FailTrial("Prüfung gescheitert: Ziel wurde verzaubert.");
        }

        /// <summary>
        /// Follows the marked target's behaviour steps. Judging from the transitions used, phase 0
        /// to 1 starts a windup, 1 to 2 a rush and 2 to 3 the end of a rush. Only the read trial
        /// locks a rush, and only until it has qualified.
        /// </summary>
        internal void TrialVariantStep(PortEnemy enemy, PortVariantStep step)
        {
            if (!TrialTracks(enemy)) return;
            if (enemy.isCharmed) { TrialCharmed(enemy); return; }
            if (enemy.variant != "pachy") { FailTrial("Prüfung gescheitert: Zielidentität geändert."); return; }
            // Each 0 to 1 transition relocks, so a failed read attempt can be tried again on the
            // target's next rush.
            if (trialChoice == FieldTrialRead && step.phaseBefore == 0 && step.phaseAfter == 1 && !trialQualified)
                LockTrialRush(enemy, step);
            if (trialAttempt)
            {
                // The hero must still be where the tracked moves put it. Otherwise movement
                // happened that this trial did not see and the attempt is failed.
                Vector2 hero = new Vector2(game.State.player.x, game.State.player.y);
                if ((hero - (trialLockHero + trialNativeOffset)).sqrMagnitude > 0.01f) { FailTrial("Prüfung gescheitert: Bewegung nicht nachvollziehbar."); return; }
                // Before the rush starts, the step's start point is replaced by its end point, so
                // the test is only against the target's current position and not against a path it
                // has not swept yet.
                Vector2 segmentFrom = step.phaseBefore == 0 ? step.to : step.from;
                if (SegmentTouches(hero, segmentFrom, step.to, trialRadius)) { FailTrial("Prüfung gescheitert: markierten Pachy berührt."); return; }
                // During the rush, the attempt becomes a real threat once the target's actual
                // segment would have hit the hero's locked position, which shows that staying
                // still would not have been enough.
                if (step.phaseBefore == 2) { trialActualThreat |= SegmentTouches(trialLockHero, step.from, step.to, trialRadius); SetTrialPhase(PortFieldTrialPhase.Evading); }
            }
            if (step.phaseBefore == 1 && step.phaseAfter == 2 && trialAttempt) SetTrialPhase(PortFieldTrialPhase.Evading);
            // End of the first rush. For the break trial this is always a failure. For read, a
            // running attempt is judged and the phase moves to DefeatTarget or back to
            // WaitingForThreat.
            if (step.phaseBefore == 2 && step.phaseAfter == 3)
            {
                trialFirstRushEnded = true;
                if (trialChoice == FieldTrialBreak)
                {
                    FailTrial("Brechen gescheitert: erster Stoß bereits beendet."); return;
                }
                if (trialAttempt)
                {
                    Vector2 response = trialNativeOffset - trialResponseOffset;
                    // The 2D cross product with the unit aim gives the sideways part of the
                    // response. For example, aim (1,0) and response (3,30) give |3·0 − 30·1| = 30,
                    // which is at least 24 and so qualifies.
                    float lateralDistance = Mathf.Abs(response.x * trialAim.y - response.y * trialAim.x);
                    Vector2 heroAtEnd = new Vector2(game.State.player.x, game.State.player.y);
                    // Qualifying needs all of these: the rush really threatened the lock position,
                    // the player started responding, an input came after the lock, the sideways
                    // move reached FieldTrialLateralDistance, and the final hero position is clear
                    // of the predicted corridor.
                    trialQualified = trialActualThreat && trialResponseStarted && trialInputSerial > trialLockInputSerial &&
                                     lateralDistance >= FieldTrialLateralDistance && !PredictedTrialTouches(heroAtEnd);
                    trialAttempt = false;
                    SetTrialPhase(trialQualified ? PortFieldTrialPhase.DefeatTarget : PortFieldTrialPhase.WaitingForThreat);
                }
            }
        }

        /// <summary>
        /// Freezes the rush geometry at windup. It stores the hero position, the unit aim, the
        /// touch radius and the input count, then simulates the rush into trialCorridor. An attempt
        /// only starts when that corridor would hit the hero where the hero currently stands.
        /// </summary>
        private void LockTrialRush(PortEnemy enemy, PortVariantStep step)
        {
            trialAttempt = false; trialActualThreat = trialResponseStarted = false; trialResponseOffset = trialNativeOffset = Vector2.zero;
            trialCorridor.Clear();
            trialLockHero = new Vector2(game.State.player.x, game.State.player.y);
            trialAim = new Vector2(enemy.behaviorAimX, enemy.behaviorAimY).normalized;
            trialRadius = enemy.radius + game.State.player.radius;
            trialLockInputSerial = trialInputSerial;
            Vector2 position = step.to;
            trialCorridor.Add(position);
            // Speed is the rush speed times the enemy's speed factor times 60 times the step's
            // slow factor. The duration comes from PortBiomes.
            float timeRemaining = PortBiomes.RushDuration("pachy");
            float speed = PortBiomes.RushSpeed("pachy") * enemy.behaviorSpeedFactor * 60f * step.slow;
            // Rejects NaN or infinite values, a negative speed and a non-positive radius. A zero
            // aim vector normalises to zero and fails the 0.5 squared-length test.
            if (!Finite(position.x) || !Finite(position.y) || !Finite(speed) || speed < 0f || !Finite(trialRadius) ||
                trialRadius <= 0f || trialAim.sqrMagnitude < 0.5f)
            {
                FailTrial("Prüfung gescheitert: ungültige Stoßgeometrie."); return;
            }
            // Steps the rush in slices of at most 0.025 s, clamped to the field bounds (at least 1
            // in each axis). For example, a duration of 0.06 gives slices of 0.025, 0.025 and
            // 0.01, so the corridor holds 4 points.
            while (timeRemaining > 0.00001f)
            {
                float dt = Mathf.Min(0.025f, timeRemaining);
                timeRemaining -= dt;
                position += trialAim * (speed * dt);
                position.x = Mathf.Clamp(position.x, 0f, Mathf.Max(1f, step.width));
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(1f, step.height));
                trialCorridor.Add(position);
            }
            trialAttempt = PredictedTrialTouches(trialLockHero); SetTrialPhase(trialAttempt ? PortFieldTrialPhase.Windup : PortFieldTrialPhase.WaitingForThreat);
        }

        /// <summary>
        /// Tests the point against each consecutive pair of corridor points. A corridor with fewer
        /// than two points never touches.
        /// </summary>
        private bool PredictedTrialTouches(Vector2 point)
        {
            for (int i = 1; i < trialCorridor.Count; i++) if (SegmentTouches(point, trialCorridor[i - 1], trialCorridor[i], trialRadius)) return true;
            return false;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Finds the closest point on the segment by projecting onto it with t clamped to [0,1],
        /// then compares squared distances. For example, point (0,5) against (0,0)–(10,0) with
        /// radius 5 gives t=0 and distance² 25 ≤ 25, so it touches. A zero-length segment uses
        /// from.
        /// </summary>
        private static bool SegmentTouches(Vector2 point, Vector2 from, Vector2 to, float radius)
        {
            Vector2 delta = to - from; float length = delta.sqrMagnitude;
            float t = length > 0.000001f ? Mathf.Clamp01(Vector2.Dot(point - from, delta) / length) : 0f;
            return (point - (from + delta * t)).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// The kill of the marked target decides the trial. Break succeeds only before its first
        /// rush has ended, and read only after it has qualified. Success stores the matching note,
        /// which is awarded only when the boss victory is committed.
        /// </summary>
        private void ObserveFieldTrialKill(PortEnemy enemy)
        {
            if (!TrialTracks(enemy)) return;
            if (enemy.isCharmed) { TrialCharmed(enemy); return; }
            if (trialChoice == FieldTrialBreak ? trialFirstRushEnded : !trialQualified)
            {
                FailTrial("Lesen gescheitert: Ziel vor dem gültigen Ausweichnachweis besiegt."); return;
            }
            trialSecuredNote = trialChoice == FieldTrialRead ? PachyReadNote : PachyBreakNote;
            trialAttempt = false; SetTrialPhase(PortFieldTrialPhase.Secured);
        }

        /// <summary>
        /// Called inside CommitVictory before the save. It adds the secured note if it is new and
        /// returns its reward text, with the seal notice once both notes exist. Otherwise it
        /// returns an empty string.
        /// </summary>
        private string ApplyFieldTrialVictory()
        {
            if (!game.IsJourney || trialPhase != PortFieldTrialPhase.Secured || !IsFieldNote(trialSecuredNote) || saved.fieldNotes.Contains(trialSecuredNote)) return "";
            saved.fieldNotes.Add(trialSecuredNote);
            string label = trialSecuredNote == PachyReadNote ? "Feldnotiz: Pachy gelesen" : "Feldnotiz: Pachy gebrochen";
            if (SavannaSealUnlocked) label += " · Savannensiegel verdient (kosmetisch)";
            return label;
        }

        // --- Fossil reconstruction workshop ---
        public const string FossilDisplayNone = "none";
        /// <summary>
        /// Result of the last disk check for a fossil claim. The state, path and prestige fields
        /// record what that result belongs to, so FossilSourceCurrent can tell when it is out of
        /// date.
        /// </summary>
        private string fossilSourceReceipt;
        private string fossilSourceProblem = "";
        private string fossilSourcePath;
        private PortState fossilSourceState;
        /// <summary>
        /// Workshop session opened by BeginFossilReconstruction. ReconstructFossil only accepts a
        /// session whose id, profile path, state object, prestige and generation all still match.
        /// </summary>
        private string fossilSessionPath;
        private string fossilSessionId;
        private PortState fossilSessionState;
        private double fossilSourcePrestige;
        private double fossilSessionPrestige;
        /// <summary>
        /// Counter shared by all instances and increased with Interlocked. Every session reset
        /// takes a new value, which invalidates generation tokens that were handed out earlier.
        /// </summary>
        private static long nextFossilGeneration;
        private long fossilGeneration;
        private long fossilSessionGeneration;
        private bool fossilWorkshopDisposed;

        private bool FossilProfileCurrent => !fossilWorkshopDisposed && game.IsJourney && Enabled && loadedEnabled == Enabled && path == ProfilePath();
        /// <summary>
        /// The workshop is busy during combat, a pending victory or combat choice, auto-combat, or
        /// the welcome screen.
        /// </summary>
        private bool FossilBusy => pendingVictory || game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active || game.State.screen == "welcome";
        private bool FossilSourceCurrent => ReferenceEquals(fossilSourceState, game.State) && fossilSourcePath == game.ProfileSavePath &&
                                            fossilSourcePrestige == game.State.totalPrestigeEarned && !string.IsNullOrEmpty(fossilSourceReceipt);
        /// <summary>
        /// Needs a current journey profile, a writable journal and a claim receipt that was read
        /// for the same state object, profile path and prestige.
        /// </summary>
        public bool FossilWorkshopUnlocked => FossilProfileCurrent && !readOnly && FossilSourceCurrent;
        public string FossilWorkshopEligibilityProblem
        {
            get
            {
                string action = FossilActionProblem();
                if (action != "") return action;
                // Action problems come first. Then the message from the last disk check is used,
                // or a general message when that check found no problem.
                if (!FossilSourceCurrent) return fossilSourceProblem != "" ? fossilSourceProblem : "Zuerst einen vollständigen Fossilfund bergen.";
                return "";
            }
        }
        private string FossilActionProblem()
        {
            if (!game.IsJourney || !Enabled) return "Nur auf Nyras Reise verfügbar.";
            if (!FossilProfileCurrent) return "Zuerst die aktuelle Reise laden.";
            if (readOnly) return SaveProblem;
            if (pendingVictory) return "Zuerst den ausstehenden Wächter-Sieg speichern.";
            if (FossilBusy) return "Die Werkstatt ist im ruhenden Lager verfügbar.";
            return "";
        }

        /// <summary>
        /// Reads the game's profile save from disk, not the journal, and takes the first claimed
        /// excavation that parses as a non-empty 32-digit GUID. The fields are cleared first, so a
        /// missing file, bad JSON or no valid claim all leave the workshop locked.
        /// </summary>
        public void RefreshFossilWorkshopAccess()
        {
            fossilSourceReceipt = null; fossilSourceProblem = ""; fossilSourceState = null; fossilSourcePath = null;
            if (!FossilProfileCurrent || readOnly) return;
            string path = game.ProfileSavePath; PortState state = game.State;
            try
            {
                if (!File.Exists(path)) { fossilSourceProblem = "Gespeicherter Fossilfund noch nicht verfügbar."; return; }
                string raw = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(raw) || !raw.TrimStart().StartsWith("{")) throw new InvalidDataException();
                FossilClaimSource claims = JsonUtility.FromJson<FossilClaimSource>(raw);
                if (claims != null && claims.claimedExcavations != null)
                    foreach (string claim in claims.claimedExcavations)
                        if (ValidFossilReceipt(claim)) { fossilSourceReceipt = claim; break; }
                // The game state or profile may have changed while the file was being read. In
                // that case the result is dropped rather than linked to the wrong profile.
                if (!ReferenceEquals(game.State, state) || game.ProfileSavePath != path || !FossilProfileCurrent) { fossilSourceReceipt = null; return; }
                fossilSourceState = state; fossilSourcePath = path; fossilSourcePrestige = state.totalPrestigeEarned;
            }
            catch (Exception) { fossilSourceReceipt = null; fossilSourceProblem = "Gespeicherte Fundrechte konnten nicht gelesen werden. Erneut öffnen."; }
        }

        [Serializable]
        private sealed class FossilClaimSource { public List<string> claimedExcavations; }

        /// <summary>
        /// Maps each of the three fossil ids to bit 0, 1 or 2. Any other id maps to 0, which every
        /// caller treats as invalid.
        /// </summary>
        private static int FossilBit(string id)
        {
            if (id == "triceratops") return 1 << 0;
            if (id == "featherclaw") return 1 << 1;
            if (id == "brachiosaurus") return 1 << 2;
            return 0;
        }
        /// <summary>
        /// Accepts only GUIDs in "N" form (32 hex digits without dashes) that are not all zero.
        /// </summary>
        private static bool ValidFossilReceipt(string receipt)
        {
            Guid parsed;
            return Guid.TryParseExact(receipt, "N", out parsed) && parsed != Guid.Empty;
        }
        public bool IsFossilReconstructed(string id)
        {
            return FossilBit(id) != 0 && FossilProfileCurrent && !readOnly && saved.fossilWorkshop != null && (saved.fossilWorkshop.completedMask & FossilBit(id)) != 0;
        }
        public bool CanReconstructFossil(string id)
        {
            return FossilBit(id) != 0 && FossilWorkshopEligibilityProblem == "" && !IsFossilReconstructed(id);
        }

        /// <summary>
        /// Starts a fresh session for one fossil and returns its generation token. It returns 0
        /// when the fossil cannot be reconstructed now. Since the counter starts at 1, 0 never
        /// matches a session.
        /// </summary>
        public long BeginFossilReconstruction(string id)
        {
            ResetFossilWorkshopSession();
            RefreshFossilWorkshopAccess();
            if (!CanReconstructFossil(id)) return 0L;
            fossilSessionId = id; fossilSessionPath = game.ProfileSavePath; fossilSessionState = game.State;
            fossilSessionPrestige = game.State.totalPrestigeEarned;
            fossilSessionGeneration = fossilGeneration;
            return fossilSessionGeneration;
        }

        /// <summary>
        /// Only the current session's token cancels it, so tokens from older sessions have no
        /// effect.
        /// </summary>
        public void CancelFossilReconstruction(long generation)
        {
            if (generation > 0L && generation == fossilSessionGeneration) ResetFossilWorkshopSession();
        }

        private void ResetFossilWorkshopSession()
        {
            fossilGeneration = Interlocked.Increment(ref nextFossilGeneration);
            fossilSessionGeneration = 0L; fossilSessionId = fossilSessionPath = null; fossilSessionState = null;
        }
        private void DisposeFossilWorkshop()
        {
            fossilWorkshopDisposed = true;
            ResetFossilWorkshopSession();
        }
        private bool FossilSessionValid(string id, long generation)
        {
            return generation > 0L && generation == fossilSessionGeneration && fossilSessionId == id && fossilSessionPath == game.ProfileSavePath && ReferenceEquals(fossilSessionState, game.State) &&
                   fossilSessionPrestige == game.State.totalPrestigeEarned;
        }
        /// <summary>
        /// A solution counts as complete only when all 6 slots hold the piece with their own index
        /// and none of them is rotated.
        /// </summary>
        private static bool FossilSolutionValid(int[] pieceAtSlot, int[] turns)
        {
            if (pieceAtSlot == null || turns == null || pieceAtSlot.Length != 6 || turns.Length != 6) return false;
            for (int i = 0; i < 6; i++) if (pieceAtSlot[i] != i || turns[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and each maps to its own result. Claim access is read again
        /// from disk just before writing, so a claim that has since disappeared returns Locked.
        /// </summary>
        public PortFossilWorkshopResult ReconstructFossil(string id, long generation, int[] pieceAtSlot, int[] quarterTurns)
        {
            int bit = FossilBit(id);
            if (bit == 0) return PortFossilWorkshopResult.InvalidId;
            if (!FossilProfileCurrent || readOnly) return PortFossilWorkshopResult.Locked;
            if (FossilBusy) return PortFossilWorkshopResult.Busy;
            if (!FossilSessionValid(id, generation)) return PortFossilWorkshopResult.InvalidSession;
            if (!FossilSolutionValid(pieceAtSlot, quarterTurns)) return PortFossilWorkshopResult.Incomplete;
            if (IsFossilReconstructed(id)) return PortFossilWorkshopResult.AlreadyReconstructed;
            RefreshFossilWorkshopAccess();
            if (!FossilWorkshopUnlocked) return PortFossilWorkshopResult.Locked;

            PortFossilWorkshopSave record = saved.fossilWorkshop;
            int previousMask = record.completedMask;
            string previousReceipt = record.sourceClaimReceipt;
            LastReward = "";
            record.completedMask |= bit;
            // The first reconstruction links the claim receipt to the workshop record. Later
            // reconstructions keep that receipt.
            if (previousMask == 0) record.sourceClaimReceipt = fossilSourceReceipt;
            if (!TrySave())
            {
                record.completedMask = previousMask; record.sourceClaimReceipt = previousReceipt;
                Changed?.Invoke(); return PortFossilWorkshopResult.StorageFailure;
            }
            LastReward = "Fossilrekonstruktion gespeichert · rein kosmetisch";
            Changed?.Invoke();
            return PortFossilWorkshopResult.Saved;
        }

        /// <summary>
        /// The saved exhibit is only reported when the rest landmark is unlocked and that fossil is
        /// reconstructed. Otherwise "none" is shown.
        /// </summary>
        public string SelectedFossilDisplay => FossilProfileCurrent && !readOnly && saved.fossilWorkshop != null && SavannaRestUnlocked && IsFossilReconstructed(saved.fossilWorkshop.selectedExhibit) ? saved.fossilWorkshop.selectedExhibit : FossilDisplayNone;
        public string FossilDisplayEligibilityProblem
        {
            get
            {
                string action = FossilActionProblem();
                if (action != "") return action;
                if (!SavannaRestUnlocked) return "Ausstellen nach einem neuen Wächter-Sieg in der Bernsteinsavanne.";
                if (saved.fossilWorkshop.completedMask == 0) return "Zuerst eine Fossilrekonstruktion fertigstellen.";
                return "";
            }
        }
        /// <summary>
        /// Switching the display off needs only a free workshop. Showing a fossil also needs the
        /// rest landmark and a finished reconstruction of that fossil.
        /// </summary>
        public bool CanSelectFossilDisplay(string id)
        {
            return FossilActionProblem() == "" && (id == FossilDisplayNone || FossilBit(id) != 0 && SavannaRestUnlocked && IsFossilReconstructed(id));
        }
        public PortFossilWorkshopResult SelectFossilDisplay(string id)
        {
            if (id != FossilDisplayNone && FossilBit(id) == 0) return PortFossilWorkshopResult.InvalidId;
            if (!FossilProfileCurrent || readOnly) return PortFossilWorkshopResult.Locked;
            if (FossilBusy) return PortFossilWorkshopResult.Busy;
            if (!CanSelectFossilDisplay(id)) return PortFossilWorkshopResult.Locked;
            string previous = saved.fossilWorkshop.selectedExhibit;
            if (previous == id) return PortFossilWorkshopResult.AlreadySelected;
            LastReward = ""; saved.fossilWorkshop.selectedExhibit = id;
            if (!TrySave()) { saved.fossilWorkshop.selectedExhibit = previous; Changed?.Invoke(); return PortFossilWorkshopResult.StorageFailure; }
            LastReward = id == FossilDisplayNone ? "Fossilausstellung abgestellt" : "Fossilausstellung gespeichert";
            Changed?.Invoke();
            return PortFossilWorkshopResult.Saved;
        }
        /// <summary>
        /// Validates the workshop record after loading. A null record is replaced, and an empty
        /// record gets "none" as its exhibit. Any bit above the three fossils, a receipt that does
        /// not fit the mask, or a shown fossil without a reconstruction or a valid rest origin
        /// makes the journal read-only rather than changing the data.
        /// </summary>
        private void RepairFossilWorkshopSave()
        {
            if (readOnly) return;
            if (saved.fossilWorkshop == null) { saved.fossilWorkshop = new PortFossilWorkshopSave(); return; }
            PortFossilWorkshopSave record = saved.fossilWorkshop;
            if (record.completedMask == 0 && string.IsNullOrEmpty(record.sourceClaimReceipt) && string.IsNullOrEmpty(record.selectedExhibit))
                record.selectedExhibit = FossilDisplayNone;
            // With no reconstructions the receipt must be empty. With any reconstruction it must
            // be a valid GUID.
            bool receiptValid = record.completedMask == 0 ? string.IsNullOrEmpty(record.sourceClaimReceipt) : ValidFossilReceipt(record.sourceClaimReceipt);
            int displayBit = FossilBit(record.selectedExhibit);
            bool displayValid = record.selectedExhibit == FossilDisplayNone ||
                                 displayBit != 0 && (record.completedMask & displayBit) != 0 &&
                                 saved.savannaRest != null && ValidSavannaOrigin(saved.savannaRest.origin);
            if ((record.completedMask & ~0x7) != 0 || !receiptValid || !displayValid)
            {
                readOnly = true;
                SaveProblem = "Werkstattdaten konnten nicht geprüft werden. Vorhandene Chronik bleibt erhalten.";
            }
        }

        // Savanna rest landmarks.
        private bool restHuntEligible;
        /// <summary>
        /// Set by the boss kill when the biome and expedition still match the ones captured at
        /// combat start.
        /// </summary>
        private bool restNativeVictory;
        private string restHuntBiome, restHuntExpedition;

        private bool RestProfileCurrent => game.IsJourney && Enabled && loadedEnabled == Enabled && path == ProfilePath();
        private bool RestBusy => pendingVictory || game.State.inCombat || game.State.pendingCombatChoice || game.State.autoCombat.active || game.State.screen == "welcome";
        /// <summary>
        /// Unlocked once a saved origin points at a committed amberSavanna victory.
        /// </summary>
        public bool SavannaRestUnlocked => RestProfileCurrent && !readOnly && saved.savannaRest != null && ValidSavannaOrigin(saved.savannaRest.origin);
        public string SavannaRestEligibilityProblem
        {
            get
            {
                if (!game.IsJourney || !Enabled) return "Nur auf Nyras Reise verfügbar.";
                if (!RestProfileCurrent) return "Zuerst die aktuelle Reise laden.";
                if (readOnly) return SaveProblem;
                if (pendingVictory) return "Der Wächter-Sieg muss zuerst gespeichert werden.";
                if (RestBusy) return "Im ruhenden Lager verfügbar.";
                if (!SavannaRestUnlocked) return "Ein neuer Wächter-Sieg in der Bernsteinsavanne öffnet diesen Ort.";
                return "";
            }
        }
        public bool IsSavannaRestPrepared(string objectId)
        {
            int bit = SavannaObjectBit(objectId); return bit != 0 && SavannaRestUnlocked && (saved.savannaRest.preparedMask & bit) != 0;
        }
        public bool CanPrepareSavannaRest(string objectId)
        {
            return SavannaObjectBit(objectId) != 0 && string.IsNullOrEmpty(SavannaRestEligibilityProblem) && !IsSavannaRestPrepared(objectId);
        }
        /// <summary>
        /// Returns Busy before EnsureProfile while a victory is pending, so that no profile reload
        /// happens at that point.
        /// </summary>
        public PortSavannaPrepareResult PrepareSavannaRest(string objectId)
        {
            int bit = SavannaObjectBit(objectId); if (bit == 0) return PortSavannaPrepareResult.InvalidId;
            if (pendingVictory) return PortSavannaPrepareResult.Busy;
            EnsureProfile();
            if (!RestProfileCurrent || readOnly) return PortSavannaPrepareResult.Locked;
            if (RestBusy) return PortSavannaPrepareResult.Busy;
            if (!SavannaRestUnlocked) return PortSavannaPrepareResult.Locked;
            if ((saved.savannaRest.preparedMask & bit) != 0) return PortSavannaPrepareResult.AlreadyPrepared;
            // Sets the object's bit, writes, and restores the old mask if the write fails.
            int old = saved.savannaRest.preparedMask; LastReward = ""; saved.savannaRest.preparedMask = old | bit;
            if (!TrySave()) { saved.savannaRest.preparedMask = old; Changed?.Invoke(); return PortSavannaPrepareResult.StorageFailure; }
            LastReward = objectId == SavannaShelter ? "Schilfdach aufgerichtet · gespeichert" : "Steinring gesetzt · gespeichert";
            Changed?.Invoke(); return PortSavannaPrepareResult.Saved;
        }

        /// <summary>
        /// Shelter maps to bit 0 and stone ring to bit 1. RepairSavannaRestSave rejects any other
        /// bit.
        /// </summary>
        private static int SavannaObjectBit(string id) { return id == SavannaShelter ? 1 << 0 : id == SavannaStoneRing ? 1 << 1 : 0; }
        /// <summary>
        /// An origin is empty when it is null or when every field is unset. Only an empty origin
        /// can be filled by a victory.
        /// </summary>
        private static bool EmptySavannaOrigin(PortSavannaRestOrigin origin)
        { return origin == null || origin.stage == 0 && string.IsNullOrEmpty(origin.victoryReceipt) && string.IsNullOrEmpty(origin.biomeId) && string.IsNullOrEmpty(origin.expeditionId) && string.IsNullOrEmpty(origin.chronicleMode); }
        /// <summary>
        /// A valid origin carries a GUID receipt found in the saved victory receipts, the
        /// amberSavanna biome, a completed stage from 1 to 25, an existing expedition and a known
        /// mode.
        /// </summary>
        private bool ValidSavannaOrigin(PortSavannaRestOrigin origin)
        {
            Guid parsed;
            return origin != null && Guid.TryParseExact(origin.victoryReceipt, "N", out parsed) && origin.biomeId == "amberSavanna" &&
                   origin.stage >= 1 && origin.stage <= 25 && HasCompletedStage(origin.stage) && saved.victoryReceipts != null && saved.victoryReceipts.Contains(origin.victoryReceipt) &&
                   PortExpeditions.Exists(origin.expeditionId) && GetMode(origin.chronicleMode) != null;
        }
        /// <summary>
        /// A record with no preparations and an empty origin is normalised to a null origin.
        /// Unknown bits, preparations without an origin, or an invalid origin make the journal
        /// read-only.
        /// </summary>
        private void RepairSavannaRestSave()
        {
            if (readOnly) return;
            if (saved.savannaRest == null) saved.savannaRest = new PortSavannaRestSave();
            else
            {
                PortSavannaRestSave record = saved.savannaRest;
                if (record.preparedMask == 0 && EmptySavannaOrigin(record.origin)) record.origin = null;
                else if ((record.preparedMask & ~0x3) != 0 || (record.origin == null ? record.preparedMask != 0 : !ValidSavannaOrigin(record.origin)))
                {
                    readOnly = true; SaveProblem = "Rastplatzdaten konnten nicht geprüft werden. Vorhandene Chronik bleibt erhalten.";
                }
            }
        }
        /// <summary>
        /// Captured at combat start so that the boss kill can confirm the hunt stayed in the same
        /// biome and expedition.
        /// </summary>
        private void BeginSavannaRestHunt()
        {
            restHuntEligible = RestProfileCurrent && !readOnly && ValidCombat() && game.State.inCombat && game.State.activeBiome == "amberSavanna";
            if (!restHuntEligible) return;
            restHuntBiome = game.State.activeBiome; restHuntExpedition = game.State.activeExpedition;
        }
        private void ObserveSavannaRestBossKill()
        {
            restNativeVictory = restHuntEligible && RestProfileCurrent && ValidCombat() && game.State.inCombat &&
                                game.State.activeBiome == restHuntBiome && game.State.activeExpedition == restHuntExpedition;
        }
        /// <summary>
        /// Records the origin only for the first qualifying victory. Later victories leave an
        /// existing origin unchanged. combatReceipt is also added to victoryReceipts in the same
        /// commit, which lets ValidSavannaOrigin find it.
        /// </summary>
        private string ApplySavannaRestVictory()
        {
            if (!restNativeVictory || !RestProfileCurrent || !EmptySavannaOrigin(saved.savannaRest.origin)) return "";
            saved.savannaRest.origin = new PortSavannaRestOrigin { victoryReceipt = combatReceipt, biomeId = restHuntBiome,
                stage = combatStage, expeditionId = restHuntExpedition, chronicleMode = combatMode };
            return "Savannenrast geöffnet · rein kosmetischer Rastplatz";
      }
      /// <summary>
      /// Clears all state for the rest-landmark hunt. It is called from ResetCombat.
      /// </summary>
      private void ResetSavannaRestHunt() { restHuntEligible = restNativeVictory = false; restHuntBiome = restHuntExpedition = null; }

        public bool HasPendingVictory => pendingVictory;
        public bool ProgressionAvailable => Enabled && !readOnly;
        public string SaveProblem { get; private set; } = "";
        public string LastReward { get; private set; } = "";

        /// <summary>
        /// Mode table. A mode unlocks when its unlockStage is won, and 0 means it is available from
        /// the start.
        /// </summary>
        public static readonly ReadOnlyCollection<PortLegacyMode> Modes = Array.AsReadOnly(new[]
        {
            new PortLegacyMode("standard", "Klassische Jagd", "Keine zusätzliche Chronik-Regel.", 0),
            new PortLegacyMode("meteor", "Titanenhatz", "Der Wächter kommt nach 12 Sekunden mit vierfacher Lebenskraft; halb so viele normale Spawns. Freigabe: Stage 3 gewinnen.", 3),
            new PortLegacyMode("brood", "Brutsturm", "Eine gewaltige Brut füllt das Revier. Freigabe: Stage 8 tatsächlich gewinnen.", 8),
            new PortLegacyMode("frenzy", "Urahn-Rausch", "Rasante Fähigkeiten und gefährliche Gegner. Freigabe: Stage 15 tatsächlich gewinnen.", 15)
        });

        /// <summary>
        /// Cosmetic table. The last three entries need wins with a given mode on 5 distinct stages
        /// instead of a single stage.
        /// </summary>
        public static readonly ReadOnlyCollection<PortLegacyCosmetic> Cosmetics = Array.AsReadOnly(new[]
        {
            new PortLegacyCosmetic("natural", "Nyras Ursprung", "Nyras vertraute Farben.", 0, Color.white),
            new PortLegacyCosmetic("ember", "Erste Glut", "Erste gewonnene Stage: ein Glutsaum für Brisato.", 1, new Color(1f, .57f, .31f)),
            new PortLegacyCosmetic("amber", "Bernsteinhüterin", "Stage 5 gewinnen: Bernstein-Aura.", 5, new Color(1f, .77f, .29f)),
            new PortLegacyCosmetic("storm", "Sturmwanderin", "Stage 10 gewinnen: Türkis-Aura.", 10, new Color(.33f, .92f, .94f)),
            new PortLegacyCosmetic("bone", "Knochenkrone", "Stage 15 gewinnen: Knochenlicht.", 15, new Color(.92f, .9f, .73f)),
            new PortLegacyCosmetic("apex", "Urahnenfunke", "Stage 20 gewinnen: goldene Urahnen-Aura.", 20, new Color(1f, .86f, .45f)),
            new PortLegacyCosmetic("dawn", "Nyras Vermächtnis", "Stage 25 gewinnen: Morgenlicht des vollendeten Wegs.", 25, new Color(.93f, .64f, 1f)),
            new PortLegacyCosmetic("meteorMaster", "Titanenmeisterin", "Titanenhatz auf fünf verschiedenen Stages gewinnen.", 0, new Color(.66f, .72f, 1f), "meteor", 5),
            new PortLegacyCosmetic("broodMaster", "Brutbezwingerin", "Brutsturm auf fünf verschiedenen Stages gewinnen.", 0, new Color(.55f, 1f, .58f), "brood", 5),
            new PortLegacyCosmetic("frenzyMaster", "Rauschgeborene", "Urahn-Rausch auf fünf verschiedenen Stages gewinnen.", 0, new Color(1f, .39f, .61f), "frenzy", 5)
        });

        /// <summary>
        /// Chapter table. Each chapter covers an inclusive range of stages, five stages per chapter
        /// from 1 to 25.
        /// </summary>
        public static readonly ReadOnlyCollection<PortLegacyChapter> Chapters = Array.AsReadOnly(new[]
        {
            new PortLegacyChapter("firstTrail", "I · Der erste Pfad", 1, 5),
            new PortLegacyChapter("wildFrontier", "II · Wilde Grenze", 6, 10),
            new PortLegacyChapter("ancientDepths", "III · Uralte Tiefen", 11, 15),
            new PortLegacyChapter("ancestorFlame", "IV · Urahnenfeuer", 16, 20),
            new PortLegacyChapter("valeLegacy", "V · Nyras Vermächtnis", 21, 25)
        });

        public event Action Changed;

        /// <summary>
        /// Without an enabled callback, the journal is enabled exactly when the game is in journey
        /// mode.
        /// </summary>
        public PortLegacyJourney(PortGame game, Func<bool> enabled = null)
        {
            this.game = game ?? throw new ArgumentNullException(nameof(game));
            this.enabled = enabled ?? (() => game.IsJourney);
            game.CombatEvent += ObserveCombat;
            game.CreatureEvent += ObserveCreature;
        }

        public bool Enabled => enabled();
        public string SelectedMode => Enabled ? saved.selectedMode : "standard";
        public string ActiveMode => combatOpen ? combatMode : SelectedMode;
        public string SelectedCosmetic => Enabled ? saved.selectedCosmetic : "natural";
        /// <summary>
        /// Scans from stage 25 downward and returns the first completed stage, or 0 when none is
        /// completed.
        /// </summary>
        public int HighestStage
        {
            get
            {
                for (int i = 25; i > 0; i--) if (HasCompletedStage(i)) return i;
                return 0;
            }
        }
        public int CompletedStages => Count(saved.clearedStageMask);
        public int CompletedChapters
        {
            get { int total = 0; for (int i = 0; i < Chapters.Count; i++) if (IsChapterComplete(i)) total++; return total; }
        }
        public int TotalVictories => saved.victories;
        public int TotalKills => saved.kills;
        public int TotalSkillCasts => saved.skillCasts;
        public int ModeVictories => Count(saved.meteorStageMask) + Count(saved.broodStageMask) + Count(saved.frenzyStageMask);
        public bool ApexUnlocked => Enabled && HasCompletedStage(20);
        public static PortLegacyMode GetMode(string id)
        {
            foreach (PortLegacyMode mode in Modes) if (mode.id == id) return mode;
            return null;
        }
        public static PortLegacyCosmetic GetCosmetic(string id)
        {
            foreach (PortLegacyCosmetic cosmetic in Cosmetics) if (cosmetic.id == id) return cosmetic;
            return null;
        }
        /// <summary>
        /// Stage n is stored in bit n−1. For example, stage 3 checks 1 &lt;&lt; 2 = 0b100. Stages
        /// outside 1 to 25 are never completed.
        /// </summary>
        public bool HasCompletedStage(int stage) => stage >= 1 && stage <= 25 && (saved.clearedStageMask & (1 << (stage - 1))) != 0;
        public bool IsChapterComplete(int index)
        {
            if (index < 0 || index >= Chapters.Count) return false;
            PortLegacyChapter chapter = Chapters[index];
            for (int stage = chapter.firstStage; stage <= chapter.lastStage; stage++) if (!HasCompletedStage(stage)) return false;
            return true;
        }
        public int ChapterProgress(int index)
        {
            if (index < 0 || index >= Chapters.Count) return 0;
            int total = 0;
            PortLegacyChapter chapter = Chapters[index];
            for (int stage = chapter.firstStage; stage <= chapter.lastStage; stage++) if (HasCompletedStage(stage)) total++;
            return total;
        }
        public int ModeCompletedStages(string id) => Count(ModeMask(id));
        /// <summary>
        /// Standard mode has no mask of its own, so it never reports a mode victory.
        /// </summary>
        public bool HasModeVictory(string id, int stage) => GetMode(id) != null && id != "standard" && stage >= 1 && stage <= 25 && (ModeMask(id) & (1 << (stage - 1))) != 0;
        public bool IsModeUnlocked(string id)
        {
            PortLegacyMode mode = GetMode(id);
            return mode != null && (mode.unlockStage == 0 || Enabled && HasCompletedStage(mode.unlockStage));
        }
        /// <summary>
        /// "natural" is always unlocked. Mode cosmetics count distinct stages won in their mode,
        /// "ember" needs any completed stage, and the rest need their unlock stage.
        /// </summary>
        public bool IsCosmeticUnlocked(string id)
        {
            PortLegacyCosmetic cosmetic = GetCosmetic(id);
            if (cosmetic == null) return false;
            if (cosmetic.id == "natural") return true;
            if (!Enabled) return false;
            if (cosmetic.requiredModeStages > 0) return ModeCompletedStages(cosmetic.requiredMode) >= cosmetic.requiredModeStages;
            if (cosmetic.id == "ember") return CompletedStages > 0;
            return HasCompletedStage(cosmetic.unlockStage);
        }

        /// <summary>
        /// Switches to the current profile. If a victory from the previous profile is pending and
        /// cannot be committed, the old profile stays loaded and the load is abandoned, so that the
        /// victory is not lost.
        /// </summary>
        public void Load()
        {
            ResetFossilWorkshopSession();
            if (pendingVictory && !CommitVictory())
            {
                if (string.IsNullOrEmpty(SaveProblem)) SaveProblem = "Ausstehender Sieg gehört zur bisherigen Reise. Speichern erneut versuchen.";
                return;
            }
            path = ProfilePath();
            loadedEnabled = Enabled;
            saved = new PortLegacyJourneySave();
            readOnly = false;
            ResetCombat();
            LastReward = "";
            SaveProblem = "";
            // Falls back to the backup that TrySave keeps. If files exist but neither one can be
            // read, the journal becomes read-only so that the files are not overwritten.
            bool restored = Read(path) || Read(path + ".bak");
            if (!restored && (File.Exists(path) || File.Exists(path + ".bak")))
            {
                readOnly = true;
                SaveProblem = "Chronik konnte nicht gelesen werden. Vorhandene Dateien bleiben erhalten.";
            }
            if (restored)
            {
                // Clamps loaded data. Mode masks may only contain stages that are also cleared,
                // counters cannot be negative, and choices that are not unlocked fall back to
                // their defaults.
                saved.clearedStageMask &= AllStages;
                saved.meteorStageMask &= saved.clearedStageMask;
                saved.broodStageMask &= saved.clearedStageMask;
                saved.frenzyStageMask &= saved.clearedStageMask;
                saved.victories = Math.Max(0, saved.victories);
                saved.kills = Math.Max(0, saved.kills);
                saved.skillCasts = Math.Max(0, saved.skillCasts);
                if (saved.victoryReceipts == null) saved.victoryReceipts = new List<string>();
                if (!IsModeUnlocked(saved.selectedMode)) saved.selectedMode = "standard";
                if (!IsCosmeticUnlocked(saved.selectedCosmetic)) saved.selectedCosmetic = "natural";
                RepairFieldTrialSave();
                RepairSavannaRestSave();
                RepairFossilWorkshopSave();
            }
            RefreshFossilWorkshopAccess();
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns true when the file was taken, including a newer-version file, which is kept in
        /// memory as read-only. Older versions get defaults for sections they lack and are marked
        /// as the current schema, which is written on the next save.
        /// </summary>
        private bool Read(string source)
        {
            if (!File.Exists(source)) return false;
            try
            {
                string raw = File.ReadAllText(source);
                if (string.IsNullOrWhiteSpace(raw) || !raw.TrimStart().StartsWith("{")) return false;
                var loaded = JsonUtility.FromJson<PortLegacyJourneySave>(raw);
                if (loaded == null || loaded.version < 1) return false;
                if (loaded.version > CurrentSchema)
                {
                    readOnly = true;
                    SaveProblem = "Diese Chronik benötigt eine neuere Spielversion.";
                    Debug.LogWarning("PORT_LEGACY_LOAD: newer save preserved without writes.");
                    return true;
                }
                if (loaded.version == 1)
                {
                    // Version 1 files have no trial data. Version 2 and earlier have no rest data,
                    // and version 3 and earlier have no workshop data.
                    loaded.selectedFieldTrial = FieldTrialOff;
                    loaded.fieldNotes = new List<string>();
                }
                if (loaded.version < 3) loaded.savannaRest = new PortSavannaRestSave();
                if (loaded.version < CurrentSchema) loaded.fossilWorkshop = new PortFossilWorkshopSave();
                loaded.version = CurrentSchema;
                saved = loaded;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("PORT_LEGACY_LOAD: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same save-and-rollback pattern as SelectFieldTrial. Equip below follows it as well.
        /// </summary>
        public bool SelectMode(string id)
        {
            EnsureProfile();
            if (!CanSelect() || !IsModeUnlocked(id)) return false;
            if (saved.selectedMode == id) return true;
            string previous = saved.selectedMode;
            saved.selectedMode = id;
            if (!TrySave()) { saved.selectedMode = previous; return false; }
            LastReward = "";
            Changed?.Invoke();
            return true;
        }
        public bool Equip(string id)
        {
            EnsureProfile();
            if (!CanSelect() || !IsCosmeticUnlocked(id)) return false;
            if (saved.selectedCosmetic == id) return true;
            string previous = saved.selectedCosmetic;
            saved.selectedCosmetic = id;
            if (!TrySave()) { saved.selectedCosmetic = previous; return false; }
            LastReward = "";
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Choices can only change on the current writable profile, outside combat, pending
        /// choices, auto-combat and pending victories.
        /// </summary>
        private bool CanSelect()
        {
            return Enabled && path == ProfilePath() && loadedEnabled == Enabled && !readOnly && !pendingVictory && !game.State.inCombat && !game.State.pendingCombatChoice && !game.State.autoCombat.active;
        }

        /// <summary>
        /// While a victory is pending, the commit is retried about once per second of frame time.
        /// Each tick counts at most 0.1 s, so a 0.5 s frame only takes 0.1 s off the clock.
        /// </summary>
        public void Tick(float deltaTime)
        {
            EnsureProfile();
            TickFieldTrial();
            if (!pendingVictory) return;
            retryClock -= Mathf.Clamp(deltaTime, 0f, .1f);
            if (retryClock <= 0f)
            {
                retryClock = 1f;
                CommitVictory();
            }
        }

        public bool TryCommitPendingVictory()
        {
            if (!pendingVictory) return true;
            return CommitVictory();
        }

        /// <summary>
        /// While a victory is pending, only BossVictory is acted on, as a retry. Exit or Death
        /// therefore cannot discard a victory that has not been saved yet.
        /// </summary>
        private void ObserveCombat(string id)
        {
            EnsureProfile();
            if (pendingVictory)
            {
                if (id == "BossVictory") CommitVictory();
                return;
            }
            if (id == "Start")
            {
                ResetFossilWorkshopSession();
                ResetCombat();
                LastReward = "";
                // Only manual combat on a writable journal opens a record. Each opened record gets
                // a fresh receipt, which makes its victory count only once.
                if (!Enabled || readOnly || !game.State.inCombat || game.State.autoCombat.active) return;
                combatOpen = true;
                combatState = game.State;
                combatStage = game.State.currentStageLevel;
                combatPath = path;
                combatReceipt = Guid.NewGuid().ToString("N");
                combatMode = SelectedMode;
                BeginFieldTrial(); BeginSavannaRestHunt();
            }
            else if (id == "ChronicleSkill" && ValidCombat() && game.State.inCombat) combatSkills = Add(combatSkills, 1);
            else if (id == "BossVictory" && ValidCombat() && nativeBossDefeated && !game.State.inCombat && game.State.bossDefeated)
            {
                pendingVictory = true;
                retryClock = 1f;
                CommitVictory();
            }
            else if (id == "Exit" || id == "Death" || id == "AutoStart") ResetCombat();
        }

        /// <summary>
        /// Every kill during valid combat goes to the trial check first. A boss kill arms the
        /// victory and the rest check, and any other kill adds to the kill count.
        /// </summary>
        private void ObserveCreature(PortEnemy enemy, bool killed)
        {
            if (enemy == null || !killed || !ValidCombat() || !game.State.inCombat) return;
            ObserveFieldTrialKill(enemy);
            if (enemy.isBoss) { nativeBossDefeated = true; ObserveSavannaRestBossKill(); }
            else combatKills = Add(combatKills, 1);
        }

        /// <summary>
        /// The record stays valid only while the same state object, profile and stage are active
        /// and auto-combat is off, so a profile switch or stage change mid-hunt voids it.
        /// </summary>
        private bool ValidCombat()
        {
            return combatOpen && Enabled && ReferenceEquals(combatState, game.State) && combatPath == ProfilePath() &&
                   combatStage == game.State.currentStageLevel && combatStage >= 1 && combatStage <= 25 && !game.State.autoCombat.active;
        }

        /// <summary>
        /// Commits a pending victory. A receipt that is already saved means it was committed
        /// before, so the record is just cleared. The game is saved first, then the journal. If
        /// either write fails, false is returned, pendingVictory stays set and Tick retries later.
        /// </summary>
        private bool CommitVictory()
        {
            if (!pendingVictory || !ValidCombat() || game.State.inCombat || !game.State.bossDefeated) return false;
            if (saved.victoryReceipts.Contains(combatReceipt))
            {
                ResetCombat();
                return true;
            }
            if (!game.TrySave())
            {
                SaveProblem = "Sieg noch nicht gespeichert. Speicher prüfen und erneut versuchen.";
                return false;
            }
            // Deep copy through a JSON round trip, so a failed write can restore the journal
            // exactly and a retry applies the victory again from scratch.
            PortLegacyJourneySave previous = JsonUtility.FromJson<PortLegacyJourneySave>(JsonUtility.ToJson(saved));
            // Snapshots the unlocked cosmetics, modes and chapter count, so that after the update
            // only newly earned rewards are listed.
            HashSet<string> unlockedCosmetics = new HashSet<string>();
            foreach (PortLegacyCosmetic cosmetic in Cosmetics) if (IsCosmeticUnlocked(cosmetic.id)) unlockedCosmetics.Add(cosmetic.id);
            HashSet<string> unlockedModes = new HashSet<string>();
            foreach (PortLegacyMode mode in Modes) if (IsModeUnlocked(mode.id)) unlockedModes.Add(mode.id);
            int previousChapters = CompletedChapters;
            // For example, stage 7 gives bit 1 << 6. newStage is true only on the first win of
            // that stage.
            int bit = 1 << (combatStage - 1);
            bool newStage = (saved.clearedStageMask & bit) == 0;
            saved.clearedStageMask |= bit;
            SetModeMask(combatMode, ModeMask(combatMode) | bit);
            saved.victories = Add(saved.victories, 1);
            saved.kills = Add(saved.kills, combatKills);
            saved.skillCasts = Add(saved.skillCasts, combatSkills);
            saved.victoryReceipts.Add(combatReceipt);
            string trialReward = ApplyFieldTrialVictory();
            string restReward = ApplySavannaRestVictory();
            if (!TrySave())
            {
                saved = previous;
                return false;
            }
            List<string> rewards = new List<string>();
            if (newStage) rewards.Add("Stage " + combatStage + " verewigt");
            if (!string.IsNullOrEmpty(trialReward)) rewards.Add(trialReward);
            if (!string.IsNullOrEmpty(restReward)) rewards.Add(restReward);
            if (CompletedChapters > previousChapters) rewards.Add("Kapitel vollendet");
            foreach (PortLegacyMode mode in Modes) if (!unlockedModes.Contains(mode.id) && IsModeUnlocked(mode.id)) rewards.Add(mode.title + " freigeschaltet");
            foreach (PortLegacyCosmetic cosmetic in Cosmetics) if (!unlockedCosmetics.Contains(cosmetic.id) && IsCosmeticUnlocked(cosmetic.id)) rewards.Add(cosmetic.title + " verdient");
            LastReward = rewards.Count > 0 ? string.Join(" · ", rewards) : "Jagd in der Chronik verewigt";
            ResetCombat();
            Changed?.Invoke();
            return true;
        }

        private int ModeMask(string id)
        {
            return id == "meteor" ? saved.meteorStageMask : id == "brood" ? saved.broodStageMask : id == "frenzy" ? saved.frenzyStageMask : 0;
        }
        private void SetModeMask(string id, int value)
        {
            if (id == "meteor") saved.meteorStageMask = value;
            else if (id == "brood") saved.broodStageMask = value;
            else if (id == "frenzy") saved.frenzyStageMask = value;
        }
        private static int Count(int mask)
        {
            int total = 0;
            for (int i = 0; i < 25; i++) if ((mask & (1 << i)) != 0) total++;
            return total;
        }
        /// <summary>
        /// Saturating add. For example, int.MaxValue − 1 plus 5 becomes int.MaxValue instead of
        /// wrapping to a negative value.
        /// </summary>
        private static int Add(int value, int addition)
        {
            return (int)Math.Min(int.MaxValue, (long)value + addition);
        }
        /// <summary>
        /// The journal file sits next to the game's profile save, so each profile has its own
        /// journal.
        /// </summary>
        private string ProfilePath() => game.ProfileSavePath + ".chronicle.json";
        /// <summary>
        /// Reloads lazily whenever the profile path or the enablement has changed since the last
        /// Load.
        /// </summary>
        private void EnsureProfile() { if (path != ProfilePath() || loadedEnabled != Enabled) Load(); }
        /// <summary>
        /// Clears the combat record, the pending victory, the trial and the rest hunt together.
        /// </summary>
        private void ResetCombat()
        {
            combatOpen = nativeBossDefeated = pendingVictory = false;
            combatState = null;
            combatPath = combatReceipt = null;
            combatStage = combatKills = combatSkills = 0;
            combatMode = "standard";
            retryClock = 0f;
            ResetFieldTrial();
            ResetSavannaRestHunt();
        }
        /// <summary>
        /// Writes to a temporary file, then swaps it in, moving the old file to .bak, or moves it
        /// into place when no file exists yet. On failure it only sets SaveProblem and returns
        /// false, and the caller rolls back its in-memory change.
        /// </summary>
        private bool TrySave()
        {
            if (readOnly || string.IsNullOrEmpty(path)) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(saved, true));
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
                else File.Move(temporary, path);
                SaveProblem = "";
                return true;
            }
            catch (Exception e)
            {
                SaveProblem = "Chronik konnte nicht gespeichert werden. Erneut versuchen.";
                Debug.LogWarning("PORT_LEGACY_SAVE: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the event handlers, drops any open combat, and marks the workshop as disposed so
        /// that its profile check fails from then on.
        /// </summary>
        public void Dispose()
        {
            game.CombatEvent -= ObserveCombat;
            game.CreatureEvent -= ObserveCreature;
            ResetCombat();
            DisposeFossilWorkshop();
        }
    }
}
