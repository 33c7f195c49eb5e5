/*
 * Checks that SIM reads the status of a simulated DLPC900. SIM writes the response to the console,
 * so the console is redirected to a buffer and restored in finally. The test checks the single
 * command sent and the bytes logged, then checks that a read after closing reports the closed
 * port.
 */
using System;
using System.IO;
using Devices;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class SIMTests
    {
        [Fact]
        public void ReadsTheDLPStatus()
        {
            var console = Console.Out;
            var output = new StringWriter();
            using (var dlp = new DLPC900(Wait.Link()) { SystemStatus = 0x05 })
                try
                {
                    // The writer is synchronized because the response may be written from another
                    // thread while the test polls the buffer.
                    Console.SetOut(TextWriter.Synchronized(output));
                    var sim = new SIM(dlp.Link, 115200);
                    sim.PerformReadOperation();
                    Assert.True(Wait.For(() => output.ToString().Contains("Received response data")));
                    Assert.Contains("Received response data: 00-11-00-03-01-05-00", output.ToString());
                    // The read sends exactly one command.
                    Assert.Equal(new[] { "00-C0-11-00-02-00-11" }, dlp.Commands);
                    sim.CloseConnection();
                    sim.PerformReadOperation();
                    // A read after CloseConnection logs an error instead of sending.
                    Assert.Contains("Serial port is not open", output.ToString());
                }
                finally
                {
                    Console.SetOut(console);
                }
        }
    }
}
