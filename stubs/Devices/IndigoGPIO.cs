// Stands in for the INDIGO GPIO board (six BNC outputs, a fan relay, controller buttons) that IndigoGPIOController/GPIOControl drive.
namespace Devices
{
    /// <summary>
    /// INDIGO GPIO: #?GPIO -> its ID; #BNC=&lt;ON|OFF&gt;=... (six) sets the BNC outputs, #RELAY1=ON|OFF the fan relay,
    /// #Bye ends the session; none of these answers. Press(n) is a controller button being pressed: the board reports BT&lt;n&gt;.
    /// </summary>
    public class IndigoGPIO : LineDevice
    {
        public bool[] Bnc = new bool[6];
        public bool Relay;
        public bool InSession;

        public IndigoGPIO(string link) : base(link) { }

        public void Press(int button) => SendLines("BT" + button);

        protected override string Answer(string command)
        {
            if (command == "#?GPIO") { InSession = true; return "INDIGO GPIO v1.0"; }
            if (command == "#Bye") InSession = false;
            else if (command.StartsWith("#RELAY1=")) Relay = command.EndsWith("=ON");
            else if (command.StartsWith("#BNC="))
            {
                string[] states = command.Substring(5).Split('=');
                for (int i = 0; i < Bnc.Length && i < states.Length; i++) Bnc[i] = states[i] == "ON";
            }
            return null;
        }
    }
}
