using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using Xunit;

// Settings are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALDAFEN.MouseEffects.Tests;

internal static class TestSetup
{
    private const string MonoWinForms = "/usr/lib/mono/4.5/System.Windows.Forms.dll";

    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "mouse-effects-tests-" + Environment.ProcessId);

    public static string SettingsDir => Path.Combine(ConfigHome, "CALDAFEN.MouseEffects");

    /// <summary>
    /// Runs before any test touches a settings class: ApplicationData is $XDG_CONFIG_HOME on
    /// Linux, and TrailSettings.TrailHoldKey needs System.Windows.Forms, which comes from Mono.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives an empty path for a folder that does not exist.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name == "System.Windows.Forms" ? context.LoadFromAssemblyPath(MonoWinForms) : null;
    }

    /// <summary>
    /// Puts every settings group back to its defaults and, unless told to keep them, deletes the
    /// settings files.
    /// </summary>
    public static void ResetAll(bool keepFiles = false)
    {
        if (!keepFiles && Directory.Exists(SettingsDir)) Directory.Delete(SettingsDir, true);
        TrailSettings.ResetToDefaults();
        RulerSettings.ResetToDefaults();
        FocusShadeSettings.ResetToDefaults();
        SandSettings.ResetToDefaults();
        SnowSettings.ResetToDefaults();
        MirageSettings.ResetToDefaults();
    }

    public static string SettingsFile(string name) => Path.Combine(SettingsDir, name);

    public static string UserEffectFile(string name) => Path.Combine(SettingsStorage.UserEffectsDirectory, name);
}
