/*
 * Main control window that starts and stops the cursor overlay and shows its state. The existence
 * of an OverlayHost instance is the running flag: Start creates and starts one, while Stop and
 * Close dispose it and clear the field. The status pill and the Start/Stop buttons are redrawn
 * from that flag. Saved settings refresh the labels and restart a running overlay so it is rebuilt
 * with the new values, and each outcome appears as a short animated toast.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace CALDAFEN.MouseEffects
{
	public partial class MainWindow : Window
	{
		private OverlayHost? _overlayHost;
		private SettingsWindow? _settingsWindow;

		/// <summary>
		/// Derived from the host field rather than stored, so it cannot drift away from it.
		/// </summary>
		private bool OverlayRunning => _overlayHost != null;

		public MainWindow()
		{
			InitializeComponent();
			this.Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			UpdateStateLabels();
			SetOverlayStatus(false);
			UpdateVersionLabel();
		}

		private void UpdateVersionLabel()
		{
			try
			{
				var asm = Assembly.GetExecutingAssembly();
				_ = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
				var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
				var asmVer = asm.GetName().Version?.ToString();

				string? display = fileVer;
				if (string.IsNullOrWhiteSpace(display))
				{
					display = asmVer;
				}
				if (string.IsNullOrWhiteSpace(display))
				{
					display = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion ?? "";
				}

				if (!string.IsNullOrWhiteSpace(display))
				{
					VersionText.Text = $"Версия {display}";
				}
			}
			catch { }
		}

		private void UpdateStateLabels()
		{
			HoldKeyText.Text = Core.Effects.Settings.TrailSettings.TrailHoldKey.ToString();
			AlwaysOnText.Text = Core.Effects.Settings.TrailSettings.AlwaysOn ? "Да" : "Нет";
		}

		private void SetOverlayStatus(bool running)
		{
			if (OverlayStatusText == null) return;
			OverlayStatusText.Text = running ? "Запущен" : "Остановлен";
			OverlayStatusDot.Fill = running
				? new SolidColorBrush(Color.FromRgb(76, 175, 80))
				: new SolidColorBrush(Color.FromRgb(255, 90, 90));
			OverlayStatusPill.Background = running
				? new SolidColorBrush(Color.FromRgb(54, 89, 67))
				: new SolidColorBrush(Color.FromRgb(90, 61, 61));

			// Start stays enabled only while stopped, and Stop only while running.
			UpdateStartStopButtons();
		}

		private void UpdateStartStopButtons()
		{
			if (StartTrailButton == null || StopTrailButton == null) return;
			StartTrailButton.IsEnabled = !OverlayRunning;
			StopTrailButton.IsEnabled = OverlayRunning;
		}

		private void DragArea_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}

		private void CloseButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The overlay has its own thread, hooks and timer, so it is disposed before this
			// window closes.
			_overlayHost?.Dispose();
			_overlayHost = null;
			SetOverlayStatus(false);
			this.Close();
		}

		private void SettingsButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The settings window and its SettingsSaved handler are created once and reused, so
			// opening settings again does not add another handler.
			if (_settingsWindow == null)
			{
				_settingsWindow = new SettingsWindow { Owner = this };
				_settingsWindow.SettingsSaved += (_, _) =>
				{
					UpdateStateLabels();
					ShowNotification("Настройки применены", isSuccess: true);
					// The overlay fixes its monitor bounds and effect kind when it is built, so a
					// running one is restarted for saved changes to take effect.
					if (_overlayHost != null)
					{
						_overlayHost.Restart();
						SetOverlayStatus(true);
					}
				};
			}
			_settingsWindow.ShowDialog();
		}

		private void AboutButton_OnClick(object sender, RoutedEventArgs e)
		{
			var about = new AboutWindow();
			about.Owner = this;
			about.ShowDialog();
		}

		private void StartTrailButton_OnClick(object sender, RoutedEventArgs e)
		{
			// A second Start while running only shows a warning and creates no second host.
			if (_overlayHost == null)
			{
				_overlayHost = new OverlayHost();
				_overlayHost.Start();
				SetOverlayStatus(true);
				ShowNotification("Overlay запущен", isSuccess: true);
			}
			else
			{
				ShowNotification("Уже запущен", isSuccess: false);
			}
		}

		private void StopTrailButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (_overlayHost != null)
			{
				_overlayHost.Dispose();
				_overlayHost = null;
				SetOverlayStatus(false);
				ShowNotification("Overlay остановлен", isSuccess: true);
			}
			else
			{
				ShowNotification("Не запущен", isSuccess: false);
			}
		}

		private void ShowNotification(string text, bool isSuccess)
		{
			var overlay = NotificationOverlay;
			var border = NotificationBorder;
			var icon = NotificationIcon;
			var label = NotificationText;
			var translate = NotificationTranslate;

			label.Text = text;
			icon.Text = isSuccess ? "✔" : "⚠";
			icon.Foreground = isSuccess ? Brushes.LightGreen : Brushes.OrangeRed;
			border.Opacity = 1;

			overlay.Visibility = Visibility.Visible;

			// Fades the toast in over 200 ms while sliding it up 20 px into place. A 350 ms
			// fade-out is queued to begin after 3 s and collapses the overlay when it completes.
			var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase() };
			var slideIn = new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(300)) { EasingFunction = new QuadraticEase() };
			border.BeginAnimation(OpacityProperty, fadeIn);
			translate.BeginAnimation(TranslateTransform.YProperty, slideIn);

			var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350)) { BeginTime = TimeSpan.FromSeconds(3), EasingFunction = new QuadraticEase() };
			fadeOut.Completed += (_, _) => overlay.Visibility = Visibility.Collapsed;
			border.BeginAnimation(OpacityProperty, fadeOut);
		}
	}
}
