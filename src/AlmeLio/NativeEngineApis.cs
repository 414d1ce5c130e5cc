using System;
using System.Runtime.InteropServices;
using System.Security;
using AlmeLio.Sockets;

namespace AlmeLio
{
    public enum SOCKEVENT
    {
        None = 0,
        CanRead = 1,
        CanWrite = 2,
        TimeOut = 3,
        CloseOrError = 4,
    }

    public delegate void SocketEventCallbackFunc(SOCKEVENT eve, object usrObject);

    public delegate void SendCompleteCallback(RenveroSocket socket, object state, bool isError);

    /// <summary>
    /// The epoll loop of the native library (src/native/peltevex.c): each registration is
    /// reported exactly once, as readable, writable, error/hang-up or TimeOut.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class RenveroEpollApi
    {
        const string LIB = "__Internal";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void RenveroEpoll_Event_Callback(int fd, SOCKEVENT eve, IntPtr udata);

        [DllImport(LIB, EntryPoint = "RenveroEpoll_Init", SetLastError = true)]
        internal static extern int RenveroEpoll_Init();
        [DllImport(LIB, EntryPoint = "RenveroEpoll_Start", SetLastError = true)]
        internal static extern int RenveroEpoll_Start();
        [DllImport(LIB, EntryPoint = "RenveroEpoll_IsRunning")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RenveroEpoll_IsRunning();
        [DllImport(LIB, EntryPoint = "RenveroEpoll_Listen", SetLastError = true)]
        internal static extern int RenveroEpoll_Listen(int fd, SOCKEVENT eve, IntPtr udata, IntPtr callback, uint timeout_sec);
        [DllImport(LIB, EntryPoint = "RenveroEpoll_Remove", SetLastError = true)]
        internal static extern int RenveroEpoll_Remove(int fd);
        [DllImport(LIB, EntryPoint = "RenveroEpoll_Close", SetLastError = true)]
        internal static extern int RenveroEpoll_Close();
    }

    /// <summary>
    /// The listener loop of the native library: calls back whenever a registered listening
    /// socket has connections waiting, and with an error event when it fails or is removed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class RenveroAcceptApi
    {
        const string LIB = "__Internal";

        internal enum RENVERO_ACCEPT_EVENTS
        {
            RENVERO_ACCEPT_EVENT_CONN = 0,
            RENVERO_ACCEPT_EVENT_ERROR = 1,
            RENVERO_ACCEPT_EVENT_REMOVED = 2,
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void AcceptEventCallback(int fd, RENVERO_ACCEPT_EVENTS evt);

        [DllImport(LIB, EntryPoint = "Renvero_Accept_Init", SetLastError = true)]
        internal static extern int Renvero_Accept_Init();
        [DllImport(LIB, EntryPoint = "Renvero_Accept_Add", SetLastError = true)]
        internal static extern int Renvero_Accept_Add(int listenfd, IntPtr callback);
        [DllImport(LIB, EntryPoint = "Renvero_Accept_Remove", SetLastError = true)]
        internal static extern int Renvero_Accept_Remove(int listenfd);
    }
}
