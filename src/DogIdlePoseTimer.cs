/*
 * Turns how long the dog has stayed calm at its Stay, Kennel or Home destination into a rest pose:
 * standing, then sitting, then sleeping. Update is called repeatedly. Losing calm, a mode change
 * or the clock going backwards restarts the count.
 */
namespace ValheimAICompanion
{
    internal sealed class DogIdlePoseTimer
    {
        private bool watching;
        private long since;
        private long last;
        private DogMode previous;

        internal void Reset()
        {
            watching = false;
        }

        internal DogRestPose Update(bool calmAtDestination, DogMode mode, long now)
        {
            bool relaxedMode = mode == DogMode.Stay || mode == DogMode.Kennel || mode == DogMode.Home;
            if (!calmAtDestination || !relaxedMode)
            {
                Reset();
                return DogRestPose.Standing;
            }
            if (!watching || now < last || mode != previous)
            {
                watching = true;
                previous = mode;
                since = now;
                last = now;
                return DogRestPose.Standing;
            }
            last = now;
            long elapsed = now - since;
            // Stay waits 300000 before sleeping, while Kennel and Home wait 180000. Sitting starts
            // at 60000, so elapsed 90000 in Home gives Sitting.
            if (elapsed >= (mode == DogMode.Stay ? 300000L : 180000L)) return DogRestPose.Sleeping;
            return elapsed < 60000L ? DogRestPose.Standing : DogRestPose.Sitting;
        }
    }
}
