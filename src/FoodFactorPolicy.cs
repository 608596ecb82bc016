/*
 * While active, lifts any positive factor to 1; otherwise returns it unchanged.
 */
namespace PelvaBex {
    internal static class FoodFactorPolicy {
        public static float Apply(float nativeFactor, bool active) {
            return active && nativeFactor > 0f ? 1f : nativeFactor;
        }
    }
}
