// Stands in for the INDIGO X blade stage controller (IndigoXController/XStage).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// INDIGO X: #?XStage -> ID; #OS searches the origin (OS=OK at 0); #PSA=position=speed=accel moves (InPos=position
    /// when done); #STOP halts; #RESET forgets the origin; #Speed.*=, #Accel.*= are kept.
    /// </summary>
    public class IndigoX : LineDevice
    {
        public readonly Axis X = new Axis();
        public bool OriginFound;
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>();

        public IndigoX(string link) : base(link) { }

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^#([?\w.]+)=?(-?\d*)");
            int.TryParse(m.Groups[2].Value, out int n);
            switch (m.Groups[1].Value)
            {
                case "?XStage": return "INDIGO X Stage v1.0";
                case "OS": X.MoveTo(0, () => { OriginFound = true; SendLines("OS=OK"); }); break;
                case "PSA": X.MoveTo(n, () => SendLines("InPos=" + Math.Round(X.Position))); break;
                case "STOP": X.Stop(); break;
                case "RESET": X.Stop(); OriginFound = false; break;
                default: Settings[m.Groups[1].Value] = n; break;
            }
            return null;
        }
    }
}
