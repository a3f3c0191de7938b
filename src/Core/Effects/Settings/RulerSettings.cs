using System.Linq;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects.Settings
{
    /// <summary>
    /// Process-wide ruler settings read by the overlay; the static constructor fills them from the
    /// settings file on first access.
    /// </summary>
    public static class RulerSettings
    {
        public static RawColor4 LineColor { get; set; } = new RawColor4(0f, 1f, 0f, 1f);
        public static float Opacity { get; set; } = 0.95f;
        public static float Thickness { get; set; } = 2f;
        public static int TickSpacing { get; set; } = 10;
        public static int TickLength { get; set; } = 6;
        public static int TickRange { get; set; } = 100;

        // When enabled, mouse wheel rotations adjust the tick spacing.
        public static bool WheelAdjustEnabled { get; set; } = false;
        // How much to change tick spacing per wheel notch.
        public static int WheelStep { get; set; } = 1;
        // Minimum allowed tick spacing.
        public static int MinTickSpacing { get; set; } = 2;

        // Whether to draw numeric labels for ticks.
        public static bool ShowLabels { get; set; } = true;

        // Whether labels are placed relative to the cursor.
        public static bool LabelsRelativeToCursor { get; set; } = false;

        /// <summary>
        /// Runs on first touch of any member, so the first read already returns stored values
        /// rather than the initializers below.
        /// </summary>
        static RulerSettings()
        {
            // Load from settings file when running the app.
            SettingsStorage.Load();
        }
        
        /// <summary>
        /// Must list the same values as the property initializers; a field added above but not here
        /// keeps its old value after a reset.
        /// </summary>
        public static void ResetToDefaults()
        {
            LineColor = new RawColor4(0f, 1f, 0f, 1f);
            Opacity = 0.95f;
            Thickness = 2f;
            TickSpacing = 10;
            TickLength = 6;
            TickRange = 100;
            WheelAdjustEnabled = false;
            WheelStep = 1;
            MinTickSpacing = 2;
            ShowLabels = true;
            LabelsRelativeToCursor = false;
        }
    }
}
