/*
 * Reads, updates and stores a companion wolf's recorded owner stats (health, weapon damage and
 * body armor) on the wolf's ZDO, migrating older key layouts according to the stored schema
 * number. Observe reads the current record. It feeds in the player's live stats and writes back
 * only when this peer owns the ZDO and the given player is alive and matches the stored owner ID.
 * Initialize starts from zeros instead. Save writes only changed values and stamps schema 4.
 */
namespace ValheimAICompanion
{
    /// <summary>
    /// Persists the best statistics ever observed by this wolf.
    ///
    /// The owner is not a ZNetView owner.  Keeping the record on the wolf makes
    /// ownership loss or permanent transfer unable to erase its progression.
    /// </summary>
    internal static class CompanionDogProgression
    {
        private const string HealthKey = "aifriend.dog.peakHealth";
        private const string DamageKey = "aifriend.dog.peakDamage";
        private const string ArmorKey = "aifriend.dog.peakArmor";
        private const string SchemaKey = "aifriend.dog.statSchema";
        private const string OwnerHealthKey = "aifriend.dog.ownerPeakHealth";
        private const string OwnerDamageKey = "aifriend.dog.ownerPeakDamage";
        private const string OwnerArmorKey = "aifriend.dog.ownerPeakArmor";

        internal static DogStatPeaks Observe(ZDO zdo, Player owner)
        {
            if (zdo == null) return new DogStatPeaks(0f, 0f, 0f);
            // Schema 2 and above read the owner-peak keys, but damage counts only from schema 4
            // on; for example, schema 3 yields the stored health and armor with damage 0. Below
            // schema 2, the older peak keys go through FromLegacy, with health falling back to the
            // ZDO max health and then to 35.
            DogStatPeaks peaks = zdo.GetInt(SchemaKey, 0) >= 2
                ? new DogStatPeaks(
                    zdo.GetFloat(OwnerHealthKey, 0f),
                    zdo.GetInt(SchemaKey, 0) >= 4
                        ? zdo.GetFloat(OwnerDamageKey, 0f) : 0f,
                    zdo.GetFloat(OwnerArmorKey, 0f))
                : DogStatPeaks.FromLegacy(
                    zdo.GetFloat(HealthKey, zdo.GetFloat(ZDOVars.s_maxHealth, 35f)),
                    zdo.GetFloat(DamageKey, 6f),
                    zdo.GetFloat(ArmorKey, 0f));
            if (!zdo.IsOwner() || owner == null || owner.IsDead()
                || zdo.GetLong("aifriend.dog.owner", 0L) != owner.GetPlayerID())
                return peaks;
            // Clears any damage value carried over from a pre-4 layout, so the only damage figure
            // stored is one measured now.
            if (zdo.GetInt(SchemaKey, 0) < 4) peaks.OwnerDamage = 0f;
            ObserveOwner(ref peaks, owner);
            Save(zdo, peaks);
            return peaks;
        }

        internal static void Initialize(ZDO zdo, Player owner)
        {
            if (zdo == null || !zdo.IsOwner() || owner == null || owner.IsDead()
                || zdo.GetLong("aifriend.dog.owner", 0L) != owner.GetPlayerID())
                return;
            DogStatPeaks peaks = new DogStatPeaks(0f, 0f, 0f);
            ObserveOwner(ref peaks, owner);
            Save(zdo, peaks);
        }

        private static void ObserveOwner(ref DogStatPeaks peaks, Player owner)
        {
            float ownerDamage = HatiWeaponDamage.ForOwner(owner);
            peaks.Observe(owner.GetMaxHealth(), ownerDamage, owner.GetBodyArmor());
        }

        private static void Save(ZDO zdo, DogStatPeaks peaks)
        {
            // The -1 default means a missing key always gets written; equal values skip the Set
            // call entirely.
            if (zdo.GetFloat(OwnerHealthKey, -1f) != peaks.OwnerHealth)
                zdo.Set(OwnerHealthKey, peaks.OwnerHealth);
            if (zdo.GetFloat(OwnerDamageKey, -1f) != peaks.OwnerDamage)
                zdo.Set(OwnerDamageKey, peaks.OwnerDamage);
            if (zdo.GetFloat(OwnerArmorKey, -1f) != peaks.OwnerArmor)
                zdo.Set(OwnerArmorKey, peaks.OwnerArmor);
            if (zdo.GetInt(SchemaKey, 0) != 4) zdo.Set(SchemaKey, 4);
        }

        internal static DogStatPeaks Observe(CompanionDog dog, Player owner)
        {
            ZNetView view = dog == null ? null : dog.GetComponent<ZNetView>();
            return Observe(view != null && view.IsValid() ? view.GetZDO() : null, owner);
        }
    }
}
