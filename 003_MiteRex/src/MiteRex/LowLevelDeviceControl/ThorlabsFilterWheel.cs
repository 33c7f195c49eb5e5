using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    /// <summary>
    /// Class to control the Thorlabs Filter Wheel FW-102C
    /// </summary>
    class ThorlabsFilterWheel
    {
        /// <summary>
        /// Writes commands of the Thorlabs fitler wheel
        /// </summary>
        /// <param name="Cmd"></param>
        /// <param name="FilterPort"></param>
        public void WriteThorlabCmd(string Cmd, SerialPortSpecial FilterPort) 
        {
            // Encoding.ASCII turns any non-ASCII character into '?'. Two CR bytes are then added,
            // so "pos?" goes out as six bytes.
            var UniByte = System.Text.Encoding.ASCII.GetBytes(Cmd.ToArray());
            var data = UniByte.ToList();
            data.Add(0x0d);
            data.Add(0x0d);
            // The whole buffer, including both CR bytes, is passed from offset 0.
            FilterPort.WriteWithEvent(data.ToArray(),0, data.Count());
        }

        /// <summary>
        /// Initializes the Thorlabs filter wheel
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
        /// check for a response from the Thorlabs filter wheel
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="FilterPort"></param>
        public void QueryThorlab(ref string ID_ERROR, SerialPortSpecial FilterPort)
        {
            try
            {
                WriteThorlabCmd("*idn?", FilterPort);
                ID_ERROR = FilterPort.ReadLineWithEvent();
                // The reply must contain "FW102C/FW212C". It is then replaced by a fixed name.
                if (ID_ERROR.Contains("FW102C/FW212C") == true)
                {
                    ID_ERROR = "THORLABS FILTERWHEEL FW102C";
                }
                else
                {
                    // The outer catch catches this throw, and Init then overwrites ID_ERROR with
                    // the exception text.
                    ID_ERROR = "Filter wheel not found on the selected port";
                    throw new Exception("Filter wheel not found on the selected port");
                }
            }
            catch
            {
                // A wrong reply and any port error both reach Init as this one message.
                throw new Exception("Filter wheel not found on the selected port");
            }
        }

        /// <summary>
        /// Moves Thorlabs filter wheel to its home position
        /// </summary>
        /// <param name="FilterPort"></param>
        public void Home(SerialPortSpecial FilterPort)
        {
            // Sends the same command as MovePosition(0).
            WriteThorlabCmd("pos=1", FilterPort);
        }

        /// <summary>
        /// Requests the current position of the Thorlabs filter wheel
        /// </summary>
        /// <param name="FilterPort"></param>
        public void WriteGetPosition(SerialPortSpecial FilterPort)
        {
            WriteThorlabCmd("pos?", FilterPort);
        }

        /// <summary>
        /// Move the Thorlabs Filter wheel to a defined position
        /// </summary>
        /// <param name="FilterPort"></param>
        /// <param name="Position"></param>
        public void MovePosition(SerialPortSpecial FilterPort, int Position)
        {
            // Zero-based Position maps to the one-based pos value, so 0 sends "pos=1" and 5 sends
            // "pos=6". Other values send nothing.
            switch (Position)
            {
                case 0:
                    WriteThorlabCmd("pos=1", FilterPort);
                    break;
                case 1:
                    WriteThorlabCmd("pos=2", FilterPort);
                    break;
                case 2:
                    WriteThorlabCmd("pos=3", FilterPort);
                    break;
                case 3:
                    WriteThorlabCmd("pos=4", FilterPort);
                    break;
                case 4:
                    WriteThorlabCmd("pos=5", FilterPort);
                    break;
                case 5:
                    WriteThorlabCmd("pos=6", FilterPort);
                    break;
            }
        }


        /// <summary>
        /// Disconnects the Thorlabs filter wheel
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
    }
}
