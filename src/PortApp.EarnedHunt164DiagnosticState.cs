// The state half of EarnedHunt164HostRoutine (PortApp.EarnedHunt164Diagnostic.cs), the EarnedHunt164 host iterator that RunEarnedHunt164Probe
// (PortApp.ProbeEntries.cs) creates: its step and current value, the app and output directory it was
// created with, its run closure Hunt164Session (PortApp.EarnedHunt164Run.cs) and the host values it saves before the run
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
        sealed partial class EarnedHunt164HostRoutine
        {
            /// <summary>
            /// state is the iterator's step counter and is set only by the constructor here;
            /// current is the value that both Current getters hand back. app and directory are
            /// public fields, so whoever builds the routine sets them after construction rather
            /// than through the constructor.
            /// </summary>
            int state; object current; public PortApp app; public string directory;
            /// <summary>
            /// run is the Hunt164Session closure that carries the hunt's own state; proofPath stays
            /// separate from the host values saved below.
            /// </summary>
            Hunt164Session run; string proofPath;
            /// <summary>
            /// The notice text and notice panel references are kept together with their text and
            /// active flags, so each can be put back exactly as found once the run ends.
            /// </summary>
            Text savedNotice; PortShape savedNoticePanel; string savedNoticeText; bool noticeWasActive; bool noticePanelWasActive; GameObject discardedNoticeObject; GameObject discardedNoticePanelObject;
            /// <summary>
            /// These fields capture the host's live profile: its state object, that state as JSON,
            /// its save path and roster identity.
            /// </summary>
            PortState savedState; string savedStateJson; string savedSavePath; string savedRosterIdentity;
            PortLegacyJourney savedLegacyJourney; PortFieldJournal savedFieldJournal; PortExcavation savedExcavation; PortFieldTrail savedFieldTrail;
            bool gameWasEnabled; bool appWasEnabled; bool wasIsolatedPolicyInput; bool desktopInputWasEnabled; string savedLockedJournalNotice; PortFieldTrail savedPendingNoticeTrail; bool savedPendingNoticeShown; Button savedDigTrailRetry;
            /// <summary>
            /// savedAccess is a dictionary rather than a single flag, so every feature's access
            /// value is kept together with its key.
            /// </summary>
            PortState savedAccessProfile; float savedAccessRefresh; Dictionary<PortJourneyFeature, bool> savedAccess;
            PortGame savedOnboardingSource; PortState savedOnboardingState; PortBrisatoGuideView savedOnboardingBrisato; RectTransform savedOnboardingCoach;
            Text savedOnboardingCoachHeading; Text savedOnboardingCoachBody; Text savedOnboardingCoachStatus; Text savedOnboardingSaveStatus; Button savedOnboardingCoachAction; List<Button> savedOnboardingButtons;
            /// <summary>
            /// Each onboarding progress flag has its own saved copy, so every one of them can be
            /// put back one by one after the run.
            /// </summary>
            bool savedOnboardingArrival; bool savedOnboardingSessionDismissed; bool savedOnboardingCoaching; bool savedOnboardingSkipFailed; bool savedOnboardingRetryPractice; bool savedOnboardingHunted; bool savedOnboardingMoved; bool savedOnboardingFired; bool savedOnboardingKilled; bool savedOnboardingBossSeen; bool savedOnboardingWon; bool savedOnboardingReturned;
            Vector2 savedOnboardingCombatOrigin; int savedOnboardingStartMoves; int savedOnboardingConsumedFrame; int savedOnboardingGoal; int savedOnboardingPage; float savedOnboardingNextRefresh;
            PortTutorialPhase132 savedTutorialCardPhase; bool savedTutorialDialogue; bool savedTutorialPendingStart;
            bool eventSystemWasEnabled; bool moduleWasEnabled; bool raycasterWasEnabled; bool navigationWasSent;
            /// <summary>
            /// failure holds an exception instance, so an error can be kept as a value instead of
            /// only being thrown.
            /// </summary>
            Exception failure;
            Text savedFrostStatus; bool savedFrostFocused; bool savedFrostPaused; Button savedHuntReportEntry; bool hadSavedHuntReport; PortHuntReport124 savedHuntReport;
            /// <summary>
            /// nestedRoutines is a stack, so the enumerator pushed last is the first one popped.
            /// </summary>
            float savedNextRefresh; float savedNoticeExpiry; Stack<IEnumerator> nestedRoutines; float drainDeadline;

            /// <summary>
            /// The constructor stores only the step; every other field keeps its default (null,
            /// false or 0) until it is assigned.
            /// </summary>
            public EarnedHunt164HostRoutine(int state) { this.state = state; }
            /// <summary>
            /// The generic and non-generic Current both return the same field, so either kind of
            /// caller sees the same yielded value.
            /// </summary>
            object IEnumerator<object>.Current { get { return current; } }
            object IEnumerator.Current { get { return current; } }
            /// <summary>
            /// A routine cannot be rewound: Reset always throws NotSupportedException, so a fresh
            /// run needs a new instance.
            /// </summary>
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Dispose does nothing here, so disposing the routine part way through neither stops
            /// the run nor restores any saved value.
            /// </summary>
            void IDisposable.Dispose() { }
        }
    }
}
