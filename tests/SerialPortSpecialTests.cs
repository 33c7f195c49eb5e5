/*
 * Checks that SerialPortSpecial raises WriteInvoked and ReadInvoked with each line sent or
 * received, by sending two commands over an IndigoT's Link and reading one reply after each.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Devices;
using Xunit;

namespace MiteRex.Tests
{
    public class SerialPortSpecialTests
    {
        [Fact]
        public void ReportsEachLineWrittenAndRead()
        {
            using (var device = new IndigoT(Path.GetTempFileName()))
            using (var port = new SerialPortSpecial(device.Link, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 2000, AllowEventInvoke = true })
            {
                var written = new List<string>();
                var read = new List<string>();
                // Handlers are attached before Open, so the first exchange is captured too.
                port.WriteInvoked += (s, line) => written.Add(line);
                port.ReadInvoked += (s, line) => read.Add(line);
                port.Open();
                port.WriteLineWithEvent("#?TReader");
                // Each read directly follows its write, so read[0] holds the reply to "#?TReader"
                // and read[1] the reply to "#?TEMP".
                port.ReadLineWithEvent();
                port.WriteLineWithEvent("#?TEMP");
                port.ReadLineWithEvent();

                Assert.Equal(new[] { "#?TReader", "#?TEMP" }, written);
                // Replies are checked only by count, substring and prefix, not in full.
                Assert.Equal(2, read.Count);
                Assert.Contains("INDIGO T", read[0]);
                Assert.StartsWith("TEMP (", read[1]);
            }
        }
    }
}
