/*
 * Converts a day fraction into an invariant-culture HH:mm string, or "--:--" for NaN or infinite
 * input.
 */
using System;
using System.Globalization;

namespace PelvaBex {
    internal static class ClockTime {
        public static string Format(float dayFraction) {
            if (float.IsNaN(dayFraction) || float.IsInfinity(dayFraction))
                return "--:--";
            // Wraps into [0,1): -0.25 becomes 0.75, giving 1080 minutes and "18:00".
            double fraction = dayFraction - Math.Floor(dayFraction);
            int minutes = (int)Math.Floor(fraction * 1440.0);
            int hour = minutes / 60;
            return hour.ToString("00", CultureInfo.InvariantCulture) + ":" +
                (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
