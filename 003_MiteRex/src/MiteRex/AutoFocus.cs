/*
 * Runs the focus sweep as a chain of camera events rather than a loop. StartAutoFocus subscribes
 * to the camera's image event, moves the lens to min and asks for one shot. Each frame that
 * arrives is scored against Position, and the handler then either moves on by Step and asks for
 * the next shot, or unsubscribes and returns to Best. ForceAbort ends the chain early.
 */
using CameraLib;
using Emgu.CV;
using Emgu.CV.Structure;
using System;

namespace MiteRex
{
    /// <summary>
    /// Sweeps the focus lens from min to max by step, grabs a frame at each position and scores its sharpness (gradient energy);
    /// leaves the lens at the sharpest position and raises AutoFocusComplete.
    /// </summary>
    public class AutoFocus
    {
        public delegate void AutoFocusEvent();
        public event AutoFocusEvent AutoFocusComplete;
        public event AutoFocusEvent AutoFocusUpdate;

        public bool isRunning = false;
        public int Frame = 0;

        private Camera Camera;
        private HighLevelDeviceControl.OptoFocus OptoFocus;
        private int Position, Max, Step, Best;
        private double BestScore;

        public void StartAutoFocus(Camera camera, HighLevelDeviceControl.OptoFocus optoFocus, int min, int max, int step)
        {
            Camera = camera;
            OptoFocus = optoFocus;
            Position = Best = min;
            Max = max;
            Step = Math.Max(1, step);
            // Sharpness is never negative, so -1 makes the first frame always the best so far.
            BestScore = -1;
            Frame = 0;
            isRunning = true;
            // Subscribed before the first GetShot, so the first frame is not missed.
            Camera.Events.CameraImageEvent += Camera_CameraImageEvent;
            OptoFocus.Move(Position);
            Camera.GetShot();
        }

        private void Camera_CameraImageEvent(object sender, IInputArray e)
        {
            double score = Sharpness(Camera.GetBGRByteFromIInput(e).Convert<Gray, byte>().Data);
            if (score > BestScore)
            {
                BestScore = score;
                Best = Position;
            }
            Frame++;
            AutoFocusUpdate?.Invoke();
            // Position advances even after an abort, but the isRunning check below then stops any
            // further move or shot.
            Position += Step;
            if (!isRunning)
                return;
            if (Position <= Max)
            {
                OptoFocus.Move(Position);
                Camera.GetShot();
            }
            else
            {
                // Unsubscribes before the final move, so any late frame is no longer scored.
                ForceAbort();
                OptoFocus.Move(Best);
                AutoFocusComplete?.Invoke();
            }
        }

        // Gradient energy (squared differences of neighbouring pixels) over the squared mean: highest for the sharpest frame, whatever its brightness.
        private static double Sharpness(byte[,,] d)
        {
            // level starts at 1, so an all-black frame scores 0 instead of dividing by zero.
            double sum = 0, level = 1;
            int h = d.GetLength(0), w = d.GetLength(1);
            for (int y = 0; y < h - 1; y++)
                for (int x = 0; x < w - 1; x++)
                {
                    int dx = d[y, x + 1, 0] - d[y, x, 0], dy = d[y + 1, x, 0] - d[y, x, 0];
                    sum += dx * dx + dy * dy;
                    level += d[y, x, 0];
                }
            // sum·N/level² with N = (w−1)(h−1) equals the mean gradient energy over the squared
            // mean level; a uniform frame scores 0.
            return sum * (w - 1) * (h - 1) / (level * level);
        }

        public double GetOptimalFocus()
        {
            // Before any sweep this is 0; during a sweep it is the best position so far.
            return Best;
        }

        public void ForceAbort()
        {
            isRunning = false;
            if (Camera != null)
                Camera.Events.CameraImageEvent -= Camera_CameraImageEvent;
        }
    }
}
