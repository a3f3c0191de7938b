/*
 * Edits the shade effect's static settings in a dialog. The constructor sets the label texts and
 * copies the current FocusShadeSettings values into the input boxes. Ok_OnClick parses each box,
 * clamps the value, writes it back and persists everything through SettingsStorage.Save before
 * closing with DialogResult true. Cancel and the close button return false and leave the settings
 * untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects;

public partial class FocusShadeSettingsWindow : Window
{
    public FocusShadeSettingsWindow()
    {
        InitializeComponent();
        HeaderText.Text = "Настройки — Теневая зона";
        GeneralHeader.Text = "Основные";
        RadiusLabel.Text = "Радиус не затемнённой зоны (пикс)";
        OpacityLabel.Text = "Непрозрачность затемнения (0..1)";
        BlurLabel.Text = "Мягкость края (пикс)";
        CancelButton.Content = "Отмена";
        OkButton.Content = "Сохранить";

        // Opacity and blur are written with the invariant culture, so the box uses a dot, which is
        // the form Ok_OnClick parses.
        RadiusBox.Text = FocusShadeSettings.Radius.ToString();
        OpacityBox.Text = FocusShadeSettings.Opacity.ToString(CultureInfo.InvariantCulture);
        BlurBox.Text = FocusShadeSettings.BlurRadius.ToString(CultureInfo.InvariantCulture);
        AdaptiveCheck.IsChecked = FocusShadeSettings.AdaptiveMode;
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        // Text that does not parse keeps the old radius; a parsed value below 1 becomes 1, so "0"
        // or "-5" stores 1.
        if (int.TryParse(RadiusBox.Text, out var radius))
        {
            FocusShadeSettings.Radius = Math.Max(1, radius);
        }

        // Commas become dots before invariant parsing, so "0,4" and "0.4" both give 0.4; "1.5" is
        // clamped and stores 1.
        if (float.TryParse(OpacityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
        {
            FocusShadeSettings.Opacity = Math.Clamp(opacity, 0f, 1f);
        }

        if (float.TryParse(BlurBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var blur))
        {
            FocusShadeSettings.BlurRadius = Math.Max(0f, blur);
        }

        // A checkbox in the null state counts as off; Save runs even when some boxes failed to
        // parse, and those settings keep their previous values.
        FocusShadeSettings.AdaptiveMode = AdaptiveCheck.IsChecked ?? false;
        SettingsStorage.Save();
        DialogResult = true;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DragArea_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
