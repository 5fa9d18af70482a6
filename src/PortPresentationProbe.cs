/*
 * Drives the live combat renderer through a fixed sequence of synthetic scenes, checks what it
 * actually draws, and writes PNG captures plus a JSON report. Run snapshots the game's state,
 * disables the game, and swaps in fresh lists. It then stages hero poses, checks atlas metadata
 * for bosses, allies and action icons, renders allies and three bosses, casts every skill, tests a
 * damage contact, and times a 300-enemy scene. Private PortGame members are reached by reflection
 * so the probe can advance effects and projectiles itself while the game is disabled. The helpers
 * below find RawImages under the view by texture and UV rectangle. The finally block always puts
 * the original state back before the report is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>
    /// Holds no state of its own; every result lives in the Report built by one Run call.
    /// </summary>
    public static class PortPresentationProbe
    {
        /// <summary>
        /// One hero-pose capture, filled by CaptureFrame from whichever RawImage FindHero returns.
        /// </summary>
        [Serializable]
        public sealed class FrameResult
        {
            public string action;
            /// <summary>
            /// File name only, relative to the screenshot directory passed to Run.
            /// </summary>
            public string screenshot;
            /// <summary>
            /// Resource path of the sheet the hero was drawn from; it stays at the primary sheet
            /// when no hero image was found.
            /// </summary>
            public string resource;
            public bool spritePresent;
            /// <summary>
            /// True only when the UV row, and for hits the sheet and frame size, match what
            /// CaptureFrame expects for the action.
            /// </summary>
            public bool expectedActionMatched;
            public int atlasWidth;
            public int atlasHeight;
            /// <summary>
            /// Raw uvRect of the hero image; its width may be negative, which is why the hit check
            /// compares the absolute width.
            /// </summary>
            public Rect uv;
            public Color tint;
            /// <summary>
            /// Size of the hero's RectTransform rect at capture time, in local UI units.
            /// </summary>
            public Vector2 drawnSize;
        }
        /// <summary>
        /// Aggregate result serialized with JsonUtility in Run's finally block. The arrays are
        /// indexed directly by loop position, so their fixed lengths set how many frames, allies,
        /// bosses, icons and skills can be recorded.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public string utc;
            public string purpose = "Synthetic renderer QA; not organic gameplay or a boss victory.";
            public int screenWidth;
            public int screenHeight;
            /// <summary>
            /// Frames skipped before timing starts on the 300-enemy scene.
            /// </summary>
            public int warmupFrames = 30;
            /// <summary>
            /// Length of the sample buffer; invalid deltas are dropped, so fewer values may be
            /// used.
            /// </summary>
            public int sampleFrames = 120;
            public int enemyCount;
            public int liveGraphicCount;
            public string timingMeaning = "Time.unscaledDeltaTime includes frame pacing/vsync; not isolated GPU time.";
            /// <summary>
            /// Count of finite, positive frame deltas; it also serves as the write cursor into the
            /// sample buffer.
            /// </summary>
            public int validSamples;
            public float medianMs;
            /// <summary>
            /// Nearest-rank 95th percentile over the sorted valid samples.
            /// </summary>
            public float p95Ms;
            public float meanMs;
            public float maxMs;
            /// <summary>
            /// Set inside finally after restoration, so it is true even when an earlier step threw.
            /// </summary>
            public bool restored;
            /// <summary>
            /// True only when at least one valid sample was gathered; otherwise the timing fields
            /// stay 0.
            /// </summary>
            public bool benchmarkCompleted;
            /// <summary>
            /// Slots 0 to 3 are the idle, walk, attack and hit captures, in that order.
            /// </summary>
            public FrameResult[] frames = new FrameResult[4];
            public RosterResult[] allies = new RosterResult[12];
            public RosterResult[] bosses = new RosterResult[25];
            public IconResult[] actionIcons = new IconResult[32];
            /// <summary>
            /// One entry per position in PortSkillVfx.SkillIds.
            /// </summary>
            public SkillVfxResult[] skillVfx = new SkillVfxResult[13];
            /// <summary>
            /// Number of the twelve allies whose exact sprite frame was found live in the view.
            /// </summary>
            public int renderedAllyCount;
            /// <summary>
            /// True when clicking an invalid target with focusShot armed is rejected and the cast
            /// counter does not move.
            /// </summary>
            public bool invalidTargetProducedNoVfx;
            public bool hpContactConfirmed;
            /// <summary>
            /// Set once any skill's early capture shows the hero on the primary sheet in its bottom
            /// UV row; it is never cleared afterwards.
            /// </summary>
            public bool skillCastPoseObserved;
            /// <summary>
            /// Holds when the view's peak VFX draw-command count is at most 320.
            /// </summary>
            public bool commandBudgetHeld;
            public int peakVfxDrawCommands;
            public string contactScreenshot;
        }
        /// <summary>
        /// One skill cast and the renderer's response, captured at an early and a late moment.
        /// </summary>
        [Serializable]
        public sealed class SkillVfxResult
        {
            public string id;
            public string earlyScreenshot;
            public string lateScreenshot;
            /// <summary>
            /// Result of UseSkill, or of CanvasClick for the three targeted skills.
            /// </summary>
            public bool coreAccepted;
            /// <summary>
            /// True when the view's cast counter rose across the cast.
            /// </summary>
            public bool observerConfirmed;
            public bool earlyAtlasRendered;
            public bool lateAtlasRendered;
            /// <summary>
            /// True only when both captures found the atlas and their UV rectangles differ, meaning
            /// the animation advanced.
            /// </summary>
            public bool atlasFrameChanged;
            public Rect earlyUv;
            public Rect lateUv;
            /// <summary>
            /// 4 for meteor and meteorStorm, otherwise PortSkillVfx.Style(id). A negative style
            /// makes FindSkillAtlas return null.
            /// </summary>
            public int expectedAtlasStyle;
        }
        /// <summary>
        /// Shared by bosses and allies. sourceStage is filled only for bosses, and the portrait
        /// fields only for allies.
        /// </summary>
        [Serializable]
        public sealed class RosterResult
        {
            public string id;
            public string name;
            public string screenshot;
            public int sourceStage;
            /// <summary>
            /// For allies this is the index in AllyIds. For bosses it is derived from the stage in
            /// Run.
            /// </summary>
            public int expectedSlot;
            /// <summary>
            /// Computed as frame.row * 4 + frame.column, or -1 when the lookup failed.
            /// </summary>
            public int actualSlot;
            public bool found;
            public bool slotMatches;
            public Rect uv;
            public bool uvInBounds;
            public Rect portraitUv;
            public bool portraitInBounds;
            /// <summary>
            /// Set only by HasRendered after a live scene, so bosses that are never staged stay
            /// false.
            /// </summary>
            public bool actuallyRendered;
        }
        /// <summary>
        /// One slot of the 8-column by 4-row action-icon atlas.
        /// </summary>
        [Serializable]
        public sealed class IconResult
        {
            /// <summary>
            /// Index into ActionKeys. Column is slot % 8 and row is slot / 8, counted from the top.
            /// </summary>
            public int slot;
            public string codepoint;
            /// <summary>
            /// True for the null key, which marks a slot with no glyph.
            /// </summary>
            public bool reserved;
            public bool found;
            public Rect uv;
            public bool uvInBounds;
            public string textureName;
            /// <summary>
            /// Requires the exact atlas texture and a UV rectangle within 0.0001 of the grid cell
            /// computed in Run.
            /// </summary>
            public bool slotMatches;
        }
        /// <summary>
        /// Position i is both the expected sprite slot for that ally and its cell in the 4-by-3
        /// ally scene.
        /// </summary>
        static readonly string[] AllyIds =
        {
            "crazymen","crazybitch","yumi","nessie","ripper","blaze",
            "frost","thunder","shadow","crow","titan","yumii"
        };
        /// <summary>
        /// Index order follows the icon atlas, eight per row. Index 29 is null and is recorded as
        /// reserved.
        /// </summary>
        static readonly string[] ActionKeys =
        {
            "1f6e1","2764","26a1","2694","1f3f9","1f680",
            "1fa93","1f528","1f531","1fa84","1f52a","1fab6",
            "1f4a5","2744","1fa9e","1f480","1f525","1f30c",
            "2601","1f4d6","1f4e6","1f3c3","1f985","1f517",
            "1f409","1f9b4","1f338","1f43a","2699",null,"1f300","1fa78"
        };
        /// <summary>
        /// Cycled with j % 4 to vary the enemy types in each skill scene.
        /// </summary>
        static readonly string[] typesForVfx = { "zombie","soldier","tank","chaser" };

        /// <summary>
        /// Coroutine that the caller must start on a MonoBehaviour. It needs a non-null game and
        /// state and an active PortCombatView; if any is missing it ends without writing anything.
        /// Each scene waits for rendered frames before capturing, because the view updates from the
        /// state only while frames run.
        /// </summary>
        public static IEnumerator Run(PortGame game, string screenshotDirectory)
        {
            // Returns silently, unlike the missing-renderer case below, which logs a warning.
            if (game == null || game.State == null) yield break;
            PortCombatView view = UnityEngine.Object.FindAnyObjectByType<PortCombatView>();
            if (view == null || !view.isActiveAndEnabled)
            {
                Debug.LogWarning("PRESENTATION_PROBE skipped: active combat renderer required.");
                yield break;
            }
            // Resolves the directory to a full path and creates it if needed, so every later
            // Path.Combine writes into an existing folder.
            string directory = Path.GetFullPath(screenshotDirectory);
            Directory.CreateDirectory(directory);
            PortState state = game.State;
            bool wasEnabled = game.enabled;
            // Every field that the probe overwrites is captured here; lists are kept by reference
            // and replaced rather than cleared, so the originals are never modified.
            bool originalCombat = state.inCombat;
            bool originalDead = state.isDead;
            float originalHp = state.currentHealth, originalMaxHp = state.maxHealth;
            PortPlayer originalPlayer = state.player;
            List<PortEnemy> originalEnemies = state.enemies;
            List<PortAlly> originalAllies = state.allies;
            List<PortProjectile> originalProjectiles = state.projectiles;
            List<PortEnemy> originalCharmed = state.charmedZombies;
            List<PortEffect> originalEffects = state.explosions;
            List<PortEffect> originalNumbers = state.damageNumbers;
            List<PortTower> originalTowers = state.towers;
            List<PortOrbital> originalOrbitals = state.orbitals;
            List<PortLevel> originalUnlocked = state.unlockedSkills;
            List<PortLevel> originalSkillLevels = state.skillLevels;
            List<PortLevel> originalClassSkills = state.classSkills;
            float originalInvincible = state.invincibleTimer, originalGuard = state.echoGuardTimer;
            int originalGuardCharges = state.echoGuardCharges;
            string originalActiveSkill = state.activeSkill;
            // GetField returns null for a missing name, so renaming skillCooldowns or
            // inSkillTarget makes this throw before the try block, while nothing has changed yet.
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            Dictionary<string, float> cooldownMap = (Dictionary<string, float>)typeof(PortGame)
                .GetField("skillCooldowns", flags).GetValue(game);
            // Copy taken because cooldown entries are removed from the live map during the skill
            // scenes. The finally block refills the live map from this copy.
            Dictionary<string, float> originalCooldowns = new Dictionary<string, float>(cooldownMap);
            System.Reflection.FieldInfo targetingField = typeof(PortGame).GetField("inSkillTarget", flags);
            bool originalTargeting = (bool)targetingField.GetValue(game);
            Report report = new Report { utc = DateTime.UtcNow.ToString("O"), screenWidth = Screen.width, screenHeight = Screen.height };
            // One WaitForEndOfFrame instance is reused for every yield below.
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            try
            {
                // A disabled MonoBehaviour gets no Update calls, so from here the state changes
                // only through the probe's own writes and reflective calls.
                game.enabled = false;
                state.inCombat = true;
                state.isDead = false;
                state.maxHealth = state.currentHealth = 100f;
                // Capacity matches the 20 by 15 enemy grid used in the benchmark.
                state.enemies = new List<PortEnemy>(300);
                state.allies = new List<PortAlly>();
                state.projectiles = new List<PortProjectile>();
                state.charmedZombies = new List<PortEnemy>();
                state.explosions = new List<PortEffect>();
                state.damageNumbers = new List<PortEffect>();
                state.towers = new List<PortTower>();
                state.orbitals = new List<PortOrbital>();
                // Floors of 200 by 160 keep the placement fractions and the benchmark margins
                // positive on a tiny canvas.
                float width = Mathf.Max(200f, game.OriginalCanvasWidth);
                float height = Mathf.Max(160f, game.OriginalCanvasHeight);
                state.player = new PortPlayer
                {
                    x = width * 0.5f, y = height * 0.55f, targetX = width * 0.5f,
                    targetY = height * 0.55f, radius = 35f, speed = 4f
                };
                // Waits 0.4 s of real time so the hero settles into its idle pose before capture.
                float until = Time.realtimeSinceStartup + 0.4f;
                while (Time.realtimeSinceStartup < until) yield return endOfFrame;
                // Expected row 0 maps to UV y = 2/3 in CaptureFrame.
                report.frames[0] = CaptureFrame(view, directory, "idle", 0, false);

                // Moves the hero 2 units per frame over eight frames, 16 units in all, with the
                // target tracking the position so the view shows motion. Expected row 1 maps to UV
                // y = 1/3.
                for (int i = 0; i < 8; i++)
                {
                    state.player.x += 2f; state.player.targetX = state.player.x;
                    yield return endOfFrame;
                }
                report.frames[1] = CaptureFrame(view, directory, "walk", 1, false);

                until = Time.realtimeSinceStartup + 0.12f;
                while (Time.realtimeSinceStartup < until) yield return endOfFrame;
                // A live projectile at the hero's position is meant to push the view into its
                // attack pose; it is made transparent with an empty icon.
                state.projectiles.Add(new PortProjectile
                {
                    id = "presentation-probe-shot", weaponId = "sword", special = "pierce",
                    color = "transparent", icon = "", x = state.player.x, y = state.player.y,
                    vx = 6f, vy = 0f, radius = 5f, life = 100f, damage = 1f
                });
                // Polls for up to 2 s for a hero frame in the bottom UV row with x between 0.49
                // and 0.76, and captures as soon as one appears.
                float deadline = Time.realtimeSinceStartup + 2f;
                bool capturedAttack = false;
                while (Time.realtimeSinceStartup < deadline)
                {
                    yield return endOfFrame;
                    RawImage image = FindHero(view);
                    if (image != null && Mathf.Abs(image.uvRect.y) < 0.001f && image.uvRect.x > 0.49f && image.uvRect.x < 0.76f)
                    {
                        report.frames[2] = CaptureFrame(view, directory, "attack", 2, false);
                        capturedAttack = true; break;
                    }
                }
                // Captures anyway after the deadline so slot 2 is always filled;
                // expectedActionMatched then reports whatever pose is showing.
                if (!capturedAttack)
                    report.frames[2] = CaptureFrame(view, directory, "attack", 2, false);
                state.projectiles.Clear();

                until = Time.realtimeSinceStartup + 0.4f;
                while (Time.realtimeSinceStartup < until) yield return endOfFrame;
                // An enemy 45 units to the left and a health drop from 100 to 85 are applied
                // together; the capture then requires the reaction-sheet frame.
                state.enemies.Add(new PortEnemy
                {
                    id = "presentation-probe-hit-source", type = "zombie",
                    x = state.player.x - 45f, y = state.player.y, radius = 20f, health = 100f, maxHealth = 100f
                });
                state.currentHealth = 85f;
                yield return endOfFrame;
                // With requireHit true, the expected row argument is ignored and UV y 0.5 is
                // expected.
                report.frames[3] = CaptureFrame(view, directory, "hit", 0, true);

                // Complete metadata validation for all 25 until-you-fall enemies and, separately,
                // all 12 gacha allies. No collectible identity is fabricated or persisted.
                PortDinoFrames bossFrames = new PortDinoFrames();
                // Metadata only: these checks read atlas frames without placing anything in the
                // scene.
                for (int stage = 1; stage <= 25; stage++)
                {
                    // The same PortDinoFrames instance is reused for the rendered-boss check
                    // later.
                    bool found = bossFrames.TryBoss(stage, out PortDinoFrames.Frame frame);
                    // Stages 1 to 15 expect slots 0 to 14, stages 16 to 24 restart at 0, and stage
                    // 25 expects 0. For example, stage 18 gives 18 - 16 = 2.
                    int expectedSlot = stage == 25 ? 0 : (stage >= 16 ? stage - 16 : stage - 1);
                    report.bosses[stage - 1] = new RosterResult
                    {
                        id = "boss-stage-" + stage, name = PortCatalog.BossNames[stage - 1],
                        sourceStage = stage, expectedSlot = expectedSlot,
                        actualSlot = found ? frame.row * 4 + frame.column : -1, found = found,
                        slotMatches = found && frame.row * 4 + frame.column == expectedSlot,
                        uv = frame.uv, uvInBounds = found && ValidUv(frame.uv)
                    };
                }
                // Each ally is looked up for both its body frame and its portrait. The catalog
                // name falls back to the id when PortCatalog.Find returns null.
                for (int i = 0; i < 12; i++)
                {
                    bool found = PortRosterSprites.TryAlly(AllyIds[i], out PortDinoFrames.Frame frame);
                    bool portrait = PortRosterSprites.TryAllyPortrait(AllyIds[i], out PortDinoFrames.Frame headFrame);
                    PortDef def = PortCatalog.Find(AllyIds[i]);
                    report.allies[i] = new RosterResult
                    {
                        id = AllyIds[i], name = def != null ? def.name : AllyIds[i],
                        expectedSlot = i, actualSlot = found ? frame.row * 4 + frame.column : -1,
                        found = found, slotMatches = found && frame.row * 4 + frame.column == i,
                        uv = frame.uv, uvInBounds = found && ValidUv(frame.uv), portraitUv = headFrame.uv,
                        portraitInBounds = portrait && ValidUv(headFrame.uv), screenshot = "probe-allies-12.png"
                    };
                }
                // Loops over all 32 keys, including the reserved null slot.
                for (int i = 0; i < ActionKeys.Length; i++)
                {
                    bool found = PortIcons.TryGlyph(ActionKeys[i], out Texture2D texture, out Rect uv);
                    // Slots 15 and 23 sit slightly lower in the atlas than the regular grid.
                    float lowerTrim = i == 15 || i == 23 ? 0.009019165f : 0f;
                    // The column gives x = (i % 8) / 8. The row is flipped because UV y grows
                    // upward, so y = (3 - i / 8) / 4. For example, i = 10 gives x = 0.25 and y =
                    // 0.5.
                    Rect expected = new Rect((i % 8) / 8f, ((3 - i / 8) / 4f) - lowerTrim, 1f / 8f, 1f / 4f);
                    report.actionIcons[i] = new IconResult
                    {
                        slot = i, codepoint = ActionKeys[i], reserved = ActionKeys[i] == null, found = found,
                        uv = uv, uvInBounds = found && ValidUv(uv),
                        textureName = texture != null ? texture.name : "",
                        slotMatches = found && texture == Resources.Load<Texture2D>("Redesign/action-icons") &&
                            Mathf.Abs(uv.x - expected.x) < .0001f && Mathf.Abs(uv.y - expected.y) < .0001f &&
                            Mathf.Abs(uv.width - expected.width) < .0001f && Mathf.Abs(uv.height - expected.height) < .0001f
                    };
                }
                // Resets the scene for the ally group and moves the hero near the bottom edge, at
                // 89 percent of the height.
                state.enemies.Clear();
                state.currentHealth = 100f;
                state.player.x = width * 0.5f; state.player.y = height * 0.89f;
                state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // Places the allies in a 4-by-3 grid at 15, 38, 61 and 84 percent of the width and
                // 23, 46 and 69 percent of the height. Ally 5 lands at (0.38, 0.46).
                for (int i = 0; i < 12; i++)
                    state.allies.Add(new PortAlly
                    {
                        id = AllyIds[i], emoji = "", color = "#b4e8cc", radius = 18f,
                        x = width * (0.15f + (i % 4) * 0.23f), y = height * (0.23f + (i / 4) * 0.23f)
                    });
                until = Time.realtimeSinceStartup + 0.45f;
                while (Time.realtimeSinceStartup < until) yield return endOfFrame;
                // A single capture covers all twelve allies.
                CapturePng(Path.Combine(directory, "probe-allies-12.png"));
                for (int i = 0; i < 12; i++)
                {
                    // Only allies whose frame lookup succeeds can be counted as rendered.
                    if (PortRosterSprites.TryAlly(AllyIds[i], out PortDinoFrames.Frame frame))
                        report.allies[i].actuallyRendered = HasRendered(view, frame.texture, frame.uv);
                    if (report.allies[i].actuallyRendered) report.renderedAllyCount++;
                }
                state.allies.Clear();
                state.player.x = width * 0.35f; state.player.y = height * 0.63f;
                state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // Only stages 7, 15 and 25 are staged live. The other bosses keep actuallyRendered
                // false and have no screenshot.
                foreach (int stage in new int[] { 7, 15, 25 })
                {
                    state.enemies.Clear();
                    // Each stage replaces the previous boss. imageIndex is the zero-based stage,
                    // and health is set to 75 percent of max.
                    state.enemies.Add(new PortEnemy
                    {
                        id = "presentation-probe-boss-" + stage, type = "boss", isBoss = true,
                        imageIndex = stage - 1, name = PortCatalog.BossNames[stage - 1],
                        x = width * 0.65f, y = height * 0.56f, radius = 60f, health = 750f, maxHealth = 1000f,
                        auraRadius = 140f
                    });
                    until = Time.realtimeSinceStartup + 0.45f;
                    while (Time.realtimeSinceStartup < until) yield return endOfFrame;
                    // The "00" format pads the stage, so stage 7 becomes
                    // probe-boss-stage-07-fixture.png.
                    string name = "probe-boss-stage-" + stage.ToString("00") + "-fixture.png";
                    CapturePng(Path.Combine(directory, name));
                    // RosterResult is a class, so setting fields on result updates the entry
                    // stored in the report.
                    RosterResult result = report.bosses[stage - 1]; result.screenshot = name;
                    if (bossFrames.TryBoss(stage, out PortDinoFrames.Frame frame))
                        result.actuallyRendered = HasRendered(view, frame.texture, frame.uv);
                }

                // Exercise all 13 live skills through synchronized state-mutation and renderer
                // observers.
                state.unlockedSkills = new List<PortLevel>();
                state.skillLevels = new List<PortLevel>();
                state.classSkills = new List<PortLevel>();
                foreach (string id in PortSkillVfx.SkillIds)
                {
                    state.unlockedSkills.Add(new PortLevel(id, 1));
                    state.skillLevels.Add(new PortLevel(id, 1));
                    state.classSkills.Add(new PortLevel(id, 1));
                }
                // The private tick methods are looked up so effects and projectiles can advance
                // while the game is disabled.
                System.Reflection.MethodInfo effectTick = typeof(PortGame).GetMethod("UpdateEffects",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                System.Reflection.MethodInfo projectileTick = typeof(PortGame).GetMethod("UpdateProjectiles",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; i < PortSkillVfx.SkillIds.Length; i++)
                {
                    string id = PortSkillVfx.SkillIds[i];
                    // Each skill starts from the same scene: no effects, no armed skill or
                    // targeting, no guard or invincibility, 55 health, and the hero at (0.42,
                    // 0.54).
                    state.enemies.Clear(); state.projectiles.Clear(); state.explosions.Clear();
                    state.damageNumbers.Clear(); state.activeSkill = ""; targetingField.SetValue(game, false);
                    state.echoGuardTimer = state.invincibleTimer = 0f; state.echoGuardCharges = 0;
                    state.currentHealth = 55f; state.player.x = width * 0.42f; state.player.y = height * 0.54f;
                    state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                    // Seven targets with 1,000,000 health are placed in three columns at 55, 65
                    // and 75 percent of the width and rows at 31, 48 and 65 percent of the height;
                    // j = 6 starts the third row.
                    for (int j = 0; j < 7; j++)
                        state.enemies.Add(new PortEnemy
                        {
                            id = "vfx-target-" + j, type = typesForVfx[j % typesForVfx.Length],
                            x = width * (0.55f + (j % 3) * 0.1f), y = height * (0.31f + (j / 3) * 0.17f),
                            radius = 24f, health = 1000000f, maxHealth = 1000000f
                        });
                    // Removes any stored cooldown for this skill and clears old VFX, then sets up
                    // the observer for this cast.
                    cooldownMap.Remove(id); view.ClearSkillVfx(); view.SetupSkillObserver(game);
                    yield return endOfFrame;
                    // The cast counter is sampled before the cast; observerConfirmed compares
                    // against it.
                    int before = view.SkillVfxCastCount;
                    view.BeforeSkill(id);
                    bool accepted = game.UseSkill(id);
                    view.AfterSkill(id);
                    // These three skills are cast by clicking. The click goes to enemies[3] (first
                    // column, second row), and its result replaces accepted.
                    if (id == "focusShot" || id == "deathMark" || id == "meteor")
                    {
                        PortEnemy exact = state.enemies[3];
                        view.BeforeTargetSkill(id, new Vector2(exact.x, exact.y));
                        accepted = game.CanvasClick(exact.x, exact.y);
                        view.AfterSkill(id);
                    }
                    // Uses the same style that the atlas checks search for; meteor and meteorStorm
                    // are both pinned to 4.
                    int expectedStyle = id == "meteor" || id == "meteorStorm" ? 4 : PortSkillVfx.Style(id);
                    SkillVfxResult result = new SkillVfxResult
                    {
                        id = id, coreAccepted = accepted, observerConfirmed = view.SkillVfxCastCount > before,
                        expectedAtlasStyle = expectedStyle,
                        earlyScreenshot = "probe-skill-" + id + "-early.png",
                        lateScreenshot = "probe-skill-" + id + "-late.png"
                    };
                    report.skillVfx[i] = result;
                    float elapsed = 0f;
                    // Early and late capture times in simulated seconds. Meteor is 1.61 and 1.85,
                    // meteorStorm is 0.86 and 1.10, chainLightning is 0.1 and 0.2, and every other
                    // skill is 0.1 and 0.34.
                    float early = id == "meteor" ? 1.61f : id == "meteorStorm" ? 0.86f : 0.1f;
                    float late = id == "chainLightning" ? 0.2f : early + 0.24f;
                    bool earlyCaptured = false;
                    while (elapsed < late)
                    {
                        yield return endOfFrame;
                        // The delta is clamped to between 1 and 50 ms, so simulated time can
                        // differ from wall time; both ticks receive the same clamped value.
                        float delta = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
                        elapsed += delta;
                        // The early capture happens once, on the first frame whose simulated time
                        // reaches the early mark, before that frame's tick.
                        if (!earlyCaptured && elapsed >= early)
                        {
                            CapturePng(Path.Combine(directory, result.earlyScreenshot));
                            RawImage hero = FindHero(view);
                            if (hero != null && hero.texture == Resources.Load<Texture2D>("Redesign/brisato-sheet-final") && hero.uvRect.y < .01f)
                                report.skillCastPoseObserved = true;
                            RawImage atlas = FindSkillAtlas(view, expectedStyle);
                            result.earlyAtlasRendered = atlas != null;
                            if (atlas != null) result.earlyUv = atlas.uvRect;
                            earlyCaptured = true;
                        }
                        // Advances effects, then projectiles, by one clamped step.
                        effectTick.Invoke(game, new object[] { delta }); projectileTick.Invoke(game, new object[] { delta });
                    }
                    // Waits one more frame so the last tick is drawn before the late capture.
                    yield return endOfFrame;
                    CapturePng(Path.Combine(directory, result.lateScreenshot));
                    RawImage lateAtlas = FindSkillAtlas(view, expectedStyle);
                    result.lateAtlasRendered = lateAtlas != null;
                    if (lateAtlas != null) result.lateUv = lateAtlas.uvRect;
                    result.atlasFrameChanged = result.earlyAtlasRendered && result.lateAtlasRendered &&
                        result.earlyUv != result.lateUv;
                    Debug.Log("PRESENTATION_SKILL_VFX " + JsonUtility.ToJson(result));
                }
                // Arms focusShot in targeting mode and clicks at (0, 0), away from the remaining
                // targets; the test passes only if the click is refused and nothing is cast.
                state.activeSkill = "focusShot"; targetingField.SetValue(game, true);
                cooldownMap.Remove("focusShot"); view.SetupSkillObserver(game);
                int invalidBefore = view.SkillVfxCastCount;
                view.BeforeTargetSkill("focusShot", Vector2.zero);
                bool invalidRejected = game.CanvasClick(0f, 0f);
                view.AfterSkill("focusShot");
                report.invalidTargetProducedNoVfx = !invalidRejected && view.SkillVfxCastCount == invalidBefore;
                state.activeSkill = "";

                // Clears every effect so the contact counter reflects only the damage call below.
                state.echoGuardTimer = state.invincibleTimer = 0f; state.echoGuardCharges = 0;
                state.explosions.Clear(); state.projectiles.Clear(); state.damageNumbers.Clear(); view.ClearSkillVfx();
                state.enemies.Clear();
                PortEnemy contactTarget = new PortEnemy
                {
                    id = "actual-hp-contact", type = "tank", x = width * 0.60f, y = height * 0.55f,
                    radius = 34f, health = 1000000f, maxHealth = 1000000f
                };
                state.enemies.Add(contactTarget);
                yield return endOfFrame;
                int contactsBefore = view.ContactVfxCount;
                // Calls the private DamageEnemy with the target, 20 damage and the target's own
                // position, then checks the contact counter after one frame.
                System.Reflection.MethodInfo damageMethod = typeof(PortGame).GetMethod("DamageEnemy", flags);
                damageMethod.Invoke(game, new object[] { contactTarget, 20f, contactTarget.x, contactTarget.y, false });
                yield return endOfFrame;
                report.hpContactConfirmed = view.ContactVfxCount > contactsBefore;
                // Waits about 60 ms of unscaled time so the contact effect is visible in the
                // capture.
                float contactCaptureAt = Time.unscaledTime + 0.06f;
                while (Time.unscaledTime < contactCaptureAt) yield return endOfFrame;
                report.contactScreenshot = "probe-actual-hp-contact.png";
                CapturePng(Path.Combine(directory, report.contactScreenshot));
                // Read after every skill and contact scene has run, then compared against the
                // budget of 320.
                report.peakVfxDrawCommands = view.PeakSkillVfxDrawCommands;
                report.commandBudgetHeld = report.peakVfxDrawCommands <= 320;
                view.ClearSkillVfx();
                state.enemies.Clear(); state.currentHealth = 100f;
                state.player.x = width * 0.5f; state.player.y = height * 0.55f;
                state.player.targetX = state.player.x; state.player.targetY = state.player.y;
                // Builds a 20-column by 15-row grid of 300 enemies spanning the canvas inside
                // 35-unit margins. With a width of 200, columns are (200 - 70) / 19, about 6.84
                // units apart.
                string[] types = new string[] { "zombie", "soldier", "tank", "chaser" };
                float marginX = 35f, marginY = 35f;
                for (int row = 0; row < 15; row++)
                    for (int col = 0; col < 20; col++)
                    {
                        int i = row * 20 + col;
                        state.enemies.Add(new PortEnemy
                        {
                            id = "presentation-probe-enemy-" + i, type = types[i % types.Length],
                            x = marginX + col * (width - 2f * marginX) / 19f,
                            y = marginY + row * (height - 2f * marginY) / 14f,
                            radius = 14f, health = 75f, maxHealth = 100f, isShiny = (i % 17 == 0)
                        });
                    }
                // Warmup frames are excluded from the samples.
                for (int i = 0; i < report.warmupFrames; i++) yield return endOfFrame;
                // Valid samples are packed at the front of the buffer; any slots past validSamples
                // stay 0 and are ignored.
                float[] milliseconds = new float[report.sampleFrames];
                for (int i = 0; i < report.sampleFrames; i++)
                {
                    yield return endOfFrame;
                    float elapsed = Time.unscaledDeltaTime * 1000f;
                    if (!float.IsNaN(elapsed) && !float.IsInfinity(elapsed) && elapsed > 0f)
                        milliseconds[report.validSamples++] = elapsed;
                }
                if (report.validSamples > 0)
                {
                    // Sorts only the valid prefix, so the unused zeros do not shift the
                    // statistics.
                    Array.Sort(milliseconds, 0, report.validSamples);
                    int count = report.validSamples;
                    // An even count averages the two middle values; 120 samples give (m[59] +
                    // m[60]) / 2.
                    report.medianMs = count % 2 == 0 ? (milliseconds[count / 2 - 1] + milliseconds[count / 2]) * 0.5f : milliseconds[count / 2];
                    // Nearest rank is the ceiling of 0.95 times the count, minus one, clamped to
                    // the valid range. Ten samples give index 9, and one sample gives index 0.
                    report.p95Ms = milliseconds[Mathf.Clamp(Mathf.CeilToInt(count * 0.95f) - 1, 0, count - 1)];
                    report.maxMs = milliseconds[count - 1];
                    // The sum is kept in a double to limit rounding before the mean is taken.
                    double sum = 0;
                    for (int i = 0; i < count; i++) sum += milliseconds[i];
                    report.meanMs = (float)(sum / count);
                    report.benchmarkCompleted = true;
                }
                report.enemyCount = state.enemies.Count;
                // Counts active Graphics across the whole scene, not only those under the combat
                // view.
                Graphic[] graphics = UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
                for (int i = 0; i < graphics.Length; i++)
                {
                    Graphic graphic = graphics[i];
                    if (graphic.isActiveAndEnabled && graphic.gameObject.activeInHierarchy) report.liveGraphicCount++;
                }
                CapturePng(Path.Combine(directory, "probe-benchmark-300.png"));
            }
            finally
            {
                // Runs whether the try block finishes or throws, for example when CapturePng finds
                // no screenshot texture. It puts every saved reference and value back.
                state.player = originalPlayer; state.enemies = originalEnemies; state.allies = originalAllies;
                state.projectiles = originalProjectiles; state.charmedZombies = originalCharmed;
                state.explosions = originalEffects; state.damageNumbers = originalNumbers;
                state.towers = originalTowers; state.orbitals = originalOrbitals;
                state.currentHealth = originalHp; state.maxHealth = originalMaxHp;
                state.unlockedSkills = originalUnlocked; state.skillLevels = originalSkillLevels;
                state.classSkills = originalClassSkills;
                state.invincibleTimer = originalInvincible; state.echoGuardTimer = originalGuard;
                state.echoGuardCharges = originalGuardCharges; state.activeSkill = originalActiveSkill;
                targetingField.SetValue(game, originalTargeting);
                // The cooldown map is refilled in place rather than replaced, since cooldownMap is
                // the object held by the private field.
                cooldownMap.Clear();
                foreach (KeyValuePair<string, float> entry in originalCooldowns) cooldownMap.Add(entry.Key, entry.Value);
                // Clears VFX left by the probe, then sets up the observer again.
                view.ClearSkillVfx(); view.SetupSkillObserver(game);
                state.inCombat = originalCombat; state.isDead = originalDead;
                // The game is re-enabled only after its state is whole again. The report is then
                // written even when an earlier step failed, leaving later entries empty.
                game.enabled = wasEnabled; report.restored = true;
                string json = JsonUtility.ToJson(report, true);
                File.WriteAllText(Path.Combine(directory, "presentation-probe.json"), json);
                Debug.Log("PRESENTATION_PROBE " + JsonUtility.ToJson(report));
            }
        }
        /// <summary>
        /// Returns the first active RawImage under the view that uses the style's atlas with UV y
        /// within 0.002 of the frame at time 0. Any frame on that atlas row matches, so early and
        /// late captures can find different frames. Returns null for a negative style or when no
        /// atlas frame is available.
        /// </summary>
        static RawImage FindSkillAtlas(PortCombatView view, int style)
        {
            if (style < 0 || !PortSkillVfx.AtlasFrame(style, 0f, out Texture2D atlas, out Rect first)) return null;
            RawImage[] images = view.GetComponentsInChildren<RawImage>(false);
            for (int i = 0; i < images.Length; i++)
                if (images[i].isActiveAndEnabled && images[i].texture == atlas &&
                    Mathf.Abs(images[i].uvRect.y - first.y) < .002f) return images[i];
            return null;
        }
        /// <summary>
        /// Returns the first active hero image drawn from either the primary or the reaction sheet,
        /// or null when neither is showing.
        /// </summary>
        static RawImage FindHero(PortCombatView view)
        {
            Texture2D primary = Resources.Load<Texture2D>("Redesign/brisato-sheet-final");
            Texture2D reaction = Resources.Load<Texture2D>("Redesign/brisato-reaction-sheet");
            RawImage[] images = view.GetComponentsInChildren<RawImage>(false);
            for (int i = 0; i < images.Length; i++)
                if (images[i].isActiveAndEnabled && (images[i].texture == primary || images[i].texture == reaction)) return images[i];
            return null;
        }
        /// <summary>
        /// Requires a positive size and edges within [0, 1], with a tolerance of 0.0001 on each
        /// side.
        /// </summary>
        static bool ValidUv(Rect uv) { return uv.width > 0f && uv.height > 0f && uv.x >= -.0001f && uv.y >= -.0001f && uv.xMax <= 1.0001f && uv.yMax <= 1.0001f; }
        /// <summary>
        /// True when any active RawImage under the view shows the given texture at the expected UV
        /// rectangle within 0.0001. A mirrored image with negative width is first normalized: x =
        /// 0.5 and width = -0.25 becomes left 0.25 and width 0.25.
        /// </summary>
        static bool HasRendered(PortCombatView view, Texture texture, Rect expected)
        {
            RawImage[] images = view.GetComponentsInChildren<RawImage>(false);
            for (int i = 0; i < images.Length; i++)
            {
                RawImage image = images[i];
                if (!image.isActiveAndEnabled || image.texture != texture) continue;
                Rect actual = image.uvRect;
                float left = Mathf.Min(actual.x, actual.x + actual.width), width = Mathf.Abs(actual.width);
                if (Mathf.Abs(left - expected.x) < .0001f && Mathf.Abs(actual.y - expected.y) < .0001f &&
                    Mathf.Abs(width - expected.width) < .0001f && Mathf.Abs(actual.height - expected.height) < .0001f) return true;
            }
            return false;
        }

        /// <summary>
        /// Records the hero image's state, then always writes a screenshot, even when no hero was
        /// found. A normal pose expects UV y = (2 - expectedRow) / 3, so rows 0, 1 and 2 give 2/3,
        /// 1/3 and 0. A hit expects the reaction sheet at y 0.5, height 0.5 and absolute width
        /// 0.25.
        /// </summary>
        static FrameResult CaptureFrame(PortCombatView view, string directory, string action, int expectedRow, bool requireHit)
        {
            FrameResult result = new FrameResult { action = action, resource = "Redesign/brisato-sheet-final", screenshot = "probe-" + action + ".png" };
            RawImage image = FindHero(view);
            if (image != null)
            {
                result.spritePresent = true;
                result.atlasWidth = image.texture.width; result.atlasHeight = image.texture.height;
                result.uv = image.uvRect; result.tint = image.color; result.drawnSize = image.rectTransform.rect.size;
                Texture2D reaction = Resources.Load<Texture2D>("Redesign/brisato-reaction-sheet");
                result.resource = image.texture == reaction ? "Redesign/brisato-reaction-sheet" : "Redesign/brisato-sheet-final";
                float uvRow = requireHit ? 0.5f : (2 - expectedRow) / 3f;
                result.expectedActionMatched = Mathf.Abs(result.uv.y - uvRow) < 0.002f &&
                    (requireHit
                        ? image.texture == reaction && Mathf.Abs(result.uv.height - 0.5f) < .002f && Mathf.Abs(Mathf.Abs(result.uv.width) - 0.25f) < .002f
                        : image.texture == Resources.Load<Texture2D>("Redesign/brisato-sheet-final"));
            }
            CapturePng(Path.Combine(directory, result.screenshot));
            Debug.Log("PRESENTATION_PROBE_FRAME " + JsonUtility.ToJson(result));
            return result;
        }

        /// <summary>
        /// Grabs the current screen into a texture and encodes it as a PNG at the path. Callers
        /// yield a WaitForEndOfFrame first so a fully rendered frame is available. It throws when
        /// no texture is returned and always destroys the temporary texture.
        /// </summary>
        static void CapturePng(string path)
        {
            Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            if (screenshot == null) throw new InvalidOperationException("No rendered screenshot texture available at end of frame.");
            try { File.WriteAllBytes(path, screenshot.EncodeToPNG()); }
            finally { UnityEngine.Object.Destroy(screenshot); }
        }
    }
}
