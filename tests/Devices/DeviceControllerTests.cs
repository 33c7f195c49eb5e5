/*
 * Drives a DeviceController against a simulated Indigo controller board on a Wait.Link()
 * connection. Init must identify the board, and ChangeReadType and AllowFeedback must set the
 * board's mode and measuring. Joystick moves and button presses must show up in the controller's
 * values and event flags. Disconnect must end the board's session, and after that ChangeReadType
 * throws. A second test unplugs the board before disconnecting.
 */
using System;
using Devices;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    // Calibrate is left out: on the board's confirmation it shows a modal MessageBox.
    public class DeviceControllerTests
    {
        [Fact]
        public void ModeFeedbackAndTheBoardsEventsAsFlags()
        {
            using (var board = new IndigoController(Wait.Link()))
            {
                var controller = new DeviceController();
                string id = "";
                Assert.Equal(0, controller.Init(ref id, board.Link));
                Assert.Equal("Indigo Controller", id);

                controller.ChangeReadType(ControllerReadType.Z_Stage);
                // Wait.For polls, because the board applies commands on its own thread.
                Assert.True(Wait.For(() => board.Mode == "ZS"));
                controller.AllowFeedback(true);
                Assert.True(Wait.For(() => board.Measuring));
                board.MoveJoystick(600, 500);
                // The board's raw 600, 500 must come back as 88 and -12.
                Assert.True(Wait.For(() => controller.Properties.JoystickValues[0] == 88 && controller.Properties.JoystickValues[1] == -12));
                board.PressJoystick();
                board.PressModeButton();
                // flags is the live flags object, so the reset below shows in it without a new
                // read.
                var flags = controller.EventFlags;
                Assert.True(Wait.For(() => flags.joyPress && flags.modeChange));
                // The mode press moves the read type on from Z_Stage to X_Stage and also sets
                // axisChange.
                Assert.Equal((true, ControllerReadType.X_Stage, false), (flags.axisChange, flags.readType, flags.Error));
                controller.ResetFlags();
                Assert.False(flags.axisChange || flags.joyPress || flags.modeChange);
                controller.AllowFeedback(false);
                Assert.True(Wait.For(() => !board.Measuring));

                Assert.Equal(0, controller.Disconnect(ref id));
                Assert.True(Wait.For(() => !board.InSession));
                // After Disconnect the controller refuses mode changes by throwing a plain
                // Exception.
                Assert.Throws<Exception>(() => controller.ChangeReadType(ControllerReadType.XY_Stage));
            }
        }

        [Fact]
        public void DisconnectFromABoardThatIsGoneSaysWhyAndClosesThePort()
        {
            var board = new IndigoController(Wait.Link());
            var controller = new DeviceController();
            string id = "";
            Assert.Equal(0, controller.Init(ref id, board.Link));
            // Disposing the board before Disconnect leaves the port with no one to answer.
            board.Dispose(); // unplugged
            string error = "";
            // Disconnect returns 1 with a reason. The private MicroController port is read by
            // reflection to prove it was still closed.
            Assert.Equal(1, controller.Disconnect(ref error));
            Assert.NotEqual("", error);
            var port = (SerialPortSpecial)typeof(DeviceController).GetField("MicroController", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(controller);
            Assert.False(port.IsOpen);
        }
    }
}
