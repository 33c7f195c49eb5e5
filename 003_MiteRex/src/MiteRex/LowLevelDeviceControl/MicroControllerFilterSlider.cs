/*
 * Talks to a filter slider over a serial port with plain ReadLine and WriteLine. Init opens the
 * port, discards pending input, sends "#INIT~" and requires a reply containing "FilterSlider".
 * CloseSession sends "#OFF~" before closing.
 */
using System;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class MicroControllerFilterSlider
    {
        /// <summary>
        /// Returns 0 with ID_ERROR holding the reply line as received, or 1 with the exception text
        /// after closing the port.
        /// </summary>
        public int Init(ref string ID_ERROR, SerialPortSpecial MicroControllerPort)
        {
            int ret = 0;
            try
            {
                MicroControllerPort.Open();
                ID_ERROR = "";
                MicroControllerPort.ReadExisting();
                MicroControllerPort.WriteLine("#INIT~");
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
        /// A read failure and a reply without "FilterSlider" both end in the same exception.
        /// </summary>
        private void QueryMCController(ref string iD_ERROR, SerialPortSpecial microControllerPort)
        {
            try
            {
                iD_ERROR = microControllerPort.ReadLine();
                if (iD_ERROR.Contains("FilterSlider"))
                {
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

        public int CloseSession(SerialPortSpecial MicroControllerPort, ref string ERROR)
        {
            int ret = 0;
            try
            {

                MicroControllerPort.WriteLine("#OFF~");
                // Waits for one reply line and ignores a failed read, so the port is closed either
                // way.
                try
                {
                    MicroControllerPort.ReadLine();
                }
                catch
                {
                }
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
    }
}
