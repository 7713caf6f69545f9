/*
 * Checks the pieces GlueInspection is built on. These are the asynchronous TCP client, tested over
 * a loopback listener on a free port; protobuf serialisation of TelvofenProto, both bare and with
 * a Base128 length prefix; and the limits file that is read when the type is first used. This
 * class has no collection attribute, because it doesn't use port 11911.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyroZa;
using ProtoBuf;
using TcpSocketClient;
using UiModel;
using Xunit;

namespace GlueInspection.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Waits up to two seconds for a received message and fails the test instead of blocking
        /// forever.
        /// </summary>
        private static byte[] Take(BlockingCollection<byte[]> received)
        {
            byte[] data;
            Assert.True(received.TryTake(out data, 2000));
            return data;
        }

        [Fact]
        public void AsyTcpSocketClient_connects_sends_receives_and_closes()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            BlockingCollection<byte[]> toClient = new BlockingCollection<byte[]>(), toPeer = new BlockingCollection<byte[]>();
            AsyTcpSocketClient client = new AsyTcpSocketClient();
            client.RecvStringMessageEvent += (s, e) => toClient.Add(e.strRecv);
            client.ConnectToServer("127.0.0.1", port);
            // The accepted socket is wrapped in the same client class, so both ends are tested the
            // same way.
            AsyTcpSocketClient peer = new AsyTcpSocketClient(listener.AcceptSocket());
            peer.RecvStringMessageEvent += (s, e) => toPeer.Add(e.strRecv);
            // ConnectToServer doesn't wait for the connection, so the test polls ConnectState.
            Assert.True(SpinWait.SpinUntil(() => client.ConnectState, 2000));

            client.SendMessage("Param");
            Assert.Equal("Param", Encoding.Default.GetString(Take(toPeer)));
            // Bytes sent straight through the socket, including 255, reach the client's event
            // unchanged.
            peer.AsySocket.Send(new byte[] { 1, 2, 255 });
            Assert.Equal(new byte[] { 1, 2, 255 }, Take(toClient));

            //the peer's close disconnects the client
            peer.Disconnect();
            // The peer's own state drops at once, while the client notices the close only after a
            // short wait.
            Assert.False(peer.ConnectState);
            Assert.True(SpinWait.SpinUntil(() => !client.ConnectState, 2000));

            listener.Stop();
            string error = null;
            AsyTcpSocketClient refused = new AsyTcpSocketClient();
            refused.SocketErrorEvent += (s, e) => error = e.Message;
            // A refused connection shows up through SocketErrorEvent, not as an exception from
            // ConnectToServer.
            refused.ConnectToServer("127.0.0.1", port);
            Assert.True(SpinWait.SpinUntil(() => error != null, 2000));
        }

        [Fact]
        public void TelvofenProto_wire_format_and_length_prefix_round_trip()
        {
            // Every field is set to a value other than its default, so each one is written.
            TelvofenProto proto = new TelvofenProto { machineId = 1, autosocketId = 2, CMD = "A", Param = "B", Result = 3 };
            MemoryStream ms = new MemoryStream();
            Serializer.Serialize(ms, proto);
            // The expected bytes pin each member's field number and wire type, so changing a
            // member's attribute breaks this assertion.
            Assert.Equal(new byte[] { 0x0D, 1, 0, 0, 0, 0x15, 2, 0, 0, 0, 0x1A, 1, (byte)'A', 0x22, 1, (byte)'B', 0x2D, 3, 0, 0, 0 }, ms.ToArray());

            ms = new MemoryStream();
            Serializer.SerializeWithLengthPrefix(ms, proto, PrefixStyle.Base128);
            // Writing leaves the position at the end; without the rewind, deserialising would find
            // nothing to read.
            ms.Position = 0;
            TelvofenProto back = Serializer.DeserializeWithLengthPrefix<TelvofenProto>(ms, PrefixStyle.Base128);
            Assert.Equal(new object[] { 1, 2, "A", "B", 3 }, new object[] { back.machineId, back.autosocketId, back.CMD, back.Param, back.Result });
        }

        [Fact]
        public void DispenseCheckLimitFile_reads_four_rows_in_each_list()
        {
            // The static field is read once from DispenseCheckLimit.xml next to the test assembly;
            // without that file the lists are null and this line throws.
            DispenseCheckLimitConfig config = DispenseCheckLimitFile.dispensechecklimitConfig;
            Assert.Equal(new[] { 4, 4, 4 }, new[] { config.DispenseCheckList1.Count, config.DispenseCheckList2.Count, config.DispenseCheckList3.Count });
            Assert.Equal(0.6, config.DispenseCheckList3[3].GLWidthMax);
        }
    }
}
