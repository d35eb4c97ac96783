/*
 * Finds a board and action markers in each camera frame with two native multi-marker trackers.
 * Init builds both trackers with the same calibration file, frame size and pixel format. It then
 * reads the action tracker's marker IDs, gives the board tracker's projection matrix to the
 * coordinator, and subscribes OnCameraUpdate to camera frames. For each frame, OnCameraUpdate
 * fills CalcResults with the board pose first, then the poses of known action markers, and raises
 * ARUpdateEvent. Destroy unsubscribes and frees both native trackers.
 */
namespace ARSS.Components
{
    using System;
    using System.Collections;
    using System.Drawing.Imaging;
    using ARTKPManagedWrapper;
    using ARSS.Util;

    public class ARCom_ARTKP : ARCom
    {
        private const string CAMERA_CALIBRATION_PATH = "data/no_distortion.cal";

        /// <summary>
        /// Native tracker handles owned by this component; they are released by Destroy, or inside
        /// Init when setting up the action tracker fails.
        /// </summary>
        private IntPtr boardTracker;
        private IntPtr actionTracker;
        /// <summary>
        /// Pattern IDs read once from the action tracker's multi-marker config; each frame,
        /// detections whose ID is not in this list are dropped.
        /// </summary>
        private ArrayList actionMarkerIDs;

        /// <summary>
        /// Builds a tracker and sets its pixel format before InitMulti. If construction fails,
        /// nothing has been allocated, so it only throws; if InitMulti fails, the native tracker is
        /// freed before throwing.
        /// </summary>
        private void InitTracker(ref IntPtr ptr, string configPath, int vidWidth, int vidHeight, int pixelFmt)
        {
            ptr = ArManWrap.ARTKPConstructTrackerMulti(-1, vidWidth, vidHeight);
            if (ptr == IntPtr.Zero)
            {
                throw new Exception("ARTKPConstructTrackerMulti failed.");
            }

            ArManWrap.ARTKPSetPixelFormat(ptr, pixelFmt);

            if (ArManWrap.ARTKPInitMulti(ptr, CAMERA_CALIBRATION_PATH, configPath, 1, 2000) != 0)
            {
                ArManWrap.ARTKPCleanup(ptr);
                throw new Exception("Tracker initialization failed.");
            }

            ArManWrap.ARTKPSetMarkerMode(ptr, (int)ArManWrap.ARTKPMarkerMode.TEMPLATE_MATCHING_MONO);
            ArManWrap.ARTKPSetBorderWidth(ptr, 0.125f);
            ArManWrap.ARTKPActivateAutoThreshold(ptr, true);
            ArManWrap.ARTKPSetUndistortionMode(ptr, (int)ArManWrap.ARTKPUndistorionMode.ARUITrackingUtilUndistortionModeLUT);
            ArManWrap.ARTKPSetUseDetectLite(ptr, false);
        }

        public override event Coordinator.ARUpdateHandler ARUpdateEvent;

        public override void Init(int vidWidth, int vidHeight, string boardCfg, string actionCfg, Coordinator co, CamVideoInfo cam)
        {
            this.CalcResults = new ArrayList();
            this.actionMarkerIDs = new ArrayList();

            int pixelFmt;
            // A 24-bit RGB camera maps to the BGR tracker format; any other camera format is
            // treated as RGB555.
            if (cam.VideoPixelFormat == PixelFormat.Format24bppRgb)
            {
                // because frame is flipped vertically, RGB is converted to BGR
                // by passing AR_PIXEL_FORMAT_BGR, it is converted to RGB again.
                pixelFmt = (int)ArManWrap.ARPixelFormat.BGR;
            }
            else
            {
                pixelFmt = (int)ArManWrap.ARPixelFormat.RGB555;
            }
            // The board tracker is built first, so a failure in the action tracker must free it
            // before rethrowing, leaving no native tracker behind.
            InitTracker(ref this.boardTracker, boardCfg, vidWidth, vidHeight, pixelFmt);
            try
            {
                InitTracker(ref this.actionTracker, actionCfg, vidWidth, vidHeight, pixelFmt);
            }
            catch
            {
                ArManWrap.ARTKPCleanup(this.boardTracker);
                throw;
            }


            // make sure to get action marker IDs
            IntPtr multiCfgPtr = ArManWrap.ARTKPGetMultiMarkerConfig(this.actionTracker);

            ArManWrap.ARMultiMarkerInfoT multiConfig =
                (ArManWrap.ARMultiMarkerInfoT)System.Runtime.InteropServices.Marshal.PtrToStructure(
                multiCfgPtr, typeof(ArManWrap.ARMultiMarkerInfoT));
            // marker points to a native array of marker_num entries, read one struct at a time.
            IntPtr markerPtr = multiConfig.marker;
            for (int i = 0; i < multiConfig.marker_num; ++i)
            {
                ArManWrap.ARMultiEachMarkerInfoT marker =
                    (ArManWrap.ARMultiEachMarkerInfoT)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        markerPtr, typeof(ArManWrap.ARMultiEachMarkerInfoT));
                this.actionMarkerIDs.Add(marker.patt_id);
                // Steps through the native marker array by the managed struct size, so the struct
                // layout must match the native one.
                markerPtr += System.Runtime.InteropServices.Marshal.SizeOf(marker);
            }

