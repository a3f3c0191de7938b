/*
 * Simulates a smoke trail behind the pointer on a fixed 640×360 grid and draws it with Direct2D
 * circles. AddPoint turns pointer samples into emissions that add density, reset age and push
 * velocity around the matching grid cell. Update advances the color cycle and one simulation step:
 * vorticity, confinement force, diffusion with fading, then semi-Lagrangian advection. Render
 * draws every cell above a density threshold, sized and tinted by its age. Render also stores the
 * target's pixel size, which EmitSmoke uses to map screen positions to cells, so emissions before
 * the first Render assume 1920×1080.
 */
using System;
using System.Diagnostics;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects
{
    internal sealed class SmokeOverlayEffect : IMouseOverlayEffect
    {
        /// <summary>
        /// Wheel input has no effect on the smoke.
        /// </summary>
        public void OnWheelRotated(int notches) 
        { 
        }

        public RawColor4 CurrentColor { get; private set; } = TrailSettings.LineColor;
        /// <summary>
        /// True only when six seconds have passed since the last emission and the peak density has
        /// fallen below 0.001. The density check scans all 230,400 cells of the current buffer on
        /// each call.
        /// </summary>
        public bool IsDead => (Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency) - _lastEmissionTime > DeathTimeoutSeconds && MaxDensity() < DeadDensityThreshold;

        /// <summary>
        /// Measured in pixels per second and set on every AddPoint after the first, even when no
        /// smoke is emitted.
        /// </summary>
        public float CurrentSpeed { get; private set; }
        /// <summary>
        /// Multiplies both the emission radius in cells and the drawn particle size.
        /// </summary>
        public float ScreenScale { get; set; } = 1f;

        private RawVector2 _lastPos;
        private bool _hasLast;
        /// <summary>
        /// Used for the emission cooldown and as the time base for speed, so speed is measured from
        /// the last emission, not the last sample.
        /// </summary>
        private double _lastEmitTime;
        /// <summary>
        /// Stays 0 until the first Update, which then uses FallbackDt.
        /// </summary>
        private double _lastUpdateTime;
        /// <summary>
        /// Read by IsDead; set by the constructor and by every EmitSmoke.
        /// </summary>
        private double _lastEmissionTime;
        private float _globalTime;

        /// <summary>
        /// Double-buffered density; _useA selects which array holds the current state.
        /// </summary>
        private float[,] _densityA;
        private float[,] _densityB;
        /// <summary>
        /// Velocity in grid cells per second. Unlike density it is updated in place and not
        /// double-buffered.
        /// </summary>
        private (float dx, float dy)[,] _velocity;
        /// <summary>
        /// Seconds since a cell last received smoke; it advances only while the cell's density
        /// stays above the dead threshold.
        /// </summary>
        private float[,] _age;
        private float[,] _vorticity;
        private bool _useA = true;

        private const int GridWidth = 640;
        private const int GridHeight = 360;
        private readonly int _gridW = GridWidth;
        private readonly int _gridH = GridHeight;
        private int _screenW = 1920;
        private int _screenH = 1080;

        private float _hue;
        private const float DiffusionRate = 0.28f;
        private const float DissipationRate = 0.992f;
        private const float RiseSpeed = 0.000f;
        private const float AdvectionSpeed = 0.9f;

        private const float MinEmitDistance = 1.0f;
        private const float EmitCooldown = 0.012f;
        private const float EmissionStrengthBase = 0.35f;
        private const float EmissionStrengthMaxAdd = 0.65f;
        private const float EmissionSpeedScale = 0.0015f;
        private const float EmissionRadiusBase = 2.0f;

        private const double DeathTimeoutSeconds = 6.0;
        private const float DeadDensityThreshold = 0.001f;

        private const float FallbackDt = 0.016f;
        private const float MaxAllowedDt = 0.1f;

        private const float MaxSmokeAlpha = 0.95f;
        private const float DensityRenderThreshold = 0.005f;
        private const float InitialParticleSize = 0.2f;
        private const float FastGrowthTime = 0.15f;
        private const float BaseParticleSize = 4.0f;
        private const float MaxParticleGrowth = 16f;
        private const float SlowGrowthRate = 3.5f;
        private const float VorticityStrength = 0.8f;

        public SmokeOverlayEffect()
        {
            AllocateFields(_gridW, _gridH);
            // Starting the timeout here means IsDead turns true six seconds after construction if
            // no point is ever added.
            _lastEmissionTime = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }

        /// <summary>
        /// Fresh arrays start at zero density, velocity, age and vorticity.
        /// </summary>
        private void AllocateFields(int w, int h)
        {
            _densityA = new float[w, h];
            _densityB = new float[w, h];
            _velocity = new (float, float)[w, h];
            _age = new float[w, h];
            _vorticity = new float[w, h];
            _useA = true;
        }

        public void AddPoint(RawVector2 position)
        {
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

            // Later samples emit only after moving at least one pixel from the previous sample and
            // at least 12 ms since the last emission. Because _lastPos is updated on every call,
            // steady sub-pixel steps never emit.
            if (_hasLast)
            {
                float dx = position.X - _lastPos.X;
                float dy = position.Y - _lastPos.Y;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                // Floored at 0.1 ms so the speed division cannot divide by zero.
                double dt = Math.Max(1e-4, now - _lastEmitTime);

                CurrentSpeed = (float)(dist / dt);

                if (dist >= MinEmitDistance &&
                    (now - _lastEmitTime) >= EmitCooldown)
                {
                    _lastEmitTime = now;
                    EmitSmoke(position, CurrentSpeed, new RawVector2(dx / (float)dt, dy / (float)dt));
                }
            }
            else
            {
                _lastEmitTime = now;
                // The first sample always emits, with zero speed and no direction.
                EmitSmoke(position, 0f, new RawVector2(0, 0));
            }

            _lastPos = position;
            _hasLast = true;
        }

        private void EmitSmoke(RawVector2 pos, float speed, RawVector2 direction)
        {
            // Stronger emission at higher speed: at 200 px/s strength is 0.35 + 0.3 = 0.65; from
            // about 433 px/s on it is capped at 1.0.
            float strength = EmissionStrengthBase + Math.Min(EmissionStrengthMaxAdd,
                                 speed * EmissionSpeedScale);

            _lastEmissionTime = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

            // Example at 1920×1080: (960, 540) gives nx = ny = 0.5, so gx = (int)(0.5 × 639) = 319
            // and gy = 179. Positions off the screen make the loop ranges empty, so nothing is
            // written.
            float nx = pos.X / _screenW;
            float ny = pos.Y / _screenH;

            int gx = (int)(nx * (_gridW - 1));
            int gy = (int)(ny * (_gridH - 1));

            // With ScreenScale 1 the radius is 2 cells; any scale below 1 falls back to 1.
            int rad = Math.Max(1, (int)(EmissionRadiusBase * ScreenScale));
            float radSq = rad * rad;

            float[,] densityCurrent = _useA ? _densityA : _densityB;

            // Normalize direction
            float dirMag = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // A zero direction, as on the first sample, is left unnormalized and adds no velocity.
            if (dirMag > 0.001f)
            {
                direction.X /= dirMag;
                direction.Y /= dirMag;
            }

            // Only inner cells receive smoke: the simulation never steps the border, so density
            // left there would never fade.
            for (int dy = Math.Max(1, gy - rad); dy <= Math.Min(_gridH - 2, gy + rad); dy++)
            {
                int offY = dy - gy;
                for (int dx = Math.Max(1, gx - rad); dx <= Math.Min(_gridW - 2, gx + rad); dx++)
                {
                    float distSq = (dx - gx) * (dx - gx) + offY * offY;

                    if (distSq <= radSq)
                    {
                        // With radius 2 the centre gets falloff 1 and a cell at distance 2 gets
                        // exp(-4 / 3.2) ≈ 0.29.
                        float falloff = MathF.Exp(-distSq / (radSq * VorticityStrength));
                        densityCurrent[dx, dy] += strength * falloff;
                        _age[dx, dy] = 0f;

                        // Add velocity in movement direction
                        var (vx, vy) = _velocity[dx, dy];
                        // Example: at 1000 px/s the centre cell gains 20 cells per second, which
                        // moves its smoke about 0.29 cells per 16 ms step.
                        float influence = speed * 0.02f * falloff;
                        vx += direction.X * influence;
                        vy += direction.Y * influence;
                        _velocity[dx, dy] = (vx, vy);
                    }
                }
            }
        }

        public void Update()
        {
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : FallbackDt;

            // Out-of-range steps, such as a long stall, are replaced by 16 ms rather than clamped
            // to 100 ms.
            if (dt <= 0f || dt > MaxAllowedDt)
            {
                dt = FallbackDt;
            }

            _lastUpdateTime = now;
            _globalTime += dt;

            UpdateColorCycle(dt);
            StepSimulation(dt);
        }

        /// <summary>
        /// Density moves from the current buffer into the other one during diffusion and back
        /// during advection. The two swaps leave _useA unchanged, with the result in the buffer the
        /// step began with. Border cells are never written.
        /// </summary>
        private void StepSimulation(float dt)
        {
            int W = _gridW;
            int H = _gridH;

            ComputeVorticity();
            ApplyVorticityConfinement(dt);

            float[,] current = _useA ? _densityA : _densityB;
            float[,] next = _useA ? _densityB : _densityA;

            // Diffusion and dissipation
            for (int y = 1; y < H - 1; y++)
            {
                for (int x = 1; x < W - 1; x++)
                {
                    // Enhanced diffusion
                    float avg = (current[x - 1, y] + current[x + 1, y] +
                                current[x, y - 1] + current[x, y + 1]) * 0.25f;

                    // Example: a cell at 1 with empty neighbours becomes 1 + (0 - 1) × 0.28 =
                    // 0.72.
                    float diffused = current[x, y] + (avg - current[x, y]) * DiffusionRate;

                    // Age-based fadeout
                    float lifetimeFactor = 1f - MathF.Min(InitialParticleSize, _age[x, y] * 0.03f);

                    // Besides diffusion, every cell loses 0.8% per step.
                    next[x, y] = diffused * DissipationRate * lifetimeFactor;

                    // Update age for non-zero cells
                    if (next[x, y] > DeadDensityThreshold)
                    {
                        _age[x, y] += dt;
                    }
                }
            }

            _useA = !_useA;
            current = _useA ? _densityA : _densityB;
            next = _useA ? _densityB : _densityA;

            // Advection using semi-Lagrangian method
            for (int y = 1; y < H - 1; y++)
            {
                for (int x = 1; x < W - 1; x++)
                {
                    // Velocity was already changed by the confinement pass in this same step.
                    var (vx, vy) = _velocity[x, y];

                    // Backtrace position, kept on the grid so the interpolation weights stay in 0..1
                    float srcX = Math.Clamp(x - (vx * dt * AdvectionSpeed), 0, W - 1);
                    float srcY = Math.Clamp(y - (vy * dt * AdvectionSpeed), 0, H - 1);

                    // Get surrounding cells
                    int x0 = Math.Clamp((int)srcX, 0, W - 1);
                    // At the last column x1 equals x0 and tx is 0, so the missing neighbour gets
                    // no weight.
                    int x1 = Math.Clamp(x0 + 1, 0, W - 1);
                    int y0 = Math.Clamp((int)srcY, 0, H - 1);
                    int y1 = Math.Clamp(y0 + 1, 0, H - 1);

                    // Bilinear interpolation
                    float tx = srcX - x0;
                    float ty = srcY - y0;

                    float v00 = current[x0, y0];
                    float v10 = current[x1, y0];
                    float v01 = current[x0, y1];
                    float v11 = current[x1, y1];

                    float interpolated =
                        v00 * (1 - tx) * (1 - ty) +
                        v10 * tx * (1 - ty) +
                        v01 * (1 - tx) * ty +
                        v11 * tx * ty;

                    next[x, y] = interpolated;

                    // Damp velocity
                    _velocity[x, y].dx *= 0.92f;
                    _velocity[x, y].dy *= 0.92f;
                }
            }

            _useA = !_useA;
        }

        /// <summary>
        /// Central differences of the velocity field. Border cells of _vorticity are never written
        /// and stay 0.
        /// </summary>
        private void ComputeVorticity()
        {
            int W = _gridW;
            int H = _gridH;

            for (int y = 1; y < H - 1; y++)
            {
                for (int x = 1; x < W - 1; x++)
                {
                    // Calculate curl of velocity field (∇×v)
                    float dVy_dx = _velocity[x + 1, y].dy - _velocity[x - 1, y].dy;
                    float dVx_dy = _velocity[x, y + 1].dx - _velocity[x, y - 1].dx;

                    // Vorticity is the z-component of the curl
                    _vorticity[x, y] = 0.5f * (dVy_dx - dVx_dy);
                }
            }
        }

        /// <summary>
        /// Pushes velocity at right angles to the gradient of vorticity magnitude, scaled by the
        /// local vorticity, so existing swirls are reinforced. The loop stays two cells from the
        /// edge so each neighbour read is a computed cell.
        /// </summary>
        private void ApplyVorticityConfinement(float dt)
        {
            int W = _gridW;
            int H = _gridH;

            // Apply vorticity confinement force
            for (int y = 2; y < H - 2; y++)
            {
                for (int x = 2; x < W - 2; x++)
                {
                    float w00 = Math.Abs(_vorticity[x - 1, y]);
                    float w10 = Math.Abs(_vorticity[x + 1, y]);
                    float w01 = Math.Abs(_vorticity[x, y - 1]);
                    float w11 = Math.Abs(_vorticity[x, y + 1]);

                    // Calculate gradient of vorticity magnitude
                    float dw_dx = 0.5f * (w10 - w00);
                    float dw_dy = 0.5f * (w11 - w01);

                    // Normalize
                    float length = MathF.Sqrt(dw_dx * dw_dx + dw_dy * dw_dy) + 0.0001f;
                    dw_dx /= length;
                    dw_dy /= length;

                    float w = _vorticity[x, y];

                    // Apply force in direction perpendicular to gradient
                    _velocity[x, y].dx += dw_dy * w * VorticityStrength * dt;
                    _velocity[x, y].dy += -dw_dx * w * VorticityStrength * dt;
                }
            }
        }

        private void UpdateColorCycle(float dt)
        {
            // With cycling off the fixed color is reapplied each frame, so changes to the setting
            // take effect at once.
            if (!TrailSettings.EnableColorCycle)
            {
                CurrentColor = TrailSettings.LineColor;
                return;
            }

            _hue += TrailSettings.ColorCycleSpeed * dt;
            // Only one wrap per call; any value left outside 0..1 is brought back into range by
            // HsvToRgb.
            if (_hue > 1) _hue -= 1;

            HsvToRgb(_hue,
                     TrailSettings.ColorSaturation,
                     TrailSettings.ColorValue,
                     out float r, out float g, out float b);
            CurrentColor = new RawColor4(r, g, b, 1f);
        }

        private static void HsvToRgb(float h, float s, float v,
                                    out float r, out float g, out float b)
        {
            // Brings any hue into [0, 1): -0.25 becomes 0.75 and 1.0 becomes 0. With h = 0.5, s =
            // 1 the sector is 3 and the result is (0, v, v).
            h = (h % 1 + 1) % 1;
            int i = (int)(h * 6);
            float f = h * 6 - i;
            float p = v * (1 - s);
            float q = v * (1 - f * s);
            float t = v * (1 - (1 - f) * s);

            switch (i % 6)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
        }

        /// <summary>
        /// The brush color is changed for every drawn circle and is left at the last one when
        /// Render returns.
        /// </summary>
        public void Render(DeviceContext context, SolidColorBrush brush)
        {
            var size = context.PixelSize;
            _screenW = size.Width;
            _screenH = size.Height;

            float[,] cur = _useA ? _densityA : _densityB;

            // Base color from color cycle or fixed setting
            var baseColor = CurrentColor;

            for (int gy = 0; gy < _gridH; gy++)
            {
                // Grid row 0 maps to the top edge and row 359 to the bottom edge of the target.
                float y = gy / (float)(_gridH - 1) * _screenH;
                for (int gx = 0; gx < _gridW; gx++)
                {
                    float d = cur[gx, gy];
                    if (d < DensityRenderThreshold) continue;

                    float x = gx / (float)(_gridW - 1) * _screenW;
                    float age = _age[gx, gy];
                    // Reaches 1 at three seconds of age; it drives both the alpha reduction and
                    // the blend toward grey.
                    float ageFactor = Math.Min(1.0f, age / 3.0f);

                    // Enhanced fade-in effect
                    float fadeIn = 1f;
                    if (age < FastGrowthTime)
                    {
                        // Example: at age 0.075 s, t = 0.5 and the fade-in is 0.25.
                        float t = age / FastGrowthTime;
                        fadeIn = t * t; // Quadratic falloff for smoother appearance
                    }

                    // Sharper alpha attenuation
                    float alpha = Math.Clamp(
                        d * TrailSettings.Opacity * (1.3f - ageFactor * 0.5f) * fadeIn,
                        0f, MaxSmokeAlpha * TrailSettings.Opacity);

                    // Color blend to white over time
                    float whiteMix = ageFactor * EmissionStrengthMaxAdd;
                    float white = 0.5f;

                    float r = baseColor.R * (1 - whiteMix) + white * whiteMix;
                    float g = baseColor.G * (1 - whiteMix) + white * whiteMix;
                    float b = baseColor.B * (1 - whiteMix) + white * whiteMix;

                    brush.Color = new RawColor4(r, g, b, alpha);

                    // Smaller, more defined particles
                    float pSize;

                    // Rapid growth in first 0.15s then heavy slowdown
                    if (age < FastGrowthTime)
                    {
                        // Super fast initial growth (0.2→4px in 0.15s)
                        float t = age / FastGrowthTime;
                        // Smoothstep takes the radius from 0.2 to 4 over the first 0.15 s.
                        t = t * t * (3 - 2 * t); // Smoothstep for nice acceleration
                        pSize = (InitialParticleSize + (BaseParticleSize - InitialParticleSize) * t);
                    }
                    else
                    {
                        // Extremely slow growth after 0.15s
                        float remainingTime = age - FastGrowthTime;
                        float sizeIncrease = remainingTime * SlowGrowthRate;
                        // Grows 3.5 per second after that and reaches the cap of 16 at about 3.6 s
                        // of age.
                        pSize = BaseParticleSize + sizeIncrease;

                        // Cap the maximum size
                        pSize = Math.Min(pSize, MaxParticleGrowth);
                    }

                    // Slight variation in size based on density
                    pSize *= ScreenScale * (0.75f + d * 0.45f);

                    // Render main particle with better clarity
                    var position = new RawVector2(x, y);
                    // Both radii are pSize, so the drawn circle is 2 × pSize across.
                    var ellipse = new Ellipse(position, pSize, pSize);
                    context.FillEllipse(ellipse, brush);

                    // Add small bright highlight for denser areas (core of smoke)
                    if (d > 0.3f && age < 1.2f)
                    {
                        // The core starts at 1.3 times the particle alpha and drops to 1.0× at age
                        // 1 s.
                        float coreBrightness = alpha * Math.Min(1.3f, 1.6f - age * 0.6f);
                        brush.Color = new RawColor4(r, g, b, coreBrightness);

                        float coreSize = pSize * 0.5f;
                        var coreEllipse = new Ellipse(position, coreSize, coreSize);
                        context.FillEllipse(coreEllipse, brush);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the whole current buffer, border cells included.
        /// </summary>
        private float MaxDensity()
        {
            float[,] cur = _useA ? _densityA : _densityB;
            float max = 0f;
            for (int y = 0; y < _gridH; y++)
                for (int x = 0; x < _gridW; x++)
                    if (cur[x, y] > max)
                        max = cur[x, y];
            return max;
        }

        /// <summary>
        /// The effect keeps no reference to the context or brush passed to Render, so there is
        /// nothing to release.
        /// </summary>
        public void Dispose() { }
    }
}
