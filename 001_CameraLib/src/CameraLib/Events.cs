/*
 * Central set of events a camera raises: changes to actual values, completion of auto exposure and
 * live frames, new images, status changes, save results, errors and saved file paths. Each Invoke
 * method raises its event only when there are subscribers. CameraImageEventInvoke first modifies
 * the image in place, applying optional inversion and sharpening, and then hands that same object
 * to the handlers.
 */
using System;

namespace CameraLib
{
    public class Events
    {
        public event EventHandler<ActualVals> CameraActualValuesChanged;

        public virtual void CameraActualValuesInvoke(ActualVals Values)
        {
            CameraActualValuesChanged?.Invoke(this, Values);
        }

        public event EventHandler<bool> AECompleteEvent;

        public virtual void AECompleteInvoke(bool OK)
        {
            AECompleteEvent?.Invoke(this, OK);
        }

        public event EventHandler<bool> LiveFramesCompleteEvent;

        public virtual void LiveFramesCompleteInvoke(bool OK)
        {
            LiveFramesCompleteEvent?.Invoke(this, OK);
        }

        public event EventHandler<Emgu.CV.IInputArray> CameraImageEvent;

        public virtual void CameraImageEventInvoke(Emgu.CV.IInputArray Image,double Sharpness, bool Invert)
        {
            if (Invert)
            {
                // Inverts every pixel in place, so the caller's own image object is changed and
                // subscribers receive the inverted data.
                Emgu.CV.CvInvoke.BitwiseNot(Image,(Emgu.CV.IOutputArray)Image);
            }

            if (Sharpness != 0)
            {
                var GaussianImage = new Emgu.CV.Mat();
                // A non-positive kernel size makes OpenCV derive the kernel from sigma 3.
                Emgu.CV.CvInvoke.GaussianBlur(Image, GaussianImage, new System.Drawing.Size(-1, -1), 3, 0);
                // This is an unsharp mask: output = Image×S + blur×(1−S). With S=1.5 the result is
                // 1.5×pixel − 0.5×blur, which boosts edges. S=1 leaves the image unchanged, and S
                // between 0 and 1 blends toward the blur.
                Emgu.CV.CvInvoke.AddWeighted(Image, Sharpness, GaussianImage, -Sharpness + 1, 0, (Emgu.CV.IOutputArray)Image);
                GaussianImage.Dispose();
            }

            // Forces a full garbage collection on every image before the handlers run.
            GC.Collect();

            CameraImageEvent?.Invoke(this, Image);
        }

        public event EventHandler<Enums.CameraStatus> CameraStatusChangeEvent;

        public virtual void CameraStatusChangeInvoke(Enums.CameraStatus CurrentStatus)
        {
            CameraStatusChangeEvent?.Invoke(this, CurrentStatus);
        }

        public event EventHandler<Enums.ImageCaptureResult> ImageSavedResultEvent;

        public virtual void ImageSavedResultInvoke(Enums.ImageCaptureResult Result)
        {
            ImageSavedResultEvent?.Invoke(this, Result);
        }

        public event EventHandler<string> Error;

        public virtual void CameraErrorInvoke(string Message)
        {
            Error?.Invoke(this, Message);
        }

        public event EventHandler<string> ImageSavedEvent;

        public virtual void ImageSavedEventInvoke(string Location)
        {
            ImageSavedEvent?.Invoke(this, Location);
        }
    }
}
