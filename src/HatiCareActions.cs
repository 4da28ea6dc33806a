/*
 * Checks and performs the owner's feeding and reviving of Hati, and returns a player-facing
 * message on every path. Feed and both Revive overloads first pass through Prepare. Prepare
 * requires the local, living owner, not teleporting or in a cutscene, within 4 m, plus the
 * expected life state and control of the dog's ZDO. Only then does the dog's own Feed or Revive
 * run, and its boolean result picks the success message or the missing-food message.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiCareActions
    {
        private static bool Prepare(CompanionDog dog, Player owner, DogLifeState life,
            out string message)
        {
            // The distance text is the default, so each owner, ownership or range failure in the
            // first check reports it.
            message = "Подойди к своему Хати ближе (до 4 м).";
            if (dog == null || owner == null || owner != Player.m_localPlayer ||
                owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() ||
                dog.OwnerId != owner.GetPlayerID() ||
                Vector3.Distance(owner.transform.position, dog.transform.position) > 4f)
                return false;
            if (dog.LifeState != life)
            {
                message = life == DogLifeState.Downed
                    ? "Поднять можно только раненого Хати до рассвета."
                    : "Хати сейчас не может есть.";
                return false;
            }
            // This check runs last, so a control failure is reported only for an otherwise
            // eligible dog. The dog's Feed or Revive is not reached, so no food is used.
            if (!CompanionDogOrders.CanControl(dog.GetZdo(), owner))
            {
                message = "Ждём управление Хати от сервера — повтори через пару секунд; еда не потрачена.";
                return false;
            }
            return true;
        }

        internal static bool Feed(CompanionDog dog, Player owner, ItemDrop.ItemData item, out string message)
        {
            if (!Prepare(dog, owner, DogLifeState.Alive, out message)) return false;
            Humanoid wolf = dog.GetComponent<Humanoid>();
            if (wolf == null) { message = "Хати ещё загружается — повтори через пару секунд."; return false; }
            // Health within 1 HP of maximum counts as full, and feeding is refused.
            if (wolf.GetHealth() >= wolf.GetMaxHealth() - 1f)
            {
                message = "Хати здоров; еда не потрачена."; return false;
            }
            if (dog.FoodTier >= 3)
            {
                message = "Уже действует максимальная регенерация: 30 HP/4 с; еда не потрачена.";
                return false;
            }

            // A null item calls the owner-only Feed overload. The message reads FoodTier after
            // feeding: 0 means fully restored, and other tiers show the amount and the interval
            // divided by 1000, so 4000 becomes 4.
            bool fed = item == null ? dog.Feed(owner) : dog.Feed(owner, item);
            message = fed
                ? dog.FoodTier == 0
                    ? "Хати поел и полностью восстановился."
                    : "Хати поел: " + DogFoodRegeneration.Amount(dog.FoodTier) + " HP/" +
                      DogFoodRegeneration.Interval(dog.FoodTier) / 1000L + " с, до полного здоровья."
                : "Нужна животная еда в инвентаре; кость или трофей используй, наведясь на Хати.";
            return fed;
        }

        internal static bool Revive(CompanionDog dog, Player owner, out string message)
        {
            return Revive(dog, owner, null, out message);
        }

        internal static bool Revive(CompanionDog dog, Player owner, ItemDrop.ItemData item, out string message)
        {
            if (!Prepare(dog, owner, DogLifeState.Downed, out message)) return false;
            bool revived = dog.Revive(owner, item);
            message = revived
                ? "Хати поднялся и снова дышит спокойно."
                : "Нужна животная еда в инвентаре; кость или трофей используй, наведясь на Хати.";
            return revived;
        }
    }
}
