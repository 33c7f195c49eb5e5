// Stands in for the Thorlabs FW102C six-position filter wheel that ThorlabsFilterWheel/FilterHardware drive.
using System;
using System.Threading.Tasks;

namespace Devices
{
    /// <summary>
    /// FW102C: commands end in \r (empty ones are skipped). *idn? -> its echo and ID in one line; pos=N (1-6) turns the
    /// wheel, MoveTime per slot passed (at least one), then echoes the command and gives the prompt "&gt;" (ready).
    /// </summary>
    public class FW102C : LineDevice
    {
        public int Position = 1;
        public TimeSpan MoveTime = TimeSpan.FromMilliseconds(300);

        public FW102C(string link) : base(link) { }

        protected override char Terminator => '\r';

        protected override string Answer(string command)
        {
            if (command == "*idn?") Send("*idn?\rTHORLABS FW102C/FW212C Filter Wheel version 1.07\r\n");
            else if (command.StartsWith("pos=") && int.TryParse(command.Substring(4), out int target) && target >= 1 && target <= 6)
            {
                int slots = Math.Max(1, Math.Abs(target - Position));
                Task.Delay(TimeSpan.FromTicks(MoveTime.Ticks * slots)).ContinueWith(_ =>
                {
                    Position = target;
                    Send(command + "\r> \r\n");
                });
            }
            return null;
        }
    }
}
