/*
 * Holds the snow effect's tunable values and raises SettingsChanged so listeners can react to
 * them. ResetToDefaults raises it itself, but the property setters raise nothing, so code that
 * assigns properties directly must call NotifyChanged afterwards.
 */
using System;

namespace CALDAFEN.MouseEffects.Core.Effects.Settings
{
    public static class SnowSettings
    {
        /// <summary>
        /// Null until a handler subscribes; both raisers use ?.Invoke, so firing with no
        /// subscribers does nothing.
        /// </summary>
        public static event Action SettingsChanged;

        public static void ResetToDefaults()
        {
            ParticleLifetime = 2f;
            Gravity = 100f;
            EmitBase = 1f;
            ParticleSize = 0.5f;
            ContrastThreshold = 90;
            BackgroundRefreshIntervalMs = 1500;
            SettingsChanged?.Invoke();
        }

        public static void NotifyChanged()
        {
            SettingsChanged?.Invoke();
        }

        public static float ParticleLifetime { get; set; } = 2f;
        public static float Gravity { get; set; } = 100f;
        public static float EmitBase { get; set; } = 1f;
        public static float ParticleSize { get; set; } = 0.5f;
        public static int ContrastThreshold { get; set; } = 90;
        public static int BackgroundRefreshIntervalMs { get; set; } = 1500;
    }
}
