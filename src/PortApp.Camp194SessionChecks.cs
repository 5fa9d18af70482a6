/*
 * Drives the Camp194 scenario checks for the app: it supplies boolean probes over the app's
 * screen, modal, overlay and onboarding fields and over the game's state and the proof record. It
 * also holds a few actions: recording weapon shots into the proof, capturing a frame after
 * rendering, collecting ground loot, writing a save fixture and calling private game methods.
 * RunScenario and CampStep hand back routine objects that start in state 0 and do nothing until
 * the caller advances them. Camp194ScenarioRoutine keeps the scenario's locals as fields so they
 * survive between yields.
 */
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
        private sealed partial class Camp194Session
        {
            /// <summary>
            /// The ownShot check runs before the progression filter, so it is recorded even when
            /// progression is off.
            /// </summary>
            internal void OnWeaponReleased(PortOrbital weapon, PortProjectile shot)
            {
                if (useNewWeapon && shot.weaponId == proof.purchased) proof.ownShot = true;
                // Beyond here only sword shots count, and only while progression is set.
                if (!progression || shot.weaponId != "sword")
                    return;
                // Zero means nothing recorded yet, so only the first sword shot at each level is
                // kept. For example, a level 2 shot of 12 sets weakStrike to 12 and later level 2
                // shots leave it unchanged.
                if (app.game.Level("sword") == 2 && proof.weakStrike == 0f)
                    proof.weakStrike = shot.damage;
                if (app.game.Level("sword") == 3 && proof.strongStrike == 0f)
                    proof.strongStrike = shot.damage;
            }
            [System.Runtime.CompilerServices.IteratorStateMachineAttribute(typeof(Camp194StepRoutine))]
            internal System.Collections.IEnumerator CampStep(string name)
            {
                // Only session and name are set here; the steps run as the returned object is
                // advanced.
                Camp194StepRoutine iterator = new Camp194StepRoutine(0) { session = this, name = name };
                return iterator;
            }
            internal System.Collections.IEnumerator CaptureFrame(int index)
            {
                // Waiting for the end of the frame lets rendering finish, so the capture holds the
                // complete image.
                yield return new WaitForEndOfFrame();
                // index must be valid for proof.frames; the frame name is both the file under
                // proof.output and the label passed to NeedCamp194.
                NeedCamp194(capture.Capture(Path.Combine(proof.output, proof.frames[index])), proof.frames[index]);
            }
            internal void CollectAllGroundLoot()
            {
                // Count is read again on each pass, and each item is collected at its own x and y
                // position.
                for (int index = 0; index < app.game.GroundLoot.Count; index++)
                {
                    UnityEngine.Vector2 position = app.game.GroundLoot[index].Position;
                    app.game.CollectGroundLoot(position.x, position.y);
                }
            }
            [System.Runtime.CompilerServices.IteratorStateMachineAttribute(typeof(Camp194ScenarioRoutine))]
            internal System.Collections.IEnumerator RunScenario()
            {
                // The routine starts in state 0 with only the session set; its fields fill in as
                // it runs.
                Camp194ScenarioRoutine iterator = new Camp194ScenarioRoutine(0) { session = this };
                return iterator;
            }
            internal bool OnboardingReleased()
            {
                // Released means escape is no longer consumed by onboarding and no onboarding
                // lease is held.
                return !app.OnboardingConsumesEscape81
                    && app.onboardingLease81 == null;
            }
            internal bool InCombatScreen()
            {
                // Both must hold: the game is in combat and the app shows the combat screen.
                return app.game.State.inCombat
                    && app.currentScreen == "combat";
            }
            internal void InvokeGamePrivate(string method, object[] arguments)
            {
                // The name must match a non-public instance method of PortGame, and arguments must
                // fit its parameters.
                typeof(PortGame).GetMethod(method,
                    System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance).Invoke(app.game,
                    arguments);
            }
            internal bool GuardianCountdownRunning()
            {
                // Needs exactly one guardian zone and a countdown still above 1.8.
                return app.game.GuardianZones203.Count == 1
                    && app.game.GuardianCountdown203 > 1.8f;
            }
            internal bool GuardianImpacted()
            {
                return app.game.GuardianImpact203;
            }
            internal bool DeathModalOpen()
            {
                return app.modalId == "death" && app.overlay != null;
            }
            internal bool FirstRewardsReady()
            {
                // Holds the OnboardingReleased conditions, plus no arrival in progress and
                // FirstRewardGroups178 passing for the achievements count's transform.
                return !app.OnboardingConsumesEscape81
                    && app.onboardingLease81 == null
                    && !app.onboardingArrival81
                    && FirstRewardGroups178(
                        app.achievementsCount.transform);
            }
            internal bool CampWalkArrived()
            {
                // With no PortBrisatoCampWalk191 on the overlay, ?. yields null, which is not
                // equal to true, so the check is false.
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool OpeningModalOpen()
            {
                return app.modalId == OpeningModal200 && app.overlay != null;
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived2()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool IsChosenWeaponAtLevelOne(PortLevel weapon)
            {
                // Either chosen weapon qualifies, but only at exactly level 1.
                return (weapon.id == proof.firstWeapon201
                        || weapon.id == proof.secondWeapon201)
                    && weapon.level == 1;
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived3()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool HasGroundLoot()
            {
                return app.game.GroundLoot.Count > 0;
            }
            internal bool BattleLessonVisible()
            {
                return app.battleLesson198 != null
                    && app.battleLesson198.gameObject.activeInHierarchy;
            }
            internal bool DeathOrBossResult()
            {
                // DeathOrBossResult and BossResultOrDeath accept the same two modal ids.
                return app.modalId == "death" || app.modalId == "bossResult";
            }
            internal bool IsUncollectedCoinsText(UnityEngine.UI.Text t)
            {
                // The object name must match exactly, and the text must contain proof.left199 as
                // formatted by PortWidgets.Number.
                return t.name == "Uncollected coins199" && t.text.Contains(
                    PortWidgets.Number(proof.left199));
            }
            internal void SeedClearedStages(int stages, ref Camp194StageFixture a)
            {
                PortLegacyJourneySave standard = new PortLegacyJourneySave();
                // The mask sets the lowest stages bits. For stages 3, (1 << 3) - 1 is 7, binary
                // 111, marking stages 0 to 2 cleared.
                standard.clearedStageMask = (1 << stages) - 1;
                standard.victories = stages;
                for (int index = 0; index < stages; index++)
                    standard.victoryReceipts.Add(
                        Guid.NewGuid().ToString("N"));
                File.WriteAllText(a.sidecar,
                    UnityEngine.JsonUtility.ToJson(standard));
                // The save is written first and then reloaded, so the journey reads the fixture
                // just written.
                app.legacyJourney.Load();
                // Unlocks one stage past the cleared ones, e.g. stage 4 after 3 cleared.
                a.controlled.maxStageUnlocked = stages + 1;
                NeedCamp194(app.game.TrySave(), "store isolated stage fixture");
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived4()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool BattleLessonWithEnemies()
            {
                // A visible lesson is not needed here, only that it exists while enemies are
                // present.
                return app.battleLesson198 != null
                    && app.game.State.enemies.Count > 0;
            }
            internal bool SkillTreeShown()
            {
                // The skill tree counts only with no overlay on top of it.
                return app.currentScreen == "skillTree"
                    && app.overlay == null;
            }
            internal bool AllyLessonSeen()
            {
                // Holds once the "ally" lesson is in the seen set and a lesson object exists.
                return app.battleLesson198 != null
                    && app.seenBattleLessons198.Contains("ally");
            }
            internal bool InCombat()
            {
                return app.game.State.inCombat;
            }
            internal bool FossilSignalInactive()
            {
                return !app.game.FossilSignalActive196;
            }
            internal bool IsDeathModal()
            {
                return app.modalId == "death";
            }
            internal bool StrongStrikeRecorded()
            {
                return proof.strongStrike > 0f;
            }
            internal bool FossilSignalActive()
            {
                return app.game.FossilSignalActive196;
            }
            /// <summary>
            /// Same check as FossilSignalInactive.
            /// </summary>
            internal bool FossilSignalInactive2()
            {
                return !app.game.FossilSignalActive196;
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived5()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool InCombat2()
            {
                return app.game.State.inCombat;
            }
            internal bool BossResultOrDeath()
            {
                return app.modalId == "bossResult"
                    || app.modalId == "death";
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived6()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal bool OwnShotSeen()
            {
                return proof.ownShot;
            }
            /// <summary>
            /// Same check as CampWalkArrived.
            /// </summary>
            internal bool CampWalkArrived7()
            {
                return app.overlay != null
                    && app.overlay.GetComponent<PortBrisatoCampWalk191>()?.Arrived
                        == true;
            }
            internal sealed partial class Camp194ScenarioRoutine : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
            {
                /// <summary>
                /// Position in the scenario; the constructor sets it and RunScenario starts it at
                /// 0.
                /// </summary>
                int state;
                /// <summary>
                /// The value last yielded to the caller.
                /// </summary>
                object current;
                /// <summary>
                /// Back-reference set by RunScenario; every probe and action is reached through it.
                /// </summary>
                public PortApp.Camp194Session session;
                PortApp.ey jkd;
                PortApp.ez jke;
                PortApp.fa jkf;
                PortApp.ex jkg;
                PortApp.fb jkh;
                /// <summary>
                /// Kept as a field so it survives between yields; SeedClearedStages takes it by
                /// ref.
                /// </summary>
                PortApp.Camp194StageFixture stageFixture;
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
                public Camp194ScenarioRoutine(int a)
                {
                    this.state = a;
                }
                /// <summary>
                /// Dispose does no work, so stopping the routine early releases nothing held in
                /// these fields.
                /// </summary>
                [System.Diagnostics.DebuggerHiddenAttribute]
                void System.IDisposable.Dispose()
                {
                }
            }
        }
    }
}
