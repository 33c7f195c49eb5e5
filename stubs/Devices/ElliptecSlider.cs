// Stands in for the Thorlabs Elliptec filter slider (address 0, four filters) that ThorlabsFilterSlider/FilterHardware drive.
using System;
using System.Threading.Tasks;

namespace Devices
{
    /// <summary>
    /// Elliptec slider: 0in -> 0IN (its ID); 0ho0 homes to filter 0; 0ma&lt;8 hex&gt; moves to that position (0x20 per
    /// filter). A move takes MoveTime per filter passed (at least one) and then reports 0PO&lt;8 hex&gt;; a Blocked slider
    /// ends the move with status 0GS02 (mechanical time-out) instead.
    /// </summary>
    public class ElliptecSlider : LineDevice
    {
        public const int PerFilter = 0x20;
        public int Position;
        public bool Blocked;
        public TimeSpan MoveTime = TimeSpan.FromMilliseconds(300);

        public ElliptecSlider(string link) : base(link) { }

        public int Filter => Position / PerFilter;

        protected override string Answer(string command)
        {
            if (command == "0in") return "0IN0912345678202301010060000000";
            if (command == "0ho0") MoveTo(0);
            else if (command.StartsWith("0ma")) MoveTo(Convert.ToInt32(command.Substring(3), 16));
            return null;
        }

        private void MoveTo(int target)
        {
            int filters = Math.Max(1, Math.Abs(target - Position) / PerFilter);
            Task.Delay(TimeSpan.FromTicks(MoveTime.Ticks * filters)).ContinueWith(_ =>
            {
                if (Blocked) { SendLines("0GS02"); return; }
                Position = target;
                SendLines("0PO" + target.ToString("X8"));
            });
        }
    }
}
