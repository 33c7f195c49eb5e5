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
        /// <param name="ZPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial ZPort)
        {

            int Success = 0;
            ID_ERROR = "";

            try
            {
                ZPort.Open();
                QueryTPort(ref ID_ERROR, ZPort);
                SerialPortSpecial = ZPort;
            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (ZPort.IsOpen == true)
                {
                    ZPort.Close();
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
        /// <param name="ZPort"></param>
        private void WriteIndigoTPortCmd(string CMD, SerialPortSpecial ZPort)
        {
            ZPort.WriteLineWithEvent("#" + CMD + "\r\n");
        }
        
        /// <summary>
        /// Terminates a command to the T-axis
        /// </summary>
        /// <param name="ZPort"></param>
        public void TeminateCMD(SerialPortSpecial ZPort)
        {
            WriteIndigoTPortCmd("Term", ZPort);
        }

        /// <summary>
        /// Check for a response from the T-axis
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        private void QueryTPort(ref string ID_ERROR, SerialPortSpecial ZPort)
        {
            try
            {
                WriteIndigoTPortCmd("?TReader", ZPort);
                ID_ERROR = ZPort.ReadLineWithEvent();
                if (ID_ERROR.Contains("INDIGO T") == false)
                {
                    throw new Exception("T invalid response");
                }
            }
            catch
            {
                throw new Exception("T stage not found on the selected port");
            }
        }

        /// <summary>
        /// Disconnects the T-axis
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
        /// Sends a request to the T-axis to send the current temperature
        /// </summary>
        /// <param name="TPort"></param>
        public void AskForTemperature(SerialPortSpecial TPort)
        {
            WriteIndigoTPortCmd("?TEMP", SerialPortSpecial);
        }
    }
}
