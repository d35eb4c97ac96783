/*
 * Connects a camera source to tracking components. Components subscribe a frame handler,
 * OnCameraUpdate passes each frame buffer to every subscribed handler, and AlignCamera stores a
 * projection matrix for later readers.
 */
namespace ARSS.Components
{
    using System.Collections;

    public class Coordinator
    {
        public delegate void ARUpdateHandler(ArrayList results);

        public delegate void CameraUpdateHandler(byte[] buffer);

        private CameraUpdateHandler cameraUpdate;

        public double[] CameraProjection;

        public void AlignCamera(double[] projection)
        {
            this.CameraProjection = projection;
        }

        public void SubscribeCameraUpdateHandler(CameraUpdateHandler handler)
        {
            this.cameraUpdate += handler;
        }

        public void UnSubscribeCameraUpdateHandler(CameraUpdateHandler handler)
        {
            this.cameraUpdate -= handler;
        }

        public void OnCameraUpdate(byte[] buffer)
        {
            // With no subscribers the delegate field is null, so the frame is dropped without
            // error.
            if (this.cameraUpdate != null)
            {
                this.cameraUpdate(buffer);
            }
        }
    }
}
