/*
 * Edits the snow effect's static SnowSettings in a dialog: four float particle values, plus an
 * integer contrast threshold and a background refresh interval. The constructor sets the texts,
 * fills the boxes and subscribes to the static SettingsChanged event, and OnClosed removes that
 * subscription. OK parses the boxes, writes the values that parse, calls
 * SnowSettings.NotifyChanged and then saves to disk. Cancel and the close button leave
 * SnowSettings untouched.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Windows.Forms;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects
{
    /// <summary>
    /// Окно настроек для эффекта «снег».
    /// </summary>
    public partial class SnowSettingsWindow : Window
    {
        // <summary>Создаёт окно настроек с текущими значениями.</summary>
        public SnowSettingsWindow()
        {
            InitializeComponent();

            // <summary>Локализация заголовков.</summary>
            HeaderText.Text = "Настройки эффекта — Снег";
            GeneralHeader.Text = "Основные";
            LifetimeLabel.Text = "Время жизни снежинок (сек)";
            GravityLabel.Text = "Гравитация";
            EmitLabel.Text = "Базовый эмит (частиц за событие)";
            SizeLabel.Text = "Множитель размера частиц";
            ContrastLabel.Text = "Порог контраста для прилипания";
            RefreshLabel.Text = "Интервал обновления фона (мс)";
            CancelButton.Content = "Отмена";
            OkButton.Content = "Сохранить";

            // <summary>Загружаем текущие значения в поля.</summary>
            ParticleLifetimeBox.Text = SnowSettings.ParticleLifetime.ToString();
            // Floats are shown in the current culture's format; Ok_OnClick accepts either decimal
            // separator when reading them back.
            GravityBox.Text = SnowSettings.Gravity.ToString();
            EmitBaseBox.Text = SnowSettings.EmitBase.ToString();
            ParticleSizeBox.Text = SnowSettings.ParticleSize.ToString();
            ContrastBox.Text = SnowSettings.ContrastThreshold.ToString();
            RefreshBox.Text = SnowSettings.BackgroundRefreshIntervalMs.ToString();

            // <summary>Подписка на изменения настроек.</summary>
            SnowSettings.SettingsChanged += OnSettingsChanged;
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // <summary>Парсим значения и применяем в SnowSettings.</summary>
            if (float.TryParse(ParticleLifetimeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float lt))
                SnowSettings.ParticleLifetime = lt;
            // Commas are replaced with dots and parsed under the invariant culture, so "0,3" gives
            // 0.3; a box that fails to parse keeps the old value.
            if (float.TryParse(GravityBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float gv))
                SnowSettings.Gravity = gv;
            if (float.TryParse(EmitBaseBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float em))
                SnowSettings.EmitBase = em;
            if (float.TryParse(ParticleSizeBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
                SnowSettings.ParticleSize = sz;
            // The threshold and interval use int.TryParse with the current culture and no
            // clamping; text such as "12.5" fails and leaves the old value, while 0 or negative
            // numbers are stored as typed.
            if (int.TryParse(ContrastBox.Text, out int ct))
                SnowSettings.ContrastThreshold = ct;
            if (int.TryParse(RefreshBox.Text, out int ms))
                SnowSettings.BackgroundRefreshIntervalMs = ms;

            // <summary>Оповещаем об изменениях и сохраняем на диск.</summary>
            SnowSettings.NotifyChanged();
            // NotifyChanged runs before Save, so listeners get the new values before they are
            // written to disk.
            MouseEffects.Core.SettingsStorage.Save();
            DialogResult = true;
            Close();
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing was written to SnowSettings, so the edits are dropped.
            DialogResult = false;
            Close();
        }

        // <summary>Позволяет перетаскивать окно, зажав левую кнопку по основному гриду.</summary>
        private void DragArea_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so the state is checked first.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        // <summary>Закрывает окно (отмена без сохранения).</summary>
        private void CloseButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Invoked through SnowSettings.SettingsChanged while the window is open; its body is
        /// empty, so changes made elsewhere do not refresh the boxes.
        /// </summary>
        private void OnSettingsChanged()
        {
        }

        // <summary>Отписка от статического события при закрытии окна.</summary>
        protected override void OnClosed(EventArgs e)
        {
            // A static event holds a reference to each subscriber, so removing the handler lets
            // the closed window be collected instead of staying attached to SnowSettings.
            SnowSettings.SettingsChanged -= OnSettingsChanged;
            base.OnClosed(e);
        }
    }
}
