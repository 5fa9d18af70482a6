// The closure Tutorial132Session of RunTutorialPractice132Isolated (PortApp.TutorialPractice132.cs): the run's fields, its
// notice/combat/log handlers, the access-cache comparison, and RunPractice, the practice body.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Application = UnityEngine.Application;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class Tutorial132Session
        {
            /// <summary>
            /// Owning app instance that AccessUnchanged reads the previous access cache from.
            /// </summary>
            public PortApp app;
            public Tutorial132Proof p;
            public string output;
            /// <summary>
            /// Time.realtimeSinceStartup when the run began; OnNotice and OnCombat stamp entries
            /// relative to it, and CheckHealth132 derives the wall seconds from it.
            /// </summary>
            public float started;
            public PortGame original;
            public string oldScreen;
            public PortTutorialPractice132 oldTutorial;
            public RectTransform oldTutorialCard;
            public EventSystem es;
            public StandaloneInputModule module;
            public GraphicRaycaster ray;
            public GameObject oldSelection;
            public GameObject holder;
            public PortGame fixture;
            public PortLegacyJourney legacy;
            public PortFieldJournal journal;
            public PortExcavation dig;
            public PortFieldTrail trail;
            public PortQaFrameCapture captures;
            public bool bound;
            /// <summary>
            /// Stays -1 until OnCombat sees a boss victory or a death; after that it holds the
            /// frame of the latest such event.
            /// </summary>
            public int resultFrame = -1;
            public Action<string> notices;
            public Action<string> combat;
            public Application.LogCallback logger;

            internal void OnNotice(string message)
            {
                // Each notice is stored as "frame|seconds|message", for example "812|3.25|Saved".
                // A null message is still recorded with an empty text but is never counted as a
                // save failure.
                p.lastNotice = message;
                p.notices.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + message);
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            /// <summary>
            /// Counts the native lifecycle events; a boss victory or a death marks the result
            /// frame that the drain wait after the run depends on.
            /// </summary>
            internal void OnCombat(string evt)
            {
                // Events that match none of the names below are only recorded and change no
                // counter.
                p.events.Add(Time.frameCount + "|" + (Time.realtimeSinceStartup - started) + "|" + evt);
                if (evt == "Start") p.nativeStarts++;
                if (evt == "Exit") p.nativeExits++;
                if (evt == "BossSpawn") p.bossSpawns++;
                if (evt == "BossVictory") { p.nativeVictories++; resultFrame = Time.frameCount; }
                if (evt == "Death") { p.nativeDeaths++; resultFrame = Time.frameCount; }
            }

            /// <summary>
            /// Only LogType.Exception is counted; errors, warnings and asserts pass through. Each
            /// counted exception also makes CheckHealth132 stop the run at the next settled frame.
            /// </summary>
            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) { p.runtimeExceptions++; p.events.Add("Exception:" + message + " " + stack); }
            }

            internal IEnumerator RunPractice()
            {
                // Returns the iterator without running it, so no practice step happens until the
                // caller iterates it, for example through StartCoroutine.
                return Tutorial132Practice();
            }

            /// <summary>
            /// True only when the cached value equals the entry's value, so an entry (feature,
            /// true) against a cached false counts as changed.
            /// </summary>
            internal bool AccessUnchanged(KeyValuePair<PortJourneyFeature, bool> entry)
            {
                // A feature missing from the live cache counts as changed.
                return app.previousAccess81.TryGetValue(entry.Key, out bool previous) && previous == entry.Value;
            }
        }
    }
}
