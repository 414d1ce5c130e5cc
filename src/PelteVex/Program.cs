/*
 * Entry point shared by the manager and worker processes. It raises the thread-pool minimum and
 * logs any unhandled exception. It then parses the arguments, ignores SIGPIPE, and picks a role
 * from the listening descriptor argument. It ends the process through a direct _exit.
 */
using PelteVex.Common;
using SelvaBex;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PelteVex {
	/// <summary>
	/// aspd程序的主类
	/// </summary>
	class Program {
		/// <summary>
		/// 用于父子进程之间互相通讯的PIPE。
		/// 这个环境变量也出现在MainManager类的定义中（有重复定义）。
		/// </summary>
		internal const string PIPE_FD_KEY = "PELTEVEX_PIPE_FD_";

		
		private static string _sitename;

		

		static void Main(string[] args) {
			int worker_count;
            int io_thread_count; 

			// 得到缺省的最小线程数
			ThreadPool.GetMinThreads(out worker_count, out io_thread_count);
			// Only raises the minimum. When the worker minimum is already 32 or more, nothing
			// changes; otherwise both worker and IO minimums become 32.
			if (worker_count < 32)
				// 设置成32
				ThreadPool.SetMinThreads(32, 32);
			//-----------
			//
			//-----------

			AppDomain.CurrentDomain.UnhandledException += MainDomain_UnhandledException;

			// ========= 获取并解析命令行传入的参数
			StartupArgs startArg = StartupArgs.Init(args);

			if (!startArg.OK) {
				LogHelper.WriteSystemLog(string.Format("*** PelteVex -> Error:{0}", StartupArgs.Args.ErrorMessage));
				if (!string.IsNullOrEmpty(startArg.SiteName)) {
					LogHelper.WriteSystemLog(string.Format("    Site Name:{0}, Root Path:{1}", startArg.SiteName, startArg.RootPath));
				}
				return;
			}

			// 忽略SIGPIPE信号，避免写入已断开的socket连接时导致进程崩溃。
			Libc.Signal_Ignore(SigNum.SIGPIPE);

			_sitename = startArg.SiteName;
			// Zero selects the manager, which builds its own listener. Any other value is taken as
			// an already-open listening descriptor and selects the worker.
			if (startArg.ListenSocketFd == 0) {
                // 是主控进程
				MainManager.RealMain(startArg);
			} else {
                // 是工作进程
				MainWorker.RealMain(startArg);
			}

			// _exit ends the process at once, without .NET shutdown, and always with code 0.
			Libc._Exit(0);
		}

		/// <summary>
		/// Logs one entry with the site name, sender, exception, inner exception if any and base
		/// exception. When the runtime is terminating, it also sends SIGUSR1 to this process, so a
		/// handler installed by WaitExit ends the main loop.
		/// </summary>
		private static void MainDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			var ex = (Exception)e.ExceptionObject;
			StringBuilder sb = new StringBuilder();
			sb.AppendLine();
			sb.AppendFormat("==================== PelteVex Error Message =========================\n");
			sb.AppendFormat("WebSite Name:{0}\n", _sitename);
			sb.AppendFormat("Sender: {0}, Sender TypeName: {1}\n", sender.ToString(), sender.GetType().Name);
			sb.AppendFormat("Exception Source: {0}, TargetSite Name: {1}\n", ex.Source, ex.TargetSite?.Name);
			sb.AppendFormat("Message is:\n{0}\n", ex.Message);
			sb.AppendFormat("StackTrace is:\n{0}\n", ex.StackTrace);

			sb.AppendFormat("IsTerminating: {0}\n", e.IsTerminating);

			Exception inner = ex.InnerException;
			Exception _base = ex.GetBaseException();
			if (inner != null) {
				sb.AppendFormat("InnerException Source:{0}\n, TargetSite Name:{1}", inner.Source, inner.TargetSite?.Name);
				sb.AppendFormat("InnerException message:{0}\n", inner.Message);
				sb.AppendFormat("InnerException's additional information:{0}\n", inner.ToString());
			}

			sb.AppendFormat("BaseException Source:{0}, TargetSite Name:{1}\n", _base.Source, _base.TargetSite?.Name);
			sb.AppendFormat("BaseException message:{0}\n", _base.Message);
			sb.AppendFormat("Exception's additional information:{0}\n", _base.ToString());
			sb.AppendLine();
			LogHelper.WriteSystemLog(sb.ToString());

			if (e.IsTerminating) {
				// 抛出异常的线程是前台线程，并且准备退出进程了
				// 从PelteVex的主控进程和工作进程中准备退出时，调用本方法进行通知和记录日志。
				Libc.Kill(Libc.GetPid(), SigNum.SIGUSR1);
			}
		} // end MainDomain_UnhandledException
	} // end class

} // end namespace
