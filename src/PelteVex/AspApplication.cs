/*
 * Holds one ASP.NET application host for the process and exposes it through static members. Init
 * creates it once, from normalized site paths and a broker. Init must run before SiteName, VPath,
 * Root, Start or Unload, because each of them dereferences the single stored instance. The static
 * constructor sets an environment variable from the process id before any of this runs.
 */
using System;
using System.Runtime.InteropServices;
using SelvaBex;
using PelteVex.AspxCore;
using PelteVex.Common;
using PelteVex.Broker;

namespace PelteVex {
	internal sealed class AspApplication {
		private static readonly object Lck = new object();
		/// <summary>
		/// Null until the first successful Init; the shown code never clears it.
		/// </summary>
		private static AspApplication _creator;

		private string _name;
		private string _vpath;
		private string _root;
		private IBroker _broker;		

		/// <summary>
		/// 标志：宿主软件是否是Jws?
		/// </summary>
		private bool _hostAtRenvero;
		private IAspxApplicationHost _host;
		
		private string _defaultPage;
		private bool _keepAlive;

		/// <summary>
		/// owin的startup所在的dll名字
		/// </summary>
		string _owinDllName = null;
		/// <summary>
		/// owin的startup类型
		/// </summary>
		string _owinTypeName = null;

		public static string SiteName {
			get { return _creator._name; }
		}

		public static string VPath {
			get {
				return _creator._vpath;
			}
		}

		public static string Root {
			get { return _creator._root; }
		}

		/// <summary>
		/// Any exception while reading the host's count gives 0. That includes the null _creator
		/// before Init.
		/// </summary>
		public static int AspWorkingCount {
			get {
				try {
					return _creator._host.AspWorkingCount;
				} catch {
				}
				return 0;
			}
		}

		public static void Start(int fd_listen) {
			_creator._host.StartAccept(fd_listen);
		}

		public static void Unload() {
			_creator._host.UnLoadAppDomain();
		}

		static AspApplication() {
			// The process id in lowercase hex with a leading underscore; for example, pid 4660
			// gives "_1234".
			string suffix = "_" + Libc.GetPid().ToString("x", System.Globalization.CultureInfo.InvariantCulture);
			Environment.SetEnvironmentVariable("__MONO_DOMAIN_ID_SUFFIX", suffix);
		}

		public static void Init(
				string name,
				string vpath,
				string root,
				IBroker broker,
				string defaultPage,
				bool hostAtRenvero,
				bool keep_alive,
				string owindll,
				string owintype
			) {
			// A later Init is ignored, even with different arguments. The check is repeated under
			// the lock.
			if (_creator != null) return;
			if (string.IsNullOrEmpty(root)) {
				throw new Exception("Site physical path is null.");
			}
			// Root always ends with '/', so "/var/www" becomes "/var/www/".
			if (root[root.Length - 1] != '/') {
				root = root + '/';
			}
			if (string.IsNullOrEmpty(vpath)) {
				vpath = "/";
			}
			// vpath ends with a leading slash and, unless it is just "/", no trailing slash:
			// "app\sub\" becomes "/app/sub", and empty becomes "/".
			vpath = vpath.Replace('\\', '/');
			if (vpath[0] != '/') {
				vpath = "/" + vpath;
			}
			if (vpath.Length > 1 && vpath[vpath.Length - 1] == '/') {
				vpath = vpath.Substring(0, vpath.Length - 1);
			}

			lock (Lck) {
				if (_creator != null) return;
				var app = new AspApplication {
					_broker = broker,
					_name = name,
					_root = root,
					_vpath = vpath,
					_hostAtRenvero = hostAtRenvero,
					_defaultPage = defaultPage,
					_keepAlive = keep_alive,
					_owinDllName = owindll,
					_owinTypeName = owintype
				};
				// The host is created inside the lock, and _creator is set only once it exists, so a
				// later Init tries again after NewAspEngine threw.
				app._host = app.NewAspEngine();
				_creator = app;

			} // end lck
		}

		private AspApplication() {
		}

		/// <summary>
		/// Creates the host from this instance's name and paths, then passes the remaining Init
		/// settings through SetParameters.
		/// </summary>
		private IAspxApplicationHost NewAspEngine() {
			IAspxApplicationHost host = (IAspxApplicationHost)RenveroWebApplicationHost.CreateApplicationHost(
						_name,
						typeof(AspxApplicationHost),
						_vpath,
						_root);
			host.SiteName = _name;

			host.SetParameters(_broker, _defaultPage, _hostAtRenvero, _keepAlive, _owinDllName, _owinTypeName);
			return host;
		}

		private static void MyHostConfigure() {
		}
	}
}
