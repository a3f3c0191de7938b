/*
 * Exposes a single TrailEffect through IMouseOverlayEffect, forwarding points, updates,
 * ScreenScale and its speed, color and lifetime state. Rendering draws the trail at
 * TrailSettings.Opacity in the trail's current color. Wheel input has no effect on it.
 */
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.Core.Effects;

internal sealed class TrailOverlayEffect : IMouseOverlayEffect
{
    private readonly TrailEffect _trail;
    private readonly Factory1 _factory;

    /// <summary>
    /// The factory is handed to the trail, which builds its geometries from it each frame.
    /// </summary>
    public TrailOverlayEffect(Factory1 factory)
    {
        _factory = factory;
        _trail = new TrailEffect(factory);
    }

    public bool IsDead => _trail.IsDead;
    public float CurrentSpeed => _trail.CurrentSpeed;
    public RawColor4 CurrentColor => _trail.CurrentColor;

    public float ScreenScale
    {
        get => _trail.ScreenScale;
        set => _trail.ScreenScale = value;
    }

    public void OnWheelRotated(int notches)
    {
    }

    public void AddPoint(RawVector2 position) => _trail.AddPoint(position);

    public void Update() => _trail.Update();

    public void Render(DeviceContext context, SolidColorBrush brush)
    {
        // The trail applies ScreenScale to its thickness itself, so the extra thickness scale is 1.
        _trail.RenderPath(context, brush, 1f, TrailSettings.Opacity, _trail.CurrentColor);
    }
}
