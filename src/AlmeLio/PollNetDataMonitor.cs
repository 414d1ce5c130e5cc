/*
 * Runs one background thread that polls a fixed array of pollfd entries and turns readiness or
 * timeouts into one-shot callbacks. ListenSocketEvent stores the callback in _onlineSockets keyed
 * by fd and appends a pollfd at index _onlineCount. The poll thread handles each ready or expired
 * entry by removing its slot with Move, taking its record out with PopUserInfo and queueing Work
 * on a pool thread, so a registration must be made again to wait again. The PollFdBuffer lock
 * guards the array and count; the _onlineSockets lock guards the dictionary.
 */
using SelvaBex;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static SelvaBex.SyscallPoll;

namespace AlmeLio
{
	internal sealed class PollNetDataMonitor : BaseNetEventMonitor
	{
		private const int POLL_SIZE = 1024 * 10;
		private const PollEvents POLL_CANREAD = PollEvents.POLLIN | PollEvents.POLLRDNORM;
		private const PollEvents POLL_CANWRITE = PollEvents.POLLOUT;
		private bool _isExit;
		/// <summary>
		/// Number of live entries at the front of PollFdBuffer; it is changed only under the
		/// PollFdBuffer lock.
		/// </summary>
		private volatile uint _onlineCount;
		private const int _TIMEOUT_TIMESPAN = 1000 * 30;

		/// <summary>
		/// Per-registration record: the callback and its user object, the event later passed to the
		/// callback, and the start time and timeout used by the timeout scan.
		/// </summary>
		private class UserDataInfo
		{
			public SocketEventCallbackFunc CbFunc;
			public readonly long StartTimeMsec = RenveroFuncs.NowTimeMsecUtc;
			public long TimeoutMsec = _TIMEOUT_TIMESPAN;
			public SOCKEVENT ResultEvent = SOCKEVENT.CloseOrError;
			public object UserObject = null;
		}

		public PollNetDataMonitor()
		{
			_isExit = false;
			var bkgThr = new Thread(PollEventThread) { IsBackground = true };
			bkgThr.Start();
		}

		private void PollEventThread()
		{
			long lastTimeoutCheck = RenveroFuncs.NowTimeMsecUtc;
			while (!_isExit) {
				uint onlines;
				// The count is snapshotted so poll sees a fixed prefix; entries appended after
				// this wait for the next round.
				lock (PollFdBuffer)
					onlines = _onlineCount;

				if (onlines < 1) {
					Thread.Sleep(25);
					continue;
				}

				PollEventStartTimeSec = 0;
				// The 35 ms wait keeps the loop turning, so the once-per-second timeout scan still
				// runs when no socket becomes ready.
				int nready = SyscallPoll.Poll(PollFdBuffer, onlines, 35);
				PollEventStartTimeSec = RenveroFuncs.NowTimeMsecUtc;

				// In a timeout pass every entry without revents is examined, even when poll
				// returned 0 or an error.
				bool needCheckTimeout = RenveroFuncs.NowTimeMsecUtc - lastTimeoutCheck >= 1000;
				if (needCheckTimeout) {
					lastTimeoutCheck = RenveroFuncs.NowTimeMsecUtc;
				}
				if (nready < 0 && !needCheckTimeout) {
					// EINTR EFAULT EINVAL (EAGAIN 在FreeBSD 平台应答别的信号)
					Errno err = RenveroFuncs.GetLastError();
					if (err == Errno.EINTR)
						Thread.Sleep(15);
					continue;
				}
				// 发生了数据通知
				if (nready == 0 && !needCheckTimeout)
					continue;

				// Walking backwards means the entry Move copies into slot i comes from above i, so
				// no entry below i is disturbed during this pass.
				for (uint i = onlines; i-- > 0; ) {
					var p = PollFdBuffer[(int)i];
					var sockfd = (ushort)p.fd;
					if (p.revents == 0 && needCheckTimeout) {
						// 超时了
						UserDataInfo ud;
						lock (_onlineSockets)
							_onlineSockets.TryGetValue(sockfd, out ud);
						if (ud == null) {
							// Close了
							Move(i);
							UnixSocketApis.shutdown(sockfd, SocketShutdown.Both);
							Libc.Close(sockfd);
							continue;
						}
						// 处理超时
						if (lastTimeoutCheck - ud.StartTimeMsec >= ud.TimeoutMsec) {
							Move(i);
							var userinfo = PopUserInfo(sockfd);
							userinfo.ResultEvent = SOCKEVENT.TimeOut;
							try {
								WorkThreadPool.QueueUserWorkItem(Work, userinfo);
							} catch {
								ThreadPool.UnsafeQueueUserWorkItem(Work, userinfo);
							}
						}
						continue;
					}
					if (p.revents == 0) {
						continue;
					}

					// The record is popped before dispatch, so a callback that registers the same
					// fd again is not refused as a duplicate.
					var readyInfo = PopUserInfo(sockfd);
					Move(i);
					if (readyInfo == null) {
						UnixSocketApis.shutdown(sockfd, SocketShutdown.Both);
						Libc.Close(sockfd);
						continue;
					}

					// Readable bits take precedence over writable; revents with only other bits,
					// such as error or hangup, yields CloseOrError.
					if ((p.revents & POLL_CANREAD) != 0)
						readyInfo.ResultEvent = SOCKEVENT.CanRead;
					else if ((p.revents & POLL_CANWRITE) == POLL_CANWRITE)
						readyInfo.ResultEvent = SOCKEVENT.CanWrite;
					else
						readyInfo.ResultEvent = SOCKEVENT.CloseOrError;

					try {
						WorkThreadPool.QueueUserWorkItem(Work, readyInfo);
					} catch {
						ThreadPool.UnsafeQueueUserWorkItem(Work, readyInfo);
					}
				}
			}
		}

