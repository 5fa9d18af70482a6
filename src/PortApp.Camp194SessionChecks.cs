using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace AlbeTec
{
    public sealed partial class PortApp : MonoBehaviour
    {
        private sealed partial class ev
        {
            internal void dbk(PortOrbital weapon, PortProjectile shot)
            {
                // Marks proof of the bought weapon on any shot from it, whatever the progression
                // setting.
                if (useNewWeapon && shot.weaponId == proof.purchased) proof.ownShot = true;
                if (!progression || shot.weaponId != "sword")
                    return;
                // Level 2 and level 3 each keep only the first damage seen, with 0 meaning nothing
                // recorded yet. A shot that deals 0 damage therefore leaves the slot open for the
                // next shot. The level is read when each shot lands, so a strike that lands after
                // an upgrade counts toward the new level.
                if (dbe.game.Level("sword") == 2 && proof.weakStrike == 0f)
                    proof.weakStrike = shot.damage;
                if (dbe.game.Level("sword") == 3 && proof.strongStrike == 0f)
                    proof.strongStrike = shot.damage;
            }
            [System.Runtime.CompilerServices.IteratorStateMachineAttribute(typeof(xl))]
            internal System.Collections.IEnumerator dbl(string name)
            {
                xl iterator = new xl(0) { jlg = this, name = name };
                return iterator;
            }
            internal System.Collections.IEnumerator dbm(int index)
            {
                // Waits for the end of the frame so the capture includes everything rendered this
                // frame.
                yield return new WaitForEndOfFrame();
                // The frame name is used both as the file name under the output folder and as the
                // label for the check.
                NeedCamp194(capture.Capture(Path.Combine(proof.output, proof.frames[index])), proof.frames[index]);
            }
            internal void dbn()
            {
                // Collects at the recorded position of each loot item rather than handing over the
                // item itself.
                for (int index = 0; index < dbe.game.GroundLoot.Count; index++)
                {
                    UnityEngine.Vector2 position = dbe.game.GroundLoot[index].Position;
                    dbe.game.CollectGroundLoot(position.x, position.y);
                }
            }
            [System.Runtime.CompilerServices.IteratorStateMachineAttribute(typeof(xk))]
            internal System.Collections.IEnumerator dbo()
            {
                xk iterator = new xk(0) { jkc = this };
                return iterator;
            }
            internal bool dbp()
            {
                return !dbe.OnboardingConsumesEscape81
                    && dbe.onboardingLease81 == null;
            }
            internal bool dbq()
            {
                return dbe.game.State.inCombat
                    && dbe.currentScreen == "combat";
            }
            internal void dbr(string method, object[] arguments)
            {
                // Looks up only non-public instance methods of PortGame. If no method matches the
                // name, GetMethod returns null and Invoke throws. The arguments must match the
                // method's parameters in number and type.
                typeof(PortGame).GetMethod(method,
                    System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance).Invoke(dbe.game,
                    arguments);
            }
            internal bool dbs()
            {
                // True only while there is exactly one guardian zone and more than 1.8 remains on
                // its countdown.
                return dbe.game.GuardianZones203.Count == 1
                    && dbe.game.GuardianCountdown203 > 1.8f;
            }
            internal bool dbt()
            {
                return dbe.game.GuardianImpact203;
            }
            internal bool dbu()
            {
                return dbe.modalId == "death" && dbe.overlay != null;
            }
            /// <summary>
            /// Waits until onboarding has let go of escape input and its lease, arrival has
            /// finished, and the first reward groups under the achievements count are present.
            /// </summary>
            internal bool dbv()
            {
                return !dbe.OnboardingConsumesEscape81
                    && dbe.onboardingLease81 == null
                    && !dbe.onboardingArrival81
                    && FirstRewardGroups178(
                        dbe.achievementsCount.transform);
            }
            internal bool dbw()
            {
                // If the overlay has no walk component, the ?. yields null, and comparing with
                // true treats that as not arrived.
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dbx()
            {
                return dbe.modalId == OpeningModal200 && dbe.overlay != null;
            }
            internal bool dby()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dbz(PortLevel weapon)
            {
                // Matches either of the two chosen weapons, and only while it is still at level 1.
                return (weapon.id == proof.firstWeapon201
                        || weapon.id == proof.secondWeapon201)
                    && weapon.level == 1;
            }
            internal bool dca()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dcb()
            {
                return dbe.game.GroundLoot.Count > 0;
            }
            internal bool dcc()
            {
                return dbe.battleLesson198 != null
                    && dbe.battleLesson198.gameObject.activeInHierarchy;
            }
            internal bool dcd()
            {
                return dbe.modalId == "death" || dbe.modalId == "bossResult";
            }
            internal bool dce(UnityEngine.UI.Text t)
            {
                // Needs both the named label and the count formatted the way PortWidgets.Number
                // formats it, so the text must use the same number format.
                return t.name == "Uncollected coins199" && t.text.Contains(
                    PortWidgets.Number(proof.left199));
            }
            internal void dcf(int stages, ref fc a)
            {
                PortLegacyJourneySave standard = new PortLegacyJourneySave();
                // Sets the low bits for the first stages stages, marking them cleared. For
                // example, stages = 3 gives (1 << 3) - 1 = 7, binary 111, so stages 0 to 2 are
                // cleared. With stages = 0 the mask is 0 and no receipts are added. The formula
                // fits an int only for stages from 0 to 30.
                standard.clearedStageMask = (1 << stages) - 1;
                standard.victories = stages;
                // Writes one distinct receipt per victory, so the receipt count always equals
                // victories.
                for (int index = 0; index < stages; index++)
                    standard.victoryReceipts.Add(
                        Guid.NewGuid().ToString("N"));
                // The sidecar file has to be written before Load, because Load reads the journey
                // from disk.
                File.WriteAllText(a.sidecar,
                    UnityEngine.JsonUtility.ToJson(standard));
                dbe.legacyJourney.Load();
                // Unlocks exactly the stage after the last cleared one, so it stays consistent
                // with the mask.
                a.controlled.maxStageUnlocked = stages + 1;
                // Saves only after the unlock is set, so the stored state carries the seeded
                // progress.
                NeedCamp194(dbe.game.TrySave(), "store isolated stage fixture");
            }
            internal bool dcg()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dch()
            {
                // Only checks that the lesson exists, not whether it is visible, as long as
                // enemies are present.
                return dbe.battleLesson198 != null
                    && dbe.game.State.enemies.Count > 0;
            }
            internal bool dci()
            {
                return dbe.currentScreen == "skillTree"
                    && dbe.overlay == null;
            }
            internal bool dcj()
            {
                return dbe.battleLesson198 != null
                    && dbe.seenBattleLessons198.Contains("ally");
            }
            internal bool dck()
            {
                return dbe.game.State.inCombat;
            }
            internal bool dcl()
            {
                return !dbe.game.FossilSignalActive196;
            }
            internal bool dcm()
            {
                return dbe.modalId == "death";
            }
            internal bool dcn()
            {
                return proof.strongStrike > 0f;
            }
            internal bool dco()
            {
                return dbe.game.FossilSignalActive196;
            }
            internal bool dcp()
            {
                return !dbe.game.FossilSignalActive196;
            }
            internal bool dcq()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dcr()
            {
                return dbe.game.State.inCombat;
            }
            internal bool dcs()
            {
                return dbe.modalId == "bossResult"
                    || dbe.modalId == "death";
            }
            internal bool dct()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool dcu()
            {
                return proof.ownShot;
            }
            internal bool dcv()
            {
                return dbe.overlay != null
                    && dbe.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal sealed partial class xk : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
            {
                int jka;
                object jkb;
                public PortApp.ev jkc;
                PortApp.ey jkd;
                PortApp.ez jke;
                PortApp.fa jkf;
                PortApp.ex jkg;
                PortApp.fb jkh;
                PortApp.fc jki;
                string[] jkj;
                PortState jkk;
                bool jkl;
                float jkm;
                PortEnemy jkn;
                double jko;
                double jkp;
                int jkq;
                int jkr;
                PortState jks;
                string jkt;
                float jku;
                Rect jkv;
                PortState jkw;
                double jkx;
                float jky;
                Vector2 jkz;
                Button jla;
                RawImage jlb;
                Texture2D jlc;
                string jld;
                [System.Diagnostics.DebuggerHiddenAttribute]
                public xk(int a)
                {
                    // The constructor argument sets the starting state of the iterator.
                    this.jka = a;
                }
                [System.Diagnostics.DebuggerHiddenAttribute]
                void System.IDisposable.Dispose()
                {
                }
            }
        }
    }
}
