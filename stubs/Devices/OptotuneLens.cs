// Stands in for the Optotune EL-16-40-TC focus lens (through its driver) that Optotune/OptoFocus drive.
using System.Collections.Generic;
using System.Text;

namespace Devices
{
    /// <summary>
    /// Optotune lens: the line Start -> Ready; the binary frame 'A' 'w' &lt;hi&gt; &lt;lo&gt; &lt;2 check bytes&gt; sets the
    /// current (16 bits, signed), no answer. The check bytes are the frame's CRC-16 (polynomial 0xA001 reflected, initial
    /// 0, low byte first) over 'A' 'w' and the current; a frame whose CRC is wrong is refused: the lens does not move.
    /// </summary>
    public class OptotuneLens : Device
    {
        public short Current;
        private readonly List<byte> pending = new List<byte>();

        public OptotuneLens(string link) : base(link) { }

        protected override void Received(byte[] data, int count)
        {
            for (int i = 0; i < count; i++) pending.Add(data[i]);
            while (pending.Count > 0)
            {
                if (pending.Count >= 2 && pending[0] == 'A' && pending[1] == 'w')
                {
                    if (pending.Count < 6) return;
                    int crc = 0;
                    for (int i = 0; i < 32; i++)
                        crc = ((crc ^ (pending[i / 8] >> (i % 8))) & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                    if (crc == (pending[4] | pending[5] << 8))
                    {
                        Current = (short)(pending[2] << 8 | pending[3]);
                        Log("Aw " + Current);
                    }
                    else Log("Aw refused: CRC");
                    pending.RemoveRange(0, 6);
                    continue;
                }
                int end = pending.IndexOf((byte)'\n');
                if (end < 0) return;
                string line = Encoding.ASCII.GetString(pending.GetRange(0, end).ToArray()).Trim();
                pending.RemoveRange(0, end + 1);
                if (line == "") continue;
                Log(line);
                if (line == "Start") Send("Ready\r\n");
            }
        }
    }
}
