/*
 * Holds the global, mutable settings for the trail overlay and its neighbours: line look,
 * speed-driven glow and color cycling, the hold key, smoothing tiers, monitor and effect
 * selection, the ink brush and side particles. The static constructor runs the first time any
 * member is touched, and C# runs every property initializer before its body, so whatever
 * SettingsStorage.Load assigns replaces these defaults. ResetToDefaults writes each property back
 * by hand, so a new property or a changed default has to be updated in both places.
 */
using System.Linq;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects.Settings
{
    public static class TrailSettings
    {
        public static float LifeTimeSeconds { get; set; } = 0.9f;
        /// <summary>
        /// Nothing here keeps MinThickness below MaxThickness; only the defaults, 0.5 and 4.0, are
        /// in that order.
        /// </summary>
        public static float MaxThickness { get; set; } = 4.0f;
        public static float MinThickness { get; set; } = 0.5f;
        public static float Opacity { get; set; } = 0.95f;
        /// <summary>
        /// RawColor4 takes red, green, blue and alpha as floats from 0 to 1, so this default is
        /// fully opaque.
        /// </summary>
        public static RawColor4 LineColor { get; set; } = new RawColor4(1f, 0.3f, 0.0f, 1f);

        // Glow settings
        public static float GlowIntensity { get; set; } = 0.7f;
        public static float GlowRadius { get; set; } = 10f;

        // Dynamic glow that scales with speed
        public static bool EnableDynamicGlow { get; set; } = true;

        // Color cycling and dynamic speed mapping
        public static bool EnableColorCycle { get; set; } = true;
        public static float SpeedMaxReference { get; set; } = 1800f; // px/sec corresponding to 100%
        /// <summary>
        /// The glow and radius multipliers come in min/max pairs with defaults 0.6 to 1.4 and 1.0
        /// to 2.2; no setter keeps the minimum below the maximum.
        /// </summary>
        public static float MinGlowMultiplier { get; set; } = 0.6f;
        public static float MaxGlowMultiplier { get; set; } = 1.4f;
        public static float MinRadiusMultiplier { get; set; } = 1.0f;
        public static float MaxRadiusMultiplier { get; set; } = 2.2f;
        public static float ColorCycleSpeed { get; set; } = 0.25f; // cycles per second
        public static float ColorSaturation { get; set; } = 0.9f;
        public static float ColorValue { get; set; } = 1.0f;

        // Trail spawn key
        public static Keys TrailHoldKey { get; set; } = Keys.LControlKey;

        // Concurrent trails limit
        public static int MaxConcurrentTrails { get; set; } = 10;

        // If true, trail spawns without holding the key
        public static bool AlwaysOn { get; set; } = false;

        // Smoothing settings per speed range
        public static float SmoothingSpeedThresholdFast { get; set; } = 800f;
        /// <summary>
        /// The defaults put the Fast threshold (800) above Medium (300) and the subdivision counts
        /// 5, 4 and 3 all below SmoothingMaxSubdivisions of 6; the setters enforce none of this
        /// ordering.
        /// </summary>
        public static float SmoothingSpeedThresholdMedium { get; set; } = 300f;
        public static int SmoothingSubdivisionsFast { get; set; } = 5;
        public static int SmoothingSubdivisionsMedium { get; set; } = 4;
        public static int SmoothingSubdivisionsSlow { get; set; } = 3;
        public static int SmoothingMaxSubdivisions { get; set; } = 6;
        // -1 = all monitors.
        public static int MonitorIndex { get; set; } = -1;

        // Which overlay effect to run.
        public static OverlayEffectKind EffectKind { get; set; } = OverlayEffectKind.Trail;

        // File path for the active user effect.
        public static string ActiveUserEffectFile { get; set; } = null;

        // Ink brush settings.
        public static bool InkBrushEnabled { get; set; } = false;
        public static float InkSizeVariation { get; set; } = 0.25f;
        public static float InkRotationVariation { get; set; } = 0.3f;
        public static int InkEdgeDetail { get; set; } = 8;
        public static float InkStampSpacing { get; set; } = 2f;
        public static float InkEdgeRoughness { get; set; } = 0.15f;
        public static float InkSmearAmount { get; set; } = 0.35f;

        // Side particles.
        public static bool SideParticlesEnabled { get; set; } = false;
        public static int ParticlesPerPoint { get; set; } = 3;
        public static float ParticleSpawnChance { get; set; } = 0.6f;
        public static float ParticleSpeed { get; set; } = 120f;
        public static float ParticleLifeSeconds { get; set; } = 0.3f;
        public static float ParticleSize { get; set; } = 0.9f;
        public static float ParticleSizeVariation { get; set; } = 0.8f;

        /// <summary>
        /// Any first access to TrailSettings, even a read of one property, triggers this load; an
        /// exception thrown here surfaces as a TypeInitializationException and leaves the class
        /// unusable for the rest of the process.
        /// </summary>
        static TrailSettings()
        {
            // Load from settings file when running the app.
            SettingsStorage.Load();
        }

        /// <summary>
        /// Also clears ActiveUserEffectFile to null and sets MonitorIndex back to -1; unlike
        /// SnowSettings.ResetToDefaults it raises no event, so readers are not told that values
        /// changed.
        /// </summary>
        public static void ResetToDefaults()
        {
            LifeTimeSeconds = 0.9f;
            MaxThickness = 4.0f;
            MinThickness = 0.5f;
            Opacity = 0.95f;
            LineColor = new RawColor4(1f, 0.3f, 0.0f, 1f);
            GlowIntensity = 0.7f;
            GlowRadius = 10f;
            EnableDynamicGlow = true;
            EnableColorCycle = true;
            SpeedMaxReference = 1800f;
            MinGlowMultiplier = 0.6f;
            MaxGlowMultiplier = 1.4f;
            MinRadiusMultiplier = 1.0f;
            MaxRadiusMultiplier = 2.2f;
            ColorCycleSpeed = 0.25f;
            ColorSaturation = 0.9f;
            ColorValue = 1.0f;
            TrailHoldKey = Keys.LControlKey;
            MaxConcurrentTrails = 10;
            AlwaysOn = false;
            SmoothingSpeedThresholdFast = 800f;
            SmoothingSpeedThresholdMedium = 300f;
            SmoothingSubdivisionsFast = 5;
            SmoothingSubdivisionsMedium = 4;
            SmoothingSubdivisionsSlow = 3;
            SmoothingMaxSubdivisions = 6;
            MonitorIndex = -1;
            EffectKind = OverlayEffectKind.Trail;
            ActiveUserEffectFile = null;
            InkBrushEnabled = false;
            InkSizeVariation = 0.25f;
            InkRotationVariation = 0.3f;
            InkEdgeDetail = 8;
            InkStampSpacing = 2f;
            InkEdgeRoughness = 0.15f;
            InkSmearAmount = 0.35f;
            SideParticlesEnabled = false;
            ParticlesPerPoint = 3;
            ParticleSpawnChance = 0.6f;
            ParticleSpeed = 120f;
            ParticleLifeSeconds = 0.3f;
            ParticleSize = 0.9f;
            ParticleSizeVariation = 0.8f;
        }
    }
}
