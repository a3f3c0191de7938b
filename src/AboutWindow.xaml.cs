/*
 * Borderless modal window showing information about the program. On load it fills its header,
 * description, support text and button captions from code. It can be dragged by a header area,
 * closes with a false dialog result, and opens a support page in the default browser.
 */
using System.Windows;
using System.Windows.Input;

namespace CALDAFEN.MouseEffects
{
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			this.Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			HeaderTitle.Text = "О программе";
			DescriptionText.Text = "Сияние Курсора — лёгкий DirectX-оверлей, рисующий плавный светящийся шлейф за указателем мыши.";
			SupportText.Text = "Проект развивается, буду признателен за поддержку.";
			BoostyLabel.Text = "Поддержать на Boosty";
			SupportButton.Content = "Поддержать автора";
		}

		private void DragArea_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove is only valid while the left button is down, hence the state check.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		private void CloseButton_OnClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void SupportButton_OnClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Shell execution hands the address to the default browser; any failure to launch
				// is silently ignored.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					FileName = "https://boosty.to/cursor-glow-dev",
					UseShellExecute = true
				});
			}
			catch { }
		}
	}
}
