/*
 * Describes a user particle effect as a tree of JSON-bound settings and loads it from disk. Most
 * numeric settings are strings, so one field can hold a plain number such as "5" or a formula such
 * as the defaults "random(0,360)" and "1 - age / lifetime". Every nested object and property has
 * an initializer, so keys missing from the JSON keep these defaults. EffectLoader reads the file,
 * deserializes it with Newtonsoft.Json and then fills the two ignored colour fields from the hex
 * strings in Appearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects.UserEffects
{
    /// <summary>
    /// Represents an effect loaded dynamically from an independent JSON file.
    /// </summary>
    public class EffectDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = "1.0";
        public string Type { get; set; } = "particle";

        public EmitterDefinition Emitter { get; set; } = new EmitterDefinition();
        public ParticleDefinition Particle { get; set; } = new ParticleDefinition();
        public PhysicsDefinition Physics { get; set; } = new PhysicsDefinition();
        public AppearanceDefinition Appearance { get; set; } = new AppearanceDefinition();
        public BouncingDefinition Bouncing { get; set; } = new BouncingDefinition();
        public TrajectoryDefinition Trajectory { get; set; } = new TrajectoryDefinition();

        /// <summary>
        /// Never read from or written to JSON; LoadFromFile sets both from Appearance.ColorStart
        /// and ColorEnd after deserialization, and until then they hold opaque white, the same
        /// colour the default hex strings describe.
        /// </summary>
        [JsonIgnore] public RawColor4 ParsedColorStart { get; set; } = new RawColor4(1, 1, 1, 1);
        [JsonIgnore] public RawColor4 ParsedColorEnd { get; set; } = new RawColor4(1, 1, 1, 1);
    }

    public class EmitterDefinition
    {
        public string Rate { get; set; } = "5"; // Particles per second (formula or static)
        public string BurstCount { get; set; } = "0";
        public string Pattern { get; set; } = "point";
        public string BurstRadius { get; set; } = "0"; // Spawn area radius
    }

    public class ParticleDefinition
    {
        public string Lifetime { get; set; } = "1.5";
        public string Size { get; set; } = "1";
        public InitialVelocityDefinition InitialVelocity { get; set; } = new InitialVelocityDefinition();
        public string Angle { get; set; } = "random(0,360)"; // Outward direction angle
    }

    public class InitialVelocityDefinition
    {
        public string X { get; set; } = "0";
        public string Y { get; set; } = "0";
    }

    public class PhysicsDefinition
    {
        public string Gravity { get; set; } = "0";
        public string Drag { get; set; } = "0.98";
        public List<ForceDefinition> Forces { get; set; } = new List<ForceDefinition>();
    }

    public class ForceDefinition
    {
        public string Type { get; set; } = string.Empty;
        public string Strength { get; set; } = "0";
        public RawVector2 CenterOffset { get; set; } = new RawVector2(0, 0);
    }

    public class AppearanceDefinition
    {
        /// <summary>
        /// Lets the JSON name the shape, for example "Streak", instead of giving its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ParticleShape Shape { get; set; } = ParticleShape.Circle;
        public string ColorStart { get; set; } = "#FFFFFFFF";
        public string ColorEnd { get; set; } = "#FFFFFFFF";
        public string BlendMode { get; set; } = "normal";
        /// <summary>
        /// These defaults refer to the names age, lifetime and size; with age 0.75 and lifetime 1.5
        /// the opacity default gives 1 - 0.5 = 0.5, and the size default lerp(size, 0, 0.5) gives
        /// half of size.
        /// </summary>
        public string OpacityOverLife { get; set; } = "1 - age / lifetime";
        public string SizeOverLife { get; set; } = "lerp(size, 0, age / lifetime)";
    }

    public class BouncingDefinition
    {
        public bool Enabled { get; set; } = true;
        public bool Walls { get; set; } = true;
        public bool Floor { get; set; } = true;
        public string BounceFactor { get; set; } = "0.6"; // Energy retention on bounce
        public string Friction { get; set; } = "0.8"; // Tangential friction on collision
    }

    public class TrajectoryDefinition
    {
        public bool UseAsOverride { get; set; } = false;
        public string OffsetX { get; set; } = "0";
        public string OffsetY { get; set; } = "0";
    }

    /// <summary>
    /// Safe JSON loading and Hex to RawColor4 parsing.
    /// </summary>
    internal static class EffectLoader
    {
        /// <summary>
        /// Returns null when the file is missing, when reading or deserializing throws, or when the
        /// JSON is the literal null, so callers check for null instead of catching. An explicit
        /// "Appearance": null in the file also ends in the catch, because the colour step reads
        /// through def.Appearance.
        /// </summary>
        public static EffectDefinition LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;

            try
            {
                string json = File.ReadAllText(path);
                EffectDefinition def = JsonConvert.DeserializeObject<EffectDefinition>(json);

                if (def != null)
                {
                    // Colours are parsed once here, after deserialization, so users of the
                    // definition get RawColor4 values without reparsing the strings.
                    def.ParsedColorStart = ParseColor(def.Appearance.ColorStart);
                    def.ParsedColorEnd = ParseColor(def.Appearance.ColorEnd);
                }

                return def;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts surrounding whitespace and an optional leading #, then reads 8 digits as
        /// AARRGGBB or 6 digits as RRGGBB with alpha 1, dividing each byte by 255. For "#FFFF8800"
        /// that is a 255, r 255, g 136, b 0, giving (1, 0.533, 0, 1). Null or blank input, any
        /// other length such as "#FFF", and non-hex digits that make Convert.ToByte throw all give
        /// opaque white.
        /// </summary>
        private static RawColor4 ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return new RawColor4(1, 1, 1, 1);

            string trimmed = hex.Trim();
            if (trimmed.StartsWith("#"))
                trimmed = trimmed.Substring(1);

            try
            {
                // Alpha comes first in 8-digit strings, so "#80FF0000" is roughly half-transparent
                // red.
                if (trimmed.Length == 8)
                {
                    // #AARRGGBB format (e.g. #FFFF8800)
                    byte a = Convert.ToByte(trimmed.Substring(0, 2), 16);
                    byte r = Convert.ToByte(trimmed.Substring(2, 2), 16);
                    byte g = Convert.ToByte(trimmed.Substring(4, 2), 16);
                    byte b = Convert.ToByte(trimmed.Substring(6, 2), 16);

                    return new RawColor4(r / 255f, g / 255f, b / 255f, a / 255f);
                }
                else if (trimmed.Length == 6) // #RRGGBB
                {
                    byte r = Convert.ToByte(trimmed.Substring(0, 2), 16);
                    byte g = Convert.ToByte(trimmed.Substring(2, 2), 16);
                    byte b = Convert.ToByte(trimmed.Substring(4, 2), 16);

                    return new RawColor4(r / 255f, g / 255f, b / 255f, 1.0f);
                }
            }
            catch
            {
                // Fallback on parse failure
            }

            return new RawColor4(1, 1, 1, 1);
        }
    }
}
