// The missing members of Campaign107HostRoutine (PortApp.CampaignAudit104Host.cs), the CampaignAudit107 host iterator: its Current and
// Reset, and RestoreHost, which puts every host field back and records the restoration in the proof, as
// RestoreHost does for Campaign104HostRoutine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Campaign107HostRoutine
        {
            /// <summary>
            /// Both Current getters return the same stored current value, so the generic and
            /// non-generic enumerator views always agree.
            /// </summary>
            object IEnumerator<object>.Current { get { return current; } }
            /// <summary>
            /// Reset always throws, so the routine cannot be rewound; running the audit again needs
            /// a new routine instance.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return current; } }

            /// <summary>
            /// The teardown runs in a fixed order. It reads the capture counts before disposing the
            /// batch, detaches the notice observer, disposes the temporary services, puts every
            /// host reference, cache and enabled flag back, and destroys the holder. Only then does
            /// it check each group against the saved originals and write the proof.
            /// </summary>
            private void RestoreHost()
            {
                state = -1;
                PortApp portApp = host;
                if (session.batch != null)
                {
                    // Requested and Written are copied before Dispose. Error is read after
                    // Dispose, so an error set during disposal is still recorded, and an empty
                    // error leaves any earlier captureError in place.
                    session.proof.captureRequested = session.batch.Requested;
                    session.proof.captureWritten = session.batch.Written;
                    session.batch.Dispose();
                    if (!string.IsNullOrEmpty(session.batch.Error)) session.proof.captureError = session.batch.Error;
                }
                if (session.fixture != null)
                {
                    // Removal uses the same delegate instance stored in session.notices, so it
                    // matches the subscription exactly.
                    session.fixture.Notice -= session.notices;
                    session.fixture.EndKeyboardMove();
                }
                session.trail?.Dispose();
                session.journal?.Dispose();
                session.legacy?.Dispose();
                portApp.game = session.original;
                portApp.legacyJourney = originalLegacyJourney;
                portApp.fieldJournal = originalFieldJournal;
                portApp.excavation = originalExcavation;
                portApp.fieldTrail = originalFieldTrail;
                portApp.CloseModal();
                portApp.ShowScreen(session.oldScreen);
                portApp.lastLockedJournalNotice100 = originalLockedNotice;
                portApp.pendingNoticeTrail105 = originalNoticeTrail;
                portApp.pendingNoticeShown105 = originalNoticeShown;
                portApp.digTrailRetry105 = originalDigRetry;
                portApp.accessProfile81 = originalAccessProfile;
                portApp.nextAccessRefresh81 = originalNextAccessRefresh;
                // The live dictionary is cleared and refilled rather than replaced. Keys added
                // during the run disappear, and the host keeps the same dictionary object.
                portApp.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> item in originalPreviousAccess) portApp.previousAccess81[item.Key] = item.Value;
                session.original.enabled = originalGameEnabled;
                portApp.enabled = originalAppEnabled;
                portApp.isolatedPolicyInput = originalIsolatedInput;
                // Each input component is restored only if it exists, matching the null checks
                // used in the input comparison below.
                if (portApp.desktopInput != null) portApp.desktopInput.enabled = originalDesktopInputEnabled;
                if (session.module != null) session.module.enabled = originalModuleEnabled;
                if (session.ray != null) session.ray.enabled = originalRaycasterEnabled;
                if (session.es != null)
                {
                    session.es.enabled = originalEventSystemEnabled;
                    session.es.sendNavigationEvents = originalNavigationEvents;
                    session.es.SetSelectedGameObject(session.oldSelection);
                }
                // Object.Destroy takes effect at the end of the frame, so the holder's components
                // still exist for the rest of this call.
                if (session.holder != null) UnityEngine.Object.Destroy(session.holder);
                // ReferenceEquals is used so that a swapped-in State object counts as a change
                // even if its contents are equal.
                session.proof.stateRestored = ReferenceEquals(portApp.game, session.original) && ReferenceEquals(session.original.State, originalState);
                session.proof.savePathRestored = session.original.SavePathOverride == originalSavePath;
                session.proof.servicesRestored = ReferenceEquals(portApp.legacyJourney, originalLegacyJourney) && ReferenceEquals(session.original.LegacyJourney, originalLegacyJourney) && ReferenceEquals(portApp.fieldJournal, originalFieldJournal) && ReferenceEquals(portApp.excavation, originalExcavation) && ReferenceEquals(portApp.fieldTrail, originalFieldTrail);
                session.proof.screenRestored = portApp.currentScreen == session.oldScreen && portApp.overlay == null;
                session.proof.enabledRestored = session.original.enabled == originalGameEnabled && portApp.enabled == originalAppEnabled;
                session.proof.inputRestored = portApp.isolatedPolicyInput == originalIsolatedInput && (portApp.desktopInput == null || portApp.desktopInput.enabled == originalDesktopInputEnabled) && (session.module == null || session.module.enabled == originalModuleEnabled) && (session.ray == null || session.ray.enabled == originalRaycasterEnabled) && (session.es == null || (session.es.enabled == originalEventSystemEnabled && session.es.sendNavigationEvents == originalNavigationEvents && session.es.currentSelectedGameObject == session.oldSelection));
                List<string> list = Campaign107NormalSavePaths();
                // Saves count as unchanged only when the counts match and every guarded path is
                // still listed with the same SHA-256. For example, three guarded and three current
                // saves with one changed hash gives false.
                session.proof.existingSavesUnchanged = list.Count == session.proof.guardedSaves.Count && session.proof.guardedSaves.All(file => list.Contains(file.path) && ProgressionSha256(file.path) == file.sha256);
                // The source check requires exactly eight recorded entries, and every one must
                // exist under sourceDirectory with an unchanged SHA-256.
                session.proof.sourceUnchanged = session.proof.sources.Count == 8 && session.proof.sources.All(file => File.Exists(Path.Combine(session.proof.sourceDirectory, file.name)) && ProgressionSha256(Path.Combine(session.proof.sourceDirectory, file.name)) == file.sha256);
                session.proof.accessCacheRestored = ReferenceEquals(portApp.accessProfile81, originalAccessProfile) && portApp.nextAccessRefresh81 == originalNextAccessRefresh && portApp.previousAccess81.Count == originalPreviousAccess.Count && originalPreviousAccess.All(entry => portApp.previousAccess81.TryGetValue(entry.Key, out bool previous) && previous == entry.Value);
                session.proof.journalNoticeRestored = portApp.lastLockedJournalNotice100 == originalLockedNotice;
                session.proof.pendingNoticeCacheRestored = portApp.pendingNoticeTrail105 == originalNoticeTrail && portApp.pendingNoticeShown105 == originalNoticeShown && ReferenceEquals(portApp.digTrailRetry105, originalDigRetry);
                // restored combines nine flags. existingSavesUnchanged and sourceUnchanged are
                // recorded but take no part in it.
                session.proof.restored = session.proof.journalNoticeRestored && session.proof.pendingNoticeCacheRestored && session.proof.accessCacheRestored && session.proof.stateRestored && session.proof.savePathRestored && session.proof.servicesRestored && session.proof.screenRestored && session.proof.enabledRestored && session.proof.inputRestored;
                // The proof is overwritten at proofPath as pretty-printed JSON, the true argument
                // being prettyPrint.
                File.WriteAllText(proofPath, JsonUtility.ToJson(session.proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT107_RESTORED: " + session.proof.restored);
            }
        }
    }
}
