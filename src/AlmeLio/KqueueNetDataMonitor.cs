/*
 * Implements the monitor contract with a kqueue opened through libc.dylib. The constructor opens
 * the queue and starts a background thread that waits in kevent with a 300 ms limit, stamps
 * PollEventStartTimeSec around each wait, scans for expired waits and maps each returned event to
 * a SOCKEVENT. Pending waits live in _onlineSockets, keyed by fd. GetAndRemove takes each entry
 * out under the lock, so whichever of an event or the timeout scan reaches it first delivers the
 * single callback through Work on WorkThreadPool.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using SelvaBex;

namespace AlmeLio
{
    // Kqueue网络事件引擎
    internal sealed partial class KqueueNetDataMonitor : BaseNetEventMonitor
    {
        private int _kqueueId;
        public KqueueNetDataMonitor()
        {

            _kqueueId = Kqueue();
            // kqueue() returns -1 on failure; a descriptor of 0 is also refused, because 0 in
            // _kqueueId is the value that stops the loop thread.
            if (_kqueueId < 1) throw new Exception();
            var thd = new Thread(LoopThreadFunc) { IsBackground = true };
            thd.Start();
        }
        // Socket Fd -> flag
        private readonly Dictionary<int, UserInfo> _onlineSockets = new Dictionary<int, UserInfo>();
        /// <summary>
        /// Millisecond stamp of the last timeout scan; it is written only by CheckTimeOut on the
        /// loop thread.
        /// </summary>
        private long _lastCheckTimeoutMsec = RenveroFuncs.NowTimeMsecUtc;
        private class UserInfo
        {
            public SocketEventCallbackFunc CbFunc;
            /// <summary>
            /// Set when the entry is created, so a wait's timeout counts from the ListenSocketEvent
            /// call, not from the last kevent return.
            /// </summary>
            public readonly long StartTimeMsec = RenveroFuncs.NowTimeMsecUtc;
            public long TimeoutMsec;
            /// <summary>
            /// This default is replaced by the loop or by the timeout scan before Work runs the
            /// callback.
            /// </summary>
            public SOCKEVENT ResultEvent = SOCKEVENT.CloseOrError;
            public object UserObject = null;
        }


        /// <summary>
        /// The timeout is given in seconds and stored in milliseconds, e.g. 30 becomes 30000; a
        /// value of 0 is kept and expires at the next scan.
        /// </summary>
        internal override bool ListenSocketEvent(int fd, SOCKEVENT requestEvent, SocketEventCallbackFunc cbfunc, object usrObject, uint timeout=30)
        {
            var item = new UserInfo() 
            {
                CbFunc = cbfunc,
                UserObject = usrObject,
                TimeoutMsec = timeout * 1000L,
            };
            lock (_onlineSockets)
            {
                // The entry is added before Register so that an event reported right after
                // registration can find it; Dictionary.Add throws if the fd already has a pending
                // wait.
                _onlineSockets.Add(fd, item);

                if (Register(fd, requestEvent)) return true;
                
                // Registration failed, so the entry is taken back and no callback will ever come
                // for this wait.
                _onlineSockets.Remove(fd);
                return false;
            }
        }

        internal override void ClearEvent(int fd)
        {
        }

        internal override void Close()
        {
            if (0 == _kqueueId) return;
            // The loop thread exits at its next check, within about 300 ms of the wait timeout,
            // and closes the kqueue descriptor then.
            _kqueueId = 0;
        }

        private unsafe void LoopThreadFunc()
        {
            // At most 25 events are collected per kevent call; further ready events are returned
            // by the following calls.
            var events = new _kevent[25];
            // With nsec in nanoseconds, this is a 300 ms wait, so timeout scans and the Close
            // check run about three times a second even when the queue is idle.
            var st = new Timespec { sec = (IntPtr)0, nsec = (IntPtr)300000000 };
            // Copied so that the descriptor can still be closed after Close has set _kqueueId to
            // 0.
            int kqueueId = _kqueueId;
            while (_kqueueId != 0)
            {
                int cnt;
                fixed (_kevent* ptrevent = events)
                {
                    // The stamp is 0 while the thread is blocked in kevent and the current second
                    // after it returns, so PollEventTimeout is true only when the loop has spent
                    // over 8 seconds outside kevent since its last return.
                    PollEventStartTimeSec = 0;
                    // No change list is passed, so this call only collects events that are ready.
                    cnt = Kevent(_kqueueId, null, 0, ptrevent, events.Length, &st);
                }
                PollEventStartTimeSec = RenveroFuncs.NowTimeMsecUtc / 1000;
                // Runs after every wakeup, including timeouts with no events, so expired waits are
                // found on an idle queue as well.
                CheckTimeOut(null);
                // 时间到啦 或 没有事件啊
                if (cnt == 0) continue;

                // A negative count is only logged; the loop then waits again.
                if (cnt < 0)
                {
                    Console.WriteLine("kevent return error, errno={0}", Libc.GetLastError());
                }
                else
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        var ev = events[i];
                        // ident carries the fd; when the timeout scan already took this wait,
                        // GetAndRemove returns null and the event is ignored.
                        var item = GetAndRemove((int)(uint)ev.ident);
                        if (item == null) continue;
                        // EOF is checked before the filter, so a readable socket whose event has
                        // EOF set is reported as CloseOrError, not CanRead.
                        if (((EV_CTL)ev.flags & EV_CTL.EV_EOF) == EV_CTL.EV_EOF)
                        {
                            item.ResultEvent = SOCKEVENT.CloseOrError;
                        }
                        else
                        {
                            if (ev.filter == (int)EV_FILTER.EVFILT_READ)
                                item.ResultEvent = SOCKEVENT.CanRead;
                            else if (ev.filter == (int) EV_FILTER.EVFILT_WRITE)
                                item.ResultEvent = SOCKEVENT.CanWrite;
                            else item.ResultEvent = SOCKEVENT.CloseOrError;
                        }
                        // 交给线程池处理吧
                        WorkThreadPool.QueueUserWorkItem(Work, item);
                    }
                }
            }
            Libc.Close(kqueueId);
        }
        /// <summary>
        /// Looks up and removes in one locked step; the event loop and the timeout scan both go
        /// through here, so each wait is delivered at most once.
        /// </summary>
        private UserInfo GetAndRemove(int fd)
        {
            UserInfo item;
            lock (_onlineSockets)
            {
                if (!_onlineSockets.TryGetValue(fd, out item)) return null;
                if (item != null) _onlineSockets.Remove(fd);
            }
            return item;
        }

        private static void Work(object state)
        {
            UserInfo item = (UserInfo)state;
            // An entry with no callback is dropped silently; exceptions thrown by the callback are
            // logged, so none escapes onto the pool thread.
            if (null == item.CbFunc) return;
            try
            {
                item.CbFunc(item.ResultEvent, item.UserObject);
            }
            catch (Exception ex)
            {
                Console.WriteLine("AlmeLio.KqueueNetDataMonitor: the socket event callback failed:\n{0}", ex);
            }
        }

        #region Timeout

        private void CheckTimeOut(object o)
        {
            // Entries older than their own timeout are reported as TimeOut, and a scan runs at
            // most once every 2 seconds.
            if (_onlineSockets.Count < 1) return;
            // E.g. last scan at 10000 ms and now 11500 ms give 1500, which is below 2000, so this
            // scan is skipped.
            if (RenveroFuncs.NowTimeMsecUtc - _lastCheckTimeoutMsec < 2000) return;
            _lastCheckTimeoutMsec = RenveroFuncs.NowTimeMsecUtc;
            // Expired fds are collected first and removed afterwards, because removing from the
            // dictionary while enumerating its Keys would throw.
            List<int> fds = new List<int>();
            lock (_onlineSockets)
            {
                foreach (int t in _onlineSockets.Keys)
                {
                    var entry = this._onlineSockets[t];
                    // The scan stamp serves as now: an entry started at 1000 ms with a 30000 ms
                    // limit expires once the stamp reaches 31000.
                    if (this._lastCheckTimeoutMsec - entry.StartTimeMsec < entry.TimeoutMsec) continue;
                    fds.Add(t);
                }
            }
            if (fds.Count < 1) return;
            foreach (int aFd in fds)
            {
                var item = GetAndRemove(aFd);
                // Null means an event delivered this wait between the scan and this point, so it
                // is skipped.
                if (null == item) continue;
                UnRegister(aFd);
                item.ResultEvent = SOCKEVENT.TimeOut;
                // 这里不能阻塞的
                WorkThreadPool.QueueUserWorkItem(Work, item);
            }
        }
        #endregion

        #region 常量及结构

        /// <summary>
        /// Bits passed in and returned through _kevent.flags; the event loop tests only EV_EOF.
        /// </summary>
        [Flags]
        private enum EV_CTL : ushort
        {
            EV_ADD      = 0x0001,           // add event to kq (implies enable)
            EV_DELETE   = 0x0002,           // delete event from kq
            EV_ENABLE   = 0x0004,           // enable event
            EV_DISABLE  = 0x0008,           // disable event (not reported)
            EV_ONESHOT  = 0x0010,           // only report one occurrence
            EV_CLEAR    = 0x0020,           // clear event state after reporting
            ///////////////////////////////// flags
            EV_EOF      = unchecked((ushort)0x8000),   // EOF detected
            EV_ERROR    = 0x4000,           // error, data contains errno
        }

        /// <summary>
        /// Filter values are negative constants; the loop compares them with _kevent.filter after
        /// casting both to int.
        /// </summary>
        private enum EV_FILTER : short
        {
            EVFILT_READ = -1,               /* read events EVFILT_READ == (-1) */
            EVFILT_WRITE = -2,              /* write events */
            EVFILT_AIO = -3,                /* attached to aio requests */
            EVFILT_VNODE = -4,              /* attached to vnodes */
        }
        /// <summary>
        /// Field order and pointer-sized members follow the native struct kevent, so an array of
        /// these can be passed to kevent by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct _kevent
        {
            public UIntPtr ident;           // 事件标识，对于socket等于fd
            public short filter;		// EVFILT_READ == (-1)...
            public ushort flags;           // 相当于EPOLL的 一堆EPOLLxxx
            public uint fflags;
            public IntPtr data;
            public unsafe void* udata;      // 用户自定义数据
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Timespec
        {
            public IntPtr sec;
            public IntPtr nsec;
        }

        #endregion

        #region P/Invoke

        /// <summary>
        /// If this library cannot be loaded, the first Kqueue call throws, and that exception
        /// propagates out of the constructor.
        /// </summary>
        private const string LIBC = "libc.dylib";

        // kqueue() 成功返回一个整数
        //  失败返回 -1
        [DllImport(LIBC, EntryPoint = "kqueue", SetLastError = true)]
        private static extern int Kqueue();

        [DllImport(LIBC, EntryPoint = "kevent", SetLastError = true)]
        private static extern unsafe int Kevent(int kq, _kevent* changelist, int nchanges, _kevent* eventlist, int nevents, Timespec* timeout);

        #endregion

    }
}
