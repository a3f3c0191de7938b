namespace CALDAFEN.MouseEffects.Core.Effects
{
    /// <summary>
    /// Built-in mouse overlay effect ids (values match legacy GDI <c>MouseEffectType</c> for UI + config binding).
    /// </summary>
    public enum OverlayEffectKind
    {
        /// <summary>
        /// The numeric values are persisted in configuration, so they must not be renumbered.
        /// </summary>
        Trail = 0,
        Smoke = 1,
        Mirage = 2,
        Sand = 3,
        Snow = 4,
        FocusShade = 5,
        Ruler = 6,
        User = 7
    }
}
