/*
 * Edits the three static Mirage settings. The constructor shows the current values, and Ok_OnClick
 * parses, clamps and stores them, then saves through SettingsStorage.Save and closes with true.
 * Cancel and the close button return false without changing anything.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects;

public partial class MirageSettingsWindow : Window
{
    public MirageSettingsWindow()
    {
        InitializeComponent();
        // These use the current culture, so a value may be shown as "0,5"; Ok_OnClick accepts both
        // comma and dot, so it reads such a value back correctly.
        RefractionScaleBox.Text = MirageSettings.RefractionScale.ToString();
        DampingBox.Text = MirageSettings.Damping.ToString();
        DownscaleBox.Text = MirageSettings.Downscale.ToString();
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        // A negative refraction becomes 0; there is no upper bound.
        if (float.TryParse(RefractionScaleBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var refract))
        {
            if (refract < 0) refract = 0;
            MirageSettings.RefractionScale = refract;
        }
        if (float.TryParse(DampingBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var damping))
        {
            // Damping is held to 0..1, so "1.2" stores 1 and "-0.3" stores 0.
            if (damping < 0) damping = 0; if (damping > 1) damping = 1;
            MirageSettings.Damping = damping;
        }
        if (int.TryParse(DownscaleBox.Text, out var ds))
        {
            // Downscale is at least 1, so "0" stores 1; unparsable text keeps the old value.
            MirageSettings.Downscale = Math.Max(1, ds);
        }
        SettingsStorage.Save();
        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false; Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false; Close();
    }

    private void DragArea_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is no longer down when it is called; the empty
            // catch ignores that case.
            try { DragMove(); } catch { }
        }
    }
}
