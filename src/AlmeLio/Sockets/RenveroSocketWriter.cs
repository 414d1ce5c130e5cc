/*
 * Sends up to two byte ranges, or a file range, on a RenveroSocket without blocking, reporting
 * success or failure to a SendCompleteCallback. The non-blocking entry points funnel into the two
 * full WriteNonblock overloads. These take the socket's _isWriting flag through WaitWriteLock, the
 * same flag the reader uses to flush TLS output. They then build a DataPackForWrite and pass it to
 * RealWrite. OnNetworkEvent continues the send when the socket turns writable and otherwise fails
 * it. AsyncCallback_ToCaller releases the flag and invokes the callback inline or through
 * WorkThreadPool, while Write wraps this path and blocks for the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelvaBex;

namespace AlmeLio.Sockets {

	public static partial class RenveroSocketWriter {
		private sealed class WaitWrite {
			public byte[] Data;
			public int Offset;
			public int Size;
		}

		/// <summary>
		/// State for one send: range A, range B, then a file range where FileHandle 0 means no
		/// file; ResultIsError is what the callback receives.
		/// </summary>
		private sealed class DataPackForWrite {
			public RenveroSocket Socket;
			public byte[] BytesA;
			public long BytesLenA;
			public long BytesOffsetA;

			public byte[] BytesB;
			public long BytesLenB;
			public long BytesOffsetB;
			public int FileHandle = 0;
			public long FileLen = 0L;
			public long FileOffset = 0L;
			public SendCompleteCallback UserSendCompleteFunc;
			public object UserDataForAsyncWrite;
			public int TrySendCountForZero;
			public UInt32 Timeout_Sec;
			public bool ResultIsError;
			public WaitWrite LastTask = null;
		}

		private static readonly SocketEventCallbackFunc _eventCallback = new SocketEventCallbackFunc(OnNetworkEvent);

		#region //文件发送接口-FromFile
		/// <summary>
		/// File-only send: no byte array, so the array range is empty.
		/// </summary>
		public static void WriteNonblock(this RenveroSocket sck, int filefd, long offset, long size, object obj, SendCompleteCallback callback, uint timeout_sec = 30) {
			WriteNonblock(sck, null, 0, 0, filefd, offset, size, obj, callback, timeout_sec);
		}
		#endregion

		#region //字节数组发送接口
		public static void WriteNonblock(this RenveroSocket sck, byte[] array, int offset, int size, int filefd, long fileoffset, long filesize, object obj, SendCompleteCallback callback, uint timeout_sec = 30) {
			if (!sck.IsConnected) {
				// Early failures call the callback with err true directly on the caller's thread,
				// not through a pool.
				callback(sck, obj, true);
				return;
			}

			// Waits for any previous send on this socket to release _isWriting; if it does not,
			// the new send is rejected, not queued.
			if(!WaitWriteLock(sck))
			{
				Console.WriteLine("*** AlmeLio.Sockets.RenveroSocketWriter.AsyncWrite(...): The last sending has not been completed");
				callback(sck,obj,true);
				return;
			}
			DataPackForWrite pack = new DataPackForWrite {
				Socket = sck, BytesA = array, BytesLenA = size, BytesOffsetA = offset,
				BytesB = null, BytesOffsetB = 0, BytesLenB = 0,
				FileHandle = filefd, FileOffset = fileoffset, FileLen = filesize,
				UserDataForAsyncWrite = obj,
				UserSendCompleteFunc = callback, Timeout_Sec = timeout_sec, LastTask = null
			};
			RealWrite(pack,false);
		}
		#endregion

		#region //阻塞的发送接口
		public static bool Write (this RenveroSocket sck, byte[] array, uint timeout_sec = 30) {
			// A null or empty array counts as success without touching the socket.
			if (array == null || array.Length < 1)
				return true;
			return Write (sck, array, 0, (long)array.Length, timeout_sec);
		}

		public static bool Write (this RenveroSocket sck, byte[] array, long offset, long size, uint timeout_sec = 30) {
			if (size < 1)
				return true;
			if (!sck.IsConnected)
				return false;
			// The TaskCompletionSource is the user state; the callback sets it to !err and
			// Task.Result blocks this thread until then, so a completed send returns true.
			var tcs = new System.Threading.Tasks.TaskCompletionSource<bool> ();
			WriteNonblock(
				sck, array, offset, size, null, 0, 0, tcs, (socket, state, err) =>
				{
					(state as TaskCompletionSource<bool>)?.SetResult(!err);
				},
				timeout_sec);
			return tcs.Task.Result;
		}
		#endregion

		#region //双数据源接口
		public static void WriteNonblock(this RenveroSocket sck, byte[] array1, byte[] array2, object obj, SendCompleteCallback callback, uint timeout_sec = 30) {
			// Both arrays are sent whole; neither may be null, since their lengths are read
			// directly.
			WriteNonblock(sck, array1, 0, array1.Length, array2, 0, array2.Length, obj, callback, timeout_sec);
		}
		#endregion

		#region //单数据源接口
		public static void WriteNonblock(this RenveroSocket sck, byte[] array, SendCompleteCallback compcallback, uint timeout_sec = 30) {
			WriteNonblock(sck, array, 0, array.Length, null, 0, 0, null, compcallback, timeout_sec);
		}
		
		public static void WriteNonblock(this RenveroSocket sck, byte[] array, object usrstate, SendCompleteCallback callback, uint timeout_sec = 30) {
			WriteNonblock(sck, array, 0, array.Length, null, 0, 0, usrstate, callback, timeout_sec);
		}

		public static void WriteNonblock(this RenveroSocket sck, byte[] array, long offset, long size, object usrstate, SendCompleteCallback callback, uint timeout_sec = 30) {
			WriteNonblock(sck, array, offset, size, null, 0, 0, usrstate, callback, timeout_sec);
		}
		#endregion

		//底层开发接口
		public static void WriteNonblock(this RenveroSocket sck, byte[] arr1, long offset1, long size1, byte[] arr2, long offset2, long size2, object usrState, SendCompleteCallback completeCallback, uint timeout_sec = 30) {
			if (!sck.IsConnected) {
				completeCallback(sck, usrState, true);
				return;
			}
			if(!WaitWriteLock(sck))
			{
				Console.WriteLine("*** AlmeLio.Sockets.RenveroSocketWriter.WriteNonblock(...): The last sending has not been completed");
				completeCallback(sck,usrState,true);
				return;
			}
			// The lock is already held here, so an empty request must release it; size1 = 0 and
			// size2 = 0 report success.
			if (size1 + size2 < 1) {
				Interlocked.Exchange(ref sck._isWriting, 0);
				completeCallback(sck, usrState, false);
				return;
			}
			DataPackForWrite pack = new DataPackForWrite {
				Socket = sck, 
				BytesA = arr1, BytesLenA = size1, BytesOffsetA = offset1,
				BytesB = arr2, BytesOffsetB = offset2, BytesLenB = size2,
				FileHandle = 0, FileLen = 0, FileOffset = 0,
				UserDataForAsyncWrite = usrState,
				UserSendCompleteFunc = completeCallback, Timeout_Sec = timeout_sec
			};
			RealWrite(pack,false);
		}

		/// <summary>
		/// CanWrite on a connected socket resumes the send on this thread. Timeout, disconnect or
		/// any other event marks the socket disconnected and reports an error.
		/// </summary>
		private static void OnNetworkEvent(SOCKEVENT eve, object usrState) {
			DataPackForWrite pack = (DataPackForWrite)usrState;
			var sck = pack.Socket;
			if (eve == SOCKEVENT.CanWrite && sck.IsConnected) {
				RealWrite(pack,true);
				return;
			}
			if (eve == SOCKEVENT.TimeOut) {
				Console.WriteLine("DEBUG: RenveroHttpd JNet.Sockets.RenveroSocketWriter.OnNetEvent: event is timeout!");
			}

			if (sck.IsConnected)
				sck.SetDisconnectState();
			// The pack's file descriptor is closed on failure and zeroed so it is not closed
			// twice.
			if (pack.FileHandle > 0) {
				CloseFileHandle(pack.FileHandle);
				pack.FileHandle = 0;
			}
			if (pack.UserSendCompleteFunc != null) {
				AsyncCallback_ToCaller(pack, true,true);
			}
			else {
				sck.Close();
			}
		}

		private static void CloseFileHandle(int fd) {
			// Descriptors 0 to 2 are never closed; a close interrupted by EINTR is retried, up to
			// 3000 attempts.
			if (fd < 3)
				return;
			for (int i = 0; i < 3000; i++) {
				if (Libc.Close(fd) == -1 && Libc.GetLastError() == Errno.EINTR)
					continue;
				break;
			}
		}

		private static bool WaitWriteLock(RenveroSocket sck) {
			bool busy = true;
			// Polls 250 times with 10 ms sleeps, so a busy socket is given about 2.5 seconds
			// before the caller is refused.
			for (var i = 0; i < 250; i++) {
				if (Interlocked.CompareExchange(ref sck._isWriting,1,0)==0) {
					busy = false;
					break;
				}
				Libc.USleep(10000);   //延时 10 毫秒
			}
			return !busy;
		}

		private static void AsyncCallback_ToCaller(DataPackForWrite pack, bool iserr, bool fromEpoll) {
			// The flag is cleared before the callback runs, so the callback can start another
			// write on the same socket.
			Interlocked.Exchange(ref pack.Socket._isWriting, 0);
			pack.ResultIsError = iserr;
			if (fromEpoll) {
				InvokeCallback(pack);
			} else {
				WorkThreadPool.QueueUserWorkItem(InvokeCallback, pack);
			}
		}

		/// <summary>
		/// Exceptions from the user callback are caught and logged so they cannot escape into the
		/// event or pool thread.
		/// </summary>
		internal static void InvokeCallback(object _o) {
			DataPackForWrite pk = (DataPackForWrite)_o;
			try {
				pk.UserSendCompleteFunc(pk.Socket, pk.UserDataForAsyncWrite, pk.ResultIsError);
			}
			catch (Exception ex) {	//由于线程的特殊作用，需要完全捕获用户引发的异常，否则线程恐怕要中止运行了
				Console.WriteLine("RenveroSocketWriter.AsyncCallback.InvokeCallback error:");
				Console.WriteLine(ex);
			}
		}
	}
}
