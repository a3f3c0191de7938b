using System;
using System.Collections.Generic;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using CALDAFEN.MouseEffects.Core.Effects;
using CALDAFEN.MouseEffects.Core.Effects.Settings;

namespace CALDAFEN.MouseEffects.Core
{
    /// <summary>
    /// Keeps the overlay's running effects. Each StartEffect adds one and makes it the active
    /// effect, which alone receives pointer and wheel input; earlier ones go on updating and
    /// drawing until they report IsDead.
    /// </summary>
    internal sealed class EffectRenderer
    {
        private readonly DirectXRenderer _dx;
        /// <summary>
        /// Oldest first, so trimming to MaxConcurrentTrails drops from the front.
        /// </summary>
        private readonly List<IMouseOverlayEffect> _effects = new();
        private IMouseOverlayEffect? _active;
        private OverlayEffectKind _kind = OverlayEffectKind.Trail;
        private int _viewX, _viewY, _viewW, _viewH;

        public EffectRenderer(DirectXRenderer dx)
        {
            _dx = dx;
        }

        /// <summary>
        /// Takes effect at the next StartEffect; running effects keep their kind.
        /// </summary>
        public void SetEffectKind(OverlayEffectKind kind)
        {
            _kind = kind;
        }

        /// <summary>
        /// The viewport origin is the overlay's screen position; it is also subtracted from every
        /// point in AddPoint.
        /// </summary>
        public void SetViewport(int x, int y, int w, int h)
        {
            _viewX = x; _viewY = y; _viewW = w; _viewH = h;
            foreach (var effect in _effects)
            {
                (effect as IViewportAware)?.SetViewport(x, y, w, h);
            }
        }

        public void StartEffect(Factory1 factory)
        {
            var effect = MouseOverlayEffectFactory.Create(_kind, factory);
            effect.ScreenScale = _dx.DpiScale;
            (effect as IViewportAware)?.SetViewport(_viewX, _viewY, _viewW, _viewH);

            if (effect.ResetOnStart)
            {
                foreach (var old in _effects) Release(old);
                _effects.Clear();
            }
            _effects.Add(effect);
            // The new effect always stays, even if the limit is below one.
            while (_effects.Count > Math.Max(1, TrailSettings.MaxConcurrentTrails))
            {
                Release(_effects[0]);
                _effects.RemoveAt(0);
            }
            _active = effect;
        }

        /// <summary>
        /// FocusShade and Ruler never die by themselves, so releasing the hold key ends them here.
        /// </summary>
        public void StopActiveEffectImmediate()
        {
            if (_active == null) return;
            _effects.Remove(_active);
            Release(_active);
            _active = null;
        }

        /// <summary>
        /// p is in screen pixels; the active effect gets it relative to the overlay's top-left.
        /// </summary>
        public void AddPoint(RawVector2 p)
        {
            _active?.AddPoint(new RawVector2(p.X - _viewX, p.Y - _viewY));
        }

        public void OnWheelRotated(int notches)
        {
            _active?.OnWheelRotated(notches);
        }

        /// <summary>
        /// The active effect is kept even when dead: a trail whose points have all faded must
        /// still take new points while the key is held.
        /// </summary>
        public void Update()
        {
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                var effect = _effects[i];
                effect.Update();
                if (effect != _active && effect.IsDead)
                {
                    Release(effect);
                    _effects.RemoveAt(i);
                }
            }
        }

        public void Render()
        {
            _dx.DrawFrame((context, brush) =>
            {
                foreach (var effect in _effects)
                {
                    effect.Render(context, brush);
                }
            });
        }

        private static void Release(IMouseOverlayEffect effect)
        {
            (effect as IDisposable)?.Dispose();
        }
    }
}
