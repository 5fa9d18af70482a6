// PortApp members that the probe runs, the display 119 files and the earned weapon 168 run call: the
// Run…Probe entries SmokeRun selects for bodies in these files, the entries for the early build
// 179, earned hunt 164 and earned weapon 168 scopes, which lead to the game's own drivers of those
// runs, and the display 119 entry, which fails: that run is not in this build.
using System.Collections;
using UnityEngine;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunLanguageManual150Probe()
        {
            yield return RunLanguageManual150Proof();
        }

        private IEnumerator RunTutorialPractice132Probe(string directory)
        {
            yield return RunTutorialPractice132Isolated(directory);
        }

        private IEnumerator RunDisplay119Probe(string directory)
        {
            RequireDisplay119(false, "the display 119 QA run is not in this build (RunDisplay119Qa, PortApp.Display119Qa.cs: its steps are lost); no proof written to " + directory);
            yield break;
        }

        private IEnumerator RunEarlyBuild179Probe(string directory)
        {
            yield return Early179Diagnostic(directory);
        }

        private IEnumerator RunEarnedHunt164Probe(string directory)
        {
            EarnedHunt164HostRoutine run = new EarnedHunt164HostRoutine(0);
            run.app = this;
            run.directory = directory;
            return run;
        }

        private IEnumerator RunEarnedWeapon168Probe(string directory)
        {
            yield return DiagnoseEarnedWeaponPass168(directory);
        }
    }
}
