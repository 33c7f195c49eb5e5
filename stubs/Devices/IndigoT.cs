// Stands in for the INDIGO T temperature reader (three cryo sensors) that IndigoTController/CryoSystem poll.
using System;
using System.Globalization;
using System.Linq;

namespace Devices
{
    /// <summary>
    /// INDIGO T: #?TReader -> its ID line; #?TEMP -> TEMP (t1) (t2) (t3). The three sensors start at room temperature
    /// and cool towards their set points (exponentially, time constant Tau), so each reading follows from the time passed.
    /// </summary>
    public class IndigoT : LineDevice
    {
        public double[] Temperatures = { 21, 21, 21 };
        public double[] SetPoints = { -190, -150, -10 };
        public TimeSpan Tau = TimeSpan.FromSeconds(60);
        public int Unanswered; // the next so many #?TEMP go unanswered, as by a device that misses a request
        private DateTime last = DateTime.UtcNow;

        public IndigoT(string link) : base(link) { }

        protected override string Answer(string command)
        {
            switch (command)
            {
                case "#?TReader": return "INDIGO T Reader v1.0";
                case "#?TEMP" when Unanswered > 0: Unanswered--; return null;
                case "#?TEMP": return "TEMP " + string.Join(" ", Read().Select(t => "(" + t.ToString("F2", CultureInfo.InvariantCulture) + ")"));
                default: return null;
            }
        }

        private double[] Read()
        {
            var now = DateTime.UtcNow;
            double keep = Math.Exp(-(now - last).TotalSeconds / Tau.TotalSeconds);
            last = now;
            for (int i = 0; i < Temperatures.Length; i++)
                Temperatures[i] = SetPoints[i] + (Temperatures[i] - SetPoints[i]) * keep;
            return Temperatures;
        }
    }
}
