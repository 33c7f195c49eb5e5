// Stands in for the Devantech USB-ISS (I/O mode: light 1, light 2, camera trigger on pins 1-3) that DevTech/GPIOControl drive.
using System.Collections.Generic;
using System.Text;

namespace Devices
{
    /// <summary>
    /// USB-ISS, binary: 5A 03 -> its 8-digit serial number; 5A 02 &lt;mode&gt; &lt;pin types&gt; sets the mode -> FF 00;
    /// 63 &lt;mask&gt; (SETPINS) sets the output pins -> FF.
    /// </summary>
    public class UsbIss : Device
    {
        public string SerialNumber = "00012345";
        public byte Mode = 0xFF, Pins;
        private readonly List<byte> pending = new List<byte>();

        public UsbIss(string link) : base(link) { }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++) pending.Add(data[i]);
            while (pending.Count >= 2)
            {
                int length = pending[0] == 0x5A && pending[1] == 0x02 ? 4 : 2;
                if (pending.Count < length) return;
                byte[] command = pending.GetRange(0, length).ToArray();
                pending.RemoveRange(0, length);
                Log(System.BitConverter.ToString(command));
                if (command[0] == 0x5A && command[1] == 0x03) Send(Encoding.ASCII.GetBytes(SerialNumber));
                else if (command[0] == 0x5A && command[1] == 0x02) { Mode = command[2]; Send(new byte[] { 0xFF, 0x00 }); }
                else if (command[0] == 0x63) { Pins = command[1]; Send(new byte[] { 0xFF }); }
            }
        }
    }
}
