/*
 * Sets out the contract a tracking component keeps: it is initialised with a video size, two
 * config paths, a Coordinator and a camera format, it takes camera frames, it reports results
 * through an event and it is released with Destroy. The file also holds the marker and
 * camera-format types.
 */
namespace ARSS.Components
{
    using System.Collections;
    using System.Drawing.Imaging;

    public abstract class ARCom
    {
        public ArrayList CalcResults;

        public abstract event Coordinator.ARUpdateHandler ARUpdateEvent;

        public abstract void Init(int vidWidth, int vidHeight, string boardCfg, string actionCfg, Coordinator co, CamVideoInfo cam);

        public abstract void OnCameraUpdate(byte[] buffer);

        public abstract void Destroy(Coordinator co);
    }

    public class ARMarker
    {
        public int ID;

        public double[] TransMatrix;
    }

    public class CamVideoInfo
    {
        public PixelFormat VideoPixelFormat;
    }
}
