// Opto Engineering focus lens (AOL), driven as OptoFocus drives Optotune, in a line protocol:
// "ID?" answers one line naming the lens (containing "AOL"), "MOVE=<value>" sets the focus (no reply).
using System;

namespace MiteRex.LowLevelDeviceControl
{
    internal class OptoEngineeringAOL
    {
        /// <summary>
        /// 0 on success with the lens's ID line in ID_ERROR; 1 with exception text and the port
        /// closed when the reply lacks "AOL" or the read fails.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial OptoPort)
        {
            try
            {
                OptoPort.Open();
                OptoPort.ReadExistingWithEvent();
                OptoPort.WriteLineWithEvent("ID?");
                ID_ERROR = OptoPort.ReadLineWithEvent();
                if (!ID_ERROR.Contains("AOL"))
                {
                    throw new Exception("No Opto Engineering lens found on current port");
                }
            }
            catch (Exception ex)
            {
                if (OptoPort.IsOpen)
                    OptoPort.Close();
                ID_ERROR = ex.ToString();
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Nothing is read back, so this returns without waiting for the lens.
        /// </summary>
        public void Move(int position, SerialPortSpecial OptoPort)
        {
            OptoPort.WriteLineWithEvent("MOVE=" + position);
        }

        /// <summary>
        /// Only closes the port; no command is sent and ID_ERROR is written only on failure.
        /// </summary>
        public int CloseSession(ref string ID_ERROR, SerialPortSpecial OptoPort)
        {
            try
            {
                OptoPort.Close();
            }
            catch (Exception ex)
            {
                ID_ERROR = ex.ToString();
                return 1;
            }
            return 0;
        }
    }
}
