/*
 * xUnit tests that drive the tracker through a Coordinator with raw 320x240 frames and the data
 * configs. They compare each reported marker as ID:x,y,z. xUnit builds a new instance for each
 * test, so Track subscribes one handler, and seen stays null unless an update event fires.
 */
namespace ARSS.Tests
{
    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using ARSS.Components;
    using Xunit;

    public class ARCom_ARTKPTests
    {
        // frames/board.raw: board 80 px at (40, 0), markers 0 40 px at (200, 40) and 1 80 px at (200, 140)
        private const string Tracked = "-1:-80,-80,400 0:60,-60,400 1:40,30,200";

        private readonly Coordinator co = new Coordinator();
        private readonly ARCom_ARTKP tracker = new ARCom_ARTKP();
        private readonly byte[] frame = File.ReadAllBytes("frames/board.raw");
        private string seen;

        private string Track(byte[] frame, PixelFormat format = PixelFormat.Format24bppRgb, string actionCfg = "data/action.cfg")
        {
            this.tracker.ARUpdateEvent += r => this.seen = string.Join(" ", r.Cast<ARMarker>().Select(m => m.ID + ":" + string.Join(",", m.TransMatrix[12..15])));
            this.tracker.Init(320, 240, "data/board.cfg", actionCfg, this.co, new CamVideoInfo { VideoPixelFormat = format });
            this.co.OnCameraUpdate(frame);
            return this.seen;
        }

        [Fact]
        public void InitAlignsCameraAndTracksBoardThenActionMarkers()
        {
            Assert.Equal(Tracked, this.Track(this.frame));
            // Init must already have aligned the camera, with 2.5 expected as the first projection
            // entry.
            Assert.Equal(2.5, this.co.CameraProjection[0]);
        }

        [Fact]
        public void NoEventWithoutBoardOrAfterDestroy()
        {
            Assert.Null(this.Track(File.ReadAllBytes("frames/noboard.raw")));
            Assert.Empty(this.tracker.CalcResults);
            // After Destroy, the board frame sent next must not reach the tracker, so seen stays
            // null.
            this.tracker.Destroy(this.co);
            this.co.OnCameraUpdate(this.frame);
            Assert.Null(this.seen);
        }

        [Fact]
        public void MissingConfigFailsInit()
        {
            // The stub turns the missing file's FileNotFoundException, an IOException, into a -1
            // result. The test expects Init then to throw a plain Exception with this message.
            Assert.Equal("Tracker initialization failed.", Assert.Throws<Exception>(() => this.Track(this.frame, actionCfg: "data/missing.cfg")).Message);
        }

        [Fact]
        public void Rgb555CameraTracksTheSame()
        {
            // The same scene stored at 2 bytes a pixel must give identical translations.
            Assert.Equal(Tracked, this.Track(File.ReadAllBytes("frames/board555.raw"), PixelFormat.Format16bppRgb555));
        }
    }
}
