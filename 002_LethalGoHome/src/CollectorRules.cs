/*
 * Holds the Collector's rules as plain functions of their inputs. It sets a capacity of 15 and the
 * byte codes for refusal reasons. It also decides how many may spawn for a risk level and weather,
 * whether an indoor spot is preferred, and when staging, delivery and leaving are allowed.
 */
using System;

namespace LethalGoHome
{
    // Pure rules, kept independent of Unity objects and RNG.
    internal static class CollectorRules
    {
        internal const int Capacity = 15;

        /// <summary>
        /// Why the host refused a Collector request; sent as one byte.
        /// </summary>
        internal static class Reason
        {
            internal const byte Empty = 0;
            internal const byte MissingCart = 1;
            internal const byte ShipFull = 2;
            internal const byte Staging = 3;
            internal const byte Unhandleable = 4;
            internal const byte TooMany = 5;
            internal const byte DistantPlayer = 6;
            internal const byte Delivered = 7;
        }

        /// <summary>
        /// Only the first letter of the trimmed, upper-cased risk counts. S gives 3 with weather
        /// and 1 without, A or B give 1, and anything else, null included, gives 1 with weather and
        /// 0 without.
        /// </summary>
        internal static int SpawnLimit(string riskLevel, bool hasWeather)
        {
            string risk = (riskLevel ?? string.Empty).Trim().ToUpperInvariant();
            if (risk.StartsWith("S", StringComparison.Ordinal))
            {
                return hasWeather ? 3 : 1;
            }
            if (risk.StartsWith("A", StringComparison.Ordinal) || risk.StartsWith("B", StringComparison.Ordinal))
            {
                return 1;
            }
            return hasWeather ? 1 : 0;
        }

        /// <summary>
        /// Indoor is preferred when the roll is below the chance, so a roll of 0.3 against 0.5
        /// prefers indoor; a chance of 1 or more always does, and 0 or less never does.
        /// </summary>
        internal static bool PreferIndoor(float roll, float indoorChance)
        {
            return indoorChance >= 1f || (indoorChance > 0f && roll < indoorChance);
        }

        /// <summary>
        /// count must be 0..14, so one more item still fits under the cap of 15.
        /// </summary>
        internal static bool CanStage(bool used, int count, bool twoHanded)
        {
            return !used && count >= 0 && count < Capacity && !twoHanded;
        }

        internal static bool ShouldLeave(bool wasOnMoon, bool shipLeaving, bool inShipPhase)
        {
            return wasOnMoon && (shipLeaving || inShipPhase);
        }

        /// <summary>
        /// Needs used to be false and 1..15 items; an empty or overfilled count is refused.
        /// </summary>
        internal static bool CanDeliver(bool used, int count)
        {
            return !used && count > 0 && count <= Capacity;
        }
    }
}
