// Stands in for the INDIGO Z stage controller (IndigoZController/ZStage): #-commands, in-position reports when a move ends.
using System;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// INDIGO Z: #?ZStage -> ID; #MoveA=n / #MoveR=n move (INPOS=position when done); #Home=n returns to 0 (HOME=OK);
    /// #Term stops (INPOS=position); #?Pos -> ?POS=position; #Acc=n is kept.
    /// </summary>
    public class IndigoZ : LineDevice
    {
        public readonly Axis Z = new Axis();
        public int Acceleration;

        public IndigoZ(string link) : base(link) { }

        private string InPos => "INPOS=" + Math.Round(Z.Position);

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^#(\??\w+)=?(-?\d*)$");
            int.TryParse(m.Groups[2].Value, out int n);
            switch (m.Groups[1].Value)
            {
                case "?ZStage": return "INDIGO Z Stage v1.0";
                case "MoveA": Z.MoveTo(n, () => SendLines(InPos)); return null;
                case "MoveR": Z.MoveTo(Z.Target + n, () => SendLines(InPos)); return null;
                case "Home": Z.MoveTo(0, () => SendLines("HOME=OK")); return null;
                case "Term": Z.Stop(); return InPos;
                case "?Pos": return "?POS=" + Math.Round(Z.Position);
                case "Acc": Acceleration = n; return null;
                default: return null;
            }
        }
    }
}
