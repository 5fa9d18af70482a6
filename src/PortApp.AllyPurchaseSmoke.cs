/*
 * Runs an end-to-end probe of the ally purchase through the real UI against an isolated PortGame
 * fixture with its own profile folder, then puts the app back as it was. The coroutine swaps the
 * fixture into the shared game, legacyJourney, fieldJournal, excavation and fieldTrail fields and
 * clicks real buttons with synthetic raycast clicks. It places a directory at the backup path so
 * that the first purchase is expected to fail and roll back, then clears it so the retry commits.
 * It then reloads the Journey and checks that the commit survived. Results build up in one
 * AllyShopProof that is always written to disk; AllyShopRequire throws to abort at the first
 * failed check.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        /// <summary>
        /// Needs a Welcome screen with no overlay, no selection and timeScale 1. Writes
        /// ally-shop59-proof.json into directory whether it passes or aborts, and throws unless the
        /// run completed and every swapped field, input component and enabled flag was put back.
        /// </summary>
        IEnumerator RunAllyPurchaseSmoke(string directory)
        {
            string proofPath = Path.Combine(directory, "ally-shop59-proof.json");
            // Checked before any state is touched, so a refused run changes nothing and never
            // replaces an earlier proof.
            AllyShopRequire(!File.Exists(proofPath), "refuse proof overwrite");
            AllyShopProof proof = new AllyShopProof
            {
                width = Screen.width,
                height = Screen.height
            };
            // Snapshot of everything the probe replaces; the finally block restores each value and
            // then compares them by reference or value.
            PortGame original = game;
            PortState oldState = original.State;
            PortLegacyJourney oldLegacy = legacyJourney;
            PortFieldJournal oldJournal = fieldJournal;
            PortExcavation oldDig = excavation;
            PortFieldTrail oldTrail = fieldTrail;
            string oldPath = original.SavePathOverride;
            string oldScreen = currentScreen;
            bool oldEnabled = original.enabled;
            bool oldAppEnabled = enabled;
            bool oldGuard = isolatedPolicyInput;
            // Recorded as false when there is no desktopInput; the finally block restores it only
            // if the component exists.
            bool oldDesktop = desktopInput != null && desktopInput.enabled;
            EventSystem es = EventSystem.current;
            StandaloneInputModule module = es != null ? es.GetComponent<StandaloneInputModule>() : null;
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            bool oldEvent = es != null && es.enabled;
            bool oldModule = module != null && module.enabled;
            bool oldRaycaster = raycaster != null && raycaster.enabled;
            GameObject oldSelection = es != null ? es.currentSelectedGameObject : null;
            // Declared outside the try so the finally block can tear down only what was actually
            // created before an abort.
            GameObject holder = null;
            PortGame fixture = null;
            PortLegacyJourney legacy = null;
            PortFieldJournal journal = null;
            PortFieldTrail trail = null;
            PortQaFrameCapture batch = null;
            System.Action<string> observer = null;
            try
            {
                AllyShopRequire(oldScreen == "welcome" && overlay == null &&
                    oldSelection == null && Time.timeScale == 1f &&
                    es != null && raycaster != null,
                    "clean Welcome/input baseline");
                // Update is stopped on both the app and the original game, so no frame loop acts
                // on state while the fixture is swapped in.
                original.enabled = false;
                enabled = false;
                isolatedPolicyInput = true;
                if (desktopInput != null)
                {
                    desktopInput.enabled = false;
                }
                if (module != null)
                {
                    module.enabled = false;
                }
                // With the EventSystem and raycaster off, physical input cannot reach the UI;
                // AllyShopClick turns the raycaster on only for its own synthetic click.
                es.enabled = false;
                raycaster.enabled = false;
                // Rebuilt from the live components rather than assumed from the assignments above.
                proof.inputIsolated = isolatedPolicyInput && !enabled &&
                    !original.enabled &&
                    (desktopInput == null || !desktopInput.enabled) &&
                    (module == null || !module.enabled) && !es.enabled &&
                    !raycaster.enabled;
                AllyShopRequire(proof.inputIsolated,
                    "physical input and App/Core Update isolated");
                // A fresh GUID folder (the "N" format is 32 hex digits with no hyphens) gives each
                // run an empty profile, so earlier runs leave no saves behind.
                string root = Path.GetFullPath(Path.Combine(directory,
                    "ally-shop59-" + System.Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(root);
                proof.profilePath = Path.Combine(root, "profile.json");
                holder = new GameObject("Isolated native ally shop59");
                fixture = holder.AddComponent<PortGame>();
                // Kept disabled so the fixture's own Update never runs during the probe.
                fixture.enabled = false;
                fixture.SavePathOverride = proof.profilePath;
                AllyShopRequire(fixture.StartJourney(), "fresh Journey start");
                // Funding of 100 tokens and 10 prestige; the commit checks below expect one
                // purchase to leave 95 tokens and prestige unchanged.
                fixture.State.bossTokens = 100.0;
                fixture.State.prestigePoints = 10.0;
                // Saving here makes the file on disk match the funded state before the services
                // load and before the baseline hash is taken.
                AllyShopRequire(fixture.TrySave(),
                    "explicit funding fixture checkpoint");
                // The shared fields now point at the fixture, so the UI code reads the fixture.
                // Each service is built over it and loaded from its profile.
                game = fixture;
                legacyJourney = legacy = new PortLegacyJourney(fixture, null);
                fixture.LegacyJourney = legacy;
                legacy.Load();
                fieldJournal = journal = new PortFieldJournal(fixture);
                journal.Load();
                excavation = new PortExcavation(fixture);
                excavation.Load();
                fieldTrail = trail = new PortFieldTrail(fixture, excavation);
                trail.Load();
                // Notify keeps on-screen notices working; the observer is subscribed after it.
                fixture.Notice += Notify;
                // Logs every notice and counts "Save failed: " notices. For each ready-to-claim
                // notice it reads the primary profile from disk, which must already hold the
                // commit: ally level 1, tokens down by 5, prestige the same, recruits up by 1.
                // With before.tokens 100 the disk must show 95; anything else counts as premature.
                observer = delegate (string message)
                {
                    proof.notices.Add(message);
                    if (message.StartsWith("Save failed: ",
                        System.StringComparison.Ordinal))
                    {
                        proof.saveFailures++;
                    }
                    if (!message.EndsWith(" ready to claim!",
                        System.StringComparison.Ordinal))
                    {
                        return;
                    }
                    proof.readyNotices++;
                    try
                    {
                        AllyShopValues diskReady = AllyShopRead(
                            JsonUtility.FromJson<PortState>(
                                File.ReadAllText(proof.profilePath)));
                        proof.readyDiskValues.Add(diskReady);
                        // A ready notice before the baseline exists (before is null) is also
                        // counted as premature.
                        if (proof.before == null || diskReady.ally != 1 ||
                            diskReady.tokens != proof.before.tokens - 5.0 ||
                            diskReady.prestige != proof.before.prestige ||
                            diskReady.recruits != proof.before.recruits + 1)
                        {
                            proof.readyBeforeCommit += 1;
                        }
                    }
                    catch
                    {
                        // An unreadable or unparsable profile counts as premature too, and adds no
                        // entry to readyDiskValues.
                        proof.readyBeforeCommit += 1;
                    }
                };
                fixture.Notice += observer;
                ShowScreen("skillTree");
                yield return AllyShopUiReady();
                Button recruit = null;
                // Passing false leaves out inactive buttons, so only a visible entry can match.
                foreach (Button button in screenRoot.GetComponentsInChildren<Button>(false))
                {
                    if (button.name == "Recruit Allies")
                    {
                        recruit = button;
                        break;
                    }
                }
                AllyShopRequire(recruit != null, "native Recruit Allies entry");
                AllyShopClick(es, raycaster, recruit);
                yield return AllyShopUiReady();
                Button purchase = AllyShopPurchase();
                AllyShopRequire(purchase.interactable &&
                    purchase.GetComponentInChildren<Text>().text == "Buy",
                    "fresh Tweak Buy button");
                // Baseline kept three ways: compact values, the full JSON of the in-memory state,
                // and the raw primary file plus its hash. Copies go into root for inspection.
                proof.before = AllyShopRead(fixture.State);
                string beforeRam = JsonUtility.ToJson(fixture.State);
                string beforePrimary = File.ReadAllText(proof.profilePath);
                proof.beforePrimaryHash = AllyShopHash(proof.profilePath);
                // Holding the list and each row reference lets the failed click be checked for
                // leaving the very same objects in place, not just equal values.
                List<PortLevel> rows = fixture.State.allyUpgrades;
                PortLevel[] refs = rows.ToArray();
                File.WriteAllText(Path.Combine(root, "ram-before.json"), beforeRam);
                File.WriteAllText(Path.Combine(root, "primary-before.json"), beforePrimary);
                // The run takes exactly four captures and at the end requires four requested and
                // four written.
                batch = new PortQaFrameCapture(directory, 4, 30.0f);
                proof.phase = "before";
                // Used only to measure layout. The check below needs it to wrap to at least two
                // lines while still fitting its panel.
                Notify("Vorlagenprüfung: Eine längere Meldung bleibt im eigenen " +
                    "Materialrahmen lesbar, damit Kaufbestätigungen und " +
                    "Speicherprobleme auch bei kleineren Fenstern klar erkennbar " +
                    "sind und keine Bedienelemente verdecken.");
                yield return AllyShopUiReady();
                MeasureShopNotice(proof, "representative-long-text");
                AllyShopRequire(proof.noticeLayouts[0].lines >= 2,
                    "long presentation-only notice actually wraps");
                AllyShopCapture(proof, batch, directory, "shop-00-before.png");
                // The backup path is the profile path plus ".bak". Any existing backup is moved
                // aside, and a directory is then put at that path so the next save is expected to
                // fail. The checks require exactly one save failure.
                string backup = proof.profilePath + ".bak";
                string priorBackup = Path.Combine(root, "prior-backup-held.json");
                string retired = Path.Combine(root, "retired-backup-blocker");
                // Every path that is moved or created for the blocker must lie strictly inside
                // root.
                AllyShopUnder(root, backup);
                AllyShopUnder(root, priorBackup);
                AllyShopUnder(root, retired);
                if (File.Exists(backup))
                {
                    File.Move(backup, priorBackup);
                }
                // CreateDirectory does nothing if the folder already exists, so this check is what
                // makes the blocker new.
                AllyShopRequire(!Directory.Exists(backup), "fresh backup blocker destination");
                Directory.CreateDirectory(backup);

                proof.phase = "blocked-click";
                AllyShopClick(es, raycaster, purchase);
                proof.uiPurchaseClicks++;
                yield return AllyShopUiReady();
                proof.failure = AllyShopRead(fixture.State);
                // Rollback is checked against the whole serialized state, so a change to any field
                // fails it, not only to the values read by AllyShopRead.
                proof.failedRamEqual = beforeRam == JsonUtility.ToJson(fixture.State);
                proof.failedPrimaryHash = AllyShopHash(proof.profilePath);
                proof.failedPrimaryEqual = proof.beforePrimaryHash == proof.failedPrimaryHash &&
                    beforePrimary == File.ReadAllText(proof.profilePath);
                proof.failedListPreserved = object.ReferenceEquals(rows, fixture.State.allyUpgrades) &&
                    rows.Count == refs.Length;
                // The loop stops at the first row whose reference changed.
                for (int i = 0; i < refs.Length && proof.failedListPreserved; i++)
                {
                    proof.failedListPreserved &= object.ReferenceEquals(rows[i], refs[i]);
                }
                // A failed purchase must raise no ready notice, premature or not.
                proof.failureNoReady = proof.readyNotices == 0 && proof.readyBeforeCommit == 0;
                // Looked up again instead of reusing the old reference, since the checks below
                // expect a rebuilt modal.
                purchase = AllyShopPurchase();
                proof.failedButtonLabel = purchase.GetComponentInChildren<Text>().text;
                // The Cost text is a sibling of the button on the same card and must still read
                // level 0.
                proof.failedCardCost = purchase.transform.parent.Find("Cost")
                    .GetComponent<Text>().text;
                proof.failedUiBuyLevel0 = purchase.interactable &&
                    proof.failedButtonLabel == "Buy" &&
                    proof.failedCardCost.StartsWith("Level: 0/",
                        System.StringComparison.Ordinal);
                // An empty string stands in when there is no notice, so the prefix check fails
                // instead of throwing.
                proof.failedFeedbackText = notice != null ? notice.text : "";
                proof.failedFeedbackActive = notice != null &&
                    notice.gameObject.activeInHierarchy &&
                    proof.failedFeedbackText.StartsWith("Save failed: ",
                        System.StringComparison.Ordinal);
                // A higher sibling index draws later, so the notice shows on top of the overlay.
                proof.failedFeedbackAboveModal = proof.failedFeedbackActive &&
                    notice.transform.GetSiblingIndex() > overlay.GetSiblingIndex();
                MeasureShopNotice(proof, "native-save-failure");
                // Rollback counts only if the values, the RAM JSON, the primary file, the list
                // identity and the ready count are all unchanged, and exactly one save failure was
                // reported.
                proof.failureRollback = AllyShopEqual(proof.before, proof.failure) &&
                    proof.failedRamEqual && proof.failedPrimaryEqual &&
                    proof.failedListPreserved && proof.failureNoReady &&
                    proof.saveFailures == 1;
                File.WriteAllText(Path.Combine(root, "ram-failed.json"),
                    JsonUtility.ToJson(fixture.State));
                File.WriteAllText(Path.Combine(root, "primary-failed.json"),
                    File.ReadAllText(proof.profilePath));
                AllyShopCapture(proof, batch, directory, "shop-01-failed.png");
                AllyShopRequire(proof.failureRollback && proof.failedUiBuyLevel0 &&
                    proof.failedFeedbackActive && proof.failedFeedbackAboveModal,
                    "exact failed click rollback, Buy-Level0 and notice above rebuilt modal");

                AllyShopUnder(root, backup);
                AllyShopUnder(root, retired);
                // The blocker is moved to a path inside root rather than deleted, which clears the
                // backup path for the retry.
                Directory.Move(backup, retired);
                proof.phase = "retry-click";
                AllyShopClick(es, raycaster, purchase);
                proof.uiPurchaseClicks++;
                yield return AllyShopUiReady();
                // The committed values are compared with a fresh parse of the primary file, which
                // proves the purchase was saved, not only held in memory.
                proof.committed = AllyShopRead(fixture.State);
                AllyShopValues disk = AllyShopRead(JsonUtility.FromJson<PortState>(
                    File.ReadAllText(proof.profilePath)));
                proof.committedPrimaryHash = AllyShopHash(proof.profilePath);
                // 95.0 is the funded 100 minus the 5 the observer expects; prestige stays at the
                // funded 10.
                proof.retryCommitted = proof.committed.ally == 1 &&
                    proof.committed.tokens == 95.0 &&
                    proof.committed.prestige == 10.0 &&
                    proof.committed.recruits == proof.before.recruits + 1 &&
                    AllyShopEqual(proof.committed, disk);
                // Each ready notice must have read the disk and seen the commit; a catch-path read
                // breaks the count match.
                proof.readyAfterCommit = proof.readyNotices > 0 &&
                    proof.readyBeforeCommit == 0 &&
                    proof.readyDiskValues.Count == proof.readyNotices;
                purchase = AllyShopPurchase();
                proof.successButtonLabel = purchase.GetComponentInChildren<Text>().text;
                // After one purchase the button must read MAX LEVEL and be disabled, so a second
                // click cannot buy again.
                proof.retryUiMaxDisabled = !purchase.interactable &&
                    proof.successButtonLabel == "MAX LEVEL";
                File.WriteAllText(Path.Combine(root, "primary-committed.json"),
                    File.ReadAllText(proof.profilePath));
                MeasureShopNotice(proof, "native-ready");
                AllyShopCapture(proof, batch, directory, "shop-02-committed.png");
                AllyShopRequire(proof.retryCommitted && proof.readyAfterCommit &&
                    proof.retryUiMaxDisabled && proof.uiPurchaseClicks == 2 &&
                    proof.saveFailures == 1,
                    "one successful retry/committed Ready/disabled duplicate button");

                proof.phase = "Journey-reload";
                CloseModal();
                // The old state reference lets the check below confirm that StartJourney built a
                // new state object instead of keeping the old one.
                PortState old = fixture.State;
                AllyShopRequire(fixture.StartJourney(),
                    "native Journey reload without debug grant");
                // Services are reloaded in the same order as at setup, after the fixture's new
                // state exists.
                legacy.Load();
                journal.Load();
                excavation.Load();
                trail.Load();
                proof.reloadNewState = !object.ReferenceEquals(old, fixture.State);
                proof.reloaded = AllyShopRead(fixture.State);
                // The ally purchase must survive the reload while playerLevel is 1 and coins are 0
                // in the reloaded state.
                proof.reloadMatched = fixture.IsJourney && proof.reloadNewState &&
                    AllyShopEqual(proof.committed, proof.reloaded) &&
                    fixture.State.playerLevel == 1 &&
                    fixture.State.coins == 0.0;
                ShowScreen("skillTree");
                yield return AllyShopUiReady();
                // The modal is opened directly this time rather than through the Recruit Allies
                // button.
                CatalogModal("Recruit Allies", PortCatalog.Allies, "BuyAlly");
                yield return AllyShopUiReady();
                purchase = AllyShopPurchase();
                proof.reloadButtonLabel = purchase.GetComponentInChildren<Text>().text;
                proof.reloadMatched &= !purchase.interactable &&
                    proof.reloadButtonLabel == "MAX LEVEL";
                SetNoticeActive(false);
                // Both the text and its panel must end up inactive.
                proof.noticeCleanup = !notice.gameObject.activeSelf &&
                    !noticePanel.gameObject.activeSelf;
                File.WriteAllText(Path.Combine(root, "primary-reloaded.json"),
                    File.ReadAllText(proof.profilePath));
                AllyShopCapture(proof, batch, directory, "shop-03-reloaded.png");
                AllyShopRequire(proof.reloadMatched,
                    "actual Journey reload/UI matches committed state");

                proof.phase = "async-drain";
                // Waits for the pending asynchronous PNG writes before reading the batch counters.
                yield return batch.Flush();
                proof.asyncRequested = batch.Requested;
                proof.asyncWritten = batch.Written;
                proof.captureError = batch.Error ?? "";
                AllyShopRequire(batch.Succeeded && proof.asyncRequested == 4 &&
                    proof.asyncWritten == 4 && proof.saveFailures == 1,
                    "all four native PNGs drained");
                proof.completed = true;
                proof.phase = "completed";
            }
            finally
            {
                // Disposed first, and its counters copied again, so an aborted run still records
                // how many captures were requested and written.
                if (batch != null)
                {
                    batch.Dispose();
                    proof.asyncRequested = batch.Requested;
                    proof.asyncWritten = batch.Written;
                    proof.captureError = batch.Error ?? "";
                }
                if (fixture != null)
                {
                    fixture.enabled = false;
                    // Unsubscribed before the fixture's GameObject is destroyed, so its Notice no
                    // longer calls into the app or the proof.
                    fixture.Notice -= Notify;
                    if (observer != null)
                    {
                        fixture.Notice -= observer;
                    }
                }
                if (trail != null)
                {
                    trail.Dispose();
                }
                if (journal != null)
                {
                    journal.Dispose();
                }
                if (legacy != null)
                {
                    legacy.Dispose();
                }
                // The modal is closed while the fixture is still installed, before the shared
                // fields go back to the originals.
                CloseModal();
                game = original;
                legacyJourney = oldLegacy;
                fieldJournal = oldJournal;
                excavation = oldDig;
                fieldTrail = oldTrail;
                original.enabled = oldEnabled;
                isolatedPolicyInput = oldGuard;
                if (desktopInput != null)
                {
                    desktopInput.enabled = oldDesktop;
                }
                if (module != null)
                {
                    module.enabled = oldModule;
                }
                if (es != null)
                {
                    es.enabled = oldEvent;
                }
                if (raycaster != null)
                {
                    raycaster.enabled = oldRaycaster;
                }
                // The screen is rebuilt only after game and the services are restored, so it draws
                // from the original state.
                ShowScreen(oldScreen);
                if (es != null)
                {
                    // The selection is restored after the EventSystem is enabled again.
                    es.SetSelectedGameObject(oldSelection);
                }
                // The app's Update comes back last, after all state and input have been restored.
                enabled = oldAppEnabled;
                // Restoration is checked by reference, so an equal copy of the original state does
                // not pass.
                proof.stateRestored = object.ReferenceEquals(game, original) &&
                    object.ReferenceEquals(original.State, oldState);
                proof.savePathRestored = original.SavePathOverride == oldPath;
                proof.servicesRestored = object.ReferenceEquals(legacyJourney, oldLegacy) &&
                    object.ReferenceEquals(original.LegacyJourney, oldLegacy) &&
                    object.ReferenceEquals(fieldJournal, oldJournal) &&
                    object.ReferenceEquals(excavation, oldDig) &&
                    object.ReferenceEquals(fieldTrail, oldTrail);
                proof.screenRestored = currentScreen == oldScreen && overlay == null;
                proof.enabledRestored = original.enabled == oldEnabled &&
                    enabled == oldAppEnabled;
                proof.inputRestored = isolatedPolicyInput == oldGuard &&
                    (desktopInput == null || desktopInput.enabled == oldDesktop) &&
                    (module == null || module.enabled == oldModule) &&
                    (es == null || (es.enabled == oldEvent &&
                        es.currentSelectedGameObject == oldSelection)) &&
                    (raycaster == null ||
                        raycaster.enabled == oldRaycaster);
                proof.restored = proof.stateRestored && proof.savePathRestored &&
                    proof.servicesRestored && proof.screenRestored &&
                    proof.enabledRestored && proof.inputRestored;
                SetNoticeActive(false);
                if (holder != null)
                {
                    Destroy(holder);
                }
                // The last phase reached is recorded so an aborted proof shows where it stopped.
                if (!proof.completed)
                {
                    proof.error = "Probe aborted at " + proof.phase;
                }
                // Written pretty-printed on every path, including when an exception is
                // propagating.
                File.WriteAllText(proofPath, JsonUtility.ToJson(proof, true));
            }
            // Reached only when the try finished, because an exception from the probe leaves after
            // the finally block.
            AllyShopRequire(proof.completed && proof.restored, "completed and fully restored");
            Debug.Log("PORT_ALLY_SHOP59_OK: native UI failure/retry/disabled " +
                "duplicate/Journey reload; four drained PNGs.");
            Debug.Log("PORT_ALLY_SHOP59_RESTORED: original state/path/services/" +
                "screen/input/enabled restored.");
        }

        /// <summary>
        /// Reads the level of the "crazymen" row, or 0 if there is none, together with the counters
        /// the purchase checks compare.
        /// </summary>
        static AllyShopValues AllyShopRead(PortState state)
        {
            int ally = 0;
            foreach (PortLevel row in state.allyUpgrades)
            {
                if (row.id == "crazymen")
                {
                    ally = row.level;
                    break;
                }
            }
            return new AllyShopValues
            {
                ally = ally,
                tokens = state.bossTokens,
                prestige = state.prestigePoints,
                recruits = state.achievementStats.alliesRecruited,
                coins = state.coins
            };
        }

        /// <summary>
        /// Doubles are compared exactly; the values checked, such as 100 - 5 = 95, are exact in
        /// binary floating point.
        /// </summary>
        static bool AllyShopEqual(AllyShopValues a, AllyShopValues b)
        {
            return a.ally == b.ally && a.tokens == b.tokens &&
                a.prestige == b.prestige && a.recruits == b.recruits &&
                a.coins == b.coins;
        }

        /// <summary>
        /// Forces a layout pass, then checks the active notice: the panel lies on screen within 0.1
        /// px, the text corners lie inside the panel, the order is overlay then panel then text,
        /// and neither graphic takes raycasts. Font size times lossy scale must be at least 12, so
        /// size 14 at scale 0.8 gives 11.2 and fails.
        /// </summary>
        void MeasureShopNotice(AllyShopProof proof, string route)
        {
            Canvas.ForceUpdateCanvases();
            AllyShopRequire(noticePanel != null && notice != null &&
                noticePanel.gameObject.activeInHierarchy &&
                notice.gameObject.activeInHierarchy, "active material notice");
            Rect panel = ShopNoticeBounds(noticePanel.rectTransform);
            Rect text = ShopNoticeBounds(notice.rectTransform);
            Vector3 scale = notice.rectTransform.lossyScale;
            NoticeLayoutProof layout = new NoticeLayoutProof
            {
                route = route,
                panelWithinScreen = panel.xMin >= 0f && panel.yMin >= 0f
                    && panel.xMax <= Screen.width + 0.1f
                    && panel.yMax <= Screen.height + 0.1f,
                textWithinPanel = panel.Contains(text.min)
                    && panel.Contains(text.max),
                aboveModal = noticePanel.transform.GetSiblingIndex() > overlay.GetSiblingIndex()
                    && notice.transform.GetSiblingIndex() > noticePanel.transform.GetSiblingIndex(),
                raycastFree = !noticePanel.raycastTarget && !notice.raycastTarget,
                fontPixels = notice.fontSize * scale.y,
                preferredHeight = notice.preferredHeight,
                availableHeight = notice.rectTransform.rect.height
            };
            // Read from the cached generator, which the forced canvas update above has just
            // refreshed.
            layout.lines = notice.cachedTextGenerator.lineCount;
            layout.textFits = layout.preferredHeight <= layout.availableHeight + 0.1f;
            proof.noticeLayouts.Add(layout);
            AllyShopRequire(layout.panelWithinScreen && layout.textWithinPanel &&
                layout.aboveModal && layout.raycastFree && layout.textFits &&
                layout.fontPixels >= 12f,
                "notice padding/order/font/wrap fits native view");
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        /// are the min and max.
        /// </summary>
        static Rect ShopNoticeBounds(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y,
                corners[2].x, corners[2].y);
        }

        /// <summary>
        /// Uppercase hex of the SHA-256 of the file bytes; with the dashes removed from "AB-CD-…"
        /// it is 64 characters.
        /// </summary>
        static string AllyShopHash(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return System.BitConverter.ToString(sha.ComputeHash(
                    File.ReadAllBytes(path))).Replace("-", "");
            }
        }

        /// <summary>
        /// The separator appended to root stops a sibling such as "…\x2" from matching root "…\x".
        /// The comparison ignores case.
        /// </summary>
        static void AllyShopUnder(string root, string path)
        {
            AllyShopRequire(Path.GetFullPath(path).StartsWith(
                Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                System.StringComparison.OrdinalIgnoreCase),
                "blocker move remains under isolated profile root");
        }

        static void AllyShopRequire(bool condition, string message)
        {
            if (!condition)
            {
                throw new System.InvalidOperationException("PORT_ALLY_SHOP59_FAILED: " + message);
            }
        }

        /// <summary>
        /// Waits one frame, then 0.35 s of real time so a timeScale change cannot stall it, then
        /// forces layout and waits for the end of frame so the UI is rendered before it is measured
        /// or captured.
        /// </summary>
        IEnumerator AllyShopUiReady()
        {
            yield return null;
            yield return new WaitForSecondsRealtime(0.35f);
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Requires the BuyAlly modal and returns the active Purchase button on the card named
        /// "Card crazymen"; throws if there is none.
        /// </summary>
        Button AllyShopPurchase()
        {
            AllyShopRequire(overlay != null && modalId == "BuyAlly", "actual allies catalog modal");
            foreach (Button button in overlay.GetComponentsInChildren<Button>(false))
            {
                if (button.name == "Purchase" && button.transform.parent.name == "Card crazymen")
                {
                    return button;
                }
            }
            throw new System.InvalidOperationException("PORT_ALLY_SHOP59_FAILED: Tweak catalog purchase missing.");
        }

        /// <summary>
        /// Clicks at the centre of the button in screen space, using a null camera for the
        /// conversion. The top raycast hit must route the click handler to this button, so a
        /// covered button fails. The handler runs for real, and the raycaster's prior enabled state
        /// is restored even if the check throws.
        /// </summary>
        static void AllyShopClick(EventSystem es, GraphicRaycaster raycaster, Button button)
        {
            AllyShopRequire(button.interactable, "real UI button interactable");
            bool old = raycaster.enabled;
            try
            {
                raycaster.enabled = true;
                Canvas.ForceUpdateCanvases();
                RectTransform rect = (RectTransform)button.transform;
                PointerEventData pointer = new PointerEventData(es)
                {
                    button = PointerEventData.InputButton.Left,
                    position = RectTransformUtility.WorldToScreenPoint(
                        null, rect.TransformPoint(rect.rect.center))
                };
                List<RaycastResult> results = new List<RaycastResult>();
                es.RaycastAll(pointer, results);
                AllyShopRequire(results.Count > 0 && ExecuteEvents.ExecuteHierarchy(
                    results[0].gameObject, pointer,
                    ExecuteEvents.pointerClickHandler) == button.gameObject,
                    "native button raycast and actual click handler");
            }
            finally
            {
                raycaster.enabled = old;
            }
        }

        /// <summary>
        /// Throws if the batch refuses the request; the file name is listed in the proof only once
        /// it is accepted.
        /// </summary>
        static void AllyShopCapture(AllyShopProof proof, PortQaFrameCapture batch,
            string directory, string file)
        {
            AllyShopRequire(batch.Capture(Path.Combine(directory, file)),
                "native async capture " + file);
            proof.captures.Add(file);
        }
    }
}
