// The rest of FirstReward178Session, the earned first reward 178 session: the names FirstReward178ProbeRoutine (PortApp.FirstReward178Probe.cs) binds, the
// helpers its body Run (PortApp.FirstReward178.cs) calls on top of those in PortApp.FieldTrailPending105.cs, and
// Reward178SourceScope, which holds the source family Run checks its inputs against.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class FirstReward178Session
        {
            internal void HandleNotice(string message) => OnNotice(message);
            internal void HandleCombat(string evt) => OnCombat(evt);
            internal void HandleLog(string message, string stack, LogType type) => OnLog(message, stack, type);
            internal IEnumerator RunBody() => Run();
            internal void CheckNormalGuards(bool final) => CompareNormalGuards(final);

            static string FileSha256(string path) => FileSha256OrNull(path);
            string JournalHash() => JournalSha();
            bool JournalReady() => JournalSettled();
            string ChronicleJson() => LegacySummary();
            string TrailJson() => TrailSummary();
            string FamilyFingerprint() => ProfileFamilySummary();

            /// <summary>
            /// The state JSON with the save time and the pending offline offer cleared, the only
            /// fields native entry may change.
            /// </summary>
            static string NormalizedState(string json) => ClearPendingOffline(json);

            bool ProfileMatchesState() => JsonUtility.ToJson(fixture.State) == JsonUtility.ToJson(JsonUtility.FromJson<PortState>(File.ReadAllText(p.profile)));

            static string OfflineOfferSignature(PortState s)
            {
                return JsonUtility.ToJson(new Reward178Offer { seconds = s.pendingOfflineSeconds, kills = s.pendingOfflineKills, coins = s.pendingOfflineCoins, xp = s.pendingOfflineXP,
                    crystals = s.pendingCrystalShards, dark = s.pendingDarkEssence, runes = s.pendingAncientRunes, souls = s.pendingSoulFragments, divine = s.pendingDivineOrbs });
            }

            static string TextOf(Text text) => text == null ? null : text is PortLocalizedText142 localized ? localized.Source142 : text.text;

            /// <summary>
            /// Hashes the five normal saves named in the guards file: before the run (final false)
            /// against their expected state, after it (final true) against the state before.
            /// </summary>
            void CompareNormalGuards(bool final)
            {
                foreach (Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path); string sha = null, error = null;
                    try { if (exists) sha = ProgressionSha256(guard.path); } catch (Exception exception) { error = exception.ToString(); }
                    bool matches = Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, error);
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = error; guard.matched = guard.beforeMatched && matches; continue; }
                    guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = error; guard.beforeMatched = matches;
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }

            /// <summary>
            /// The five frozen normal saves still hash as expected right now, without recording a
            /// comparison.
            /// </summary>
            bool FamilyGuardsHold()
            {
                return p.normalGuards.Count == 5 && p.normalGuards.All(g => Manual153ShouldMatch(g.exists, g.sha256, File.Exists(g.path), File.Exists(g.path) ? ProgressionSha256(g.path) : null, null));
            }

            /// <summary>
            /// The six protected source inputs and the source manifest, which lie outside this
            /// run's own output, with their current hashes.
            /// </summary>
            string ExternalFingerprint()
            {
                return string.Join("|", p.sources.Select(s => s.path).Concat(new[] { p.sourceManifest }).Select(path => path + ":" + FileSha256(path)));
            }

            void VerifyServicesOwned()
            {
                p.bindings.Clear();
                p.bindings.Add(new Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true,
                    ownerMatches = ReferenceEquals(app.game, fixture), pathMatches = Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                object[] services = { journal, dig, trail, legacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                for (int i = 0; i < services.Length; i++)
                {
                    string path = Manual150Field(services[i], "path") as string;
                    p.bindings.Add(new Manual150Binding { service = names[i], path = path, expectedPath = p.profile + suffixes[i], loaded = !string.IsNullOrEmpty(path),
                        ownerMatches = Manual150Field(services[i], "game") == (object)fixture, pathMatches = Manual150SamePath(path, p.profile + suffixes[i]) });
                }
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
            }

            /// <summary>
            /// Copies the own primary and backup profile into a named archive pair beside the run's
            /// output, with their hashes and the live state at that moment.
            /// </summary>
            void ArchiveStage(string phase)
            {
                var archive = new Reward178Archive { phase = phase, primary = Path.Combine(output, "reward178-" + phase + ".primary.json"),
                    backup = Path.Combine(output, "reward178-" + phase + ".backup.json"), stateJson = JsonUtility.ToJson(fixture.State) };
                File.Copy(p.profile, archive.primary, false);
                File.Copy(p.profile + ".bak", archive.backup, false);
                archive.primarySha256 = FileSha256(archive.primary);
                archive.backupSha256 = FileSha256(archive.backup);
                Reward178Require(archive.primarySha256 == FileSha256(p.profile) && archive.backupSha256 == FileSha256(p.profile + ".bak"), "byte-identical archive pair " + phase);
                p.archives.Add(archive);
            }

            PortFirstReward178Entry HintEntry()
            {
                Transform panel = app.achievementsCount != null ? app.achievementsCount.transform.parent : null;
                PortFirstReward178Entry entry = panel != null ? panel.GetComponent<PortFirstReward178Entry>() : null;
                if (entry != null && panel != oldHintPanel && !ownedHintPanels.Contains(panel.gameObject)) ownedHintPanels.Add(panel.gameObject);
                return entry;
            }

            /// <summary>
            /// The Hub entry points at the earned kill_10 reward and is bound to this fixture.
            /// </summary>
            bool ReadyHintVisible()
            {
                PortFirstReward178Entry e = HintEntry();
                return e != null && e.isActiveAndEnabled && app.FirstRewardHub178() && e.Ready && e.RewardId == "kill_10" && e.Owner == fixture && e.State == fixture.State
                    && TextOf(e.Title) == "View earned reward" && TextOf(e.Detail) == "First hunt · 100 coins" && e.Button.IsInteractable() && FirstRewardGroups178(e.Button.transform);
            }

            /// <summary>
            /// The Hub entry is back to the normal Achievements heading with the claimed count.
            /// </summary>
            bool ClaimedHubVisible()
            {
                PortFirstReward178Entry e = HintEntry();
                return e != null && e.isActiveAndEnabled && app.FirstRewardHub178() && !e.Ready && e.RewardId == null && e.Owner == fixture && e.State == fixture.State
                    && TextOf(e.Title) == "Achievements" && TextOf(e.Detail) == fixture.State.claimedAchievements.Count + " / " + PortCatalog.Achievements.Length + " Claimed";
            }

            Button ClaimButton()
            {
                return app.overlay == null ? null : app.overlay.GetComponentsInChildren<Button>(true)
                    .FirstOrDefault(b => b.name == "Claim" && b.GetComponentsInParent<Transform>(true).Any(t => t.name == "Achievement kill_10"));
            }

            /// <summary>
            /// Waits up to two seconds of real time for the achievements modal to be open and fully
            /// usable, then settles.
            /// </summary>
            IEnumerator WaitForModal()
            {
                float until = Time.realtimeSinceStartup + 2f;
                while (!(app.modalId == "achievements" && app.overlay != null && FirstRewardGroups178(app.overlay)))
                {
                    RequireHealthy();
                    Reward178Require(Time.realtimeSinceStartup < until, "visible native achievements modal timeout");
                    yield return null;
                }
                yield return Settle();
            }

            /// <summary>
            /// Waits up to three seconds of real time until the named button (under an ancestor
            /// named parent, when one is given) is active with the expected interactable state,
            /// then clicks it through the first EventSystem raycast. A routed click must be handled
            /// by that button; a click on a disabled button only records where it went.
            /// </summary>
            IEnumerator ClickButton(string name, string parent, bool interactable, bool routed)
            {
                var r = new Reward178Readiness { action = name, phase = p.operation, startFrame = Time.frameCount };
                p.readiness.Add(r);
                float began = Time.realtimeSinceStartup;
                Button button; PointerEventData data; var hits = new List<RaycastResult>();
                while (true)
                {
                    Canvas.ForceUpdateCanvases();
                    button = app.canvas.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.name == name
                        && (parent == null || b.GetComponentsInParent<Transform>(true).Any(t => t.name == parent)));
                    r.observations++;
                    r.active = button != null && button.isActiveAndEnabled;
                    r.buttonInteractable = button != null && button.IsInteractable();
                    var groups = button != null ? button.GetComponentsInParent<CanvasGroup>() : new CanvasGroup[0];
                    r.minimumAlpha = groups.Length == 0 ? 1f : groups.Min(g => g.alpha);
                    r.groupsReady = groups.All(g => g.alpha >= .99f && g.interactable && g.blocksRaycasts);
                    hits.Clear(); data = null;
                    if (button != null)
                    {
                        var rect = (RectTransform)button.transform;
                        data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center)) };
                        es.RaycastAll(data, hits);
                    }
                    r.firstHit = hits.Count > 0 ? hits[0].gameObject.name : "<none>";
                    r.firstHitMatched = hits.Count > 0 && hits[0].gameObject.GetComponentInParent<Button>() == button;
                    r.ready = r.active && r.buttonInteractable == interactable && (!routed || r.groupsReady && r.firstHitMatched);
                    r.endFrame = Time.frameCount; r.elapsed = Time.realtimeSinceStartup - began;
                    if (r.ready && hits.Count > 0) break;
                    Reward178Require(r.elapsed < 3f, "ready native button " + name + "; first=" + r.firstHit);
                    yield return null;
                }
                GameObject handled = ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, ExecuteEvents.pointerClickHandler);
                var pointer = new Reward178Pointer { action = name, firstHit = r.firstHit, handler = handled != null ? handled.name : "<none>", frame = Time.frameCount, matched = handled == button.gameObject };
                r.handler = pointer.handler;
                p.pointers.Add(pointer);
                if (routed) Reward178Require(pointer.matched, "first raycast reaches " + name + "; first=" + pointer.firstHit + " handler=" + pointer.handler);
                RequireHealthy();
            }

            /// <summary>
            /// Records one frame row for the current view and queues its native capture.
            /// </summary>
            IEnumerator Capture(string file)
            {
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                PortState st = fixture.State;
                p.frames.Add(new Reward178Frame { file = file, language = PortLocalization142.Language, screen = app.currentScreen, modal = app.modalId, frame = Time.frameCount,
                    width = Screen.width, height = Screen.height, stage = st.currentStageLevel, clicks = st.movementClicks, capacity = st.maxMovementClicks, kills = st.combatKills,
                    sword = fixture.Level("sword"), bossSpawned = st.bossSpawned, core = st.combatTimer, health = st.currentHealth, x = st.player.x, y = st.player.y, coins = st.coins,
                    combat = st.inCombat, coreEnabled = fixture.enabled, appEnabled = app.enabled });
                Reward178Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }

            /// <summary>
            /// Shows the ready Hub entry once in each of the eleven supported languages and restores
            /// the language after. State, its references, the profile family and the service
            /// sidecars must stay exactly as they were; both entry labels must fit with their glyphs.
            /// </summary>
            IEnumerator SampleLocales()
            {
                string initial = PortLocalization142.Language;
                foreach (string code in PortLocalization142.Supported)
                {
                    PortState bound = fixture.State;
                    var refs = new Reward178Refs(bound);
                    var sample = new Reward178Locale { code = code, beforeState = JsonUtility.ToJson(bound), beforeFamily = FamilyFingerprint() };
                    string sidecarsBefore = SidecarFingerprint();
                    p.operation = "transient locale " + code;
                    Reward178Require(PortLocalization142.Select(code), "supported transient locale " + code);
                    app.Refresh();
                    yield return Settle();
                    PortFirstReward178Entry e = HintEntry();
                    Reward178Require(e != null, "bound Hub entry in locale " + code);
                    sample.frame = Time.frameCount;
                    sample.generation = e.Generation;
                    sample.titleSource = TextOf(e.Title);
                    sample.detailSource = TextOf(e.Detail);
                    sample.labels.Add(Replay165LabelOf(e.Title, app.canvas.scaleFactor));
                    sample.labels.Add(Replay165LabelOf(e.Detail, app.canvas.scaleFactor));
                    sample.afterState = JsonUtility.ToJson(fixture.State);
                    sample.afterFamily = FamilyFingerprint();
                    sample.stateSame = sample.beforeState == sample.afterState;
                    sample.filesSame = sample.beforeFamily == sample.afterFamily;
                    sample.sidecarsSame = sidecarsBefore == SidecarFingerprint();
                    sample.bound = ReferenceEquals(fixture.State, bound) && refs.Matches(fixture.State, null) && e.Owner == fixture && e.State == bound && e.Language == code;
                    sample.passed = sample.stateSame && sample.filesSame && sample.sidecarsSame && sample.bound && sample.labels.All(l => l.inside && l.fits && l.glyphsPresent);
                    if (sample.labels.Any(l => !l.inside || !l.fits || !l.glyphsPresent)) p.geometryMatched = false;
                    p.localeSamples.Add(sample);
                }
                Reward178Require(PortLocalization142.Select(initial), "initial language restored");
                app.Refresh();
                yield return Settle();
                p.localeReadOnly = p.localeSamples.Count == PortLocalization142.Supported.Length && p.localeSamples.All(s => s.passed);
                Reward178Require(p.localeReadOnly, "eleven transient locale receipts: " + string.Join(" / ", p.localeSamples.Where(s => !s.passed).Select(s => s.code)));
            }

            /// <summary>
            /// Which service sidecars of the own profile exist, with their hashes.
            /// </summary>
            string SidecarFingerprint()
            {
                return string.Join("|", new[] { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" }.Select(suffix => suffix + ":" + FileSha256(p.profile + suffix)));
            }

            /// <summary>
            /// Final bookkeeping once the run body has passed: the wall time and the Hub entry
            /// panels this run caused.
            /// </summary>
            void Complete()
            {
                HintEntry();
                p.wallSeconds = Time.realtimeSinceStartup - started;
                RequireHealthy();
            }
        }

        private sealed class Reward178SourceScope
        {
            public FirstReward178Session session;
            public string[] family;
            public string sourceProof;
            public string sourceJudge;
            public List<PortCreatureRecord> afterRows;

            internal bool HasFamilySuffix(string suffix) => family.Contains(session.p.sourceProfile + suffix);
            internal bool IsFamilyInput(Reward178Input input) => family.Contains(input.path);
            internal bool IsSourceProof(Reward178Input input) => input.path == sourceProof;
            internal bool IsSourceJudge(Reward178Input input) => input.path == sourceJudge;

            /// <summary>
            /// A source row survives when the reloaded row at the same index has the same id,
            /// encounters and defeats.
            /// </summary>
            internal bool RowPreserved(PortCreatureRecord row, int index)
            {
                PortCreatureRecord after = afterRows[index];
                return after != null && after.id == row.id && after.encounters == row.encounters && after.defeats == row.defeats;
            }
        }
    }
}
