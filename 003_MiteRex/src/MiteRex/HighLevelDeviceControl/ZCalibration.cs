using System.Collections.Generic;
using System.Linq;

namespace MiteRex.HighLevelDeviceControl
{
    /// <summary>
    /// Calibrates the Z stage against the Z encoder: each iteration moves Z by each of the step counts (relative),
    /// reads the encoder once Z is in position and divides the distance measured by the steps moved.
    /// </summary>
    public class ZCalibration
    {
        private readonly ZStage zStage;
        private readonly ZEncoder zEncoder;
        private readonly Queue<int> moves = new Queue<int>();
        private readonly List<decimal> distancesPerStep = new List<decimal>();
        private int steps;
        private decimal lastMM;
        private bool reading;

        /// <summary>The distance per step in mm (mean over all moves), set when CalibrationDone is raised.</summary>
        public decimal MMPerStep { get; private set; }

        public event ZStage.MotorInPosition CalibrationDone;

        public ZCalibration(ZStage zStage, ZEncoder zEncoder)
        {
            this.zStage = zStage;
            this.zEncoder = zEncoder;
        }

        /// <summary>
        /// Adds Iterations copies of Steps in order, so Steps {100, -100} with 2 iterations moves
        /// 100, -100, 100, -100. The position read here is the baseline for the first distance.
        /// </summary>
        public void StartCalibration(int[] Steps, int Iterations)
        {
            distancesPerStep.Clear();
            for (int i = 0; i < Iterations; i++)
                foreach (int s in Steps)
                    moves.Enqueue(s);
            lastMM = zEncoder.properties.PositionMM;
            zStage.ZInPosition += ZInPosition;
            zEncoder.encoderUpdate += EncoderUpdate;
            MoveNext();
        }

        private void MoveNext()
        {
            if (moves.Count == 0)
            {
                zStage.ZInPosition -= ZInPosition;
                zEncoder.encoderUpdate -= EncoderUpdate;
                // If nothing was recorded (Steps empty or Iterations 0), the result is 0.
                MMPerStep = distancesPerStep.Count > 0 ? distancesPerStep.Average() : 0;
                CalibrationDone?.Invoke();
                return;
            }
            steps = moves.Dequeue();
            zStage.Move(steps);
        }

        private void ZInPosition()
        {
            reading = true;
            // Expected distance in µm, which only the simulated encoder uses. For example, 100
            // steps × 0.005 mm × 1000 = 500.
            zEncoder.TryGetMeasurement((double)(steps * zStage.Properties.ZStepSize * 1000));
        }

        private void EncoderUpdate()
        {
            // Only the first update after ZInPosition counts. Updates from the encoder feed timer
            // or from other callers are ignored.
            if (!reading)
                return;
            reading = false;
            decimal mm = zEncoder.properties.PositionMM;
            // For example, 0.5 mm over 100 steps gives 0.005 mm per step. A zero entry in Steps
            // makes this decimal division throw.
            distancesPerStep.Add((mm - lastMM) / steps);
            lastMM = mm;
            MoveNext();
        }
    }
}
