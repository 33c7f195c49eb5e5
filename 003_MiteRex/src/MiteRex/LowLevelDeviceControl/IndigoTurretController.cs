using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the Indigo TuretController controller
    internal class IndigoTurretController
    {
        // Initializes the Indigo Turret Controller
        public int Init(ref string ID_ERROR, SerialPortSpecial TurretPort)
        {
            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text
            // and the port is closed.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                TurretPort.Open();
                QueryTurretPort(ref ID_ERROR, TurretPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (TurretPort.IsOpen == true)
                {
                    TurretPort.Close();
                }
            }
            return Success;
        }

        // Write command to the Indigo Turret Controller
        private void WriteIndigoTurretPortCmd(string CMD, SerialPortSpecial TurretPort)
        {
            // Adds the "#" prefix and the CR LF to every command.
            TurretPort.WriteLineWithEvent("#" + CMD + "\r\n");
        }
        public void Home(int Steps, SerialPortSpecial TurretPort)
        {
            // Steps is sent as a signed decimal, e.g. 200 sends "#Home=200".
            WriteIndigoTurretPortCmd("Home=" + Steps.ToString(), TurretPort);
        }

        public void TeminateCMD(SerialPortSpecial TurretPort)
        {
            WriteIndigoTurretPortCmd("Term", TurretPort);
        }

        // Check for a response from the Indigo Turret Controller
        private void QueryTurretPort(ref string ID_ERROR, SerialPortSpecial TurretPort)
        {
            try
            {
                WriteIndigoTurretPortCmd("?CHANGER", TurretPort);
                ID_ERROR = TurretPort.ReadLineWithEvent();
                // The reply must contain "LENS CHANGER", or identification fails.
                if (ID_ERROR.Contains("LENS CHANGER") == false)
                {
                    throw new Exception("LENS CHANGER invalid response");
                }
            }
            catch
            {
                // A wrong reply and any port error both end here with the same message.
                throw new Exception("LENS CHANGER stage not found on the selected port");
            }
        }

        public void MoveSetPosition(int Position, SerialPortSpecial TurretPort)
        {
            // Set Three hard coded turret positions
            switch (Position)
            {
                // Position 0 to 2 maps to POS1 to POS3. Any other value sends nothing and raises
                // no error.
                case (0):
                    WriteIndigoTurretPortCmd("POS1", TurretPort);
                    break;
                case (1):
                    WriteIndigoTurretPortCmd("POS2", TurretPort);
                    break;
                case (2):
                    WriteIndigoTurretPortCmd("POS3", TurretPort);
                    break;
            }
        }

        // Send a command to move the Indigo Turret Controller to an absolute position
        public void MoveAbsolute(int Steps, SerialPortSpecial TurretPort)
        {
            // Steps is sent unchanged and may be negative, e.g. 300 sends "#MoveA=300".
            WriteIndigoTurretPortCmd("MoveA=" + Steps.ToString(), TurretPort);
        }

        // Send a command to move the Indigo Turret Controller to a relative positoin
        public void MoveRelative(int Steps, SerialPortSpecial TurretPort)
        {
            // A negative Steps is sent as is, e.g. -40 sends "#MoveR=-40".
            WriteIndigoTurretPortCmd("MoveR=" + Steps.ToString(), TurretPort);
        }

        // Set the acceleration or homing speed of the Indigo Turrent contoller
        public void SetSpeed(int Speed, SerialPortSpecial TurretPort)
        {
            // The value is sent under the "Acc" key, e.g. 500 sends "#Acc=500".
            WriteIndigoTurretPortCmd("Acc=" + Speed.ToString(), TurretPort);
        }
        
        // Disconnects the Indigo Turret Controller
        public void Disconnect(SerialPortSpecial TurretPort)
        {
            try
            {
                // Exceptions from Close are discarded.
                TurretPort.Close();
            }
            catch
            {
            }
        }

        // Sends a message to the Indigo Turret Controller requesting an update of its current position
        public void AskForPosition(SerialPortSpecial TurretPort)
        {
            // Only the request is sent here. The position reply is not read.
            WriteIndigoTurretPortCmd("?Pos", TurretPort);
        }
    }
}
