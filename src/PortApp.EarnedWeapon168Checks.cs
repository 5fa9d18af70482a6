using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class EarnedWeapon168Run
        {
            /// <summary>
            /// Coroutine that scrolls the achievement list so the kill_50 row is visible, failing
            /// through Weapon168Require when the row or its ScrollRect is missing.
            /// </summary>
            internal IEnumerator ScrollToKill50Row()
            {
                // Force layout first so row positions and content height are current before they
                // are measured.
                Canvas.ForceUpdateCanvases();
                // Only active children are searched, so a hidden row fails the requirement below
                // instead of being scrolled to.
                Transform row = app.overlay.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "Achievement kill_50");
                Weapon168Require(row != null, "actual kill50 row");
                ScrollRect scroll = row.GetComponentInParent<ScrollRect>();
                Weapon168Require(scroll != null, "native achievement scroll");
                // anchoredPosition.y is negative for rows laid out downward, so it is negated to
                // get a distance from the top of the content.
                float y = -((RectTransform)row).anchoredPosition.y;
                // Scroll so the row sits about 35% of the viewport height below the top. Worked
                // example: content 2000, viewport 500, row at y 800 gives (800 - 175) / 1500 =
                // 0.4167, so the position is 0.583. Max(1f, ...) keeps the divisor at least 1 when
                // the content is no taller than the viewport, and Clamp01 keeps rows near either
                // end inside the valid 0..1 range.
                scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((y - scroll.viewport.rect.height * 0.35f) / Mathf.Max(1f, scroll.content.rect.height - scroll.viewport.rect.height));
                // Zero the velocity so leftover inertia does not move the list away from the
                // position just set.
                scroll.velocity = Vector2.zero;
                // Wait one frame and force a canvas update so layout reflects the new scroll
                // position before the caller reads it.
                yield return null;
                Canvas.ForceUpdateCanvases();
            }
            /// <summary>
            /// Hashes each guarded file and compares it with its recorded state. Call it once with
            /// final false before the run and once with final true after it; the final pass stores
            /// matched only when the earlier pass also matched.
            /// </summary>
            internal void CompareNormalGuards(bool final)
            {
                foreach (PortApp.Manual150Guard guard in p.normalGuards)
                {
                    bool exists = File.Exists(guard.path);
                    // A missing file leaves sha null, and a hashing failure is captured in err
                    // rather than thrown, so one unreadable file does not stop the other guards
                    // from being checked.
                    string sha = null; string err = null; try { if (exists) sha = PortApp.ProgressionSha256(guard.path); } catch (Exception x) { err = x.ToString(); }
                    bool matched = PortApp.Manual153ShouldMatch(guard.exists, guard.sha256, exists, sha, err);
                    // The final result needs both passes, so a file that differed before the run
                    // and was restored afterwards still counts as changed.
                    if (final) { guard.afterExists = exists; guard.afterSha256 = sha; guard.afterError = err; guard.matched = guard.beforeMatched && matched; }
                    else { guard.beforeExists = exists; guard.beforeSha256 = sha; guard.beforeError = err; guard.beforeMatched = matched; }
                }
                if (final)
                {
                    p.normalGuardsFinalSha256 = PortApp.ProgressionSha256(p.normalGuardsPath);
                    p.normalGuardsChecked = true;
                    // Unchanged requires exactly five guards, every guard matched, and the guard
                    // list file's own hash equal to its recorded hash.
                    p.normalGuardsUnchanged = p.normalGuards.Count == 5 && p.normalGuards.All(g => g.matched) && p.normalGuardsFinalSha256 == p.normalGuardsSha256;
                }
            }
            /// <summary>
            /// Rebuilds the binding list for the profile service and the four file-backed services.
            /// fiveServicesOwned is true only when all five report the fixture as owner and use the
            /// expected path.
            /// </summary>
            internal void CheckServicesOwned()
            {
                p.bindings.Clear();
                // The profile binding is always marked loaded; ownership is taken from app.game
                // instead of a path field.
                p.bindings.Add(new PortApp.Manual150Binding { service = "Profile", path = fixture.ProfileSavePath, expectedPath = p.profile, loaded = true, ownerMatches = app.game == fixture, pathMatches = PortApp.Manual150SamePath(fixture.ProfileSavePath, p.profile) });
                object[] services = { journal, dig, trail, legacy };
                string[] names = { "Journal", "Excavation", "FieldTrail", "Chronicle" };
                string[] suffixes = { ".journal.json", ".excavation.json", ".fieldtrail.json", ".chronicle.json" };
                // Each service's path and game are read through Manual150Field by name. The
                // expected path is the profile path plus the matching suffix, so names, suffixes
                // and services must stay in the same order.
                for (int i = 0; i < services.Length; i++) { string actual = PortApp.Manual150Field(services[i], "path") as string; p.bindings.Add(new PortApp.Manual150Binding { service = names[i], path = actual, expectedPath = p.profile + suffixes[i], loaded = !string.IsNullOrEmpty(actual), ownerMatches = PortApp.Manual150Field(services[i], "game") == fixture, pathMatches = PortApp.Manual150SamePath(actual, p.profile + suffixes[i]) }); }
                p.fiveServicesOwned = p.bindings.Count == 5 && p.bindings.All(b => b.ownerMatches && b.pathMatches);
            }
