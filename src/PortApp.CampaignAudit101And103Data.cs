// The data halves of the campaign audit 101 and 103 sessions in PortApp.CampaignAudit101Run.cs: Campaign101Session, which Campaign101HostRoutine
// (PortApp.Camp194.cs) creates, with the state of its body iterator Campaign101Routine; and the state of Campaign103Session.Campaign103CrusadeRoutine, the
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
        private sealed partial class Campaign101Session
        {
            public AlbeTec.PortApp app;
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
            /// <summary>
            /// Count of milestone capture coroutines started but not yet finished: RequestCapture
            /// raises it and FinishCapture, handed to each coroutine as its completion callback,
            /// lowers it.
            /// </summary>
            public int pending;
            public Action<string> notices;
            /// <summary>
            /// Completion callback built on the first RequestCapture and reused afterwards, so
            /// every capture coroutine receives the same delegate.
            /// </summary>
            public Action captureDone;

            internal void OnNotice(string text)
            {
                if (text != null && text.StartsWith("Save failed: ", StringComparison.Ordinal))
                    this.proof.saveFailures += 1;
            }

            /// <summary>
            /// Builds the body iterator in state 0 and binds it to this session; the caller drives
            /// it one step per MoveNext.
            /// </summary>
            internal IEnumerator RunSteps()
            {
                AlbeTec.PortApp.Campaign101Session.Campaign101Routine xt = new AlbeTec.PortApp.Campaign101Session.Campaign101Routine(0);
                xt.session = this;
                return xt;
            }

            internal void SyncScreen()
            {
                this.app.Campaign101SyncScreen(this.proof);
            }

            internal void RequestCapture(string name)
            {
                // Frames already queued in the batch plus in-flight requests must stay below
                // eight. Example: Requested 5 and pending 2 gives 7, so this eighth request
                // passes; with pending 3 the sum is 8 and the requirement fails.
                AlbeTec.PortApp.Campaign101Require(this.batch.Requested + this.pending < 8, "eight milestone capture cap");
                this.proof.milestoneRequests += 1;
                this.pending++;
                // The ??= pattern creates the FinishCapture delegate only once; later calls reuse
                // the cached one.
                this.app.StartCoroutine(this.app.Campaign101CaptureRequested(this.output, name, this.fixture, this.legacy, this.batch, this.proof, this.captureDone ?? (this.captureDone = this.FinishCapture)));
            }

            internal void FinishCapture()
            {
                this.pending--;
            }

            /// <summary>
            /// A source file missing from the source directory counts as changed, so the hash
            /// comparison runs only when the file exists.
            /// </summary>
            internal bool SourceUnchanged(AlbeTec.PortApp.Campaign101Source file)
            {
                return File.Exists(Path.Combine(this.proof.sourceDirectory, file.name)) && AlbeTec.PortApp.ProgressionSha256(Path.Combine(this.proof.sourceDirectory, file.name)) == file.sha256;
            }

            /// <summary>
            /// False when the feature is absent from previousAccess81 or its stored access differs
            /// from the entry's value.
            /// </summary>
            internal bool AccessMatches(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                bool a;
                return this.app.previousAccess81.TryGetValue(entry.Key, out a) && a == entry.Value;
            }

            internal sealed partial class Campaign101Routine
            {
                private int state;
                private object current;
                public AlbeTec.PortApp.Campaign101Session session;
                private AlbeTec.PortApp.Campaign101SourceFamily earnedSource;
                private AlbeTec.PortCampaignAudit101Probe.Report report;
                private float drainDeadline;

                [DebuggerHidden]
                public Campaign101Routine(int a)
                {
                    this.state = a;
                }

                [DebuggerHidden]
                void IDisposable.Dispose()
                {
                }
            }
        }

        private sealed partial class Campaign103Session
        {
            internal sealed partial class Campaign103CrusadeRoutine
            {
                /// <summary>
                /// Inner continuation, created on the first MoveNext and stepped by every later
                /// call.
                /// </summary>
                private IEnumerator steps;

                /// <summary>
                /// Steps the campaign 103 continuation on the session's own input, source and
                /// output, handing each yielded value on.
                /// </summary>
                bool IEnumerator.MoveNext()
                {
                    // Only the first call sees state 0; setting -1 first ensures
                    // Campaign103Crusade is called once, with the session's captured host input,
                    // output and original game.
                    if (this.state == 0)
                    {
                        this.state = -1;
                        this.steps = this.session.host.Campaign103Crusade(this.session.proof, this.session.output, this.session.summaryPath, this.session.oldScreen, this.session.oldSelection, this.session.es, this.session.ray, this.session.original, this.session.module, this.session.notices);
                    }
                    // A null continuation ends the iteration on the first call.
                    bool moved = this.steps != null && this.steps.MoveNext();
                    // Adopt runs after every step, including the last one that returns false, so a
                    // fixture swapped in during the final step is still taken over.
                    this.Adopt();
                    // Current is cleared once the continuation ends, so no stale yielded value
                    // remains.
                    this.current = moved ? this.steps.Current : null;
                    return moved;
                }

                /// <summary>
                /// Once the continuation has swapped its own fixture and services into the host,
                /// the session takes them over, so the host's restore releases and destroys them.
                /// </summary>
                private void Adopt()
                {
                    PortApp app = this.session.host;
                    // The takeover happens at most once: it is skipped when the session already
                    // holds a fixture, when the host has no game, or when the host's game is still
                    // the original.
                    if (this.session.fixture != null || app.game == null || ReferenceEquals(app.game, this.session.original)) return;
                    this.session.fixture = app.game;
                    this.session.holder = app.game.gameObject;
                    this.session.legacy = app.legacyJourney;
                    this.session.journal = app.fieldJournal;
                    this.session.dig = app.excavation;
                    this.session.trail = app.fieldTrail;
                }

                object IEnumerator<object>.Current
                {
                    [DebuggerHidden]
                    get { return this.current; }
                }

                object IEnumerator.Current
                {
                    [DebuggerHidden]
                    get { return this.current; }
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
