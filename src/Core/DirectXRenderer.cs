using System;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core
{
    /// <summary>
    /// Direct2D render target for the overlay form. The constructor creates nothing native; every
    /// Direct2D object is made by Initialize and released by Dispose.
    /// </summary>
    internal sealed class DirectXRenderer : IDisposable
    {
        private WindowRenderTarget? _target;
        private DeviceContext? _context;
        private SolidColorBrush? _brush;

        /// <summary>
        /// Geometries built by the effects must come from this factory, the one the render target
        /// belongs to.
        /// </summary>
        public Factory1? D2DFactory { get; private set; }

        /// <summary>
        /// Desktop DPI over 96, so 144 DPI gives 1.5. It stays 1 until Initialize runs.
        /// </summary>
        public float DpiScale { get; private set; } = 1f;

        public void Initialize(IntPtr hwnd, int width, int height)
        {
            D2DFactory = new Factory1(FactoryType.SingleThreaded);
            DpiScale = D2DFactory.DesktopDpi.Width / 96f;

            // Premultiplied alpha over the DWM glass lets a pixel cleared to (0,0,0,0) show the
            // desktop. The target keeps 96 DPI, so drawing units are the device pixels in which
            // the pointer positions arrive.
            var targetProps = new RenderTargetProperties(
                RenderTargetType.Default,
                new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                96f, 96f, RenderTargetUsage.None, FeatureLevel.Level_DEFAULT);
            var windowProps = new HwndRenderTargetProperties
            {
                Hwnd = hwnd,
                PixelSize = new Size2(width, height),
                PresentOptions = PresentOptions.None
            };
            _target = new WindowRenderTarget(D2DFactory, targetProps, windowProps);
            // The window target is queried for the device context interface that every effect's
            // Render takes; both refer to the same native target.
            _context = _target.QueryInterface<DeviceContext>();
            _brush = new SolidColorBrush(_context, new RawColor4(1f, 1f, 1f, 1f));
        }

        /// <summary>
        /// Draws one frame: begin, clear to transparent, the draw callback, end. On a window
        /// target EndDraw also presents the frame. Does nothing before Initialize.
        /// </summary>
        public void DrawFrame(Action<DeviceContext, SolidColorBrush> draw)
        {
            if (_context == null || _brush == null) return;
            _context.BeginDraw();
            try
            {
                _context.Clear(new RawColor4(0f, 0f, 0f, 0f));
                draw(_context, _brush);
            }
            finally
            {
                _context.EndDraw();
            }
        }

        public void ClearToTransparent() => DrawFrame((_, _) => { });

        public void Resize(int width, int height)
        {
            _target?.Resize(new Size2(width, height));
        }

        public void Dispose()
        {
            _brush?.Dispose();
            _context?.Dispose();
            _target?.Dispose();
            D2DFactory?.Dispose();
        }
    }
}
