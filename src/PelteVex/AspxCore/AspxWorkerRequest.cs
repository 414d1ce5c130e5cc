/*
 * Adapts one HTTP request, already parsed from a raw socket, to the ASP.NET hosting runtime by
 * implementing the HttpWorkerRequest members that HttpRuntime calls. The constructor takes the
 * peer and local endpoints, lets the forwarding headers X-Original-For, X-Original-Proto and
 * X-Local-Address replace them, decodes and splits the URL, and creates a response writer plus,
 * when there is a body, a body reader. ProcessRequest checks file access and may redirect to a
 * default page; otherwise it hands the request to HttpRuntime, and a thrown exception becomes a
 * small HTML error page. Response headers build up in a StringBuilder until the first body write
 * or flush, when the status line and Date are put in front of them and the block is sent, on its
 * own or with the first data. CloseConnection decides keep-alive and completes the writer, whose
 * completion callback reports the request back to the host.
 */
using SelvaBex;
using AlmeLio.Sockets;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;

namespace PelteVex.AspxCore
{
	/// <summary>
	/// One instance serves exactly one request; the one-shot flags _headersSent, _sentConnection
	/// and _isRequestClosed are never reset, so an instance cannot be reused for a later request on
	/// the same connection.
	/// </summary>
	internal sealed class AspxWorkerRequest : SimpleWorkerRequest
	{
		/// <summary>
		/// Not readonly because GetPathsFromUri fills it, DefaultPage.DefaultCheck may rewrite it,
		/// and GetPageUrlDir normalizes backslashes in it in place.
		/// </summary>
		private string _urlPath = "";
		private readonly string _pathInfo = "";
		private readonly string _verb = "";
		private readonly string _protocol = "";
		private readonly string _queryString = "";
		/// <summary>
		/// The constructor sets the real value. It is cleared by SendStatus for 301/302/400/5xx, by
		/// a "Connection: close" header, by error paths, and by GetResponseHeaders when no body
		/// length was chosen. Its final value goes to CompleteAndFlush.
		/// </summary>
		private bool _keepAlive = true;
		private readonly string _hostPath = "";
		private readonly string _hostVPath = "";
		/// <summary>
		/// Holds "Name: value\r\n" lines. GetResponseHeaders inserts the status line and Date only
		/// when the headers are finally sent.
		/// </summary>
		private readonly StringBuilder _responseHeaders = new();
		/// <summary>
		/// These endpoint defaults are always replaced in the constructor with the socket's values
		/// or the forwarded-header values.
		/// </summary>
		private readonly string _remoteAddress = "0.0.0.0";
		private readonly int _remotePort = 1024;
		private readonly int _localPort = 80;
		private readonly string _localAddress = "0.0.0.0";
		private readonly IAspxApplicationHostIn _appHost;

		private int _statusCode = 200;
		private string _statusDescription = "OK";
		private Encoding _encoding;
		private Encoding _headerEncoding;
		private Encoding HttpEncoding
		{
			// Created lazily from code page 28591. It is used for the raw query-string bytes and
			// as the fallback header encoding.
			get => _encoding ?? (_encoding = Encoding.GetEncoding(28591));
			set => _encoding = value;
		}
		private Encoding HeaderEncoding
		{
			// On first read this takes the current HttpContext's Response.HeaderEncoding, or
			// HttpEncoding when there is no context, and caches it. Later changes to the
			// response's header encoding are not seen.
			get
			{
				if (_headerEncoding == null)
				{
					var context = HttpContext.Current;
					var response = context?.Response;
					var enc = response?.HeaderEncoding;
					_headerEncoding = enc ?? HttpEncoding;
				}

				return _headerEncoding;
			}
		}
		/// <summary>
		/// Set by SetEndOfSendNotification and invoked without a null check in EndOfRequest, so
		/// that notification must be registered first.
		/// </summary>
		private HttpWorkerRequest.EndOfSendNotification _endSendCbFunc;
		private object _endSendData;
		private NameValueCollection _serverVariables;
		/// <summary>
		/// 是否已经向浏览器发送过回应头部和数据.
		/// </summary>
		bool _headersSent;
		/// <summary>
		/// Cache for GetUnknownRequestHeaders, filled on its first successful call.
		/// </summary>
		string[][] _unknownHeaders;
		private static readonly string ServerHeader = "";
		private static readonly string ServerSoftware = "";
		/// <summary>
		/// Becomes true once a Content-Length or a non-identity Transfer-Encoding header is sent.
		/// If it is still false when headers are built, keep-alive is dropped, because the client
		/// could only find the end of the body when the connection closes.
		/// </summary>
		private bool _responseBodySizeSelected;
		/// <summary>
		/// Ensures that at most one Connection or Keep-Alive header is written, whichever path adds
		/// it first.
		/// </summary>
		private bool _sentConnection;
		private bool _isConnected = true;
		/// <summary>
		/// Seconds taken from a PageCache-Time header or from Cache-control max-age (clamped to
		/// 0..7200). It is only stored here.
		/// </summary>
		private int _pageCacheTime = 0;
		/// <summary>
		/// Any status other than 200 sets this to false. After that, PageCache-Time and
		/// Cache-control are passed through as ordinary headers instead of being parsed.
		/// </summary>
		private bool _canCachePage = true;

		/// <summary>
		/// Runs only once. It writes "Connection: close" when keep-alive is off, and otherwise
		/// "Keep-Alive: timeout=10".
		/// </summary>
		private void AddConnectionHeader()
		{
			if (_sentConnection)
				return;

			_sentConnection = true;
			if (!_keepAlive)
			{
				_keepAlive = false;
				_responseHeaders.Append("Connection: close\r\n");
			}
			else
				_responseHeaders.AppendFormat("Keep-Alive: timeout={0}\r\n", 10);
		}

		public long ProcessTime { get; private set; }

		/// <summary>
		/// The first call fixes ProcessTime as the host's millisecond timestamp minus _startTime.
		/// It then builds a line such as "HTTP/1.1 404 Not Found\r\nDate: ...\r\n" and puts it in
		/// front of the collected headers. Callers set _headersSent first; otherwise a second call
		/// would insert a second status line.
		/// </summary>
		private byte[] GetResponseHeaders()
		{
			if (ProcessTime == 0)
			{
				ProcessTime = _appHost.NowTimeStampMsec - _startTime;
			}

			var builder = new StringBuilder();
			builder.Append(_protocol);
			if (_statusCode == 200)
				builder.Append(" 200 ");
			else
			{
				builder.Append(' ');
				builder.Append(_statusCode.ToString(CultureInfo.InvariantCulture));
				builder.Append(' ');
			}

			builder.Append(_statusDescription);
			builder.Append("\r\nDate: ");
			// The "r" format gives the RFC 1123 date form that HTTP expects, in UTC.
			builder.Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));

