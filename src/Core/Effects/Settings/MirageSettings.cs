/*
 * Static, shared damping, downscale and refraction values. ResetToDefaults repeats the initializer
 * values, so a changed default must be edited in both places.
 */
namespace CALDAFEN.MouseEffects.Core.Effects.Settings;

public static class MirageSettings
{
    public static float Damping { get; set; } = 0.985f;

    public static int Downscale { get; set; } = 4;

    public static float RefractionScale { get; set; } = 45f;

    public static void ResetToDefaults()
    {
        Damping = 0.985f;
        Downscale = 4;
        RefractionScale = 45f;
    }
}
