/*
 * Talks to an encoder board over a serial port with plain ReadLine and WriteLine. Init opens the
 * port, discards pending input, sends "?Encoder?" and requires a reply containing "Indigo
 * Encoder". The other methods write "#/" commands, and SetPosition follows its command with raw
 * bytes. CloseSession sends "XEncoderX" before closing the port.
 */
using System;
using System.Linq;
using System.Text;

namespace MiteRex.LowLevelDeviceControl
{
    internal class MicroControllerEncoder
    {
        /// <summary>
        /// Returns 0 with ID_ERROR set to "Indigo Encoder", or 1 with the exception text after
        /// closing the port.
        /// </summary>
        public int Init(ref string ID_ERROR, SerialPortSpecial MicroControllerPort)
        {
            int ret = 0;
            try
            {
                MicroControllerPort.Open();
                ID_ERROR = "";
                MicroControllerPort.ReadExisting();
                MicroControllerPort.WriteLine("?Encoder?");
                QueryMCEncoder(ref ID_ERROR, MicroControllerPort);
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

        public int CloseSession(SerialPortSpecial MicroControllerPort, ref string ERROR)
        {
            int ret = 0;
            try
            {

                MicroControllerPort.WriteLine("XEncoderX");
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

        private void QueryMCEncoder(ref string iD_ERROR, SerialPortSpecial microControllerPort)
        {
            try
            {
                iD_ERROR = microControllerPort.ReadLine();
                if (iD_ERROR.Contains("Indigo Encoder"))
                {
                    iD_ERROR = "Indigo Encoder";
                }
                else
                {
                    throw new Exception("No Linear encoder found");
                }
            }
            catch
            {
                // A read failure and a non-matching reply both end in this exception.
                throw new Exception("No Linear encoder found");
            }
        }

        /// <summary>
        /// Sends "#/Z#0" with no value, unlike SetPosition, which follows its command with four
        /// bytes.
        /// </summary>
        public void SetCurrentPosition(SerialPortSpecial microControllerPort)
        {
            microControllerPort.WriteLine("#/Z#0");
        }


        public void StreamData(SerialPortSpecial microControllerPort, bool ON)
        {
            if (ON)
            {
                microControllerPort.WriteLine("#/S#1");
            }
            else
            {
                microControllerPort.WriteLine("#/S#0");
            }
        }
        /// <summary>
        /// Sends the "#/Z#-" line, then the four bytes of Position in the host's byte order as
        /// produced by BitConverter. On a little-endian host, 1000 goes out as E8 03 00 00.
        /// </summary>
        public void SetPosition(SerialPortSpecial microControllerPort, int Position)
        {
            microControllerPort.WriteLine("#/Z#-");
            byte[] buff = BitConverter.GetBytes(Position);
            microControllerPort.Write(buff, 0, 4);
        }

        public void MeasurementEnabed(SerialPortSpecial microControllerPort, bool ON)
        {
            if (ON)
            {
                microControllerPort.WriteLine("#/M#1");
            }
            else
            {
                microControllerPort.WriteLine("#/M#0");
            }
        }
    }
}
