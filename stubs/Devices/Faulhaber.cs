// Stands in for a Faulhaber motion controller (node 0) driving the X blade stage (FaulHauberMotor/XStage).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// Faulhaber: GTYP -> type; [node]&lt;cmd&gt;[value]. EN/DI enable and disable the drive; LA loads an absolute target,
    /// M starts the move of an enabled drive; NP asks for a "p" when the next target is attained; HO makes the present
    /// position 0; OST -> status (bit 16 position attained); other commands (SP, AC, DEC, ...) are kept.
    /// </summary>
    public class Faulhaber : LineDevice
    {
        public readonly Axis X = new Axis();
        public bool Enabled;
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>();
        private bool notify;

        public Faulhaber(string link) : base(link) { }

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^\d*([A-Z]+?)(-?\d*)$");
            int.TryParse(m.Groups[2].Value, out int n);
            switch (m.Groups[1].Value)
            {
                case "GTYP": return "3564K024B CS";
                case "EN": Enabled = true; break;
                case "DI": Enabled = false; X.Stop(); break;
                case "NP": notify = true; break;
                case "HO": X.Stop(0); break;
                case "M":
                    if (Enabled && Settings.TryGetValue("LA", out int target))
                        X.MoveTo(target, () => { if (notify) SendLines("p"); notify = false; });
                    break;
                case "OST": return (X.Moving ? 0 : 1 << 16).ToString();
                default: Settings[m.Groups[1].Value] = n; break;
            }
            return null;
        }
    }
}
