using SelvaBex;

namespace AlmeLio.Sockets {

	public static partial class RenveroSocketWriter {
		/// <summary>
		/// Sends bytes A, then B, then the file range without blocking. When the socket is full it
		/// waits for CanWrite and goes on from OnNetworkEvent; it reports exactly once.
		/// </summary>
		private static void RealWrite(DataPackForWrite pack, bool fromEvent) {
			var sck = pack.Socket;
			while (true) {
				int fd = sck.SocketHandle;
				if (fd == 0 || !sck.IsConnected) {
					WriteFailed(pack, fromEvent);
					return;
				}
				if (pack.BytesLenA > 0 || pack.BytesLenB > 0) {
					long sent = UnixSocketApis.SendBytes_writev(fd, pack.BytesA, ref pack.BytesOffsetA, ref pack.BytesLenA,
						pack.BytesB, ref pack.BytesOffsetB, ref pack.BytesLenB);
					if (sent < 0) {
						WriteFailed(pack, fromEvent);
						return;
					}
					if (pack.BytesLenA > 0 || pack.BytesLenB > 0) {
						WaitWritable(pack, fromEvent);
						return;
					}
					continue;
				}
				if (pack.FileHandle > 0 && pack.FileLen > 0) {
					long sent = UnixSocketApis.SendFile(fd, pack.FileHandle, ref pack.FileOffset, pack.FileLen);
					if (sent < 0) {
						WriteFailed(pack, fromEvent);
						return;
					}
					if (sent == 0) {
						// Nothing went out: the socket is full, or the file ended before the range did.
						if (++pack.TrySendCountForZero > RenveroSharedConstConfigure.MaxNoDataTransmission)
							WriteFailed(pack, fromEvent);
						else
							WaitWritable(pack, fromEvent);
						return;
					}
					pack.TrySendCountForZero = 0;
					pack.FileLen -= sent;
					continue;
				}
				break;
			}
			AsyncCallback_ToCaller(pack, false, fromEvent);
		}

		private static void WaitWritable(DataPackForWrite pack, bool fromEvent) {
			if (!NetCore.AsyncWaitWrite(pack.Socket.SocketHandle, _eventCallback, pack, pack.Timeout_Sec))
				WriteFailed(pack, fromEvent);
		}

		private static void WriteFailed(DataPackForWrite pack, bool fromEvent) {
			var sck = pack.Socket;
			if (sck.IsConnected)
				sck.SetDisconnectState();
			if (pack.FileHandle > 0) {
				CloseFileHandle(pack.FileHandle);
				pack.FileHandle = 0;
			}
			AsyncCallback_ToCaller(pack, true, fromEvent);
		}
	}
}
