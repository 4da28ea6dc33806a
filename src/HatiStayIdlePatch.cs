/*
 * Replaces base wandering with standing still, not running, for a living companion owned by this
 * client when it is told to stay or its owner is the sleeping local player, unless it has a target
 * or a follow target.
 */
using HarmonyLib;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(BaseAI), "RandomMovement")]
    internal static class HatiStayIdlePatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            MonsterAI monster = __instance as MonsterAI;
            Player player = Player.m_localPlayer;
            bool sleeping = player != null && dog != null && player.GetPlayerID() == dog.OwnerId && player.IsSleeping();
            if (dog == null || monster == null || (dog.Mode != DogMode.Stay && !sleeping)
                || dog.LifeState != DogLifeState.Alive || dog.GetZdo() == null || !dog.GetZdo().IsOwner()
                || monster.HaveTarget() || monster.GetFollowTarget() != null) return true;
            __instance.StopMoving();
            __instance.GetComponent<Character>().SetRun(false);
            return false;
        }
    }
}
