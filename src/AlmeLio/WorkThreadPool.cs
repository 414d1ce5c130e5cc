/*
 * Runs queued callbacks on its own background threads. Tasks go into a ConcurrentQueue, and idle
 * workers are woken through a POSIX semaphore called via Libc. If the semaphore cannot be created,
 * every submission goes to the system ThreadPool instead. The number of threads grows under three
 * limits derived from the processor count. Idle workers wait in 2000-unit timed rounds and may
 * retire, and a retiring thread that leaves fewer than two behind starts a replacement.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using SelvaBex;

namespace AlmeLio
{

    /// <summary>
    /// 网络服务线程池，用于处理收发数据事务的线程池
    /// </summary>
    internal static class WorkThreadPool
    {

        #region 字段与属性

        //当前线程数量
        private static volatile int _threadCount = 0;
        //当前空闲线程
        private static volatile int _idleCount = 0;
        //任务对象
        sealed class WaitObject { public WaitCallback CallbackFunc;public object UserData; }
        //任务队列
        private static readonly ConcurrentQueue<WaitObject> WaitWorkTasks = new ConcurrentQueue<WaitObject>();

        ///基础线程数量，最低线程数
        private static readonly int BASE_THREADS;
        ///标准线程数量线程数量，线程数超过此数值将控制线程的增长比率
        private static readonly int STANDARD_THREADS;
        ///可增长线程增长到多少时就不能增长了
        private static readonly int LIMIT_MAX_THREADS;
        ///最后一次增长线程时的服务器时间
        private static long _lastCreateTimeMsec = NowMsec;
        private static readonly IntPtr _sem;
        private static volatile bool _exit = false;
        private static long _lastWorkCompleteTimeMsec = NowMsec;
        private static int _threadCreating = 0;
        private static readonly List<int> _thread_ids = new List<int>();

        #endregion

        #region 构造函数

        /// <summary>
        /// Worked example with 4 processors: BASE_THREADS = 5, STANDARD_THREADS = 34,
        /// LIMIT_MAX_THREADS = 257. With 1 processor: BASE 2, STANDARD raised to 2 + 9 = 11, LIMIT
        /// 65.
        /// </summary>
        static WorkThreadPool()
        {
            //线程控制参数
            int n = Environment.ProcessorCount + 1;
            BASE_THREADS = n > 2 ? n : 2;
            if(BASE_THREADS > 32) BASE_THREADS = 32;
            n = Environment.ProcessorCount * 8 + 2;
            if(n < BASE_THREADS + 9) n = BASE_THREADS + 9;
            STANDARD_THREADS = n;
            n = Environment.ProcessorCount * 64 + 1;
            if(n < 64) n = 64;
            if(n < STANDARD_THREADS + 32) n = STANDARD_THREADS + 32;
            LIMIT_MAX_THREADS = n;
            // Unmanaged memory for the sem_t. It starts at 0 and is shared only among threads of
            // this process (pshared 0).
            _sem = Marshal.AllocHGlobal(64);
            int rc = Libc.Sem_Init(_sem,0,0);
            if(rc != 0) {
                Marshal.FreeHGlobal(_sem);
                _sem = IntPtr.Zero;
                Console.WriteLine("**** AlmeLio.WorkThreadPool: Call sem_init return:{0},errno:{1}",rc,Libc.LastErrno);
            }
            try {
                // After unload, _exit makes workers leave their loops and makes further
                // submissions throw; a failure to subscribe is ignored.
                AppDomain.CurrentDomain.DomainUnload += (_,__)=>_exit = true;
            }catch {}
            // One worker is started up front when the semaphore exists; more are added on demand
            // by QueueUserWorkItem.
            if(_sem != IntPtr.Zero) CreateWorkThread();
        }

        #endregion

        #region 线程访问执行回调函数调用服务函数的方法

        /// <summary>
        /// 检查是否是在线程池中运行的线程
        /// </summary>
        private static bool IsPoolThread => _thread_ids.Contains(Thread.CurrentThread.ManagedThreadId);

        /// <summary>
        /// 向线程池提交一个回调函数,线程池中的线程将会自动依序执行回调函数
        /// </summary>
        /// <param name="waitCallback">回调函数</param>
        /// <param name="userData">调用回调函数时附带的参数</param>
        public static void QueueUserWorkItem(WaitCallback waitCallback, object userData)
        {
            if(waitCallback is null) {
                Console.WriteLine("Error: AlmeLio.WorkThreadPool.QueueUserWorkItem(): Parameter 'WaitCallback' Is Null");
                throw new Exception("Error: AlmeLio.WorkThreadPool.QueueUserWorkItem(): WaitCallback Is Null!");
            }
            if(_exit) throw new Exception("Error: AlmeLio.WorkThreadPool: Thread poll is exitted.");
            if(_sem == IntPtr.Zero) {
                // This is the fallback path used when sem_init failed.
                if(ThreadPool.UnsafeQueueUserWorkItem(waitCallback,userData)) return;
                throw new Exception("AlmeLio.WorkThreadPool.QueueUserWorkItem(): Error add work task to system ThreadPool.");
            }
            var inFullException = false;
            try {
                var waitObj = new WaitObject { CallbackFunc = waitCallback, UserData = userData };
                // A CompareExchange with a comparand of -1 acts here as an atomic read. When any
                // worker is idle, the task is only queued, and the finally block wakes a worker.
                if(Interlocked.CompareExchange(ref _idleCount,0,-1) > 0) {
                    WaitWorkTasks.Enqueue(waitObj);
                    return;
                }
                var nowMsec = NowMsec;
                var threadCount = Interlocked.CompareExchange(ref _threadCount,0,-1);
                if(threadCount >= LIMIT_MAX_THREADS) {
                    if(_limitOutPrintCount++ < 3) {
                        Console.WriteLine("*** AlmeLio.WorkThreadPool.QueueUserWorkItem(): limit threads:{0}, WorkThreads>{1}, WaitTasks={2}, IdleThrads={3}",
                        LIMIT_MAX_THREADS,threadCount,WaitWorkTasks.Count,_idleCount);
                    }
                    // At the thread limit, tasks keep queueing until more than four times the
                    // limit are waiting; beyond that, submission throws and the semaphore is not
                    // posted.
                    if(WaitWorkTasks.Count > LIMIT_MAX_THREADS * 4) {
                        inFullException = true;
                        throw new ThreadPoolFullException("AlmeLio.WorkThreadPool: Worker thread is full.");
                    }
                    WaitWorkTasks.Enqueue(waitObj);
                    return;
                }
                WaitWorkTasks.Enqueue(waitObj);
                if(threadCount >= STANDARD_THREADS) {
                    // Above the standard size, a thread is added only if the last one was created
                    // more than 3 s ago or no task has finished for over 1 s.
                    if(nowMsec - _lastCreateTimeMsec > 3_000L || nowMsec - _lastWorkCompleteTimeMsec > 1000L) { CreateWorkThread(); }
                    return;
                }
                // Below the standard size, once the base count is reached, creation is throttled
                // to one thread per 400 ms.
                if(nowMsec - _lastCreateTimeMsec < 400 && threadCount >= BASE_THREADS) return;
                CreateWorkThread();
            }finally { if(!inFullException) ReleaseSemaphore(); }
        }
        private static void ReleaseSemaphore()
        {
            // Posts only when some worker is idle and the semaphore reads 0, so repeated
            // submissions do not build up a large count. If sem_getvalue fails, cnt stays 0 and a
            // post still happens.
            if(Interlocked.CompareExchange(ref _idleCount,0,-1) < 1)
                return;
            int cnt = 0;
            int rc = Libc.Sem_GetValue(_sem,ref cnt);
            if(rc != 0) Console.WriteLine("**** AlmeLio.WorkThreadPool.ReleaseSemaphre(): call sem_getvalue return:{0},errno:{1}",rc,Libc.LastErrno);
            if(cnt > 0) return;
            rc = Libc.Sem_Post(_sem);
            if(rc != 0) Console.WriteLine("**** SocketCloseHelper call sem_post return:{0},errno:{1},sem..count:{2}",rc,Libc.LastErrno,cnt);
        }

        private static void CreateWorkThread()
        {
            // Only one caller at a time may create a thread; a concurrent caller returns without
            // creating one.
            if(Interlocked.CompareExchange(ref _threadCreating,1,0) != 0)
                return;
            try {
                Thread newThread = new Thread(WorkLoop) { IsBackground = true };
                // The Thread object is passed as its own start argument, and WorkLoop keeps it
                // alive with GC.KeepAlive.
                newThread.Start(newThread);
                _lastCreateTimeMsec = NowMsec;
                Interlocked.Increment(ref _threadCount);
            }finally {
                Interlocked.Exchange(ref _threadCreating,0);
            }
        }
        private static int _limitOutPrintCount = 0;

        #endregion

        #region 任务池操作相关方法,内部字段

        private static WaitObject GetTaskFromQueue()
        {
            if(_exit) return null;
            try {
                if(WaitWorkTasks.TryDequeue(out WaitObject task)) return task;
                return null;
            }catch(Exception err) {
                Console.WriteLine("* ERROR: AlmeLio.WorkThreadPool: Queue.TryDequeue Error:");
                Console.WriteLine(err.Message);
                return null;
            }
        }

        /// <summary>
        /// 工作线程持续执行任务的方法
        /// </summary>
        private static void WorkLoop(object thread_self)
        {
            var err = (Errno)0;
            var startTimeSec = NowMsec / 1000;
            var thread_id = Thread.CurrentThread.ManagedThreadId;
            while(!_exit) {
                err = (Errno)0;
                var obj = GetTaskFromQueue();
                // _idleCount is raised around the wait so that QueueUserWorkItem and
                // ReleaseSemaphore can see a sleeping worker.
                if(obj is null && !_exit) {
                    Interlocked.Increment(ref _idleCount);
                    // EINTR restarts the wait after a yield. A successful wait leaves err at 0,
                    // and any other errno ends the inner loop with err set.
                    while(Libc.Sem_TimedWait(_sem,2000) == -1 && (err = Libc.LastErrno) == Errno.EINTR) {
                        if(_exit) { break; }
                        err = (Errno)0;
                        Libc.SchedYield();
                    }
                    Interlocked.Decrement(ref _idleCount);
                    if(_exit) { break; }
                    if(err != 0) {
                        // ETIMEDOUT and ENOSTR are both treated as a timeout.
                        if(err == Errno.ETIMEDOUT || err == Errno.ENOSTR) {
                            if(WaitWorkTasks.Count > 0) { continue; }
                            // With the queue empty, a worker retires once it has lived over 180 s
                            // or when more than one thread exists; otherwise it keeps waiting.
                            if((NowMsec / 1000 - startTimeSec) > 180 || Interlocked.CompareExchange(ref _threadCount,0,-1) > 1) { break; }
                            continue;
                        }
                        if(err != Errno.ETIMEDOUT) Console.WriteLine("*** AlmeLio.WorkThreadPool/WorkLoop call Libc.Sem_TimeWait: errno:{0}",err);
                        // Any other semaphore error ends this worker.
                        break;
                    }
                }else {
                    if(_exit && obj is null) { break; }
                    try {
                        obj.CallbackFunc(obj.UserData);
                    }catch(ThreadAbortException) { Thread.ResetAbort();
                        break;
                    }catch(Exception e) {
                        Console.WriteLine("* AlmeLio.WorkThreadPool.WorkLoop: Exception occurred when calling the target function:");
                        Console.WriteLine(e);
                    }finally {
                        // This timestamp feeds the one-second rule QueueUserWorkItem uses to
                        // decide whether to grow past the standard size.
                        _lastWorkCompleteTimeMsec = NowMsec;
                    }
                }
            }
            var thc = 0;
            GC.KeepAlive(thread_self);
            thc = Interlocked.Decrement(ref _threadCount);
            // For example, when the last worker retires, the count drops to 0 and a new thread is
            // started, so the pool does not stay empty.
            if(thc < 2) CreateWorkThread();
        }

        #endregion

        private static long NowMsec => RenveroFuncs.NowTimeMsecUtc;

    }

}
