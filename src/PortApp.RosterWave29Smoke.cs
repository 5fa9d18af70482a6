/*
 * Runs a coroutine QA probe that swaps the app's live game and its journal, dig and trail services
 * for a fresh, isolated PortGame fixture, drives real combat through reflected private Core
 * methods, and records the evidence in a Wave29Proof. Combat advances only through Wave29CoreTick,
 * which passes the frame delta to the reflected CombatTick and adds it to a Wave29Clock;
 * Wave29CloseClock later compares that sum with the state's combatTimer. Animation checks pair
 * RosterTemporalSequence objects from Wave29Sequence with per-frame observations, and
 * Wave29BindRole finds the on-screen RawImage that draws a given creature at a given spot. The
 * finally block restores the original game, services, input, time scale and screen, writes the
 * proof as JSON, and fails the run if restoration did not hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using AlbeTec;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    /// <summary>
    /// Must start from the hub. Each phase ends by yielding WaitForEndOfFrame so the UI has
    /// rendered before anything is observed. The order is fixed: Stage 1 ally walk, three two-ally
    /// volleys, the two boss runs and the alias runs, the atlas preview, the capture flush, and
    /// then the final verdict.
    /// </summary>
    private System.Collections.IEnumerator RunRosterWave29Smoke(string directory)
    {
        // This throws before any state is swapped, so there is nothing to restore yet.
        if (game.State.inCombat)
            throw new InvalidOperationException("PORT_ROSTER_WAVE29_FAILED: run from hub.");
        var proof = new Wave29Proof();
        // These snapshots are what the finally block puts back and then compares, by reference and
        // by value, to confirm restoration.
        PortGame original = game;
        PortFieldJournal oldJournal = fieldJournal;
        PortExcavation oldDig = excavation;
        PortFieldTrail oldTrail = fieldTrail;
        bool oldEnabled = original.enabled;
        bool inputEnabled = desktopInput != null && desktopInput.enabled;
        string oldPath = original.SavePathOverride;
        string oldScreen = currentScreen;
        float oldTimeScale = Time.timeScale;
        GameObject holder = null;
        GameObject preview = null;
        PortGame fixture = null;
        PortFieldJournal fixtureJournal = null;
        PortFieldTrail fixtureTrail = null;
        PortQaFrameCapture captures = null;
        var firedIds = new HashSet<string>();
        int firedCount = 0;
        // firedIds removes duplicate ally ids while firedCount counts every call. Two shots from
        // one ally give a count of 2 but only one id, which is why the volley checks also test for
        // both ids.
        Action<PortAlly, PortProjectile> fired = (ally, shot) =>
        {
            if (ally == null || shot == null) return;
            firedIds.Add(ally.id); firedCount++;
        };
        // Private instance methods are looked up by name. If any is missing, the run throws before
        // the try, so no restoration is needed.
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var tick = typeof(PortGame).GetMethod("CombatTick", flags);
        var spawn = typeof(PortGame).GetMethod("SpawnBoss", flags);
        var damage = typeof(PortGame).GetMethod("DamageEnemy", flags);
        if (tick == null || spawn == null || damage == null) throw new Exception("PORT_ROSTER_WAVE29_FAILED: native Core method unavailable.");
        var end = new WaitForEndOfFrame();
        var tracker = new RosterTemporalProof();
        try
        {
            // The original game and desktop input are switched off so that only the fixture
            // changes. The time scale is forced to 1 because Wave29CoreTick throws on a zero
            // delta.
            original.enabled = false;
            if (desktopInput != null) desktopInput.enabled = false;
            Time.timeScale = 1f;
            holder = new GameObject("Isolated wave 29 roster QA");
            fixture = holder.AddComponent<PortGame>();
            // A disabled MonoBehaviour gets no Update calls from Unity, so the fixture advances
            // only through the explicit reflected ticks.
            fixture.enabled = false;
            // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own save file
            // inside the output directory, away from the original game's save path. The finally
            // block checks that path for changes.
            fixture.SavePathOverride = System.IO.Path.Combine(directory, "roster-wave29-fixture-" + Guid.NewGuid().ToString("N") + ".json");
            fixture.StartAdventure();
            // Bind the journal/dig/trail only to the isolated Wave 29 fixture.
            game = fixture;
            // Each fixture service is stored both in the app field and in a local. The finally
            // block can then dispose the fixture's copies after the fields have been pointed back
            // at the originals.
            fixtureJournal = fieldJournal = new PortFieldJournal(fixture);
            fieldJournal.Load();
            excavation = new PortExcavation(fixture);
            excavation.Load();
            fixtureTrail = fieldTrail = new PortFieldTrail(fixture, excavation);
            fieldTrail.Load();
            // These subscriptions are removed in the finally block before the fixture's GameObject
            // is destroyed.
            fixture.CombatEvent += HandleCombatEvent;
            fixture.AllyFired += fired;

            // Spot-checks the shared-sheet lookup for chosen ally ids and boss slot numbers. This
            // includes ids and slots that must map to no sheet, shown by the expected null.
            proof.sharing = PortRosterAnimationFrames.AllyKey("blaze") == "creature-inferno-triceratops"
                && PortRosterAnimationFrames.AllyKey("ripper") == "creature-smilodon"
                && PortRosterAnimationFrames.AllyKey("nessie") == "boss-01"
                && PortRosterAnimationFrames.BossKey(1) == "boss-00" && PortRosterAnimationFrames.BossKey(2) == "boss-01"
                && PortRosterAnimationFrames.BossKey(3) == "creature-inferno-triceratops"
                && PortRosterAnimationFrames.BossKey(18) == "creature-inferno-triceratops"
                && PortRosterAnimationFrames.BossKey(7) == "ally-thunder" && PortRosterAnimationFrames.BossKey(22) == "ally-thunder"
                && PortRosterAnimationFrames.BossKey(14) == "creature-smilodon" && PortRosterAnimationFrames.BossKey(12) == null
                && PortRosterAnimationFrames.BossKey(13) == null && PortRosterAnimationFrames.BossKey(16) == "boss-00"
                && PortRosterAnimationFrames.BossKey(17) == "boss-01" && PortRosterAnimationFrames.BossKey(25) == "boss-00"
                && PortRosterAnimationFrames.AllyKey("tank") == null && PortRosterAnimationFrames.AllyKey("chaser") == null;
            if (!proof.sharing) throw new Exception("PORT_ROSTER_WAVE29_FAILED: shared art mapped to wrong IDs/slots.");
            Wave29CheckSlots(proof);

            // The && short-circuits, so ripper is not bought if buying blaze fails. Both allies
            // must end with a level above zero.
            proof.nativePurchases = fixture.BuyAlly("blaze") && fixture.BuyAlly("ripper") && fixture.Level("blaze") > 0 && fixture.Level("ripper") > 0;
            if (!proof.nativePurchases) throw new Exception("PORT_ROSTER_WAVE29_FAILED: actual ally purchase.");
            // allyMovementClick is used here only as a temporary flag for the stage selection. It
            // is overwritten by the real click check further down.
            proof.allyMovementClick = fixture.SelectStage(1);
            if (!proof.allyMovementClick) throw new Exception("PORT_ROSTER_WAVE29_FAILED: native Stage 1 selection.");
            RequestCombat();
            // If starting combat offers a buff choice, the first offered buff is taken and the
            // modal is closed so that combat can begin.
            if (fixture.State.pendingCombatChoice) { fixture.ChooseCombatBuff(fixture.State.buffChoiceIds[0]); CloseModal(); }
            if (!fixture.State.inCombat) throw new Exception("PORT_ROSTER_WAVE29_FAILED: initial combat did not start.");
            ShowScreen("combat");
            // Two frames let the combat screen build and render before the state is stripped down
            // and positions are edited.
            yield return end; yield return end;
            var state = fixture.State;
            // Leaves only the purchased allies in play. Clears enemies and effects, stops spawns,
            // and keeps the player invincible.
            Wave29Guard(state);
            PortAlly blaze = null, ripper = null;
            foreach (PortAlly ally in state.allies)
            {
                if (ally.id == "blaze") blaze = ally;
                else if (ally.id == "ripper") ripper = ally;
            }
            if (blaze == null || ripper == null) throw new Exception("PORT_ROSTER_WAVE29_FAILED: purchased allies absent from combat.");

            // One clock spans the whole Stage 1 segment, across the walk and all three volleys. It
            // is closed just before ExitCombat.
            var firstClock = Wave29ClockFor(proof, 1, state);
            var allyWalkA = Wave29Sequence(proof, "creature-inferno-triceratops", "ally blaze walk", 1);
            var allyWalkB = Wave29Sequence(proof, "creature-smilodon", "ally ripper walk", 1);
            // The player is placed at fixed fractions of the original canvas. Its target is set to
            // its own position so that it stays still until the click.
            state.player.x = fixture.OriginalCanvasWidth * 0.18f;
            state.player.y = fixture.OriginalCanvasHeight * 0.53f;
            state.player.targetX = state.player.x; state.player.targetY = state.player.y;
            Wave29CoreTick(fixture, tick, firstClock);
            yield return end; yield return end;
            float blazeX = blaze.x, ripperX = ripper.x;
            float walkStart = Time.unscaledTime;
            // The click is aimed 400 units to the right, capped 30 units short of the canvas edge.
            // For example, on a 1280-wide canvas the player sits at x 230.4 and the click lands at
            // 630.4, below the 1250 cap. The check passes only if CanvasClick returns true and
            // movementClicks dropped by exactly one.
            int clicksBeforeAlly = state.movementClicks;
            proof.allyMovementClick = fixture.CanvasClick(Mathf.Min(fixture.OriginalCanvasWidth - 30f, state.player.x + 400f), state.player.y)
                && clicksBeforeAlly - state.movementClicks == 1;
            if (!proof.allyMovementClick) throw new Exception("PORT_ROSTER_WAVE29_FAILED: actual CanvasClick/movement charge.");
            // Ticks once per frame for at most 2.2 unscaled seconds, stopping early once both walk
            // sequences are complete. Each tick is observed after the frame it rendered in.
            // captures is still null here, so nothing is captured during the walk.
            while (Time.unscaledTime - walkStart < 2.2f && !RosterTemporalAllComplete(allyWalkA, allyWalkB))
            {
                Wave29CoreTick(fixture, tick, firstClock); yield return end;
                Wave29Observe(directory, tracker, allyWalkA, new Vector2(blaze.x, blaze.y), 32f, PortDinoFrames.Phase(blaze.id), null, captures, proof);
                Wave29Observe(directory, tracker, allyWalkB, new Vector2(ripper.x, ripper.y), 32f, PortDinoFrames.Phase(ripper.id), null, captures, proof);
            }
            // Counts as real Core movement only if an ally moved more than one unit horizontally
            // since just before the click.
            allyWalkA.coreMoved = Mathf.Abs(blaze.x - blazeX) > 1f; allyWalkB.coreMoved = Mathf.Abs(ripper.x - ripperX) > 1f;
            // Stops the player so that the attack phase measures allies firing, not walking.
            state.player.targetX = state.player.x; state.player.targetY = state.player.y;
            // The private SpawnBoss takes no arguments. The first boss found in the enemy list
            // must use image index 0.
            spawn.Invoke(fixture, null);
            PortEnemy target = null;
            foreach (PortEnemy enemy in state.enemies) if (enemy.isBoss) { target = enemy; break; }
            if (target == null || target.imageIndex != 0) throw new Exception("PORT_ROSTER_WAVE29_FAILED: Apex target spawn.");
            // The boss is pinned on the player with a large radius and a huge health pool. The
            // allies' shots then keep landing on it without killing it during the three volleys.
            target.x = state.player.x; target.y = state.player.y; target.radius = 180f; target.targetX = target.x; target.targetY = target.y;
            target.health = target.maxHealth = 100000f;
            var allyAttackA = Wave29Sequence(proof, "creature-inferno-triceratops", "ally blaze AllyFired attack", 2);
            var allyAttackB = Wave29Sequence(proof, "creature-smilodon", "ally ripper AllyFired attack", 2);
            // Async capture begins only here, so the walk phase and the first volley pass null and
            // record no frames.
            captures = new PortQaFrameCapture(directory, 12, 30f);
            int beforeSignals = combatView.RosterAllyAttackSignals;
            bool firedTogether = false;
            float fireStart = Time.unscaledTime;
            while (Time.unscaledTime - fireStart < 1.5f && !firedTogether)
            {
                // The counters are reset before every tick, so a count of 2 means two shots came
                // from a single CombatTick.
                firedIds.Clear(); firedCount = 0;
                Wave29CoreTick(fixture, tick, firstClock);
                yield return end;
                if (firedCount == 2)
                {
                    firedTogether = true;
                    proof.allyShots = firedCount;
                    // An empty projectile list right after the firing tick shows the shots were
                    // retired within that same tick.
                    proof.sameTickRetirement = state.projectiles.Count == 0;
                    // The combat view's attack-signal counter must also have risen by exactly two
                    // since before the loop, which ties the Core event to the view's cue.
                    proof.actualTwoAllyFires = firedIds.Contains("blaze") && firedIds.Contains("ripper") && combatView.RosterAllyAttackSignals - beforeSignals == 2;
                    allyAttackA.eventAt = allyAttackB.eventAt = Time.unscaledTime;
                    Wave29Observe(directory, tracker, allyAttackA, new Vector2(blaze.x, blaze.y), 32f, PortDinoFrames.Phase(blaze.id), null, null, proof);
                    Wave29Observe(directory, tracker, allyAttackB, new Vector2(ripper.x, ripper.y), 32f, PortDinoFrames.Phase(ripper.id), null, null, proof);
                }
            }
            if (!firedTogether || !proof.actualTwoAllyFires || !proof.sameTickRetirement) throw new Exception("PORT_ROSTER_WAVE29_FAILED: two actual same-tick AllyFired shots/cues missing.");
            float attackStart = Time.unscaledTime;
            // Keeps ticking for up to 1.5 seconds until both attack sequences are complete and
            // each reports it returned after attacking.
            while (Time.unscaledTime - attackStart < 1.5f && (!RosterTemporalAllComplete(allyAttackA, allyAttackB) || !allyAttackA.returnedAfterAttack || !allyAttackB.returnedAfterAttack))
            {
                Wave29CoreTick(fixture, tick, firstClock);
                yield return end;
                Wave29Observe(directory, tracker, allyAttackA, new Vector2(blaze.x, blaze.y), 32f, PortDinoFrames.Phase(blaze.id), null, null, proof);
                Wave29Observe(directory, tracker, allyAttackB, new Vector2(ripper.x, ripper.y), 32f, PortDinoFrames.Phase(ripper.id), null, null, proof);
            }
            proof.allySignals = combatView.RosterAllyAttackSignals - beforeSignals;
            // The attack pass is accepted only if both sequences expect column 4.
            proof.attackRows = allyAttackA.expectedColumn == 4 && allyAttackB.expectedColumn == 4;
            // Same ordered pair in an independent horizon/time/capture run.
            var evidenceA = Wave29Sequence(proof, "creature-inferno-triceratops", "ally blaze evidence attack", 2, true);
            var evidenceB = Wave29Sequence(proof, "creature-smilodon", "ally ripper evidence attack", 2, true);
            firedTogether = false;
            fireStart = Time.unscaledTime;
            while (Time.unscaledTime - fireStart < 1.5f && !firedTogether)
            {
                firedIds.Clear(); firedCount = 0;
                Wave29CoreTick(fixture, tick, firstClock);
                yield return end;
                // Unlike the first volley, this volley also requires both specific ids before it
                // counts.
                if (firedCount == 2 && firedIds.Contains("blaze") && firedIds.Contains("ripper"))
                {
                    firedTogether = true;
                    evidenceA.eventAt = evidenceB.eventAt = Time.unscaledTime;
                    // These observations pass named captures, so the frames of this volley go to
                    // the async capture queue.
                    Wave29Observe(directory, tracker, evidenceA, new Vector2(blaze.x, blaze.y), 32f, PortDinoFrames.Phase(blaze.id), "blaze-attack", captures, proof);
                    Wave29Observe(directory, tracker, evidenceB, new Vector2(ripper.x, ripper.y), 32f, PortDinoFrames.Phase(ripper.id), "ripper-attack", captures, proof);
                }
            }
            if (!firedTogether) throw new Exception("PORT_ROSTER_WAVE29_FAILED: second native ally volley absent.");
            attackStart = Time.unscaledTime;
            while (Time.unscaledTime - attackStart < 1.5f && (!RosterTemporalAllComplete(evidenceA, evidenceB) || !evidenceA.returnedAfterAttack || !evidenceB.returnedAfterAttack))
            {
                Wave29CoreTick(fixture, tick, firstClock);
                yield return end;
                Wave29Observe(directory, tracker, evidenceA, new Vector2(blaze.x, blaze.y), 32f, PortDinoFrames.Phase(blaze.id), "blaze-attack", captures, proof);
                Wave29Observe(directory, tracker, evidenceB, new Vector2(ripper.x, ripper.y), 32f, PortDinoFrames.Phase(ripper.id), "ripper-attack", captures, proof);
            }
            // A third same-tick volley serves only to time the two still screenshots taken right
            // after it.
            firedTogether = false;
            fireStart = Time.unscaledTime;
            while (Time.unscaledTime - fireStart < 1.5f && !firedTogether)
            {
                firedIds.Clear(); firedCount = 0;
                Wave29CoreTick(fixture, tick, firstClock);
                yield return end;
                firedTogether = firedCount == 2 && firedIds.Contains("blaze") && firedIds.Contains("ripper");
            }
            if (!firedTogether) throw new Exception("PORT_ROSTER_WAVE29_FAILED: illustrative ally volley absent.");
            BiomeCapture(System.IO.Path.Combine(directory, "wave29-native-blaze-ally-shot.png"));
            BiomeCapture(System.IO.Path.Combine(directory, "wave29-native-ripper-ally-shot.png"));
            proof.eventPngs += 2;
            // The clock is closed while still in combat, so the combatTimer it reads belongs to
            // this segment.
            Wave29CloseClock(firstClock, state);
            fixture.ExitCombat();
            ShowScreen("skillTree");
            yield return end;

            // Yielding an IEnumerator inside a Unity coroutine runs it as a nested coroutine to
            // the end before continuing. The boss and alias runs therefore happen one after
            // another on the same fixture.
            yield return Wave29BossRun(directory, fixture, tick, spawn, damage, 3, "creature-inferno-triceratops", proof, tracker, captures, end, firedIds);
            yield return Wave29BossRun(directory, fixture, tick, spawn, damage, 14, "creature-smilodon", proof, tracker, captures, end, firedIds);
            yield return Wave29AliasRuns(directory, fixture, tick, spawn, damage, proof, end, firedIds);

            ShowScreen("skillTree");
            yield return end;
            // Builds a temporary preview panel and steps through every cell of each sheet, 5 rows
            // by 4 columns. That gives 20 poses per identity and 40 in all, the count checked at
            // the end.
            RectTransform box = PortWidgets.Rect(screenRoot, "Wave29 authored atlas preview", Width / 2f - 280f, 120f, 560f, 610f);
            preview = box.gameObject;
            PortWidgets.Shape(box, "QA backdrop", 0, 0, 560, 610, PortWidgets.PanelTop, PortWidgets.PanelBottom, 12f, PortWidgets.TealLight, 2f);
            Text identityText = PortWidgets.Text(box, "QA identity", "", 16f, 12f, 528f, 72f, 20, PortWidgets.Amber, TextAnchor.MiddleCenter, true);
            PortWidgets.Text(box, "QA truth", "Authored atlas frame · one sheet serves ally and boss roles", 20f, 540f, 520f, 55f, 14, Color.white, TextAnchor.MiddleCenter, false);
            RectTransform pictureRect = PortWidgets.Rect(box, "Shared creature pose", 0f, 0f, 1f, 1f);
            RawImage picture = pictureRect.gameObject.AddComponent<RawImage>();
            picture.raycastTarget = false;
            foreach (string identity in new[] { "creature-inferno-triceratops", "creature-smilodon" })
            {
                for (int row = 0; row < 5; row++) for (int column = 0; column < 4; column++)
                {
                    PortDinoFrames.Frame frame;
                    if (!PortRosterAnimationFrames.TryFrame(identity, row, column, out frame)) throw new Exception("PORT_ROSTER_WAVE29_FAILED: missing sheet/metadata " + identity);
                    identityText.text = identity + " · row " + row + " · frame " + column;
                    // The frame is sized for a 220-unit height and placed from the (280, 490)
                    // anchor. Its y is negated for anchoredPosition, which grows upward.
                    Vector2 size = frame.Size(220f); Vector2 pos = frame.TopLeft(new Vector2(280f, 490f), size, false);
                    pictureRect.anchoredPosition = new Vector2(pos.x, -pos.y); pictureRect.sizeDelta = size;
                    picture.texture = frame.texture; picture.uvRect = frame.uv;
                    yield return end;
                    string shot = "wave29-" + identity + "-row" + row + "-frame" + column + ".png";
                    // A pose matches only if, after the rendered frame, the image still holds the
                    // same texture reference and exactly the frame's uv rect.
                    proof.poses.Add(new Wave29Pose { identity = identity, row = row, column = column, actualUv = picture.uvRect, matched = picture.texture == frame.texture && picture.uvRect == frame.uv, screenshot = shot });
                    BiomeCapture(System.IO.Path.Combine(directory, shot)); proof.authoredPngs++;
                    // The final check expects 80 role uses across these 40 poses, so two per pose.
                    Wave29AddRoles(proof, identity, row, column, frame);
                }
            }
            // preview is nulled so the finally block does not destroy it a second time.
            UnityEngine.Object.Destroy(preview);
            preview = null;
            yield return end;
            // Waits for the queued async captures to finish before their counts and error are
            // copied into the proof.
            yield return captures.Flush();
            proof.asyncRequested = captures.Requested;
            proof.asyncWritten = captures.Written;
            proof.captureError = captures.Error;
            // Every clock must have ticked at least once and must agree with combatTimer.
            bool clocksPass = true; foreach (var c in proof.clocks) clocksPass &= c.matchesCombatTimer && c.ticks > 0;
            bool posesPass = proof.poses.Count == 40 && proof.roleUses.Count == 80 && proof.authoredPngs == 40; foreach (var p in proof.poses) posesPass &= p.matched;
            // Each role use must keep the same sheet and a valid foot. Its mirrored uv must have a
            // negative width equal in size to the plain width, within 0.001.
            foreach (var u in proof.roleUses) posesPass &= u.sameSheet && u.validFoot && u.flippedUv.width < 0f && Mathf.Abs(u.flippedUv.width + u.uv.width) < 0.001f;
            bool temporalPass = true;
            // RosterTemporalConclude sets each sequence's status. Every non-evidence sequence must
            // end as "passed".
            foreach (var s in proof.temporal) { RosterTemporalConclude(s); temporalPass &= s.status == "passed"; }
            foreach (var s in proof.evidenceTemporal)
            {
                RosterTemporalConclude(s);
                var pair = proof.evidenceBySequence[s];
                // An evidence pair is accepted only with a passed status, no gap or reset, exactly
                // one start, both capture flags set, and a largest accepted cycle gap of 80 ms or
                // less.
                pair.accepted = s.status == "passed" && !pair.gapOrReset && pair.starts == 1 && pair.zeroCaptured && pair.threeCaptured
                    && s.acceptedCycleMaxGapMs <= 80f;
                pair.acceptedCycleMaxGapMs = s.acceptedCycleMaxGapMs;
                temporalPass &= pair.accepted;
            }
            proof.allTemporal = temporalPass;
            // Exactly 8 async captures must be requested and written, and the still counts must
            // reach 10 event PNGs and 5 alias PNGs.
            bool capturesPass = captures.Finished && captures.Succeeded && captures.Requested == 8 && captures.Written == 8
                && Wave29CaptureFiles(directory, proof) && proof.eventPngs == 10 && proof.aliasPngs == 5;
            // A single missing flag fails the whole run. sharedRole.ambiguous must be false,
            // because more than one matching picture counts as a failure.
            if (!clocksPass || !posesPass || !temporalPass || !capturesPass || proof.bosses.Count != 2 || !proof.sharing
                || !proof.nativePurchases || !proof.allyMovementClick || !proof.actualTwoAllyFires || !proof.sameTickRetirement || !proof.attackRows
                || !proof.sharedRole.nativeAllyFire || !proof.sharedRole.nativeBossHit || !proof.sharedRole.distinctPictures
                || !proof.sharedRole.distinctRows || !proof.sharedRole.distinctScale || !proof.sharedRole.groundBound || proof.sharedRole.ambiguous
                || !proof.aliases.nessiePurchased || !proof.aliases.nessieFired || !proof.aliases.nessieAttackRow || !proof.aliases.nessieGroundBound
                || !proof.aliases.nessieEmberCoexistence || !proof.aliases.emberNativeHit
                || !proof.aliases.emberHitRow || !proof.aliases.kaelSelected || !proof.aliases.kaelSpawned || !proof.aliases.kaelContact || !proof.aliases.kaelHit
                || !proof.aliases.kaelHitRow || !proof.aliases.kaelSingleDefeat || !proof.aliases.kaelEarlyResult || !proof.aliases.kaelFinalResult)
                throw new Exception("PORT_ROSTER_WAVE29_FAILED: native timeline, role metadata or capture evidence incomplete.");
            // Each of the two recorded boss runs must show the full path from spawn to final
            // result. The message names the failing stage.
            foreach (var b in proof.bosses)
                if (!b.nativeSpawn || !b.contact || !b.hpDrop || !b.hitRow || !b.singleDefeat || !b.resultOverlay || !b.earlyResult || !b.finalResult)
                    throw new Exception("PORT_ROSTER_WAVE29_FAILED: native boss event path incomplete at stage " + b.stage);
            // This is the only place the pass marker is set. The finally block promotes it to
            // "passed" only after restoration succeeds.
            proof.outcome = "passed-pending-restoration";
        }
        finally
        {
            // Cleanup runs on success and on exceptions thrown from the try. Event handlers are
            // detached before the fixture's GameObject is destroyed.
            if (preview != null) UnityEngine.Object.Destroy(preview);
            if (fixture != null) { fixture.CombatEvent -= HandleCombatEvent; fixture.AllyFired -= fired; }
            captures?.Dispose();
            CloseModal(); fixtureTrail?.Dispose(); fixtureJournal?.Dispose();
            // The original game and services are put back before the holder is destroyed.
            game = original; fieldJournal = oldJournal; excavation = oldDig; fieldTrail = oldTrail;
            if (holder != null) UnityEngine.Object.Destroy(holder);
            original.enabled = oldEnabled;
            if (desktopInput != null) desktopInput.enabled = inputEnabled;
            Time.timeScale = oldTimeScale;
            ShowScreen(oldScreen);
            // Restoration is checked by reference for the game and services and by value for the
            // enabled flag, save path, screen and input. Time scale must match within 0.0001.
            bool restored = ReferenceEquals(game, original) && ReferenceEquals(fieldJournal, oldJournal) && ReferenceEquals(excavation, oldDig)
                && ReferenceEquals(fieldTrail, oldTrail) && original.enabled == oldEnabled && original.SavePathOverride == oldPath && currentScreen == oldScreen
                && (desktopInput == null || desktopInput.enabled == inputEnabled) && Mathf.Abs(Time.timeScale - oldTimeScale) < .0001f;
            proof.restored = restored;
            // A failed restoration always gives "failed". Otherwise the pass marker becomes
            // "passed", and any other value is kept as it is.
            proof.outcome = !restored ? "failed" : proof.outcome == "passed-pending-restoration" ? "passed" : proof.outcome;
            // The proof is written even when the try threw, so the evidence gathered up to that
            // point is kept.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "roster-wave29-probe.json"), JsonUtility.ToJson(proof, true));
            // An exception thrown here replaces any exception already passing out of the try.
            if (!restored) throw new Exception("PORT_ROSTER_WAVE29_FAILED: original game/services/path/input/time scale not restored.");
            if (proof.outcome == "passed") Debug.Log("PORT_ROSTER_WAVE29_OK: two new shared 20-pose sheets, eighty role uses, eight native role cycles, Inferno/Smilodon/Nessie shots, Stage 3/7/14 boss event paths and restored fixture.");
        }
    }
    /// <summary>
    /// Empties every combat collection, sets all four spawn rates to zero, pushes the boss timer to
    /// 9999, sets the invincibility timer to 100 and clears the active buff. Until a boss is
    /// spawned on purpose, the probe's allies act alone.
    /// </summary>
    private static void Wave29Guard(PortState state)
    {
        state.enemies.Clear(); state.projectiles.Clear(); state.explosions.Clear(); state.damageNumbers.Clear();
        state.orbitals.Clear(); state.towers.Clear(); state.charmedZombies.Clear();
        state.zombieSpawnRate = state.soldierSpawnRate = state.tankSpawnRate = state.chaserSpawnRate = 0f;
        state.bossSpawnTimer = 9999f; state.invincibleTimer = 100f; state.activeCombatBuff = "";
    }
    /// <summary>
    /// Records combatTimer at the start and adds the clock to the proof, so the final check covers
    /// it even if the clock is never closed.
    /// </summary>
    private static Wave29Clock Wave29ClockFor(Wave29Proof proof, int stage, PortState state)
    {
        var clock = new Wave29Clock { stage = stage, combatTimerStart = state.combatTimer };
        proof.clocks.Add(clock); return clock;
    }
    /// <summary>
    /// Clamps the natural frame delta to 0.1, so a 0.25 s hitch ticks as 0.1. A zero delta (for
    /// example at time scale 0), NaN or infinity throws. Every tick updates the clock's count, sum
    /// and min/max delta.
    /// </summary>
    private static void Wave29CoreTick(PortGame fixture, System.Reflection.MethodInfo tick, Wave29Clock clock)
    {
        float dt = Mathf.Min(Time.deltaTime, .1f);
        if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) throw new Exception("PORT_ROSTER_WAVE29_FAILED: invalid natural Core delta time.");
        tick.Invoke(fixture, new object[] { dt });
        clock.ticks++; clock.coreDtSum += dt; clock.minDt = Mathf.Min(clock.minDt, dt); clock.maxDt = Mathf.Max(clock.maxDt, dt);
    }
    /// <summary>
    /// Matches when the timer advanced by the summed deltas within 0.01 and at least one tick ran.
    /// For example, start 12.000, three ticks of 0.016 summing to 0.048, and end 12.048 passes.
    /// </summary>
    private static void Wave29CloseClock(Wave29Clock clock, PortState state)
    {
        clock.combatTimerEnd = state.combatTimer;
        clock.matchesCombatTimer = clock.ticks > 0 && Mathf.Abs(clock.combatTimerEnd - clock.combatTimerStart - clock.coreDtSum) < .01f;
    }
    /// <summary>
    /// eventAt starts as the creation time, and the volley loops overwrite it when the shots land.
    /// Evidence sequences go to evidenceTemporal and get a pair keyed by the sequence, so each
    /// sequence object may be added only once. The rest go to temporal.
    /// </summary>
    private RosterTemporalSequence Wave29Sequence(Wave29Proof proof, string identity, string action, int row, bool evidence = false)
    {
        var sequence = new RosterTemporalSequence { identity = identity, action = action, targetRow = row, eventAt = Time.unscaledTime,
            pass = evidence ? "separate native screenshot run" : "native CombatTick / Time.deltaTime" };
        if (evidence) proof.evidenceTemporal.Add(sequence);
        else proof.temporal.Add(sequence);
        if (evidence)
        {
            var pair = new Wave29EvidencePair { identity = identity, action = action };
            proof.evidencePairs.Add(pair);
            proof.evidenceBySequence.Add(sequence, pair);
        }
        return sequence;
    }
    /// <summary>
    /// Finds the active RawImages under the combat view that use this identity's sheet texture,
    /// then works out which row and column uv each one shows, plain or mirrored. It keeps the
    /// images whose foot point and width fit the given position and radius. Returns true only for
    /// exactly one match. With several, it sets ambiguous and still outputs the last one.
    /// </summary>
    private bool Wave29BindRole(string identity, Vector2 position, float radius, out Wave29BoundPicture bound, out bool ambiguous)
    {
        bound = default; ambiguous = false;
        PortDinoFrames.Frame first;
        if (!PortRosterAnimationFrames.TryFrame(identity, 0, 0, out first)) return false;
        var matches = new List<Wave29BoundPicture>();
        foreach (RawImage picture in combatView.GetComponentsInChildren<RawImage>(false))
        {
            if (!picture.isActiveAndEnabled || picture.texture != first.texture) continue;
            int foundRow = -1, foundColumn = -1; bool mirrored = false; PortDinoFrames.Frame foundFrame = default(PortDinoFrames.Frame);
            // A match breaks the inner loop, and foundRow >= 0 then ends the outer loop.
            for (int r = 0; r < 5 && foundRow < 0; r++) for (int c = 0; c < 4; c++)
            {
                PortDinoFrames.Frame candidate; PortRosterAnimationFrames.TryFrame(identity, r, c, out candidate);
                if (RosterTemporalRectNear(picture.uvRect, candidate.uv)) { foundFrame = candidate; foundRow = r; foundColumn = c; break; }
                if (RosterTemporalRectNear(picture.uvRect, candidate.Uv(true))) { foundFrame = candidate; foundRow = r; foundColumn = c; mirrored = true; break; }
            }
            if (foundRow < 0) continue;
            // The foot is measured in the image's grandparent space. An image with no grandparent
            // RectTransform is skipped.
            RectTransform rt = picture.rectTransform; RectTransform parent = rt.parent != null ? rt.parent.parent as RectTransform : null;
            if (parent == null) continue;
            Vector2 size = rt.rect.size;
            // A mirrored image flips the foot pivot horizontally, so a pivot x of 0.4 becomes 0.6.
            float pivot = mirrored ? 1f - foundFrame.footPivot.x : foundFrame.footPivot.x;
            // This is the foot pivot's offset from the rect's centre, in the image's local space.
            Vector3 local = new Vector3((pivot - .5f) * size.x, (foundFrame.footPivot.y - .5f) * size.y, 0f);
            Vector3 spaceParent = parent.InverseTransformPoint(rt.TransformPoint(local));
            // y is negated to compare with the given position, and the expected foot lies 0.72 of
            // the radius below it. For example, position (500, 300) with radius 40 expects (500,
            // 328.8).
            float footError = Vector2.Distance(new Vector2(spaceParent.x, -spaceParent.y), new Vector2(position.x, position.y + radius * .72f));
            // Compares the drawn width with the frame's width when sized for a 2 × radius
            // diameter. For example, 120 against an expected 80 gives 1.5.
            float ratio = size.x / Mathf.Max(.001f, foundFrame.Size(radius * 2f).x);
            // The image is kept when the foot error is at most 24 units and the width ratio is
            // between 0.25 and 2.
            if (!(footError > 24f) && !(ratio < .25f) && !(ratio > 2f)) matches.Add(new Wave29BoundPicture { image = picture, row = foundRow, column = foundColumn, footError = footError, width = size.x });
        }
        ambiguous = matches.Count > 1;
        // Every match passed the foot and width tests. Returning only the single-match case lets
        // callers treat duplicates as ambiguous rather than bound.
        if (matches.Count > 0) bound = matches[matches.Count - 1];
        return matches.Count == 1;
    }
}
}
