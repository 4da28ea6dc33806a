/*
 * Keeps a copy of the game's Demister mist ball following a living, owned companion, except on a
 * dedicated server. Refresh runs every LateUpdate. It releases the copy when the companion is
 * gone, unowned, dead or protected by HatiDungeonShelter. Until the copy exists, it tries at most
 * once per second to build one from the Demister status effect's prefab. It then moves the ball
 * ahead of the companion and widens its range with speed.
 */
using System;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiMistAura : MonoBehaviour
    {
        internal const float RadiusMultiplier = 1.5f;

        private CompanionDog dog;
        private Humanoid wolf;
        private ZNetView view;
        private GameObject aura;
        private float nextRetry;
        private float baseRadius;
        private ParticleSystemForceField field;

        private void Awake()
        {
            dog = GetComponent<CompanionDog>();
            wolf = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
        }

        private void LateUpdate() { Refresh(); }

        internal void Refresh()
        {
            if (!dog || !wolf || !view || !view.IsValid() || dog.OwnerId == 0L || wolf.IsDead() ||
                HatiDungeonShelter.IsProtected(dog) || (ZNet.instance && ZNet.instance.IsDedicated())) { Release(); return; }
            Vector3 center = wolf.GetCenterPoint() + Vector3.up * 0.75f;
            if (aura == null)
            {
                if (Time.time < nextRetry) return;
                nextRetry = Time.time + 1f;
                if (ObjectDB.instance == null) return;
                SE_Demister demister = ObjectDB.instance.GetStatusEffect("Demister".GetStableHashCode()) as SE_Demister;
                if (demister == null || demister.m_ballPrefab == null) return;
                ParticleSystemForceField prefabField = demister.m_ballPrefab.GetComponent<ParticleSystemForceField>();
                // The prefab must carry a Demister and a force field with a finite, positive end
                // range, because that range sets baseRadius.
                if (demister.m_ballPrefab.GetComponent<Demister>() == null || prefabField == null ||
                    prefabField.endRange <= 0f || float.IsNaN(prefabField.endRange) || float.IsInfinity(prefabField.endRange)) return;
                aura = UnityEngine.Object.Instantiate(demister.m_ballPrefab, center, Quaternion.identity);
                aura.name = "Hati_MistAura";
                field = aura.GetComponent<ParticleSystemForceField>();
                baseRadius = prefabField.endRange * RadiusMultiplier;
                // Cancels any pending DisableForcefield invoke on the copy, so the field stays
                // enabled.
                aura.GetComponent<Demister>().CancelInvoke("DisableForcefield");
                field.enabled = true;
                field.endRange = baseRadius;
                aura.SetActive(true);
            }
            Vector3 velocity = wolf.GetVelocity();
            velocity.y = 0f;
            float speed = (float)Math.Sqrt((double)velocity.x * velocity.x + (double)velocity.z * velocity.z);
            if (float.IsNaN(speed) || float.IsInfinity(speed)) { velocity = Vector3.zero; speed = 0f; }
            // Example: a prefab end range of 4 gives a baseRadius of 6. At speed 3 the ball sits 3
            // ahead and its range is 6 + 4.5 = 10.5. At speed 10 the lead caps at 4.5 and the
            // range caps at 12, twice baseRadius.
            float offset = Math.Min(speed, baseRadius * 0.75f);
            // Below 0.05 the ball stays centred, which also avoids dividing by a near-zero speed.
            if (speed > 0.05f) center += velocity * (offset / speed);
            field.endRange = baseRadius + Math.Min(speed * RadiusMultiplier, baseRadius);
            field.enabled = true;
            aura.transform.position = center;
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }
        internal void Release()
        {
            if (aura == null) return;
            aura.SetActive(false);
            UnityEngine.Object.Destroy(aura);
            // Resetting nextRetry lets the next Refresh rebuild the aura at once.
            aura = null; field = null; baseRadius = 0f; nextRetry = 0f;
        }
    }
}
