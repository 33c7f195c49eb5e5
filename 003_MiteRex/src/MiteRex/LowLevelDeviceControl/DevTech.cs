/*
 * Talks to a device over a serial port using short raw byte commands. init opens the port and
 * writes 0x5A 0x03 from the SerBuf field. QueryDevTech then reads an 8-byte ID and, if it differs
 * from an untouched buffer, answers with 0x5A 0x02 0 0. setLight packs three on/off flags into one
 * byte and records them in an array the caller supplies. ReadIss and GetBlankCharArray produce
 * comparable 8-character strings, so a reply can be told apart from no reply.
 */
using System;
using System.Linq;

namespace MiteRex.LowLevelDeviceControl
{
    internal class DevTech
    {
        /// <summary>
        /// Command buffer used by init; only its first two bytes are written.
        /// </summary>
        private byte[] SerBuf = new byte[64];

        /// <summary>
        /// Reads eight bytes one at a time; a failed read is ignored and leaves that position at
        /// its initial value. Each byte becomes one character with the same code, so the result is
        /// always eight characters long.
        /// </summary>
        public string ReadIss(SerialPortSpecial DevPort)
        {
            byte temp;
            byte[] buffer = new byte[8];


            for (temp = 0; temp < 8; temp++)
            {
                try
                {
                    DevPort.Read(buffer, temp, 1);
                }
                catch
                {
                }
            }

            string s1 = "";
            for (temp = 0; temp < 8; temp++)
                s1 = s1 + (char.ConvertFromUtf32(Convert.ToInt32(buffer[temp])));
            return s1;


        }

        /// <summary>
        /// Builds the same eight-character string ReadIss would return if no byte were read, so
        /// QueryDevTech can compare against it.
        /// </summary>
        public string GetBlankCharArray()
        {

            byte temp;
            byte[] buffer = new byte[8];



            string s1 = "";
            for (temp = 0; temp < 8; temp++)
                s1 = s1 + (char.ConvertFromUtf32(Convert.ToInt32(buffer[temp])));
            return s1;

        }

        /// <summary>
        /// Returns 0 with the device ID in ID_ERROR, or 1 with the exception text after closing the
        /// port.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial DevPort)
        {
            int ret = 0;
            try
            {

                DevPort.Open();
                ID_ERROR = "";
                SerBuf[0] = 0x5A;
                SerBuf[1] = 0x03;
                DevPort.WriteWithEvent(SerBuf, 0, 2);
                byte[] NCmd = new byte[4] { 0x5A, 0x02, 0, 0 };
                QueryDevTech(ref ID_ERROR, DevPort);
                Console.WriteLine(ID_ERROR);
                ret = 0;
            }
            catch (Exception ex)
            {
                ret = 1;
                ID_ERROR = ex.ToString();
                if (DevPort.IsOpen)
                    DevPort.Close();
            }
            return ret;
        }

        private void QueryDevTech(ref string iD_ERROR, SerialPortSpecial DevPort)
        {

            try
            {
                iD_ERROR = ReadIss(DevPort); //Read Device ID from the IS-Stage
                // Any difference from the untouched-buffer string counts as a device being
                // present.
                if (iD_ERROR != GetBlankCharArray()) //If device ID contains any characters we have an IS-Stage with open port
                {
                    byte[] command = new byte[4] { 0x5A, 0x02, 0, 0 };
                    DevPort.WriteWithEvent(command, 0, 4);
                }
                else
                {
                    throw new Exception("DevTech not found on this port");
                }
            }
            catch
            {
                // A blank reply and a read failure both surface as this one message.
                throw new Exception("DevTech not found on this port");
            }
        }

        public int CloseSession(SerialPortSpecial DevPort, ref string ERROR)
        {
            int ret = 0;
            try

            {
                DevPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }
        /// <summary>
        /// Sets bit 0x01 for led1, 0x02 for led2 and 0x04 for camera; for example, led1 plus camera
        /// gives 0x05. Status must hold at least three entries and receives led1, led2 and camera
        /// in that order. All eight combinations are listed, so the byte is always set.
        /// </summary>
        public void setLight(bool led1, bool led2, bool camera, SerialPortSpecial DevPort, bool[] Status)
        {
            byte[] Buff = new byte[2] { 0x63, 0x00 };
            if (!led1 && !led2 && !camera)
            {
                Status[0] = false; Status[1] = false; Status[2] = false;
                Buff[1] = 0x00;
            }

            else if (!led1 && !led2 && camera) { Status[0] = false; Status[1] = false; Status[2] = true; Buff[1] = 0x04; }

            else if (!led1 && led2 && !camera) { Status[0] = false; Status[2] = false; Status[1] = true; Buff[1] = 0x02; }

            else if (!led1 && led2 && camera) { Status[0] = false; Status[1] = true; Status[2] = true; Buff[1] = 0x06; }

            else if (led1 && !led2 && !camera) { Status[0] = true; Status[1] = false; Status[2] = false; Buff[1] = 0x01; }

            else if (led1 && !led2 && camera) { Status[0] = true; Status[1] = false; Status[2] = true; Buff[1] = 0x05; }

            else if (led1 && led2 && !camera) { Status[0] = true; Status[1] = true; Status[2] = false; Buff[1] = 0x03; }

            else if (led1 && led2 && camera) { Status[0] = true; Status[1] = true; Status[2] = true; Buff[1] = 0x07; }

            // After the two-byte command, any pending input is discarded and read errors are
            // ignored.
            DevPort.WriteWithEvent(Buff, 0, 2);
            try
            {
                DevPort.ReadExistingWithEvent();
            }
            catch
            {
            }
        }
    }
}
