/*
 * Integration tests start a real server process and talk to it over sockets to check page
 * execution, form posting, static files, keep-alive, folder redirects, forbidden folders, bad
 * requests and worker restarts. SiteFixture builds one site and server that all WorkerTests share,
 * and it disposes the server before the site folder. WebConfigChangeTests starts its own server on
 * a fresh folder, because it rewrites web.config and replaces the worker process.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace PelteVex.Tests
{
    /// <summary>One site, started as its users start it, with a site config naming its index page.</summary>
    public sealed class SiteFixture : IDisposable
    {
        internal readonly SiteFolder Site = new SiteFolder();
        internal readonly Server Server;
        internal readonly int Port = Server.FreePort();

        public SiteFixture()
        {
            Site.Write("echo.aspx", "<%@ Page Language=\"C#\" %>field=<%= Request.Form[\"field\"] %>");
            Site.Write("dir/start.aspx", "<%@ Page Language=\"C#\" %>index page of dir");
            Site.Write("bin/x.txt", "secret");
            Site.Write("App_Data/x.txt", "secret");
            // The config goes beside the site root, not inside it, so it is not part of the served
            // tree. Its indexes line names start.aspx as the folder index page.
            string conf = Site.Write("../" + Path.GetFileName(Site.Root) + ".conf", "root=" + Site.Root + "\nindexes=start.aspx\n");
            Server = new Server("--port " + Port + " --conf " + conf);
            // The first request is made here, so each test meets a server that has already
            // answered once.
            HttpConn.Fetch(Port, "/a.txt");
        }

        public void Dispose()
        {
            Server.Dispose();
            Site.Dispose();
        }
    }

    public class WorkerTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture _f;

        public WorkerTests(SiteFixture f) { _f = f; }

        [Fact]
        public void AspxPageWritesTheQueryStringValueBack()
        {
            var r = HttpConn.Fetch(_f.Port, "/hello.aspx?name=World");
            Assert.Equal(200, r.Status);
            Assert.Contains("Hello World", r.Body);
        }

        [Fact]
        public void PostedFormFieldIsEchoed()
        {
            using (var c = new HttpConn(_f.Port))
            {
                // %20 must decode to a space, and other=1 checks that the echo shows only the
                // named field. Content-Length uses body.Length, which equals the byte count only
                // because the body is ASCII (21 here).
                string body = "field=abc%20d&other=1";
                c.SendRaw("POST /echo.aspx HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                var r = Response.Read(c.Stream);
                Assert.Equal(200, r.Status);
                Assert.Contains("field=abc d", r.Body);
            }
        }

        [Fact]
        public void StaticFileComesWithItsContentLength()
        {
            var r = HttpConn.Fetch(_f.Port, "/a.txt");
            Assert.Equal(200, r.Status);
            // "static text" is 11 characters, so the header must state exactly its length.
            Assert.Equal("11", r.Headers["Content-Length"]);
            Assert.Equal("static text", r.Body);
        }

        [Fact]
        public void KeepAliveServesTwoRequestsAndConnectionCloseEndsIt()
        {
            using (var c = new HttpConn(_f.Port))
            {
                Assert.Equal("static text", c.Get("/a.txt").Body);
                Assert.Contains("Hello again", c.Get("/hello.aspx?name=again").Body);
                // The extra header asks the server to close the connection after this reply, and
                // ClosedByServer confirms it did.
                var last = c.Get("/a.txt", "Connection: close\r\n");
                Assert.Equal(200, last.Status);
                Assert.True(c.ClosedByServer());
            }
        }

        [Fact]
        public void FolderRedirectsToItsSlashAndServesTheConfiguredIndexPage()
        {
            var r = HttpConn.Fetch(_f.Port, "/dir");
            Assert.Equal(301, r.Status);
            // Only the end of Location is checked, so an absolute or relative URL both pass.
            Assert.EndsWith("/dir/", r.Headers["Location"]);
            r = HttpConn.Fetch(_f.Port, "/dir/");
            Assert.Equal(200, r.Status);
            // This body comes from start.aspx, which the server finds through the indexes setting
            // in the config.
            Assert.Contains("index page of dir", r.Body);
        }

        [Theory]
        [InlineData("/bin/x.txt")]
        [InlineData("/App_Data/x.txt")]
        public void ProtectedFoldersAreForbidden(string path)
        {
            var r = HttpConn.Fetch(_f.Port, path);
            Assert.Equal(403, r.Status);
            // Each protected file holds "secret", so its content must not appear in the error
            // body.
            Assert.DoesNotContain("secret", r.Body);
        }

        [Fact]
        public void MalformedRequestLineGets400AndTheConnectionCloses()
        {
            using (var c = new HttpConn(_f.Port))
            {
                c.SendRaw("THIS IS NOT HTTP AT ALL\r\n\r\n");
                var r = Response.Read(c.Stream);
                Assert.Equal(400, r.Status);
                Assert.True(c.ClosedByServer());
            }
        }
    }

    public class WebConfigChangeTests
    {
        [Fact]
        public void ChangedWebConfigEndsTheWorkerAndANewOneServesTheChangedSite()
        {
            using (var site = new SiteFolder())
            {
                int port = Server.FreePort();
                // Unlike the fixture, this server gets the root directly with no config file.
                using (var server = new Server("--port " + port + " --root " + site.Root))
                {
                    string first = HttpConn.Fetch(port, "/pid.aspx").Body;
                    Assert.Contains("val=one;", first);
                    // The old worker's process id is kept so its exit can be awaited and its reply
                    // told apart.
                    int oldWorker = server.Workers()[0];
                    site.Write("web.config", SiteFolder.WebConfig("two"));
                    // The test waits up to 60000 ms for the old process to exit before it sends
                    // the next request.
                    Server.Until(() => !Server.Alive(oldWorker), 60000, "the old worker to exit");
                    string second = HttpConn.Fetch(port, "/pid.aspx").Body;
                    Assert.Contains("val=two;", second);
                    // The reply must not carry the old pid, which shows that a new worker served
                    // it.
                    Assert.DoesNotContain("pid=" + oldWorker + ";", second);
                }
            }
        }
    }
}
