/*
 * Records cursor positions as a capped, fading list of points and draws them as a smoothed tapered
 * ribbon or as a chain of rough ink-stamp polygons, plus small side particles. AddPoint ignores
 * moves shorter than MinDistance, updates a smoothed speed and may spawn particles. Update ages
 * points and particles by a fixed 16 ms step and advances the cycling color. RenderPath builds
 * Catmull-Rom samples whose density depends on that speed, then fills shapes with the caller's
 * shared brush, setting its color before every fill. Points are kept oldest first, so index 0 is
 * the tail and the last point is the cursor end.
 */
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.Core.Effects;

internal sealed class TrailEffect : IDisposable
{
    /// <summary>
    /// Used to create a new PathGeometry for every ribbon fill and every ink stamp.
    /// </summary>
    private readonly Factory1 _factory;
    /// <summary>
    /// Oldest first: overflow is removed at index 0 and faded points anywhere, so the last entry is
    /// always the newest cursor position.
    /// </summary>
    private readonly List<TrailPoint> _points = new();
    private readonly List<Particle> _particles = new();
    private readonly Random _rng = new();
    /// <summary>
    /// Only accepted points update this, so short moves are measured from the last stored point and
    /// a slow drag still adds a point once its total travel reaches MinDistance.
    /// </summary>
    private RawVector2 _lastPosition;
    private bool _hasLastPosition;

    private const int MaxPoints = 200;
    private const float MinDistance = 2f;
    /// <summary>
    /// Fraction of the trail, counted from the newest end, where ThicknessProfile reaches full
    /// width.
    /// </summary>
    private const float PeakAt = 0.15f;
    /// <summary>
    /// Exponent of the taper from the peak down to the oldest end.
    /// </summary>
    private const float TailPow = 2.2f;

    public float ScreenScale { get; set; } = 1.0f;
    /// <summary>
    /// Exponentially smoothed speed in position units per second; BuildSmoothedSamples uses it to
    /// choose the sample density.
    /// </summary>
    public float CurrentSpeed { get; private set; }

    private double _lastPointTime = 0;
    public RawColor4 CurrentColor { get; private set; } = TrailSettings.LineColor;
    private float _hue = 0;
    /// <summary>
    /// Gives each point a fixed id; ink stamps hash it, so a stamp keeps its shape across frames
    /// even as indices shift when old points are removed.
    /// </summary>
    private int _pointCounter = 0;
    public bool IsDead => _points.Count == 0 && _particles.Count == 0;

    /// <summary>
    /// A value type: Update changes a copy and must store it back into the list.
    /// </summary>
    private struct Particle
    {
        public RawVector2 Position;
        public RawVector2 Velocity;
        public float Age;
        public float Life;
        public float Size;
        public float Alpha;
        public float Seed;
    }

    public TrailEffect(Factory1 factory)
    {
        _factory = factory;
    }

