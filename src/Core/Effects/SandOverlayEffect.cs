using System;
using System.Collections.Generic;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects;

/// <summary>
/// Sand grains are emitted at the pointer, fall under gravity, bounce inside the overlay bounds and
/// fade out. The effect reports dead once no grains are left.
/// </summary>
internal sealed class SandOverlayEffect : IMouseOverlayEffect
{
    // Simple physics constants – adjust to taste
    private const float AirDrag = 0.98f;      // air resistance (per frame)
    private double _globalTime = 0;

    // Keep track of cursor movement to estimate speed
    private RawVector2 _lastPos;
    private bool _hasLast;
    private double _lastAddTime;
    private double _lastUpdateTime;
    private int _overlayW;
    private int _overlayH;

    // Bouncing / attraction constants
    private const float BounceFactor = 0.35f;      // feel free to tweak
    private const float WallBounceFactor = 0.5f;
    private const float FloorFriction = 0.75f;

    private readonly List<Particle> _particles = new List<Particle>();
    private readonly Random _rnd = new Random();

    public bool IsDead => _particles.Count == 0;
    public float CurrentSpeed { get; private set; }

    public float ScreenScale { get; set; } = 1f;

    public void OnWheelRotated(int notches)
    {
    }

    // Colour of grains – warm tan
    private static readonly RawColor4 SandColor = new RawColor4(0.87f, 0.72f, 0.53f, 1f);
    public RawColor4 CurrentColor { get; private set; } = SandColor;

    public void AddPoint(RawVector2 position)
    {
        double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        // The first call has no previous timestamp, so it assumes one 60 Hz frame.
        float dt = _lastAddTime > 0 ? (float)(now - _lastAddTime) : 0.016f;

        // Bounds are 0 until the first Render, so culling waits until then.
        if (_overlayW > 0 && _overlayH > 0)
        {
            // Cull points strictly outside the physics overlay window's visible boundaries.
            if (position.X < 0 || position.Y < 0 || position.X > _overlayW || position.Y > _overlayH)
                return;
        }

        if (_hasLast)
        {
            var dx = position.X - _lastPos.X;
            var dy = position.Y - _lastPos.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            
            // The actual speed based on exact time elapsed since last local callback
            float safeDt = Math.Max(0.0001f, dt);
            CurrentSpeed = dist / safeDt;
        }
        else
        {
            CurrentSpeed = 0f;
        }
        _lastPos = position;
        _hasLast = true;
        _lastAddTime = now;

        // Number of new particles scales with speed
        int count = (int)Math.Max(1, Math.Round(Settings.SandSettings.EmitBase)) + (int)(CurrentSpeed * 0.02f);
        count = Math.Clamp(count, 1, 40);

        for (int i = 0; i < count; i++)
        {
            // Angle spread ±54° around the vertical axis
            float angle = (float)((_rnd.NextDouble() - 0.5) * Math.PI * 0.6); // -54°  → +54°
            // Speed scales with ScreenScale plus 0.5, so at scale 1 the range is 75 to 450 px/s.
            float speed = (float)(50 + _rnd.NextDouble() * 250) * (0.5f + ScreenScale); // pixels / sec
            float vx = MathF.Sin(angle) * speed;
            float vy = MathF.Cos(angle) * speed * 0.6f;
            // Positive y is downward in screen space, so this push sends grains further down
            // rather than up.
            float vyUp = vy + 50f;           // extra vertical push

            var p = new Particle
            {
                Pos = position,
                Vel = new RawVector2(vx, vyUp),
                Birth = (float)_globalTime,
                Lifetime = Settings.SandSettings.ParticleLifetime,
                Size = (float)(1 + _rnd.NextDouble() * 2.5) * ScreenScale * Settings.SandSettings.ParticleSize,
                Color = SandColor
            };
            _particles.Add(p);
        }
    }

