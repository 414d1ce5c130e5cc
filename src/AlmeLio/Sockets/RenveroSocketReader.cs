/*
 * Performs one non-blocking read into a caller's buffer on a RenveroSocket and reports to a
 * completion callback either the byte count, -1 on failure, or 0 on timeout (also 0 for an empty
 * receive on a plain socket inside the event handler). ReadNonblock claims the socket's _isReading
 * flag. For TLS sockets it first serves already-decrypted data and flushes pending outbound TLS
 * bytes. It then reads at once if the handle is readable, or registers SocketReaderNetEvent
 * through NetCore.AsyncWaitRead with a WorkPack as state. RealRead receives, decrypts when needed
 * and re-arms the wait when nothing usable arrived. AsyncCallback_ToCaller clears the flag, marks
 * disconnect on -1 and runs or queues the callback.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using SelvaBex;

namespace AlmeLio.Sockets {
	public static class RenveroSocketReader {
		/// <summary>
		/// One delegate is shared by every wait registration; the per-read state travels in the
		/// WorkPack passed alongside it.
		/// </summary>
		private static readonly SocketEventCallbackFunc _eventCallback = new SocketEventCallbackFunc(SocketReaderNetEvent);

		/// <summary>
		/// State for one read, carried through the wait registration to the event handler;
		/// ResultReady is the value finally handed to the callback.
		/// </summary>
		private sealed class WorkPack {
			public RenveroSocket Socket;
			public Action<RenveroSocket, int, object> CompleteCallback;
			public byte[] Buffer;
			public int Offset;
			public int Size;
			public object UserObject;
			internal UInt32 TimeOut_sec;
			internal int ResultReady;
		}
		[MethodImpl (MethodImplOptions.AggressiveInlining)]
		public static void ReadNonblock (this RenveroSocket sck, byte[] array, object other, Action<RenveroSocket, int, object> callback, uint timeout_sec = 30) {
			// Reads into the whole array, so an array of 4096 bytes allows up to 4096 bytes.
			ReadNonblock (sck, array, 0, array.Length, other, callback, timeout_sec);
		}

		public static void ReadNonblock (this RenveroSocket sck, byte[] array, int offset, int size, object other, Action<RenveroSocket, int, object> callback, uint timeout_sec = 30) {
			if (callback == null)
				throw new ArgumentNullException ("callback");
			if (!sck.IsConnected) {
				// Even immediate failures are reported from a thread-pool thread, so the callback
				// does not run inside ReadNonblock.
				ThreadPool.UnsafeQueueUserWorkItem (_o => callback (sck, -1, other), null);
				return;
			}
			// _isReading admits a single outstanding read per socket. A second concurrent call is
			// rejected with -1 rather than queued.
			if (1 == Interlocked.CompareExchange (ref sck._isReading, 1, 0)) {
				Console.WriteLine ("*** AlmeLio.Sockets.RenveroSocketReader.NonlockRead():  Repeat reading.");
				ThreadPool.UnsafeQueueUserWorkItem (_o => callback (sck, -1, other), null);
				return;
			}
			// Timeouts below 2 seconds, including 0, fall back to 30; timeout_sec = 1 therefore
			// waits 30 seconds.
			if (timeout_sec < 2)
				timeout_sec = 30;
			var pack = new WorkPack {
				Buffer = array, CompleteCallback = callback, Offset = offset, Size = size, Socket = sck, UserObject = other,
				TimeOut_sec = timeout_sec
			};
			//读取前，如果有缓存的数据，先提取已有数据
			if (sck.Ssl != null) {
				// The tuple holds bytes already decrypted and buffered by the Ssl layer, plus an
				// error flag; buffered bytes satisfy the read without touching the network.
				var tmp = sck.Ssl.TryReadAtLocalData (size);
				var bs = tmp.Item1;
				var is_err = tmp.Item2;
				if (is_err)
					Console.WriteLine ("* RenveroSocketReader.NonlockRead方法在预读SSL数据时，返回Error.得到的数据：{0}", bs == null ? "空" : "不为空");
				if (bs != null && bs.Length>0) {
					Interlocked.Exchange (ref sck._isReading, 0);
					// Plaintext longer than the caller's size cannot be placed in the buffer, so
					// the read is reported as -1.
					if (bs.Length>size) {
						Console.WriteLine ("重要提示：RenveroSocketReader在预读ssl数据时，得到的数据大于缓冲区大小");
						if (is_err)
							sck.SetDisconnectState ();
						pack.ResultReady = -1;
						AsyncCallback_ToCaller (pack, false);
						return;
					}
					Buffer.BlockCopy (bs, 0, array, offset, bs.Length);
					if (is_err)
						sck.SetDisconnectState ();
					// With 10 buffered bytes and size 4096, the bytes land at
					// array[offset..offset+9] and the callback gets 10.
					pack.ResultReady = bs.Length;
					AsyncCallback_ToCaller (pack, false);
					return;
				}
				//发送待发送数据
				if (Interlocked.CompareExchange (ref sck._isWriting, 1, 0) == 0) {
					var re2 = sck.Ssl.TryReadAtNetData ();
					var tosend = re2.Item1;
					var is_err2 = re2.Item2;
					if (is_err2)
						Console.WriteLine ("* RenveroSocketReader在尝试获取待发送SSL数据时，返回Error.得到的数据是否为NULL：{0}", tosend == null);
					if (tosend != null) {
						var sent = UnixSocketApis.SendBytes_Block (sck.SocketHandle, tosend, 3000);
						if (!sent)
							Console.WriteLine ("RenveroSocketReader.NonlockRead方法中，阻塞式发送SSL数据失败");
						// A failed flush ends the read with -1, after releasing the write flag it
						// took.
						if (!sent) {
							Interlocked.Exchange (ref sck._isWriting, 0);
							pack.ResultReady = -1;
							AsyncCallback_ToCaller (pack, false);
							return;
						}
					}
					Interlocked.Exchange (ref sck._isWriting, 0);
				}
			}
			//先尝试一下再侦听接收
			if (UnixSocketApis.SocketReadable (sck.SocketHandle)) {
				RealRead (pack,false);
				return;
			} else if (!NetCore.AsyncWaitRead(sck.SocketHandle, _eventCallback, pack, pack.TimeOut_sec)) {
				Interlocked.Exchange (ref sck._isReading, 0);
				pack.ResultReady = -1;
				AsyncCallback_ToCaller (pack,false);
			}
			GC.KeepAlive(pack);
		}

		/// <summary>
		/// TimeOut yields 0. CanRead on a connected socket continues in RealRead on this thread.
		/// Any other case, including CanWrite or CanRead after disconnect, marks the socket
		/// disconnected and yields -1.
		/// </summary>
		private static void SocketReaderNetEvent (SOCKEVENT eve, object o_pack) {
			var pack = (WorkPack)o_pack;
			var sck = pack.Socket;
			if (pack.CompleteCallback == null)
				Console.WriteLine ("RenveroSocketReader.SocketReaderNetEvent方法中，正文结构中的回调函数为空");
			if (eve == SOCKEVENT.TimeOut) {
				Interlocked.Exchange (ref sck._isReading, 0);
				if (pack.CompleteCallback != null) {
					pack.ResultReady = 0;
					AsyncCallback_ToCaller (pack, true);
				} else {
					// With no callback to receive the socket, it is closed here.
					sck.Close ();
				}
				return;
			}
			if (eve == SOCKEVENT.CanRead && sck.IsConnected) {
				RealRead (pack, true);
				return;
			}
			if (eve == SOCKEVENT.CanWrite)
				Console.WriteLine ("RenveroHttpd JNet.Sockets.RenveroSocketReader.SocketReaderNetEvent: event=CAN_WRITE....");
			Interlocked.Exchange (ref sck._isReading, 0);
			if (sck.IsConnected)
				sck.SetDisconnectState ();
			if (pack.CompleteCallback != null) {
				pack.ResultReady = -1;
				AsyncCallback_ToCaller (pack, true);
			} else {
				sck.Close ();
			}
		}

		private static void RealRead (WorkPack pack, bool isepoll) {
			var sck = pack.Socket;
			Errno errno = default(Errno);
			int ret;
			byte[] ssl_buf = null;
			// TLS ciphertext goes into a temporary buffer of pack.Size, since it cannot be written
			// straight into the caller's plaintext buffer.
			if (pack.Socket.Ssl != null) {
				ssl_buf = new byte[pack.Size];
				ret = UnixSocketApis.RecvBytes_NoBlock (pack.Socket.SocketHandle, ssl_buf, 0, pack.Size, ref errno);
			} else {
				ret = UnixSocketApis.RecvBytes_NoBlock (pack.Socket.SocketHandle, pack.Buffer, pack.Offset, pack.Size, ref errno);
			}
			// is_err only decides whether the failure is logged; the reset, remote and would-block
			// codes are not logged.
			var is_err = errno != default(Errno) && errno != Errno.ECONNRESET && errno != Errno.EREMOTE && errno != Errno.EAGAIN;
			if (is_err) {
				Console.WriteLine ("RenveroSocketReader: call UnixSocketApis.RecvBytes_NoBlock出错，返回值：{0}, errno:{1}", ret, errno);
				if (sck.RemoteAddrInfo.Address_In != 0)
					Console.WriteLine ("    对端IP地址是：{0}", sck.RemoteAddrInfo.Address);
			}
			if (ret == -1) {
				// A -1 return with any errno set, would-block included, ends the read with -1;
				// only a -1 with no errno re-arms the wait.
				if (errno != default(Errno) || !NetCore.AsyncWaitRead (sck.SocketHandle, _eventCallback, pack, pack.TimeOut_sec)) {
					Interlocked.Exchange (ref sck._isReading, 0);
					pack.ResultReady = -1;
					AsyncCallback_ToCaller (pack, isepoll);
				}
				return;
			}
			if (sck.Ssl != null) {
				// Decrypts the ret raw bytes, producing at most pack.Size plaintext bytes.
				var re = sck.Ssl.NetDataToLocalData (ssl_buf, 0, ret, pack.Size);
				var data = re.Item1;
				// A zero-byte raw receive is the peer closing the connection.
				var ssl_err = re.Item2 || ret == 0;
				if (data != null) {
					Buffer.BlockCopy (data, 0, pack.Buffer, pack.Offset, data.Length);
					ret = data.Length;
				} else {
					// No plaintext came out, so ret becomes 0 and any TLS output waiting to go is
					// flushed if the writer flag is free.
					ret = 0;
					if (Interlocked.CompareExchange (ref sck._isWriting, 1, 0) == 0) {
						var re2 = sck.Ssl.TryReadAtNetData ();
						var tosend = re2.Item1;
						var send_err = re2.Item2;
						if (tosend != null && !send_err) {
							send_err = !UnixSocketApis.SendBytes_Block (sck.SocketHandle, tosend, 3000);
							if (send_err)
								Console.WriteLine ("RenveroSocketReader.RealRead方法中，阻塞式发送SSL数据失败");
						}
						if (send_err)
							ssl_err = true;
						Interlocked.Exchange (ref sck._isWriting, 0);
					}
				}
				// On error the socket is marked disconnected; plaintext already copied is still
				// delivered with its length, otherwise the result becomes -1.
				if (ssl_err) {
					sck.SetDisconnectState ();
					if (ret == 0)
						ret = -1;
				}
			}
			// A zero result re-arms the wait when the read began outside the event handler, or for
			// TLS where 0 means no plaintext yet; a plain socket reading 0 inside the handler
			// falls through and delivers 0.
			if (ret == 0 && (!isepoll || sck.Ssl != null)) {
				if (NetCore.AsyncWaitRead (sck.SocketHandle, _eventCallback, pack, pack.TimeOut_sec))
					return;
				Console.WriteLine ("RenveroSocketReader.RealRead因得到数据为0而再入可读侦听失败");
				ret = -1;
			}
			Interlocked.Exchange (ref sck._isReading, 0);
			pack.ResultReady = ret;
			AsyncCallback_ToCaller (pack, isepoll);
		}

		private static void AsyncCallback_ToCaller (WorkPack pack, bool isepoll) {
			if (pack == null || pack.CompleteCallback == null) {
				Console.WriteLine ("RenveroSocketReader.AsyncCallback_ToCaller(): Parameter abnormal:");
				Console.WriteLine (" => pack->null:{0}, pack.ComleteCallbak->null:{1}", pack == null, pack != null ? (pack.CompleteCallback == null).ToString () : "none");
				return;
			}
			Interlocked.Exchange (ref pack.Socket._isReading, 0);
			if (pack.ResultReady == -1)
				pack.Socket.SetDisconnectState ();
			// Inside the event handler the callback runs inline; otherwise it is queued so it does
			// not run on the ReadNonblock caller's stack.
			if (isepoll) {
				InvokeCallback (pack);
			} else if (!ThreadPool.QueueUserWorkItem (InvokeCallback, pack)) {
				Console.WriteLine ("AlmeLio.Sockets.RenveroSocketReader.AsyncCallback_ToCaller: Call ThreadPool.Qu... return false");
			}
		}

		/// <summary>
		/// Exceptions from the user callback are logged and swallowed so they do not escape into
		/// the event or pool thread; a thread abort is reset.
		/// </summary>
		internal static void InvokeCallback (object _o) {
			var pk = (WorkPack)_o;
			try {
				pk.CompleteCallback (pk.Socket, pk.ResultReady, pk.UserObject);
			}
			catch (Exception ex) {
				Console.WriteLine ("AlmeLio.Sockets.RenveroSocketReader.AsyncCallback Error:");
				Console.WriteLine (ex);
				if (ex is ThreadAbortException)
					Thread.ResetAbort ();
			}
		}
	}
}
