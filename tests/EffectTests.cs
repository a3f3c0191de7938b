using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Mathematics.Interop;
using Xunit;

namespace CALDAFEN.MouseEffects.Tests;

public class EffectTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from reset static settings
    /// and files.
    /// </summary>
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
        // Two notches at a step of 3 raise the spacing from 10 to 16.
        renderer.OnWheelRotated(2);
        Assert.Equal(16, RulerSettings.TickSpacing);

        // Once the ruler is stopped the wheel must no longer reach it, so the spacing stays at 16.
        renderer.StopActiveEffectImmediate();
        renderer.OnWheelRotated(2);
        Assert.Equal(16, RulerSettings.TickSpacing);
    }

    [Fact]
    public void Ruler_WheelChangesSpacingOnlyWhenEnabled_NeverBelowMinimum()
    {
        var ruler = new RulerOverlayEffect();
        RulerSettings.TickSpacing = 10;
        // Wheel adjustment is off after the reset, so the spacing stays at 10.
        ruler.OnWheelRotated(3);
        Assert.Equal(10, RulerSettings.TickSpacing);

        RulerSettings.WheelAdjustEnabled = true;
        RulerSettings.WheelStep = 5;
        RulerSettings.MinTickSpacing = 4;
        // 10 - 3 * 5 = -5, which is held at the minimum of 4.
        ruler.OnWheelRotated(-3);
        Assert.Equal(4, RulerSettings.TickSpacing);
    }

    [Fact]
    public void Trail_RecordsPointsPastMinimumDistance_AndFadesAfterItsLifetime()
    {
        var trail = new TrailOverlayEffect(null!);
        Assert.True(trail.IsDead);
        trail.AddPoint(new RawVector2(0, 0));
        // One pixel is under the minimum distance, so no speed is measured yet.
        trail.AddPoint(new RawVector2(1, 0));
        Assert.Equal(0f, trail.CurrentSpeed);
        trail.AddPoint(new RawVector2(10, 0));
        Assert.True(trail.CurrentSpeed > 0f);

        // Each Update ages the points by 16 ms; the default lifetime is 0.9 s.
        for (int i = 0; i < 50; i++) trail.Update();
        // Fifty updates age the points by 800 ms, under the 0.9 s lifetime; ten more reach 960 ms.
        Assert.False(trail.IsDead);
        for (int i = 0; i < 10; i++) trail.Update();
        Assert.True(trail.IsDead);
    }

    /// <summary>
    /// Quick Update calls age the particles only by the real time between them, so they outlive
    /// forty calls and die once about the lifetime of 0.5 s has passed.
    /// </summary>
    private static void AssertDiesAfterItsLifetimeInRealTime(IMouseOverlayEffect effect)
    {
        for (int i = 0; i < 40; i++) effect.Update();
        Assert.False(effect.IsDead);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The 3 s bound makes an effect that never dies fail the test instead of hanging it.
        while (!effect.IsDead && clock.Elapsed.TotalSeconds < 3)
        {
            Thread.Sleep(10);
            effect.Update();
        }
        Assert.True(effect.IsDead);
    }

    [Fact]
    public void Sand_EmitsAndDiesAfterItsLifetime()
    {
        SandSettings.ParticleLifetime = 0.5f;
        var sand = new SandOverlayEffect();
        Assert.True(sand.IsDead);
        sand.AddPoint(new RawVector2(100, 100));
        AssertDiesAfterItsLifetimeInRealTime(sand);
    }

    [Fact]
    public void Snow_MeasuresPointerSpeedAndAgesByRealTime()
    {
        SnowSettings.ParticleLifetime = 0.5f;
        using var snow = new SnowOverlayEffect();
        snow.AddPoint(new RawVector2(100, 100));
        snow.Update();
        // Speed is distance over real elapsed time, nominally 2000 px/s; the low bound leaves room
        // for a late wake-up.
        Thread.Sleep(50);
        snow.AddPoint(new RawVector2(200, 100));
        // 100 px in about 50 ms.
        Assert.InRange(snow.CurrentSpeed, 300f, 2100f);
        AssertDiesAfterItsLifetimeInRealTime(snow);
    }

    [Fact]
    public void Smoke_DiesOnlyAfterTheTimeoutWithoutDensity_FocusShadeNeverDies()
    {
        var idle = new SmokeOverlayEffect();
        var emitting = new SmokeOverlayEffect();
        emitting.AddPoint(new RawVector2(960, 540));
        var atEdge = new SmokeOverlayEffect();
        atEdge.AddPoint(new RawVector2(0, 540));
        // The sleep has to outlast the smoke's idle timeout; the idle effect never got a point.
        Thread.Sleep(6200);
        Assert.True(idle.IsDead);
        Assert.False(emitting.IsDead);
        // Smoke left by the pointer at the screen edge fades like any other.
        for (int i = 0; i < 200 && !atEdge.IsDead; i++) atEdge.Update();
        Assert.True(atEdge.IsDead);

        // The focus shade stays alive after its point has been updated.
        var shade = new FocusShadeOverlayEffect();
        shade.AddPoint(new RawVector2(10, 10));
        shade.Update();
        Assert.False(shade.IsDead);
    }
}
