/*
 * Defers closing of socket file descriptors to background worker threads. Add stops event
 * listening for the fd, half-closes it if still open, then puts it in a shared concurrent bag and
 * may post a POSIX semaphore. DoClose workers take fds from the bag and close them. When the bag
 * is empty they block on the semaphore with a timed wait. The static constructor sets the worker
 * cap and starts the first worker, and Add may start more.
 */
using System;
using System.Collections.Concurrent;

using SelvaBex;

namespace AlmeLio.Sockets
{
    internal static class SocketCloseHelper
    {
        /// <summary>
        /// Shared between Add and every worker; the bag keeps no order, so fds are not closed in
        /// the order they were added.
        /// </summary>
        private static readonly ConcurrentBag<int> _socketFdPool = new ConcurrentBag<int>();
        private static int _threadCount = 0;
        private static readonly int _maxThreads = 2;
        /// <summary>
        /// Counts workers blocked in the timed wait; ReleaseSemaphore posts only while this is
        /// positive.
        /// </summary>
        private static int _idleThreads = 0;
        private static readonly IntPtr _sem;
        private const SyscallPoll.PollEvents evts = SyscallPoll.PollEvents.POLLERR | SyscallPoll.PollEvents.POLLHUP | SyscallPoll.PollEvents.POLLNVAL | SyscallPoll.PollEvents.POLLRDHUP;
        /// <summary>
        /// Set to 1 while one caller creates a thread, so concurrent Add calls never start two
        /// workers at once.
        /// </summary>
        private static int _creatingThread = 0;

        static SocketCloseHelper()
        {
            // Roughly half the processors, rounded up: 8 processors give 4, and 1 gives 1. The
            // result is then clamped to the range 1 to 16.
            _maxThreads = (Environment.ProcessorCount + 1) / 2;
            if (_maxThreads < 1) _maxThreads = 1;
            if (_maxThreads > 16) _maxThreads = 16;

            // Raw unmanaged storage for the semaphore. It is initialised as not shared between
            // processes, with a count of 0.
            _sem = System.Runtime.InteropServices.Marshal.AllocHGlobal(64);
            var ret = Libc.Sem_Init(_sem, 0, 0);
            if (ret != 0) Console.WriteLine($"**** SocketCloseHelper call sem_init return:{ret}");

            // The first worker starts here, so _threadCount becomes 1 once it runs.
            var h = new System.Threading.Thread(new System.Threading.ThreadStart(DoClose)) { IsBackground = true };
            h.Start();
        }

        public static void Add(int sckfd, bool isclosed, bool isunix)
        {
            // 将会调用线程内的内核SocketCloseHelper.DoClose, 以执行Socket关闭任务

            if (sckfd < 3) return;
            NetCore.RemoveEventListenTask(sckfd);
            if (!isclosed)
            {
                // Linger of 3 is applied only when the send side was shut down successfully.
                if (TrySocketShutdown(sckfd))
                {
                    if (UnixSocketApis.SetLinger(sckfd, true, 3) != 0)
                    {
                        var err = Libc.GetLastError();
                    }
                }
            }
            // The comparand -1 never matches a non-negative count, so this is only an atomic read
            // of _threadCount.
            var c = System.Threading.Interlocked.CompareExchange(ref _threadCount, 0, -1);
            // With a cap of 4, when 4 workers exist and more than 40 fds are queued, the caller
            // closes the fd itself instead of queueing it.
            if (c >= _maxThreads && _socketFdPool.Count > _maxThreads * 10)
            {
                Errno err = 0;
                if (Libc.Close(sckfd) == -1)
                {
                    // On EINTR the fd is already released, so it is not closed again.
                    if ((err = RenveroFuncs.GetLastError()) == Errno.EINTR)
                        err = 0;
                }
                if (err != 0) Console.WriteLine("AlmeLio.Sockets.SocketCloseHelper.Add/close Error, errno={0}, fd={1}", err, sckfd);
                return;
            }

            _socketFdPool.Add(sckfd);
            ReleaseSemaphore();

            // No new worker is started once the cap is reached or while any worker sits idle on
            // the semaphore.
            if (c >= _maxThreads || System.Threading.Interlocked.CompareExchange(ref _idleThreads, 0, -100) > 0) return;
            // A new worker is added only when the backlog reaches five per existing worker; with c
            // = 2, a bag of 7 starts none.
            if (_socketFdPool.Count < c * 5 && c > 0) return;
            if (System.Threading.Interlocked.CompareExchange(ref _creatingThread, 1, 0) != 0) return;
            try
            {
                System.Threading.Thread h = new System.Threading.Thread(new System.Threading.ThreadStart(DoClose)) { IsBackground = true };
                try
                {
                    h.Start();
                }
                catch
                {
                }
            }
            finally
            {
                // Cleared in finally, so a failed thread creation still lets later calls try
                // again.
                System.Threading.Interlocked.Exchange(ref _creatingThread, 0);
            }
        }

