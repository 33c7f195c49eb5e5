/*
 * Runs a sinusoidal fringe-pattern structured-light scan with Emgu CV. Patterns are generated,
 * each is shown in a window while a frame is taken, the frames collect in the shared Captures
 * vector, and ComputePhaseMap and UnwrapPhaseMap turn them into wrapped and unwrapped phase maps.
 * Frames come either from an OpenCV VideoCapture (GetImage, CaptureVideoFrames, FAPS2) or from the
 * library Camera's image event (GetImage2, CaptureVideoFrames2, FAPS). Width and Height stay 0
 * until the first Camera shot requested by Init arrives, so Init and that shot must come before
 * GeneratePatterns, FAPS or GetCaptures.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.StructuredLight;
using Emgu.CV.Util;
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Threading;
 

namespace CameraLib
{
    public class Structured_Illuminator
    {
        /// <summary>
        /// Starts at 800x600; GeneratePatterns, FAPS and FAPS2 replace it with one sized to the
        /// current frame.
        /// </summary>
        SinusoidalPattern SinusoidalPattern = new SinusoidalPattern(800, 600, 20, (float)2.094395160675049, SinusoidalPattern.Method.Faps, 56, false, false, null);
        VectorOfMat patterns = new VectorOfMat();
        Mat shadowMask = new Mat();
        Mat unwrappedPhaseMap = new Mat();
        Mat wrappedPhaseMap = new Mat();
        VideoCapture videoCapture = new VideoCapture();
        /// <summary>
        /// Shared frame list: GetImage, GetImage2, CameraShot and GetCaptures all push to it, and
        /// only FAPS resets it.
        /// </summary>
        VectorOfMat Captures = new VectorOfMat();
        int Width = 0;
        int Height = 0;
        volatile bool CaptureReady = false; // set by the camera's thread while GetImage waits
        Mat tempImage = new Mat();
        public Camera Camera = null;
        Dispatcher Dispatcher = null;
        int TempIndex = 0;
        Image<Gray, byte> img2 = null;


        /// <summary>
        /// Subscribes a one-shot handler and asks for a single shot; that frame only supplies Width
        /// and Height.
        /// </summary>
        public void Init(Camera camera,Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
            this.Camera = camera;
            Camera.Events.CameraImageEvent += Events_CameraImageEvent;
            Camera.GetShot();
           
        }

        public void GeneratePatterns()
        {
            // Sized to the last Camera frame, so with Init's shot still pending it is built with
            // Width and Height of 0.
            SinusoidalPattern = new SinusoidalPattern(Width, Height, 20, (float)2.094395160675049, SinusoidalPattern.Method.Faps, 56, false, false, null);
            if(StructuredLightInvoke.Generate(SinusoidalPattern,patterns))
            {

            }
        }
        private void Events_CameraImageEvent(object sender, Emgu.CV.IInputArray e)
        {
            // Unsubscribes first so later shots from other requests do not overwrite the size.
            Camera.Events.CameraImageEvent -= Events_CameraImageEvent;
            Image<Bgr, byte> tempShot = Camera.GetBGRByteFromIInput(e).Clone();
            Width = tempShot.Width;
            Height = tempShot.Height;

        }
        /// <summary>
        /// Removing before adding keeps at most one subscription, so repeated calls before a shot
        /// arrives still push a single frame per shot.
        /// </summary>
        public void SetCaptures(int Index)
        {
            Camera.Events.CameraImageEvent -= Events_CameraImageEvent1;
            Camera.Events.CameraImageEvent += Events_CameraImageEvent1;
            TempIndex = Index;
            Camera.GetShot();
        }

        private void Events_CameraImageEvent1(object sender, IInputArray e)
        {
            Camera.Events.CameraImageEvent -= Events_CameraImageEvent1;
            // The frame is converted to gray and cloned on the event thread, then pushed through
            // the Dispatcher so Captures is only changed on the dispatcher's thread.
            Dispatcher.Invoke(()=> CameraShot(Camera.GetBGRByteFromIInput(e).Convert<Gray,byte>().Clone()));
        }

        private void CameraShot(Image<Gray, byte> img)
        {
            Mat temp = img.Mat.Clone();
            Captures.Push(temp);
        }
        public Image<Gray, byte> GetPattern(int Index)
        {

            // Wraps the indexed generated pattern; patterns must already have been filled by
            // GeneratePatterns, FAPS or FAPS2, and the index must be below patterns.Size.
            return new Image<Gray, byte>(patterns[Index]);
        }
        public void DisplayImage(Mat image, string Ref) { CvInvoke.Imshow(Ref, image); }

        public Mat GetImage(string Ref, Mat displayImage = null)
        {
            // Cleared before Grab so the wait below only ends on this grab's frame.
            CaptureReady = false;
            videoCapture.ImageGrabbed -= VideoCapture_ImageGrabbed;
            videoCapture.ImageGrabbed += VideoCapture_ImageGrabbed;
            if (displayImage!= null) { DisplayImage(displayImage, Ref);                }
            Console.WriteLine("[CAMERA] Getting Camera Shot Reference " + Ref + "...");
            videoCapture.Grab();
            Console.WriteLine("[CAMERA] Captured " + Ref);
            Mat retval = null;
            // Spins until VideoCapture_ImageGrabbed has retrieved the frame into tempImage and set
            // CaptureReady.
            while (!CaptureReady)
            {
            };
            retval = tempImage.Clone();
            // A fresh Mat means the next Retrieve writes into a new buffer, not the one just
            // cloned.
            tempImage = new Mat();
            Image<Gray, byte> tempImage2 = new Image<Gray, byte>(retval);
            // The frame is also kept in Captures, so each call grows the shared list by one.
            Captures.Push(tempImage2);
            Console.WriteLine("[CAMERA] Image width/height/depth" + retval.Width.ToString() + "/" + retval.Height.ToString() + "/" + retval.Depth.ToString());
            CvInvoke.DestroyAllWindows();
            return retval;
        }

        public VectorOfMat CaptureVideoFrames(VectorOfMat DisplayPatterns)
        {
            // Takes exactly three frames, so DisplayPatterns needs at least three entries; each is
            // shown while its frame is grabbed.
            for(int i=0; i<3;i++)
            {
                GetImage("Capture " + i.ToString(),DisplayPatterns[i]);
            }
            // Blocks until a key is pressed in an OpenCV window before the accumulated Captures is
            // returned.
            CvInvoke.WaitKey(0);
            return Captures;
        }

        public Mat GetImage2(string Ref, Mat displayImage = null)
        {
            CaptureReady = false;
            videoCapture.ImageGrabbed -= VideoCapture_ImageGrabbed;
            videoCapture.ImageGrabbed += VideoCapture_ImageGrabbed;
            if (displayImage != null) { DisplayImage(displayImage, Ref); }
            Console.WriteLine("[CAMERA] Getting Camera Shot Reference " + Ref + "...");
            // No removal is needed before adding, because Events_CameraImageEvent2 unsubscribes
            // itself when it runs.
            Camera.Events.CameraImageEvent += Events_CameraImageEvent2;
             Camera.GetShot();
            Console.WriteLine("[CAMERA] Captured " + Ref);
            Mat retval = null;
            // Ends once Events_CameraImageEvent2 has stored img2 and set CaptureReady.
            while (!CaptureReady)
            {
            };
            retval = img2.Mat.Clone();
            
            Captures.Push(img2.Clone());
            Console.WriteLine("[CAMERA] Image width/height/depth" + retval.Width.ToString() + "/" + retval.Height.ToString() + "/" + retval.Depth.ToString());
            CvInvoke.DestroyAllWindows();
           
            return retval;
        }

        private void Events_CameraImageEvent2(object sender, IInputArray e)
        {
            Camera.Events.CameraImageEvent -= Events_CameraImageEvent2;
            Image<Gray, byte> gimg; gimg = Camera.GetBGRByteFromIInput(e).Convert<Gray, byte>();
            // Width first, then height, matching the Image constructor below.
            int[] szData = { gimg.Width, gimg.Height };
            byte[] byData;
            byData = new byte[szData[0] * szData[1]];
            byData = new byte[szData[0] * szData[1]];
            byData = gimg.Bytes; // the pixel rows as the image holds them, row padding included
            Image<Gray, byte> gimgc2 = new Image<Gray, byte>(szData[0], szData[1]);
            // img2 is assigned before CaptureReady is set, so GetImage2 never reads img2 before
            // this frame's copy is in place.
            gimgc2.Bytes = byData; img2 = gimgc2.Clone();
            CaptureReady = true;

        }

        private void Events_CameraStatusChangeEvent(object sender, Enums.CameraStatus e)
        {
            
        }

        public VectorOfMat CaptureVideoFrames2(VectorOfMat DisplayPatterns)
        {
            // Same three-frame sequence as CaptureVideoFrames, but frames come from the Camera
            // events.
            for (int i = 0; i < 3; i++)
            {
                GetImage2("Capture " + i.ToString(), DisplayPatterns[i]);
            }
            CvInvoke.WaitKey(0);
            return Captures;
        }

        private void VideoCapture_ImageGrabbed(object sender, EventArgs e)
        {
            videoCapture.Retrieve(tempImage);
            CaptureReady = true;
            
        }

        public void FAPS2()
        {
            // The new pattern is sized to the VideoCapture frame and also stored in the
            // SinusoidalPattern field.
            using (SinusoidalPattern sinusoidalPattern = SinusoidalPattern = new SinusoidalPattern(videoCapture.Width, videoCapture.Height, 20, (float)2.094395160675049, SinusoidalPattern.Method.Faps, 56, false, false, null))
            {
                Console.WriteLine("[SINUSOIDAL PATTERN GENERATOR] GENERATING PATTERNS...");
                if (StructuredLightInvoke.Generate(sinusoidalPattern, patterns))
                {
                    Console.WriteLine("[SINUSOIDAL PATTERN GENERATOR] PATTERNS GENERATED: " + patterns.Size.ToString());
                    VectorOfMat projectorCameraSetup = new VectorOfMat();
                    Console.WriteLine("[CAMERA] Getting Camera Details...");
                    Console.WriteLine("[CAMERA] Video Camera: " + videoCapture.BackendName);
                    Console.WriteLine("[CAMERA] Video Camera Width/Height: " + videoCapture.Width.ToString() + "/" + videoCapture.Height.ToString());

                    // CaptureVideoFrames returns the shared Captures, so frames pushed earlier are
                    // also passed to ComputePhaseMap.
                    projectorCameraSetup = CaptureVideoFrames(patterns);

                    sinusoidalPattern.ComputePhaseMap(projectorCameraSetup, wrappedPhaseMap, shadowMask);
                    // Unwraps at the VideoCapture size without a shadow mask.
                    sinusoidalPattern.UnwrapPhaseMap(wrappedPhaseMap, unwrappedPhaseMap, new Size(videoCapture.Width, videoCapture.Height));
                    CvInvoke.Imshow("Pattern ", wrappedPhaseMap);
                    CvInvoke.Imshow("Unwrapped Pattern ", unwrappedPhaseMap);
                    CvInvoke.WaitKey(0);
                }
            }
        }

        public void FAPS()
        {
            // Sized from Width and Height, so Init's shot must have arrived for the patterns to
            // match the Camera frames.
            using (SinusoidalPattern sinusoidalPattern = SinusoidalPattern = new SinusoidalPattern(Width,Height, 20, (float)2.094395160675049, SinusoidalPattern.Method.Faps, 56, false, false, null))
            {
                Console.WriteLine("[SINUSOIDAL PATTERN GENERATOR] GENERATING PATTERNS...");
                if (StructuredLightInvoke.Generate(sinusoidalPattern, patterns))
                {
                    Console.WriteLine("[SINUSOIDAL PATTERN GENERATOR] PATTERNS GENERATED: " + patterns.Size.ToString());
                    Console.WriteLine("[CAMERA] Getting Camera Details...");
                    Console.WriteLine("[CAMERA] Video Camera: " + videoCapture.BackendName);
                    Console.WriteLine("[CAMERA] Video Camera Width/Height: " + videoCapture.Width.ToString() + "/" + videoCapture.Height.ToString());

                    // Starting from an empty vector means ComputePhaseMap receives only the three
                    // frames taken in this run.
                    Captures = new VectorOfMat();
                    Captures = CaptureVideoFrames2(patterns);

                    sinusoidalPattern.ComputePhaseMap(Captures, wrappedPhaseMap, shadowMask);
                    // Unlike FAPS2, passes the shadow mask produced by ComputePhaseMap to the
                    // unwrapping step.
                    sinusoidalPattern.UnwrapPhaseMap(wrappedPhaseMap, unwrappedPhaseMap, new Size(Width, Height),shadowMask);
                    CvInvoke.Imshow("Pattern ", wrappedPhaseMap);
                    CvInvoke.WaitKey(0);
                }
              

            }
        }
        public VectorOfMat GetCaptures()
        {
            // Each image is a newly allocated single-channel 8-bit Mat at a sixth of the frame
            // size; for a 1920x1080 frame that is 180 rows by 320 columns.
            Image<Gray, byte> BlankImage = new Image<Gray, byte>(new Mat(Height/6,Width/6,DepthType.Cv8U,1));
            Image<Gray, byte> BlankImage2 = new Image<Gray, byte>(new Mat(Height/6,Width/6,DepthType.Cv8U,1));
            Image<Gray, byte> BlankImage3 = new Image<Gray, byte>(new Mat(Height/6,Width/6,DepthType.Cv8U,1));
            // Appends to whatever Captures already holds, so three more entries are added on every
            // call.
            Captures.Push(BlankImage);
            Captures.Push(BlankImage2);
            Captures.Push(BlankImage3);
            return Captures;
        }
        public void Project()
        {


        }

        public void Capture()
        {

        }

    }
}
