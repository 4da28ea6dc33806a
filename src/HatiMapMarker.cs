/*
 * Keeps one minimap pin on the local player's companion, refreshed every 2 seconds. The pin is
 * cleared when the minimap, ZDOMan or local player changes. It is also cleared when no companion
 * ZDO owned by that player is found, or when its map preference is 0. Otherwise its label follows
 * the life state, and its position follows the loaded body or else the ZDO.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiMapMarker : MonoBehaviour
    {
        private Minimap map;
        private Minimap.PinData pin;
        private ZDOMan world;
        private long ownerId;
        private float nextUpdate;

        private void Update()
        {
            if (Time.time < nextUpdate) return;
            nextUpdate = Time.time + 2f;
            Player player = Player.m_localPlayer;
            // A changed minimap or world instance means the old pin belongs elsewhere, so it is
            // dropped before the new references are stored.
            if (map != Minimap.instance || world != ZDOMan.instance || !player || player.GetPlayerID() != ownerId)
            {
                Clear(); map = Minimap.instance; world = ZDOMan.instance; ownerId = player ? player.GetPlayerID() : 0L;
            }
            if (!player || !map || world == null || !Plugin.Instance) return;
            CompanionDog dog = Plugin.Instance.FindOwnedDog(player);
            CompanionDogLifecycle lifecycle = GetComponent<CompanionDogLifecycle>();
            ZDO zdo = dog ? dog.GetZdo() : lifecycle ? lifecycle.TrackedDog(player) : null;
            if (zdo == null || zdo.GetLong("aifriend.dog.owner", 0L) != ownerId ||
                HatiPreferences.Value(zdo, "aifriend.dog.map", 1) == 0) { Clear(); return; }
            DogLifeState lifeState = (DogLifeState)zdo.GetInt("aifriend.dog.life", 0);
            string label = lifeState == DogLifeState.Downed ? "Хати · ранен" :
                lifeState == DogLifeState.WaitingDawn ? "Хати · до рассвета" : "Хати";
            Vector3 current = dog ? dog.transform.position : zdo.GetPosition();
            // A label change removes and re-adds the pin instead of renaming it in place.
            if (pin != null && pin.m_name != label) { map.RemovePin(pin); pin = null; }
            if (pin == null) pin = map.AddPin(current, Minimap.PinType.Icon3, label, false, false);
            if (pin != null) { pin.m_pos = current; pin.m_name = label; }
        }

        private void Clear()
        {
            if (map && pin != null) map.RemovePin(pin);
            pin = null;
        }

        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }
    }
}