            float[] sourcef = new float[16];
            // Only the board tracker's projection is used; it is widened from float to double
            // because AlignCamera takes doubles.
            ArManWrap.ARTKPGetProjectionMatrix(this.boardTracker, sourcef);
            double[] cameraProj = new double[16];
            for (int i = 0; i < 16; ++i)
                cameraProj[i] = sourcef[i];
            co.AlignCamera(cameraProj);

            // register callback function to coordinator
            co.SubscribeCameraUpdateHandler(new Coordinator.CameraUpdateHandler(this.OnCameraUpdate));
        }

        public override void OnCameraUpdate(byte[] buffer)
        {
            // The same list is reused every frame, so a listener keeping the reference will see it
            // cleared and refilled on the next frame.
            this.CalcResults.Clear();

            int i;
            double[] transMatD = new double[16];
            float[] transMatF = new float[16];

            int board_detected = ArManWrap.ARTKPCalcMulti(this.boardTracker, buffer);
            // With no board in the frame, the method returns with an empty list and without
            // raising ARUpdateEvent, so action markers are never reported without the board.
            if (board_detected <= 0)
            {
                return;
            }
            ArManWrap.ARTKPGetModelViewMatrix(this.boardTracker, transMatF);
            
            for (i = 0; i < 16; ++i)
            {
                transMatD[i] = transMatF[i];
            }

            ARMarker result = new ARMarker();
            result.ID = -1; // -1 for board
            result.TransMatrix = transMatD;

            this.CalcResults.Add(result);

            // action tracking
            int detected = ArManWrap.ARTKPCalcMulti(this.actionTracker, buffer);
            // detected is the action tracker's own detection count for this frame; each index is
            // looked up and checked against the configured IDs.
            for (i = 0; i < detected; ++i)
            {
                ArManWrap.ARMarkerInfo markerInfo = ArManWrap.ARTKPGetDetectedMarkerStruct(this.actionTracker, i);
                if (this.actionMarkerIDs.Contains(markerInfo.id))
                {
                    IntPtr markerPtr = ArManWrap.ARTKPGetDetectedMarker(this.actionTracker, i);
                    // The new float array is zero-filled, so the marker center stays at the
                    // origin.
                    float[] center = new float[2];
                    float width = 40;

                    float[] transMatF_action = new float[12];
                    ArManWrap.ARTKPGetTransMat(this.actionTracker, markerPtr, center, width, transMatF_action);

                    result = new ARMarker();
                    result.ID = markerInfo.id;
                    // The tracker writes a 12-float transform, which MatrixUtil converts into the
                    // double matrix stored on the result.
                    result.TransMatrix = MatrixUtil.GetDMatrixFromOGLM(transMatF_action);

                    this.CalcResults.Add(result);
                }
            }
            
            if( ARUpdateEvent != null )
                ARUpdateEvent(this.CalcResults);
        }


        public override void Destroy(Coordinator co)
        {
            this.CalcResults.Clear();
            this.CalcResults = null;
            this.actionMarkerIDs.Clear();
            this.actionMarkerIDs = null;

            // A new delegate for the same method on this instance compares equal to the one
            // subscribed in Init, so this removes it. Unsubscribing before cleanup stops frames
            // from reaching the freed trackers.
            co.UnSubscribeCameraUpdateHandler(new Coordinator.CameraUpdateHandler(this.OnCameraUpdate));
            ArManWrap.ARTKPCleanup(this.boardTracker);
            ArManWrap.ARTKPCleanup(this.actionTracker);
        }
    }
}
