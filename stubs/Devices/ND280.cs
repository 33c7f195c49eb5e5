// Stands in for the HEIDENHAIN ND 280 digital readout reading the Z linear encoder (HeidenHainND280/ZEncoder).
using System;
using System.Globalization;

namespace Devices
{
    /// <summary>
    /// ND 280: commands start with ESC or ?. A0000 -> ID; F0002 -> the displayed position (mm, sign and 4 decimals);
    /// S0001/S0000 lock/unlock the keys (reported); T00nn keys digit nn into the entry, T0104 sets the display to the entry
    /// (the datum). The display is what the scale reads (ScaleMM) less the datum offset.
    /// </summary>
    public class ND280 : LineDevice
    {
        public Func<double> ScaleMM = () => 0;
        public bool KeysLocked;
        private double offset;
        private string entry = "";

        public ND280(string link) : base(link) { }

        public double DisplayMM => ScaleMM() - offset;

        protected override string Answer(string command)
        {
            string code = command.TrimStart('?', '\x1b');
            if (code.StartsWith("T00"))
                entry += code.Substring(4);
            switch (code)
            {
                case "A0000": return "ND-280  Ver 1.0";
                case "F0002": return (DisplayMM < 0 ? "-" : "+") + Math.Abs(DisplayMM).ToString("F4", CultureInfo.InvariantCulture).PadLeft(10);
                case "S0001": KeysLocked = true; return "KEYS LOCKED";
                case "S0000": KeysLocked = false; return "KEYS UNLOCKED";
                case "T0104":
                    offset = ScaleMM() - double.Parse("0" + entry, CultureInfo.InvariantCulture);
                    entry = "";
                    break;
            }
            return null;
        }
    }
}
