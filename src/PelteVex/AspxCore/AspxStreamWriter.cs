#region
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using AlmeLio.Sockets;
#endregion
namespace PelteVex.AspxCore {
	/// <summary>
	/// ソケットへの書き出し向け
	/// </summary>
	internal sealed class AspxStreamWriter {
		/// <summary>
		/// サイズ
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class DataInfo {
			public long Offset;
			public long Size;
			public byte[] Data;
			public string FileName;
		}

		private int _addDataComplete;
		private OutputCompleteCallback _sendEndCallback;
		private int _sending;
		private readonly ConcurrentQueue<DataInfo> _requestDatas = new ConcurrentQueue<DataInfo>();
		private readonly RenveroSocket _socket;
		private bool _keepAlive;

		private int _callbackCalled;

		public bool SocketError { get; private set; } = false;
		public AspxStreamWriter(RenveroSocket sck, OutputCompleteCallback sentCallback) {
			_socket = sck;
			_sendEndCallback = sentCallback;
		}
		~AspxStreamWriter() {
			_sendEndCallback = null;
		}
		/// <summary>
		/// 引数のデータをスタックする
		/// </summary>
		/// <param name="buffer"></param>
		/// <returns></returns>
		public bool Write(byte[] buffer) {
			return Write(buffer, 0, buffer.Length, null, 0, 0, null, 0, 0);
		}
		/// <summary>
		/// 引数のデータをスタックする
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public bool Write(byte[] buffer, int offset, int size) {
			return Write(buffer, offset, size, null, 0, 0, null, 0, 0);
		}
		/// <summary>
		/// 引数のデータを連結してスタックする
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="buffer2"></param>
		/// <param name="offset2"></param>
		/// <param name="size2"></param>
		/// <returns></returns>
		public bool Write(byte[] buffer, int offset, int size, byte[] buffer2, int offset2, int size2)
		{
			return Write(buffer, offset, size, buffer2, offset2, size2, null, 0, 0);
		}
		/// <summary>
		/// 引数のファイルを送信する
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="filename"></param>
		/// <param name="f_offset"></param>
		/// <param name="f_size"></param>
		public void SendFile(byte[] buffer, int offset, int size, string filename, long f_offset, long f_size) {
			var ret = Write(buffer, offset, size, null, 0, 0, filename, f_offset, f_size);
			// File output that cannot be queued (socket error or output already closed) surfaces
			// as an exception instead of a false result.
			if (!ret) throw new Exception();
			return;
		}
		/// <summary>
		/// 引数のデータをスタックする
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="buffer2"></param>
		/// <param name="offset2"></param>
		/// <param name="size2"></param>
		/// <param name="filename"></param>
		/// <param name="f_offset"></param>
		/// <param name="f_size"></param>
		/// <returns></returns>
		private bool Write(
			byte[] buffer,
			int offset,
			int size,
			byte[] buffer2,
			int offset2,
			int size2,
			string filename,
			long f_offset,
			long f_size) {
			//大容量のデータが登録途中である場合、しばらく待つ
			while (_requestDatas.Count > 10 &&
				   !SocketError &&
				   Interlocked.CompareExchange(ref _addDataComplete, 0, -1) == 0) {
				// While more than 10 pieces are queued and output is still open, the writer
				// blocks, so a fast producer cannot queue without limit; only a socket error or
				// CompleteAndFlush ends the wait early.
				Thread.Sleep(10);
			}
			if (SocketError ||
				Interlocked.CompareExchange(ref _addDataComplete, 0, -1) == 1) return false;
			if (buffer != null && size > 0) {
				var datinf = new DataInfo { FileName = null, Data = buffer, Offset = offset, Size = size };
				_requestDatas.Enqueue(datinf);
			}
			if (buffer2 != null && size2 > 0) {
				var datinf = new DataInfo { FileName = null, Data = buffer2, Offset = offset2, Size = size2 };
				_requestDatas.Enqueue(datinf);
			}
			if (!string.IsNullOrEmpty(filename) && f_size > 0) {
				var datInf = new DataInfo {
					Data = null,
					FileName = filename,
					Offset = f_offset,
					Size = f_size
				};
				_requestDatas.Enqueue(datInf);
			}
			//送信中なら送信しない
			if (Interlocked.CompareExchange(ref _sending, 0, -10) == 1) return true;
			return ThreadPool.UnsafeQueueUserWorkItem(TrySend, null);
		}
		/// <summary>
		/// コールバック関数の呼び出し、保留中のデータを送信する
		/// </summary>
		/// <param name="keepAlive"></param>
		public void CompleteAndFlush(bool keepAlive) {
			// Once the completion callback has fired or is firing (_callbackCalled non-zero), later
			// flushes do nothing.
			if (Interlocked.CompareExchange(ref _callbackCalled, 0, -1) != 0) return;
			// Only the first call moves _addDataComplete from 0 to 1; after that, Write returns
			// false and any repeated flush is ignored.
			if (Interlocked.CompareExchange(ref _addDataComplete, 1, 0) != 0) return;
			_keepAlive = keepAlive;
			if (_requestDatas.Count > 0) {
				// Queued data is drained by the send loop, and the loop raises the callback itself
				// once it finds the queue empty.
				TrySend(null);
			} else if (Interlocked.CompareExchange(ref _sending, 0, -1) == 0) {
				ActivateCompleteCallbackFunc(true);
			}
		}
		/// <summary>
		/// データの書き出しが完了次第呼ばれるコールバック関数を呼び出す。
		/// </summary>
		/// <param name="isAsyncInvoke"></param>
		private void ActivateCompleteCallbackFunc(bool isAsyncInvoke) {
			// Claims the callback slot so that it fires at most once, even when the send loop and
			// CompleteAndFlush race.
			if (Interlocked.CompareExchange(ref _callbackCalled, 1, 0) != 0) return;
			// The callback is held back until CompleteAndFlush has closed output; the slot is then
			// released so a later call can fire it.
			if (_sendEndCallback == null ||
				Interlocked.CompareExchange(ref _addDataComplete, 0, -1) == 0) {
				//補足状態以外の場合、ヤバイので中断してもらう
				Interlocked.Exchange(ref _callbackCalled, 0);
				return;
			}
			try {
				if (isAsyncInvoke)
					ThreadPool.UnsafeQueueUserWorkItem(
						o => {
							if (o is OutputCompleteCallback reCall) {
								reCall(this);
							}
						}, _sendEndCallback);
				else
					_sendEndCallback(this);
			} catch {
				// ignored
			} finally {
				// Cleared even when invocation throws, so the writer never invokes the callback a
				// second time.
				_sendEndCallback = null;
			}
		}
		/// <summary>
		/// 送信中
		/// </summary>
		public bool IsSending {
			get { return Interlocked.CompareExchange(ref _sending, 0, -1) == 1; }
		}
		/// <summary>
		/// 正常に送信可能であれば 真
		/// </summary>
		public bool KeepAlive {
			get { return _keepAlive && !SocketError; }
		}
		/// <summary>
		/// 保留中のデータを転送する
		/// </summary>
		/// <param name="_"></param>
		private async void TrySend(object _) {
			// Acting as a lock, this lets only one send loop run at a time; a concurrent caller
			// simply returns, because the running loop will pick up its queued pieces.
			if (Interlocked.CompareExchange(ref _sending, 1, 0) == 1) return;
			if (SocketError || !_requestDatas.TryDequeue(out var datinf)) {
				Interlocked.Exchange(ref _sending, 0);
				// The queue is empty, or a piece failed and what is left is not sent; the callback
				// is raised only when output has already been closed.
				ActivateCompleteCallbackFunc(true);
				return;
			}
			if (!string.IsNullOrEmpty(datinf.FileName) &&
				datinf.Size > 0) {
				if (!await _socket.SendFileAsync(datinf.FileName, datinf.Offset, datinf.Size, 30)) {
					// A failed send counts as a socket error even while the connection is up, so no
					// later piece is sent after the gap and blocked writers are let go.
					SocketError = true;
					Interlocked.Exchange(ref _sending, 0);
					ActivateCompleteCallbackFunc(true);
					return;
				}
				Interlocked.Exchange(ref _sending, 0);
				// The flag is released before recursing so that the next call can claim it again;
				// each completed send then dequeues the next piece.
				TrySend(null);
				return;
			}
			if (!await _socket.SendAsync(datinf.Data, datinf.Offset, datinf.Size, 30)) {
				SocketError = true;
				Interlocked.Exchange(ref _sending, 0);
				ActivateCompleteCallbackFunc(true);
				return;
			}
			Interlocked.Exchange(ref _sending, 0);
			TrySend(null);
		}

		internal delegate void OutputCompleteCallback(AspxStreamWriter writer);
	}
}
