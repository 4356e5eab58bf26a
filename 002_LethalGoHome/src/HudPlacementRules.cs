namespace LethalGoHome
{
    // Choose the screen region that remains clearest once the response circle has been replaced by the
    // strength column. Require a small margin so the window does not jump between nearly equal regions.
    internal static class HudPlacementRules
    {
        /// <summary>
        /// Returns the cheapest index, but leaves current only when the best beats it by more than
        /// threshold. With costs {5, 3} and current 0, threshold 1 gives 1 and threshold 2 stays at
        /// 0.
        /// </summary>
        internal static int Pick(float[] costs, int current, float threshold)
        {
            if (costs == null || costs.Length == 0) { return 0; }
            // Null or empty costs give 0. An out-of-range current is treated as 0.
            if (current < 0 || current >= costs.Length) { current = 0; }

            int best = 0;
            // On ties the earliest index wins.
            for (int i = 1; i < costs.Length; i++) { if (costs[i] < costs[best]) { best = i; } }
            return costs[best] + threshold < costs[current] ? best : current;
        }
    }
}
