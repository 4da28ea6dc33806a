using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// ZDO fields survive server saves and ownership changes. Storing an absolute
    /// dawn time avoids drifting recovery when another player later becomes the owner.
    /// </summary>
    internal static class HatiDawnRecovery
    {
        internal const string DawnKey = "aifriend.dog.recoveryDawn";

        internal static void Clear(ZDO zdo)
        {
            zdo.Set(DawnKey, 0L);
            zdo.Set("aifriend.dog.downUntil", 0L);  // retire the previous wall-clock key
            zdo.Set("aifriend.dog.returnDay", 0);
        }

        internal static void Schedule(ZDO zdo, EnvMan env, double now)
        {
            // Clearing first means an invalid time leaves the dog unscheduled (0) rather than
            // keeping an old dawn.
            Clear(zdo);
            if (env == null || double.IsNaN(now) || double.IsInfinity(now) || now < 0d) return;
            int day = env.GetDay(now);
            double morning = env.GetMorningStartSec(day);
            // This day's morning may already be past; then wait for the next one.
            if (morning <= now) morning = env.GetMorningStartSec(day + 1);
            // Stored in milliseconds and rounded up, so the stored time is never before the
            // morning: 1234.5671 s becomes 1234568.
            zdo.Set(DawnKey, (long)System.Math.Ceiling(morning * 1000d));
        }

        internal static bool Ready(ZDO zdo, EnvMan env, double now)
        {
            // Only Downed and WaitingDawn dogs can become ready. Other states return false without
            // writing to the ZDO.
            DogLifeState life = (DogLifeState)zdo.GetInt("aifriend.dog.life", 0);
            if ((life != DogLifeState.Downed && life != DogLifeState.WaitingDawn) || env == null ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0d) return false;
            long due = zdo.GetLong(DawnKey, 0L);
            if (due <= 0L)
            {
                // Upgrade a legacy return day once; otherwise schedule the next dawn.
                int legacyDay = zdo.GetInt("aifriend.dog.returnDay", 0);
                if (life == DogLifeState.WaitingDawn && legacyDay > 0)
                {
                    due = (long)System.Math.Ceiling(env.GetMorningStartSec(legacyDay) * 1000d);
                    zdo.Set(DawnKey, due);
                    zdo.Set("aifriend.dog.downUntil", 0L);
                }
                else
                {
                    Schedule(zdo, env, now);
                    // Reread because Schedule writes the new dawn to the ZDO instead of returning
                    // it.
                    due = zdo.GetLong(DawnKey, 0L);
                }
            }
            // Compared in milliseconds like the stored value; exactly reaching dawn counts as
            // ready.
            return due > 0L && now * 1000d >= due;
        }
    }
}
