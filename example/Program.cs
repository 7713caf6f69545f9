/*
 * Runs one glue inspection from the command line: it reads the bitmap path, the index and the
 * pixel size, starts the inspection server in this process, initialises GlueInspection for that
 * index, inspects the bitmap, and prints the figures for each segment. The server has to listen
 * before Init, because Init connects to it. Shared memory is closed before the server stops. The
 * exit code follows the call's success, not the pass or fail verdict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GlueInspectionExample
{
    //GlueInspectionExample <8-bit BMP file> [index] [pe]: inspects one frame against the stand-in server
    class Program
    {
        static int Main(string[] args)
        {
            // With no arguments it prints the usage and returns 1 before anything starts.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: GlueInspectionExample <8-bit BMP file, 1280 x 1024> [index, default 0] [pe in mm per pixel, default 0.01]");
                return 1;
            }
            // Both optional values are parsed in the current culture, so a malformed argument
            // throws instead of falling back to the default.
            int index = args.Length > 1 ? int.Parse(args[1]) : 0;
            double pe = args.Length > 2 ? double.Parse(args[2]) : 0.01;

            InspectionServer.InspectionServer server = new InspectionServer.InspectionServer();
            // The server must be listening before Init; the tests show Init fails with a connect
            // error otherwise.
            server.Start();
            GlueInspection.GlueInspection glue = new GlueInspection.GlueInspection();
            string strErr;
            // A failed Init is only printed; the inspection is still attempted and reports its own
            // error.
            if (!glue.Init(index, out strErr))
                Console.WriteLine("Init: " + strErr);

            bool result;
            List<GlueInspection.ImageResult> segments;
            // The pixel size goes in as a one-element array.
            bool ok = glue.GlueInspect(index, new Bitmap(args[0]), new[] { pe }, out result, out segments, out strErr);
            Console.WriteLine("GlueInspect: " + ok);
            Console.WriteLine("result: " + (result ? "pass" : "fail"));
            Console.WriteLine("strErr: " + strErr);
            for (int i = 0; i < segments.Count; i++)
            {
                GlueInspection.ImageResult r = segments[i];
                Console.WriteLine("segment {0}: continuous {1}", i, r.bContinuous);
                Console.WriteLine("  outer shift min {0} max {1} std dev {2} mean {3}", r.GLShiftOuterSensorOutlMin, r.GLShiftOuterSensorOutlMax, r.GLShiftOuterSensorOutlStdDev, r.GLShiftOuterSensorOutlMean);
                Console.WriteLine("  inner shift min {0} max {1} std dev {2} mean {3}", r.GLShiftInnerSensorOutlMin, r.GLShiftInnerSensorOutlMax, r.GLShiftInnerSensorOutlStdDev, r.GLShiftInnerSensorOutlMean);
                Console.WriteLine("  width min {0} max {1} std dev {2} mean {3}", r.GLWidthMin, r.GLWidthMax, r.GLWidthStdDev, r.GLWidthMean);
            }
            glue.CloseShareMemory();
            server.Stop();
            // A bead that fails inspection still exits with 0 when GlueInspect itself returned
            // true.
            return ok ? 0 : 1;
        }
    }
}
