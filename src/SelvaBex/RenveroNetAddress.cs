/*
 * Reads the local or peer address of a socket descriptor into a RenveroSocketAddrInfo. Each method
 * sizes a stack buffer from SizeOf_sockaddr_un plus two bytes, calls getsockname or getpeername
 * with the size passed by reference, then hands the buffer and the returned length to
 * ParseAddressInfo. On a failed call the methods return false with errno set. After a successful
 * call errno is 0, and the result depends on whether the parsed family is nonzero.
 */
using System;

namespace SelvaBex
{
    public partial class RenveroNetAddress
    {
        //notes: 通过文件描述符来获取本地端的网络地址，即通过sockfd参数在调用getsockname函数。通过传入的存储位置（缓冲区）参数addr来存储信息。存储信息包含
        //：协议域、地址、端口三个主要信息。
        public unsafe static bool TryGetLocalNetAddress(int fd, out RenveroSocketAddrInfo addrinfo, out Errno errno) {
            // size is both the buffer capacity passed in and, after the call, the address length
            // that the kernel reports.
            var size = UnixSocketApis.SizeOf_sockaddr_un + 2;
            var buff = stackalloc byte[size];
            var ret = UnixSocketApis.getsockname(fd, (IntPtr)buff, ref size);
            if (ret != 0)
            {
                addrinfo = default;
                errno = RenveroFuncs.GetLastError();
                return false;
            }
            else
            {
                // Set to 0 even when the method then returns false because the parsed family is 0.
                errno = 0;
                addrinfo = ParseAddressInfo(buff, size);
                return addrinfo.Family != 0;//判断地址家族是否正常
            }
        }

        //notes: 通过文件描述符来获取通信对端的网络地址信息，即通过sockfd参数在调用getpeername函数。通过传入的存储位置（缓冲区）参数addr来存储信息。存储信息包含
        //：协议域、地址、端口三个主要信息。
        public unsafe static bool TryGetRemoteNetAddress(int fd, out RenveroSocketAddrInfo addrinfo, out Errno errno) {
            // Same buffer sizing as TryGetLocalNetAddress, here for the connected peer.
            var size = UnixSocketApis.SizeOf_sockaddr_un + 2;
            var buff = stackalloc byte[size];
            var ret = UnixSocketApis.getpeername(fd, (IntPtr)buff, ref size);
            if (ret != 0)
            {
                addrinfo = default;
                errno = RenveroFuncs.GetLastError();
                return false;
            }
            else
            {
                errno = 0;
                addrinfo = ParseAddressInfo(buff, size);
                // A family of 0 means no usable address was parsed.
                return addrinfo.Family != 0;
            }
        }
    }
}
