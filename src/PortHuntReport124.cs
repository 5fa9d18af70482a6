/*
 * Immutable summary of one finished run: combat totals, stage and identifiers, loadout lists,
 * skill tallies, and coin and material recovery. The constructor copies the weapon, ally and skill
 * inputs into new collections, so later changes to the caller's sequences or dictionary do not
 * show here. The materials array is wrapped rather than copied, so it stays shared with the
 * caller. Skill ids are exposed in sorted order, and SkillCount reads the private tally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeTec
{
public sealed class PortHuntReport124
{
    public string Outcome { get; }
    public double CombatSeconds { get; }
    public double DamageApplied { get; }
    public double HealthLost { get; }
    public int DamageContacts { get; }
    public int Stage { get; }
    public string BiomeId { get; }
    public string ExpeditionId { get; }
    public string ChronicleModeId { get; }
    public bool Focus { get; }
    public IReadOnlyList<string> WeaponIds { get; }
    public IReadOnlyList<string> AllyIds { get; }
    public IReadOnlyList<string> SkillIds { get; }
    public double CoinsLeftOnGround { get; }
    public double CoinsCollectedAtEnd { get; }
    public IReadOnlyList<double> MaterialsRecovered { get; }

    private readonly Dictionary<string, int> skillCounts;

    internal PortHuntReport124(
        string outcome,
        double seconds,
        double damage,
        double lost,
        int contacts,
        int stage,
        string biome,
        string expedition,
        string chronicle,
        bool focus,
        IEnumerable<string> weapons,
        IEnumerable<string> allies,
        Dictionary<string, int> skills,
        double coinsLeft,
        double[] materials,
        double coinsAtEnd = 0d)
    {
        Outcome = outcome;
        CombatSeconds = seconds;
        DamageApplied = damage;
        HealthLost = lost;
        DamageContacts = contacts;
        Stage = stage;
        BiomeId = biome;
        ExpeditionId = expedition;
        ChronicleModeId = chronicle;
        Focus = focus;
        WeaponIds = new ReadOnlyCollection<string>(new List<string>(weapons));
        AllyIds = new ReadOnlyCollection<string>(new List<string>(allies));
        // Keys match by exact characters whatever comparer the source used, so "Fire" and "fire"
        // are separate skills.
        skillCounts = new Dictionary<string, int>(skills, StringComparer.Ordinal);
        var ids = new List<string>(skillCounts.Keys);
        // Ordinal sorting makes the order independent of dictionary enumeration, and uppercase
        // sorts before lowercase, e.g. "Zap" before "arc".
        ids.Sort(StringComparer.Ordinal);
        SkillIds = new ReadOnlyCollection<string>(ids);
        CoinsLeftOnGround = coinsLeft;
        MaterialsRecovered = Array.AsReadOnly(materials);
        CoinsCollectedAtEnd = coinsAtEnd;
    }

    internal static readonly IReadOnlyList<string> MaterialIds =
        Array.AsReadOnly(new[] { "crystalShards", "darkEssence", "ancientRunes", "soulFragments", "divineOrbs" });

    /// <summary>
    /// A null id returns 0 instead of reaching TryGetValue, which throws on null, and an unknown id
    /// also returns 0.
    /// </summary>
    public int SkillCount(string id) =>
        id != null && skillCounts.TryGetValue(id, out int count) ? count : 0;
}
}
