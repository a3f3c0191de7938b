/*
 * Draws a snow trail behind the mouse. AddPoint spawns bursts of flakes at cursor positions.
 * Update moves them under gravity and drag, and makes a flake stick wherever the captured screen
 * image shows a sharp colour change just below it. Render draws the stuck layer and then the live
 * flakes with Direct2D. Stuck flakes are stamped as soft discs into a screen-sized premultiplied
 * BGRA byte array that fades on every Update, and any change to it disposes the cached GPU bitmap
 * so the next Render rebuilds it. Render also records the overlay size and refreshes the screen
 * capture, so bounds checks and sticking only begin after the first Render. The capture, the stuck
 * array and the sparse index list are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using SharpDX.Mathematics.Interop;
using SD2 = SharpDX.Direct2D1;

namespace CALDAFEN.MouseEffects.Core.Effects
{
    internal sealed class SnowOverlayEffect : IMouseOverlayEffect, IDisposable
    {
        /// <summary>
        /// Holds both live and stuck flakes. Update compacts it in place each frame and drops
        /// expired entries.
        /// </summary>
        private readonly List<Particle> _particles = new List<Particle>();
        private readonly Random _rnd = new Random();
        // IMouseOverlayEffect 要求 CurrentColor，提供白色實作
        public RawColor4 CurrentColor { get; private set; } = SnowColor;
        public bool IsDead => _particles.Count == 0; // 無粒子時可安全移除
        
        // 輕微空氣阻力
        private const float AirDrag = 0.995f; // 以 60 fps 為基準的每幀衰減
        // 雪花顏色
        private static readonly RawColor4 SnowColor = new RawColor4(0.95f, 0.97f, 1f, 1f);
        /// <summary>
        /// Sum of the clamped per-frame steps in seconds, not wall time. Because each step is
        /// capped, a stall longer than 0.1 s ages particles by only 0.016 s.
        /// </summary>
        private double _globalTime = 0; // 用於算粒子年齡
        private RawVector2 _lastPos;
        private bool _hasLast = false;
        /// <summary>
        /// Zero means no point has been accepted yet, so the first AddPoint uses a 0.016 s step.
        /// </summary>
        private double _lastAddTime;
        private double _lastUpdateTime;
        /// <summary>
        /// Cursor speed in overlay pixels per second, taken from the last two accepted points. It
        /// drives how many flakes are emitted.
        /// </summary>
        public float CurrentSpeed { get; private set; } = 0f;
        
        // 快取覆蓋層像素大小（用於邊界檢查）
        private int _overlayW = 0;
        /// <summary>
        /// Zero until the first Render. While either value is zero, AddPoint and Update skip their
        /// bounds checks.
        /// </summary>
        private int _overlayH = 0;
        
        // 正規化至螢幕繪圖層
        public float ScreenScale { get; set; } = 1.0f;
        
        public void OnWheelRotated(int notches)
        {
        }

        // Background and stuck-layer
        static byte[] _bgCache;
        static int _bgW, _bgH;
        SD2.Bitmap _stuckBitmap; // persistent Direct2D bitmap of stuck snow pixels
        /// <summary>
        /// Has the same length as the background capture (width*height*4) and stores colour already
        /// multiplied by alpha, so it can be uploaded directly into a premultiplied-alpha bitmap.
        /// </summary>
        static byte[] _stuckPixels; // 螢幕解析度內部大小之 BGRA pixel
        /// <summary>
        /// Set before the capture is attempted, so a failed capture also waits a full interval
        /// before the next try.
        /// </summary>
        static double _lastBgCaptureTime = 0;
        
        // 閾值，將通過設定類動態更新
        private int _contrastThreshold;
        private int _backgroundRefreshIntervalMs;
        
        /// <summary>
        /// Copies the current settings and subscribes to changes. Dispose removes the handler;
        /// until then, the settings event holds a reference to this instance.
        /// </summary>
        public SnowOverlayEffect()
        {
            // 從雪花設定獲取屬性
            _contrastThreshold = Settings.SnowSettings.ContrastThreshold;
            _backgroundRefreshIntervalMs = Settings.SnowSettings.BackgroundRefreshIntervalMs;
            
            // 訂閱設定變更事件
            Settings.SnowSettings.SettingsChanged += OnSettingsChanged;
        }
        
        // 處理設定變更
        private void OnSettingsChanged()
        {
            _contrastThreshold = Settings.SnowSettings.ContrastThreshold;
            _backgroundRefreshIntervalMs = Settings.SnowSettings.BackgroundRefreshIntervalMs;
        }

        // 光影混合因子快取
        static byte[][] _premultipliedR;
        static byte[][] _premultipliedG;
        static byte[][] _premultipliedB;

        /// <summary>
        /// Builds per-alpha tables of SnowColor times alpha, truncated. For example, alpha 200
        /// gives R (int)(0.95*200)=190, G 194 and B 200. Each entry is a one-element array read as
        /// [alpha][0].
        /// </summary>
        static SnowOverlayEffect()
        {
            // 初始化所有可能 Alpha 值 (0-255) 的光影混合查詢表
            _premultipliedR = new byte[256][];
            _premultipliedG = new byte[256][];
            _premultipliedB = new byte[256][];
            for (int a = 0; a < 256; a++)
            {
                _premultipliedR[a] = new byte[1];
                _premultipliedG[a] = new byte[1];
                _premultipliedB[a] = new byte[1];
                _premultipliedR[a][0] = (byte)Math.Min(255, (int)(SnowColor.R * a));
                _premultipliedG[a][0] = (byte)Math.Min(255, (int)(SnowColor.G * a));
                _premultipliedB[a][0] = (byte)Math.Min(255, (int)(SnowColor.B * a));
            }
            
            // 初始化稀疏列表
            _activePixelIndices = new List<int>();
        }

        // 追蹤 pixel alpha 變更的稀疏列表 (省去遍歷整個畫面像素)
        private static List<int> _activePixelIndices;

        /// <summary>
        /// Points outside the known overlay are dropped before any speed state changes. Speed is
        /// the distance from the previous accepted point divided by the elapsed time, with the time
        /// floored at 0.0001 s.
        /// </summary>
        public void AddPoint(RawVector2 position)
        {
            // 取得時間幫助測量軌跡點之間的時間
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            float dt = _lastAddTime > 0 ? (float)(now - _lastAddTime) : 0.016f;
            // 確保軌跡點在螢幕內
            if (_overlayW > 0 && _overlayH > 0)
            {
                // Coordinates equal to the width or height are still accepted.
                if (position.X < 0 || position.Y < 0 || position.X > _overlayW || position.Y > _overlayH)
                    return;
            }
            // 根據移動距離追蹤速度
            if (_hasLast)
            {
                float dx = position.X - _lastPos.X;
                float dy = position.Y - _lastPos.Y;
                float dist = MathF.Sqrt(dx*dx + dy*dy);
                float dtsafe = Math.Max(0.0001f, dt);
                CurrentSpeed = dist / dtsafe;
            }
            else CurrentSpeed = 0;
            _lastPos = position;
            _hasLast = true;
            _lastAddTime = now;
            // 更快的移動生成更多粒子（以保證覆蓋緊密）
            int emit = (int)Math.Max(1, Math.Round(Settings.SnowSettings.EmitBase)) + (int)(CurrentSpeed * 0.02f);
            // EmitBase is rounded and raised to at least 1, then speed adds 2% of its value. With
            // base 3 at 500 px/s the count is 3+10=13, and the total is clamped to 1..60.
            emit = Math.Clamp(emit, 1, 60);
            for (int i=0;i<emit;i++)
            {
                // 方向：生成雪花爆發在軌跡角度附近
                float angle = (float)((_rnd.NextDouble() - 0.5) * Math.PI * 0.8); // random around heading
                // The angle lies within ±0.4π of straight down, because sine feeds the horizontal
                // part and cosine the vertical part. The base speed of 20–80 is scaled by
                // 0.6+ScreenScale.
                float speed = (float)(20 + _rnd.NextDouble()*60) * (0.6f + ScreenScale); // 隨 ScreenScale 放大
                float vx = MathF.Sin(angle)*speed + (float)(_rnd.NextDouble()-0.5)*30;
                // The cosine term is non-negative in that range, so every new flake starts moving
                // downward at 25 px/s or more.
                float vy = MathF.Cos(angle)*speed*0.7f + (float)(_rnd.NextDouble()-0.5)*10 + 30; // 稍微向下偏移
                var p = new Particle {
                    Pos = position,
                    Vel = new RawVector2(vx, vy),
                    Birth = (float)_globalTime,
                    Lifetime = Settings.SnowSettings.ParticleLifetime,
                    Size = (float)(1.0 + _rnd.NextDouble()*3.0) * ScreenScale * Settings.SnowSettings.ParticleSize, // 隨 ScreenScale 調整
                    Color = SnowColor,
                    Stuck = false
                };
                _particles.Add(p);
            }
        }

        /// <summary>
        /// Advances time, moves and collides unstuck flakes, stamps newly stuck ones into the
        /// shared array, compacts the list, then fades the stuck array.
        /// </summary>
        public void Update()
        {
            // 驅動粒子物理
            double tnow = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            float dt = _lastUpdateTime > 0 ? (float)(tnow - _lastUpdateTime) : 0.016f;
            _lastUpdateTime = tnow;
            // Steps that are negative or longer than 0.1 s are replaced with 0.016 s, which keeps
            // a stall from throwing flakes far in one step.
            if (dt <= 0 || dt > 0.1f) dt = 0.016f;
            _globalTime += dt; // 累積時間
            // 阻力應用
            float airDragFactor = MathF.Pow(AirDrag, dt * 60.0f);
            // 粒子的重力
            float gravAcc = Settings.SnowSettings.Gravity * dt;
            // 螢幕背景的臨時快取
            var bg = _bgCache;
            // Local copies of the shared capture state, used for the whole loop.
            var bw = _bgW; var bh = _bgH;
            int threshold = _contrastThreshold;
            var stuck = _stuckPixels;
            
            // 優化：使用 for 簡單省去 foreach 迭代器分配開銷
            int count = _particles.Count;
            // Write index for in-place compaction: each kept particle is copied down to w, and the
            // tail is removed after the loop.
            int w = 0;
            bool anyStuck = false;
            for (int i = 0; i < count; i++)
            {
                var particle = _particles[i];
                // Expired particles, stuck or not, are dropped simply by not being copied.
                if ((float)(_globalTime - particle.Birth) >= particle.Lifetime) continue; // 壽命到期
                // Stuck flakes skip physics and collision and stay until their renewed lifetime
                // ends.
                if (particle.Stuck) { _particles[w++] = particle; continue; }
                // 更新物理
                float vx = particle.Vel.X, vy = particle.Vel.Y + gravAcc;
                // airDragFactor = 0.995^(dt*60), which keeps decay per second independent of frame
                // rate. A 0.033 s step gives about 0.990, the same as two 60 fps frames.
                vx *= airDragFactor;
                vy *= airDragFactor;
                particle.Pos.X += vx * dt;
                particle.Pos.Y += vy * dt;
                particle.Vel.X = vx;
                particle.Vel.Y = vy;
                // 保持在螢幕限制內
                if (_overlayW > 0 && _overlayH > 0)
                {
                    // Keeps the whole disc inside the overlay. A flake reaching the bottom rests
                    // at height minus its radius and can still stick there.
                    float sizeClamp = particle.Size;
                    if (particle.Pos.X - sizeClamp < 0) particle.Pos.X = sizeClamp;
                    if (particle.Pos.X + sizeClamp > _overlayW) particle.Pos.X = _overlayW - sizeClamp;
                    if (particle.Pos.Y - sizeClamp < 0) particle.Pos.Y = sizeClamp;
                    if (particle.Pos.Y + sizeClamp > _overlayH) particle.Pos.Y = _overlayH - sizeClamp;
                }
                // 以螢幕背景的色差做碰撞檢測
                if (bg != null && bw > 0 && bh > 0)
                {
                    // The rounded overlay position indexes the captured virtual screen directly.
                    // The unsigned casts reject both negative values and values at or past the
                    // width or height in a single compare.
                    int px = (int)(particle.Pos.X + 0.5f), py = (int)(particle.Pos.Y + 0.5f);
                    if ((uint)px < (uint)bw && (uint)py < (uint)bh)
                    {
                        // For example, bw 1920, px 10, py 2 gives (2*1920+10)*4=15400. The capture
                        // is BGRA, so offsets 0, 1 and 2 hold blue, green and red.
                        int baseIdx = (py * bw + px) * 4;
                        byte b0 = bg[baseIdx], g0 = bg[baseIdx + 1], r0 = bg[baseIdx + 2];

                        // 向下 2 像素檢查色差 (簡易邊緣偵測)
                        int idxBelow = (Math.Min(bh - 1, py + 2) * bw + px) * 4;
                        // The lower row is clamped to the last row, so near the bottom edge the
                        // pixel is compared with a closer row or with itself.
                        byte bBelow = bg[idxBelow], gBelow = bg[idxBelow + 1], rBelow = bg[idxBelow + 2];
                        // Sum of absolute channel differences, from 0 to 765; white over black
                        // gives 765.
                        int diff = Math.Abs(r0 - rBelow) + Math.Abs(g0 - gBelow) + Math.Abs(b0 - bBelow);
                        
                        if (diff > threshold)
                        {
                            // 黏住雪花！
                            particle.Stuck = true;
                            // 積雪 pixel 尺寸
                            particle.Pos.X = px; particle.Pos.Y = py;
                            // The flake snaps to the pixel and stops. Its lifetime restarts, so
                            // its live disc fades over a full lifetime from the moment it sticks.
                            particle.Vel.X = particle.Vel.Y = 0f;
                            particle.Birth = (float)_globalTime;
                            particle.Lifetime = Settings.SnowSettings.ParticleLifetime; // 剛黏住時視為新生命
                            // 將實體像素紮紮實實繪製到 stuckLayer 像素陣列中
                            if (stuck != null)
                            {
                                // The stamp radius is the rounded Size, at least 1, and the square
                                // around it is clipped to the capture.
                                int size = Math.Max(1, (int)(particle.Size + 0.5f));
                                int r2 = size * size;
                                float invR = 1.0f / (size + 0.0001f);
                                int yMin = py - size, yMax = py + size, xMin = px - size, xMax = px + size;
                                if (yMin < 0) yMin = 0;
                                if (yMax >= bh) yMax = bh - 1;
                                if (xMin < 0) xMin = 0;
                                if (xMax >= bw) xMax = bw - 1;
                                for (int sy = yMin; sy <= yMax; sy++)
                                {
                                    int dy = sy - py, dy2 = dy * dy;
                                    int rowIdx = (sy * bw + xMin) * 4;
                                    int x0 = xMin;
                                    while (x0 <= xMax)
                                    {
                                        int dx = x0 - px;
                                        int dist2 = dx * dx + dy2;
                                        if (dist2 <= r2)
                                        {
                                            // Linear falloff from the centre. With size 3, the
                                            // centre gets 255, distance 2 gives about 85, and
                                            // distance 3 gives 0, which is never written because
                                            // it cannot exceed the existing alpha.
                                            float a = 1.0f - MathF.Sqrt(dist2) * invR;
                                            if (a > 0)
                                            {
                                                if (a > 1f) a = 1f;
                                                byte alpha = (byte)(a * 255);
                                                // Channels come from the tables. The fallback
                                                // computes SnowColor times alpha directly and gives
                                                // the same truncated values.
                                                byte rC = _premultipliedR?[alpha]?[0] ?? (byte)Math.Min(255, SnowColor.R * alpha);
                                                byte gC = _premultipliedG?[alpha]?[0] ?? (byte)Math.Min(255, SnowColor.G * alpha);
                                                byte bC = _premultipliedB?[alpha]?[0] ?? (byte)Math.Min(255, SnowColor.B * alpha);
                                                // 保留最不透明像素
                                                byte curA = stuck[rowIdx + 3];
                                                // Overlapping stamps keep the highest alpha per
                                                // pixel, so repeated flakes never get brighter than
                                                // a single disc.
                                                if (alpha > curA)
                                                {
                                                    stuck[rowIdx + 3] = alpha;
                                                    stuck[rowIdx + 2] = rC;
                                                    stuck[rowIdx + 1] = gC;
                                                    stuck[rowIdx + 0] = bC;
                                                    // A pixel that still has alpha is already listed.
                                                    if (curA == 0) _activePixelIndices.Add(rowIdx);
                                                }
                                            }
                                        }
                                        x0++;
                                        rowIdx += 4;
                                    }
                                }
                                // Set only when a stamp was written, meaning the stuck array
                                // exists.
                                anyStuck = true;
                            }
                        }
                    }
                }
                _particles[w++] = particle; // 保留
            }
            if (w < count) _particles.RemoveRange(w, count - w);
            if (anyStuck)
            {
                // The GPU copy is now stale; disposing it makes EnsureStuckBitmap upload the array
                // again on the next Render.
                _stuckBitmap?.Dispose(); _stuckBitmap = null; // 像素陣列更改 - 強制下一幀重建並上傳
            }
            // 讓 stuck pixels 慢慢淡化
            if (stuck != null && bw > 0 && bh > 0)
            {
                // 淡化雪花：根據要求的 lifetime (秒) 計算線性 alpha 遞減步長
                float lifetime = Math.Max(0.001f, Settings.SnowSettings.ParticleLifetime);
                // A linear fade that takes a full-alpha pixel to zero in about one
                // ParticleLifetime. For example, dt 0.016 and lifetime 2 give ceil(2.04)=3 per
                // update.
                int fadeStep = (int)Math.Ceiling(255f * dt / lifetime);
                if (fadeStep > 0)
                {
                    bool anyChange = false;
                    // Visits only the listed pixel offsets instead of the whole screen.
                    if (_activePixelIndices != null && _activePixelIndices.Count > 0)
                    {
                        // 優化：稀疏列表遍歷 (O(active_snow_count))
                        for (int j = _activePixelIndices.Count - 1; j >= 0; j--)
                        {
                            // Walking backwards lets RemoveAt run without skipping the next entry.
                            int idx = _activePixelIndices[j];
                            // Offsets that do not fit the current array are removed from the list.
                            if (idx < 0 || idx + 3 >= stuck.Length)
                            {
                                _activePixelIndices.RemoveAt(j);
                                continue;
                            }
                            
                            byte a = stuck[idx + 3];
                            if (a == 0)
                            {
                                _activePixelIndices.RemoveAt(j);
                                continue;
                            }
                            
                            int nextA = a - fadeStep;
                            if (nextA <= 0)
                            {
                                // Zero in every channel is transparent in premultiplied form, so
                                // the pixel is also removed from the list.
                                stuck[idx + 3] = 0;
                                stuck[idx + 2] = 0;
                                stuck[idx + 1] = 0;
                                stuck[idx + 0] = 0;
                                _activePixelIndices.RemoveAt(j);
                                anyChange = true;
                            }
                            else
                            {
                                // The colour channels are recomputed from the new alpha so the
                                // pixel stays premultiplied.
                                byte amod = (byte)nextA;
                                stuck[idx + 3] = amod;
                                stuck[idx + 2] = _premultipliedR?[amod]?[0] ?? (byte)Math.Min(255, SnowColor.R * amod);
                                stuck[idx + 1] = _premultipliedG?[amod]?[0] ?? (byte)Math.Min(255, SnowColor.G * amod);
                                stuck[idx + 0] = _premultipliedB?[amod]?[0] ?? (byte)Math.Min(255, SnowColor.B * amod);
                                anyChange = true;
                            }
                        }
                    }
                    else
                    {
                        // 降級路徑：稀疏索引列表為空時掃描整個陣列並重建列表
                        int count2 = stuck.Length;
                        // Runs when the list is empty. It fades every nonzero pixel and lists each
                        // survivor, so later updates can take the sparse path.
                        for (int i = 0; i < count2; i += 4)
                        {
                            byte a = stuck[i + 3];
                            if (a == 0) continue;
                            int nextA = a - fadeStep;
                            if (nextA <= 0)
                            {
                                stuck[i + 3] = 0; stuck[i + 2] = 0; stuck[i + 1] = 0; stuck[i + 0] = 0;
                                anyChange = true;
                            }
                            else
                            {
                                byte amod = (byte)nextA;
                                stuck[i + 3] = amod;
                                stuck[i + 2] = (byte)Math.Min(255, SnowColor.R * amod);
                                stuck[i + 1] = (byte)Math.Min(255, SnowColor.G * amod);
                                stuck[i + 0] = (byte)Math.Min(255, SnowColor.B * amod);
                                anyChange = true;
                                _activePixelIndices?.Add(i);
                            }
                        }
                    }

                    // 當 pixel data 改變時強制下一個 Render 重新創建 GPU bitmap
                    if (anyChange)
                    {
                        // Any faded pixel invalidates the GPU copy, so while stuck snow is visible
                        // the bitmap is rebuilt after every Update.
                        _stuckBitmap?.Dispose(); _stuckBitmap = null;
                    }
                }
            }
        }
        /// <summary>
        /// Must run for sticking to work, since it records the overlay size and refreshes the
        /// capture before drawing.
        /// </summary>
        public void Render(SD2.DeviceContext context, SD2.SolidColorBrush brush)
        {
            var pixSize = context.PixelSize;
            _overlayW = pixSize.Width;
            _overlayH = pixSize.Height;

            // 刷新螢幕背景
            RefreshBackgroundIfNeeded(context);

            // 更新積雪層/Direct2D cache
            EnsureStuckBitmap(context);

            // 先繪製被卡住的雪花（在底部）
            if (_stuckBitmap != null)
            {
                // The bitmap has the capture's size but is stretched onto the overlay's pixel
                // size; nearest-neighbour sampling keeps pixel edges hard.
                var dest = new RawRectangleF(0, 0, _overlayW, _overlayH);
                context.DrawBitmap(_stuckBitmap, dest, 1.0f, SD2.BitmapInterpolationMode.NearestNeighbor);
            }

            // 在雪花層之上繪製粒子
            var savedColor = brush.Color;
            // The caller's brush colour is restored in finally, even if a draw call throws.
            try
            {
                foreach (var p in _particles)
                {
                    float age = (float)(_globalTime - p.Birth);
                    // t falls from 1 at birth to 0 at the end of the lifetime; a stuck flake
                    // restarts at 1 when it sticks.
                    float t = Math.Clamp(1 - age / p.Lifetime, 0f, 1f); // feathering

                    RawColor4 baseColor = p.Color;
                    float alpha = baseColor.A * t;
                    var color = new RawColor4(baseColor.R, baseColor.G, baseColor.B, alpha);
                    brush.Color = color;

                    // The radius shrinks with sqrt(t): at t=0.25 a flake is drawn at half its Size
                    // and a quarter of its alpha.
                    float size = p.Size * MathF.Sqrt(Math.Max(0.001f, t));
                    size = Math.Min(size, p.Size * 1.6f); // cap to avoid oversized particles
                    var ellipse = new SD2.Ellipse(new RawVector2(p.Pos.X, p.Pos.Y), size, size);
                    context.FillEllipse(ellipse, brush);
                }
            }
            finally
            {
                brush.Color = savedColor;
            }
        }

        /// <summary>
        /// Captures the whole virtual screen across all monitors with GDI+ when there is no capture
        /// yet or the interval has passed. Capture errors are swallowed and the previous capture is
        /// kept.
        /// </summary>
        private void RefreshBackgroundIfNeeded(SD2.DeviceContext context)
        {
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            if (_bgCache == null || (now - _lastBgCaptureTime) * 1000.0 >= _backgroundRefreshIntervalMs)
            {
                _lastBgCaptureTime = now;
                try
                {
                    var vs = SystemInformation.VirtualScreen;
                    using var bmp = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(vs.Left, vs.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
                    _bgW = bmp.Width; _bgH = bmp.Height;
                    // 讀取 pixels into BGRA array
                    var arr = new byte[_bgW * _bgH * 4];
                    // In a 32bpp bitmap each row is width*4 bytes, so a single Marshal.Copy fills
                    // the whole BGRA array.
                    var bdlock = bmp.LockBits(new Rectangle(0,0,bmp.Width,bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try { System.Runtime.InteropServices.Marshal.Copy(bdlock.Scan0, arr, 0, arr.Length); }
                    finally { bmp.UnlockBits(bdlock); }
                    // The cache is replaced only once the copy is complete.
                    _bgCache = arr;
                    // Ensure stuck layer has matching dimension
                    if (_stuckPixels == null || _stuckPixels.Length != (_bgW * _bgH * 4))
                    {
                        // The stuck layer is reallocated only when the capture size changes, so
                        // snow survives recaptures of the same size. The index list is cleared
                        // because its offsets belonged to the old array.
                        _stuckPixels = new byte[_bgW * _bgH * 4];
                        _activePixelIndices?.Clear(); // 重建列表 (尺寸改變)
                    }
                    // discard existing GPU bitmap so it will be rebuilt if needed
                    _stuckBitmap?.Dispose(); _stuckBitmap = null;
                }
                catch { /* ignore capture errors */ }
            }
        }

        /// <summary>
        /// Returns early while a bitmap is cached or before the first capture. Otherwise it creates
        /// a premultiplied BGRA bitmap matching the array's layout and uploads the array with a row
        /// pitch of width*4, keeping the array pinned during the native copy.
        /// </summary>
        private void EnsureStuckBitmap(SD2.DeviceContext context)
        {
            if (_stuckBitmap != null) return; // cached
            if (_stuckPixels == null) return;
            if (_bgW <= 0 || _bgH <= 0) return;
            var size = new SharpDX.Size2(_bgW, _bgH);
            var props = new SD2.BitmapProperties(new SD2.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SD2.AlphaMode.Premultiplied));
            _stuckBitmap = new SD2.Bitmap(context, size, props);
            // copy current stuck pixels into GPU bitmap
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(_stuckPixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                _stuckBitmap.CopyFromMemory(handle.AddrOfPinnedObject(), _bgW * 4);
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Releases only this instance's handler and GPU bitmap; the static capture and stuck array
        /// remain in place.
        /// </summary>
        public void Dispose()
        {
            Settings.SnowSettings.SettingsChanged -= OnSettingsChanged;
            _stuckBitmap?.Dispose();
        }

        // 單一雪花粒子
        private struct Particle
        {
            /// <summary>
            /// Overlay pixel coordinates, which are also used as capture pixel coordinates.
            /// </summary>
            public RawVector2 Pos;
            public RawVector2 Vel;
            /// <summary>
            /// Measured on the _globalTime clock, in seconds.
            /// </summary>
            public float Birth;
            public float Lifetime;
            /// <summary>
            /// Radius in pixels, used for drawing, bounds clamping and the stamp size.
            /// </summary>
            public float Size;
            public RawColor4 Color;
            public bool Stuck;
        }
    }
}
