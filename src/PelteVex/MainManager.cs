/*
 * Runs the manager process. It first opens a listening socket, either TCP or Unix-domain. It then
 * makes a socket pair, keeps the read end and publishes the write end in an environment variable.
 * Next it starts AspWorkerManager with both descriptors. The main thread then stays in WaitExit,
 * where it polls the read end for 4-byte pids that workers send when they want to be replaced, and
 * now and then checks the parent process. A signal or a vanished parent sets _exitTag. After that,
 * RealMain shuts the listener, stops the workers and removes a filesystem Unix socket file.
 */
using System;
using SelvaBex;
using System.Threading;
using System.Diagnostics;
using PelteVex.Common;
using System.IO;

namespace PelteVex {
	/// <summary>
	/// 主控进程的主函数
	/// </summary>
	internal static class MainManager {
		/// <summary>
		/// Created in RealMain after the listener and the pipe. Signal handling and the periodic
		/// check use it only when it is non-null.
		/// </summary>
		static AspWorkerManager _childManager;
		const string PIPE_FD_KEY = "PELTEVEX_PIPE_FD_";
		/// <summary>
		/// 父子进程间的PIPE句柄
		/// </summary>
		static int _pipe_fd = 0;
		/// <summary>
		/// Set by signal handlers and by the parent check. Once it is true, both the loop and
		/// ParseSignal stop acting.
		/// </summary>
		static bool _exitTag = false;
		static string _sitename;
		/// <summary>
		/// Parent pid recorded at startup. If it later differs, the parent has gone.
		/// </summary>
		static int _ppid;

		/// <summary>
		/// 主控进程的主线程函数
		/// </summary>
		/// <param name="args"></param>
		internal static void RealMain(StartupArgs args) {
			_sitename = args.SiteName;
			_ppid = Libc.GetParentPid();

			// CreateSocket returns 0 on every failure, so 0 means no listener.
			int fd_listen = CreateSocket(args);
			if (fd_listen == 0) {
				// 出错已经记录
				LogHelper.WriteSystemLog("*** Error: PelteVex: No Create Listener.");
				return;
			}

			//------------------------------
			// 创建用于父子进程通讯的 管道
			int fd_read = 0, fd_write = 0;
			// MainWorker reads this same variable name to find its write end. If the pair fails,
			// _pipe_fd stays 0 and WaitExit falls back to plain half-second sleeps.
			if (UnixSocketApis.SocketPair(ref fd_read, ref fd_write)) {
				// 将管道的写端传递给子进程
				Environment.SetEnvironmentVariable(PIPE_FD_KEY, fd_write.ToString(), EnvironmentVariableTarget.Process);
				// 主控进程使用管道的读端
                _pipe_fd = fd_read;
            } else { 
				Console.WriteLine("** PelteVex主控进程申请互通的用于父子进程通讯的socket失败");
			}
			//---------------------
			//
			//---------------------
			// 开启工作线程，主控进程的主逻辑
			_childManager = new AspWorkerManager(args.SiteName, args.RootPath, args.WorkCount, fd_listen, fd_write);
			_childManager.Start();
			//---------------
			//
			//---------------

			string thread_name = args.SiteName;
			// A 20-character site name is cut to 13, giving a 15-character thread name with the
			// prefix.
			if (thread_name.Length > 13) thread_name = thread_name.Substring(0, 13);
			Thread.CurrentThread.Name = "m:" + thread_name;

			//----------------
			// 主线程，主控进程的消息循环，读取工作进程写入管道的信息
			WaitExit();
			_exitTag = true;
			//--------------------

			//-------------------------------
			// 主控进程退出处理
			// 关闭用于监听的socket，让工作进程的接收失败后，退出。
			UnixSocketApis.shutdown(fd_listen, SocketShutdown.Both);
			Libc.Close(fd_listen);
			//-----------

			// 关闭子进程
			if (_childManager != null)
				_childManager.Stop();

			Thread.Sleep(100);

			string msg = string.Format("* INFO: A Asp.Net Application Has Stopped. Name:{0}", _sitename);
			LogHelper.WriteSystemLog(msg);

			//--------------------
			// UNIX域的SOCKPATH文件删除
			if (!string.IsNullOrEmpty(args.ListenUnixPath) && args.ListenUnixPath[0] != '@') {
				// Only a filesystem path is removed. Names starting with '@' are abstract and have
				// no file, as in CreateUnixListener. Unlink and delete failures are ignored.
				if (File.Exists(args.ListenUnixPath)) {
					try {
						Libc.UnLink(args.ListenUnixPath);
						File.Delete(args.ListenUnixPath);
					} catch {
					}
				}
			}
			//--------------------
		}

