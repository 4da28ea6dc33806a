/*
 * Reports whether a position stayed within 0.25 units of the previous sample taken at most 3
 * seconds earlier; the first sample after Reset never counts.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal sealed class HatiRestMotion
    {
        private bool sampled;
        private Vector3 previous;
        private float stamp;
        internal void Reset() { sampled = false; }
        internal bool Update(Vector3 position, float now)
        {
            bool rested = sampled && now > stamp && now - stamp <= 3f
                && Vector3.Distance(position, previous) <= 0.25f;
            previous = position; stamp = now; sampled = true;
            return rested;
        }
    }
}
