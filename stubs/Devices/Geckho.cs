// Stands in for the Geckodrive Z stage controller that the GeckhoDrive driver talks to.
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// Geckodrive: ?ZStage -> ID; M n moves by n steps; HM n homes to 0; Term stops; AC n / VE n set acceleration and
    /// velocity. Nothing else is answered.
    /// </summary>
    public class Geckho : LineDevice
    {
        public readonly Axis Z = new Axis();
        public int Acceleration, Velocity;

        public Geckho(string link) : base(link) { }

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^(\??\w+)\s*(-?\d*)$");
            int.TryParse(m.Groups[2].Value, out int n);
            switch (m.Groups[1].Value)
            {
                case "?ZStage": return "INDIGO Z Geckodrive v1.0";
                case "M": Z.MoveTo(Z.Target + n); break;
                case "HM": Z.MoveTo(0); break;
                case "Term": Z.Stop(); break;
                case "AC": Acceleration = n; break;
                case "VE": Velocity = n; break;
            }
            return null;
        }
    }
}
