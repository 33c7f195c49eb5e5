using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

namespace MiteRex.LowLevelDeviceControl
{
    // Class to control the HeidenHain ND280 digital read out
    internal class HeidenHainND280
    {
        /// <summary>
        /// initializes the HeidenHain ND280 type obj
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="EncoderPort"></param>
        /// <returns></returns>
        public int Init(ref string ID_ERROR, SerialPortSpecial EncoderPort)
        {
            // Starts at 1 and becomes 0 only once the identify check has passed.
            int Success = 1;
            try
            {
                // Enable both Rs and DTR on the port. DTR & RTS = Voltage (Required as Renishaw encoder that require clock pulse on RTS for data pulse on TX)
                EncoderPort.DtrEnable = true;
                // Both lines are set before Open, so they are already asserted when the port opens
                // and the stale buffer is read.
                EncoderPort.RtsEnable = true;
                // Open selected port
                EncoderPort.Open();
                // Reads whatever is in the Buffer
                EncoderPort.ReadExistingWithEvent();
                // Checks for a return string
                QueryND280(ref ID_ERROR, EncoderPort);
                Success = 0;
            }
            catch (Exception ex)
            {
                // Closes the port before the error text is captured. The second check below then
                // finds it already closed.
                if (EncoderPort.IsOpen == true)
                {
                    EncoderPort.Close();
                }
                ID_ERROR = ex.ToString();
                Success = 1;
                if (EncoderPort.IsOpen == true)
                {
                    EncoderPort.Close();
                }
            }
            // Returns 0 on success and 1 on failure, the same as the other controllers.
            return Success;
        }

        public void ResetEncoder(SerialPortSpecial EncoderPort)
        {
            // The reply is taken from whatever has already arrived, then discarded.
            EncoderPort.WriteLineWithEvent("?S0000\r\n");
            string Reply = EncoderPort.ReadExistingWithEvent();   
        }

        /// <summary>
        /// set the zero point of the ND280 encoder
        /// </summary>
        /// <param name="EncoderPort"></param>
        public void ZeroEncoder(SerialPortSpecial EncoderPort)
        {
            try
            {
                // Send the zero command
                EncoderPort.WriteLineWithEvent("?T0000\r\n");
                // The two commands are sent back to back, with no reply read between them.
                EncoderPort.WriteLineWithEvent("?T0104\r\n");
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// get the current measurement of the ND280 encoder
        /// </summary>
        /// <param name="EncoderPort"></param>
        /// <returns></returns>
        public string Getmeasurement(SerialPortSpecial EncoderPort)
        {
            // Discards stale input so that the line read next belongs to this request.
            EncoderPort.ReadExisting();
            EncoderPort.WriteLineWithEvent("?F0002\r\n");
            string encout = EncoderPort.ReadLineWithEvent();
            encout = encout.Trim();
            // Removes edge whitespace and inner spaces, e.g. " 1 2.5 " becomes "12.5".
            encout = encout.Replace(" ", "");
            return encout;
        }

        /// <summary>
        /// Lock the keypad of the ND280 encoder
        /// </summary>
        /// <param name="EncoderPort"></param>
        public void LockKeypad(SerialPortSpecial EncoderPort)
        {
            EncoderPort.WriteLineWithEvent("?S0001\r\n");
            // The reply is read and dropped so it does not come before the next answer.
            string encout = EncoderPort.ReadLineWithEvent();
        }

        /// <summary>
        /// Check for a valid response from encoder in response to an Identify command
        /// </summary>
        /// <param name="ID_ERROR"></param>
        /// <param name="EncoderPort"></param>
        public void QueryND280(ref string ID_ERROR, SerialPortSpecial EncoderPort)
        {
            // The identify command ?A0000 replies "ND-280"
            Console.WriteLine(EncoderPort.PortName);
            // This method is public, so the lines are set again here in case it is called without
            // Init.
            EncoderPort.RtsEnable = true;
            EncoderPort.DtrEnable = true;
            EncoderPort.WriteLineWithEvent("?A0000\r\n");
            ID_ERROR = EncoderPort.ReadLineWithEvent();
            Console.WriteLine(ID_ERROR);
            // Only a reply containing "ND-280" is accepted. This exception is not rewrapped, so
            // Init reports this message.
            if (ID_ERROR.Contains("ND-280") == false)
            {
                throw new Exception("ND280 not found on selected port");
            }
        }

        /// <summary>
        /// Returns 1 only when Close throws. A port that is already closed counts as success.
        /// </summary>
        public int Disconnect(ref string ID_ERROR, SerialPortSpecial EncoderPort)
        {
            int Success = 0;
            if (EncoderPort.IsOpen == true)
            {
                try
                {
                    EncoderPort.Close();
                }
                catch
                {
                    Success = 1;
                }
            }
            return Success;
        }
    }
}
