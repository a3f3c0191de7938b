/*
 * Edits the mouse trail's settings in a dialog. The constructor copies every TrailSettings value
 * into the text boxes and check boxes. OK parses the boxes back into TrailSettings and saves. The
 * line colour is the exception: the colour picker writes it straight into TrailSettings when
 * chosen, so Cancel and the close button must restore the colour captured at construction. The
 * window must be shown with ShowDialog, because the OK, Cancel and close handlers set
 * DialogResult.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using System.Windows.Forms;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects;

public partial class TrailSettingsWindow
{
    /// <summary>
    /// Converts the 0..1 float channels of LineColor to 0..255 bytes, truncating; for example 0.5 ×
    /// 255 = 127.5 becomes 127. This feeds both the picker's starting colour and the preview
    /// swatch.
    /// </summary>
    private System.Drawing.Color _baseColor = System.Drawing.Color.FromArgb(
        (int)(TrailSettings.LineColor.A * 255),
        (int)(TrailSettings.LineColor.R * 255),
        (int)(TrailSettings.LineColor.G * 255),
        (int)(TrailSettings.LineColor.B * 255));

    /// <summary>
    /// The line colour when the window opened; Cancel and the close button put it back.
    /// </summary>
    private readonly SharpDX.Mathematics.Interop.RawColor4 _openedLineColor = TrailSettings.LineColor;

    /// <summary>
    /// Fills each control from the current settings, so opening and then confirming without edits
    /// writes the same values back (float text round-trips through the parsing in Ok_OnClick).
    /// </summary>
    public TrailSettingsWindow()
    {
        InitializeComponent();

        // ToString uses the current culture, so a comma-decimal culture shows "1,5". That is why
        // Ok_OnClick swaps commas for dots before parsing.
        LifeTimeBox.Text = TrailSettings.LifeTimeSeconds.ToString();
        MinThicknessBox.Text = TrailSettings.MinThickness.ToString();
        MaxThicknessBox.Text = TrailSettings.MaxThickness.ToString();
        OpacityBox.Text = TrailSettings.Opacity.ToString();
        GlowIntensityBox.Text = TrailSettings.GlowIntensity.ToString();
        GlowRadiusBox.Text = TrailSettings.GlowRadius.ToString();

        EnableColorCycleBox.IsChecked = TrailSettings.EnableColorCycle;
        ColorCycleSpeedBox.Text = TrailSettings.ColorCycleSpeed.ToString();
        SaturationBox.Text = TrailSettings.ColorSaturation.ToString();
        ValueBox.Text = TrailSettings.ColorValue.ToString();

        EnableInkBrushBox.IsChecked = TrailSettings.InkBrushEnabled;
        InkSizeVariationBox.Text = TrailSettings.InkSizeVariation.ToString();
        InkRotationVariationBox.Text = TrailSettings.InkRotationVariation.ToString();
        InkEdgeRoughnessBox.Text = TrailSettings.InkEdgeRoughness.ToString();
        InkSmearAmountBox.Text = TrailSettings.InkSmearAmount.ToString();
        InkEdgeDetailBox.Text = TrailSettings.InkEdgeDetail.ToString();
        InkStampSpacingBox.Text = TrailSettings.InkStampSpacing.ToString();

        EnableParticlesBox.IsChecked = TrailSettings.SideParticlesEnabled;
        ParticleSizeBox.Text = TrailSettings.ParticleSize.ToString();
        ParticleSpeedBox.Text = TrailSettings.ParticleSpeed.ToString();
        ParticleLifeBox.Text = TrailSettings.ParticleLifeSeconds.ToString();

        // Shows the colour from _baseColor, which was set from LineColor by the field initializer
        // before this constructor body runs.
        UpdateColorPreview();
    }

    /// <summary>
    /// Writes each field only if its text parses. Unparsable text leaves that setting unchanged
    /// instead of failing the whole dialog. No range checks are applied, so values such as a
    /// minimum thickness above the maximum are stored as typed.
    /// </summary>
    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        // Replacing ',' with '.' lets both "0,75" and "0.75" parse invariantly to 0.75. Text with
        // grouping, such as "1,000.5", becomes "1.000.5", which fails to parse and leaves the old
        // value.
        if (float.TryParse(LifeTimeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var life))
            TrailSettings.LifeTimeSeconds = life;
        if (float.TryParse(MinThicknessBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var minT))
            TrailSettings.MinThickness = minT;
        if (float.TryParse(MaxThicknessBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var maxT))
            TrailSettings.MaxThickness = maxT;
        if (float.TryParse(OpacityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
            TrailSettings.Opacity = opacity;
        if (float.TryParse(GlowIntensityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var glowI))
            TrailSettings.GlowIntensity = glowI;
        if (float.TryParse(GlowRadiusBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var glowR))
            TrailSettings.GlowRadius = glowR;

        // IsChecked is a nullable bool; comparing with true maps both unchecked and indeterminate
        // to false.
        TrailSettings.EnableColorCycle = EnableColorCycleBox.IsChecked == true;
        if (float.TryParse(ColorCycleSpeedBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var cycleSpeed))
            TrailSettings.ColorCycleSpeed = cycleSpeed;
        if (float.TryParse(SaturationBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var sat))
            TrailSettings.ColorSaturation = sat;
        if (float.TryParse(ValueBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            TrailSettings.ColorValue = val;

        TrailSettings.InkBrushEnabled = EnableInkBrushBox.IsChecked == true;
        if (float.TryParse(InkSizeVariationBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var inkSize))
            TrailSettings.InkSizeVariation = inkSize;
        if (float.TryParse(InkRotationVariationBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var inkRotation))
            TrailSettings.InkRotationVariation = inkRotation;
        if (float.TryParse(InkEdgeRoughnessBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var inkRoughness))
            TrailSettings.InkEdgeRoughness = inkRoughness;
        if (float.TryParse(InkSmearAmountBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var inkSmear))
            TrailSettings.InkSmearAmount = inkSmear;
        // The only integer field. It skips the comma replacement and parses with the current
        // culture's default integer rules.
        if (int.TryParse(InkEdgeDetailBox.Text, out var inkDetail))
            TrailSettings.InkEdgeDetail = inkDetail;
        if (float.TryParse(InkStampSpacingBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var inkSpacing))
            TrailSettings.InkStampSpacing = inkSpacing;

        TrailSettings.SideParticlesEnabled = EnableParticlesBox.IsChecked == true;
        if (float.TryParse(ParticleSizeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ps))
            TrailSettings.ParticleSize = ps;
        if (float.TryParse(ParticleSpeedBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pv))
            TrailSettings.ParticleSpeed = pv;
        if (float.TryParse(ParticleLifeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pl))
            TrailSettings.ParticleLifeSeconds = pl;

        // Saves once, after every field has been assigned, so the stored settings include this
        // dialog's edits. It also persists the line colour already applied by the picker.
        SettingsStorage.Save();
        // Setting DialogResult on a window opened with ShowDialog ends the modal loop. WPF throws
        // if the window was not shown modally.
        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        // Only the chosen colour has already been applied at this point, and it is put back. None
        // of the text fields are written.
        TrailSettings.LineColor = _openedLineColor;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Opens the WinForms colour picker, starting at the current base colour.
    /// </summary>
    private void ChooseColorButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The using declaration disposes the dialog when the handler returns, whichever button was
        // pressed.
        using var dlg = new ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true,
            Color = _baseColor
        };

        // A cancelled picker changes nothing: _baseColor, LineColor and the preview all stay as
        // they were.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _baseColor = dlg.Color;
            // The picked colour is written to TrailSettings right away, not on OK; Cancel restores
            // the old one. Alpha is always forced to 1 here, whatever the previous LineColor alpha
            // was.
            TrailSettings.LineColor = new SharpDX.Mathematics.Interop.RawColor4(
                _baseColor.R / 255f,
                _baseColor.G / 255f,
                _baseColor.B / 255f,
                1f);
            UpdateColorPreview();
        }
    }

    /// <summary>
    /// Rebuilds the swatch brush from the byte channels of _baseColor, including its alpha, rather
    /// than reading LineColor.
    /// </summary>
    private void UpdateColorPreview()
    {
        ColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            _baseColor.A, _baseColor.R, _baseColor.G, _baseColor.B));
    }

    /// <summary>
    /// Lets the borderless window be dragged from its drag area. The pressed check matters because
    /// WPF's DragMove throws when the left button is not down.
    /// </summary>
    private void DragArea_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Behaves like Cancel: reverts the live-applied line colour, then closes with a false result
    /// without reading any text box.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        TrailSettings.LineColor = _openedLineColor;
        DialogResult = false;
        Close();
    }
}
