using System.Text.Json;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Mathematics.Interop;
using Xunit;

namespace CALDAFEN.MouseEffects.Tests;

public class SettingsStorageTests
{
    public SettingsStorageTests() => TestSetup.ResetAll();

    [Fact]
    public void SaveThenLoad_BringsBackEveryGroup()
    {
        // The stored hold key is lowercase; the saved file later shows it as "F8".
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(TestSetup.SettingsDir).FullName, "settings.json"),
            "{ \"TrailHoldKey\": \"f8\", \"MaxConcurrentTrails\": 5 }");
        SettingsStorage.Load();

        // Set after Load, so the saved 7 replaces the 5 read from disk.
        TrailSettings.MaxConcurrentTrails = 7;
        TrailSettings.AlwaysOn = true;
        TrailSettings.MonitorIndex = 1;
        TrailSettings.EffectKind = OverlayEffectKind.Snow;
        TrailSettings.ActiveUserEffectFile = "Sparks.json";
        TrailSettings.LineColor = new RawColor4(0f, 1f, 0f, 1f);
        TrailSettings.InkBrushEnabled = true;
        RulerSettings.TickSpacing = 25;
        RulerSettings.WheelAdjustEnabled = true;
        RulerSettings.LineColor = new RawColor4(1f, 0f, 0f, 1f);
        FocusShadeSettings.Radius = 300;
        FocusShadeSettings.AdaptiveMode = true;
        SandSettings.Gravity = 900f;
        SnowSettings.ContrastThreshold = 42;
        MirageSettings.Downscale = 2;
        SettingsStorage.Save();

        // Clears the in-memory values but keeps the files, so the next Load must bring everything
        // back from disk; the extra Save checks that a second round trip keeps them.
        TestSetup.ResetAll(keepFiles: true);
        SettingsStorage.Load();
        SettingsStorage.Save();

        Assert.Contains("\"TrailHoldKey\": \"F8\"", File.ReadAllText(TestSetup.SettingsFile("settings.json")));
        Assert.Equal(7, TrailSettings.MaxConcurrentTrails);
        Assert.True(TrailSettings.AlwaysOn);
        Assert.Equal(1, TrailSettings.MonitorIndex);
        Assert.Equal(OverlayEffectKind.Snow, TrailSettings.EffectKind);
        Assert.Equal("Sparks.json", TrailSettings.ActiveUserEffectFile);
        Assert.Equal(new RawColor4(0f, 1f, 0f, 1f), TrailSettings.LineColor);
        // Colours are written as hex text; opaque green gives #00FF00.
        Assert.Contains("#00FF00", File.ReadAllText(TestSetup.SettingsFile("trail_settings.json")));
        Assert.True(TrailSettings.InkBrushEnabled);
        Assert.Equal(25, RulerSettings.TickSpacing);
        Assert.True(RulerSettings.WheelAdjustEnabled);
        Assert.Equal(new RawColor4(1f, 0f, 0f, 1f), RulerSettings.LineColor);
        // Ruler values are stored in laser_settings.json.
        Assert.Contains("\"TickSpacing\": 25", File.ReadAllText(TestSetup.SettingsFile("laser_settings.json")));
        Assert.Equal(300, FocusShadeSettings.Radius);
        Assert.True(FocusShadeSettings.AdaptiveMode);
        Assert.Equal(900f, SandSettings.Gravity);
        Assert.Equal(42, SnowSettings.ContrastThreshold);
        Assert.Equal(2, MirageSettings.Downscale);
    }

    [Fact]
    public void Load_ClampsAndFloorsTrailValues_AndKeepsHoldKeyThatDoesNotParse()
    {
        Directory.CreateDirectory(TestSetup.SettingsDir);
        File.WriteAllText(TestSetup.SettingsFile("settings.json"), "{ \"TrailHoldKey\": \"F8\" }");
        SettingsStorage.Load();
        // A hold key that does not parse must leave the F8 from the earlier Load in place.
        File.WriteAllText(TestSetup.SettingsFile("settings.json"), "{ \"TrailHoldKey\": \"NoSuchKey\" }");
        File.WriteAllText(TestSetup.SettingsFile("trail_settings.json"),
            "{ \"ColorSaturation\": 1.4, \"ColorValue\": -0.2, \"InkEdgeDetail\": 3 }");
        SettingsStorage.Load();

        // Saturation and value are held in 0..1, so 1.4 becomes 1 and -0.2 becomes 0; an edge
        // detail of 3 is raised to 6.
        Assert.Equal(1f, TrailSettings.ColorSaturation);
        Assert.Equal(0f, TrailSettings.ColorValue);
        Assert.Equal(6, TrailSettings.InkEdgeDetail);
        SettingsStorage.Save();
        Assert.Contains("\"TrailHoldKey\": \"F8\"", File.ReadAllText(TestSetup.SettingsFile("settings.json")));
    }

    [Fact]
    public void Load_MalformedGroupFile_LeavesThatGroupWhileOthersLoad()
    {
        Directory.CreateDirectory(TestSetup.SettingsDir);
        File.WriteAllText(TestSetup.SettingsFile("settings.json"), "{ \"MaxConcurrentTrails\": 4 }");
        File.WriteAllText(TestSetup.SettingsFile("sand_settings.json"), "{ not json");
        File.WriteAllText(TestSetup.SettingsFile("snow_settings.json"), "{ \"Gravity\": 55, \"ContrastThreshold\": 12 }");
        // Set before Load; the malformed sand file must leave it at 777 while snow and general
        // settings still load.
        SandSettings.Gravity = 777f;

        SettingsStorage.Load();

        Assert.Equal(4, TrailSettings.MaxConcurrentTrails);
        Assert.Equal(777f, SandSettings.Gravity);
        Assert.Equal(55f, SnowSettings.Gravity);
        Assert.Equal(12, SnowSettings.ContrastThreshold);
    }

    [Fact]
    public void ResetThenSave_WritesTheDefaults()
    {
        TrailSettings.EffectKind = OverlayEffectKind.User;
        TrailSettings.ActiveUserEffectFile = "Sparks.json";
        SettingsStorage.Save();

        TrailSettings.ResetToDefaults();
        SettingsStorage.Save();

        using var general = JsonDocument.Parse(File.ReadAllText(TestSetup.SettingsFile("settings.json")));
        // The effect kind is stored as its integer value; after the reset the user file entry is
        // left out altogether and the trail limit is back at 10.
        Assert.Equal((int)OverlayEffectKind.Trail, general.RootElement.GetProperty("EffectKind").GetInt32());
        Assert.False(general.RootElement.TryGetProperty("ActiveUserEffectFile", out _));
        Assert.Equal(10, general.RootElement.GetProperty("MaxConcurrentTrails").GetInt32());
    }
}
