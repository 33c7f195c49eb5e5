using System;
using System.IO.Ports;

namespace MiteRex
{
    /// <summary>
    /// Serial port that raises events for lines written and read.
    /// </summary>
    public class SerialPortSpecial : SerialPort
    {
        public bool AllowEventInvoke = false;

        public SerialPortSpecial()
        {
        }

        public SerialPortSpecial(string COMPORT, int BaudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = COMPORT;
            this.BaudRate = BaudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }

        public void SetSerialPortSpecial(string COMPORT, int BaudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = COMPORT;
            this.BaudRate = BaudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }

        public event EventHandler<string> WriteInvoked;
        public virtual void InvokeWrittenEvent(string WrittenEvent)
        {
            if (AllowEventInvoke)
            {
                WriteInvoked?.Invoke(this, WrittenEvent.Trim());
            }
        }

        public event EventHandler<string> ReadInvoked;
        public virtual void InvokeReadEvent(string ReadEvent)
        {
            if (AllowEventInvoke)
            {
                ReadInvoked?.Invoke(this, ReadEvent.Trim());
            }
        }

        public string ReadLineWithEvent()
        {
            string line = "";
            line = ReadLine();
            line = line.Trim();
            line = line.Replace("Command error CMD_NOT_DEFINED", "");
            if (AllowEventInvoke)
            {
                InvokeReadEvent(line);
            }
            return line;
        }

        public string ReadExistingWithEvent()
        {
            string existing = "";
            try
            {
                existing = ReadExisting();
            }
            catch
            {
            }
            if (existing != "")
            {
                try
                {
                    InvokeReadEvent("EXISTING: " + existing);
                }
                catch
                {
                }
            }
            return existing;
        }

        public void WriteWithEvent(byte[] buffer, int offset, int count)
        {
            if (AllowEventInvoke)
            {
                InvokeWrittenEvent(BitConverter.ToString(buffer, offset, count));
            }
            Write(buffer, offset, count);
        }

        public void WriteWithEvent(char[] buffer, int offset, int count)
        {
            if (AllowEventInvoke)
            {
                InvokeWrittenEvent(new string(buffer, offset, count));
            }
            Write(buffer, offset, count);
        }

        public void WriteWithEvent(string Line)
        {
            if (AllowEventInvoke)
            {
                InvokeWrittenEvent(Line);
            }
            Write(Line);
        }

        public void WriteLineWithEvent(string Line)
        {
            if (AllowEventInvoke)
            {
                InvokeWrittenEvent(Line);
            }
            WriteLine(Line);
        }
    }
}
