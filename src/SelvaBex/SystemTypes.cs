/*
 * Holds Linux numeric constants for native calls. Fixed values sit in enums, and the Defs struct
 * receives values read from the platform at run time.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaBex
{
    /// <summary>
    /// Linux errno values used by the system layer.
    /// </summary>
    public enum Errno
    {
        ENOENT = 2,
        EINTR = 4,
        EAGAIN = 11,
        ENOSTR = 60,
        EREMOTE = 66,
        EADDRINUSE = 98,
        ECONNRESET = 104,
        EISCONN = 106,
        ETIMEDOUT = 110,
        EALREADY = 114,
        EINPROGRESS = 115,
    }

    /// <summary>
    /// Linux signal numbers; SIGCLD is the older name for the child-status signal.
    /// </summary>
    public enum SigNum
    {
        SIGINT = 2,
        SIGKILL = 9,
        SIGUSR1 = 10,
        SIGUSR2 = 12,
        SIGPIPE = 13,
        SIGTERM = 15,
        SIGCLD = 17,
    }

    /// <summary>
    /// The hex values are the octal mode bits 0400, 0200, 040, 020, 04 and 02, so DEFFILEMODE is
    /// 0666: read and write for owner, group and others.
    /// </summary>
    [Flags]
    public enum FilePermissions : uint
    {
        S_IRUSR = 0x100, S_IWUSR = 0x080,
        S_IRGRP = 0x020, S_IWGRP = 0x010,
        S_IROTH = 0x004, S_IWOTH = 0x002,
        DEFFILEMODE = S_IRUSR | S_IWUSR | S_IRGRP | S_IWGRP | S_IROTH | S_IWOTH,
    }

    /// <summary>
    /// Only the zero-valued O_RDONLY is fixed here; O_CREAT and O_NONBLOCK come from Defs.
    /// </summary>
    [Flags]
    public enum OpenFlags
    {
        O_RDONLY = 0,
    }

    public enum FcntlCommand
    {
        F_GETFL = 3,
        F_SETFL = 4,
    }

    public enum SeekFlags
    {
        SEEK_SET = 0,
    }

    public enum SysconfName
    {
        _SC_NPROCESSORS_ONLN = 84,
    }

    [Flags]
    public enum WaitOptions
    {
        WNOHANG = 1,
    }

    /// <summary>
    /// Match shutdown()'s SHUT_WR and SHUT_RDWR values on Linux.
    /// </summary>
    public enum SocketShutdown
    {
        Send = 1,
        Both = 2,
    }

    public enum SCMRights
    {
        SCM_RIGHTS = 1,
    }

    /// <summary>
    /// System constants, laid out exactly as the native get_system_defines() fills them
    /// (src/native/peltevex.c).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Defs
    {
        /// <summary>
        /// Every field is an int, so the native side sees a flat run of ints; inserting or
        /// reordering a field shifts every value after it.
        /// </summary>
        public int AF_UNIX_VALUE;
        public int AF_LOCAL_VALUE;
        public int AF_INET_VALUE;
        public int AF_INET6_VALUE;
        public int SOCK_STREAM_VALUE;
        public int SOCK_DGRAM_VALUE;
        public int IPPROTO_IP_VALUE;
        public int IPPROTO_TCP_VALUE;
        public int IPPROTO_UDP_VALUE;
        public int IPPROTO_IPV6_VALUE;
        public int IPV6_V6ONLY_VALUE;
        public int SOL_TCP_VALUE;
        public int TCP_NODELAY_VALUE;
        public int TCP_CORK_VALUE;
        public int TCP_DEFER_ACCEPT_VALUE;
        public int MSG_OOB_VALUE;
        public int MSG_PEEK_VALUE;
        public int MSG_WAITALL_VALUE;
        public int MSG_DONTWAIT_VALUE;
        public int MSG_NOSIGNAL_VALUE;
        public int O_NONBLOCK_VALUE;
        public int O_CREAT_VALUE;
        public int SO_SNDBUF_VALUE;
        public int SO_RCVBUF_VALUE;
        public int SO_REUSEADDR_VALUE;
        public int SO_SNDTIMEO_VALUE;
        public int SO_RCVTIMEO_VALUE;
        public int SO_LINGER_VALUE;
        public int SO_ERROR_VALUE;
        public int SOL_SOCKET_VALUE;
        public int PATH_MAX_VALUE;
        public int PR_SET_NAME_VALUE;
    }
}
