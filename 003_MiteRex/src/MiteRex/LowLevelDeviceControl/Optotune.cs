/*
 * Controls a focus device over a serial port. init opens the port, discards pending input, sends
 * "Start" and requires a trimmed "Ready" reply, then reports a fixed device name. Move sends a
 * six-byte binary frame that ends in a CRC.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace MiteRex.LowLevelDeviceControl
{
    internal class Optotune
    {
        /// <summary>
        /// Returns 0 on success, or 1 with the exception text after closing the port.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial OptoPort)
        {

            int ret = 0;
            try
            {
                OptoPort.Open();
                OptoPort.ReadExistingWithEvent();
                if (ret == 0)
                {
                    ID_ERROR = "";
                    QueryOptotune(ref ID_ERROR, OptoPort);
                }
            }
            catch (Exception ex)
            {
                if (OptoPort.IsOpen)
                    OptoPort.Close();
                ID_ERROR = ex.ToString();
                ret = 1;
                return ret;
            }
            return ret;
        }
        private void QueryOptotune(ref string iD_ERROR, SerialPortSpecial optoPort)
        {
            optoPort.WriteLineWithEvent("Start");
            var l = optoPort.ReadLineWithEvent();
            if (l.Trim() == "Ready")
            {
                iD_ERROR = "Electronic Focus EL 16 40 TC";
            }
            else
            {
                throw new Exception("No focus found on current port");
            }

        }
        /// <summary>
        /// Sends 'A', 'w', bytes 1 and 0 of Position, then the CRC low byte and high byte. On a
        /// little-endian host those are the low 16 bits, high byte first; for example, 2048 sends
        /// 0x08, 0x00. The upper two bytes of Position are not sent.
        /// </summary>
        public void Move(int position, SerialPortSpecial optoPort)
        {
            byte[] b1 = BitConverter.GetBytes(position);
            int crc = 0;
            // Computes a bitwise CRC-16 over the four preceding bytes, starting from 0 with the
            // reflected polynomial 0xA001.
            foreach (byte b in new byte[] { (byte)'A', (byte)'w', b1[1], b1[0] })
                for (int i = 0; i < 8; i++)
                    crc = ((crc ^ (b >> i)) & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            byte[] outArr = new byte[] { (byte)'A', (byte)'w', b1[1], b1[0], (byte)crc, (byte)(crc >> 8) };
            optoPort.WriteWithEvent(outArr, 0, outArr.Length);
        }

        /// <summary>
        /// Returns 0 after closing, or 1 with the exception text.
        /// </summary>
        public int CloseSession(ref string ID_ERROR, SerialPortSpecial optoPort)
        {
            int ret = 0;
            try

            {
                optoPort.Close();
                ret = 0;
            }
            catch (Exception ex)
            {
                ID_ERROR = ex.ToString();
                ret = 1;
            }
            return ret;
        }

    }
}
