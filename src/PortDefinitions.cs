/*
 * Plain serializable data types describe purchasable ports and the nodes of a port tree, holding
 * values with no logic of their own. PortDef carries a port's text, costs, limits and combat
 * stats. PortTreeNode places a node at x/y coordinates and links it to other nodes by id strings.
 * PortCost holds the five material amounts that a tree node can cost.
 */
using System;
using UnityEngine;

namespace AlbeTec
{
    [Serializable]
    public sealed class PortCost
    {
        public int crystalShards;
        public int darkEssence;
        public int ancientRunes;
        public int soulFragments;
        public int divineOrbs;
    }

    [Serializable]
    public sealed class PortDef
    {
        public string id;
        public string name;
        public string desc;
        public string icon;
        public string emoji;
        public string color;
        public string category;
        public string special;
        public string parent;
        public string element;
        public int baseCost;
        public int unlockLevel;
        public int unlockPrestige;
        public int bossTokenCost;
        public int materialCost;
        /// <summary>
        /// The constructor assigns maxLevel and costMultiplier again, using parameter defaults that
        /// also equal one.
        /// </summary>
        public int maxLevel = 1;
        public float costMultiplier = 1f;
        public int areaRadius;
        public int shotgunCount;
        public float baseDamage;
        public float damageMultiplier;
        public float attackSpeed;
        public float range;
        public float cooldown;
        public float effect;

        /// <summary>
        /// Only these eight fields are set here; every other field keeps its zero or null default
        /// until assigned elsewhere.
        /// </summary>
        public PortDef(string category, string id, string name, string desc, int baseCost = 0,
                       float costMultiplier = 1f, int maxLevel = 1, float effect = 0f)
        {
            this.category = category;
            this.id = id;
            this.name = name;
            this.desc = desc;
            this.baseCost = baseCost;
            this.costMultiplier = costMultiplier;
            this.maxLevel = maxLevel;
            this.effect = effect;
        }
    }

    [Serializable]
    public sealed class PortTreeNode
    {
        public string id;
        public string icon;
        public string classOnly;
        public float x;
        public float y;
        public int prestigeCost;
        /// <summary>
        /// Holds the ids of linked nodes; the constructor replaces this array with its params
        /// argument, which is an empty array when no ids are passed.
        /// </summary>
        public string[] connections = Array.Empty<string>();
        /// <summary>
        /// Starts with every material amount at zero, and the constructor leaves it unchanged.
        /// </summary>
        public PortCost materialCost = new PortCost();

        public PortTreeNode(string id, float x, float y, string icon, params string[] connections)
        {
            this.id = id;
            this.x = x;
            this.y = y;
            this.icon = icon;
            this.connections = connections;
        }
    }
}
