/*
 * Drives the event engine end to end through real file descriptors. Most tests pair an
 * engine-owned RenveroSocket with a plain blocking peer fd from a socket pair, then check receive,
 * large send, file-range send and receive timeout. Other tests cover the listener's accept
 * callback, PollNetDataMonitor's timeout and duplicate-wait rule, and AspxStreamWriter stopping
 * output after a failed piece.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio;
using AlmeLio.Sockets;
using SelvaBex;
using Xunit;

namespace PelteVex.Tests
{
    public class EventEngineTests
    {
        /// <summary>A connected pair: the engine's socket on one end, a plain blocking fd on the other.</summary>
        static (RenveroSocket sock, int peer) Pair()
        {
            // Only end a is made non-blocking for the engine; b stays blocking so the test can
            // read and write it directly.
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.SocketPair(ref a, ref b));
            UnixSocketApis.SetBlock(a, false);
            return (RenveroSocket.CreateSocket(a, default(RenveroSocketAddrInfo), default(RenveroSocketAddrInfo)), b);
        }

        static unsafe int ReadPeer(int fd, byte[] buf, int offset, int count)
        {
            fixed (byte* p = buf) return Libc.Read(fd, p + offset, count);
        }

        static unsafe void WritePeer(int fd, byte[] buf)
        {
            fixed (byte* p = buf) Assert.Equal(buf.Length, Libc.Write(fd, p, buf.Length));
        }

        /// <summary>
        /// Reads in chunks of at most 64 KiB until count bytes arrive. A zero or failed read stops
        /// the loop and the final assert fails; pauseMsec slows the reader down between chunks.
        /// </summary>
        static byte[] ReadExactly(int fd, int count, int pauseMsec = 0)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = ReadPeer(fd, buf, got, Math.Min(65536, count - got));
                if (n < 1) break;
                got += n;
                if (pauseMsec > 0) Thread.Sleep(pauseMsec);
            }
            Assert.Equal(count, got);
            return buf;
        }

        [Fact]
        public void BytesSentOnOneEndArriveThroughRecvAsync()
        {
            var (sock, peer) = Pair();
            try
            {
                var buf = new byte[64];
                // The receive is started first and the 200 ms sleep gives it time to be waiting,
                // so the test covers being woken by incoming data rather than finding it already
                // there.
                Task<int> recv = sock.RecvAsync(buf, 0, buf.Length, 10);
                Thread.Sleep(200);
                WritePeer(peer, new byte[] { 1, 2, 3, 4, 5 });
                Assert.True(recv.Wait(10000));
                Assert.Equal(5, recv.Result);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, buf.Take(5));
            }
            finally { sock.Close(); Libc.Close(peer); }
        }

        [Fact]
        public void LargeBufferGoesThroughSendAsyncToASlowReader()
        {
            var (sock, peer) = Pair();
            try
            {
                // 6 MiB read back in chunks with a 2 ms pause between them, so SendAsync keeps
                // waiting for room and must resume partial writes. The fixed seed makes the data
                // repeatable.
                var data = new byte[6 * 1024 * 1024];
                new Random(7).NextBytes(data);
                Task<bool> send = sock.SendAsync(data, 30);
                byte[] got = ReadExactly(peer, data.Length, 2);
                Assert.True(send.Wait(30000));
                Assert.True(send.Result);
                Assert.Equal(data, got);
            }
            finally { sock.Close(); Libc.Close(peer); }
        }

        [Fact]
        public void SendFileAsyncDeliversTheFileRange()
        {
            var (sock, peer) = Pair();
            string path = Path.GetTempFileName();
            try
            {
                var data = new byte[300000];
                new Random(3).NextBytes(data);
                File.WriteAllBytes(path, data);
                // Asks for 250000 bytes starting at offset 1000 of a 300000-byte file, so the
                // expected bytes are 1000 through 250999.
                Task<bool> send = sock.SendFileAsync(path, 1000, 250000, 30);
                byte[] got = ReadExactly(peer, 250000);
                Assert.True(send.Wait(30000));
                Assert.True(send.Result);
                Assert.Equal(data.Skip(1000).Take(250000), got);
            }
            finally { sock.Close(); Libc.Close(peer); File.Delete(path); }
        }

        [Fact]
        public void RecvAsyncWithNothingToReadCompletesWithZeroAfterItsTimeout()
        {
            var (sock, peer) = Pair();
            try
            {
                var sw = Stopwatch.StartNew();
                // A 2 timeout with nothing sent; the 1500 ms lower bound checks the wait really
                // lasted, with slack for timer granularity.
                Task<int> recv = sock.RecvAsync(new byte[16], 0, 16, 2);
                Assert.True(recv.Wait(15000));
                Assert.Equal(0, recv.Result);
                Assert.InRange(sw.ElapsedMilliseconds, 1500, 15000);
            }
            finally { sock.Close(); Libc.Close(peer); }
        }

        [Fact]
        public void ListenerHandsEachConnectionToTheCallbackWithThePeerAddress()
        {
            int port = Server.FreePort();
            // A listening socket on a free loopback port; the engine's callback gets the accepted
            // fd, the peer address and an ssl flag, and the collection hands them to the test
            // thread.
            int lfd = UnixSocketApis.socket(UnixSocketApis.AF_INET, UnixSocketApis.SOCK_STREAM, 0);
            byte[] sa = UnixSocketApis.CreateSockaddr_In("127.0.0.1", (ushort)port);
            Assert.Equal(0, UnixSocketApis.bind(lfd, sa, (uint)sa.Length));
            Assert.Equal(0, UnixSocketApis.listen(lfd, 16));
            var accepted = new System.Collections.Concurrent.BlockingCollection<(int fd, RenveroSocketAddrInfo addr)>();
            NetCore.AddListener(lfd, false, (fd, addr, ssl) => accepted.Add((fd, addr)));
            try
            {
                // Two connections show that the listener keeps accepting after the first.
                for (int i = 0; i < 2; i++)
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        Assert.True(accepted.TryTake(out var conn, 10000));
                        Assert.Equal("127.0.0.1", conn.addr.Address);
                        // The peer port the engine reports must match the client's own local port.
                        Assert.Equal(((IPEndPoint)client.Client.LocalEndPoint).Port, conn.addr.Port);
                        // The callback gives the fd to the test, which closes it.
                        Libc.Close(conn.fd);
                    }
                }
            }
            finally { NetCore.RemoveListener(lfd); }
        }

        [Fact]
        public void PollMonitorKeepsTheWaitsOwnTimeoutAndRefusesASecondWaitOnTheSameFd()
        {
            int a = 0, b = 0;
            Assert.True(UnixSocketApis.SocketPair(ref a, ref b));
            var monitor = new PollNetDataMonitor();
            try
            {
                var fired = new TaskCompletionSource<SOCKEVENT>();
                // Nothing is written to b, so only the wait's own timeout of 2 can fire it.
                Assert.True(monitor.ListenSocketEvent(a, SOCKEVENT.CanRead, (e, o) => fired.TrySetResult(e), null, 2));
                // A second wait on the same fd is refused while the first is still pending.
                Assert.False(monitor.ListenSocketEvent(a, SOCKEVENT.CanRead, (e, o) => { }, null, 2));
                Assert.True(fired.Task.Wait(10000));
                Assert.Equal(SOCKEVENT.TimeOut, fired.Task.Result);
            }
            finally { monitor.Close(); Libc.Close(a); Libc.Close(b); }
        }

        [Fact]
        public void AspxWriterSendsNothingAfterAFailedPieceAndEndsKeepAlive()
        {
            var (sock, peer) = Pair();
            try
            {
                var keepAlive = new TaskCompletionSource<bool>();
                var writer = new PelteVex.AspxCore.AspxStreamWriter(sock, w => keepAlive.TrySetResult(w.KeepAlive));
                // "head;" is written first, then SendFile names a file that does not exist, so
                // that piece fails; "tail" must not follow it.
                writer.Write(System.Text.Encoding.ASCII.GetBytes("head;"));
                writer.SendFile(new byte[0], 0, 0, "/nonexistent/file.bin", 0, 10);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("tail"));
                writer.CompleteAndFlush(true);
                Assert.True(keepAlive.Task.Wait(10000));
                // The completion callback reports KeepAlive false once a piece has failed.
                Assert.False(keepAlive.Task.Result);
                // The 500 ms receive timeout ends the read loop once nothing more arrives, so the
                // assert sees everything that was sent.
                UnixSocketApis.SetRecvTimeout(peer, 500);
                var got = new MemoryStream();
                var buf = new byte[64];
                int n;
                while ((n = ReadPeer(peer, buf, 0, buf.Length)) > 0) got.Write(buf, 0, n);
                Assert.Equal("head;", System.Text.Encoding.ASCII.GetString(got.ToArray()));
            }
            finally { sock.Close(); Libc.Close(peer); }
        }
    }
}
