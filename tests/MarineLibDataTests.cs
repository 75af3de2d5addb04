/*
 * Checks the swath containers and their image filters, averaging and amplitude filtering, 3D
 * swaths and their plan projection, loading an E-type file, target tracking, window message word
 * packing, and the TCP Server and Client. The network tests start a Server on a free port and
 * connect a Client with retries. They then poll concurrent queues, filled by event handlers, until
 * the expected objects arrive or 20 s pass. The last check compiles and runs a separate program,
 * so that exceptions on background threads end the process and show in its output.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MarineLib;
using MarineLib.Data;
using MarineLib.Network;
using Microsoft.CSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serialisable text packet sent through Server and Client; its Text also lets the byte length
    /// of a serialised packet be tuned.
    /// </summary>
    [Serializable]
    public class TextPacket : PacketObject
    {
        public string Text;
    }

    public class MarineLibDataTests
    {
        /// <summary>
        /// Builds a byte swath in sector-range order, so the data lists each sector's range cells
        /// in turn.
        /// </summary>
        static SwathByte Bytes(int rangeCells, int sectors, params byte[] data)
        {
            return new SwathByte { RangeCells = rangeCells, Sectors = sectors, SwathOrder = SwathOrder.SectorRange, Data = data };
        }

        [Fact]
        public void SwathsIndexInEachOrder()
        {
            // 5 range cells, 3 sectors: sector 2, cell 4 is 2 * 5 + 4; sector 1, cell 4 is 4 * 3 + 1.
            Swath<int> rangeSector = new Swath<int>(5, 3);
            rangeSector.SetData(2, 4, 9);
            Assert.Equal(9, rangeSector.Data[14]);
            SwathByte sectorRange = Bytes(5, 3, new byte[15]);
            sectorRange.SetData(new SwathPoint(1, 4), 9);
            Assert.Equal(9, sectorRange.Data[13]);
            Assert.Equal(9, sectorRange.GetData(1, 4));
            // A clone keeps the Range.
            SwathUInt16 words = new SwathUInt16(5, 3, 1.0, 50.0);
            sectorRange.Range = 50;
            Assert.True(SwathUInt16.CompareParameters(words, (SwathUInt16)words.Clone()));
            Assert.True(SwathByte.CompareParameters(sectorRange, (SwathByte)sectorRange.Clone()));
        }

        [Fact]
        public void SwathImageProcessing()
        {
            Assert.Equal(new byte[] { 0, 0, 20, 0, 0, 70 }, Bytes(3, 2, 10, 50, 30, 20, 25, 90).RisingEdgeDetection());
            // Doubled differences from the rolling mean, scaled so the largest is 255; those not
            // above the threshold are 0. The edge stays out of the mean, so the cell after it is 0.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 255, 0, 0 }, Bytes(8, 1, 20, 20, 20, 20, 20, 200, 20, 20).EdgeDetection(55));
            // Thirty cells of 10, with 100 at cells 22 to 24; the output from cell 21 to cell 26
            // is checked.
            byte[] cells = Enumerable.Range(0, 30).Select(r => (byte)(r >= 22 && r < 25 ? 100 : 10)).ToArray();
            Assert.Equal(new byte[] { 0, 255, 255, 255, 255, 0 }, Bytes(30, 1, cells).AreaDetection(10, 20).Skip(21).Take(6));

            SwathByte box = Bytes(4, 4, new byte[16]);
            // A single 90 at sector 1, range cell 1, of a 4 by 4 swath.
            box.Data[5] = 90;
            box.Convolute();
            Assert.Equal(new byte[] { 0, 10, 10, 0 }, box.Data.Skip(8).Take(4));
            // Median of the 3 by 3 around index 5: 0, 1, 2, 4, 6, 8, 9, 10 and the spike 200 sort
            // with 6 in the middle, so the spike becomes 6.
            box.Data = Enumerable.Range(0, 16).Select(i => (byte)(i == 5 ? 200 : i)).ToArray();
            box.Median();
            Assert.Equal(6, box.Data[5]);

            SwathByte rings = Bytes(2, 3, 100, 200, 50, 0, 0, 0);
            rings.FilterRangeRings();
            Assert.Equal(new byte[] { 50, 200, 12, 0, 0, 0 }, rings.Data);
            // Interpolate inserts the mean between neighbouring sectors, 3 sectors becoming 5: (10
            // + 21) / 2 = 15 and (21 + 31) / 2 = 26 after truncation.
            Assert.Equal(new byte[] { 10, 15, 21, 26, 31 }, Bytes(1, 3, 10, 21, 31).Interpolate().Data);

            SwathUInt16 words = new SwathUInt16(1, 3) { Data = new ushort[] { 1000, 500, 60000 } };
            // The same for words: (1000 + 500) / 2 = 750 and (500 + 60000) / 2 = 30250.
            Assert.Equal(new ushort[] { 1000, 750, 500, 30250, 60000 }, words.Interpolate().Data);
            words.FilterRangeRings();
            Assert.Equal(new ushort[] { 16, 4, 60000 }, words.Data);
        }

        [Fact]
        public void AveragingAndAmplitudeFilters()
        {
            SwathByteAveraging byteAverage = new SwathByteAveraging();
            // Each update returns the current average; only the result after the fourth value is
            // checked.
            Assert.Equal(90, new byte[] { 30, 60, 90, 120 }.Select(v => byteAverage.Update(Bytes(1, 1, v)).Data[0]).ToArray().Last());
            SwathUInt16Averaging wordAverage = new SwathUInt16Averaging { NumberOfAverages = 1 };
            // With NumberOfAverages 1, the last result is the mean of the last two values, (3000 +
            // 60000) / 2 = 31500.
            Assert.Equal(31500, new ushort[] { 1000, 3000, 60000 }.Select(v => wordAverage.Update(new SwathUInt16(1, 1) { Data = new[] { v } }).Data[0]).ToArray().Last());

            // Chained filters zero, in the source swath, what is below either threshold.
            Swath<byte> swath = new Swath<byte>(5, 1) { Data = new byte[] { 5, 10, 15, 16, 20 } };
            new AmplitudeFilterByte(new AmplitudeFilterByte(swath, 10), 16).ApplyFilter();
            // A value equal to a threshold is kept: 16 stays, as 1000 does below.
            Assert.Equal(new byte[] { 0, 0, 0, 16, 20 }, swath.Data);
            Swath<ushort> words = new Swath<ushort>(2, 1) { Data = new ushort[] { 999, 1000 } };
            new AmplitudeFilterUInt16(words, 1000).ApplyFilter();
            Assert.Equal(new ushort[] { 0, 1000 }, words.Data);
        }

        [Fact]
        public void Swath3DLayersAndPlanThroughPitch()
        {
            // The UInt16 and generic 3D swaths get the same two vertical beams, so their plan
            // swaths can be compared.
            Swath3DUInt16 volume = new Swath3DUInt16(4, 2, 10, 0.4, 0.2, 10);
            Swath3D<ushort> generic = new Swath3D<ushort>(4, 2, 10, 0.4, 0.2, 10);
            ushort[] upper = new ushort[40], lower = new ushort[40];
            upper[5 * 4 + 1] = 100; // range cell 5, horizontal beam 1
            lower[7 * 4 + 2] = 200;
            volume.SetVBeamData(upper, 0);
            volume.SetVBeamData(lower, 1);
            generic.SetVBeamData(upper, 0);
            generic.SetVBeamData(lower, 1);
            // Vertical beam 1's data comes back as horizontal swath 1, indexed by beam, then range
            // cell.
            Assert.Equal(200, volume.GetHorizontalSwath(1).GetData(2, 7));
            Assert.Equal(100, generic.GetHorizontalSwath(0).GetData(1, 5));

            // Unpitched, each echo keeps its beam and range cell in plan, and nothing appears at
            // beam 2, cell 5.
            SwathUInt16 level = volume.GetPlanSwath(0, 10, 0, 0, 0);
            Assert.Equal(new[] { 100, 200, 0 }, new int[] { level.GetData(1, 5), level.GetData(2, 7), level.GetData(2, 5) });
            // Pitched by 0.5 rad the lower beam's echo lies nearer in plan.
            SwathUInt16 pitched = volume.GetPlanSwath(0, 10, 0.5f, 0, 0);
            Assert.Equal(200, pitched.GetData(2, 5));
            // The generic type projects identically.
            Assert.Equal(pitched.Data, generic.GetPlanSwath(0, 10, 0.5f, 0, 0).Data);
            // Without a range the plan swath is made all the same.
            Assert.Equal(40, new Swath3DUInt16(4, 2, 10, 0.4, 0.2).GetPlanSwath(0, 10, 0, 0, 0).Data.Length);
            Assert.Equal(40, new Swath3D<ushort>(4, 2, 10, 0.4, 0.2).GetPlanSwath(0, 10, 0, 0, 0).Data.Length);
        }

        [Fact]
        public void ETypeFileLoads()
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // Version 1.2.3, range 50 m, vos 1500, gain and power, altimeter range, palette
                // min and max, autosave, pad, pulse length, average, pad, 16 extension bytes,
                // time; extension and samples (65536 bytes); a byte, unit and revision, sonar
                // frequency, crystal, base frequency 100 kHz, start.
                foreach (short v in new short[] { 1, 2, 3, 50, 1500, 0 }) w.Write(v);
                w.Write(0.0);
                w.Write(new byte[] { 0, 255, 1, 0, 100, 0, 0, 0, 16, 0 });
                w.Write(0.0);
                byte[] samples = new byte[65536 + 5];
                samples[16 + 10 * 120 + 2] = 77; // sector 2, range cell 10
                w.Write(samples);
                foreach (double v in new[] { 675000, 20e6, 100000 }) w.Write(v);
                w.Write(0);
            }
            ETypeData file = new ETypeData();
            Assert.True(file.LoadFile(path));
            Assert.Equal("1.2.3", file.Version);
            Assert.Equal(476, file.RangeCells); // 50 * 100000 * 2 / 1500 = 6666, / 14
            Assert.Equal(77, file.DataUShort[10 * 120 + 2]);
            Assert.Equal(77, ETypeData.LoadSwathByte(path).GetData(2, 10));
            SwathUInt16 words = ETypeData.LoadSwathUInt16(path);
            Assert.Equal(476 * 120, words.Data.Length);
            Assert.Equal(1540, words.GetData(2, 10));
            File.Delete(path);
            // Once the file is gone the loader returns null instead of throwing.
            Assert.Null(ETypeData.LoadSwathByte(path));
        }

        [Fact]
        public void TrackingFindsTargetsWithTheirRectangles()
        {
            // Rows are range cells and columns are sectors; sector 0 gets 100, equal to the
            // threshold, and every other mark gets 500.
            string[] rows = { "....##..", "...#....", "..#....#", "#......#" };
            Swath<ushort> swath = new Swath<ushort>(rows.Length, 8);
            for (int r = 0; r < rows.Length; r++)
                for (int s = 0; s < 8; s++)
                    if (rows[r][s] == '#') swath.SetData(s, r, (ushort)(s == 0 ? 100 : 500));
            MarineLib.Tracking.Tracking tracking = new MarineLib.Tracking.Tracking { Threshold = 100 };
            tracking.FindTargets(swath);

            // The cell equal to the threshold is no target.
            var targets = tracking.LatestTargetList;
            Assert.Equal(2, targets.Count);
            // Cells joined at corners form one target: (4,0), (5,0), (3,1), (2,2); the rectangle's
            // width and height are the spans between extreme cells, 5 - 2 and 2 - 0, so the
            // two-cell target in sector 7 has width 0.
            Assert.Equal(new Rectangle(2, 0, 3, 2), targets[0].Rect);
            Assert.Equal(new[] { 3, 0, 4 }, new[] { targets[0].Centre.Sector, targets[0].Centre.RangeCell, targets[0].Size });
            Assert.Equal(new Rectangle(7, 2, 0, 1), targets[1].Rect);
            // Target cells are marked 255 in TargetSwath.
            Assert.Equal(255, tracking.TargetSwath.GetData(3, 1));
        }

        [Fact]
        public void WindowMessageWords()
        {
            // MakeLong puts the second argument in the high 16 bits and the first in the low 16
            // bits: 2 << 16 | 0x1234.
            Assert.Equal(0x21234, WM.MakeLong(0x1234, 2));
            Assert.Equal((IntPtr)0x21234, WM.MakeLParam(0x1234, 2));
            // LoWord masks to 16 bits, so -1 as the low word reads back as 0xFFFF.
            Assert.Equal(new[] { 2, 0x1234, 0xFFFF }, new[] { WM.HiWord(0x21234), WM.LoWord(0x21234), WM.LoWord(WM.MakeLong(-1, 0)) });
        }

        static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 10 ms and fails after 20 s, naming what it waited for.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is then stopped so the
            // Server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Start returns before the server listens, so a refused connection is tried again.
        static void Connect(Client client, Server server)
        {
            WaitFor(() =>
            {
                if (client.State == ConnectionState.Disconnected) client.Connect();
                return client.State == ConnectionState.Connected && server.Connections == 1;
            }, "connection");
        }

        [Fact]
        public void ObjectsRoundTripThroughServerAndClient()
        {
            int port = FreePort();
            Server server = new Server { Port = port };
            ConcurrentQueue<object> atServer = new ConcurrentQueue<object>(), atClient = new ConcurrentQueue<object>();
            server.ReceivedObject += (s, e) => atServer.Enqueue(e.Object);
            server.Start();

            Client client = new Client { IPAddress = IPAddress.Loopback, Port = port };
            ConcurrentQueue<ConnectionState> states = new ConcurrentQueue<ConnectionState>();
            client.ObjectReceived += (s, e) => atClient.Enqueue(e.Object);
            client.ConnectionStateChanged += (s, e) => states.Enqueue(e.State);
            Connect(client, server);

            client.SendObject(new TextPacket { Text = "up" });
            // A ControlMessage reaches the client as an ordinary object; here only its arrival is
            // checked.
            server.BroadcastObject(new ControlMessage(NetControl.Disconnect));
            WaitFor(() => atServer.Count == 1 && atClient.Count == 1, "objects");
            Assert.Equal("up", Assert.IsType<TextPacket>(atServer.Single()).Text);
            Assert.Equal(NetControl.Disconnect, Assert.IsType<ControlMessage>(atClient.Single()).netControl);

            // The server drops a client that disconnects, and a stopped server drops the rest.
            client.Disconnect();
            WaitFor(() => server.Connections == 0, "the server to drop the client");
            // Refused attempts inside Connect can add earlier state changes, so only the last
            // three are compared.
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnected }, states.Skip(states.Count - 3).ToArray());
            // This client sets no IPAddress, yet it still reaches the server.
            Client second = new Client { Port = port };
            Connect(second, server);
            // Stop must also drop the remaining client, whose state then turns Disconnected.
            server.Stop();
            WaitFor(() => second.State == ConnectionState.Disconnected && server.Connections == 0, "stop");
        }

        [Fact]
        public void TcpMessagesSurviveBurstsLengthsCutByAReadAndACloseMidMessage()
        {
            int port = FreePort();
            Server server = new Server { Port = port };
            ConcurrentQueue<string> atServer = new ConcurrentQueue<string>(), atClient = new ConcurrentQueue<string>();
            server.ReceivedObject += (s, e) => atServer.Enqueue((e.Object as TextPacket)?.Text);
            server.Start();
            Client client = new Client { IPAddress = IPAddress.Loopback, Port = port };
            client.ObjectReceived += (s, e) => atClient.Enqueue((e.Object as TextPacket)?.Text);
            Connect(client, server);

            // A burst each way arrives once each, in order. Then objects that serialise to 65,529 bytes: a full 64 KB
            // read ends with 3 bytes of the next frame's length. Then one larger than the 64 KB read buffer.
            string[] burst = Enumerable.Range(0, 10000).Select(i => i.ToString()).ToArray();
            // The text is lengthened by the shortfall measured on a 65,000-character packet, so it
            // serialises to 65,529 bytes; with the 4-byte length that makes 65,533, leaving 3
            // bytes of a 65,536-byte read for the next length.
            string big = new string('x', 65000 + 65529 - Serializer.Serialize(new TextPacket { Text = new string('x', 65000) }).Length);
            // Ten thousand short texts, then four of the boundary size, then one of 300,000
            // characters.
            string[] sent = burst.Concat(Enumerable.Repeat(big, 4)).Append(new string('y', 300000)).ToArray();
            foreach (string text in sent)
            {
                client.SendObject(new TextPacket { Text = text });
                server.BroadcastObject(new TextPacket { Text = text });
            }
            WaitFor(() => atServer.Count >= sent.Length && atClient.Count >= sent.Length, "the objects");
            Assert.Equal(sent, atServer.Take(sent.Length));
            Assert.Equal(sent, atClient.Take(sent.Length));

            // A peer that closes with part of a message sent is dropped by the server, and a client notices it too.
            byte[] part = BitConverter.GetBytes(100).Concat(new byte[10]).ToArray();
            using (TcpClient other = new TcpClient())
            {
                other.Connect(IPAddress.Loopback, port);
                WaitFor(() => server.Connections == 2, "the other connection");
                other.GetStream().Write(part, 0, part.Length);
            }
            WaitFor(() => server.Connections == 1, "the server to drop the other");
            // A bare listener plays the peer, so the client meets a partial message and then a
            // close.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            Client second = new Client { IPAddress = IPAddress.Loopback, Port = ((IPEndPoint)peer.LocalEndpoint).Port };
            second.Connect();
            using (TcpClient end = peer.AcceptTcpClient())
                end.GetStream().Write(part, 0, part.Length);
            peer.Stop();
            WaitFor(() => second.State == ConnectionState.Disconnected, "the client to notice the close");

            server.Stop();

            // Broadcasts while clients connect and drop, then Disconnect and Stop with part of a message read and
            // Stop with a message being written end the connections. The test host runs on past an exception in a
            // callback or thread, where a program ends: so a program of its own does this.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloseMidMessage.exe");
            // Compiled with a reference to the assembly holding Client and Server, then run under
            // mono with both output streams captured.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", typeof(Client).Assembly.Location }, exe) { GenerateExecutable = true };
            Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(options, CloseMidMessage).Errors);
            Process program = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Assert.True(program.WaitForExit(20000), "the program did not end");
            // Any exception text would join the output, so only the exact text Disconnected 0
            // passes.
            Assert.Equal("Disconnected 0", program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd());
        }

        /// <summary>
        /// Source of the separate program: a client meets a partial message, and a server holds a
        /// peer that sent one. Broadcasts run while sixty short connections come and go, then a 16
        /// MB object is still being written when Disconnect and Stop are called. At the end it
        /// prints the client's state and the server's connection count.
        /// </summary>
        const string CloseMidMessage = @"
using System; using System.Linq; using System.Net; using System.Net.Sockets; using System.Threading; using MarineLib.Network;
[Serializable] class Big : PacketObject { public byte[] Data = new byte[1 << 24]; }
static class Program
{
    static void Main()
    {
        byte[] part = BitConverter.GetBytes(100).Concat(new byte[10]).ToArray();
        TcpListener peer = new TcpListener(IPAddress.Loopback, 0), probe = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        probe.Start();
        Client client = new Client { IPAddress = IPAddress.Loopback, Port = ((IPEndPoint)peer.LocalEndpoint).Port };
        client.Connect();
        peer.AcceptTcpClient().GetStream().Write(part, 0, part.Length);
        Server server = new Server { Port = ((IPEndPoint)probe.LocalEndpoint).Port };
        probe.Stop();
        server.Start();
        TcpClient other = new TcpClient();
        while (!other.Connected)
            try { other.Connect(IPAddress.Loopback, server.Port); } catch (SocketException) { Thread.Sleep(10); }
        other.GetStream().Write(part, 0, part.Length);
        while (server.Connections == 0) Thread.Sleep(10);
        Thread churn = new Thread(() => { for (int i = 0; i < 60; i++) using (TcpClient t = new TcpClient()) { t.Connect(IPAddress.Loopback, server.Port); Thread.Sleep(5); } });
        churn.Start();
        while (churn.IsAlive) server.BroadcastObject(new ControlMessage(NetControl.Disconnect));
        server.BroadcastObject(new Big());
        Thread.Sleep(300);
        client.Disconnect();
        server.Stop();
        Thread.Sleep(300);
        Console.Write(client.State + "" "" + server.Connections);
    }
}";
    }
}
