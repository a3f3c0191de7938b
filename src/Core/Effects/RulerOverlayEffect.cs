/*
 * Draws a crosshair ruler through the last point passed to AddPoint, clipped to the monitor under
 * the mouse cursor, with tick marks every TickSpacing pixels and a numeric label on every tenth
 * tick. Render reads RulerSettings every frame, so setting changes take effect without rebuilding
 * the effect. It converts the monitor bounds into renderer space using the virtual-screen origin,
 * then draws ticks either as offsets from the cursor or at absolute multiples of the spacing. Text
 * layouts are cached by label string and are disposed whenever the text format is rebuilt, the
 * wheel changes the spacing, or Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

namespace CALDAFEN.MouseEffects.Core.Effects;

internal sealed class RulerOverlayEffect : IMouseOverlayEffect, IDisposable
{
    /// <summary>
    /// IsDead and CurrentSpeed are constants because the ruler has no lifetime or motion of its
    /// own, and Update is empty.
    /// </summary>
    public bool IsDead => false;
    public float CurrentSpeed => 0f;
    /// <summary>
    /// Multiplies both line thickness and tick length in Render, so the ruler scales with display
    /// scaling.
    /// </summary>
    public float ScreenScale { get; set; } = 1f;
    /// <summary>
    /// Only the RGB part is used when drawing, because Render replaces the alpha with
    /// RulerSettings.Opacity.
    /// </summary>
    public RawColor4 CurrentColor => RulerSettings.LineColor;

    // Shared static DirectWrite factory used for all text formats and layouts.
    private static readonly SharpDX.DirectWrite.Factory _dwFactory = new SharpDX.DirectWrite.Factory(SharpDX.DirectWrite.FactoryType.Shared);
    private readonly string _fontFamily = "Segoe UI"; // font family name

    /// <summary>
    /// The lines pass through this point, while relative-mode tick positions come from the live
    /// Cursor.Position read in Render.
    /// </summary>
    private RawVector2 _pos;
    private TextFormat? _textFormat = null; // created lazily in Render() and recreated when the font size changes
    /// <summary>
    /// The size _textFormat was built with, compared against the wanted size with a 0.1 tolerance
    /// so tiny float differences don't force a rebuild.
    /// </summary>
    private float _cachedFontSize = 0f;

    public RulerOverlayEffect()
    {
    }

    /// <summary>
    /// Keyed by the label text, so a value such as "100" is laid out once and reused across frames;
    /// each layout is bound to the current _textFormat.
    /// </summary>
    private readonly Dictionary<string, SharpDX.DirectWrite.TextLayout> _layoutCache = new Dictionary<string, SharpDX.DirectWrite.TextLayout>();

    public void AddPoint(RawVector2 position)
    {
        _pos = position;
    }

    public void Update()
    {
    }

    public void OnWheelRotated(int notches)
    {
        if (!RulerSettings.WheelAdjustEnabled) return;
        int current = RulerSettings.TickSpacing;
        // Each notch moves the spacing by WheelStep, for example spacing 20, step 5 and notches -3
        // give 5, which is then raised to MinTickSpacing if smaller.
        int next = current + notches * RulerSettings.WheelStep;
        // clamp to min
        RulerSettings.TickSpacing = Math.Max(RulerSettings.MinTickSpacing, next);
        // Invalidate cached text layouts so labels and ticks recompute for new spacing
        foreach (var kv in _layoutCache)
        {
            // Layouts hold native resources, so each is disposed before Clear; Clear alone would
            // only drop the references.
            kv.Value.Dispose();
        }
        _layoutCache.Clear();
    }

    public void Render(DeviceContext context, SolidColorBrush brush)
    {
        // Update brush color from current ruler settings (applied live)
        brush.Color = new RawColor4(RulerSettings.LineColor.R, RulerSettings.LineColor.G, RulerSettings.LineColor.B, RulerSettings.Opacity);
        // Keeps strokes visible at small scales, for example Thickness 1 at scale 0.4 gives 0.4,
        // raised to 0.5.
        float lineThickness = Math.Max(0.5f, RulerSettings.Thickness * ScreenScale);

        // Determine monitor where the cursor currently is
        var cursor = Cursor.Position;
        // The ruler covers only the monitor containing the cursor, not the whole virtual desktop.
        Screen monitor = Screen.FromPoint(cursor);
        Rectangle mb = monitor.Bounds;

        // convert monitor bounds into overlay/renderer coordinate space
        int pixelW = context.PixelSize.Width;
        int pixelH = context.PixelSize.Height;
        // The virtual-screen origin can be negative when a monitor sits left of or above the
        // primary one, so subtracting it maps screen coordinates to renderer pixels; with origin
        // -1920 and a monitor spanning 0 to 1920, clipLeft becomes 1920 and clipRight min(pixelW,
        // 3840).
        Rectangle vb = SystemInformation.VirtualScreen;
        int offX = vb.Left;
        int offY = vb.Top;
        int clipLeft = Math.Max(0, mb.Left - offX);
        int clipRight = Math.Min(pixelW, mb.Right - offX);
        int clipTop = Math.Max(0, mb.Top - offY);
        int clipBottom = Math.Min(pixelH, mb.Bottom - offY);

        // cursor coordinates in renderer space
        float cx = cursor.X - offX;
        // Cursor in renderer space; relative-mode ticks are anchored here rather than at _pos.
        float cy = cursor.Y - offY;

        // horizontal and vertical lines limited to monitor space
        RawVector2 h0 = new RawVector2(clipLeft, _pos.Y);
        RawVector2 h1 = new RawVector2(clipRight, _pos.Y);
        context.DrawLine(h0, h1, brush, lineThickness);

        RawVector2 v0 = new RawVector2(_pos.X, clipTop);
        RawVector2 v1 = new RawVector2(_pos.X, clipBottom);
        context.DrawLine(v0, v1, brush, lineThickness);

        int step = RulerSettings.TickSpacing;
        int tickShort = Math.Max(1, (int)(RulerSettings.TickLength * ScreenScale));
        // One label per ten ticks, for example spacing 10 gives a label every 100 pixels.
        int labelInterval = Math.Max(step, step * 10);

        // The font never drops below 10, for example tickShort 8 gives 12.8.
        float fontSize = Math.Max(10f, tickShort * 1.6f);
        // A new format invalidates every cached layout because layouts were built from the old
        // one, so they are disposed in the same step.
        if (_textFormat == null || Math.Abs(_cachedFontSize - fontSize) > 0.1f)
        {
            _textFormat?.Dispose();
            foreach (var kv in _layoutCache)
            {
                kv.Value.Dispose();
            }
            _layoutCache.Clear();
            _textFormat = new SharpDX.DirectWrite.TextFormat(
                _dwFactory,
                _fontFamily,
                null,
                SharpDX.DirectWrite.FontWeight.Normal,
                SharpDX.DirectWrite.FontStyle.Normal,
                SharpDX.DirectWrite.FontStretch.Normal,
                fontSize,
                "en-us");
            _cachedFontSize = fontSize;
        }

        if (RulerSettings.LabelsRelativeToCursor)
        {
            // Draw ticks relative to cursor: cursor position is an intersection (major)
            int iMin = (int)Math.Ceiling((clipLeft - cx) / step);
            // Index range of ticks inside the monitor, for example clipLeft 0, clipRight 1920, cx
            // 500 and step 10 give iMin -50 and iMax 142, with index 0 exactly at the cursor.
            int iMax = (int)Math.Floor((clipRight - cx) / step);
            for (int i = iMin; i <= iMax; i++)
            {
                int tickX = (int)Math.Round(cx + i * step);
                // In C# -10 % 10 is 0, so every tenth tick is major on both sides of the cursor.
                bool isMajor = (i % 10) == 0;
                // Major ticks are 1.6 times longer, for example tickShort 5 gives 8.
                int tickLen = isMajor ? (int)(tickShort * 1.6f) : tickShort;
                float strokeW = isMajor ? Math.Max(lineThickness, lineThickness * 1.25f) : lineThickness;
                RawVector2 a = new RawVector2(tickX, _pos.Y - tickLen);
                RawVector2 b = new RawVector2(tickX, _pos.Y + tickLen);
                context.DrawLine(a, b, brush, strokeW);

                // With a positive step this is the same test as i % 10 == 0, so labels fall on the
                // major ticks.
                if (labelInterval > 0 && (i * step) % labelInterval == 0)
                {
                    if (RulerSettings.ShowLabels)
                    {
                        int absX = i * step; // label displays offset from cursor: negative left, 0 at cursor, positive right
                        string s = absX.ToString();
                        SharpDX.DirectWrite.TextLayout tl;
                        if (!_layoutCache.TryGetValue(s, out tl))
                        {
                            // The layout box is the full render target, so short numeric labels
                            // never wrap.
                            tl = new SharpDX.DirectWrite.TextLayout(_dwFactory, s, _textFormat, pixelW, pixelH);
                            _layoutCache[s] = tl;
                        }
                        var metrics = tl.Metrics;
                        float wTxt = metrics.Width;
                        // Centres the label under its tick and places it tickShort plus 3 pixels
                        // below the line.
                        float tx = tickX - wTxt / 2f;
                        float ty = _pos.Y + tickShort + 3f;
                        RawVector2 origin = new RawVector2(tx, ty);
                        context.DrawTextLayout(origin, tl, brush);
                    }
                }
            }
        }
        else
        {
            // iterate from zero to monitor bounds: start at nearest multiple above or equal to clipLeft
            int xStart = (int)(Math.Ceiling(clipLeft / (double)step) * step);
            // Starts at the first multiple of step at or after clipLeft, for example clipLeft 1925
            // and step 10 give 1930.
            for (int x = xStart; x <= clipRight; x += step)
            {
                // x is a multiple of step, so the division is whole and Round only absorbs
                // floating error.
                bool isMajor = (int)Math.Round(x / (double)step) % 10 == 0;
                int tickLen = isMajor ? (int)(tickShort * 1.6f) : tickShort;
                float strokeW = isMajor ? Math.Max(lineThickness, lineThickness * 1.25f) : lineThickness;
                RawVector2 a = new RawVector2(x, _pos.Y - tickLen);
                RawVector2 b = new RawVector2(x, _pos.Y + tickLen);
                context.DrawLine(a, b, brush, strokeW);

                if (labelInterval > 0 && x % labelInterval == 0)
                {
                    if (RulerSettings.ShowLabels)
                    {
                        // Labels show renderer-space pixels, so on a monitor starting at renderer
                        // x 1920 the first label is 1920, not 0.
                        int absX = x;
                        string s = absX.ToString();
                        SharpDX.DirectWrite.TextLayout tl;
                        if (!_layoutCache.TryGetValue(s, out tl))
                        {
                            tl = new SharpDX.DirectWrite.TextLayout(_dwFactory, s, _textFormat, pixelW, pixelH);
                            _layoutCache[s] = tl;
                        }
                        var metrics = tl.Metrics;
                        float w = metrics.Width;
                        float tx = x - w / 2f;
                        float ty = _pos.Y + tickShort + 3f;
                        RawVector2 origin = new RawVector2(tx, ty);
                        context.DrawTextLayout(origin, tl, brush);
                    }
                }
            }
        }

        // vertical ticks
        if (RulerSettings.LabelsRelativeToCursor)
        {
            // Draw ticks relative to cursor: cursor position is an intersection (major)
            int jMin = (int)Math.Ceiling((clipTop - cy) / step);
            int jMax = (int)Math.Floor((clipBottom - cy) / step);
            for (int j = jMin; j <= jMax; j++)
            {
                int tickY = (int)Math.Round(cy + j * step);
                // Same major rule as the horizontal axis, counted from the cursor row.
                bool isMajorV = (j % 10) == 0;
                int tickLen = isMajorV ? (int)(tickShort * 1.6f) : tickShort;
                float strokeW = isMajorV ? Math.Max(lineThickness, lineThickness * 1.25f) : lineThickness;
                RawVector2 a = new RawVector2(_pos.X - tickLen, tickY);
                RawVector2 b = new RawVector2(_pos.X + tickLen, tickY);
                context.DrawLine(a, b, brush, strokeW);

                if (labelInterval > 0 && (j * step) % labelInterval == 0)
                {
                    if (RulerSettings.ShowLabels)
                    {
                        int absY = j * step; // label shows offset from cursor: negative up, 0 at cursor, positive down
                        string s = absY.ToString();
                        SharpDX.DirectWrite.TextLayout tl;
                        if (!_layoutCache.TryGetValue(s, out tl))
                        {
                            tl = new SharpDX.DirectWrite.TextLayout(_dwFactory, s, _textFormat, pixelW, pixelH);
                            _layoutCache[s] = tl;
                        }
                        var hMetrics = tl.Metrics;
                        float hTxt = hMetrics.Height;
                        // Vertical labels sit to the right of the tick, past its actual length
                        // plus 4 pixels, and are centred on the tick by half the text height.
                        float tx = _pos.X + tickLen + 4f;
                        float ty = tickY - hTxt / 2f;
                        RawVector2 origin = new RawVector2(tx, ty);
                        context.DrawTextLayout(origin, tl, brush);
                    }
                }
            }
        }
        else
        {
            int yStart = (int)(Math.Ceiling(clipTop / (double)step) * step);
            // Same absolute stepping as the horizontal pass, from the first multiple of step at or
            // below clipTop downward.
            for (int y = yStart; y <= clipBottom; y += step)
            {
                bool isMajorV = (int)Math.Round(y / (double)step) % 10 == 0;
                int tickLen = isMajorV ? (int)(tickShort * 1.6f) : tickShort;
                float strokeW = isMajorV ? Math.Max(lineThickness, lineThickness * 1.25f) : lineThickness;
                RawVector2 a = new RawVector2(_pos.X - tickLen, y);
                RawVector2 b = new RawVector2(_pos.X + tickLen, y);
                context.DrawLine(a, b, brush, strokeW);

                // For example step 10 labels rows 0, 100, 200 in renderer space.
                if (labelInterval > 0 && y % labelInterval == 0)
                {
                    if (RulerSettings.ShowLabels)
                    {
                        int absY = y;
                        string s = absY.ToString();
                        SharpDX.DirectWrite.TextLayout tl;
                        if (!_layoutCache.TryGetValue(s, out tl))
                        {
                            tl = new SharpDX.DirectWrite.TextLayout(_dwFactory, s, _textFormat, pixelW, pixelH);
                            _layoutCache[s] = tl;
                        }
                        var hMetrics = tl.Metrics;
                        float hTxt = hMetrics.Height;
                        float tx = _pos.X + tickLen + 4f;
                        float ty = y - hTxt / 2f;
                        RawVector2 origin = new RawVector2(tx, ty);
                        context.DrawTextLayout(origin, tl, brush);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Releases the native text format and the cached text layouts.
    /// </summary>
    public void Dispose()
    {
        // Layouts are released before the format they were built from; setting _textFormat to null
        // lets Render rebuild it if called again, and the shared static factory is left alive.
        foreach (var kv in _layoutCache)
        {
            kv.Value.Dispose();
        }
        _layoutCache.Clear();
        _textFormat?.Dispose();
        _textFormat = null;
    }
}