    public void AddPoint(RawVector2 position)
    {
        // Stopwatch ticks converted to seconds.
        double now = (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

        double dt = 0;
        float dx = 0, dy = 0, dist = 0;

        if (_hasLastPosition)
        {
            dt = now - _lastPointTime;
            // Two calls within one timer tick would give zero elapsed time, so the speed divisor
            // falls back to one 16 ms frame.
            if (dt <= 0) dt = 0.016;

            dx = position.X - _lastPosition.X;
            dy = position.Y - _lastPosition.Y;
            dist = (float)Math.Sqrt(dx * dx + dy * dy);

            // Returns before anything is stored, so neither the timestamp nor CurrentSpeed changes
            // for a rejected move.
            if (dist < MinDistance) return;

            float instantaneousSpeed = dist / (float)dt;
            // Example: CurrentSpeed 100 and a move of 10 in 0.01 s (1000/s) give 0.7*100 +
            // 0.3*1000 = 370.
            CurrentSpeed = CurrentSpeed * 0.7f + instantaneousSpeed * 0.3f;
        }

        _lastPointTime = now;
        _lastPosition = position;
        _hasLastPosition = true;

        float seed = (float)_rng.NextDouble();
        // Size factor spans 1 ± InkSizeVariation (0.2 gives 0.8 to 1.2); rotation spans ± π times
        // InkRotationVariation.
        float sizeFactor = 1f + ((float)_rng.NextDouble() - 0.5f) * TrailSettings.InkSizeVariation * 2f;
        float stampRotation = ((float)_rng.NextDouble() - 0.5f) * (float)(Math.PI * 2) * TrailSettings.InkRotationVariation;

        // At least six noise entries, whatever InkEdgeDetail holds.
        int edgeDetail = Math.Max(6, TrailSettings.InkEdgeDetail);
        float[] edgeNoise = new float[edgeDetail];
        for (int i = 0; i < edgeDetail; i++)
        {
            edgeNoise[i] = PseudoRandom(seed * 37 + i * 0.17f, i * 91.3f, i * 0.271f);
        }

        _points.Add(new TrailPoint
        {
            Position = position,
            Alpha = 1f,
            Age = 0f,
            Seed = seed,
            StampSizeFactor = sizeFactor,
            StampRotation = stampRotation,
            StampEdgeNoise = edgeNoise,
            PointId = _pointCounter++
        });

        // For the first point dist is still 0, so the dist test keeps it from spawning particles;
        // _hasLastPosition has already been set above.
        if (TrailSettings.SideParticlesEnabled && _hasLastPosition && dist > 0.5f)
        {
            RawVector2 dir = Normalize(new RawVector2(dx, dy));
            RawVector2 perp = new RawVector2(-dir.Y, dir.X);
            // Mean of min and max thickness; sets how far from the stroke particles appear.
            float thicknessBase = (TrailSettings.MinThickness + TrailSettings.MaxThickness) * 0.5f * ScreenScale;

            for (int p = 0; p < TrailSettings.ParticlesPerPoint; p++)
            {
                // Each attempt survives with probability ParticleSpawnChance, so ParticlesPerPoint
                // is only an upper bound.
                if (_rng.NextDouble() > TrailSettings.ParticleSpawnChance) continue;
                float side = _rng.Next(2) == 0 ? -1 : 1;
                // Sideways speed scales by 0.6 to 1.4; a forward part of 5 to 25 percent of it
                // along the motion makes particles drift with the stroke.
                float mag = 0.6f + (float)_rng.NextDouble() * 0.8f;
                float sideSpeed = TrailSettings.ParticleSpeed * mag;
                float forwardSpeed = sideSpeed * (0.05f + (float)_rng.NextDouble() * 0.2f);
                RawVector2 velocity = new RawVector2(
                    perp.X * sideSpeed * side + dir.X * forwardSpeed,
                    perp.Y * sideSpeed * side + dir.Y * forwardSpeed
                );
                // Life is 0.7 to 1.3 times ParticleLifeSeconds; size varies by ±
                // ParticleSizeVariation and follows ScreenScale.
                float life = TrailSettings.ParticleLifeSeconds * (0.7f + (float)_rng.NextDouble() * 0.6f);
                float baseSize = TrailSettings.ParticleSize *
                    (1f + ((float)_rng.NextDouble() - 0.5f) * 2f * TrailSettings.ParticleSizeVariation) *
                    ScreenScale;
                // Spawns 30 to 100 percent of the mean thickness off the path, on the side the
                // particle moves toward.
                float offsetMul = (0.3f + (float)_rng.NextDouble() * 0.7f) * thicknessBase;
                RawVector2 spawnPos = new RawVector2(
                    position.X + perp.X * offsetMul * side,
                    position.Y + perp.Y * offsetMul * side
                );
                _particles.Add(new Particle
                {
                    Position = spawnPos,
                    Velocity = velocity,
                    Age = 0f, Life = life, Size = baseSize, Alpha = 1f,
                    Seed = (float)_rng.NextDouble()
                });
            }
        }

        while (_points.Count > MaxPoints) _points.RemoveAt(0);
    }

    /// <summary>
    /// Advances by a fixed 0.016 s per call, not by wall-clock time, so fade and motion speed
    /// depend on how often this is called.
    /// </summary>
    public void Update()
    {
        const float dt = 0.016f;

        for (int i = _points.Count - 1; i >= 0; i--)
        {
            var p = _points[i];
            p.Age += dt;
            // Example: with LifeTimeSeconds 0.5, alpha is 0.008 after 31 calls and negative on the
            // 32nd, which removes the point. TrailPoint is a class, so editing p changes the
            // stored point.
            p.Alpha = 1f - (p.Age / TrailSettings.LifeTimeSeconds);
            if (p.Alpha <= 0f) _points.RemoveAt(i);
        }

        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Age += dt;
            // Expired particles are removed before they move or get an alpha.
            if (p.Age >= p.Life) { _particles.RemoveAt(i); continue; }

            p.Position = new RawVector2(p.Position.X + p.Velocity.X * dt, p.Position.Y + p.Velocity.Y * dt);
            // Drag of 0.98 per 1/60 s, applied as 0.98^(dt*60), about 0.981 per call.
            p.Velocity = new RawVector2(p.Velocity.X * (float)Math.Pow(0.98, dt * 60), p.Velocity.Y * (float)Math.Pow(0.98, dt * 60));
            p.Alpha = 1f - (p.Age / p.Life);
            _particles[i] = p;
        }

        UpdateColor(dt);
    }

