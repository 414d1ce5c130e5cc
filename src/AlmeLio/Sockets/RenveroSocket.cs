/*
 * Wraps a raw socket descriptor, with an optional SslUnit and the local and remote addresses, as
 * one connection that tracks whether it is still connected. CreateSocket checks the descriptor.
 * The constructor fills in any address that was not supplied and, for non-Unix sockets with a
 * nonzero remote address, registers the connection in RenveroSocketConnCounter. RecvAsync,
 * SendAsync and SendFileAsync pass the work to RenveroSocketReader or RenveroSocketWriter with a
 * TaskCompletionSource, and a static callback completes it. Close and the finalizer both go
 * through DoClose, which hands the descriptor to SocketCloseHelper, removes the counter entry and
 * disposes the SSL unit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SelvaBex;

namespace AlmeLio.Sockets
{

    /// <summary>
    /// Jws服务器的Socket
    /// </summary>
    public sealed class RenveroSocket
    {

        public bool IsUnixSocket { get; }
        /// <summary>
        /// The comparand -10 never matches, so CompareExchange only reads _connected atomically;
        /// only the value 1 counts as connected.
        /// </summary>
        public bool IsConnected => Interlocked.CompareExchange(ref _connected,0,-10) == 1;
        public int SocketHandle => _socketHandle;
        public SslUnit Ssl => _ssl;

        public RenveroSocketAddrInfo RemoteAddrInfo => _remoteAddr;
        public RenveroSocketAddrInfo LocalAddrInfo => _localAddr;
        /// <summary>
        /// Holds the tag returned by RenveroSocketConnCounter.Add; it stays 0 when the connection
        /// was never registered, and DoClose then skips Del.
        /// </summary>
        private long _counterTag = 0;
        private int _connected = 0;
        private int _socketHandle = 0;
        private readonly SslUnit _ssl = null;
        /// <summary>
        /// Of these two flags, this class reads only _isWriting, in DoClose, to log a close that
        /// happens while a write is flagged.
        /// </summary>
        internal int _isReading = 0;
        internal int _isWriting = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly RenveroSocketAddrInfo _remoteAddr;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly RenveroSocketAddrInfo _localAddr;

        /// <summary>
        /// A Family of 0 means the address was not supplied, so it is looked up from the
        /// descriptor. A failed lookup throws, so no object is built and nothing is counted.
        /// </summary>
        private RenveroSocket(int sckfd,SslUnit ssl,RenveroSocketAddrInfo l_addr,RenveroSocketAddrInfo r_addr)
        {
            if(l_addr.Family == 0) {
                if(RenveroNetAddress.TryGetLocalNetAddress(sckfd,out l_addr,out var err2)) {
                    _localAddr = l_addr;
                }else {
                    Console.WriteLine("** RenveroSocket查找socket句柄对应的本地地址信息失败, Errno={0}",err2);
                    throw new Exception("RenveroSocket Error: Cann't read local ip address info.");
                }
            }else { _localAddr = l_addr; }
            if(r_addr.Family == 0) {
                if(RenveroNetAddress.TryGetRemoteNetAddress(sckfd,out r_addr,out var err2)) {
                    _remoteAddr = r_addr;
                }else {
                    Console.WriteLine("** RenveroSocket查找socket句柄对应的远程地址信息失败, Errno={0}",err2);
                    throw new Exception("RenveroSocket Error: Cann't read reomte ip address info.");
                }
            }else { _remoteAddr = r_addr; }
            _socketHandle = sckfd;
            _ssl = ssl;
            // r_addr holds the looked-up value here when the caller passed Family 0, because
            // TryGetRemoteNetAddress wrote to it through out.
            IsUnixSocket = r_addr.Family == UnixSocketApis.AF_UNIX;
            _connected = 1;
            // Registration happens only after both addresses resolved. A Unix socket or a remote
            // Address_In of 0 leaves _counterTag at 0.
            if(!IsUnixSocket && RemoteAddrInfo.Address_In != 0)
                _counterTag = RenveroSocketConnCounter.Add(RemoteAddrInfo.Address_In);
        }

        /// <summary>
        /// Any exception from DoClose is swallowed here, because an exception that escapes a
        /// finalizer ends the process.
        /// </summary>
        ~RenveroSocket()
        {
            if(SocketHandle != 0) {
                try { DoClose(); } catch(Exception) { }
            }
        }

        public static RenveroSocket CreateSocket(int sckfd,RenveroSocketAddrInfo localAddr,RenveroSocketAddrInfo remoteAddr)
         => CreateSocket(sckfd,null,localAddr,remoteAddr);

        public static RenveroSocket CreateSocket(int sckfd,SslUnit ssl,
            RenveroSocketAddrInfo localAddr,RenveroSocketAddrInfo remoteAddr)
        {
            // Descriptors of 0 or below are refused; 0 is also the value _socketHandle takes once
            // the socket is closed.
            if(sckfd < 1) throw new Exception(
                string.Format("RenveroSocket: Create Socket failure:The socket handle illegal (socket fd={0})",sckfd));
            return new RenveroSocket(sckfd,ssl,localAddr,remoteAddr);
        }

        /// <summary>
        /// Marks disconnected without releasing the handle. A later DoClose then reports normal as
        /// true.
        /// </summary>
        public void SetDisconnectState()
        {
            Interlocked.Exchange(ref _connected,0);
        }

        private void DoClose()
        {
            // normal is true when the connection was already marked disconnected before closing.
            // Swapping the handle to 0 makes the rest run at most once across Close and the
            // finalizer.
            bool normal = Interlocked.Exchange(ref _connected,0) == 0;
            var handle = Interlocked.Exchange(ref _socketHandle,0);
            if(handle == 0) return;
            if(_isWriting != 0)
                Console.WriteLine("* DEBUG: RenveroSocket.Close: Writing, Socket Connect:{0}, SSL:{1}", IsConnected,_ssl != null);
            // The tag is swapped to 0 so the counter entry is removed at most once.
            var tag = Interlocked.Exchange(ref _counterTag,0);
            // normal is passed on, so SocketCloseHelper learns whether SetDisconnectState ran
            // before the close.
            SocketCloseHelper.Add(handle,normal,IsUnixSocket);
            if(tag != 0) RenveroSocketConnCounter.Del(tag);
            if(_ssl != null) _ssl.Dispose();
        }

        /// <summary>
        /// 关闭当前连接
        /// </summary>
        public void Close()
        {
            try {
                DoClose();
            }catch(Exception err) {
                string s = "* DEBUG: RenveroSocket.DoClose() Error:\n" + err.ToString();
                Console.WriteLine(s);
            }
        }

        #region 发送与接收数据的异步方法

        /// <summary>
        /// 非阻塞的异步接收数据的方法
        /// </summary>
        /// <param name="buffer">用于存储接收数据的缓冲区</param>
        /// <param name="timeout_sec">超时时间(秒)</param>
        /// <returns>返回接收数据的长度</returns>
        public Task<int> RecvAsync(byte[] buffer,uint timeout_sec = 30)
         => RecvAsync(buffer,0,buffer.Length,timeout_sec);

        /// <summary>
        /// 非阻塞的异步接收数据的方法
        /// </summary>
        /// <param name="array">用于存储接收数据的缓冲区</param>
        /// <param name="offset">缓冲区偏移位置</param>
        /// <param name="size">接收数据尺寸</param>
        /// <param name="timeout_sec">超时时间(秒)</param>
        /// <returns>返回接收数据的长度</returns>
        public Task<int> RecvAsync(byte[] array,int offset,int size,uint timeout_sec = 30)
        {
            // A closed or disconnected socket yields -1 at once, without calling the reader.
            if(SocketHandle == 0 || !IsConnected) return Task.FromResult(-1);
            var tcs = new TaskCompletionSource<int>();
            try {
                // The result comes through NonblockRecvComplete. If starting the read throws,
                // the task resolves to -1.
                RenveroSocketReader.ReadNonblock(this,array,offset,size,tcs,NonblockRecvComplete,timeout_sec);
            }catch(Exception ex) {
                tcs.SetResult(-1);
                Console.WriteLine("AlmeLio.Sockets.RenveroSocket.RecvAsync(...)：Call ReadNonbloak error:");
                Console.WriteLine(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// 无阻塞读取的回调方法
        /// </summary>
        /// <param name="_socket">连接</param>
        /// <param name="_n">长度</param>
        /// <param name="_tcs">数据</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void NonblockRecvComplete(RenveroSocket _socket,int _n,object _tcs)
          => (_tcs as TaskCompletionSource<int>).SetResult(_n);

        /// <summary>
        /// Socket服务器异步非阻塞发送的方法
        /// </summary>
        /// <param name="buffer">发送数据的缓冲区</param>
        /// <param name="timeout_sec">超时时间(秒)</param>
        /// <returns>返回发送数据是否成功</returns>
        public Task<bool> SendAsync(byte[] buffer,uint timeout_sec = 30)
         => SendAsync(buffer,0,buffer.Length,timeout_sec);

        /// <summary>
        /// 异步非阻塞发送的方法
        /// </summary>
        /// <param name="buffer">发送数据的缓冲区</param>
        /// <param name="offset">发送数据在缓冲区的偏移位置</param>
        /// <param name="size">发送数据的长度</param>
        /// <param name="timeout_sec">超时时间(秒)</param>
        /// <returns>返回发送数据是否成功</returns>
        public Task<bool> SendAsync(byte[] buffer,long offset,long size,uint timeout_sec = 30)
        {
            // As with RecvAsync, a closed socket gives false without touching the writer.
            if(SocketHandle == 0 || !IsConnected) return Task.FromResult(false);
            var tcs = new TaskCompletionSource<bool>();
            try {
                RenveroSocketWriter.WriteNonblock(this,buffer,offset,size,tcs,NonblockSendComplete,timeout_sec);
            }catch(Exception ex) {
                tcs.SetResult(false);
                Console.WriteLine("AlmeLio.Sockets.RenveroSocket.SendAsync(...)：Call WriteNonbloak error:");
                Console.WriteLine(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// 无阻塞写入的回调方法
        /// </summary>
        /// <param name="_socket">连接</param>
        /// <param name="_tcs">数据</param>
        /// <param name="_err">错误</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void NonblockSendComplete(RenveroSocket _socket,object _tcs,bool _err)
          => (_tcs as TaskCompletionSource<bool>).SetResult(!_err);

        /// <summary>
        /// 异步非阻塞发送文件到连接的方法
        /// </summary>
        /// <param name="filename">文件名称</param>
        /// <param name="offset">文件偏移量</param>
        /// <param name="length">发送长度</param>
        /// <param name="timeout_sec">超时时间(秒)</param>
        /// <returns>返回发送是否成功</returns>
        public Task<bool> SendFileAsync(string filename,long offset,long length,uint timeout_sec = 30)
        {
            if(SocketHandle == 0 || !IsConnected) return Task.FromResult(false);
            // The file descriptor opened here belongs to this call. If the open fails, no task
            // source is created and the result is false.
            var rfd = Libc.Open(filename,OpenFlags.O_RDONLY);
            if(rfd == -1) {
                Libc.GetLastError();
                return Task.FromResult(false);
            }
            var tcs = new TaskCompletionSource<bool>();
            // The continuation is attached before the write starts, so the descriptor is closed
            // however the task finishes, including when WriteNonblock throws and the catch sets
            // false.
            tcs.Task.ContinueWith((t,_fd)=>{
                int x = (int)_fd;
                if(x > 0) Libc.Close(x);
            },rfd);
            try {
                // A null buffer with offset 0 and size 0 sends from the file descriptor instead,
                // over the file range given by offset and length.
                RenveroSocketWriter.WriteNonblock(this,null,0,0,rfd,offset,length,tcs,(s,_t,_e)=>{
                    (_t as TaskCompletionSource<bool>).SetResult(!_e);
                },timeout_sec);
            }catch(Exception) { tcs.SetResult(false); }
            return tcs.Task;
        }
        #endregion

    }

}
