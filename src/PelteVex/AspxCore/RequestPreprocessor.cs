/*
 * Reads an HTTP request head from a socket into a pooled buffer, then parses it into a RequestData
 * that is handed to the function set by Init. Process calls itself again after each receive: once
 * at least 17 bytes are buffered it asks GetHttpHeadSize for the head length, answers 400 if the
 * head is still incomplete at MAX_HTTP_HEAD_SIZE bytes, and otherwise waits for more data with a
 * 15-second limit. ProcessRequestData splits the request line into verb, URL, query and protocol,
 * copies the headers and any extra bytes as the body, normalizes the path with GetSafePath and
 * reads the Host header. Init must have run before the first request head is complete.
 */
using System;
using System.Linq;
using System.Text;
using AlmeLio.Sockets;
using SelvaBex;


namespace PelteVex.AspxCore
{
    /// <summary>
    /// 预先预处理请求数据类，用于判断请求头是否已经接收完成
    /// </summary>
    internal sealed class RequestPreprocessor
    {
        public static void Init(Action<RequestData> next)
        {
            NextProcessFunction = next;
        }

        /// <summary>
        /// 声明还没有收到结束符 CRLF CRLF 之前，所允许接收的最大字节数
        /// </summary>
		private const int MAX_HTTP_HEAD_SIZE = 15872;
        /// <summary>
        /// DataSize bytes have been received so far, of which the first HeadSize make up the head.
        /// </summary>
        private struct ReqData
        {
            public RenveroSocket Socket;
            public byte[] Buffer;
            public int DataSize;
            public int HeadSize;
        }

        /// <summary>
        /// Set by Init; ProcessRequestData calls it without a null check.
        /// </summary>
        private static Action<RequestData> NextProcessFunction;
        /// <summary>
        /// 接收数据直到请求首部完整，然后转后续流程
        /// </summary>
        /// <param name="sock"></param>
        /// <param name="reqbuf"></param>
        /// <param name="size"></param>
        public static async void Process(RenveroSocket sock, byte[] reqbuf, int size)
        {
            // A null buffer with size 0 gets a fresh pooled buffer; a null buffer with a positive
            // size is treated as a caller error and the socket is closed.
            if (null == reqbuf)
            {
                if (size > 0)
                {
                    Console.WriteLine("*** PelteVex.AspxCore.RequestRpeprocessor.Process发现问题：数据参数为null但长度参数大于0");
                    sock.Close();
                    return;
                }
                reqbuf = RequestBuffers.Alloc();
                size = 0;
            }

            // Below 17 bytes no head check is made and the method goes straight to receiving.
            if (size >= 17)
            {
                int hsize = RenveroFuncs.GetHttpHeadSize(reqbuf, size, false);
                // The buffer passes to ProcessRequestData, which frees it on every path that
                // returns normally.
                if (hsize > 0)
                {
                    ReqData reqdat = new ReqData { Buffer = reqbuf, DataSize = size, HeadSize = hsize, Socket = sock };
                    ProcessRequestData(reqdat);
                    return;
                }
                // Reached only when no head end was found; e.g. 15872 bytes without one are
                // rejected, while 15871 bytes wait for more data.
                if (size >= MAX_HTTP_HEAD_SIZE)
                {
                    Console.WriteLine("PelteVex Request数据预处理器：遇上没有双回车的超长数据");
                    if (false == sock.IsUnixSocket) Console.WriteLine("对端IP地址是：{0}", sock.RemoteAddrInfo.ToString());
                    RequestBuffers.Free(reqbuf);
                    await sock.SendAsync(AspHttpHandles.Error400, 30);
                    sock.Close();
                    return;
                }
            }
            // Receives into the unused tail of the buffer, from offset size up to reqbuf.Length,
            // with a 15-second limit.
            int nready = await sock.RecvAsync(reqbuf, size, reqbuf.Length - size, 15);
            // A result of 0 or less ends the connection; the message is printed only when some
            // bytes had already arrived, so connections that send nothing close quietly.
            if (nready < 1)
            {
                if (size != 0) Console.WriteLine("* PelteVex：Request预处理器: 获取远端数据失败, 之前已获取:{0}, 本次Recv返回值:{1}", size, nready);
                RequestBuffers.Free(reqbuf);
                sock.Close();
                return;
            }
            // Not awaited: the new call checks the grown buffer again, e.g. 10 bytes held plus 40
            // received give size 50.
            Process(sock, reqbuf, size + nready);
        }


