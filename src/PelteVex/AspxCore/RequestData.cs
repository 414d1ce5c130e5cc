using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using AlmeLio.Sockets;

namespace PelteVex.AspxCore
{
	/// <summary>
	/// One parsed request head, with the body bytes that arrived with it.
	/// </summary>
	internal sealed class RequestData
	{
		private static readonly ConcurrentBag<RequestData> _pool = new ConcurrentBag<RequestData>();

		public NameValueCollection HttpHeader;
		public byte[] RequestBody;
		public string Verb;
		public string HttpProtocol;
		public string RawUrl;
		public string QueryString;
		public string PrimitiveUrlPath;
		public string HostAddrOrDomain;
		public int HostPort;
		public RenveroSocket Socket;

		/// <summary>
		/// HTTP/1.1 keeps the connection unless "Connection: close"; HTTP/1.0 only with
		/// "Connection: keep-alive".
		/// </summary>
		public bool CanKeepAlive
		{
			get
			{
				string con = GetRequestHeaderValue("Connection");
				if (HttpProtocol == "HTTP/1.1")
					return con == null || con.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0;
				return con != null && con.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}

		public string GetRequestHeaderValue(string name)
		{
			return HttpHeader == null ? null : HttpHeader.Get(name);
		}

		public static RequestData GetOne()
		{
			return _pool.TryTake(out RequestData rdt) ? rdt : new RequestData();
		}

		public void Free()
		{
			HttpHeader = null;
			RequestBody = null;
			Verb = HttpProtocol = RawUrl = QueryString = PrimitiveUrlPath = HostAddrOrDomain = null;
			HostPort = 0;
			Socket = null;
			if (_pool.Count < 256) _pool.Add(this);
		}
	}

	/// <summary>
	/// Pooled receive buffers for request heads.
	/// </summary>
	internal static class RequestBuffers
	{
		private const int BUFFER_SIZE = 15872;
		private static readonly ConcurrentBag<byte[]> _pool = new ConcurrentBag<byte[]>();

		public static byte[] Alloc()
		{
			return _pool.TryTake(out byte[] buf) ? buf : new byte[BUFFER_SIZE];
		}

		public static void Free(byte[] buf)
		{
			if (buf != null && buf.Length == BUFFER_SIZE && _pool.Count < 256) _pool.Add(buf);
		}
	}
}
