/*
 * Holds the rate limits and timers behind the dog's personality reactions, all driven by a
 * caller-supplied clock. Every instance method first goes through Valid, which rejects bad times.
 * If the clock has gone backwards, Valid also clears the motion and stuck timers and both
 * cooldowns. Stuck reports through Explain, so a stuck report and an explanation share one 40-long
 * cooldown. The static helpers are stateless checks on long timestamps.
 */
namespace ValheimAICompanion
{
    internal sealed class DogPersonalityRules
    {
        private double stationarySince = -1d;
        private double last = -1d;
        private double nextWarning;
        private double nextExplanation;
        private double stuckSince = -1d;
        private float bestDistance;

        internal void ResetMotion()
        {
            stationarySince = -1d;
        }

        internal bool Stationary(double now, bool still)
        {
            if (!Valid(now)) return false;
            if (!still)
            {
                stationarySince = -1d;
                return false;
            }
            if (stationarySince < 0d) stationarySince = now;
            // True only after 10 of unbroken stillness; any movement clears the start time.
            return now - stationarySince >= 10d;
        }

        internal bool Warning(double now)
        {
            if (!Valid(now) || now < nextWarning) return false;
            // Fires at most once per 60. The first call fires at once, because nextWarning starts
            // at 0.
            nextWarning = now + 60d;
            return true;
        }

        internal bool Explain(double now)
        {
            if (!Valid(now) || now < nextExplanation) return false;
            nextExplanation = now + 40d;
            return true;
        }

        internal bool Stuck(double now, float distance, bool watching)
        {
            // Within 2 of the target, or when not watching, the dog does not count as stuck and
            // tracking stops.
            if (!Valid(now) || !watching || float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 2f)
            {
                stuckSince = -1d;
                return false;
            }
            // Progress means getting more than 0.75 closer than the best distance so far. With a
            // best of 10, a reading of 9.2 restarts the window but 9.5 does not.
            if (stuckSince < 0d || distance < bestDistance - .75f)
            {
                stuckSince = now;
                bestDistance = distance;
                return false;
            }
            if (now - stuckSince < 15d) return false;
            // After 15 without progress the window restarts. A stuck dog is therefore reported at
            // most every 15, and only when the explanation cooldown allows it.
            stuckSince = now;
            bestDistance = distance;
            return Explain(now);
        }

        private bool Valid(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d) return false;
            if (last >= 0d && now < last)
            {
                ResetMotion();
                stuckSince = -1d;
                nextWarning = nextExplanation = 0d;
            }
            last = now;
            return true;
        }

        internal static bool Reunion(long now, long lastNear)
        {
            // True when the owner was last near at least 120000 ago. A lastNear of zero means it
            // was never recorded, and a lastNear in the future is rejected.
            return lastNear > 0L && now >= lastNear && now - lastNear >= 120000L;
        }

        internal static bool CanGreet(long now, long until, long next)
        {
            // Greeting is allowed from next through until, inclusive, and never when now is not
            // positive.
            return now > 0L && until >= now && now >= next;
        }

        internal static bool MayWander(DogMode mode, bool safe, bool onLand, bool busy)
        {
            return mode == DogMode.Follow && safe && onLand && !busy;
        }
    }
}
