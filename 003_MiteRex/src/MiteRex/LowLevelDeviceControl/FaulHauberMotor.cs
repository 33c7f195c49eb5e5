/*
 * Controls one motor on a serial port with text commands. init opens the port, requires a
 * non-empty reply to "GTYP" and then engages the drive with "0EN"; on failure the port is closed
 * and the exception text is returned. Move sends a fixed run of parameter commands, then a
 * position target and a start command. CheckString tests one bit of a numeric status reply against
 * the Status enum.
 */
using System;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class FaulHauberMotor
    {
        public enum Status
        {
            /// <summary>
            /// The value is the bit number CheckString tests, counted from the least significant
            /// bit.
            /// </summary>
            PositionAttained = 16
        }
        /// <summary>
        /// Returns 0 with the type reply in ID_ERROR, or 1 with the exception text.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial MotorPort)
        {
            int ret = 0;
            try
            {
                MotorPort.Open();
                ID_ERROR = "";
                QueryFaulhauber(ref ID_ERROR, MotorPort);
                DriveEngagment(true, MotorPort);
                ret = 0;
            }
            catch (Exception ex)
            {
                if (MotorPort.IsOpen)
                    MotorPort.Close();
                ID_ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

        public void DriveEngagment(bool Engage, SerialPortSpecial MotorPort)
        {
            if (Engage)
            {
                MotorPort.WriteLineWithEvent("0EN");
            }
            else
            {
                MotorPort.WriteLineWithEvent("0DI");
            }
        }
        private string IntToBinaryString(Int32 val)
        {

            return Convert.ToString(val, 2);
        }
        /// <summary>
        /// Parses the trimmed input as an int, writes it in binary and reads the character Check +
        /// 1 places from the right. For PositionAttained (16), the input "65536" gives a
        /// 17-character string whose first character is '1', so the result is true. A binary string
        /// shorter than 17 characters makes the index negative; the caught exception leaves the
        /// result false. Any non-numeric input also returns false.
        /// </summary>
        public bool CheckString(string Input, Status Check)
        {

            bool Ret = false;

            Int32 val = 0;

            if (int.TryParse(Input.Trim(), out val))
            {
                Console.WriteLine(Input);

                string strBin = IntToBinaryString(val);
                Console.WriteLine(strBin);
                try
                {
                    Console.WriteLine(strBin[strBin.Count() - ((int)Check + 1)]);
                    if (strBin[strBin.Count() - ((int)Check + 1)] == '1')
                    {
                        Ret = true;
                    }
                }
                catch { }
            }
            return Ret;
        }
        /// <summary>
        /// Acceleration is used for both the acceleration and deceleration commands. The values for
        /// POR, I, PP, PD, LPC and LCC are fixed.
        /// </summary>
        public void Move(int Position, int Speed, int Acceleration, SerialPortSpecial MotorPort)
        {
            MotorPort.WriteLineWithEvent("NP");

            Console.WriteLine(Speed);
            MotorPort.WriteLineWithEvent("0SP" + Speed.ToString());
            MotorPort.WriteLineWithEvent("0POR" + (70).ToString());
            MotorPort.WriteLineWithEvent("0I" + (1).ToString());
            MotorPort.WriteLineWithEvent("0PP" + (25).ToString());
            MotorPort.WriteLineWithEvent("0PD" + (1).ToString());
            MotorPort.WriteLineWithEvent("0LPC" + (12000).ToString());
            MotorPort.WriteLineWithEvent("0LCC" + (12000).ToString());
            MotorPort.WriteLineWithEvent("0AC" + Acceleration.ToString());
            MotorPort.WriteLineWithEvent("0DEC" + Acceleration.ToString());
            // The sign is inverted on the way out: 500 sends "0LA-500", -500 sends "0LA500" and 0
            // sends "0LA0".
            if (Position > 0)
            {
                MotorPort.WriteLineWithEvent("0LA-" + Position.ToString());
            }
            else
            {
                MotorPort.WriteLineWithEvent("0LA" + Math.Abs(Position).ToString());
            }
            MotorPort.WriteLineWithEvent("0M");

        }

        public void SetOrigin(SerialPortSpecial motorPort)
        {
            motorPort.WriteLineWithEvent("HO");
        }
        /// <summary>
        /// An empty trimmed reply and a failed read both end in the same exception.
        /// </summary>
        private void QueryFaulhauber(ref string ID_ERROR, SerialPortSpecial motorPort)
        {

            motorPort.WriteLineWithEvent("GTYP");
            try
            {
                ID_ERROR = motorPort.ReadLineWithEvent().Trim();

                if (ID_ERROR == "")
                {
                    throw new Exception("FaulHauber motor not found on selected port");
                }
            }
            catch
            {
                throw new Exception("FaulHauber motor not found on selected port");
            }
        }

        public int CloseSession(SerialPortSpecial MotorPort, ref string ERROR)
        {
            int ret = 0;
            try
            {
                MotorPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }
    }
}
