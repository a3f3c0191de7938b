using System;
using System.Diagnostics;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;
using SharpDX.Direct2D1;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using System.Runtime.InteropServices;

namespace CALDAFEN.MouseEffects.Core.Effects
{
    /// <summary>
    /// A dimming "focus shade" effect centered at the current mouse position.
    /// Renders a soft darkening around a bright circular area at the cursor.
    /// </summary>
    internal sealed class FocusShadeOverlayEffect : IMouseOverlayEffect, IViewportAware
    {
        /// <summary>
        /// Wall-clock time of the previous Update in seconds; zero means no Update has run yet, so
        /// the first frame uses the fallback step.
        /// </summary>
        private double _lastUpdateTime;
        private float _screenScale = 1f;
        public bool IsDead => false;
        public float CurrentSpeed { get; private set; }
        public float ScreenScale
        {
            get => _screenScale;
            set => _screenScale = value;
        }
        private bool _activated = true;
        public RawColor4 CurrentColor { get; private set; } = new RawColor4(0f, 0f, 0f, 1f);

        // Track movement for pause detection
        private RawVector2 _lastPos;
        /// <summary>
        /// False until the first AddPoint; Render draws nothing before then because there is no
        /// cursor position to centre on.
        /// </summary>
        private bool _hasLast;

        // Window tracking & pause state
        private int _viewX, _viewY, _viewW, _viewH;
        private double _lastMoveTime;
        /// <summary>
        /// StationaryDelay is declared here for pause detection but nothing in this class reads it.
        /// </summary>
        private const double StationaryDelay = 0.22; // seconds of no movement before collapsing
        /// <summary>
        /// Scaled by ScreenScale in AddPoint, so at a scale of 1.5 a move must exceed 3 pixels to
        /// count.
        /// </summary>
        private const float MovementThreshold = 2f; // pixels per frame to consider "moved"

        public void OnWheelRotated(int notches)
        {
        }

        /// <summary>
        /// Stores the overlay's screen origin and size; Render subtracts the origin from screen
        /// coordinates to get device-local ones.
        /// </summary>
        public void SetViewport(int x, int y, int w, int h)
        {
            _viewX = x; _viewY = y; _viewW = w; _viewH = h;
        }

        public void AddPoint(RawVector2 position)
        {
            // Update movement tracking for pause detection and speed calculation
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

            if (_hasLast)
            {
                float dx = position.X - _lastPos.X;
                float dy = position.Y - _lastPos.Y;
                float dist = MathF.Sqrt(dx * dx + dy * dy);

                // Calculate speed based on distance moved over elapsed time
                float dt = Math.Max(0.0001f, (float)(now - _lastMoveTime));
                // Speed is measured against the last significant move rather than the last call,
                // so small jitters spread over a long pause give a low speed.
                CurrentSpeed = dist / dt;

                // Only moves larger than the threshold reset the timer, so sub-threshold jitter
                // still counts as standing still.
                if (dist > MovementThreshold * ScreenScale)
                {
                    _lastMoveTime = now;
                }
            }
            else
            {
                CurrentSpeed = 0f;
                _lastMoveTime = now;
            }

            _lastPos = position;
            _hasLast = true;
            // Every incoming point re-activates the effect.
            _activated = true;
        }

        public void Update()
        {
            // Record the time of this update
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            // The first call has no previous time and takes one 60 Hz frame (0.016 s); gaps longer
            // than 0.1 s, such as after a stall, are clamped to that as well.
            float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : 0.016f;
            if (dt <= 0 || dt > 0.1f) dt = 0.016f;
            _lastUpdateTime = now;
        }

