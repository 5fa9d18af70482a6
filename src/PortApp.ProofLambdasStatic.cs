// The static half of dg (PortApp.ProofLambdas.cs): its shared instance, the cached delegates the
// Localization142 iterators use (PortApp.Localization142Steps.cs), and the Camp194 scenario switch predicates
// (PortApp.Camp194.cs).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class dg
        {
            public static readonly dg avy = new dg();
            public static Func<Vector3, bool> bol;
            public static Func<char, bool> bom;
            public static Func<Button, bool> bon;
            public static Func<Button, bool> boo;

            internal bool bxs(string arg) { return arg == "-portIcon195"; }
            internal bool bxt(string arg) { return arg == "-portScene196"; }
            internal bool bxu(string arg) { return arg == "-portProgression197"; }
            internal bool bxv(string arg) { return arg == "-portJourneyChanges198"; }
            internal bool bxw(string arg) { return arg == "-portPlaytest199"; }
            internal bool bxx(string arg) { return arg == "-portOpening200"; }
            internal bool bxy(string arg) { return arg == "-portPlayability201"; }
            internal bool bxz(string arg) { return arg == "-portPrizes202"; }
            internal bool bya(string arg) { return arg == "-portGuardians203"; }
        }
    }
}
