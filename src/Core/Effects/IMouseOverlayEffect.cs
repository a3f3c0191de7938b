/*
 * Declares what every mouse overlay effect offers: the host feeds it cursor positions and wheel
 * notches, calls Update each frame, then Render onto a Direct2D context. ResetOnStart defaults to
 * false.
 */
using SharpDX.Mathematics.Interop;
using SharpDX.Direct2D1;

namespace CALDAFEN.MouseEffects.Core.Effects;

public interface IMouseOverlayEffect
{
    bool IsDead { get; }
    float CurrentSpeed { get; }
    RawColor4 CurrentColor { get; }
    /// <summary>ScreenScale forwarded from the overlay's DPI multiplier (DirectXRenderer.DpiScale).</summary>
    float ScreenScale { get; set; }
    public bool ResetOnStart => false;

    void OnWheelRotated(int notches);
    void AddPoint(RawVector2 position);
    void Update();
    void Render(DeviceContext context, SolidColorBrush brush);
}
