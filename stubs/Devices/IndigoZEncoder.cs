// Stands in for the INDIGO Z encoder reader (IndigoZEncoderReader/ZEncoder).
using System;
using System.Globalization;

namespace Devices
{
    /// <summary>
    /// INDIGO Z encoder: #?ZEncoder -> ID; #?Pos -> POS=&lt;µm&gt;*; #Zero makes the present scale reading 0.
    /// Readings are what the scale reads (ScaleMM) less the zero offset.
    /// </summary>
    public class IndigoZEncoder : LineDevice
    {
        public Func<double> ScaleMM = () => 0;
        private double offset;

        public IndigoZEncoder(string link) : base(link) { }

        protected override string Answer(string command)
        {
            switch (command)
            {
                case "#?ZEncoder": return "INDIGO Z Encoder v1.0";
                case "#?Pos": return "POS=" + ((ScaleMM() - offset) * 1000).ToString("F1", CultureInfo.InvariantCulture) + "*";
                case "#Zero": offset = ScaleMM(); return null;
                default: return null;
            }
        }
    }
}
