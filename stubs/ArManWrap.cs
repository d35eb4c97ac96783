// Stand-in for the ARToolKitPlus tracker's managed wrapper: finds upright square mono markers in frames.
namespace ARTKPManagedWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public static class ArManWrap
    {
        public enum ARPixelFormat
        {
            BGR,
            RGB555
        }

        public enum ARTKPMarkerMode
        {
            TEMPLATE_MATCHING_MONO
        }

        public enum ARTKPUndistorionMode
        {
            ARUITrackingUtilUndistortionModeLUT
        }

        public struct ARMultiMarkerInfoT
        {
            public IntPtr marker;
            public int marker_num;
        }

        public struct ARMultiEachMarkerInfoT
        {
            public int patt_id;
        }

        public struct ARMarkerInfo
        {
            public int id;
            public float x;
            public float y;
            public float side;
        }

        private class Tracker
        {
            public int Width;
            public int Height;
            public int PixelSize;
            public float[] Cal;
            public float[] Projection;
            public List<string[]> Patterns = new List<string[]>();
            public string[] Words;
            public IntPtr Config;
            public List<ARMarkerInfo> Found;
        }

        private static Tracker Get(IntPtr ptr)
        {
            return (Tracker)GCHandle.FromIntPtr(ptr).Target;
        }

        private static float[] Numbers(IEnumerable<string> words)
        {
            return words.Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        }

        public static IntPtr ARTKPConstructTrackerMulti(int camera, int width, int height)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new Tracker { Width = width, Height = height }));
        }

        public static void ARTKPSetPixelFormat(IntPtr ptr, int format)
        {
            Get(ptr).PixelSize = format == (int)ARPixelFormat.RGB555 ? 2 : 3;
        }

        public static int ARTKPInitMulti(IntPtr ptr, string calPath, string configPath, float near, float far)
        {
            Tracker t = Get(ptr);
            try
            {
                // line 2: xsize ysize cx cy fx fy, then the distortion terms
                float[] c = t.Cal = Numbers(File.ReadAllLines(calPath)[1].Split(' '));
                t.Projection = new float[] { 2 * c[4] / c[0], 0, 0, 0, 0, 2 * c[5] / c[1], 0, 0, 2 * c[2] / c[0] - 1, 2 * c[3] / c[1] - 1,
                    (far + near) / (far - near), 1, 0, 0, -2 * far * near / (far - near), 0 };
                // count, then per marker (patt_id: its index): pattern, width, centre x y, 3x4 place
                string[] words = t.Words = Regex.Split(Regex.Replace(File.ReadAllText(configPath), "#.*", "").Trim(), @"\s+");
                int count = int.Parse(words[0]);
                int head = Marshal.SizeOf<ARMultiMarkerInfoT>();
                t.Config = Marshal.AllocHGlobal(head + count * sizeof(int));
                Marshal.StructureToPtr(new ARMultiMarkerInfoT { marker = t.Config + head, marker_num = count }, t.Config, false);
                for (int i = 0; i < count; ++i)
                {
                    Marshal.WriteInt32(t.Config + head + i * sizeof(int), i);
                    t.Patterns.Add(File.ReadAllLines(words[1 + i * 16]));
                }
                return 0;
            }
            catch (IOException)
            {
                return -1;
            }
        }

        public static void ARTKPCleanup(IntPtr ptr)
        {
            Marshal.FreeHGlobal(Get(ptr).Config);
            GCHandle.FromIntPtr(ptr).Free();
        }

        // One way of tracking (mono patterns, mean threshold, no distortion): these change nothing.
        public static void ARTKPSetMarkerMode(IntPtr ptr, int mode)
        {
        }

        public static void ARTKPSetBorderWidth(IntPtr ptr, float width)
        {
        }

        public static void ARTKPActivateAutoThreshold(IntPtr ptr, bool on)
        {
        }

        public static void ARTKPSetUndistortionMode(IntPtr ptr, int mode)
        {
        }

        public static void ARTKPSetUseDetectLite(IntPtr ptr, bool on)
        {
        }

        public static IntPtr ARTKPGetMultiMarkerConfig(IntPtr ptr)
        {
            return Get(ptr).Config;
        }

        public static void ARTKPGetProjectionMatrix(IntPtr ptr, float[] m)
        {
            Get(ptr).Projection.CopyTo(m, 0);
        }

        public static int ARTKPCalcMulti(IntPtr ptr, byte[] frame)
        {
            Tracker t = Get(ptr);
            int[] light = new int[t.Width * t.Height];
            for (int i = 0; i < light.Length; ++i)
            {
                int p = frame[2 * i] | frame[2 * i + 1] << 8;
                light[i] = t.PixelSize == 2 ? (p >> 10 & 31) + (p >> 5 & 31) + (p & 31) : frame[3 * i] + frame[3 * i + 1] + frame[3 * i + 2];
            }
            double mean = light.Average();
            Func<int, int, bool> dark = (x, y) => light[y * t.Width + x] < mean;
            t.Found = new List<ARMarkerInfo>();
            for (int y = 0; y < t.Height; ++y)
            {
                for (int x = 0; x < t.Width; ++x)
                {
                    // a square's top-left corner; its side is the dark run along its top
                    if (!dark(x, y) || y > 0 && dark(x, y - 1) || x > 0 && dark(x - 1, y))
                    {
                        continue;
                    }
                    int side = Enumerable.Range(x, t.Width - x).TakeWhile(i => dark(i, y)).Count();
                    // each 8x8 pattern cell (1 dark) against the pixel at its centre
                    int id = y + side > t.Height ? -1 : t.Patterns.FindIndex(rows => Enumerable.Range(0, 64).All(
                        k => dark(x + (k % 8 * 2 + 1) * side / 16, y + (k / 8 * 2 + 1) * side / 16) == (rows[k / 8][k % 8] == '1')));
                    if (id >= 0)
                    {
                        t.Found.Add(new ARMarkerInfo { id = id, x = x + side / 2f, y = y + side / 2f, side = side });
                    }
                }
            }
            return t.Found.Count;
        }

        public static IntPtr ARTKPGetDetectedMarker(IntPtr ptr, int i)
        {
            // Returns the index itself as the handle. ARToolKitPlus instead gives a pointer to the
            // native marker info, while here ARTKPGetTransMat turns the handle back into an index
            // into the found list.
            return (IntPtr)i;
        }

        public static ARMarkerInfo ARTKPGetDetectedMarkerStruct(IntPtr ptr, int i)
        {
            return Get(ptr).Found[i];
        }

        // Upright markers: the rotation is the identity; the distance follows from the side.
        public static void ARTKPGetTransMat(IntPtr ptr, IntPtr marker, float[] center, float width, float[] m)
        {
            float[] c = Get(ptr).Cal;
            ARMarkerInfo found = Get(ptr).Found[(int)marker];
            float z = c[4] * width / found.side;
            new float[] { 1, 0, 0, (found.x - c[2]) * z / c[4] - center[0], 0, 1, 0, (found.y - c[3]) * z / c[5] - center[1], 0, 0, 1, z }.CopyTo(m, 0);
        }

        /// <summary>
        /// Gives only a translation, taken from the first found marker and that marker's config
        /// entry. ARToolKitPlus fits the board pose, rotation included, from all detected board
        /// markers.
        /// </summary>
        public static void ARTKPGetModelViewMatrix(IntPtr ptr, float[] m)
        {
            float[] place = Numbers(Get(ptr).Words.Skip(2 + Get(ptr).Found[0].id * 16).Take(3));
            float[] pose = new float[12];
            ARTKPGetTransMat(ptr, IntPtr.Zero, new float[] { place[1], place[2] }, place[0], pose);
            new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, pose[3], pose[7], pose[11], 1 }.CopyTo(m, 0);
        }
    }
}
