namespace CALDAFEN.MouseEffects.Core.Effects
{
    /// <summary>
    /// Optional behavior: effects implementing this receive the overlay client-area size
    /// in the same pixel space as <see cref="IMouseOverlayEffect.AddPoint"/> (not full virtual-screen coordinates).
    /// </summary>
    public interface IViewportAware
    {
        /// <summary>
        /// x and y give the viewport origin, and w and h its size, in the same pixel space as mouse
        /// events.
        /// </summary>
        void SetViewport(int x, int y, int w, int h);
    }
}
