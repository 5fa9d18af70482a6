namespace AlbeTec
{
    /// <summary>
    /// One hunting ground: its arena art, the spawn weights of the four creature roles (herd =
    /// zombie, runner = soldier, armor = tank, hunter = chaser) and the chance that an ordinary
    /// spawn becomes the biome variant of its role.
    /// </summary>
    public sealed class PortBiomeProfile
    {
        public string id;
        public string name;
        public string description;
        public string backgroundResource;
        public float herdWeight = 1f;
        public float runnerWeight = 1f;
        public float armorWeight = 1f;
        public float hunterWeight = 1f;
        public float variantChance;
    }
}
