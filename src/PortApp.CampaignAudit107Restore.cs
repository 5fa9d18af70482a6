// The missing members of qc (PortApp.CampaignAudit104Host.cs), the CampaignAudit107 host iterator: its Current and
// Reset, and foi, which puts every host field back and records the restoration in the proof, as
// fne does for qb.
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
        private sealed partial class qc
        {
            object IEnumerator<object>.Current { get { return fng; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { get { return fng; } }

            private void foi()
            {
                fnf = -1;
                PortApp portApp = fnh;
                if (fni.batch != null)
                {
                    fni.proof.captureRequested = fni.batch.Requested;
                    fni.proof.captureWritten = fni.batch.Written;
                    fni.batch.Dispose();
                    if (!string.IsNullOrEmpty(fni.batch.Error)) fni.proof.captureError = fni.batch.Error;
                }
                if (fni.fixture != null)
                {
                    fni.fixture.Notice -= fni.notices;
                    fni.fixture.EndKeyboardMove();
                }
                fni.trail?.Dispose();
                fni.journal?.Dispose();
                fni.legacy?.Dispose();
                portApp.game = fni.original;
                portApp.legacyJourney = fnq;
                portApp.fieldJournal = fnr;
                portApp.excavation = fns;
                portApp.fieldTrail = fnt;
                portApp.CloseModal();
                portApp.ShowScreen(fni.oldScreen);
                portApp.lastLockedJournalNotice100 = fnm;
                portApp.pendingNoticeTrail105 = fnn;
                portApp.pendingNoticeShown105 = fno;
                portApp.digTrailRetry105 = fnp;
                portApp.accessProfile81 = foc;
                portApp.nextAccessRefresh81 = fod;
                portApp.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> item in foe) portApp.previousAccess81[item.Key] = item.Value;
                fni.original.enabled = fnu;
                portApp.enabled = fnv;
                portApp.isolatedPolicyInput = fnw;
                if (portApp.desktopInput != null) portApp.desktopInput.enabled = fnx;
                if (fni.module != null) fni.module.enabled = fnz;
                if (fni.ray != null) fni.ray.enabled = foa;
                if (fni.es != null)
                {
                    fni.es.enabled = fny;
                    fni.es.sendNavigationEvents = fob;
                    fni.es.SetSelectedGameObject(fni.oldSelection);
                }
                if (fni.holder != null) UnityEngine.Object.Destroy(fni.holder);
                fni.proof.stateRestored = ReferenceEquals(portApp.game, fni.original) && ReferenceEquals(fni.original.State, fnk);
                fni.proof.savePathRestored = fni.original.SavePathOverride == fnl;
                fni.proof.servicesRestored = ReferenceEquals(portApp.legacyJourney, fnq) && ReferenceEquals(fni.original.LegacyJourney, fnq) && ReferenceEquals(portApp.fieldJournal, fnr) && ReferenceEquals(portApp.excavation, fns) && ReferenceEquals(portApp.fieldTrail, fnt);
                fni.proof.screenRestored = portApp.currentScreen == fni.oldScreen && portApp.overlay == null;
                fni.proof.enabledRestored = fni.original.enabled == fnu && portApp.enabled == fnv;
                fni.proof.inputRestored = portApp.isolatedPolicyInput == fnw && (portApp.desktopInput == null || portApp.desktopInput.enabled == fnx) && (fni.module == null || fni.module.enabled == fnz) && (fni.ray == null || fni.ray.enabled == foa) && (fni.es == null || (fni.es.enabled == fny && fni.es.sendNavigationEvents == fob && fni.es.currentSelectedGameObject == fni.oldSelection));
                List<string> list = Campaign107NormalSavePaths();
                fni.proof.existingSavesUnchanged = list.Count == fni.proof.guardedSaves.Count && fni.proof.guardedSaves.All(file => list.Contains(file.path) && ProgressionSha256(file.path) == file.sha256);
                fni.proof.sourceUnchanged = fni.proof.sources.Count == 8 && fni.proof.sources.All(file => File.Exists(Path.Combine(fni.proof.sourceDirectory, file.name)) && ProgressionSha256(Path.Combine(fni.proof.sourceDirectory, file.name)) == file.sha256);
                fni.proof.accessCacheRestored = ReferenceEquals(portApp.accessProfile81, foc) && portApp.nextAccessRefresh81 == fod && portApp.previousAccess81.Count == foe.Count && foe.All(entry => portApp.previousAccess81.TryGetValue(entry.Key, out bool previous) && previous == entry.Value);
                fni.proof.journalNoticeRestored = portApp.lastLockedJournalNotice100 == fnm;
                fni.proof.pendingNoticeCacheRestored = portApp.pendingNoticeTrail105 == fnn && portApp.pendingNoticeShown105 == fno && ReferenceEquals(portApp.digTrailRetry105, fnp);
                fni.proof.restored = fni.proof.journalNoticeRestored && fni.proof.pendingNoticeCacheRestored && fni.proof.accessCacheRestored && fni.proof.stateRestored && fni.proof.savePathRestored && fni.proof.servicesRestored && fni.proof.screenRestored && fni.proof.enabledRestored && fni.proof.inputRestored;
                File.WriteAllText(fnj, JsonUtility.ToJson(fni.proof, true));
                Debug.Log("PORT_CAMPAIGN_AUDIT107_RESTORED: " + fni.proof.restored);
            }
        }
    }
}
