// Stands in for the Indigo joystick/mode controller board that MicroControllerControlBoard/DeviceController drive.
namespace Devices
{
    /// <summary>
    /// Indigo Controller: ?Controller? -> Indigo Controller (Already Connected while a session is open); #ModeXY, #ModeZS,
    /// #ModeXS set the mode; #Measure starts reporting the joystick (Reading|&lt;mode&gt;;|X:&lt;x&gt;|Y:&lt;y&gt;, centred on the
    /// calibration point) at once and whenever it moves, #MeasureX stops; #Calibrate takes the joystick's present place as
    /// its centre -> Calibrated; XControllerX ends the session. The user's hand: MoveJoystick, PressJoystick (JoyPressed),
    /// PressModeButton (next mode: ModeChange|&lt;mode&gt;).
    /// </summary>
    public class IndigoController : LineDevice
    {
        public static readonly string[] Modes = { "XY", "ZS", "XS" };
        public string Mode = "XY";
        public bool Measuring, InSession;
        public int X = 512, Y = 512, CentreX = 512, CentreY = 512;

        public IndigoController(string link) : base(link) { }

        public void MoveJoystick(int x, int y)
        {
            X = x; Y = y;
            if (Measuring) SendLines(Reading());
        }

        public void PressJoystick() => SendLines("JoyPressed");

        public void PressModeButton()
        {
            Mode = Modes[(System.Array.IndexOf(Modes, Mode) + 1) % Modes.Length];
            SendLines("ModeChange|" + Mode + "|");
        }

        private string Reading() => "Reading|" + Mode + ";|X:" + (X - CentreX) + "|Y:" + (Y - CentreY);

        protected override string Answer(string command)
        {
            switch (command)
            {
                case "?Controller?":
                    string id = InSession ? "Already Connected" : "Indigo Controller";
                    InSession = true;
                    return id;
                case "#Measure": Measuring = true; return Reading();
                case "#MeasureX": Measuring = false; return null;
                case "#Calibrate": CentreX = X; CentreY = Y; return "Calibrated";
                case "XControllerX": InSession = false; Measuring = false; return null;
            }
            if (command.StartsWith("#Mode") && System.Array.IndexOf(Modes, command.Substring(5)) >= 0) Mode = command.Substring(5);
            return null;
        }
    }
}
