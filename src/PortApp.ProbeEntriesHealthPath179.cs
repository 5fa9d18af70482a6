// PortApp members that the probe runs call and that were defined
// nowhere: the Run…Probe entries SmokeRun selects and the small helpers their bodies share.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private IEnumerator RunFocusHunt112Probe(string directory)
        {
            yield return RunFocusHunt112Proof(directory);
        }

        private IEnumerator RunPostgame110Probe(string directory)
        {
            yield return Postgame110Proof(directory);
        }

        private IEnumerator RunCampaignAudit101Probe(string directory)
        {
            return new Campaign101HostRoutine(0) { host = this, directory = directory };
        }

        private IEnumerator RunCampaignAudit103Probe(string directory)
        {
            return new Campaign103HostRoutine(0) { host = this, directory = directory };
        }

        private IEnumerator RunCampaignAudit104Probe(string directory)
        {
            return new Campaign104HostRoutine(0) { host = this, directory = directory };
        }

        private IEnumerator RunCampaignAudit107Probe(string directory)
        {
            return new Campaign107HostRoutine(0) { host = this, directory = directory };
        }

        private IEnumerator RunBuildChoice140Probe(string directory)
        {
            yield return RunBuildChoice140(directory);
        }

        private static void Build140Require(bool yes, string reason)
        {
            if (!yes) throw new InvalidOperationException("PORT_BUILD_CHOICE140_FAILED: " + reason);
        }

        static List<string> Campaign101NormalSavePaths()
        {
            return Campaign107NormalSavePaths();
        }

        static void Campaign101Require(bool yes, string why)
        {
            if (!yes) throw new InvalidOperationException("PORT_CAMPAIGN_AUDIT101_FAILED: " + why);
        }

        private static void Localization142Require(bool yes, string why)
        {
            RequireLocalization142(yes, why);
        }

        private static void TextRender161Require(bool ok, string reason)
        {
            RequireNativeTextRender161(ok, reason);
        }

        /// <summary>
        /// One settled frame with the canvas layout rebuilt.
        /// </summary>
        private static IEnumerator SettleCanvasFrame()
        {
            return SettleCanvases();
        }

        /// <summary>
        /// The profile the health path card was built for.
        /// </summary>
        private string HealthPathProfile179()
        {
            return game.ProfileSavePath;
        }

        /// <summary>
        /// The next node still missing on the tree path from the root to Vitality III; once the
        /// whole path is owned, Vitality III itself.
        /// </summary>
        private string HealthPathTarget179()
        {
            const string goal = "maxHealth3";
            var path = new List<string> { goal };
            for (string id = goal; ;)
            {
                var parent = PortCatalog.MainTree.FirstOrDefault(node => node.connections.Contains(id));
                if (parent == null || path.Contains(parent.id)) break;
                path.Insert(0, parent.id); id = parent.id;
            }
            return path.FirstOrDefault(id => game.Level(id) == 0) ?? goal;
        }

        /// <summary>
        /// The card acts only on the idle camp tree of a journey, outside combat.
        /// </summary>
        private bool HealthPathContext179()
        {
            return currentScreen == "skillTree" && overlay == null && game.IsJourney && !game.State.inCombat;
        }

        private bool ShowHealthPath179(string target)
        {
            if (target != HealthPathTarget179()) return false;
            OpenTreeInspector(target, false, true);
            return inspectedNodeId == target;
        }

        /// <summary>
        /// No canvas group above the control hides it or blocks its input.
        /// </summary>
        private static bool HealthPathGroups179(Transform control)
        {
            return !control.GetComponentsInParent<CanvasGroup>().Any(g => g.alpha < .99f || !g.interactable || !g.blocksRaycasts);
        }
    }
}
