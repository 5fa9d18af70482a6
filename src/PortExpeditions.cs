using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// The hunt styles: the classic hunt and the three optional expeditions with their contract
    /// rules. An unknown id reads as the classic hunt.
    /// </summary>
    public static class PortExpeditions
    {
        public static readonly IReadOnlyList<PortExpeditionProfile> Profiles = new[]
        {
            new PortExpeditionProfile { id = "standard", name = "Klassische Jagd" },
            // +60% spawn chance, +50% enemy cap, ordinary creatures 15% faster.
            new PortExpeditionProfile { id = "stampede", name = "Herdenansturm", spawnChance = 1.6f, enemyCap = 1.5f, enemySpeed = 1.15f },
            // Active skill cooldowns 30% shorter, contact and aura damage +25%.
            new PortExpeditionProfile { id = "amberStorm", name = "Bernsteinsturm", skillCooldown = .7f, enemyDamage = 1.25f },
            // 60% of the movement charges, enemy health +20%, guardian after 24 s.
            new PortExpeditionProfile { id = "fossilTrial", name = "Fossilienprüfung", movementCharges = .6f, enemyHealth = 1.2f, bossCountdown = 24f }
        };

        public static bool Exists(string id)
        {
            for (int i = 0; i < Profiles.Count; i++) if (Profiles[i].id == id) return true;
            return false;
        }

        public static PortExpeditionProfile Get(string id)
        {
            for (int i = 0; i < Profiles.Count; i++) if (Profiles[i].id == id) return Profiles[i];
            return Profiles[0];
        }

        /// <summary>
        /// Creatures to defeat for the kill contract: 10 at stage 1, two more per stage, at most 40.
        /// </summary>
        public static int KillTarget(int stage)
        {
            return Mathf.Min(40, 8 + 2 * Mathf.Max(1, stage));
        }
    }
}