		/// <summary>
		/// Callback exceptions are caught and logged so one bad handler cannot stop the pool worker.
		/// </summary>
		private static void Work(object state)
		{
			var ud = (UserDataInfo)state;
			if (ud.CbFunc == null) return;
			try {
				ud.CbFunc(ud.ResultEvent, ud.UserObject);
			} catch (System.Exception ex) {
				System.Console.WriteLine("AlmeLio.PollNetDataMonitor: the socket event callback failed:\n{0}", ex);
			}
		}

		/// <summary>
		/// Keeps live entries contiguous: the last live entry is copied into index and the old last
		/// slot zeroed. Example: count 5, index 1 → slot 4 moves to 1 and the count becomes 4.
		/// Out-of-range indexes are ignored.
		/// </summary>
		private void Move(uint index)
		{
			lock (PollFdBuffer) {
				if (_onlineCount < 1 || index >= _onlineCount)
					return;
				_onlineCount--;
				if (index < _onlineCount) {
					PollFdBuffer[index] = PollFdBuffer[_onlineCount];
				}
				PollFdBuffer[_onlineCount] = new Pollfd();
			}
		}

		/// <summary>
		/// Returns false when the buffer is full, fd is below 3, the fd already has a pending wait,
		/// or requestEvent is None or CloseOrError; timeout is in seconds.
		/// </summary>
		internal override bool ListenSocketEvent(int fd, SOCKEVENT requestEvent, SocketEventCallbackFunc cbfunc, object usrObject, uint timeout = 30)
		{
			if (_onlineCount >= POLL_SIZE || fd < 3) return false;

			lock (_onlineSockets) {
				var userinfo = new UserDataInfo {
					CbFunc = cbfunc,
					UserObject = usrObject,
					TimeoutMsec = timeout * 1000L
				};
				// Each fd may have only one pending wait: a second registration is refused, so no
				// second poll slot is made for it.
				if (_onlineSockets.Keys.Contains(fd))
					return false;
				_onlineSockets.Add(fd, userinfo);
			}

			var wantEvts = POLL_CANREAD;

			// Every other request, including CanRead, waits for readability.
			if (requestEvent == SOCKEVENT.CanWrite)
				wantEvts = POLL_CANWRITE;
			else if (requestEvent == SOCKEVENT.None || requestEvent == SOCKEVENT.CloseOrError)
				return false;

			var pollfd = new Pollfd() {
				events = wantEvts,
				revents = (PollEvents)0,
				fd = fd
			};

			lock (PollFdBuffer) {
				PollFdBuffer[_onlineCount] = pollfd;
				++_onlineCount;
			}
			return true;
		}

		internal override void ClearEvent(int fd)
		{
		}

		internal override void Close()
		{
			_isExit = true;
		}

		private readonly Pollfd[] PollFdBuffer = new Pollfd[POLL_SIZE];
		private readonly Dictionary<int, UserDataInfo> _onlineSockets = new Dictionary<int, UserDataInfo>();

		private UserDataInfo PopUserInfo(int fd)
		{
			lock (_onlineSockets) {
				if (!_onlineSockets.TryGetValue(fd, out var udi))
					return null;
				_onlineSockets.Remove(fd);
				return udi;
			}
		}
	}
}
