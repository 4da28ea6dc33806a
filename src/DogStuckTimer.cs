/*
 * Reports the dog as stuck once it has stayed within one unit of an anchor point for 20000 while
 * eligible. Moving one unit or more, losing eligibility, or the clock going backwards moves the
 * anchor and restarts the count.
 */
namespace ValheimAICompanion
{
    internal sealed class DogStuckTimer
    {
        private bool tracking;
        private long since;
        private float anchorX;
        private float anchorY;
        private float anchorZ;

        internal void Reset()
        {
            tracking = false;
        }

        internal bool Update(bool eligible, float x, float y, float z, long now)
        {
            if (!eligible)
            {
                Reset();
                return false;
            }
            if (!tracking || now < since)
            {
                Start(x, y, z, now);
                return false;
            }
            float dx = x - anchorX;
            float dy = y - anchorY;
            float dz = z - anchorZ;
            // The squared distance is compared with 1, which avoids a square root; being exactly
            // one unit away counts as moving.
            if (dx * dx + dy * dy + dz * dz >= 1f)
            {
                Start(x, y, z, now);
                return false;
            }
            return now - since >= 20000L;
        }

        private void Start(float x, float y, float z, long now)
        {
            tracking = true;
            since = now;
            anchorX = x;
            anchorY = y;
            anchorZ = z;
        }
    }
}
