using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using CALDAFEN.MouseEffects.Core.Effects.UserEffects;
using SharpDX.Mathematics.Interop;
using Xunit;

namespace CALDAFEN.MouseEffects.Tests;

public class UserEffectTests
{
    private static readonly RawVector2 Center = new RawVector2(100, 100);

    public UserEffectTests() => TestSetup.ResetAll();

    /// <summary>
    /// Writes into the user effects folder set up by TestSetup and returns the full path.
    /// </summary>
    private static string WriteEffect(string name, string json)
    {
        var path = TestSetup.UserEffectFile(name);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// The count is quoted because definition values are formula text, read as strings like Rate
    /// and Lifetime below.
    /// </summary>
    private static string Burst(int count, string type = "particle") =>
        "{ \"Type\": \"" + type + "\", \"Emitter\": { \"Pattern\": \"burst\", \"BurstCount\": \"" + count + "\" } }";

    [Fact]
    public void LoadFromFile_ReadsSectionsAndColours()
    {
        var def = EffectLoader.LoadFromFile(WriteEffect("a.json", """
            {
              "Name": "Test", "Type": "particle",
              "Emitter": { "Rate": "7", "Pattern": "circle" },
              "Particle": { "Lifetime": "2.5", "InitialVelocity": { "X": "3" } },
              "Physics": { "Gravity": "9" },
              "Appearance": { "Shape": "Square", "ColorStart": "#80FF0000", "ColorEnd": "#00FF00" },
              "Bouncing": { "Floor": false }
            }
            """))!;
        // Formula fields keep their text; only Shape is turned into an enum.
        Assert.Equal("Test", def.Name);
        Assert.Equal("7", def.Emitter.Rate);
        Assert.Equal("circle", def.Emitter.Pattern);
        Assert.Equal("2.5", def.Particle.Lifetime);
        Assert.Equal("3", def.Particle.InitialVelocity.X);
        Assert.Equal("9", def.Physics.Gravity);
        Assert.Equal(ParticleShape.Square, def.Appearance.Shape);
        Assert.False(def.Bouncing.Floor);
        // "#80FF0000" is ARGB, so alpha 0x80 gives 128/255; a six-digit colour is opaque.
        Assert.Equal(new RawColor4(1f, 0f, 0f, 128 / 255f), def.ParsedColorStart);
        Assert.Equal(new RawColor4(0f, 1f, 0f, 1f), def.ParsedColorEnd);

        var other = EffectLoader.LoadFromFile(WriteEffect("b.json", "{ \"Appearance\": { \"ColorStart\": \"#GG0000\", \"ColorEnd\": \"red\" } }"))!;
        // Invalid hex and colour names fall back to opaque white; with no Emitter section the rate
        // defaults to "5".
        Assert.Equal(new RawColor4(1f, 1f, 1f, 1f), other.ParsedColorStart);
        Assert.Equal(new RawColor4(1f, 1f, 1f, 1f), other.ParsedColorEnd);
        Assert.Equal("5", other.Emitter.Rate);
    }

    [Fact]
    public void LoadFromFile_MissingOrMalformed_GivesNull()
    {
        // Both a missing file and truncated JSON give null rather than an exception.
        Assert.Null(EffectLoader.LoadFromFile(TestSetup.UserEffectFile("missing.json")));
        Assert.Null(EffectLoader.LoadFromFile(WriteEffect("bad.json", "{ \"Emitter\": ")));
    }

    [Fact]
    public void Evaluate_VariablesAndFunctions()
    {
        var eval = new FormulaEvaluator();
        eval.SetVariable("Speed", 10f);
        // Names match case-insensitively: "Speed" is set and "speed" is read.
        Assert.Equal(20f, eval.Evaluate("speed * 2"), 4);
        // 10 + (20 - 10) * 0.25 = 12.5.
        Assert.Equal(12.5f, eval.Evaluate("lerp(10, 20, 0.25)"), 4);
        Assert.Equal(3f, eval.Evaluate("clamp(5, 0, 3)"), 4);
        Assert.Equal(2f, eval.Evaluate("min(2, 3)"), 4);
        Assert.Equal(3f, eval.Evaluate("max(2, 3)"), 4);
        Assert.Equal(4f, eval.Evaluate("abs(-4)"), 4);
        // 1.5707963 is close to pi/2; four decimal places absorb the float rounding.
        Assert.Equal(1f, eval.Evaluate("sin(1.5707963)"), 4);
    }

    [Fact]
    public void Evaluate_RandomStaysInRange_NoiseAndRandseedRepeat()
    {
        var eval = new FormulaEvaluator();
        // Two hundred draws check that random(a, b), random(n) and random() stay in [a, b], [0, n]
        // and [0, 1].
        for (int i = 0; i < 200; i++)
        {
            float two = eval.Evaluate("random(2, 5)");
            Assert.InRange(two, 2f, 5f);
            Assert.InRange(eval.Evaluate("random(3)"), 0f, 3f);
            Assert.InRange(eval.Evaluate("random()"), 0f, 1f);
        }
        float noise = eval.Evaluate("noise(1.5)");
        Assert.InRange(noise, 0f, 1f);
        // Fresh evaluators give the same noise and randseed results, so these depend only on their
        // arguments.
        Assert.Equal(noise, new FormulaEvaluator().Evaluate("noise(1.5)"));
        Assert.Equal(eval.Evaluate("noise(2, 7)"), new FormulaEvaluator().Evaluate("noise(2, 7)"));
        Assert.Equal(eval.Evaluate("randseed(7)"), new FormulaEvaluator().Evaluate("randseed(7)"));
    }

    [Fact]
    public void Evaluate_BadFormulaUnknownNameOrBlank_GivesZero()
    {
        var eval = new FormulaEvaluator();
        // Syntax errors, unknown names and blank text all give 0 rather than throwing.
        Assert.Equal(0f, eval.Evaluate("1 +"));
        Assert.Equal(0f, eval.Evaluate("nosuchvar * 2"));
        Assert.Equal(0f, eval.Evaluate("nosuchfunc(1)"));
        Assert.Equal(0f, eval.Evaluate("   "));
    }

    [Fact]
    public void AddPoint_SpawnsByRateOrBurstPattern()
    {
        // A rate formula spawns at least one particle; a burst of zero spawns none.
        var rate = new FormulaBasedEffect(new EffectDefinition { Emitter = new EmitterDefinition { Rate = "0" } });
        rate.AddPoint(Center);
        Assert.False(rate.IsDead);

        var empty = new FormulaBasedEffect(new EffectDefinition { Emitter = new EmitterDefinition { Pattern = "burst", BurstCount = "0" } });
        empty.AddPoint(Center);
        Assert.True(empty.IsDead);

        // "Burst" with a capital selects the same pattern as "burst".
        var burst = new FormulaBasedEffect(new EffectDefinition { Emitter = new EmitterDefinition { Pattern = "Burst", BurstCount = "3" } });
        burst.AddPoint(Center);
        Assert.False(burst.IsDead);
    }

    [Fact]
    public void Update_RemovesParticlesPastTheirLifetime()
    {
        var effect = new FormulaBasedEffect(new EffectDefinition { Particle = new ParticleDefinition { Lifetime = "0.3" } });
        effect.AddPoint(Center);
        effect.Update();
        Assert.False(effect.IsDead);

        // Particles age by real time, and 600 ms is twice the 0.3 s lifetime.
        Thread.Sleep(600);
        effect.Update();
        Assert.True(effect.IsDead);
    }

    [Fact]
    public void EditedDefinitionFile_IsPickedUpOnNextUpdate()
    {
        var path = WriteEffect("live.json", Burst(0));
        var effect = new FormulaBasedEffect(EffectLoader.LoadFromFile(path)!, path);
        effect.AddPoint(Center);
        Assert.True(effect.IsDead);

        File.WriteAllText(path, Burst(2));
        // Pushing the write time 5 s ahead makes it differ from the one seen at load, even where
        // file timestamps are coarse.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
        effect.Update();
        effect.AddPoint(Center);
        Assert.False(effect.IsDead);
    }

    [Fact]
    public void Create_GivesEachKindItsEffect()
    {
        Assert.IsType<TrailOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Trail, null!));
        Assert.IsType<SmokeOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Smoke, null!));
        Assert.IsType<MirageOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Mirage, null!));
        Assert.IsType<SandOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Sand, null!));
        // Snow is disposable, so the instance made here is disposed at once.
        using (var snow = Assert.IsType<SnowOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Snow, null!))) { }
        Assert.IsType<FocusShadeOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.FocusShade, null!));
        Assert.IsType<RulerOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.Ruler, null!));
        // With no effect file at all the user kind falls back to the trail.
        Assert.IsType<TrailOverlayEffect>(MouseOverlayEffectFactory.Create(OverlayEffectKind.User, null!));
    }

    [Fact]
    public void CreateUser_LooksUpSettingsFileThenActiveThenGalaxySpiral()
    {
        // Which file was used shows in AddPoint: a burst of zero spawns nothing.
        static IMouseOverlayEffect CreateAndAddPoint()
        {
            var effect = MouseOverlayEffectFactory.Create(OverlayEffectKind.User, null!);
            effect.AddPoint(Center);
            return effect;
        }

        // With no active file, GalaxySpiral.json is used.
        WriteEffect("GalaxySpiral.json", Burst(2));
        Assert.False(Assert.IsType<FormulaBasedEffect>(CreateAndAddPoint()).IsDead);

        // A shader-type file is not run as this particle burst, so its count of zero has no
        // effect.
        WriteEffect("active.json", Burst(0, type: "shader"));
        Assert.False(CreateAndAddPoint().IsDead);

        // A particle active.json takes precedence over GalaxySpiral.json, and its empty burst
        // spawns nothing.
        WriteEffect("active.json", Burst(0));
        Assert.True(CreateAndAddPoint().IsDead);

        // The file named in the settings wins over active.json; Sparks.json is copied from the
        // build output.
        TrailSettings.ActiveUserEffectFile = "Sparks.json";
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Sparks.json"), TestSetup.UserEffectFile("Sparks.json"));
        Assert.False(Assert.IsType<FormulaBasedEffect>(CreateAndAddPoint()).IsDead);
    }
}
