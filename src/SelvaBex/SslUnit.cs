/*
 * Wraps an OpenSSL SSL object, which it owns and frees on release, together with its input and
 * output BIOs and a socket descriptor. Network bytes are written into the input BIO and plaintext
 * is pulled back out with SSL_read. One lock guards the handle so decrypting, validity checks and
 * release never overlap, and after release every decrypt call reports the session closed.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Threading;

using static System.Console;

#endregion

namespace SelvaBex {
  /// <summary>
  ///   SSL 操作结构体。仅针对 SSL_new 函数创建的内容
  ///   <remarks>
  ///     必须 用 SslHelper类中的 CreateSsl函数创建，或用 CreateNewHandle 替换为新句柄,
  ///     否则未初始化的结构可能会引发异常。
  ///     与 CppStruct.SslUnit 不同的是，其操作方法中封装的是，CppStruct.SslUnit 中所没有
  ///     的操作结构体 ssl 和 bio 方法。
  ///   </remarks>
  /// </summary>
  public sealed partial class SslUnit : SafeHandle {
    #region - Ctors. - 

    public SslUnit(int sckfd, IntPtr ssl, IntPtr rbio, IntPtr wbio)
      : base(IntPtr.Zero, true) {
      _socketFd = sckfd;
      _inBio = rbio;
      _outBio = wbio;
      handle = ssl;
    }
    #endregion

    #region Props.   -
    private IntPtr _inBio;
    private IntPtr _outBio;
    private int _socketFd;
    /// <summary>
    /// Shared by IsInvalid, NetDataToLocalData and ReleaseHandle so the SSL pointer and BIOs are
    /// not cleared while a read is using them.
    /// </summary>
    private readonly object _rwlock = new object();

    /// <summary>获取一个值，该值指示句柄是否无效。</summary>
    /// <returns>如果句柄无效，则为 true；否则为 false。</returns>
    public override bool IsInvalid {
      get {
        lock (_rwlock) {
          return handle == IntPtr.Zero;
        }

      }
    }
    #endregion

    #region - Opearte data method. -

    /// <summary>
    ///    尝试从本地解析数据的缓冲区内读取数据，如果有任何数据可读，将全部可读数据返回，否则返回空值。
    /// </summary>
    public unsafe (byte[] data, bool isClosed) TryReadAtLocalData(int max) {
      if (max < 1)
        return (null, false);

      // A null buffer with size 0 skips the BIO write, so only plaintext already buffered is
      // drained.
      return NetDataToLocalData(null, 0, max);
    }



    /// <summary>
    ///   向本单元的net_rbio 输入一段需要解密并返回给查看的数据。只能在同一个线程中执行该方法
    /// </summary>
    public unsafe (byte[] data, bool isClosed) NetDataToLocalData(byte[] data, int offset, int size, int max_return) {
      // A null array pins to a null pointer; with offset 0 the pointer overload then skips the
      // write.
      fixed (byte* dataPtr = data) return NetDataToLocalData(dataPtr + offset, size, max_return);
    }

    public unsafe (byte[] data, bool isClosed) NetDataToLocalData(byte* data, int size, int max_return) {
      lock (_rwlock) {
        if (handle == IntPtr.Zero)
          return (null, true);

        if (!(data == null || size == 0)) {
          LibSslApis.BIO_clear_retry_flags(_inBio);
          int wd;
          // A short write returns (null, true) at once: no data, and the session is reported
          // closed.
          if ((wd = LibSslApis.BIO_write(_inBio, data, size)) != size) {
            WriteLine("****>>> 重要问题：SsllUnit.NetDataToLocalData中调用 BIO_write 函数返回值与应该写入值不同： 函数返回{0},应写入{1},BIO_should_retry:{2}", wd, size,
              (object) LibSslApis.BIO_should_retry(_inBio));
            return (null, true);
          }
          //强制写入数据，用休眠的方式等待过程结束
          do {
            if (LibSslApis.BIO_flush(_inBio) > 0)
              break;

            Libc.USleep(10000);
            bool shouldRetry;
            WriteLine("在SslUnit.NetDataToLocalData方法中，bio_write调用后再调用bio_slush返回非正数，调用BIO_should_retry返回:{0}",
              shouldRetry = LibSslApis.BIO_should_retry(_inBio));
            if (!shouldRetry) break;
          } while (true);
        }

        //读取解密数据
        var dt_len = max_return; //有最大读取位置


        // Plaintext collects in one buffer of max_return bytes and is trimmed at the end, e.g.
        // max_return 4096 with SSL_read returning 1000 then 500 before both pending counts reach
        // zero gives 1500 bytes.
        var buff = new byte[dt_len];

        var offset = 0;
        var closed = false;
        // Reading stops when neither the input BIO nor the SSL object holds bytes any more, or the
        // output buffer of max_return bytes is full, whichever comes first.
        while ((LibSslApis.BIO_pending(_inBio) > 0 || LibSslApis.SSL_pending(handle) > 0) && dt_len - offset > 0) {
          var rd = 0;

          LibSslApis.BIO_clear_retry_flags(_inBio);
          fixed (byte* buff_ptr = buff)
            rd = LibSslApis.SSL_read(handle, buff_ptr + offset, dt_len - offset);

          if (rd > 0) {
            offset += rd;
            continue;
          }

          // A zero return is treated as end of session: the result is marked closed.
          if (rd == 0) {
            closed = true;
            break;
          }

          var ssl_err = LibSslApis.SSL_get_error(handle, rd);
          var errno = Libc.GetLastError();
          var retry = LibSslApis.BIO_should_retry(_inBio);
          if (ssl_err
              != LibSslApis.SSL_ERROR.SSL_ERROR_WANT_READ
              && ssl_err != LibSslApis.SSL_ERROR.SSL_ERROR_SSL)
            WriteLine(
               "* SslUnit.NetDataToLocalData方法中，RBIO缓冲区中有字节数据，但用SSL_read读了的值是:{0}, SSL_ERROR:{1}, ERRNO:{2}, Retry:{3}",
               rd, ssl_err, errno, retry);

          // Interrupted calls, retryable BIO state and WANT_READ loop back; the while condition
          // then stops once nothing is pending.
          if (errno == Errno.EINTR || retry) continue;

          if (ssl_err == LibSslApis.SSL_ERROR.SSL_ERROR_WANT_READ) continue;

          // Other errors end the loop; only SSL, SYSCALL and ZERO_RETURN mark it closed, so
          // WANT_WRITE returns the bytes read so far with closed false.
          closed = ssl_err == LibSslApis.SSL_ERROR.SSL_ERROR_SSL
                   || ssl_err == LibSslApis.SSL_ERROR.SSL_ERROR_SYSCALL
                   || ssl_err == LibSslApis.SSL_ERROR.SSL_ERROR_ZERO_RETURN;
          break;
        }


        // When nothing was decrypted, data is null and only the isClosed flag carries information.
        if (offset == 0) return (null, closed);

        Array.Resize(ref buff, offset);
        return (buff, closed);
      }
    }

    /// <summary>
    ///  尝试从本端加密的数据到网络传输的数据,如果建议不继续进行读或写操作，此方法将返回空值
    /// </summary>
    /// <returns>尝试从 OUT_BIO 中读取数据，并返回需要通过网络传输的数据。</returns>
    public unsafe (byte[] data, bool isClosed) TryReadAtNetData() {
      var (data, isClosed, size) = LocalDataToNetData(null, 0);
      return (data, isClosed);
    }

    /// <summary>
    ///  向本端输入一段需要加密的数据并，返回需要通过网络传输的数据。
    ///  尽量保证每次只有一个完整的客户端请求，给它一定输入数据，
    /// </summary>
    public unsafe  (byte[] data, bool isClosed, int size) LocalDataToNetData(byte[] data, int offset, int size) {
      fixed (byte* dataPtr = data) return LocalDataToNetData(dataPtr + offset, size);
    }
    #endregion - Wrtie/Read methods. -

    
    #region - Free unmanaged resources methods. -
    protected override bool ReleaseHandle() {
      lock (_rwlock) {
        // Swapping the handle to zero under the lock makes a second release return true without
        // freeing the same pointer again.
        var ssl = Interlocked.Exchange(ref handle, IntPtr.Zero);
        if (ssl == IntPtr.Zero) return true;
        LibSslHelper.CloseSslAndFree(ssl);
        _inBio = IntPtr.Zero;
        _outBio = IntPtr.Zero;
        _socketFd = 0;
      }

      return true;
    }
    #endregion
  }
}
