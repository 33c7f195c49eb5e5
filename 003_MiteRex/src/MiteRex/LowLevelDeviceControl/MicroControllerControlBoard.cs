/*
 * Talks to a controller board over a serial port with plain ReadLine and WriteLine rather than the
 * WithEvent calls. Init opens the port, discards pending input, sends "?Controller?" and accepts a
 * reply mentioning "Indigo Controller" or "Already Connected". The other methods write single "#"
 * commands, and CloseSession sends "XControllerX" before closing.
 */
using MiteRex.Properties;
using System;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class MicroControllerControlBoard
    {
        /// <summary>
        /// Returns 0 with ID_ERROR set to "Indigo Controller", or 1 with the exception text after
        /// closing the port.
        /// </summary>
        public int Init(ref string ID_ERROR, SerialPortSpecial MicroControllerPort)
        {
            int ret = 0;

            try
            {
                MicroControllerPort.Open();
                ID_ERROR = "";
                MicroControllerPort.ReadExisting();
                MicroControllerPort.WriteLine("?Controller?");
                QueryMCController(ref ID_ERROR, MicroControllerPort);
            }
            catch (Exception ex)
            {
                if (MicroControllerPort.IsOpen)
                    MicroControllerPort.Close();
                ID_ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Shows a message box only when the reply contains "Calibrate"; a failed read is ignored
        /// and shows nothing.
        /// </summary>
        public void Calibrate(SerialPortSpecial MicroControllerPort)
        {
            MicroControllerPort.WriteLine("#Calibrate");

            string Response = "";

            try
            {
                Response = MicroControllerPort.ReadLine();
                if (Response.Contains("Calibrate"))
                {
                    System.Windows.Forms.MessageBox.Show("Device Calibrated");
                }
            }
            catch
            {
            }
        }

        public void Feedback(bool Alive, SerialPortSpecial MicroControllerPort)
        {
            if (Alive)
            {
                MicroControllerPort.WriteLine("#Measure");
            }
            else
            {
                MicroControllerPort.WriteLine("#MeasureX");
            }
        }
        /// <summary>
        /// Only the three listed read types send a command; any other value sends nothing.
        /// </summary>
        public void SetReadMode(SerialPortSpecial MicroControllerPort, ControllerReadType readType)
        {
            switch (readType)
            {
                case ControllerReadType.XY_Stage:
                    MicroControllerPort.WriteLine("#ModeXY");
                    break;
                case ControllerReadType.Z_Stage:
                    MicroControllerPort.WriteLine("#ModeZS");
                    break;
                case ControllerReadType.X_Stage:
                    MicroControllerPort.WriteLine("#ModeXS");
                    break;

            }
        }

        /// <summary>
        /// On failure the port is closed if it is still open, and 1 is returned with the exception
        /// text.
        /// </summary>
        public int CloseSession(SerialPortSpecial MicroControllerPort, ref string ERROR)
        {
            int ret = 0;
            try
            {

                MicroControllerPort.WriteLine("XControllerX");
                MicroControllerPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                if (MicroControllerPort.IsOpen)
                    MicroControllerPort.Close();
                ERROR = ex.ToString();
                ret = 1;
            }
            return ret;

        }

        private void QueryMCController(ref string iD_ERROR, SerialPortSpecial microControllerPort)
        {
            try
            {
                iD_ERROR = microControllerPort.ReadLine();
                if (iD_ERROR.Contains("Indigo Controller") || iD_ERROR.Contains("Already Connected"))
                {
                    // Both accepted replies are normalised to the same ID string.
                    iD_ERROR = "Indigo Controller";
                }
                else
                {
                    throw new Exception("No controller found");
                }
            }
            catch
            {
                throw new Exception("No controller found");
            }
        }
    }
}
