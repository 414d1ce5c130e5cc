using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace PelteVex.AspxCore
{
	internal static class AspHttpHandles
	{
		public const string defaultExceptionHtml = "<html><head><title>Error</title></head><body><h3>{0}</h3></body></html>";

		private const string Error400Body = "<html><body><h3>BAD REQUEST.</h3></body></html>";

		/// <summary>A whole HTTP 400 response that closes the connection.</summary>
		public static readonly byte[] Error400 = Encoding.ASCII.GetBytes(
			"HTTP/1.1 400 Bad Request\r\nContent-Type: text/html\r\nContent-Length: " + Error400Body.Length +
			"\r\nConnection: close\r\n\r\n" + Error400Body);
	}

	internal static class Paths
	{
		/// <summary>
		/// Splits a URL path at the first segment that is an existing file of the site:
		/// /app/page.aspx/extra gives /app/page.aspx and /extra.
		/// </summary>
		public static void GetPathsFromUri(IAspxApplicationHostIn host, string verb, string path, out string filePath, out string pathInfo)
		{
			filePath = path;
			pathInfo = string.Empty;
			string vpath = host.VPath;
			int start = vpath == "/" ? 1 : vpath.Length + 1;
			if (path.Length <= start || !path.StartsWith(vpath, StringComparison.Ordinal)) return;
			for (int slash = path.IndexOf('/', start); slash > 0; slash = path.IndexOf('/', slash + 1))
			{
				string head = path.Substring(0, slash);
				if (!File.Exists(Path.Combine(host.Path, head.Substring(start)))) continue;
				filePath = head;
				pathInfo = path.Substring(slash);
				return;
			}
		}
	}

	internal static class DefaultPage
	{
		private static readonly string[] _defaults = { "default.aspx", "index.aspx", "default.htm", "default.html", "index.htm", "index.html" };

		/// <summary>The site's index pages (the site config's "indexes"), set by the host.</summary>
		public static string IndexPage;

		/// <summary>
		/// A folder asked for without its trailing '/' is redirected there; with it, the index
		/// page is added to urlPath.
		/// </summary>
		public static void DefaultCheck(string physicalPath, ref string urlPath, ref bool isRedirect)
		{
			if (string.IsNullOrEmpty(physicalPath) || !Directory.Exists(physicalPath)) return;
			if (!urlPath.EndsWith("/"))
			{
				urlPath += "/";
				isRedirect = true;
				return;
			}
			string[] names = string.IsNullOrEmpty(IndexPage) ? _defaults
				: IndexPage.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string name in names)
			{
				if (!File.Exists(Path.Combine(physicalPath, name))) continue;
				urlPath += name;
				return;
			}
		}

		public static void Redirect(AspxWorkerRequest request, string url)
		{
			string query = request.GetQueryString();
			if (!string.IsNullOrEmpty(query)) url += "?" + query;
			byte[] body = Encoding.UTF8.GetBytes(string.Format("<html><body>Moved to <a href=\"{0}\">{0}</a></body></html>", url));
			request.SendStatus(301, "Moved Permanently");
			request.SendUnknownResponseHeader("Location", url);
			request.SendUnknownResponseHeader("Content-Type", "text/html");
			request.SendUnknownResponseHeader("Content-Length", body.Length.ToString());
			request.SendResponseFromMemory(body, body.Length);
			request.FlushResponse(true);
		}
	}

	internal class FlushAsyncResult : IAsyncResult
	{
		public FlushAsyncResult(object state)
		{
			AsyncState = state;
		}

		public AsyncCallback UserCallbackFunc;
		public object AsyncState { get; }
		public WaitHandle AsyncWaitHandle { get; } = new AutoResetEvent(false);
		public bool CompletedSynchronously => false;
		public bool IsCompleted { get; set; }
	}

	internal sealed class ReadAsyncResult : FlushAsyncResult
	{
		public ReadAsyncResult(object state) : base(state)
		{
		}

		public byte[] RecvBuffer;
		public int RealRecvSize;
	}

	/// <summary>Virtual paths already mapped to physical paths.</summary>
	internal sealed class AspMapPathCache
	{
		private readonly ConcurrentDictionary<string, string> _map = new ConcurrentDictionary<string, string>();

		public bool TryGet(string path, out string result)
		{
			result = null;
			return path != null && _map.TryGetValue(path, out result);
		}

		public void Add(string path, string result)
		{
			if (path != null && _map.Count < 10000) _map[path] = result;
		}
	}
}