#if PORT_HUB_CLOSE_ROUTE143
            /// <summary>
            /// Coroutine that runs the hub close route. It overwrites the profile and journal,
            /// drives the hub through its outcome and close, then records whether the outcome, the
            /// saved data and the shown title agree. The last event is always RESULT 1 or RESULT 0,
            /// even if the final guard pass throws.
            /// </summary>
            internal IEnumerator drr()
            {
                // An input counts as source only when it sits directly in sourceDirectory, still
                // exists, and still has its recorded hash. Any other case, including no
                // sourceDirectory, is rejected.
                foreach (PortApp.Weapon168Input f in p.inputs)
                    p.origins[f.venue] = p.sourceDirectory == null || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(f.path)), p.sourceDirectory, StringComparison.OrdinalIgnoreCase) || !File.Exists(f.path) || PortApp.ProgressionSha256(f.path) != f.sha256 ? "rejected" : "source";
                yield return null;
                File.WriteAllText(p.normalPath, JsonUtility.ToJson(new PortApp.Legacy143Payload { normalizedLedger = "confirmed" }));
                File.WriteAllText(p.overlayPath, JsonUtility.ToJson(new PortApp.Legacy143Payload { overlayPath = p.normalPath, normalizedLedger = "confirmed" }));
                yield return null;
                // The pre-run guard snapshot is taken after the ledger files are written, so those
                // two writes are part of the baseline.
                CompareNormalGuards(false);
                p.captureRefs = new PortApp.Weapon168Refs { profileBytes = File.ReadAllBytes(p.profile), journal = File.ReadAllText(p.journal) };
                yield return null;
                // seed keeps the captured bytes. Later checks compare against it, not against the
                // values written on the next two lines.
                PortApp.Weapon168Refs seed = p.captureRefs;
                // Replace both files with divergent content. The later apply checks expect the
                // files to read back as seed, so the run only passes if the close route restores
                // them.
                File.WriteAllBytes(p.profile, new byte[] { 170 });
                File.WriteAllText(p.journal, "written-outcome-divergence");
                app.SetVolume(0.61f); app.jost(); app.jopq(true);
                // A failure log root with this name switches the run into the diagnostic branch,
                // which skips the hub checks and expects the failure text instead of success.
                bool diagnostic = app.failureLogRoot != null && app.failureLogRoot.name == "PortAchievementRouteFailure";
                Transform title = app.overlay.Find("Hub/Panel/Title");
                if (!diagnostic)
                {
                    Weapon168Require(title != null && app.tween == null, "exact idle hub title");
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "exact-idle-parent-ready" }, { "status", app.status.text }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", title.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                    app.jost();
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "schedule-hub-refresh-requested" }, { "status", app.status.text }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", title.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                }
                yield return null;
                Transform titleAfterOneFrame = app.overlay.Find("Hub/Panel/Title");
                // Delivery counts only if the same title object is still active one frame later
                // and no tween is running. A rebuilt title object fails the check.
                bool deliveredActive = !diagnostic && titleAfterOneFrame != null && titleAfterOneFrame.gameObject.activeInHierarchy && title == titleAfterOneFrame && app.tween == null;
                if (!diagnostic)
                {
                    p.events.Add("network-activation-frame-1");
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "schedule-activation-frame-1" }, { "deliveredActive", deliveredActive }, { "status", app.status.text }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", titleAfterOneFrame.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                    yield return null;
                    Transform titleAfterFrame = app.overlay.Find("Hub/Panel/Title");
                    bool deliveredActiveAfterFrame = titleAfterFrame != null && titleAfterFrame.gameObject.activeInHierarchy && title == titleAfterFrame && app.tween == null;
                    deliveredActive = deliveredActive && deliveredActiveAfterFrame;
                    p.events.Add("network-activation-frame-2");
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "schedule-activation-frame-2" }, { "deliveredActive", deliveredActive }, { "status", app.status.text }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", titleAfterFrame.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                }
                bool completedWithoutTimer = !diagnostic && deliveredActive;
                p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "schedule-network-outcome" }, { "status", app.status.text }, { "deliveredActive", deliveredActive }, { "completedWithoutTimer", completedWithoutTimer }, { "timerActive", app.tween != null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", title.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                if (!diagnostic)
                {
                    RectTransform panel = app.overlay.Find("Hub/Panel") as RectTransform;
                    // The panel must be horizontally centred, with both x anchors at 0.5 and x
                    // offset 0, before the close request is made.
                    Weapon168Require(panel != null && Mathf.Approximately(panel.anchorMin.x, 0.5f) && Mathf.Approximately(panel.anchorMax.x, 0.5f) && Mathf.Approximately(panel.anchoredPosition.x, 0f), "desktop centered scaled hub panel");
                    int closeGenerationBefore = p.closeGeneration;
                    int phaseZeroRunsBefore = p.closePhaseZeroRuns;
                    try
                    {
                        TechAchievement requestCapturedUnlock = app.jh(1);
                        Weapon168Require(requestCapturedUnlock != null, "network phase-zero close request has a selected unlock");
                        // quiet is always reset in finally, so a throwing close request cannot
                        // leave status updates suppressed.
                        app.quiet = true;
                        app.jqj(false);
                    }
                    finally
                    {
                        app.quiet = false;
                    }
                    // The close must advance the generation by exactly one and must not run phase
                    // zero again.
                    Weapon168Require(p.closeGeneration == closeGenerationBefore + 1 && p.closePhaseZeroRuns == phaseZeroRunsBefore, "network close generation");
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "network-close-guard-engaged" }, { "status", app.status.text }, { "closeGeneration", p.closeGeneration }, { "closePhaseZeroRuns", p.closePhaseZeroRuns }, { "timerActive", app.tween != null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay != null && app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay != null && app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                }
                if (deliveredActive)
                    app.jost();
                // Waits frame by frame for the Successful or failure status. This loop has no frame limit,
                // and the title is re-checked only on the first two frames.
                for (int i = 0; !diagnostic && deliveredActive && app.status.text != "Successful" && app.status.text != "Failed, just a bug"; i++)
                {
                    if (deliveredActive && (i == 0 || i == 1))
                    {
                        Transform titlePersistent = app.overlay.Find("Hub/Panel/Title");
                        Weapon168Require(titlePersistent != null && titlePersistent.gameObject.activeInHierarchy && app.tween == null, "delivered-active rendered/title/timer/content owner before outcome");
                        p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "delivered-active-propagation-" + i }, { "status", app.status.text }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", titlePersistent.gameObject.activeInHierarchy }, { "tweenNull", app.tween == null } });
                    }
                    yield return null;
                }
                string networkOutcome = app.status.text;
                if (!diagnostic)
                    Weapon168Require(deliveredActive && networkOutcome == "Successful", "delivered-active success only");
                else
                    Weapon168Require(app.status.text == "Failed, just a bug", "delivered-active exact failure only");
                p.offlineOutcome = networkOutcome;
                Weapon168Refs after = new PortApp.Weapon168Refs { profileBytes = File.ReadAllBytes(p.profile), journal = File.ReadAllText(p.journal) };
                p.offlineApply = seed.profileBytes != null && after.profileBytes != null && after.profileBytes.SequenceEqual(seed.profileBytes) && after.journal == seed.journal;
                p.offlineOutput = "deferred";
                p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "network-outcome-complete" }, { "status", app.status.text }, { "completedWithoutTimer", completedWithoutTimer }, { "closeGeneration", p.closeGeneration }, { "tweenNull", app.tween == null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay != null && app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                // Waits until both the tween and the overlay are gone. Only the first two idle
                // frames are recorded as reproductions.
                for (int i = 0; !diagnostic && completedWithoutTimer && (app.tween != null || app.overlay != null && app.overlay.gameObject.activeInHierarchy); i++)
                {
                    if (app.tween == null && app.overlay != null && app.overlay.gameObject.activeInHierarchy && (i == 0 || i == 1))
                        p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "late-close-null-reproduction-" + i }, { "status", app.status.text }, { "closeGeneration", p.closeGeneration }, { "closePhaseZeroRuns", p.closePhaseZeroRuns }, { "tweenNull", app.tween == null }, { "overlayActive", app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                    yield return null;
                    p.events.Add("network-late-close-frame-" + i);
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "late-close-frame-" + i }, { "status", app.status.text }, { "closeGeneration", p.closeGeneration }, { "closePhaseZeroRuns", p.closePhaseZeroRuns }, { "tweenNull", app.tween == null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                }
                bool lateTimerStayedClosed = !diagnostic && completedWithoutTimer && app.tween == null && (app.overlay == null || !app.overlay.gameObject.activeInHierarchy);
                p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "network-outcome-late-close-observed" }, { "status", app.status.text }, { "completedWithoutTimer", completedWithoutTimer }, { "lateTimerObserved", !diagnostic && completedWithoutTimer && app.tween == null }, { "lateTimerStayedClosed", lateTimerStayedClosed }, { "closePhaseZeroRuns", p.closePhaseZeroRuns }, { "tweenNull", app.tween == null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                // When the outcome was not completed without a timer, the late-close check counts
                // as passed.
                p.networkLateCloseResult = !completedWithoutTimer || lateTimerStayedClosed;
                p.events.Add("network-close-guard-result");
                // Keeps yielding until the overlay is inactive. The frame count below is taken
                // from the events these frames add.
                for (int i = 0; !diagnostic && deliveredActive && app.overlay != null && app.overlay.gameObject.activeInHierarchy; i++)
                {
                    yield return null;
                    p.events.Add("network-settle-frame-" + i);
                    p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "network-settle-frame-" + i }, { "success", app.status.text == "Successful" }, { "status", app.status.text }, { "closeGeneration", p.closeGeneration }, { "closePhaseZeroRuns", p.closePhaseZeroRuns }, { "tweenNull", app.tween == null }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                }
                p.networkSettleFrames = diagnostic ? 0 : p.events.Count(e => e.StartsWith("network-settle-frame-", StringComparison.Ordinal));
                networkOutcome = app.status.text;
                p.routeEvidence.Add(new Dictionary<string, object> { { "phase", "network-outcome-complete" }, { "status", networkOutcome }, { "overlayActive", app.overlay != null && app.overlay.gameObject.activeInHierarchy }, { "hubActive", app.overlay.Find("Hub") != null && app.overlay.Find("Hub").gameObject.activeInHierarchy }, { "titleActive", app.overlay.Find("Hub/Panel/Title") != null && app.overlay.Find("Hub/Panel/Title").gameObject.activeInHierarchy } });
                // Any result other than a delivered success is reported with the fixed failure
                // text, and that text is what the visible title must show.
                p.offlinePending = deliveredActive && app.status.text == "Successful" ? "Successful" : "Failed, just a bug";
                PortApp.Weapon168Refs first = new PortApp.Weapon168Refs { problem = app.overlay.Find("Hub/Panel/Title").GetComponent<Text>().text, profileBytes = File.ReadAllBytes(p.profile), journal = File.ReadAllText(p.journal) };
                bool diagnosticSuccess = deliveredActive && networkOutcome == "Successful";
                p.offlineOutcome = diagnostic ? "Failed, just a bug" : networkOutcome;
                // Outside a delivered success the apply check passes outright. On success the
                // files must read back exactly as seed.
                p.offlineApply = !diagnosticSuccess || (seed.profileBytes != null && first.profileBytes != null && first.profileBytes.SequenceEqual(seed.profileBytes) && first.journal == seed.journal);
                Transform second = app.overlay.Find("Hub/Panel/Title");
                PortApp.Weapon168Refs repeated = new PortApp.Weapon168Refs { problem = second == null ? null : second.GetComponent<Text>().text, profileBytes = File.ReadAllBytes(p.profile), journal = File.ReadAllText(p.journal) };
                // The output is visible-problem only when the title text equals the pending
                // outcome. A missing title gives null and is rejected.
                p.offlineOutput = repeated.problem == p.offlinePending ? "visible-problem" : "rejected";
                p.offlineRepeat = p.offlineApply && p.offlineOutput == "visible-problem" && repeated.profileBytes.SequenceEqual(seed.profileBytes) && repeated.journal == seed.journal;
                app.jqj(false);
                // The outcome is written to the ledger only after the title and file checks, so
                // those checks see the state from before the write.
                File.WriteAllText(p.normalPath, JsonUtility.ToJson(new PortApp.Legacy143Payload { normalizedLedger = "confirmed", outcome = new PortApp.Legacy143Outcome { outcome = p.offlineOutcome } }));
                File.WriteAllText(p.overlayPath, JsonUtility.ToJson(new PortApp.Legacy143Payload { overlayPath = p.normalPath, normalizedLedger = "confirmed" }));
                app.Select(null);
                // closedRoute depends on the Select(null) call before it leaving the overlay
                // inactive.
                p.closedRoute = !app.overlay.gameObject.activeInHierarchy;
                app.FileLog("weapon168-value");
                var lateTimerPolicyObserved = p.networkLateCloseResult;
                try
                {
                    CompareNormalGuards(true);
                }
                finally
                {
                    p.events.Add(lateTimerPolicyObserved && p.normalGuardsUnchanged ? "RESULT 1" : "RESULT 0");
                }
            }
#endif
            /// <summary>
            /// Same source test as in drr, but returns a bool: same directory (case-insensitive),
            /// file present, hash unchanged.
            /// </summary>
            internal bool IsSourceInput(PortApp.Weapon168Input f)
            {
                return string.Equals(Path.GetDirectoryName(Path.GetFullPath(f.path)), p.sourceDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(f.path) && PortApp.ProgressionSha256(f.path) == f.sha256;
            }
            internal bool MatchesPreviousAccess(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                // An entry matches only if the feature has a previous value and that value is
                // equal. A missing key counts as a change.
                return app.previousAccess81.TryGetValue(entry.Key, out bool previous) && previous == entry.Value;
            }
            internal bool IsProfileOrSettingsFile(string path)
            {
                string name = Path.GetFileName(path);
                // With an empty profile, only the two fixed desktop file prefixes match. The &&
                // binds tighter than ||, so the profile check applies only to the first prefix.
                return !string.IsNullOrEmpty(p.profile) && name.StartsWith(Path.GetFileName(p.profile), StringComparison.Ordinal) || name.StartsWith("desktop-display119.json", StringComparison.Ordinal) || name.StartsWith("desktop-language142.json", StringComparison.Ordinal);
            }
        }
    }
}
