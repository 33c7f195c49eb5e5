using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the XY stage including the 4 buttone joystick if fitted
    internal class IndigoXYController
    {
        // Set the speed of the joystick buttons
        public void SetJoystickSpeed(int Speed, SerialPortSpecial XYPort)
        {
            // Speed is sent as a signed decimal, e.g. 5 sends "#JoySpeed=5".
            XYPort.WriteLineWithEvent("#JoySpeed=" + Speed.ToString() + "\r\n");
        }

        // Resets the EEPROM of the XY stage
        public void Reset(SerialPortSpecial XYPort)
        {
            // No reply is read after the reset command.
            XYPort.WriteLineWithEvent("#CONTROL.RESET\r\n");
        }

        // Toggle Joystick Z-Move ON(1) or OFF(0)
        public void WriteEEPROM_ZMode(SerialPortSpecial XYPort, int Status)
        {
            // Status is not checked. The comments use 1 for on and 0 for off, but any int is sent
            // as written.
            XYPort.WriteLineWithEvent("#EEPRPOM.ZMode=" + Status.ToString()+"\r\n");
        }

        // Toggle Joystick XY move ON(1) or OFF(0)
        public void WriteEEPROM_AxisMode(SerialPortSpecial XYPort, int Status)
        {
            // Status is not validated, so 1 sends "#EEPRPOM.AxisMode=1".
            XYPort.WriteLineWithEvent("#EEPRPOM.AxisMode=" + Status.ToString()+"\r\n");
        }

        // Toggle remote alarm function ON(1) or OFF(0)
        public void WriteEEPROM_AlarmMode(SerialPortSpecial XYPort, int Status)
        {
            XYPort.WriteLineWithEvent("#EEPRPOM.AlarmMode=" + Status.ToString()+"\r\n");
        }

        // Toggle restrict limits ON(1) or OFF(0)
        public void WriteEEPROM_RestrictedMode(SerialPortSpecial XYPort, int Status)
        {
            XYPort.WriteLineWithEvent("#EEPRPOM.RestrictedMode=" + Status.ToString()+"\r\n");
        }

        // Read the joystyck Z-Mode status
        public void ReadEEPROM_ZMode(SerialPortSpecial XYPort)
        {
            // Only the query is sent. The reply stays in the buffer for the caller to read.
            XYPort.WriteLineWithEvent("#?EEPRPOM.ZMode\r\n");
        }

        // Read the joystyck XY-Mode status
        public void ReadEEPROM_AxisMode(SerialPortSpecial XYPort)
        {
            XYPort.WriteLineWithEvent("#?EEPRPOM.AxisMode\r\n");
        }

        // Read the remote alarm status
        public void ReadEEPROM_AlarmMode(SerialPortSpecial XYPort)
        {
            XYPort.WriteLineWithEvent("#?EEPRPOM.AlarmMode\r\n");
        }

        // Read the relay restriction status
        public void ReadEEPROM_RestrictedMode(SerialPortSpecial XYPort)
        {
            XYPort.WriteLineWithEvent("#?EEPRPOM.RestrictedMode\r\n");
        }

        // Initialize the XY stage
        public int Init(ref string ID_ERROR, SerialPortSpecial XYPort)
        {
            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text
            // and the port is closed.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                XYPort.Open();
                QueryIndigoXY(ref ID_ERROR, XYPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (XYPort.IsOpen == true)
                {
                    XYPort.Close();
                }
            }
            return Success;
        }

        // Check for a defined response from the XY stage
        private void QueryIndigoXY(ref string ID_ERROR, SerialPortSpecial XYPort)
        {
            try
            {
                XYPort.WriteLineWithEvent("#?XYStage\r\n");
                ID_ERROR = XYPort.ReadLineWithEvent();
                // The reply must contain "INDIGO XY". A reply carrying only "INDIGO X" fails here.
                if (ID_ERROR.Contains("INDIGO XY")==false)
                {
                    throw new Exception("XY invalid response");
                }
            }
            catch
            {
                // Both a wrong reply and a port error are reported with this one message.
                throw new Exception("XY stage not found on the selected port");
            }
        }

        // Initiates the origin search function of the XY stage
        public void OriginSearch(SerialPortSpecial XYPort)
        {
            XYPort.WriteLineWithEvent("#OS\r\n");
        }

        public void Lock(bool isLocked,SerialPortSpecial XYPort)
        {
            // True sends "#Lock" and false sends "#Unlock". No reply is read.
            if(isLocked)
            {
                XYPort.WriteLineWithEvent("#Lock\r\n");
            }
            else
            {
                XYPort.WriteLineWithEvent("#Unlock\r\n");
            }
        }

        // Sets the accelleration and speed of the XY stage during the normal function mode
        public void SetNormalParameters(int Speed, int Acceleration, SerialPortSpecial XYPort)
        {
            // Speed and acceleration are sent as two separate commands, speed first.
            XYPort.WriteLineWithEvent("#Speed.Normal=" + Speed.ToString() + "\r\n");
            XYPort.WriteLineWithEvent("#Accel.Normal=" + Acceleration.ToString() + "\r\n");
        }

        // Set the accelleration and speed of the XY stage during the homing function mode
        public void SetOriginParameters(int Speed, int Acceleration, SerialPortSpecial XYPort)
        {
            // Same two-step form, under the ".Origin" keys.
            XYPort.WriteLineWithEvent("#Speed.Origin=" + Speed.ToString() + "\r\n");
            XYPort.WriteLineWithEvent("#Accel.Origin=" + Acceleration.ToString() + "\r\n");
        }

        // Move the XY stage using absolute positioning in the X axis
        public void MoveMotorX(int Position, SerialPortSpecial XYPort)
        {
            // Position is sent as a signed decimal, e.g. 1500 sends "#Pos.X=1500".
            XYPort.WriteLineWithEvent("#Pos.X=" + Position.ToString() + "\r\n");
        }

        // Move the XY stage using absolute positioning in the Y axis
        public void MoveMotorY(int Position, SerialPortSpecial XYPort)
        {
            XYPort.WriteLineWithEvent("#Pos.Y=" + Position.ToString() + "\r\n");
        }

        // Move the XY stage using absolute positioning in the XY axes
        public void MoveMotorXY(int PositionX, int PositionY, SerialPortSpecial XYPort,bool Flip)
        {
            // Flip swaps the order of the two values in the frame. For (10, 20), false sends
            // "#Pos=10=20" and true sends "#Pos=20=10".
            if(Flip == false)
            {
                XYPort.WriteLineWithEvent("#Pos=" + PositionX.ToString() + "=" + PositionY.ToString() + "\r\n");
            }
            else
            {
                XYPort.WriteLineWithEvent("#Pos=" + PositionY.ToString() + "=" + PositionX.ToString() + "\r\n");
            }
        }

        // Disconnects the XY stage
        public void Disconnect(SerialPortSpecial XYPort)
        {
            // Closes only an open port. An exception from Close is passed on to the caller.
            if (XYPort.IsOpen)
            {
                XYPort.Close();
            }
        }
    }
}
