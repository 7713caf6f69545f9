/*
 * xUnit tests run GlueInspection against the InspectionServer, which lives in the same process on
 * port 11911. Each test gets a fresh instance: the constructor starts the server, and Dispose
 * closes the shared memory and then stops the server. Frame builds synthetic 1280 x 1024 eight-bit
 * frames whose bead size is known. Inspect keeps the out values in fields so each test can assert
 * on them after a call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace GlueInspection.Tests
{
    //Port 11911 is fixed in GlueInspection: these tests run one at a time, each with the stand-in server
    [Collection("port 11911")]
    public class GlueInspectionTests : IDisposable
    {
        private readonly InspectionServer.InspectionServer server = new InspectionServer.InspectionServer();
        private readonly GlueInspection glue = new GlueInspection();
        /// <summary>
        /// 0.01 mm a pixel, so 40 pixels correspond to 0.4 mm.
        /// </summary>
        private static readonly double[] pe = { 0.01 };
        private bool result;
        private List<ImageResult> segments;
        private string strErr;

        public GlueInspectionTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            glue.CloseShareMemory();
            server.Stop();
        }

        //1280 x 1024, 8 bits a pixel: a white bead across the middle of each band, with a 20-column gap in gapBand
        private static byte[] Frame(int thickness, int gapBand = -1)
        {
            // The frame is row-major with one byte a pixel, and each band is 256 rows, a quarter
            // of 1024, matching the server's four bands. With thickness 40 the bead covers band
            // rows 108 to 147, so the server measures width 40, outer shift 108 and inner shift
            // 255 - 147 = 108. With a gap, columns 600 to 619 stay black and that band loses
            // continuity.
            byte[] frame = new byte[1280 * 1024];
            for (int band = 0; band < 4; band++)
                for (int y = 128 - thickness / 2; y < 128 - thickness / 2 + thickness; y++)
                    for (int x = 0; x < 1280; x++)
                        if (band != gapBand || x < 600 || x >= 620)
                            frame[(band * 256 + y) * 1280 + x] = 255;
            return frame;
        }

        private bool Inspect(int index, byte[] frame, double[] pe, bool isLimitCheck = true)
        {
            // isLimitCheck defaults to true, so limits apply unless a test turns them off.
            return glue.GlueInspect(index, frame, pe, out result, out segments, out strErr, isLimitCheck);
        }

        [Fact]
        public void Init_connects_only_to_a_listening_server()
        {
            Assert.True(glue.Init(0, out strErr));
            Assert.Equal("", strErr);
            server.Stop();
            // A new object is used because glue is already connected; with nothing listening, Init
            // returns false with the connect error.
            Assert.False(new GlueInspection().Init(0, out strErr));
            Assert.Equal("Connect to server failed!", strErr);
        }

        [Fact]
        public void Init_fails_when_the_shared_memory_cannot_be_mapped()
        {
            //Memo2 already stands, too small for a 1280 x 1024 frame
            using (MemoryMappedFile.CreateNew("Memo2", 16))
                Assert.False(glue.Init(2, out strErr));
            Assert.Equal("共享内存初始化失败", strErr);
        }

        [Fact]
        public void GlueInspect_passes_a_good_bead_and_fails_a_broken_one()
        {
            glue.Init(0, out strErr);
            Assert.True(Inspect(0, Frame(40), pe));
            Assert.True(result);
            Assert.Equal(4, segments.Count);
            Assert.All(segments, s => Assert.Equal(40, s.GLWidthMax));
            // A gap in band 2 still lets the call succeed, but the verdict fails and only segment
            // 2 is marked not continuous.
            Assert.True(Inspect(0, Frame(40, 2), pe));
            Assert.False(result);
            Assert.False(segments[2].bContinuous);
        }

        [Fact]
        public void GlueInspect_reads_the_reply_in_any_culture()
        {
            //every other column one row thicker: width mean 40.5, std dev 0.5
            byte[] frame = Frame(40);
            for (int band = 0; band < 4; band++)
                for (int x = 1; x < 1280; x += 2)
                    frame[(band * 256 + 148) * 1280 + x] = 255;
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // German formatting uses a comma as the decimal separator while the reply uses dots;
            // the finally restores the default so later tests don't inherit it.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                glue.Init(0, out strErr);
                Assert.True(Inspect(0, frame, pe));
                Assert.True(result);
                // 40.5 is exact in float, so exact equality is sound.
                Assert.Equal(40.5f, segments[0].GLWidthMean);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void GlueInspect_takes_an_8bit_indexed_bitmap()
        {
            glue.Init(0, out strErr);
            Bitmap image = new Bitmap(1280, 1024, PixelFormat.Format8bppIndexed);
            // At 1280 pixels of one byte each the stride is 1280, a multiple of 4, so one
            // Marshal.Copy fills the whole frame without padding between rows.
            BitmapData data = image.LockBits(new Rectangle(0, 0, 1280, 1024), ImageLockMode.WriteOnly, image.PixelFormat);
            Marshal.Copy(Frame(40), 0, data.Scan0, 1280 * 1024);
            image.UnlockBits(data);
            Assert.True(glue.GlueInspect(0, image, pe, out result, out segments, out strErr));
            Assert.True(result);
            Assert.Equal(40, segments[3].GLWidthMin);
        }

        [Fact]
        public void Init_after_CloseShareMemory_works_again()
        {
            glue.Init(0, out strErr);
            glue.CloseShareMemory();
            // After CloseShareMemory the same object can be initialised again and inspect
            // normally.
            Assert.True(glue.Init(0, out strErr));
            Assert.True(Inspect(0, Frame(40), pe));
            Assert.True(result);
        }

        [Fact]
        public void Limits_apply_only_with_isLimitCheck_and_are_divided_by_pe()
        {
            glue.Init(0, out strErr);
            // An 80-row bead is 0.8 mm at 0.01 mm a pixel and fails the limits, but passes when
            // isLimitCheck is false.
            Assert.True(Inspect(0, Frame(80), pe));
            Assert.False(result);
            Assert.True(Inspect(0, Frame(80), pe, false));
            Assert.True(result);
            //GLWidthMin 0.2 mm at 0.005 mm a pixel is 40 pixels, which a 40-row bead doesn't exceed
            Assert.True(Inspect(0, Frame(40), new[] { 0.005 }));
            Assert.False(result);
        }

        [Fact]
        public void Index_without_a_limit_list_fails_with_the_settings_error()
        {
            glue.Init(3, out strErr);
            // Index 3 has no limit list: the call still succeeds, but the verdict fails with the
            // settings error.
            Assert.True(Inspect(3, Frame(40), pe));
            Assert.False(result);
            Assert.Equal("画胶检查规格设置不正确", strErr);
        }

        [Fact]
        public void A_reply_without_four_segments_is_a_failed_result()
        {
            glue.Init(0, out strErr);
            // Index 1 was never passed to Init; the call returns false with the result error and
            // doesn't throw.
            Assert.False(Inspect(1, Frame(40), pe));
            Assert.Equal("获取画胶结果失败", strErr);
        }

        [Fact]
        public void GlueInspect_without_a_server_reports_the_lost_connection()
        {
            server.Stop();
            // Without Init and with the server stopped, the call reports the lost connection.
            Assert.False(Inspect(0, Frame(40), pe));
            Assert.Equal("与画胶检查服务器连接断开", strErr);
        }

        [Fact]
        public void GlueInspect_reconnects_after_the_server_restarts()
        {
            glue.Init(0, out strErr);
            server.Stop();
            Thread.Sleep(200);
            server.Start();
            // Passing here without a new Init shows GlueInspect reconnects by itself after the
            // server restarts on the same port.
            Assert.True(Inspect(0, Frame(40), pe));
            Assert.True(result);
        }
    }
}
