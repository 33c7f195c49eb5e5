using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    /// <summary>
    /// Class for the controlling the Z axis
    /// </summary>
    internal class IndigoZController
    {
        /// <summary>
        /// Initializes the Z stage
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial ZPort)
        {

            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text.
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
                if (ZPort.IsOpen == true)
                {
                    // Closes the port after a failed probe so a later Init can open it again.
                    ZPort.Close();
                }
            }
            return Success;
        }

        /// <summary>
        /// Writes a command to the Z stage
        /// </summary>
        /// <param name="CMD"></param>
        /// <param name="ZPort"></param>
        private void WriteIndigoZPortCmd(string CMD, SerialPortSpecial ZPort)
        {
            // Adds the "#" prefix and the CR LF, so callers pass only the bare command.
            ZPort.WriteLineWithEvent("#" + CMD + "\r\n");
        }
        
        /// <summary>
        /// Send a Home command to the Z stage. The Z stage typically retracts all the way back, hitting a limit switch
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void Home(int Steps, SerialPortSpecial ZPort)
        {
            // Steps is sent as a signed decimal, e.g. 400 sends "#Home=400".
            WriteIndigoZPortCmd("Home=" + Steps.ToString(), ZPort);
        }

        /// <summary>
        /// Terminates a command - no further processing should occur afterwards
        /// </summary>
        /// <param name="ZPort"></param>
        public void TeminateCMD(SerialPortSpecial ZPort)
        {
            WriteIndigoZPortCmd("Term", ZPort);
        }

        /// <summary>
        /// Check for a response from the Z stage
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        private void QueryZPort(ref string ID_ERROR, SerialPortSpecial ZPort)
        {
            try
            {
                WriteIndigoZPortCmd("?ZStage", ZPort);
                ID_ERROR = ZPort.ReadLineWithEvent();
                // This is the same token GeckhoDrive checks, so both classes accept the same
                // reply.
                if (ID_ERROR.Contains("INDIGO Z") == false)
                {
                    throw new Exception("Z invalid response");
                }
            }
            catch
            {
                // Replaces the invalid-response exception and any port error with one message.
                throw new Exception("Z stage not found on the selected port");
            }
        }

        /// <summary>
        /// Moves the Z stage to a defined position
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void MoveAbsolute(int Steps, SerialPortSpecial ZPort)
        {
            // Steps is sent unchanged, so a negative value goes out as "#MoveA=-100".
            WriteIndigoZPortCmd("MoveA=" + Steps.ToString(), ZPort);
        }

        /// <summary>
        /// Moves the Z stage a relative distance
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void MoveRelative(int Steps, SerialPortSpecial ZPort)
        {
            // The sign of Steps is not inverted, unlike AZoom.MoveRelative.
            WriteIndigoZPortCmd("MoveR=" + Steps.ToString(), ZPort);
        }

        /// <summary>
        /// The value is sent under the "Acc" key, e.g. 250 sends "#Acc=250".
        /// </summary>
        public void SetSpeed(int Speed, SerialPortSpecial ZPort)
        {
            WriteIndigoZPortCmd("Acc=" + Speed.ToString(), ZPort);
        }

        /// <summary>
        /// Disconnects the Z-stage - typically upon application shutdown
        /// </summary>
        /// <param name="ZPort"></param>
        public void Disconnect(SerialPortSpecial ZPort)
        {
            try
            {
                // Exceptions from Close are discarded so shutdown can continue.
                ZPort.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a request to the Z stage to send its current position
        /// </summary>
        /// <param name="ZPort"></param>
        public void AskForPosition(SerialPortSpecial ZPort)
        {
            // Only the request is sent here. The position reply is not read.
            WriteIndigoZPortCmd("?Pos", ZPort);
        }
    }
}
