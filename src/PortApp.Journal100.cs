/*
 * Runs two UI QA harnesses. Hunt124Session.CaptureFrame records one frame's game and UI state
 * beside a native screenshot. The small scope classes each hold context for one predicate that is
 * passed into LINQ queries. Journal100Session.Run is a coroutine that shuts off physical input and
 * checks a prior earned98 run in a source directory. It then copies that run's profile family into
 * the output folder and loads it into a hidden, disabled PortGame. It then drives the Bestiary
 * through healthy, protected, missing-backup, repaired and saved journal states using simulated
 * clicks, checking file hashes after each step and capturing seven screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Hunt124Session
        {
            /// <summary>
            /// Forces pending canvas layout, then waits for the end of the frame so the rendered UI
            /// is final. It then appends one metadata row and requires the native capture of the
            /// same frame to succeed.
            /// </summary>
            internal IEnumerator CaptureFrame(string file)
            {
                Canvas.ForceUpdateCanvases();
                yield return new WaitForEndOfFrame();
                Stamp();
                // State is read once so every field of the row comes from the same object
                // snapshot.
                var state = fixture.State;
                p.frames.Add(new Hunt124Frame
                {
                    file = file,
                    screen = app.currentScreen,
                    modal = app.modalId,
                    mode = fixture.ChronicleMode,
                    frame = Time.frameCount,
                    stage = state.currentStageLevel,
                    kills = state.combatKills,
                    wall = Time.realtimeSinceStartup - started,
                    combatSeconds = state.combatTimer,
                    health = state.currentHealth,
                    apex = fixture.ApexCharge,
                    combat = state.inCombat,
                    coreEnabled = fixture.enabled,
                    appEnabled = app.enabled
                });
                // The failure message carries the capture object's own error text, so a failed
                // write explains itself in the requirement failure.
                Hunt124Require(captures.Capture(Path.Combine(output, file)), "native capture " + file + ": " + captures.Error);
            }
        }

        /// <summary>
        /// Holds the panel, report and session that the member predicates need, so they can be
        /// handed to LINQ as method groups.
        /// </summary>
        private sealed class Hunt124PanelScope
        {
            public string[] family;
            public RectTransform panel;
            public PortHuntReport124 report;
            public Hunt124Session session;
            public Func<Vector3, Vector3> localPoint;

            /// <summary>
            /// Exact string match against full paths: the profile path plus a suffix must appear in
            /// family, so an empty suffix matches the profile file itself.
            /// </summary>
            internal bool HasFamilyText(string s)
            {
                return family.Contains(session.p.sourceProfile + s);
            }

            internal Vector3 ToLocal(Vector3 v)
            {
                return panel.InverseTransformPoint(v);
            }

            /// <summary>
            /// Converts a world point into the panel's local space first, because panel.rect is
            /// expressed in local coordinates.
            /// </summary>
            internal bool Contains(Vector3 v)
            {
                Vector3 local = panel.InverseTransformPoint(v);
                return panel.rect.Contains(local);
            }

            internal bool IsDamageValue(Hunt124Geometry x)
            {
                // Both the object name and its text must match; the text is compared to the report
                // value formatted through Hunt124Number, so a differently formatted number fails.
                return x.name == "Hunt124 value damage" && x.text == Hunt124Number(report.DamageApplied);
            }

            internal bool IsHealthValue(Hunt124Geometry x)
            {
                return x.name == "Hunt124 value health" && x.text == Hunt124Number(report.HealthLost);
            }
        }

        private sealed class Hunt124ActionScope
        {
            public string id;

            internal bool Accepted(Hunt124Action a)
            {
                // For focusShot, meteor and deathMark an accepted action must also have a target;
                // other ids only need a matching id and acceptance. For example, an accepted
                // meteor with no target returns false.
                return a.id == id && a.accepted && (id != "focusShot" && id != "meteor" && id != "deathMark" || a.target);
            }
        }

        private sealed class Hunt124BoundsScope
        {
            public bool scrollContent;
            public Hunt124PanelScope scope;

            /// <summary>
            /// v is compared directly with panel.rect, so it must already be in the panel's local
            /// space. A 1-unit tolerance applies on each side: with xMin 0, x = -0.5 passes and x =
            /// -1.5 fails. When scrollContent is set, only the horizontal bounds are checked.
            /// </summary>
            internal bool Inside(Vector3 v)
            {
                Rect r = scope.panel.rect;
                if (v.x < r.xMin - 1f || v.x > r.xMax + 1f) return false;
                if (scrollContent) return true;
                return v.y >= r.yMin - 1f && v.y <= r.yMax + 1f;
            }
        }

        private sealed class Hunt124FileScope
        {
            public List<string> now;

            internal bool Retained(Hunt124File f)
            {
                // A file counts as retained only if its path is still listed and both the live
                // file and its archive hash to the recorded sha256.
                return now.Contains(f.path) && ProgressionSha256(f.path) == f.sha256 && ProgressionSha256(f.archive) == f.sha256;
            }
        }

        /// <summary>
        /// Carries one Journal100 run. The caller fills in the app, input and output fields before
        /// Run; holder, fixture and the journey subsystems are created inside Run and then shared
        /// by its later steps.
        /// </summary>
        private sealed class Journal100Session
        {
            public Journal100Proof p;
            public string oldScreen;
            public PortApp app;
            public EventSystem es;
            public GraphicRaycaster ray;
            public PortGame original;
            public StandaloneInputModule module;
            public string output;
            public GameObject holder;
            public PortGame fixture;
            public Action<string> notices;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture batch;

            internal void Notice(string text)
            {
                // Counts only notices with the ordinal prefix "Save failed: "; null and all other
                // notices are ignored. Run's final check requires this count to stay zero.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    p.saveFailures++;
            }

            internal bool AccessUnchanged(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool before;
                // A feature missing from previousAccess81 counts as changed, not unchanged.
                return app.previousAccess81.TryGetValue(entry.Key, out before) && before == entry.Value;
            }

            internal bool SourceUnchanged(Journal100Source s)
            {
                // Rehashes the file in the source directory so the earned98 inputs can be shown
                // untouched after the run.
                return ProgressionSha256(Path.Combine(p.sourceDirectory, s.name)) == s.sha256;
            }

            internal IEnumerator Run()
            {
                // The run must start from the Welcome screen with no overlay, live event
                // components and normal time scale.
                Journal100Require(oldScreen == "welcome" && app.overlay == null && es != null && ray != null && Time.timeScale == 1f, "clean Welcome baseline");
                Journal100Require(p.width == 1600 && p.height == 900 || p.width == 1280 && p.height == 720, "supported own QA resolutions");
                // Turns off every route for physical input, so that only Journal100Click drives
                // the UI. The flag below is then recomputed from the actual component states
                // rather than assumed.
                original.enabled = false;
                app.enabled = false;
                app.isolatedPolicyInput = true;
                if (app.desktopInput != null) app.desktopInput.enabled = false;
                es.enabled = false;
                es.sendNavigationEvents = false;
                if (module != null) module.enabled = false;
                ray.enabled = false;
                p.inputIsolated = !original.enabled && !app.enabled && app.isolatedPolicyInput
                    && (app.desktopInput == null || !app.desktopInput.enabled) && !es.enabled
                    && (module == null || !module.enabled) && !ray.enabled;
                Journal100Require(p.inputIsolated, "single-owner physical input isolation");
                // Records hashes of the normal save files before anything runs.
                foreach (string path in Campaign98NormalSavePaths())
                    p.guardedSaves.Add(new Journal100Guard { path = path, sha256 = ProgressionSha256(path) });
                yield return app.TrialUiReady();

                // Layout is checked against a 1600x900 reference Canvas even when the window is
                // 1280x720.
                p.referenceLayoutReady = Mathf.Abs(app.Width - 1600f) < 1f && Mathf.Abs(app.Height - 900f) < 1f;
                Journal100Require(p.referenceLayoutReady, "1600x900 reference Canvas before native layout");
                string[] args = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(args, "-portJournalSource");
                // The flag must be followed by a value, so index + 1 must still be inside args.
                Journal100Require(index >= 0 && index + 1 < args.Length, "explicit earned98 source argument");
                p.sourceDirectory = Path.GetFullPath(args[index + 1]);
                // The source and output paths are compared as exact strings after GetFullPath.
                Journal100Require(p.sourceDirectory != output && Directory.Exists(p.sourceDirectory), "distinct existing source directory");
                string summaryPath = Path.Combine(p.sourceDirectory, "campaign-audit98-summary.json");
                string proofPath = Path.Combine(p.sourceDirectory, "campaign-audit98-proof.json");
                var summary = JsonUtility.FromJson<PortCampaignAudit98Probe.Report>(File.ReadAllText(summaryPath));
                var prior = JsonUtility.FromJson<Journal100Prior>(File.ReadAllText(proofPath));
                // stageMask 1023 is the ten low bits set, which matches the later requirement of
                // ten completed legacy stages.
                Journal100Require(summary.completed && summary.goalReached && !summary.budgetLimited && summary.stageMask == 1023
                    && summary.stageVictories == 6 && summary.newVictoryReceipts.Count == 6 && summary.saveFailures == 0
                    && summary.reloadMatched && prior.completed && prior.restored && prior.sourceUnchanged, "actual earned98 native evidence");
                string sourceProfile = Path.Combine(p.sourceDirectory, Path.GetFileName(prior.profile));
                string[] suffixes = { "", ".bak", ".chronicle.json", ".chronicle.json.bak", ".journal.json" };
                string[] family = Directory.GetFiles(p.sourceDirectory, Path.GetFileName(sourceProfile) + "*", SearchOption.TopDirectoryOnly);
                // Directory.GetFiles returns paths joined to p.sourceDirectory, the same base as
                // sourceProfile, so the string Contains checks line up. Any sixth file with the
                // same prefix fails the requirement.
                Journal100Require(family.Length == 5 && suffixes.All(s => family.Contains(sourceProfile + s)), "exact five existing earned98 family files");
                // The two JSON reports plus the five family files give the seven sources checked
                // below.
                foreach (string path in new[] { summaryPath, proofPath }.Concat(family))
                    p.sources.Add(new Journal100Source { name = Path.GetFileName(path), sha256 = ProgressionSha256(path) });
                // A fresh GUID name keeps the copy family apart from anything already in output;
                // the next line requires that no file with that prefix exists.
                p.profile = Path.Combine(output, "journal100-" + Guid.NewGuid().ToString("N") + ".profile.json");
                Journal100Require(Directory.GetFiles(output, Path.GetFileName(p.profile) + "*").Length == 0, "new copy family absent");
                string profileName = Path.GetFileName(sourceProfile);
                foreach (Journal100Source source in p.sources)
                {
                    if (source.name.StartsWith(profileName, StringComparison.Ordinal))
                    {
                        // The suffix after the profile name is kept, so a source named profileName
                        // + ".chronicle.json" is copied to p.profile + ".chronicle.json".
                        // File.Copy is called with overwrite false.
                        string copy = p.profile + source.name.Substring(profileName.Length);
                        File.Copy(Path.Combine(p.sourceDirectory, source.name), copy, false);
                        source.copiedSha256 = ProgressionSha256(copy);
                        Journal100Require(source.copiedSha256 == source.sha256, "exact source copy");
                    }
                }
                // Only the five family files get a copiedSha256; the two reports keep none, so
                // exactly 5 of the 7 must match.
                p.copyMatched = p.sources.Count == 7 && p.sources.Count(s => s.copiedSha256 == s.sha256) == 5;
                Journal100Require(p.copyMatched, "source/copy hashes");

                holder = new GameObject("Own journal storage QA100");
                fixture = holder.AddComponent<PortGame>();
                // The fixture stays disabled and saves to the copied profile, so the earned98
                // source files are never written.
                fixture.enabled = false;
                fixture.SavePathOverride = p.profile;
                fixture.Notice += notices;
                Journal100Require(fixture.StartJourney(), "native copied Journey start");
                // The legacy journey is attached to the fixture before any subsystem loads. Trail
                // takes the excavation, so dig is built first.
                legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                journal = new PortFieldJournal(fixture);
                dig = new PortExcavation(fixture);
                trail = new PortFieldTrail(fixture, dig);
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                // From here the app's screens read and write the copied profile through these
                // objects.
                app.game = fixture;
                app.legacyJourney = legacy;
                app.fieldJournal = journal;
                app.excavation = dig;
                app.fieldTrail = trail;
                // States are compared after normalization by the audit probe.
                p.earnedBaselineMatched = PortCampaignAudit98Probe.NormalizeState(JsonUtility.ToJson(fixture.State)) == PortCampaignAudit98Probe.NormalizeState(summary.reloadedStateJson)
                    && legacy.CompletedStages == 10 && journal.StorageState == PortJournalStorageState.Ready;
                Journal100Require(p.earnedBaselineMatched, "native earned State and healthy source Journal");

                string stateBefore = JsonUtility.ToJson(fixture.State);
                string journalPath = p.profile + ".journal.json";
                string backupPath = journalPath + ".bak";
                // The original primary bytes are kept so they can later be written out as the
                // backup and used again for the manual repair.
                byte[] journalBytes = File.ReadAllBytes(journalPath);
                p.originalJournalHash = ProgressionSha256(journalPath);
                // Each record is copied field by field, so the baseline is unaffected by later
                // changes to journal.Records.
                List<PortCreatureRecord> recordsBefore = journal.Records
                    .Select(r => new PortCreatureRecord { id = r.id, encounters = r.encounters, defeats = r.defeats })
                    .ToList();
                int recordCount = recordsBefore.Count;
                app.ShowScreen("skillTree");
                yield return app.TrialUiReady();

                batch = new PortQaFrameCapture(output, 7, 30f);
                yield return app.Journal100Capture(output, "100-00-healthy-hub.png", p, batch, false);

                Journal100Click(app.screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Bestiary"), es, ray, p);
                yield return app.TrialUiReady();
                yield return app.Journal100Capture(output, "100-01-healthy-bestiary.png", p, batch, false);

                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
                yield return app.TrialUiReady();

                // The backup receives the valid original bytes, while the primary becomes a
                // version 2 document with an unknown field. After Load, the journal must refuse to
                // save or observe and may only preview the backup.
                File.WriteAllBytes(backupPath, journalBytes);
                File.WriteAllText(journalPath, "{\"version\":2,\"future100\":\"preserve-exactly\",\"records\":[]}");
                p.futureJournalHash = ProgressionSha256(journalPath);
                journal.Load();
                p.futureProtected = journal.StorageState == PortJournalStorageState.Protected && !journal.CanSave && !journal.CanObserve;
                p.backupPreview = journal.ViewSource == PortJournalViewSource.BackupPreview && journal.Records.Count() == recordCount;
                Journal100Require(p.futureProtected && p.backupPreview, "future primary protected; valid backup only preview");
                app.Refresh();
                app.RefreshExpeditionHud();
                // The hub navigation label must show the journal warning after refresh.
                Journal100Require(app.fieldNavigationLabel.text.Contains("TAGEBUCH PRÜFEN"), "actual hub warning without changing feature rights");
                Journal100Click(app.screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Bestiary"), es, ray, p);
                yield return app.TrialUiReady();

                // Opening the Bestiary in the protected state must leave both files
                // byte-identical.
                p.protectedOpenNoWrite = ProgressionSha256(journalPath) == p.futureJournalHash && ProgressionSha256(backupPath) == p.originalJournalHash;
                Journal100Require(p.protectedOpenNoWrite, "native Bestiary open Save cannot promote backup");
                yield return app.Journal100Capture(output, "100-02-protected-backup-preview.png", p, batch, true);

                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Journal storage retry"), es, ray, p);
                yield return app.TrialUiReady();

                p.protectedRetryNoWrite = journal.StorageState == PortJournalStorageState.Protected
                    && ProgressionSha256(journalPath) == p.futureJournalHash && ProgressionSha256(backupPath) == p.originalJournalHash;
                Journal100Require(p.protectedRetryNoWrite, "Retry remains read-only, never restores backup implicitly");
                yield return app.Journal100Capture(output, "100-03-retry-still-protected.png", p, batch, true);

                string heldBackup = Path.GetFullPath(Path.Combine(output, "own-qa-backup-held.json"));
                // The hold path must sit inside output, compared case-insensitively, before the
                // backup is moved there.
                Journal100Require(heldBackup.StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "own temporary backup hold path");
                File.Move(backupPath, heldBackup);
                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Journal storage retry"), es, ray, p);
                yield return app.TrialUiReady();

                // With the backup moved away, retry must stay Protected with no view source,
                // rather than treating the journal as fresh and empty.
                p.noDataProtected = journal.StorageState == PortJournalStorageState.Protected
                    && journal.ViewSource == PortJournalViewSource.None && ProgressionSha256(journalPath) == p.futureJournalHash;
                Journal100Require(p.noDataProtected, "future without readable preview is unavailable, not fresh empty");
                yield return app.Journal100Capture(output, "100-04-protected-no-preview.png", p, batch, true);

                // Restores the original primary and puts the backup back, so the next retry sees a
                // valid family.
                File.WriteAllBytes(journalPath, journalBytes);
                File.Move(heldBackup, backupPath);
                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Journal storage retry"), es, ray, p);
                yield return app.TrialUiReady();

                p.manualRepairAccepted = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                    && journal.CanObserve && journal.CanSave && ProgressionSha256(journalPath) == p.originalJournalHash;
                Journal100Require(p.manualRepairAccepted, "explicit corrected own family permits native retry");
                yield return app.Journal100Capture(output, "100-05-rechecked-healthy.png", p, batch, false);

                // Calls the non-public Observe once by reflection with a one-health zombie, so
                // exactly one observation is pending before the filter click.
                typeof(PortFieldJournal).GetMethod("Observe", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(journal, new object[] { new PortEnemy { type = "zombie", health = 1f, maxHealth = 1f }, false });
                p.controlledObservations++;
                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Bestiary filter 1"), es, ray, p);
                yield return app.TrialUiReady();

                // After the filter click, the pending observation is gone, the primary has changed
                // and the backup still holds the previous valid primary.
                p.atomicBackupMatched = !journal.HasUnsavedObservations && ProgressionSha256(backupPath) == p.originalJournalHash
                    && ProgressionSha256(journalPath) != p.originalJournalHash;
                Journal100Require(p.atomicBackupMatched, "one controlled callback saved through actual UI filter Save, backup equals previous valid primary");
                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
                yield return app.TrialUiReady();

                // Starts the journey again and reloads every subsystem, so the checks below read
                // only what was saved to disk.
                Journal100Require(fixture.StartJourney(), "native profile reload");
                legacy.Load();
                journal.Load();
                dig.Load();
                trail.Load();
                app.ShowScreen("skillTree");
                yield return app.TrialUiReady();

                // Each baseline record must reload unchanged, except that the zombie gains one
                // encounter: 3 encounters before gives 4 expected.
                p.rawRecordsPreserved = journal.Records.Count() == recordCount && recordsBefore.All(a =>
                {
                    PortCreatureRecord now = journal.Get(a.id);
                    return now != null && now.encounters == a.encounters + (a.id == "zombie" ? 1 : 0) && now.defeats == a.defeats;
                });
                p.reloadMatched = journal.StorageState == PortJournalStorageState.Ready && journal.ViewSource == PortJournalViewSource.Primary
                    && p.rawRecordsPreserved && !journal.HasUnsavedObservations;
                p.profileStateUnchanged = PortCampaignAudit98Probe.NormalizeState(stateBefore) == PortCampaignAudit98Probe.NormalizeState(JsonUtility.ToJson(fixture.State));
                Journal100Require(p.reloadMatched && p.profileStateUnchanged, "native Journal reload/raw rows and earned profile unchanged");
                Journal100Click(app.screenRoot.GetComponentsInChildren<Button>(false).Single(b => b.name == "Bestiary"), es, ray, p);
                yield return app.TrialUiReady();
                yield return app.Journal100Capture(output, "100-06-saved-reloaded-bestiary.png", p, batch, false);

                Journal100Click(app.overlay.GetComponentsInChildren<Button>(false).Single(b => b.name == "Close"), es, ray, p);
                // The fixture and app remained disabled and no Core tick was counted, so no combat
                // ran during the test.
                p.noCombat = !fixture.enabled && !app.enabled && !fixture.State.inCombat && !fixture.State.autoCombat.active && p.coreTicks == 0;
                // Waits for queued screenshot writes; all seven requested captures must be
                // written.
                yield return batch.Flush();

                p.asyncRequested = batch.Requested;
                p.asyncWritten = batch.Written;
                Journal100Require(p.noCombat && batch.Succeeded && batch.Requested == 7 && batch.Written == 7 && p.saveFailures == 0,
                    "all seven captures drained; no combat/Core tick/profile Save failure");
                // Reached only after every step above has returned.
                p.completed = true;
            }
        }
    }
}
