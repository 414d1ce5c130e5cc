/*
 * Builds a small OWIN application from C# source and serves it through a real PelteVex process
 * under the virtual path /app. The tests check how requests, response headers and WebSocket
 * traffic pass between the server and the app. OwinSiteFixture compiles the app into the site's
 * bin folder, writes a config naming it as owinmain and starts one server that every test in
 * OwinTests shares. The tests send raw HTTP and hand-built WebSocket frames through HttpConn, so
 * the bytes on the wire are checked directly.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CSharp;
using Xunit;

namespace PelteVex.Tests
{
    /// <summary>A site whose bin/ holds a small OWIN application built here, named by owinmain.</summary>
    public sealed class OwinSiteFixture : IDisposable
    {
        /// <summary>
        /// For /ws the app echoes through the delegate functions in the websocket environment, and
        /// for /ws2 through the WebSocketContext object. Every other path answers 201 with X-Echo
        /// and a text reporting path, base and query, or the posted body for a POST.
        /// </summary>
        const string AppSource = @"
using System; using System.Collections.Generic; using System.IO; using System.Text;
using System.Threading; using System.Threading.Tasks; using System.Net.WebSockets;
public class EchoApp {
    public async Task OwinMain(IDictionary<string, object> env) {
        string path = (string)env[""owin.RequestPath""];
        if (path == ""/ws"" || path == ""/ws2"") {
            var accept = (Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>)env[""websocket.Accept""];
            if (path == ""/ws"") accept(null, RawEcho); else accept(null, SocketEcho);
            return;
        }
        string text = ""path="" + path + "";base="" + env[""owin.RequestPathBase""] + "";query="" + env[""owin.RequestQueryString""];
        if ((string)env[""owin.RequestMethod""] == ""POST"")
            text = ""posted="" + new StreamReader((Stream)env[""owin.RequestBody""]).ReadToEnd();
        env[""owin.ResponseStatusCode""] = 201;
        var headers = (IDictionary<string, string[]>)env[""owin.ResponseHeaders""];
        headers[""Content-Type""] = new[] { ""text/plain"" };
        headers[""X-Echo""] = new[] { ""yes"" };
        byte[] body = Encoding.UTF8.GetBytes(text);
        await ((Stream)env[""owin.ResponseBody""]).WriteAsync(body, 0, body.Length);
    }
    static async Task RawEcho(IDictionary<string, object> ws) {
        var send = (Func<ArraySegment<byte>, int, bool, CancellationToken, Task>)ws[""websocket.SendAsync""];
        var recv = (Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>)ws[""websocket.ReceiveAsync""];
        var close = (Func<int, string, CancellationToken, Task>)ws[""websocket.CloseAsync""];
        var buf = new byte[4096];
        while (true) {
            var r = await recv(new ArraySegment<byte>(buf), CancellationToken.None);
            if (r.Item1 == 8) { await close(1000, ""bye"", CancellationToken.None); return; }
            await send(new ArraySegment<byte>(buf, 0, r.Item3), r.Item1, r.Item2, CancellationToken.None);
        }
    }
    static async Task SocketEcho(IDictionary<string, object> ws) {
        WebSocket socket = ((WebSocketContext)ws[""System.Net.WebSockets.WebSocketContext""]).WebSocket;
        var buf = new byte[4096];
        while (true) {
            var r = await socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, ""bye"", CancellationToken.None);
                return;
            }
            await socket.SendAsync(new ArraySegment<byte>(buf, 0, r.Count), r.MessageType, r.EndOfMessage, CancellationToken.None);
        }
    }
}";

        internal readonly SiteFolder Site = new SiteFolder();
        internal readonly Server Server;
        internal readonly int Port = Server.FreePort();

        public OwinSiteFixture()
        {
            Directory.CreateDirectory(Path.Combine(Site.Root, "bin"));
            // The app source is compiled against System.dll and System.Core.dll into
            // bin/EchoApp.dll inside the site folder.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll" }, Path.Combine(Site.Root, "bin", "EchoApp.dll"));
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options, AppSource);
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>().Select(e => e.ToString())));
            // owinmain names the type and assembly, EchoApp, EchoApp, and root maps /app to the
            // site folder.
            string conf = Site.Write("../" + Path.GetFileName(Site.Root) + ".conf", "root=/app " + Site.Root + "\nowinmain=EchoApp, EchoApp\n");
            Server = new Server("--port " + Port + " --conf " + conf);
            // This fetch retries until the server answers, so every test starts against a running
            // app instead of waiting for startup itself.
            HttpConn.Fetch(Port, "/app/");
        }

        public void Dispose()
        {
            Server.Dispose();
            Site.Dispose();
        }
    }

    public class OwinTests : IClassFixture<OwinSiteFixture>
    {
        private readonly OwinSiteFixture _f;

        public OwinTests(OwinSiteFixture f) { _f = f; }

        [Fact]
        public void GetAnswersWithTheAppsStatusHeadersAndBodyWithoutTheVirtualPath()
        {
            // The /app prefix is split off: the app sees path /some/where, base /app and the query
            // x=1 without its '?'.
            var r = HttpConn.Fetch(_f.Port, "/app/some/where?x=1");
            Assert.Equal(201, r.Status);
            Assert.Equal("yes", r.Headers["X-Echo"]);
            Assert.Equal("path=/some/where;base=/app;query=x=1", r.Body);
        }

        [Fact]
        public void PostBodyReachesTheAppAndTheConnectionIsKeptForASecondRequest()
        {
            using (var c = new HttpConn(_f.Port))
            {
                // Content-Length 11 is the length of "hello owin!". No Connection: close is sent,
                // so the second Get below only works if the server kept the same connection open.
                c.SendRaw("POST /app/form HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 11\r\n\r\nhello owin!");
                Assert.Equal("posted=hello owin!", Response.Read(c.Stream).Body);
                Assert.StartsWith("path=/second;", c.Get("/app/second").Body);
            }
        }

        static HttpConn Upgrade(int port, string path)
        {
            var c = new HttpConn(port);
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            c.SendRaw("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + key + "\r\n\r\n");
            var r = Response.Read(c.Stream);
            Assert.Equal(101, r.Status);
            // The server proves the handshake by returning the base64 SHA-1 of the key joined with
            // the fixed WebSocket GUID.
            string expected = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Assert.Equal(expected, r.Headers["Sec-WebSocket-Accept"]);
            // Response.Read reads no body for status 101, so the stream now starts at the first
            // WebSocket frame.
            return c;
        }

        static void SendFrame(Stream s, int opcode, byte[] payload, bool fin = true)
        {
            var frame = new MemoryStream();
            // The first byte is the FIN flag 0x80 plus the opcode, so a final text frame is 0x81
            // and a non-final one 0x01.
            frame.WriteByte((byte)((fin ? 0x80 : 0) | opcode));
            // Client frames must be masked, so 0x80 is set in every length byte. Lengths under 126
            // fit in that byte, up to 0xFFFF use marker 126 and two length bytes, and longer ones
            // use marker 127 and eight; 70000 takes the eight-byte form.
            if (payload.Length < 126) frame.WriteByte((byte)(0x80 | payload.Length));
            else if (payload.Length <= 0xFFFF) { frame.WriteByte(0x80 | 126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(0x80 | 127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            byte[] mask = { 1, 2, 3, 4 };
            frame.Write(mask, 0, 4);
            // Each payload byte is XORed with mask[i % 4], so byte 5 uses mask[1].
            for (int i = 0; i < payload.Length; i++) frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
            s.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        /// <summary>One message, whose frames after the first are continuations.</summary>
        static (int opcode, byte[] payload) ReadMessage(Stream s)
        {
            var (fin, opcode, payload) = ReadOneFrame(s);
            var all = new MemoryStream();
            all.Write(payload, 0, payload.Length);
            // Continuation frames must have opcode 0 and are appended until one has FIN set; the
            // message keeps the opcode of its first frame.
            while (!fin)
            {
                var next = ReadOneFrame(s);
                Assert.Equal(0, next.opcode);
                all.Write(next.payload, 0, next.payload.Length);
                fin = next.fin;
            }
            return (opcode, all.ToArray());
        }

        static (bool fin, int opcode, byte[] payload) ReadOneFrame(Stream s)
        {
            int b0 = s.ReadByte(), b1 = s.ReadByte();
            Assert.True(b1 >= 0, "connection closed");
            // Frames from the server must be unmasked, so the mask bit of the second byte has to
            // be clear.
            Assert.Equal(0, b1 & 0x80);
            int len = b1 & 0x7F;
            // Only the 7-bit and 16-bit length forms are read; the echo apps send at most 4096
            // bytes per frame, the size of their buffer.
            if (len == 126) len = (s.ReadByte() << 8) | s.ReadByte();
            byte[] payload = new byte[len];
            for (int got = 0; got < len;) got += s.Read(payload, got, len - got);
            return ((b0 & 0x80) != 0, b0 & 0x0F, payload);
        }

        [Fact]
        public void HeaderValuesHoldEveryValueOfEachHeader()
        {
            // Values must give each header's whole array in insertion order, empty arrays
            // included.
            var headers = new PelteVex.Owin.HeaderDictionary { ["Accept"] = new[] { "text/html", "text/plain" }, ["X-Empty"] = new string[0] };
            Assert.Equal(new[] { new[] { "text/html", "text/plain" }, new string[0] }, headers.Values);
        }

        [Theory]
        [InlineData("/app/ws")]
        [InlineData("/app/ws2")]
        public void WebSocketEchoesMessagesInSeveralPartsWithTheirTypeAndClosesCleanly(string path)
        {
            using (var c = Upgrade(_f.Port, path))
            {
                // "hello ws" goes out as a non-final text frame plus a continuation, and must come
                // back as one text message.
                SendFrame(c.Stream, 1, Encoding.UTF8.GetBytes("hello "), false);
                SendFrame(c.Stream, 0, Encoding.UTF8.GetBytes("ws"));
                var text = ReadMessage(c.Stream);
                Assert.Equal(1, text.opcode);
                Assert.Equal("hello ws", Encoding.UTF8.GetString(text.payload));

                // 70000 bytes exceeds the 65535 a 16-bit length allows, and the values cycle 0 to
                // 255, so any misplaced byte changes the payload.
                byte[] bin = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
                SendFrame(c.Stream, 9, Encoding.UTF8.GetBytes("are you there"));
                SendFrame(c.Stream, 2, bin);
                // The ping was sent before the binary message, so its pong, with the same payload,
                // must arrive before the echo.
                var pong = ReadOneFrame(c.Stream);
                Assert.Equal(10, pong.opcode);
                Assert.Equal("are you there", Encoding.UTF8.GetString(pong.payload));
                var echoed = ReadMessage(c.Stream);
                Assert.Equal(2, echoed.opcode);
                Assert.Equal(bin, echoed.payload);

                // 0x03 0xE8 is close status 1000 (3 * 256 + 232). The server must reply with a
                // close frame carrying 1000 and then end the connection.
                SendFrame(c.Stream, 8, new byte[] { 0x03, 0xE8 });
                var close = ReadMessage(c.Stream);
                Assert.Equal(8, close.opcode);
                Assert.Equal(1000, (close.payload[0] << 8) | close.payload[1]);
                Assert.True(c.ClosedByServer());
            }
        }
    }
}
