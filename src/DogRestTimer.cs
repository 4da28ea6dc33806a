/*
 * Paces passive healing while the dog is eligible to rest. Each Update call returns the amount to
 * heal, which is 0 while waiting.
 */
namespace ValheimAICompanion
{
    internal sealed class DogRestTimer
    {
        private bool active;
        private bool wasMoving;
        private long nextHeal;
        private long last;

        internal void Reset()
        {
            active = false;
        }

        internal float Update(bool eligible, long now, float maxHealth, bool kennel, bool accumulate = false, bool moving = false)
        {
            if (!eligible || maxHealth <= 0f || float.IsNaN(maxHealth) || float.IsInfinity(maxHealth))
            {
                Reset();
                return 0f;
            }
            // Starting up, the clock going backwards, or switching between moving and still
            // restarts the wait. The first heal comes after 20000 when still or 5000 when moving,
            // and nothing heals on this call.
            if (!active || now < last || moving != wasMoving)
            {
                active = true;
                wasMoving = moving;
                last = now;
                nextHeal = now + (moving ? 5000L : 20000L);
                return 0f;
            }
            last = now;
            if (now < nextHeal) return 0f;
            // With accumulate, missed intervals are made up. Being 12000 past nextHeal gives 3
            // ticks, moves nextHeal on by 15000, and heals a still dog 40*3 = 120, capped by
            // maxHealth and at 100 ticks.
            long ticks = accumulate ? 1L + (now - nextHeal) / 5000L : 1L;
            nextHeal = accumulate ? nextHeal + ticks * 5000L : now + 5000L;
            return System.Math.Min(maxHealth, (moving ? 10f : 40f) * System.Math.Min(100L, ticks));
        }
    }
}
