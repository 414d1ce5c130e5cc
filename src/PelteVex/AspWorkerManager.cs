using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SelvaBex;

namespace PelteVex {
	/// <summary>
	/// Keeps the site's worker processes: the same runtime and program, started with the
	/// listening socket and the pipe inherited.
	/// </summary>
	internal sealed class AspWorkerManager {
		private readonly object _lck = new object();
		private readonly string _siteName;
		private readonly int _workCount;
		private readonly string[] _argv = BuildArgv();
		private readonly List<int> _workers = new List<int>();
		private readonly List<int> _retired = new List<int>();
		private bool _stopping;

		public AspWorkerManager(string siteName, string rootPath, int workCount, int fd_listen, int fd_pipe_write) {
			_siteName = siteName;
			_workCount = workCount < 1 ? 1 : workCount;
			// Every worker inherits these, with the listener and the pipe (PELTEVEX_PIPE_FD_).
			Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_SOCKFD_KEY, fd_listen.ToString());
			Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_NAME_KEY, siteName);
			Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_ROOT_KEY, rootPath);
		}

		public void Start() {
			lock (_lck) {
				while (_workers.Count < _workCount && StartWorker()) { }
			}
		}

		/// <summary>
		/// The worker pid asked to be replaced: its successor starts, and it drains and exits by itself.
		/// </summary>
		public void Switch(int pid) {
			lock (_lck) {
				if (_stopping || !_workers.Remove(pid)) return;
				_retired.Add(pid);
				StartWorker();
			}
		}

		/// <summary>
		/// Reaps the workers that have ended and starts one for each that was still counted.
		/// </summary>
		public void CheckState() {
			lock (_lck) {
				_retired.RemoveAll(HasEnded);
				int died = _workers.RemoveAll(HasEnded);
				if (died > 0 && !_stopping)
					Console.WriteLine("PelteVex: {0} worker(s) of site {1} ended, starting replacements", died, _siteName);
				while (!_stopping && _workers.Count < _workCount && StartWorker()) { }
			}
		}

		/// <summary>
		/// SIGTERM to every worker, SIGKILL to those still there after a short wait, and reaps them.
		/// </summary>
		public void Stop() {
			List<int> all;
			lock (_lck) {
				_stopping = true;
				all = new List<int>(_workers);
				all.AddRange(_retired);
				_workers.Clear();
				_retired.Clear();
			}
			foreach (int pid in all) Libc.Kill(pid, SigNum.SIGTERM);
			for (int i = 0; i < 50 && all.Count > 0; i++) {
				all.RemoveAll(HasEnded);
				if (all.Count > 0) Thread.Sleep(100);
			}
			foreach (int pid in all) {
				Libc.Kill9(pid);
				Libc.WaitPid(pid, out int status, 0);
			}
		}

		private static bool HasEnded(int pid) {
			int r = Libc.WaitPid(pid, out int status, WaitOptions.WNOHANG);
			if (r == pid) return true;
			// -1 (ECHILD): already reaped elsewhere, e.g. by the SIGCHLD handler.
			return r == -1 && !RenveroFuncs.PidExistsFromProc(pid);
		}

		private bool StartWorker() {
			int pid = Libc.Fork();
			if (pid == 0) {
				Libc.Execvp(_argv[0], _argv);
				Libc._Exit(127);
			}
			if (pid < 0) {
				Console.WriteLine("PelteVex: fork failed, errno={0}", Libc.GetLastError());
				return false;
			}
			_workers.Add(pid);
			return true;
		}

		/// <summary>
		/// The runtime, the program and the manager's own arguments less the listener options:
		/// the worker takes its listener from ASPNET_BOUND_SCK_FD instead.
		/// </summary>
		private static string[] BuildArgv() {
			var argv = new List<string> { Libc.ReadLink("/proc/self/exe"), typeof(AspWorkerManager).Assembly.Location };
			string[] args = Environment.GetCommandLineArgs();
			for (int i = 1; i < args.Length; i++) {
				string a = args[i];
				if ((a == "--port" || a == "--bind") && i + 1 < args.Length) {
					i++;
					continue;
				}
				if (a.StartsWith("--port:") || a.StartsWith("--bind:")) continue;
				argv.Add(a);
			}
			argv.Add(null);
			return argv.ToArray();
		}
	}
}
