/*
 * Data shapes for the Chronicle save and its catalog entries. PortLegacyJourneySave and its nested
 * rest and workshop saves are marked Serializable, so JsonUtility writes their public fields; the
 * nested objects start out non-null. The mode, cosmetic and chapter definitions are read-only
 * records filled by their constructors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    /// <summary>Workshop save: Chronicle-only ownership plus source/exhibit
    /// selection.</summary>
    [Serializable]
    public sealed class PortFossilWorkshopSave
    {
        public string sourceClaimReceipt;
        /// <summary>
        /// A bitmask of completed workshop steps.
        /// </summary>
        public int completedMask;
        public string selectedExhibit="none";
    }

    /// <summary>Exact Chronicle victory origin of a Savanna rest.</summary>
    [Serializable]
    public sealed class PortSavannaRestOrigin
    {
        public string victoryReceipt;
        public string biomeId;
        public string expeditionId;
        public string chronicleMode;
        public int stage;
    }

    [Serializable]
    public sealed class PortSavannaRestSave
    {
        /// <summary>
        /// Holds the exact victory a rest came from; stage bits alone do not supply it.
        /// </summary>
        public PortSavannaRestOrigin origin;
        public int preparedMask;
    }

    public sealed class PortLegacyMode
    {
        public readonly string id,title,description;
        /// <summary>
        /// The Chronicle stage at which this mode becomes available.
        /// </summary>
        public readonly int unlockStage;
        public PortLegacyMode(string id,string title,string description,int unlockStage)
        {this.id=id;this.title=title;this.description=description;this.unlockStage=unlockStage;}
    }
    public sealed class PortLegacyCosmetic
    {
        public readonly string id,title,description,requiredMode;
        /// <summary>
        /// requiredModeStages defaults to 0 and requiredMode to null when no mode condition
        /// applies.
        /// </summary>
        public readonly int unlockStage,requiredModeStages;
        public readonly Color tint;
        public PortLegacyCosmetic(string id,string title,string description,int stage,Color tint,string mode=null,int modeStages=0)
        {this.id=id;this.title=title;this.description=description;unlockStage=stage;this.tint=tint;requiredMode=mode;requiredModeStages=modeStages;}
    }
    public sealed class PortLegacyChapter
    {
        public readonly string id,title;
        /// <summary>
        /// The stage range this chapter covers.
        /// </summary>
        public readonly int firstStage,lastStage;
        public PortLegacyChapter(string id,string title,int first,int last)
        {this.id=id;this.title=title;firstStage=first;lastStage=last;}
    }

    [Serializable]
    public sealed class PortLegacyJourneySave
    {
        /// <summary>
        /// Bit n-1 marks stage n as cleared; 25 stages fit in bits 0 through 24.
        /// </summary>
        public int clearedStageMask;
        public int meteorStageMask;
        public int broodStageMask;
        public int frenzyStageMask;
        public int victories;
        public int kills;
        public int skillCasts;
        /// <summary>
        /// Defaults to 4; the self-test treats version 5 as a future save that must not be trusted
        /// or rewritten.
        /// </summary>
        public int version=4;
        public string selectedMode="standard";
        public string selectedCosmetic="natural";
        public string selectedFieldTrial="off";
        public List<string> fieldNotes=new List<string>();
        public List<string> victoryReceipts=new List<string>();
        public PortSavannaRestSave savannaRest=new PortSavannaRestSave();
        public PortFossilWorkshopSave fossilWorkshop=new PortFossilWorkshopSave();
    }

}
