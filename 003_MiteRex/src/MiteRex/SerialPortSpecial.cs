/*
 * Extends SerialPort with write and read helpers that also raise WriteInvoked and ReadInvoked when
 * AllowEventInvoke is true, and with hiding versions of DataReceived, Open and ReadExisting. On
 * Mono, Open starts a background poller thread that watches BytesToRead and calls the DataReceived
 * handlers itself; elsewhere those members pass straight to SerialPort. The write helpers raise
 * their event before writing and the read helpers after reading, with the text trimmed. Because
 * the replaced members use new rather than override, the Mono handling applies only when the
 * object is used through a SerialPortSpecial reference.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace MiteRex
{
    /// <summary>
    /// Serial port that raises events for lines written and read.
    /// </summary>
    public class SerialPortSpecial : SerialPort
    {
        /// <summary>
        /// Off by default; while false, neither the *WithEvent helpers nor InvokeWrittenEvent and
        /// InvokeReadEvent raise anything, though the reads and writes still happen.
        /// </summary>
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

        /// <summary>
        /// Sets the same five settings as the parameterised constructor, for reusing an existing
        /// instance with new port settings.
        /// </summary>
        public void SetSerialPortSpecial(string COMPORT, int BaudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = COMPORT;
            this.BaudRate = BaudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }

        // Mono never raises DataReceived, and its ReadExisting() on an empty buffer waits ReadTimeout and throws:
        // under Mono this port raises DataReceived itself (e = null) and ReadExisting() returns "" at once.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        private SerialDataReceivedEventHandler dataReceived;
        private Thread poller;

        /// <summary>
        /// On Mono, handlers go into the private dataReceived delegate that the poller raises;
        /// otherwise they attach directly to SerialPort.DataReceived.
        /// </summary>
        public new event SerialDataReceivedEventHandler DataReceived
        {
            add { if (OnMono) dataReceived += value; else base.DataReceived += value; }
            remove { if (OnMono) dataReceived -= value; else base.DataReceived -= value; }
        }

        /// <summary>
        /// The poller starts only after base.Open succeeds, so a failed open creates no thread.
        /// Opening again assigns a new poller, and the previous thread exits at its next loop check
        /// because it is no longer poller.
        /// </summary>
        public new void Open()
        {
            base.Open();
            if (OnMono)
            {
                poller = new Thread(RaiseDataReceived) { IsBackground = true };
                poller.Start();
            }
        }

        public new string ReadExisting()
        {
            return OnMono && BytesToRead == 0 ? "" : base.ReadExisting();
        }

        // One event per line or burst waiting: again at once while the handlers take bytes, else when more arrive.
        private void RaiseDataReceived()
        {
            // Byte count left after the last event that the handlers did not reduce; 0 means no
            // such count is pending.
            int untaken = 0;
            try
            {
                // Runs until poller is reassigned or the port closes.
                while (poller == Thread.CurrentThread && IsOpen)
                {
                    int waiting = BytesToRead;
                    if (waiting != untaken && waiting > 0 && dataReceived != null)
                    {
                        dataReceived?.Invoke(this, null);
                        // Example: 12 bytes are waiting and a handler reads an 8-byte line,
                        // leaving 4; since 4 < 12, untaken becomes 0 and the next pass raises
                        // again for the 4. If the handler takes nothing, untaken becomes 12 and no
                        // new event follows until the count changes.
                        untaken = BytesToRead < waiting ? 0 : waiting;
                    }
                    else
                    {
                        // Lets untaken follow the count down when bytes leave without an event,
                        // such as a discard, so that a later rise back to the old count still
                        // raises.
                        untaken = Math.Min(untaken, waiting);
                        Thread.Sleep(10);
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        public event EventHandler<string> WriteInvoked;
        public virtual void InvokeWrittenEvent(string WrittenEvent)
        {
            if (AllowEventInvoke)
            {
                // Trims before raising, so listeners never see the trailing newline or spaces of a
                // written line.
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
            // Runs after the trim. For example, "OK Command error CMD_NOT_DEFINED" becomes "OK "
            // with its space kept, and a line made only of that text comes back empty.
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
                // Any exception from ReadExisting is swallowed here, so an empty buffer and a
                // failed read both return "".
                existing = ReadExisting();
            }
            catch
            {
            }
            if (existing != "")
            {
                try
                {
                    // Only non-empty reads are reported, with a prefix that sets them apart from
                    // ReadLineWithEvent lines; an exception thrown by a listener is swallowed.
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
                // Reported as hyphen-separated hex pairs, so bytes 0x41 0x0D give "41-0D". The
                // event fires before Write, so it is raised even if the write then fails.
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
            // The event text has no newline; WriteLine appends the port's NewLine only to what is
            // sent.
            WriteLine(Line);
        }
    }
}
