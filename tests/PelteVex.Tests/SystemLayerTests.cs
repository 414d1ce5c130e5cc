/*
 * Tests the lower layers of the program directly, without starting a server. They cover HTTP
 * request head parsing in RenveroFuncs, socket address decoding in RenveroNetAddress and config
 * file reading in ConfigHandler. Each test builds its input bytes, socket or file inline and
 * checks exact return values.
 */
using System.IO;
using System.Text;
using SelvaBex;
using Xunit;

namespace PelteVex.Tests
{
    public class RequestHeadTests
    {
        static byte[] B(string s) => Encoding.ASCII.GetBytes(s);

        [Fact]
        public void HeadSizeCountsThroughTheBlankLineAndIsZeroWhileIncomplete()
        {
            byte[] full = B("GET / HTTP/1.1\r\nHost: a\r\n\r\nBODY");
            // The head size includes the closing CRLF CRLF but not the body, so it is the full
            // length minus the 4 bytes of BODY.
            Assert.Equal(full.Length - 4, RenveroFuncs.GetHttpHeadSize(full, full.Length, false));
            byte[] partial = B("GET / HTTP/1.1\r\nHost: a\r\n");
            Assert.Equal(0, RenveroFuncs.GetHttpHeadSize(partial, partial.Length, false));
            // The size argument bounds the search even when the buffer holds more.
            Assert.Equal(0, RenveroFuncs.GetHttpHeadSize(full, 20, false));
            byte[] bareLf = B("GET / HTTP/1.1\nHost: a\n\n");
            // Bare LF line ends are not taken as the end of the head, so the result is 0, as for
            // an incomplete head.
            Assert.Equal(0, RenveroFuncs.GetHttpHeadSize(bareLf, bareLf.Length, false));
        }

        [Fact]
        public void GetLineReturnsTheLineWithoutItsBreakAndPointsPastIt()
        {
            byte[] buf = B("GET /x HTTP/1.1\r\nHost: a\r\n\r\n");
            int next = 0;
            byte[] line = RenveroFuncs.GetLine(buf, 0, buf.Length, ref next);
            Assert.Equal("GET /x HTTP/1.1", Encoding.ASCII.GetString(line));
            // "GET /x HTTP/1.1" is 15 bytes and the CRLF adds 2, so the next line starts at 17.
            Assert.Equal(17, next);
            Assert.Null(RenveroFuncs.GetLine(B("no break here"), 0, 13, ref next));
            // With no line break the call returns null and resets next to 0, which replaces the 17
            // left by the first call.
            Assert.Equal(0, next);
        }

        [Theory]
        [InlineData("GET /index.aspx?a=1 HTTP/1.1", true)]
        [InlineData("POST / HTTP/1.0", true)]
        [InlineData("THIS IS NOT HTTP AT ALL", false)]
        [InlineData("GET / FTP/1.0", false)]
        [InlineData("get / HTTP/1.1", false)]
        [InlineData("GET HTTP/1.1", false)]
        public void FirstLineCheckAcceptsOnlyRequestLines(string text, bool ok)
        {
            byte[] line = B(text);
            // A nonzero result means accepted; a lowercase method, a missing path and a protocol
            // other than HTTP are all rejected.
            Assert.Equal(ok, RenveroFuncs.CheckHttpFirstLine(ref line) != 0);
        }

        [Fact]
        public void HeaderLinesBecomeACaseInsensitiveCollection()
        {
            // The input has a repeated name in another case, a line without a colon, a line folded
            // by a leading space, and a header after the blank line.
            var h = RenveroFuncs.SplitHttpHeader(B("Host: example.com:81\r\nX-Multi: a\r\nx-multi: b\r\nbroken line\r\nX-Long: one\r\n two\r\n\r\nignored: yes"), 0);
            Assert.Equal("example.com:81", h["HOST"]);
            Assert.Equal(new[] { "a", "b" }, h.GetValues("X-Multi"));
            // The folded line is joined to the previous value with one space, and parsing stops at
            // the blank line, so ignored is never read.
            Assert.Equal("one two", h["X-Long"]);
            Assert.Null(h["broken line"]);
            Assert.Null(h["ignored"]);
        }
    }

    public class AddressParsingTests
    {
        [Fact]
        public unsafe void InetSockaddrGivesAddressAndPort()
        {
            byte[] sa = UnixSocketApis.CreateSockaddr_In("127.0.0.1", 8080);
            fixed (byte* p = sa)
            {
                var info = RenveroNetAddress.ParseAddressInfo(p, sa.Length);
                Assert.Equal(UnixSocketApis.AF_INET, info.Family);
                Assert.Equal("127.0.0.1", info.Address);
                Assert.Equal(8080, info.Port);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BoundUnixSocketReportsItsPathOrAbstractName(bool isAbstract)
        {
            // A leading @ asks CreateSockaddr_un for an abstract name, and the random suffix keeps
            // names from clashing between runs.
            string name = (isAbstract ? "@pvx-" : Path.GetTempPath() + "pvx-") + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            int fd = UnixSocketApis.socket(UnixSocketApis.AF_UNIX, UnixSocketApis.SOCK_STREAM, 0);
            try
            {
                byte[] sa = UnixSocketApis.CreateSockaddr_un(name);
                Assert.Equal(0, UnixSocketApis.bind(fd, sa, (uint)sa.Length));
                Assert.True(RenveroNetAddress.TryGetLocalNetAddress(fd, out var info, out _));
                Assert.Equal(UnixSocketApis.AF_UNIX, info.Family);
                Assert.Equal(name, info.Address);
            }
            finally
            {
                Libc.Close(fd);
                // Only a path socket leaves a file behind to delete.
                if (!isAbstract) File.Delete(name);
            }
        }
    }

    public class ConfigHandlerTests
    {
        [Fact]
        public void CommentsRepeatedKeysAndBlocksAreRead()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, string.Join("\n",
                "# a comment line",
                "// another comment",
                "root=/app /srv/www   # trailing comment",
                "indexes=a.aspx",
                "indexes=b.aspx",
                "rewrite = {",
                "   ^/old  /new",
                "}",
                "empty=",
                ""));
            try
            {
                var map = ConfigHandler.ParseConfig(path);
                // Key lookup ignores case, and the trailing # comment and the spaces before it are
                // cut from the value.
                Assert.Equal("/app /srv/www", ConfigHandler.ParseConfig(map, "ROOT"));
                // A repeated key keeps every value, joined with ';' in file order.
                Assert.Equal("a.aspx;b.aspx", ConfigHandler.ParseConfig(map, "indexes"));
                // A brace block is folded into one line: its inner line is trimmed at the start,
                // but the spacing inside it is kept.
                Assert.Equal("{ ^/old  /new }", ConfigHandler.ParseConfig(map, "rewrite"));
                Assert.Equal("", ConfigHandler.ParseConfig(map, "empty"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
