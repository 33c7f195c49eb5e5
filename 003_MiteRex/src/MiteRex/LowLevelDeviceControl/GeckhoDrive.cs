using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    /// <summary>
    /// Class to control Gecho Z-stage
    /// </summary>
    public class GeckhoDrive
    {
        /// <summary>
        /// initializes the Gecko Z stage controller
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="ZPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial ZPort)
        {

            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text
            // and the port is closed again.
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
                    ZPort.Close();
                }
            }
            return Success;
        }

        /// <summary>
        /// Writes a command for the Gecko Z stage
        /// </summary>
        /// <param name="CMD"></param>
        /// <param name="ZPort"></param>
        private void WriteGeckhoZPortCmd(string CMD, SerialPortSpecial ZPort)
        {
            // Every command gets its CR LF here, so callers pass only the bare text.
            ZPort.WriteLineWithEvent(CMD + "\r\n");
        }

        /// <summary>
        /// Initializes the gecko homing sequence
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void Home(int Steps, SerialPortSpecial ZPort)
        {
            // Steps is sent as a signed decimal, e.g. Steps 100 sends "HM 100".
            WriteGeckhoZPortCmd("HM " + Steps.ToString(), ZPort);
        }

        /// <summary>
        /// Terminates a command
        /// </summary>
        /// <param name="ZPort"></param>
        public void TeminateCMD(SerialPortSpecial ZPort)
        {
            WriteGeckhoZPortCmd("Term", ZPort);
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
                WriteGeckhoZPortCmd("?ZStage", ZPort);
                ID_ERROR = ZPort.ReadLineWithEvent();
                // This is the same token IndigoZController checks, so both classes accept the same
                // reply.
                if (ID_ERROR.Contains("INDIGO Z") == false)
                {
                    throw new Exception("Z invalid response");
                }
            }
            catch
            {
                // Also catches the invalid-response exception thrown just above and replaces it
                // with this single message.
                throw new Exception("Z stage not found on the selected port");
            }
        }

        /// <summary>
        /// Moves the Gecho Z stage a relative distance
        /// </summary>
        /// <param name="Steps"></param>
        /// <param name="ZPort"></param>
        public void MoveRelative(int Steps, SerialPortSpecial ZPort)
        {
            // The sign of Steps is passed through unchanged, unlike AZoom, which inverts it.
            WriteGeckhoZPortCmd("M " + Steps.ToString(), ZPort);
        }

        /// <summary>
        /// Sets the acceleration parameter of the Z-stage
        /// </summary>
        /// <param name="Acc"></param>
        /// <param name="ZPort"></param>
        public void SetAcc(int Acc, SerialPortSpecial ZPort)
        {
            // Values above 32768 become 32768, and values below 0 become 1, not 0. Zero itself is
            // sent as 0. For example, -5 sends "AC 1" and 40000 sends "AC 32768".
            int Max = 32768;
            int Min = 0;
            if (Acc > Max)
            {
                Acc = Max;
            }
            if (Acc < Min)
            {
                Acc = 1;
            }
            WriteGeckhoZPortCmd("AC " + Acc.ToString(), ZPort);
        }

        /// <summary>
        /// Writes the velocity of the movement for the Gecko Z stage
        /// </summary>
        /// <param name="Vel"></param>
        /// <param name="ZPort"></param>
        public void SetVelocity(int Vel, SerialPortSpecial ZPort)
        {
            // Same limits as SetAcc: -5 sends "VE 1", 0 sends "VE 0", and 40000 sends "VE 32768".
            int Max = 32768;
            int Min = 0;
            if (Vel > Max)
            {
                Vel = Max;
            }
            if (Vel < Min)
            {
                Vel = 1;
            }
            WriteGeckhoZPortCmd("VE " + Vel.ToString(), ZPort);
        }

        /// <summary>
        /// Disconnects the Gecko Z stage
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
        /// No position request is sent to the Gecho Z stage
        /// </summary>
        /// <param name="ZPort"></param>
        public void AskForPosition(SerialPortSpecial ZPort)
        {
        }
    }
}