        /// <summary>
        /// 传入新连接的情况，分配缓冲并转后续流程
        /// </summary>
        /// <param name="sck"></param>
        public static void Process(RenveroSocket sck)
        {
            byte[] nbuf = RequestBuffers.Alloc();
            Process(sck, nbuf, 0);
        }


        /// <summary>
        /// 处理已接收到完整的请求首部的请求
        /// </summary>
        /// <param name="reqdat"></param>
        private static void ProcessRequestData(ReqData reqdat)
        {
            var hs = reqdat.HeadSize;
            int line_start = 0;
            // line_start is later used as the start of the header block; a null line, a line_start
            // still at 0 or a failed CheckHttpFirstLine is answered with 400.
            var line = RenveroFuncs.GetLine(reqdat.Buffer, 0, hs, ref line_start);

            if (null == line || line_start == 0 || RenveroFuncs.CheckHttpFirstLine(ref line) == 0)
            {
                {
                    Console.WriteLine("PelteVex处理首行数据出错, 部分内容是：");
                    int showsize = Math.Min(hs, 50);
                    string tmpstr = Encoding.Default.GetString(reqdat.Buffer, 0, showsize);
                    Console.WriteLine(tmpstr);
                }
                RequestBuffers.Free(reqdat.Buffer);
                // The continuation marks any send fault as handled and closes the socket whether
                // or not the send succeeded.
                reqdat.Socket.SendAsync(AspHttpHandles.Error400, 30).ContinueWith(t =>
                {
                    if (t.IsFaulted && (null != t.Exception)) t.Exception.Handle(_ => true);
                    reqdat.Socket.Close();
                });
                return;
            };

            RequestData oreq = RequestData.GetOne();

            // Headers are copied out of the pooled buffer because that buffer is freed before
            // NextProcessFunction runs.
            byte[] tmpBuffer = new byte[hs - line_start];
            Buffer.BlockCopy(reqdat.Buffer, line_start, tmpBuffer, 0, tmpBuffer.Length);
            oreq.HttpHeader = RenveroFuncs.SplitHttpHeader(tmpBuffer, 0);

            // Bytes that arrived after the head become RequestBody; e.g. DataSize 600 with
            // HeadSize 520 gives an 80-byte body.
            if (hs < reqdat.DataSize)
            {
                byte[] t = new byte[reqdat.DataSize - hs];
                Buffer.BlockCopy(reqdat.Buffer, hs, t, 0, t.Length);
                oreq.RequestBody = t;
            }
            int sp1, sp2;
            // sp1 is the first space and sp2 the last, so a URL containing spaces stays whole:
            // "GET /a b HTTP/1.1" gives verb GET, URL "/a b" and protocol HTTP/1.1.
            SplitFirstLine(line, out sp1, out sp2);
            oreq.Verb = Encoding.ASCII.GetString(line, 0, sp1).ToUpper();
            oreq.HttpProtocol = Encoding.ASCII.GetString(line, sp2 + 1, line.Length - sp2 - 1).Trim().ToUpper();
            oreq.RawUrl = Encoding.ASCII.GetString(line, sp1 + 1, sp2 - sp1 - 1).Trim();
            int markptr = oreq.RawUrl.IndexOf('?');
            if (markptr == 0)
            {
                // 当成QueryString处理，即/?xxxx=xxx&yyyy=yyyy
                oreq.QueryString = oreq.RawUrl;
                oreq.RawUrl = "/";
            }
            else if (markptr > 0)
            {
                // 当成/name1?kind=abc&name=ddd处理
                string tmpUrl = oreq.RawUrl.Substring(0, markptr).Trim();
                string tmpQuery = oreq.RawUrl.Substring(markptr + 1);
                oreq.RawUrl = tmpUrl;
                oreq.QueryString = tmpQuery;
                if (!string.IsNullOrEmpty(oreq.QueryString)) oreq.QueryString = oreq.QueryString.Trim();
            }


            // PrimitiveUrlPath gets the normalized path, while RawUrl keeps the client's text
            // without the query.
            oreq.PrimitiveUrlPath = GetSafePath(oreq.RawUrl);
            var hostline = oreq.GetRequestHeaderValue("Host");
            if (!string.IsNullOrEmpty(hostline))
            {
                ParseHost(hostline, ref oreq.HostAddrOrDomain, ref oreq.HostPort);
            }
            else
            {
                oreq.HostAddrOrDomain = "localhost";
                oreq.HostPort = 80;
            }

            oreq.Socket = reqdat.Socket;
            RequestBuffers.Free(reqdat.Buffer);

            /* 继续后续流程 */
            NextProcessFunction(oreq);
        }

