/*
 * Runs TurretChanger on a simulated Indigo lens changer and on the simulation. Each move is
 * awaited through the InPositionInvoked event. The Indigo test checks that a second Init keeps the
 * connection, that both the device and the turret properties report the position reached, and that
 * reconnecting raises no time-out errors. A last test covers the UNDEFINED position and Init
 * against the wrong device.
 */
using System;
using Devices;
using MiteRex.HighLevelDeviceControl;
using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class TurretChangerTests
    {
        private static TurretChangerPositions MoveAndWait(TurretChanger turret, TurretChangerPositions target)
        {
            TurretChangerPositions? reached = null;
            // The handler records the position reported, so the caller gets what the turret says
            // it reached, not the target.
            EventHandler<TurretChangerPositions> inPosition = (s, p) => reached = p;
            // Subscribing before MovePos catches an event raised within MovePos itself, as it is
            // for UNDEFINED.
            turret.InPositionInvoked += inPosition;
            turret.MovePos(target);
            Assert.True(Wait.For(() => reached != null));
            // Unsubscribing keeps later moves from writing into this call's local.
            turret.InPositionInvoked -= inPosition;
            return reached.Value;
        }

        [Fact]
        public void IndigoLensChangerReportsThePositionReached()
        {
            // A 30 ms move time keeps each move short but still later than the MovePos call.
            using (var device = new IndigoTurret(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(30) })
            {
                var turret = new TurretChanger();
                string id = "";
                Assert.Equal(0, turret.Init(ref id, device.Link, TurretChanger.ChangerType.INDIGO));
                Assert.Contains("LENS CHANGER", id);
                Assert.Equal(0, turret.Init(ref id, device.Link, TurretChanger.ChangerType.INDIGO)); // again while connected: the connection is kept
                Assert.True(turret.CheckIfConnected());

                Assert.Equal(TurretChangerPositions.POS3, MoveAndWait(turret, TurretChangerPositions.POS3));
                Assert.Equal(3, device.Position);
                Assert.Equal(TurretChangerPositions.POS2, MoveAndWait(turret, TurretChangerPositions.POS2));
                // After the move isMoving is back to false, and the turret's position matches the
                // device.
                Assert.Equal((2, TurretChangerPositions.POS2, false), (device.Position, turret.Properties.CurrentPosition, turret.Properties.isMoving));
                turret.Disconnect();

                // Connected again, one reader takes each answer: none is left waiting past the port's read time-out (1 s).
                int errors = 0;
                turret.ErrorInvoked += (s, e) => errors++;
                Assert.Equal(0, turret.Init(ref id, device.Link, TurretChanger.ChangerType.INDIGO));
                Assert.Equal(TurretChangerPositions.POS1, MoveAndWait(turret, TurretChangerPositions.POS1));
                // 1500 ms outlasts the 1 s read time-out, so an answer left waiting would have
                // raised an error by then.
                Assert.False(Wait.For(() => errors > 0, 1500));
                turret.Disconnect();
            }
        }

        [Fact]
        public void Simulation()
        {
            var turret = new TurretChanger();
            string id = "";
            Assert.Equal(0, turret.Init(ref id, "", TurretChanger.ChangerType.SIMULATION));
            Assert.Equal(TurretChangerPositions.POS2, MoveAndWait(turret, TurretChangerPositions.POS2));
        }

        [Fact]
        public void UndefinedPositionIsReportedAtOnceWithoutAMoveAndAnotherDeviceFailsInit()
        {
            using (var device = new IndigoTurret(Wait.Link()))
            using (var other = new IndigoGPIO(Wait.Link()))
            {
                var turret = new TurretChanger();
                string id = "";
                // An Indigo GPIO board does not answer as the lens changer, so Init returns 1 and
                // says why.
                Assert.Equal(1, new TurretChanger().Init(ref id, other.Link, TurretChanger.ChangerType.INDIGO));
                Assert.Contains("LENS CHANGER stage not found", id);

                Assert.Equal(0, turret.Init(ref id, device.Link, TurretChanger.ChangerType.INDIGO));
                TurretChangerPositions? reached = null;
                turret.InPositionInvoked += (s, p) => reached = p;
                turret.MovePos(TurretChangerPositions.UNDEFINED);
                // No Wait.For is used: UNDEFINED must be reported within MovePos itself.
                Assert.Equal(TurretChangerPositions.UNDEFINED, reached);
                // Only the query sent by Init reached the device, so UNDEFINED sends no move
                // command.
                Assert.Equal(new[] { "#?CHANGER" }, device.Commands);
                turret.Disconnect();
            }
        }
    }
}
