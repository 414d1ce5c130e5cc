using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SelvaBex
{
    public static class RenveroFuncs
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly Encoding _latin1 = Encoding.GetEncoding(28591);

        public static Errno GetLastError() => Libc.GetLastError();

        /// <summary>Milliseconds since the Unix epoch, UTC.</summary>
        public static long NowTimeMsecUtc => (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond;

        /// <summary>Milliseconds of a monotonic clock, for measuring waits.</summary>
        public static long NowMonotonicMsec => _clock.ElapsedMilliseconds;

        /// <summary>Seconds since the Unix epoch, UTC.</summary>
        public static long NowTimeSecUtc => NowTimeMsecUtc / 1000;

        public static void Sleep(int msec) => Thread.Sleep(msec);

        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        public static int CpuCount => Environment.ProcessorCount;

        public static bool PidExistsFromProc(int pid) => pid > 0 && Directory.Exists("/proc/" + pid.ToString());

        /// <summary>
        /// The program's own folder, ending in '/'.
        /// </summary>
        public static string GetRenveroRootPath()
        {
            string dir = Path.GetDirectoryName(typeof(RenveroFuncs).Assembly.Location);
            return dir.EndsWith("/") ? dir : dir + "/";
        }

        /// <summary>
        /// Switches the process's effective group and user to those of the named user; with
        /// setHome, HOME and USER follow.
        /// </summary>
        public static unsafe bool ChangeUser(string userName, bool setHome)
        {
            if (string.IsNullOrEmpty(userName)) return false;
            Libc.Passwd* pw = Libc.GetPwByName(userName);
            if (pw == null) return false;
            uint uid = pw->UserId, gid = pw->GroupId;
            string home = pw->HomeDirectory == null ? null : Marshal.PtrToStringAnsi((IntPtr)pw->HomeDirectory);
            if (Libc.SetEGID(gid) != 0 || Libc.SetEUID(uid) != 0) return false;
            if (setHome)
            {
                if (!string.IsNullOrEmpty(home)) Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("USER", userName);
            }
            return true;
        }

        /// <summary>
        /// An IPv4 address as it lies in memory (network order) to dotted text.
        /// </summary>
        public static string NetAddressToIpString(uint naddr)
        {
            return string.Format("{0}.{1}.{2}.{3}", naddr & 0xFF, (naddr >> 8) & 0xFF, (naddr >> 16) & 0xFF, naddr >> 24);
        }

        public static ulong ULongSwap(ulong v)
        {
            ulong r = 0;
            for (int i = 0; i < 8; i++, v >>= 8)
                r = (r << 8) | (v & 0xFF);
            return r;
        }

        /// <summary>
        /// The length of the request head through its blank line (CRLF CRLF; with bareLf, LF LF
        /// also ends it), or 0 while the head is incomplete.
        /// </summary>
        public static int GetHttpHeadSize(byte[] buffer, int size, bool bareLf)
        {
            if (buffer == null) return 0;
            if (size > buffer.Length) size = buffer.Length;
            for (int i = 0; i + 1 < size; i++)
            {
                if (buffer[i] != '\n') continue;
                if (buffer[i + 1] == '\n' && bareLf) return i + 2;
                if (i + 2 < size && buffer[i + 1] == '\r' && buffer[i + 2] == '\n' && i > 0 && buffer[i - 1] == '\r')
                    return i + 3;
            }
            return 0;
        }

        /// <summary>
        /// The first line in buffer[offset, offset + size) without its line break; next is set just
        /// past the break, or to 0 (and null returned) when there is none.
        /// </summary>
        public static byte[] GetLine(byte[] buffer, int offset, int size, ref int next)
        {
            next = 0;
            if (buffer == null) return null;
            int end = Math.Min(buffer.Length, offset + size);
            for (int i = offset; i < end; i++)
            {
                if (buffer[i] != '\n') continue;
                int len = i - offset;
                if (len > 0 && buffer[i - 1] == '\r') len--;
                byte[] line = new byte[len];
                Buffer.BlockCopy(buffer, offset, line, 0, len);
                next = i + 1;
                return line;
            }
            return null;
        }

        /// <summary>
        /// Checks an HTTP request line (METHOD SP target SP HTTP/x.y), with outer blanks trimmed
        /// from line; returns its length, or 0 when it is not a request line.
        /// </summary>
        public static int CheckHttpFirstLine(ref byte[] line)
        {
            if (line == null) return 0;
            string s = _latin1.GetString(line).Trim();
            if (s.Length < 14 || s.Length > RenveroSharedConstConfigure.MaxHttpFirstLineLength) return 0;
            int sp1 = s.IndexOf(' ');
            int sp2 = s.LastIndexOf(' ');
            if (sp1 < 1 || sp2 <= sp1 + 1) return 0;
            for (int i = 0; i < sp1; i++)
                if (s[i] < 'A' || s[i] > 'Z') return 0;
            for (int i = sp1 + 1; i < sp2; i++)
                if (s[i] <= ' ' || s[i] == 127) return 0;
            string proto = s.Substring(sp2 + 1);
            if (!proto.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) || proto.Length < 8) return 0;
            line = _latin1.GetBytes(s);
            return line.Length;
        }

        /// <summary>
        /// Header lines ("Name: value", up to a blank line or the end) into a collection; a line
        /// starting with a blank continues the value before it, and a line without ':' is skipped.
        /// </summary>
        public static NameValueCollection SplitHttpHeader(byte[] buffer, int offset)
        {
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (buffer == null) return headers;
            string lastKey = null;
            int pos = offset;
            while (pos < buffer.Length)
            {
                int next = 0;
                byte[] bline = GetLine(buffer, pos, buffer.Length - pos, ref next);
                if (bline == null)
                {
                    bline = new byte[buffer.Length - pos];
                    Buffer.BlockCopy(buffer, pos, bline, 0, bline.Length);
                    next = buffer.Length;
                }
                pos = next;
                if (bline.Length == 0) break;
                string line = _latin1.GetString(bline);
                if ((line[0] == ' ' || line[0] == '\t') && lastKey != null)
                {
                    string[] vs = headers.GetValues(lastKey);
                    headers.Remove(lastKey);
                    vs[vs.Length - 1] = vs[vs.Length - 1] + " " + line.Trim();
                    foreach (var v in vs) headers.Add(lastKey, v);
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon < 1) continue;
                lastKey = line.Substring(0, colon).Trim();
                headers.Add(lastKey, line.Substring(colon + 1).Trim());
            }
            return headers;
        }
    }
}