        // 遇到 ../ 就删上级目录只最终保留 / 
        private static string GetSafePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "/";
            // The trailing slash is noted before splitting so it can be restored; e.g.
            // "/a/./b/../c/" keeps segments a and c and returns "/a/c/".
            bool isDir = path.EndsWith("/");

            path = path.Replace("\\", "/");
            while ((path.IndexOf('\\') != -1))
                path = path.Replace('\\', '/');
            var strarr = path.Split(new char[] { '/' });

            string[] newarr = new string[strarr.Length];

            int cnt = 0;
            var len = strarr.Length;
            for (var i = 0; i < len; i++)
            {
                var tmp = strarr[i];

                if (string.IsNullOrEmpty(tmp) || tmp == ".")
                {
                    /* 本目录，什么都不要做 */
                }
                else if (tmp == ".." || tmp == "...")
                {
                    /* 表示上级目录, 直接删除最后元素即可 */
                    if (cnt > 0) cnt--;
                }
                else
                {
                    if (-1 != tmp.IndexOf("....")) return "/"; // 有四个连续的点是不对的
                    newarr[cnt] = tmp;
                    cnt++;
                }
            }  // for

            if (cnt == 0) return "/";
            string[] parts;
            // The empty first slot makes Join produce the leading slash, and for directories the
            // extra empty last slot produces the trailing one.
            if (isDir) parts = new string[cnt + 2];
            else parts = new string[cnt + 1];

            Array.Copy(newarr, 0, parts, 1, cnt);

            return string.Join("/", parts);
        }

        /// <summary>
        /// 解析请求的首行字符，分离出请求类型、请求路径
        /// </summary>
        /// <param name="bytLine">包含数据的数组,不能为null</param>
        /// <param name="sp1">本行第一个空格</param>
        /// <param name="sp2">本行最后一个空格</param>
        private static void SplitFirstLine(byte[] bytLine, out int sp1, out int sp2)
        {
            // Needs a space after index 0 and, scanning backward, another beyond sp1 + 1, so the
            // URL has at least one character; otherwise it throws, and ProcessRequestData does not
            // catch that.
            sp1 = sp2 = 0;
            for (var i = 0; i < bytLine.Length; i++)
            {
                if (32 == bytLine[i])
                {
                    sp1 = i;
                    break;
                }
            }
            if (sp1 == 0) throw new Exception("Http Frist Line Error.");

            for (int i = bytLine.Length - 1; i > sp1 + 1; i--)
            {
                if (32 == bytLine[i])
                {
                    sp2 = i;
                    break;
                }
            }

            if (sp2 == 0) throw new Exception("Http Frist Line Error.");
        }

        /// <summary>
        /// 解析形如 (Value|Value:Port) 的字符串
        /// </summary>
        /// <param name="hostLine"></param>
        /// <param name="hostDomain"></param>
        /// <param name="hostPort"></param>
        private static void ParseHost(string hostLine, ref string hostDomain, ref int hostPort)
        {
            if (!string.IsNullOrEmpty(hostLine)) hostLine = hostLine.Trim();
            if (string.IsNullOrEmpty(hostLine)) return;
            // Without a colon the port is set to 0, not 80; with one, arr[0] is the host and
            // arr[1] the port, which is left unchanged if empty or not a number, e.g. "host:8080"
            // gives 8080.
            if (-1 == hostLine.IndexOf(':'))
            {
                hostDomain = hostLine;
                hostPort = 0;
                return;
            }
            string[] arr = hostLine.Split(new char[] { ':' });
            hostDomain = arr[0].Trim();
            try
            {
                int port = 0;
                if ((arr[1].Trim() != "") && Int32.TryParse(arr[1].Trim(), out port)) hostPort = port;
            }
            catch { }
        }
    }
}
