using System;
using System.Linq;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the Thorlabs filter slider
    class ThorlabsFilterSlider
    {
        /// <summary>
        /// Initializes the Thorlabs Filter slider
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="FilterPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial FilterPort)
        {
            // Returns 0 on success and 1 on failure. On failure ID_ERROR holds the exception text
            // and the port is closed.
            int Success = 0;
            ID_ERROR = "";

            try
            {
                FilterPort.Open();
                QueryThorlab(ref ID_ERROR, FilterPort);

            }
            catch (Exception ex)
            {
                Success = 1;
                ID_ERROR = ex.ToString();
                if (FilterPort.IsOpen == true)
                {
                    FilterPort.Close();
                }
            }
            return Success;
        }


        /// <summary>
        /// Requests the Thorlabs filter slider to move to its home position
        /// </summary>
        /// <param name="FilterPort"></param>
        public void Home(SerialPortSpecial FilterPort)
        {
            // This class adds no prefix or terminator of its own. The command text is passed as
            // written.
            FilterPort.WriteLineWithEvent("0ho0");
        }

        /// <summary>
        /// Requests the current position of the thorlabs filter slider
        /// </summary>
        /// <param name="FilterPort"></param>
        public void WriteGetPosition(SerialPortSpecial FilterPort)
        {
            // Only the request is sent. The position reply is left for the caller to read.
            FilterPort.WriteLineWithEvent("0gp");
        }

        /// <summary>
        /// Requests the Thorlabs filter slider to move to a defined position
        /// </summary>
        /// <param name="FilterPort"></param>
        /// <param name="Position"></param>
        public void MovePosition(SerialPortSpecial FilterPort, int Position)
        {
            // Position 0 to 3 selects one of four fixed command strings, sent verbatim. Any other
            // value sends nothing and raises no error.
            switch (Position)
            {
                case 0:
                    FilterPort.WriteLineWithEvent("0ma00000000");
                    break;
                case 1:
                    FilterPort.WriteLineWithEvent("0ma00000020");
                    break;
                case 2:
                    FilterPort.WriteLineWithEvent("0ma00000040");
                    break;
                case 3:
                    FilterPort.WriteLineWithEvent("0ma00000060");
                    break;
            }
        }

        /// <summary>
        /// Disconnects the Thorlabs filter slider
        /// </summary>
        /// <param name="FilterPort"></param>
        public void Disconnect(SerialPortSpecial FilterPort)
        {
            try
            {
                // Exceptions from Close are discarded.
                FilterPort.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Check for a defined response from the Thorlabs Filter slider
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="FilterPort"></param>
        public void QueryThorlab(ref string ID_ERROR, SerialPortSpecial FilterPort)
        {
            try
            {
                FilterPort.WriteLineWithEvent("0in");
                ID_ERROR = FilterPort.ReadLineWithEvent();
                // The reply must contain "0IN". On success it is kept with a label in front.
                if (ID_ERROR.Contains("0IN") == true)
                {
                    ID_ERROR = "Thorlabs Filter Slider - " + ID_ERROR;
                }
                else
                {
                    // The outer catch catches this throw, and Init then replaces ID_ERROR with the
                    // exception text.
                    ID_ERROR = "Filter slider not found on the selected port";
                    throw new Exception("Filter slider not found on the selected port");
                }
            }
            catch
            {
                // The rethrow uses the same message, so a wrong reply and a port error look the
                // same to Init.
                throw new Exception("Filter slider not found on the selected port");
            }
        }
    }
}
