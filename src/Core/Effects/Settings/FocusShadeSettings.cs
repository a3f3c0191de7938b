/*
 * Static, process-wide radius, opacity, blur radius and adaptive flag that any code can read or
 * set. ResetToDefaults writes back the same values as the initializers.
 */
namespace CALDAFEN.MouseEffects.Core.Effects.Settings;

public static class FocusShadeSettings
{
    public static int Radius { get; set; } = 120;
    public static float Opacity { get; set; } = 0.6f;
    public static float BlurRadius { get; set; } = 100f;
    public static bool AdaptiveMode { get; set; } = false;

    public static void ResetToDefaults()
    {
        Radius = 120;
        Opacity = 0.6f;
        BlurRadius = 100f;
        AdaptiveMode = false;
    }
}
