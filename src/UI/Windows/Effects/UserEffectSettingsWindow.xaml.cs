using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects;

/// <summary>
/// Chooses which effect file in the user-effects folder the User effect runs, and downloads more
/// from the effects share.
/// </summary>
public partial class UserEffectSettingsWindow : Window
{
    public UserEffectSettingsWindow()
    {
        InitializeComponent();
        LoadEffectList(TrailSettings.ActiveUserEffectFile);
    }

    /// <summary>
    /// Lists file names only: MouseOverlayEffectFactory combines the stored name with the folder.
    /// </summary>
    private void LoadEffectList(string? selectedFile)
    {
        EffectList.ItemsSource = Directory.GetFiles(SettingsStorage.UserEffectsDirectory, "*.json")
            .Select(Path.GetFileName)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        EffectList.SelectedItem = selectedFile;
    }

    private void Download_OnClick(object sender, RoutedEventArgs e)
    {
        var importWin = new ImportEffectsWindow { Owner = this };
        if (importWin.ShowDialog() == true)
        {
            LoadEffectList(importWin.DownloadedFileName);
        }
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        // With nothing selected the active file stays as it was.
        if (EffectList.SelectedItem is string file)
        {
            TrailSettings.ActiveUserEffectFile = file;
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
            try { DragMove(); } catch { }
        }
    }
}
