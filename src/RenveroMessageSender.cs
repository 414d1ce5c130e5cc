/*
 * Sends log records and a process cleanup request as datagrams over local Unix sockets. The static
 * constructor turns the two configured socket paths into sockaddr_un byte arrays. Each instance
 * opens one datagram socket that all of its sends share and that the finalizer shuts down and
 * closes. WriteSiteLog and WriteSystemLog build a four-byte header followed by the payload, send
 * it to the log server, and skip all writes for a minute after a failed send. CleanMe sends an
 * ASCII text command to the message server.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.Web;
using System.Security.Cryptography;
using System.Globalization;
using SelvaBex;

internal class RenveroMessageSender
{
    private static readonly byte[] _logServerAddress;
    private static readonly byte[] _msgServerAddress;

    /// <summary>
    /// The addresses are built once and reused by every instance; fixed statements pin them for
    /// each sendto.
    /// </summary>
    static RenveroMessageSender()
    {
        _logServerAddress = SelvaBex.UnixSocketApis.CreateSockaddr_un(RenveroSharedConstConfigure.RenveroLogServerSocketAddress);
        _msgServerAddress = SelvaBex.UnixSocketApis.CreateSockaddr_un(RenveroSharedConstConfigure.RenveroMsgServerSocketAddress);
    }

    private static long NowTimeMsec
    {
        get
        {
            return SelvaBex.RenveroFuncs.NowTimeMsecUtc;
        }
    }
    private long _lastWriteLogErrTime = 0;
    private int _socketFd;

    /// <summary>
    /// Releases the socket when the descriptor is nonzero; resetting it to 0 makes the log methods
    /// return early.
    /// </summary>
    ~RenveroMessageSender()
    {
        if (_socketFd != 0)
        {
            SelvaBex.UnixSocketApis.shutdown(_socketFd, SelvaBex.SocketShutdown.Both);
            SelvaBex.Libc.Close(_socketFd);
            _socketFd = 0;
        }
    }
    public RenveroMessageSender()
    {
        // Each instance gets its own datagram socket, and the send and receive timeouts of 1500
        // bound how long a sendto can block.
        _socketFd = SelvaBex.UnixSocketApis.socket(SelvaBex.UnixSocketApis.AF_LOCAL, SelvaBex.UnixSocketApis.SOCK_DGRAM, 0);
        SelvaBex.UnixSocketApis.SetSendTimeout(_socketFd, 1500);
        SelvaBex.UnixSocketApis.SetRecvTimeout(_socketFd, 1500);
    }

    //消息格式                     
    //[00]   消息类型 
    //[01]   网站名长度
    //[02-03]长度

    //App{name}消息
    public void WriteSiteLog(string webSiteName, byte[] msg, ushort size)
    {
        if (_socketFd == 0) return;
        // After a failed send, writes are dropped for 60 000 ms; once that window has passed, the
        // error time is reset to 0 so later calls are not held back by it.
        if ((NowTimeMsec - _lastWriteLogErrTime) < 60 * 1000) return;
        _lastWriteLogErrTime = 0;

        if (msg == null || size < 1) return;
        if (String.IsNullOrEmpty(webSiteName)) return;
        // Clamping size to the array length keeps BlockCopy from reading past the end of msg.
        if (size > msg.Length) size = (ushort)msg.Length;

        byte[] siteNameBytes = System.Text.Encoding.Default.GetBytes(webSiteName);
        // The name length must fit in the single byte at buf[1], so names longer than 255 bytes
        // are cut to 255.
        if (siteNameBytes.Length > 255) Array.Resize(ref siteNameBytes, 255);
        byte[] buf = new byte[siteNameBytes.Length + size + 4];
        buf[0] = (byte)2;
        buf[1] = (byte)(siteNameBytes.Length);
        // The payload length goes into buf[2] and buf[3] high byte first, so a size of 300 is
        // written as 0x01, 0x2C.
        buf[2] = (byte)((size >> 8) & 0xff);
        buf[3] = (byte)(size & 0xff);
        int pos = 4;
        Buffer.BlockCopy(siteNameBytes, 0, buf, pos, siteNameBytes.Length);
        pos += siteNameBytes.Length;
        Buffer.BlockCopy(msg, 0, buf, pos, size);

        try
        {
            // Locking the instance serializes sendto calls from different threads on the shared
            // descriptor.
            lock (this)
            {
                unsafe
                {
                    fixed (byte* src = _logServerAddress, msgBuf = buf)
                    {
                        SelvaBex.UnixSocketApis.sendto(_socketFd, msgBuf, buf.Length, SelvaBex.UnixSocketApis.MSG_NOSIGNAL, src, _logServerAddress.Length);
                    }
                }//end of unsafe
            }//end of lock
        }
        catch
        {
            _lastWriteLogErrTime = NowTimeMsec;
            Console.WriteLine("RenveroMessageSender: Write site log error. site name:" + webSiteName);
        }
    }

    //Renvero Runtime System Message
    public void WriteSystemLog(string msg)
    {
        if (_socketFd == 0) return;
        if ((NowTimeMsec - _lastWriteLogErrTime) < 60 * 1000) return;
        _lastWriteLogErrTime = 0;

        if (String.IsNullOrEmpty(msg)) return;
        byte[] msgBytes = System.Text.Encoding.Default.GetBytes(msg);
        // The cast keeps only the low 16 bits, so a message of 70 000 bytes is sent as its first 4
        // 464 bytes.
        ushort sizeOfMsg = (ushort)msgBytes.Length;
        byte[] buf = new byte[sizeOfMsg + 4];
        // Type 1 with a zero name length marks a system record, as opposed to type 2 with a site
        // name in WriteSiteLog.
        buf[0] = (byte)1;
        buf[1] = (byte)0;
        buf[2] = (byte)((sizeOfMsg >> 8) & 0xff);
        buf[3] = (byte)(sizeOfMsg & 0xff);
        Buffer.BlockCopy(msgBytes, 0, buf, 4, sizeOfMsg);

        try
        {
            lock (this)
            {
                unsafe
                {
                    fixed (byte* dst = _logServerAddress, msgBuf = buf)
                    {
                        SelvaBex.UnixSocketApis.sendto(_socketFd, msgBuf, buf.Length, SelvaBex.UnixSocketApis.MSG_NOSIGNAL, dst, _logServerAddress.Length);
                    }
                }
            }
        }
        catch (Exception err)
        {
            _lastWriteLogErrTime = NowTimeMsec;
            Console.WriteLine("RenveroMessageSender: Write syslong error:{0}{1}", Environment.NewLine, err.ToString());
        }
    }

    public void CleanMe()
    {
        // The text takes the form kill:pid:pid with this process's id, for example kill:1234:1234,
        // and is sent without checking the descriptor or the error window.
        int pid = SelvaBex.Libc.GetPid();
        string msg = string.Format(CultureInfo.InvariantCulture, "kill:{0}:{1}", pid, pid);
        byte[] databuf = System.Text.Encoding.ASCII.GetBytes(msg);
        try
        {
            unsafe
            {
                fixed (byte* msgDataptr = databuf, dstPtr = _msgServerAddress)
                {
                    SelvaBex.UnixSocketApis.sendto(_socketFd, msgDataptr, databuf.Length, SelvaBex.UnixSocketApis.MSG_NOSIGNAL, dstPtr, _msgServerAddress.Length);
                }
            }
        }
        catch (Exception err)
        {
            Console.WriteLine("Send clear info error: {0}{1}", Environment.NewLine, err);
        }
    }

}//end
