// The data halves of the campaign audit 101 and 103 sessions in PortApp.CampaignAudit101Run.cs: fv, which pw
// (PortApp.Camp194.cs) creates, with the state of its body iterator xt; and the state of ga.xu, the
// campaign 103 body whose steps are those of Campaign103Crusade (PortApp.CampaignAudit103Run.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class fv
        {
            public AlbeTec.PortApp dft;
            public AlbeTec.PortApp.Campaign101HostProof proof;
            public string output;
            public string summaryPath;
            public AlbeTec.PortGame original;
            public string oldScreen;
            public GameObject oldSelection;
            public UnityEngine.EventSystems.EventSystem es;
            public UnityEngine.EventSystems.StandaloneInputModule module;
            public UnityEngine.UI.GraphicRaycaster ray;
            public GameObject holder;
            public AlbeTec.PortGame fixture;
            public AlbeTec.PortLegacyJourney legacy;
            public AlbeTec.PortFieldJournal journal;
            public AlbeTec.PortExcavation dig;
            public AlbeTec.PortFieldTrail trail;
            public AlbeTec.PortQaFrameCapture batch;
            public int pending;
            public Action<string> notices;
            public Action captureDone;

            internal void dfv(string text)
            {
                // Only notices with this exact prefix are counted as save failures.
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    this.proof.saveFailures += 1;
            }

            internal IEnumerator dfw()
            {
                AlbeTec.PortApp.fv.xt xt = new AlbeTec.PortApp.fv.xt(0);
                xt.jml = this;
                return xt;
            }

            internal void dfy()
            {
                this.dft.Campaign101SyncScreen(this.proof);
            }

            internal void dfz(string name)
            {
                // Requested plus still-pending captures must stay below eight before a new one is
                // added, so the batch can never exceed its cap of eight frames.
                AlbeTec.PortApp.Campaign101Require(this.batch.Requested + this.pending < 8, "eight milestone capture cap");
                this.proof.milestoneRequests += 1;
                this.pending++;
                this.dft.StartCoroutine(this.dft.Campaign101CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.captureDone ?? (this.captureDone = this.FinishCapture)));
            }

            internal void FinishCapture()
            {
                this.pending--;
            }

            internal bool dgc(AlbeTec.PortApp.Campaign101Source file)
            {
                return File.Exists(Path.Combine(this.proof.sourceDirectory, file.name)) && AlbeTec.PortApp.ProgressionSha256(Path.Combine(this.proof.sourceDirectory, file.name)) == file.sha256;
            }

            internal bool dgd(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool a;
                return this.dft.previousAccess81.TryGetValue(entry.Key, out a) && a == entry.Value;
            }

            internal sealed partial class xt
            {
                private int jmj;
                private object jmk;
                public AlbeTec.PortApp.fv jml;
                private AlbeTec.PortApp.fw jmm;
                private AlbeTec.PortCampaignAudit101Probe.Report jmn;
                private float jmo;

                [DebuggerHidden]
                public xt(int a)
                {
                    this.jmj = a;
                }

                [DebuggerHidden]
                void IDisposable.Dispose()
                {
                }
            }
        }

        private sealed partial class ga
        {
            internal sealed partial class xu
            {
                private IEnumerator steps;

                /// <summary>
                /// Steps the campaign 103 continuation on the session's own input, source and
                /// output, handing each yielded value on.
                /// </summary>
                bool IEnumerator.MoveNext()
                {
                    if (this.jmp == 0)
                    {
                        this.jmp = -1;
                        this.steps = this.jmr.dgk.Campaign103Crusade(this.jmr.proof, this.jmr.output, this.jmr.summaryPath, this.jmr.oldScreen, this.jmr.oldSelection, this.jmr.es, this.jmr.ray, this.jmr.original, this.jmr.module, this.jmr.notices);
                    }
                    bool moved = this.steps != null && this.steps.MoveNext();
                    this.Adopt();
                    this.jmq = moved ? this.steps.Current : null;
                    return moved;
                }

                /// <summary>
                /// Once the continuation has swapped its own fixture and services into the host,
                /// the session takes them over, so the host's restore releases and destroys them.
                /// </summary>
                private void Adopt()
                {
                    PortApp app = this.jmr.dgk;
                    if (this.jmr.fixture != null || app.game == null || ReferenceEquals(app.game, this.jmr.original)) return;
                    this.jmr.fixture = app.game;
                    this.jmr.holder = app.game.gameObject;
                    this.jmr.legacy = app.legacyJourney;
                    this.jmr.journal = app.fieldJournal;
                    this.jmr.dig = app.excavation;
                    this.jmr.trail = app.fieldTrail;
                }

                object IEnumerator<object>.Current
                {
                    [DebuggerHidden]
                    get { return this.jmq; }
                }

                object IEnumerator.Current
                {
                    [DebuggerHidden]
                    get { return this.jmq; }
                }

                [DebuggerHidden]
                void IEnumerator.Reset()
                {
                    throw new NotSupportedException();
                }
            }
        }

        private sealed class gb
        {
        }
    }
}
