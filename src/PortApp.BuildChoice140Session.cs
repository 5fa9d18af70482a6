// The data half of Build140Session (PortApp.BuildChoice140.cs, created by RunBuildChoice140 in
// PortApp.BuildChoice140Probe.cs): its fields, native event handlers and the Next/Press/Buy/MoveTo/Capture/Send
// helpers that Run() drives the build choice with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Build140Session
        {
            /// <summary>
            /// Proof record that every handler and helper below writes into: counters, events,
            /// pointers, transactions and frames.
            /// </summary>
            public Build140Proof p;
            public PortApp app;
            public string output;
            /// <summary>
            /// Real-time start of the session. Event, hunt and capture timings subtract it to give
            /// seconds since the start.
            /// </summary>
            public float started;
            public PortGame original;
            public string oldScreen;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            public GameObject holder;
            /// <summary>
            /// The PortGame whose State the handlers and helpers read. HandleCombat, Press, MoveTo,
            /// Buy and Capture all dereference it.
            /// </summary>
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture captures;
            public bool bound;
            /// <summary>
            /// Time.frameCount of the last victory or death, set by HandleCombat.
            /// </summary>
            public int resultFrame;
            /// <summary>
            /// Hunt that combat and boss events are attributed to. While it is null, only the
            /// proof-wide counters change, and pointers, transactions and frames record hunt 0.
            /// </summary>
            public Build140Hunt activeHunt;
            /// <summary>
            /// combatTimer value taken at the last MoveTo click.
            /// </summary>
            public float lastMoveCore;
            public bool threatCaptured;
            public Action<string> notices;
            public Action<string> combat;
            public Action<PortEnemy, bool> creature;
            public Application.LogCallback logger;

            /// <summary>
            /// Records every notice with its frame. Notices starting with "Save failed: " are
            /// counted, and Send fails the run once that count is nonzero.
            /// </summary>
            internal void HandleNotice(string message)
            {
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + " " + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Counts the native starts, exits and results. A victory or a death settles the
            /// active hunt with its end values and records the result frame.
            /// </summary>
            internal void HandleCombat(string evt)
            {
                // Every event is logged as frame|seconds since start|event before any filtering,
                // so the log also keeps events that change no counter.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + evt);
                if (evt == "Skill" || evt == "ChronicleSkill") p.skillCalls++;
                // A start is counted proof-wide and, when a hunt is active, against that hunt too.
                if (evt == "Start") { p.nativeStarts++; if (activeHunt != null) activeHunt.starts++; }
                if (evt == "Exit") p.nativeExits++;
                // Only a boss victory or a death goes past here. Start, Exit, Skill and any other
                // event stop at this return.
                if (evt != "BossVictory" && evt != "Death") return;
                if (evt == "BossVictory") p.nativeVictories++; else p.nativeDeaths++;
                // Each victory or death counts as one settlement and sets resultFrame, whether or
                // not a hunt is active.
                p.settlements++;
                resultFrame = Time.frameCount;
                if (activeHunt == null) return;
                // End values are read from the fixture at the moment the event arrives, so they
                // hold the state the native code had when it raised it.
                PortState s = fixture.State;
                activeHunt.outcome = evt == "BossVictory" ? "victory" : "death";
                activeHunt.settled = true;
                activeHunt.endWall = Time.realtimeSinceStartup - started;
                activeHunt.endCore = s.combatTimer;
                activeHunt.endClicks = s.movementClicks;
                activeHunt.kills = s.combatKills;
                activeHunt.health = s.currentHealth;
                activeHunt.coinsAfter = s.coins;
                activeHunt.combatCoins = s.combatCoins;
            }

            internal void HandleCreature(PortEnemy enemy, bool killed)
            {
                // Only bosses count. A null enemy or a regular creature is ignored entirely and
                // not even logged.
                if (enemy == null || !enemy.isBoss) return;
                // killed false means the boss has just spawned.
                if (killed) p.bossKills++; else p.bossSpawns++;
                if (activeHunt != null) { if (killed) activeHunt.bossKills++; else activeHunt.bossSpawns++; }
                p.events.Add(Time.frameCount + "|NativeBoss" + (killed ? "Killed" : "Spawn") + "|" + enemy.name);
            }

            internal void HandleLog(string message, string stack, LogType type)
            {
                // Only LogType.Exception entries count. Errors, assertions and warnings pass
                // through without being recorded.
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception: " + message + " " + stack); }
            }

            internal bool AccessMatches(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool previous;
                // True only when previousAccess81 holds the same feature with the same flag. A
                // feature missing from that map counts as a mismatch.
                return app.previousAccess81.TryGetValue(entry.Key, out previous) && previous == entry.Value;
            }

            /// <summary>
            /// The guarded normal saves must still hash as recorded, and no save failure or
            /// runtime exception may have been seen.
            /// </summary>
            private void Send()
            {
                // Wall time is refreshed before the checks, so the proof holds the latest elapsed
                // time even when a check throws.
                p.wallSeconds = Time.realtimeSinceStartup - started;
                List<string> now = Campaign107NormalSavePaths();
                // Equal counts plus the per-path test mean no normal save may appear or vanish,
                // and each recorded one must hash as before. For example, 3 guarded saves against
                // 4 present paths fails even when all 3 hashes match.
                Build140Require(now.Count == p.guardedSaves.Count && p.guardedSaves.All(g => now.Contains(g.path) && ProgressionSha256(g.path) == g.sha256), "protected normal saves unchanged");
                Build140Require(p.saveFailures == 0 && p.runtimeExceptions == 0, "native health; " + p.lastNotice);
            }

            private IEnumerator Next()
            {
                // Lets one frame pass, then waits for the end of the next frame and forces a
                // canvas rebuild, so the Send checks see the UI after the last action.
                yield return null;
                yield return new WaitForEndOfFrame();
                Canvas.ForceUpdateCanvases();
                Send();
            }

            private bool JournalReady()
            {
                // All six conditions must hold. A single unsaved observation, or a view read from
                // a non-primary source, makes the journal not ready.
                return journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary && journal.HasCurrentProfileData && journal.CanSave && journal.CanObserve && !journal.HasUnsavedObservations;
            }

            private string JournalState()
            {
                // Serialises the journal's in-memory records in the PortJournalSave shape as a
                // snapshot for before-and-after comparison.
                return JsonUtility.ToJson(new PortJournalSave { records = journal.Records.ToList() });
            }

            private string JournalHash()
            {
                // When the journal file is absent, this returns the marker "<missing>" instead of
                // throwing, so absence is recorded as a value of its own.
                return File.Exists(p.profile + ".journal.json") ? ProgressionSha256(p.profile + ".journal.json") : "<missing>";
            }

            private string Chronicle()
            {
                // Pipe-joined digest of the chronicle's totals, selections and pending flag. Two
                // digests are equal only if every listed field is.
                return legacy.CompletedStages + "|" + legacy.TotalVictories + "|" + legacy.TotalKills + "|" + legacy.TotalSkillCasts + "|" + legacy.SelectedMode + "|" + legacy.SelectedCosmetic + "|" + legacy.HasPendingVictory;
            }

            private string Trail()
            {
                // Pipe-joined digest of the trail's four flags, compared in the same way.
                return trail.OptIn + "|" + trail.HasHint + "|" + trail.HasPendingVictory + "|" + trail.StorageProblem;
            }

            /// <summary>
            /// SHA-256 of the pending offline offer in the shape of Build140Offer.
            /// </summary>
            private static string OfflineOfferHash(PortState s)
            {
                // The pending offline fields are copied under the offer's short names, so the hash
                // follows Build140Offer's serialised form, not PortState's.
                Build140Offer offer = new Build140Offer { seconds = s.pendingOfflineSeconds, kills = s.pendingOfflineKills, coins = s.pendingOfflineCoins, xp = s.pendingOfflineXP, crystals = s.pendingCrystalShards, dark = s.pendingDarkEssence, runes = s.pendingAncientRunes, souls = s.pendingSoulFragments, divine = s.pendingDivineOrbs };
                // Hashes the UTF-8 JSON and formats the bytes as uppercase hex with the dashes
                // removed; for example, bytes 0A 1F become "0A1F".
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonUtility.ToJson(offer)))).Replace("-", "");
            }

            /// <summary>
            /// Presses the active interactable button with this name or label, under the named
            /// parent when one is given, through the first EventSystem raycast.
            /// </summary>
            private IEnumerator Press(string name, string parent)
            {
                p.operation = "press:" + name;
                Canvas.ForceUpdateCanvases();
                // Matches by object name or by a child Text's label. Only active, interactable
                // buttons qualify, and the first match in hierarchy order wins. A parent name is
                // checked against every ancestor, not only the direct parent.
                Button button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<Text>()?.text == name) && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                Build140Require(button != null, "button present and interactable: " + name);
                RectTransform rect = (RectTransform)button.transform;
                // With a null camera, the world-space centre of the button's rect converts
                // directly to a screen point.
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                PortState s = fixture.State;
                // Movement clicks and combatTimer are recorded so a press that changes the click
                // count shows up in the pointer row.
                Build140Pointer pointer = new Build140Pointer { action = name, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, beforeClicks = s.movementClicks, core = s.combatTimer, x = point.x, y = point.y };
                GameObject handled = Click(point, pointer);
                pointer.afterClicks = s.movementClicks;
                // A press is accepted only if the object that handled the click is the button
                // itself. A click taken by an object lying over it is not matched.
                pointer.matched = handled == button.gameObject;
                pointer.accepted = pointer.matched;
                // The pointer is stored before the check, so a failed press still appears in the
                // proof.
                p.pointers.Add(pointer);
                Build140Require(pointer.matched, "first raycast reaches " + name + "; first=" + pointer.firstHit + " handler=" + pointer.handler);
                // One frame is yielded after the click so the UI can react before the caller
                // continues.
                yield return null;
            }

            private GameObject Click(Vector2 point, Build140Pointer pointer)
            {
                // A left-button event at the point. RaycastAll sorts its hits so index 0 is the
                // topmost, and only that hit receives the click, bubbling up its hierarchy to the
                // first click handler.
                PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = point };
                List<RaycastResult> hits = new List<RaycastResult>();
                es.RaycastAll(data, hits);
                GameObject handled = hits.Count > 0 ? ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler) : null;
                pointer.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                pointer.handler = handled != null ? handled.name : "<none>";
                return handled;
            }

            /// <summary>
            /// One native movement click on the combat view at a canvas point. It must reach the
            /// combat view first and spend exactly one movement click.
            /// </summary>
            private void MoveTo(Vector2 target)
            {
                PortState s = fixture.State;
                p.operation = "move:" + target;
                Canvas.ForceUpdateCanvases();
                RectTransform canvasRect = (RectTransform)app.combatView.transform;
                // Scales a point in original canvas units to the combat view, measured from the
                // view's pivot. y is negated because the original grows down while the rect grows
                // up. For example, target (400,300) on an 800x600 original and a 1600x1200 view
                // gives local (800,-600).
                Vector2 point = RectTransformUtility.WorldToScreenPoint(null, canvasRect.TransformPoint(new Vector3(target.x / fixture.OriginalCanvasWidth * canvasRect.rect.width, -target.y / fixture.OriginalCanvasHeight * canvasRect.rect.height)));
                // x and y are the hero's position before the click; targetX and targetY are the
                // requested point.
                Build140Pointer pointer = new Build140Pointer { action = "move", movement = true, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, beforeClicks = s.movementClicks, core = s.combatTimer, x = s.player.x, y = s.player.y, targetX = target.x, targetY = target.y };
                GameObject handled = Click(point, pointer);
                pointer.matched = handled == app.combatView.gameObject;
                pointer.afterClicks = s.movementClicks;
                // storedX and storedY capture the destination the native code kept after the
                // click.
                pointer.storedX = s.player.targetX;
                pointer.storedY = s.player.targetY;
                // The click is accepted only when exactly one movement click was spent, for
                // example 5 before and 4 after. A click refused with none left leaves the count
                // unchanged and fails.
                pointer.accepted = pointer.afterClicks == pointer.beforeClicks - 1;
                p.pointers.Add(pointer);
                lastMoveCore = s.combatTimer;
                Build140Require(pointer.matched && pointer.accepted, "actual first raycast movement click; first=" + pointer.firstHit + " handler=" + pointer.handler);
            }

            /// <summary>
            /// Buys one node through the Inspector UI or the native BuyNode call, and proves the
            /// level, counter, coin and disk deltas of exactly one purchase.
            /// </summary>
            private IEnumerator Buy(string id, bool ui)
            {
                PortState st = fixture.State;
                // Snapshot taken before the purchase: cost, level, counter, coins, tokens,
                // eligibility and the full state JSON. Only the native path has a return value to
                // record.
                Build140Transaction t = new Build140Transaction { kind = "purchase", id = id, invocation = ui ? "first-hit Inspector UI" : "native BuyNode", frame = Time.frameCount, hunt = activeHunt?.index ?? 0, cost = fixture.Cost(id), beforeLevel = fixture.Level(id), beforeCounter = st.achievementStats.upgradesPurchased, coinsBefore = st.coins, tokensBefore = st.bossTokens, eligible = fixture.CanBuy(id), beforeState = JsonUtility.ToJson(st), nativeReturnKnown = !ui };
                // Added before any check, so a refused purchase is still recorded.
                p.transactions.Add(t);
                Build140Require(t.eligible, "native purchase eligibility " + id);
                if (ui)
                {
                    // The Inspector is opened only when none is open or it shows another node.
                    // Next then lets a frame pass before the buy button is pressed.
                    if (app.treeInspector == null || app.inspectedNodeId != id) { p.operation = "open Inspector:" + id; app.OpenTreeInspector(id, false, true); yield return Next(); }
                    yield return Press("Inspector buy " + id, null);
                }
                else { p.operation = "native BuyNode:" + id; t.nativeReturn = fixture.BuyNode(id); Build140Require(t.nativeReturn, "actual native BuyNode return " + id); }
                // After-values are read from the same State object st that the snapshot used.
                t.afterLevel = fixture.Level(id); t.afterCounter = st.achievementStats.upgradesPurchased; t.coinsAfter = st.coins; t.tokensAfter = st.bossTokens; t.afterState = JsonUtility.ToJson(st); t.profileHash = ProgressionSha256(p.profile);
                PortState disk = JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile));
                // The purchase is committed only when level and counter both rose by one, coins
                // fell by the cost within .001, and the profile reread from disk serialises
                // exactly like memory. For example, 120 coins, a cost of 45 and 75 left passes.
                t.committed = t.afterLevel == t.beforeLevel + 1 && t.afterCounter == t.beforeCounter + 1 && Math.Abs(t.coinsBefore - t.coinsAfter - t.cost) < .001 && JsonUtility.ToJson(disk) == t.afterState;
                Build140Require(t.committed, "actual native purchase deltas and committed disk " + id);
                // Zero-cost purchases are counted separately for the proof.
                if (t.cost == 0) p.zeroCostPurchases++;
                // The UI path closes the Inspector afterwards; the native path leaves the UI as it
                // was.
                if (ui) { yield return Press("Inspector close", null); yield return Next(); }
            }

            /// <summary>
            /// Records one frame row with the fit and bounds of the HUD and Inspector texts, and
            /// queues its native capture.
            /// </summary>
            private IEnumerator Capture(string file)
            {
                Canvas.ForceUpdateCanvases();
                // The canvas is rebuilt and the frame allowed to finish before the row is read, so
                // the layout values belong to the rendered frame.
                yield return new WaitForEndOfFrame();
                p.wallSeconds = Time.realtimeSinceStartup - started;
                PortState s = fixture.State;
                Build140Frame frame = new Build140Frame { file = file, frame = Time.frameCount, hunt = activeHunt?.index ?? 0, screen = app.currentScreen, modal = app.modalId, stage = s.currentStageLevel, clicks = s.movementClicks, capacity = s.maxMovementClicks, kills = s.combatKills, sword = fixture.Level("sword"), core = s.combatTimer, health = s.currentHealth, x = s.player.x, y = s.player.y, coins = s.coins, combat = s.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled };
                // Texts are read from the overlay when one exists, otherwise from the screen root.
                // Only the four named texts are checked.
                IEnumerable<Text> texts = (app.overlay != null ? app.overlay : app.screenRoot).GetComponentsInChildren<Text>(false)
                    .Where(t => t.name == "Health and movement" || t.name == "Inspected skill" || t.name == "Skill cost" || t.name == "Skill state");
                foreach (Text t in texts)
                {
                    RectTransform rt = t.rectTransform; Rect b = Excavation102Bounds(rt);
                    // A text fits when its preferred height is at most one unit more than its rect
                    // height. For example, 31 preferred in a 30 rect fits, but 31.5 does not.
                    Tutorial132Geometry g = new Tutorial132Geometry { name = t.name, text = t.text, width = rt.rect.width, height = rt.rect.height, preferredHeight = t.preferredHeight, fontPixels = t.fontSize * app.canvas.scaleFactor, inside = Excavation102Inside(b), fits = t.preferredHeight <= rt.rect.height + 1f };
                    // geometryMatched is and-ed across every text of every capture, so one failure
                    // keeps it false for the rest of the session.
                    frame.geometry.Add(g); p.geometryMatched &= g.inside && g.fits;
                }
                Build140Require(p.geometryMatched, "actual HUD/inspector text fit/bounds");
                // The capture must report success; its Error is quoted when it does not.
                Build140Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
                // The row is added only after both checks pass.
                p.frames.Add(frame);
            }
        }
    }
}
