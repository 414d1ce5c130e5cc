/*
 * Wraps a listening socket for native accept notifications. The constructor makes the socket
 * non-blocking, reads its TCP defer-accept value and turns OnAccept into a native function
 * pointer; StartAsyncAccept registers that pointer with Renvero_Accept_Add. Native code then calls
 * OnAccept, which accepts up to 64 connections per call, makes each non-blocking and passes it
 * with its parsed address and the SSL flag to the stored callback. Close clears _acceptCanContinue
 * first, so a running OnAccept closes what it accepts instead of delivering it, then unregisters
 * and closes the listening fd.
 */
using SelvaBex;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlmeLio
{
	internal sealed class SocketAcceptor
	{
		private bool _acceptCanContinue;
		/// <summary>
		/// Size of the stack buffer given to accept for the peer address; addrlen is reset to it
		/// before each call.
		/// </summary>
		private const int SOCKADDR_SIZE = 112;

		internal int SocketHandle { get; private set; }
		internal bool IsAccepting { get; private set; }

		private Action<int, RenveroSocketAddrInfo, bool> _cbAcceptFunc;
		private readonly bool _haveDefer;
		private readonly bool _sslConnection;

		private readonly IntPtr _acceptCallbackPtr;
		/// <summary>
		/// Held in a field so the delegate behind _acceptCallbackPtr stays reachable while native
		/// code holds the pointer.
		/// </summary>
		private readonly RenveroAcceptApi.AcceptEventCallback _acceptCallback;

		static SocketAcceptor()
		{
			RenveroAcceptApi.Renvero_Accept_Init();
		}
		private int _emfile_num = 0;
		private long _lastCallbackFunctionTime = 0;

		public SocketAcceptor(int listenfd, bool isssl)
		{
			SocketHandle = listenfd;
			_sslConnection = isssl;

			while (UnixSocketApis.SetBlock(listenfd, false) == -1 && RenveroFuncs.GetLastError() == Errno.EINTR)	;

			//设置 SO_DEFER_ACCEPT 有可能导致第一次调用accept和epoll_ctl（或在kqueue事件空闲队列被触发）事件通知之间存在时间间隔。

			int defaccept = UnixSocketApis.GetTcpDeferAcceptValue(SocketHandle);
			_haveDefer = defaccept > 0;

			//following codes is for Renvero_Accept_Add.
			_acceptCallback = new RenveroAcceptApi.AcceptEventCallback(OnAccept);
			_acceptCallbackPtr = Marshal.GetFunctionPointerForDelegate(_acceptCallback);
		}

		~SocketAcceptor()
		{
			if (SocketHandle != 0) {
				while (Libc.Close(SocketHandle) == -1 && Libc.GetLastError() == Errno.EINTR)
					Libc.SchedYield();

				SocketHandle = 0;
			}
		}

		public void StartAsyncAccept(Action<int, RenveroSocketAddrInfo, bool> cbconnected)
		{
			if (SocketHandle < 1)
				throw new Exception("AlmeLio.SocketAcceptor.StartAsyncAccept: socket handle error");

			// A second start on the same acceptor throws.
			if (_acceptCanContinue)
				throw new Exception("AsyncAccept is runing.");
			_acceptCanContinue = true;

			_cbAcceptFunc = cbconnected ?? throw new ArgumentNullException();

			// Zero means registered; any other value throws with the errno.
			int r = RenveroAcceptApi.Renvero_Accept_Add(SocketHandle, _acceptCallbackPtr);
			if (r != 0) {
				var err = Libc.GetLastError();
				var errmsg = string.Format("AlmeLio.SocketAcceptor.StartAsyncAccept() call Renvero_Accept_Add. errno={0}", err);
				throw new Exception(errmsg);
			}
			IsAccepting = true;
		}

		public void Close()
		{
			_acceptCanContinue = false;
			_lastCallbackFunctionTime = 0;
			int handle = SocketHandle;
			SocketHandle = 0;
			IsAccepting = false;
			lock (this) {
				// Handles below 3, including the 0 left by an earlier Close, are not touched, so a
				// repeated Close does nothing.
				if (handle < 3) return;

				try {
					RenveroAcceptApi.Renvero_Accept_Remove(handle);
				} catch { }

				// 处理EINTR错误
				for (int i = 0; i < 10; ++i) {
					if (Libc.Close(handle) == -1 && Libc.GetLastError() == Errno.EINTR) {
						Libc.SchedYield();
						continue;
					}
					break;
				}
			}
		}

		private unsafe void OnAccept(int fd, RenveroAcceptApi.RENVERO_ACCEPT_EVENTS evt)
		{
			// Any event other than a new connection ends accepting; it is logged only if Close has
			// not been called.
			if (evt != RenveroAcceptApi.RENVERO_ACCEPT_EVENTS.RENVERO_ACCEPT_EVENT_CONN) {
				IsAccepting = false;
				if (_acceptCanContinue) // 响应异步主动关闭
					Console.WriteLine("Error: RenveroNetNegine.SocketAcceptor.OnAccept: event:{0}", evt);
				return;
			}

			byte* addr = stackalloc byte[SOCKADDR_SIZE];
			int addrlen = SOCKADDR_SIZE;

			IsAccepting = true;
			// At most 64 (0x40) accept calls per notification; the loop also ends on EAGAIN, on a
			// non-EINTR error, or once Close has run.
			for (int i = 0; i++ < 0x40 && _acceptCanContinue && SocketHandle != 0; ) {
				*((long*)addr) = 0;
				*((long*)(addr + 8)) = 0;
				addrlen = SOCKADDR_SIZE;
				int acceptfd = UnixSocketApis.Accept(SocketHandle, addr, &addrlen);

				if (!_acceptCanContinue) {
					if (acceptfd == -1)
						RenveroFuncs.GetLastError();
					if (acceptfd > 0)
						Libc.Close(acceptfd);
					return;
				}

				if (acceptfd < 0) {
					var errno = RenveroFuncs.GetLastError();
					if (errno == Errno.EINTR) continue;

					if (errno == Errno.EAGAIN) return;

					Console.WriteLine("{0}: AlmeLio: SocketAcceptor.OnAccept(), Accept error. errno={1}", DateTime.Now.ToString("MM-dd HH:mm:ss"), errno);
					return;
				}

				byte family = addr[0] == 0 || !RenveroFuncs.IsLinux ? addr[1] : addr[0]; // BSD 家族的 family:short定义在索引[1]，0 强制 [0]为零字节
				if (OsDefs.Defs.AF_INET_VALUE == family && addrlen > UnixSocketApis.SizeOf_sockaddr_in) {
					// BSD 家族 accpet() 函数得到的 sockaddr 结构里包含了 'sa_len'字节
					Console.WriteLine("*** ERROR: AlmeLio.SocketAcceptor.AcceptLoop(): accept AF_INET's size>{0}", UnixSocketApis.SizeOf_sockaddr_in);
				}

				try {
					try {
						while (UnixSocketApis.SetBlock(acceptfd, false) == -1 & RenveroFuncs.GetLastError() == Errno.EINTR)
							;

						var finfo = RenveroNetAddress.ParseAddressInfo(addr, addrlen);

						_cbAcceptFunc(acceptfd, finfo, _sslConnection);
					} catch (ThreadAbortException) {
						Thread.ResetAbort();
						Libc.Close(acceptfd);
						return;
					} catch (Exception ex) {
						Console.WriteLine("AlmeLio.SocketAcceptor: accept callback error:{0}{1}", Environment.NewLine, ex.ToString());
						UnixSocketApis.shutdown(acceptfd, SocketShutdown.Both);
						Libc.Close(acceptfd);
					}
				} finally {
					Interlocked.Exchange(ref _lastCallbackFunctionTime, 0);
					_emfile_num = 0;
				}
			}
		}
	}
}
