// Stands in for the CoolLED pE light source (eight channels A-H with intensities) that Cooled/GPIOControl drive.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// CoolLED pE: XMODEL -> XMODEL=pE-4000; USAGES -> seconds each channel has been on; SYSTEM? -> each channel's state;
    /// LAMS -> each channel's wavelength (each a reply of several lines). CSX followed by &lt;channel&gt;SN&lt;intensity&gt; (on)
    /// or &lt;channel&gt;XF&lt;000&gt; (off) per channel sets the channels; no answer.
    /// </summary>
    public class CoolLedPE : LineDevice
    {
        public const string Channels = "ABCDEFGH";
        public bool[] On = new bool[8];
        public int[] Intensity = new int[8];
        public int[] Wavelengths = { 365, 385, 405, 435, 460, 470, 490, 500 };
        private readonly double[] seconds = new double[8];
        private DateTime last = DateTime.UtcNow;

        public CoolLedPE(string link) : base(link) { }

        protected override string Answer(string command)
        {
            Count();
            switch (command)
            {
                case "XMODEL": return "XMODEL=pE-4000";
                case "USAGES": return Lines(i => ((int)seconds[i]) + "s");
                case "SYSTEM?": return Lines(i => (On[i] ? "ON " : "OFF ") + Intensity[i]);
                case "LAMS": return Lines(i => Wavelengths[i] + "nm");
            }
            if (command.StartsWith("CSX"))
                foreach (Match m in Regex.Matches(command.Substring(3), "([A-H])(SN|XF)([0-9]+)"))
                {
                    int i = Channels.IndexOf(m.Groups[1].Value);
                    On[i] = m.Groups[2].Value == "SN";
                    Intensity[i] = On[i] ? int.Parse(m.Groups[3].Value) : 0;
                }
            return null;
        }

        private static string Lines(Func<int, string> channel) => string.Join("\n", Enumerable.Range(0, 8).Select(i => Channels[i] + "=" + channel(i)));

        private void Count()
        {
            var now = DateTime.UtcNow;
            for (int i = 0; i < 8; i++) if (On[i]) seconds[i] += (now - last).TotalSeconds;
            last = now;
        }
    }
}
