// Stands in for a motor axis inside the motion device stand-ins: a position that travels to its target in MoveTime.
using System;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// One motor axis: MoveTo starts a move from where the axis is; Position follows linearly until the target is
    /// reached after MoveTime, when the arrival action (the device's in-position report) runs. Stop halts it where it is.
    /// A move past Limit (an end stop) ends short, at the limit.
    /// </summary>
    public class Axis
    {
        public TimeSpan MoveTime = TimeSpan.FromMilliseconds(100);
        public double Limit = double.MaxValue;
        private double from, to;
        private DateTime start = DateTime.MinValue;
        private Timer arrival;

        public double Target { get { lock (this) return to; } }

        public bool Moving { get { lock (this) return to != from && DateTime.UtcNow - start < MoveTime; } }

        public double Position
        {
            get
            {
                lock (this)
                {
                    double done = MoveTime.Ticks == 0 ? 1 : Math.Min(1, (DateTime.UtcNow - start).Ticks / (double)MoveTime.Ticks);
                    return from + (to - from) * done;
                }
            }
        }

        public void MoveTo(double target, Action arrived = null)
        {
            lock (this)
            {
                from = Position;
                to = Math.Min(target, Limit);
                start = DateTime.UtcNow;
                arrival?.Dispose();
                arrival = arrived == null ? null : new Timer(_ => arrived(), null, MoveTime, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Halts the axis where it is (no arrival report); with a position, sets it there (origin, datum).</summary>
        public void Stop(double? at = null)
        {
            lock (this)
            {
                arrival?.Dispose();
                from = to = at ?? Position;
            }
        }
    }
}
