/*
 * Edits the sand effect's four static SandSettings values in a dialog. The constructor sets the
 * heading, label and button texts in code, then copies the current lifetime, gravity, emit and
 * size values into text boxes. OK parses each box back, writes the values that parse into
 * SandSettings and saves them to disk. Cancel, the close button and any unparsable box leave the
 * stored values as they were.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects
{
    /// <summary>
    /// Окно настроек для эффекта «песок».
    /// </summary>
    public partial class SandSettingsWindow : Window
    {
        // <summary>Создаёт окно настроек с текущими значениями.</summary>
        public SandSettingsWindow()
        {
            InitializeComponent();

            // <summary>Локализация заголовков.</summary>
            HeaderText.Text = "Настройки эффекта — Песок";
            GeneralHeader.Text = "Основные";
            LifetimeLabel.Text = "Время жизни частиц (сек)";
            GravityLabel.Text = "Гравитация";
            EmitLabel.Text = "Базовый эмит (частиц за событие)";
            SizeLabel.Text = "Множитель размера частиц";
            CancelButton.Content = "Отмена";
            OkButton.Content = "Сохранить";

            // <summary>Загружаем текущие значения в поля.</summary>
            ParticleLifetimeBox.Text = SandSettings.ParticleLifetime.ToString();
            GravityBox.Text = SandSettings.Gravity.ToString();
            EmitBaseBox.Text = SandSettings.EmitBase.ToString();
            ParticleSizeBox.Text = SandSettings.ParticleSize.ToString();
        }

        /// <summary>
        /// Each field is a float parsed with commas turned into dots under the invariant culture,
        /// so "9,8" and "9.8" both give 9.8. No range checks are made, so a negative gravity or
        /// lifetime is stored as typed.
        /// </summary>
        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // <summary>Парсим значения и применяем в SandSettings.</summary>
            if (float.TryParse(ParticleLifetimeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float lt))
                SandSettings.ParticleLifetime = lt;
            if (float.TryParse(GravityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float gv))
                SandSettings.Gravity = gv;
            // EmitBase is also parsed as a float, so a fractional emit count such as 2.5 is
            // accepted.
            if (float.TryParse(EmitBaseBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float em))
                SandSettings.EmitBase = em;
            if (float.TryParse(ParticleSizeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
                SandSettings.ParticleSize = sz;

            // <summary>Сохраняем на диск и закрываем окно с подтверждением.</summary>
            MouseEffects.Core.SettingsStorage.Save();
            // DialogResult true tells the ShowDialog caller that the values were saved.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Nothing has been written to SandSettings yet, so closing here discards the edits.
        /// </summary>
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void DragArea_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be pressed, hence the check.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void CloseButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
