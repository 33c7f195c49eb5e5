/*
 * Drives a GeckhoDrive through a test-owned serial port (9600 baud, 8N1, 1 s read time-out) to a
 * simulated Indigo Z device. The test covers init, a relative move, clamped acceleration and
 * velocity, homing and closing the port.
 */
using System.IO.Ports;
using MiteRex.LowLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class GeckhoDriveTests
    {
        [Fact]
        public void InitMovesHomesAndClampsAccelerationAndVelocity()
        {
            using (var device = new Devices.Geckho(Wait.Link()))
            using (var port = new SerialPortSpecial(device.Link, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 1000 })
            {
                var drive = new GeckhoDrive();
                string id = "";
                Assert.Equal(0, drive.Init(ref id, port));
                Assert.Contains("INDIGO Z", id);

                drive.MoveRelative(500, port);
                Assert.True(Wait.For(() => device.Z.Position == 500));
                drive.SetAcc(40000, port);
                drive.SetVelocity(-3, port);
                // Out-of-range values are clamped: 40000 becomes 32768 and -3 becomes 1.
                Assert.True(Wait.For(() => device.Acceleration == 32768 && device.Velocity == 1));
                drive.Home(10, port);
                Assert.True(Wait.For(() => device.Z.Position == 0));
                // The drive closes the test's port, which the using block still disposes.
                drive.Disconnect(port);
                Assert.False(port.IsOpen);
            }
        }
    }
}
