/*
 * Runs a glue-path inspection through a server on the local machine. Init connects over TCP,
 * subscribes OnReceive, sets up a named shared-memory block and sends its name and size in a Param
 * command. GlueInspect then writes the image bytes into that shared memory and calls DoTest, which
 * sends an Inspection command and polls every 10 ms until OnReceive, running on the socket's
 * callback thread, sets bInspectFinished. The fields imageResult, bInspectFinished,
 * bGetStatusSucceeded and bNeuralNetworkReady carry replies from that callback back to the waiting
 * caller. GetGlueInspectResult then checks the returned per-segment measurements against
 * configured limits scaled by pe[0].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.IO;

namespace GlueInspection
{
    public class GlueInspection
    {
        /// <summary>
        /// One client serves every request; ConnectToServer on it replaces its socket, so
        /// ConnectState always reflects the newest connect attempt.
        /// </summary>
        private TcpSocketClient.AsyTcpSocketClient tcpClient = new TcpSocketClient.AsyTcpSocketClient();
        /// <summary>
        /// Set by OnReceive once a Result reply has been handled or rejected; DoTest clears it
        /// before sending and polls it.
        /// </summary>
        private bool bInspectFinished = false;
        /// <summary>
        /// Written by OnReceive and read by DoTest; DoTest nulls it before each request, so a null
        /// or empty list means no usable reply arrived.
        /// </summary>
        private List<ImageResult> imageResult = new List<ImageResult>();
        /// <summary>
        /// Set by OnReceive on a Status reply; GetNeuralNetworkStatus clears it before asking and
        /// polls it.
        /// </summary>
        private bool bGetStatusSucceeded = false;
        /// <summary>
        /// Parsed from the Status reply's Param with bool.Parse, so the server must send True or
        /// False, in any letter case.
        /// </summary>
        private bool bNeuralNetworkReady = false;

        /// <summary>
        /// Returns an independent copy of an image file, converting 32-bit ARGB to 24-bit RGB by
        /// drawing onto a new bitmap of the same size; 24-bit RGB and 8-bit indexed images are
        /// cloned unchanged and any other format throws. The bitmap read from the file is disposed
        /// in finally, whether or not the conversion succeeded.
        /// </summary>
        private void LoadImage(string FileFullName, out Bitmap LoadedImage)
        {
            Bitmap bmp = null;
            try
            {
                bmp = new Bitmap(FileFullName);
                // Drawing onto a 24bpp target drops the alpha channel while keeping width and
                // height.
                if (bmp.PixelFormat == PixelFormat.Format32bppArgb)
                {
                    LoadedImage = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(LoadedImage))
                    {
                        g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    }
                }
                else if (bmp.PixelFormat == PixelFormat.Format24bppRgb || bmp.PixelFormat == PixelFormat.Format8bppIndexed)
                    LoadedImage = (Bitmap)bmp.Clone();
                else
                    throw new Exception("Unsupported image format.");
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (bmp != null)
                    bmp.Dispose();
            }
        }

        /// <summary>
        /// Copies the raw pixel rows into a byte array of |Stride| × Height bytes, so any padding
        /// at the end of each row is kept. For example, a 1280-wide 8bpp image has a stride of
        /// 1280, and 1024 rows give 1,310,720 bytes.
        /// </summary>
        private void ImgToArray(Bitmap Img, out byte[] ImgArray)
        {
            BitmapData bmpData = null;
            try
            {
                bmpData = Img.LockBits(new Rectangle(0, 0, Img.Width, Img.Height), ImageLockMode.ReadOnly, Img.PixelFormat);
                int bytes = Math.Abs(bmpData.Stride) * Img.Height;
                ImgArray = new byte[bytes];
                IntPtr ptr = bmpData.Scan0;
                Marshal.Copy(ptr, ImgArray, 0, bytes);
                Img.UnlockBits(bmpData);
                // Cleared after unlocking so that finally unlocks only when the copy threw part
                // way.
                bmpData = null;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (bmpData != null)
                    Img.UnlockBits(bmpData);
            }
        }

        /// <summary>
        /// Always uses port 11911 on the local machine with a 1000 ms wait. It returns false, with
        /// strErr set, when the connect fails.
        /// </summary>
        private bool TCPConnect(out string strErr)
        {
            strErr = "";
            try
            {
                int nPort = 11911;
                string strIP = "127.0.0.1";
                bool bConnect;
                // A true return from ConnectToServer only means the connect was started without
                // throwing; bConnect says whether the socket became connected within the wait.
                if (!ConnectToServer(strIP, nPort, out bConnect, 1000) || !bConnect)
                {
                    strErr = @"Connect to server failed!";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The message is put in strErr and the exception is still rethrown, so callers get
                // both.
                strErr = ex.Message;
                throw ex;
            }

        }


        /// <summary>
        /// 接收protobuf命令
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private void OnReceive(object sender, TcpSocketClient.AsyTcpSocketEventArgs data)
        {
            try
            {
                // The bytes of one receive callback are read as a single Base128 length-prefixed
                // TelvofenProto.
                MemoryStream ms = new MemoryStream(data.strRecv);
                CyroZa.TelvofenProto proto = ProtoBuf.Serializer.DeserializeWithLengthPrefix<CyroZa.TelvofenProto>(ms, ProtoBuf.PrefixStyle.Base128);
                //对协议解包及处理
                ms.Dispose();
                #region 动作
                // A null message is treated as a finished inspection with no results, so a waiting
                // DoTest stops early and reports failure instead of waiting out its timeout.
                if (proto == null)
                {
                    imageResult = null;
                    bInspectFinished = true;
                    return;
                }
                switch (proto.CMD)
                {
                    // Inspection and Param replies change no state; only Status and Result replies
                    // do.
                    case "Inspection":
                        break;
                    case "Status":
                        // Text other than True or False makes bool.Parse throw; the exception
                        // leaves through RecvCallBack, which turns it into a SocketErrorEvent, and
                        // bGetStatusSucceeded stays false.
                        bNeuralNetworkReady = bool.Parse(proto.Param);
                        bGetStatusSucceeded = true;
                        break;
                    case "Result":
                        {
                            // The Param of a Result reply must hold four segments separated by
                            // ';', each becoming one ImageResult that GetGlueInspectResult checks
                            // against the limit entry with the same index.
                            imageResult = new List<ImageResult>();
                            string[] strResult = proto.Param.Split(';');
                            // A wrong segment count ends the wait with an empty list, which DoTest
                            // reports as missing results.
                            if (strResult.Length != 4)
                            {
                                bInspectFinished = true;
                                return;
                            }
                            for (int i = 0; i < strResult.Length; i++)
                            {
                                string[] strInspect = strResult[i].Split(',');
                                // Each segment must have 13 comma-separated fields in ImageResult
                                // order, numbers with a dot as the decimal point whatever the
                                // culture.
                                if (strInspect.Length != 13)
                                {
                                    // Entries parsed from the segments before this one stay in
                                    // imageResult.
                                    bInspectFinished = true;
                                    return;
                                }
                                imageResult.Add(new ImageResult()
                                {
                                    bContinuous = bool.Parse(strInspect[0]),
                                    GLShiftOuterSensorOutlMin = float.Parse(strInspect[1], CultureInfo.InvariantCulture),
                                    GLShiftOuterSensorOutlMax = float.Parse(strInspect[2], CultureInfo.InvariantCulture),
                                    GLShiftOuterSensorOutlStdDev = float.Parse(strInspect[3], CultureInfo.InvariantCulture),
                                    GLShiftOuterSensorOutlMean = float.Parse(strInspect[4], CultureInfo.InvariantCulture),
                                    GLShiftInnerSensorOutlMin = float.Parse(strInspect[5], CultureInfo.InvariantCulture),
                                    GLShiftInnerSensorOutlMax = float.Parse(strInspect[6], CultureInfo.InvariantCulture),
                                    GLShiftInnerSensorOutlStdDev = float.Parse(strInspect[7], CultureInfo.InvariantCulture),
                                    GLShiftInnerSensorOutlMean = float.Parse(strInspect[8], CultureInfo.InvariantCulture),
                                    GLWidthMin = float.Parse(strInspect[9], CultureInfo.InvariantCulture),
                                    GLWidthMax = float.Parse(strInspect[10], CultureInfo.InvariantCulture),
                                    GLWidthStdDev = float.Parse(strInspect[11], CultureInfo.InvariantCulture),
                                    GLWidthMean = float.Parse(strInspect[12], CultureInfo.InvariantCulture),
                                });
                            }
                            // Set only after every segment has been added, because DoTest reads
                            // imageResult as soon as this flag turns true.
                            bInspectFinished = true;
                            break;
                        }

                    case "Param":
                        {
                            break;
                        }
                    default: break;

                }
                #endregion 动作
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="bConnect"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private bool ConnectToServer(string ip, int port, out bool bConnect, long timeout = 1000)
        {
            try
            {
                bConnect = false;
                tcpClient.ConnectToServer(ip, port);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (!tcpClient.ConnectState && sw.ElapsedMilliseconds < timeout)
                {
                    Thread.Sleep(10);
                }
                // Checked once more after the loop because the connect can complete between the
                // last poll and the timeout.
                if (tcpClient.ConnectState)
                {
                    bConnect = true;
                }
                return true;
            }
            catch (Exception)
            {
                bConnect = false;
                return false;
            }

        }

        /// <summary>
        /// Sends an Inspection request for module index with machine id 0 and an empty Param; the
        /// reply arrives later through OnReceive. The length-prefixed bytes are turned into a
        /// string with Encoding.Default, and SendMessage turns them back into bytes with the same
        /// encoding.
        /// </summary>
        private void SendInspCmdToServer(int index)
        {
            CyroZa.TelvofenProto proto = new CyroZa.TelvofenProto();
            MemoryStream ms = new MemoryStream();
            proto.CMD = "Inspection";
            proto.machineId = 0;
            proto.autosocketId = index;
            proto.Param = "";
            proto.Result = 0;
            ProtoBuf.Serializer.SerializeWithLengthPrefix<CyroZa.TelvofenProto>(ms, proto, ProtoBuf.PrefixStyle.Base128);
            ms.Seek(0, SeekOrigin.Begin);
            tcpClient.SendMessage(System.Text.Encoding.Default.GetString(ms.ToArray()));
        }


        /// <summary>
        /// 执行胶路测试
        /// </summary>
        /// <param name="index"></param>
        /// <param name="pe"></param>
        /// <param name="bPass"></param>
        /// <param name="OutImgResult"></param>
        /// <param name="strErr"></param>
        /// <param name="timeout"></param>
        /// <param name="isLimitCheck"></param>
        /// <returns></returns>
        private bool DoTest(int index, double[] pe, out bool bPass, out List<ImageResult> OutImgResult, out string strErr, int timeout = 1000, bool isLimitCheck = true)
        {
            strErr = "";
            OutImgResult = new List<ImageResult>();
            bPass = false;
            try
            {
                // Both are reset before sending so that a flag or list left over from an earlier
                // reply cannot be taken as the answer to this request.
                bInspectFinished = false;
                imageResult = null;

                if (!tcpClient.ConnectState)
                {
                    // On failure Init's own message in strErr is replaced by a fixed disconnection
                    // text.
                    if (!Init(index, out strErr))
                    {
                        strErr = "与画胶检查服务器连接断开";
                        return false;
                    }
                }
                SendInspCmdToServer(index);
                Stopwatch sw = Stopwatch.StartNew();

                while (!bInspectFinished && sw.ElapsedMilliseconds < timeout)
                {
                    System.Threading.Thread.Sleep(10);
                }
                if (!bInspectFinished)
                {
                    strErr = "画胶检查超时";
                    return false;
                }
                if (imageResult == null || imageResult.Count == 0)
                {
                    strErr = "获取画胶结果失败";
                    return false;
                }

                // ImageResult is a struct, so OutImgResult gets its own copies; a later reply that
                // replaces imageResult leaves them unchanged.
                foreach (ImageResult x in imageResult)
                    OutImgResult.Add(x);

                bPass = true;
                // The limit check alone decides bPass; a failing part still returns true, since
                // the inspection itself ran.
                bPass = bPass && GetGlueInspectResult(index, pe, imageResult, ref strErr, isLimitCheck);
                return true;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
            }
            return false;
        }



        #region lower spec & upper spec
        /// <summary>
        /// Picks the limit list for module index 0, 1 or 2 from the loaded configuration; any other
        /// index leaves it null and fails with a settings error. Each result i is checked against
        /// limit entry i: continuity always, and, when isLimitCheck is set, the inner-shift and
        /// width extremes against limits divided by pe[0] and their standard deviations against the
        /// limits as stored. All checks combine with &amp;=, so one failing check fails the whole
        /// part.
        /// </summary>
        private bool GetGlueInspectResult(int index, double[] pe, List<ImageResult> imageResult, ref string strErr, bool isLimitCheck = true)
        {
            List<UiModel.DispenseCheckLimit> DispenseCheckLimitData = null;
            switch (index)
            {
                case 0:
                    DispenseCheckLimitData = UiModel.DispenseCheckLimitFile.dispensechecklimitConfig.DispenseCheckList1;
                    break;
                case 1:
                    DispenseCheckLimitData = UiModel.DispenseCheckLimitFile.dispensechecklimitConfig.DispenseCheckList2;
                    break;
                case 2:
                    DispenseCheckLimitData = UiModel.DispenseCheckLimitFile.dispensechecklimitConfig.DispenseCheckList3;
                    break;
            }
            // At least four limit entries are required because a Result reply carries four
            // segments.
            if (DispenseCheckLimitData == null || DispenseCheckLimitData.Count < 4)
            {
                strErr="画胶检查规格设置不正确";
                return false;
            }
            bool bPass=true;
            for (int i = 0; i < imageResult.Count; i++)
            {
                bPass &= imageResult[i].bContinuous;
                if (isLimitCheck)
                {
                    // The bounds are strict, so a value equal to a limit fails. For example, a
                    // limit of 0.5 with pe[0] of 0.01 becomes 50, and a measured maximum must stay
                    // below 50.
                    bPass &= imageResult[i].GLShiftInnerSensorOutlMax < DispenseCheckLimitData[i].GLShiftInnerSensorOutlMax / pe[0] ;
                    bPass &= imageResult[i].GLShiftInnerSensorOutlMin > DispenseCheckLimitData[i].GLShiftInnerSensorOutlMin / pe[0];
                    bPass &= imageResult[i].GLShiftInnerSensorOutlStdDev < DispenseCheckLimitData[i].GLShiftInnerSensorOutlStdDev;
                    bPass &= imageResult[i].GLWidthMax < DispenseCheckLimitData[i].GLWidthMax / pe[0];
                    bPass &= imageResult[i].GLWidthMin > DispenseCheckLimitData[i].GLWidthMin / pe[0];
                    bPass &= imageResult[i].GLWidthStdDev < DispenseCheckLimitData[i].GLWidthStdDev;
                }
            }
            return bPass;
        }

        #endregion lower spec & upper spec
        /// <summary>
        /// 获取神经网络状态
        /// </summary>
        /// <param name="bReady"></param>
        /// <returns></returns>
        private bool GetNeuralNetworkStatus(out bool bReady)
        {
            bGetStatusSucceeded = false;
            bReady = false;
            CyroZa.TelvofenProto proto = new CyroZa.TelvofenProto();
            MemoryStream ms = new MemoryStream();
            proto.CMD = "Status";
            proto.machineId = 0;
            proto.autosocketId = 0;
            proto.Param = "";
            proto.Result = 0;
            ProtoBuf.Serializer.SerializeWithLengthPrefix<CyroZa.TelvofenProto>(ms, proto, ProtoBuf.PrefixStyle.Base128);
            ms.Seek(0, SeekOrigin.Begin);
            tcpClient.SendMessage(System.Text.Encoding.Default.GetString(ms.ToArray()));
            Stopwatch sw = Stopwatch.StartNew(); //1sec timeout.
            while (!bGetStatusSucceeded && sw.ElapsedMilliseconds < 1000)
            {
                System.Threading.Thread.Sleep(10);
            }
            if (bGetStatusSucceeded)
            {
                bReady = bNeuralNetworkReady;
            }
            return true;
        }

        /// <summary>
        /// Replaced by Init on each call after closing the previous helper; GlueInspect writes
        /// image bytes into whichever helper is current.
        /// </summary>
        ShareMemoryHelper shareMemory = new ShareMemoryHelper();
        /// <summary>
        /// Tries GetShareMemoryMap for this name first and falls back to CreateShareMemoryMap,
        /// treating a 0 return from it as success. Both are asked for width × height × 3 bytes, for
        /// example 1280 × 1024 × 3 = 3,932,160.
        /// </summary>
        private bool InitShareMemory(string name, int width, int height)
        {
            if (shareMemory.GetShareMemoryMap(name, (uint)(width * height * 3)))
            {
                return true;
            }
            else
            {
                if ( shareMemory.CreateShareMemoryMap(name, width * height * 3) == 0)
                    return true;

            }
            return false;
        }

        public void CloseShareMemory()
        {
            shareMemory.Close();
        }
        /// <summary>
        /// Tells the server the shared-memory name and the image layout as
        /// name,width,height,format, with format as the numeric PixelFormat value; for index 0,
        /// Init sends the name Memo0 with 1280 and 1024.
        /// </summary>
        private void SendParamToServer(int index, string name, int width, int height, PixelFormat format)
        {
            CyroZa.TelvofenProto proto = new CyroZa.TelvofenProto();
            MemoryStream ms = new MemoryStream();
            proto.CMD = "Param";
            proto.machineId = 0;
            proto.autosocketId = index;
            proto.Param = string.Format("{0},{1},{2},{3}", name, width, height, (int)format);
            proto.Result = 0;
            ProtoBuf.Serializer.SerializeWithLengthPrefix<CyroZa.TelvofenProto>(ms, proto, ProtoBuf.PrefixStyle.Base128);
            ms.Seek(0, SeekOrigin.Begin);
            tcpClient.SendMessage(System.Text.Encoding.Default.GetString(ms.ToArray()));
        }


        /// <summary>
        /// Returns false, with strErr set, when the connect or the shared-memory setup failed.
        /// </summary>
        public bool Init(int index, out string strErr)
        {
            if (!TCPConnect(out strErr))
                return false;
            //SET: receive message/data callback function to recieve TCP message.
            tcpClient.RecvStringMessageEvent -= new TcpSocketClient.RecvStringMessageDelegate(OnReceive);
            // Removing the handler first keeps repeated Init calls from subscribing OnReceive
            // twice, which would handle every reply twice.
            tcpClient.RecvStringMessageEvent += new TcpSocketClient.RecvStringMessageDelegate(OnReceive);

            // The old helper is closed before a new one is made, so each Init starts with a
            // mapping named after the module index, such as Memo2 for index 2.
            shareMemory.Close();
            shareMemory = new ShareMemoryHelper();
            string name = string.Format("Memo{0}", index);

            if (!InitShareMemory(name, 1280, 1024))
            {
                strErr = "共享内存初始化失败";
                return false;
            }
            // Param is sent only after the shared memory is set up, so the server is never told
            // about a mapping that failed.
            SendParamToServer(index, name, 1280, 1024, PixelFormat.Format8bppIndexed);
            return true;
        }
        /// <summary>
        /// 调用对应HC执行检查
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>

        public bool GlueInspect(int index, byte[] ImgArray, double[] pe, out bool result, out List<ImageResult> outingresult, out string strErr, bool isLimitCheck = true)
        {
            strErr = "";
            result = false;
            outingresult = new List<ImageResult>();
            // The image is written before DoTest sends Inspection, so it is already in shared
            // memory when the server handles the request.
            shareMemory.Write(ImgArray, 0, ImgArray.Length);
            bool bPass;
            if (!DoTest(index, pe, out bPass, out outingresult, out strErr, 15000, isLimitCheck))
            {
                return false;
            }
            result = bPass;
            return true;
        }


        /// <summary>
        /// Converts the bitmap to raw rows with ImgToArray, writes them to shared memory and runs
        /// one inspection with a 3000 ms wait, with limit checks always on.
        /// </summary>
        public bool GlueInspect(int index, Bitmap image, double[] pe, out bool result, out List<ImageResult> outingresult, out string strErr)
        {
            strErr = "";
            result = false;
            outingresult = new List<ImageResult>();
            byte[] ImgArray;
            ImgToArray(image, out ImgArray);
            shareMemory.Write(ImgArray, 0, ImgArray.Length);
           
            if (ImgArray == null || ImgArray.Length == 0)
            {
                return false;
            }
            bool bPass;
            if (!DoTest(index, pe, out bPass, out outingresult, out strErr, 3000, true))
            {
                return false;
            }           
            result = bPass;
            return true;
        }
    }

    /// <summary>
    /// One segment's measurements from a Result reply, filled from its 13 comma-separated values in
    /// the order of these fields, starting at bContinuous.
    /// </summary>
    public struct ImageResult
    {
        public bool bGetImageResult;
        /// <summary>
        /// 图像检查画胶连续性判断结果
        /// </summary>
        public bool bContinuous;
        /// <summary>
        /// 图像检查画胶GLShiftOuterSensorOutlMin
        /// </summary>
        public float GLShiftOuterSensorOutlMin;
        /// <summary>
        /// 图像检查画胶GLShiftOuterSensorOutlMax
        /// </summary>
        public float GLShiftOuterSensorOutlMax;
        /// <summary>
        /// 图像检查画胶GLShiftOuterSensorOutlStdDev
        /// </summary>
        public float GLShiftOuterSensorOutlStdDev;
        /// <summary>
        /// 图像检查画胶GLShiftOuterSensorOutlMean
        /// </summary>
        public float GLShiftOuterSensorOutlMean;
        /// <summary>
        /// 图像检查画胶GLShiftInnerSensorOutlMin
        /// </summary>
        public float GLShiftInnerSensorOutlMin;
        /// <summary>
        /// 图像检查画胶GLShiftInnerSensorOutlMax
        /// </summary>
        public float GLShiftInnerSensorOutlMax;
        /// <summary>
        /// 图像检查画胶GLShiftInnerSensorOutlStdDev
        /// </summary>
        public float GLShiftInnerSensorOutlStdDev;
        /// <summary>
        /// 图像检查画胶GLShiftInnerSensorOutlMean
        /// </summary>
        public float GLShiftInnerSensorOutlMean;
        /// <summary>
        /// 图像检查画胶GLWidthMin
        /// </summary>
        public float GLWidthMin;
        /// <summary>
        /// 图像检查画胶GLWidthMax
        /// </summary>
        public float GLWidthMax;
        /// <summary>
        /// 图像检查画胶GLWidthStdDev
        /// </summary>
        public float GLWidthStdDev;
        /// <summary>
        /// 图像检查画胶GLWidthMean
        /// </summary>
        public float GLWidthMean;
    }
}
