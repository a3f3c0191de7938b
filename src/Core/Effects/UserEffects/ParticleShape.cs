namespace CALDAFEN.MouseEffects.Core.Effects.UserEffects
{
    /// <summary>
    /// Particle shape kinds used in DSL definitions and runtime rendering.
    /// </summary>
    public enum ParticleShape
    {
        /// <summary>
        /// Values are read from JSON by name, so renaming a member breaks existing effect files.
        /// </summary>
        Circle = 0,
        Plus = 1,
        Cross = 2,
        Square = 3,
        Streak = 4
    }
}
