/*
 * Controls a board with six BNC outputs and one relay over a serial port passed into every call.
 * Init opens the port and accepts it only if the identify reply contains "INDIGO GPIO". Every
 * later command goes out through WriteGPIOCommand, which adds a "#" prefix and a CR LF ending.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the Indigo GPIO board and its 6 BNC and a relay
    internal class IndigoGPIOController
    {
        /// <summary>
        /// Returns 0 when the device answers correctly. It returns 1 otherwise, with the exception
        /// text in ID_ERROR and the port closed again.
        /// </summary>
        public int Init(ref string ID_ERROR, SerialPortSpecial GPIOPort)
        {
            // The functions initializes the Port, Opens it, and tests the communication
            int Success = 0;
            ID_ERROR = "";

            try
            {
                GPIOPort.Open();
                QueryIndigoGPIO(ref ID_ERROR, GPIOPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (GPIOPort.IsOpen == true)
                {
                    GPIOPort.Close();
                }
            }
            return Success;
        }

        private void QueryIndigoGPIO(ref string ID_ERROR, SerialPortSpecial GPIOPort)
        {
            try
            {
                // Any failure, including a wrong reply, is rethrown as one "not found" exception
                // that Init reports.
                GPIOPort.WriteLineWithEvent("#?GPIO\r\n");
                ID_ERROR = GPIOPort.ReadLineWithEvent();
                if (ID_ERROR.Contains("INDIGO GPIO") == false)
                {
                    throw new Exception("GPIO invalid response");
                }
            }
            catch
            {
                throw new Exception("GPIO not found on the selected port");
            }
        }

        public string GetStateStringFromBool(bool State)
        {
            // Converts the bool state of the on/off switch to a valid string for the Indigo controller
            string StateString = "OFF";
            if (State == true)
            {
                StateString = "ON";
            }
            return StateString;
        }

        public void WriteGPIOCommand(string Cmd, SerialPortSpecial GPIOPort)
        {
            GPIOPort.WriteLineWithEvent("#" + Cmd + "\r\n");
        }
        public void ToggleRelay(bool Relay1, SerialPortSpecial GPIOPort)
        {
            // For example, true sends "#RELAY1=ON\r\n".
            WriteGPIOCommand("RELAY1=" + GetStateStringFromBool(Relay1), GPIOPort);
        }
        public void ToggleBNC(bool BNC1, bool BNC2, bool BNC3, bool BNC4, bool BNC5, bool BNC6, SerialPortSpecial GPIOPort)
        {
            // All six outputs are set in one command, in order 1 to 6, e.g.
            // "#BNC=ON=OFF=OFF=OFF=OFF=ON\r\n".
            WriteGPIOCommand("BNC=" + GetStateStringFromBool(BNC1) + "=" + GetStateStringFromBool(BNC2) + "=" + GetStateStringFromBool(BNC3) + "=" +
                             GetStateStringFromBool(BNC4) + "=" + GetStateStringFromBool(BNC5) + "=" + GetStateStringFromBool(BNC6), GPIOPort);
        }

        public void Disconnect(SerialPortSpecial GPIOPort)
        {
            // Nothing is sent to a closed port. Otherwise "#Bye" is sent, and the finally block
            // closes the port even if that write throws.
            if (GPIOPort.IsOpen)
            {
                try
                {
                    WriteGPIOCommand("Bye", GPIOPort);
                }
                finally
                {
                    GPIOPort.Close();
                }
            }
        }
    }
}
