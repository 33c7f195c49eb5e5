/*
 * Keeps a fixed reference image and registers each incoming camera frame against it, raising
 * RegistrationCompleted with the new angle and translation. The constructor subscribes to the
 * camera's frame event, and Dispose removes that subscription. Assigning either image reruns the
 * registration once both are present.
 */
using CameraLib;
using Emgu.CV.Structure;
using Emgu.CV;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;

public class ImageRegistrationViewModel : IDisposable
{
    private Mat stationaryImage;
    private Mat movingImage;
    private float rotationAngle;
    private PointF translation;

    private Camera Camera;


    public event EventHandler RegistrationCompleted;

    public ImageRegistrationViewModel(Image<Gray, byte> Stationary ,Camera camera)
    {
        // The reference is converted to BGR because the registration converts its inputs from BGR
        // to grayscale.
        this.stationaryImage = Stationary.Convert<Bgr, byte>().Mat;
        this.Camera = camera;
        camera.Events.CameraImageEvent += Events_CameraImageEvent; ;

        // No frame has arrived yet, so this call does nothing, and the first registration happens
        // on the first camera frame.
        RegisterImages();
    }

    // Stops registering the camera's frames: the camera no longer holds this model.
    public void Dispose()
    {
        Camera.Events.CameraImageEvent -= Events_CameraImageEvent;
    }

    private void Events_CameraImageEvent(object sender, IInputArray e)
    {

        // Every frame runs a full SIFT match and homography fit inside this handler before it
        // returns.
        MovingImage = Camera.GetBGRByteFromIInput(e).Mat;
    }

    public Mat StationaryImage
    {
        get { return stationaryImage; }
        set
        {
            stationaryImage = value;
            // Perform image registration with the updated stationary image and moving image
            RegisterImages();
        }
    }

    public Mat MovingImage
    {
        get { return movingImage; }
        set
        {
            movingImage = value;
            // Perform image registration with the updated stationary image and moving image
            RegisterImages();
        }
    }

    public float RotationAngle
    {
        get { return rotationAngle; }
        set
        {
            rotationAngle = value;
            // Setting the angle or translation from outside raises the completion event without
            // recomputing anything.
            OnRegistrationCompleted();
        }
    }

    public PointF Translation
    {
        get { return translation; }
        set
        {
            translation = value;
            OnRegistrationCompleted();
        }
    }

    private void RegisterImages()
    {
        if (stationaryImage != null && movingImage != null)
        {

            // The results are written straight into the backing fields and bypass the property
            // setters, so the event fires only once, on the next line.
            ImageRegistration.CalculateRotationAndDistance(stationaryImage, movingImage, out rotationAngle, out translation);
            OnRegistrationCompleted();
        }
    }

    private void OnRegistrationCompleted()
    {
        // Trigger the RegistrationCompleted event
        RegistrationCompleted?.Invoke(this, EventArgs.Empty);
    }
}
