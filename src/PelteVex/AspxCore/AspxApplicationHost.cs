using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using AlmeLio;
using AlmeLio.Sockets;
using PelteVex.Broker;
using PelteVex.Common;
using PelteVex.Owin;
using SelvaBex;

namespace PelteVex.AspxCore
{
	/// <summary>The host as the worker's own domain sees it.</summary>
	internal interface IAspxApplicationHost
	{
		string SiteName { get; set; }
		int AspWorkingCount { get; }
		void SetParameters(IBroker broker, string defaultPage, bool hostAtRenvero, bool keepAlive, string owinDll, string owinType);
		void StartAccept(int fd);
		void UnLoadAppDomain();
	}

	/// <summary>The host as a request inside the site's domain sees it.</summary>
	internal interface IAspxApplicationHostIn
	{
		long NowTimeStampMsec { get; }
		string VPath { get; }
		string Path { get; }
		AspMapPathCache MapPathCache { get; }
		Encoding WebConfigResponseEncoding { get; }
		void WriteSysLog(string msg);
		void RequestCompleted(RequestData rdt, bool keepAlive);
	}

	/// <summary>
	/// Lives in the site's ASP.NET application domain: accepts connections on the listener, reads
	/// each request and runs it through HttpRuntime or the OWIN application.
	/// </summary>
	internal sealed class AspxApplicationHost : MarshalByRefObject, IAspxApplicationHost, IAspxApplicationHostIn
	{
		private IBroker _broker;
		private bool _hostAtRenvero;
		private OwinEngine _owin;
		private int _working;
		private Encoding _responseEncoding;

		public AspxApplicationHost()
		{
			// This assembly was loaded from its path; requests for it by name resolve to it.
			Assembly self = typeof(AspxApplicationHost).Assembly;
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == self.GetName().Name ? self : null;
			try {
				typeof(HostingEnvironment).GetProperty("IsHosted").SetValue(null, true);
			} catch {
			}
			VPath = HttpRuntime.AppDomainAppVirtualPath;
			Path = HttpRuntime.AppDomainAppPath;
			AppDomain.CurrentDomain.DomainUnload += (s, e) => {
				IBroker broker = Interlocked.Exchange(ref _broker, null);
				if (broker == null) return;
				try {
					broker.ApplicationUnloaded();
				} catch {
				}
			};
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string SiteName { get; set; }
		public string VPath { get; }
		public string Path { get; }
		public AspMapPathCache MapPathCache { get; } = new AspMapPathCache();
		public long NowTimeStampMsec => RenveroFuncs.NowTimeMsecUtc;
		public int AspWorkingCount => Volatile.Read(ref _working);

		public Encoding WebConfigResponseEncoding {
			get {
				if (_responseEncoding == null) {
					var section = WebConfigurationManager.GetSection("system.web/globalization") as GlobalizationSection;
					_responseEncoding = section?.ResponseEncoding ?? Encoding.UTF8;
				}
				return _responseEncoding;
			}
		}

		public void SetParameters(IBroker broker, string defaultPage, bool hostAtRenvero, bool keepAlive, string owinDll, string owinType)
		{
			_broker = broker;
			_hostAtRenvero = hostAtRenvero;
			DefaultPage.IndexPage = defaultPage;
			AspxWorkerRequest.DefaultKeepAlive = keepAlive;
			if (!string.IsNullOrEmpty(owinDll))
				_owin = new OwinEngine(owinDll, owinType, VPath, RequestCompleted);
			RequestPreprocessor.Init(Dispatch);
		}

		public void StartAccept(int fd)
		{
			NetCore.AddListener(fd, false, OnAccept);
		}

		private static void OnAccept(int fd, RenveroSocketAddrInfo remote, bool isSsl)
		{
			RequestPreprocessor.Process(RenveroSocket.CreateSocket(fd, default(RenveroSocketAddrInfo), remote));
		}

		private void Dispatch(RequestData rdt)
		{
			Interlocked.Increment(ref _working);
			try {
				if (_owin == null) {
					new AspxWorkerRequest(this, rdt).ProcessRequest();
				} else if (!_owin.CallOwin(rdt)) {
					RequestCompleted(rdt, false);
				}
			} catch (Exception ex) {
				WriteSysLog("PelteVex: request failed: " + ex);
				RequestCompleted(rdt, false);
			}
		}

		/// <summary>
		/// Reads the next request on the same connection when it is kept alive, closes it
		/// otherwise, and frees rdt.
		/// </summary>
		public void RequestCompleted(RequestData rdt, bool keepAlive)
		{
			RenveroSocket sock = rdt.Socket;
			rdt.Free();
			Interlocked.Decrement(ref _working);
			if (sock == null) return;
			if (keepAlive && sock.IsConnected)
				RequestPreprocessor.Process(sock);
			else
				sock.Close();
		}

		public void WriteSysLog(string msg)
		{
			LogHelper.WriteSystemLog(msg);
		}

		public void UnLoadAppDomain()
		{
			HttpRuntime.UnloadAppDomain();
		}
	}

	/// <summary>
	/// Creates the site's ASP.NET application domain, as Mono's ApplicationHost does, and the
	/// host inside it, loaded from this program's own file.
	/// </summary>
	internal static class RenveroWebApplicationHost
	{
		public static object CreateApplicationHost(string name, Type hostType, string vpath, string root)
		{
			string physicalDir = System.IO.Path.GetFullPath(root);
			if (!physicalDir.EndsWith("/")) physicalDir += "/";
			string dynamicDir = string.Format("{0}/pid-{1}", RenveroSharedConstConfigure.RenveroAspNetTempDirTopBase, Libc.GetPid());
			// Shared by the workers of every user, as /tmp is: rwx for all, sticky (01777).
			Directory.CreateDirectory(RenveroSharedConstConfigure.RenveroAspNetTempDirTopBase);
			Libc.Syscall_chmod(RenveroSharedConstConfigure.RenveroAspNetTempDirTopBase, 0x3FF);

			string domainId = (name + vpath).Replace('/', '_').Replace(' ', '_')
				+ Environment.GetEnvironmentVariable("__MONO_DOMAIN_ID_SUFFIX");
			string webConfig = Directory.GetFiles(physicalDir, "?eb.?onfig").FirstOrDefault() ?? physicalDir + "web.config";
			var setup = new AppDomainSetup {
				ApplicationBase = physicalDir,
				ConfigurationFile = webConfig,
				DisallowCodeDownload = true,
				PrivateBinPath = physicalDir + "bin",
				PrivateBinPathProbe = "*",
				ApplicationName = domainId,
				DynamicBase = dynamicDir,
				CachePath = dynamicDir,
			};
			// Mono places the domain's dynamic directory below the base, named after the application.
			Directory.CreateDirectory(setup.DynamicBase);
			AppDomain domain = AppDomain.CreateDomain(domainId, null, setup);
			domain.SetData(".appDomain", "*");
			domain.SetData(".appPath", physicalDir);
			domain.SetData(".appVPath", vpath);
			domain.SetData(".appId", domainId);
			domain.SetData(".domainId", domainId);
			domain.SetData(".hostingVirtualPath", vpath);
			domain.SetData(".hostingInstallDir", System.IO.Path.GetDirectoryName(typeof(object).Assembly.Location));
			domain.SetData("DataDirectory", physicalDir + "App_Data");
			domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
			return domain.CreateInstanceFromAndUnwrap(hostType.Assembly.Location, hostType.FullName);
		}
	}
}