        public void Render(DeviceContext context, SolidColorBrush brush)
        {
            if (!_hasLast) return;

            // Settings are read on every frame, so changes take effect without rebuilding the
            // effect.
            var radius = FocusShadeSettings.Radius * ScreenScale;
            var opacity = Math.Clamp(FocusShadeSettings.Opacity, 0f, 1f);
            var blur = Math.Max(0f, FocusShadeSettings.BlurRadius * ScreenScale);

            var bounds = context.PixelSize;
            int width = bounds.Width;
            int height = bounds.Height;

            // If adaptive mode is enabled, attempt to detect the topmost window
            // under the cursor and use its bounds to position/center the shade.
            float centerX = _lastPos.X;
            float centerY = _lastPos.Y;
            // Defaults to the configured radius; adaptive mode replaces both the centre and the
            // radius with values taken from the window.
            float effectiveMaxRadius = radius;

            if (FocusShadeSettings.AdaptiveMode)
            {
                var adaptive = GetTopWindowRectUnderCursor();
                if (adaptive.HasValue)
                {
                    var r = adaptive.Value;
                    // Screen coordinates of the window centre; a window from 100 to 900 gives a
                    // centre of 500.
                    float winCenterX = (r.Left + r.Right) / 2f;
                    float winCenterY = (r.Top + r.Bottom) / 2f;

                    // Use window center as gradient source. The screen-space window bounds
                    // are converted into device-local coordinates by subtracting the
                    // viewport origin (_viewX/_viewY).
                    centerX = winCenterX - _viewX;
                    centerY = winCenterY - _viewY;

                    // Use half of window diagonal as the base adaptive radius
                    float diag = MathF.Sqrt((r.Right - r.Left) * (r.Right - r.Left) + (r.Bottom - r.Top) * (r.Bottom - r.Top));
                    // An 800 x 600 window has a diagonal of 1000, so the shade radius becomes 500.
                    effectiveMaxRadius = diag / 2f;
                }
            }

            float outerRadiusRatio = 1f;
            // The mid stop moves inward as blur grows relative to the radius; blur 50 on radius
            // 500 gives 0.9. The result is kept between 0.3 and 0.9 so it stays between the outer
            // stops.
            float innerRadiusRatio = Math.Clamp(1f - (blur / Math.Max(1f, effectiveMaxRadius)), 0.3f, 0.9f);

            // Transparent at the centre, 60% of the opacity at the mid stop, and full opacity at
            // the edge; outside the radius the last colour extends, so the rest of the screen is
            // dimmed.
            GradientStop[] stops = new[]
            {
                new GradientStop { Color = new RawColor4(0,0,0,0), Position = 0f },
                new GradientStop { Color = new RawColor4(0,0,0,opacity * 0.6f), Position = innerRadiusRatio },
                new GradientStop { Color = new RawColor4(0,0,0,opacity), Position = outerRadiusRatio }
            };

            GradientStopCollection? stopCollection = null;
            RadialGradientBrush? radialBrush = null;
            // The brush and stop collection are created again every frame and released in the
            // finally block, so no Direct2D resources are kept between frames.
            try
            {
                stopCollection = new GradientStopCollection(context, stops);

                var radialProps = new RadialGradientBrushProperties
                {
                    Center = new RawVector2(centerX, centerY),
                    RadiusX = effectiveMaxRadius,
                    RadiusY = effectiveMaxRadius,
                    GradientOriginOffset = new RawVector2(0f, 0f)
                };

                radialBrush = new RadialGradientBrush(context, radialProps, stopCollection);

                // Fills the whole target; only the gradient's alpha leaves the clear spot.
                context.FillRectangle(new RawRectangleF(0, 0, width, height), radialBrush);
            }
            finally
            {
                radialBrush?.Dispose();
                stopCollection?.Dispose();
            }
        }

        // Attempt to get the rectangle of the top-level window in the system under the cursor.
        private RectI? GetTopWindowRectUnderCursor()
        {
            try
            {
                var cursor = Cursor.Position;
                var pt = new POINT { X = cursor.X, Y = cursor.Y };

                // Skip invisible, disabled and transparent windows.
                const uint CWP_SKIPINVISIBLE = 0x0001;
                const uint CWP_SKIPDISABLED = 0x0002;
                const uint CWP_SKIPTRANSPARENT = 0x0004;
                uint flags = CWP_SKIPINVISIBLE | CWP_SKIPDISABLED | CWP_SKIPTRANSPARENT;

                var desktop = GetDesktopWindow();
                // Hit-testing from the desktop returns the top-level window under the point; if
                // that finds nothing, WindowFromPoint is tried instead.
                IntPtr hWnd = ChildWindowFromPointEx(desktop, pt, flags);
                if (hWnd == IntPtr.Zero)
                {
                    hWnd = WindowFromPoint(pt);
                }

                // If we've hit our own application window, attempt to find a different window
                // slightly away from the cursor. Try a small diagonal offset and use the
                // first non-app window found.
                if (hWnd != IntPtr.Zero)
                {
                    uint threadId = GetWindowThreadProcessId(hWnd, out uint pid);
                    uint currentPid = (uint)Process.GetCurrentProcess().Id;
                    // A window owned by this process is usually the overlay itself, so it would be
                    // framed instead of the window the user is looking at.
                    if (threadId != 0 && pid == currentPid)
                    {
                        const int maxOffsetSteps = 6; // ~6px max probing distance
                        for (int step = 0; step < maxOffsetSteps; step++)
                        {
                            // Probes the points 1 to 6 pixels down and to the right of the cursor,
                            // diagonally.
                            var probePt = new POINT { X = cursor.X + step + 1, Y = cursor.Y + step + 1 };
                            var alt = ChildWindowFromPointEx(desktop, probePt, flags);
                            if (alt == IntPtr.Zero)
                            {
                                alt = WindowFromPoint(probePt);
                            }

                            if (alt != IntPtr.Zero)
                            {
                                uint altThreadId = GetWindowThreadProcessId(alt, out uint altPid);
                                if (altThreadId != 0 && altPid != currentPid)
                                {
                                    hWnd = alt;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (hWnd == IntPtr.Zero)
                {
                    return null;
                }

                // GetWindowRect returns the bounds in screen coordinates, which Render then
                // converts with the viewport origin.
                if (!GetWindowRect(hWnd, out RectI rect))
                {
                    return null;
                }

                return rect;
            }
            catch
            {
                return null;
            }
        }

        // Native interop for WindowFromPoint and rectangle retrieval
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT p);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RectI rect);

        // Child window helpers to improve hit-testing
        [DllImport("user32.dll")]
        private static extern IntPtr ChildWindowFromPointEx(IntPtr HWNDParent, POINT pt, uint uFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Field order must match the native RECT layout: left, top, right, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RectI
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
