namespace CameraLib
{
    using Basler.Pylon;

    public class BaslerClass
    {
        /// <summary>
        /// Sets the pixel format on an already opened Pylon camera.
        /// </summary>
        public void SetColour(Basler.Pylon.Camera camera)
        {
            /// Use the enumerated value to set the PixelFormat parameter.
            camera.Parameters[PLCamera.PixelFormat].TrySetValue(PLCamera.PixelFormat.Mono8);
        }
    }
}
