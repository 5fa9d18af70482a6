/*
 * Defines two technique upgrades for each of the sword, bow and dagger as loot-upgrade entries,
 * each with a tree position, material cost and required level. Node builds every entry with an id
 * of the form "tech-weapon-tier", and Weapon maps such an id back to its weapon name.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace AlbeTec {
internal static class PortWeaponTechniques205 {
	/// <summary>
	/// Tier 1 requires the bare weapon id and tier 2 requires tier 1; for example,
	/// Node("bow",2,...) yields id "tech-bow-2" with prerequisite "tech-bow-1".
	/// </summary>
	static PortLootUpgrade Node(string weapon, int tier, string material, int cost, int level, float x, float y, string name, string description) {
		string id = "tech-" + weapon + "-" + tier;
		return new PortLootUpgrade(new PortDef("normal", id, name, description, 0, 1f, 1, 0) { icon = "◆" }, new PortTreeNode(id, x, y, "◆"), tier == 1 ? weapon : "tech-" + weapon + "-1", material, cost, level, PortLootEffect.Technique);
	}
	internal static string Weapon(string id) {
		if (id == null || !id.StartsWith("tech-", StringComparison.Ordinal)) return null;
		// Only tiers 1 and 2 match, so "tech-sword-3" returns null.
		foreach (string weapon in new[] { "sword", "bow", "dagger" }) if (id == "tech-" + weapon + "-1" || id == "tech-" + weapon + "-2") return weapon;
		return null;
	}
	/// <summary>
	/// In each pair, tier 2 costs three times the tier 1 material amount and needs level 6 instead
	/// of 3.
	/// </summary>
	internal static readonly PortLootUpgrade[] Upgrades = new[] {
		Node("sword",1,"crystalShards",12,3,1121.622f,743.243f,"Barbed Spear I","The spear pierces 2 targets. Each later hit deals half the previous damage."),
		Node("sword",2,"crystalShards",36,6,1270.27f,594.595f,"Barbed Spear II","The spear pierces 3 targets. Each later hit deals half the previous damage."),
		Node("bow",1,"darkEssence",8,3,1121.622f,1254.595f,"Forked Arrow I","Fires 2 arrows in a narrow fan. The weapon's total damage is split between them."),
		Node("bow",2,"darkEssence",24,6,1121.622f,1484.324f,"Forked Arrow II","Fires 3 arrows in a narrow fan. The weapon's total damage is split between them."),
		Node("dagger",1,"soulFragments",8,3,835f,1336.757f,"Seeking Claw I","After hitting, a claw turns toward another enemy once. Each later hit deals half the previous damage."),
		Node("dagger",2,"soulFragments",24,6,713.378f,1404.324f,"Seeking Claw II","After hitting, a claw can turn toward another enemy twice. Each later hit deals half the previous damage.")
	};
}}
