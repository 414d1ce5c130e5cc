/*
 * Static entry point that picks one process-wide event engine and exposes it together with
 * listener management and a logging hook. The static constructor chooses epoll on Linux when
 * UnixSocketApis.SOCK_STREAM is 1; otherwise it tries kqueue and falls back to PollNetDataMonitor
 * if that constructor throws. AsyncWaitRead and AsyncWaitWrite check the fd and timeout before
 * handing a one-shot wait to that engine. Listeners are SocketAcceptor objects held in a list
 * until they are removed or closed.
 */
using AlmeLio.Sockets;
using System;
using System.Collections.Generic;
using SelvaBex;

namespace AlmeLio
{
    /// <summary>
    /// 侦听类
    /// </summary>
    public static class NetCore
    {
        private static readonly BaseNetEventMonitor _netEventCore;
        static NetCore()
        {
            // Linux 下使用 Epoll，其它系统先尝试 Kqueue，失败则使用 Poll
            if (RenveroFuncs.IsLinux && UnixSocketApis.SOCK_STREAM == 1) 
            {
                _netEventCore = new EpollNetEventMonitor();
            }
            else
            {
                try
                {
                    _netEventCore = new KqueueNetDataMonitor();
                }
                catch
                {
                    _netEventCore = new PollNetDataMonitor();
                }
            }
        }

        /// <summary>
        /// Null by default, in which case WriteLog discards every message.
        /// </summary>
        private static Action<string> _logWriteFunction;
        /// <summary>
        /// 设置日志输出方法：message log
        /// </summary>
        /// <param name="func">当非空，本类内部的日志会传给func并要求外部记录它们</param>
        public static void SetLogOutputFunction(Action<string> func)
        {
            _logWriteFunction = func;
        }
        internal static void WriteLog(string msg)
        {
            if (null == _logWriteFunction) return;
            // A throwing log sink is reported on the console and never propagates to the caller of
            // WriteLog.
            try
            {
                _logWriteFunction(msg);
            }
            catch(Exception ex)
            {
                Console.WriteLine("AlmeLio.NetCore: Write log error:");
                Console.WriteLine(ex.Message);
            }
        }

        #region 相关方法
        private static readonly List<SocketAcceptor> _acceptors = new List<SocketAcceptor>();
        public static void AddListener(int sockfd, bool isSsl, Action<int, RenveroSocketAddrInfo, bool> callback)
        {
            var acceptor = new SocketAcceptor(sockfd, isSsl);
            _acceptors.Add(acceptor);
            acceptor.StartAsyncAccept(callback);
        }


        public static void RemoveListener(int sckfd)
        {
            // Only the first acceptor with a matching handle is removed and closed; an unknown fd
            // does nothing.
            for (int i = 0; i < _acceptors.Count; i++)
            {
                if (_acceptors[i].SocketHandle == sckfd)
                {
                    SocketAcceptor acceptor = _acceptors[i];
                    _acceptors.RemoveAt(i);
                    acceptor.Close();
                    return;
                }
            }
        }
        /// <summary>
        /// 关闭所有的套接字侦听
        /// </summary>
        public static void CloseAllListens()
        {
            if (_acceptors.Count < 1) return;
            foreach (var acceptor in _acceptors)
            {
                acceptor.Close();
            }
            _acceptors.Clear();
        }

        private static bool _closed;
        /// <summary>
        /// 关闭网络事件引擎
        /// </summary>
        public static void CloseEngine()
        {
            // Only the first call closes the engine; later calls return at once, and the engine is
            // never rebuilt because only the static constructor creates it.
            if (_closed) return;
            _closed = true;

            if (null != _netEventCore)
            {
                _netEventCore.Close();
            }
        }

        public static void RemoveEventListenTask(int fd)
        {
            _netEventCore.ClearEvent(fd);
        }

        /// <summary>
        /// 提交一个可读事件请求
        /// </summary>
          public static bool AsyncWaitRead(int fd, SocketEventCallbackFunc cb, object usrObject = null, uint timeout_sec=30)
        {
            // Descriptors below 3 are refused with false before they reach the engine, and a
            // timeout of 0 becomes 30 seconds.
            if (fd < 3) return false;
            if (timeout_sec < 1) timeout_sec = 30;

            return _netEventCore.ListenSocketEvent(fd, SOCKEVENT.CanRead, cb, usrObject, timeout_sec);
        }
        public static bool AsyncWaitWrite(int fd, SocketEventCallbackFunc cbFunc, object usrObject = null, uint timeout_sec = 30)
        {
            if (fd < 3) return false;
            if (timeout_sec < 1) timeout_sec = 30;
            return _netEventCore.ListenSocketEvent(fd, SOCKEVENT.CanWrite, cbFunc, usrObject, timeout_sec);
        }

        #endregion

        public static int SocketConnectionCount { get { return RenveroSocketConnCounter.Count; } }
    }
}
