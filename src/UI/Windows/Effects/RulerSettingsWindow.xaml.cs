/*
 * Edits the ruler effect's static RulerSettings through a dialog. The constructor copies each
 * current value into the text boxes and check boxes. The color button keeps a picked color in
 * _baseColor. OK parses the fields back, writes them into RulerSettings and saves them with
 * SettingsStorage.Save. Nothing reaches RulerSettings until OK, so Cancel and the close button
 * simply discard the edits, and a field that fails to parse leaves its setting unchanged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects
{
    /// <summary>
    /// Окно настроек для эффекта «Линейка».
    /// </summary>
    public partial class RulerSettingsWindow : Window
    {
        // <summary>Базовый цвет без прозрачности для выбора через ColorDialog.</summary>
        private Color _baseColor = Color.FromArgb(255, 0, 255, 0);

        // <summary>Создаёт окно и наполняет поля текущими значениями.</summary>
        public RulerSettingsWindow()
        {
            InitializeComponent();

            var col = RulerSettings.LineColor;
            // RawColor4 channels are floats in 0..1, so each is scaled by 255 and truncated to
            // int; a channel of 0.5 becomes 127. The stored alpha is kept here, so the preview can
            // show transparency, but Ok_OnClick writes the color back with alpha 1.
            _baseColor = System.Drawing.Color.FromArgb((int)(col.A * 255), (int)(col.R * 255), (int)(col.G * 255), (int)(col.B * 255));
            ColorPreview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(_baseColor.A, _baseColor.R, _baseColor.G, _baseColor.B));

            // ToString uses the current culture, so 0.5 may appear as "0,5"; Ok_OnClick turns
            // commas back into dots before parsing, which lets such text round-trip.
            OpacityBox.Text = RulerSettings.Opacity.ToString();
            ThicknessBox.Text = RulerSettings.Thickness.ToString();
            TickSpacingBox.Text = RulerSettings.TickSpacing.ToString();
            TickLengthBox.Text = RulerSettings.TickLength.ToString();
            TickRangeBox.Text = RulerSettings.TickRange.ToString();
            ShowLabelsBox.IsChecked = RulerSettings.ShowLabels;
            RelativeLabelsBox.IsChecked = RulerSettings.LabelsRelativeToCursor;
            WheelAdjustBox.IsChecked = RulerSettings.WheelAdjustEnabled;
            WheelStepBox.Text = RulerSettings.WheelStep.ToString();
            MinTickBox.Text = RulerSettings.MinTickSpacing.ToString();
        }

        // <summary>Выбор цвета линии через системный диалог.</summary>
        private void ChooseColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens on the current color with the custom-color pane already expanded.
            var dlg = new System.Windows.Forms.ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true,
                Color = _baseColor
            };
            // Only a confirmed choice updates _baseColor and the preview; dismissing the dialog
            // any other way keeps the old color.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _baseColor = dlg.Color;
                ColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(_baseColor.A, _baseColor.R, _baseColor.G, _baseColor.B));
            }
        }

        // <summary>Сохраняет настройки в глобальный каталог.</summary>
        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // <summary>Цвет — используем альфу, заданную в поле Opacity при применении эффекта.</summary>
            RulerSettings.LineColor = new RawColor4(_baseColor.R / 255f, _baseColor.G / 255f, _baseColor.B / 255f, 1f);

            // <summary>Числа — парсим инвариантно.</summary>
            if (float.TryParse(OpacityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float op))
                RulerSettings.Opacity = op;
            // Both float fields accept either decimal separator: "1,5" becomes "1.5" and parses as
            // 1.5 under the invariant culture.
            if (float.TryParse(ThicknessBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float th))
                RulerSettings.Thickness = th;
            // Integer fields use int.TryParse with the current culture and no clamping, so zero or
            // negative spacing, length and range are stored as typed.
            if (int.TryParse(TickSpacingBox.Text, out int sp)) RulerSettings.TickSpacing = sp;
            if (int.TryParse(TickLengthBox.Text, out int tl)) RulerSettings.TickLength = tl;
            if (int.TryParse(TickRangeBox.Text, out int tr)) RulerSettings.TickRange = tr;

            // <summary>Флаги.</summary>
            RulerSettings.ShowLabels = ShowLabelsBox.IsChecked == true;
            RulerSettings.LabelsRelativeToCursor = RelativeLabelsBox.IsChecked == true;
            RulerSettings.WheelAdjustEnabled = WheelAdjustBox.IsChecked == true;
            // Wheel step and minimum tick spacing are clamped to at least 1: an entry of 0 or -3
            // is stored as 1.
            if (int.TryParse(WheelStepBox.Text, out int ws)) RulerSettings.WheelStep = Math.Max(1, ws);
            if (int.TryParse(MinTickBox.Text, out int mn)) RulerSettings.MinTickSpacing = Math.Max(1, mn);

            // <summary>Сохраняем на диск.</summary>
            MouseEffects.Core.SettingsStorage.Save();
            // DialogResult can only be set on a window opened with ShowDialog; true tells the
            // caller the values were saved.
            DialogResult = true;
            Close();
        }

        // <summary>Закрытие без сохранения.</summary>
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing has been written to RulerSettings yet, so closing here drops every edit.
            DialogResult = false;
            Close();
        }
        private void DragArea_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the press state is checked first.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Behaves like Cancel: it returns false and writes nothing.
        /// </summary>
        private void CloseButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
