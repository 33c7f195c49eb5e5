// Stands in for the INDIGO XY stage controller with its joystick box (IndigoXYController/XYStage).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// INDIGO XY: #?XYStage -> ID; #OS searches the origin of both axes (OS=OK at 0,0); #Pos=x=y moves both axes
    /// (Pos=OK when done); #Lock/#Unlock lock the joystick (Lock=OK/Unlock=OK); #JoySpeed=n sets the joystick speed;
    /// #EEPRPOM.&lt;param&gt;=n writes an EEPROM value, #?EEPRPOM.&lt;param&gt; reads it back as EEPROM.&lt;PARAM&gt;.VALUE=n;
    /// #CONTROL.RESET stops both axes and forgets the origin; #Speed.*=, #Accel.*= are kept.
    /// </summary>
    public class IndigoXY : LineDevice
    {
        public readonly Axis X = new Axis(), Y = new Axis();
        public bool OriginFound, Locked;
        public int JoystickSpeed;
        public readonly Dictionary<string, int> Eeprom = new Dictionary<string, int> { { "ZMode", 0 }, { "AxisMode", 0 }, { "AlarmMode", 0 }, { "RestrictedMode", 0 } };
        public readonly Dictionary<string, int> Settings = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> EepromNames = new Dictionary<string, string> { { "ZMode", "ZMODE" }, { "AxisMode", "AXIS" }, { "AlarmMode", "ALARM" }, { "RestrictedMode", "RESTRICTED" } };

        public IndigoXY(string link) : base(link) { }

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^#([?\w.]+)=?(-?\d*)=?(-?\d*)");
            string name = m.Groups[1].Value;
            int.TryParse(m.Groups[2].Value, out int n);
            int.TryParse(m.Groups[3].Value, out int y);
            if (name.StartsWith("?EEPRPOM.") && EepromNames.ContainsKey(name.Substring(9)))
                return "EEPROM." + EepromNames[name.Substring(9)] + ".VALUE=" + Eeprom[name.Substring(9)];
            if (name.StartsWith("EEPRPOM."))
            {
                Eeprom[name.Substring(8)] = n;
                return null;
            }
            switch (name)
            {
                case "?XYStage": return "INDIGO XY Stage v1.0";
                case "OS":
                    X.MoveTo(0);
                    Y.MoveTo(0, () => { OriginFound = true; SendLines("OS=OK"); });
                    break;
                case "Pos":
                    X.MoveTo(n);
                    Y.MoveTo(y, () => SendLines("Pos=OK"));
                    break;
                case "Lock": Locked = true; return "Lock=OK";
                case "Unlock": Locked = false; return "Unlock=OK";
                case "JoySpeed": JoystickSpeed = n; break;
                case "CONTROL.RESET": X.Stop(); Y.Stop(); OriginFound = false; break;
                default: Settings[name] = n; break;
            }
            return null;
        }
    }
}
