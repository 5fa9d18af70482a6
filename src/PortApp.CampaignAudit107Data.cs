// The data half of Campaign107Session (PortApp.CampaignAudit107Run.cs), the campaign audit 107 session that Campaign107HostRoutine (PortApp.CampaignAudit104Host.cs)
// creates: its fields, the notice observer, the body Campaign107HostRoutine runs, and the capture and screen
// callbacks it hands to the diagnostic.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec {
public sealed partial class PortApp : MonoBehaviour
{
    private sealed partial class Campaign107Session {
        public PortApp app;
        public Campaign107HostProof proof;
        public string output;
        public string summaryPath;
        public PortGame original;
        public string oldScreen;
        public GameObject oldSelection;
        public EventSystem es;
        public GraphicRaycaster ray;
        public StandaloneInputModule module;
        public GameObject holder;
        public PortGame fixture;
        public Action<string> notices;
        public PortLegacyJourney legacy;
        public PortFieldJournal journal;
        public PortExcavation dig;
        public PortFieldTrail trail;
        public PortQaFrameCapture batch;
        public int pending;
        public bool diagnosticOwnsFailure;
        public float hostStarted;
        public Action captureDone;

        /// <summary>
        /// Records every notice as a receipt; the first save failure outside the diagnostic run is
        /// archived while the notice is still inside the native call.
        /// </summary>
        internal void RecordNotice(string text)
        {
            try
            {
                this.proof.lastNotice = text;
                var receipt = new PortCampaignAudit107Probe.NoticeReceipt {
                    timing = "Inside synchronous Notice callback before native API return/caller rollback", frame = Time.frameCount, stage = this.fixture == null ? 0 : this.fixture.State.currentStageLevel,
                    wall = Time.realtimeSinceStartup - this.hostStarted, nativeRealtime = Time.realtimeSinceStartup, operation = this.proof.currentOperation, message = text };
                this.proof.notices.Add(receipt);
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                {
                    this.proof.saveFailures++;
                    this.proof.lastSaveFailureNotice = text;
                    if (this.fixture != null)
                    {
                        receipt.stateJson = JsonUtility.ToJson(this.fixture.State);
                        receipt.statsJson = JsonUtility.ToJson(this.fixture.State.achievementStats);
                        if (!this.diagnosticOwnsFailure && this.proof.failureEvidence == null)
                            this.proof.failureEvidence = PortCampaignAudit107Probe.ArchiveFailure(this.fixture, this.output, this.proof.currentOperation, text,
                                "Host before/after diagnostic; services may not yet be constructed", "Inside synchronous Notice callback before native API return/caller rollback");
                    }
                }
            } catch (Exception exception) { this.proof.noticeObserverError = exception.ToString(); }
        }

        internal IEnumerator RunBody() { return this.RunCampaign107(); }

        internal void SyncScreen() { this.app.Campaign107SyncScreen(this.proof); }

        /// <summary>
        /// Starts one milestone capture as its own coroutine; pending counts the ones still
        /// running until each calls back.
        /// </summary>
        internal void StartMilestoneCapture(string name)
        {
            this.proof.milestoneRequests++;
            this.pending++;
            this.app.StartCoroutine(this.app.Campaign107CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.captureDone ?? (this.captureDone = new Action(this.FinishCapture))));
        }

        internal void FinishCapture() { this.pending--; }
    }
}
}
