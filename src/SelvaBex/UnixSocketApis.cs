/*
 * Wraps libc socket, sendfile and I/O calls through P/Invoke and adds helpers that build socket
 * address buffers, connect, send, wait and set options on plain int descriptors. All protocol and
 * option constants are read once from the OS table when the type is initialized. The static
 * constructor then binds a throwaway datagram socket to learn which Unix-domain address layout the
 * kernel accepts, stores the answer in SocketUnixAddressType for CreateSockaddr_un and
 * SizeOf_sockaddr_un, and on non-Linux systems points FuncSendFile at the BSD-style sendfile.
 * Every send() call here passes MSG_DONTWAIT|MSG_NOSIGNAL, so a single call never waits; the
 * blocking helpers add waiting with poll.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Runtime.CompilerServices;

namespace SelvaBex {
	[SuppressUnmanagedCodeSecurity]
	public sealed partial class UnixSocketApis {
		/// <summary>
		/// Library name handed to DllImport; every entry point below is resolved from it by the
		/// runtime loader.
		/// </summary>
		private const string LIBC = "libc";

        #region OS 相关基本信息
        /// <summary>
        /// Platform constant table; each readonly field below copies one value from it during type
        /// initialization, before the static constructor body runs.
        /// </summary>
        private static readonly Defs OS = OsDefs.Defs;
        /// <summary>
        /// Unix domain socket
        /// </summary>
        static readonly public ushort AF_UNIX = (ushort)OS.AF_UNIX_VALUE;
        /// <summary>
        /// UNIX socket
        /// </summary>
        static readonly public ushort AF_LOCAL = (ushort)OS.AF_LOCAL_VALUE;
        /// <summary>
        /// Internet IP Protocol
        /// </summary>
        static readonly public ushort AF_INET = (ushort)OS.AF_INET_VALUE;
        // IPv6
        static readonly public ushort AF_INET_V6 = (ushort)OS.AF_INET6_VALUE;

        /// <summary>
        /// Fixed errno numbers, not taken from the OS table like the values around them; the send
        /// and wait helpers cast these to Errno and compare them with what GetLastError returns.
        /// </summary>
        public const int EINTR = 4;
        public const int ENOENT = 2;
        public const int EAGAIN = 11;

        /// <summary>
        /// Ancillary-message type codes, fixed numbers rather than OS table lookups.
        /// </summary>
        public const int SCM_CREDS = 0x03;
        public const int SCM_RIGHTS = 0x01;
        /// <summary>
        /// stream (connection) socket
        /// </summary>
        static readonly public ushort SOCK_STREAM = (ushort)OS.SOCK_STREAM_VALUE;
        /// <summary>
        /// datagram (conn.less) socket
        /// </summary>
        static readonly public ushort SOCK_DGRAM = (ushort)OS.SOCK_DGRAM_VALUE;
        /// <summary>
        /// dummy for IP
        /// </summary>
        static readonly public ushort IPPROTO_IP = (ushort)OS.IPPROTO_IP_VALUE;
        /// <summary>
        /// Private because only SetCork and GetCork use it, as the option level for TCP_CORK.
        /// </summary>
        static readonly private ushort SOL_TCP = (ushort)OS.SOL_TCP_VALUE;
        /// <summary>
        /// tcp
        /// </summary>
        static readonly public ushort IPPROTO_TCP = (ushort)OS.IPPROTO_TCP_VALUE;
        static readonly public ushort IPPROTO_UDP = (ushort)OS.IPPROTO_UDP_VALUE;
        /// <summary>
        /// IP6 DG socket
        /// </summary>
        static readonly public int IPPROTO_IPV6 = (ushort)OS.IPPROTO_IPV6_VALUE;

        /// <summary>
        /// Don't allow IPv4 connections on ipv6 socket
        /// </summary>
        static readonly public int IPV6_V6ONLY = OS.IPV6_V6ONLY_VALUE;

        /// <summary>
        ///  don't delay send to coalesce packets
        /// </summary>
        static readonly public int TCP_NODELAY = OS.TCP_NODELAY_VALUE;
        static readonly public int TCP_CORK = OS.TCP_CORK_VALUE;
        /// <summary>
        /// Delay accepting connections without (valid) data received
        /// </summary>
        static readonly public int TCP_DEFER_ACCEPT = OS.TCP_DEFER_ACCEPT_VALUE;

        /// <summary>
        /// process out-of-band data
        /// </summary>
        static readonly public int MSG_OOB = OS.MSG_OOB_VALUE;
        /// <summary>
        ///  peek at incoming message
        /// </summary>
        static readonly public int MSG_PEEK = OS.MSG_PEEK_VALUE;
        static readonly public int MSG_WAITALL = OS.MSG_WAITALL_VALUE;
        static readonly public int MSG_DONTWAIT = OS.MSG_DONTWAIT_VALUE;
        static readonly public int MSG_NOSIGNAL = OS.MSG_NOSIGNAL_VALUE;

        /// <summary>
        /// non blocking operation
        /// </summary>
        static readonly public ushort O_NONBLOCK = (ushort)OS.O_NONBLOCK_VALUE;

        static readonly public int SO_SNDBUF = OS.SO_SNDBUF_VALUE;
        static readonly public int SO_RCVBUF = OS.SO_RCVBUF_VALUE;
        static readonly public int SO_REUSEADDR = OS.SO_REUSEADDR_VALUE;
        static readonly public int SO_SNDTIMEO = OS.SO_SNDTIMEO_VALUE;
        static readonly public int SO_RCVTIMEO = OS.SO_RCVTIMEO_VALUE;
        static readonly public int SO_LINGER = OS.SO_LINGER_VALUE;
        static readonly public int SO_ERROR = OS.SO_ERROR_VALUE;
        static readonly public ushort SOL_SOCKET = (ushort)OS.SOL_SOCKET_VALUE;

        #endregion

        /// <summary>
        /// Flags for SocketReadable's one-byte probe: look without consuming, return at once
        /// instead of waiting, and raise no SIGPIPE.
        /// </summary>
        static private readonly int _PEEK_FLAGS = (MSG_NOSIGNAL | MSG_DONTWAIT | MSG_PEEK);

        /// <summary>
        /// 0 when the probe bind in CheckAddressUnType succeeded, 1 otherwise; it chooses both the
        /// sockaddr_un size and the byte that carries the address family.
        /// </summary>
        static readonly public int SocketUnixAddressType;


		#region platform invoke

		/// <summary>
		/// Every import sets SetLastError so the errno of a failed call can be read afterwards
		/// through the GetLastError helpers.
		/// </summary>
		[DllImport(LIBC, SetLastError=true, EntryPoint="socket")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int socket(int domain,int type,int protocol);
        [DllImport(LIBC,SetLastError=true,EntryPoint="connect")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int connect(int sockfd,byte[] servAddr,uint addrlen);
		
		/// <summary>
		/// Two bind overloads share one entry point: a managed byte array, marshalled as a pointer
		/// to its data, or a raw pointer for memory the caller has already pinned.
		/// </summary>
		[DllImport(LIBC, SetLastError = true, EntryPoint = "bind")]
        [SuppressUnmanagedCodeSecurity]
		public static extern int bind(int sockfd, byte[] myAddr, uint addrlen);
		[DllImport(LIBC, SetLastError = true, EntryPoint = "bind")]
        [SuppressUnmanagedCodeSecurity]
		unsafe public static extern int bind(int sockfd, void* myAddr, uint addrlen);

		[DllImport (LIBC, SetLastError = true, EntryPoint = "listen")]
        [SuppressUnmanagedCodeSecurity]
		public static extern int listen (int sockfd, int backlog);
		/// <summary>
		/// Overloads of accept differ only in the address pointer type; pass null pointers if the
		/// peer address is not needed.
		/// </summary>
		[DllImport(LIBC, SetLastError = true, EntryPoint = "accept")]  // accept unix-domain-socket
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
		unsafe public static extern int Accept(int sockfd,void* addr,int* addrlen);
        [DllImportAttribute(LIBC, EntryPoint = "accept", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int Accept(int sockfd, sockaddr_in* addr, int* addrlen);

        [DllImportAttribute(LIBC, EntryPoint = "getsockopt", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int getsockopt(int s, int level, int optname, void* optval, int* optlen);
        [DllImportAttribute(LIBC, EntryPoint = "setsockopt", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int setsockopt(int s, int level, int optname, void* optval, int optlen);

        [DllImportAttribute(LIBC, EntryPoint = "recvmsg", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int recvmsg(int s, msghdr* msg, int flags);
        [DllImportAttribute(LIBC, EntryPoint = "sendmsg", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int sendmsg(int s, msghdr* msg, int flags);

        [DllImport(LIBC, EntryPoint = "writev", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int writev(int fd, void* lpArrayIov, int iovCount);

        /// <summary>
        /// Returns ssize_t, so IntPtr keeps the full width of the byte count on 64-bit.
        /// </summary>
        [DllImportAttribute(LIBC, EntryPoint = "pwritev", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern IntPtr pwritev(int fd, iovec* iov, int iovcnt, IntPtr offset);

        [DllImportAttribute(LIBC, EntryPoint = "getpeername", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int getpeername(int sockfd, IntPtr peerAddr, ref int addrlen);
        [DllImportAttribute(LIBC, EntryPoint = "getsockname", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int getsockname(int sockfd, IntPtr localAddr, ref int addrLen);

        /// <summary>
        /// Length is IntPtr to match size_t; the helpers below cast a long or int to it.
        /// </summary>
        [DllImport("libc", SetLastError = true, EntryPoint = "recv")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int recv(int sockfd, byte* buffer, IntPtr len, int flags);
        [DllImportAttribute(LIBC, EntryPoint = "send", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int send(int s, byte* buffer, IntPtr len, int flags);
        /// <summary>
        /// Linux   sendfile
        /// </summary>
        /// <param name="socketfd"></param>
        /// <param name="filefd"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        [DllImportAttribute(LIBC, EntryPoint = "sendfile", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        static private extern IntPtr SendFile_linux(int socketfd, int filefd, ref long offset, UIntPtr size);
        /// <summary>
        /// //Unix,FreeBSD sendfile
        /// </summary>
        /// <param name="filefd"></param>
        /// <param name="socketfd"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="sfhdtr"></param>
        /// <param name="sbytes"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        [DllImportAttribute(LIBC, EntryPoint = "sendfile", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        static unsafe extern private long sendfile_freebsd(int filefd, int socketfd, long offset, UIntPtr size, void* sfhdtr, long* sbytes, int flags);

        [DllImport(LIBC, SetLastError = true, EntryPoint = "sendto")]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int sendto(int sock, byte* buf, int len, int flags, byte* toAddr, int toAddrLen);
        [DllImportAttribute(LIBC, EntryPoint = "recvfrom", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int recvfrom(int sock, byte* buf, int len, int flags, byte* fromAddr, ref int fromAddrLen);
        [DllImportAttribute(LIBC, EntryPoint = "shutdown", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int shutdown(int sockfd, SocketShutdown how);

        [DllImportAttribute(LIBC, EntryPoint = "ioctl", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern int ioctl(int fd, int cmd, void* v);
        [DllImportAttribute(LIBC, EntryPoint = "open", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int open(string pathname, int flags, int mode);
        [DllImportAttribute(LIBC, EntryPoint = "read", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern IntPtr read(int fileDescriptor, void* buf, IntPtr count);
        [DllImportAttribute(LIBC, EntryPoint = "write", SetLastError = true)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        unsafe public static extern IntPtr write(int fileDescriptor, void* buf, IntPtr count);

        /// <summary>
        /// The kernel fills both elements of sv with the two connected descriptors.
        /// </summary>
        [DllImportAttribute(LIBC, EntryPoint = "socketpair", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int socketpair(int d, int type, int protocol, [MarshalAsAttribute(UnmanagedType.LPArray)]
        int[] sv);

		#endregion
		
		/// <summary>
		/// Field initializers, including every constant above and FuncSendFile, have already run
		/// when this body starts, so the probe can use AF_UNIX and the assignment here overrides
		/// the Linux default.
		/// </summary>
		static UnixSocketApis() {
            SocketUnixAddressType = CheckAddressUnType();
            if (!RenveroFuncs.IsLinux) {
                FuncSendFile = InternalSendFileUnix;
            }
        }

        /// <summary>
        /// Probes which sockaddr_un layout bind accepts: AF_UNIX written as a native ushort in
        /// bytes 0-1, then a zero byte at offset 2 and a random /tmp path starting at offset 3.
        /// Returns 0 if that bind succeeds and 1 if it fails; the socket is closed either way.
        /// </summary>
        unsafe static private int CheckAddressUnType() {
            string strTmpFilePath =  "/tmp/" + Guid.NewGuid().ToString("N");
            byte[] pathBuf = Encoding.ASCII.GetBytes(strTmpFilePath);

            int socket = UnixSocketApis.socket(AF_UNIX, SOCK_DGRAM, IPPROTO_IP);

            // 110 bytes, the size SizeOf_sockaddr_un reports for layout 0; the 32-character GUID
            // path plus "/tmp/" fits well inside it.
            byte[] buffer = new byte[110];
            fixed(byte* ptrB = buffer) {
                *(ushort*)ptrB = (ushort)UnixSocketApis.AF_UNIX;
            }
            
            System.Buffer.BlockCopy(pathBuf, 0, buffer, 3, pathBuf.Length);
            // The path field therefore begins with a NUL byte, which on Linux makes the name
            // abstract rather than a filesystem entry.
            buffer[2] = 0;
            
            int bindResult = UnixSocketApis.bind(socket, buffer , 110);

            Libc.Close(socket);
            
            if (bindResult == -1)
                RenveroFuncs.GetLastError();
            
            return bindResult == 0 ? 0 : 1;
        }

		/// <summary>
		/// Same as ntohl, since swapping four bytes is its own inverse.
		/// </summary>
		static public uint htonl(uint haddr) {
            return UnixSocketApis.ntohl(haddr);
		}

		/// <summary>
		/// Reverses the four bytes on every call, whatever the host byte order. Example: 0x11223344
		/// gives 0x11 + 0x2200 + 0x330000 + 0x44000000 = 0x44332211.
		/// </summary>
		static public uint ntohl(uint i) {
            var res = i >> 24;
			res += (i >> 8) & 0xFF00U;
			res += (i & 0xFF00U) << 8;
			res += (i & 0xFFU) << 24;
			return res;
		}


        /// <summary>
        /// Same as ntohs, since swapping two bytes is its own inverse.
        /// </summary>
        static public ushort htons(ushort i) {
            return UnixSocketApis.ntohs(i);
        }

        /// <summary>
        /// Swaps the two bytes unconditionally; port 8080 (0x1F90) becomes 0x901F.
        /// </summary>
        static public ushort ntohs(ushort i) {
            return (ushort)((i >> 8) + ((i&0xFFU) << 8));
        }


        /// <summary>
        /// 2 family + 2 port + 4 address + 8 padding bytes, matching the sockaddr_in struct below
        /// and the buffers made by CreateSockaddr_In.
        /// </summary>
        static public int SizeOf_sockaddr_in {
            get {
                return 16;
            }
        }

		static public int SizeOf_sockaddr_un {
            // 00 00 样式
            get {
                // Layout 0 (probe bind succeeded) uses 110 bytes, layout 1 uses 106;
                // CreateSockaddr_un sizes its buffer and its path limit from this.
                return SocketUnixAddressType == 0 ? 110 : 106;
            }
		}


        /// <summary>
        ///   Unix Domain Socket Sockaddr Struct
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static public byte[] CreateSockaddr_un(string path) {
            // Upper bound of the buffer; a filesystem path keeps this full size with zero padding
            // after the path bytes.
            int addrSize = SizeOf_sockaddr_un;
            
            byte[] arrPath = Encoding.ASCII.GetBytes(path);
            // Reserves two bytes for the family and one for a terminating NUL. With the 110-byte
            // layout, a path of 107 ASCII bytes or more throws.
            if (arrPath.Length >= (addrSize - 3)) throw new Exception("Unix Domain Socket Path Too Long.");
           
            // 是linux abstract域
            if (arrPath[0] == '@')
                addrSize = arrPath.Length + 2;

            byte[] sockAddrBuf = new byte[addrSize];

            // 前面是域类型，Unix 都是 AF_UNIX
            if (SocketUnixAddressType == 0) {
                sockAddrBuf[0] = (byte)AF_UNIX;
                sockAddrBuf[1] = 0;
            } else {
                sockAddrBuf[0] = 0;
                sockAddrBuf[1] = (byte)AF_UNIX;
            }
            
            
            // 他的第一个字符是 '@' ，替换成 C中的 '\0' linux域
            if (arrPath[0] == '@')
                arrPath[0] = 0;

            // The path always starts at offset 2, after the family bytes.
            System.Buffer.BlockCopy(arrPath, 0, sockAddrBuf, 2, arrPath.Length);
            return sockAddrBuf;

        }


        /// <summary>
        /// 非阻塞方式unix socket connect,成功返回socket句柄。
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        static public int ConnectStreamUnixSocket(byte[] addr) {
            // A descriptor below 3 is treated as failure; that covers -1 and also rejects 0-2, the
            // standard input, output and error slots.
            int sock = UnixSocketApis.socket(AF_UNIX, SOCK_STREAM, IPPROTO_IP);
            if (sock < 3) throw new Exception("Error to create unix socket file descriptor.");

            int nres = 0;

            // EINTR restarts the connect; EISCONN means the socket is already connected and is
            // treated as success. Any other errno closes the socket and throws.
            while ((nres = UnixSocketApis.connect(sock, addr, (uint)addr.Length)) == -1) {
                Errno lastErr = RenveroFuncs.GetLastError();
                

                if (lastErr == Errno.EINTR) {
                    continue;
                } else if (lastErr == Errno.EISCONN) {
                    break;
                }

                Libc.Close(sock);

                // Debug: 
                int len = addr.Length;
                // Only for the message: a leading NUL in the address is shown as '@'; the caller's
                // array is left as it is.
                string strAdd = Encoding.ASCII.GetString(addr, 2, len -2);
                // Builds text for the message only; the caller's array is not changed.
                if (addr[2] == 0)
                    strAdd = "@" + strAdd.Substring(1);
                System.Console.WriteLine("* UnixSocketApi.ConnectStreamUnixSocket() Call connect func error. errno:{0}", lastErr);
                System.Console.WriteLine("      The unix domain socket path is '{0}'", strAdd);
                string strErrInfo = string.Format("Can't connection unix domain socket. errno:{0}, Path:{1}", lastErr, strAdd);

				throw new Exception(strErrInfo);
			}

            return sock;
        }


        /// <summary>
        /// Resolves the name to an address already in network order and builds the 16-byte buffer
        /// with the overload below.
        /// </summary>
        static public byte[] CreateSockaddr_In(string strIpAddr, ushort port) {
            uint ip = GetIpAddrByName(strIpAddr).Address_In;
            return CreateSockaddr_In(ip, port);
        }
        /// <summary>
        /// Family is written in host order as sa_family expects, the port is byte-swapped by htons,
        /// and naddr is stored unchanged, so it must already be in network order.
        /// </summary>
        unsafe static public byte[] CreateSockaddr_In(uint naddr, ushort port) {
            byte[] binAddr = new byte[16];
            fixed (byte* ptrAddr = binAddr) {
                *(ushort*)ptrAddr = (ushort)OsDefs.Defs.AF_INET_VALUE;
                *(ushort*)(ptrAddr + 2) = UnixSocketApis.htons(port);
                *(int*)(ptrAddr + 4) = (int)naddr;
            }
            return binAddr;
        }

        /// <summary>
        /// 非阻塞方式连接到ipaddr。[interruptfree]
        /// 连接实效或中断调用排除，返回负值。连接成功，返回
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="timeoutMsec"></param>
        /// <returns></returns>
        unsafe static public int TcpConnect_Nonblock(string ip, int port, int timeoutMsec) {
            byte[] addr =  (ip == "127.0.0.1")? CreateSockaddr_In(16777343, (ushort)port):CreateSockaddr_In(ip, (ushort)port);

            if (addr == null)
                return -1;

            int sock = 0, nres = 0;
            Errno ern = 0;

            // Returns -1 without an exception, unlike the Unix-domain connect helper.
            if ((sock = UnixSocketApis.socket(AF_INET, SOCK_STREAM, IPPROTO_IP)) < 3)
                return -1;

            // Switches the socket to non-blocking, retrying only while the failure is EINTR; the
            // descriptor handed back on success stays non-blocking.
            while (SetBlock(sock, false) == -1 && RenveroFuncs.GetLastError() == Errno.EINTR) {}
            // 发起连接
            while ((nres = UnixSocketApis.connect(sock, addr, (uint)addr.Length)) == -1) {
                ern = RenveroFuncs.GetLastError();

                if (ern == Errno.EINTR || ern == Errno.EAGAIN) {
                    Libc.SchedYield();
                    continue;
                }

                else {
                    break;
                }
            }

            // Return codes: the descriptor on success, 0 when the wait runs out, and -1 on any
            // other failure. On 0 and -1 the socket has been closed.
            if ((nres == 0) || ern == Errno.EISCONN) {
                // Debug:
                if(ern == Errno.EISCONN)
                    System.Console.WriteLine("** DEBUG: UnixSocketApis.Connect_tcpip_nonblocak: conntect Return: EISCONN,fd={0}",sock);

                return sock;
            } else if (ern == Errno.EINPROGRESS || ern == Errno.EALREADY) {

                // Debug
                if (ern == Errno.EALREADY)
                    System.Console.WriteLine("* DEBUG: UnixSocketApis.Connect_tcpip_nonbluck: EALREADY, fd:{0}", sock);

                // 等待连接事件...
                SyscallPoll.Pollfd[] fdset = new SyscallPoll.Pollfd[1];
                fdset[0].fd = sock;
                fdset[0].events = SyscallPoll.PollEvents.POLLOUT;
                
                // 添加重试
                int count = 0;

                while (true) {
                    count++;
                    long startTime = RenveroFuncs.NowMonotonicMsec;
                    nres = SyscallPoll.Poll(fdset, 1, timeoutMsec);

                    // Poll timed out; reported as 0, not as an error.
                    if (nres == 0) {
                        Libc.Close(sock);
                        return 0;
                    }
                    if (nres > 0) {
                        // Writable does not yet mean connected; SO_ERROR holds the outcome of the
                        // handshake, and a nonzero value means it failed.
                        if ((fdset[0].revents & SyscallPoll.PollEvents.POLLOUT) == SyscallPoll.PollEvents.POLLOUT) {
                            int sock_error = 0;
                            int optLen = 4;
                            int res = UnixSocketApis.getsockopt(sock, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_ERROR, &sock_error, &optLen);
                            if (sock_error != 0) {
                                Libc.Close(sock);
                                return -1;
                            }

                            return sock;

                        } else {
                            Libc.Close(sock);
                            return -1;
                        }
                    }

                    ern = RenveroFuncs.GetLastError();

                    // After an interrupted poll only the time left is used again. Example: timeout
                    // 1000 ms and a poll broken after 300 ms leave 700 ms for the next poll. At 5
                    // ms or less, or after 20 tries, it gives up with 0.
                    if (ern == Errno.EINTR || ern == Errno.EAGAIN) {
                        timeoutMsec -= (int)(RenveroFuncs.NowMonotonicMsec - startTime);

                        if (timeoutMsec > 5 && count < 20) {
                            Libc.SchedYield();

                            // Re-arms the poll entry and clears revents left by the previous call.
                            fdset[0].fd = sock;
                            fdset[0].events = SyscallPoll.PollEvents.POLLOUT;
                            fdset[0].revents = 0;
                            continue;
                        }

                        Libc.Close(sock);
                        return 0;
                    }

                    Libc.Close(sock);
                    return -1;
                }
            }

            Libc.Close(sock);
            return -1;

        }

        /// <summary>
        /// Returns a bound Unix datagram socket. Every failure path closes the socket it created
        /// and then throws, including a path rejected by CreateSockaddr_un.
        /// </summary>
        static public int CreateAndBindLocalDgramSocket(string bindPath) {
            int sock = UnixSocketApis.socket(AF_UNIX, SOCK_DGRAM, IPPROTO_IP);
            if(sock < 3) {
                Errno ern = RenveroFuncs.GetLastError();
                throw new Exception(string.Format("Create domain socket error, Errno:{0}, Path:{1}", ern, bindPath));
            }


            byte[] buffer;
            try { buffer = CreateSockaddr_un(bindPath); } catch { Libc.Close(sock); throw; }

            int bindResult = UnixSocketApis.bind(sock, buffer, (uint)buffer.Length);
            if (bindResult != 0) {
                Libc.Close(sock);
                Errno ern = RenveroFuncs.GetLastError();
                throw new Exception(string.Format("Error: UnixSocketApis: Bind unix socket failure. errno:{0}, Path:{1} ", ern, bindPath));
            }

            return sock;
        }

        /// <summary>
        /// Returns true and sets both descriptors on success; on failure returns false and leaves
        /// fd1 and fd2 unchanged.
        /// </summary>
        static public bool SocketPair(ref int fd1,ref int fd2){
            int[] fds = new int[2];
            int res = UnixSocketApis.socketpair(AF_UNIX, SOCK_STREAM, IPPROTO_IP, fds);

            if (res != 0) return false;

            fd1 = fds[0];
            fd2 = fds[1];

            return true;
        }

        /// <summary>
        /// Fallback for SendFile that copies through user memory. It reads at most 128 KiB (131072
        /// bytes) once from pos, sends them with a single non-blocking send, and advances pos only
        /// by the bytes sent, so unsent bytes are read again on the next call. Returns -1 on end of
        /// file or read error.
        /// </summary>
        unsafe private static long SendFileByRead(int sck, int fd, ref long pos, long size) {
            byte[] tmp = new byte[size > 131072 ? 131072 : size];
            fixed (byte* ptr = tmp) {
                // Seeks only when pos is positive, so pos 0 reads from the file's current
                // position.
                if (pos > 0)
                    Libc.LSeek(fd, pos, SeekFlags.SEEK_SET);
                int nres = Libc.Read(fd, ptr, tmp.Length);
                if (nres < 1) return -1;
                nres = (int)SendBytes_NoBlock(sck, ptr, 0, (uint)nres);
                if (nres < 0) return -1;
                pos += nres;
                return nres;
            }

        }

        /// <summary>
        /// [mono]Socket.SendFile()，如果sendfile返回EAGAIN，然后再使用Socket.Send()方法，两个方法一起使用可能会导致内存损坏。。。非线程安全
        /// </summary>
        /// <param name="sock"></param>
        /// <param name="fd"></param>
        /// <param name="pos"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        unsafe private static long InternalSendFileLinux(int sock, int fd, ref long pos, long size) {
            // On 32-bit processes the count is clamped so it stays positive when cast to UIntPtr.
            if(IntPtr.Size < 8 && size > 0x7FFFFFFEL)
                size = 0x7FFFFFFEL;
            Errno errno;
            // Only EINTR repeats the call; the kernel updates pos through ref, so a retry
            // continues from where the last call left off.
            do {
                long nres = (long)UnixSocketApis.SendFile_linux(sock, fd, ref pos, (UIntPtr)size);
                if (nres >= 0L)
                    return nres;
                errno = Libc.GetLastError();
            } while (errno == Errno.EINTR);

            // 0 means nothing could be sent right now (for example a full socket buffer) and the
            // caller may try again; -1 is a hard failure.
            if (errno == 0 || errno == (Errno)UnixSocketApis.EAGAIN || errno == Errno.ENOENT)
                return 0L;

            return -1L;

            
        }

        /// <summary>
        /// BSD-style sendfile: unlike the Linux path, the byte count comes from nwritten and pos is
        /// advanced here, not by the kernel.
        /// </summary>
        unsafe private static long InternalSendFileUnix(int sock, int fd, ref long pos, long size) {
			long nwritten = 0;
            // 32bit system .... 如果传入大于 0x7fffffff long不表示为负数.--
			if (IntPtr.Size < 8 && size > 0x7FFFFBFFL)
				size = (long)0x7FFFFBFFL;

			long nres = UnixSocketApis.sendfile_freebsd (fd, sock, pos, (UIntPtr)size, null, &nwritten, 0);
			// A failed call that still wrote some bytes counts as a partial success, so pos is
			// advanced and the count returned instead of an error.
			if (nres >= 0L || nwritten > 0) {
				pos = pos + nwritten;
				return nwritten;
			}

			Errno errno = RenveroFuncs.GetLastError ();

			// Interrupted or would-block calls return 0 without retrying; the caller decides when
			// to call again.
			if (errno == 0 || errno == (Errno)UnixSocketApis.EAGAIN || errno == (Errno)UnixSocketApis.EINTR || errno == Errno.EAGAIN)
				return 0L;

			return -1L;
		}

        /// <summary>
        /// Holds the Linux implementation by default; the static constructor replaces it with
        /// InternalSendFileUnix on non-Linux systems.
        /// </summary>
        unsafe static private readonly DelegateSendFile FuncSendFile = InternalSendFileLinux;
        /// <summary>
        /// [Sync,][NotThreadSafeMethod]发送文件....
        /// </summary>
        /// <param name="sock"></param>
        /// <param name="fd"></param>
        /// <param name="pos"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        static public long SendFile(int sock, int fd, ref long pos, long size) {

            // On 32-bit processes, positions past 2147483646 go through read and send instead of
            // the sendfile path.
            if (IntPtr.Size < 8 && pos > 2147483646)
            {
                return SendFileByRead(sock, fd, ref pos, size);
            }
            else
                return FuncSendFile(sock, fd, ref pos, size);
        }

        /// <summary>
        /// Pins both arrays for the duration of the pointer overload; a null array becomes a null
        /// pointer, which that overload treats as empty.
        /// </summary>
        static unsafe public long SendBytes_writev(int sock, byte[] buf1,ref long offset1,ref long size1, byte[] buf2, ref long offset2, ref long size2) {
            fixed (byte* p1 = buf1, p2 = buf2) {
                return SendBytes_writev(sock, p1, ref offset1, ref size1, p2, ref offset2, ref size2);
            }
        }

        /// <summary>
        /// Sends one or two buffers with a single vector write and returns the total written, or
        /// -1. Empty or null buffers are dropped, and their size is set to 0. The ref offsets and
        /// sizes are updated to describe what is still unsent.
        /// </summary>
        unsafe static public long SendBytes_writev(int sock, byte* buf1, ref long offset1, ref long size1, byte* buf2, ref long offset2, ref long size2) {

            int iovCount = 2;
            if (buf2 == null || size2 < 1) {
                size2 = 0;
                iovCount--;
            }
            if (buf1 == null || size1 < 1) {
                size1 = 0;
                iovCount--;
            }

            if (iovCount < 1) return -1;

            // iovs holds exactly one entry per non-empty buffer, with the pointers already moved
            // by their offsets, so buffer 2 can be entry 0 when buffer 1 is empty.
            iovec[] iovs = new iovec[iovCount];
            long totalsize = 0;
            int iovIndex = 0;

            if (size1 > 0) {
                iovs[iovIndex].Base = (void*)(buf1 + offset1);
                iovs[iovIndex].Length = (UIntPtr)size1;

                totalsize += size1;
                iovIndex++;
            }
            if (size2 > 0) {
                iovs[iovIndex].Base = (void*)(buf2 + offset2);
                iovs[iovIndex].Length = (UIntPtr)size2;
                totalsize += size2;
            }

            long sentLength = 0;
            /// 发送...
            while (true) {
                long nres = 0;
                fixed (iovec* iov = iovs) {
                    // The count already written, sentLength, is passed along with the full iovec
                    // array on every pass.
                    nres = WritevFrom(sock, iov, iovCount, sentLength);
                }

                // 返回0 说明失败，为什么返回0？？
                if (nres == 0) {
                    Console.WriteLine("UnixSocketApis中，调用pwritev返回值为0，之前已写入长度是：{0}", sentLength);
                    continue;
                }

                // 发送成功，检查是否全部发送成功
                if (nres > 0) {
                    sentLength += nres;
                    if (sentLength < totalsize) {
                        // 出现了部分发送的情况.
                        continue;
                    }
                    
                    if (size1 > 0) {
                        offset1 += size1;
                        size1 = 0;
                    }

                    if (size2 > 0) {
                        offset2 += size2;
                        size2 = 0;
                    }

                    return sentLength;
                } else {
                    // 出错 检查errno
                    var errno = RenveroFuncs.GetLastError();
                    if (errno == Errno.EINTR) {
                        continue;
                    }

                    // On would-block, the bytes sent so far are split across the buffers, filling
                    // buffer 1 first. Example: size1=100, size2=50, sentLength=120 gives
                    // offset1+=100, size1=0, offset2+=20, size2=30. With sentLength=60, sentOfBuf2
                    // is -40, so tmp becomes 60: offset1+=60, size1=40 and buffer 2 is untouched.
                    if (errno == 0 || errno == Errno.ENOENT || errno == (Errno)EAGAIN || errno == Errno.EAGAIN) {
                        long tmp = size1;
                        long sentOfBuf2 = sentLength - tmp;
                        if (sentOfBuf2 < 0) {
                            tmp = sentLength;
                            sentOfBuf2 = 0;
                        }
                        
                        offset1 += tmp;
                        size1 -= tmp;

                        offset2 += sentOfBuf2;
                        size2 -= sentOfBuf2;
                        return sentLength;
                    }

                    return -1;
                }
            }

        }

        /// <summary>
        /// Moves the pointer by offset itself and passes offset 0 to the pointer overload.
        /// </summary>
        unsafe static public long SendBytes_NoBlock(int sck, byte[] buffer, long offset, long size) {
            fixed (byte* ptr = buffer) {
                return SendBytes_NoBlock(sck, ptr + offset, 0, size);
            }
        }

        /// <summary>
        /// Sends as much as the socket takes without waiting and returns the byte count, which may
        /// be less than size or 0. Returns -1 on a hard error or when send returns 0, even if some
        /// bytes went out first. Throws for a null pointer or size below 1.
        /// </summary>
        unsafe static public long SendBytes_NoBlock(int sck, byte* ptrBuffer, long offset, long size) {
            if (ptrBuffer == null || size < 1) throw new System.ArgumentException("buffer is null or size <=0");

            byte* ptr = ptrBuffer + offset;

            // On 32-bit processes size is clamped to int.MaxValue, so the IntPtr cast and the int
            // totalSent cannot overflow.
            if (IntPtr.Size < 8 && size > int.MaxValue)
                size = (long)int.MaxValue;

            int totalSent = 0, hasRetryCount = 0;
            while (size > 0) {
                int nres = UnixSocketApis.send(sck, ptr, (IntPtr)size, MSG_NOSIGNAL | MSG_DONTWAIT);

                if (nres == 0) {
                    Console.WriteLine("* UnixSocketApis: SendBytes_NoBlock: call send return 0.");
                    return -1;
                }

                if (nres > 0) {
                    totalSent += nres;
                    ptr += nres;
                    size -= nres;
                    hasRetryCount = 0;
                } else {
                    var errno = Libc.GetLastError();

                    // Up to 300 EINTRs in a row are retried with a yield; the counter resets after
                    // each successful send. Past that the loop stops and returns the partial
                    // count.
                    if (errno == (Errno)UnixSocketApis.EINTR) {
                        if (++hasRetryCount > 300) {
                            break;
                        } else {
                            Libc.SchedYield();
                            continue;
                        }
                    }

					if (errno == Errno.ENOENT)
						Console.WriteLine("* UnixSocketApis.SendByte_NonBlock call send return -1, Errno=ENOENT");

                    // Would-block ends the loop and returns what was sent so far; this is the
                    // normal way out once the socket buffer is full.
                    if (errno == 0 || errno == (Errno)UnixSocketApis.EAGAIN) {
                        break;
                    } else {
                        return -1;
                    }
                }
            }

            return totalSent;
        }

        /// <summary>
        /// Blocking send of the whole array with the default 3000 ms wait per stall.
        /// </summary>
        unsafe static public bool SendBytes_Block(int sck, byte[] buffer, int timeout_ms = 3000) {
            fixed (byte* ptr = buffer) {
                return SendBytes_Block(sck, ptr, buffer.Length, timeout_ms);
            }
        }

        /// <summary>
        /// Sends size bytes starting at offset in the pinned array.
        /// </summary>
        unsafe static public bool SendBytes_Block(int sck, byte[] buffer, int offset, int size, int timeout_ms = 3000) {
            fixed (byte* ptr = buffer) {
                return SendBytes_Block(sck, ptr + offset, size, timeout_ms);
            }
        }

        /// <summary>
        /// Returns true only if every byte was sent. On EAGAIN it waits up to timeout_ms for
        /// writability, and that wait restarts after each blocked send.
        /// </summary>
        unsafe static public bool SendBytes_Block(int sck, byte* buffer, int size, int timeout_ms = 3000) {
            int totalSent = 0;
            while (size > 0) {
                int nres = UnixSocketApis.send(sck, buffer + totalSent, (IntPtr)size, MSG_NOSIGNAL | MSG_DONTWAIT);

                // A send returning 0 ends the loop; size is still positive, so the method returns
                // false.
                if (nres == 0) break;

                if (nres > 0) {
                    totalSent += nres;
                    size -= nres;
                    continue;

                } else {
                    var errno = Libc.GetLastError();
                    if (errno == (Errno)UnixSocketApis.EINTR) {
                        continue;
                    } else if (errno == (Errno)UnixSocketApis.EAGAIN && UnixSocketApis.WaitState.OK == WaitForWrite(sck, timeout_ms)) {
                        continue;
                    }

                    Console.WriteLine("* UnixSocketApis.SendBytes_Block() call send() return:-1，errno:{0}", errno);
                    break;
                }
            }

            return size < 1;
        }

        /// <summary>
        /// Pins the array and forwards it to the pointer overload; offset is passed on unchanged,
        /// not added to the pointer.
        /// </summary>
        unsafe static public int RecvBytes_NoBlock(int fd, byte[] buffer, int offset, int size, ref Errno lastErrno) {
            fixed (byte* ptr = buffer) {
                return RecvBytes_NoBlock(fd, ptr, offset, size, ref lastErrno);
            }

        }

        /// <summary>
        /// Waits up to maxWaitTime ms for data to read. OK means readable; ERR means poll reported
        /// only hang-up or error, or failed; TMOUT means time ran out.
        /// </summary>
        static public UnixSocketApis.WaitState WaitForRead(int fd, int maxWaitTime) {
            // A one-byte peek first, so data that is already queued returns OK without calling
            // poll.
            if (UnixSocketApis.SocketReadable(fd) == true) return UnixSocketApis.WaitState.OK;

            // The wait is clamped to 20..65535 ms.
            if (maxWaitTime < 20) maxWaitTime = 20;
            if (maxWaitTime > 0xFFFF) maxWaitTime = 0xFFFF;

            
            SyscallPoll.Pollfd[] fds = new SyscallPoll.Pollfd[1];
            fds[0].fd = fd;
            fds[0].events = SyscallPoll.PollEvents.POLLIN | SyscallPoll.PollEvents.POLLHUP;

            while (true) {
                long t1 = RenveroFuncs.NowMonotonicMsec;
                int p = SyscallPoll.Poll(fds ,1, maxWaitTime);
                if (p > 0) {
                    // Any result without POLLIN, such as POLLHUP or POLLERR alone, counts as ERR.
                    if ((fds[0].revents & SyscallPoll.PollEvents.POLLIN) == SyscallPoll.PollEvents.POLLIN) return WaitState.OK;
                    System.Console.WriteLine("DEBUG: UnixSocketApis.WaitForRead(), poll return 1, event:{0}",fds[0].revents);
                    return UnixSocketApis.WaitState.ERR;
                }
                
                // Both a poll timeout (p == 0) and EINTR go to the retry path, with the elapsed
                // time taken off the budget. A real timeout usually leaves less than 5 ms and
                // returns TMOUT.
                Errno en = p == 0 ? 0 : RenveroFuncs.GetLastError();
                var elapseTime = (int)(RenveroFuncs.NowMonotonicMsec - t1);
                // A negative elapsed time counts as 1 ms, so the remaining budget never grows.
                if (elapseTime < 0) elapseTime = 1;

                if (en == 0 || en == Errno.EINTR) {
                    maxWaitTime -= elapseTime;
                    // Example: 100 ms budget, poll interrupted after 97 ms, 3 ms left, so TMOUT is
                    // returned instead of polling again.
                    if(maxWaitTime < 5)
						return UnixSocketApis.WaitState.TMOUT;

					// 扰动...
                    RenveroFuncs.Sleep(1);

                    continue;
                }

                System.Console.WriteLine("DEBUG: UnixSocketApis.WaitForRead(), pool return -1, errno:{0}",en);
                return UnixSocketApis.WaitState.ERR;
            }
        }

        /// <summary>
        /// Counterpart of WaitForRead for POLLOUT: a minimum wait of 10 ms and no upper clamp. It
        /// retries after a timeout, EINTR or EAGAIN while more than 3 ms remain. Any other poll
        /// errno gives ERR.
        /// </summary>
        static public UnixSocketApis.WaitState WaitForWrite(int fd, int maxWaitTime) {
			if (maxWaitTime < 10) maxWaitTime = 10;
            
            SyscallPoll.Pollfd[] fds = new SyscallPoll.Pollfd[1];
            fds[0].fd = fd;
            fds[0].events = SyscallPoll.PollEvents.POLLOUT  | SyscallPoll.PollEvents.POLLHUP;

            while (true) {
                long t1 = RenveroFuncs.NowMonotonicMsec;
                int p = SyscallPoll.Poll(fds, 1, maxWaitTime);
                if (p > 0) {
					// Hang-up or error without POLLOUT gives ERR.
					if ((fds[0].revents & SyscallPoll.PollEvents.POLLOUT) == SyscallPoll.PollEvents.POLLOUT) return WaitState.OK;
					
					return UnixSocketApis.WaitState.ERR;
				}

                Errno en = p == 0 ? 0 : RenveroFuncs.GetLastError();
                var usedtime = (int)(RenveroFuncs.NowMonotonicMsec - t1);
                if (usedtime < 0) usedtime = 1;
                if (en == 0  || en == (Errno)UnixSocketApis.EINTR || en == (Errno)UnixSocketApis.EAGAIN) {
					maxWaitTime -= usedtime;
					if(maxWaitTime <= 3)
						return UnixSocketApis.WaitState.TMOUT;

					RenveroFuncs.Sleep(1);

					continue;
				}

				break;

            }

            return UnixSocketApis.WaitState.ERR;
        }

		/// <summary>
		/// Values used by the wait helpers: OK ready, TMOUT ran out of time, ERR poll failed or the
		/// peer hung up or errored.
		/// </summary>
		public enum WaitState { ERR = -1, TMOUT =0, OK = 1 }

		/// <summary>
        /// Socket Readable，Socket或者Pipe是否有可读数据。。
		/// </summary>
		/// <param name="fd"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe static public bool SocketReadable(int fd)
		{
            // Peeks one byte without consuming it, so the data stays queued for the real read.
            byte *ptr = stackalloc byte[1];
            int nret;
            Errno err;

            Retry:
            nret = recv(fd, ptr, (IntPtr)1, _PEEK_FLAGS);

            // 1 means data is waiting. 0 means the peer closed the connection and gives false; -1
            // with anything but EINTR, including EAGAIN, also gives false.
            if (nret > -1) return nret == 1;

            err = Libc.GetLastError();
            if (err == (Errno)EINTR)
                goto Retry;
            
            return false;
        }

        /// <summary>
        /// socket是否可写
        /// </summary>
        /// <param name="fd"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe static public bool SocketAvailable(int fd) {
            // Probes the socket with a zero-length non-blocking send. A result of 0, or EAGAIN,
            // counts as usable; EINTR retries and any other errno gives false. Each failed probe
            // is logged.
            byte* pbuf = stackalloc byte[1];
            int nret = 0;
            Errno ern;

        Retry:
            // 不能发送空数据包
            nret = UnixSocketApis.send(fd, pbuf, IntPtr.Zero, UnixSocketApis.MSG_DONTWAIT | UnixSocketApis.MSG_NOSIGNAL);
            if (nret == 0) return true;

            ern = Libc.GetLastError();
            Console.WriteLine("RenveroCoommon.UnixSocketApis.SocketAvailable: errno:{0}, send result:{1}",ern,nret);
            if (ern == Errno.EAGAIN)
                return true;

            if (ern == Errno.EINTR)
                goto Retry;

            return false;
        }
        /// <summary>
        /// Like the other option setters, it returns setsockopt's result directly: 0 on success, -1
        /// on failure.
        /// </summary>
        unsafe static public int SetReuseAddr(int fd,bool Enabled){
            int enable = 0;
            if (Enabled)
                enable = 1;
            int ret = UnixSocketApis.setsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &enable, sizeof(int));
            return ret; 
        }

        /// <summary>
        /// If getsockopt fails, Enabled is still written and ends up false, because enable stays 0.
        /// </summary>
        unsafe static public int GetReuseAddr(int fd, ref bool Enabled) {
            int enable = 0;
            int len = sizeof(int);
            int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &enable, &len);
            Enabled = enable != 0;
            return ret;
        }

        /// <summary>
        /// Passes the requested size straight through; the size actually applied can be read back
        /// with GetSendBufferSize.
        /// </summary>
        unsafe static public int SetSendBufferSize(int fd,int size) {
            int ret = UnixSocketApis.setsockopt(fd,SOL_SOCKET,SO_SNDBUF,&size,sizeof(int));
            return ret;
        }

        /// <summary>
        /// The out value is written even on failure, and is then 0.
        /// </summary>
        unsafe static public int GetSendBufferSize(int fd, ref int size) {
            int value = 0;
            int len = Marshal.SizeOf(value);
            int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_SNDBUF, &value, &len);
            size = value;
            return ret;
        }

        /// <summary>
        /// Marshal.SizeOf of an int is 4, the same option length the other setters pass as
        /// sizeof(int).
        /// </summary>
        unsafe static public int SetRecvBufferSize(int fd, int size) {
            int bufferSize = Marshal.SizeOf(size);
            int ret = UnixSocketApis.setsockopt(fd,UnixSocketApis.SOL_SOCKET,UnixSocketApis.SO_RCVBUF,&size, bufferSize);
            return ret;
        }

        /// <summary>
        /// As with the send buffer, size is written even when the call fails.
        /// </summary>
        unsafe static public int GetRecvBufferSize(int fd,ref int size) {
            int value = 0;
            int optlen = sizeof(int);
            int ret = UnixSocketApis.getsockopt(fd,UnixSocketApis.SOL_SOCKET,SO_RCVBUF,&value,&optlen);
            size = value;
            return ret;            
        }

        /// <summary>
        /// The Timeval constructor converts outtime into the struct passed to SO_SNDTIMEO; its size
        /// is taken from the marshalled struct.
        /// </summary>
        unsafe static public int SetSendTimeout(int fd, long outtime) {
            Timeval tmv = new Timeval(outtime);

            return UnixSocketApis.setsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_SNDTIMEO, &tmv, Marshal.SizeOf(tmv));
        }

        /// <summary>
        /// Reads SO_SNDTIMEO back and converts it through Timeval.Value.
        /// </summary>
        unsafe static public int GetSendTimeout(int fd,ref long outtime) {
            Timeval tmv = new Timeval();
            int optlen = Marshal.SizeOf(tmv);

            int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_SOCKET, SO_SNDTIMEO, &tmv, &optlen);
            outtime = tmv.Value;
            return ret;
        }

        /// <summary>
        /// Same conversion as SetSendTimeout, applied to SO_RCVTIMEO.
        /// </summary>
        unsafe static public int SetRecvTimeout(int fd, long outtime) {
            Timeval tmv = new Timeval(outtime);

            return UnixSocketApis.setsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_RCVTIMEO, &tmv, Marshal.SizeOf(tmv));
        }

        /// <summary>
        /// Reads SO_RCVTIMEO back into outtime through Timeval.Value.
        /// </summary>
        unsafe static public int GetRecvTimeout(int fd, ref long outtime) {
            Timeval tmv = new Timeval();
            int optlen = Marshal.SizeOf(tmv);

            int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_SOCKET, SO_RCVTIMEO, &tmv, &optlen);
            outtime = tmv.Value;
            return ret;
        }

        /// <summary>
        /// Applies to TCP sockets only; the option level is IPPROTO_TCP.
        /// </summary>
        unsafe static public int SetNoDelay(int fd, bool enabled) {
            int en = 0;
            if (enabled) en = 1;
            int ret = UnixSocketApis.setsockopt(fd, UnixSocketApis.IPPROTO_TCP, UnixSocketApis.TCP_NODELAY, &en, sizeof(int));
            return ret;
        }

        /// <summary>
        /// enabled is false if the call fails, since en stays 0.
        /// </summary>
        unsafe static public int GetNoDelay(int fd, ref bool enabled) {
            int en = 0;
            int len = Marshal.SizeOf(en);
            int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.IPPROTO_TCP, UnixSocketApis.TCP_NODELAY, &en, &len);
            enabled = en != 0;
            return ret;
        }


        /// <summary>
        /// Two packed ints, matching the on/off flag and time fields of the C linger structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,Pack=1)]
        public struct Linger {
            public int _onoff;
            public int _linger;
        }

        /// <summary>
        /// When enabled is false, lingerTime is still stored but the on/off flag is 0.
        /// </summary>
        unsafe static public int SetLinger(int fd, bool enabled, int lingerTime) {
            Linger ling = new Linger();
            ling._linger = lingerTime;

            ling._onoff = enabled ? 1 : 0;
            
            int ret = UnixSocketApis.setsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_LINGER, &ling, Marshal.SizeOf(ling));
            return ret;
        }

        /// <summary>
        /// getsockopt writes straight into the caller's struct through a pinned pointer.
        /// </summary>
        unsafe static public int GetLinger(int fd, ref Linger linger) {
            int len = sizeof(Linger);
            fixed (void* plinger = &linger) {
                int ret = UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_LINGER, plinger, &len);
                return ret;
            }
        }

        /// <summary>
        /// Non-Linux systems get -1 without any call being made.
        /// </summary>
        unsafe static public int SetCork(int fd,bool val) {
            if (RenveroFuncs.IsLinux == false) return -1;
            int en = 0;
            if (val) en = 1;
            return UnixSocketApis.setsockopt(fd, UnixSocketApis.SOL_TCP, UnixSocketApis.TCP_CORK, &en, IntPtr.Size);
        }

        /// <summary>
        /// Returns -1 on non-Linux systems and leaves val unchanged.
        /// </summary>
        unsafe static public int GetCork(int fd, ref bool val) {
            if (RenveroFuncs.IsLinux == false) return -1;

            int en = 0;
            int len = IntPtr.Size;
            int ret =  UnixSocketApis.getsockopt(fd, UnixSocketApis.SOL_TCP, UnixSocketApis.TCP_CORK, &en, &len);
            val = en != 0;
            return ret;
        }

        /// <summary>
        /// 设置Socket是否阻塞模式.
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="block"></param>
        /// <returns></returns>
        static public int SetBlock(int fd, bool block) {
            // Reads the current file status flags and changes only the O_NONBLOCK bit, so the
            // other flags are kept.
            int flag = Libc.Fcntl(fd, FcntlCommand.F_GETFL);
            return block ? Libc.Fcntl(fd, FcntlCommand.F_SETFL, flag & ~O_NONBLOCK) : Libc.Fcntl(fd, FcntlCommand.F_SETFL, flag | O_NONBLOCK);
        }
        /// <summary>
        /// 阻塞读取
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="isBlock"></param>
        /// <returns></returns>
        static public int GetBlock(int fd, ref bool isBlock) {
            // Returns the raw flag word from fcntl, not 0, on success; a negative value means the
            // call failed.
            var flag =Libc.Fcntl(fd, FcntlCommand.F_GETFL, 0);
            isBlock = (flag & O_NONBLOCK) != O_NONBLOCK;
            return flag;
        }


        /// <summary>
        /// TCP_DEFER_ACCEPT
        /// </summary>
        /// <param name="sck"></param>
        /// <param name="sec"></param>
        /// <returns></returns>
        unsafe static public int SetTcpDeferAcceptValue(int sck, int sec) {
            // Only ever raises the value. Returns 0 on non-Linux, -1 on any failed call, and the
            // current value when it is already at least sec. Otherwise it sets sec and returns
            // what the kernel reports after the change.
            if (RenveroFuncs.IsLinux == false) return 0;
            int secVal = 0,len = 4;

            if (UnixSocketApis.getsockopt(sck, UnixSocketApis.IPPROTO_TCP, TCP_DEFER_ACCEPT, &secVal, &len) != 0)
                return -1;

            if (secVal >= sec)
                return secVal;

            secVal = sec;
			if (UnixSocketApis.setsockopt(sck, UnixSocketApis.IPPROTO_TCP, TCP_DEFER_ACCEPT, &secVal, 4) != 0)
				return -1;

			// Resets the variables before reading back, so the result is the kernel's value and
			// not what was just written.
			secVal = 0;
            len = 4;

            // 设置结束应该得到 >= sec的值.
			if (UnixSocketApis.getsockopt(sck,UnixSocketApis.IPPROTO_TCP,TCP_DEFER_ACCEPT, &secVal, &len) != 0)
				return -1;
            
			return secVal;
        }

        /// <summary>
        /// 0 on non-Linux systems, -1 if the read fails, otherwise the current deferral value.
        /// </summary>
        unsafe static public int GetTcpDeferAcceptValue(int sck) {
            if (RenveroFuncs.IsLinux == false) return 0;
            int secVal = 0, len = 4;

            if (UnixSocketApis.getsockopt(sck, UnixSocketApis.IPPROTO_TCP, TCP_DEFER_ACCEPT, &secVal, &len) != 0)
                return -1;

            return secVal;
        }

		public static Action<string> RenveroSysLogWriteFunc = null;

        /// <summary>
        /// 16 bytes in total (2+2+4+8), the same as SizeOf_sockaddr_in. The fields are readonly and
        /// set only by the constructor or by native code writing through a pointer, as with Accept.
        /// </summary>
        unsafe public struct sockaddr_in {
			readonly short sin_family;
            readonly ushort sin_port;
            readonly uint   sin_addr;
            readonly long sin_zero;

            /// <summary>
            /// ip is stored as given and must already be in network order; only the port is
            /// swapped.
            /// </summary>
            internal sockaddr_in(uint ip,ushort port) {
                sin_zero = 0;
                sin_family = (short)UnixSocketApis.AF_INET;
                sin_addr = ip;
                sin_port = UnixSocketApis.htons(port);
            }


            /// <summary>
            /// Converts the stored network-order port back to host order.
            /// </summary>
            internal ushort Port {
                get {
                    return UnixSocketApis.ntohs(this.sin_port);
                }
            }

            internal uint IpAddress{
                get { return this.sin_addr; }
            }

		}

		#region struct msghdr
        // 结构体可能与平台有关
		public struct iovec {
			/// <summary>
			/// One scatter/gather element: start pointer and byte count. SendBytes_writev builds
			/// arrays of these.
			/// </summary>
			unsafe public void* Base;
			public UIntPtr Length;
		}

        /// <summary>
        /// Message header for sendmsg and recvmsg; msg_iov points to msg_iovlen iovec entries.
        /// </summary>
        unsafe public struct msghdr {
            public void* msg_name;
            public uint msg_namelen;
            public iovec* msg_iov;
            public UIntPtr msg_iovlen;
            public cmsghdr* msg_control;
            public uint msg_controllen;
            public int msg_flags;
		};

		/* copy from bits/socket.h */
		public struct cmsghdr
		{
			/// <summary>
			/// Control message header followed by one int of payload, room for a single descriptor.
			/// </summary>
			public uint cmsg_len;
			public int cmsg_level;
			public int cmsg_type;
			public int fd;
		};

		#endregion

        /// <summary>
        /// Signature shared by InternalSendFileLinux and InternalSendFileUnix, so FuncSendFile can
        /// hold either. Both return bytes sent, 0 when the send should be retried later, and -1 on
        /// failure.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        unsafe delegate long DelegateSendFile(int sockFd, int fileFd, ref long pos, long size);
    }


	


}
