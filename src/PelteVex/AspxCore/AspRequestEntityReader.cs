/*
 * Serves one request body to the server side, first from bytes that arrived before the reader was
 * built and then from the socket until the declared content length is used up. The constructor
 * splits that length into a preloaded part and a network remainder. RecvFromRemote drains the
 * preloaded buffer before it reads the socket. GetPreloadedEntityBody hands the whole preloaded
 * buffer over in one piece, and after that only socket reads remain.
 */
using System;

using AlmeLio.Sockets;

using PelteVex.Common;

namespace PelteVex.AspxCore
{
	// 可以直接返回预先接收的 request 数据
	// 也支持读取使用 socket 网络接收 request
	// 用于 server 端读取客户端提交的 request 数据。
	internal class AspRequestEntityReader
	{
		readonly RenveroSocket _socket;

		byte [] _preEntityBytes;
		int _preEntityOffset;
		int _preEntitySize;

		bool _closed = false;
		int _nextMaxSizeFromNet;

		public bool BodyIsPreloaded { get; } = false;

		public AspRequestEntityReader (
			RenveroSocket socket,
			byte [] preReady,
			int contentLength)
		{
			_socket = socket;

			this._preEntityBytes = preReady ?? new byte [0];
			this._preEntityOffset = 0;
			this._preEntitySize = (preReady == null ? 0 : preReady.Length);
			
			ReaderSocketError = false;

			// The body counts as preloaded when the early bytes already cover the content length.
			// For example, contentLength 100 with 40 preloaded bytes leaves 60 to fetch from the
			// network, while 120 preloaded bytes leave 0.
			BodyIsPreloaded = (_preEntitySize >= contentLength);
			_nextMaxSizeFromNet = BodyIsPreloaded ? 0 : (contentLength - _preEntitySize);
		}

		public bool ReaderSocketError { get; private set; }

		public byte [] GetPreloadedEntityBody ()
		{
			if(_preEntitySize < 1 || _preEntityBytes == null || _preEntityBytes.Length < 1)
				return null;

			byte [] bytes = _preEntityBytes;
			// Clearing these makes later RecvFromRemote calls skip the preloaded branch and go
			// straight to the socket remainder.
			_preEntityBytes = null;
			_preEntitySize = 0;
			_preEntityOffset = 0;
			return bytes;
		}

		public int RecvFromRemote (
			byte [] buffer, int offset, int size)
		{
			if(ReaderSocketError)
				throw new Exception ("Socket Closed.");
			if(_closed)
				throw new Exception ("'AspRequestEntityReader' is closed.");

			if (_preEntityBytes != null && _preEntitySize > 0 && _preEntityBytes.Length != 0) {
				// A single call never mixes preloaded and socket bytes. With 10 preloaded bytes
				// left and size 4096, it returns 10.
				int move = Math.Min (_preEntitySize, size);
				Buffer.BlockCopy (_preEntityBytes, _preEntityOffset, buffer, offset, move);

				_preEntityOffset += move;
				_preEntitySize -= move;

				if (_preEntitySize < 1) {
					_preEntitySize = 0;
					_preEntityOffset = 0;
					_preEntityBytes = null;
				}
				return move;
			}
			// A return of 0 marks the end of the body once the content length has been read.
			if (_nextMaxSizeFromNet < 1)
				return 0;

			// Never asks the socket for more than the bytes still owed, so bytes past the body are
			// not consumed.
			size = Math.Min (size, _nextMaxSizeFromNet);

			int ret = _socket.RecvAsync (buffer, offset, size, 30).Result;
			// A result of -1 latches the error state, so every later call throws.
			if (ret == -1) {
				ReaderSocketError = true;
				_nextMaxSizeFromNet = 0;
				Console.WriteLine ("* DEBUG: PelteVex: AspRequestEntityReader Recv Error");
			}
			if (ret > 0) _nextMaxSizeFromNet -= ret;
			return ret;
		}

		public void Close ()
		{
			if (_closed) return;
			_closed = true;
		}
	}
}