			builder.Append("\r\n");
			_responseHeaders.Insert(0, builder.ToString());
			// If the handler never chose a Connection header, the choice is made here: without a
			// declared body size the connection must close. For example, a response written with
			// no Content-Length gets "Connection: close".
			if (!_sentConnection)
			{
				if (!_responseBodySizeSelected)
					_keepAlive = false;
				AddConnectionHeader();
			}

			// The empty line ends the header block; nothing more can be appended to it after this.
			_responseHeaders.Append("\r\n");
			return HeaderEncoding.GetBytes(_responseHeaders.ToString());
		}
		#region AssertFileAccessible
		/// <summary>
		/// Refuses with 403 an existing file or directory whose last name starts with '.'. Paths
		/// that do not exist pass, and so does a path ending in a separator, because its file name
		/// is empty.
		/// </summary>
		private static void LocationAccessible(string localPath)
		{
			if (string.IsNullOrEmpty(localPath))
				return;
			if (File.Exists(localPath) || Directory.Exists(localPath))
			{
				var name = Path.GetFileName(localPath);
				if (string.IsNullOrEmpty(name))
					return;
				if (name[0] == '.')
					throw new HttpException(403, "Forbidden.");
			}
		}

		/// <summary>
		/// Lowercases both paths and ends them with '/' so that prefix tests match whole segments.
		/// For example, with app path "/www/app", the file "/www/app/Bin/x.dll" becomes
		/// "/www/app/bin/x.dll/", which starts with "/www/app/bin/" and gets a 403. The tests use
		/// '/' as the separator.
		/// </summary>
		private void AssertFileAccessible()
		{
			var filePath = GetFilePathTranslated();
			if (string.IsNullOrEmpty(filePath))
				return;
			var separator = Path.DirectorySeparatorChar;
			var appPath = GetAppPathTranslated();
			if (appPath == null)
				return;
			var file = filePath;
			if (file[file.Length - 1] != '/')
				file += "/";
			file = file.ToLower();
			var path = appPath.ToLower();
			if (path[path.Length - 1] != '/')
				path += "/";
			if (file.StartsWith(path + "bin/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith(path + "app_code/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith(path + "app_data/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith(path + "views/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith("/etc/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith("/bin/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith("/boot/"))
				throw new HttpException(403, "Forbidden.");
			if (file.StartsWith("/dev/"))
				throw new HttpException(403, "Forbidden.");
			// Walks the segments below the application path and checks each accumulated path that
			// ends in a dot segment. For example, "/www/app/.git/config" checks "/www/app/.git",
			// which is refused if it exists.
			var strArray = filePath.Substring(appPath.Length).Split(separator);
			var sb = new StringBuilder(appPath);
			foreach (var str in strArray)
			{
				if (str.Length == 0)
				{
					continue;
				}

				if (str[0] != '.')
				{
					sb.Append(str);
					sb.Append(separator);
				}
				else
				{
					sb.Append(str);
					LocationAccessible(sb.ToString());
				}
			}
		}
		#endregion
		#region Constructed

		/// <summary>
		/// Runs once per process. It sets the server software name and reads the customErrors mode
		/// once; any failure leaves detailed error output turned off.
		/// </summary>
		static AspxWorkerRequest()
		{
			if (string.IsNullOrEmpty(ServerSoftware))
			{
				ServerSoftware = "Jexus";
				ServerHeader = string.Format("\r\nServer: {0}\r\n", ServerSoftware);
			}

			try
			{
				var section = WebConfigurationManager.GetSection("system.web/customErrors") as CustomErrorsSection;
				if (section == null)
					_customErrorsModeIsOff = false;
				_customErrorsModeIsOff = section.Mode == CustomErrorsMode.Off;
			}
			catch
			{
				_customErrorsModeIsOff = false;
			}
		}
		/// <summary>
		/// 将 AspRequester 封装成 AspxWorkerRequest.
		/// </summary>
		/// <param name="appHost"></param>
		/// <param name="reqdata"></param>
		public AspxWorkerRequest(IAspxApplicationHostIn appHost, RequestData reqdata) : base(string.Empty, string.Empty, null)
		{
			// _serverVariables is the request's own header collection, not a copy, so the header
			// removals below also hide those headers from the application.
			_reqdata = reqdata;
			_startTime = appHost.NowTimeStampMsec;
			_hostVPath = appHost.VPath;
			_hostPath = appHost.Path;
			_appHost = appHost;
			_serverVariables = reqdata.HttpHeader;
			_localPort = reqdata.Socket.LocalAddrInfo.Port;
			_remotePort = reqdata.Socket.RemoteAddrInfo.Port;
			_keepAlive = DefaultKeepAlive && reqdata.CanKeepAlive;
			_localAddress = reqdata.Socket.LocalAddrInfo.ToString();
			_remoteAddress = reqdata.Socket.RemoteAddrInfo.ToString();

			_verb = reqdata.Verb;
			_queryString = reqdata.QueryString;
			_protocol = reqdata.HttpProtocol;
			_mapPathCache = appHost.MapPathCache;
			#region 客户端IP  https 标识
			// Accepts "host:port" or "[ipv6]:port". The last colon splits off the port, and an
			// earlier colon is allowed only when the host is bracketed. For example, "[::1]:443"
			// gives address "::1" and port 443. A bare IPv6 address is left unused, and the port
			// must be 1..65535. The header is removed whether or not it parsed.
			var forInfo = reqdata.HttpHeader.Get("X-Original-For");
			if (!string.IsNullOrEmpty(forInfo))
			{
				var index = forInfo.LastIndexOf(':');
				if (index > 1)
				{
					if (forInfo.IndexOf(':', 0, index) == -1 || (forInfo[0] == '[' && forInfo[index - 1] == ']'))
					{
						var sp = forInfo.Substring(index + 1).Trim();
						if (int.TryParse(sp, out var r))
						{
							if (r > 0 && r < 65536)
							{
								this._remotePort = r;
								_remoteAddress = forInfo.Substring(0, index).TrimStart('[').TrimEnd(']');
							}
						}
					}
				}
				reqdata.HttpHeader.Remove("X-Original-For");
				_serverVariables.Remove("X-Original-For");
			}

			// Only a case-insensitive "https" marks the request secure; any other value is simply
			// dropped.
			var protoInfo = reqdata.HttpHeader.Get("X-Original-Proto");
			if (!string.IsNullOrEmpty(protoInfo))
			{
				if (protoInfo.ToLower() == "https")
					this._isHttps = true;
				reqdata.HttpHeader.Remove("X-Original-Proto");
				_serverVariables.Remove("X-Original-Proto");
			}
			#endregion
			#region 服务端IP
			// Same parsing as X-Original-For, but it replaces the local endpoint that the
			// application sees.
			var localInfo = reqdata.HttpHeader.Get("X-Local-Address");
			if (!string.IsNullOrEmpty(localInfo))
			{
				var index = localInfo.LastIndexOf(':');
				if (index > 1)
				{
					if (localInfo.IndexOf(':', 0, index) == -1 || (localInfo[0] == '[' && localInfo[index - 1] == ']'))
					{
						var sp = localInfo.Substring(index + 1).Trim();
						if (int.TryParse(sp, out var r))
						{
							if (r > 0 && r < 65536)
							{
								this._localPort = r;
								this._localAddress = localInfo.Substring(0, index).TrimStart('[').TrimEnd(']');
							}
						}
					}
				}
				reqdata.HttpHeader.Remove("X-Local-Address");
				_serverVariables.Remove("X-Local-Address");
			}
			#endregion
			// Decodes only when '%' is present. A literal '+' is escaped first because UrlDecode
			// would turn it into a space, so "/a+b%20c" becomes "/a+b c".
			var path = reqdata.PrimitiveUrlPath;
			if (path.IndexOf('%') != -1)
				path = HttpUtility.UrlDecode(path.Replace("+", "%2B"), Encoding.UTF8);
			try
			{
				// Splits the decoded path into the file path and the trailing path info. A failure
				// is rethrown with the original exception text in the message.
				Paths.GetPathsFromUri(appHost, _verb, path, out _urlPath, out _pathInfo);
			}
			catch (Exception ex)
			{
				throw new Exception("AspxWorkerRequest::AspxWorkerRequest call 'GetPathsFromUri' Error:\n" + ex);
			}

			// The writer calls SyncWriteComplete when it finishes, which hands the connection back
			// to the host.
			_responseStreamWriter = new AspxStreamWriter(reqdata.Socket, SyncWriteComplete);
			_contentTypeCharsetText = "; charset=" + appHost.WebConfigResponseEncoding.WebName;

			// A missing, non-numeric or negative Content-Length counts as 0. A body reader exists
			// only for a positive length or an already received body; without one, ReadEntityBody
			// returns 0 except for status 101.
			var contentLength = 0;
			var contentLen = GetUnknownRequestHeader("Content-Length");
			if (!string.IsNullOrEmpty(contentLen))
			{
				if (!int.TryParse(contentLen, out contentLength))
					contentLength = 0;
			}

			if (contentLength < 0)
				contentLength = 0;

			if (contentLength > 0 || reqdata.RequestBody != null)
			{
				_aspRequestReader = new AspRequestEntityReader(reqdata.Socket, reqdata.RequestBody, contentLength);
			}
		}
		#endregion

		/// <summary>
		/// An HttpException keeps its status code and any other exception becomes a 400. The error
		/// page includes the exception HTML only when customErrors mode is Off.
		/// </summary>
		public void ProcessRequest()
		{
			var result = string.Empty;
			HttpException ex = null;
			try
			{
				AssertFileAccessible();
				var isRedirect = false;
				// May rewrite _urlPath to a default document; when it asks for a redirect, the
				// runtime is never called.
				DefaultPage.DefaultCheck(GetFilePathTranslated(), ref _urlPath, ref isRedirect);
				if (isRedirect)
				{
					DefaultPage.Redirect(this, _urlPath);
					return;
				}
				HttpRuntime.ProcessRequest(this);
			}
			catch (HttpException httpEx)
			{
				ex = httpEx;
				result = httpEx.GetHtmlErrorMessage();
			}
			catch (Exception e)
			{
				var hex = new HttpException(400, "Bad request", e);
				ex = hex;
				result = hex.GetHtmlErrorMessage();
			}

			if (ex == null)
				return;
			this._appHost.WriteSysLog($"Prompt: {this._remoteAddress} access path: '{this._urlPath}', Response http status code is '{ex.GetHttpCode()}'.");
			if (string.IsNullOrEmpty(result))
				result = string.Format(AspHttpHandles.defaultExceptionHtml, "Unknown error.");
			var html = "<html><body><h3>BAD REQUEST.</h3>";
			if (_customErrorsModeIsOff)
			{
				html += $"<hr /><pre style='font-size:14px'>{result}</pre>";
			}

			html += "</body></html>";
			// Only 400, 403, 500 and 503 are sent as they are; any other code, such as 404, goes
			// out as 400 Bad request.
			switch (ex.GetHttpCode())
			{
				case 400:
					SendStatus(400, "Bad request");
					break;
				case 403:
					SendStatus(403, "Forbidden");
					break;
				case 500:
					SendStatus(500, "Internal Server Error");
					break;
				case 503:
					SendStatus(503, "Service unavailable");
					break;
				default:
					SendStatus(400, "Bad request");
					break;
			}

			// Error responses always end the connection, and the body is sent with an exact
			// Content-Length in UTF-8.
			this._keepAlive = false;
			SendUnknownResponseHeader("Connection", "close");
			var encoding = Encoding.UTF8;
			var bytes = encoding.GetBytes(html);
			SendUnknownResponseHeader("Content-Type", "text/html; charset=" + encoding.WebName);
			SendUnknownResponseHeader("Content-Length", bytes.Length.ToString());
			SendResponseFromMemory(bytes, bytes.Length);
			FlushResponse(true);
		}
		/// <summary>
		/// Calls the runtime's end-of-send callback first. If nothing has been sent yet, it forces
		/// a final flush with keep-alive off so that the status and headers still go out and the
		/// connection is completed. Then it closes the body reader.
		/// </summary>
		public override void EndOfRequest()
		{
			this._endSendCbFunc(this, this._endSendData);
			if (this._responseStreamWriter != null)
			{
				if (!_headersSent)
				{
					this._keepAlive = false;
					FlushResponse(true);
				}
			}

			if (this._aspRequestReader != null)
				this._aspRequestReader.Close();
		}
		public override void SetEndOfSendNotification(HttpWorkerRequest.EndOfSendNotification callback, object extraData)
		{
			this._endSendCbFunc = callback;
			this._endSendData = extraData;
		}
		public override string GetAppPath()
		{
			return this._hostVPath;
		}
		public override string GetAppPathTranslated()
		{
			return this._hostPath;
		}
		/// <summary>
		/// Maps _urlPath below the host path. With VPath "/app" and Path "/www/app",
		/// "/app/x/y.aspx" gives "x/y.aspx" and then "/www/app/x/y.aspx". An empty path, the
		/// application root, or a path outside VPath gives the host path itself.
		/// </summary>
		public override string GetFilePathTranslated()
		{
			var vPath = this.GetFilePath();
			if (vPath == this._hostVPath || string.IsNullOrEmpty(vPath))
				return this._hostPath;
			if (vPath.StartsWith(_hostVPath))
				vPath = vPath.Substring(this._hostVPath.Length);
			else
				return this._hostPath;
			if (string.IsNullOrEmpty(vPath) || vPath == this._hostVPath)
				return this._hostPath;
			if (vPath[0] == '/')
				vPath = vPath.Substring(1);
			return Path.Combine(this._hostPath, vPath);
		}
		public override string GetFilePath()
		{
			return this._urlPath;
		}
		public override string GetLocalAddress()
		{
			return this._localAddress;
		}
		public override int GetLocalPort()
		{
			return this._localPort;
		}
		/// <summary>
		/// Takes the Host header without its port, so "host:8080" gives "host". A missing Host, or
		/// one that starts with ':', gives the local address.
		/// </summary>
		public override string GetServerName()
		{
			var serverName = this.GetKnownRequestHeader(HttpWorkerRequest.HeaderHost);
			if (string.IsNullOrEmpty(serverName))
			{
				return this.GetLocalAddress();
			}
			else
			{
				var index = serverName.IndexOf(':');
				if (index > 0)
				{
					serverName = serverName.Substring(0, index);
				}
				else if (index == 0)
				{
					serverName = this.GetLocalAddress();
				}
				return serverName;
			}
		}
		public override byte[] GetPreloadedEntityBody()
		{
			return this._aspRequestReader?.GetPreloadedEntityBody();
		}
		public override bool IsEntireEntityBodyIsPreloaded()
		{
			if (this._aspRequestReader == null)
				return false;
			return this._aspRequestReader.BodyIsPreloaded;
		}

		public override int ReadEntityBody(byte[] buffer, int size)
		{
			return this.ReadEntityBody(buffer, 0, size);
		}
		/// <summary>
		/// Limits size to the space left in the buffer. For status 101 (protocol switch) it drains
		/// the body reader first and then reads the socket directly, blocking on the task.
		/// Otherwise it reads only from the body reader. A negative count becomes an HttpException
		/// 500.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int offset, int size)
		{
			if (this._statusCode != 101 && this._aspRequestReader == null)
				return 0;
			if (buffer == null)
				return 0;
			if (offset + size > buffer.Length)
				size = buffer.Length - offset;
			if (size < 1)
				return 0;
			if (_statusCode == 101)
			{
				var recvSize = 0;
				if (this._aspRequestReader != null)
				{
					recvSize = this._aspRequestReader.RecvFromRemote(buffer, offset, size);
					if (recvSize > 0)
						return recvSize;
					if (recvSize < 0)
						throw new HttpException(500, "Error reading request.");
				}

				recvSize = _reqdata.Socket.RecvAsync(buffer, offset, size, 30).Result;
				if (recvSize >= 0)
					return recvSize;
				throw new HttpException(500, "Error reading request.");
			}

			try
			{
				var bytesRecv = this._aspRequestReader.RecvFromRemote(buffer, offset, size);
				if (bytesRecv < 0)
					throw new HttpException(500, "Error reading request.");
				// A successful read restarts the processing clock, so ProcessTime is measured from
				// the last body read.
				this._startTime = _appHost.NowTimeStampMsec;
				return bytesRecv;
			}
			catch (Exception e)
			{
				// Records whether the failure was a socket error, so that IsClientConnected
				// reports it, logs the request and rethrows.
				this._isConnected = !this._aspRequestReader.ReaderSocketError;
				this._appHost.WriteSysLog($"*** jxAspxWorkerRequest recv error.{Environment.NewLine}Host path:{_hostPath}{Environment.NewLine}Url path:{_urlPath}{Environment.NewLine}User ip:{this.GetRemoteAddress()}{Environment.NewLine}Exception message:{e.Message}");
				throw;
			}
		}
		#region Async Read Entity

		/// <summary>
		/// 获取一个值，该值指示ASP.NET是否将使用异步Http模块来处理http请求.
		/// </summary>
		public override bool SupportsAsyncRead => true;
		/// <summary>
		/// Tries the body reader synchronously first; any nonzero result completes at once, with
		/// the callback run on the caller's thread before returning. With no reader data and a
		/// status other than 101, it completes with 0, meaning end of body. Only status 101 starts
		/// a real asynchronous socket receive.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			Console.WriteLine("**** PelteVex.AspxCore.AspxWorkRequest.BeginRead: call BeginRead Client data......");
			var asyncResult = new ReadAsyncResult(state)
			{
				UserCallbackFunc = callback,
				RecvBuffer = buffer
			};
			if (this._aspRequestReader != null)
			{
				var recvSize = this._aspRequestReader.RecvFromRemote(buffer, offset, count); //同步读请求体.
				if (recvSize != 0)
				{
					asyncResult.RealRecvSize = recvSize;
					asyncResult.IsCompleted = true;
					((AutoResetEvent)asyncResult.AsyncWaitHandle).Set();
					if (asyncResult.UserCallbackFunc != null)
						asyncResult.UserCallbackFunc(asyncResult);
					return asyncResult;
				}
			}

			if (!(this._statusCode == 101))
			{
				asyncResult.RealRecvSize = 0;
				asyncResult.IsCompleted = true;
				((AutoResetEvent)asyncResult.AsyncWaitHandle).Set();
				if (asyncResult.UserCallbackFunc != null)
					asyncResult.UserCallbackFunc(asyncResult);
				return asyncResult;
			}

			var socket = _reqdata.Socket;

			#region 异步开始
			var asyncTask = socket.RecvAsync(asyncResult.RecvBuffer, offset, count, 30);
			#endregion
			asyncTask.ContinueWith((t)  /*异步完成时这里会被执行*/=>
			{
				var size = t.Result;
				// A zero-byte receive on the upgraded socket is reported as -1, so callers can
				// tell it apart from "no data".
				if (size == 0)
					size = -1;
				asyncResult.RealRecvSize = size;
				asyncResult.IsCompleted = true;
				((AutoResetEvent)asyncResult.AsyncWaitHandle).Set();
				if (asyncResult.UserCallbackFunc != null)
					asyncResult.UserCallbackFunc(asyncResult);
			}
			);

			return asyncResult;
		}
		/// <summary>
		/// Blocks on the wait handle until BeginRead's continuation has set it; any other
		/// IAsyncResult type is rejected.
		/// </summary>
		public override int EndRead(IAsyncResult asyncResult)
		{
			if (!(asyncResult is ReadAsyncResult result))
				throw new ArgumentNullException();

			if (!result.IsCompleted)
				result.AsyncWaitHandle.WaitOne();
			return result.RealRecvSize;
		}
		#endregion
		#region Async Flush Response
		public override bool SupportsAsyncFlush => true;
		/// <summary>
		/// Not really asynchronous: it flushes synchronously without a final flush, marks itself
		/// complete, and runs the callback before returning.
		/// </summary>
		public override IAsyncResult BeginFlush(AsyncCallback callback, object state)
		{

			Console.WriteLine("**** DEBUG: PelteVex.AspxCore.AspxWorkRequest.BeginFlush(): call BeginFlush");
			var ar = new FlushAsyncResult(state)
			{
				UserCallbackFunc = callback,
			};

			FlushResponse(false);
			ar.IsCompleted = true;

			((AutoResetEvent)ar.AsyncWaitHandle).Set();
			ar.UserCallbackFunc?.Invoke(ar);

			return ar;
		}
		public override void EndFlush(IAsyncResult asyncResult)
		{
			if (!(asyncResult is FlushAsyncResult result))
				throw new ArgumentNullException();

			if (!result.IsCompleted)
				result.AsyncWaitHandle.WaitOne();
		}
		#endregion
		public override string GetQueryString()
		{
			return this._queryString;
		}
		public override byte[] GetQueryStringRawBytes()
		{
			// Returns null rather than an empty array when there is no query string.
			if (string.IsNullOrEmpty(this._queryString))
				return null;
			return this.HttpEncoding.GetBytes(this._queryString);
		}
		/// <summary>
		/// 将虚拟路径 (page.aspx) 或部分路径 (/dir1/dir2/page.aspx) 映射到物理路径
		/// （c:\inetpub\wwwroot、dir1\dir2\page.aspx 或 \\server\share\dir1\dir2\page.aspx）
		/// </summary>
		/// <param name="path">要映射的虚拟路径.</param>
		/// <returns>路径参数的物理路径.</returns>
		public override string MapPath(string path)
		{
			// A relative path maps against the page's own folder, so only rooted paths go through the
			// application-wide cache.
			bool cacheable = !string.IsNullOrEmpty(path) && (path[0] == '/' || path[0] == '~');
			if (cacheable && _mapPathCache.TryGet(path, out var result))
				return result;
			// If DoMapPath throws, nothing is cached and the exception reaches the caller.
			result = DoMapPath(path);
			if (cacheable) _mapPathCache.Add(path, result);
			return result;
		}
		/// <summary>
		/// Absolute http/https URLs come back unchanged. With VPath "/app", Path "/www/app" and
		/// page "/app/sub/p.aspx", the results are: "~/img/a.png" maps to "/www/app/img/a.png";
		/// "./x" maps to "sub/x" under the host path; the relative "x" maps to "sub/x"; "/other/x",
		/// which is outside VPath, maps to the host path. A rooted path shorter than VPath throws
		/// ArgumentException.
		/// </summary>
		private string DoMapPath(string path)
		{
			if (!string.IsNullOrEmpty(path) && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				 path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
			{ //url实现.
				return path;
			}
			#region 虚拟路径映像.
			var l = this._hostVPath.Length;
			// Records whether VPath ends with '/', so that both "/app" and "/app/" are recognized
			// as the application root.
			var flag = this._hostVPath[l - 1] == '/';
			if (!string.IsNullOrEmpty(path))
				path = path.Replace("\\", "/").Replace("//", "/");
			else
				return this._hostPath;
			if (path == _hostVPath || (flag && path + "/" == _hostVPath) || (!flag && path == _hostVPath + "/"))
			{
				return this._hostPath;
			}

			if (path[0] == '/' && path.Length < l)
				throw new ArgumentException("path error.", nameof(path));
			if (path[0] == '~' && path.Length > 1 && path[1] == '/')
			{
				path = path.Substring(2);
			}
			else if (path[0] == '.' && path.Length > 1 && path[1] == '/')
			{
				path = path.Substring(1);
				path = this.GetPageUrlDir() + path;
				path = path.Substring(this._hostVPath.Length);
				path = path.TrimStart('/');
			}
			else if (path[0] == '/')
			{
				if (path.StartsWith(this._hostVPath))
				{
					path = path.Substring(this._hostVPath.Length);
					path = path.TrimStart('/');
				}
				else
				{
					path = "";
				}
			}
			else
			{
				path = this.GetPageUrlDir() + "/" + path;
				path = path.Substring(this._hostVPath.Length);
				path = path.TrimStart('/');
			}

			#endregion
			//file
			if (Path.DirectorySeparatorChar != '/')
				path = path.Replace('/', Path.DirectorySeparatorChar);
			path = Path.Combine(this._hostPath, path);
			// Path.Combine returns its second argument when that argument is rooted, so the result
			// is accepted only if it still starts with the host path or is the host path itself.
			if (!(path.StartsWith(this._hostPath) || path + Path.DirectorySeparatorChar == this._hostPath))
				throw new HttpException("MapPath: Target path error.");
			return path;
		}
		/// <summary>
		/// Returns the page's directory without a trailing slash, so "/app/sub/p.aspx" gives
		/// "/app/sub". A page directly under the root, with its last '/' at index 0, gives "".
		/// </summary>
		private string GetPageUrlDir()
		{
			_urlPath = _urlPath.Replace("\\", "/");
			var index = this._urlPath.LastIndexOf('/');
			if (index < 1)
				return "";
			return this._urlPath.Substring(0, index);
		}
		/// <summary>
		/// Goes through SendUnknownResponseHeader so that the body length counts as chosen; only
		/// the first Content-Length is kept.
		/// </summary>
		public override void SendCalculatedContentLength(int contentLength)
		{
			this.SendUnknownResponseHeader("Content-Length", contentLength.ToString());
		}
		public override void SendCalculatedContentLength(long contentLength)
		{
			this.SendUnknownResponseHeader("Content-Length", contentLength.ToString());
		}
		/// <summary>
		/// Ignored once headers are sent. An index that has no known name is only logged.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value)
		{
			if (_headersSent)
				return;
			var name = HttpWorkerRequest.GetKnownResponseHeaderName(index);
			if (string.IsNullOrEmpty(name))
			{
				this._appHost.WriteSysLog("DEBUG: PelteVex.AspxCore.AspxWorkRequest.SendKnownResponseHeader(). headerName is NULL, index=" + index);
			}
			else
				this.SendUnknownResponseHeader(name, value);
		}

		/// <summary>
		/// A null pointer, a length below 1, or an earlier socket error is logged and thrown. The
		/// data is copied into a managed array. The first call sends the header block and the data
		/// in one write; later calls write the data alone. Any failed write updates _isConnected
		/// before throwing.
		/// </summary>
		public override void SendResponseFromMemory(IntPtr data, int length)
		{
			if (data == IntPtr.Zero || length < 1 || this._responseStreamWriter.SocketError)
			{
				this._isConnected = !this._responseStreamWriter.SocketError;
				this._appHost.WriteSysLog($"DEBUG: PelteVex.AspxCore.AspxWorkRequest.SendResponseFromMemory(intptr,int)方法发送数据时出错. sockConntcted:{!this._isConnected}, length:{length}");
				throw new Exception();
			}

			var bytes = new byte[length];
			Marshal.Copy(data, bytes, 0, length);

			if (!this._headersSent) //发送 HTTP响应头 + 正文数据.
			{
				this._headersSent = true;
				var heads = this.GetResponseHeaders();
				if (!this._responseStreamWriter.Write(heads, 0, heads.Length, bytes, 0, length)) //合并 HTTP响应头 和第一批次HTTP响应的数据.
				{
					this._isConnected = !this._responseStreamWriter.SocketError;
					throw new Exception();
				}
			}
			else //直接发送数据.
			{
				if (!this._responseStreamWriter.Write(bytes, 0, length))
				{
					this._isConnected = !this._responseStreamWriter.SocketError;
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Silently ignores null or empty input. Otherwise it pins the array and forwards to the
		/// pointer overload.
		/// </summary>
		public override unsafe void SendResponseFromMemory(byte[] data, int length)
		{
			if (data == null || data.Length < 1 || length < 1) //指针检查 + 范围检查
				return;
			fixed (byte* ptr = data)
				SendResponseFromMemory((IntPtr)ptr, length);
		}
		/// <summary>
		/// Sends the headers on their own first, limits length to the end of the stream, and copies
		/// it in chunks of at most 49152 bytes. For example, a 100000-byte stream asked for 200000
		/// bytes from offset 0 sends 49152, 49152 and then 1696 bytes. A negative offset or a
		/// length of 0 or less sends nothing, not even headers, and an early end of stream stops
		/// quietly.
		/// </summary>
		private void SendFromStream(Stream stream, long offset, long length)
		{
			if (offset < 0L || length <= 0L)
				return;
			SendHeaders();
			var limit = stream.Length;
			if (offset + length > limit)
				length = limit - offset;
			if (offset > 0L)
				stream.Seek(offset, SeekOrigin.Begin);
			while (length > 0L)
			{
				var size = (int)Math.Min(length, 49152L);
				var b = new byte[size];
				size = stream.Read(b, 0, size);
				if (size < 1)
					return;
				if (!_responseStreamWriter.Write(b, 0, size))
				{
					this._isConnected = !this._responseStreamWriter.SocketError;
					throw new Exception();
				}
				length -= size;
			}
		}
		/// <summary>
		/// Unsent headers are given to SendFile as a prefix so that they leave together with the
		/// file; if they were already sent, the prefix is null with length 0.
		/// </summary>
		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			byte[] extraData = null;
			if (!this._headersSent)
			{
				this._headersSent = true;
				extraData = this.GetResponseHeaders();
			}

			try
			{
				this._responseStreamWriter.SendFile(extraData, 0, extraData == null ? 0 : extraData.Length, filename, offset, length);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"PelteVex.AspxCore.AspxWorkerRequest.SendResponsefromFile(string...): Call AspxResponseAsynWriter.SendFile()：");
				Console.WriteLine(ex.ToString());
				this._isConnected = !this._responseStreamWriter.SocketError;
				throw;
			}
		}

		/// <summary>
		/// The SafeFileHandle is created with ownsHandle set to false, so disposing the stream
		/// leaves the handle open for its owner. Any failure marks the client disconnected.
		/// </summary>
		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			this._appHost.WriteSysLog("DEBUG: PelteVex.AspxCore.AspxWorkerRequest.SendResponseFromFile(IntPtr...)");
			if (!_isConnected)
				throw new Exception("Socket is closed.");

			FileStream fs = null;

			try
			{
				fs = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read);
				SendFromStream(fs, offset, length);
			}
			catch (Exception ex)
			{
				this._isConnected = false;
				this._appHost.WriteSysLog("DEBUG: PelteVex.AspxCore.AspxWorkerRequest.SendResponseFromFile(IntPtr...): Send File Error:\n" + ex.Message);
				throw;
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
					fs.Dispose();
					fs = null;
				}
			}
		}
		/// <summary>
		/// Answers three names directly and looks up every other name in the request headers. An
		/// unknown name returns an empty string, while a null or empty name returns null.
		/// </summary>
		public override string GetServerVariable(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			switch (name)
			{
				case "GATEWAY_INTERFACE":
					return "CGI/1.1";
				case "HTTPS":
					return this.IsSecure() ? "on" : "off";
				case "SERVER_SOFTWARE":
					return AspxWorkerRequest.ServerSoftware;
				default:
					if (this._serverVariables == null)
						return string.Empty;
					var value = this._serverVariables[name];
					return value ?? string.Empty;
			}
		}
		/// <summary>
		/// Idempotent through _isRequestClosed. If headers were never sent, it tries to send them
		/// now, and a failure there only turns keep-alive off; the log line is written in either
		/// case. It then hands the final keep-alive decision to the writer.
		/// </summary>
		public override void CloseConnection()
		{
			if (this._isRequestClosed)
				return;
			this._isRequestClosed = true;
			//这一步表示 网页正常结束执行，发送 HTTP 响应头 + 正文数据.
			if (!this._headersSent)
			{
				if (_isConnected && !_responseStreamWriter.SocketError)
				{
					try
					{
						SendHeaders();
					}
					catch
					{
						this._keepAlive = false;
					}
				}
				this._appHost.WriteSysLog("DEBUG: PelteVex.AspxCore.AspxWorkerRequest.CloseConnection(): Not send http heander. ip=" + this._remoteAddress);
			}

			this._isConnected = false;
			if (this._responseStreamWriter.SocketError)
				_keepAlive = false;
			_responseStreamWriter.CompleteAndFlush(this._keepAlive);
		}
		/// <summary>
		/// A non-final flush only makes sure the headers are out, since body data is written
		/// directly by the Send methods. On any failure it turns off keep-alive, closes (a no-op if
		/// already closed) and rethrows.
		/// </summary>
		public override void FlushResponse(bool finalFlush)
		{
			try
			{
				if (!this._headersSent && this._isConnected)
					this.SendHeaders();
				if (finalFlush)
					this.CloseConnection();
			}
			catch (Exception)
			{
				this._keepAlive = false;
				this.CloseConnection();
				throw;
			}
		}
		/// <summary>
		/// Passes the writer's final KeepAlive to the host, which decides whether the connection
		/// serves another request.
		/// </summary>
		private void SyncWriteComplete(AspxStreamWriter sender)
		{
			this._appHost.RequestCompleted(this._reqdata, sender.KeepAlive);
		}
		public override string GetHttpVerbName()
		{
			return this._verb;
		}
		public override string GetHttpVersion()
		{
			return this._protocol;
		}
		public override string GetKnownRequestHeader(int index)
		{
			if (_serverVariables == null || this._serverVariables.Count < 1)
				return null;
			var headName = HttpWorkerRequest.GetKnownRequestHeaderName(index);
			return this._serverVariables[headName];
		}
		public override string GetUnknownRequestHeader(string name)
		{
			if (this._serverVariables == null || this._serverVariables.Count < 1)
				return null;
			return this._serverVariables[name];
		}

		/// <summary>
		/// The result is cached after the first nonempty build. Headers that HttpWorkerRequest
		/// knows by index are skipped, and each value of a multi-valued header becomes its own
		/// name/value pair.
		/// </summary>
		public override string[][] GetUnknownRequestHeaders()
		{
			if (this._unknownHeaders != null)
				return this._unknownHeaders;


			if (this._serverVariables == null || this._serverVariables.Count < 1)
				return this._unknownHeaders = new string[0][];

			var count = this._serverVariables.Count;
			var result = new ArrayList();
			for (var index = 0; index < count; ++index)
			{
				var key = this._serverVariables.GetKey(index);
				var requestHeaderIndex = HttpWorkerRequest.GetKnownRequestHeaderIndex(key); //MSDN 上明确如果 Unknown 那么返回 -1
				if (requestHeaderIndex != -1)
					continue;
				var values = this._serverVariables.GetValues(index);
				if (values == null)
					continue;
				foreach (var value in values)
				{
					result.Add(new string[] { key, value });
				}
			}

			if (result.Count != 0)
			{
				this._unknownHeaders = new string[result.Count][];
				for (var index = 0; index < result.Count; index++)
					this._unknownHeaders[index] = (string[])result[index];
				return this._unknownHeaders;
			}

			return this._unknownHeaders;
		}

		public override string GetPathInfo() { return this._pathInfo; }
		/*
		 * Returns the raw URL path for the request URI. If pathInfo exists, it is mapped to 
		 * the raw URL path. If the URL is /myapp1/mypage.aspx with path information /mydir, 
		 * GetRawUrl returns /myapp1/mypage.aspx/mydir as the raw URL path.
		 */
		public override string GetRawUrl()
		{
			var path = this._urlPath;
			if (!string.IsNullOrEmpty(this._pathInfo))
				path += this._pathInfo;
			if (!string.IsNullOrEmpty(this._queryString))
				return path + "?" + this._queryString;
			else
				return path;
		}
		public override string GetRemoteAddress()
		{
			return this._remoteAddress;
		}
		public override int GetRemotePort()
		{
			return this._remotePort;
		}
		public override string GetRemoteName()
		{
			return this.GetRemoteAddress();
		}
		/*=========================================================================
		 * Returns the URL path of the request URI, excluding the query string. 
		 * If the URL is /apps/myapp1/mypage.aspx/mydir?tag=1 with query string tag=1, 
		 * the GetUriPath method returns the string /apps/myapp1/mypage.aspx/mydir.
		 *=========================================================================*/
		public override string GetUriPath()
		{
			var path = this._urlPath;
			if (!string.IsNullOrEmpty(this._pathInfo))
				path += this._pathInfo;
			return path;
		}
		public override bool HeadersSent() { return this._headersSent; }

		/// <summary>
		/// True only when neither the response writer nor the body reader has reported a socket
		/// error and no send has failed.
		/// </summary>
		public override bool IsClientConnected()
		{
			var flag = this._isConnected && !this._responseStreamWriter.SocketError;
			if (flag && this._aspRequestReader != null)
				flag = !this._aspRequestReader.ReaderSocketError;
			return flag;
		}
		/// <summary>
		/// 301, 302, 400 and every status of 500 or above force the connection closed; the
		/// Connection header is added only if none was chosen before. Any status other than 200
		/// stops PageCache-Time and Cache-control from being parsed.
		/// </summary>
		public override void SendStatus(int statusCode, string statusDescription)
		{
			this._statusCode = statusCode;
			this._statusDescription = statusDescription;
			if (statusCode == 400 || statusCode >= 500 ||
				 statusCode == 302 || statusCode == 301)
			{
				this._keepAlive = false;
				this.SendUnknownResponseHeader("Connection", "close");
			}

			if (statusCode != 200)
				this._canCachePage = false;
		}
		/// <summary>
		/// An empty name or value is dropped. While the page is cacheable, PageCache-Time, and a
		/// Cache-control that has max-age, are consumed instead of sent: "max-age=600" gives 600
		/// and "max-age=9000" gives 7200. A Cache-control without max-age passes through. X-AspNet*
		/// headers are dropped. The first Connection and the first Content-Length win.
		/// </summary>
		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
				return;
			if (string.Compare(name, "PageCache-Time", true) == 0 && _canCachePage)
			{
				if (!int.TryParse(value, out this._pageCacheTime))
					this._pageCacheTime = 0;
				if (_pageCacheTime < 0)
					_pageCacheTime = 0;
			}
			else
			{
				if (string.Compare(name, "Cache-control", true) == 0 && _canCachePage)
				{
					value = value.Trim();
					var array = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					var cacheTime = "";
					if (array != null && array.Length != 0)
					{
						foreach (var str in array)
						{
							if (str.StartsWith("max-age", StringComparison.OrdinalIgnoreCase))
							{
								var ss = str.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
								if (ss != null && ss.Length > 1)
									cacheTime = ss[1].Trim();
								break;
							}
						}
					}

					if (!string.IsNullOrEmpty(cacheTime))
					{
						if (!int.TryParse(cacheTime, out this._pageCacheTime))
							this._pageCacheTime = 0;
						if (_pageCacheTime < 0)
							this._pageCacheTime = 0;
						if (this._pageCacheTime > 7200)//***** 2小时
							this._pageCacheTime = 7200;
						return;
					}
				}

				if (name.StartsWith("X-AspNet", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				if (string.Compare(name, "connection", true, CultureInfo.InvariantCulture) == 0)
				{
					if (this._sentConnection)
						return;
					this._sentConnection = true;
					if (value.ToLower() == "close")
						_keepAlive = false;
				}
				else if (string.Compare(name, "Content-Length", true) == 0)
				{
					if (_responseBodySizeSelected)
						return;
					_responseBodySizeSelected = true;
				}
				else if (string.Compare(name, "Transfer-Encoding", true) == 0)
				{
					if (value.ToLower() != "identity")
					{
						_responseBodySizeSelected = true;
						_appHost.WriteSysLog("DEBUG: ASP-REQUEST-WORKER-TRANSFER-CHUNKED.");
					}
				}
				else if (string.Compare(name, "Content-Type", true) == 0)
				{
					var type = value.ToLower();
					// Only an exact match gets the charset added, so a value that already carries
					// parameters, such as "text/html; charset=x", is left alone.
					if (type == "text/html" || type == "text/plain" || type == "application/json")
						value += _contentTypeCharsetText;
				}

				// Once headers are sent, new headers are silently discarded, although the flags
				// set above still change.
				if (!_headersSent)
				{
					try
					{
						_responseHeaders.Append($"{name}: {value}\r\n");
					}
					catch
					{
					}
				}
			}
		}
		public override bool IsSecure() { return this._isHttps; }

		/// <summary>
		/// One-shot; it sends the header block without any body. A failed write updates
		/// _isConnected and throws.
		/// </summary>
		private void SendHeaders()
		{
			if (_headersSent)
				return;
			_headersSent = true;

			var heads = GetResponseHeaders();
			if (!this._responseStreamWriter.Write(heads, 0, heads.Length))
			{
				this._isConnected = !this._responseStreamWriter.SocketError;
				throw new Exception("Send Response Header Error");
			}
		}

		/// <summary>
		/// On Linux only, sets or clears TCP_CORK on the request socket, which holds back partial
		/// segments while set and sends them when cleared.
		/// </summary>
		private unsafe void Cork(bool on)
		{
			if (!RenveroFuncs.IsLinux)
				return;

			var val = on ? (byte)1 : (byte)0;
			UnixSocketApis.setsockopt(this._reqdata.Socket.SocketHandle, UnixSocketApis.IPPROTO_TCP, UnixSocketApis.TCP_CORK, &val, 1);
		}
		/// <summary>
		/// Sends a fixed plain reply with an exact Content-Length and ends the request with the
		/// connection closed.
		/// </summary>
		private void SendTestMsg()
		{
			SendStatus(200, "OK");
			SendUnknownResponseHeader("Connection", "close");
			this.SendUnknownResponseHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			var encoding = Encoding.UTF8;
			var bytes = encoding.GetBytes("test.test.test.test.test.test");
			SendUnknownResponseHeader("Content-Type", "text/html; charset=" + encoding.WebName);
			SendUnknownResponseHeader("Content-Length", bytes.Length.ToString());
			//阻塞发送
			SendResponseFromMemory(bytes, bytes.Length);
			//完成本次请求并断开（释放）
			this._keepAlive = false;
			this.FlushResponse(true);
		}

		#region fields
		/// <summary>
		/// Used to read directly from the socket for status 101 and passed back to the host when
		/// the writer completes.
		/// </summary>
		private RequestData _reqdata; //用于异步读取数据.

		/// <summary>(用于异步模式)是否已经完毕用户的请求或者回应.如果 Connection: Keep-Alive 则整个http连接事务结束.否则则进入下一个请求回合.</summary>
		private bool _isRequestClosed;

		/// <summary>
		/// Set once by the static constructor; it is true only when the customErrors section could
		/// be read and its mode is Off.
		/// </summary>
		private static readonly bool _customErrorsModeIsOff;

		private readonly bool _isHttps;

		private readonly AspMapPathCache _mapPathCache;

		private readonly AspxStreamWriter _responseStreamWriter;

		private readonly AspRequestEntityReader _aspRequestReader;

		/// <summary>
		/// Millisecond timestamp from the host, set at construction and reset on each successful
		/// body read; GetResponseHeaders subtracts it to get ProcessTime.
		/// </summary>
		private long _startTime;

		private readonly string _contentTypeCharsetText;
		/// <summary>
		/// Read only in the constructor, so a change affects only requests created afterwards.
		/// </summary>
		internal static bool DefaultKeepAlive = true;
		#endregion
	}
}
