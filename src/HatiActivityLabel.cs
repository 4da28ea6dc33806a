/*
 * Builds the status text shown over the companion wolf: an activity line, then its name. Results
 * are cached per character for half a second of game time, so the component lookups and network
 * reads run at most about twice a second per wolf. The ConditionalWeakTable lets each entry go
 * away with its character.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiActivityLabel
    {
        private sealed class Cache
        {
            internal float Until;

            internal string Text;
        }

        private static readonly ConditionalWeakTable<Character, Cache> Labels = new ConditionalWeakTable<Character, Cache>();

        internal static string Get(Character wolf, CompanionDog dog)
        {
            Cache cached = Labels.GetValue(wolf, delegate { return new Cache(); });
            if (cached.Text != null && Time.time < cached.Until) return cached.Text;
            cached.Until = Time.time + .5f;
            ZDO zdo = dog.GetZdo();
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            HatiMount mount = wolf.GetComponent<HatiMount>();
            HatiPersonality personality = wolf.GetComponent<HatiPersonality>();
            GameObject follow = ai == null ? null : ai.GetFollowTarget();
            DogMode mode = dog.Mode;
            // Each mode stores its destination point under a different key, and every other mode
            // uses the away point.
            string key = mode == DogMode.Kennel ? "aifriend.dog.kennel" : mode == DogMode.Home ? "aifriend.dog.home" : mode == DogMode.Stay ? "aifriend.dog.stayPoint" : "aifriend.dog.awayPoint";
            // If the key is missing, the default is the wolf's own position, so the distance is 0
            // and the wolf counts as arrived.
            bool arrived = zdo != null && Vector3.Distance(wolf.transform.position, zdo.GetVec3(key, wolf.transform.position)) <= HatiPointWaiting.ArrivalDistance;
            string activity = HatiActivityText.Describe(mode, (int)dog.LifeState, ai != null && ai.HaveTarget(), mount != null && mount.IsRidden, personality != null && personality.Yielding, zdo == null ? 0 : zdo.GetInt("aifriend.dog.restPose", (int)DogRestPose.Standing), dog.Backpack != null && dog.Backpack.IsReadable && dog.Backpack.IsFull, arrived, follow != null && follow.GetComponent<ItemDrop>() != null);
            // The activity line is drawn at 70% size above the name.
            cached.Text = "<size=70%>" + activity + "</size>\nХати";
            return cached.Text;
        }
    }
}
