/*
 * Adapts a native epoll engine, reached through RenveroEpollApi, to the monitor contract. The
 * static constructor initializes and starts that engine once per process and hands it one static
 * delegate as the native callback. ListenSocketEvent stores a ListenTaskNode under a fresh integer
 * id in a static dictionary and passes the id as the native user-data pointer. When the engine
 * fires, RenveroEpollEvent_Callback turns the pointer back into the id, removes the node and
 * queues InvokeToCaller on WorkThreadPool, which runs the user callback with the reported event.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using SelvaBex;

namespace AlmeLio
{
    internal sealed class EpollNetEventMonitor : BaseNetEventMonitor
    {
        /// <summary>
        /// One pending wait; ResultEvent starts as TimeOut and the native callback overwrites it
        /// with the reported event before queueing.
        /// </summary>
        private class ListenTaskNode
        {
            public int SocketHandle;
            public SocketEventCallbackFunc Callback;
            public object UserData;
            public SOCKEVENT ResultEvent;
            public SOCKEVENT RequestEvent;
        }

        internal EpollNetEventMonitor()
        {
        }

        /// <summary>
        /// Static, so every instance and the static native callback share it; TryRemove on both the
        /// callback path and the failure paths means a node is dispatched at most once.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ListenTaskNode> _taskDictionary = new ConcurrentDictionary<int, ListenTaskNode>();
        /// <summary>
        /// Held in a static readonly field so the delegate behind _callbackPtr stays reachable for
        /// as long as native code may call it.
        /// </summary>
        private static readonly RenveroEpollApi.RenveroEpoll_Event_Callback _eventCallback = new RenveroEpollApi.RenveroEpoll_Event_Callback(RenveroEpollEvent_Callback);
        private static readonly IntPtr _callbackPtr;
        static EpollNetEventMonitor()
        {
            try
            {
                _callbackPtr = Marshal.GetFunctionPointerForDelegate(_eventCallback);
            }
            catch (Exception ex)
            {
                Console.WriteLine("* Error: AlmeLio.EpollNetEventMonitor:static EpollNetEventMoniter():");
                Console.WriteLine("  Call Marshal.GetFunctionPointerForDelegate Error:\n{0}", ex);
                throw;
            }
            // Init must succeed before Start is tried; either failure throws out of the static
            // constructor, so every later use of this type gets a TypeInitializationException.
            int result = RenveroEpollApi.RenveroEpoll_Init();
            if (result != 0)
            {
                Errno errcode = Libc.GetLastError();
                Console.WriteLine("* Error: 初始化JwsEpoll失败，errno={0}", errcode);
                throw new Exception(string.Format("初始化JwsEpoll引擎失败, errno={0}", errcode));
            }
            if (0 != RenveroEpollApi.RenveroEpoll_Start())
            {
                Errno errcode = Libc.GetLastError();
                Console.WriteLine("* Error: 启动JwsEpoll失败，errno={0}", errcode);
                throw new Exception(string.Format("启动JwsEpoll失败, errno:{0}", errcode));
            }
            // Polls IsRunning up to 10 times at 100 ms intervals, about one second at most; if the
            // engine still is not running, only a warning is printed and construction continues.
            bool running = false;
            for (int i = 0; i < 10 && !running; i++)
            {
                System.Threading.Thread.Sleep(100);
                running = RenveroEpollApi.RenveroEpoll_IsRunning();
            }
            if (!running) Console.WriteLine("***** RenveroEpoll引擎可能没有启动成功 *****");
        }

        /// <summary>
        /// 侦听Socket的任何事件
        /// 错误返回false
        /// </summary>
        /// <param name="fd">Socket对象</param>
        /// <param name="requestEvent">欲侦听的时间</param>
        /// <param name="cbfunc">处理函数</param>
        /// <param name="usrObject">用户状态参数</param>
        /// <param name="timeout_sec">经过指定的时间后仍未有事件触发将以 SOCKEVENT.TimeOut 作为触发的事件触发Socket事件</param>
        internal override bool ListenSocketEvent(int fd, SOCKEVENT requestEvent, SocketEventCallbackFunc cbfunc, object usrObject = null, uint timeout_sec = 30)
        {
            // Zero is the only uint below 1, so a timeout of 0 becomes the default 30 seconds.
            if (timeout_sec < 1) timeout_sec = 30;
            // Only CanRead and CanWrite are accepted; any other event, such as TimeOut or
            // CloseOrError, throws instead of returning false.
            switch (requestEvent)
            {
                case SOCKEVENT.CanRead:
                case SOCKEVENT.CanWrite:
                    break;
                default:
                    throw new Exception("EPOLL 只接受可读/可写状态侦测");
            }

            ListenTaskNode node = new ListenTaskNode
            {
                SocketHandle = fd,
                Callback = cbfunc,
                UserData = usrObject,
                ResultEvent = SOCKEVENT.TimeOut,
                RequestEvent = requestEvent
            };
            // The node is stored before Listen so that a callback arriving at once can already
            // find its id; a failed lookup would make the callback close the socket.
            int id = IdBuilder.AllocId();
            _taskDictionary[id] = node;
            GC.KeepAlive(node.Callback);

            try
            {
                // The id travels to native code as the user-data pointer and comes back unchanged
                // as udata in RenveroEpollEvent_Callback.
                int err = RenveroEpollApi.RenveroEpoll_Listen(fd, requestEvent, (IntPtr)(id), _callbackPtr, timeout_sec);
                if (err != 0)
                {
                    Errno errcode = Libc.GetLastError();
                    Console.WriteLine("AlmeLio.EpollNetEventMonitor.ListenSocketEvent调用JwsEpoll_Listen函数失败: fd:{0}, Errno:{1}", fd, errcode);

                    // On failure no callback will come, so the node is dropped from the dictionary.
                    _taskDictionary.TryRemove(id, out node);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("RenveroNeetEngine.EpollNetEventMonitor.ListenSocketEvent方法: 调用 RenveroEpoll_Listen函数失败:");
                Console.WriteLine(ex);
                // Same cleanup as for an error code, but the exception is then rethrown to the
                // caller instead of returning false.
                _taskDictionary.TryRemove(id, out node);
                throw;
            }

            return true;
        }

        internal override void ClearEvent(int fd)
        {
            RenveroEpollApi.RenveroEpoll_Remove(fd);
        }

        internal override void Close()
        {
            // The engine was started by the static constructor, so closing it affects every
            // instance of this class.
            RenveroEpollApi.RenveroEpoll_Close();
        }



        /// <summary>
        /// Epoll 所使用的回调函数
        /// </summary>
        /// <param name="sck"></param>
        /// <param name="eve"></param>
        /// <param name="udata"></param>
        private static void RenveroEpollEvent_Callback(int sck, SOCKEVENT eve, IntPtr udata)
        {
            try
            {
                // A zero or negative pointer cannot be a stored id, so the event is dropped and
                // the socket is closed when its descriptor is above 3.
                if ((udata == IntPtr.Zero) || ((int)(udata) < 0))
                {
                    Console.WriteLine("*** 在 AlmeLio.EpollNetEventMonitor.RenveroEpollEvent_Callback方法中，发现udata参数的值可疑，其值为：{0}, 事件为：{1}, Socket为：{2}", (int)(udata), eve, sck);
                    if (sck > 3) Libc.Close(sck);
                    return;
                }
                int id = (int)udata;
                ListenTaskNode node;
                // TryRemove looks up and removes in one atomic step, so an id reported twice is
                // dispatched only once; an id that is not found closes the socket instead.
                if (!(_taskDictionary.TryRemove(id, out node)))
                {
                    Console.WriteLine("*** AlmeLio.EpollNetEventMonoitor.RenveroEpollEvent_Callback(): 没有从字典中找到目标对象: sck:{0}, event:{1}, id:{2}", sck, eve, id);
                    if (sck > 3) Libc.Close(sck);
                    return;
                }
                node.ResultEvent = eve;
                // The user callback runs on WorkThreadPool rather than inside this native
                // callback, so a slow handler does not hold up the engine's event delivery.
                WorkThreadPool.QueueUserWorkItem(InvokeToCaller, node);
                GC.KeepAlive(node.Callback);
            }
            catch (ThreadPoolFullException)
            {
                if (sck > 3) Libc.Close(sck);
                Console.WriteLine("AlmeLio.EpollNetEventMonoitor.RenveroEpollEvent_Callback(): ThreadPoll Full Exception.");
            }
            catch (Exception ex)
            {
                if (sck > 3) Libc.Close(sck);
                Console.WriteLine("AlmeLio.EpollNetEventMonoitor.RenveroEpollEvent_Callback() ERROR:");
                Console.WriteLine(ex);
            }
        } // RenveroEpollEventCallback

        private static void InvokeToCaller(object o)
        {
            var node = o as ListenTaskNode;

            if ((null == node) || (null == node.Callback))
            {
                Console.WriteLine("PollNetEventMonitor.InvokeToCaller(): Parameter abnormal:");
                Console.WriteLine(" => target_task_node->null:{0}, target_task_node->null:{1}", (null == node), null != node ? (null == node.Callback).ToString() : "none");
                return;
            }
            try
            {
                // Callback and UserData are cleared only after a normal return; if the callback
                // throws they stay set, but the node is no longer in the dictionary anyway.
                node.Callback(node.ResultEvent, node.UserData);
                node.Callback = null;
                node.UserData = null;
            }
            catch (ThreadPoolFullException)
            {
                Console.WriteLine("AlmeLio.EpollNetEventMonoitor.InvokeToCaller(): Self thread poll is full.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("AlmeLio.EpollNetEventMonoitor.InvokeToCaller(): 回调用户函数时发生错误：");
                Console.WriteLine(ex);
            }
        }
    }
}
