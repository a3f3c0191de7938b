/*
 * Holds the sand effect's tunable particle lifetime, gravity, emission base and particle size, and
 * ResetToDefaults writes back the same values the property initializers set.
 */
namespace CALDAFEN.MouseEffects.Core.Effects.Settings
{
    public static class SandSettings
    {
        public static void ResetToDefaults()
        {
            ParticleLifetime = 2f;
            Gravity = 1200f;
            EmitBase = 6f;
            ParticleSize = 1f;
        }

        public static float ParticleLifetime { get; set; } = 2f;
        public static float Gravity { get; set; } = 1200f;
        public static float EmitBase { get; set; } = 6f;
        public static float ParticleSize { get; set; } = 1f;
    }
}
