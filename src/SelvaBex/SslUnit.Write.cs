using System;

namespace SelvaBex
{
    public sealed partial class SslUnit
    {
        /// <summary>
        /// Encrypts size bytes (none when data is null) and returns what the output BIO holds for
        /// the network; the flag is true when the session failed or is closed.
        /// </summary>
        public unsafe (byte[] data, bool isClosed, int size) LocalDataToNetData(byte* data, int size)
        {
            lock (_rwlock)
            {
                if (handle == IntPtr.Zero)
                    return (null, true, 0);
                bool failed = false;
                int done = 0;
                while (data != null && done < size)
                {
                    int wr = LibSslApis.SSL_write(handle, data + done, size - done);
                    if (wr > 0) { done += wr; continue; }
                    var ssl_err = LibSslApis.SSL_get_error(handle, wr);
                    failed = ssl_err != LibSslApis.SSL_ERROR.SSL_ERROR_WANT_READ && ssl_err != LibSslApis.SSL_ERROR.SSL_ERROR_WANT_WRITE;
                    break;
                }
                int pending = LibSslApis.BIO_pending(_outBio);
                if (pending < 1)
                    return (null, failed, 0);
                byte[] buff = new byte[pending];
                int rd;
                fixed (byte* p = buff)
                    rd = LibSslApis.BIO_read(_outBio, p, pending);
                if (rd < 1)
                    return (null, failed, 0);
                if (rd < pending) Array.Resize(ref buff, rd);
                return (buff, failed, rd);
            }
        }
    }
}
