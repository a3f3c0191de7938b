/*
 * Edits the static TrailSettings values (aliased S) through this window and checks for application
 * updates. On Loaded, the controls are filled from S. The hold-key box writes to S on each key
 * press. Save writes the other controls back to S, persists everything through SettingsStorage,
 * hides the window and raises SettingsSaved. Closing is turned into Hide unless ForceClose runs
 * first, so one instance can be shown again. The effect combo's indices 0 to 7 map to
 * OverlayEffectKind in PopulateEffects, SaveButton_OnClick, EffectSettingsButton_OnClick and
 * UpdateEffectColorPreview, so all four must keep the same order. Update checks try a ClickOnce
 * deployment through reflection and otherwise read a ReleaseNotes.xml from a server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using Wpf = System.Windows;
using Windows = System.Windows;
using WinFormsScreen = System.Windows.Forms.Screen;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Forms = System.Windows.Forms;
using S = CALDAFEN.MouseEffects.Core.Effects.Settings.TrailSettings;
using CALDAFEN.MouseEffects.UI;
using System.Threading.Tasks;
namespace CALDAFEN.MouseEffects;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Starts false, so SettingsWindow_Closing cancels every close and hides the window instead;
    /// only ForceClose sets it to true.
    /// </summary>
    private bool _allowPermanentClose;
    /// <summary>
    /// S.LineColor channels are multiplied by 255, so they are expected in 0..1; for example A = 1,
    /// R = 0.5 gives 255 and 127, because the int cast truncates 127.5. ResetButton_OnClick
    /// recomputes this field from the reset color.
    /// </summary>
    private System.Drawing.Color _baseColor = System.Drawing.Color.FromArgb((int)(S.LineColor.A * 255), (int)(S.LineColor.R * 255), (int)(S.LineColor.G * 255), (int)(S.LineColor.B * 255));

    public SettingsWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += SettingsWindow_Closing;
    }

    /// <summary>
    /// Cancelling here keeps the window object alive, so the owner can call Show again with its
    /// controls intact; ForceClose is the way past this.
    /// </summary>
    private void SettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowPermanentClose)
        {
            e.Cancel = true;
            this.Hide();
        }
    }

    /// <summary>
    /// Raised by SaveButton_OnClick only after SettingsStorage.Save has returned without throwing
    /// and the window is hidden.
    /// </summary>
    public event EventHandler? SettingsSaved;

    /// <summary>
    /// Hooks PreviewKeyDown so that the hold-key box records key presses instead of taking typed
    /// text.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        HoldKeyBox.Text = S.TrailHoldKey.ToString();
        MaxTrailsBox.Text = S.MaxConcurrentTrails.ToString();
        AlwaysOnBox.IsChecked = S.AlwaysOn;
        HoldKeyBox.PreviewKeyDown += HoldKeyBox_OnPreviewKeyDown;
        PopulateMonitors();
           PopulateEffects();
        UpdateEffectColorPreview();
    }

    /// <summary>
    /// Item 0 stands for all monitors and item i + 1 for screen i, so S.MonitorIndex -1 selects
    /// item 0 and S.MonitorIndex 2 selects item 3.
    /// </summary>
    private void PopulateMonitors()
    {
        // The control can be null before InitializeComponent has created it, and then the method
        // does nothing.
        if (MonitorCombo is null) return;
        MonitorCombo.Items.Clear();
        MonitorCombo.Items.Add("Все мониторы");
        var screens = WinFormsScreen.AllScreens;
        for (int i = 0; i < screens.Length; i++)
        {
            var s = screens[i];
            MonitorCombo.Items.Add($"{i + 1}: {s.Bounds.Width}x{s.Bounds.Height} {(s.Primary ? "(Primary)" : string.Empty)}");
        }
        var selected = S.MonitorIndex < 0 ? 0 : S.MonitorIndex + 1;
        // If the saved index points past the current screens, for example 3 with two monitors
        // (selected = 4, count = 3), nothing is selected after Clear.
        if (selected >= 0 && selected < MonitorCombo.Items.Count)
            MonitorCombo.SelectedIndex = selected;
    }

/// <summary>
/// The item order here is the index order that SaveButton_OnClick and EffectSettingsButton_OnClick
/// turn back into OverlayEffectKind, and that UpdateEffectColorPreview tests with 0, 4 and 6.
/// </summary>
private void PopulateEffects()
{
    if (EffectCombo is null) return;
    EffectCombo.Items.Clear();
    EffectCombo.Items.Add("Trail (Шлейф)");
    EffectCombo.Items.Add("Smoke (Дым)");
    EffectCombo.Items.Add("Mirage (Мираж)");
    EffectCombo.Items.Add("Sand (Песок)");
    EffectCombo.Items.Add("Snow (Снег)");
    EffectCombo.Items.Add("Focus Shade (Тень)");
        EffectCombo.Items.Add("Ruler (Линейка)");
        EffectCombo.Items.Add("User (Пользовательский)");
        // Any kind not listed falls back to index 0, so it shows as Trail and would be saved as
        // Trail.
        int idx = S.EffectKind switch
        {
            Core.Effects.OverlayEffectKind.Trail => 0,
            Core.Effects.OverlayEffectKind.Smoke => 1,
            Core.Effects.OverlayEffectKind.Mirage => 2,
            Core.Effects.OverlayEffectKind.Sand => 3,
            Core.Effects.OverlayEffectKind.Snow => 4,
            Core.Effects.OverlayEffectKind.FocusShade => 5,
            Core.Effects.OverlayEffectKind.Ruler => 6,
            Core.Effects.OverlayEffectKind.User => 7,
            _ => 0
        };
        EffectCombo.SelectedIndex = idx;
        // Setting SelectedIndex changes which branch the preview takes, so the preview is
        // refreshed after it.
        UpdateEffectColorPreview();
    }

    private void ChooseColorButton_OnClick(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// With this window as Owner, the about window is tied to it; ShowDialog blocks here until that
    /// window closes.
    /// </summary>
    private void AboutButton_OnClick(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
    }
    /// <summary>
    /// Every key press other than Escape becomes the hold key at once and is written to S, but it
    /// is only persisted when Save, Reset or the test button calls SettingsStorage.Save.
    /// </summary>
    private void HoldKeyBox_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With Alt held, and for F10, WPF reports Key.System and puts the real key in SystemKey,
        // so Alt+F records F and not System.
        var wpfKey = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        // Escape only puts the text back to the value in S, which is the last key recorded, since
        // each earlier press already wrote to S.
        if (wpfKey == System.Windows.Input.Key.Escape)
        {
            // Отмена записи: возвращаем текущее значение
            HoldKeyBox.Text = S.TrailHoldKey.ToString();
            e.Handled = true;
            return;
        }

        // KeyInterop gives the Win32 virtual-key code, and the WinForms Keys enum uses the same
        // numbers, so the cast keeps the same physical key.
        var key = (Forms.Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(wpfKey);
        S.TrailHoldKey = key;
        HoldKeyBox.Text = key.ToString();
        ShowNotification($"Клавиша удержания: {key}", true);
        // Marking the event handled stops the TextBox from inserting the character, so its text is
        // only what this handler writes.
        e.Handled = true;
    }

    /// <summary>
    /// WPF's DragMove throws when the left button is not pressed, so the state is checked first.
    /// </summary>
    private void DragArea_OnMouseLeftButtonDown(object sender, Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Hides without writing the other controls back; a hold key recorded in the box stays changed
    /// in S until the next save or reset.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Text is parsed with ParseFloat, clamped to 1..128 and truncated by the cast. For
            // example "12,7" gives 12, "500" gives 128, and unreadable text keeps the current
            // value.
            S.MaxConcurrentTrails = (int)ParseFloat(MaxTrailsBox, 1, 128, S.MaxConcurrentTrails);
            S.AlwaysOn = AlwaysOnBox.IsChecked == true;
            // When MonitorCombo is null, the lifted comparison is false and MonitorIndex is kept;
            // otherwise item 0 becomes -1 and item n becomes n - 1.
            if (MonitorCombo?.SelectedIndex >= 0)
                S.MonitorIndex = MonitorCombo.SelectedIndex - 1; // -1 => все

            // выбор эффекта
                S.EffectKind = EffectCombo?.SelectedIndex switch
                {
                    0 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Trail,
                    1 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Smoke,
                    2 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Mirage,
                    3 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Sand,
                    4 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Snow,
                    5 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.FocusShade,
                    6 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Ruler,
                    7 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.User,
                    _ => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Trail
                };

            // Settings are persisted before Hide and before the event, so SettingsSaved handlers
            // see stored values. If Save throws, the catch shows the message and the window stays
            // open.
            SettingsStorage.Save();
            Hide();
            SettingsSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ShowNotification(ex.Message, false);
        }
    }

    /// <summary>
    /// Sets the flag before Close so that SettingsSaved... SettingsWindow_Closing lets this close
    /// through instead of hiding.
    /// </summary>
    public void ForceClose()
    {
        _allowPermanentClose = true;
        this.Close();
    }

    /// <summary>
    /// Resets the four settings classes listed, persists them, then reloads every control from S so
    /// that the window matches the new values.
    /// </summary>
    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Сбросить настройки каждого модуля по отдельности
            TrailSettings.ResetToDefaults();
            SandSettings.ResetToDefaults();
            SnowSettings.ResetToDefaults();
            FocusShadeSettings.ResetToDefaults();

            // Сохранить изменения
            SettingsStorage.Save();

            // Обновить UI с новыми значениями
            HoldKeyBox.Text = S.TrailHoldKey.ToString();
            // These fields are refilled by hand because OnLoaded does not run again for a window
            // that is already loaded.
            MaxTrailsBox.Text = S.MaxConcurrentTrails.ToString();
            AlwaysOnBox.IsChecked = S.AlwaysOn;
            PopulateMonitors();
            PopulateEffects();

            // Обновить цвета
            _baseColor = System.Drawing.Color.FromArgb((int)(S.LineColor.A * 255), (int)(S.LineColor.R * 255), (int)(S.LineColor.G * 255), (int)(S.LineColor.B * 255));
            UpdateEffectColorPreview();

            ShowNotification("Настройки сброшены по умолчанию", true);
        }
        catch (Exception ex)
        {
            ShowNotification("Ошибка при сбросе настроек: " + ex.Message, false);
        }
    }

    /// <summary>
    /// A comma is turned into a dot before invariant parsing, so "1,5" and "1.5" both give 1.5,
    /// while "1,000" becomes 1.000, which is 1. Unreadable text returns the fallback without
    /// clamping; any other value is clamped to min..max.
    /// </summary>
    private float ParseFloat(System.Windows.Controls.TextBox box, float min, float max, float fallback)
    {
        if (!float.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
            return fallback;
        if (f < min) f = min;
        if (f > max) f = max;
        return f;
    }

    /// <summary>
    /// Clamps to 0..1; for example 1.3 gives 1 and -0.2 gives 0.
    /// </summary>
    private float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    // Элементы уведомлений — далее в коде доступны через FindName в момент показа

    private void ShowNotification(string text, bool isSuccess)
    {
        // The elements are looked up by name on each call, so a missing or renamed element in the
        // XAML sends the message to the MessageBox fallback.
        var overlay = FindName("NotificationOverlay") as FrameworkElement;
        var border = FindName("NotificationBorder") as FrameworkElement;
        var icon = FindName("NotificationIcon") as TextBlock;
        var textBlock = FindName("NotificationText") as TextBlock;
        var translate = FindName("NotificationTranslate") as TranslateTransform;

        // The fallback needs all five elements to be missing none; its MessageBox title is "OK"
        // for success and "Info" otherwise.
        if (textBlock is null || icon is null || border is null || overlay is null || translate is null)
        {
            // Если XAML ещё не инициализирован, используем простой MessageBox
            System.Windows.MessageBox.Show(this, text, isSuccess ? "OK" : "Info");
            return;
        }

        textBlock.Text = text;
        icon.Text = isSuccess ? "✓" : "⚠";
        icon.Foreground = isSuccess ? Brushes.LightGreen : Brushes.OrangeRed;

        // Сброс состояния, показать overlay
        border.Opacity = 1;
        overlay.Visibility = Visibility.Visible;

        // The fade-in runs opacity 0 to 1 over 200 ms, while the slide-in moves the border from 20
        // units down to 0 over 300 ms.
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
        };
        var slideIn = new System.Windows.Media.Animation.DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
        };

        border.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        translate.BeginAnimation(TranslateTransform.YProperty, slideIn);

        // This animation targets the same Opacity property and replaces fadeIn when it starts. Its
        // 3 second BeginTime holds the message on screen before a 350 ms fade to 0.
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350))
        {
            BeginTime = TimeSpan.FromSeconds(3),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
        };
        // Collapsing at the end means the hidden overlay no longer takes space or input.
        fadeOut.Completed += (_, _) =>
        {
            overlay.Visibility = Visibility.Collapsed;
        };
        border.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    /// <summary>
    /// The selected index is mapped with the same table as in SaveButton_OnClick, so this works on
    /// the combo's current choice even before Save. An unknown index opens the Trail settings.
    /// </summary>
    private void EffectSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selKind = EffectCombo?.SelectedIndex switch
        {
            0 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Trail,
            1 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Smoke,
            2 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Mirage,
            3 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Sand,
            4 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Snow,
            5 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.FocusShade,
            6 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Ruler,
            7 => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.User,
            _ => CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Trail
        };

        switch (selKind)
        {
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Sand:
                var sandWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.SandSettingsWindow { Owner = this };
                sandWin.ShowDialog();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Trail:
                var trailWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.TrailSettingsWindow { Owner = this };
                trailWin.ShowDialog();
                // The Trail dialog may change TrailSettings.LineColor, which is the only value the
                // preview reads, so only this branch refreshes it.
                UpdateEffectColorPreview();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.User:
                var userWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.UserEffectSettingsWindow { Owner = this };
                userWin.ShowDialog();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Smoke:
                MessageBox.Show(this, "Настройки для эффекта 'Дым' ещё не реализованы.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Mirage:
                var mirageWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.MirageSettingsWindow { Owner = this };
                mirageWin.ShowDialog();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Snow:
                var snowWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.SnowSettingsWindow { Owner = this };
                snowWin.ShowDialog();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.FocusShade:
                var focusWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.FocusShadeSettingsWindow { Owner = this };
                focusWin.ShowDialog();
                break;
            case CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.Ruler:
                var rulerWin = new CALDAFEN.MouseEffects.UI.Windows.Effects.RulerSettingsWindow { Owner = this };
                rulerWin.ShowDialog();
                break;
            default:
                MessageBox.Show(this, "Настройки для выбранного эффекта ещё не реализованы.", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    /// <summary>
    /// Index 0 shows the trail line color, indices 4 (Snow) and 6 (Ruler) show light blue, and
    /// every other index shows orange. Any exception is swallowed, so a preview problem never
    /// interrupts the caller.
    /// </summary>
    private void UpdateEffectColorPreview()
    {
        try
        {
            var preview = FindName("EffectColorPreview") as Border;
            if (preview is null) return;

            // по умолчанию оранжевый
            var color = System.Windows.Media.Color.FromRgb(0xFF, 0x80, 0x00);

            if (EffectCombo != null && EffectCombo.SelectedIndex == 0)
            {
                var tc = CALDAFEN.MouseEffects.Core.Effects.Settings.TrailSettings.LineColor;
                // Each 0..1 channel is scaled to a byte and truncated; for example 0.5 gives 127
                // and 1.0 gives 255.
                color = System.Windows.Media.Color.FromArgb((byte)(tc.A * 255), (byte)(tc.R * 255), (byte)(tc.G * 255), (byte)(tc.B * 255));
            }
            else if (EffectCombo != null && (EffectCombo.SelectedIndex == 4 || EffectCombo.SelectedIndex == 6)) // Snow или Ruler -> светло-голубой
            {
                color = System.Windows.Media.Color.FromRgb(0xF0, 0xF8, 0xFF); // #F0F8FF
            }

            preview.Background = new System.Windows.Media.SolidColorBrush(color);
        }
        catch
        {
            // безопасно игнорируем ошибки при обновлении превью
        }
    }

    // Попытаться получить объект ApplicationDeployment и текущее развертывание без прямой зависимости на System.Deployment
    private bool TryGetClickOnceDeployment(out Type? appDepType, out object? currentDeployment)
    {
        // Both out values are set first, so they are null on every false return.
        appDepType = null;
        currentDeployment = null;
        // Type.GetType returns null when the System.Deployment assembly cannot be loaded, which
        // means no ClickOnce check is possible.
        appDepType = Type.GetType("System.Deployment.Application.ApplicationDeployment, System.Deployment");
        if (appDepType == null) return false;

        var isNetworkDeployedProp = appDepType.GetProperty("IsNetworkDeployed", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (isNetworkDeployedProp == null) return false;
        var isNetworkDeployed = false;
        // A null value or a throwing getter counts as not network deployed.
        try { isNetworkDeployed = (bool)(isNetworkDeployedProp.GetValue(null) ?? false); } catch { return false; }
        if (!isNetworkDeployed) return false;

        var currentDeploymentProp = appDepType.GetProperty("CurrentDeployment", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        if (currentDeploymentProp == null) return false;
        try { currentDeployment = currentDeploymentProp.GetValue(null); } catch { return false; }
        // True only when the type exists, IsNetworkDeployed is true and CurrentDeployment is not
        // null; the caller invokes its methods on currentDeployment.
        return currentDeployment != null;
    }

    // Получить самую новую версию и её заметки из ReleaseNotes.xml
    private async System.Threading.Tasks.Task<(System.Version?, string)> GetLatestReleaseFromReleaseNotesAsync(string baseUrl)
    {
        // (версия, htmlNotes)
        try
        {
            // TrimEnd stops a double slash when baseUrl already ends with '/'.
            var baseNotesUrl = baseUrl.TrimEnd('/') + "/ReleaseNotes.xml";
            using var client = new System.Net.Http.HttpClient();
            // The request is limited to 6 seconds. A timeout, like any other failure in this
            // method, ends in the outer catch and returns (null, "").
            client.Timeout = TimeSpan.FromSeconds(6);
            var xmlText = await client.GetStringAsync(baseNotesUrl);
            if (string.IsNullOrWhiteSpace(xmlText)) return (null, string.Empty);

            System.Xml.Linq.XDocument doc;
            try
            {
                doc = System.Xml.Linq.XDocument.Parse(xmlText);
            }
            catch
            {
                return (null, string.Empty);
            }

            var descendantsAll = doc.Descendants();
            // Release elements are matched by local name without regard to case, at any depth and
            // in any namespace.
            var releases = descendantsAll.Where(n => n.Name.LocalName.Equals("release", StringComparison.OrdinalIgnoreCase));
            System.Version? bestVer = null;
            System.Xml.Linq.XElement? bestElem = null;
            foreach (var r in releases.OfType<System.Xml.Linq.XElement>())
            {
                var vstr = r.Attribute("version")?.Value?.Trim();
                if (string.IsNullOrEmpty(vstr)) continue;
                if (!Version.TryParse(vstr, out var v)) continue;
                // Version compares part by part as numbers, so 1.10 beats 1.9. The strict > keeps
                // the first element when two have equal versions.
                if (bestVer is null || v > bestVer)
                {
                    bestVer = v;
                    bestElem = r;
                }
            }

            if (bestVer is null || bestElem is null) return (null, string.Empty);

            // Содержимое узла, без HTML-экранирования (обработаем CDATA и text)
            var sb = new System.Text.StringBuilder();
            // The notes body is rebuilt from the element's child nodes. CDATA and text are copied
            // as raw text, nested elements as their markup, and comments as their inner text.
            foreach (var node in bestElem.Nodes())
            {
                switch (node)
                {
                    // XCData derives from XText, so the CDATA case has to come before the text
                    // case for the pattern switch to compile.
                    case System.Xml.Linq.XCData cd:
                        sb.Append(cd.Value);
                        break;
                    case System.Xml.Linq.XText t:
                        sb.Append(t.Value);
                        break;
                    case System.Xml.Linq.XElement elem:
                        sb.Append(elem.ToString()); // вложенные HTML элементы
                        break;
                    case System.Xml.Linq.XComment comment:
                        sb.Append(comment.Value);
                        break;
                    default:
                        sb.Append(node.ToString());
                        break;
                }
            }

            var html = sb.ToString().Trim();
            return (bestVer, html);
        }
        catch
        {
            return (null, string.Empty);
        }
    }

    // Вернёт список всех релизов (версия + HTML-содержимое), отсортированных по убыванию версии
    private async System.Threading.Tasks.Task<List<(System.Version Version, string Html)>> GetAllReleasesFromReleaseNotesAsync(string baseUrl)
    {
        var result = new List<(System.Version Version, string Html)>();
        try
        {
            var baseNotesUrl = baseUrl.TrimEnd('/') + "/ReleaseNotes.xml";
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(6);
            var xmlText = await client.GetStringAsync(baseNotesUrl);
            if (string.IsNullOrWhiteSpace(xmlText)) return result;

            System.Xml.Linq.XDocument doc;
            try { doc = System.Xml.Linq.XDocument.Parse(xmlText); }
            catch { return result; }

            var descendantsAll = doc.Descendants();
            var releases = descendantsAll.Where(n => n.Name.LocalName.Equals("release", StringComparison.OrdinalIgnoreCase));
            foreach (var r in releases.OfType<System.Xml.Linq.XElement>())
            {
                var vstr = r.Attribute("version")?.Value?.Trim();
                if (string.IsNullOrEmpty(vstr)) continue;
                // A release without a parsable version attribute is skipped instead of failing the
                // whole list.
                if (!Version.TryParse(vstr, out var v)) continue;
                var sb = new System.Text.StringBuilder();
                foreach (var node in r.Nodes())
                {
                    switch (node)
                    {
                        case System.Xml.Linq.XCData cd: sb.Append(cd.Value); break;
                        case System.Xml.Linq.XText t: sb.Append(t.Value); break;
                        case System.Xml.Linq.XElement elem: sb.Append(elem.ToString()); break;
                        case System.Xml.Linq.XComment comment: sb.Append(comment.Value); break;
                        default: sb.Append(node.ToString()); break;
                    }
                }
                var html = sb.ToString().Trim();
                result.Add((v, html));
            }

            // OrderByDescending is a stable sort, so releases with equal versions keep their
            // document order; newest first lets the caller take First as the target.
            result = result.OrderByDescending(x => x.Version).ToList();
            return result;
        }
        catch { return result; }
    }

    // Проверить ReleaseNotes.xml на сервере; если есть новые версии (server > local),
    // показать кастомное окно с HTML-заметками. В случае подтверждения открываем
    // страницу установки в браузере.
    // Возвращает false при ошибке, отсутствии обновлений или если страницу открыть не удалось.
    private async System.Threading.Tasks.Task<bool> CheckServerForUpdateAsync()
    {
        try
        {
            // Текущая версия: сначала пробуем взять FileVersion из entry assembly файла,
            // затем AssemblyVersion. Если не удалось — считаем 0.0.0.0.
            string? localVerStr = null;
            try
            {
                // GetEntryAssembly can return null, for example under a host, so the executing
                // assembly is used then.
                var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
                // Prefer FileVersion from version info
                var fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
                // FileVersion comes first; a null one falls back to the assembly's own version.
                localVerStr = fileVer ?? (asm.GetName().Version?.ToString());
            }
            catch { }

            if (!Version.TryParse(localVerStr, out var curVer)) curVer = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

            // Получим все релизы
            var all = await GetAllReleasesFromReleaseNotesAsync("https://updates.example/CALDAFEN.MouseEffects/");
            if (all == null || all.Count == 0)
            {
                ShowNotification("Не удалось получить информацию об обновлениях с сервера.", false);
                return false;
            }

            // показывать все релизы новее текущей версии (включая последнюю)
            var newer = all.Where(r => r.Version > curVer).ToList();
            if (newer.Count == 0)
            {
                ShowNotification("Установлена последняя версия.", true);
                return false;
            }

            // Сформируем агрегированный HTML
            var sb = new System.Text.StringBuilder();
            // Each release's notes go into the page as raw HTML under a heading with its version,
            // and an empty body gets a placeholder paragraph.
            sb.Append("<html><head><meta charset=\"utf-8\"></head><body style=\"font-family:Segoe UI,Arial; color:#222\">");
            sb.Append($"<h2>Доступные обновления ({newer.Count})</h2>");
            foreach (var item in newer)
            {
                sb.Append($"<h3 style=\"margin-top:12px\">Версия {item.Version}</h3>");
                if (!string.IsNullOrWhiteSpace(item.Html))
                    sb.Append(item.Html);
                else
                    sb.Append("<p>(нет заметок)</p>");
                sb.Append("<hr style=\"margin:12px 0\" />");
            }
            sb.Append("</body></html>");
            var notesHtml = sb.ToString();

            // Показать кастомное окно: передаём отформатированную версию целевой (самой новой) версии
            var win = new CALDAFEN.MouseEffects.UI.UpdateConfirmWindow(newer.First().Version.ToString(), notesHtml, this);
            var dlg = win.ShowDialog();
            // Installing needs both a true dialog result and InstallRequested; anything else
            // counts as declined.
            if (dlg == true && win.InstallRequested)
            {
                // Открыть ссылку установки в браузере
                try
                {
                    // UseShellExecute lets the shell open the address in the default browser
                    // instead of trying to run it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://updates.example/install", UseShellExecute = true });
                    ShowNotification("Открыта страница установки обновления.", true);
                    return true;
                }
                catch (Exception ex)
                {
                    ShowNotification("Не удалось открыть установщик: " + ex.Message, false);
                    return false;
                }
            }
            else
            {
                ShowNotification("Обновление. Отменено пользователем.", false);
            }
            // A declined dialog also reaches this line and returns true.
            return true;
        }
        catch (TaskCanceledException)
        {
            ShowNotification("Время ожидания ответа сервера истекло.", false);
            return false;
        }
        catch (Exception ex)
        {
            ShowNotification("Ошибка при проверке обновлений: " + ex.Message, false);
            return false;
        }
    }

    private void ShowUpdateLoader(string text = "Проверка обновлений...")
    {
        try
        {
            // Dispatcher.Invoke lets this run from any thread. Disabling UpdateButton keeps a
            // second check from starting while one is running.
            this.Dispatcher.Invoke(() =>
            {
                var tb = FindName("UpdateLoaderText") as TextBlock;
                if (tb != null) tb.Text = text;
                var overlay = FindName("UpdateLoaderOverlay") as FrameworkElement;
                if (overlay != null) overlay.Visibility = Visibility.Visible;
                var btn = FindName("UpdateButton") as Button;
                if (btn != null) btn.IsEnabled = false;
            });
        }
        catch { }
    }

    private void HideUpdateLoader()
    {
        try
        {
            // This undoes ShowUpdateLoader; errors are swallowed so that the finally block in
            // UpdateButton_OnClick cannot throw.
            this.Dispatcher.Invoke(() =>
            {
                var overlay = FindName("UpdateLoaderOverlay") as FrameworkElement;
                if (overlay != null) overlay.Visibility = Visibility.Collapsed;
                var btn = FindName("UpdateButton") as Button;
                if (btn != null) btn.IsEnabled = true;
            });
        }
        catch { }
    }

    /// <summary>
    /// An async void handler, so every error has to be handled inside it; the finally block hides
    /// the loader on all paths, the early return included.
    /// </summary>
    private async void UpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUpdateLoader("Проверка обновлений...");
        try
        {
            if (TryGetClickOnceDeployment(out var appDepType, out var currentDeployment))
            {
                try
                {
                    ShowNotification("Проверка обновлений...", true);
                    // The blocking ClickOnce check runs on the thread pool. The await resumes on
                    // the UI thread, so the later dialog and notifications touch controls safely.
                    var updateInfoObj = await Task.Run<object?>(() =>
                    {
                        // вызываем CheckForDetailedUpdate(), чтобы получить детальные свойства (асинхронно)
                        var checkMethod = appDepType.GetMethod("CheckForDetailedUpdate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (checkMethod == null) throw new InvalidOperationException("Метод проверки обновлений не найден.");
                        // Reflection wraps an exception from the invoked method in
                        // TargetInvocationException, which the filtered catch below unwraps.
                        return checkMethod.Invoke(currentDeployment, null);
                    });

                    if (updateInfoObj != null)
                    {
                        var infoType = updateInfoObj.GetType();
                        var updateAvailableProp = infoType.GetProperty("UpdateAvailable", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        // A missing UpdateAvailable property, or a null value, is treated as no
                        // update.
                        if (updateAvailableProp != null && (bool)(updateAvailableProp.GetValue(updateInfoObj) ?? false))
                        {
                            // "?" is shown when the version property is missing or null.
                            var availVer = infoType.GetProperty("AvailableVersion", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(updateInfoObj)?.ToString() ?? "?";
                            var msg = "Доступно обновление: версия " + availVer + ". Установить?";
                            var dlg = Windows.MessageBox.Show(this, msg, "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Question);
                            if (dlg == MessageBoxResult.Yes)
                            {
                                // Only the loader text changes here; UpdateButton stays disabled
                                // until the finally block.
                                ShowUpdateLoader("Загрузка обновления...");
                                ShowNotification("Загрузка и установка обновления...", true);
                                await Task.Run(() =>
                                {
                                    var miUpdate = appDepType.GetMethod("Update", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (miUpdate == null) throw new InvalidOperationException("Метод обновления не найден.");
                                    miUpdate.Invoke(currentDeployment, null);
                                });
                                ShowNotification("Обновление установлено. Перезапуск приложения...", true);
                                // Restart starts a new instance, then Shutdown ends this WPF
                                // application so the two don't run side by side.
                                Forms.Application.Restart();
                                Wpf.Application.Current.Shutdown();
                            }
                            else
                            {
                                ShowNotification("Обновление отменено пользователем.", false);
                            }
                        }
                        else
                        {
                            ShowNotification("Обновлений нет.", true);
                        }
                    }
                    else
                    {
                        ShowNotification("Не удалось получить информацию об обновлении.", false);
                    }
                }
                catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null)
                {
                    ShowNotification("Ошибка при проверке/установке обновлений: " + tie.InnerException.Message, false);
                }
                catch (Exception ex)
                {
                    ShowNotification("Не удалось проверить обновления: " + ex.Message, false);
                }
                // The ClickOnce path ends here, so the server check runs only when no ClickOnce
                // deployment was found.
                return;
            }

            // Если ClickOnce недоступен — проверяем на сервере (ReleaseNotes.xml)
            await CheckServerForUpdateAsync();
        }
        finally
        {
            HideUpdateLoader();
        }
    }

    private void ImportEffectButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) == true)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists. The copy keeps only the file
                // name and overwrites an imported effect with the same name; the file content is
                // not checked.
                var destDir = CALDAFEN.MouseEffects.Core.SettingsStorage.UserEffectsDirectory;
                Directory.CreateDirectory(destDir);
                var dest = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(dlg.FileName));
                File.Copy(dlg.FileName, dest, true);
                ShowNotification("Эффект импортирован.", true);
            }
            catch (Exception ex)
            {
                ShowNotification("Ошибка импорта: " + ex.Message, false);
            }
        }
    }

    /// <summary>
    /// Switches to the user effect and persists at once, without the Save button; EffectCombo is
    /// not updated to match.
    /// </summary>
    private void TestEffectButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Переключаем EffectKind на User для теста
        S.EffectKind = CALDAFEN.MouseEffects.Core.Effects.OverlayEffectKind.User;
        SettingsStorage.Save();
        ShowNotification("Пользовательский эффект активирован. Переключитесь на рабочее окно и проверьте курсор.", true);
    }
}
