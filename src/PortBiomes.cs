using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// The six hunting grounds and the four biome variants with their native behaviour. A variant
    /// walks in (phase 0) until its clock reaches its cycle, locks its aim at the player and winds
    /// up (phase 1), rushes along that aim (phase 2) and recovers (phase 3). The ankylosaur has no
    /// rush: it walks like an ordinary creature and only carries its armour.
    /// </summary>
    public static class PortBiomes
    {
        public static readonly IReadOnlyList<PortBiomeProfile> Profiles = new[]
        {
            new PortBiomeProfile { id = "jungle", name = "Urwald", backgroundResource = "Redesign/arena-jungle", variantChance = 0f,
                description = "Featherclaws, Dilophosaurier, Triceratopse und Smilodons: die vertrauten Kreaturen des ersten Reviers." },
            new PortBiomeProfile { id = "amberSavanna", name = "Bernsteinsavanne", backgroundResource = "Redesign/arena-amber-savanna",
                herdWeight = 1.4f, runnerWeight = .9f, armorWeight = .7f, hunterWeight = .8f, variantChance = .35f,
                description = "Pachy-Herden senken die Köpfe und stürmen nach kurzer Vorwarnung los. Weiche seitlich aus der Bahn." },
            new PortBiomeProfile { id = "frostHollows", name = "Frostsenken", backgroundResource = "Redesign/arena-frost",
                herdWeight = .8f, runnerWeight = .7f, armorWeight = 1.4f, hunterWeight = 1.2f, variantChance = .4f,
                description = "Gepanzerte Ankylosaurier halten viel aus, und Raptoren suchen im Schnee deine Flanke." },
            new PortBiomeProfile { id = "fossilCavern", name = "Fossilhöhlen", backgroundResource = "Redesign/arena-fossil-cavern",
                herdWeight = .8f, runnerWeight = .8f, armorWeight = 1.1f, hunterWeight = 1.4f, variantChance = .45f,
                description = "Zwischen alten Knochen lauern Raptoren. Nach einem kurzen Zucken springen sie dich an." },
            new PortBiomeProfile { id = "emberCoast", name = "Glutküste", backgroundResource = "Redesign/arena-ember-coast81",
                herdWeight = .9f, runnerWeight = 1.5f, armorWeight = .8f, hunterWeight = .9f, variantChance = .5f,
                description = "Pteranodons kreisen über der Brandung und stoßen nach einer Warnlinie herab." },
            new PortBiomeProfile { id = "starMarsh", name = "Sternensumpf", backgroundResource = "Redesign/arena-star-marsh81",
                herdWeight = 1.1f, runnerWeight = 1.1f, armorWeight = 1.1f, hunterWeight = 1.1f, variantChance = .6f,
                description = "Alle vier Revierformen teilen sich das Stillwasser. Lies jede Vorwarnung, bevor sie losbricht." }
        };

        /// <summary>
        /// Index order matches the creature roles tank, zombie, chaser and soldier, and the rows of
        /// the variant sprite sheet.
        /// </summary>
        public static readonly IReadOnlyList<string> VariantIds = new[] { "ankylosaur", "pachy", "raptor", "pteranodon" };
        static readonly string[] VariantRoles = { "tank", "zombie", "chaser", "soldier" };
        static readonly string[] VariantNames = { "Ankylosaurus", "Pachycephalosaurus", "Velociraptor", "Pteranodon" };

        sealed class Motion
        {
            public float cycle, windup, rushDuration, rushSpeed, recovery, flank, hover;
        }

        // Pachy: a 155-unit rush at Stampede speed (5 × 1.15 × 60 × .45) reaches a hero 170 away
        // (reach 65) but not one 250 away, and windup plus rush end within 1.05 s.
        static readonly Dictionary<string, Motion> Motions = new Dictionary<string, Motion>(StringComparer.Ordinal)
        {
            { "pachy", new Motion { cycle = 1.8f, windup = .6f, rushDuration = .45f, rushSpeed = 5f, recovery = .6f } },
            { "raptor", new Motion { cycle = 1.4f, windup = .35f, rushDuration = .3f, rushSpeed = 7f, recovery = .45f, flank = 70f } },
            { "pteranodon", new Motion { cycle = 2.2f, windup = .5f, rushDuration = .45f, rushSpeed = 6f, recovery = .7f, hover = 150f } }
        };

        public static bool Exists(string id)
        {
            for (int i = 0; i < Profiles.Count; i++) if (Profiles[i].id == id) return true;
            return false;
        }

        /// <summary>An unknown id reads as the jungle.</summary>
        public static PortBiomeProfile Get(string id)
        {
            for (int i = 0; i < Profiles.Count; i++) if (Profiles[i].id == id) return Profiles[i];
            return Profiles[0];
        }

        public static string VariantForRole(string role)
        {
            int index = Array.IndexOf(VariantRoles, role);
            return index < 0 ? null : VariantIds[index];
        }

        public static string VariantName(string variant)
        {
            for (int i = 0; i < VariantIds.Count; i++) if (VariantIds[i] == variant) return VariantNames[i];
            return variant;
        }

        public static float Windup(string variant) { Motion m; return Motions.TryGetValue(variant ?? "", out m) ? m.windup : 0f; }
        public static float RushDuration(string variant) { Motion m; return Motions.TryGetValue(variant ?? "", out m) ? m.rushDuration : 0f; }
        /// <summary>Units per 60 fps frame, as the other creature speeds.</summary>
        public static float RushSpeed(string variant) { Motion m; return Motions.TryGetValue(variant ?? "", out m) ? m.rushSpeed : 0f; }

        /// <summary>
        /// Moves a rushing variant one step and reports the step to the observer. Returns false for
        /// creatures without a rush, which the ordinary movement then handles. A frozen variant
        /// neither moves nor advances its clock; a slow scales the distance but not the clock.
        /// </summary>
        public static bool TickVariant(PortEnemy enemy, PortPlayer player, float dt, float width, float height, float slow,
            Action<PortEnemy, PortVariantStep> observer)
        {
            Motion m;
            if (enemy == null || enemy.isBoss || enemy.isElite || string.IsNullOrEmpty(enemy.variant) || !Motions.TryGetValue(enemy.variant, out m)) return false;
            if (enemy.freezeTimer > 0f) return true;
            Vector2 from = new Vector2(enemy.x, enemy.y);
            int phaseBefore = enemy.behaviorPhase;
            switch (enemy.behaviorPhase)
            {
                case 1:
                    enemy.behaviorClock += dt;
                    if (enemy.behaviorClock >= m.windup) { enemy.behaviorPhase = 2; enemy.behaviorClock = 0f; }
                    break;
                case 2:
                {
                    float step = Mathf.Min(dt, Mathf.Max(0f, m.rushDuration - enemy.behaviorClock));
                    float distance = m.rushSpeed * enemy.behaviorSpeedFactor * 60f * slow * step;
                    enemy.x = Mathf.Clamp(enemy.x + enemy.behaviorAimX * distance, 0f, Mathf.Max(1f, width));
                    enemy.y = Mathf.Clamp(enemy.y + enemy.behaviorAimY * distance, 0f, Mathf.Max(1f, height));
                    enemy.behaviorClock += dt;
                    if (enemy.behaviorClock >= m.rushDuration) { enemy.behaviorPhase = 3; enemy.behaviorClock = 0f; }
                    break;
                }
                case 3:
                    enemy.behaviorClock += dt;
                    if (enemy.behaviorClock >= m.recovery) { enemy.behaviorPhase = 0; enemy.behaviorClock = 0f; }
                    break;
                default:
                {
                    enemy.behaviorPhase = 0;
                    enemy.behaviorClock += dt;
                    Vector2 toPlayer = new Vector2(player.x - enemy.x, player.y - enemy.y);
                    if (enemy.behaviorClock >= m.cycle)
                    {
                        // The aim is locked here and the creature stands still on this step.
                        Vector2 aim = toPlayer.sqrMagnitude > .0001f ? toPlayer.normalized : new Vector2(enemy.behaviorSide, 0f);
                        enemy.behaviorAimX = aim.x; enemy.behaviorAimY = aim.y;
                        enemy.behaviorPhase = 1; enemy.behaviorClock = 0f;
                        break;
                    }
                    // Raptors close in beside the player, pteranodons circle at a distance and the
                    // herd walks straight in.
                    Vector2 goal = new Vector2(player.x, player.y);
                    if (toPlayer.sqrMagnitude > .0001f)
                    {
                        Vector2 away = -toPlayer.normalized, side = new Vector2(-away.y, away.x) * enemy.behaviorSide;
                        if (m.flank > 0f) goal += side * m.flank;
                        if (m.hover > 0f) goal += (away * .8f + side * .6f).normalized * m.hover;
                    }
                    Vector2 delta = goal - new Vector2(enemy.x, enemy.y);
                    float travel = enemy.speed * dt * 60f * slow;
                    if (delta.magnitude > travel) delta = delta.normalized * travel;
                    enemy.x = Mathf.Clamp(enemy.x + delta.x, 0f, Mathf.Max(1f, width));
                    enemy.y = Mathf.Clamp(enemy.y + delta.y, 0f, Mathf.Max(1f, height));
                    break;
                }
            }
            observer?.Invoke(enemy, new PortVariantStep { from = from, to = new Vector2(enemy.x, enemy.y), phaseBefore = phaseBefore, phaseAfter = enemy.behaviorPhase, slow = slow, width = width, height = height });
            return true;
        }
    }
}
