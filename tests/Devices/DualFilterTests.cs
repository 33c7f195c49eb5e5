/*
 * Runs DualFilter, which drives two filter devices as a pair, through one fixed sequence of jobs
 * on Elliptec sliders, FW102C wheels and the simulation. It also covers failures: a blocked
 * slider, a wheel answering where a slider is expected, and a FilterHardware whose first Init
 * fails before it connects to a slider. Readable values are zero-based, so the start filters
 * Filter2 and Filter3 read "1,2".
 */
using System;
using System.Linq;
using Devices;
using MiteRex.HighLevelDeviceControl;
using Xunit;
using static MiteRex.HighLevelDeviceControl.FilterHardware;

namespace MiteRex.Tests
{
    public class DualFilterTests
    {
        // Init at start filters 2 and 3, Move both, MoveFilter1 and MoveFilter2, Home (each one in-position once both are there);
        // at() gives the filter each device stands at.
        private static void RunJobs(FilterType type, string link1, string link2, Func<DualFilter, (int, int)> at)
        {
            var filter = new DualFilter();
            string id = "";
            int inPosition = 0;
            // Counts filterInPosition events, which mark the end of a move job.
            filter.filterInPosition += () => inPosition++;

            Assert.Equal(0, filter.Init(new DualFilter.FilterSpec(true, link1, type, MoveEnum.Filter2),
                new DualFilter.FilterSpec(true, link2, type, MoveEnum.Filter3), ref id));
            // id is passed as the failure message, so a timed-out wait shows what Init reported.
            Assert.True(Wait.For(() => filter.GetReadableFilterValues() == "1,2" && at(filter) == (1, 2)), id);
            // Moves made during Init may raise events too, so the count starts again here.
            inPosition = 0;
            filter.Move(MoveEnum.Filter4, MoveEnum.Filter1);
            Assert.True(Wait.For(() => inPosition == 1));
            // Filter4 and Filter1 read "3,0" zero-based.
            Assert.Equal(("3,0", (3, 0)), (filter.GetReadableFilterValues(), at(filter)));
            filter.MoveFilter1(MoveEnum.Filter2);
            filter.MoveFilter2(MoveEnum.Filter3);
            // Two single-filter moves still give one event between them.
            Assert.True(Wait.For(() => inPosition == 2));
            Assert.Equal(("1,2", (1, 2)), (filter.GetReadableFilterValues(), at(filter)));
            filter.Home();
            Assert.True(Wait.For(() => inPosition == 3));
            Assert.Equal(("0,0", (0, 0), 3), (filter.GetReadableFilterValues(), at(filter), inPosition));
            filter.Disconnect();
        }

        [Fact]
        public void ElliptecSliders()
        {
            // The two sliders take 40 and 70 ms, so the in-position event must wait for the slower
            // one.
            using (var a = new ElliptecSlider(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(40) })
            using (var b = new ElliptecSlider(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(70) })
                RunJobs(FilterType.Slider, a.Link, b.Link, f => (a.Filter, b.Filter));
        }

        [Fact]
        public void FW102CWheels()
        {
            using (var a = new FW102C(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(40) })
            using (var b = new FW102C(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(70) })
                RunJobs(FilterType.Wheel, a.Link, b.Link, f => (a.Position - 1, b.Position - 1));
        }

        [Fact]
        public void Simulation()
        {
            // The simulation has no device, so its own fw1 and fw2 positions stand in for at().
            RunJobs(FilterType.Simulation, "", "", f => (f.fw1.properties.FilterPosition, f.fw2.properties.FilterPosition));
        }

        [Fact]
        public void ASliderThatCannotMoveDisconnectsBothAndReportsWhy()
        {
            // Slider a is Blocked, so its moves fail.
            using (var a = new ElliptecSlider(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(20), Blocked = true })
            using (var b = new ElliptecSlider(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(20) })
            {
                var filter = new DualFilter();
                string id = "", error = null;
                filter.Error += (s, e) => error = e;

                // Init still returns 0, because the move failure arrives later through the Error
                // event.
                Assert.Equal(0, filter.Init(new DualFilter.FilterSpec(true, a.Link, FilterType.Slider), new DualFilter.FilterSpec(true, b.Link, FilterType.Slider), ref id));
                Assert.True(Wait.For(() => error != null));
                Assert.Contains("Error from filter 1", error);
                Assert.Contains("Mechanical_Time_Out", error);
                // A failure on one slider leaves the pair disconnected.
                Assert.False(filter.CheckIfConnected());
            }
        }

        [Fact]
        public void ASliderConnectedAfterAFailedInitMovesToItsStartOnce()
        {
            using (var wheel = new FW102C(Wait.Link()))
            using (var slider = new ElliptecSlider(Wait.Link()) { MoveTime = TimeSpan.FromMilliseconds(20) })
            {
                var filter = new FilterHardware();
                string id = "";
                // A wheel on the port does not answer as a slider, so this first Init fails.
                Assert.NotEqual(0, filter.Init(ref id, wheel.Link, FilterType.Slider, MoveEnum.Filter2));
                Assert.Equal(0, filter.Init(ref id, slider.Link, FilterType.Slider, MoveEnum.Filter2));
                // Filter2 is index 1 on the slider.
                Assert.True(Wait.For(() => slider.Filter == 1));
                // Within a second no second "0ma" command may follow, so the failed Init left no
                // start move pending.
                Assert.False(Wait.For(() => slider.Commands.Count(c => c.StartsWith("0ma")) > 1, 1000));
                filter.Disconnect(ref id);
            }
        }

        [Fact]
        public void NoSliderOnThePortFailsInit()
        {
            using (var wheel = new FW102C(Wait.Link()))
            {
                string id = "";
                // Init returns -1 here, while failures in other devices' Init return 1.
                Assert.Equal(-1, new DualFilter().Init(new DualFilter.FilterSpec(true, wheel.Link, FilterType.Slider), new DualFilter.FilterSpec(true, "", FilterType.Simulation), ref id));
                Assert.Contains("Filter slider not found", id);
            }
        }
    }
}
