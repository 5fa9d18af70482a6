// The state half of FirstReward178ProbeRoutine (PortApp.FirstReward178Probe.cs), the FirstReward178 host iterator: its step and current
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
        /// <summary>
        /// Hands back a new routine at step 0 holding this app and the output directory; nothing
        /// runs until a caller first calls MoveNext on it.
        /// </summary>
        private IEnumerator RunFirstReward178Probe(string directory)
        {
            return new FirstReward178ProbeRoutine(0) { app = this, directory = directory };
        }

        sealed partial class FirstReward178ProbeRoutine
        {
            /// <summary>
            /// state is the step the routine resumes at and current is the value it last yielded;
            /// app and directory are set only from outside, through the initializer in
            /// RunFirstReward178Probe.
            /// </summary>
            int state; object current; public PortApp app; public string directory;
            FirstReward178Session session; string proofPath;
            /// <summary>
            /// The old* fields keep the host's notice, its panel, text and active flags as they
            /// were before the run, while createdNotice and createdNoticePanel are held apart from
            /// them.
            /// </summary>
            Text oldNotice; PortShape oldNoticePanel; string oldNoticeText; bool oldNoticeActive; bool oldNoticePanelActive; GameObject createdNotice; GameObject createdNoticePanel;
            /// <summary>
            /// The host's live state object is kept by reference, and also as JSON, beside its save
            /// path.
            /// </summary>
            PortState oldState; string oldStateJson; string oldSavePath; string oldResultRosterIdentity;
            PortLegacyJourney oldLegacyJourney; PortFieldJournal oldFieldJournal; PortExcavation oldExcavation; PortFieldTrail oldFieldTrail;
            bool oldGameEnabled; bool oldAppEnabled; bool oldIsolatedPolicyInput; bool oldDesktopInputEnabled; string oldLockedJournalNotice; PortFieldTrail oldPendingNoticeTrail; bool oldPendingNoticeShown; Button oldDigTrailRetry;
            PortState oldAccessProfile; float oldNextAccessRefresh; Dictionary<PortJourneyFeature, bool> oldPreviousAccess;
            PortGame oldOnboardingSource; PortState oldOnboardingState; PortBrisatoGuideView oldOnboardingBrisato; RectTransform oldOnboardingCoach;
            Text oldOnboardingCoachHeading; Text oldOnboardingCoachBody; Text oldOnboardingCoachStatus; Text oldOnboardingSaveStatus; Button oldOnboardingCoachAction; List<Button> oldOnboardingButtons;
            bool oldOnboardingArrival; bool oldOnboardingSessionDismissed; bool oldOnboardingCoaching; bool oldOnboardingSkipFailed; bool oldOnboardingRetryPractice; bool oldOnboardingHunted; bool oldOnboardingMoved; bool oldOnboardingFired; bool oldOnboardingKilled; bool oldOnboardingBossSeen; bool oldOnboardingWon; bool oldOnboardingReturned;
            Vector2 oldOnboardingCombatOrigin; int oldOnboardingStartMoves; int oldOnboardingConsumedFrame; int oldOnboardingGoal; int oldOnboardingPage; float oldOnboardingNextRefresh;
            PortTutorialPhase132 oldTutorialCardPhase; bool oldTutorialDialogue; bool oldTutorialPendingStart;
            bool oldEventSystemEnabled; bool oldModuleEnabled; bool oldRaycasterEnabled; bool oldSendNavigationEvents;
            /// <summary>
            /// failure keeps an exception caught during the run, and resultFrame keeps a frame
            /// number for the result.
            /// </summary>
            Exception failure; int resultFrame;
            Text oldFrostStatus; bool oldFrostFocused; bool oldFrostPaused; Button oldHuntReportEntry; bool oldHasHuntReport; PortHuntReport124 oldHuntReport;
            float oldNextRefresh; float oldNoticeExpiry; Stack<IEnumerator> nestedRoutines; float drainDeadline;

            /// <summary>
            /// Sets only the starting step; RunFirstReward178Probe always passes 0.
            /// </summary>
            public FirstReward178ProbeRoutine(int state) { this.state = state; }
            /// <summary>
            /// Both Current accessors read the same field, so generic and non-generic callers see
            /// the same yielded value.
            /// </summary>
            object IEnumerator<object>.Current { get { return current; } }
            object IEnumerator.Current { get { return current; } }
            /// <summary>
            /// The routine cannot be rewound; running it again needs a new instance from
            /// RunFirstReward178Probe.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Dispose does no work, so restoring the saved host values has to happen inside the
            /// routine's own steps.
            /// </summary>
            void IDisposable.Dispose() { }
        }
    }
}
