// Stands in for the serial devices the drivers talk to: the far end of a pseudo-terminal that answers a device's protocol.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// A device stand-in: opens a pseudo-terminal (raw), links its far end (the port a driver opens) at the path it is
    /// given, hands what the driver sends to <see cref="Received"/> and writes the answers back.
    /// To add a device: one class per device in this project, with a constructor taking the link path (the program
    /// `mono Devices.exe &lt;ClassName&gt; &lt;link path&gt;` and the tests create it so). Line protocols derive from
    /// <see cref="LineDevice"/> and answer each command in Answer(command) from the state the commands change; binary
    /// protocols derive from Device and override Received(bytes). Send(...) also serves replies sent later (e.g. from a
    /// timer when a move ends). Drivers under Mono need the null-modem stand-in preloaded (stubs/NullModem).
    /// </summary>
    public abstract class Device : IDisposable
    {
        public string Link { get; }
        private readonly int master, slave;
        private readonly Thread reader;
        private volatile bool running = true;
        private readonly List<string> commands = new List<string>();

        protected Device(string link)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            var name = new StringBuilder(256);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, name.Capacity) != 0)
                throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            // The stand-in holds its far end open too, so the pty never hangs up between the driver's Open and Close.
            slave = open(name.ToString(), O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            Link = link;
            unlink(link);
            if (symlink(name.ToString(), link) != 0)
                throw new InvalidOperationException("cannot link " + link + ": errno " + Marshal.GetLastWin32Error());
            reader = new Thread(Read) { IsBackground = true, Name = GetType().Name };
            reader.Start();
        }

        /// <summary>The commands received so far, in order (as the device took them).</summary>
        public string[] Commands { get { lock (commands) return commands.ToArray(); } }

        protected void Log(string command) { lock (commands) commands.Add(command); }

        /// <summary>Takes the bytes the driver sent, as they come (several commands or part of one).</summary>
        protected abstract void Received(byte[] data, int count);

        protected void Send(byte[] data)
        {
            lock (reader) write(master, data, (IntPtr)data.Length);
        }

        protected void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        private void Read()
        {
            var buffer = new byte[4096];
            var fds = new PollFd { fd = master, events = POLLIN };
            while (running)
            {
                if (poll(ref fds, 1, 50) <= 0 || (fds.revents & POLLIN) == 0) continue;
                int n = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (n > 0) Received(buffer, n);
            }
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            unlink(Link);
            close(slave);
            close(master);
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;
        private struct PollFd { public int fd; public short events, revents; }
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, StringBuilder buf, int len);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] private static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    }

    /// <summary>
    /// A device whose commands are lines: split on the terminator (\n unless overridden), \r stripped, empty lines
    /// skipped. Answer returns the reply (lines joined by \n) or null for none; each line goes out ending in \r\n, the
    /// whole reply in one write.
    /// </summary>
    public abstract class LineDevice : Device
    {
        private readonly StringBuilder pending = new StringBuilder();

        protected LineDevice(string link) : base(link) { }

        protected virtual char Terminator => '\n';

        protected abstract string Answer(string command);

        protected void SendLines(string reply) => Send(reply.Replace("\r", "").Replace("\n", "\r\n") + "\r\n");

        protected override void Received(byte[] data, int count)
        {
            pending.Append(Encoding.ASCII.GetString(data, 0, count));
            string text = pending.ToString();
            int end;
            while ((end = text.IndexOf(Terminator)) >= 0)
            {
                string command = text.Substring(0, end).Trim('\r', '\n');
                text = text.Substring(end + 1);
                if (command == "") continue;
                Log(command);
                string reply = Answer(command);
                if (reply != null) SendLines(reply);
            }
            pending.Clear().Append(text);
        }
    }
}
