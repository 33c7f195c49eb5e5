using System;
using System.Linq;
using AForge.Video.DirectShow;
using AForge.Video;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace MiteRex.LowLevelDeviceControl
{
    /// <summary>
    /// Class to control the T-axis (Temperature Probe)
    /// </summary>
    internal class IndigoTController
    {
        // Serial port to control the T-axis (Temperature probe)
        SerialPortSpecial SerialPortSpecial = new SerialPortSpecial();

        /// <summary>
        /// Initializes the T-axis (Tempeature probe)
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="TPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial TPort)
        {

            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                TPort.Open();
                QueryTPort(ref ID_ERROR, TPort);
                // The field is replaced only after identification passes. On failure it keeps its
                // previous instance. The other methods here use the TPort parameter, not this
                // field.
                SerialPortSpecial = TPort;
            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (TPort.IsOpen == true)
                {
                    // Closes the port after a failed probe so it is not left open.
                    TPort.Close();
                }
            }
            return Success;
        }

        /// <summary>
        /// Timer tick handler - performs no action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Write commands to the T-axis (Tempeature probe)
        /// </summary>
        /// <param name="CMD"></param>
        /// <param name="TPort"></param>
        private void WriteIndigoTPortCmd(string CMD, SerialPortSpecial TPort)
        {
            // Adds the "#" prefix and the CR LF, so callers pass only the bare command.
            TPort.WriteLineWithEvent("#" + CMD + "\r\n");
        }
        
        /// <summary>
        /// Terminates a command to the T-axis
        /// </summary>
        /// <param name="TPort"></param>
        public void TeminateCMD(SerialPortSpecial TPort)
        {
            WriteIndigoTPortCmd("Term", TPort);
        }

        /// <summary>
        /// Check for a response from the T-axis
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="TPort"></param>
        private void QueryTPort(ref string ID_ERROR, SerialPortSpecial TPort)
        {
            try
            {
                WriteIndigoTPortCmd("?TReader", TPort);
                ID_ERROR = TPort.ReadLineWithEvent();
                // Any reply containing "INDIGO T" passes, including longer text that holds it.
                if (ID_ERROR.Contains("INDIGO T") == false)
                {
                    throw new Exception("T invalid response");
                }
            }
            catch
            {
                // Replaces the invalid-response exception and any port error with one message.
                throw new Exception("T stage not found on the selected port");
            }
        }

        /// <summary>
        /// Disconnects the T-axis
        /// </summary>
        /// <param name="TPort"></param>
        public void Disconnect(SerialPortSpecial TPort)
        {
            try
            {
                // Exceptions from Close are discarded so shutdown can continue.
                TPort.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a request to the T-axis to send the current temperature
        /// </summary>
        /// <param name="TPort"></param>
        public void AskForTemperature(SerialPortSpecial TPort)
        {
            // Only the request is sent here. The temperature reply is left for the caller to read.
            WriteIndigoTPortCmd("?TEMP", TPort);
        }
    }
}
