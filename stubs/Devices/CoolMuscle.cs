// Stands in for two Cool Muscle CML motors (.1 and .2) on one serial line (CoolMuscleMotors, for XStage and XYStage).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// Cool Muscle: each line is echoed; comma-separated parts address motor .1 or .2. ?85 -> model; ?96 -> Px (position)
    /// and Ux (8 stopped, 0 moving); ( engages, ) frees, ^ moves an engaged motor to its P0, | searches the origin (0),
    /// ] stops; K, P, S, A, M registers are kept.
    /// </summary>
    public class CoolMuscle : LineDevice
    {
        public readonly Axis[] Motors = { new Axis(), new Axis() };
        public readonly bool[] Engaged = new bool[2];
        public readonly Dictionary<string, string> Registers = new Dictionary<string, string>();

        public CoolMuscle(string link) : base(link) { }

        protected override string Answer(string command)
        {
            string reply = command;
            foreach (string part in command.Split(','))
            {
                var m = Regex.Match(part, @"^(\?\d+|[A-Z]\d+|[()\]|^])\.([12])(?:=(.*))?$");
                if (!m.Success)
                    continue;
                string op = m.Groups[1].Value, n = m.Groups[2].Value;
                int i = int.Parse(n) - 1;
                switch (op)
                {
                    case "?85": reply += "\nCM1-C-23L30A." + n; break;
                    case "?96": reply += "\nPx." + n + "=" + Math.Round(Motors[i].Position) + "\nUx." + n + "=" + (Motors[i].Moving ? 0 : 8); break;
                    case "(": Engaged[i] = true; break;
                    case ")": Engaged[i] = false; break;
                    case "^": if (Engaged[i] && Registers.TryGetValue("P0." + n, out string p)) Motors[i].MoveTo(double.Parse(p, CultureInfo.InvariantCulture)); break;
                    case "|": Motors[i].MoveTo(0); break;
                    case "]": Motors[i].Stop(); break;
                    default: Registers[op + "." + n] = m.Groups[3].Value; break;
                }
            }
            return reply;
        }
    }
}