    public void Update()
    {
        double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        float dt = _lastUpdateTime > 0 ? (float)(now - _lastUpdateTime) : 0.016f;
        _lastUpdateTime = now;
        // Long stalls or clock oddities are replaced by one nominal frame, so grains do not jump
        // through walls after a pause.
        if (dt <= 0 || dt > 0.1f) dt = 0.016f;
        _globalTime += dt;

        // Update each particle, remove when expired
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];

            float life = (float)(_globalTime - p.Birth);
            if (life >= p.Lifetime)
            {
                _particles.RemoveAt(i);
                continue;
            }

            // Simple physics using local constants
            float vx = p.Vel.X;
            float vy = p.Vel.Y + Settings.SandSettings.Gravity * dt;

            // Air resistance – smooth way to kill motion
            vx *= MathF.Pow(AirDrag, dt * 60);
            vy *= MathF.Pow(AirDrag, dt * 60);

            // Integrate position with updated velocity
            p.Pos = new RawVector2(
                p.Pos.X + vx * dt,
                p.Pos.Y + vy * dt);
            p.Vel = new RawVector2(vx, vy);

            // Strict Window Bounds: constrain the particle to the visible physical overlay screen resolution
            if (_overlayW > 0 && _overlayH > 0)
            {
                float r = p.Size;
                
                // 1. Left and Right boundaries
                if (p.Pos.X - r < 0f)
                {
                    // Particle is a struct, and p is a copy. These changes only take effect
                    // through the write-back at the end of the loop.
                    p.Pos.X = r;
                    p.Vel.X = MathF.Abs(p.Vel.X) * WallBounceFactor; // Pop off wall
                }
                else if (p.Pos.X + r > _overlayW)
                {
                    p.Pos.X = _overlayW - r;
                    p.Vel.X = -MathF.Abs(p.Vel.X) * WallBounceFactor; // Pop off wall
                }

                // 2. Floor and Ceiling boundaries
                if (p.Pos.Y + r > _overlayH)
                {
                    p.Pos.Y = _overlayH - r;
                    // Bounce off floor
                    p.Vel.Y = -p.Vel.Y * BounceFactor;
                    p.Vel.X = p.Vel.X * FloorFriction;
                    // Add a micro horizontal lateral shake to prevent them from staying perfectly stacked!
                    p.Vel.X += (float)((_rnd.NextDouble() - 0.5) * 30.0) * (1.0f + ScreenScale);
                }
                else if (p.Pos.Y - r < 0f)
                {
                    p.Pos.Y = r;
                    p.Vel.Y = MathF.Abs(p.Vel.Y) * BounceFactor; // Pop off ceiling
                }
            }

            _particles[i] = p;
        }
    }

    public void Render(DeviceContext context, SolidColorBrush brush)
    {
        // Track bounds from the rendering context
        var sz = context.PixelSize;
        // Bounds used for physics and culling come from the last rendered frame.
        _overlayW = sz.Width;
        _overlayH = sz.Height;

        var originalColor = brush.Color;
        try
        {
            foreach (var p in _particles)
            {
                float age = (float)(_globalTime - p.Birth);
                // t runs from 1 at birth down to 0 at Lifetime. Alpha falls linearly, while the
                // radius shrinks with sqrt(t), so grains fade faster than they shrink.
                float t = Math.Clamp(1f - age / p.Lifetime, 0f, 1f);
                var rawC = p.Color;
                rawC.A *= t;
                brush.Color = rawC;

                float r = p.Size * MathF.Sqrt(t);
                context.FillEllipse(new Ellipse(new RawVector2(p.Pos.X, p.Pos.Y), r, r), brush);
            }
        }
        finally
        {
            // The brush is shared, so its caller-visible colour is restored even if drawing
            // throws.
            brush.Color = originalColor;
        }
    }

    private struct Particle
    {
        public RawVector2 Pos;
        public RawVector2 Vel;
        public float Birth;
        public float Lifetime;
        public float Size;
        public RawColor4 Color;
    }
}
