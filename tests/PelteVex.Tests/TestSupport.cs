/*
 * Helpers shared by the tests. SiteFolder makes a temporary site with fixed fixture files, Server
 * runs PelteVex.exe under mono and finds its workers through /proc, and HttpConn with Response
 * speaks plain HTTP/1.1 over one socket. A test starts a Server on a folder and a FreePort port,
 * waits with Until or Fetch until it answers, and then disposes both. The assembly attribute runs
 * all tests one after another, since they share real processes, ports and a fixed log socket name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteVex.Tests
{
    /// <summary>A temporary site folder.</summary>
    internal sealed class SiteFolder : IDisposable
    {
        /// <summary>
        /// Tests add .conf or .sock to this path to place files beside the folder, outside the
        /// served root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pvx-site-" + Guid.NewGuid().ToString("N"));

        public SiteFolder()
        {
            Directory.CreateDirectory(Root);
            Write("a.txt", "static text");
            Write("hello.aspx", "<%@ Page Language=\"C#\" %>Hello <%= Request.QueryString[\"name\"] %>");
            // pid.aspx reports the serving process id and the val app setting, so a test can tell
            // which worker answered and which web.config it read.
            Write("pid.aspx", "<%@ Page Language=\"C#\" %>pid=<%= System.Diagnostics.Process.GetCurrentProcess().Id %>;val=<%= System.Configuration.ConfigurationManager.AppSettings[\"val\"] %>;");
            Write("web.config", WebConfig("one"));
        }

        public static string WebConfig(string val) =>
            "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"val\" value=\"" + val + "\"/></appSettings></configuration>";

        public string Write(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Errors are swallowed so that cleanup never replaces the test's own result.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>The program, started as its users start it: mono PelteVex.exe ...</summary>
    internal sealed class Server : IDisposable
    {
        public static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "PelteVex.exe");
        private readonly Process _proc;
        private readonly StringBuilder _output = new StringBuilder();

        public Server(string args, IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // These variables are added to the inherited environment and override any with the
            // same name.
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
            _proc = new Process { StartInfo = psi };
            // Both output streams feed one buffer; the handlers run on other threads, so every
            // access takes the _output lock.
            _proc.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _proc.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _proc.Start();
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
        }

        public int Pid => _proc.Id;
        public bool HasExited => _proc.HasExited;
        public string Output { get { lock (_output) return _output.ToString(); } }

        public bool WaitExit(int msec) => _proc.WaitForExit(msec);

        public void Signal(int sig) => SelvaBex.Libc.Kill(_proc.Id, sig);

        /// <summary>Pids of the worker processes: the program's children.</summary>
        public int[] Workers() => ChildrenOf(_proc.Id);

        /// <summary>
        /// Every all-digit /proc entry is a process, and it is kept when its parent pid equals
        /// ppid.
        /// </summary>
        public static int[] ChildrenOf(int ppid) =>
            Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .Select(int.Parse).Where(p => ParentOf(p) == ppid).ToArray();

        public static int ParentOf(int pid)
        {
            try
            {
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                // The name in parentheses may contain spaces, so parsing starts after the last
                // ')': "42 (mono x) S 7 ..." gives "S 7 ...", whose second field, 7, is the
                // parent. Any failure, such as the process exiting meanwhile, gives -1.
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch { return -1; }
        }

        /// <summary>
        /// A zombie still has a /proc entry, so state Z after the name counts as dead.
        /// </summary>
        public static bool Alive(int pid) => Directory.Exists("/proc/" + pid) && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z");

        public void Dispose()
        {
            // Workers are listed before the manager stops, since afterwards they are no longer its
            // children.
            int[] workers = _proc.HasExited ? new int[0] : Workers();
            if (!_proc.HasExited)
            {
                Signal(15);
                // SIGTERM first, with 15 s to exit, then a forced kill; any listed worker still
                // alive then gets signal 9.
                if (!_proc.WaitForExit(15000)) _proc.Kill();
            }
            foreach (int w in workers) if (Alive(w)) SelvaBex.Libc.Kill(w, 9);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Until(Func<bool> cond, int msec, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > msec) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>A plain HTTP/1.1 client on one connection.</summary>
    internal sealed class HttpConn : IDisposable
    {
        private readonly Socket _sock;
        private readonly Stream _stream;

        public HttpConn(int port) : this(new IPEndPoint(IPAddress.Loopback, port), AddressFamily.InterNetwork) { }

        public HttpConn(EndPoint ep, AddressFamily family)
        {
            _sock = new Socket(family, SocketType.Stream, family == AddressFamily.Unix ? ProtocolType.Unspecified : ProtocolType.Tcp);
            _sock.ReceiveTimeout = 30000;
            _sock.Connect(ep);
            // The stream owns the socket, so disposing it closes the connection.
            _stream = new NetworkStream(_sock, true);
        }

        public Stream Stream => _stream;

        public void SendRaw(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            _stream.Write(b, 0, b.Length);
        }

        public Response Get(string path, string extraHeaders = "")
        {
            SendRaw("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + extraHeaders + "\r\n");
            return Response.Read(_stream);
        }

        /// <summary>True when the server has closed the connection.</summary>
        public bool ClosedByServer()
        {
            // A read that reports end of stream, or one that throws an IOException, counts as
            // closed.
            try { return _stream.ReadByte() == -1; } catch (IOException) { return true; }
        }

        public void Dispose() => _stream.Dispose();

        /// <summary>One GET on a new connection, retried while the server is starting.</summary>
        public static Response Fetch(int port, string path, int waitMsec = 60000) =>
            Retry(() => { using (var c = new HttpConn(port)) return c.Get(path, "Connection: close\r\n"); }, waitMsec);

        public static Response Retry(Func<Response> call, int waitMsec)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // The filter lets the exception through once waitMsec has passed, so the last
                // failure reaches the test; before that the call is retried every 300 ms.
                try { return call(); }
                catch (Exception) when (sw.ElapsedMilliseconds < waitMsec) { Thread.Sleep(300); }
            }
        }
    }

    internal sealed class Response
    {
        public int Status;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;

        public static Response Read(Stream s)
        {
            var r = new Response();
            string line = ReadLine(s);
            if (line == null) throw new IOException("connection closed");
            // The status is the second space-separated field, so "HTTP/1.1 201 Created" gives 201.
            r.Status = int.Parse(line.Split(' ')[1]);
            // Headers end at the first empty line, and a repeated header keeps only its last
            // value.
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int c = line.IndexOf(':');
                r.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            var body = new MemoryStream();
            // Without Content-Length the body runs to the end of the stream, except after 101,
            // when the stream carries WebSocket frames instead.
            if (r.Headers.TryGetValue("Content-Length", out string len))
            {
                byte[] buf = new byte[int.Parse(len)];
                int got = 0;
                while (got < buf.Length)
                {
                    int n = s.Read(buf, got, buf.Length - got);
                    if (n < 1) break;
                    got += n;
                }
                body.Write(buf, 0, got);
            }
            else if (r.Status != 101)
                s.CopyTo(body);
            r.Body = Encoding.UTF8.GetString(body.ToArray());
            return r;
        }

        private static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) != -1 && b != '\n') if (b != '\r') sb.Append((char)b);
            // CR bytes are dropped and LF ends the line. Null means the stream ended before any
            // byte, while an empty string is a blank line.
            return b == -1 && sb.Length == 0 ? null : sb.ToString();
        }
    }
}
