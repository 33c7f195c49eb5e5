// Stands in for the AZoom lightsheet Z-axis zoom drive (AZoom/ZStage): QF position queries, MF relative moves.
using System;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// AZoom: QF -> QF&lt;position&gt;; MF n moves by n and reports QF&lt;position&gt; when done; ! stops and reports it.
    /// </summary>
    public class AZoom : LineDevice
    {
        public readonly Axis Z = new Axis();

        public AZoom(string link) : base(link) { }

        private string Position => "QF" + Math.Round(Z.Position);

        protected override string Answer(string command)
        {
            var m = Regex.Match(command, @"^MF\s*(-?\d+)$");
            if (m.Success)
            {
                Z.MoveTo(Z.Target + int.Parse(m.Groups[1].Value), () => SendLines(Position));
                return null;
            }
            if (command == "!")
                Z.Stop();
            return command == "QF" || command == "!" ? Position : null;
        }
    }
}
