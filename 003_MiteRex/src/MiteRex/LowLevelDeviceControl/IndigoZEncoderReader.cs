/*
 * Talks to an encoder over a serial port with text commands framed as "#" + command + "\r\n". init
 * relies on QueryEncoder to open the port, ask "?ZEncoder" and check the reply for "INDIGO".
 * GetMeasurement then asks "?Pos" and returns the reply line without parsing it.
 */
using System;
using System.IO.Ports;

namespace MiteRex.LowLevelDeviceControl
{
    internal class IndigoZEncoderReader
    {
        public void WriteZEncoderCMD(string CMD, SerialPortSpecial EncoderPort)
        {
            EncoderPort.WriteLineWithEvent("#" + CMD + "\r\n");
        }
        /// <summary>
        /// Returns 0 on success, with ID_ERROR holding the reply line. Any non-zero result is
        /// turned into an exception whose text replaces ID_ERROR, and 1 is returned.
        /// </summary>
        public int init(ref string ID_ERROR, SerialPortSpecial EncoderPort)
        {
            int ret = 0;
            try
            {
                ret = QueryEncoder(EncoderPort, ref ID_ERROR);
                if (ret != 0)
                {
                    throw new Exception("Indigo Encoder not found on selected port.");
                }

            }
            catch (Exception ex)
            {
                ID_ERROR = ex.ToString();
            }
            return ret;
        }
        public void ZeroEncoder(SerialPortSpecial EncoderPort)
        {
            WriteZEncoderCMD("Zero", EncoderPort);
        }
        /// <summary>
        /// Returns the raw reply, or "NULL" when the write or read throws.
        /// </summary>
        public string GetMeasurement(SerialPortSpecial EncoderPort)
        {
            double EncRes = 0;
            String CMDRET = "NULL";
            try
            {
              
                WriteZEncoderCMD("?Pos", EncoderPort);
                CMDRET = EncoderPort.ReadLineWithEvent();
            }
            catch
            {
            }
            return CMDRET;
        }
        /// <summary>
        /// Opens the port itself, so an already open port is reported as a failure naming the port
        /// rather than reused. On any failure after opening, the port is closed and 1 is returned.
        /// </summary>
        private int QueryEncoder(SerialPortSpecial EncoderPort, ref string ID_ERROR)
        {
            int Result = 0;
            if (!EncoderPort.IsOpen)
            {
                try
                {
                    EncoderPort.Open();
                    WriteZEncoderCMD("?ZEncoder", EncoderPort);
                    ID_ERROR = EncoderPort.ReadLineWithEvent();
                    if (!ID_ERROR.Contains("INDIGO"))
                    {
                        Result = 1;
                        throw new System.Exception("Encoder not found");
                    }
                }
                catch
                {
                    EncoderPort.Close();
                    ID_ERROR = "Indigo Encoder not found on selected port.";
                    Result = 1;
                }
            }
            else
            {
                ID_ERROR = "Encoder port '" + EncoderPort.PortName + "' is already open.";
                Result = 1;
            }

            return Result;
        }

        internal void Disconnect(SerialPortSpecial encoderPort)
        {
            try
            {
                encoderPort.Close();
            }
            catch
            {
            }
        }
    }
}