		/// <summary>
		/// 创建监听socket，根据给定的参数区分为创建UNIX域监听或TCP监听。
		/// </summary>
		static int CreateSocket(StartupArgs args) {
			// 根据配置来创建TCP或UNIX中的哪种监听

            int fd; 

			// 宿主软件直接下传了socket打开的文件句柄
			if (args.ListenSocketFd > 0) return args.ListenSocketFd;

			// fd stays 0 unless a builder succeeds. TCP needs ListenPort above 1; otherwise a
			// non-empty ListenUnixPath is tried. A builder's exception is logged and gives 0.
			fd = 0;
			//------------------------------
			// 先尝试创建普通TCP的监听
			if (args.ListenPort > 1) {
				try {
					fd = CreateTcpListener(args.ListenPort, args.ListenIpaddress);
				} catch (Exception ex) {
					LogHelper.WriteSystemLog(ex.Message);
				}
			}
			//--------end try tcp----------------
			//-------------------------------
			// 创建UNIX域监听方式
			else if (!string.IsNullOrEmpty(args.ListenUnixPath)) {
				try {
					fd = CreateUnixListener(args.ListenUnixPath);
				} catch (Exception ex) {
					LogHelper.WriteSystemLog(ex.Message);
				}
			}

			return fd;
		}

		/// <summary>
		/// Any descriptor below 3 counts as failure, which also covers the -1 error return. After a
		/// failed bind or listen the socket is closed before the exception is thrown.
		/// </summary>
		static unsafe int CreateTcpListener(int port, string ip = "0.0.0.0") {
			byte[] addrBytes = UnixSocketApis.CreateSockaddr_In(ip, (UInt16)port);
			if (addrBytes == null) {
				throw new Exception("参数非法");
			}

			int fd_listen = UnixSocketApis.socket(UnixSocketApis.AF_INET, UnixSocketApis.SOCK_STREAM, UnixSocketApis.IPPROTO_IP);

			if (fd_listen < 3) {
				throw new Exception("*** ERROR: PelteVex: Create socket failed! port=" + port);
			}

			// reuseAddress
			int one = 1;
			// SO_REUSEADDR is retried once, and only when the first call was interrupted. Other
			// failures go unreported.
			int re = UnixSocketApis.setsockopt(fd_listen, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &one, 4);
			if (re != 0 && RenveroFuncs.GetLastError() == Errno.EINTR) {
				System.Threading.Thread.Sleep(3);
				UnixSocketApis.setsockopt(fd_listen, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &one, 4);
			}

			int bindResult = 0;
			Errno bind_errno = 0;
			// 重试次数
			for (int i = 0; i < 5; i++) {
				// Makes up to 5 attempts. EINTR waits 1 ms, EADDRINUSE waits 200 ms, and any other
				// errno stops at once, so a busy port gets about one second.
				bindResult = UnixSocketApis.bind(fd_listen, addrBytes, (uint)addrBytes.Length);
				if (bindResult == 0)
					break;
				bind_errno = Libc.GetLastError();
				if (bind_errno == Errno.EINTR) {// 系统中断
					Thread.Sleep(1);
				} else if (bind_errno == Errno.EADDRINUSE) { // 端口已被绑定
					Thread.Sleep(200);
				} else {
					break;
				}
			}

			if (bindResult != 0) {
				Libc.Close(fd_listen);
				throw new Exception("*** ERROR: PelteVex: Bind Port Failed! Errno:" + bind_errno);
			}
			UnixSocketApis.SetTcpDeferAcceptValue(fd_listen, 3);	//启用TCP_DEFER_ACCEPT必须，缺少的话asp.net来的连接会被丢弃

			// The backlog of 10240 may be capped lower by the kernel.
			if (UnixSocketApis.listen(fd_listen, 10240) == -1) {
				Errno err_listen = Libc.GetLastError();
				Libc.Close(fd_listen);
				throw new Exception("*** ERROR: PelteVex: Bind Port Failed! Errno:" + err_listen);
			}

			return fd_listen;
		}

