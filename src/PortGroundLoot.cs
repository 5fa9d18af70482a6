/*
 * Immutable record of one dropped pickup (where it lies, its coins, a material name with its
 * count, and when it dropped), constructible only from within this assembly.
 */
using UnityEngine;

namespace AlbeTec
{
public readonly struct PortGroundLoot
{
    public readonly Vector2 Position;
    public readonly double Coins;
    public readonly string Material;
    public readonly int Amount;
    public readonly float DroppedAt;

    internal PortGroundLoot(Vector2 position, double coins, string material, int amount, float droppedAt)
    {
        Position = position;
        Coins = coins;
        Material = material;
        Amount = amount;
        DroppedAt = droppedAt;
    }
}
}
