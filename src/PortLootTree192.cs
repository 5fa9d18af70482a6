/*
 * Builds a fixed catalogue of loot-tree upgrades once, at type initialisation, and adds them to a
 * skill-tree node graph. Four branches of nine nodes each are generated from shared cost and level
 * tables, and weapon-technique upgrades are appended after them. Upgrades can then be looked up by
 * id. Extend adds their nodes to an existing node array and links each one to its parent. Display
 * helpers turn a material key into a name and a source label.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>
    /// An immutable record pairing an upgrade's definition and tree node with its parent id,
    /// material, cost, required level and effect.
    /// </summary>
    internal sealed class PortLootUpgrade
    {
        public readonly PortDef Definition; public readonly PortTreeNode Node; public readonly string Parent,Material;
        public readonly int Cost,RequiredLevel; public readonly PortLootEffect Effect;
        public PortLootUpgrade(PortDef definition,PortTreeNode node,string parent,string material,int cost,int requiredLevel,PortLootEffect effect)
        {Definition=definition;Node=node;Parent=parent;Material=material;Cost=cost;RequiredLevel=requiredLevel;Effect=effect;}
    }

    internal static class PortLootTree192
    {
        /// <summary>
        /// The static fields run their initialisers in textual order, so Ranks, Costs and Levels
        /// must stay above Upgrades, which Build fills from them.
        /// </summary>
        private static readonly string[] Ranks={"I","II","III","IV","V"};
        /// <summary>
        /// Each index is one node position within a branch: 0 to 4 are the main chain, 5 and 6 the
        /// first side chain, 7 and 8 the second side chain. Costs and Levels must have the same
        /// length, because AddBranch loops over Costs and indexes Levels.
        /// </summary>
        private static readonly int[] Costs={2,4,7,11,16,3,7,5,10};
        private static readonly int[] Levels={2,2,3,5,8,2,4,3,6};
        public static readonly PortLootUpgrade[] Upgrades=Build();
        /// <summary>
        /// ToDictionary throws on a repeated id, so duplicate ids across the branches and the
        /// weapon techniques fail type initialisation.
        /// </summary>
        private static readonly Dictionary<string,PortLootUpgrade> ById=Upgrades.ToDictionary(x=>x.Definition.id,x=>x);
        /// <summary>
        /// Returns null for a null or unknown id instead of throwing.
        /// </summary>
        public static PortLootUpgrade Find(string id){return id!=null&&ById.TryGetValue(id,out PortLootUpgrade result)?result:null;}

        private static PortLootUpgrade[] Build()
        {
            var nodes=new List<PortLootUpgrade>(36);
            AddBranch(nodes,"crystal","damageBoost1","crystalShards","Crystal Edge","Crystal Fletching","Crystal Point","💎",
                new[]{new Vector2(1350,850),new Vector2(1730,580),new Vector2(1950,340),new Vector2(2165,100),new Vector2(2380,-145),
                    new Vector2(1740,260),new Vector2(1970,105),new Vector2(2295,410),new Vector2(2520,280)},
                PortLootEffect.Damage,.025f,PortLootEffect.Projectile,.13f,PortLootEffect.Damage,.035f);
            AddBranch(nodes,"essence","projectileSpeed","darkEssence","Dusk Tempo","Night Sight","Shadow Reflex","●",
                new[]{new Vector2(2350,1230),new Vector2(2550,1230),new Vector2(2750,1230),new Vector2(2950,1230),new Vector2(3150,1230),
                    new Vector2(2550,1010),new Vector2(2750,1010),new Vector2(2750,1450),new Vector2(2950,1450)},
                PortLootEffect.Cadence,.035f,PortLootEffect.Critical,.01f,PortLootEffect.Cadence,.06f);
            AddBranch(nodes,"rune","maxHealth1","ancientRunes","Bone Ward","Stone Skin","Fossil Heart","◇",
                new[]{new Vector2(1150,610),new Vector2(1180,390),new Vector2(1190,170),new Vector2(1200,-50),new Vector2(1210,-270),
                    new Vector2(780,405),new Vector2(770,185),new Vector2(1435,215),new Vector2(1430,-15)},
                PortLootEffect.Health,10,PortLootEffect.Guard,.5f,PortLootEffect.Health,18);
            AddBranch(nodes,"soul","critDamage1","soulFragments","Trail Sense","Ghost Step","Gatherer's Reach","◈",
                new[]{new Vector2(1190,1380),new Vector2(1565,1945),new Vector2(1530,2160),new Vector2(1530,2380),new Vector2(1530,2600),
                    new Vector2(1260,2130),new Vector2(1260,2350),new Vector2(1810,2270),new Vector2(1810,2490)},
                PortLootEffect.Reach,4,PortLootEffect.Move,1,PortLootEffect.Reach,7);
            nodes.AddRange(PortWeaponTechniques205.Upgrades);
            return nodes.ToArray();
        }

        /// <summary>
        /// Each positions array must hold at least nine entries, one for each index of Costs.
        /// </summary>
        private static void AddBranch(List<PortLootUpgrade> nodes,string key,string anchor,string material,string main,string sideA,string sideB,string icon,Vector2[] positions,PortLootEffect rootEffect,float rootPower,PortLootEffect firstEffect,float firstPower,PortLootEffect secondEffect,float secondPower)
        {
            string Id(int index)=>"loot-"+key+"-"+(index+1);
            for(int i=0;i<Costs.Length;i++)
            {
                // Maps the index to a rank within its chain; for example, i=6 gives the first side
                // chain at rank 1, shown as "II".
                bool root=i<5,first=i>=5&&i<7;int rank=root?i:first?i-5:i-7;
                // For i=5 the parent is node 1, for i=7 it is node 2, and otherwise it is the
                // previous node. For i=0 the result is -1, which makes the anchor id the parent;
                // so id "loot-key-6" hangs from "loot-key-2".
                Vector2 position=positions[i];int parentIndex=i==5?1:i==7?2:i-1;
                PortLootEffect effect=root?rootEffect:first?firstEffect:secondEffect;
                float power=root?rootPower:first?firstPower:secondPower;
                var definition=new PortDef("normal",Id(i),(root?main:first?sideA:sideB)+" "+Ranks[rank],
                    Describe(effect,power),0,1,1,power){icon=icon};
                var node=new PortTreeNode(Id(i),position.x,position.y,icon);
                // The material is shared by all nine nodes of the branch.
                nodes.Add(new PortLootUpgrade(definition,node,parentIndex<0?anchor:Id(parentIndex),material,Costs[i],Levels[i],effect));
            }
        }

        /// <summary>
        /// Every upgrade's parent must be present in source or among the upgrades, or the index
        /// lookup throws. Node ids must also be unique across both sets.
        /// </summary>
        public static PortTreeNode[] Extend(PortTreeNode[] source)
        {
            var result=source.Concat(Upgrades.Select(u=>u.Node)).ToArray();
            var index=result.ToDictionary(n=>n.id); foreach(var upgrade in Upgrades)
            {PortTreeNode parent=index[upgrade.Parent];parent.connections=parent.connections.Concat(new[]{upgrade.Node.id}).ToArray();}
            return result;
        }

        /// <summary>
        /// Percentage effects scale power by 100 with at most one decimal, so 0.025 becomes "+2.5%
        /// weapon damage". Health and Reach truncate to whole numbers, and the other cases return
        /// fixed text that ignores power.
        /// </summary>
        private static string Describe(PortLootEffect effect,float power)
        {
            switch(effect)
            {
                case PortLootEffect.Damage:return "+"+(power*100).ToString("0.#",CultureInfo.InvariantCulture)+"% weapon damage";
                case PortLootEffect.Projectile:return "+13% projectile speed";
                case PortLootEffect.Cadence:return "+"+(power*100).ToString("0.#",CultureInfo.InvariantCulture)+"% attack speed";
                case PortLootEffect.Critical:return "+1 percentage point critical chance";
                case PortLootEffect.Health:return "+"+((int)power)+" max health";
                case PortLootEffect.Guard:return "−0.5 contact damage";
                case PortLootEffect.Reach:return "+"+((int)power)+" loot pickup radius";
                default:return "+1 movement click";
            }
        }
        /// <summary>
        /// Any unlisted material, including null, falls back to "Coins".
        /// </summary>
        public static string Name(string material){switch(material){case"crystalShards":return"Crystal Shards";case"darkEssence":return"Dark Essence";case"ancientRunes":return"Ancient Runes";case"soulFragments":return"Soul Fragments";case"divineOrbs":return"Divine Orbs";default:return"Coins";}}
        /// <summary>
        /// An unlisted material, including "divineOrbs", gets an empty source.
        /// </summary>
        public static string Source(string material){switch(material){case"crystalShards":return"Featherclaw / Pachycephalosaurus";case"darkEssence":return"Dilophosaurus / Pteranodon";case"ancientRunes":return"Triceratops / Ankylosaurus";case"soulFragments":return"Smilodon / Velociraptor";default:return"";}}
    }
}
