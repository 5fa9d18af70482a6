// Code of another program that was mixed into Early179Diagnostic (PortApp.Early179Diagnostic.cs): three event
// handlers of a combat fixture with rooms, waves, a difficulty move speed and creature models,
// recording only on "hunt" and "fixture" screens. None of those members or screens exists in
// this game and they cannot be worked out from their callers, so these lines stay out of the
// build; Early179Diagnostic hands the handlers of EarlyBuildRun (PortApp.EarlyBuild179Session.cs) to the run.
using System;
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
public sealed partial class PortApp : MonoBehaviour
{
    private IEnumerator Early179Diagnostic(string directory)
    {
        // Notices are recorded only while the hunt or fixture screen is showing. A null message is
        // stored as an empty lastNotice but is not added to the list.
        Action<string> notices = message => { if (currentScreen == "hunt" || currentScreen == "fixture") { p.lastNotice = message ?? ""; if (!string.IsNullOrEmpty(message)) p.notices.Add(message); } };
        // The phase is elapsed time in move intervals of 60 / moveSpeed. For example, with
        // moveSpeed 120 and Elapsed 3, the phase is 3 / 0.5 = "6.00", followed by the room and
        // wave.
        Action<string> combat = event_ => { p.combatEventCount++; if (fixture != null && fixture.State.inCombat) p.duringPhases.Add((fixture.Elapsed / (float)(60.0 / fixture.Difficulty.moveSpeed)).ToString("0.00") + ":" + fixture.RoomIndex + ":" + fixture.WaveIndex); };
        // HashSet.Add returns false on a repeat id, so each creature is counted once. A kill
        // counts only while the fixture is in combat.
        Action<PortEnemy, bool> creature = (creature_, counted) => { if (creature_ != null) { if (p.created.Add(creature_.StableId)) { p.createdModels.Add(creature_.Model); } if (counted && fixture != null && fixture.State.inCombat && p.killed.Add(creature_.StableId)) p.killedModels.Add(creature_.Model); } };
    }
}
}
