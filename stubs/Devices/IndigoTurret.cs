// Stands in for the INDIGO lens changer (objective turret, three positions) that IndigoTurretController/TurretChanger drive.
using System;
using System.Threading.Tasks;

namespace Devices
{
    /// <summary>
    /// INDIGO LENS CHANGER: #?CHANGER -> its ID; #POS1..#POS3 turns to that position, MoveTime per position passed (at
    /// least one), then reports INPOS=&lt;position&gt;.
    /// </summary>
    public class IndigoTurret : LineDevice
    {
        public int Position = 1;
        public TimeSpan MoveTime = TimeSpan.FromMilliseconds(500);

        public IndigoTurret(string link) : base(link) { }

        protected override string Answer(string command)
        {
            if (command == "#?CHANGER") return "INDIGO LENS CHANGER v1.0";
            if (command.StartsWith("#POS") && int.TryParse(command.Substring(4), out int target) && target >= 1 && target <= 3)
            {
                int steps = Math.Max(1, Math.Abs(target - Position));
                Task.Delay(TimeSpan.FromTicks(MoveTime.Ticks * steps)).ContinueWith(_ =>
                {
                    Position = target;
                    SendLines("INPOS=" + target);
                });
            }
            return null;
        }
    }
}
