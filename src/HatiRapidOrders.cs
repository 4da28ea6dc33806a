/*
 * Turns three repeats of order 2 or 5 from the same owner, in the same world and within five
 * seconds of the first, into order 12 or 13. Any other order, or a NaN or infinite time, clears
 * the streak.
 */
namespace ValheimAICompanion
{
    internal sealed class HatiRapidOrders
    {
        private long ownerId;
        private object world;
        private int lastAction = -1, count;
        private float first;
        internal void Reset()
        {
            count = 0;
            lastAction = -1;
            world = null;
            ownerId = 0L;
        }

        internal int Register(long owner, object currentWorld, int action, float now)
        {
            if (action != 2 &&
                action != 5 ||
                float.IsNaN(now) || float.IsInfinity(now))
            {
                count = 0;
                lastAction = -1;
                return action;
            }
            // A time earlier than the streak's start also begins a new streak.
            if (ownerId != owner || !object.ReferenceEquals(world, currentWorld) ||
                lastAction != action || now < first || now - first > 5f || count == 0)
            {
                ownerId = owner;
                world = currentWorld;
                lastAction = action;
                first = now;
                count = 1;
                return action;
            }

            // For example, order 2 at times 0, 1 and 2 returns 2, 2, then 12, and the count
            // restarts.
            if (++count < 3) return action;
            count = 0;
            return action == 2
                ? 12 : 13;
        }
    }
}
