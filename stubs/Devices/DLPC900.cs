// Stands in for the TI DLPC900 DMD controller (behind a serial bridge) that DLPC900USBController/SIM query for status.
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// DLPC900, binary frames: report id, flags (0x80 read, 0x40 reply wanted), sequence, length (2 bytes, high first, as
    /// the driver sends it), payload (the command). A read with reply wanted is answered with flags 0x00, the same
    /// sequence, the length and the status bytes it holds (hardware, system, main).
    /// </summary>
    public class DLPC900 : Device
    {
        public byte HardwareStatus = 0x01, SystemStatus = 0x01, MainStatus = 0x00;
        private readonly List<byte> pending = new List<byte>();

        public DLPC900(string link) : base(link) { }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++) pending.Add(data[i]);
            while (pending.Count >= 5 && pending.Count >= 5 + (pending[3] << 8 | pending[4]))
            {
                byte[] frame = pending.GetRange(0, 5 + (pending[3] << 8 | pending[4])).ToArray();
                pending.RemoveRange(0, frame.Length);
                Log(System.BitConverter.ToString(frame));
                if ((frame[1] & 0xC0) == 0xC0)
                    Send(new byte[] { 0x00, frame[2], 0x00, 0x03, HardwareStatus, SystemStatus, MainStatus });
            }
        }
    }
}
