/*
 * Saves the app's effect settings as JSON files in a folder under the user's application-data
 * directory, and restores them at startup. Save copies the current values of the static settings
 * classes (TrailSettings, SandSettings, MirageSettings, SnowSettings, RulerSettings,
 * FocusShadeSettings) into private DTOs and writes one file per group. Load reads each file back
 * into the matching DTO and passes it to an Apply method, which writes the values into the same
 * static classes. All state lives in those static classes, so Load should run before anything
 * reads them, and Save should run after the user changes them. Colors travel as hex strings
 * through ColorToHex and HexToColor, and several Apply methods clamp values on the way in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.Core
{
    /// <summary>
    /// Has no state of its own. Every value it reads or writes belongs to the static settings
    /// classes, and every path is recomputed from SettingsDirectory on each access.
    /// </summary>
    public static class SettingsStorage
    {
        /// <summary>
        /// Shape of settings.json. Each property name is its JSON key, so renaming one means older
        /// files no longer supply that value, and it loads as the type's default (0, false or
        /// null).
        /// </summary>
        private class GeneralSettingsDto
        {
            /// <summary>
            /// Stored as the Keys enum's name text rather than its number, so ApplyGeneral can
            /// parse it back with Enum.TryParse.
            /// </summary>
            public string? TrailHoldKey { get; set; }
            public int MaxConcurrentTrails { get; set; }
            public bool AlwaysOn { get; set; }
            public int MonitorIndex { get; set; }
            /// <summary>
            /// Written as the enum's underlying number, because Options registers no string enum
            /// converter.
            /// </summary>
            public Effects.OverlayEffectKind EffectKind { get; set; }
            /// <summary>
            /// Left null when no user effect is active, and Options then leaves the key out of the
            /// file entirely.
            /// </summary>
            public string? ActiveUserEffectFile { get; set; }
        }

        /// <summary>
        /// Shape of trail_settings.json, filled from TrailSettings and applied back to it. Any key
        /// missing from an older file deserializes as 0 or false and is still applied unless
        /// ApplyTrail clamps it; for example, a missing InkEdgeDetail becomes 6.
        /// </summary>
        private class TrailSettingsDto
        {
            public float LifeTimeSeconds { get; set; }
            public float MaxThickness { get; set; }
            public float MinThickness { get; set; }
            public float Opacity { get; set; }
            /// <summary>
            /// ColorToHex always writes this as "#RRGGBB", so the trail color's alpha is not kept
            /// across a save and load.
            /// </summary>
            public string? LineColorHex { get; set; }

            public float GlowIntensity { get; set; }
            public float GlowRadius { get; set; }
            public bool EnableDynamicGlow { get; set; }
            public bool EnableColorCycle { get; set; }

            public float SpeedMaxReference { get; set; }
            public float MinGlowMultiplier { get; set; }
            public float MaxGlowMultiplier { get; set; }
            public float MinRadiusMultiplier { get; set; }
            public float MaxRadiusMultiplier { get; set; }

            public float ColorCycleSpeed { get; set; }
            public float ColorSaturation { get; set; }
            public float ColorValue { get; set; }

            public float SmoothingSpeedThresholdFast { get; set; }
            public float SmoothingSpeedThresholdMedium { get; set; }
            public int SmoothingSubdivisionsFast { get; set; }
            public int SmoothingSubdivisionsMedium { get; set; }
            public int SmoothingSubdivisionsSlow { get; set; }
            public int SmoothingMaxSubdivisions { get; set; }

            // Ink brush trail
            public bool InkBrushEnabled { get; set; }
            public float InkSizeVariation { get; set; }
            public float InkRotationVariation { get; set; }
            public float InkEdgeRoughness { get; set; }
            public float InkSmearAmount { get; set; }
            public int InkEdgeDetail { get; set; }
            public float InkStampSpacing { get; set; }

            public bool SideParticlesEnabled { get; set; }
            public int ParticlesPerPoint { get; set; }
            public float ParticleSpawnChance { get; set; }
            public float ParticleSpeed { get; set; }
            public float ParticleLifeSeconds { get; set; }
            public float ParticleSize { get; set; }
            public float ParticleSizeVariation { get; set; }
        }

        /// <summary>
        /// The sand, snow and mirage DTOs are copied field for field, with no range checks in
        /// either direction.
        /// </summary>
        private class SandSettingsDto
        {
            public float ParticleLifetime { get; set; }
            public float Gravity { get; set; }
            public float EmitBase { get; set; }
        }

        private class SnowSettingsDto
        {
            public float ParticleLifetime { get; set; }
            public float Gravity { get; set; }
            public float EmitBase { get; set; }
            public float ParticleSize { get; set; }
            public int ContrastThreshold { get; set; }
            public int BackgroundRefreshIntervalMs { get; set; }
        }

        private class MirageSettingsDto
        {
            public float Damping { get; set; }
            public int Downscale { get; set; }
            public float RefractionScale { get; set; }
        }

        /// <summary>
        /// Backs laser_settings.json, but is filled from and applied to RulerSettings.
        /// </summary>
        private class LaserSettingsDto
        {
            public string? LineColorHex { get; set; }
            public float Opacity { get; set; }
            public float Thickness { get; set; }
            public int TickSpacing { get; set; }
            public int TickLength { get; set; }
            public int TickRange { get; set; }
            public bool ShowLabels { get; set; }
            public bool LabelsRelativeToCursor { get; set; }
            public bool WheelAdjustEnabled { get; set; }
            public int WheelStep { get; set; }
            public int MinTickSpacing { get; set; }
        }

        /// <summary>
        /// Only Opacity and BlurRadius are range-checked on load; Radius is taken as stored.
        /// </summary>
        private class FocusShadeSettingsDto
        {
            public int Radius { get; set; }
            public float Opacity { get; set; }
            public float BlurRadius { get; set; }
            public bool AdaptiveMode { get; set; }
        }

        /// <summary>
        /// Computed on every access rather than cached. Every settings file and the UserEffects
        /// folder sit directly under this one folder.
        /// </summary>
        private static string SettingsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALDAFEN.MouseEffects");

        /// <summary>
        /// Creates the folder on each read, so callers can enumerate or write into it straight
        /// away.
        /// </summary>
        public static string UserEffectsDirectory
        {
            get
            {
                var path = Path.Combine(SettingsDirectory, "UserEffects");
                // Creation errors are swallowed, so the path is returned even if the folder could
                // not be made, and later file access there can then fail.
                try { Directory.CreateDirectory(path); } catch { }
                return path;
            }
        }

        /// <summary>
        /// One file per settings group. Save and Load must use the same property for a group, or
        /// its values will not round-trip.
        /// </summary>
        private static string GeneralSettingsPath => Path.Combine(SettingsDirectory, "settings.json");
        private static string TrailSettingsPath => Path.Combine(SettingsDirectory, "trail_settings.json");
        private static string SandSettingsPath => Path.Combine(SettingsDirectory, "sand_settings.json");
        private static string MirageSettingsPath => Path.Combine(SettingsDirectory, "mirage_settings.json");
        private static string SnowSettingsPath => Path.Combine(SettingsDirectory, "snow_settings.json");
        private static string LaserSettingsPath => Path.Combine(SettingsDirectory, "laser_settings.json");
        private static string FocusShadeSettingsPath => Path.Combine(SettingsDirectory, "focusshade_settings.json");

        /// <summary>
        /// Shared by every Serialize and Deserialize call. WriteIndented only affects output, and
        /// WhenWritingNull drops null strings such as ActiveUserEffectFile. Reading uses the
        /// default case-sensitive property matching, so hand-edited keys must keep their exact
        /// casing.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Nothing here catches exceptions. An IO error from any save propagates to the caller, and
        /// the groups after it in this sequence are not written, while earlier files have already
        /// been replaced.
        /// </summary>
        public static void Save()
        {
            // Must come first, because File.WriteAllText does not create missing directories; on a
            // first run neither the folder nor any file exists yet.
            Directory.CreateDirectory(SettingsDirectory);
            SaveGeneral();
            SaveTrailSettings();
            SaveSandSettings();
            SaveMirageSettings();
            SaveSnowSettings();
            SaveLaserSettings();
            SaveFocusShadeSettings();
        }

        /// <summary>
        /// Each group is read in its own try block. A missing, unreadable or malformed file leaves
        /// only that group at its current in-memory values, and the remaining groups still load. A
        /// failure partway through an Apply method keeps the fields already assigned.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(GeneralSettingsPath))
                {
                    // Deserialize returns null for a file that contains only the JSON literal
                    // null, and the check below then skips the group instead of applying it.
                    var dto = JsonSerializer.Deserialize<GeneralSettingsDto>(File.ReadAllText(GeneralSettingsPath), Options);
                    if (dto is not null) ApplyGeneral(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(TrailSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<TrailSettingsDto>(File.ReadAllText(TrailSettingsPath), Options);
                    if (dto is not null) ApplyTrail(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(SandSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<SandSettingsDto>(File.ReadAllText(SandSettingsPath), Options);
                    if (dto is not null) ApplySand(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(MirageSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<MirageSettingsDto>(File.ReadAllText(MirageSettingsPath), Options);
                    if (dto is not null) ApplyMirage(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(SnowSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<SnowSettingsDto>(File.ReadAllText(SnowSettingsPath), Options);
                    if (dto is not null) ApplySnow(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(LaserSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<LaserSettingsDto>(File.ReadAllText(LaserSettingsPath), Options);
                    if (dto is not null) ApplyLaser(dto);
                }
            }
            catch { }

            try
            {
                if (File.Exists(FocusShadeSettingsPath))
                {
                    var dto = JsonSerializer.Deserialize<FocusShadeSettingsDto>(File.ReadAllText(FocusShadeSettingsPath), Options);
                    if (dto is not null) ApplyFocusShade(dto);
                }
            }
            catch { }
        }

        /// <summary>
        /// Mirrors ApplyGeneral. The hold key goes out as its name, and a whitespace-only effect
        /// file name is turned into null, so it is omitted rather than written.
        /// </summary>
        private static void SaveGeneral()
        {
            var dto = new GeneralSettingsDto
            {
                TrailHoldKey = TrailSettings.TrailHoldKey.ToString(),
                MaxConcurrentTrails = TrailSettings.MaxConcurrentTrails,
                AlwaysOn = TrailSettings.AlwaysOn,
                MonitorIndex = TrailSettings.MonitorIndex,
                EffectKind = TrailSettings.EffectKind,
                ActiveUserEffectFile = string.IsNullOrWhiteSpace(TrailSettings.ActiveUserEffectFile) ? null : TrailSettings.ActiveUserEffectFile,
            };
            // Overwrites the whole file. Keys the DTO does not declare are ignored on load and are
            // not written back, so any such key added by hand is lost on the next save.
            File.WriteAllText(GeneralSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveTrailSettings()
        {
            // Copies every TrailSettings field the DTO declares. A new TrailSettings field needs a
            // DTO property, a line here and a matching line in ApplyTrail before it persists.
            var dto = new TrailSettingsDto
            {
                LifeTimeSeconds = TrailSettings.LifeTimeSeconds,
                MaxThickness = TrailSettings.MaxThickness,
                MinThickness = TrailSettings.MinThickness,
                Opacity = TrailSettings.Opacity,
                LineColorHex = ColorToHex(TrailSettings.LineColor),
                GlowIntensity = TrailSettings.GlowIntensity,
                GlowRadius = TrailSettings.GlowRadius,
                EnableDynamicGlow = TrailSettings.EnableDynamicGlow,
                EnableColorCycle = TrailSettings.EnableColorCycle,
                SpeedMaxReference = TrailSettings.SpeedMaxReference,
                MinGlowMultiplier = TrailSettings.MinGlowMultiplier,
                MaxGlowMultiplier = TrailSettings.MaxGlowMultiplier,
                MinRadiusMultiplier = TrailSettings.MinRadiusMultiplier,
                MaxRadiusMultiplier = TrailSettings.MaxRadiusMultiplier,
                ColorCycleSpeed = TrailSettings.ColorCycleSpeed,
                ColorSaturation = TrailSettings.ColorSaturation,
                ColorValue = TrailSettings.ColorValue,
                SmoothingSpeedThresholdFast = TrailSettings.SmoothingSpeedThresholdFast,
                SmoothingSpeedThresholdMedium = TrailSettings.SmoothingSpeedThresholdMedium,
                SmoothingSubdivisionsFast = TrailSettings.SmoothingSubdivisionsFast,
                SmoothingSubdivisionsMedium = TrailSettings.SmoothingSubdivisionsMedium,
                SmoothingSubdivisionsSlow = TrailSettings.SmoothingSubdivisionsSlow,
                SmoothingMaxSubdivisions = TrailSettings.SmoothingMaxSubdivisions,
                InkBrushEnabled = TrailSettings.InkBrushEnabled,
                InkSizeVariation = TrailSettings.InkSizeVariation,
                InkRotationVariation = TrailSettings.InkRotationVariation,
                InkEdgeRoughness = TrailSettings.InkEdgeRoughness,
                InkSmearAmount = TrailSettings.InkSmearAmount,
                InkEdgeDetail = TrailSettings.InkEdgeDetail,
                InkStampSpacing = TrailSettings.InkStampSpacing,
                SideParticlesEnabled = TrailSettings.SideParticlesEnabled,
                ParticlesPerPoint = TrailSettings.ParticlesPerPoint,
                ParticleSpawnChance = TrailSettings.ParticleSpawnChance,
                ParticleSpeed = TrailSettings.ParticleSpeed,
                ParticleLifeSeconds = TrailSettings.ParticleLifeSeconds,
                ParticleSize = TrailSettings.ParticleSize,
                ParticleSizeVariation = TrailSettings.ParticleSizeVariation,
            };
            File.WriteAllText(TrailSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveSandSettings()
        {
            var dto = new SandSettingsDto
            {
                ParticleLifetime = SandSettings.ParticleLifetime,
                Gravity = SandSettings.Gravity,
                EmitBase = SandSettings.EmitBase
            };
            File.WriteAllText(SandSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveMirageSettings()
        {
            var dto = new MirageSettingsDto
            {
                Damping = MirageSettings.Damping,
                Downscale = MirageSettings.Downscale,
                RefractionScale = MirageSettings.RefractionScale
            };
            File.WriteAllText(MirageSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveSnowSettings()
        {
            var dto = new SnowSettingsDto
            {
                ParticleLifetime = SnowSettings.ParticleLifetime,
                Gravity = SnowSettings.Gravity,
                EmitBase = SnowSettings.EmitBase,
                ParticleSize = SnowSettings.ParticleSize,
                ContrastThreshold = SnowSettings.ContrastThreshold,
                BackgroundRefreshIntervalMs = SnowSettings.BackgroundRefreshIntervalMs,
            };
            File.WriteAllText(SnowSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveLaserSettings()
        {
            // The ruler color loses its alpha the same way as the trail color, because ColorToHex
            // writes only red, green and blue.
            var dto = new LaserSettingsDto
            {
                LineColorHex = ColorToHex(RulerSettings.LineColor),
                Opacity = RulerSettings.Opacity,
                Thickness = RulerSettings.Thickness,
                TickSpacing = RulerSettings.TickSpacing,
                TickLength = RulerSettings.TickLength,
                TickRange = RulerSettings.TickRange,
                ShowLabels = RulerSettings.ShowLabels,
                LabelsRelativeToCursor = RulerSettings.LabelsRelativeToCursor,
                WheelAdjustEnabled = RulerSettings.WheelAdjustEnabled,
                WheelStep = RulerSettings.WheelStep,
                MinTickSpacing = RulerSettings.MinTickSpacing
            };
            File.WriteAllText(LaserSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        private static void SaveFocusShadeSettings()
        {
            var dto = new FocusShadeSettingsDto
            {
                Radius = FocusShadeSettings.Radius,
                Opacity = FocusShadeSettings.Opacity,
                BlurRadius = FocusShadeSettings.BlurRadius,
                AdaptiveMode = FocusShadeSettings.AdaptiveMode,
            };
            File.WriteAllText(FocusShadeSettingsPath, JsonSerializer.Serialize(dto, Options));
        }

        /// <summary>
        /// Unlike the other fields, the hold key is only replaced when the stored text parses. An
        /// empty, missing or unknown name keeps the current key.
        /// </summary>
        private static void ApplyGeneral(GeneralSettingsDto d)
        {
            // Parsing ignores case, so "f1" and "F1" give the same key. Enum.TryParse also accepts
            // any numeric string, even one that names no defined key.
            if (!string.IsNullOrWhiteSpace(d.TrailHoldKey) &&
                Enum.TryParse<System.Windows.Forms.Keys>(d.TrailHoldKey, ignoreCase: true, out var key))
            {
                TrailSettings.TrailHoldKey = key;
            }
            // These are copied without checks. A file missing MaxConcurrentTrails or MonitorIndex
            // sets them to 0, and an EffectKind number outside the enum is stored as is.
            TrailSettings.MaxConcurrentTrails = d.MaxConcurrentTrails;
            TrailSettings.AlwaysOn = d.AlwaysOn;
            TrailSettings.MonitorIndex = d.MonitorIndex;
            TrailSettings.EffectKind = d.EffectKind;
            // Uses the same whitespace-to-null rule as SaveGeneral, so "   " in a hand-edited file
            // means no active user effect.
            TrailSettings.ActiveUserEffectFile = string.IsNullOrWhiteSpace(d.ActiveUserEffectFile)
                ? null
                : d.ActiveUserEffectFile;
        }

        /// <summary>
        /// Assignments run in order. If HexToColor throws on bad hex digits, Load's catch drops
        /// every trail field after LineColor, while the four before it have already been applied.
        /// </summary>
        private static void ApplyTrail(TrailSettingsDto d)
        {
            // Missing JSON keys arrive here as 0 or false and overwrite the current values; only
            // the fields clamped further down are corrected.
            TrailSettings.LifeTimeSeconds = d.LifeTimeSeconds;
            TrailSettings.MaxThickness = d.MaxThickness;
            TrailSettings.MinThickness = d.MinThickness;
            TrailSettings.Opacity = d.Opacity;
            // A blank or missing hex string keeps the current color. A string of the wrong length
            // does not fail; HexToColor turns it into opaque black.
            if (!string.IsNullOrWhiteSpace(d.LineColorHex)) TrailSettings.LineColor = HexToColor(d.LineColorHex);

            TrailSettings.GlowIntensity = d.GlowIntensity;
            TrailSettings.GlowRadius = d.GlowRadius;
            TrailSettings.EnableDynamicGlow = d.EnableDynamicGlow;
            TrailSettings.EnableColorCycle = d.EnableColorCycle;

            TrailSettings.SpeedMaxReference = d.SpeedMaxReference;
            TrailSettings.MinGlowMultiplier = d.MinGlowMultiplier;
            TrailSettings.MaxGlowMultiplier = d.MaxGlowMultiplier;
            TrailSettings.MinRadiusMultiplier = d.MinRadiusMultiplier;
            TrailSettings.MaxRadiusMultiplier = d.MaxRadiusMultiplier;
            TrailSettings.ColorCycleSpeed = d.ColorCycleSpeed;
            // Clamp01 pins these to [0, 1], so a stored 1.4 becomes 1 and -0.2 becomes 0.
            TrailSettings.ColorSaturation = Clamp01(d.ColorSaturation);
            TrailSettings.ColorValue = Clamp01(d.ColorValue);

            TrailSettings.SmoothingSpeedThresholdFast = d.SmoothingSpeedThresholdFast;
            TrailSettings.SmoothingSpeedThresholdMedium = d.SmoothingSpeedThresholdMedium;
            TrailSettings.SmoothingSubdivisionsFast = d.SmoothingSubdivisionsFast;
            TrailSettings.SmoothingSubdivisionsMedium = d.SmoothingSubdivisionsMedium;
            TrailSettings.SmoothingSubdivisionsSlow = d.SmoothingSubdivisionsSlow;
            TrailSettings.SmoothingMaxSubdivisions = d.SmoothingMaxSubdivisions;

            TrailSettings.InkBrushEnabled = d.InkBrushEnabled;
            TrailSettings.InkSizeVariation = d.InkSizeVariation;
            TrailSettings.InkRotationVariation = d.InkRotationVariation;
            TrailSettings.InkEdgeRoughness = Clamp01(d.InkEdgeRoughness);
            TrailSettings.InkSmearAmount = Clamp01(d.InkSmearAmount);
            // Edge detail has a floor of 6, while stamp spacing only has to be non-negative; a
            // stored 3 and a missing key both load as 6.
            TrailSettings.InkEdgeDetail = Math.Max(6, d.InkEdgeDetail);
            TrailSettings.InkStampSpacing = Math.Max(0f, d.InkStampSpacing);

            TrailSettings.SideParticlesEnabled = d.SideParticlesEnabled;
            // Count, speed, lifetime and size are kept at zero or above. Spawn chance and size
            // variation are proportions pinned to [0, 1].
            TrailSettings.ParticlesPerPoint = Math.Max(0, d.ParticlesPerPoint);
            TrailSettings.ParticleSpawnChance = Clamp01(d.ParticleSpawnChance);
            TrailSettings.ParticleSpeed = Math.Max(0f, d.ParticleSpeed);
            TrailSettings.ParticleLifeSeconds = Math.Max(0f, d.ParticleLifeSeconds);
            TrailSettings.ParticleSize = Math.Max(0f, d.ParticleSize);
            TrailSettings.ParticleSizeVariation = Clamp01(d.ParticleSizeVariation);
        }

        /// <summary>
        /// Values are applied as stored, with no clamping, so a missing key sets that field to 0.
        /// </summary>
        private static void ApplySand(SandSettingsDto d)
        {
            SandSettings.ParticleLifetime = d.ParticleLifetime;
            SandSettings.Gravity = d.Gravity;
            SandSettings.EmitBase = d.EmitBase;
        }

        private static void ApplySnow(SnowSettingsDto d)
        {
            SnowSettings.ParticleLifetime = d.ParticleLifetime;
            SnowSettings.Gravity = d.Gravity;
            SnowSettings.EmitBase = d.EmitBase;
            SnowSettings.ParticleSize = d.ParticleSize;
            SnowSettings.ContrastThreshold = d.ContrastThreshold;
            SnowSettings.BackgroundRefreshIntervalMs = d.BackgroundRefreshIntervalMs;
        }

        private static void ApplyMirage(MirageSettingsDto d)
        {
            MirageSettings.Damping = d.Damping;
            MirageSettings.Downscale = d.Downscale;
            MirageSettings.RefractionScale = d.RefractionScale;
        }

        /// <summary>
        /// The color is assigned first. A hex string with non-hex digits therefore throws before
        /// any other ruler field is set, and Load's catch skips the whole laser file.
        /// </summary>
        private static void ApplyLaser(LaserSettingsDto d)
        {
            if (!string.IsNullOrWhiteSpace(d.LineColorHex)) RulerSettings.LineColor = HexToColor(d.LineColorHex);
            RulerSettings.Opacity = d.Opacity;
            RulerSettings.Thickness = d.Thickness;
            RulerSettings.TickSpacing = d.TickSpacing;
            RulerSettings.TickLength = d.TickLength;
            RulerSettings.TickRange = d.TickRange;
            RulerSettings.ShowLabels = d.ShowLabels;
            RulerSettings.LabelsRelativeToCursor = d.LabelsRelativeToCursor;
            RulerSettings.WheelAdjustEnabled = d.WheelAdjustEnabled;
            RulerSettings.WheelStep = d.WheelStep;
            RulerSettings.MinTickSpacing = d.MinTickSpacing;
        }

        private static void ApplyFocusShade(FocusShadeSettingsDto d)
        {
            FocusShadeSettings.Radius = d.Radius;
            // Opacity is pinned to [0, 1] and the blur radius is floored at 0, so a stored 1.5
            // opacity loads as 1 and a blur of -3 loads as 0.
            FocusShadeSettings.Opacity = Math.Clamp(d.Opacity, 0f, 1f);
            FocusShadeSettings.BlurRadius = Math.Max(0f, d.BlurRadius);
            FocusShadeSettings.AdaptiveMode = d.AdaptiveMode;
        }

        /// <summary>
        /// Takes the max of 0 and the min of 1 and v: 0.3 stays 0.3, 2 gives 1, and -1 gives 0.
        /// </summary>
        private static float Clamp01(float v) => System.Math.Max(0f, System.Math.Min(1f, v));

        /// <summary>
        /// Writes "#RRGGBB" from the 0..1 channels and ignores alpha.
        /// </summary>
        private static string ColorToHex(SharpDX.Mathematics.Interop.RawColor4 c)
        {
            // RawColor4 stores RGB+A in [0..1]; convert to 8-bit for hex.
            int r = (int)System.Math.Clamp(c.R * 255f, 0f, 255f);
            int g = (int)System.Math.Clamp(c.G * 255f, 0f, 255f);
            int b = (int)System.Math.Clamp(c.B * 255f, 0f, 255f);
            // Each channel is scaled by 255, clamped, and truncated toward zero. So 0.5 gives 127
            // ("7F"), 1.2 gives 255 ("FF"), and full red becomes "#FF0000". Because of the
            // truncation, 0.5 reloads as 127/255 ≈ 0.498, so values can drift slightly on each
            // round trip.
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Accepts surrounding whitespace and an optional leading '#'. It then reads six digits as
        /// RRGGBB, or eight digits as AARRGGBB with alpha first.
        /// </summary>
        private static SharpDX.Mathematics.Interop.RawColor4 HexToColor(string hex)
        {
            string s = hex.Trim();
            if (s.StartsWith("#")) s = s[1..];
            // Alpha defaults to fully opaque, so six-digit input gives alpha 1. Any other length
            // leaves every channel at these defaults and returns opaque black instead of failing.
            byte a = 255, r = 0, g = 0, b = 0;
            if (s.Length == 6)
            {
                // Convert.ToByte with base 16 accepts upper- or lowercase digits and throws
                // FormatException on anything else, such as "#GG0000". ApplyTrail and ApplyLaser
                // let that exception reach Load's catch.
                r = System.Convert.ToByte(s[..2], 16);
                g = System.Convert.ToByte(s.Substring(2, 2), 16);
                b = System.Convert.ToByte(s.Substring(4, 2), 16);
            }
            else if (s.Length == 8)
            {
                // In the eight-digit form the first pair is alpha, so "80FF0000" gives a = 128
                // (alpha ≈ 0.502) with full red.
                a = System.Convert.ToByte(s[..2], 16);
                r = System.Convert.ToByte(s.Substring(2, 2), 16);
                g = System.Convert.ToByte(s.Substring(4, 2), 16);
                b = System.Convert.ToByte(s.Substring(6, 2), 16);
            }
            // Divides each byte by 255 to return to the 0..1 range RawColor4 uses, so "#FF8000"
            // becomes (1, about 0.502, 0, 1).
            return new SharpDX.Mathematics.Interop.RawColor4(r / 255f, g / 255f, b / 255f, a / 255f);
        }
    }
}
