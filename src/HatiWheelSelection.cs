/*
 * Maps a pointer position to one of eight wheel sectors once it has moved 6 pixels from where
 * Begin recorded it; the moved flag sticks until the next Begin.
 */
using System;

namespace ValheimAICompanion
{
    internal sealed class HatiWheelSelection
    {
        private float startX, startY;
        private bool moved;
        internal void Begin(float x, float y)
        {
            startX = x; startY = y; moved = false;
        }
        internal int Select(float x, float y, float centerX, float centerY, float radius)
        {
            float dx = x - startX, dy = y - startY;
            moved |= dx * dx + dy * dy >= 36f;
            if (!moved) return -1;
            dx = x - centerX; dy = y - centerY;
            // Inside 34% of the radius gives -1; angle 0 points up and grows toward +x, and the
            // 22.5 offset centers sector 0 there, e.g. 30 degrees gives sector 1.
            if (dx * dx + dy * dy < radius * radius * 0.34f * 0.34f) return -1;
            double angle = Math.Atan2(dx, -dy) * 180d / Math.PI;
            if (angle < 0d) angle += 360d;
            return (int)Math.Floor((angle + 22.5d) / 45d) % 8;
        }
    }
}
