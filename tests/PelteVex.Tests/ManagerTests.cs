/*
 * Runs the PelteVex program as a real process through the Server helper and checks how its manager
 * behaves, end to end. It covers binding by TCP port, unix socket or environment variables, site
 * config files, the worker count, replacement of killed or oversized workers, the run-as user and
 * where the startup log goes. Each test makes a throwaway SiteFolder, starts the server on it,
 * then polls with Server.Until or HttpConn.Fetch until the program answers. Disposing the server
 * stops the manager and any workers still alive. Worker pids come from scanning /proc for children
 * of the manager process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SelvaBex;
using Xunit;

namespace PelteVex.Tests
{
    public class ManagerTests
    {
        /// <summary>One GET over a unix socket, read to the end.</summary>
        static unsafe string UnixGet(string path, string url)
        {
            string reply = null;
            Server.Until(() =>
            {
                // A new socket is made on every attempt and closed in the finally, so failed
                // connects while the server starts do not pile up descriptors.
                int fd = UnixSocketApis.socket(UnixSocketApis.AF_UNIX, UnixSocketApis.SOCK_STREAM, 0);
                try
                {
                    byte[] sa = UnixSocketApis.CreateSockaddr_un(path);
                    // A failed connect, as when the socket file is not there yet, returns false,
                    // so Until tries again after its 200 ms pause.
                    if (UnixSocketApis.connect(fd, sa, (uint)sa.Length) != 0) return false;
                    // Connection: close makes the server end the stream after the reply, which is
                    // what stops the read loop below at a zero-byte read.
                    byte[] req = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
                    fixed (byte* p = req) Libc.Write(fd, p, req.Length);
                    var ms = new MemoryStream();
                    byte[] buf = new byte[4096];
                    int n;
                    fixed (byte* p = buf) while ((n = Libc.Read(fd, p, buf.Length)) > 0) ms.Write(buf, 0, n);
                    reply = Encoding.UTF8.GetString(ms.ToArray());
                    // An empty reply also counts as not ready, so the GET repeats until bytes
                    // arrive or the 60 s limit throws.
                    return reply.Length > 0;
                }
                finally { Libc.Close(fd); }
            }, 60000, "an answer on " + path);
            return reply;
        }

        /// <summary>
        /// Writes the config beside the site folder, so a root of /tmp/pvx-site-ab12 gives
        /// /tmp/pvx-site-ab12.conf, and returns that path for --conf.
        /// </summary>
        static string Conf(SiteFolder site, string text) =>
            site.Write("../" + Path.GetFileName(site.Root) + ".conf", text);

        [Fact]
        public void BindTcpVirtualPathAndNameFromTheCommandLine()
        {
            using (var site = new SiteFolder())
            {
                int port = Server.FreePort();
                using (var server = new Server("--bind tcp:" + port + " --root " + site.Root + " --vpath /app --name demo-site"))
                {
                    var r = HttpConn.Fetch(port, "/app/a.txt");
                    Assert.Equal("static text", r.Body);
                    Assert.Contains("Web Application Name Is 'demo-site'", server.Output);
                }
            }
        }

        [Fact]
        public void UnixSocketWithTwoWorkersAndSigtermEndsThemAllAndRemovesTheSocket()
        {
            using (var site = new SiteFolder())
            {
                string sock = site.Root + ".sock";
                using (var server = new Server("--bind unix:" + sock + " --root " + site.Root + " --workers 2"))
                {
                    Assert.Contains("static text", UnixGet(sock, "/a.txt"));
                    Server.Until(() => server.Workers().Length == 2, 20000, "two workers");
                    // The pids are taken before the signal, because once the manager exits they
                    // are no longer its children and Workers() would not find them.
                    int[] workers = server.Workers();
                    // 15 is SIGTERM; the manager must exit within 20 s, take its workers with it
                    // and unlink the socket file.
                    server.Signal(15);
                    Assert.True(server.WaitExit(20000));
                    Server.Until(() => workers.All(w => !Server.Alive(w)), 20000, "the workers to exit");
                    Assert.False(File.Exists(sock));
                }
            }
        }

        [Fact]
        public void IllegalPortEndsAtOnce()
        {
            using (var server = new Server("--port x --root /tmp"))
            {
                Assert.True(server.WaitExit(20000));
                Assert.Contains("The port settings are illegal.", server.Output);
            }
        }

        [Fact]
        public void StartedThroughTheEnvironmentAsAFrontServerStartsIt()
        {
            using (var site = new SiteFolder())
            {
                int port = Server.FreePort();
                // No --port or --root is given: the port comes from ASPNETCORE_URLS and the folder
                // from ASPNET_BOUND_ROOT_PATH.
                var env = new Dictionary<string, string> { ["ASPNETCORE_URLS"] = "http://127.0.0.1:" + port, ["ASPNET_BOUND_ROOT_PATH"] = site.Root };
                using (var server = new Server("--name front-site", env))
                {
                    Assert.Equal("static text", HttpConn.Fetch(port, "/a.txt").Body);
                    Assert.Contains("Web Application Name Is 'front-site'", server.Output);
                }

                string sock = site.Root + ".sock";
                env = new Dictionary<string, string> { ["ASPNET_BOUND_UNIX_PATH"] = sock, ["ASPNET_BOUND_ROOT_PATH"] = site.Root };
                using (new Server("", env))
                    Assert.Contains("static text", UnixGet(sock, "/a.txt"));
            }
        }

        [Fact]
        public void SiteConfigSetsRootVirtualPathWorkersIndexesAndKeepAlive()
        {
            using (var site = new SiteFolder())
            {
                site.Write("home.aspx", "<%@ Page Language=\"C#\" %>home page");
                // "root=/shop <folder>" gives the virtual path and then the folder, and
                // indexes=home.aspx makes /shop/ serve that page. The test expects keep_alive=off
                // to show up as a Connection: close header.
                string conf = Conf(site, "root=/shop " + site.Root + "\naspnet.workers=2\nindexes=home.aspx\nkeep_alive=off\n");
                int port = Server.FreePort();
                using (var server = new Server("--port " + port + " --conf " + conf))
                {
                    var r = HttpConn.Fetch(port, "/shop/");
                    Assert.Contains("home page", r.Body);
                    Assert.Equal("close", r.Headers["Connection"]);
                    Server.Until(() => server.Workers().Length == 2, 20000, "two workers");
                }
            }
        }

        [Fact]
        public void WorkerOverTheMemoryLimitIsReplacedAndTheSiteKeepsAnswering()
        {
            using (var site = new SiteFolder())
            {
                // The page allocates 96 << 20 bytes (100,663,296) and writes one byte every 4096
                // so the memory is really touched. It then stores the array in Application, so the
                // memory stays held after the request.
                site.Write("grow.aspx", "<%@ Page Language=\"C#\" %><% var b = new byte[96 << 20]; for (int i = 0; i < b.Length; i += 4096) b[i] = 1; Application[\"held\"] = b; %>grown");
                string conf = Conf(site, "root=" + site.Root + "\nAspNet.MaxMemory=72\n");
                int port = Server.FreePort();
                using (var server = new Server("--port " + port + " --conf " + conf))
                {
                    string first = HttpConn.Fetch(port, "/pid.aspx").Body;
                    Assert.Contains("grown", HttpConn.Fetch(port, "/grow.aspx").Body);
                    // pid.aspx answers "pid=<n>;val=...", and the part before the first ';' names
                    // the worker. A change such as "pid=4100" to "pid=4187" means the old worker
                    // was replaced.
                    Server.Until(() => HttpConn.Fetch(port, "/pid.aspx").Body.Split(';')[0] != first.Split(';')[0], 90000, "a new worker");
                    Assert.Contains("Memory usage is", server.Output);
                }
            }
        }

        [Fact]
        public void KilledWorkerIsReplacedAndAWorkerWithoutItsManagerExits()
        {
            using (var site = new SiteFolder())
            {
                int port = Server.FreePort();
                using (var server = new Server("--port " + port + " --root " + site.Root))
                {
                    HttpConn.Fetch(port, "/a.txt");
                    int first = server.Workers()[0];
                    Libc.Kill(first, SigNum.SIGKILL);
                    // The replacement is any live child other than the killed pid; Alive also
                    // rejects the zombie the kill may leave.
                    Server.Until(() => server.Workers().Any(w => w != first && Server.Alive(w)), 30000, "a replacement worker");
                    Assert.Equal("static text", HttpConn.Fetch(port, "/a.txt").Body);

                    int second = server.Workers().First(w => w != first);
                    // Signal 9 gives the manager no chance to stop its workers, so this checks
                    // that the worker notices it is orphaned and exits on its own.
                    server.Signal(9);
                    Server.Until(() => !Server.Alive(second), 30000, "the orphaned worker to exit");
                }
            }
        }

        [Fact]
        public void WorkersRunAsTheConfiguredUser()
        {
            // Switching user needs root, so for any other user the test returns at once and passes
            // without checking anything.
            if (Environment.UserName != "root") return;
            string uid = File.ReadAllLines("/etc/passwd").First(l => l.StartsWith("nobody:")).Split(':')[2];
            using (var site = new SiteFolder())
            {
                string conf = Conf(site, "root=" + site.Root + "\nuser=nobody\n");
                int port = Server.FreePort();
                using (var server = new Server("--port " + port + " --conf " + conf))
                {
                    Assert.Equal("static text", HttpConn.Fetch(port, "/a.txt").Body);
                    string status = File.ReadAllText("/proc/" + server.Workers()[0] + "/status");
                    // The Uid line lists the real, effective, saved and filesystem ids after
                    // "Uid:", so index 2 is the effective uid that must match nobody's.
                    string[] uids = status.Split('\n').First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(uid, uids[2]);
                }
            }
        }

        [Fact]
        public unsafe void SystemLogGoesToTheConsoleOrToTheLogService()
        {
            using (var site = new SiteFolder())
            {
                int port = Server.FreePort();
                using (var server = new Server("--port " + port + " --root " + site.Root))
                {
                    HttpConn.Fetch(port, "/a.txt");
                    // With nothing bound to the log socket, the startup message appears in the
                    // program's console output.
                    Assert.Contains("PelteVex Startup Success", server.Output);
                }

                int fd = UnixSocketApis.socket(UnixSocketApis.AF_UNIX, UnixSocketApis.SOCK_DGRAM, 0);
                // The leading @ makes this an abstract unix name. Binding it before the second
                // server starts gives that server a log service to send to.
                byte[] sa = UnixSocketApis.CreateSockaddr_un("@jwslog_socket");
                Assert.Equal(0, UnixSocketApis.bind(fd, sa, (uint)sa.Length));
                // The one-second receive timeout makes recv return when no datagram comes, so
                // Until can check its deadline instead of blocking.
                UnixSocketApis.SetRecvTimeout(fd, 1000);
                try
                {
                    port = Server.FreePort();
                    using (var server = new Server("--port " + port + " --root " + site.Root))
                    {
                        HttpConn.Fetch(port, "/a.txt");
                        string message = null;
                        byte[] buf = new byte[65536];
                        Server.Until(() =>
                        {
                            int n;
                            fixed (byte* p = buf) n = UnixSocketApis.recv(fd, p, (IntPtr)buf.Length, 0);
                            // A datagram counts only if it has the 4-byte header and its first
                            // byte is 1; a timed-out recv returns -1 and also means keep waiting.
                            if (n < 4 || buf[0] != 1) return false;
                            // Bytes 2 and 3 hold the payload length, high byte first, so 0x00 0x2A
                            // means 42, and it must equal the bytes that follow the header.
                            int len = (buf[2] << 8) | buf[3];
                            Assert.Equal(n - 4, len);
                            message = Encoding.Default.GetString(buf, 4, len);
                            return message.Contains("PelteVex Startup Success");
                        }, 30000, "the startup message at the log service");
                        Assert.DoesNotContain("PelteVex Startup Success", server.Output);
                    }
                }
                finally { Libc.Close(fd); }
            }
        }
    }
}
