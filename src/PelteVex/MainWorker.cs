/*
 * Runs one worker process. It takes the pipe descriptor from the manager's environment variable
 * and may switch to another user. It then loads the ASP.NET host with a broker that reports
 * unloads, and starts accepting on the inherited listening descriptor. WaitExit then blocks until
 * a signal, a pipe hangup, a vanished parent, an unload or a resource limit sets _exitTag.
 * Shutdown then runs in order: send this pid to the manager, wait briefly for active requests,
 * unload the domain and delete this pid's temporary directory.
 */
using System;
using System.Threading;
using PelteVex.Common;
using PelteVex.Broker;
using SelvaBex;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace PelteVex {
	/// <summary>
	/// aspd工作者进程的主函数所在类
	/// </summary>
	internal static class MainWorker {
		const string PIPE_FD_KEY = "PELTEVEX_PIPE_FD_";
		static int _ppid = 0;
		static int _pipe_fd = 0;	// 主控进程传过来的 父子进程通讯的socket
		/// <summary>
		/// Set by the unload callback. Once it is true, the drain wait and the explicit Unload are
		/// skipped.
		/// </summary>
		static bool _asp_unloaded = false;
		static string _sitename;
		/// <summary>
		/// Filled from the startup arguments after the host starts. A memory limit of 0 disables
		/// the memory check, and a CPU limit below 10 seconds disables the CPU check.
		/// </summary>
		static int _proc_max_cputime = 0;
		static int _proc_max_memory = 0;
        /// <summary>
        /// Written from signal handlers and the unload callback, and read by the main thread's
        /// loop.
        /// </summary>
        static volatile bool _exitTag = false;
        static readonly Process _current_proc = Process.GetCurrentProcess();

        /// <summary>
        /// 保存本工作进程的切换信号是否已经发送的bool变量。
        /// </summary>
        static bool _writeSwitched = false;

		internal static void RealMain(StartupArgs startArg) {
			_ppid = Libc.GetParentPid();

			_sitename = startArg.SiteName;
			string pipe_fd_str = Environment.GetEnvironmentVariable(PIPE_FD_KEY);
			if (!string.IsNullOrEmpty(pipe_fd_str)) {
				Environment.SetEnvironmentVariable(PIPE_FD_KEY, null);
				// An unparsable value becomes 0. WaitExit treats that as no pipe and just sleeps.
				if (!int.TryParse(pipe_fd_str, out _pipe_fd)) {
					_pipe_fd = 0;
					Console.WriteLine("PelteVex得到父进程开启的PIPE文件句柄有错:{0}", pipe_fd_str);
				}
			} else {
				Console.WriteLine("PelteVex没有从环境变量中得到父子通讯的PIPE句柄");
			}

			if (!string.IsNullOrEmpty(startArg.UserName)) {
				// The user is changed before the application loads, so the host runs under the
				// target account. A failure is only logged.
				bool ok = RenveroFuncs.ChangeUser(startArg.UserName, true);
				if (!ok)
					Console.WriteLine("Aspd 更改用户进程身份失败。目标用户名是：{0}", startArg.UserName);
			}

			int fd_listen = startArg.ListenSocketFd;
			// This broker, built around AspNetApplication_Unload, reaches the host through Init
			// and SetParameters.
			AspEngineBroker broker = new AspEngineBroker(AspNetApplication_Unload);
			// 加载asp.net程序域
			AspApplication.Init(
					startArg.SiteName,
					startArg.VirtualPath,
				    startArg.RootPath, 
				    broker, 
				    startArg.IndexPage,
					startArg.HostAtRenvero,
					startArg.KeepAlive,
					startArg.OwinMainAssemblyName,
					startArg.OwinMainTypeName
				);

			// Passes the descriptor inherited from the manager to the host's accept loop. Init
			// must already have run.
			AspApplication.Start(fd_listen);

			string msg = string.Format("* DEBUG: PelteVex Startup Success: Web Application Name Is '{0}', RootPath: {1}", startArg.SiteName, startArg.RootPath);
			LogHelper.WriteSystemLog(msg);

			string thread_name = startArg.SiteName;
			if (thread_name.Length > 13) thread_name = thread_name.Substring(0, 13);
			Thread.CurrentThread.Name = "_:" + thread_name;

			_proc_max_cputime = startArg.MaxCpuTime;
			_proc_max_memory = startArg.MaxMemory;

			//------------------------------
			// 主线程事件循环
			WaitExit();
			_exitTag = true;
			//-------------------------------

			Console.WriteLine("[{0}] PelteVex: 一个ASP.NET工作进程正在退出，站名：{1}", 
			                  DateTime.Now.ToString("MM-dd HH:mm:ss"), 
				              _sitename);
			Libc.Close(fd_listen);	// 监听socket没有再使用，关闭掉
			// The worker tells the manager to start a replacement before it drains and unloads.
			// _writeSwitched makes this a no-op if CheckAutoExit already sent the request.
			SendSwitchSignal();
			//------------------
			//
			//------------------
			// 等候一段时间，如果有正在处理中的请求，则让其完成
			if (!_asp_unloaded && AspApplication.AspWorkingCount > 0) {
				Console.WriteLine("AspdWorker: 当前有{0}个正在处理的工作还没完成，等候其完成，站名：{1}", AspApplication.AspWorkingCount, _sitename);
				// Makes at most 8 checks about 990 ms apart, roughly 8 s in all. It stops early
				// when no request is active or when the domain unloads on its own.
				for (int i = 0; i < 8; i++) {
					if (_asp_unloaded) break;
					if (AspApplication.AspWorkingCount < 1) {
						break;
					} else {
						Thread.Sleep(990);
					}
				}
				Console.WriteLine("AspdWorker: 等候时间到点，还有{0}个在线处理中，站名：{1}", AspApplication.AspWorkingCount, _sitename);
			}

			//------------------
			// 卸载asp.net appdomain
			try {
				Console.WriteLine("AspdWorker 卸载asp.net应用程序域, 网站：{0}", _sitename);
				if (!_asp_unloaded) {
					AspApplication.Unload();
					Thread.Sleep(100);
				} else {
					string m = string.Format("[{0}] Asp.Net AppDomain Unloaded.", _sitename);
					LogHelper.WriteSystemLog(m);
				}
			} catch (ThreadAbortException) {
				// ResetAbort cancels an abort raised during unload, so cleanup continues on this
				// thread.
				Thread.ResetAbort();
			} catch {
			}

			//----------------
			// 清除asp.net为整个网站创建的文件夹
			string tmp_asp_dir = string.Format("{0}/pid-{1}", RenveroSharedConstConfigure.RenveroAspNetTempDirTopBase, Libc.GetPid());
			if (Directory.Exists(tmp_asp_dir)) {
				Console.WriteLine("AspdWorker 删除asp.net临时文件夹，网站：{0}", _sitename);
				try {
					Directory.Delete(tmp_asp_dir, true);
				} catch { }
			}

			Console.WriteLine("AspdWorker 强制退出自身，站名：{0}", _sitename);
		}

		/// <summary>
		/// Set when the class is first used, so the first resource check comes at least 20 s later.
		/// </summary>
		private static long lastCheckAutoExitTime = RenveroFuncs.NowMonotonicMsec;

		/// <summary>
		/// 在asp.net worker process谢幕过程中调用，等待unload结束时发送信号通知
		/// </summary>
		private static void AspNetApplication_Unload() {
			_asp_unloaded = true;

			if (_exitTag) return; // 已经退出消息循环，等待unload的结束就可以进入下一步骤

			// 设置退出标志，并向本进程发送SIGUSR1信号，使主线程结束事件循环。
			Console.WriteLine("[{0}] 收到Asp.Net应用程序域发送过来的Unload信号, 站名：{1}", 
				              DateTime.Now.ToString("MM-dd HH:mm:ss"), 
				              _sitename);
			_exitTag = true;
			Libc.Kill(Libc.GetPid(), SigNum.SIGUSR1);
		}

		/// <summary>
		/// Unlike the manager's loop, this one never reads the pipe. It ends on POLLHUP, when the
		/// other end is closed. Timing matches the manager's loop: SignalTimedCall runs about every
		/// 6 passes.
		/// </summary>
		static void WaitExit() {
			Libc.Signal(SigNum.SIGINT, ParseSignal);
			Libc.Signal(SigNum.SIGTERM, ParseSignal);

			Libc.Signal(SigNum.SIGUSR1, ParseSignal);
			Libc.Signal(SigNum.SIGUSR2, ParseSignal);

			SyscallPoll.Pollfd[] pfd = new SyscallPoll.Pollfd[1];
			pfd[0] = new SyscallPoll.Pollfd();
			pfd[0].fd = _pipe_fd;
			pfd[0].events = SyscallPoll.PollEvents.POLLIN;

            int step_timer = 0;
			for (; !_exitTag; step_timer++) {
				if (_pipe_fd > 0) {
					int rev = SyscallPoll.Poll(pfd, 500); // 没有数据时，睡眠0.5秒
					if (rev == 1) {
						// 检查管道是否已被挂断
						if ((pfd[0].revents & SyscallPoll.PollEvents.POLLHUP) == SyscallPoll.PollEvents.POLLHUP) {
							_exitTag = true;
							break;
						}
					} if (rev == -1) {
						Errno errno = Libc.GetLastError();
						// 系统中断
						if (errno == Errno.EINTR)
							continue;
						Console.WriteLine("RenveroAsd主线程事件循环函数中，poll返回异常，Errno:{0}", errno);
					}
				} else {
					try {
						Thread.Sleep(500);
					} catch { }
				}
				if (_exitTag) break;

				// 定期检查
				if (step_timer < 6) continue;
				step_timer = 0;
				SignalTimedCall();
			}// end while

            //----------------
            // 恢复原有的信号处理
            Libc.Signal_Default(SigNum.SIGINT);
			Libc.Signal_Default(SigNum.SIGTERM);

			Libc.Signal_Default(SigNum.SIGUSR1);
			Libc.Signal_Default(SigNum.SIGUSR2);
        }

		private static void CheckAutoExit() {
			if (_exitTag) return;

			// 内存自动回收机制
			if (_proc_max_memory > 0) {
				// WorkingSet64 in whole megabytes; 3,221,225,472 bytes gives 3072, compared with
				// the limit.
				int memory = (int)(_current_proc.WorkingSet64 / (1024L * 1024));
				if (memory > _proc_max_memory) {
					Console.WriteLine("aspd工作进程发现所用的内存已达 {0}m，已经超过限制，主动终止进行。站名：{1}", memory, _sitename);
					string s = string.Format(
						"*** -> Asp.Net Work process recovery: Site: {0}, Memory usage is {1} megabytes.",
						_sitename,
						memory
						);
					LogHelper.WriteSystemLog(s);
					// Setting _exitTag ends WaitExit at its next check. The later SendSwitchSignal
					// in RealMain then returns at once.
					SendSwitchSignal();
					_exitTag = true;
					return;
				}
			}

			// CPU时间自动回收机制
			// 判断CPU时间
			if (_proc_max_cputime < 10) return;
			// 正在服务中的工作超过3个，则只在凌晨3点到5点之间退出
			if (AspApplication.AspWorkingCount > 3) {
				int hour = DateTime.Now.Hour;
				if (hour > 5 || hour < 3) return;
			}
			// Total processor time in whole seconds, truncated; 7250.6 s becomes 7250.
			int cpuTime = (int)(_current_proc.TotalProcessorTime.TotalMilliseconds / 1000);
			if (cpuTime < _proc_max_cputime) return;

			Console.WriteLine("PelteVex工作进程发现所用的CPU时间已达 {0} 秒，超过config限制，主动终止进程。站名：{1}", cpuTime, _sitename);
			string msg = string.Format(
					"*** -> Asp.Net Work process recovery: Site: {0}, The working time is {1} seconds",
					_sitename,
					cpuTime
				);
			LogHelper.WriteSystemLog(msg);
			SendSwitchSignal();
			_exitTag = true;
		}

		/// <summary>
		/// 发送切换信号给主工作进程
		/// </summary>
		static unsafe void SendSwitchSignal() {
			if (_writeSwitched) return;

			//向主控进程发更换新工作进程的命令，附带PID包含给接收方
			Console.WriteLine("PelteVex工作进程(PID:{0}) 向管理进程发送切换信号", Libc.GetPid());
			byte* ptr_request = stackalloc byte[4];
			// Written in native byte order, matching the manager's int read.
			int pid = Libc.GetPid();
			*(int*)ptr_request = pid;
			// A write smaller than PIPE_BUF is atomic, so pids from several workers never
			// interleave. EINTR retries by recursion; other errors leave _writeSwitched false, so a
			// later call tries again.
			if (Libc.Write(_pipe_fd, ptr_request, 4) == -1) { // 管道一次写入数据小于PIPE_BUF，则此操作原子
				Errno errno = Libc.GetLastError();
				if (errno == Errno.EINTR) { // 系统中断
					Libc.SchedYield();
					SendSwitchSignal();
				} else
					Console.WriteLine("  发送失败，Errno={0}", errno);
			} else
				_writeSwitched = true;
		}

		static void SignalTimedCall() {
			if (_exitTag) return;

			int ppid = Libc.GetParentPid();
			// Continues only if the parent pid is unchanged, is not 1 and still exists.
			// Re-parenting to pid 1 after the manager dies counts as exit.
			if (!((ppid != 1 && ppid == _ppid)) ||  !RenveroFuncs.PidExistsFromProc(_ppid)) {
				Console.WriteLine("* PelteVex 工用进程发现父进程已经退出。当前站点：{0}", _sitename);
				_exitTag = true;
				return;
			}

			long timeNum = RenveroFuncs.NowMonotonicMsec;
			// Resource limits are checked at most once per 20000 ms.
			if (timeNum - lastCheckAutoExitTime > 20000) {
				lastCheckAutoExitTime = timeNum;
				CheckAutoExit();
			}
		}

		/// <summary>
		/// 信号处理器
		/// </summary>
		/// <param name="sig"></param>
		static void ParseSignal(SigNum sig) {
			// Only sets the flag. All shutdown work runs on the main thread after WaitExit
			// returns.
			if (_exitTag)
				return;
			switch (sig) {
				case SigNum.SIGUSR1:
					_exitTag = true;
					break;
				case SigNum.SIGUSR2:
					_exitTag = true;
					break;

				case SigNum.SIGINT:
				case SigNum.SIGTERM:
					_exitTag = true;
					break;
			}// end switch
		}
	} // end class
}
