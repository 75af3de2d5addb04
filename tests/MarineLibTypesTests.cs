/*
 * Tests for MarineLib's small types: the rate-scaled Timer, Swath parameter comparison,
 * RollingMean's window, the TVG curve and Neville interpolation, the Serializer round trip and
 * accelerometer pitch and roll. Each test builds its own objects, so the tests share no state and
 * need no order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using MarineLib;
using MarineLib.Data;
using MarineLib.Graph;
using MarineLib.Network;
using Xunit;
using Timer = MarineLib.Timer;

namespace Tests
{
    public class MarineLibTypesTests
    {
        [Fact]
        public void TimerRunsAtItsRateAndHoldsWhilePaused()
        {
            // The timer is paused before the elapsed time is set, so the 50 ms sleep must leave
            // exactly 5 seconds.
            Timer timer = new Timer();
            timer.Pause();
            timer.SetElapsedSeconds(5);
            Thread.Sleep(50);
            Assert.Equal(5, timer.GetElapsedSeconds());

            // Rewind at -10: 100 ms of real time takes about 1 s off.
            timer.SetRate(-10);
            Assert.Equal(-10, timer.Rate);
            timer.Resume();
            Thread.Sleep(100);
            timer.Pause();
            double rewound = timer.GetElapsedSeconds();
            // At rate -10, 100 ms of sleep should take about 1 s off, leaving about 4; the 4.5
            // bound still passes if the timer ran only 50 ms.
            Assert.True(rewound <= 4.5, "rewound to " + rewound);

            // A rate change keeps what had elapsed.
            timer.SetRate(10);
            // The timer is still paused, so changing the rate must leave the elapsed value exactly
            // as it was.
            Assert.Equal(rewound, timer.GetElapsedSeconds());
            timer.Resume();
            Thread.Sleep(100);
            double forward = 0;
            // The ref overload writes the elapsed seconds into forward.
            timer.GetElapsedSeconds(ref forward);
            // At rate 10, 100 ms should add about 1 s; asking for only 0.5 leaves room for timing
            // jitter.
            Assert.True(forward >= rewound + 0.5, rewound + " -> " + forward);

            timer.SetRate(1);
            timer.Reset();
            // Right after Reset, DeltaTime is expected to lie between 0 and 5.
            Assert.InRange(timer.DeltaTime, 0, 5);
        }

        [Fact]
        public void SwathParametersCompareRangesByValue()
        {
            Assert.True(new Distance(5) == new Distance(5));
            // A range given as the double 5.0 and as new Distance(5) must count as the same
            // parameters, while 6.0 in the next check must not.
            Assert.True(Swath<byte>.CompareParameters(new Swath<byte>(10, 4, 1.0, 5.0), new Swath<byte>(10, 4, 1.0, new Distance(5))));
            Assert.False(Swath<byte>.CompareParameters(new Swath<byte>(10, 4, 1.0, 5.0), new Swath<byte>(10, 4, 1.0, 6.0)));
        }

        [Fact]
        public void RollingMeanCoversTheLastValues()
        {
            // With a window of 3 and nothing pushed, the mean is 0.
            RollingMean<byte> mean = new RollingMean<byte>(3);
            Assert.Equal(0, mean.Mean);
            mean.Push(10);
            mean.Push(20);
            // Two values in a three-slot window average over the two held: (10 + 20) / 2 = 15.
            Assert.Equal(15, mean.Mean);
            mean.Push(30);
            mean.Push(40);
            // The fourth push drops 10, so the mean is over 20, 30 and 40, which is 30.
            Assert.Equal(30, mean.Mean);
        }

        [Fact]
        public void TvgCurvePassesThroughPointsAndCopesWithDegenerateOnes()
        {
            // All three points lie on y = x, and the test expects 50 at index 49.
            byte[] line = TVGCtrl.CalculateTVGArray(new List<Point> { new Point(0, 0), new Point(100, 100), new Point(200, 200) });
            Assert.Equal(50, line[49]);

            // A single point gives a flat curve, with every entry equal to its Y of 77.
            byte[] flat = TVGCtrl.CalculateTVGArray(new List<Point> { new Point(10, 77) });
            Assert.All(flat, b => Assert.Equal(77, b));

            // Two points dragged onto the same X count as one at their mean Y.
            byte[] merged = TVGCtrl.CalculateTVGArray(new List<Point> { new Point(50, 40), new Point(50, 60), new Point(150, 100) });
            // The merged point is (50, 50); the line from it to (150, 100) gives 75 at x = 100,
            // which the test reads at index 99.
            Assert.Equal(75, merged[99]);

            NevilleInterpolation empty = new NevilleInterpolation();
            empty.Points = new Point[0];
            // With no points, CalculateY returns 0.
            Assert.Equal(0, empty.CalculateY(3));
        }

        [Fact]
        public void SerializerRoundTripsAControlMessage()
        {
            ControlMessage message = new ControlMessage(NetControl.Disconnect) { ID = 7 };
            // Serializing and deserializing must give back a ControlMessage, with the enum value
            // and the ID both kept.
            ControlMessage copy = Assert.IsType<ControlMessage>(Serializer.DeSerialize(Serializer.Serialize(message)));
            Assert.Equal(NetControl.Disconnect, copy.netControl);
            Assert.Equal(7UL, copy.ID);
        }

        [Fact]
        public void AccelerometerGivesPitchRollAndOrientation()
        {
            double pitch, roll;
            Orientation orientation;

            // With gravity along +z only, pitch and roll are both zero and the orientation is
            // BottomUp.
            Accelerometer.CalculateAccelerometerPitchRoll(0, 0, 1000, out pitch, out roll, out orientation);
            Assert.Equal(0, pitch, 6);
            Assert.Equal(0, roll, 6);
            Assert.Equal(Orientation.BottomUp, orientation);

            // Equal x and negative z give a pitch of π/4, and the negative z turns the orientation
            // to TopUp.
            Accelerometer.CalculateAccelerometerPitchRoll(1000, 0, -1000, out pitch, out roll, out orientation);
            Assert.Equal(Math.PI / 4, pitch, 6);
            Assert.Equal(0, roll, 6);
            Assert.Equal(Orientation.TopUp, orientation);

            Accelerometer.CalculateAccelerometerPitchRoll(0, -500, 0, out pitch, out roll, out orientation);
            // A y reading alone gives a roll of -π/2.
            Assert.Equal(-Math.PI / 2, roll, 6);
        }
    }
}
