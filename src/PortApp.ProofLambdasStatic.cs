// The static half of ProofLambdas (PortApp.ProofLambdas.cs): its shared instance, the cached delegates the
// Localization142 iterators use (PortApp.Localization142Steps.cs), and the Camp194 scenario switch predicates
// (PortApp.Camp194.cs).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class ProofLambdas
        {
            /// <summary>
            /// The one shared instance of ProofLambdas; the switch predicates below are instance
            /// members, so they are called through an instance like this one.
            /// </summary>
            public static readonly ProofLambdas avy = new ProofLambdas();
            /// <summary>
            /// These static delegates start as null, and invoking one before it is assigned throws
            /// a NullReferenceException.
            /// </summary>
            public static Func<Vector3, bool> isOnScreen;
            public static Func<char, bool> isCjkGlyph;
            public static Func<Button, bool> isLanguageOption;
            public static Func<Button, bool> isMarkedOption;

            /// <summary>
            /// Each predicate is an exact, case-sensitive ordinal comparison with one switch, so
            /// "-PortIcon195" or a switch with a value joined to it returns false.
            /// </summary>
            internal bool IsIcon195Switch(string arg) { return arg == "-portIcon195"; }
            internal bool IsScene196Switch(string arg) { return arg == "-portScene196"; }
            internal bool IsProgression197Switch(string arg) { return arg == "-portProgression197"; }
            internal bool IsJourneyChanges198Switch(string arg) { return arg == "-portJourneyChanges198"; }
            internal bool IsPlaytest199Switch(string arg) { return arg == "-portPlaytest199"; }
            internal bool IsOpening200Switch(string arg) { return arg == "-portOpening200"; }
            internal bool IsPlayability201Switch(string arg) { return arg == "-portPlayability201"; }
            internal bool IsPrizes202Switch(string arg) { return arg == "-portPrizes202"; }
            internal bool IsGuardians203Switch(string arg) { return arg == "-portGuardians203"; }
        }
    }
}
