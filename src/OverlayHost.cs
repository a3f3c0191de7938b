/*
 * Runs a click-through, always-on-top overlay window on its own background STA thread and draws
 * mouse-driven effects into it with DirectX. OverlayHost owns that thread: Start spawns it, and
 * the thread builds an OverlayWindow and runs its message loop. Stop posts a close to that loop,
 * clears both references under the lock and waits for the thread. The window sizes itself to the
 * chosen monitor or the whole virtual screen, feeds mouse moves and wheel notches to the effect
 * renderer, and a 16 ms timer on the same thread updates and renders each frame.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using CALDAFEN.MouseEffects.Core;
using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects
{
	internal sealed class OverlayHost : IDisposable
	{
		private Thread? _uiThread;
		private OverlayWindow? _overlay;
		private readonly object _sync = new();

		public void Start()
		{
			lock (_sync)
			{
				// While the current thread is alive, Start does nothing, so repeated calls without
				// a Stop create only one overlay thread.
				if (_uiThread != null && _uiThread.IsAlive) return;
				_uiThread = new Thread(UIThreadProc) { IsBackground = true, Name = "OverlayUIThread" };
				// WinForms windows need a single-threaded apartment thread. As a background
				// thread, it does not keep the process alive on exit.
				_uiThread.SetApartmentState(ApartmentState.STA);
				_uiThread.Start();
			}
		}

		public void Restart()
		{
			// Stop waits for the old thread first, so the new window is built from the settings
			// current at restart time.
			Stop();
			Start();
		}

		public void Stop()
		{
			Thread? t = null;
			lock (_sync)
			{
				// The close is only posted, and the join runs after the lock is released, because
				// the overlay thread takes this same lock in its finally block.
				if (_overlay != null)
				{
					try { _overlay.SafeClose(); } catch { }
				}
				t = _uiThread;
				_overlay = null;
				_uiThread = null;
			}
			try { t?.Join(3000); } catch { }
		}

		private void UIThreadProc()
		{
			try
			{
				var overlay = new OverlayWindow();
				lock (_sync)
				{
					// A Stop that came while the form was being built found no form to close, so
					// the form is dropped here instead of shown.
					if (_uiThread != Thread.CurrentThread)
					{
						overlay.Dispose();
						return;
					}
					_overlay = overlay;
				}
				Application.Run(overlay);
			}
			finally
			{
				lock (_sync)
				{
					_overlay = null;
				}
			}
		}

		public void Dispose()
		{
			Stop();
		}
	}

	/// <summary>
	/// Borderless form over the selected screen area that lets clicks pass through and is drawn
	/// only through DirectX. Its timer ticks and input handlers run on the overlay thread that
	/// created it.
	/// </summary>
	internal class OverlayWindow : Form
{
	private readonly EffectRenderer _render;
	private readonly System.Windows.Forms.Timer _renderTimer;
	private readonly MouseTracker _mouseTracker;
	private MouseWheelHook? _wheelHook;
		private readonly DirectXRenderer _dx = new DirectXRenderer();

		// Win32 P/Invoke для layered/topmost/click-through
		[StructLayout(LayoutKind.Sequential)]
		private struct MARGINS
		{
			public int Left;
			public int Right;
			public int Top;
			public int Bottom;
		}

		[DllImport("dwmapi.dll")]
		private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins);

		private const int GWL_EXSTYLE = -20;
		private const int WS_EX_LAYERED = 0x00080000;
		private const int WS_EX_TRANSPARENT = 0x00000020;
		private const int WS_EX_TOPMOST = 0x00000008;
		private const int LWA_ALPHA = 0x00000002;
		private const int HWND_TOPMOST = -1;
		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOMOVE = 0x0002;
		private const uint SWP_NOACTIVATE = 0x0010;
		[DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
		[DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwLong);
		[DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
		[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

		public OverlayWindow()
		{
			// Отключаем дефолтную прорисовку: будем рисовать через SharpDX
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);

			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			// _render is still null when the constructor reaches this call, which is why the
			// method updates the viewport with a null-conditional call.
			UpdateBoundsForMonitorSelection();
			TopMost = true;
			ShowInTaskbar = false;

			ExtendGlass();
			SetWindowStyles();

			// Инициализируем SharpDX для прозрачного эффекта
			_dx.Initialize(Handle, Width, Height);
			_dx.ClearToTransparent();
			
			_render = new EffectRenderer(_dx);
			_render.SetEffectKind(TrailSettings.EffectKind);
			// Задаём окно как viewport относительно виртуального экрана
			_render.SetViewport(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
			_mouseTracker = new MouseTracker();
			_mouseTracker.MouseMoved += OnMouseMoved;
			_wheelHook = new MouseWheelHook();
			_wheelHook.WheelRotated += OnWheelRotated;
			_wheelHook.Start();

			_renderTimer = new System.Windows.Forms.Timer { Interval = 16 }; // ~60 FPS
			_renderTimer.Tick += OnRenderTick;
			_renderTimer.Start();

			// SystemEvents is static and would keep this form referenced, so Dispose removes the
			// handler again.
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
		}

		public void SafeClose()
		{
			if (InvokeRequired)
			{
				// Close has to run on the overlay thread. BeginInvoke posts it to that thread's
				// message loop and returns without waiting.
				BeginInvoke(new Action(() => Close()));
				return;
			}
			Close();
		}
        
		private void OnDisplaySettingsChanged(object? sender, EventArgs e)
		{
			UpdateBoundsForMonitorSelection();
			PauseRenderAndReinit();
		}

		private void UpdateBoundsForMonitorSelection()
		{
			// Если пользователь хочет перекрывать все экраны — включаем виртуальный экран
			if (TrailSettings.MonitorIndex < 0)
			{
				var v = SystemInformation.VirtualScreen; // учитывает все мониторы
				Bounds = new Rectangle(v.X, v.Y, v.Width, v.Height);
			}
			else
			{
				// A negative index means all monitors. An index past the end, such as 2 with two
				// monitors attached, also falls back to the whole virtual screen.
				var screens = Screen.AllScreens;
				if (TrailSettings.MonitorIndex >= 0 && TrailSettings.MonitorIndex < screens.Length)
				{
					var target = screens[TrailSettings.MonitorIndex];
					Bounds = target.Bounds;
				}
				else
				{
					var v = SystemInformation.VirtualScreen;
					Bounds = new Rectangle(v.X, v.Y, v.Width, v.Height);
				}
			}
			// Обновляем viewport для отображения эффектов
			_render?.SetViewport(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
		}

		private void PauseRenderAndReinit()
		{
			_renderTimer.Stop();
			_dx.Resize(Width, Height);
			_render?.SetViewport(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
			_renderTimer.Start();
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Отключаем стандартный фон
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Отменяем стандартную отрисовку, оставляем прозрачность
		}

		private void ExtendGlass()
		{
			try
			{
				// Безрамочное стекло на всё окно — для прозрачного фона
				var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
				_ = DwmExtendFrameIntoClientArea(Handle, ref margins);
			}
			catch { }
		}

		private void SetWindowStyles()
		{
			int ex = GetWindowLong(Handle, GWL_EXSTYLE);
			// Existing style bits are kept by OR-ing. Layered combined with transparent makes
			// mouse input fall through to the windows below.
			ex |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST;
			_ = SetWindowLong(Handle, GWL_EXSTYLE, ex);

			// Alpha 255 with only LWA_ALPHA keeps the layer fully opaque, leaving transparency to
			// the DirectX content. The colour key argument is ignored without LWA_COLORKEY.
			SetLayeredWindowAttributes(Handle, 0x000000u, 255, LWA_ALPHA);
		}

		private void OnMouseMoved(Point position)
		{
			// Проверяем удерживаемую клавишу и флаг одновременно
			bool holdPressedNow = (GetAsyncKeyState((int)TrailSettings.TrailHoldKey) & 0x8000) != 0;

			// The high bit of GetAsyncKeyState means the key is down right now. It is sampled only
			// on mouse moves, so pressing the key without moving starts nothing.
			bool effectActive = TrailSettings.AlwaysOn || holdPressedNow;
			// This is edge detection against the previous move. With AlwaysOn off, the first move
			// after pressing the key starts the effect and adds that point, and later moves with
			// the key held only add points.
			if (effectActive && !_holdPrev)
			{
				_render.StartEffect(_dx.D2DFactory);
			}
			if (!effectActive && _holdPrev && !TrailSettings.AlwaysOn)
			{
				// Отпустили клавишу и мы в режиме hold-only
				// Для полноэкранных затеняющих эффектов — выключить эффект
				if (TrailSettings.EffectKind == OverlayEffectKind.FocusShade || TrailSettings.EffectKind == OverlayEffectKind.Ruler)
				{
					// Other effect kinds are not stopped here; they simply stop receiving points.
					_render.StopActiveEffectImmediate();
				}
			}
			_holdPrev = effectActive;

			if (!effectActive) 
			{ 
				return; 
			}

		_render.AddPoint(new SharpDX.Mathematics.Interop.RawVector2(position.X, position.Y));
	}

	private void OnWheelRotated(int notches)
	{
		_render?.OnWheelRotated(notches);
	}

	private bool _holdPrev = false;

		private void OnRenderTick(object? sender, EventArgs e)
		{
			// Re-asserts the topmost position each frame without moving, sizing or activating the
			// window, so it stays above windows that became topmost later.
			try { SetWindowPos(Handle, new IntPtr(HWND_TOPMOST), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); } catch { }
			_render.Update();
			_render.Render();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_renderTimer?.Stop();
				_renderTimer?.Dispose();
				_mouseTracker?.Dispose();
				if (_wheelHook != null)
				{
					_wheelHook.WheelRotated -= OnWheelRotated;
					_wheelHook.Dispose();
					_wheelHook = null;
				}
				Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
				_dx.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
