/*
 * Builds a one-line status text for the companion from its synced data: a fixed message when there
 * is no data or it is downed or waiting for dawn, otherwise bite range at current health, bite
 * ceiling, armor, maximum health and any food regeneration.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiStatus
    {
        internal static string Describe(ZDO zdo)
        {
            if (zdo == null) return "Хати пока не найден в загруженном мире.";
            DogLifeState state = (DogLifeState)zdo.GetInt("aifriend.dog.life", 0);
            if (state == DogLifeState.Downed)
                return "Ранен · ждёт рассвета или безопасного возвращения. Подними обычной едой через взаимодействие или используй выбранную кость/трофей на Хати.";
            if (state == DogLifeState.WaitingDawn) return "Ждёт следующего рассвета, чтобы вернуться домой.";
            DogStatPeaks peaks = CompanionDogProgression.Observe(zdo, null);
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            float health = zdo.GetFloat(ZDOVars.s_health, peaks.Health);
            // Non-finite stored health counts as full; the limit figure below recomputes damage at
            // ratio 0 and takes the top of the spread.
            float ratio = float.IsNaN(health) || float.IsInfinity(health) ? 1f : health / peaks.Health;
            float bite = DogAttackScaling.Damage(peaks.OwnerDamage, ratio, night, false);
            return "Укус " + DogAttackScaling.Spread(bite, night, false, 0f).ToString("0.#") + "–"
                + DogAttackScaling.Spread(bite, night, false, 1f).ToString("0.#")
                + " · предел " + DogAttackScaling.Spread(DogAttackScaling.Damage(peaks.OwnerDamage, 0f, night, false), night, false, 1f).ToString("0.#")
                + (night ? " (ночью ×2)" : "") + " · защита " + peaks.Armor.ToString("0.#")
                + " · максимум здоровья " + peaks.Health.ToString("0.#") + FoodDescription(zdo);
        }
        private static string FoodDescription(ZDO zdo)
        {
            // Tier is clamped to 0–3; tier 0 adds nothing, otherwise the interval is divided by
            // 1000 to show seconds.
            int tier = Mathf.Clamp(zdo.GetInt("aifriend.dog.foodTier", 0), 0, 3);
            return tier == 0 ? "" : " · еда " + tier + "/3: +" + DogFoodRegeneration.Amount(tier)
                + " HP/" + DogFoodRegeneration.Interval(tier) / 1000L + " с до полного HP";
        }
    }
}
