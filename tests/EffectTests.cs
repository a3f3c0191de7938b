using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Mathematics.Interop;
using Xunit;

namespace CALDAFEN.MouseEffects.Tests;

public class EffectTests
{
    public EffectTests() => TestSetup.ResetAll();

    [Fact]
    public void Overlay_WheelReachesTheActiveRulerUntilItIsStopped()
    {
        RulerSettings.WheelAdjustEnabled = true;
        RulerSettings.WheelStep = 3;
        RulerSettings.TickSpacing = 10;
        var renderer = new EffectRenderer(new DirectXRenderer());
        renderer.SetEffectKind(OverlayEffectKind.Ruler);
        renderer.SetViewport(0, 0, 800, 600);

        renderer.StartEffect(null!);
        renderer.AddPoint(new RawVector2(50, 50));
        renderer.Update();
        renderer.OnWheelRotated(2);
        Assert.Equal(16, RulerSettings.TickSpacing);

        renderer.StopActiveEffectImmediate();
        renderer.OnWheelRotated(2);
        Assert.Equal(16, RulerSettings.TickSpacing);
    }

    [Fact]
    public void Ruler_WheelChangesSpacingOnlyWhenEnabled_NeverBelowMinimum()
    {
        var ruler = new RulerOverlayEffect();
        RulerSettings.TickSpacing = 10;
        ruler.OnWheelRotated(3);
        Assert.Equal(10, RulerSettings.TickSpacing);

        RulerSettings.WheelAdjustEnabled = true;
        RulerSettings.WheelStep = 5;
        RulerSettings.MinTickSpacing = 4;
        ruler.OnWheelRotated(-3);
        Assert.Equal(4, RulerSettings.TickSpacing);
    }

    [Fact]
    public void Trail_RecordsPointsPastMinimumDistance_AndFadesAfterItsLifetime()
    {
        var trail = new TrailOverlayEffect(null!);
        Assert.True(trail.IsDead);
        trail.AddPoint(new RawVector2(0, 0));
        trail.AddPoint(new RawVector2(1, 0));
        Assert.Equal(0f, trail.CurrentSpeed);
        trail.AddPoint(new RawVector2(10, 0));
        Assert.True(trail.CurrentSpeed > 0f);

        // Each Update ages the points by 16 ms; the default lifetime is 0.9 s.
        for (int i = 0; i < 50; i++) trail.Update();
        Assert.False(trail.IsDead);
        for (int i = 0; i < 10; i++) trail.Update();
        Assert.True(trail.IsDead);
    }

    [Fact]
    public void Sand_EmitsAndDiesAfterItsLifetime()
    {
        SandSettings.ParticleLifetime = 0.5f;
        var sand = new SandOverlayEffect();
        Assert.True(sand.IsDead);
        sand.AddPoint(new RawVector2(100, 100));
        for (int i = 0; i < 25; i++) sand.Update();
        Assert.False(sand.IsDead);
        for (int i = 0; i < 15; i++) sand.Update();
        Assert.True(sand.IsDead);
    }

    [Fact]
    public void Smoke_DiesOnlyAfterTheTimeoutWithoutDensity_FocusShadeNeverDies()
    {
        var idle = new SmokeOverlayEffect();
        var emitting = new SmokeOverlayEffect();
        emitting.AddPoint(new RawVector2(960, 540));
        Thread.Sleep(6200);
        Assert.True(idle.IsDead);
        Assert.False(emitting.IsDead);

        var shade = new FocusShadeOverlayEffect();
        shade.AddPoint(new RawVector2(10, 10));
        shade.Update();
        Assert.False(shade.IsDead);
    }
}
