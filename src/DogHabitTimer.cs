/*
 * Schedules short idle habits for the dog from a caller-supplied clock: sniff and listen take
 * turns by day, and a moon howl plays by night. Tick is meant to be called repeatedly. It keeps
 * the next start time and the running habit between calls, and returns the habit to show now.
 * Started is true only on the call where a habit begins. Cancel stops a running habit and delays
 * the next one. FreshEvent is a separate stateless check on event stamps.
 */
using System;

namespace ValheimAICompanion
{
    internal sealed class DogHabitTimer
    {
        private bool initialized;
        private bool wasNight;
        private bool nextDayIsListen;
        private double next;
        private double activeUntil;
        private DogHabit active;
        internal bool Started { get; private set; }

        /// <summary>
        /// The day/night check runs first, so a change of phase resets the schedule before calm or
        /// timing is looked at. With variation 0.5, a new day schedule waits 180 + 120*0.5 = 240
        /// before its first habit and a new night waits 60 + 60*0.5 = 90. Later night gaps are 360
        /// + 240*0.5 = 480.
        /// </summary>
        internal DogHabit Tick(double now, bool calm, bool night, float variation)
        {
            Started = false;
            // A bad clock value returns None and leaves the schedule alone, though Started has
            // already been cleared.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0.0) return DogHabit.None;
            if (!initialized || wasNight != night) { initialized = true; wasNight = night; active = DogHabit.None; next = now + (night ? 60f + 60f * Clamp(variation) : Interval(false, variation)); }
            // When the dog is not calm, any running habit ends and the next start moves to at
            // least 30 past now. An already later start is never pulled earlier.
            if (!calm) { active = DogHabit.None; next = Math.Max(next, now + 30.0); return DogHabit.None; }
            if (active != DogHabit.None)
            {
                if (now < activeUntil) return active;
                active = DogHabit.None;
            }
            if (now < next) return DogHabit.None;
            // Day habits start with Sniff, because nextDayIsListen starts false. The flag flips
            // only after a day habit, so a night leaves the day sequence where it was.
            active = night ? DogHabit.MoonHowl : nextDayIsListen ? DogHabit.Listen : DogHabit.Sniff;
            if (!night) nextDayIsListen = !nextDayIsListen;
            // Sniff lasts 1.5, while Listen and MoonHowl last 3. The next gap is counted from the
            // start of this habit, not its end.
            activeUntil = now + (active == DogHabit.Sniff ? 1.5d : 3.0d);
            next = now + Interval(night, variation);
            Started = true;
            return active;
        }

        internal void Cancel(double now)
        {
            active = DogHabit.None;
            Started = false;
            // Unlike Tick, Cancel accepts negative times here; only NaN and infinity skip the
            // delay.
            if (!double.IsNaN(now) && !double.IsInfinity(now)) next = Math.Max(next, now + 30.0);
        }

        /// <summary>
        /// A stamp counts only once. It must be positive, differ from the last one seen, and be at
        /// most 8000 behind now or 1000 ahead of it, so now 10000 accepts 2000 through 11000.
        /// </summary>
        internal static bool FreshEvent(long stamp, long now, long lastSeen) => stamp > 0L && stamp != lastSeen && now >= 0L && (stamp <= now ? now - stamp <= 8000L : stamp - now <= 1000L);

        private static double Interval(bool night, float variation)
        {
            variation = Clamp(variation);
            return night ? 360f + 240f * variation : 180f + 120f * variation;
        }

        private static float Clamp(float variation)
        {
            if (float.IsNaN(variation) || float.IsInfinity(variation)) variation = .5f;
            return Math.Max(0f, Math.Min(1f, variation));
        }
    }
}
