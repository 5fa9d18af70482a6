namespace AlbeTec
{
    /// <summary>
    /// One hunt style. Every factor multiplies the classic value, so the standard profile is all
    /// ones with the classic 30 s guardian countdown.
    /// </summary>
    public sealed class PortExpeditionProfile
    {
        public string id;
        public string name;
        public float enemyHealth = 1f;
        public float enemyDamage = 1f;
        public float enemySpeed = 1f;
        public float enemyCap = 1f;
        public float spawnChance = 1f;
        public float skillCooldown = 1f;
        public float bossCountdown = 30f;
        public float movementCharges = 1f;
    }
}
