// The state half of qq (PortApp.FirstReward178Probe.cs), the FirstReward178 host iterator: its step and current
// value, the app and output directory it was created with, the host values it saves before the
// run and restores after it, and the creator RunFirstReward178Probe.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunFirstReward178Probe(string directory)
        {
            return new qq(0) { ghu = this, directory = directory };
        }

        sealed partial class qq
        {
            int ghs; object ght; public PortApp ghu; public string directory;
            je ghv; string ghw;
            Text ghx; PortShape ghy; string ghz; bool gia; bool gib; GameObject gic; GameObject gid;
            PortState gie; string gif; string gig; string gih;
            PortLegacyJourney gii; PortFieldJournal gij; PortExcavation gik; PortFieldTrail gil;
            bool gim; bool gin; bool gio; bool gip; string giq; PortFieldTrail gir; bool gis; Button git;
            PortState giu; float giv; Dictionary<PortJourneyFeature, bool> giw;
            PortGame gix; PortState giy; PortBrisatoGuideView giz; RectTransform gja;
            Text gjb; Text gjc; Text gjd; Text gje; Button gjf; List<Button> gjg;
            bool gjh; bool gji; bool gjj; bool gjk; bool gjl; bool gjm; bool gjn; bool gjo; bool gjp; bool gjq; bool gjr; bool gjs;
            Vector2 gjt; int gju; int gjv; int gjw; int gjx; float gjy;
            PortTutorialPhase132 gjz; bool gka; bool gkb;
            bool gkc; bool gkd; bool gke; bool gkf;
            Exception gkg; int gkh;
            Text gki; bool gkj; bool gkk; Button gkl; bool gkm; PortHuntReport124 gkn;
            float gko; float gkp; Stack<IEnumerator> gkq; float gkr;

            public qq(int state) { ghs = state; }
            object IEnumerator<object>.Current { get { return ght; } }
            object IEnumerator.Current { get { return ght; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
        }
    }
}
