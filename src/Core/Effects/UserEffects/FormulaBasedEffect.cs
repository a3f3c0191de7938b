/*
 * Runs a particle system whose spawning, motion, color and shape come from an EffectDefinition's
 * formula strings. AddPoint spawns particles at each cursor sample, Update ages, moves and
 * recolors them, and Render draws them with one shared brush; all three work on the same particle
 * list, the last cursor position and one FormulaEvaluator whose named variables are set just
 * before each formula is evaluated. Render records the target's pixel size, which AddPoint and
 * bouncing use for bounds, so those checks are skipped until the first Render. When built with a
 * file path, AddPoint and Update both poll that file and swap in a reloaded definition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.Core.Effects.UserEffects
{
    /// <summary>
    /// Particle overlay for a formula-based effect definition. Evaluates the definition's
    /// formulas each frame and renders simple Direct2D primitives around the cursor.
    /// </summary>
    internal sealed class FormulaBasedEffect : IMouseOverlayEffect
    {
        /// <summary>
        /// A mutable struct stored by value in _particles, so Update must copy an element out,
        /// change it and assign it back for the change to stick.
        /// </summary>
        private struct FormulaParticle
        {
            public RawVector2 Position;
            public RawVector2 Velocity;
            /// <summary>
            /// Seconds on the Stopwatch clock, the same scale as now in AddPoint and Update, so now
            /// minus Birth gives the age.
            /// </summary>
            public double Birth;
            public float Lifetime;
            /// <summary>
            /// Size is rewritten on every Update from SizeOverLife, while InitialSize keeps the
            /// spawn value that formulas read as size.
            /// </summary>
            public float Size;
            public float InitialSize;
            /// <summary>
            /// Set at spawn from an RGB blend and replaced on every Update by the HSV color, so
            /// only a particle that has not yet been updated is drawn with its spawn color.
            /// </summary>
            public RawColor4 Color;
            /// <summary>
            /// A random value in [0, 1) fixed at spawn; it serves both as the color blend position
            /// and as the formula variable seed.
            /// </summary>
            public float ColorSeed;
            /// <summary>
            /// The cursor position at spawn, not the scattered spawn point; trajectory offsets are
            /// measured from it.
            /// </summary>
            public RawVector2 InitialPosition;
            public int Index;
            /// <summary>
            /// Spawn angle in radians; Streak drawing falls back to it when the particle is nearly
            /// still.
            /// </summary>
            public float Angle;
        }

        /// <summary>
        /// Live particles in spawn order: AddPoint appends, Update removes expired ones and
        /// rewrites the rest, and Render only reads them.
        /// </summary>
        private readonly List<FormulaParticle> _particles = new List<FormulaParticle>();
        private EffectDefinition _def;
        private readonly string _sourcePath;
        /// <summary>
        /// Written only by Update, though AddPoint reads it too, so AddPoint's dt is the time since
        /// the last Update, or 0.016 before the first one.
        /// </summary>
        private double _lastUpdateTime;
        /// <summary>
        /// The last cursor position that passed the bounds check; it is also the centre for vortex
        /// and attractor forces and the mouseX/mouseY that Update passes to formulas.
        /// </summary>
        private RawVector2 _lastPos;
        private bool _hasLast;
        /// <summary>
        /// Zero until the first Render copies the target's pixel size; while it is zero, AddPoint's
        /// bounds check, spawn clamping and bouncing are all skipped.
        /// </summary>
        private int _overlayW;
        private int _overlayH;
        /// <summary>
        /// One evaluator shared by spawning, updating, forces and bouncing; each formula sees
        /// whatever variables were set last before it runs.
        /// </summary>
        private FormulaEvaluator _evaluator = new FormulaEvaluator();
        /// <summary>
        /// MinValue makes any real file time count as newer, so a file that was missing or
        /// unreadable at construction is loaded on the first poll after it appears.
        /// </summary>
        private DateTime _lastWriteUtc = DateTime.MinValue;
        private readonly Random _rnd = new Random();

        // Speed of the mouse derived from consecutive AddPoint calls.
        public float CurrentSpeed { get; private set; }
        public RawColor4 CurrentColor { get; private set; }
        /// <summary>
        /// Falls back to normal when Appearance or BlendMode is null, and trims and lowercases the
        /// value so that, for example, ' Additive ' matches the additive branch in Render.
        /// </summary>
        public string CurrentBlendMode => (_def.Appearance?.BlendMode ?? "normal").Trim().ToLowerInvariant();

        /// <summary>
        /// Without a source path the effect never reloads, because TryReloadIfChanged returns at
        /// once.
        /// </summary>
        public FormulaBasedEffect(EffectDefinition def)
        {
            _def = def ?? throw new ArgumentNullException(nameof(def));
        }

        // Construct with the JSON path so the effect live-reloads when the effect file changes.
        public FormulaBasedEffect(EffectDefinition def, string sourcePath) : this(def)
        {
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                _sourcePath = sourcePath;
                // Recording the timestamp here stops the first poll from reloading a file that has
                // not changed since construction.
                try { if (System.IO.File.Exists(_sourcePath)) _lastWriteUtc = System.IO.File.GetLastWriteTimeUtc(_sourcePath); } catch { /* path unreadable, skip live-reload */ }
            }
        }

        // Scale for the overlay's screen dimensions (set by owner).
        private float _screenScale = 1f;
        /// <summary>
        /// Multiplies the burst offset radius and the streak length, and is passed to formulas as
        /// screenScale.
        /// </summary>
        public float ScreenScale { get => _screenScale; set => _screenScale = value; }

        // Called by mouse wheel from overlay (no-op).
        public void OnWheelRotated(int notches) { }

        // Poll the backing JSON and hot-reload the definition when it changes on disk.
        private void TryReloadIfChanged()
        {
            if (string.IsNullOrWhiteSpace(_sourcePath)) return;
            try
            {
                if (!System.IO.File.Exists(_sourcePath)) return;
                var wt = System.IO.File.GetLastWriteTimeUtc(_sourcePath);
                // Only a strictly newer timestamp reloads; an equal or older one keeps the current
                // definition.
                if (wt <= _lastWriteUtc) return;
                var def = EffectLoader.LoadFromFile(_sourcePath);
                // A null result leaves _lastWriteUtc unchanged, so the same file is tried again on
                // every later poll until it loads.
                if (def != null)
                {
                    _def = def;
                    // A fresh evaluator drops the old context; AddPoint and Update set their
                    // variables again before they evaluate anything.
                    _evaluator = new FormulaEvaluator();
                    _lastWriteUtc = wt;
                }
            }
            catch { /* keep previous definition on parse/IO error */ }
        }

        /// <summary>
        /// Spawns a batch of particles for one cursor sample and updates CurrentSpeed; a sample
        /// outside a known overlay size is dropped entirely and does not move _lastPos.
        /// </summary>
        public void AddPoint(RawVector2 position)
        {
            // Live-reload the effect if its JSON changed.
            TryReloadIfChanged();

            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // Only Update sets _lastUpdateTime, so this is the gap since the last Update, and the
            // speed below is the distance from the previous accepted sample divided by that gap.
            float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : 0.016f;

            // Skip spawns outside the overlay bounds.
            if (_overlayW > 0 && _overlayH > 0)
            {
                // Edges count as inside, so a point whose X equals the width is kept.
                if (position.X < 0 || position.Y < 0 || position.X > _overlayW || position.Y > _overlayH)
                    return;
            }

            if (_hasLast)
            {
                float vx = position.X - _lastPos.X;
                float vy = position.Y - _lastPos.Y;
                float dist = MathF.Sqrt(vx * vx + vy * vy);
                // The 0.0001 floor avoids dividing by zero; for example, 5 px over 0.016 s gives
                // 312.5 px/sec.
                float timeDelta = Math.Max(0.0001f, dt);
                CurrentSpeed = dist / timeDelta;
            }
            else
            {
                // The first accepted sample has no previous point, so speed starts at zero.
                CurrentSpeed = 0f;
            }
            _lastPos = position;
            _hasLast = true;

            // Provide evaluator with runtime context
            _evaluator.SetVariable("speed", CurrentSpeed);
            _evaluator.SetVariable("mouseX", position.X);
            _evaluator.SetVariable("mouseY", position.Y);
            _evaluator.SetVariable("screenScale", ScreenScale);

            // A null pattern means point; trimming and lowercasing let the burst and circle checks
            // ignore case and spaces.
            string emitKind = (_def.Emitter.Pattern ?? "point").Trim().ToLowerInvariant();
            int spawnCount;
            // Burst uses BurstCount as evaluated, truncated toward zero and floored at 0, so 2.9
            // gives 2 and -1 gives no particles; other patterns evaluate Rate and always spawn at
            // least one.
            if (emitKind == "burst")
            {
                spawnCount = (int)_evaluator.Evaluate(_def.Emitter.BurstCount);
                if (spawnCount < 0) spawnCount = 0;
            }
            else
            {
                spawnCount = Math.Max(1, (int)_evaluator.Evaluate(_def.Emitter.Rate));
            }

            // 6 px is used when BurstRadius is blank or its evaluation throws; a negative result
            // becomes 0, which keeps burst particles on the cursor.
            float burstRadiusPx = 6f;
            if (!string.IsNullOrWhiteSpace(_def.Emitter?.BurstRadius))
            {
                try { burstRadiusPx = MathF.Max(0f, _evaluator.Evaluate(_def.Emitter.BurstRadius)); }
                catch { burstRadiusPx = 6f; }
            }

            for (int k = 0; k < spawnCount; k++)
            {
                // Set before each particle's formulas so that angle, lifetime, size and velocity
                // can vary by index.
                _evaluator.SetVariable("particleIndex", k);

                float angleDeg;
                if (emitKind == "circle")
                {
                    // Even spacing plus up to 3 degrees of jitter either way; with 4 particles the
                    // directions are about 0, 90, 180 and 270 degrees.
                    angleDeg = (360f * k) / spawnCount + (float)(_rnd.NextDouble() * 6.0 - 3.0);
                }
                else
                {
                    angleDeg = _evaluator.Evaluate(_def.Particle.Angle);
                }
                float angleRad = angleDeg * MathF.PI / 180f;
                // Set in radians before Lifetime, Size and velocity are evaluated, so those
                // formulas can use the particle's direction.
                _evaluator.SetVariable("angle", angleRad);

                // Lifetime is floored at 0.01 s and size at 0.001; the velocity components are
                // used as evaluated, in pixels per second by the way Update integrates them.
                float life = Math.Max(0.01f, _evaluator.Evaluate(_def.Particle.Lifetime));
                float size = Math.Max(0.001f, _evaluator.Evaluate(_def.Particle.Size));
                float vx = _evaluator.Evaluate(_def.Particle.InitialVelocity.X);
                float vy = _evaluator.Evaluate(_def.Particle.InitialVelocity.Y);

                float seed = (float)_rnd.NextDouble();
                // The spawn color is a straight RGB blend at the seed position; Update later
                // replaces it with an HSV blend that uses the same seed.
                var color = LerpColor(_def.ParsedColorStart, _def.ParsedColorEnd, seed);

                var spawnPos = position;
                // A single particle spawns exactly on the cursor and gets no tilt; only batches of
                // two or more are scattered.
                if (spawnCount > 1)
                {
                    // Place each centre at cursor + random offset within BurstRadius
                    // (sqrt gives uniform disc area distribution). Scales with speed.
                    float offAngle = (float)(_rnd.NextDouble() * System.Math.PI * 2.0);
                    // The radius grows by 0.005 px per px/sec of speed and is capped at 60 before
                    // scaling. For example, radius 6 at speed 1000 gives 11, and at speed 12000
                    // the 66 is capped to 60. A radius of 0 or less stays 0 at any speed.
                    float offR = MathF.Min(burstRadiusPx <= 0f ? 0f : burstRadiusPx + CurrentSpeed * 0.005f, 60f) * ScreenScale;
                    if (offR > 0f)
                    {
                        float offDist = MathF.Sqrt((float)_rnd.NextDouble()) * offR;
                        spawnPos = new RawVector2(position.X + MathF.Cos(offAngle) * offDist,
                                                  position.Y + MathF.Sin(offAngle) * offDist);
                    }
                    // Clamping to the overlay keeps scattered spawns on screen when the cursor
                    // sits near an edge.
                    if (_overlayW > 0 && _overlayH > 0)
                    {
                        spawnPos.X = MathF.Max(0f, MathF.Min(spawnPos.X, _overlayW));
                        spawnPos.Y = MathF.Max(0f, MathF.Min(spawnPos.Y, _overlayH));
                    }
                }

                // Base velocity comes from the formula set.
                float vxAdj = vx;
                float vyAdj = vy;

                // Tilt each particle within a cone that widens with the particle count
                // and with mouse speed.
                if (spawnCount > 1)
                {
                    // The cone grows with batch size up to 1.5 rad, is scaled by 0.314, then
                    // widened by speed. For example, 10 particles give 0.4, then 0.1256 rad, and
                    // at 400 px/sec 0.2512 rad, about 14 degrees either way.
                    float coneHalfRad = MathF.Min(1.5f, 0.2f + spawnCount / 50f);
                    float maxTiltRad = coneHalfRad * 0.314f;
                    float tiltRad = maxTiltRad * (1.0f + CurrentSpeed * 0.0025f);
                    float tiltAngle = ((float)_rnd.NextDouble() - 0.5f) * 2f * tiltRad;
                    float cosT = MathF.Cos(tiltAngle);
                    float sinT = MathF.Sin(tiltAngle);
                    // A 2D rotation by tiltAngle, which turns the velocity without changing its
                    // length.
                    float rvx = vxAdj * cosT - vyAdj * sinT;
                    float rvy = vxAdj * sinT + vyAdj * cosT;
                    vxAdj = rvx;
                    vyAdj = rvy;
                }

                // Stores the cursor, not spawnPos, as InitialPosition, so trajectory offsets start
                // from the cursor.
                _particles.Add(new FormulaParticle
                {
                    Position = spawnPos,
                    Velocity = new RawVector2(vxAdj, vyAdj),
                    Birth = now,
                    Lifetime = life,
                    Size = size,
                    InitialSize = size,
                    Color = color,
                    ColorSeed = seed,
                    InitialPosition = position,
                    Index = k,
                    Angle = angleRad
                });
            }
        }

        /// <summary>
        /// Advances each particle by one frame: it drops expired ones, applies physics or a
        /// trajectory, then recomputes size, opacity and color. It is the only method that moves
        /// _lastUpdateTime.
        /// </summary>
        public void Update()
        {
            // Refresh the definition from disk when its JSON changed.
            TryReloadIfChanged();

            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : 0.016f;
            // A step of zero or less, or one over 0.1 s such as after a 0.25 s stall, is replaced
            // by 0.016 so that particles do not jump.
            if (dt <= 0 || dt > 0.1f) dt = 0.016f;
            _lastUpdateTime = now;

            // Hold raw expression strings; evaluator context is set per particle below.
            var gravityExpr = _def.Physics.Gravity;
            var dragExpr = _def.Physics.Drag;
            var sizeOverLife = _def.Appearance.SizeOverLife;
            var opacityOverLife = _def.Appearance.OpacityOverLife;

            // The start and end colors are converted once per frame rather than per particle,
            // since they do not change within the loop.
            float h1, s1, v1; RGBtoHSV(_def.ParsedColorStart, out h1, out s1, out v1);
            float h2, s2, v2; RGBtoHSV(_def.ParsedColorEnd, out h2, out s2, out v2);

            // Set base evaluator context; per-particle values are set inside the loop
            _evaluator.SetVariable("mouseX", _lastPos.X);
            // These use the last accepted cursor sample, so forces and formulas follow the cursor
            // even on frames with no new point.
            _evaluator.SetVariable("mouseY", _lastPos.Y);
            _evaluator.SetVariable("speed", CurrentSpeed);
            _evaluator.SetVariable("screenScale", ScreenScale);

            // The trajectory is active only when at least one offset formula is non-blank.
            bool useTrajectory = _def.Trajectory != null &&
                                 (!string.IsNullOrWhiteSpace(_def.Trajectory.OffsetX) || !string.IsNullOrWhiteSpace(_def.Trajectory.OffsetY));

            // Walking backwards lets RemoveAt drop an expired particle without skipping the next
            // one.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                float age = (float)(now - p.Birth);
                // Expired particles are removed before any formula runs, so the age passed to
                // formulas is always below the lifetime.
                if (age >= p.Lifetime)
                {
                    _particles.RemoveAt(i);
                    continue;
                }

                // Per-particle variables so formulas use correct per-particle values
                _evaluator.SetVariable("age", age);
                _evaluator.SetVariable("lifetime", p.Lifetime);
                _evaluator.SetVariable("x", p.Position.X);
                _evaluator.SetVariable("y", p.Position.Y);
                _evaluator.SetVariable("vx", p.Velocity.X);
                _evaluator.SetVariable("vy", p.Velocity.Y);
                // Formulas get the spawn size rather than last frame's result, so SizeOverLife
                // does not compound from frame to frame.
                _evaluator.SetVariable("size", p.InitialSize);
                _evaluator.SetVariable("dt", dt);
                _evaluator.SetVariable("particleIndex", p.Index);
                _evaluator.SetVariable("seed", p.ColorSeed);
                _evaluator.SetVariable("initialX", p.InitialPosition.X);
                _evaluator.SetVariable("initialY", p.InitialPosition.Y);
                _evaluator.SetVariable("initialAngle", p.Angle);

                // Override mode places the particle at its origin plus the offset and skips
                // gravity, drag, forces and bouncing; the velocity is left unchanged.
                if (useTrajectory && _def.Trajectory.UseAsOverride)
                {
                    float toX = _evaluator.Evaluate(_def.Trajectory.OffsetX);
                    float toY = _evaluator.Evaluate(_def.Trajectory.OffsetY);
                    p.Position = new RawVector2(p.InitialPosition.X + toX, p.InitialPosition.Y + toY);
                }
                else
                {
                    // Gravity and drag are evaluated per particle, so they can depend on age,
                    // position or index.
                    float gLocal = _evaluator.Evaluate(gravityExpr);
                    float dragLocal = _evaluator.Evaluate(dragExpr);

                    // Positive gravity increases Y velocity, which points down in screen pixels.
                    // With drag 0.98, velocity is multiplied by 0.98 at dt 1/60 and by 0.98
                    // squared, about 0.9604, at dt 1/30; a drag of 1 leaves it unchanged.
                    p.Velocity.Y += gLocal * dt;
                    // Drag is given per 60 Hz step; scale it to the frame time.
                    p.Velocity.X *= MathF.Pow(dragLocal, dt * 60.0f);
                    p.Velocity.Y *= MathF.Pow(dragLocal, dt * 60.0f);

                    // Forces act after gravity and drag and before position is integrated, so they
                    // affect this frame's movement.
                    foreach (var f in _def.Physics.Forces)
                    {
                        ApplyForce(ref p, f, dt);
                    }

                    // The position step uses the velocity already updated this frame.
                    p.Position.X += p.Velocity.X * dt;
                    p.Position.Y += p.Velocity.Y * dt;

                    // Bouncing runs after integration, and the additive trajectory offset is
                    // applied after it.
                    if (_def.Bouncing.Enabled)
                    {
                        ApplyBouncing(ref p);
                    }

                    if (useTrajectory && !_def.Trajectory.UseAsOverride)
                    {
                        float toX = _evaluator.Evaluate(_def.Trajectory.OffsetX);
                        float toY = _evaluator.Evaluate(_def.Trajectory.OffsetY);
                        // In additive mode the offset is added every frame on top of the
                        // accumulated position, whereas override mode recomputes the position from
                        // the origin.
                        p.Position.X += toX;
                        p.Position.Y += toY;
                    }
                }

                // Opacity and size over life
                float alpha = _evaluator.Evaluate(opacityOverLife);
                // The result becomes the new Size with no floor; Render skips any particle whose
                // size is 0 or less.
                float newSize = _evaluator.Evaluate(sizeOverLife);
                p.Size = newSize;

                // Color: HSV interpolation with seed offset + time-based shimmer (per-particle)
                float t = p.ColorSeed;
                // Hue is blended around the wheel the short way by the seed, while saturation and
                // value are blended linearly.
                float hue = LerpAngle(h1, h2, t);
                float sat = s1 + (s2 - s1) * t;
                float value = v1 + (v2 - v1) * t;

                // Time-based hue shimmer over particle lifetime
                float shimmer = 0.02f * MathF.Sin(age * 10f + t * MathF.PI * 2f);
                // The shimmer stays within 0.02 of the hue; adding 1 before the modulo keeps the
                // result in [0, 1) when a hue near 0 dips below zero.
                float finalHue = (hue + shimmer + 1.0f) % 1.0f;

                // Fade saturation and brightness as particle ages
                float normalizedAge = Math.Clamp(age / p.Lifetime, 0f, 1f);
                // By the end of its life a particle's saturation is scaled to 70% and its
                // brightness to 85%; at half its life they are 85% and 92.5%.
                float satDecay = 1.0f - (0.3f * normalizedAge); // Saturation decreases to 70%
                float valDecay = 1.0f - (0.15f * normalizedAge); // Brightness decreases to 85%

                // Alpha comes straight from OpacityOverLife and may fall outside 0 to 1; Render
                // clamps it.
                var rgb = HSVtoRGB(finalHue, sat * satDecay, value * valDecay, alpha);
                p.Color = rgb;

                // Writes the modified copy back; without this, every change made to the struct in
                // this pass would be lost.
                _particles[i] = p;
            }
        }

        /// <summary>
        /// Returns hue, saturation and value in 0 to 1 and ignores alpha; for example, pure green
        /// (0,1,0) gives h = 2/6, about 0.333, and magenta (1,0,1) takes the red branch and gives
        /// 5/6.
        /// </summary>
        private static void RGBtoHSV(RawColor4 c, out float h, out float s, out float v)
        {
            float r = c.R, g = c.G, b = c.B;
            float max = MathF.Max(r, MathF.Max(g, b));
            float min = MathF.Min(r, MathF.Min(g, b));
            v = max;
            float d = max - min;
            // Black gets zero saturation, and greys, where max equals min, get hue 0.
            s = max == 0 ? 0 : d / max;
            if (d == 0) { h = 0; return; }
            if (max == r)
            {
                // Adding 6 when green is below blue keeps the red-sector hue positive before the
                // division by 6.
                h = ((g - b) / d) + (g < b ? 6 : 0);
            }
            else if (max == g)
            {
                h = ((b - r) / d) + 2;
            }
            else
            {
                h = ((r - g) / d) + 4;
            }
            h = h / 6f;
        }

        private static RawColor4 HSVtoRGB(float h, float s, float v, float a)
        {
            // Wraps any hue, negative ones included, into [0, 1); for example, -0.25 becomes 0.75.
            h = (h % 1.0f + 1.0f) % 1.0f;
            float hi = MathF.Floor(h * 6.0f);
            float f = h * 6.0f - hi;
            float p = v * (1f - s);
            float q = v * (1f - f * s);
            float tt = v * (1f - (1f - f) * s);
            float r, g, b;
            // The modulo 6 maps a rounding case where hi equals 6 back to the red sector.
            switch ((int)hi % 6)
            {
                case 0: r = v; g = tt; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = tt; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = tt; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
            return new RawColor4(r, g, b, a);
        }

        /// <summary>
        /// Blends hues the short way round: a = 0.9 and b = 0.1 give diff 0.2, and t = 0.5 lands on
        /// 0.0 rather than 0.5.
        /// </summary>
        private static float LerpAngle(float a, float b, float t)
        {
            float diff = b - a;
            if (diff > 0.5f) diff -= 1f;
            if (diff < -0.5f) diff += 1f;
            return ((a + diff * t) % 1f + 1f) % 1f;
        }

        /// <summary>
        /// Adds one force's effect to the particle's velocity; the type is matched
        /// case-insensitively, and a null or unknown type does nothing.
        /// </summary>
        private void ApplyForce(ref FormulaParticle p, ForceDefinition force, float dt)
        {
            string ft = force.Type?.ToLowerInvariant() ?? string.Empty;
            if (ft == "vortex")
            {
                float strength = _evaluator.Evaluate(force.Strength);
                // The evaluated strength is also stored under strength in the evaluator.
                _evaluator.SetVariable("strength", strength);
                // The centre is the last cursor position plus the force's fixed offset, so the
                // field moves with the cursor.
                var cx = _lastPos.X + force.CenterOffset.X;
                var cy = _lastPos.Y + force.CenterOffset.Y;
                var dx = p.Position.X - cx;
                var dy = p.Position.Y - cy;
                var ang = MathF.Atan2(dy, dx);
                // Pushes at 90 degrees to the line from the centre, so particles swirl; the push
                // has the same size at every distance.
                p.Velocity.X += MathF.Cos(ang + MathF.PI / 2f) * strength * dt;
                p.Velocity.Y += MathF.Sin(ang + MathF.PI / 2f) * strength * dt;
            }
            else if (ft == "attractor")
            {
                float cx = _lastPos.X + force.CenterOffset.X;
                float cy = _lastPos.Y + force.CenterOffset.Y;
                float dx = cx - p.Position.X;
                float dy = cy - p.Position.Y;
                // Distance is floored at 1 to avoid dividing by zero at the centre; dividing by
                // distance turns dx into a unit direction, so the pull equals Strength at any
                // distance beyond 1 px.
                float dist = MathF.Max(1f, MathF.Sqrt(dx * dx + dy * dy));
                float strength = _evaluator.Evaluate(force.Strength) / dist;
                p.Velocity.X += dx * strength * dt;
                p.Velocity.Y += dy * strength * dt;
            }
            else if (ft == "wind")
            {
                // Wind pushes only along X.
                float strength = _evaluator.Evaluate(force.Strength);
                p.Velocity.X += strength * dt;
            }
        }

        /// <summary>
        /// Keeps a particle inside the overlay by its radius and reflects its velocity; it does
        /// nothing until Render has recorded a size.
        /// </summary>
        private void ApplyBouncing(ref FormulaParticle p)
        {
            if (_overlayW <= 0 || _overlayH <= 0) return;
            // Size here is last frame's SizeOverLife value, because Update sets the new size after
            // physics.
            float radius = p.Size;
            if (_def.Bouncing.Walls)
            {
                if (p.Position.X - radius < 0)
                {
                    p.Position.X = radius;
                    float bounce = _evaluator.Evaluate(_def.Bouncing.BounceFactor);
                    // Abs makes the X velocity point inward whatever its previous sign, then
                    // BounceFactor scales it; for example, -200 with a factor of 0.5 becomes 100.
                    p.Velocity.X = MathF.Abs(p.Velocity.X) * bounce;
                }
                else if (p.Position.X + radius > _overlayW)
                {
                    p.Position.X = _overlayW - radius;
                    float bounce = _evaluator.Evaluate(_def.Bouncing.BounceFactor);
                    p.Velocity.X = -MathF.Abs(p.Velocity.X) * bounce;
                }
            }
            if (_def.Bouncing.Floor)
            {
                // A floor hit also scales X velocity by Friction; the top edge is checked under
                // the same flag but reflects without friction.
                if (p.Position.Y + radius > _overlayH)
                {
                    p.Position.Y = _overlayH - radius;
                    float bounce = _evaluator.Evaluate(_def.Bouncing.BounceFactor);
                    float fr = _evaluator.Evaluate(_def.Bouncing.Friction);
                    p.Velocity.Y = -p.Velocity.Y * bounce;
                    p.Velocity.X = p.Velocity.X * fr;
                }
                else if (p.Position.Y - radius < 0)
                {
                    p.Position.Y = radius;
                    p.Velocity.Y = MathF.Abs(p.Velocity.Y) * _evaluator.Evaluate(_def.Bouncing.BounceFactor);
                }
            }
        }

        /// <summary>
        /// Draws each particle with the one brush passed in, changing its color per particle; the
        /// finally block restores the brush color even if drawing throws.
        /// </summary>
        public void Render(DeviceContext context, SolidColorBrush brush)
        {
            // Take the overlay size from the render target, and restore the shared brush's
            // original color once all particles are drawn.
            var targetSize = context.PixelSize;
            // These sizes drive AddPoint's bounds check and bouncing on later calls.
            _overlayW = targetSize.Width;
            _overlayH = targetSize.Height;

            RawColor4 savedColor = brush.Color;
            try
            {
            // Uses the same normalization as CurrentBlendMode; any value other than additive draws
            // the color as it is.
            var blendMode = (_def.Appearance?.BlendMode ?? "normal").Trim().ToLowerInvariant();

            foreach (var particle in _particles)
            {
                var baseColor = particle.Color;
                // Alpha from OpacityOverLife is clamped to 0 to 1 here.
                float alpha = MathF.Max(0f, MathF.Min(1f, baseColor.A));
                var finalColor = baseColor;
                finalColor.A = alpha;

                RawColor4 renderColor;
                if (blendMode == "additive")
                {
                    // Approximate additive blending by over-saturating the color; the alpha
                    // is kept so the particle still fades out over its lifetime.
                    float boost = 1.5f;
                    // For example, a channel of 0.4 becomes 0.6, and 0.8 is capped at 1.
                    renderColor = new RawColor4(
                        MathF.Min(1f, finalColor.R * boost),
                        MathF.Min(1f, finalColor.G * boost),
                        MathF.Min(1f, finalColor.B * boost),
                        MathF.Min(1f, finalColor.A));
                }
                else // "normal" / "alpha" / default
                {
                    renderColor = finalColor;
                }
                brush.Color = renderColor;

                var size = particle.Size;
                // The brush color is already set, but a particle whose size is zero or negative
                // draws nothing.
                if (size <= 0) continue;
                var shape = _def.Appearance.Shape;
                switch (shape)
                {
                    case ParticleShape.Circle:
                    {
                        // Ellipse takes radii, so a circle is 2 × size across, while a Square is
                        // size across.
                        var ellipse = new Ellipse(new RawVector2(particle.Position.X, particle.Position.Y), size, size);
                        context.FillEllipse(ellipse, brush);
                        break;
                    }
                    case ParticleShape.Streak:
                    {
                        // Streak oriented along the particle's live velocity.
                        float vvx = particle.Velocity.X;
                        float vvy = particle.Velocity.Y;
                        float vmag = MathF.Sqrt(vvx * vvx + vvy * vvy);
                        // Falls back to the spawn angle when speed is under 0.001, so a still
                        // particle keeps a defined direction.
                        float dx = vmag > 0.001f ? vvx / vmag : MathF.Cos(particle.Angle);
                        float dy = vmag > 0.001f ? vvy / vmag : MathF.Sin(particle.Angle);
                        // Velocity-driven length, clamped to a maximum.
                        const float streakLenMax = 60f;
                        // The length is at least twice the size and otherwise 0.02 of the speed,
                        // capped at 60 scaled; at scale 1, speed 1000 with size 5 gives 20 px, and
                        // speed 5000 gives 60.
                        float streakLen = MathF.Max(size * 2f, vmag * 0.02f * ScreenScale);
                        streakLen = MathF.Min(streakLen, streakLenMax * ScreenScale);
                        float tailX = particle.Position.X - dx * streakLen * 0.5f;
                        float tailY = particle.Position.Y - dy * streakLen * 0.5f;
                        float headX = particle.Position.X + dx * streakLen * 0.5f;
                        float headY = particle.Position.Y + dy * streakLen * 0.5f;
                        // Perpendicular (-dy, dx) for thickness
                        float px = -dy;
                        float py = dx;
                        // The half-width is at least 1 px, so thin streaks stay visible.
                        float half = System.Math.Max(1f, size * 0.5f);
                        var p1 = new RawVector2(tailX + px * half, tailY + py * half);
                        var p2 = new RawVector2(headX + px * half, headY + py * half);
                        var p3 = new RawVector2(headX - px * half, headY - py * half);
                        var p4 = new RawVector2(tailX - px * half, tailY - py * half);
                        // A new path geometry is built and disposed for each streak particle on
                        // every frame.
                        using (var geom = new PathGeometry(context.Factory))
                        {
                            using (var sink = geom.Open())
                            {
                                sink.BeginFigure(p1, FigureBegin.Filled);
                                sink.AddLine(p2);
                                sink.AddLine(p3);
                                sink.AddLine(p4);
                                sink.EndFigure(FigureEnd.Closed);
                                sink.Close();
                                context.FillGeometry(geom, brush);
                            }
                        }
                        break;
                    }
                    case ParticleShape.Square:
                    {
                        float half = size / 2f;
                        var rect = new RawRectangleF(particle.Position.X - half, particle.Position.Y - half,
                            particle.Position.X + half, particle.Position.Y + half);
                        context.FillRectangle(rect, brush);
                        break;
                    }
                    // Plus and Cross are drawn the same way, as one vertical and one horizontal
                    // bar.
                    case ParticleShape.Plus:
                    case ParticleShape.Cross:
                    {
                        float half = size / 2f;
                        // Bar thickness is 35% of the size, with a 1 px minimum.
                        float thick = System.Math.Max(1f, size * 0.35f);
                        var v = new RawRectangleF(particle.Position.X - thick / 2f, particle.Position.Y - half,
                            particle.Position.X + thick / 2f, particle.Position.Y + half);
                        context.FillRectangle(v, brush);
                        var h = new RawRectangleF(particle.Position.X - half, particle.Position.Y - thick / 2f,
                            particle.Position.X + half, particle.Position.Y + thick / 2f);
                        context.FillRectangle(h, brush);
                        break;
                    }
                    default:
                    {
                        // Unrecognized shapes are drawn as circles.
                        var ellipse = new Ellipse(new RawVector2(particle.Position.X, particle.Position.Y), size, size);
                        context.FillEllipse(ellipse, brush);
                        break;
                    }
                }
            }
            }
            finally
            {
                brush.Color = savedColor;
            }
        }

        /// <summary>
        /// A straight per-channel blend that includes alpha; t comes from the seed in [0, 1), so
        /// the result lies between the two colors.
        /// </summary>
        private static RawColor4 LerpColor(RawColor4 a, RawColor4 b, float t)
        {
            return new RawColor4(
                a.R + (b.R - a.R) * t,
                a.G + (b.G - a.G) * t,
                a.B + (b.B - a.B) * t,
                a.A + (b.A - a.A) * t);
        }

        /// <summary>
        /// True whenever no particle is alive, including before the first AddPoint and after all
        /// particles have expired.
        /// </summary>
        public bool IsDead => _particles.Count == 0;
    }
}
