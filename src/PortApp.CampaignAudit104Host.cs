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
        private sealed partial class qb : global::System.Collections.Generic.IEnumerator<object>, global::System.Collections.IEnumerator, global::System.IDisposable
        {
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool runNested = false;
                    bool waitForCaptures = false;
                    switch (fme)
                    {
                        case 0:
                            fme = -1;
                            fmh = new ge();
                            fmh.dhb = fmg;
                            fmh.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(fmh.output);
                            fmi = Path.Combine(fmh.output, "campaign-audit104-proof.json");
                            fmh.summaryPath = Path.Combine(fmh.output, "campaign-audit104-summary.json");
                            // Both output files must be absent beforehand, so an earlier proof or
                            // summary is never overwritten. A reused directory fails here before
                            // any state is captured.
                            Campaign104Require(!File.Exists(fmi) && !File.Exists(fmh.summaryPath), "refuse existing diagnostic overwrite");
                            fmh.proof = new Campaign104HostProof
                            {
                                summary = fmh.summaryPath
                            };
                            // Everything from here to the access cache is captured so fne can put
                            // it back by reference and by value, and then check each item.
                            fmh.original = fmg.game;
                            fmj = fmh.original.State;
                            fmk = fmh.original.SavePathOverride;
                            fmh.oldScreen = fmg.currentScreen;
                            fml = fmg.lastLockedJournalNotice100;
                            fmm = fmg.legacyJourney;
                            fmn = fmg.fieldJournal;
                            fmo = fmg.excavation;
                            fmp = fmg.fieldTrail;
                            fmq = fmh.original.enabled;
                            fmr = fmg.enabled;
                            fms = fmg.isolatedPolicyInput;
                            fmt = (fmg.desktopInput != null && fmg.desktopInput.enabled);
                            fmh.es = EventSystem.current;
                            fmh.module = ((!(fmh.es != null)) ? null : fmh.es.GetComponent<StandaloneInputModule>());
                            fmh.ray = fmg.canvas.GetComponent<GraphicRaycaster>();
                            fmu = (fmh.es != null && fmh.es.enabled);
                            fmv = (fmh.module != null && fmh.module.enabled);
                            fmw = (fmh.ray != null && fmh.ray.enabled);
                            fmx = (fmh.es != null && fmh.es.sendNavigationEvents);
                            fmh.oldSelection = ((!(fmh.es != null)) ? null : fmh.es.currentSelectedGameObject);
                            fmy = fmg.accessProfile81;
                            fmz = fmg.nextAccessRefresh81;
                            // The access cache is copied, because the live dictionary may be
                            // mutated while the diagnostic runs. fne clears it and refills it from
                            // this copy.
                            fna = new Dictionary<PortJourneyFeature, bool>(fmg.previousAccess81);
                            fmh.holder = null;
                            fmh.fixture = null;
                            fmh.legacy = null;
                            fmh.journal = null;
                            fmh.dig = null;
                            fmh.trail = null;
                            fmh.batch = null;
                            fmh.pending = 0;
                            fnb = null;
                            fmh.diagnosticOwnsFailure = false;
                            fmh.hostStarted = Time.realtimeSinceStartup;
                            fmh.notices = fmh.dhd;
                            // State -3 marks the protected region. Dispose calls fne only in -3 or
                            // 1..3, so abandoning the routine mid-run still restores the host.
                            fme = -3;
                            fnc = new Stack<IEnumerator>();
                            fnc.Push(fmh.dhe());
                            runNested = true;
                            break;
                        case 1:
                            fme = -3;
                            runNested = true;
                            break;
                        case 2:
                            fme = -3;
                            waitForCaptures = true;
                            break;
                        case 3:
                            fme = -3;
                            break;
                        case 4:
                            fme = -1;
                            // The holder was destroyed in fne on the previous frame, and Unity's
                            // overloaded == reports a destroyed object as null. So this check only
                            // passes one frame after Destroy, which is why state 4 is a separate
                            // yield.
                            fmh.proof.objectsDestroyed = (fmh.holder == null);
                            File.WriteAllText(fmi, JsonUtility.ToJson(fmh.proof, true));
                            // The proof is written before Require so that a failed run still
                            // leaves a complete file on disk. Require then fails the run if any
                            // restoration, guard or source check is false.
                            Campaign104Require(fmh.proof.completed && fmh.proof.restored && fmh.proof.objectsDestroyed && fmh.proof.existingSavesUnchanged && fmh.proof.sourceUnchanged && fmh.proof.copyMatched && fmh.proof.earnedBaselineMatched && fmh.proof.sourceJournalMatched && fmh.proof.excavationSourceFresh && fmh.proof.excavationFinalFresh && fmh.proof.journalNativeBackupMaintained, "host/source/input/object restoration; " + fmh.proof.error);
                            UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT104_OK: valid bounded diagnostic outcome=" + fmh.proof.outcome + " goalReached=" + fmh.proof.goalReached + " captures=" + fmh.proof.captureWritten);
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }
                    if (runNested)
                    {
                        while (fnc.Count > 0 && fnb == null)
                        {
                            object current = null;
                            bool moved = false;
                            try
                            {
                                // Only the top of the stack advances; an exhausted enumerator is
                                // popped and disposed so its finally blocks run, and the one below
                                // resumes on the next pass.
                                moved = fnc.Peek().MoveNext();
                                if (moved)
                                {
                                    current = fnc.Peek().Current;
                                }
                                else
                                {
                                    (fnc.Pop() as IDisposable)?.Dispose();
                                }
                            }
                            catch (Exception error)
                            {
                                // Any throw from a nested step ends the walk, not the host. The
                                // error is kept so restoration and the proof write still happen,
                                // and the trailing Require then reports it.
                                fnb = error;
                            }
                            if (fnb != null)
                            {
                                break;
                            }
                            if (!moved)
                            {
                                continue;
                            }
                            // A yielded IEnumerator is treated as a nested routine and driven
                            // inline on the stack rather than handed to Unity. Only non-enumerator
                            // values, such as null or yield instructions, leave this method.
                            IEnumerator nested = current as IEnumerator;
                            if (nested != null)
                            {
                                fnc.Push(nested);
                                continue;
                            }
                            fmf = current;
                            // State 1 resumes the stack walk on the next MoveNext, so the nested
                            // routine carries on from where it yielded.
                            fme = 1;
                            handled = true;
                            return true;
                        }
                        waitForCaptures = true;
                        if (fnb != null)
                        {
                            fmh.proof.outcome = "diagnostic-error";
                            // The host notice, save failure and operation are appended while the
                            // proof still holds them, so the error text names the step that was
                            // running when the throw happened.
                            fmh.proof.error = fnb.GetType().Name + ": " + fnb.Message + "; hostLastNotice=" + fmh.proof.lastNotice + " hostLastSaveFailure=" + fmh.proof.lastSaveFailureNotice + " hostOperation=" + fmh.proof.currentOperation;
                            if (fmh.fixture != null)
                            {
                                // This snapshot is taken before the services are disposed, so it
                                // shows the fixture state at the moment of failure. A summary
                                // report that carries its own evidence replaces it below.
                                fmh.proof.failureStateTiming = "Host failure after native API/diagnostic return, before host service disposal";
                                fmh.proof.failureStateJson = JsonUtility.ToJson(fmh.fixture.State);
                                fmh.proof.failureStatsJson = JsonUtility.ToJson(fmh.fixture.State.achievementStats);
                            }
                            if (File.Exists(fmh.summaryPath))
                            {
                                try
                                {
                                    // If the nested diagnostic already wrote failure evidence to
                                    // its summary, that evidence is preferred over the host
                                    // snapshot. A corrupt or unreadable summary only appends to
                                    // the error and never stops cleanup.
                                    global::AlbeTec.PortCampaignAudit104Probe.Report report = JsonUtility.FromJson<global::AlbeTec.PortCampaignAudit104Probe.Report>(File.ReadAllText(fmh.summaryPath));
                                    if (report != null && report.failureEvidence != null)
                                    {
                                        fmh.proof.failureEvidence = report.failureEvidence;
                                        fmh.proof.failureStateJson = report.failureStateJson;
                                        fmh.proof.failureStatsJson = report.failureStatsJson;
                                        fmh.proof.failureStateTiming = report.failureStateTiming;
                                    }
                                }
                                catch (global::System.Exception readError)
                                {
                                    fmh.proof.error = fmh.proof.error + "; summaryEvidenceRead=" + readError;
                                }
                            }
                            // Failure evidence is archived here only when neither the summary nor
                            // an earlier step provided it, and only when a fixture exists to
                            // archive.
                            if (fmh.proof.failureEvidence == null && fmh.fixture != null)
                            {
                                fmh.proof.failureEvidence = global::AlbeTec.PortCampaignAudit104Probe.ArchiveFailure(fmh.fixture, fmh.output, fmh.proof.currentOperation, fmh.proof.error, "Host failure before service disposal", "After native operation returned/threw, before diagnostic/service disposal");
                            }
                            // The rest of the stack is disposed from top to bottom so that inner
                            // finally blocks run. Exceptions thrown during disposal are swallowed
                            // so that one bad routine cannot block restoration.
                            while (fnc.Count > 0)
                            {
                                try
                                {
                                    (fnc.Pop() as global::System.IDisposable)?.Dispose();
                                }
                                catch (global::System.Exception)
                                {
                                }
                            }
                            // After a failure, pending captures get at most 5 seconds of real
                            // time, for example until started+5.0 s, before the host moves on. The
                            // success path sets no deadline, so this check relies on the field's
                            // default value there.
                            fnd = Time.realtimeSinceStartup + 5f;
                            waitForCaptures = true;
                        }
                    }
                    if (waitForCaptures)
                    {
                        // While captures are still pending and the deadline has not passed, yield
                        // null to wait one frame. State 2 comes back here and skips the nested
                        // walk.
                        if (fmh.pending > 0 && Time.realtimeSinceStartup < fnd)
                        {
                            fmf = null;
                            fme = 2;
                            handled = true;
                            return true;
                        }
                        // Requested screenshots are flushed once by yielding Flush(). State 3 then
                        // falls through to restoration. The batch is disposed only later, in fne,
                        // after its counts have been read.
                        if (fmh.batch != null && fmh.batch.Requested > 0)
                        {
                            fmf = fmh.batch.Flush();
                            fme = 3;
                            handled = true;
                            return true;
                        }
                    }
                    // Clearing the stack before fne means a later Dispose or MoveNext cannot walk
                    // finished routines again.
                    fnc = null;
                    fne();
                    fmf = null;
                    fme = 4;
                    handled = true;
                    return true;
                }
                finally
                {
                    // Dispose runs only when an exception escapes this method. Every normal exit
                    // sets handled first.
                    if (!handled)
                    {
                        ((global::System.IDisposable)this).Dispose();
                    }
                }
            }

            private void fne()
            {
                // fne is set to -1 first so that a Dispose raised during restoration does not run
                // it a second time.
                fme = -1;
                PortApp portApp = fmg;
                if (fmh.batch != null)
                {
                    // The counts are read before Dispose, and Error is read after it, so errors
                    // raised while disposing are also recorded.
                    fmh.proof.captureRequested = fmh.batch.Requested;
                    fmh.proof.captureWritten = fmh.batch.Written;
                    fmh.batch.Dispose();
                    if (!string.IsNullOrEmpty(fmh.batch.Error))
                    {
                        fmh.proof.captureError = fmh.batch.Error;
                    }
                }
                if (fmh.fixture != null)
                {
                    // The notice handler is detached before the services are disposed, so fixture
                    // notices raised during teardown no longer reach the proof.
                    fmh.fixture.Notice -= fmh.notices;
                    fmh.fixture.EndKeyboardMove();
                }
                fmh.trail?.Dispose();
                fmh.journal?.Dispose();
                fmh.legacy?.Dispose();
                // The original game and services are put back before CloseModal and ShowScreen, so
                // the screen rebuild binds to the real host and not to the fixture.
                portApp.game = fmh.original;
                portApp.legacyJourney = fmm;
                portApp.fieldJournal = fmn;
                portApp.excavation = fmo;
                portApp.fieldTrail = fmp;
                portApp.CloseModal();
                portApp.ShowScreen(fmh.oldScreen);
                portApp.lastLockedJournalNotice100 = fml;
                portApp.accessProfile81 = fmy;
                portApp.nextAccessRefresh81 = fmz;
                // The dictionary is cleared and refilled rather than replaced, so the instance
                // that other code holds stays the same one.
                portApp.previousAccess81.Clear();
                foreach (KeyValuePair<PortJourneyFeature, bool> item in fna)
                {
                    portApp.previousAccess81[item.Key] = item.Value;
                }
                fmh.original.enabled = fmq;
                portApp.enabled = fmr;
                portApp.isolatedPolicyInput = fms;
                if (portApp.desktopInput != null)
                {
                    portApp.desktopInput.enabled = fmt;
                }
                if (fmh.module != null)
                {
                    fmh.module.enabled = fmv;
                }
                if (fmh.ray != null)
                {
                    fmh.ray.enabled = fmw;
                }
                if (fmh.es != null)
                {
                    fmh.es.enabled = fmu;
                    fmh.es.sendNavigationEvents = fmx;
                    // The selection is restored only after the EventSystem is re-enabled and its
                    // navigation setting is put back.
                    fmh.es.SetSelectedGameObject(fmh.oldSelection);
                }
                if (fmh.holder != null)
                {
                    // Unity's Destroy takes effect at the end of the frame, so objectsDestroyed is
                    // checked in state 4 and not here.
                    UnityEngine.Object.Destroy(fmh.holder);
                }
                // These checks compare by reference: the very same game, State and service objects
                // must be back, and equal copies do not count.
                fmh.proof.stateRestored = (object.ReferenceEquals(portApp.game, fmh.original) && object.ReferenceEquals(fmh.original.State, fmj));
                fmh.proof.savePathRestored = fmh.original.SavePathOverride == fmk;
                fmh.proof.servicesRestored = (object.ReferenceEquals(portApp.legacyJourney, fmm) && object.ReferenceEquals(fmh.original.LegacyJourney, fmm) && object.ReferenceEquals(portApp.fieldJournal, fmn) && object.ReferenceEquals(portApp.excavation, fmo) && object.ReferenceEquals(portApp.fieldTrail, fmp));
                fmh.proof.screenRestored = (portApp.currentScreen == fmh.oldScreen && portApp.overlay == null);
                fmh.proof.enabledRestored = (fmh.original.enabled == fmq && portApp.enabled == fmr);
                fmh.proof.inputRestored = (portApp.isolatedPolicyInput == fms && (portApp.desktopInput == null || portApp.desktopInput.enabled == fmt) && (fmh.module == null || fmh.module.enabled == fmv) && (fmh.ray == null || fmh.ray.enabled == fmw) && (fmh.es == null || (fmh.es.enabled == fmu && fmh.es.sendNavigationEvents == fmx && fmh.es.currentSelectedGameObject == fmh.oldSelection)));
                List<string> list = Campaign104NormalSavePaths();
                // The saves are unchanged only when the set of normal save paths has the same
                // count as the guarded set, and every guarded file still exists with the same
                // SHA-256.
                fmh.proof.existingSavesUnchanged = (list.Count == fmh.proof.guardedSaves.Count && fmh.proof.guardedSaves.All(delegate (Campaign104SaveGuard file)
                {
                    return list.Contains(file.path) && ProgressionSha256(file.path) == file.sha256;
                }));
                // Exactly 8 guarded sources are expected, and each must pass the per-source check.
                fmh.proof.sourceUnchanged = (fmh.proof.sources.Count == 8 && fmh.proof.sources.All(fmh.dhk));
                fmh.proof.accessCacheRestored = (object.ReferenceEquals(portApp.accessProfile81, fmy) && portApp.nextAccessRefresh81 == fmz && portApp.previousAccess81.Count == fna.Count && fna.All(fmh.dhl));
                fmh.proof.journalNoticeRestored = portApp.lastLockedJournalNotice100 == fml;
                fmh.proof.restored = (fmh.proof.journalNoticeRestored && fmh.proof.accessCacheRestored && fmh.proof.stateRestored && fmh.proof.savePathRestored && fmh.proof.servicesRestored && fmh.proof.screenRestored && fmh.proof.enabledRestored && fmh.proof.inputRestored);
                // The proof is written here too, so the restoration results are on disk even if
                // state 4 is never reached.
                File.WriteAllText(fmi, JsonUtility.ToJson(fmh.proof, true));
                UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT104_RESTORED: " + fmh.proof.restored);
            }

            object global::System.Collections.Generic.IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return fmf;
                }
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            void global::System.Collections.IEnumerator.Reset()
            {
                throw new global::System.NotSupportedException();
            }

            object global::System.Collections.IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return fmf;
                }
            }
        }

        private sealed partial class qc : global::System.Collections.Generic.IEnumerator<object>, global::System.Collections.IEnumerator, global::System.IDisposable
        {
            private int fnf;

            private object fng;

            public PortApp fnh;

            public string directory;

            private gi fni;

            private string fnj;

            private PortState fnk;

            private string fnl;

            private string fnm;

            private PortFieldTrail fnn;

            private bool fno;

            private Button fnp;

            private PortLegacyJourney fnq;

            private PortFieldJournal fnr;

            private PortExcavation fns;

            private PortFieldTrail fnt;

            private bool fnu;

            private bool fnv;

            private bool fnw;

            private bool fnx;

            private bool fny;

            private bool fnz;

            private bool foa;

            private bool fob;

            private PortState foc;

            private float fod;

            private global::System.Collections.Generic.Dictionary<PortJourneyFeature, bool> foe;

            private global::System.Exception fof;

            private global::System.Collections.Generic.Stack<global::System.Collections.IEnumerator> fog;

            private float foh;

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            public qc(int state)
            {
                fnf = state;
            }

            [global::System.Diagnostics.DebuggerHiddenAttribute]
            void global::System.IDisposable.Dispose()
            {
                int state = fnf;
                // Dispose restores the host only from the protected states -3 and 1..3. Before
                // start (0) and after restoration (-1 or 4), nothing happens.
                if (state == -3 || (state >= 1 && state <= 3))
                {
                    foi();
                }
            }

            bool global::System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool runNested = false;
                    bool waitForCaptures = false;
                    switch (fnf)
                    {
                        case 0:
                            fnf = -1;
                            fni = new gi();
                            fni.dhs = fnh;
                            fni.output = Path.GetFullPath(directory);
                            Directory.CreateDirectory(fni.output);
                            fnj = Path.Combine(fni.output, "campaign-audit107-proof.json");
                            fni.summaryPath = Path.Combine(fni.output, "campaign-audit107-summary.json");
                            // This refuses to overwrite earlier audit107 proof or summary files in
                            // the same directory.
                            Campaign107Require(!File.Exists(fnj) && !File.Exists(fni.summaryPath), "refuse existing diagnostic overwrite");
                            fni.proof = new Campaign107HostProof
                            {
                                summary = fni.summaryPath
                            };
                            fni.original = fnh.game;
                            fnk = fni.original.State;
                            fnl = fni.original.SavePathOverride;
                            fni.oldScreen = fnh.currentScreen;
                            fnm = fnh.lastLockedJournalNotice100;
                            // The pending notice trail, its shown flag and the retry button are
                            // captured here as well. Whether they are put back and checked is
                            // decided by foi.
                            fnn = fnh.pendingNoticeTrail105;
                            fno = fnh.pendingNoticeShown105;
                            fnp = fnh.digTrailRetry105;
                            fnq = fnh.legacyJourney;
                            fnr = fnh.fieldJournal;
                            fns = fnh.excavation;
                            fnt = fnh.fieldTrail;
                            fnu = fni.original.enabled;
                            fnv = fnh.enabled;
                            fnw = fnh.isolatedPolicyInput;
                            fnx = (fnh.desktopInput != null && fnh.desktopInput.enabled);
                            fni.es = EventSystem.current;
                            fni.module = ((!(fni.es != null)) ? null : fni.es.GetComponent<StandaloneInputModule>());
                            fni.ray = fnh.canvas.GetComponent<GraphicRaycaster>();
                            fny = (fni.es != null && fni.es.enabled);
                            fnz = (fni.module != null && fni.module.enabled);
                            foa = (fni.ray != null && fni.ray.enabled);
                            fob = (fni.es != null && fni.es.sendNavigationEvents);
                            fni.oldSelection = ((!(fni.es != null)) ? null : fni.es.currentSelectedGameObject);
                            foc = fnh.accessProfile81;
                            fod = fnh.nextAccessRefresh81;
                            // The access cache is a value copy, kept so that restoration does not
                            // depend on the live dictionary that the run mutates.
                            foe = new Dictionary<PortJourneyFeature, bool>(fnh.previousAccess81);
                            fni.holder = null;
                            fni.fixture = null;
                            fni.legacy = null;
                            fni.journal = null;
                            fni.dig = null;
                            fni.trail = null;
                            fni.batch = null;
                            fni.pending = 0;
                            fof = null;
                            fni.diagnosticOwnsFailure = false;
                            fni.hostStarted = Time.realtimeSinceStartup;
                            fni.notices = fni.dhu;
                            // From here on, an abandoned enumerator restores the host through
                            // Dispose.
                            fnf = -3;
                            fog = new Stack<IEnumerator>();
                            fog.Push(fni.dhv());
                            runNested = true;
                            break;
                        case 1:
                            fnf = -3;
                            runNested = true;
                            break;
                        case 2:
                            fnf = -3;
                            waitForCaptures = true;
                            break;
                        case 3:
                            fnf = -3;
                            break;
                        case 4:
                            fnf = -1;
                            // The holder is tested a frame after Destroy, when Unity's == reports
                            // it as null.
                            fni.proof.objectsDestroyed = (fni.holder == null);
                            File.WriteAllText(fnj, JsonUtility.ToJson(fni.proof, true));
                            // The proof is written first, so a failing Require still leaves the
                            // full results on disk.
                            Campaign107Require(fni.proof.completed && fni.proof.restored && fni.proof.objectsDestroyed && fni.proof.existingSavesUnchanged && fni.proof.sourceUnchanged && fni.proof.copyMatched && fni.proof.earnedBaselineMatched && fni.proof.sourceJournalMatched && fni.proof.excavationSourceFresh && fni.proof.excavationFinalFresh && fni.proof.journalNativeBackupMaintained, "host/source/input/object restoration; " + fni.proof.error);
                            UnityEngine.Debug.Log("PORT_CAMPAIGN_AUDIT107_OK: valid bounded diagnostic outcome=" + fni.proof.outcome + " goalReached=" + fni.proof.goalReached + " captures=" + fni.proof.captureWritten);
                            handled = true;
                            return false;
                        default:
                            handled = true;
                            return false;
                    }
                    if (runNested)
                    {
                        while (fog.Count > 0 && fof == null)
                        {
                            object current = null;
                            bool moved = false;
                            try
                            {
                                // This is the same stack-driven walk as above: exhausted routines
                                // are popped and disposed, and a yielded IEnumerator is pushed and
                                // driven inline.
                                moved = fog.Peek().MoveNext();
                                if (moved)
                                {
                                    current = fog.Peek().Current;
                                }
                                else
                                {
                                    (fog.Pop() as IDisposable)?.Dispose();
                                }
                            }
                            catch (Exception error)
                            {
                                // The exception is captured, not rethrown, so cleanup and the
                                // proof write always follow.
                                fof = error;
                            }
                            if (fof != null)
                            {
                                break;
                            }
                            if (!moved)
                            {
                                continue;
                            }
                            IEnumerator nested = current as IEnumerator;
                            if (nested != null)
                            {
                                fog.Push(nested);
                                continue;
                            }
                            fng = current;
                            fnf = 1;
                            handled = true;
                            return true;
                        }
                        waitForCaptures = true;
                        if (fof != null)
                        {
                            fni.proof.outcome = "diagnostic-error";
                            fni.proof.error = fof.GetType().Name + ": " + fof.Message + "; hostLastNotice=" + fni.proof.lastNotice + " hostLastSaveFailure=" + fni.proof.lastSaveFailureNotice + " hostOperation=" + fni.proof.currentOperation;
                            if (fni.fixture != null)
                            {
                                fni.proof.failureStateTiming = "Host failure after native API/diagnostic return, before host service disposal";
                                // This snapshot is taken before the services are disposed, and
                                // evidence from the summary takes precedence over it.
                                fni.proof.failureStateJson = JsonUtility.ToJson(fni.fixture.State);
                                fni.proof.failureStatsJson = JsonUtility.ToJson(fni.fixture.State.achievementStats);
                            }
                            if (File.Exists(fni.summaryPath))
                            {
                                try
                                {
                                    global::AlbeTec.PortCampaignAudit107Probe.Report report = JsonUtility.FromJson<global::AlbeTec.PortCampaignAudit107Probe.Report>(File.ReadAllText(fni.summaryPath));
                                    if (report != null && report.failureEvidence != null)
                                    {
                                        fni.proof.failureEvidence = report.failureEvidence;
                                        fni.proof.failureStateJson = report.failureStateJson;
                                        fni.proof.failureStatsJson = report.failureStatsJson;
                                        fni.proof.failureStateTiming = report.failureStateTiming;
                                    }
                                }
                                catch (global::System.Exception readError)
                                {
                                    fni.proof.error = fni.proof.error + "; summaryEvidenceRead=" + readError;
                                }
                            }
                            if (fni.proof.failureEvidence == null && fni.fixture != null)
                            {
                                fni.proof.failureEvidence = global::AlbeTec.PortCampaignAudit107Probe.ArchiveFailure(fni.fixture, fni.output, fni.proof.currentOperation, fni.proof.error, "Host failure before service disposal", "After native operation returned/threw, before diagnostic/service disposal");
                            }
                            while (fog.Count > 0)
                            {
                                try
                                {
                                    (fog.Pop() as global::System.IDisposable)?.Dispose();
                                }
                                catch (global::System.Exception)
                                {
                                }
                            }
                            // After a failure, captures are given at most 5 real seconds to
                            // finish.
                            foh = Time.realtimeSinceStartup + 5f;
                            waitForCaptures = true;
                        }
                    }
                    if (waitForCaptures)
                    {
                        if (fni.pending > 0 && Time.realtimeSinceStartup < foh)
                        {
                            fng = null;
                            fnf = 2;
                            handled = true;
                            return true;
                        }
                        if (fni.batch != null && fni.batch.Requested > 0)
                        {
                            // The batch is flushed once, and state 3 then goes straight to
                            // restoration.
                            fng = fni.batch.Flush();
                            fnf = 3;
                            handled = true;
                            return true;
                        }
                    }
                    fog = null;
                    foi();
                    fng = null;
                    fnf = 4;
                    handled = true;
                    return true;
                }
                finally
                {
                    if (!handled)
                    {
                        ((global::System.IDisposable)this).Dispose();
                    }
                }
            }
        }
    }
}