		static unsafe int CreateUnixListener(string path) {
			//-------------------------
			// 如果存在，就删除原来的socket文件
			if (path[0] != '@' && File.Exists(path)) {
				if (Libc.UnLink(path) == (-1)) {
					Console.WriteLine("DEBUG:在PelteVex/Program.cs的CreateUnixListener中用unlink调用失败：{0}", Libc.GetLastError());
					Console.WriteLine("Path：{0}", path);
					Errno err = Libc.GetLastError();
				}
				try {
					File.Delete(path);
				} catch { }
			}

			int fd_listen = UnixSocketApis.socket(UnixSocketApis.AF_UNIX, UnixSocketApis.SOCK_STREAM, 0);
			if (fd_listen < 3) {
				Errno err_listen = Libc.GetLastError();
				throw new Exception("*** ERROR: PelteVex: Create Unix Socket failure. Errno:" + err_listen);
			}

			// reuseAddress
			int one = 1;
			int re = UnixSocketApis.setsockopt(fd_listen, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &one, 4);
			if (re != 0 && Libc.GetLastError() == Errno.EINTR) {
				RenveroFuncs.Sleep(3);
				UnixSocketApis.setsockopt(fd_listen, UnixSocketApis.SOL_SOCKET, UnixSocketApis.SO_REUSEADDR, &one, 4);
			}

			byte[] addrBytes = UnixSocketApis.CreateSockaddr_un(path);
			int bindResult = UnixSocketApis.bind(fd_listen, addrBytes, (uint)addrBytes.Length);
			if (bindResult != 0) {
				Errno bind_errno = Libc.GetLastError();
				Libc.Close(fd_listen);
				throw new Exception("*** ERROR: PelteVex: Create Unix Socket Listener, Bind Failure. Errno:" + bind_errno);
			}

			// Byte 2 is the first byte of sun_path after the two-byte family field, and zero there
			// marks an abstract address.
			if (addrBytes[2] != 0) { // 如果不是抽象地址，则更改权限
				Libc.Chmod(path, FilePermissions.DEFFILEMODE);
			}
			UnixSocketApis.SetSendTimeout(fd_listen, 15000);
			UnixSocketApis.SetRecvTimeout(fd_listen, 15000);
			UnixSocketApis.SetTcpDeferAcceptValue(fd_listen, 3);

			if (UnixSocketApis.listen(fd_listen, 10240) == -1) {
				Errno err_listen = Libc.GetLastError();
				Libc.Close(fd_listen);
				throw new Exception("*** ERROR: PelteVex: Create Unix Socket Listener, Bind Failure. Errno:" + err_listen);
			}

			return fd_listen;
		}

