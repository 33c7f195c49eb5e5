using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    /// <summary>
    /// Class to control the Lightsheet-Z Axis Zoom
    /// </summary>
    public class AZoom
    {
        /// <summary>
        /// initializes the Lightsheetst-Z Axis Zoom
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial ZPort)
        {

            // Returns 0 on success and 1 on any failure. On failure ID_ERROR holds the exception
            // text rather than a device name.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                ZPort.Open();
                QueryZPort(ref ID_ERROR, ZPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                // Closes the port after a failed probe so it is not left open for the next Init
                // attempt.
                if (ZPort.IsOpen == true)
                {
                    ZPort.Close();
                }
            }
            return Success;
        }

        /// <summary>
        /// Writes commands to the lightsheet - Z Axis Zoom
        /// </summary>
        /// <param name="CMD"></param>
        /// <param name="ZPort"></param>
        private void WritAZoomZPortCmd(string CMD, SerialPortSpecial ZPort)
        {
            ZPort.WriteLineWithEvent(CMD);
        }

        /// <summary>
        /// Terminates a command
        /// </summary>
        /// <param name="ZPort"></param>
        public void TeminateCMD(SerialPortSpecial ZPort)
        {
            // "!" goes through the same writer as every other command, and this class appends no
            // CR LF, unlike the Indigo controllers.
            WritAZoomZPortCmd("!", ZPort);
        }

        /// <summary>
        /// Check for a response from the Lightsheet - Z-Zoom
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        private void QueryZPort(ref string ID_ERROR, SerialPortSpecial ZPort)
        {
            try
            {
                WritAZoomZPortCmd("QF", ZPort);
                // The reply is read only to confirm that the device answers. The next line
                // overwrites it, so any line received counts as success.
                ID_ERROR = ZPort.ReadLineWithEvent();
                ID_ERROR = "AZOOM";
            }
            catch
            {
                // Any failure in the write or the read is reported with this one message, and the
                // inner exception text is lost.
                throw new Exception("Z stage not found on the selected port");
            }
        }

        /// <summary>
        /// Legacy function meant to be used with Gecho Z stage
        /// Sends nothing to the lightsheet - Z-Zoom
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void MoveAbsolute(int Steps, SerialPortSpecial ZPort)
        {
        }

        /// <summary>
        /// Move the lightsheet -Z zoom to a relative position
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void MoveRelative(int Steps, SerialPortSpecial ZPort)
        {
            // Steps is negated before sending, so Steps 250 sends "MF -250". In unchecked
            // arithmetic int.MinValue negates to itself.
            WritAZoomZPortCmd("MF " + (-Steps).ToString(), ZPort);
        }

        /// <summary>
        /// Disconnects the lightsheet - z zoom
        /// </summary>
        /// <param name="ZPort"></param>
        public void Disconnect(SerialPortSpecial ZPort)
        {
            try
            {
                ZPort.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a request to the lightsheet - Z to send the current position
        /// </summary>
        /// <param name="ZPort"></param>
        public void AskForPosition(SerialPortSpecial ZPort)
        {
            // Only the request is sent here. The reply stays in the receive buffer for whoever
            // reads the port next.
            WritAZoomZPortCmd("QF", ZPort);
        }
    }
}
