using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the X Stage Axis
    internal class IndigoXController
    {
        // Resets the fitted X stage
        public void Reset(SerialPortSpecial XPort)
        {
            // The "#" and CR LF are written inline. No reply is read.
            XPort.WriteLineWithEvent("#RESET\r\n");
        }

        // Initializes the X stage Axis
        public int Init(ref string ID_ERROR, SerialPortSpecial XPort)
        {
            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text
            // and the port is closed.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                XPort.Open();
                QueryIndigoX(ref ID_ERROR, XPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (XPort.IsOpen == true)
                {
                    XPort.Close();
                }
            }
            return Success;
        }

        // Check for a defined response from the fitted X stage
        private void QueryIndigoX(ref string ID_ERROR, SerialPortSpecial XPort)
        {
            try
            {
                XPort.WriteLineWithEvent("#?XStage\r\n");
                ID_ERROR = XPort.ReadLineWithEvent();
                // Any reply containing "INDIGO XY" also contains "INDIGO X", so this check also
                // passes for such a reply.
                if (ID_ERROR.Contains("INDIGO X") == false)
                {
                    throw new Exception("X invalid response");
                }
            }
            catch
            {
                // Replaces the invalid-response exception and any port error with one message.
                throw new Exception("X stage not found on the selected port");
            }
        }

        // Initializes the origin search of the fitted X stage
        public void OriginSearch(SerialPortSpecial XPort)
        {
            XPort.WriteLineWithEvent("#OS\r\n");
        }

        // Sets the accelleration and speed of the X stage during the normal function mode
        public void SetNormalParameters(int Speed, int Acceleration, SerialPortSpecial XPort)
        {
            // Speed and acceleration are sent as two separate commands, speed first.
            XPort.WriteLineWithEvent("#Speed.Normal=" + Speed.ToString() + "\r\n");
            XPort.WriteLineWithEvent("#Accel.Normal=" + Acceleration.ToString() + "\r\n");
            
        }

        // Set the accelleration and speed of the X stage during the homing function mode
        public void SetOriginParameters(int Speed, int Acceleration, SerialPortSpecial XPort)
        {
            // Uses the same two-command form as the normal parameters, under the ".Origin" keys.
            XPort.WriteLineWithEvent("#Speed.Origin=" + Speed.ToString() + "\r\n");
            XPort.WriteLineWithEvent("#Accel.Origin=" + Acceleration.ToString() + "\r\n");

        }

        // Stops the fitted X stage
        public void Stop(SerialPortSpecial XPort)
        {
            XPort.WriteLineWithEvent("#STOP\r\n");
        }

        // Move the X stage using absolute positioning
        public void Move(int Position, int Speed, int Accel, SerialPortSpecial XPort)
        {
            // Sends one frame with the fields separated by "=". For example, Move(1000, 50, 20)
            // sends "#PSA=1000=50=20".
            XPort.WriteLineWithEvent("#PSA=" + Position.ToString() + "=" + Speed.ToString() + "=" + Accel.ToString() + "\r\n");
        }

        // Disconnects the fitted X stage
        public void Disconnect(SerialPortSpecial XPort)
        {
            // Closes only an open port. An exception from Close is passed on to the caller.
            if (XPort.IsOpen)
            {
                XPort.Close();
            }
        }
    }
}
