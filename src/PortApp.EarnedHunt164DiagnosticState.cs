// The state half of qk (PortApp.EarnedHunt164Diagnostic.cs), the EarnedHunt164 host iterator that RunEarnedHunt164Probe
// (PortApp.ProbeEntries.cs) creates: its step and current value, the app and output directory it was
// created with, its run closure hv (PortApp.EarnedHunt164Run.cs) and the host values it saves before the run
// and restores after it.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        sealed partial class qk
        {
            int fxs; object fxt; public PortApp fxu; public string directory;
            hv fxv; string fxw;
            Text fxx; PortShape fxy; string fxz; bool fya; bool fyb; GameObject fyc; GameObject fyd;
            PortState fye; string fyf; string fyg; string fyh;
            PortLegacyJourney fyi; PortFieldJournal fyj; PortExcavation fyk; PortFieldTrail fyl;
            bool fym; bool fyn; bool fyo; bool fyp; string fyq; PortFieldTrail fyr; bool fys; Button fyt;
            PortState fyu; float fyv; Dictionary<PortJourneyFeature, bool> fyw;
            PortGame fyx; PortState fyy; PortBrisatoGuideView fyz; RectTransform fza;
            Text fzb; Text fzc; Text fzd; Text fze; Button fzf; List<Button> fzg;
            bool fzh; bool fzi; bool fzj; bool fzk; bool fzl; bool fzm; bool fzn; bool fzo; bool fzp; bool fzq; bool fzr; bool fzs;
            Vector2 fzt; int fzu; int fzv; int fzw; int fzx; float fzy;
            PortTutorialPhase132 fzz; bool gaa; bool gab;
            bool gac; bool gad; bool gae; bool gaf;
            Exception gag;
            Text gah; bool gai; bool gaj; Button gak; bool gal; PortHuntReport124 gam;
            float gan; float gao; Stack<IEnumerator> gaq; float gar;

            public qk(int state) { fxs = state; }
            object IEnumerator<object>.Current { get { return fxt; } }
            object IEnumerator.Current { get { return fxt; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
        }
    }
}
