/*
 * Runs one real-time combat session: entering it, ticking it each frame, and leaving it.
 * StartCombat either offers three random buffs or calls BeginCombat directly. ChooseCombatBuff
 * completes the offer. BeginCombat resets State and the private timers, then builds orbitals,
 * allies and towers from upgrade levels. CombatTick drives each frame through movement, spawning,
 * firing, projectiles, towers and effects, and re-checks State.inCombat after any step that can
 * end the fight. ExitCombat banks State.combatCoins and saves.
 */
namespace AlbeTec {

using System;
using System.Collections.Generic;
using UnityEngine;
public sealed partial class PortGame : MonoBehaviour {
	/// <summary>
	/// Sets the class and grants three level-1 nodes, then applies upgrades and saves. If TrySave
	/// fails, the undo objects are restored in reverse order of creation and the method returns
	/// false. The weapon node depends on id: "mage" gets "arcaneStaff", and any id other than
	/// "warrior" or "mage" gets "hunterBow".
	/// </summary>
	private bool CommitClassSelection159(string id) {
		var state = State;
		var undo = new ClassSelectionUndo159(state);
		state.currentClass = id;
		state.elementalChoice = "";
		var familyGate = new NodeLevelUndo99(state.classSkills, id + "Gate", 1);
		var familyFreeze = new NodeLevelUndo99(state.unlockedSkills, "freezeSkill", 1);
		var familyWeapon = new NodeLevelUndo99(state.weaponUpgrades, id == "warrior" ? "battleAxe" : id == "mage" ? "arcaneStaff" : "hunterBow", 1);
		ApplyUpgrades();
		if (TrySave()) {
			return true;
		}
		familyWeapon.Restore();
		familyFreeze.Restore();
		familyGate.Restore();
		undo.Restore();
		return false;
	}
	public bool StartCombat() {
		// While FocusOccupied112 is set, combat cannot be started from here.
		if (FocusOccupied112) { return false; }
		return StartCombatCore112();
	}
	private bool StartCombatCore112() {
		// A pending victory from LegacyJourney must commit first; if it cannot, combat does not
		// start.
		if (LegacyJourney != null && !LegacyJourney.TryCommitPendingVictory()) { return false; }
		if (State.inCombat || State.autoCombat.active || !CanStartJourneyLoadout) { return false; }
		// With the combatChoices upgrade, this returns true without entering combat. The fight
		// begins only when ChooseCombatBuff accepts one of the offered ids.
		if (Level("combatChoices") > 0) {
			var ids = new List<string>();
			foreach (var buff in PortCatalog.Buffs) { ids.Add(buff.id); }
			// Fisher–Yates shuffle: i runs from the last index down to 1 and swaps with a j in [0,
			// i]. The first three ids are therefore three distinct buffs drawn at random.
			for (var i = ids.Count - 1; i > 0; i--) {
				var j = random.Next(i + 1);
				var value = ids[i];
				ids[i] = ids[j];
				ids[j] = value;
			}
			State.buffChoiceIds = ids.GetRange(0, 3).ToArray();
			State.pendingCombatChoice = true;
			if (focusContext112 != null) {
				focusContext112.generatedChoices = State.buffChoiceIds;
			}
			return true;
		}
		return BeginCombat();
	}
	/// <summary>
	/// Only an id from the current State.buffChoiceIds is accepted. The pending flag is cleared
	/// before BeginCombat, so the same offer cannot be used twice.
	/// </summary>
	public bool ChooseCombatBuff(string id) {
		if (!ValidateFocusChoice112()) { return false; }
		if (!State.pendingCombatChoice || !CanStartJourneyLoadout) { return false; }
		var possible = false;
		foreach (var offered in State.buffChoiceIds) { if (offered == id) { possible = true; } }
		if (!possible) { return false; }
		State.pendingCombatChoice = false;
		State.activeCombatBuff = id;
		return BeginCombat();
	}
	/// <summary>
	/// Resets every per-fight value: health back to max, movement clicks from
	/// ExpeditionMovementLimit, boss countdown from the active expedition, the player at canvas
	/// centre, and all entity lists emptied.
	/// </summary>
	private bool BeginCombat() {
		if (!PrepareFocusBegin112()) { return false; }
		EndKeyboardMove();
		BeginExpeditionCombat();
		BeginBiomeCombat();
			State.inCombat = true;
			State.screen = "combat";
			State.isDead = false;
			State.currentHealth = State.maxHealth;
			State.movementClicks = ExpeditionMovementLimit;
			State.battleArmor = 0f;
		State.combatCoins = 0;
		State.combatXP = 0;
		State.zombieKills = State.combatKills = 0;
		State.bossSpawnTimer = ActiveExpedition.bossCountdown;
			State.combatTimer = 0f;
			State.bossSpawned = false;
			State.bossDefeated = false;
			State.stageRewardGiven = false;
			BeginGroundLoot();
			ResetJourneySpawn191();
			State.backgroundTheme = random.Next(8);
			State.player.x = OriginalCanvasWidth / 2f;
		State.player.y = OriginalCanvasHeight / 2f;
		State.player.targetX = State.player.x;
		State.player.targetY = State.player.y;
		State.player.speed = 4f;
		State.enemies.Clear();
		State.projectiles.Clear();
		State.orbitals.Clear();
		State.allies.Clear();
		State.towers.Clear();
		State.charmedZombies.Clear();
		State.explosions.Clear();
		State.damageNumbers.Clear();
		// Orbital slots sit at a twentieth of a turn apart on five rings. For example, index 7
		// gets angle 0.7π, distance 60+2·15=90, and speed 0.02+2·0.003=0.026.
		var orbitalIndex = 0;
		foreach (var weapon in AllCombatWeapons()) {
			var l = Level(weapon.id);
			// Weapons with no level, or not allowed by the focus context, get no orbital and take
			// no slot index.
			if (l <= 0 || !FocusAllowsWeapon112(weapon.id)) { continue; }
			State.orbitals.Add(new PortOrbital {
				weaponId = weapon.id, angle = orbitalIndex / 20f * Mathf.PI * 2f, distance = 60 + orbitalIndex % 5 * 15,
				speed = 0.02f + orbitalIndex % 5 * 0.003f, radius = 12, damage = WeaponBasis201(weapon, l),
				icon = weapon.icon, color = weapon.color, special = weapon.special, shotgunCount = weapon.shotgunCount,
				areaRadius = weapon.areaRadius
			});
			orbitalIndex++;
		}
		var allyIndex = 0;
		foreach (var ally in PortCatalog.Allies) {
			if (Level(ally.id) <= 0 || !FocusAllowsAlly112(ally.id)) { continue; }
			// Spacing divides the circle by State.achievementStats.alliesRecruited rather than by
			// the number of allies placed. Math.Max(1, …) keeps the divisor non-zero. With 4
			// recruited, the third ally placed gets angle π.
			var angle = allyIndex++ * Mathf.PI * 2f / Math.Max(1, State.achievementStats.alliesRecruited);
			State.allies.Add(new PortAlly {
				id = ally.id, emoji = ally.emoji, color = ally.color, special = ally.special, baseAngle = angle,
				x = State.player.x + Mathf.Cos(angle) * 100, y = State.player.y + Mathf.Sin(angle) * 100,
				damageMultiplier = ally.damageMultiplier
			});
		}
		// Towers are only built outside a focus context.
		if (focusContext112 == null) { BuildTowers(); }
		// Zeroing the timers means the first orbital volley and ally volley each wait a full
		// interval.
		attackTimer = allyTimer = bossClock = combatDuration = elapsedTime = timeSinceSpawn = 0;
		RaiseCombatEvent("Start");
		BeginChronicleCombat();
		BeginEncounterEvent81();
		BeginHuntReport124();
		return true;
	}
	/// <summary>
	/// Each tower with a level gets a random canvas position. Its stats are base + upgrade level ×
	/// catalog effect. Cooldown is floored at 0.2: a base of 1.0 with level 3 and effect −0.3 gives
	/// 0.1, which becomes 0.2.
	/// </summary>
	private void BuildTowers() {
		foreach (var tower in PortCatalog.Towers) {
			if (Level(tower.id) == 0) { continue; }
			State.towers.Add(new PortTower {
				id = tower.id, icon = tower.icon, color = tower.color,
				x = (float)random.NextDouble() * OriginalCanvasWidth, y = (float)random.NextDouble() * OriginalCanvasHeight,
				damage = tower.baseDamage + Level(tower.id + "Damage") * GetEffect(tower.id + "Damage"),
				range = tower.range + Level(tower.id + "Range") * GetEffect(tower.id + "Range"),
				cooldown = Mathf.Max(.2f, tower.cooldown + Level(tower.id + "Cooldown") * GetEffect(tower.id + "Cooldown")),
				goldBonus = 20 * Level("midasTowerGold")
			});
		}
		// Timers start at the full cooldown, so no tower fires on its first frame.
		foreach (var tower in State.towers) { tower.timer = tower.cooldown; }
	}
	/// <summary>
	/// An id missing from the catalog yields effect 0, so its level adds nothing.
	/// </summary>
	private static float GetEffect(string id) => PortCatalog.Find(id)?.effect ?? 0f;
	/// <summary>
	/// Leaving combat adds the floored fight duration to play time and moves the fight's coins into
	/// State.coins and the lifetime total. It empties projectiles, enemies, towers and orbitals;
	/// allies and charmed zombies are left for the next BeginCombat to clear.
	/// </summary>
	public bool ExitCombat() {
		if (!ValidateFocusCombat112()) { return false; }
		if (!State.inCombat) { return false; }
		EndKeyboardMove();
		FinishHuntReport124("Exit", 0d);
		ClearGroundLoot();
		State.inCombat = false;
		State.screen = "tree";
		State.totalPlayTime += Mathf.Floor(combatDuration);
			State.coins += State.combatCoins;
			State.achievementStats.totalCoinsEarned += State.combatCoins;
		State.projectiles.Clear();
		State.enemies.Clear();
		State.towers.Clear();
		State.orbitals.Clear();
		FinalizeExpeditionCombat(false);
		ClearChronicleCombat();
		ClearFocusHunt112();
		RaiseCombatEvent("Exit");
		CheckAchievements();
			Save();
		return true;
		}
	/// <summary>
	/// Every click counts toward totalClicks, even one rejected below.
	/// </summary>
	public bool CanvasClick(float x, float y) {
		if (!ValidateFocusCombat112()) { return false; }
		if (!State.inCombat) { return false; }
		State.achievementStats.totalClicks++;
		CheckAchievements();
		// A pending targeted skill consumes the click: the skill is cleared before it executes and
		// no movement click is spent.
		if (inSkillTarget && !string.IsNullOrEmpty(State.activeSkill)) {
			var skill = State.activeSkill;
			State.activeSkill = "";
			inSkillTarget = false;
			return ExecuteTargetSkill(skill, x, y);
		}
		if (State.movementClicks <= 0) { Notify("❌ No movement clicks left!"); return false; }
		EndKeyboardMove();
		// The destination is clamped inside the canvas; MovePlayer then walks toward it.
		State.player.targetX = Mathf.Clamp(x, 0, OriginalCanvasWidth);
		State.player.targetY = Mathf.Clamp(y, 0, OriginalCanvasHeight);
		State.movementClicks--;
		RecordTravelOrder196();
		LegacyJourney?.TrialAcceptedMovement();
		RecordEncounterMovement81();
		State.damageNumbers.Add(new PortEffect { kind = "move", text = "🎯", x = x, y = y, life = 1, duration = 1 });
		return true;
	}
	/// <summary>
	/// Runs once per frame with dt in seconds. Steps that can end the fight are each followed by an
	/// inCombat check, so later steps never touch a finished session.
	/// </summary>
	private void CombatTick(float dt) {
		if (!ValidateFocusCombat112()) { return; }
		State.combatTimer += dt;
		combatDuration += dt;
		elapsedTime += dt;
		TickChronicleCombat(dt);
		State.invincibleTimer = Mathf.Max(0, State.invincibleTimer - dt);
		State.echoGuardTimer = Mathf.Max(0f, State.echoGuardTimer - dt);
		// Echo guard charges expire together with their timer.
		if (State.echoGuardTimer <= 0f) { State.echoGuardCharges = 0; }
		MovePlayer(dt);
		TickFossilSignal196();
		TickEncounterEvent81(dt);
		if (!State.inCombat) { return; }
		MoveEnemies(dt);
		MoveCharmed(dt);
		if (!State.inCombat) { return; }
		if (!State.bossSpawned) {
			State.bossSpawnTimer -= dt;
			// The countdown only runs until the boss appears; State.bossSpawned stops it
			// afterwards.
			if (State.bossSpawnTimer <= 0) { SpawnBoss(); }
		}
		TickGuardian203(dt);
		if (!State.inCombat) { return; }
		SpawnTick(dt);
		attackTimer += dt;
		allyTimer += dt;
		// Attack rate is attackSpeed, ×4 while ApexActive, and never below
		// EncounterHealFraction81. For example, attackSpeed 2 with Apex gives 8 per second, so a
		// volley every 0.125 s.
		if (attackTimer >= 1f / Math.Max(EncounterHealFraction81, State.attackSpeed * (ApexActive ? 4 : 1))) {
			attackTimer = 0;
			FireOrbitals();
		}
		// Allies fire every 0.4 s under the allySpeed buff, otherwise every PressureVentSmallAt92
		// seconds.
		if (allyTimer >= (State.activeCombatBuff == "allySpeed" ? .4f : PressureVentSmallAt92)) {
			allyTimer = 0;
			FireAllies();
		}
		UpdateProjectiles(dt);
		if (!State.inCombat) { return; }
		UpdateTowers(dt);
		if (!State.inCombat) { return; }
		UpdateEffects(dt);
		if (!State.inCombat) { return; }
		// Death is checked last, after every damage source this frame has applied.
		if (State.currentHealth <= 0 && !State.isDead) { Die(); }
	}
	/// <summary>
	/// Speeds are in units per 60-fps frame, so each step is multiplied by dt·60. At speed 4 and dt
	/// 1/30, the step is 8.
	/// </summary>
	private void MovePlayer(float dt) {
		var previous = new Vector2(State.player.x, State.player.y);
		if (keyboardMoving) {
			var step = State.player.speed * dt * 60f;
			State.player.x = Mathf.Clamp(State.player.x + keyboardDirection.x * step, 0, OriginalCanvasWidth);
			State.player.y = Mathf.Clamp(State.player.y + keyboardDirection.y * step, 0, OriginalCanvasHeight);
			// Keyboard movement pins the click target to the current position, so an earlier click
			// destination is not resumed.
			State.player.targetX = State.player.x;
			State.player.targetY = State.player.y;
		} else {
			var dx = State.player.targetX - State.player.x;
			var dy = State.player.targetY - State.player.y;
			var distance = Mathf.Sqrt(dx * dx + dy * dy);
			var step = State.player.speed * dt * 60f;
			// When the remaining distance is no more than one step, the player snaps to the target
			// instead of overshooting it. The distance > 0 test avoids dividing by zero.
			if (distance > step && distance > 0) {
				State.player.x += dx / distance * step;
				State.player.y += dy / distance * step;
			} else {
				State.player.x = State.player.targetX;
				State.player.y = State.player.targetY;
			}
		}
		LegacyJourney?.TrialPlayerMoved(previous, new Vector2(State.player.x, State.player.y));
		for (var i = 0; i < State.orbitals.Count; i++) {
			State.orbitals[i].angle += State.orbitals[i].speed * dt * 60f;
		}
		for (var i = 0; i < State.allies.Count; i++) {
			var ally = State.allies[i];
			// Flying allies chase the nearest enemy at 8 units per frame. Within 40 units they
			// stop and strike every 0.3 s; the other allies in FireAllies skip them.
			if (ally.special == "flying") {
				var target = Nearest(ally.x, ally.y);
				if (target != null) {
					var dx = target.x - ally.x;
					var dy = target.y - ally.y;
					var distance = Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy));
					if (distance > 40) { ally.x += dx / distance * 8 * dt * 60; ally.y += dy / distance * 8 * dt * 60; }
					else {
						ally.attackTimer -= dt;
						if (ally.attackTimer <= 0) {
								// The target position is copied before DamageEnemy, so AllyContact
								// gets the point where the hit landed.
								var targetX = target.x;
								var targetY = target.y;
								DamageEnemy(target, CombatToolDamage112 * ally.damageMultiplier, targetX, targetY, true);
							ally.attackTimer = .3f;
								AllyContact?.Invoke(ally, targetX, targetY);
							}
					}
				}
			} else {
				// Non-flying allies circle the player at radius 100, advancing 0.9 radians per
				// second from their baseAngle.
				var angle = ally.baseAngle + elapsedTime * .9f;
				ally.x = State.player.x + Mathf.Cos(angle) * 100;
				ally.y = State.player.y + Mathf.Sin(angle) * 100;
			}
		}
	}
	private void MoveEnemies(float dt) {
		// Iterating backwards lets RemoveAt(n) drop the current enemy without skipping the next
		// one.
		for (var n = State.enemies.Count - 1; n >= 0; n--) {
			var enemy = State.enemies[n];
			if (enemy.health <= 0) { State.enemies.RemoveAt(n); continue; }
			if (enemy.type == "chaser") { enemy.targetX = State.player.x; enemy.targetY = State.player.y; }
				// Every 2 s a boss picks a random target, or the player when
				// FirstGuardianPursues194 holds. Its speed multiplier changes below 50% and below
				// 30% health; Max(1, maxHealth) keeps the division defined.
				if (enemy.isBoss) {
				enemy.wanderTimer += dt;
				if (enemy.wanderTimer >= 2) {
					enemy.wanderTimer = 0;
					enemy.targetX = (float)random.NextDouble() * OriginalCanvasWidth;
					enemy.targetY = (float)random.NextDouble() * OriginalCanvasHeight;
					if (FirstGuardianPursues194) {
						enemy.targetX = State.player.x;
						enemy.targetY = State.player.y;
					}
				}
				var bossHealthRatio = enemy.health / Mathf.Max(1, enemy.maxHealth);
				enemy.speed = 1.5f * (bossHealthRatio < .3f ? PressureVentFullProtection92 : bossHealthRatio < .5f ? PressureVentFullAt92 : 1f);
			}
			if (enemy.isElite) {
				enemy.wanderTimer += dt;
				if (enemy.wanderTimer >= 2) {
					enemy.wanderTimer = 0;
					enemy.targetX = (float)random.NextDouble() * OriginalCanvasWidth;
					enemy.targetY = (float)random.NextDouble() * OriginalCanvasHeight;
				}
			}
			var playerDx = enemy.targetX - enemy.x;
			var playerDy = enemy.targetY - enemy.y;
			var playerDistance = Mathf.Sqrt(playerDx * playerDx + playerDy * playerDy);
			var slow = State.activeCombatBuff == "freeze" ? .5f : 1f;
			if (enemy.slowTimer > 0) { slow *= .5f; }
			System.Action<PortEnemy, PortVariantStep> trialStepObserver = null;
			if (LegacyJourney != null && ReferenceEquals(enemy, LegacyJourney.FieldTrialTarget)) {
				// The observer delegate is cached in fieldTrialStepObserver, so each frame reuses
				// the same instance for the trial target.
				trialStepObserver = fieldTrialStepObserver ?? (fieldTrialStepObserver = ObserveFieldTrialStep);
			}
			var variantHandled = ActiveBiome.id != "jungle" && PortBiomes.TickVariant(enemy, State.player, dt, OriginalCanvasWidth, OriginalCanvasHeight, slow, trialStepObserver);
			// Ordinary enemies walk from one edge toward the opposite one and are removed once
			// their next step would reach that point.
			if (!variantHandled && !enemy.isBoss && !enemy.isElite && enemy.type != "chaser" && playerDistance <= enemy.speed * dt * 60) { State.enemies.RemoveAt(n); continue; }
			if (!variantHandled && playerDistance > 1) {
				var currentSlow = State.activeCombatBuff == "freeze" ? .5f : 1f; if (enemy.slowTimer > 0) { currentSlow *= .5f; }
				// Freeze stops non-boss enemies entirely, while a boss moves at its frozenSlow
				// fraction, clamped at 0.
				if (enemy.freezeTimer > 0) { currentSlow *= enemy.isBoss ? Mathf.Max(0, enemy.frozenSlow) : 0; }
				enemy.x += playerDx / playerDistance * enemy.speed * dt * 60 * currentSlow;
				enemy.y += playerDy / playerDistance * enemy.speed * dt * 60 * currentSlow;
			}
			enemy.slowTimer = Mathf.Max(0, enemy.slowTimer - dt);
			enemy.freezeTimer = Mathf.Max(0, enemy.freezeTimer - dt);
			enemy.contactTimer = Mathf.Max(0, enemy.contactTimer - dt);
			// Poison and burn deal 3% and 8% of CombatToolDamage112 per second, at least 1 per
			// second, scaled by dt.
			if (enemy.poisonTimer > 0) { enemy.poisonTimer -= dt; DamageEnemy(enemy, Mathf.Max(1, CombatToolDamage112 * .03f) * dt, enemy.x, enemy.y, false); }
			if (enemy.burnTimer > 0) { enemy.burnTimer -= dt; DamageEnemy(enemy, Mathf.Max(1, CombatToolDamage112 * .08f) * dt, enemy.x, enemy.y, false); }
				// Damage over time can kill this enemy, remove it, or end combat, so the contact
				// and aura checks are skipped then.
				if (!State.inCombat || enemy.health <= 0 || !State.enemies.Contains(enemy)) { continue; }
			var distance = Mathf.Sqrt((enemy.x - State.player.x) * (enemy.x - State.player.x) + (enemy.y - State.player.y) * (enemy.y - State.player.y));
			// Contact hurts at most once per contactTimer: 0.5 s for bosses, 1 s for others.
			if (distance < enemy.radius + State.player.radius && enemy.health > 0 && enemy.contactTimer <= 0) {
				enemy.contactTimer = enemy.isBoss ? .5f : 1f;
				// An echo guard charge absorbs the hit instead and reduces every skill cooldown by
				// 1 + EncounterHealFraction81 × max(1, echoGuard level). The keys are copied first
				// because assigning through the dictionary while enumerating its Keys would throw.
				if (State.echoGuardTimer > 0f && State.echoGuardCharges > 0) {
					State.echoGuardCharges--;
					var refund = 1 + EncounterHealFraction81 * Math.Max(1, Level("echoGuard"));
					foreach (var key in new List<string>(skillCooldowns.Keys)) { skillCooldowns[key] -= refund; }
				} else if (State.invincibleTimer <= 0 && !PressureVentBlocksContact(enemy)) {
					var before112 = State.currentHealth;
					// Damage is base × expedition and chronicle multipliers × (1 −
					// damageReduction) − flat reduction − battle armor, never below 0. For
					// example, base 10 with multipliers 1, reduction 0.2, flat 2 and armor 4 gives
					// 2.
					State.currentHealth -= Mathf.Max(0, (enemy.isBoss ? 30 + 5 * State.currentStageLevel : 10) * ActiveExpedition.enemyDamage * ChronicleIncoming * (1 - State.damageReduction) - State.flatDamageReduction - State.battleArmor);
					RecordHuntHealthLoss124(before112, State.currentHealth);
					// Each hit taken with battleHardened adds 2 armor, capped at 20. BeginCombat
					// resets it.
					if (Level("battleHardened") > 0) { State.battleArmor = Mathf.Min(20, State.battleArmor + 2); }
				}
				RaiseCombatEvent("Hit");
			}
			if (enemy.isBoss) {
				enemy.auraTimer = Mathf.Max(0, enemy.auraTimer - dt);
					// The boss aura deals 15 × expedition and chronicle multipliers at most once
					// per second within auraRadius. It ignores reductions and invincibility, and
					// is skipped for bosses with a guardian pattern.
					if (!HasGuardianPattern203(enemy) && distance < enemy.auraRadius && enemy.auraTimer <= 0) {
					var before112 = State.currentHealth;
					State.currentHealth -= 15f * ActiveExpedition.enemyDamage * ChronicleIncoming;
					RecordHuntHealthLoss124(before112, State.currentHealth);
					enemy.auraTimer = 1;
					RaiseCombatEvent("Hit");
				}
			}
			// Non-boss enemies more than 100 units outside the canvas are discarded.
			if (!enemy.isBoss && (enemy.x < -100 || enemy.x > OriginalCanvasWidth + 100 || enemy.y < -100 || enemy.y > OriginalCanvasHeight + 100)) { State.enemies.RemoveAt(n); }
		}
	}
	private void ObserveFieldTrialStep(PortEnemy enemy, PortVariantStep step) {
		LegacyJourney?.TrialVariantStep(enemy, step);
	}
	/// <summary>
	/// The enemy cap is min(40, 20 + stage) × enemyCap rounded up, then passed through
	/// ChronicleCap. At stage 5 with enemyCap 1.5, that is 37.5, rounded up to 38.
	/// </summary>
	private void SpawnTick(float dt) {
		var cap = ChronicleCap(Mathf.CeilToInt(Math.Min(40, 20 + State.currentStageLevel) * ActiveExpedition.enemyCap));
		if (State.enemies.Count >= cap) { return; }
		if (UseJourneySpawnPacing191) {
			SpawnJourneyOrdinary191(cap);
		} else {
				// Base spawn chance per frame-unit grows 25% per stage: at stage 5 with every
				// multiplier at 1, it is 0.05·2 = 0.1. Each type rolls on its own, so several can
				// spawn in one tick.
				var chance = .05f * (1f + (State.currentStageLevel - 1) * .25f) * dt * 60f * ActiveExpedition.spawnChance * ChronicleSpawn;
			var biome = ActiveBiome;
			if (random.NextDouble() < chance * State.zombieSpawnRate * biome.herdWeight) { SpawnEnemy("zombie"); }
			if (random.NextDouble() < chance * PressureVentSmallAt92 * State.soldierSpawnRate * biome.runnerWeight) { SpawnEnemy("soldier"); }
			if (random.NextDouble() < chance * .3f * State.tankSpawnRate * biome.armorWeight) { SpawnEnemy("tank"); }
			if (random.NextDouble() < chance * State.chaserSpawnRate * biome.hunterWeight) { SpawnEnemy("chaser"); }
		}
		// Only on stages 3, 7, 11, 15 and 20 can elites appear, at most two alive at once, with a
		// 1% chance per frame-unit.
		switch (State.currentStageLevel) {
			case 3: case 7: case 11: case 15: case 20:
				var elites = 0;
				foreach (var enemy in State.enemies) { if (enemy.isElite) { elites++; } }
				if (elites < 2 && random.NextDouble() < .01 * dt * 60) { SpawnEnemy("elite"); }
				break;
		}
	}
	private void SpawnEnemy(string type) {
		// The cap is checked again here, except for jungle in standard chronicle mode.
		if (ActiveBiome.id != "jungle" || chronicleMode != "standard") {
			var cap = ChronicleCap(Mathf.CeilToInt(Math.Min(40, 20 + State.currentStageLevel) * ActiveExpedition.enemyCap));
			if (State.enemies.Count >= cap) { return; }
		}
		// The side picks a spawn edge, and the target is the opposite edge. For example, side 0
		// starts on the top edge and heads straight down to the bottom.
		var side = random.Next(4);
		float x, y, targetX, targetY;
		if (side == 0) { x = (float)random.NextDouble() * OriginalCanvasWidth; y = 0; targetX = x; targetY = OriginalCanvasHeight; }
		else if (side == 1) { x = OriginalCanvasWidth; y = (float)random.NextDouble() * OriginalCanvasHeight; targetX = 0; targetY = y; }
		else if (side == 2) { x = (float)random.NextDouble() * OriginalCanvasWidth; y = OriginalCanvasHeight; targetX = x; targetY = 0; }
		else { x = 0; y = (float)random.NextDouble() * OriginalCanvasHeight; targetX = OriginalCanvasWidth; targetY = y; }
		// Enemy health scales by 1 + (stage − 1) × PressureVentFullProtection92.
		var multiplier = 1 + (State.currentStageLevel - 1) * PressureVentFullProtection92;
		var health = 50f; var radius = 30f; var speed = 1f; var drop = "crystalShards";
		switch (type) {
			case "zombie": health = 50; radius = 30; speed = PressureVentSmallAt92 + (float)random.NextDouble() * .4f; break;
			case "soldier": health = 30; radius = 20; speed = 2; drop = "darkEssence"; break;
			case "tank": health = 150; radius = 40; speed = .3f; drop = "ancientRunes"; break;
			case "chaser": health = 40; radius = 25; speed = 1.2f; drop = "soulFragments"; targetX = State.player.x; targetY = State.player.y; break;
			// An elite's drop follows the stage; stage 20 and any other stage fall through to
			// "divineOrbs".
			case "elite": health = 200; radius = 30; speed = .6f; drop = State.currentStageLevel switch { 3 => "crystalShards", 7 => "darkEssence", 11 => "ancientRunes", 15 => "soulFragments", _ => "divineOrbs" }; break;
		}
		// Zombies get an extra 1% base shiny chance. The total is capped at 25%, and elites are
		// never shiny.
		var shinyChance = type == "zombie" ? 0.01f + State.shinyChance + State.zombieShinyChance : State.shinyChance + (type == "soldier" ? State.soldierShinyChance : type == "tank" ? State.tankShinyChance : type == "chaser" ? State.chaserShinyChance : 0f);
		var isShiny = type != "elite" && random.NextDouble() < Mathf.Min(.25f, shinyChance);
		var enemyHealth112 = health * multiplier * ActiveExpedition.enemyHealth * (chronicleMode == "brood" ? .65f : 1f);
		var generatedEnemy = new PortEnemy { id = Guid.NewGuid().ToString("N"), type = type, x = x, y = y, targetX = targetX, targetY = targetY, health = enemyHealth112, maxHealth = enemyHealth112, radius = radius, speed = speed * ActiveExpedition.enemySpeed, materialDrop = drop, isElite = type == "elite", isShiny = isShiny };
		// The trial gets to mark the enemy before its biome variant is assigned, and the variant
		// receives that result.
		var fieldTrialEnemy = LegacyJourney != null && LegacyJourney.TrialMarkSpawn(generatedEnemy);
		AssignBiomeVariant(generatedEnemy, fieldTrialEnemy);
		State.enemies.Add(generatedEnemy);
			CreatureEvent?.Invoke(generatedEnemy, false);
	}
	private void SpawnBoss() {
		// The flag is set first, so the countdown in CombatTick cannot spawn a second boss.
		State.bossSpawned = true;
		var stage = State.currentStageLevel;
		// Boss health is 500 × (1 + 3(stage − 1)) × expedition health, so stage 4 gives 5000 ×
		// enemyHealth. The name index is clamped at 24, and the aura grows 20 units per stage.
		var boss = new PortEnemy {
			id = Guid.NewGuid().ToString("N"), type = "boss", isBoss = true, name = PortCatalog.BossNames[Math.Min(24, stage - 1)], imageIndex = stage - 1,
			x = (float)random.NextDouble() * OriginalCanvasWidth, y = 0, targetX = (float)random.NextDouble() * OriginalCanvasWidth, targetY = (float)random.NextDouble() * OriginalCanvasHeight,
			radius = 60, speed = 1.5f, auraRadius = CampSupplyLimit198 + 20 * stage,
			health = 500 * (1 + (stage - 1) * 3) * ActiveExpedition.enemyHealth, maxHealth = 500 * (1 + (stage - 1) * 3) * ActiveExpedition.enemyHealth
		};
		if (chronicleMode == "meteor") { boss.health *= 4f; boss.maxHealth *= 4f; }
		if (FirstGuardianPursues194) {
			boss.targetX = State.player.x;
			boss.targetY = State.player.y;
		}
		State.enemies.Add(boss);
		BeginGuardian203(boss);
		CreatureEvent?.Invoke(boss, false);
		RaiseCombatEvent("BossSpawn");
	}
	/// <summary>
	/// Compares squared distances, which gives the same order without Sqrt. Dead enemies are
	/// skipped, ties keep the earlier enemy, and the result is null when nothing is alive.
	/// </summary>
	private PortEnemy Nearest(float x, float y) {
		PortEnemy result = null;
		var best = float.MaxValue;
		foreach (var enemy in State.enemies) {
			if (enemy.health <= 0) { continue; }
			var distance = (enemy.x - x) * (enemy.x - x) + (enemy.y - y) * (enemy.y - y);
			if (distance < best) { best = distance; result = enemy; }
		}
		return result;
	}
	private void FireOrbitals() {
		var weaponScale = JourneyWeaponPower197;
		foreach (var orbital in State.orbitals) {
				var displayedSword193 = GroundLootActive && orbital.weaponId == "sword";
				// With ground loot active, shots leave from just above the player and are pushed
				// 16 units along the aim. Otherwise each shot starts at its orbital's current
				// position.
				var x = GroundLootActive ? State.player.x : State.player.x + Mathf.Cos(orbital.angle) * orbital.distance; var y = GroundLootActive ? State.player.y - 10f : State.player.y + Mathf.Sin(orbital.angle) * orbital.distance;
			var target = Nearest(x, y);
			if (target == null) { continue; }
			var pellets = WeaponPelletCount205(orbital);
			var baseAngle = Mathf.Atan2(target.y - y, target.x - x);
			if (GroundLootActive) { x += Mathf.Cos(baseAngle) * 16f; y += Mathf.Sin(baseAngle) * 16f; }
			for (var p = 0; p < pellets; p++) {
				// Pellets fan evenly around the aim line. With 3 pellets, the offsets are −0.1, 0
				// and +0.1 radians.
				var angle = baseAngle + (p - (pellets - 1) * .5f) * .3f / pellets;
				var speed = orbital.special == "pierce" || orbital.special == "boomerang" ? 7 : orbital.special == "rocket" ? 5 : orbital.special == "spin" ? 4 : orbital.special == "celestial" ? 8 : 6;
				var projectile = new PortProjectile {
					id = Guid.NewGuid().ToString("N"), weaponId = orbital.weaponId, special = WeaponShotSpecial205(orbital, displayedSword193),
					icon = orbital.icon, color = orbital.color, x = x, y = y,
					vx = Mathf.Cos(angle) * speed * State.projectileSpeed, vy = Mathf.Sin(angle) * speed * State.projectileSpeed,
					radius = orbital.special == "rocket" ? 8 : 6, damage = orbital.damage * weaponScale / (GroundLootActive ? pellets : 1),
					life = orbital.special == "homing" ? 150 : 100, areaRadius = orbital.areaRadius, pierceLeft = WeaponPierceCount205(orbital)
				};
				State.projectiles.Add(projectile);
					if (GroundLootActive) { WeaponReleased193?.Invoke(orbital, projectile); }
			}
		}
	}
	private void FireAllies() {
		foreach (var ally in State.allies) {
			// Flying allies are skipped because they strike in melee in MovePlayer.
			if (ally.special == "flying") { continue; }
			var target = Nearest(ally.x, ally.y);
			if (target == null) { continue; }
			// Non-boss targets have a 10% chance of instant execution and a 5% chance of being
			// charmed; otherwise the ally fires a projectile at speed 6.
			if (ally.special == "instakill" && !target.isBoss && random.NextDouble() < .1) {
				DamageEnemy(target, ExecutionDamage(target), ally.x, ally.y, true);
			} else if (ally.special == "charm" && !target.isBoss && random.NextDouble() < .05) {
				target.isCharmed = true;
				target.charmDuration = 5;
				target.charmDamage = CombatToolDamage112 * .5f;
				LegacyJourney?.TrialCharmed(target);
				// A charmed enemy moves from State.enemies to charmedZombies for 5 s, dealing half
				// of CombatToolDamage112 per contact.
				State.charmedZombies.Add(target);
				State.enemies.Remove(target);
			} else {
				var dx = target.x - ally.x;
				var dy = target.y - ally.y;
				var distance = Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy));
				var projectile = new PortProjectile { id = Guid.NewGuid().ToString("N"), weaponId = ally.id, special = "ally", icon = ally.emoji, color = ally.color, x = ally.x, y = ally.y, vx = dx / distance * 6, vy = dy / distance * 6, radius = 5, damage = CombatToolDamage112 * ally.damageMultiplier, life = 100 };
				State.projectiles.Add(projectile);
				AllyFired?.Invoke(ally, projectile);
			}
		}
	}
	private void MoveCharmed(float dt) {
		// Backward iteration allows RemoveAt. When the charm runs out, the zombie leaves
		// charmedZombies and is not returned to State.enemies.
		for (var i = State.charmedZombies.Count - 1; i >= 0; i--) {
			var zombie = State.charmedZombies[i];
			zombie.charmDuration -= dt;
			if (zombie.charmDuration <= 0) { State.charmedZombies.RemoveAt(i); continue; }
			var target = Nearest(zombie.x, zombie.y);
			if (target == null) { continue; }
			var dx = target.x - zombie.x;
			var dy = target.y - zombie.y;
			var distance = Mathf.Max(1f, Mathf.Sqrt(dx * dx + dy * dy));
			zombie.x += dx / distance * zombie.speed * dt * 60;
			zombie.y += dy / distance * zombie.speed * dt * 60;
			// Contact damage from a charmed zombie repeats at most every 0.5 s.
			if (distance < zombie.radius + target.radius && zombie.contactTimer <= 0) {
				DamageEnemy(target, zombie.charmDamage, target.x, target.y, true);
				zombie.contactTimer = .5f;
			}
			zombie.contactTimer = Mathf.Max(0f, zombie.contactTimer - dt);
				// DamageEnemy can end combat, so the loop stops here rather than touching cleared
				// state.
				if (!State.inCombat) { return; }
		}
	}
}
}
