/*
 * Hosts an OWIN application inside the server. The constructor loads the assembly by reflection,
 * finds the class and its OwinMain(IDictionary) method returning Task, and binds them into a
 * delegate. CallOwin builds an OWIN environment from a RequestData, including addresses, headers,
 * path and body streams, with WebSocket accept support when the request asks for an upgrade. It
 * then invokes the app. When the returned task finishes, DoTask and HttpResponseEnd end the
 * response, decide keep-alive and report through the completion callback. For WebSocket requests,
 * the worker invokes the completion callback instead.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using AlmeLio.Sockets;

using PelteVex.AspxCore;
using PelteVex.Common;
using PelteVex.OwinStream;
using OwinWebSockets;

namespace PelteVex.Owin
{
	internal sealed class OwinEngine
	{
		public delegate void ReqCompleted (RequestData rdt, bool isKeep = false);

		[SuppressUnmanagedCodeSecurity]
		delegate Task AppFunc (IDictionary <string, object> context);

		readonly AppFunc _owinMainFunc = null;
		readonly ReqCompleted _responseCompletedCallback;
		readonly string _vPath = "";
		readonly string _appName = "";

		public OwinEngine (string assemblyName, string className, string vpath, ReqCompleted reqcomplete)
		{
			if (string.IsNullOrEmpty (assemblyName)) throw new Exception ("OwinMain assembly file is null.");
			// Trailing slashes are removed so the path base can be cut off the request path
			// cleanly. For example, "/app/" becomes "/app".
			if (!string.IsNullOrEmpty (vpath)) vpath = vpath.TrimEnd (new char []{ '/' });
			_vPath = vpath;
			_responseCompletedCallback = reqcomplete ?? throw new Exception ("PelteVex.Owin.OwinManager:OwinManager: reqcomplete is null.");

			// load assembly
			string binpath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
			if (string.IsNullOrEmpty (binpath)) throw new Exception ("PelteVex.Owin.OwinManager: PrivateBinPath is null.");

			// A name that does not start with '/' is resolved against the domain's private bin
			// path.
			if (assemblyName [0] != '/') {
				assemblyName = Path.Combine (binpath, assemblyName);
			}

			// The check accepts either the exact name or the name plus ".dll"; the file found is loaded.
			if (!File.Exists (assemblyName)) {
				if (!File.Exists (assemblyName + ".dll"))
					throw new Exception ("Can't find file:" + assemblyName);
				assemblyName += ".dll";
			}

			AssemblyName an = AssemblyName.GetAssemblyName (assemblyName);
			Assembly assembly = AppDomain.CurrentDomain.Load (an);

			// A blank class name falls back to scanning the assembly for the first type that has
			// an OwinMain method.
			Type clazz = string.IsNullOrWhiteSpace (className) ? FindOwinMain (assembly) : assembly.GetType (className);
			if (clazz == null) throw new Exception ("Can't find class for 'OwinMain'.");
			object obj = Activator.CreateInstance (clazz);

			// The method may be public or non-public, but it must take exactly one
			// IDictionary<string, object> and return Task. Anything else throws before a delegate
			// is built.
			MethodInfo omethod = clazz.GetMethod ("OwinMain", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
			if (omethod == null) throw new Exception ("Can't find method 'OwinMain'.");
			if (omethod.ReturnType != typeof (Task)) throw new Exception ("OwinMain return type error.");
			ParameterInfo [] param = omethod.GetParameters ();
			if (param.Length != 1 || param [0].ParameterType != typeof (IDictionary <string, object>))
				throw new Exception ("OwinMain parameter error.");

			object func = Delegate.CreateDelegate (typeof (AppFunc), obj, omethod);
			_owinMainFunc = (AppFunc) func;
			if (_owinMainFunc == null) throw new Exception ("OwinMain method is null.");

			// Dots are replaced in the file name, so "Site.Web.dll" becomes "Site_Web_dll".
			_appName = Path.GetFileName (assemblyName).Replace (".", "_");
		}

		/// <summary>
		/// A single capabilities dictionary is shared by every request.
		/// </summary>
		static readonly ConcurrentDictionary <string, object> _serverCapabilities = new ConcurrentDictionary <string, object> ()
		{
			["websocket.Version"] = "1.0"
		};

		public bool CallOwin (RequestData rdt)
		{
			if (_owinMainFunc == null) return false;

			RenveroSocket socket = rdt.Socket;

			OwinContext context = new OwinContext ("1.0", CancellationToken.None);
			string raddr = socket.RemoteAddrInfo.ToString ();
			int rport = socket.RemoteAddrInfo.Port;
			string laddr = socket.LocalAddrInfo.ToString ();
			int lport = socket.LocalAddrInfo.Port;
			string proto = "http";
			// Behind a Unix socket, or without a remote address, the address, port and scheme come
			// from forwarding headers instead.
			if (string.IsNullOrEmpty (raddr) || socket.IsUnixSocket) {
				ParseAddressInfo (rdt, out raddr, out rport,
					out laddr, out lport, out proto);
			}
			// The request counts as local when both ends have the same address or the remote end
			// is loopback by name or IPv4.
			bool islocal = (laddr == raddr || raddr == "127.0.0.1" || raddr == "localhost");
			context.Set ("server.RemoteIpAddress", raddr);
			context.Set ("server.RemotePort", rport.ToString ());
			context.Set ("server.LocalIpAddress", laddr);
			context.Set ("server.LocalPort", lport.ToString ());
			context.Set ("server.IsLocal", islocal);
			context.Set ("server.Capabilities", _serverCapabilities);
			context.Set ("owin.CallCancelled", CancellationToken.None);
			context.Set ("ssl.ClientCertificate", null);

			var header = rdt.HttpHeader;
			for (int i = 0; i < header.Count; ++i) {
				string key = header.GetKey (i);
				string [] vs = header.GetValues (i);
				// The Expect header is left out of the OWIN request headers, and so are headers
				// with no values.
				if (key.ToLower () == "expect") continue;
				if (vs != null && vs.Length >= 1) {
					context.RequestHeaders.Add (key, vs);
				}
			}
			string len = rdt.GetRequestHeaderValue ("Content-Length");
			int length;
			if (!Int32.TryParse (len, out length)) length = 0;

			string verb = rdt.Verb;
			string path = rdt.PrimitiveUrlPath;
			string qstr = rdt.QueryString;
			string proto2 = rdt.HttpProtocol;
			byte [] rbody = rdt.RequestBody;

			// handle vpath.
			if (!string.IsNullOrEmpty (_vPath) && _vPath != "/") {
				// The virtual path is cut off the request path. With _vPath "/app", "/app/x"
				// becomes "/x", and "/app" becomes empty and then "/" below.
				path = path.Substring (_vPath.Length);
			}
			if (string.IsNullOrWhiteSpace (path)) path = "/";

			context.Set ("owin.RequestProtocol", proto2);
			context.Set ("owin.RequestMethod", verb);
			context.Set ("owin.RequestQueryString", qstr);
			context.Set ("owin.RequestScheme", proto.ToLower ());
			context.Set ("owin.RequestPathBase", _vPath);
			context.Set ("owin.RequestPath", path);
			context.Set ("owin.RequestId", "00000000-0000-0000-0000-000000000000");
			context.Set ("owin.ResponseStatusCode", 0);
			context.Set ("owin.ResponseReasonPhrase", "");
			context.Set ("host.AppName", _appName);

			RenveroSocketStream rs = new RenveroSocketStream (rdt.Socket, rbody);
			RenveroSocketStream ws = new RenveroSocketStream (rdt.Socket, null);
			// A missing or non-positive Content-Length falls back to the size of the body already
			// received.
			length = length < 1 ? (rbody == null ? 0 : rbody.Length) : length;
			OwinRequestStream reqstream = new OwinRequestStream (rs, length);
			OwinResponseStream respstream = new OwinResponseStream (context, ws);
			// Lets the app register callbacks that the response stream runs before it sends
			// headers.
			context.Set ("server.OnSendingHeaders", new Action <Action <object>, object> (respstream.RegSendHeadersCallback));

			context.RequestBody = reqstream;
			context.ResponseBody = respstream;
			bool isws = false;
			// A WebSocket request needs a Connection header containing "Upgrade" and an Upgrade
			// header equal to "WebSocket", ignoring case.
			if (header != null) {
				string con = header.Get ("Connection");
				if (!string.IsNullOrEmpty (con) && con.IndexOf ("Upgrade", StringComparison.OrdinalIgnoreCase) > -1) {
					string up = header.Get ("Upgrade");
					if (String.Equals (up, "WebSocket", StringComparison.OrdinalIgnoreCase))
						isws = true;
				}
			}
			WebSocketWorker wsWorker = null;
			if (isws) {
				// The worker reports completion itself, with keep-alive false, so the WebSocket
				// path returns without waiting on the task.
				wsWorker = new WebSocketWorker (rs, ws, header, () => _responseCompletedCallback (rdt, false));
				context.Set ("websocket.Version", "1.0");
				context.Set ("websocket.Accept", wsWorker.AcceptAction);
			}

			Task task = _owinMainFunc (context);
			// A null task means there is no response to finish, so the socket is closed and the
			// request data freed here.
			if (task == null) {
				rdt.Socket.Close ();
				rdt.Free ();
				return true;
			}
			if (wsWorker != null)
				return true;
			// When the task has already faulted or been cancelled, CallOwin returns false and
			// skips the completion path.
			if (task.IsCompleted) {
				if (task.IsCanceled || task.IsFaulted)
					return false;
				else {
					WithArg warg = new WithArg () { ReqDat = rdt, OwinContext = context };
					DoTask (task, warg);
					return true;
				}
			} else {
				// The request and context travel as the continuation state, so DoTask runs after
				// the task ends on whatever thread completes it.
				task.ContinueWith ((_t, _arg) => DoTask (_t, (WithArg) _arg), new WithArg () { ReqDat = rdt, OwinContext = context });
				return true;
			}
		}
		private sealed class WithArg
		{
			public RequestData ReqDat;
			public OwinContext OwinContext;
		}
		void DoTask (Task t, WithArg arg)
		{
			// Marks every inner exception as handled, so a faulted task only ends up disabling
			// keep-alive.
			if (t.Exception != null) t.Exception.Handle (ex => true);
			bool iscancel = arg.ReqDat.CanKeepAlive;
			if (t.IsCanceled || t.IsFaulted) iscancel = false;

			HttpResponseEnd (arg.ReqDat, arg.OwinContext, iscancel);
		}

		/// <summary>
		/// The order matters: the response is ended first, keep-alive is then decided from the
		/// response headers, and the stream is disposed before the callback hands the request back.
		/// </summary>
		void HttpResponseEnd (RequestData rdt, OwinContext content, bool iskeep)
		{
			if (content != null && content.ResponseBody != null) {
				try {
					((OwinResponseStream) content.ResponseBody).ResponseEnd ();
				} catch { }
			}

			// get 'iskeep'
			bool keep = iskeep;
			if (keep && content != null) {
				string[] vs;
				if (!content.ResponseHeaders.TryGetValue ("Connection", out vs))
					vs = null;
				if (vs != null && vs.Length != 0) {
					// An app that sets "Connection: close" as its first value turns off keep-alive
					// even if the request allowed it.
					if (vs [0].Equals ("close", StringComparison.OrdinalIgnoreCase))
						keep = false;
				}
			}

			// close.
			if (content.ResponseBody != null) {
				try {
					content.ResponseBody.Dispose ();
				} catch {}
			}

			_responseCompletedCallback (rdt, keep);
		}

		void ParseAddressInfo (
			RequestData reqdata,
			out string remoteaddr, out int remoteport,
			out string localaddr, out int localport,
			out string proto)
		{
			remoteaddr = "";
			remoteport = 0;
			localaddr = "";
			localport = 0;
			proto = "HTTP";
			string value = reqdata.HttpHeader.Get ("X-Original-For");
			if (!string.IsNullOrEmpty (value)) {
				int i = value.IndexOf (':');
				if (i > 0) {
					remoteaddr = value.Substring (0, i).Trim ();
					string p = value.Substring (i + 1).Trim ();
					int port;
					if (int.TryParse (p, out port) && port > 0)
						remoteport = port;
				}
			}
			value = reqdata.HttpHeader.Get ("X-Original-Proto");
			if (!string.IsNullOrEmpty (value)) {
				proto = value;
			}
			value = reqdata.HttpHeader.Get ("X-Local-Address");
			if (!string.IsNullOrEmpty (value)) {
				int i = value.IndexOf (':');
				if (i > 0) {
					localaddr = value.Substring (0, i).Trim ();
					string p = value.Substring (i + 1).Trim ();
					int port;
					if (int.TryParse (p, out port) && port > 0)
						localport = port;
				}
				// This header is removed after use, so it does not reach the app's request headers
				// when they are copied later.
				reqdata.HttpHeader.Remove ("X-Local-Address");
			}
		}
		/// <summary>
		/// Returns the first type, in GetTypes order, that declares or inherits an instance
		/// OwinMain method. Signature checks are left to the constructor.
		/// </summary>
		static Type FindOwinMain (Assembly assembly)
		{
			Type [] types = assembly.GetTypes ();
			if (types.Length < 1)
				return null;
			foreach (Type type in types) {
				MethodInfo omethod = type.GetMethod ("OwinMain", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
				if (omethod == null) {
					continue;
				}
				return type;
			}
			return null;
		}
	}
}