        private static bool TrySocketShutdown(int sckfd)
        {
            Errno err = 0;
            // Retries while the call fails with EINTR. Any other error ends the loop and makes the
            // method return false.
            while (UnixSocketApis.shutdown(sckfd, SocketShutdown.Send) == -1)
            {
                err = Libc.GetLastError();
                if (err == Errno.EINTR)
                {
                    err = 0;
                    Console.WriteLine($"AlmeLio.Sockets.SocketCloseHelper.TrySocketShutdown: call shutdown() errno is EINTR");
                    continue;
                }
                break;
            }
            return (err == 0);
        }

        private static void ReleaseSemaphore()
        {
            // Uses the same read-only CompareExchange trick. It posts only when something is
            // queued and at least one worker is waiting.
            if (_socketFdPool.Count < 1 || System.Threading.Interlocked.CompareExchange(ref _idleThreads, 0, -1) < 1) return;
            int scount = 0;
            int ret = Libc.Sem_GetValue(_sem, ref scount);
            if (ret != 0) Console.WriteLine($"**** AlmeLio.Sockets.SocketCloseHelper call sem_getvalue return:{ret},errno:{Libc.LastErrno}");
            // A positive count already wakes a waiter, so posting again would only leave extra
            // wakeups behind.
            if (scount > 0) return;
            ret = Libc.Sem_Post(_sem);
            if (ret != 0) Console.WriteLine($"**** AlmeLio.Sockets.SocketCloseHelper call sem_post return:{ret},errno:{Libc.LastErrno},sem..count:{scount}");
        }

        private static void DoClose()
        {
            System.Threading.Interlocked.Increment(ref _threadCount);
            while (true)
            {
                if (_socketFdPool.Count < 1)
                {
                    var s = DateTime.Now.Ticks / 10000;
                    System.Threading.Interlocked.Increment(ref _idleThreads);
                    Errno err = 0;
                    // An EINTR interruption yields and waits again. A post or a timeout ends the
                    // wait.
                    while (Libc.Sem_TimedWait(_sem, 2000) == -1 && (err = Libc.LastErrno) == Errno.EINTR)
                    {
                        Libc.SchedYield();
                        err = 0;
                    }
                    System.Threading.Interlocked.Decrement(ref _idleThreads);
                    if (err != 0 && err != Errno.ETIMEDOUT) Console.WriteLine($"*** SocketCloseHelper call sem_timedwait errno:{err},time:{DateTime.Now.Ticks / 10000 - s}msec");
                    if (err == Errno.ETIMEDOUT && _socketFdPool.Count < 1)
                    {
                        // The new count must still exceed 1 for this worker to exit. With 3
                        // workers the first to time out leaves, but with 2 neither does, so two
                        // workers stay alive.
                        if (System.Threading.Interlocked.Decrement(ref _threadCount) > 1) return;
                        System.Threading.Interlocked.Increment(ref _threadCount);
                    }
                }
                int fd;
                // TryTake can fail after a wakeup if another worker took the fd first; the loop
                // then simply starts over.
                if (_socketFdPool.TryTake(out fd))
                {
                    Errno err = 0;
                    if (Libc.Close(fd) == -1)
                    {
                        // On EINTR the fd is already released, so it is not closed again.
                        if ((err = RenveroFuncs.GetLastError()) == Errno.EINTR)
                            err = 0;
                    }
                    if (err != 0) Console.WriteLine("AlmeLio.Sockets.SocketCloseHelper.DoClose/close error, errno={0}, fd={1}", err, fd);
                }
            }
        }
    }
}
