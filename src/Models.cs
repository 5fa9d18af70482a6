/*
 * Plain data records for a running game: the player's position and movement target, enemies with
 * their status timers and flags, projectiles, orbiting weapons, allies, towers, transient effects,
 * auto-combat tallies, achievement counters, and an id/level pair. Each class is sealed, marked
 * [Serializable] and keeps its data in public fields with no methods beyond constructors. A
 * serializer that reads public fields of serializable classes, such as Unity's JsonUtility, can
 * therefore copy them as they are. Field initializers supply the values a newly constructed record
 * starts with.
 */
using System;
using System.Collections.Generic;

namespace AlbeTec
{
    [Serializable]
    public sealed class PortLevel
    {
        public string id;
        public int level;

        /// <summary>
        /// The explicit parameterless constructor is needed because declaring the two-argument
        /// constructor removes the implicit default one; new PortLevel() and object initializers
        /// rely on it.
        /// </summary>
        public PortLevel() { }
        public PortLevel(string id, int level) { this.id = id; this.level = level; }
    }

    [Serializable]
    public sealed class PortPlayer
    {
        /// <summary>
        /// The player starts at (450, 300) with its target set to the same point, so a new record
        /// has no pending movement until targetX or targetY changes.
        /// </summary>
        public float x = 450f;
        public float y = 300f;
        public float targetX = 450f;
        public float targetY = 300f;
        public float speed = 4f;
        public float radius = 35f;
    }

    [Serializable]
    public sealed class PortEnemy
    {
        public string id;
        public string type;
        public string name;
        public string materialDrop;
        public string variant;
        public int behaviorPhase;
        public float behaviorClock;
        public float behaviorAimX;
        public float behaviorAimY;
        public int imageIndex;
        public float x;
        public float y;
        public float targetX;
        public float targetY;
        public float radius;
        public float health;
        public float maxHealth;
        public float speed;
        public float auraRadius;
        public float wanderTimer;
        public float auraTimer;
        public bool isShiny;
        public bool isElite;
        public bool isCharmed;
        public bool isBoss;
        public float slowTimer;
        public float poisonTimer;
        public float burnTimer;
        public float freezeTimer;
        public float frozenSlow;
        public float contactTimer;
        public float charmDuration;
        public float charmDamage;
        /// <summary>
        /// Unlike the other behavior fields, behaviorSide and behaviorSpeedFactor start at 1 rather
        /// than the zero default.
        /// </summary>
        public float behaviorSide = 1f;
        public float behaviorSpeedFactor = 1f;
    }

    [Serializable]
    public sealed class PortProjectile
    {
        public string id;
        public string weaponId;
        public string special;
        public string icon;
        public string color;
        public float x;
        public float y;
        public float vx;
        public float vy;
        public float radius;
        public float damage;
        public float life;
        public float areaRadius;
        public bool hit;
        public int pierceLeft;
        /// <summary>
        /// Initialized to an empty list so a newly constructed projectile can record hit enemy ids
        /// without a null check; nothing here ties the list's length to pierceLeft.
        /// </summary>
        public List<string> hitEnemyIds = new List<string>();
    }

    [Serializable]
    public sealed class PortOrbital
    {
        public string weaponId;
        public string icon;
        public string special;
        public string color;
        public float angle;
        public float distance;
        public float speed;
        public float radius;
        public float damage;
        public float areaRadius;
        public int shotgunCount;
    }

    [Serializable]
    public sealed class PortAlly
    {
        public string id;
        public string emoji;
        public string color;
        public string special;
        public float x;
        public float y;
        public float baseAngle;
        public float damageMultiplier;
        public float attackTimer;
        public float radius = 18f;
    }

    [Serializable]
    public sealed class PortTower
    {
        public string id;
        public string icon;
        public string color;
        public float x;
        public float y;
        public float damage;
        public float range;
        public float cooldown;
        public float timer;
        public int goldBonus;
    }

    [Serializable]
    public sealed class PortEffect
    {
        public string kind;
        public string text;
        public string color;
        public float x;
        public float y;
        public float radius;
        public float life;
        public float duration;
        public float damage;
        public float timer;
        public int count;
    }

    [Serializable]
    public sealed class PortAutoCombat
    {
        public bool active;
        public int zombiesKilled;
        public int bossesKilled;
        public float progress;
        public float zombieAccumulator;
        public float tickAccumulator;
        public float elapsed;
        /// <summary>
        /// The coin and XP totals are doubles while the kill counts are ints, so the totals can
        /// grow far past int's limit of about 2.1 billion.
        /// </summary>
        public double totalCoins;
        public double totalXp;
        /// <summary>
        /// Only currentStage has a non-zero default, so a new record points at stage 1 rather than
        /// stage 0.
        /// </summary>
        public int currentStage = 1;
    }

    [Serializable]
    public sealed class PortAchievementStats
    {
        public int zombieKills;
        public int bossKills;
        public int prestigeCount;
        public int totalClicks;
        public int weaponsUnlocked;
        public int alliesRecruited;
        public int upgradesPurchased;
        public double totalCoinsEarned;
        public int claimedCount;
    }
}
