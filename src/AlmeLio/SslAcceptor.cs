/*
 * Performs the server side of a TLS handshake for one accepted socket through OpenSSL memory BIOs,
 * waiting asynchronously between reads. AsyncStart waits for readability; each OnNetEvent receives
 * up to 4096 bytes and, before any SSL object exists, checks that the data is a handshake record
 * holding a ClientHello, buffering an incomplete record in _lastReadyData. InitSSL reads the SNI
 * host name from that ClientHello to pick a context, then creates the SSL object with a read BIO
 * fed from the socket and a write BIO drained to it by TryOutputBioToNetwork. When
 * SSL_do_handshake returns 1 the completion callback gets this object; otherwise the code waits
 * again or sends an alert and closes.
 */
using SelvaBex;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace AlmeLio
{
	public sealed class SslAcceptor
	{
		/// <summary>
		/// Must be set before AsyncStart; Close sets it to 0 after closing the socket.
		/// </summary>
		public int SocketFd;
		public IntPtr Ssl { get; private set; }
		public IntPtr R_BIO { get; private set; }
		public IntPtr W_BIO { get; private set; }
		public uint RemoteAddr;
		public ushort RemotePort;
		/// <summary>
		/// Set by the first Close; later Close and SendAbort calls then return at once.
		/// </summary>
		private volatile bool _closed = false;

		/// <summary>
		/// Seconds allowed for the first read; later waits use _RECEIVE_WAIT_TIME_SEC_1.
		/// </summary>
		private const int _RECEIVE_WAIT_TIME_SEC_0 = 6;
		private const int _RECEIVE_WAIT_TIME_SEC_1 = 8;

		private Action<SslAcceptor> _completeCallback;

		/// <summary>
		/// Bytes of a handshake record that arrived incomplete; they are put in front of the next
		/// read until the whole record is present.
		/// </summary>
		private byte[] _lastReadyData = null;

		public SslAcceptor(Action<SslAcceptor> completeCallback)
		{
			if ((_completeCallback = completeCallback) == null)
				throw new Exception("JNet.SslAcceptor构造函数的参数不能为空。");
		}

		public void AsyncStart()
		{ // 只会在池线程调用。
			if (!NetCore.AsyncWaitRead(SocketFd, OnNetEvent, null, _RECEIVE_WAIT_TIME_SEC_0)) {
				Close();
				return;
			}
		}

		private unsafe void OnNetEvent(SOCKEVENT eve, object a)
		{
			// A timeout gets an alert before closing; close or error events only close.
			if (eve != SOCKEVENT.CanRead) {
				if (eve == SOCKEVENT.TimeOut)
					SendAbort();
				Close();
				return;
			}

			byte* bbuf = stackalloc byte[4096];
			Errno err = 0;
			// One non-blocking receive per event; a non-zero err or fewer than 1 byte, including 0
			// on orderly close, ends the session.
			int ret = UnixSocketApis.RecvBytes_NoBlock(SocketFd, bbuf, 0, 4096, ref err);
			// First Check Error
			if (err != 0 || ret < 1) {
				Close();
				return;
			}

			// Check Create CTX
			if (Ssl == IntPtr.Zero) {
				// 要求首包探测阶段，有足够的长度(4096-INT)。

				if (_lastReadyData != null) {
					// The joined data must fit the 4096-byte stack buffer; e.g. 3000 buffered plus
					// 1200 new bytes is 4200 and is rejected.
					if ((ret + _lastReadyData.Length) >= 4096) {
						SendAbort();
						Close();
						return;
					}
					// The new bytes are moved aside, the buffered prefix copied to the front and
					// the new bytes placed after it, so bbuf starts at the record's first byte.
					var buf = new byte[ret];
					Marshal.Copy((IntPtr)bbuf, buf, 0, ret);
					Marshal.Copy(_lastReadyData, 0, (IntPtr)bbuf, _lastReadyData.Length);
					Marshal.Copy(buf, 0, (IntPtr)(bbuf + _lastReadyData.Length), buf.Length);
					ret += _lastReadyData.Length;
					_lastReadyData = null;
				}

				if ((bbuf[0] & 0x80) == 0x80) { // SSLv2 client hello
					SendAbort();
					Close();
					return;
				}

				if (bbuf[0] != (byte)RequestHeaderData.SSL_ContentType.handshake) {
					SendAbort();
					Close();
					return;
				}

				// SSLv3/TLSv1 client hello
				if (ret > 5 && bbuf[5] != 1) { // (5)=HandshakeType = ClientHello(1) 
					SendAbort();
					Close();
					return;
				}

				// tls 客户端有可能会临时分包！
				if (ret < ((bbuf[3] << 8) + bbuf[4] + 5)) {
					_lastReadyData = new byte[ret]; // ContentType+Ver+Length+data
					Marshal.Copy((IntPtr)bbuf, _lastReadyData, 0, ret);

					if (!NetCore.AsyncWaitRead(SocketFd, OnNetEvent, null, _RECEIVE_WAIT_TIME_SEC_1)) {
						SendAbort();
						Close();
					}
					return;
				}

				// The SSL object is created only from the first complete record; later events go
				// straight to feeding the read BIO.
				if (!InitSSL(bbuf, ret)) {
					SendAbort();
					Close();
					return;
				}
			}

			// All received bytes go into the read BIO, where SSL_do_handshake consumes them; a
			// short write ends the session.
			int rr = LibSslApis.BIO_write(R_BIO, bbuf, ret);
			if (rr != ret) {
				Console.WriteLine("AlmeLio.SslAccept.OnNetEvent方法中，BIO_write调用，写入数据有问题，数据长度:{0},函数返回：{1}", ret, rr);
				Close();
				return;
			}

			rr = LibSslApis.BIO_flush(R_BIO);
			int handshakeResult;
			// One static lock serializes SSL_do_handshake across all acceptors.
			lock (_lckAccept) {
				handshakeResult = LibSslApis.SSL_do_handshake(Ssl);
			}

			// Handshake output is flushed to the socket before the result is acted on, so the peer
			// receives it even when more input is still needed.
			if (!TryOutput_wbio_Data()) {
				Close();
				return;
			}

			// If it's done, callback:
			if (handshakeResult == 1) {
				if (!LibSslApis.SSL_is_init_finished(Ssl)) {
					var Err = LibSslApis.SSL_get_error(Ssl, handshakeResult);
					// 当握手尚未完成时，使用SSL_read或SSL_write将导致SSL_do_handshake函数以透明的方式被调用。 
					Console.WriteLine("AlmeLio.SslAcceptor: Call SSL_do_handshaeke return 1, But call SSL_is_init_finished return False. Err:{0}", Err);
				}

				if (LibSslApis.BIO_pending(W_BIO) > 0) Console.WriteLine("*握手后成功后还发现可发送数据");

				// Success, callback!
				if (_completeCallback != null) {
					try {
						_completeCallback(this);
					} catch (Exception ex) {
						Close();
						Console.WriteLine("* DEBUG: AlmeLio.SslAcceptor.OnNetEvent方法中 Callback Error：");
						Console.WriteLine(ex.ToString());
					}
					return;
				}
				// No Callback, Close.
				Close();
				return;
			}

			// *** 网络错误，结束会话！
			var ssl_error = LibSslApis.SSL_get_error(Ssl, handshakeResult);
			err = Libc.GetLastError();
			// Errors other than WANT_READ and SSL_ERROR_SSL are logged.
			if (ssl_error != LibSslApis.SSL_ERROR.SSL_ERROR_WANT_READ && ssl_error != LibSslApis.SSL_ERROR.SSL_ERROR_SSL) {
				Console.WriteLine("-> AlmeLio.SslAcceptor 握手失败，ssl_error:{0}, sys_errno:{1}", ssl_error, err);
			}
			// Check Async
			if (ssl_error == LibSslApis.SSL_ERROR.SSL_ERROR_WANT_READ) { // 继续等待数据
				if (!NetCore.AsyncWaitRead(SocketFd, OnNetEvent, null, _RECEIVE_WAIT_TIME_SEC_1)) {
					Close();
					return;
				}
				return;
			}
			// Check Send
			if (ssl_error == LibSslApis.SSL_ERROR.SSL_ERROR_WANT_WRITE) {
				Console.WriteLine("-> AlmeLio.SslAcceptor 握手失败,异常代码是：SSL_ERROR_WANT_WRITE, fd:{0}, 尝试发送数据后重新握手.", SocketFd);
				if (!NetCore.AsyncWaitRead(SocketFd, OnNetEvent, null, _RECEIVE_WAIT_TIME_SEC_1)) {
					Close();
					return;
				}
				return;
			}

			// Every other error, including SSL_ERROR_SSL, sends the alert and closes.
			SendAbort();
			Close();
			return;
		}

		/// <summary>
		/// A parse error or a non-ClientHello rejects the connection, while a short hello or a
		/// parser exception only leaves serverName null. The context comes from a server name
		/// longer than 2 characters, falling back to DefaultCtx.
		/// </summary>
		private unsafe bool InitSSL(byte* buf, int len)
		{
			if (Ssl != IntPtr.Zero) return true;
			// Check Server Name
			string serverName = null;
			try {
				var ok = GetSslClientHelloServerName(buf, len, out serverName);
				if (ok == ParseHelloTypes.DataError || ok == ParseHelloTypes.NotHelloPacket) {
					return false;
				} else if (ok == ParseHelloTypes.DataShort) {
					Console.WriteLine("* AlmeLio.SslAcceptor.OnNetEvent方法：发现 Hello 包数据不足的情况.");
				}
			} catch (Exception ex) {
				Console.WriteLine("* AlmeLio.SslAcceptor.OnNetEvent方法：通过GetSslClientHelloServerName函数查找域名时出错：");
				Console.WriteLine(ex);
			}

			IntPtr ctx = IntPtr.Zero;
			if (serverName != null && serverName.Length > 2) {
				ctx = LibSslHelper.FindCtxByServerName(serverName);
			}

			if (ctx == IntPtr.Zero) {
				ctx = LibSslHelper.DefaultCtx;
			}
			if (ctx == IntPtr.Zero) {
				Console.WriteLine("*  DEBUG: AlmeLio.SslAcceptor.OnNetEvent方法中，创建CTX失败");
				return false;
			}

			Ssl = LibSslApis.SSL_new(ctx);
			if (Ssl == IntPtr.Zero) {
				Console.WriteLine("* DEBUG: AlmeLio.SslAcceptor.OnNeEvent方法中，SSL_new调用失败.");
				return false;
			}

			// Memory BIOs keep OpenSSL off the socket: OnNetEvent writes received bytes into rBio,
			// and TryOutputBioToNetwork sends what collects in wBio.
			var rBio = LibSslApis.BIO_new(LibSslApis.BIO_s_mem());
			var wBio = LibSslApis.BIO_new(LibSslApis.BIO_s_mem());
			LibSslApis.BIO_set_mem_eof_return(rBio, -1); // 设置BIO上返回信息的缺省文件尾
			LibSslApis.BIO_set_mem_eof_return(wBio, -1);
			// Both BIOs are attached to the SSL object, and accept state makes it act as the
			// server side of the handshake.
			LibSslApis.SSL_set_bio(Ssl, rBio, wBio);
			LibSslApis.SSL_set_accept_state(Ssl);

			R_BIO = rBio;
			W_BIO = wBio;
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private bool TryOutput_wbio_Data()
		{
			if (SocketFd == 0 || Ssl == IntPtr.Zero || W_BIO == IntPtr.Zero)
				return false;
			return TryOutputBioToNetwork(SocketFd, W_BIO, Ssl);
		}

		/// <summary>
		/// Frees the SSL object, gives the socket a 3-second linger and a send shutdown before
		/// closing it, and drops the completion callback; fds up to 4 are not closed.
		/// </summary>
		private void Close()
		{
			if (_closed) return;
			_closed = true;
			if (Ssl != IntPtr.Zero) {
				LibSslHelper.CloseSslAndFree(Ssl);
				Ssl = IntPtr.Zero;
			}
			if (SocketFd > 4) {
				UnixSocketApis.SetLinger(SocketFd, true, 3);
				UnixSocketApis.shutdown(SocketFd, SocketShutdown.Send);
				Libc.Close(SocketFd);
				SocketFd = 0;
			}

			if (_completeCallback != null) _completeCallback = null;
		}

		private static readonly object _lckAccept = new object();
		/// <summary>
		/// A 7-byte alert record: a 5-byte record header whose length field is 2, then the two
		/// alert bytes.
		/// </summary>
		private static readonly byte[] _tls_alert = new byte[] { (byte)RequestHeaderData.SSL_ContentType.alert, 03, 01, // 7 bytes  alert
																	00, 02, 02, 40 };

		/// <summary>
		/// Sends the alert in blocking mode with a send timeout of 1000; nothing is sent after
		/// Close.
		/// </summary>
		private unsafe void SendAbort()
		{
			if (_closed) return;
			UnixSocketApis.SetBlock(SocketFd, true);
			UnixSocketApis.SetSendTimeout(SocketFd, 1000);
			fixed (byte* aa = _tls_alert) {
				UnixSocketApis.send(SocketFd, aa, (IntPtr)_tls_alert.Length, UnixSocketApis.MSG_NOSIGNAL);
			}
		}

		/// <summary>
		/// Drains the write BIO to the socket in chunks of up to 4096 bytes using a blocking send.
		/// Returns false for invalid arguments or a failed send; a BIO read error that cannot be
		/// retried ends the loop but still returns true.
		/// </summary>
		private static unsafe bool TryOutputBioToNetwork(int sck, IntPtr wbio, IntPtr ssl)
		{
			if (sck < 3 || wbio == IntPtr.Zero || ssl == IntPtr.Zero)
				return false;

			byte* readBuffer = stackalloc byte[4096];
			// 发数据
			for (; ; ) {
				// 从BIO出来的数据到send的缓冲区（这部分是直接内存操作）
				int pending = LibSslApis.BIO_pending(wbio);
				if (pending <= 0)
					break;

				int nready = LibSslApis.BIO_read(wbio, readBuffer, 4096);
				if (nready == 0) break;

				if (nready < 0) {
					LibSslApis.SSL_ERROR sr = LibSslApis.SSL_get_error(ssl, nready);
					Errno errno = Libc.GetLastError();
					bool retry = LibSslApis.BIO_should_retry(wbio);
					if ((uint)errno != 0U) {
						Console.WriteLine("SslAcceptor.WriteBIO_ToNetwork() call BIO_read return -1, errno:{0}, ssl_error:{1}, wbio->bio_pending: {2}, nready:{3}, retry={4}", errno, sr, pending, nready, retry);
					}
					if (errno == Errno.EINTR && sr == LibSslApis.SSL_ERROR.SSL_ERROR_SYSCALL) { // 这个组合不应该出现
						continue;
					}

					if (retry) {
						continue;
					}
					break;
				}
				bool sent = UnixSocketApis.SendBytes_Block(sck, readBuffer, nready, 3000); // 要这样子阻塞式的发送
				if (!sent) {
					Console.WriteLine("SslAcceptor.Tyr_OutBIO_ToNetwork中，阻塞式发送数据失败");
					return false;
				}
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static ushort N2HS(ushort n)
		{
			ushort x = (ushort)(n >> 8);
			x += (ushort)(((n & 0xff) << 8));
			return x;
		}

		private static ushort ReadUInt16(byte[] byt, int i) => (ushort)((byt[i] << 8) + byt[i + 1]);

		/// <summary>
		/// OK and NoHost let InitSSL go on; NotHelloPacket and DataError reject the connection;
		/// DataShort is logged and goes on without a host.
		/// </summary>
		private enum ParseHelloTypes
		{
			OK = 0,
			NotHelloPacket,
			NoHost,
			DataShort,
			DataError
		}

		#region And( Ssl ClientHello packet pase: for Get ServerName. )
		// p=ContentType(1+1+1)+Length(1+1)+HandshakeType(1+3)+VerNumber(1+1)=14
		private static unsafe ParseHelloTypes GetSslClientHelloServerName(byte* pbyts, int size, out string host)
		{
			// RecordHeader
			host = null;
			if (size > 0 && pbyts[0] != (byte)RequestHeaderData.SSL_ContentType.handshake)
				return ParseHelloTypes.NotHelloPacket;
			// HandshakeType
			if (size > 5 && pbyts[5] != 1) // client hello = 1
				return ParseHelloTypes.NotHelloPacket;
			// Length
			var len = (pbyts[3] << 8) + pbyts[4] + 5;
			// size is clipped to the record, so bytes after it are ignored; a record longer than
			// the received data yields DataShort.
			size = Math.Min(size, len);
			if (size < len) return ParseHelloTypes.DataShort;
			// Ignore(43)
			int index = 43;
			// Offset 43 is the 5-byte record header, the 4-byte handshake header, the 2-byte
			// version and the 32-byte random, where the 1-byte session ID length sits.
			if (index >= size) return ParseHelloTypes.DataError;
			// SessionID
			index += pbyts[index] + 1;
			// After the session ID length byte and the ID come two bytes of cipher-suite list
			// length.
			if (index + 2 > size) return ParseHelloTypes.DataError;
			byte* index_ptr = pbyts + index;
			// Suites
			int csuitesLen = (pbyts[index] << 8) + pbyts[index + 1];
			index += csuitesLen + 2;                            // 指向客户端SuiteList下一位置
			if (index >= size) return ParseHelloTypes.DataError;
			// Methods   1 Byte 
			index_ptr = pbyts + index;
			byte byt = *index_ptr;
			//   COMPRESSION METHODS: 1 byte（没有被压缩为0）
			index += byt + 1;
			// After the compression methods come two bytes of total extensions length.
			if (index + 2 > size) return ParseHelloTypes.DataError;
			// Extensions Length  2 Byte
			index_ptr = pbyts + index;
			var extlen = N2HS(*(ushort*)(index_ptr));
			// Fewer than 10 extension bytes counts as malformed.
			if (extlen < 10) return ParseHelloTypes.DataError;
			index += 2;
			// Extensions
			return Parse_Extensions(pbyts + index, Math.Min((int)extlen, size - index), out host);
		}

		// for tls_parse_extension
		// type:2byte    length:2byte     data:length
		private static unsafe ParseHelloTypes Parse_Extensions([In] byte* data, int data_len, out string host)
		{
			// len is the offset of the current extension; each step skips its 4 header bytes plus
			// its data.
			int len = 0;
			host = null;
			// 0000F: 00 00 --> TLSEXT_TYPE_server_name，SNI的扩展类型为0
			while (!(len + 4 > data_len)) {
				var ext_len = (data[len + 2] << 8) + data[len + 3];
				if (data[len + 0] == 0x00 && data[len + 1] == 0x00)
					// without: 2 byte(extension type) + 2 byte(extension length) = 4byte.
					return len + 4 + ext_len > data_len ? ParseHelloTypes.DataError : Parse_Server_Name_Extension(data + len + 4, ext_len, out host);
				len += 4 + ext_len;
			}
			// Running out of extensions without type 0 means no server name was sent.
			return ParseHelloTypes.NoHost;
		}

		// https://tools.ietf.org/html/rfc6066#ref-TLSEXT  RFC6066
		// e.g. 14:  00 0e(2)  00 00 06(3)  63 6e 62 65 69 6a(6:cnbeij)
		// list length:2byte    [name type:1byte  name length:2byte   name:xxx]
		private static unsafe ParseHelloTypes Parse_Server_Name_Extension([In] byte* data, int data_len, out string host)
		{
			int len = 2; // move 0x00 0x0e(14)
			host = null;
			while (len + 3 < data_len) {
				// Each entry is name type (1 byte), name length (2 bytes, big-endian), then the
				// name; a name shorter than 3 bytes ends the search with NoHost.
				int name_len = (data[len + 1] << 8) + data[len + 2];
				if (name_len < 3) return ParseHelloTypes.NoHost;
				if (len + 3 + name_len > data_len) return ParseHelloTypes.DataError;
				byte name_type = data[len + 0];
				switch (name_type) {
				case 0: // TLSEXT_NAMETYPE_host_name(0x00)
					byte[] arrString = new byte[name_len];
					Marshal.Copy((IntPtr)(data + len + 3), arrString, 0, name_len);
					// The first host_name entry is returned, ASCII-decoded and trimmed; a blank
					// result counts as NoHost.
					host = Encoding.ASCII.GetString(arrString).Trim();
					return string.IsNullOrEmpty(host) ? ParseHelloTypes.NoHost : ParseHelloTypes.OK;
				// Other name types are skipped.
				default: // next name type
					break;
				}
				len += 3 + name_len;
			}
			return ParseHelloTypes.NoHost;
		}
		#endregion
	}
}