		/// <summary>
		/// Polls the read end in 500 ms slices until _exitTag is set. Every 6 passes (7 the first
		/// time), about 3 s when the pipe is idle, it calls SignalTimedCall. An EINTR continue
		/// still advances the counter.
		/// </summary>
		static unsafe void WaitExit() {
			Libc.Signal(SigNum.SIGINT, ParseSignal);
			Libc.Signal(SigNum.SIGTERM, ParseSignal);

			Libc.Signal(SigNum.SIGUSR1, ParseSignal);
			Libc.Signal(SigNum.SIGUSR2, ParseSignal);

			Libc.Signal(SigNum.SIGCLD, ParseSignal);

			SyscallPoll.Pollfd[] pfd = new SyscallPoll.Pollfd[1];
			pfd[0] = new SyscallPoll.Pollfd();
			pfd[0].fd = _pipe_fd;
			pfd[0].events = SyscallPoll.PollEvents.POLLIN;

			// Each message on the pipe is exactly one 4-byte pid, written by a worker in
			// SendSwitchSignal.
			byte* ptr_request = stackalloc byte[4];
			int step_timer = 0;
			for (; !_exitTag; step_timer++) {
				if (_pipe_fd > 0) {
					int rev = SyscallPoll.Poll(pfd, 500);	// 没有数据时，睡眠0.5秒
					if (rev == -1) {
						Errno errno = Libc.GetLastError();
						if (errno == Errno.EINTR) continue; // 系统中断
						Console.WriteLine("RenveroAsd管理进程：主线程消息循环函数中，poll返回异常，Errno:{0}", errno);
					} else if (rev == 1) {
						// 检查是否是管道有数据
						if (_childManager != null && 
							(pfd[0].revents & SyscallPoll.PollEvents.POLLIN) == SyscallPoll.PollEvents.POLLIN) {
							// Reads one pid in native byte order, as the worker wrote it. A short
							// read of 0 to 3 bytes is dropped.
							var read_c = Libc.Read(_pipe_fd, ptr_request, 4);
							if (read_c == 4) {
								int pid = *(int*)ptr_request;
								_childManager.Switch(pid);
							} else if (read_c == (-1)) {
								Errno errno = Libc.GetLastError();
								Console.WriteLine("PelteVex管理进程：主线程消息循环函数read pipe数据出错，Errno:{0}", errno);
							}
						}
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
				//-------------
				// check timer
				SignalTimedCall();
				//-------------
			} // end while

			//---------------
			// 恢复对信号的缺省处理函数
			Libc.Signal_Default(SigNum.SIGINT);
			Libc.Signal_Default(SigNum.SIGTERM);

            Libc.Signal_Default(SigNum.SIGUSR1);
			Libc.Signal_Default(SigNum.SIGUSR2);

			// With SIGCLD ignored after the loop, Linux reaps any child that exits later without a
			// wait call.
			Libc.Signal_Ignore(SigNum.SIGCLD);
		}

		/// <summary>
		/// Exit is triggered when the parent pid has changed, meaning the process was re-parented,
		/// or when PidExistsFromProc no longer finds the recorded parent. Otherwise the worker
		/// manager's CheckState runs.
		/// </summary>
		static void SignalTimedCall() {
			if (_exitTag) return;

			int ppid = Libc.GetParentPid();
			if (ppid != _ppid || !RenveroFuncs.PidExistsFromProc(_ppid)) { // 检查父进程
				Console.WriteLine("* PelteVex 管理进程发现父进程已经退出。当前站点：{0}", _sitename);
				_exitTag = true;
				return;
			}

			if (_childManager != null) _childManager.CheckState();
		}

		/// <summary>
		/// INT, TERM, USR1 and USR2 only set _exitTag, which the loop sees within about 500 ms.
		/// SIGCLD reaps at most one child without blocking, then calls CheckState while not
		/// exiting.
		/// </summary>
		static void ParseSignal(SigNum sig) {
			if (_exitTag) return;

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
				case SigNum.SIGCLD:
					int status;
					Libc.WaitPid(-1, out status, WaitOptions.WNOHANG);
					if (!_exitTag && _childManager != null) {
						_childManager.CheckState();
					}
					break;
			}
		}
	} // end class
}
