/*
 * Binds C library calls through P/Invoke for processes, files, environment, signals, timers,
 * semaphores, pthread mutexes and condition variables, and dynamic loading, and adds small managed
 * wrappers on top of them. Each import sets SetLastError, so errno from the most recent call can
 * be read through GetLastError. The wrappers ReadLink and SetThreadName read it when their call
 * fails, and Sem_TimedWait reads it inside its clock retry. Platform-dependent constants come from
 * OSDEFS, which is read once when the class is first used. Pointer overloads leave every buffer,
 * semaphore, mutex and condition variable owned and sized by the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;

namespace SelvaBex
{
    /// <summary>
    /// Applied at class level so the attribute covers every import inside. On runtimes that honour
    /// it, this drops the per-call security stack walk.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class Libc
    {
        /// <summary>
        /// Library name for the imports that use the constant; imports that spell "libc" inline
        /// bind the same library.
        /// </summary>
        const string LIBC = "libc";
        const string INTERNAL = "__Internal";

        /// <summary>
        /// Supplies platform values such as PATH_MAX_VALUE, PR_SET_NAME_VALUE and O_CREAT_VALUE,
        /// used by ReadLink, SetThreadName and Open.
        /// </summary>
        public static readonly Defs OSDEFS = OsDefs.Defs;

        //---------------------------------------------------------------------------------------libc debug-----
        //none
        //---------------------------------------------------------------------------------------libc dll-----
        [DllImport("libc", EntryPoint = "sched_yield", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int SchedYield();
        /// <summary>
        /// Source and destination must not overlap. Because len is an int, one call copies at most
        /// int.MaxValue bytes.
        /// </summary>
        [DllImport("libc", EntryPoint = "memcpy", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr MemCpy(IntPtr dest, IntPtr src, int len);
        /// <summary>
        /// Only the low byte of v is written into each of the n bytes.
        /// </summary>
        [DllImport("libc", EntryPoint = "memset", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr MemSet(IntPtr dest, int v, int n);
        /// <summary>
        /// Returns 0 on success, or -1 with errno set.
        /// </summary>
        [DllImport("libc", EntryPoint = "unlink", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int UnLink([MarshalAs(UnmanagedType.LPStr)] string pathname);
        /// <summary>
        /// Ends the process at once, without running atexit handlers or flushing C stdio buffers,
        /// unlike Exit below.
        /// </summary>
        [DllImport("libc", EntryPoint = "_exit", SetLastError = true)]
        public static extern void _Exit(int status);
        /// <summary>
        /// Runs C atexit handlers and flushes stdio before the process ends.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "exit", SetLastError = true)]
        public static extern void Exit(int status);
        /// <summary>
        /// Returns 0 in the child, the child's pid in the parent, or -1 on failure. Only the
        /// calling thread continues in the child.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "fork", SetLastError = true)]
        public static extern int Fork();
        /// <summary>
        /// Takes a raw signal number; the overload further down takes a SigNum instead.
        /// </summary>
        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Kill(int pid, int tag);
        /// <summary>
        /// The argument is in microseconds.
        /// </summary>
        [DllImport("libc", EntryPoint = "usleep", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int USleep(int usec);
        [DllImport("libc", EntryPoint = "getppid", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetParentPid();
        [DllImport("libc", EntryPoint = "getpid", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int GetPid();
        [DllImport("libc", EntryPoint = "uname", SetLastError = true)]
        //==> Upon successful completion, getdomainname(), gethostname(), 
        //and uname() shall return 0.Otherwise, -1 shall be returned and errno 
        //set to indicate the error.The uname() function may fail if:

        //[EFAULT]         The buf argument points outside the allocated address space of the process.
        public static extern int UnixName(IntPtr buf);
        /// <summary>
        /// Returns the pid of the reaped child, or -1 on error. Depending on options it can also
        /// return 0 when no child has changed state. Exit code or signal is packed into status.
        /// </summary>
        [DllImport("libc", EntryPoint = "waitpid", SetLastError = true)]
        public static extern int WaitPid(int pid, out int status, WaitOptions options);
        [DllImport(LIBC, EntryPoint = "setsid", SetLastError = true)]
        public static extern int SetSid();
        [DllImport(LIBC, EntryPoint = "dup2", SetLastError = true)]
        public static extern int Dup2(int oldfd, int newfd);
        /// <summary>
        /// On success the new niceness is returned, and that value can itself be -1.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "nice", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Nice(int inc);
        /// <summary>
        /// Returns null when no entry exists. Otherwise the pointer refers to libc storage that the
        /// next lookup may overwrite, so copy the fields out first.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "getpwnam", SetLastError = true)]
        public static extern unsafe Passwd* GetPwByName(string name);
        [DllImport(LIBC, EntryPoint = "getpwuid", SetLastError = true)]
        public static extern unsafe Passwd* GetPwByUid(uint uid);
        /// <summary>
        /// When dropping privileges, change the group before the user, because a lowered effective
        /// uid may no longer be allowed to change the gid.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "setegid", SetLastError = true)]
        public static extern int SetEGID(uint gid);
        [DllImport(LIBC, EntryPoint = "seteuid", SetLastError = true)]
        public static extern int SetEUID(uint uid);
        /// <summary>
        /// Raw binding; callers go through Chmod, which casts the FilePermissions value to int.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "chmod", SetLastError = true), SuppressUnmanagedCodeSecurity]
        internal static extern int Syscall_chmod(string path, int mode);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Chmod(string path, FilePermissions mode) => Syscall_chmod(path, (int)mode);
        /// <summary>
        /// argv is marshalled as an array of ANSI string pointers, and execvp expects its last
        /// entry to be null. On success the call never returns; a return value means failure.
        /// </summary>
        [DllImport("libc", EntryPoint = "execvp", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Execvp([In, MarshalAs(UnmanagedType.LPStr)] string path, [In] string[] argv);

        /// <summary>
        /// Both overloads reach the same variadic entry. This one passes every argument as a
        /// pointer-sized integer.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "prctl", SetLastError = true)]
        private static extern int PrCtl(int opt, nuint arg2, nuint arg3, nuint arg4, nuint arg5);
        /// <summary>
        /// Pointer form of arg2, used by SetThreadName to pass the name buffer.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "prctl", SetLastError = true)]
        private static extern unsafe int PrCtl(int opt, void* arg2, nuint arg3, nuint arg4, nuint arg5);
        //---------------------------------------------------------------------------------------libc enviroment-----
        [DllImport(LIBC, EntryPoint = "setenv", SetLastError = true)]
        public static extern int SetEnv([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value, [MarshalAs(UnmanagedType.Bool)] bool overwrite);
        /// <summary>
        /// Removes the variable from this process's environment only.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "unsetenv", SetLastError = true)]
        public static extern int UnSetEnv([MarshalAs(UnmanagedType.LPStr)] string name);
        /// <summary>
        /// The returned pointer refers into the process environment and must not be freed. GetEnv
        /// wraps this call.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "getenv", SetLastError = true)]
        private static extern IntPtr Syscall_GetEnv([MarshalAs(UnmanagedType.LPStr)] string name);
        //---------------------------------------------------------------------------------------libc file system-----
        [DllImport(LIBC, EntryPoint = "lseek64", SetLastError = true)]
        public static extern long LSeek(int fd, long offset, SeekFlags whence);
        /// <summary>
        /// mode is only read when flags create a file; the managed overloads below enforce passing
        /// it for O_CREAT.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "open", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining), SuppressUnmanagedCodeSecurity]
        public static extern int Open(string pathname, int flags, int mode);
        /// <summary>
        /// count is pointer-sized to match size_t, and the long result matches ssize_t. Public
        /// overloads below do the narrowing.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "write", SetLastError = true)]
        private static extern unsafe long Write(int fileDescriptor, void* buf, IntPtr count);
        [DllImport(LIBC, EntryPoint = "read", SetLastError = true)]
        private static extern unsafe long Read(int fileDescriptor, void* buf, IntPtr count);
        [DllImport(LIBC, EntryPoint = "close", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining), SuppressUnmanagedCodeSecurity]
        public static extern int Close(int sockfd);
        [DllImport(LIBC, EntryPoint = "chdir", SetLastError = true)]
        public static extern int Chdir([MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// Resolves the target of a symbolic link. Returns null both for an empty result and on
        /// failure, so a caller cannot tell the two apart.
        /// </summary>
        public static unsafe string ReadLink(String file)
        {
            // The buffer lives on the stack and holds PATH_MAX bytes, which is the longest path
            // readlink is asked to fill.
            byte* buf = stackalloc byte[OSDEFS.PATH_MAX_VALUE];
            // readlink writes no terminating null and returns the byte count, so that count, not a
            // null search, sets the string length.
            int size = ReadLink(file, buf, OSDEFS.PATH_MAX_VALUE);

            if (size > 0)
                // we got a result less than the maximum buffer size, return the result
                return Marshal.PtrToStringAnsi(new IntPtr(buf), size);
            else if (size == 0)
                // empty result for empty file
                return null;
            else
            {
                // errno is read here but the value is not passed back to the caller.
                GetLastError();
                return null;
            }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        public static extern unsafe int ReadLink(string file, byte* buf, int szbuf);
        /// <summary>
        /// All four overloads bind the same variadic fcntl. The one picked decides how the third
        /// argument is passed: absent, long, int or pointer.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int Fcntl(int fd, FcntlCommand cmd);
        [DllImport(LIBC, EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int Fcntl(int fd, FcntlCommand cmd, long arg);
        [DllImport(LIBC, EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int Fcntl(int fd, FcntlCommand cmd, int arg);
        [DllImport(LIBC, EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int Fcntl(int fd, FcntlCommand cmd, IntPtr arg);
        //---------------------------------------------------------------------------------------libc net-----
        [DllImport("libc", EntryPoint = "ntohs", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern ushort N2HS(ushort n);
        [DllImport("libc", EntryPoint = "htonl", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint H2NL(uint h);
        /// <summary>
        /// The result is unsigned, so a -1 failure shows up as uint.MaxValue.
        /// </summary>
        [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint IoCtl(int fd, uint cmd, IntPtr arg);
        /// <summary>
        /// Sequential layout mirrors the C hostent struct field for field, so the pointer returned
        /// by GetHostByName can be read in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HostEnt
        {
            public IntPtr h_name;
            public IntPtr h_aliases;
            public int h_addrtype;
            public int h_length;
            /// <summary>
            /// Null-terminated array of pointers, each to h_length bytes of address in network byte
            /// order.
            /// </summary>
            public unsafe byte** h_addr_list;
        }

        /// <summary>
        /// Returns null on failure. On success the struct sits in libc storage that later lookups
        /// can overwrite.
        /// </summary>
        [DllImport("libc", EntryPoint = "gethostbyname", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern unsafe HostEnt* GetHostByName([MarshalAs(UnmanagedType.LPStr)] string name);
        //---------------------------------------------------------------------------------------libc signals-----
        [DllImport(LIBC, EntryPoint = "signal", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern IntPtr Signal(SigNum sig, [MarshalAs(UnmanagedType.FunctionPtr)] SignalCallback func);

        /// <summary>
        /// The runtime does not keep the delegate alive after Signal returns. The caller must hold
        /// a reference for as long as the handler stays installed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SignalCallback(SigNum sig);

        /// <summary>
        /// Raw-pointer form, used by Signal_Ignore and Signal_Default to pass the special handler
        /// values.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "signal", SetLastError = true), SuppressUnmanagedCodeSecurity]
        private static extern IntPtr Signal(SigNum sig, IntPtr callback);
        /// <summary>
        /// set must point to memory at least the size of a native sigset_t.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "sigemptyset", SetLastError = true)]
        public static extern unsafe int SigEmptySet([In, Out] void* set);
        /// <summary>
        /// how selects block, unblock or replace. oldset may be null when the previous mask is not
        /// needed.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "sigprocmask", SetLastError = true)]
        public static extern unsafe int SigProcMask(int how, [In] void* set, void* oldset);
        /// <summary>
        /// Unlike most imports here, sigwait returns an error number directly rather than -1 with
        /// errno.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "sigwait", SetLastError = true)]
        public static extern unsafe int SigWait([In] void* set, int* sig);
        /// <summary>
        /// Returns the signal number, or -1 with errno when the timeout expires. info may be null.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "sigtimedwait", SetLastError = true)]
        public static extern unsafe int SigTimedWait([In] void* set, void* info, [In] TimeSpec* timeout);
        [DllImport(LIBC, EntryPoint = "sigpending", SetLastError = true)]
        public static extern unsafe int SigPending(void* set);
        [DllImport(LIBC, EntryPoint = "sigismember", SetLastError = true)]
        public static extern unsafe int SigIsMember([In] void* set, int signo);
        [DllImport(LIBC, EntryPoint = "sigaddset", SetLastError = true)]
        public static extern unsafe int SigAddSet(void* set, int signo);
        [DllImport(LIBC, EntryPoint = "sigdelset", SetLastError = true)]
        public static extern unsafe int SigDelSet(void* set, int signo);
        /// <summary>
        /// Returns only after a handler runs, and then always -1 with errno EINTR.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "sigsuspend", SetLastError = true)]
        public static extern unsafe int SigSuspend([In] void* mask);
        [DllImport(LIBC, EntryPoint = "kill", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Kill(int pid, SigNum sig);
        //---------------------------------------------------------------------------------------libc time system-----
        [StructLayout(LayoutKind.Sequential)]
        public struct TimeSpec
        {
            /// <summary>
            /// Pointer-sized fields follow the native long width on both 32-bit and 64-bit
            /// processes.
            /// </summary>
            public IntPtr tv_sec;
            public IntPtr tv_nsec;
        }
        /// <summary>
        /// clc_id is passed straight through as the native clock id.
        /// </summary>
        [DllImport("libc", EntryPoint = "clock_gettime", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Clock_GetTime(int clc_id, ref TimeSpec tp);
        /// <summary>
        /// Values 0, 1 and 2 in declaration order, matching the native timer kinds.
        /// </summary>
        public enum ITimerType
        {
            ITIMER_REAL,
            ITIMER_VIRTUAL,
            ITIMER_PROF
        }
        /// <summary>
        /// Two timevals laid out back to back: the reload interval first, then the current value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ITimerVal
        {
            public IntPtr ItIntervalSec;
            public IntPtr ItIntervalUsec;
            public IntPtr ItValueSec;
            public IntPtr ItValueUsec;
        }
        /// <summary>
        /// Pointer-sized unsigned fields follow the native rlim_t width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RLimit
        {
            public nuint rlim_cur;
            public nuint rlim_max;
        }
        [DllImport("libc", EntryPoint = "setrlimit", SetLastError = true)]
        internal static extern unsafe int SetRLimit(int resource, RLimit* rlim);
        /// <summary>
        /// tz is normally passed as null.
        /// </summary>
        [DllImport("libc", EntryPoint = "gettimeofday", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int GetTimeOfDay(Timeval* tv, void* tz);
        /// <summary>
        /// Only a syscall number is passed, so this form suits calls that take no arguments.
        /// </summary>
        [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int SysCall(int y);
        /// <summary>
        /// Returns -1 when the limit is unsupported or has no fixed value.
        /// </summary>
        [DllImport("libc", EntryPoint = "sysconf", SetLastError = true)]
        public static extern long SysConf(SysconfName name);

        [DllImport("libc", EntryPoint = "getitimer", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int GetITimer(ITimerType which, ITimerVal* currValue);
        /// <summary>
        /// oldValue may be null when the previous setting is not needed.
        /// </summary>
        [DllImport("libc", EntryPoint = "setitimer", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe int SetITimer(ITimerType which, ITimerVal* currValue, ITimerVal* oldValue);
        /// <summary>
        /// Returns the seconds left on the previous alarm, or 0 if none was pending.
        /// </summary>
        [DllImport("libc", EntryPoint = "alarm", SetLastError = true)]
        public static extern uint Alarm(uint seconds);
        //---------------------------------------------------------------------------------------libc process-----
        [StructLayout(LayoutKind.Sequential)]
        public struct Passwd
        {
            /// <summary>
            /// Field order matches the native passwd struct, so a pointer from GetPwByName or
            /// GetPwByUid can be read directly. The string fields point at null-terminated ANSI
            /// text.
            /// </summary>
            public unsafe byte* Name;
            public unsafe byte* Password;
            public uint UserId;
            public uint GroupId;
            public unsafe byte* UserInfo;
            public unsafe byte* HomeDirectory;
            public unsafe byte* Shell;
            /// <summary>
            /// A const is not stored in the struct, so it does not change the native layout.
            /// </summary>
            public const int InitialBufferSize = 256;
        }

        /// <summary>
        /// Renames the calling thread through prctl. On failure it writes errno to the console
        /// rather than throwing.
        /// </summary>
        public static unsafe void SetThreadName(String name)
        {
            // prctl needs a null-terminated ANSI copy in unmanaged memory; the copy is freed once
            // the call returns.
            IntPtr ptr = Marshal.StringToHGlobalAnsi(name);
            int i = OSDEFS.PR_SET_NAME_VALUE;
            // The three trailing arguments are unused for this option and passed as zero.
            int ret = PrCtl(i, ptr.ToPointer(), UIntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero);
            if (ret == -1)
            {
                var err = GetLastError();
                Console.WriteLine("Libc.SetThreadName调用prctl出错，errno:{0}",err);
            }
            // Runs after both success and failure, so the copy is released either way.
            Marshal.FreeHGlobal(ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static String GetEnv(String name)
        {
            // A zero pointer means the variable is not set, and that case yields null without
            // touching errno.
            var ptr = Syscall_GetEnv(name);
            if (ptr == IntPtr.Zero)
                return null;
            // A pointer equal to -1 is also treated as failure: errno is read through RenveroFuncs
            // and null is returned.
            if (ptr.ToInt64() == -1)
            {
                RenveroFuncs.GetLastError();
                return null;
            }
            // Copies the value into a managed string; the native pointer is not freed.
            return Marshal.PtrToStringAnsi(ptr);
        }

        public static int Open(string pathname, OpenFlags flags)
        {
            // Only the low 16 bits of flags and O_CREAT_VALUE are compared. Creating a file
            // requires the overload that takes FilePermissions.
            if (((ushort)flags & (ushort)OSDEFS.O_CREAT_VALUE) != 0)
                throw new ArgumentException("If you pass O_CREAT, you must call the method with the mode flag");
            // Mode 0 is passed because no file is created on this path.
            return Open(pathname, (int)flags, 0);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Open(string pathname, OpenFlags flags, FilePermissions mode)
        {
            return Open(pathname, (int)flags, (int)mode);
        }

        /// <summary>
        /// The native long result is narrowed to int, which is enough because count is itself an
        /// int.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int Write(int fd, void* buf, int count) => (int)Write(fd, buf, (IntPtr)count);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long Write(int fd, void* buf, ulong count)
        {
            // Counts up to int.MaxValue fit every pointer width and are passed unchanged.
            if (count <= (ulong)int.MaxValue)
                return Write(fd, buf, (IntPtr)(long)count);
            // With 4-byte pointers a larger count cannot be represented, so it is clamped to
            // 2147483647. The caller must loop on the returned byte count, which may be less than
            // requested.
            if (IntPtr.Size < 8 && count > int.MaxValue)
                return Write(fd, buf, (IntPtr)int.MaxValue);
            // A ulong above long.MaxValue would become negative when cast to long, so it is
            // clamped.
            if (count > long.MaxValue)
                return Write(fd, buf, (IntPtr)long.MaxValue);
            return Write(fd, buf, (IntPtr)(long)count);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int Read(int fd, void* buf, int count) => (int)Read(fd, buf, (IntPtr)count);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long Read(int fd, void* buf, ulong count)
        {
            // Read applies the same clamping steps as the ulong Write overload above.
            if (count <= int.MaxValue)
                return Read(fd, buf, (IntPtr)(long)count);
            var pointerSize = IntPtr.Size;
            if (pointerSize < 8 && count > int.MaxValue)
                return Read(fd, buf, (IntPtr)int.MaxValue);
            if (count > long.MaxValue)
                return Read(fd, buf, (IntPtr)long.MaxValue);
            return Read(fd, buf, (IntPtr)(long)count);
        }


        /// <summary>
        /// Returns the errno that the runtime saved after the last import declared with
        /// SetLastError. Call it right after the failing call, before any other interop call
        /// replaces the value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Errno GetLastError()
        {
            return (Errno)Marshal.GetLastWin32Error();
        }
        /// <summary>
        /// Alias of GetLastError.
        /// </summary>
        public static Errno LastErrno
        {//兼容旧代码
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => GetLastError();
        }

        /// <summary>
        /// Handler value 1 is SIG_IGN. The return value is the previous handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntPtr Signal_Ignore(SigNum sig) => Signal(sig, (IntPtr)1);
        /// <summary>
        /// Handler value 0 is SIG_DFL, which restores the default action.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntPtr Signal_Default(SigNum sig) => Signal(sig, IntPtr.Zero);

        /// <summary>
        /// SIGKILL cannot be caught or ignored by the target process.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Kill9(int pid) => Kill(pid, SigNum.SIGKILL);

        /// <summary>
        /// 简单前辈子进程信号量
        /// </summary>
        [DllImport("__Internal", EntryPoint = "sem_init", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Sem_Init(IntPtr lpsem, int pshared, uint value);
        /// <summary>
        /// These semaphore imports resolve through the "__Internal" library name rather than LIBC.
        /// lpsem must point to caller-owned memory of native sem_t size that Sem_Init has prepared.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "sem_post", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Sem_Post(IntPtr lpsem);
        /// <summary>
        /// Writes the current count into sval.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "sem_getvalue", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Sem_GetValue(IntPtr lpsem, ref int sval);
        [DllImport("__Internal", EntryPoint = "sem_wait", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Sem_Wait(IntPtr sem);
        /// <summary>
        /// abs_timeout_timespec points to an absolute wall-clock deadline, not a duration.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "sem_timedwait", SetLastError = true), MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int Sem_TimedWait(IntPtr sem, [In] IntPtr abs_timeout_timespec);
        /// <summary>
        /// 作用相当于window-crticialsection
        /// </summary>
        [DllImport(LIBC, EntryPoint = "pthread_mutex_init", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Mutex_Init(IntPtr lck, IntPtr p);
        /// <summary>
        /// lck must point to caller-owned memory of pthread_mutex_t size that Pthread_Mutex_Init
        /// has prepared. These calls return an error number rather than setting errno.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "pthread_mutex_lock", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Mutex_Lock(IntPtr lck);
        [DllImport(LIBC, EntryPoint = "pthread_mutex_trylock", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Mutex_TryLock(IntPtr lck);
        [DllImport(LIBC, EntryPoint = "pthread_mutex_unlock", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Mutex_Unlock(IntPtr lck);
        [DllImport(LIBC, EntryPoint = "pthread_mutex_destroy", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Mutex_Destroy(IntPtr lck);
        [DllImport(LIBC, EntryPoint = "pthread_cond_init", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Cond_Init(IntPtr cond, IntPtr p);
        /// <summary>
        /// The caller must hold lck. The wait releases it and takes it back before returning, and
        /// waiters should re-check their condition after waking.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "pthread_cond_wait", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Cond_Wait(IntPtr cond, IntPtr lck);
        /// <summary>
        /// tspec is an absolute deadline. The call returns ETIMEDOUT once the deadline passes, with
        /// the mutex held again.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "pthread_cond_timedwait", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern unsafe int Pthread_Cond_Timedwait(IntPtr cond, IntPtr mutex, TimeSpec* tspec);
        [DllImport(LIBC, EntryPoint = "pthread_cond_signal", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Cond_Signal(IntPtr cond);
        [DllImport(LIBC, EntryPoint = "pthread_cond_broadcast", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Cond_Broadcast(IntPtr cond);
        [DllImport(LIBC, EntryPoint = "pthread_cond_destroy", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int Pthread_Cond_Destroy(IntPtr cond);
        /// <summary>
        /// Returns a pointer-sized id for the calling thread.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "pthread_self", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern nuint Pthread_Self();

        /// <summary>
        /// 增加毫秒超时
        /// </summary>
        public unsafe static int Sem_TimedWait(IntPtr sem, int msec)
        {
            // Current wall-clock time, read again whenever a signal interrupts gettimeofday with
            // EINTR.
            Timeval tnow = default;
            while (-1 == GetTimeOfDay(&tnow, null) && GetLastError() == Errno.EINTR) ;
            // The arithmetic below treats tnow.Value plus msec as milliseconds, turning a relative
            // timeout into the absolute deadline that sem_timedwait expects.
            var ntimeout = tnow.Value + msec;
            // Whole seconds of the deadline. For example, 5250 gives 5 here.
            var nsec = ntimeout / 1000;
            // The leftover milliseconds scaled to nanoseconds. For 5250 that is 250 ms, giving
            // 250000000.
            var tv_nsec = ((ntimeout - nsec * 1000) * 1000) * 1000;
            TimeSpec abs_timeout_timespec = new TimeSpec() { tv_sec = new IntPtr(nsec), tv_nsec = new IntPtr(tv_nsec) };
            // The TimeSpec is on this method's stack, which stays valid for the whole blocking
            // call.
            return Sem_TimedWait(sem, (IntPtr)(&abs_timeout_timespec));
        }
        //---------------------------------------------------------------------------------------libc dynlink-----

        [DllImport(LIBC, EntryPoint = "dlclose", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern void dlclose(IntPtr module);
        /// <summary>
        /// Returns a pointer to text describing the last dynamic-linking error, or null if none has
        /// occurred since the previous call.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "dlerror", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern IntPtr dlerror();
        /// <summary>
        /// mode carries the native RTLD flags. Returns zero on failure, with details available
        /// through dlerror.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "dlopen", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern IntPtr dlopen([MarshalAs(UnmanagedType.LPStr)] string name, int mode);
        /// <summary>
        /// Returns zero when the symbol is not found.
        /// </summary>
        [DllImport(LIBC, EntryPoint = "dlsym", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern IntPtr dlsym(IntPtr module, [MarshalAs(UnmanagedType.LPStr)] string name);
    }
}
