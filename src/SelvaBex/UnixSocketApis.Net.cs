using System;

namespace SelvaBex
{
    public sealed partial class UnixSocketApis
    {
        /// <summary>
        /// Resolves a host name or dotted address to its first IPv4 address; the default (0.0.0.0
        /// as Address_In 0) when it cannot be resolved.
        /// </summary>
        public static unsafe RenveroSocketAddrInfo GetIpAddrByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return new RenveroSocketAddrInfo(0, 0);
            Libc.HostEnt* he = Libc.GetHostByName(name);
            if (he == null || he->h_addrtype != AF_INET || he->h_length != 4 || he->h_addr_list == null || he->h_addr_list[0] == null)
                return new RenveroSocketAddrInfo(0, 0);
            return new RenveroSocketAddrInfo(*(uint*)he->h_addr_list[0], 0);
        }

        /// <summary>
        /// One non-blocking receive: the bytes read, 0 when the peer has closed, or -1 with
        /// lastErrno set on error. Nothing to read yet gives -1 with lastErrno left 0.
        /// </summary>
        public static unsafe int RecvBytes_NoBlock(int fd, byte* buffer, int offset, int size, ref Errno lastErrno)
        {
            while (true)
            {
                int n = recv(fd, buffer + offset, (IntPtr)size, MSG_DONTWAIT | MSG_NOSIGNAL);
                if (n >= 0) return n;
                Errno errno = Libc.GetLastError();
                if (errno == Errno.EINTR) continue;
                if (errno != Errno.EAGAIN) lastErrno = errno;
                return -1;
            }
        }

        /// <summary>
        /// writev of the iov's bytes from skip on: a socket has no offset for pwritev to use.
        /// </summary>
        private static unsafe long WritevFrom(int sock, iovec* iov, int iovCount, long skip)
        {
            iovec* rest = stackalloc iovec[iovCount];
            int n = 0;
            for (int i = 0; i < iovCount; i++)
            {
                long len = (long)iov[i].Length;
                if (skip >= len) { skip -= len; continue; }
                rest[n].Base = (byte*)iov[i].Base + skip;
                rest[n].Length = (UIntPtr)(ulong)(len - skip);
                skip = 0;
                n++;
            }
            return writev(sock, rest, n);
        }
    }
}
