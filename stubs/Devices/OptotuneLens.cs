// Stands in for the Optotune EL-16-40-TC focus lens (through its driver) that Optotune/OptoFocus drive.
using System.Collections.Generic;
using System.Text;

namespace Devices
{
    /// <summary>
    /// Optotune lens: the line Start -> Ready; the binary frame 'A' 'w' &lt;hi&gt; &lt;lo&gt; &lt;2 check bytes&gt; sets the
    /// current (16 bits, signed), no answer. The check bytes are taken as the driver sends them.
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
                    Current = (short)(pending[2] << 8 | pending[3]);
                    Log("Aw " + Current);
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
