/*
 * Passes an open file descriptor, together with a data payload, between processes over a connected
 * Unix domain socket using an SCM_RIGHTS control message. SendFd builds a msghdr with one iovec
 * for the payload and one cmsghdr carrying the descriptor, then calls sendmsg. RecvFd sets up the
 * same layout for recvmsg and reads the descriptor out of the control block the kernel fills in.
 * Both retry transient errors a bounded number of times and return the raw system-call result.
 */
using System;
using System.Threading;

using SelvaBex;

using static SelvaBex.UnixSocketApis;

//
// 文件句柄传输
//
internal static class FileHandleTransmission
{
    // 向sock中传递句柄,
    // data是附带数据,至少要有一字节
    unsafe public static int SendFd(int sock, int fd, byte[] data)
    {
        // Pins the array so its address stays valid during the native call; the whole array length
        // is sent as the payload.
        fixed (byte* ptr = data)
        {
            return SendFd(sock, fd, ptr, data.Length);
        }
    }

    // 向@sock中传递@fdSend句柄,
    // 调用过程中，@sock应该已经连接其它的sock
    //
    // sendmsg可能返回小于0的值,表示出错
    // sendmsg可能返回等于0的值,这种情况极少出现,因为我们没有设置@msghdr的@msg_namelen域
    unsafe public static Int32 SendFd(Int32 sock, Int32 fdSend, void* data, Int32 size)
    {
        iovec iov = new iovec();
        iov.Base = data;
        iov.Length = (UIntPtr)size;

        cmsghdr cmsg = new cmsghdr();
        msghdr msg = new msghdr();

        msg.msg_name = (void*)(IntPtr)0;
        msg.msg_namelen = (UInt32)0;
        msg.msg_iov = &iov;
        msg.msg_iovlen = (UIntPtr)1;
            
        // The length covers the header plus the single fd field of this cmsghdr layout, so exactly
        // one descriptor is carried.
        cmsg.cmsg_len = (uint)sizeof(cmsghdr);
        cmsg.cmsg_level = UnixSocketApis.SOL_SOCKET;
        cmsg.cmsg_type = (Int32)SCMRights.SCM_RIGHTS;
        cmsg.fd = fdSend;

        msg.msg_control = &cmsg;
        msg.msg_controllen = (UInt32)sizeof(cmsghdr);
        msg.msg_flags = 0;

        int count = 0;
        int res;
        for (;;)
        {
            ++count;

            // MSG_NOSIGNAL stops a closed peer from raising SIGPIPE, so that case shows up as a
            // negative return instead.
            res = UnixSocketApis.sendmsg(sock, &msg, UnixSocketApis.MSG_NOSIGNAL);
            // Failures with errno 0, EINTR or EAGAIN are retried at once, with no pause, up to 50
            // calls in total. Any other errno, or the 50th failure, ends the loop with the
            // negative result.
            if ((res < 0) && (count < 50))
            {
                Errno err = RenveroFuncs.GetLastError();
                Console.WriteLine("**** FileHandleTransmission SendFd errno:{0}", err);
                switch (err)
                {
                    case 0:                     // 0
                    case Errno.EINTR:           // 4
                    case Errno.EAGAIN:          // 11    
                        continue;

                    default:
                        // This break leaves only the switch; the break after it then leaves the
                        // loop.
                        break;
                }
            }
            break;
        }

        return res;
    }

    // 返回值:
    // 负数表示出错,接收失败
    // 非负数是接收到的字节数
    unsafe public static Int32 RecvFd(Int32 sck, ref Int32 fd, byte[] data)
    {
        // Pins the array for the native call; up to its full length can be received.
        fixed (byte* ptr = data)
        {
            return RecvFd(sck, ref fd, ptr, data.Length);
        }
    }

    // 返回值:
    // 负数表示出错,接收失败
    // 非负数是接收到的字节数
    unsafe public static Int32 RecvFd(Int32 sock, ref Int32 fdRecv, void* data, Int32 size)
    {
        iovec iov = new iovec();
        msghdr msg = new msghdr();
        cmsghdr cmsg = new cmsghdr();

        iov.Base = data;
        iov.Length = (UIntPtr)size;

        msg.msg_iov = &iov;
        msg.msg_iovlen = (UIntPtr)1;
        msg.msg_name = null;
        msg.msg_namelen = 0;
        // The control buffer is the local cmsg, sized for one descriptor, and recvmsg fills it in
        // place.
        msg.msg_control = &cmsg;
        msg.msg_controllen = (UInt32)sizeof(cmsghdr);
        msg.msg_flags = 0;

        // Zeroing level and type ensures that if no control message arrives, the check after the
        // loop fails and no leftover value is taken as a descriptor.
        cmsg.cmsg_len = 0;
        cmsg.cmsg_level = 0;
        cmsg.cmsg_type = 0;

        int count = 0;
        int res;
        for(;;)
        {
            ++count;

            res = UnixSocketApis.recvmsg(sock, &msg, UnixSocketApis.MSG_NOSIGNAL);
            // Receives are tried up to 16 times, sleeping 1 ms after each transient failure,
            // unlike the send loop, which retries immediately.
            if ((res < 0) && (count < 16))
            {
                Errno err = RenveroFuncs.GetLastError();
                Console.WriteLine("**** FileHandleTransmission RecvFd errno:{0}", err);
                switch (err)
                {
                    case 0:                     // 0
                    case Errno.EINTR:           // 4
                    case Errno.EAGAIN:          // 11    
                        Thread.Sleep(1);
                        continue;

                    default:
                        break;
                }
            }
            break;
        }

        // fdRecv is set to 0 whenever the call failed or no SCM_RIGHTS message came, so callers
        // have to look at the return value and not only the descriptor.
        if ((res >= 0) && (cmsg.cmsg_level == UnixSocketApis.SOL_SOCKET) && (cmsg.cmsg_type == (Int32)SCMRights.SCM_RIGHTS))
        {
            fdRecv = cmsg.fd;
        }
        else
        {
            fdRecv = 0;
        }

        return res;
    }

} // class-end
