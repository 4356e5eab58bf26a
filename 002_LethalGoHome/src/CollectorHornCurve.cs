using System;

namespace LethalGoHome
{
    // A repeating curve: xy holds (position within the period, value) pairs in ascending order.
    // Values are interpolated linearly between points; before the first point the first value holds,
    // after the last point the last value holds.
    internal static class CollectorHornCurve
    {
        internal static float Sample(float seconds, float period, float[] xy)
        {
            // Returns 0 for a period of zero or less, fewer than two points, or an odd-length
            // array.
            if (period <= 0f || xy == null || xy.Length < 4 || xy.Length % 2 != 0) return 0f;
            // p is the fraction of the period, always in [0, 1), also for negative time. Seconds 7
            // with period 3 gives 0.333; seconds -1 gives 0.667.
            float p = (float)(seconds / period - Math.Floor(seconds / period));
            int n = xy.Length / 2;
            if (p <= xy[0]) return xy[1];
            for (int i = 1; i < n; i++)
            {
                float ti = xy[i * 2];
                if (p > ti) continue;
                float t0 = xy[(i - 1) * 2];
                float v0 = xy[(i - 1) * 2 + 1];
                float v1 = xy[i * 2 + 1];
                // Two points at the same position make a step to the later value and avoid
                // dividing by zero.
                return ti <= t0 ? v1 : v0 + (v1 - v0) * (p - t0) / (ti - t0);
            }
            return xy[xy.Length - 1];
        }
    }
}
