/*
 * Drives an eight-channel light board over a serial port that the caller supplies. Init opens the
 * port, checks the model reply, then collects the usage, system state and wavelength replies into
 * ID_ERROR. The other methods assume the port is already open. ToggleLights and ToggleOff each
 * build one "CSX" command holding a segment for every channel A to H.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the LED light source board and its eight channels
    internal class Cooled
    {
        /// <summary>
        /// Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text and
        /// the port is closed if it was opened. On success ID_ERROR holds the device line followed
        /// by the three status replies, separated by CR LF.
        /// </summary>
        public int Init(ref string ID_ERROR, SerialPortSpecial GPIOPort)
        {
            // The functions initializes the Port, Opens it, and tests the communication

            int Success = 0;
            ID_ERROR = "";

            try
            {
                GPIOPort.Open();
                // This must run first. It throws on a wrong reply, so the three status queries are
                // only sent to a recognised device.
                QueryCooled(ref ID_ERROR, GPIOPort);
                ID_ERROR = ID_ERROR + "\r\n" + GetUsage(GPIOPort);
                ID_ERROR = ID_ERROR + "\r\n" + GetState(GPIOPort);
                ID_ERROR = ID_ERROR + "\r\n" + GetLamdas(GPIOPort);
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

        public string GetUsage(SerialPortSpecial GPIOPort)
        {
            GPIOPort.WriteLineWithEvent("USAGES\r\n");
            // Reads the first reply line, then appends whatever is already buffered, so a reply
            // spread over several lines is returned as one string.
            string R = GPIOPort.ReadLineWithEvent();
            R = R + GPIOPort.ReadExistingWithEvent();

            return R;
        }

        public string GetState(SerialPortSpecial GPIOPort)
        {
            GPIOPort.WriteLineWithEvent("SYSTEM?\r\n");
            string R = GPIOPort.ReadLineWithEvent();
            R = R + GPIOPort.ReadExistingWithEvent();

            return R;
        }


        public string GetLamdas(SerialPortSpecial GPIOPort)
        {
            GPIOPort.WriteLineWithEvent("LAMS\r\n");
            // CR LF is added back after the first line so that it stays separated from the
            // buffered remainder.
            string R = GPIOPort.ReadLineWithEvent()+"\r\n";
            R = R + GPIOPort.ReadExistingWithEvent();

            return R;
        }

        private void QueryCooled(ref string ID_ERROR, SerialPortSpecial GPIOPort)
        {
            try
            {
                // Any failure here, including the invalid-response throw below, is replaced by the
                // single "not found" exception in the catch.
                GPIOPort.WriteLineWithEvent("XMODEL\r\n");
                ID_ERROR = "Device :" + GPIOPort.ReadLineWithEvent();
                // This removes the echoed "XMODEL=" prefix, leaving "Device :" followed by the
                // model text.
                ID_ERROR = ID_ERROR.Replace("XMODEL=", "");
                // This drains any leftover reply bytes so that they are not read as the answer to
                // the next query.
                GPIOPort.ReadExistingWithEvent();
                if (ID_ERROR.Contains("pE") == false)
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
            // Converts the bool state of the on/off switch to a valid string for the controller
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
        }

        private string GetString(string Channel, bool On, int Value)
        {
            string toret = "";
            if(On)
            {
                // The value is left-padded with zeros to three digits, e.g. ("A", true, 5) gives
                // "ASN005". Values of 1000 or more keep all their digits.
                toret=Channel+"SN"+ Value.ToString().PadLeft(3,'0');
            }
            else
            {
                // An off channel always sends "XF000" whatever value is passed, e.g. "BXF000".
                toret=Channel+"XF"+ 0.ToString().PadLeft(3,'0');
            }
            return toret;
        }

        public void ToggleLights(bool BNC1, bool BNC2, bool BNC3, bool BNC4, bool BNC5, bool BNC6, bool BNC7, bool BNC8, int Channel1Int, int Channel2Int, int Channel3Int, int Channel4Int, int Channel5Int, int Channel6Int, int Channel7Int, int Channel8Int, SerialPortSpecial GPIOPort)
        {
            // The channels are concatenated in order A to H, e.g. channel A on at 50 and the rest
            // off gives "CSXASN050BXF000CXF000...HXF000".
            GPIOPort.WriteLineWithEvent("CSX"+ GetString("A",BNC1,Channel1Int) + GetString("B", BNC2, Channel2Int) + GetString("C", BNC3, Channel3Int) + GetString("D", BNC4, Channel4Int) + GetString("E", BNC5, Channel5Int) + GetString("F", BNC6, Channel6Int) + GetString("G", BNC7, Channel7Int) + GetString("H", BNC8, Channel8Int));
        }

        public void ToggleOff(SerialPortSpecial GPIOPort)
        {
            GPIOPort.WriteLineWithEvent("CSX" + GetString("A", false, 0) + GetString("B", false, 0) + GetString("C", false, 0) + GetString("D", false, 0) + GetString("E", false, 0) + GetString("F", false, 0) + GetString("G", false, 0) + GetString("H", false, 0));
        }


        public void Disconnect(SerialPortSpecial GPIOPort)
        {
            if (GPIOPort.IsOpen)
            {
                try
                {
                    // The finally block closes the port even if sending "#Bye" throws.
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
