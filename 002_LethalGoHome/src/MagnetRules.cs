/*
 * Pure check of whether an item may attach, given state flags, distance, range and item counts.
 */
namespace LethalGoHome;

internal static class MagnetRules {
    internal static bool CanAttach(
        bool owned, bool landed, bool leaving, bool inShipPhase, bool occupied,
        float distance, float range, int current, int incoming, int capacity) {
        if (!owned || !landed || leaving || inShipPhase || occupied || float.IsNaN(distance) ||
            distance < 0f || distance > range || incoming < 0) {
            return false;
        }
        // Capacity zero or less means unlimited, and the long sum keeps int.MaxValue plus 1 from
        // wrapping negative.
        return capacity <= 0 || (long)current + incoming <= capacity;
    }
}