    /// <summary>
    /// Without cycling, the color is copied from LineColor on every call, so a changed setting
    /// shows at the next update.
    /// </summary>
    private void UpdateColor(float dt)
    {
        if (!TrailSettings.EnableColorCycle)
        {
            CurrentColor = TrailSettings.LineColor;
            return;
        }

        _hue += TrailSettings.ColorCycleSpeed * dt;
        // Keeps the hue in the 0 to 1 range used by HsvToRgb.
        if (_hue > 1f) _hue -= 1f;

        float r, g, b;
        HsvToRgb(_hue, TrailSettings.ColorSaturation, TrailSettings.ColorValue, out r, out g, out b);
        CurrentColor = new RawColor4(r, g, b, 1f);
    }

    /// <summary>
    /// Six-sector HSV to RGB with h in turns, first wrapped into 0 to 1, negatives included.
    /// Example: h 0.25, s 1, v 1 gives sector 1 with f 0.5, so r = q = 0.5, g = 1, b = 0.
    /// </summary>
    private static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
    {
        h = (h % 1f + 1f) % 1f;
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
            // Covers sector 5.
            default: r = v; g = p; b = q; break;
        }
    }

    /// <summary>
    /// headT is 0 at the newest point and 1 at the oldest. Width is 0 at the cursor, rises linearly
    /// to 1 at PeakAt, then falls as 1 - t^TailPow to 0 at the tail. Example: headT 0.075 gives
    /// 0.5; headT 0.575 gives t = 0.5 and 1 - 0.5^2.2 ≈ 0.78.
    /// </summary>
    private float ThicknessProfile(float headT)
    {
        if (headT <= 0f) return 0f;
        if (headT < PeakAt) return headT / PeakAt;
        double t = (headT - PeakAt) / (double)(1 - PeakAt);
        return (float)(1 - Math.Pow(Math.Max(0, Math.Min(1, t)), TailPow));
    }

    public void RenderPath(DeviceContext context, SolidColorBrush brush,
        float thicknessScale, float alphaScale, RawColor4 baseColor)
    {
        // Nothing to draw: no segment and no particles.
        if (_points.Count < 2 && _particles.Count == 0) return;

        var samples = BuildSmoothedSamples();
        if (samples.Count < 2 && _particles.Count == 0) return;

        if (TrailSettings.InkBrushEnabled)
        {
            // Ink mode draws stamps instead of the ribbon and head dot; particles are still drawn
            // below.
            RenderInkBrush(context, brush, thicknessScale, alphaScale, baseColor, samples);
        }
        else
        {
            (var left, var right) = BuildRibbonFromSamples(samples, thicknessScale);

            if (left.Count >= 2 && right.Count >= 2)
            {
                // The outline runs along the left edge from tail to head, then back along the
                // right edge, and closes into one filled figure.
                using (var geom = new PathGeometry(_factory))
                using (var sink = geom.Open())
                {
                    sink.SetFillMode(FillMode.Winding);
                    for (int i = 0; i < left.Count; i++)
                    {
                        var point = left[i];
                        if (i == 0)
                        {
                            sink.BeginFigure(point, FigureBegin.Filled);
                        }
                        else
                        {
                            sink.AddLine(point);
                        }
                    }
                    for (int i = right.Count - 1; i >= 0; i--)
                    {
                        var point = right[i];
                        sink.AddLine(point);
                    }
                    sink.EndFigure(FigureEnd.Closed);
                    sink.Close();

                    // The whole ribbon uses the single alpha alphaScale; per-point fading only
                    // shows through the taper and through samples dropped when their alpha reaches
                    // zero.
                    brush.Color = new RawColor4(baseColor.R, baseColor.G, baseColor.B, alphaScale);
                    context.FillGeometry(geom, brush);
                }
            }

            // A default SamplePoint has Alpha 0, so the dot is skipped when there are no samples.
            var lastSample = samples.Count > 0 ? samples[^1] : new SamplePoint();
            if (samples.Count > 0 && lastSample.Alpha > 0f)
            {
                float alpha = lastSample.Alpha * alphaScale;
                if (alpha > 0)
                {
                    brush.Color = new RawColor4(baseColor.R, baseColor.G, baseColor.B, alpha);
                    // Dot of radius 1.5, scaled by ScreenScale, at the newest point.
                    var circle = new Ellipse(new RawVector2(lastSample.Position.X, lastSample.Position.Y), 1.5f * ScreenScale, 1.5f * ScreenScale);
                    context.FillEllipse(circle, brush);
                }
            }
        }

        if (_particles.Count > 0)
        {
            for (int i = 0; i < _particles.Count; i++)
            {
                var p = _particles[i];
                float alpha = p.Alpha * alphaScale;
                if (alpha <= 0f) continue;

                // Cycling particles take the live hue; otherwise they use the caller's color.
                var particleColor = TrailSettings.EnableColorCycle ? CurrentColor : baseColor;

                brush.Color = new RawColor4(particleColor.R, particleColor.G, particleColor.B, alpha);
                var circle = new Ellipse(new RawVector2(p.Position.X, p.Position.Y), p.Size, p.Size);
                context.FillEllipse(circle, brush);
            }
        }
    }

    private void RenderInkBrush(DeviceContext context, SolidColorBrush brush,
        float thicknessScale, float alphaScale, RawColor4 baseColor,
        List<SamplePoint> samples)
    {
        // Needs at least two points because the direction code reads _points[1].
        if (_points.Count < 2) return;

        float stampSpacing = TrailSettings.InkStampSpacing;

        float thicknessBase = (TrailSettings.MinThickness + TrailSettings.MaxThickness) * 0.5f * thicknessScale * ScreenScale;
        float minSpacing = Math.Max(1f, thicknessBase * 0.45f);
        // Example: min 2 and max 8 thickness at scale 1 give base 5 and minimum 2.25; an
        // InkStampSpacing of 6 halves to 3, so spacing is 3.
        stampSpacing = Math.Max(minSpacing, stampSpacing * 0.5f);

        for (int i = 0; i < _points.Count; i++)
        {
            var a = _points[i];
            if (a.Alpha <= 0f) continue;

            // For the last point b is the point itself, dist is 0 and the check below skips it, so
            // stamps come only from segments.
            var b = _points[Math.Min(i + 1, _points.Count - 1)];
            float dx = b.Position.X - a.Position.X;
            float dy = b.Position.Y - a.Position.Y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            if (dist < 0.001f) continue;

            // Example: a segment of 10 at spacing 3 gives 3 stamps at u 0, 1/3 and 2/3; u never
            // reaches 1, so the segment end is stamped by the next segment.
            int stamps = Math.Max(1, (int)(dist / stampSpacing));
            for (int s = 0; s < stamps; s++)
            {
                float u = (float)s / stamps;
                var p = new RawVector2(
                    a.Position.X + dx * u,
                    a.Position.Y + dy * u
                );

                float alpha = a.Alpha + (b.Alpha - a.Alpha) * u;
                if (alpha <= 0f) continue;

                int totalPoints = _points.Count;
                // Same head-to-tail scale as the smoothed samples: 0 at the newest point, 1 at the
                // oldest.
                float headT = 1f - ((i + u) / Math.Max(1, totalPoints - 1));
                float thicknessProfile = ThicknessProfile(headT);

                float thickness = (TrailSettings.MinThickness + thicknessProfile * (TrailSettings.MaxThickness - TrailSettings.MinThickness)) * thicknessScale * ScreenScale;
                if (thickness <= 0.05f) continue;

                // Derived from PointId and the stamp index rather than _rng, so the same stamp
                // gets the same size, rotation and edge every frame.
                float stampSeed = a.PointId + s * 0.123f;

                float sizeHash = PseudoRandom(stampSeed * 12.37f, 1f, 1.37f);
                float sizeFactor = 1f + (sizeHash - 0.5f) * TrailSettings.InkSizeVariation * 2f;
                float rotHash = PseudoRandom(stampSeed * 7.21f, 2f, 9.21f);
                float stampRotation = (rotHash - 0.5f) * (float)(Math.PI * 2) * TrailSettings.InkRotationVariation;

                float baseWeight = thickness * sizeFactor;

                RawVector2 dir;
                // End points use their single neighbouring segment; inner points average the
                // incoming segment with the segment that follows.
                if (i == 0)
                    dir = Normalize(new RawVector2(_points[1].Position.X - _points[0].Position.X, _points[1].Position.Y - _points[0].Position.Y));
                else if (i >= _points.Count - 1)
                    dir = Normalize(new RawVector2(_points[_points.Count - 1].Position.X - _points[_points.Count - 2].Position.X, _points[_points.Count - 1].Position.Y - _points[_points.Count - 2].Position.Y));
                else
                {
                    var dirBack = Normalize(new RawVector2(_points[i].Position.X - _points[i - 1].Position.X, _points[i].Position.Y - _points[i - 1].Position.Y));
                    var dirFwd = Normalize(new RawVector2(_points[Math.Min(i + 2, _points.Count - 1)].Position.X - _points[i + 1].Position.X, _points[Math.Min(i + 2, _points.Count - 1)].Position.Y - _points[i + 1].Position.Y));
                    dir = Normalize(new RawVector2((dirBack.X + dirFwd.X) * 0.5f, (dirBack.Y + dirFwd.Y) * 0.5f));
                }
                // Angle of motion, compared with each vertex angle for the smear.
                double motionAngle = Math.Atan2(dir.Y, dir.X);

                int edgeSteps = Math.Max(6, TrailSettings.InkEdgeDetail);
                using (var geom = new PathGeometry(_factory))
                using (var sink = geom.Open())
                {
                    sink.SetFillMode(FillMode.Winding);

                    const double TwoPi = Math.PI * 2.0;
                    float firstVx = 0f, firstVy = 0f;
                    for (int e = 0; e < edgeSteps; e++)
                    {
                        double angle = ((double)e / edgeSteps) * TwoPi + stampRotation;
                        float edgeSeed = PseudoRandom(stampSeed * 37f + (float)angle * 12.3f, e * 0.17f, 0.741f);
                        float edgeAmount = TrailSettings.InkEdgeRoughness;
                        // Stretches the stamp forward and squeezes it backward: InkSmearAmount 0.3
                        // gives 1.3 times the radius along the motion and 0.7 behind.
                        float motionMod = 1f + TrailSettings.InkSmearAmount * (float)Math.Cos(angle - motionAngle);
                        // Edge noise varies the radius by ± half of InkEdgeRoughness; 0.4 gives
                        // 0.8 to 1.2 times baseWeight.
                        float radius = baseWeight * (1f + (edgeSeed - 0.5f) * edgeAmount) * motionMod;
                        float vx = p.X + (float)(Math.Cos(angle) * radius);
                        float vy = p.Y + (float)(Math.Sin(angle) * radius);
                        if (e == 0)
                        {
                            sink.BeginFigure(new RawVector2(vx, vy), FigureBegin.Filled);
                            firstVx = vx;
                            firstVy = vy;
                        }
                        else
                        {
                            sink.AddLine(new RawVector2(vx, vy));
                        }
                    }
                    // Adds an explicit edge back to the first vertex before closing.
                    sink.AddLine(new RawVector2(firstVx, firstVy));
                    sink.EndFigure(FigureEnd.Closed);
                    sink.Close();

                    float stampAlpha = alpha * alphaScale * 0.98f;
                    brush.Color = new RawColor4(baseColor.R, baseColor.G, baseColor.B, stampAlpha);
                    context.FillGeometry(geom, brush);
                }
            }
        }
    }

    /// <summary>
    /// Sine hash: a fixed function of its three inputs that returns the fractional part, a value
    /// from 0 up to 1.
    /// </summary>
    private static float PseudoRandom(float x, float y, float seed)
    {
        double val = Math.Sin(x * 12.9898 + y * 78.233 + seed * 37.719) * 43758.5453;
        return (float)(val - Math.Floor(val));
    }

    /// <summary>
    /// Each segment gets a fixed number of Catmull-Rom samples at t = 0, 1/n and so on below 1,
    /// with alpha and seed interpolated between its two points.
    /// </summary>
    private List<SamplePoint> BuildSmoothedSamples()
    {
        var samples = new List<SamplePoint>();
        if (_points.Count < 2) return samples;

        int total = _points.Count;
        // Faster movement puts points farther apart, so the speed thresholds choose the
        // subdivisions, capped at SmoothingMaxSubdivisions. A count of 0 or less adds no samples
        // except the final point.
        int subdivisions = CurrentSpeed > TrailSettings.SmoothingSpeedThresholdFast ? TrailSettings.SmoothingSubdivisionsFast :
                          CurrentSpeed > TrailSettings.SmoothingSpeedThresholdMedium ? TrailSettings.SmoothingSubdivisionsMedium :
                          TrailSettings.SmoothingSubdivisionsSlow;
        if (subdivisions > TrailSettings.SmoothingMaxSubdivisions) subdivisions = TrailSettings.SmoothingMaxSubdivisions;

        for (int i = 0; i < total - 1; i++)
        {
            // At either end the missing neighbour repeats the end point, so the curve still passes
            // through every stored point.
            var p0 = _points[Math.Max(i - 1, 0)];
            var p1 = _points[i];
            var p2 = _points[i + 1];
            var p3 = _points[Math.Min(i + 2, total - 1)];

            for (int s = 0; s < subdivisions; s++)
            {
                float t = (float)s / subdivisions;
                var pos = CatmullRom(p0.Position, p1.Position, p2.Position, p3.Position, t);
                float alpha = p1.Alpha + (p2.Alpha - p1.Alpha) * t;
                // Faded samples are left out, so the ribbon shortens from the tail.
                if (alpha <= 0f) continue;

                float headT = 1f - (i + t) / (total - 1);

                float seed = p1.Seed + (p2.Seed - p1.Seed) * t;

                samples.Add(new SamplePoint
                {
                    Position = pos,
                    Alpha = alpha,
                    HeadT = headT,
                    Seed = seed
                });
            }
        }

        // The loop never reaches t = 1, so the newest point is added here with HeadT 0. Example: 3
        // points at 4 subdivisions give 8 samples plus this one, 9.
        var last = _points[^1];
        samples.Add(new SamplePoint { Position = last.Position, Alpha = last.Alpha, HeadT = 0f, Seed = last.Seed });
        return samples;
    }

    /// <summary>
    /// Uniform Catmull-Rom: t = 0 gives p1, t = 1 gives p2, and p0 and p3 shape the tangents.
    /// </summary>
    private RawVector2 CatmullRom(RawVector2 p0, RawVector2 p1, RawVector2 p2, RawVector2 p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;

        float x = 0.5f * (2f * p1.X + (-p0.X + p2.X) * t
                  + (2f * p0.X - 5f * p1.X + 4f * p2.X - p3.X) * t2
                  + (-p0.X + 3f * p1.X - 3f * p2.X + p3.X) * t3);

        float y = 0.5f * (2f * p1.Y + (-p0.Y + p2.Y) * t
                  + (2f * p0.Y - 5f * p1.Y + 4f * p2.Y - p3.Y) * t2
                  + (-p0.Y + 3f * p1.Y - 3f * p2.Y + p3.Y) * t3);

        return new RawVector2(x, y);
    }

    private (List<RawVector2> left, List<RawVector2> right) BuildRibbonFromSamples(List<SamplePoint> samples, float thicknessScale)
    {
        var left = new List<RawVector2>(samples.Count);
        var right = new List<RawVector2>(samples.Count);
        if (samples.Count < 2) return (left, right);

        for (int i = 0; i < samples.Count; i++)
        {
            var s = samples[i];
            // Both edges gain a point together or not at all, so left and right always have equal
            // length.
            if (s.Alpha <= 0f) continue;

            float thickness = ThicknessProfile(s.HeadT);
            float width = TrailSettings.MinThickness + thickness * (TrailSettings.MaxThickness - TrailSettings.MinThickness);
            width = width * thicknessScale * ScreenScale;
            // The newest sample has HeadT 0, so its width is MinThickness alone; if that is below
            // 0.05 after scaling, the ribbon ends at the previous sample.
            if (width < 0.05f) continue;
            float semiW = width * 0.5f;

            RawVector2 dir;
            if (i == 0)
            {
                dir = new RawVector2(samples[i + 1].Position.X - s.Position.X, samples[i + 1].Position.Y - s.Position.Y);
                dir = Normalize(dir);
            }
            else if (i == samples.Count - 1)
            {
                dir = new RawVector2(s.Position.X - samples[i - 1].Position.X, s.Position.Y - samples[i - 1].Position.Y);
                dir = Normalize(dir);
            }
            else
            {
                var dirB = Normalize(new RawVector2(s.Position.X - samples[i - 1].Position.X, s.Position.Y - samples[i - 1].Position.Y));
                var dirF = Normalize(new RawVector2(samples[i + 1].Position.X - s.Position.X, samples[i + 1].Position.Y - s.Position.Y));
                // Inner samples use the bisector of the incoming and outgoing unit directions,
                // which keeps the edge offsets even at bends.
                dir = Normalize(new RawVector2((dirB.X + dirF.X) * 0.5f, (dirB.Y + dirF.Y) * 0.5f));
            }

            // Left-hand perpendicular; the left edge is offset along it and the right edge against
            // it by half the width.
            RawVector2 normal = new RawVector2(-dir.Y, dir.X);
            RawVector2 offset = new RawVector2(normal.X * semiW, normal.Y * semiW);

            left.Add(new RawVector2(s.Position.X + offset.X, s.Position.Y + offset.Y));
            right.Add(new RawVector2(s.Position.X - offset.X, s.Position.Y - offset.Y));
        }

        return (left, right);
    }

    /// <summary>
    /// Near-zero vectors become (0, 1) instead of producing NaN; this happens for repeated
    /// positions or a zero forward segment.
    /// </summary>
    private RawVector2 Normalize(RawVector2 v)
    {
        float len = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
        if (len < 0.0001f) return new RawVector2(0, 1);
        return new RawVector2(v.X / len, v.Y / len);
    }

    /// <summary>
    /// One smoothed point. HeadT runs from 1 at the oldest point to 0 at the newest.
    /// </summary>
    private struct SamplePoint
    {
        public RawVector2 Position;
        public float Alpha;
        public float HeadT;
        public float Seed;
    }

    /// <summary>
    /// Holds nothing to release: each PathGeometry and sink is created and disposed within the
    /// render calls.
    /// </summary>
    public void Dispose() { }
}
