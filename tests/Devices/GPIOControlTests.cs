using System;
using System.Linq;
using Devices;
using MiteRex.HighLevelDeviceControl;
using Xunit;

namespace MiteRex.Tests
{
    public class GPIOControlTests
    {
        private static GPIOControl Connect(string link, GPIOControl.GPIOType type, out string id)
        {
            var gpio = new GPIOControl();
            id = "";
            Assert.Equal(0, gpio.Init(ref id, link, type));
            Assert.True(gpio.CheckIfConnected());
            return gpio;
        }

        // TogglePorts (lines 1, 3, 8 on at 50, 300, 7) until the device shows on(), then TogglePortsOff; returns the status events.
        private static bool[][] Toggle(GPIOControl gpio, Func<bool> on)
        {
            var status = new System.Collections.Generic.List<bool[]>();
            // Events are gathered in order: status[0] is the switch-on, status[1] the switch-off.
            gpio.GPIOStatusChange += (s, e) => status.Add(e);
            Assert.Equal(0, gpio.TogglePorts(true, false, true, false, false, false, false, true, 50, 0, 300, 0, 0, 0, 0, 7));
            Assert.True(Wait.For(on));
            gpio.TogglePortsOff();
            return status.ToArray();
        }

        [Fact]
        public void DevTechUsbIss()
        {
            using (var device = new UsbIss(Wait.Link()))
            {
                var gpio = Connect(device.Link, GPIOControl.GPIOType.DevTech, out string id);
                Assert.Equal(device.SerialNumber, id);
                var status = Toggle(gpio, () => device.Pins == 0x05);
                Assert.True(Wait.For(() => device.Pins == 0));
                Assert.Equal(new[] { true, false, true, false, false, false, false, false }, status[0]);
                // After TogglePortsOff every line reads off.
                Assert.Equal(new bool[8], status[1]);
                Assert.Equal(0x00, device.Mode);
            }
        }

        [Fact]
        public void IndigoGPIO()
        {
            using (var device = new IndigoGPIO(Wait.Link()))
            {
                var gpio = Connect(device.Link, GPIOControl.GPIOType.IndigoGPIO, out string id);
                Assert.Contains("INDIGO GPIO", id);
                string button = null;
                gpio.ControllerBTInput += (s, e) => button = e;

                var status = Toggle(gpio, () => device.Bnc.SequenceEqual(new[] { true, false, true, false, false, false }));
                Assert.True(Wait.For(() => !device.Bnc.Any(b => b)));
                Assert.Equal(new[] { true, false, true, false, false, false, false, true }, status[0]);
                gpio.SetFan(true);
                // The fan must reach the board's relay and also show in FanState.
                Assert.True(Wait.For(() => device.Relay) && gpio.FanState);
                device.Press(2);
                Assert.True(Wait.For(() => button != null));
                // A press of button 2 comes back as a ControllerBTInput string holding "BT2".
                Assert.Contains("BT2", button);
                string error = "";
                gpio.Disconnect(ref error);
                // Disconnect must end the board's session.
                Assert.True(Wait.For(() => !device.InSession));
            }
        }

        [Fact]
        public void IndigoGPIODisconnectFromABoardThatIsGoneIsAnError()
        {
            var device = new IndigoGPIO(Wait.Link());
            var gpio = Connect(device.Link, GPIOControl.GPIOType.IndigoGPIO, out string id);
            // Disposing the device before Disconnect leaves the port with no one to answer.
            device.Dispose(); // unplugged
            string error = "";
            // Disconnect returns 1 with a reason, and the port is closed anyway.
            Assert.Equal(1, gpio.Disconnect(ref error));
            Assert.NotEqual("", error);
            Assert.False(gpio.GPIOPort.IsOpen);
        }

        [Fact]
        public void CoolLedPE()
        {
            using (var device = new CoolLedPE(Wait.Link()))
            {
                var gpio = Connect(device.Link, GPIOControl.GPIOType.Cooled, out string id);
                // The id carries the unit's model and its channel wavelengths.
                Assert.Contains("pE-4000", id);
                Assert.Contains("A=365nm", id);
                // All eight values reach the unit, zeros included, while only three channels are
                // switched on.
                var status = Toggle(gpio, () => device.Intensity.SequenceEqual(new[] { 50, 0, 300, 0, 0, 0, 0, 7 }) && device.On.Count(b => b) == 3);
                Assert.True(Wait.For(() => !device.On.Any(b => b)));
                Assert.Equal(new bool[8], status[1]);
                string error = "";
                gpio.Disconnect(ref error);
            }
        }

        [Fact]
        public void Simulation()
        {
            var gpio = Connect("", GPIOControl.GPIOType.Simulation, out string id);
            var status = Toggle(gpio, () => true);
            Assert.Equal(new[] { true, false, true, false, false, false, false, true }, status[0]);
            Assert.Equal(new bool[8], status[1]);
        }

        [Fact]
        public void AnotherDeviceOnThePortFailsInit()
        {
            using (var other = new IndigoGPIO(Wait.Link()))
            {
                var gpio = new GPIOControl();
                string id = "";
                // An Indigo GPIO board on the port does not answer as a CoolLED unit, so Init
                // returns 1 and says why.
                Assert.Equal(1, gpio.Init(ref id, other.Link, GPIOControl.GPIOType.Cooled));
                Assert.Contains("GPIO not found", id);
                Assert.False(gpio.CheckIfConnected());
            }
        }
    }
}
