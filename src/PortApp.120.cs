// PortApp members that part F (PortApp.102 to PortApp.115, the display 119 files and PortApp.UI)
// calls and that were defined nowhere: the Run…Probe entries SmokeRun selects for bodies in these
// files, and the entries for the display 119, early build 179, earned hunt 164 and earned weapon
// 168 scopes, which lead to the game's own drivers of those runs.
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
            yield return RunDisplay119Qa(directory);
        }

        private IEnumerator RunEarlyBuild179Probe(string directory)
        {
            yield return Early179Diagnostic(directory);
        }

        private IEnumerator RunEarnedHunt164Probe(string directory)
        {
            qk run = new qk(0);
            run.fxu = this;
            run.directory = directory;
            return run;
        }

        private IEnumerator RunEarnedWeapon168Probe(string directory)
        {
            yield return DiagnoseEarnedWeaponPass168(directory);
        }
    }
}
