/*
 * A command-line driver. args[0] and args[1] go to the tracker's Init as board and action config
 * paths, each later argument is a raw frame file sent through the Coordinator, and the translation
 * of every reported marker is printed.
 */
namespace ARSS
{
    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using ARSS.Components;

    public class Program
    {
        public static void Main(string[] args)
        {
            Coordinator co = new Coordinator();
            ARCom_ARTKP tracker = new ARCom_ARTKP();
            tracker.ARUpdateEvent += results =>
            {
                foreach (ARMarker marker in results)
                {
                    // The range 12..15 excludes 15, so it prints entries 12, 13 and 14. In a
                    // column-major 4x4 such as MatrixUtil builds, these are the translation x, y
                    // and z.
                    Console.WriteLine("  " + marker.ID + ": " + string.Join(" ", marker.TransMatrix[12..15]));
                }
            };
            tracker.Init(320, 240, args[0], args[1], co, new CamVideoInfo { VideoPixelFormat = PixelFormat.Format24bppRgb });
            Console.WriteLine("projection: " + string.Join(" ", co.CameraProjection));
            for (int i = 2; i < args.Length; ++i)
            {
                Console.WriteLine(args[i]);
                co.OnCameraUpdate(File.ReadAllBytes(args[i]));
            }
            tracker.Destroy(co);
        }
    }
}
