// Stands in for the Lin Engineering R256 (AllMotion DT protocol) stepper controller that drives the Z stage (LinR256/ZStage).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// R256: commands /1&lt;cmd&gt;&lt;n&gt;[R]; every command is answered /0&lt;status&gt;&lt;data&gt;ETX, status ` when ready and @
    /// while the motor runs. A (absolute), P/D (relative up/down), Z (home to 0) move the axis; z sets the position;
    /// ?0 reports it; ?9 the inputs; &amp; the firmware; T terminates a move; other letters are kept as settings.
    /// </summary>
    public class LinR256 : LineDevice
    {
        public readonly Axis Z = new Axis();
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>();

        public LinR256(string link) : base(link) { }

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^/1([?]?[A-Za-z&0-9])(-?\d*)R?$");
            if (!m.Success)
                return null;
            string data = "";
            int.TryParse(m.Groups[2].Value, out int n);
            switch (m.Groups[1].Value)
            {
                case "A": Z.MoveTo(n); break;
                case "P": Z.MoveTo(Z.Target + n); break;
                case "D": Z.MoveTo(Z.Target - n); break;
                case "Z": Z.MoveTo(0); break;
                case "z": Z.Stop(n); break;
                case "T": Z.Stop(); break;
                case "?0": data = Math.Round(Z.Position).ToString(); break;
                case "?9": data = "0"; break;
                case "&": data = "EZHR17EN AllMotion Ver:    R256-SIM-1.0\x03"; break;
                default: Settings[m.Groups[1].Value] = n; break;
            }
            return "/0" + (Z.Moving ? "@" : "`") + data + "\x03";
        }
    }
}
