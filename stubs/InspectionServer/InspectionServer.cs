// Stand-in for the inspection server (the neural-network program on the assembly machine), which
// can't be had here. It speaks the same protocol on 127.0.0.1:11911 and measures the frame itself.
// Under Mono a named memory map is seen only inside the process that made it, so it runs in the
// process of GlueInspection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyroZa;
using ProtoBuf;

namespace InspectionServer
{
    public class InspectionServer
    {
        private class Frame
        {
            public MemoryMappedFile Map;
            public int Width;
            public int Height;
            public PixelFormat Format;
        }

        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Dictionary<int, Frame> _frames = new Dictionary<int, Frame>();

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, 11911);
            _listener.Start();
            TcpListener listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                //Stop
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                TelvofenProto request;
                while ((request = Serializer.DeserializeWithLengthPrefix<TelvofenProto>(stream, PrefixStyle.Base128)) != null)
                {
                    if (request.CMD == "Param")
                        Remember(request.autosocketId, request.Param.Split(','));
                    else if (request.CMD == "Inspection")
                    {
                        TelvofenProto reply = new TelvofenProto { machineId = request.machineId, autosocketId = request.autosocketId, CMD = "Result", Param = Inspect(request.autosocketId), Result = 0 };
                        Serializer.SerializeWithLengthPrefix(stream, reply, PrefixStyle.Base128);
                    }
                }
            }
            catch (IOException)
            {
                //the connection was closed
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
        }

        //Param: "name,width,height,format"
        private void Remember(int autosocketId, string[] param)
        {
            MemoryMappedFile map;
            try
            {
                map = MemoryMappedFile.OpenExisting(param[0]);
            }
            catch (IOException)
            {
                return; //no such map: no frame for this autosocketId
            }
            Frame frame = new Frame { Map = map, Width = int.Parse(param[1]), Height = int.Parse(param[2]), Format = (PixelFormat)int.Parse(param[3]) };
            lock (_frames)
            {
                Frame old;
                if (_frames.TryGetValue(autosocketId, out old))
                    old.Map.Dispose();
                _frames[autosocketId] = frame;
            }
        }

        /// <summary>
        /// Four equal horizontal bands, one segment each. In every column t is the first glue row
        /// (value 128 or more) and b the last, from the band's top: width b - t + 1, outer shift t,
        /// inner shift band height - 1 - b. A column without glue breaks the continuity.
        /// </summary>
        private string Inspect(int autosocketId)
        {
            Frame frame;
            byte[] pixels;
            int bytesPerPixel;
            lock (_frames)
            {
                if (!_frames.TryGetValue(autosocketId, out frame))
                    return "";
                bytesPerPixel = frame.Format == PixelFormat.Format24bppRgb ? 3 : 1;
                pixels = new byte[frame.Width * frame.Height * bytesPerPixel];
                using (MemoryMappedViewAccessor view = frame.Map.CreateViewAccessor(0, pixels.Length))
                    view.ReadArray(0, pixels, 0, pixels.Length);
            }
            int band = frame.Height / 4;
            string[] segments = new string[4];
            for (int i = 0; i < 4; i++)
            {
                bool continuous = true;
                List<double> outer = new List<double>(), inner = new List<double>(), width = new List<double>();
                for (int x = 0; x < frame.Width; x++)
                {
                    int t = -1, b = -1;
                    for (int y = 0; y < band; y++)
                    {
                        if (pixels[((i * band + y) * frame.Width + x) * bytesPerPixel] >= 128)
                        {
                            if (t < 0)
                                t = y;
                            b = y;
                        }
                    }
                    if (t < 0)
                    {
                        continuous = false;
                        continue;
                    }
                    width.Add(b - t + 1);
                    outer.Add(t);
                    inner.Add(band - 1 - b);
                }
                segments[i] = string.Join(",", continuous, Figures(outer), Figures(inner), Figures(width));
            }
            return string.Join(";", segments);
        }

        //min, max, std dev, mean, with a dot for the decimal point whatever the culture
        private static string Figures(List<double> values)
        {
            if (values.Count == 0)
                return "0,0,0,0";
            double mean = values.Average();
            double stdDev = Math.Sqrt(values.Average(v => (v - mean) * (v - mean)));
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", values.Min(), values.Max(), stdDev, mean);
        }
    }
}
