/*
 * Adapts a RenveroSocket connection to the Stream shape that OWIN code reads and writes.
 * RenveroSocketStream is the raw connection: reads first drain bytes already taken off the socket,
 * then go to RecvAsync. OwinRequestStream wraps it to stop at the request's Content-Length.
 * OwinResponseStream wraps it to put the status line and headers ahead of the body. Callers
 * register header callbacks before the first body write, and must call ResponseEnd when the
 * application is done, or a buffered body and its headers are never sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using AlmeLio.Sockets;
using PelteVex.Owin;

namespace PelteVex.OwinStream
{
	/// <summary>
	/// A stream over a RenveroSocket; reads serve the preloaded bytes first.
	/// </summary>
	internal sealed class RenveroSocketStream : Stream
	{
		private readonly RenveroSocket _socket;
		private readonly byte[] _preloaded;
		private int _preloadedPos;

		public RenveroSocketStream(RenveroSocket socket, byte[] preloadedBody)
		{
			_socket = socket;
			_preloaded = preloadedBody;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();

		/// <summary>
		/// Blocks the calling thread on the async read.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).Result;

		/// <summary>The bytes read; 0 at the end of the stream, a timeout or an error.</summary>
		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			if (count < 1) return 0;
			// A read never mixes sources: with 10 preloaded bytes left and count 4096 it returns
			// 10, and only the next call reaches the socket.
			if (_preloaded != null && _preloadedPos < _preloaded.Length) {
				int n = Math.Min(count, _preloaded.Length - _preloadedPos);
				Buffer.BlockCopy(_preloaded, _preloadedPos, buffer, offset, n);
				_preloadedPos += n;
				return n;
			}
			// A negative result is turned into 0 so callers see it as end of stream; the 30 is the
			// timeout argument RecvAsync takes.
			int got = await _socket.RecvAsync(buffer, offset, count, 30);
			return got < 0 ? 0 : got;
		}

		public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).Wait();

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			if (count < 1) return;
			// A false result from SendAsync becomes an IOException, because Write has no return
			// value that could carry the failure.
			if (!await _socket.SendAsync(buffer, offset, count, 30))
				throw new IOException("The connection is closed.");
		}
	}

	/// <summary>
	/// The request body: ends after contentLength bytes.
	/// </summary>
	internal sealed class OwinRequestStream : Stream
	{
		private readonly Stream _inner;
		private long _remaining;

		public OwinRequestStream(Stream stream, int contentLength)
		{
			_inner = stream;
			// A zero or negative contentLength leaves _remaining below 1, so every read returns 0
			// at once.
			_remaining = contentLength;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).Result;

		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			if (_remaining < 1 || count < 1) return 0;
			// The request is capped at what is left: with 100 remaining and count 4096 only 100
			// bytes are asked for. If the inner stream ends early, _remaining stays above 0 and
			// later reads keep passing 0 through.
			int n = await _inner.ReadAsync(buffer, offset, (int)Math.Min(count, _remaining), cancellationToken);
			_remaining -= n;
			return n;
		}
	}

	/// <summary>
	/// The response body. Before the first body byte the OnSendingHeaders callbacks run, then the
	/// status line and headers from the context go out. Without a Content-Length from the
	/// application, the body is held until ResponseEnd and sent with its length.
	/// </summary>
	internal sealed class OwinResponseStream : Stream
	{
		private readonly OwinContext _context;
		private readonly Stream _inner;
		private readonly List<KeyValuePair<Action<object>, object>> _callbacks = new List<KeyValuePair<Action<object>, object>>();
		/// <summary>
		/// Non-null means buffering mode: no Content-Length was set, so the body is collected until
		/// ResponseEnd can count it.
		/// </summary>
		private MemoryStream _held;
		/// <summary>
		/// Set once the head has gone out; after that, callbacks are not run again and ResponseEnd
		/// does nothing.
		/// </summary>
		private bool _headersSent;

		public OwinResponseStream(OwinContext context, Stream stream)
		{
			_context = context;
			_inner = stream;
		}

		public void RegSendHeadersCallback(Action<object> callback, object state)
		{
			_callbacks.Add(new KeyValuePair<Action<object>, object>(callback, state));
		}

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (count < 1) return;
			// The first non-empty write picks the mode. Callbacks run before the Content-Length
			// check, so a callback that adds the header switches to direct sending.
			if (_held == null && !_headersSent) {
				foreach (var cb in _callbacks) cb.Key(cb.Value);
				if (!_context.ResponseHeaders.ContainsKey("Content-Length")) _held = new MemoryStream();
				else SendHeaders(null);
			}
			// In direct mode the bytes go straight to the socket stream, after the head.
			if (_held != null) _held.Write(buffer, offset, count);
			else _inner.Write(buffer, offset, count);
		}

		/// <summary>Sends what is still owed: the headers and any held body.</summary>
		public void ResponseEnd()
		{
			// In direct mode the head and body are already out, and a second ResponseEnd also
			// returns here.
			if (_headersSent) return;
			// No body was ever written, so the callbacks have not run yet. An empty buffer makes
			// the head carry Content-Length: 0.
			if (_held == null) {
				foreach (var cb in _callbacks) cb.Key(cb.Value);
				_held = new MemoryStream();
			}
			SendHeaders(_held.Length);
			// GetBuffer avoids a copy; only its first Length bytes are body, the rest is spare
			// capacity.
			if (_held.Length > 0) _inner.Write(_held.GetBuffer(), 0, (int)_held.Length);
		}

		private void SendHeaders(long? contentLength)
		{
			_headersSent = true;
			// Falls back to 200 when the status is missing, is not an int, or is 0.
			int status = _context.TryGetValue("owin.ResponseStatusCode", out object st) && st is int code && code != 0 ? code : 200;
			string reason = _context.TryGetValue("owin.ResponseReasonPhrase", out object rp) ? rp as string : null;
			// An empty or missing reason phrase gets the standard text for the code, for example
			// "Not Found" for 404.
			if (string.IsNullOrEmpty(reason)) reason = HttpWorkerRequest.GetStatusDescription(status);
			var sb = new StringBuilder();
			sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, reason);
			foreach (var h in _context.ResponseHeaders) {
				// When the length was counted here, the application's own Content-Length is
				// dropped under any letter case and replaced below, so only one is sent.
				if (contentLength.HasValue && string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
				// Each value of a header becomes its own "Name: value" line.
				foreach (string v in h.Value) sb.AppendFormat("{0}: {1}\r\n", h.Key, v);
			}
			if (contentLength.HasValue) sb.AppendFormat("Content-Length: {0}\r\n", contentLength.Value);
			sb.Append("\r\n");
			byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
			_inner.Write(head, 0, head.Length);
		}
	}
}
