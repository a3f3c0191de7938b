/*
 * Simulates water-like ripples that refract a periodic screen capture around the cursor. AddPoint
 * throttles cursor moves into impulses, and EmitImpulse stamps them into one of two height grids.
 * Update advances a damped wave equation one step and swaps the grids. Render recaptures the
 * virtual screen when due, then turns the current grid's slopes into an offset, brightened, partly
 * transparent BGRA copy of the capture and stretches it over the target. Grid size follows the
 * viewport or capture size, and any resize discards all ripple state and the ripple bitmap.
 */
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CALDAFEN.MouseEffects.Core.Effects
{
    internal sealed class MirageOverlayEffect : IMouseOverlayEffect, IViewportAware
    {
        /// <summary>最大波纹亮度乘数基础值（实际亮度由代码强制钳制，绝不过曝）</summary>
        private const float RippleAlphaMaxScale = 1.0f;
        /// <summary>渐变法线绝对值阈值，低于此值视为边界/噪声区域，不渲染</summary>
        private const float GradientThreshold = 0.0006f;
        /// <summary>强度最大增量（防止高速运动时出现高光噪点）</summary>
        private const float IntensityMaxAdd = 0.35f;
        /// <summary>渐变法线归一化系数（初始波纹渐变法线峰值约 0.05）</summary>
        private const float GradientAlphaNormalize = 0.05f;

        /// <summary>
        /// Stores the viewport and sizes the grid as the viewport divided by _downscale, at least
        /// 64 cells per side; with no viewport yet, the capture size is used instead. For example,
        /// 1920x1080 with a downscale of 4 gives 480x270. Only a changed grid size reallocates,
        /// which zeroes every ripple and drops the ripple bitmap so EnsureRippleBitmap rebuilds it
        /// to match.
        /// </summary>
        public void SetViewport(int x, int y, int w, int h)
        {
            _viewX = x;
            _viewY = y;
            _viewW = w;
            _viewH = h;
            
            // Re-allocate height fields if coverage changes significantly 
            int newWidth = _viewW > 0 ? _viewW : _bgW;
            int newHeight = _viewH > 0 ? _viewH : _bgH;
            int newGridW = Math.Max(MinRescaledGridSize, newWidth / _downscale);
            int newGridH = Math.Max(MinRescaledGridSize, newHeight / _downscale);
            
            if (newGridW != _gridW || newGridH != _gridH)
            {
                _gridW = newGridW;
                _gridH = newGridH;
                AllocateHeightfield(_gridW, _gridH);
                _rippleBitmap?.Dispose();
                _rippleBitmap = null;
            }
        }
        public void OnWheelRotated(int notches) { }
        /// <summary>
        /// Dead only after 6 s without a new impulse and once every cell is below 0.0005 in
        /// magnitude. Because &amp;&amp; short-circuits, the full-grid scan runs only after the
        /// timeout has passed.
        /// </summary>
        public bool IsDead => StopwatchNow() - _lastImpulseTime > DeathTimeoutSeconds && MaxAbsoluteHeight() < DeadHeightThreshold;
        public float CurrentSpeed { get; private set; }
        public float ScreenScale { get; set; } = 1f;
        /// <summary>
        /// Read once from the trail settings when the instance is built.
        /// </summary>
        public SharpDX.Mathematics.Interop.RawColor4 CurrentColor { get; private set; } = Settings.TrailSettings.LineColor;

        private const int MinInitialGridWidth = 320;
        private const int MinInitialGridHeight = 180;
        private const int MinRescaledGridSize = 64;

        private const double BackgroundRefreshInterval = 2.0;
        private const double BackgroundBlendDuration = 0.2;

        private const float MinEmitDistance = 8f;
        private const float EmitCooldown = 0.035f;
        private const float ImpulseStrengthBase = 0.9f;
        private const float ImpulseStrengthMaxAdd = 2f;
        private const float ImpulseSpeedScale = 0.003f;
        private const float WaveRadiusBase = 8f;
        private const float ImpulseHeightAddScale = 0.02f;
        private const float ImpulseFalloffFactor = 0.7f;
        private const double DeathTimeoutSeconds = 6.0;
        private const float DeadHeightThreshold = 0.0005f;
        private const float FallbackDt = 0.016f;
        private const float MaxAllowedDt = 0.1f;

        private readonly List<RippleImpulse> _impulses = new();

        /// <summary>
        /// These are read once at construction, so later settings changes apply only to a new
        /// instance.
        /// </summary>
        private readonly float _damping = MirageSettings.Damping;
        private readonly int _downscale = MirageSettings.Downscale;
        private readonly float _refractionScale = MirageSettings.RefractionScale;

        private RawVector2 _lastPos;
        private bool _hasLast;
        private double _lastEmitTime;
        private double _lastUpdateTime;
        private double _lastImpulseTime;
        private float _globalTime;

        private System.Drawing.Bitmap? _backgroundCaptureBmp;
        private SharpDX.Direct2D1.Bitmap? _backgroundD2D;

        private SharpDX.Direct2D1.Bitmap? _rippleBitmap;

        /// <summary>
        /// The two height grids are used in turn. The one _useA selects holds the current heights
        /// and the other holds the step before, which StepSimulation overwrites with the next step.
        /// </summary>
        private float[,] _heightA;
        private float[,] _heightB;
        private bool _useA = true;

        private int _gridW;
        private int _gridH;
        private byte[]? _ripplePixels;

        private byte[]? _bgCache;      // Current background BGRA
        private byte[]? _bgCachePrev; // Previous background BGRA for blending
        private int _bgW;
        private int _bgH;
        /// <summary>
        /// Virtual-screen origin of the capture, subtracted from the viewport origin to map
        /// viewport pixels into _bgCache.
        /// </summary>
        private int _bgOriginX;
        private int _bgOriginY;
        private bool _isBgBlending;
        private double _bgBlendStartTime;
        private double _lastBgCaptureTime;

        // VP views
        private int _viewX, _viewY, _viewW, _viewH;

        public MirageOverlayEffect()
        {
            // Before any viewport or capture is known, the grid assumes 1920x1080 divided by the
            // downscale, with a floor of 320x180; a downscale of 8 gives 240x135, which is raised
            // to 320x180.
            _gridW = Math.Max(MinInitialGridWidth, 1920 / _downscale);
            _gridH = Math.Max(MinInitialGridHeight, 1080 / _downscale);
            AllocateHeightfield(_gridW, _gridH);
        }

        /// <summary>
        /// New arrays start at zero, so reallocating discards every ripple. _ripplePixels keeps 4
        /// bytes per cell to match the ripple bitmap.
        /// </summary>
        private void AllocateHeightfield(int w, int h)
        {
            _heightA = new float[w, h];
            _heightB = new float[w, h];
            _useA = true;
            _ripplePixels = new byte[w * h * 4];
        }

        public void AddPoint(RawVector2 position)
        {
            double now = StopwatchNow();

            if (_hasLast)
            {
                float dx = position.X - _lastPos.X;
                float dy = position.Y - _lastPos.Y;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                // Speed is the distance from the previous point divided by the time since the last
                // emission, not since the previous point, so it falls as pauses lengthen. The
                // 0.0001 s floor keeps the division finite.
                double dt = Math.Max(0.0001, now - _lastEmitTime);
                CurrentSpeed = (float)(dist / dt);

                // An impulse needs both a step of at least 8 px from the previous point and 35 ms
                // since the last impulse; other moves only update speed and position.
                if (dist >= MinEmitDistance && now - _lastEmitTime >= EmitCooldown)
                {
                    _lastEmitTime = now;
                    EmitImpulse(position, CurrentSpeed);
                }
            }
            else
            {
                // The first point always emits a zero-speed impulse.
                _lastEmitTime = now;
                EmitImpulse(position, 0f);
            }

            _lastPos = position;
            _hasLast = true;
        }

        private void EmitImpulse(RawVector2 pos, float speed)
        {
            // Strength is 0.9 plus speed times 0.003, with the added part capped at 2: 300 px/s
            // gives 1.8, and anything from about 667 px/s up gives 2.9.
            float strength = ImpulseStrengthBase + MathF.Min(ImpulseStrengthMaxAdd, speed * ImpulseSpeedScale);
            _impulses.Add(new RippleImpulse
            {
                Pos = pos,
                Strength = strength,
                Time = _globalTime
            });

            _lastImpulseTime = StopwatchNow();

            // Heights are stamped only once a capture exists and the viewport size is known;
            // otherwise the impulse is recorded without touching the grid.
            if (_bgCache != null && _viewW > 0 && _viewH > 0)
            {
                int gridW = _heightA.GetLength(0);
                int gridH = _heightA.GetLength(1);
                // The position is treated as viewport-relative and mapped to grid cells: (960,540)
                // in a 1920x1080 view on a 480x270 grid lands at cell (239,134).
                float normX = pos.X / _viewW;
                float normY = pos.Y / _viewH;
                int cx = (int)(normX * (gridW - 1));
                int cy = (int)(normY * (gridH - 1));
                // The radius in cells is 8 times ScreenScale, at least 3. The loops clip the
                // square to the grid and skip cells outside the circle.
                int maskSize = Math.Max(3, (int)(WaveRadiusBase * ScreenScale));
                float maskSizeSq = maskSize * maskSize;
                
                // Writing into the current grid means the next StepSimulation reads the bump as
                // the latest heights.
                var heightTarget = _useA ? _heightA : _heightB;
                for (int dy = Math.Max(0, cy - maskSize); dy <= Math.Min(gridH - 1, cy + maskSize); dy++)
                {
                    int dyOffset = dy - cy;
                    for (int dx = Math.Max(0, cx - maskSize); dx <= Math.Min(gridW - 1, cx + maskSize); dx++)
                    {
                        float distSq = (dx - cx) * (dx - cx) + dyOffset * dyOffset;
                        if (distSq > maskSizeSq) continue;
                        // Gaussian falloff: at the center a strength of 1.8 adds 0.036, and at the
                        // rim exp(-1/0.7) scales that to about 0.0086.
                        float falloff = MathF.Exp(-distSq / (maskSizeSq * ImpulseFalloffFactor));
                        heightTarget[dx, dy] += strength * ImpulseHeightAddScale * falloff;
                    }
                }
            }
        }

        public void Update()
        {
            double now = StopwatchNow();
            // The first update, or a gap outside (0, 0.1] s, falls back to 0.016 s. dt only
            // advances _globalTime, because the simulation moves one step per call whatever the
            // elapsed time.
            float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : FallbackDt;
            if (dt <= 0 || dt > MaxAllowedDt) dt = FallbackDt;
            _lastUpdateTime = now;

            _globalTime += dt;

            StepSimulation();
        }

        /// <summary>
        /// Each new height is half the sum of the four neighbours in the current grid, minus that
        /// cell's older height, scaled by _damping. Neighbours outside the grid count as zero, so
        /// the edges stay at rest. Overwriting the older grid in place works because each cell
        /// reads only its own old value from it; the swap then makes it current.
        /// </summary>
        private void StepSimulation()
        {
            var src = _useA ? _heightA : _heightB;
            var dst = _useA ? _heightB : _heightA;
            int w = src.GetLength(0);
            int h = src.GetLength(1);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float left = x > 0 ? src[x - 1, y] : 0f;
                    float right = x < w - 1 ? src[x + 1, y] : 0f;
                    float up = y > 0 ? src[x, y - 1] : 0f;
                    float down = y < h - 1 ? src[x, y + 1] : 0f;

                    float value = (left + right + up + down) * 0.5f - dst[x, y];
                    value *= _damping;
                    dst[x, y] = value;
                }
            }

            _useA = !_useA;
        }

        public void Render(DeviceContext context, SolidColorBrush brush)
        {
            RefreshBackgroundIfNeeded(context);
            // Nothing is drawn until a capture has succeeded.
            if (_bgCache == null) return;

            EnsureRippleBitmap(context);

            var src = _useA ? _heightA : _heightB;
            int w = src.GetLength(0);
            int h = src.GetLength(1);
            
            if (_ripplePixels == null || _ripplePixels.Length != w * h * 4)
                _ripplePixels = new byte[w * h * 4];

            double now = StopwatchNow();
            float blendT = 1.0f;
            // During a crossfade, blendT rises linearly from 0 to 1 over 0.2 s after the capture.
            // At 1, the previous capture is released and blending stops.
            if (_isBgBlending)
            {
                blendT = (float)Math.Clamp((now - _bgBlendStartTime) / BackgroundBlendDuration, 0, 1);
                if (blendT >= 1.0f)
                {
                    _isBgBlending = false;
                    _bgCachePrev = null;
                }
            }

            for (int y = 0; y < h; y++)
            {
                float normY = (float)y / (h - 1);

                for (int x = 0; x < w; x++)
                {
                    float normX = (float)x / (w - 1);

                    // Central differences with clamped indices give the surface slope; at the
                    // borders they reduce to one-sided differences.
                    float left  = src[Math.Max(0, x - 1), y];
                    float right = src[Math.Min(w - 1, x + 1), y];
                    float up    = src[x, Math.Max(0, y - 1)];
                    float down  = src[x, Math.Min(h - 1, y + 1)];

                    float dx = right - left;
                    float dy = down - up;

                    float absSum = MathF.Abs(dx) + MathF.Abs(dy);

                    // Nearly flat cells, with a combined slope under 0.0006, become fully
                    // transparent so still areas leave the screen unchanged.
                    if (absSum < GradientThreshold)
                    {
                        int idxTrans = (y * w + x) * 4;
                        _ripplePixels[idxTrans + 0] = 0;
                        _ripplePixels[idxTrans + 1] = 0;
                        _ripplePixels[idxTrans + 2] = 0;
                        _ripplePixels[idxTrans + 3] = 0;
                        continue;
                    }

                    // Viewport origin minus capture origin converts viewport pixels to capture
                    // pixels. With the virtual screen starting at x = -1920 and the view at x = 0,
                    // the view starts at column 1920 of the capture.
                    int effectiveViewX = _viewX - _bgOriginX;
                    int effectiveViewY = _viewY - _bgOriginY;
                    int srcX = _viewW > 0 ? _viewW : _bgW;
                    int srcY = _viewH > 0 ? _viewH : _bgH;

                    // The cell's position across the view, plus the slope times _refractionScale,
                    // picks the capture pixel. It is clamped to the capture, so strong slopes at
                    // the edges reuse border pixels.
                    float bgX = effectiveViewX + normX * srcX + dx * _refractionScale;
                    float bgY = effectiveViewY + normY * srcY + dy * _refractionScale;

                    int ix = Math.Clamp((int)bgX, 0, _bgW - 1);
                    int iy = Math.Clamp((int)bgY, 0, _bgH - 1);

                    int idx = (iy * _bgW + ix) * 4;

                    // Bytes 0 to 2 are read and written back in the same order, so the capture's
                    // channel order carries straight into the B8G8R8A8 bitmap.
                    float r = _bgCache[idx + 0];
                    float g = _bgCache[idx + 1];
                    float b = _bgCache[idx + 2];

                    // 背景混合
                    if (_isBgBlending && _bgCachePrev != null)
                    {
                        float pr = _bgCachePrev[idx + 0];
                        float pg = _bgCachePrev[idx + 1];
                        float pb = _bgCachePrev[idx + 2];

                        float invT = 1.0f - blendT;
                        r = pr * invT + r * blendT;
                        g = pg * invT + g * blendT;
                        b = pb * invT + b * blendT;
                    }

                    // 强度系数
                    float gradIntensity = MathF.Min(IntensityMaxAdd, absSum * 0.5f);
                    // gradIntensity is half the slope sum capped at 0.35, so the refracted colour
                    // is brightened by up to 35 percent.
                    float brightness = 1.0f + gradIntensity;

                    // Alpha grows with slope up to the Trail opacity: a slope sum of 0.02 gives 20
                    // percent of it, and 0.1 or more gives the full opacity.
                    float alpha = Math.Clamp(TrailSettings.Opacity * RippleAlphaMaxScale * (gradIntensity / GradientAlphaNormalize), 0f, TrailSettings.Opacity * RippleAlphaMaxScale);

                    // Alpha is quantized first so the colour is premultiplied by exactly the
                    // stored alpha byte, as the premultiplied bitmap format expects.
                    byte alpha8 = (byte)Math.Clamp(alpha * 255f, 0f, 255f);
                    float alphaNorm = alpha8 / 255f;

                    // Premultiply alpha
                    byte pr8 = (byte)Math.Clamp(r * brightness * alphaNorm, 0f, 255f);
                    byte pg8 = (byte)Math.Clamp(g * brightness * alphaNorm, 0f, 255f);
                    byte pb8 = (byte)Math.Clamp(b * brightness * alphaNorm, 0f, 255f);

                    int idxOut = (y * w + x) * 4;

                    _ripplePixels[idxOut + 0] = pr8;
                    _ripplePixels[idxOut + 1] = pg8;
                    _ripplePixels[idxOut + 2] = pb8;
                    _ripplePixels[idxOut + 3] = alpha8;
                }
            }

            // Pinning keeps the array from moving while Direct2D copies it; the row pitch is w
            // times 4 bytes with no padding.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(_ripplePixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                _rippleBitmap!.CopyFromMemory(handle.AddrOfPinnedObject(), w * 4);
            }
            finally
            {
                handle.Free();
            }

            var bounds = context.PixelSize;
            var dstRect = new RawRectangleF(0, 0, bounds.Width, bounds.Height);
            
            // The grid-sized bitmap is stretched across the whole target with linear filtering,
            // which also softens the cell blocks.
            context.DrawBitmap(
                _rippleBitmap!,
                dstRect,
                1.0f,
                BitmapInterpolationMode.Linear
            );
        }

        /// <summary>
        /// Recaptures at most every 2 s. The time is recorded before the attempt, so a failed
        /// recapture waits 2 s while the older capture stays in use. With no capture yet, the check
        /// always passes and capture is retried every frame.
        /// </summary>
        private void RefreshBackgroundIfNeeded(DeviceContext context)
        {
            double now = StopwatchNow();
            if (_bgCache != null && now - _lastBgCaptureTime < BackgroundRefreshInterval)
                return;

            _lastBgCaptureTime = now;

            try
            {
                // The capture spans the virtual screen across all monitors, and its top-left
                // corner may be negative.
                var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
                _bgOriginX = bounds.Left;
                _bgOriginY = bounds.Top;

                using var bmp = new System.Drawing.Bitmap(
                    bounds.Width,
                    bounds.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(
                        bounds.Left,
                        bounds.Top,
                        0,
                        0,
                        bmp.Size,
                        System.Drawing.CopyPixelOperation.SourceCopy);
                }

                // The old capture is kept for a crossfade only when the size is unchanged, because
                // blending indexes both arrays with the same offsets.
                bool hadPrev = (_bgCache != null && _bgW == bmp.Width && _bgH == bmp.Height);
                if (hadPrev)
                    _bgCachePrev = _bgCache;
                else
                    _bgCachePrev = null;
                
                _bgW = bmp.Width;
                _bgH = bmp.Height;
                var newCache = new byte[_bgW * _bgH * 4];

                var data = bmp.LockBits(
                    new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                try
                {
                    // Format32bppArgb rows are width times 4 bytes, so one copy of the whole
                    // buffer fills newCache in row order.
                    System.Runtime.InteropServices.Marshal.Copy(
                        data.Scan0,
                        newCache,
                        0,
                        newCache.Length);
                }
                finally
                {
                    bmp.UnlockBits(data);
                }

                _bgCache = newCache;
                _isBgBlending = (_bgCachePrev != null && hadPrev);
                _bgBlendStartTime = now;
                
                // The Direct2D bitmap is rebuilt on the first capture and whenever the virtual
                // screen size changes. The grid is rebuilt at the same time, which clears all
                // ripples.
                if (_backgroundD2D == null || _backgroundD2D.Size.Width != _bgW || _backgroundD2D.Size.Height != _bgH)
                {
                    _backgroundD2D?.Dispose();
                    var size = new SharpDX.Size2(_bgW, _bgH);
                    var props = new SharpDX.Direct2D1.BitmapProperties(
                        new SharpDX.Direct2D1.PixelFormat(
                            SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                            SharpDX.Direct2D1.AlphaMode.Premultiplied));
                    _backgroundD2D = new SharpDX.Direct2D1.Bitmap(context, size, props);
                    
                    // 【重要】重建后同步更新网格大小，防止网格小得可怜导致波纹只在小角落
                    int renderWidth = _viewW > 0 ? _viewW : _bgW;
                    int renderHeight = _viewH > 0 ? _viewH : _bgH;
                    int targetGridW = Math.Max(MinRescaledGridSize, renderWidth / _downscale);
                    int targetGridH = Math.Max(MinRescaledGridSize, renderHeight / _downscale);
                    AllocateHeightfield(targetGridW, targetGridH);
                    _gridW = targetGridW;
                    _gridH = targetGridH;
                    _rippleBitmap?.Dispose();
                    _rippleBitmap = null;
                }
            }
            catch
            {
                // A failed capture keeps any earlier cache; only when there is none is the
                // Direct2D bitmap reference cleared.
                if (_bgCache == null)
                    _backgroundD2D = null;
            }
        }

        /// <summary>
        /// Created lazily at the grid size, in the same premultiplied BGRA format as _ripplePixels.
        /// Every grid reallocation nulls it so it is rebuilt here.
        /// </summary>
        private void EnsureRippleBitmap(DeviceContext context)
        {
            if (_rippleBitmap != null) return;

            int w = _heightA.GetLength(0);
            int h = _heightA.GetLength(1);
            var size = new SharpDX.Size2(w, h);
            var props = new SharpDX.Direct2D1.BitmapProperties(
                new SharpDX.Direct2D1.PixelFormat(
                    SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    SharpDX.Direct2D1.AlphaMode.Premultiplied));

            _rippleBitmap = new SharpDX.Direct2D1.Bitmap(context, size, props);
        }

        /// <summary>
        /// Returns seconds from the high-resolution Stopwatch counter, as a double.
        /// </summary>
        private static double StopwatchNow()
        {
            return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        }

        /// <summary>
        /// Scans every cell of the current grid, so its cost grows with grid size.
        /// </summary>
        private float MaxAbsoluteHeight()
        {
            var src = _useA ? _heightA : _heightB;
            float max = 0f;
            int w = src.GetLength(0);
            int h = src.GetLength(1);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    max = Math.Max(max, MathF.Abs(src[x, y]));
            }

            return max;
        }

        /// <summary>
        /// Releases the Direct2D bitmaps and drops the pixel arrays.
        /// </summary>
        public void Dispose()
        {
            _backgroundCaptureBmp?.Dispose();
            _backgroundD2D?.Dispose();
            _rippleBitmap?.Dispose();
            _bgCache = null;
            _bgCachePrev = null;
            _ripplePixels = null;
        }

        private struct RippleImpulse
        {
            public RawVector2 Pos;
            public float Strength;
            public float Time;
        }
    }
}
