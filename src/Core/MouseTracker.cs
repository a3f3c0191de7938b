using System;
using System.Drawing;
using System.Windows.Forms;

namespace CALDAFEN.MouseEffects.Core
{
    /// <summary>
    /// Polls the pointer's screen position on a WinForms timer and raises MouseMoved when it
    /// changes. The timer ticks on the thread that created the tracker, so handlers run on the
    /// overlay thread. It starts in the constructor.
    /// </summary>
    internal sealed class MouseTracker : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 10 };
        private Point _lastPosition;
        private bool _hasLast;

        public event Action<Point>? MouseMoved;

        public MouseTracker()
        {
            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            var position = Cursor.Position;
            if (_hasLast && position == _lastPosition) return;
            _lastPosition = position;
            _hasLast = true;
            MouseMoved?.Invoke(position);
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
