/*
 * Declares P/Invoke bindings to the OpenSSL ssl library, plus a few helpers that rebuild library
 * macros from the exported control functions. A server creates a method table and context, loads
 * certificates and keys, and picks ciphers and verify settings. It then creates one SSL handle per
 * connection, tied either to a socket descriptor or to a pair of memory BIOs. Data moves through
 * SSL_read and SSL_write or through BIO_write and BIO_read on those BIOs, and SSL_get_error
 * classifies each result. The enums and constants carry the library's own numeric values so they
 * cross the interop boundary unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace SelvaBex
{
    public static class LibSslApis
    {

        /**************************************************************************
         * ەொԑࣹ
         *************************************************************************/

        #region ηࣹ

        private const string LibsslSo = "libssl";

        /// <summary>
        /// Bit flags that combine by OR into the verify_mode argument of SSL_CTX_set_verify or
        /// SSL_set_verify, e.g. PEER | FAIL_IF_NO_PEER_CERT gives 0x03.
        /// </summary>
        const int SSL_VERIFY_NONE = 0x00;
        const int SSL_VERIFY_PEER = 0x01;
        const int SSL_VERIFY_FAIL_IF_NO_PEER_CERT = 0x02;
        const int SSL_VERIFY_CLIENT_ONCE = 0x04;

        internal const int RSA_F4 = 65537; //0x10001L
        /// <summary>
        /// Curve identifiers meant for EC_KEY_new_by_curve_name; the key it returns can be handed
        /// to SSL_CTX_set_tmp_ecdh.
        /// </summary>
        public const int NID_secp521r1 = 716;

        public const int NID_X9_62_prime256v1 = 415;//P-256

        #endregion ηࣹ

        #region ۿߣ

        /// <summary>
        /// Command codes for SSL_CTX_Ctrl and SSL_ctrl used by the options helpers: OPTIONS ORs
        /// larg into the current mask and returns the new mask, CLEAR_OPTIONS removes larg's bits.
        /// </summary>
        const int SSL_CTRL_OPTIONS = 32;
        const int SSL_CTRL_CLEAR_OPTIONS = 77;

        #endregion ۿߣ

        #region enumߣ

        /// <summary>
        /// Encoding passed to the use_certificate_file and use_PrivateKey_file bindings; the values
        /// match the library's, so the enum is marshaled as a plain int.
        /// </summary>
        public enum SSL_FILETYPE
        {
            SSL_FILETYPE_PEM = 1,
            SSL_FILETYPE_ASN1 = 2,
            SSL_FILETYPE_HARDWARE = 4
        }

        /// <summary>
        /// Result of SSL_get_error, declared as the binding's return type so the native int
        /// converts straight into this enum.
        /// </summary>
        public enum SSL_ERROR
        {
            SSL_ERROR_NONE = 0,
            SSL_ERROR_SSL = 1,
            SSL_ERROR_WANT_READ = 2,
            SSL_ERROR_WANT_WRITE = 3,
            SSL_ERROR_WANT_X509_LOOKUP = 4,
            SSL_ERROR_SYSCALL = 5, /* look at error stack/return * value/errno */
            SSL_ERROR_ZERO_RETURN = 6,
            SSL_ERROR_WANT_CONNECT = 7,
            SSL_ERROR_WANT_ACCEPT = 8
        }

        /// <summary>
        /// Return type of SSL_want, reporting what the connection is waiting on.
        /// </summary>
        public enum SSL_WANT_STAT
        {
            SSL_NOTHING=1,
            SSL_WRITING=2,
            SSL_READING=3,
            SSL_X509_LOOKUP=4
        }


        /// <summary>
        /// Value a server-name callback returns to tell the library whether to continue or send an
        /// alert.
        /// </summary>
        internal enum SSL_TLSEXT_ERR
        {
            SSL_TLSEXT_ERR_OK = 0,
            SSL_TLSEXT_ERR_ALERT_WARNING = 1,
            SSL_TLSEXT_ERR_ALERT_FATAL = 2,
            SSL_TLSEXT_ERR_NOACK = 3
        }


        #endregion enumߣ

        #region ݸࣹ

        /// <summary>
        /// The loader resolves the bare name "libssl" using the platform's prefixes and suffixes,
        /// and SetLastError makes the marshaler save errno after each call for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_set_cipher_list(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)]
                                      string ciphers);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_set_cipher_list(IntPtr ssl, [MarshalAs(UnmanagedType.LPStr)]
                                      string ciphers);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr EC_KEY_new_by_curve_name(int nidkey);
        

        /// <summary>
        /// With opts 0 and no settings object, the library runs its default initialization;
        /// SSL_library_init below wraps this call.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void OPENSSL_init_ssl(Int64 opts, IntPtr settings);

        /// <summary>
        /// Method tables belong to the library and are never freed; pass one to SSL_CTX_new.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr TLS_server_method(); //IntPtr *

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr TLSv1_server_method(); //IntPtr *

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr TLSv1_1_server_method(); // IntPtr *

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr TLSv1_2_server_method(); //IntPtr *

        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero context must be released with SSL_CTX_free
        /// once every SSL made from it is freed.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr SSL_CTX_new(IntPtr method);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_CTX_free(IntPtr ctx);

        /// <summary>
        /// Takes the mask as uint, while the ctrl-based helpers below pass a long through
        /// SSL_CTX_Ctrl or SSL_ctrl.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern uint SSL_CTX_set_options(IntPtr ctx, uint op);

        /// <summary>
        /// Pointer overload: the caller passes a pinned, null-terminated byte path instead of
        /// letting the marshaler convert a string.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_CTX_use_certificate_file(IntPtr ctx, void* crtfile, SSL_FILETYPE type);

        /// <summary>
        /// The string overload is marshaled as an ANSI null-terminated copy for the call.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_use_certificate_file(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)]
                                   string crtfile, SSL_FILETYPE type);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_use_PrivateKey_file(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)]
                                   string keyfile, SSL_FILETYPE type);

        /// <summary>
        /// Either location may be null when only a file or only a directory is supplied; the
        /// library returns 1 on success.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_load_verify_locations(IntPtr ctx, [In][MarshalAs(UnmanagedType.LPStr)]string ca_file, [In][MarshalAs(UnmanagedType.LPStr)]string ca_dir);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_CTX_set_verify_depth(IntPtr ctx, int n);
        /// <summary>
        /// Pass IntPtr.Zero as callback to keep the library's built-in verification under the given
        /// mode.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_CTX_set_verify(IntPtr ctx, int verify_mode, IntPtr callback);

        /// <summary>
        /// Returns 1 only when the loaded private key matches the loaded certificate, so call it
        /// after both file loads.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_check_private_key(IntPtr ctx);

        /// <summary>
        /// The session buffer must stay pinned for the call, and size gives its byte length.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_CTX_set_session_id_context(IntPtr ctx, [In] byte* session, int size);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_CTX_set_generate_session_id(IntPtr ctx, IntPtr cb);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_set_generate_session_id(IntPtr ssl, IntPtr cb);

        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_has_matching_session_id(IntPtr ssl, byte* id, uint id_len);

        /// <summary>
        /// Fills num bytes at buf from the library's random generator and returns 1 on success.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int RAND_bytes(byte* buf, int num);

        /// <summary>
        /// The new SSL handle copies the context's settings at creation; it must be released with
        /// SSL_free.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr SSL_new(IntPtr ctx);
        
        /// <summary>
        /// Binds the handle to a socket descriptor; this is the alternative to attaching memory
        /// BIOs with SSL_set_bio.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_set_fd(IntPtr ssl, int fd);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_get_fd(IntPtr ssl);

        /// <summary>
        /// Returns 1 when the handshake completes; for 0 or a negative value, pass that value to
        /// SSL_get_error to learn whether to retry.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_accept(IntPtr ssl);
        
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_connect(IntPtr ssl);
        
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_shutdown(IntPtr ssl);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_free(IntPtr ssl);

        /// <summary>
        /// Like SSL_read, but the decrypted bytes stay buffered for the next read.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_peek(IntPtr ssl, byte* buf, int len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_read(IntPtr ssl, byte* buf, int len);

        /// <summary>
        /// Bytes already decrypted and buffered in the handle, readable without further input.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_pending(IntPtr ssl);
        
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int SSL_write(IntPtr ssl, [In] byte* buf, int len);

        [DllImport(LibsslSo, SetLastError = true)]
        public static extern SSL_WANT_STAT SSL_want(IntPtr ssl);

        /// <summary>
        /// Call it on the same thread, straight after the failing call and with that call's return
        /// value, since it also looks at the thread's error queue.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern SSL_ERROR SSL_get_error(IntPtr ssl, int ret);

        [DllImport(LibsslSo, SetLastError = true)]
        static extern void ERR_print_errors_fp(int fd);

        /// <summary>
        /// ERR_get_error removes the oldest entry from the thread's queue, while ERR_peek_error
        /// leaves it in place.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern UInt64 ERR_get_error();

        [DllImport(LibsslSo, SetLastError = true)]
        static extern UInt64 ERR_peek_error();

        [DllImport(LibsslSo, SetLastError = true)]
        unsafe static extern void* ERR_error_string(UInt64 e, byte* buf);

        /// <summary>
        /// Writes at most bufsize bytes, terminator included, into buf, so a short buffer truncates
        /// the text.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern void ERR_error_string_n(UInt64 e, byte* buf, int bufsize);

        /// <summary>
        /// Clearing the queue before an operation makes SSL_get_error reflect only that operation.
        /// </summary>
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void ERR_clear_error();

        /// <summary>
        /// EntryPoint keeps the native symbol while giving the C# method a different name.
        /// </summary>
        [DllImport(LibsslSo, EntryPoint = "SSL_CTX_callback_ctrl", SetLastError = true)]
        internal static extern int SSL_CTX_CallBack_Ctrl(IntPtr ctx, int ctrCode, IntPtr cbFunc);

        [DllImport(LibsslSo, EntryPoint = "SSL_CTX_ctrl", SetLastError = true)]
        internal static extern Int64 SSL_CTX_Ctrl(IntPtr ctx, int cmd, [In]Int64 larg, IntPtr parg);

        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern Int64 SSL_ctrl(IntPtr ssl, int cmd, [In]Int64 larg, IntPtr parg);

        /// <summary>
        /// Swaps the context on a live handle, e.g. from a server-name callback that picks a
        /// certificate per host name.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern IntPtr SSL_set_SSL_CTX(IntPtr ssl, IntPtr ctx);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern IntPtr SSL_get_SSL_CTX(IntPtr ssl);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern void SSL_set_verify(IntPtr ssl, int mode, IntPtr callback);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern IntPtr SSL_CTX_get_verify_callback(IntPtr ctx);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern Int32 SSL_CTX_get_verify_mode(IntPtr ctx);

        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern void SSL_set_verify_depth(IntPtr ssl, int depth);

        /// <summary>
        /// Returns a pointer to the name the client sent, or IntPtr.Zero when none was sent.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern IntPtr SSL_get_servername(IntPtr ssl, int tlsextType);

        /// <summary>
        /// The default bool marshaling reads a 4-byte int, matching the C int result.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern bool SSL_is_init_finished(IntPtr ssl);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_clear(IntPtr ssl);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        static extern IntPtr SSL_get_version(IntPtr ssl);

        #endregion ݸࣹ

        #region BIODataߣ

        /// <summary>
        /// BIO_new(BIO_s_mem()) creates a memory buffer that can be attached to an SSL handle in
        /// place of a socket.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr BIO_new(IntPtr bio_method_type);
        
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr BIO_s_mem();

        /// <summary>
        /// Two overloads of one native function: the IntPtr form keeps full pointer width, and the
        /// int form is the one the helper wrappers below call.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        static extern IntPtr BIO_ctrl(IntPtr bio, int cmd, IntPtr larg, IntPtr parg);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        static extern int BIO_ctrl(IntPtr bio, int cmd, int larg, IntPtr parg);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_set_accept_state(IntPtr ssl);

        /// <summary>
        /// After this call the SSL handle owns both BIOs, and SSL_free releases them with it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void SSL_set_bio(IntPtr ssl, IntPtr rbio, IntPtr wbio);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr SSL_get_rbio(IntPtr ssl);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern IntPtr SSL_get_wbio(IntPtr ssl);

        /// <summary>
        /// With memory BIOs, BIO_write feeds ciphertext from the network into rbio, and BIO_read
        /// drains the ciphertext the library produced in wbio for sending.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int BIO_write(IntPtr rbio, byte* buff, int size);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        unsafe public static extern int BIO_read(IntPtr wbio, byte* buff, int size);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void BIO_set_flags(IntPtr bio, BIO_FLAGS flags);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern void BIO_clear_flags(IntPtr bio, BIO_FLAGS flags);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern BIO_FLAGS BIO_test_flags(IntPtr bio, BIO_FLAGS flags);

        /// <summary>
        /// Works in either role once SSL_set_accept_state or a connect state is set; retry on
        /// WANT_READ after feeding more input.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        public static extern int SSL_do_handshake(IntPtr ssl);

        /// <summary>
        /// BIO_free returns a status, BIO_vfree drops it, and BIO_free_all also frees every BIO
        /// chained after this one.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern int BIO_free(IntPtr bio);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern void BIO_vfree(IntPtr bio);

        [SuppressUnmanagedCodeSecurity]
        [DllImport(LibsslSo, SetLastError = true)]
        internal static extern void BIO_free_all(IntPtr bio);

        /// <summary>
        /// Values match the library's flag bits; RWS is 0x01 | 0x02 | 0x04 = 0x07.
        /// </summary>
        public enum BIO_FLAGS
        {
            READ = 0x01,
            WRITE = 0x02,
            IO_SPECIAL = 0x04,
            RWS = (READ | WRITE | IO_SPECIAL),
            SHOULD_RETRY = 0x08
        }
        #endregion BIODataߣ



        #region ߣ

        /// <summary>
        /// Native code keeps only the function pointer made from these delegates, so the caller
        /// must keep each delegate instance referenced for as long as the library may call it.
        /// </summary>
        internal delegate SSL_TLSEXT_ERR DeleServerNameCallback(IntPtr a, IntPtr b, IntPtr c);

        internal delegate int DeleSslVerifyCallback(int ok, IntPtr x509_store_ctx);
        /// <summary>
        /// Maps each known SSL_ERROR to its constant name for logs; the X509 lookup case is spelled
        /// with a lowercase x.
        /// </summary>
        public static string SslErrorName(SSL_ERROR e)
        {
            switch (e)
            {
                case SSL_ERROR.SSL_ERROR_ZERO_RETURN:
                    return "SSL_ERROR_ZERO_RETURN";
                case SSL_ERROR.SSL_ERROR_WANT_X509_LOOKUP:
                    return "SSL_ERROR_WANT_x509_LOOKUP";
                case SSL_ERROR.SSL_ERROR_WANT_WRITE:
                    return "SSL_ERROR_WANT_WRITE";
                case SSL_ERROR.SSL_ERROR_WANT_READ:
                    return "SSL_ERROR_WANT_READ";
                case SSL_ERROR.SSL_ERROR_WANT_CONNECT:
                    return "SSL_ERROR_WANT_CONNECT";
                case SSL_ERROR.SSL_ERROR_WANT_ACCEPT:
                    return "SSL_ERROR_WANT_ACCEPT";
                case SSL_ERROR.SSL_ERROR_SYSCALL:
                    return "SSL_ERROR_SYSCALL";
                case SSL_ERROR.SSL_ERROR_SSL:
                    return "SSL_ERROR_SSL";
                case SSL_ERROR.SSL_ERROR_NONE:
                    return "SSL_ERROR_NONE";
                default:
                    // Values outside the enum come back as their decimal text, e.g. (SSL_ERROR)9
                    // gives "9".
                    return ((int)e).ToString();
            }
        }
        #endregion

        /**************************************************************************
         * ηࣹ
         *************************************************************************/

        public static bool SSL_IS_LOW
        {
            get { return false; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_CTX_set_tmp_ecdh(IntPtr ctx, IntPtr eckey)
        {
            // Sends control command 4 with the EC key pointer in parg and 0 in larg, and returns
            // the library's result unchanged.
            return SSL_CTX_Ctrl(ctx, 4, 0, eckey);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SSL_library_init() => OPENSSL_init_ssl(0, IntPtr.Zero);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IntPtr SSLv23_server_method() => TLS_server_method();  //<=>SSLv23_method()

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_set_options(IntPtr ssl, long op)
        {
            // The library ORs op into the existing mask instead of replacing it; use
            // SSL_clear_options to drop bits.
            return SSL_ctrl(ssl, SSL_CTRL_OPTIONS, op, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_CTX_get_options(IntPtr ctx)
        {
            // Reads the mask by asking to OR in 0, which changes nothing and returns the current
            // options.
            return SSL_CTX_Ctrl(ctx, SSL_CTRL_OPTIONS, 0, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_get_options(IntPtr ssl)
        {
            return SSL_ctrl(ssl, SSL_CTRL_OPTIONS, 0, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_CTX_clear_options(IntPtr ctx, long op)
        {
            // Removes op's bits from the context mask and returns what is left, e.g. a mask of
            // 0x30 cleared with 0x10 leaves 0x20.
            return SSL_CTX_Ctrl(ctx, SSL_CTRL_CLEAR_OPTIONS, op, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long SSL_clear_options(IntPtr ssl, long op)
        {
            return SSL_ctrl(ssl, SSL_CTRL_CLEAR_OPTIONS, op, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int SSL_CTX_set_tlsext_servername_callback(IntPtr ctx, DeleServerNameCallback cb)
        {
            // Registers the callback through callback control code 53; only the function pointer
            // reaches native code, so keep cb referenced.
            return SSL_CTX_CallBack_Ctrl(ctx, 53, Marshal.GetFunctionPointerForDelegate<DeleServerNameCallback>(cb));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int SSL_CTX_set_tlsext_servername_arg(IntPtr ctx, IntPtr arg)
        {
            // Passes arg through parg under control code 54 and truncates the long result to int.
            return (int)SSL_CTX_Ctrl(ctx, 54, 0, arg);
        }

        internal static void SSL_set_verify(IntPtr ssl, int mode, DeleSslVerifyCallback callback)
        {
            // Converts the managed callback to a native pointer for the IntPtr overload, which
            // carries the same lifetime rule as the server-name delegate.
            IntPtr ptr = Marshal.GetFunctionPointerForDelegate<DeleSslVerifyCallback>(callback);
            SSL_set_verify(ssl, mode, ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static  int BIO_set_mem_eof_return(IntPtr bio, int value)
        {
            // Control code 130 sets what BIO_read returns when the memory buffer is empty, e.g. -1
            // so that reads on an empty buffer show as retryable rather than as end of file.
            return BIO_ctrl(bio, 130, value, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int BIO_pending(IntPtr bio)
        {
            if (IntPtr.Zero == bio) new Exception(string.Format("LibSslApis.BIO_pending(): bio is IntPtr.Zero"));
            // Control code 10 returns the count of bytes waiting to be read from the BIO.
            return BIO_ctrl(bio, 10, 0, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int BIO_flush(IntPtr bio)
        {
            if (IntPtr.Zero == bio) new Exception(string.Format("LibSslApis.BIO_flush(): bio is IntPtr.Zero"));
            // Control code 11 flushes the BIO and returns the library's status.
            return BIO_ctrl(bio, 11, 0, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static BIO_FLAGS BIO_get_retry_flags(IntPtr bio)
        {
            // The mask is 0x07 | 0x08 = 0x0F, so a BIO with READ and SHOULD_RETRY set returns
            // 0x09.
            return BIO_test_flags(bio, (BIO_FLAGS.RWS | BIO_FLAGS.SHOULD_RETRY));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void BIO_clear_retry_flags(IntPtr bio)
        {
            BIO_clear_flags(bio, (BIO_FLAGS.RWS | BIO_FLAGS.SHOULD_RETRY));
        }

        public static bool BIO_should_retry(IntPtr bio)
        {
            // BIO_test_flags returns only the bits inside the mask, so the result is 0x08 or 0 and
            // equality means the retry bit is set.
            return (BIO_test_flags(bio, BIO_FLAGS.SHOULD_RETRY) == BIO_FLAGS.SHOULD_RETRY);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void BIO_set_retry_read(IntPtr bio)
        {
            // Sets 0x01 | 0x08 = 0x09, marking the BIO as waiting for input and retryable.
            BIO_set_flags(bio, BIO_FLAGS.READ | BIO_FLAGS.SHOULD_RETRY);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void BIO_set_retry_write(IntPtr bio)
        {
            // Sets 0x02 | 0x08 = 0x0A, marking the BIO as waiting to write and retryable.
            BIO_set_flags(bio, BIO_FLAGS.WRITE | BIO_FLAGS.SHOULD_RETRY);
        }

       
        public static void SetCryptoCallbacks()
        {
            
        }

       
    }
}
