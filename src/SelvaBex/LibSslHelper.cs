/*
 * Builds OpenSSL server contexts from PEM certificate and key files through P/Invoke wrappers, and
 * picks among them per connection by the SNI host name. CreateCtx configures a context (session id
 * context and generator, certificate, key, protocol options, ECDH curve, ciphers), then records it
 * in a shared name-to-context dictionary and in DefaultCtx. During a handshake OpenSSL calls
 * SSL_ServerName_Cb, which resolves the requested name through FindCtxByServerName, trying the
 * exact name and then wildcards, and moves the connection onto the matching context. The static
 * constructor runs first: it initializes the library and creates the delegates that are handed to
 * native code.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static SelvaBex.LibSslApis;

namespace SelvaBex
{
    /// <summary>
    /// 给linux环境下的Jws内核net模块调用的《ssl助手》，负责SSL库初始化，【SSL库】api代理/CTX管理/SSL处理。 
    /// <para>SSL需要4部分：api代理,CTX,SSL,socket包I/O件。</para>
    /// <para>这里实现前3件。</para>
    /// <para>由于mono和net都无法直接调用openssl的lib库，因此，只能通过dllimport系统的libssl共享库，间接调用ssl了。</para>
    /// </summary>
    [ComVisible(false)]
    public static class LibSslHelper
    {
        /// <summary>
        /// *ctx应用字典，用于缓存已经加载的Ctx。
        /// </summary>
        private static readonly ConcurrentDictionary<string, IntPtr> _ctxByServerName;
        /// <summary>
        /// *默认的CTX：方法CreateCtx的传参serverNames里含有"*"的CTX，否则为第一个创建的CTX。
        /// </summary>
        public static IntPtr DefaultCtx;
        /// <summary>
        /// Matches the shape of OpenSSL's session id generator: the SSL object, the id buffer, and
        /// a pointer to the id length.
        /// </summary>
        private delegate int GenerateSessionIdCallback(IntPtr a, IntPtr b, IntPtr c); 
        /// <summary>
        /// *生成session id的回调，由SSL_CTX_set_generate_session_id注册。
        /// </summary>
        private static readonly GenerateSessionIdCallback _sessionIdCallback;
        /// <summary>
        /// *ssl servername 回调实例。握手时根据客户端请求的servername选择相应的CTX。
        /// </summary>
        private static readonly LibSslApis.DeleServerNameCallback _deleServerNameCallback;
        /// <summary>
        /// ASCII bytes written over the start of every generated session id; the prefix is 17 bytes
        /// long.
        /// </summary>
        private static readonly byte[] _sessionIdPrefix;
        /// <summary>
        /// Both delegates are held in static readonly fields, so they stay reachable for the life
        /// of the process and the function pointers given to native code stay valid. Each library
        /// call is wrapped so that a call that throws still leaves the type usable; any such
        /// failure is silently swallowed.
        /// </summary>
        static LibSslHelper()
        {
            _ctxByServerName = new ConcurrentDictionary<string, IntPtr>();
            DefaultCtx = IntPtr.Zero;
            _sessionIdCallback = Generate_Session_Id;
            _deleServerNameCallback = SSL_ServerName_Cb;
            _sessionIdPrefix = Encoding.ASCII.GetBytes("Jexus-WebServer..");
            try
            {
                LibSslApis.SSL_library_init();
            }
            catch
            {
            }
            try
            {
                LibSslApis.SetCryptoCallbacks();
            }
            catch
            {
            }
        }
        /// <summary>
        /// The call order is fixed: the session id context is set before any session exists, the
        /// key is checked against the certificate only after both are loaded, and the context is
        /// cached only after every setting is applied. It throws for empty or missing files and for
        /// certificate or key errors; other failing steps only write to the console and carry on.
        /// </summary>
        public static IntPtr CreateCtx(string crtFile, string keyFile, string version, string[] serverNames, string ciphers = null)
        {
            if (string.IsNullOrEmpty(crtFile) || string.IsNullOrEmpty(keyFile)) { throw new ArgumentNullException(); }
            if (!File.Exists(crtFile)) throw new Exception("* Can't found certificate file:" + crtFile);
            if (!File.Exists(keyFile)) throw new Exception("* Can't Found certificate private key file: " + keyFile);

            IntPtr method = IntPtr.Zero; IntPtr ctx;
            try
            {
                // If calling the first method factory throws, the second is used instead.
                method = LibSslApis.SSLv23_server_method();
            }
            catch
            {
                method = LibSslApis.TLS_server_method();
            }

            //*创建ssl ctx对象
            ctx = LibSslApis.SSL_CTX_new(method);
            if (ctx == IntPtr.Zero) throw new Exception("Create ssl ctx failure. error:" + GetErrString(ERR_get_error()));

            // The certificate file also serves as the trust location for verification; a failure
            // here is only logged.
            int result = LibSslApis.SSL_CTX_load_verify_locations(ctx, crtFile, null);
            if (result != 1)
            {
                Console.WriteLine("SSL_CTX_load_verify_locations Error.");
                Console.WriteLine("Err: {0}", GetErrString(ERR_get_error()));
            }
            LibSslApis.SSL_CTX_set_verify_depth(ctx, 10); //* 设置用于验证的证书链 的最大长度，如果测试链的长度大于该值将被拒绝接受。服务端和客户端都可用。
            // The id is a fixed 6-character prefix plus the two hash codes as 8-digit hex, so 6 +
            // 8 + 8 = 22 bytes; within one process the same pair of paths gives the same id.
            byte[] session_id = Encoding.ASCII.GetBytes("Jexus-" + crtFile.GetHashCode().ToString("x8") + keyFile.GetHashCode().ToString("x8"));
            unsafe
            {
                // Pinning keeps the array from moving while native code reads it.
                fixed (byte* s = session_id)
                {
                    //*为SSL/TLS的session的标识设置一个上下文，在任何会话被创建之前必须调用此方法，否则基于显式session的重用将失败。
                    result = LibSslApis.SSL_CTX_set_session_id_context(ctx, s, session_id.Length);
                    if (result != 1) Console.WriteLine("LibSslHelper.CreateCtx() Call SSL_CTX_set_session_id_context: return != 1");
                }
            }

            /*取得生成session id的回调函数的函数指针 地址。*/
            IntPtr pGenerate_Session_Id_deleg = Marshal.GetFunctionPointerForDelegate(_sessionIdCallback);
            // The pointer comes from the static delegate field, which keeps the callback alive
            // after this method returns.
            result = LibSslApis.SSL_CTX_set_generate_session_id(ctx, pGenerate_Session_Id_deleg); //注册生成session id的回调。
            if (result != 1) Console.WriteLine("LibSslHelper.CreateCtx() Call SSL_CTX_set_generate_session_id: return != 1");

            //*使用指定文件类型的证书来构造一个证书结构，并将其绑定到SSL对象中。
            result = LibSslApis.SSL_CTX_use_certificate_file(ctx, crtFile, SSL_FILETYPE.SSL_FILETYPE_PEM); //*使用PEM类别证书。
            if (result != 1) { throw new Exception("Use certificate failure."); }

            //*加载与证书相关联的私钥。
            result = LibSslApis.SSL_CTX_use_PrivateKey_file(ctx, keyFile, SSL_FILETYPE.SSL_FILETYPE_PEM);
            if (result != 1)
            {
                ulong ssl_err_code = ERR_get_error();
                throw new Exception(string.Format("Use privateKey file failure: \n--> SSL_CTX_use_privatekey_file() reutrn:{0}, ssl_err_code:{1}, ssl message:{2}", result, ssl_err_code, GetErrString(ssl_err_code)));
            }
            //*检查私钥和公钥证书是否匹配，如果不匹配则返回0，匹配则返回1。
            result = LibSslApis.SSL_CTX_check_private_key(ctx);
            if (result != 1) throw new Exception("* Failed to check the certificate private key.");

            //*ssl servername 回调实例。握手时根据servername选择CTX。
            LibSslApis.SSL_CTX_set_tlsext_servername_callback(ctx, _deleServerNameCallback);

            //*设置协议。
            SetCtxProtocol(ctx, version);

            /*设置新的Diffie-Hellman(ECDH）握手时使用的临时椭圆曲线密钥，用于提供前向加密性。 ECDH 参数生成速度快，不需要特别长的时间，所以可以即时生成，或为每个客户端生成一个。 */
            IntPtr key = LibSslApis.EC_KEY_new_by_curve_name(415); //* NID_X9_62_prime256v1
            // A missing curve key is only logged; the context is still returned, without a
            // temporary ECDH key set here.
            if (key == IntPtr.Zero)
            {
                Console.WriteLine("DEBUG：SslApis.CreateCtx: Call EC_KEY_new_by_curve_name return NULL.");
            }
            else
            {
                 LibSslApis.SSL_CTX_set_tmp_ecdh(ctx, key);
            }

            //*设置密码。
            SetCtxCipher(ctx, ciphers);

            //*将这个ctx添加到缓存中。
            if (serverNames != null && serverNames.Length > 0)
            {
                // Each non-empty name maps to this context; a name already used by an earlier
                // context is overwritten.
                foreach (string name in serverNames)
                {
                    if (string.IsNullOrEmpty(name)) { continue; }
                    _ctxByServerName[name] = ctx;

                    // A "*" entry makes this context the default even when a default exists;
                    // otherwise only the first name ever registered sets it. Example: context A
                    // for {"a.com"} followed by B for {"*"} leaves DefaultCtx as B; if B is for
                    // {"b.com"}, it stays A.
                    if (name == "*" || DefaultCtx == IntPtr.Zero) DefaultCtx = ctx;
                }
            }
            // Covers a null serverNames or one with only empty names, so the first context created
            // always becomes the default.
            if (DefaultCtx == IntPtr.Zero) DefaultCtx = ctx;

            return ctx;
        }

        //* 参数1：ssl对象；参数2：id，底层生成的ssl session id；参数3：id_len，底层生成的ssl session id的长度。
        //*如果用户没有调用这个方法那么底层SSL_SESSION会随机产生一个session id，作为session的标识。
        private static int Generate_Session_Id(IntPtr ssl, IntPtr id, IntPtr id_len)
        {
            // Fills the buffer OpenSSL supplies with random bytes, overwrites its head with the
            // fixed prefix, and retries while the id matches a stored session, for at most 10
            // attempts. With a 32-byte length the id is 17 prefix bytes followed by 15 random
            // bytes. Returns 1 on success, and 0 when random generation fails or all 10 attempts
            // collide.
            unsafe
            {
                uint* p_id_len = (uint*)id_len;//*注：x64指针占8个字节，uint占4个字节。
                uint msg_verify_count = 0;
                int prefix_length = _sessionIdPrefix.Length;
                do
                {
                    //*生成随机字符串，用openssl的rand生成算法。
                    if (LibSslApis.RAND_bytes((byte*)id, (int)*p_id_len) <= 0) return 0;
                    //*用固定前缀覆盖随机id的开头部分。
                    Marshal.Copy(_sessionIdPrefix, 0, id, _sessionIdPrefix.Length < *p_id_len ? _sessionIdPrefix.Length : (int)*p_id_len);
                } while (LibSslApis.SSL_has_matching_session_id(ssl, (byte*)id, *p_id_len) == 1 && ++msg_verify_count < 10); //* id已存在时重新生成。
                // The counter reaches 10 only when the tenth attempt also matched; a loop that
                // ends on a unique id leaves it at 9 or less.
                if (msg_verify_count >= 10) return 0;
                return 1;
            }
        }

        /// <summary>
        /// *根据version字符串设置允许的协议版本。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="version"></param>
        private static void SetCtxProtocol(IntPtr ctx, string version)
        {
            // Each listed version stays allowed: listing it sets its flag, and a NO_ bit is added
            // below only for flags left false. A null or empty version means TLS 1.2 only: options
            // becomes 0x02000000 | 0x04000000 | 0x10000000 = 0x16000000.
            if (string.IsNullOrEmpty(version)) version = "TLSv1.2";
            string[] versionList;
            // With a space in the list, spaces and commas both separate, so a list such as
            // "tls1.1, tls1.2" splits into "tls1.1" and "tls1.2".
            if (version.IndexOf(" ") != -1)
            {
                versionList = version.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else if (version.IndexOf(",") != -1)
            {
                versionList = version.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                versionList = new string[1] { version };
            }
            bool option_noSSLv3 = false;
            bool option_noTLSv1 = false;
            bool option_noTLSv1_1 = false;
            bool option_noTLSv1_2 = false;
            foreach (string str in versionList)
            {
                switch (str.ToLower())
                {
                    case "ssl3":  //* https://datatracker.ietf.org/doc/html/rfc7568
                    case "sslv3":
                        option_noSSLv3 = true; //* 默认是关闭SSLV3的。
                        break;
                    // "sslv23" leaves TLS 1.0, 1.1 and 1.2 allowed, but not SSLv3 unless "ssl3" is
                    // also listed.
                    case "sslv23":
                        option_noTLSv1 = true;
                        option_noTLSv1_1 = true;
                        option_noTLSv1_2 = true;
                        break;
                    case "tls1":
                    case "tls1.0":
                    case "tls1_0":
                    case "tlsv1":
                    case "tlsv1.0":
                    case "tlsv1_0":  //* https://datatracker.ietf.org/doc/html/rfc8996
                        option_noTLSv1 = true;
                        break;
                    case "tls1.1":
                    case "tls1_1":
                    case "tlsv1_1":
                    case "tlsv1.1":
                        option_noTLSv1_1 = true;
                        break;
                    case "tls1.2":
                    case "tls1_2":
                    case "tlsv1_2":
                    case "tlsv1.2":
                        option_noTLSv1_2 = true;
                        break;
                    // Any unrecognised entry counts as a request for TLS 1.2, so an entry such as
                    // "tls1.3" or a typo leaves TLS 1.2 allowed.
                    default:
                        if (!option_noTLSv1_2) option_noTLSv1_2 = true;
                        break;
                }
            }
            uint options = 0;
            if (option_noSSLv3 == false) options |= 0x02000000U;   //* SSL_OP_NO_SSLv3。
            if (option_noTLSv1 == false) options |= 0x04000000U;   //* SSL_OP_NO_TLSv1。
            if (option_noTLSv1_1 == false) options |= 0x10000000U; //* SSL_OP_NO_TLSv1_1。
            if (option_noTLSv1_2 == false) options |= 0x08000000U; //* SSL_OP_NO_TLSv1_2。
            // Reached only when all four versions were listed, e.g. "ssl3 tls1 tls1.1 tls1.2";
            // SSLv3 and TLS 1.0 are still switched off then.
            if (options == 0) options |= 0x6000000U; //*SSL_OP_NO_SSLv3+SSL_OP_NO_TLSv1

            if (ctx != IntPtr.Zero)
            {
                // This bit is set on every context before the protocol bits, whatever version
                // says.
                LibSslApis.SSL_CTX_set_options(ctx, 0x40000000U); ; //*注： 旧版本的本方法返回void，而新版本返回值为： long curOption。
                if (options != 0)
                {
                    //*设置协议选项
                    uint result = LibSslApis.SSL_CTX_set_options(ctx, options);
                    // A zero return is only logged; the context keeps whatever options it already
                    // had.
                    if (result == 0)
                    {
                        Console.WriteLine("LibSslHelper.SetCtxProtocol调用SSL_CTX_set_options设置版本，返回{0},参数是{1}", result.ToString("X8"), options.ToString("X8"));
                    }
                }
            }
        }
        /// <summary>
        /// 配置cipher，如果配置了该cipher，当client端用不支持的cipher时，会握手失败。
        /// </summary>
        /// <param name="ctx">ssl ctx</param>
        /// <param name="ciphers">ssl密码字符串</param>
        private static void SetCtxCipher(IntPtr ctx, string ciphers)
        {
            // With no cipher string, the library's default list stays in place and server
            // preference is not turned on.
            if (string.IsNullOrEmpty(ciphers) || IntPtr.Zero == ctx) return;

            int result = LibSslApis.SSL_CTX_set_cipher_list(ctx, ciphers);
            if (result != 1)
            {
                string err = GetErrString(ERR_get_error());
                Console.WriteLine("LibSslHelper.SetCtxCipher调用SSL_CTX_set_cipher_list失败，返回值是{0}，提示是：{1}", result, err);
            }
            // Set even when the list was rejected, so the server's own order is preferred in
            // either case.
            LibSslApis.SSL_CTX_set_options(ctx, 0x400000); // SSL_OP_CIPHER_SERVER_PREFERENCE
        }
        /// <summary>
        /// 根据host name查找SSL CTX。
        /// </summary>
        /// <param name="host_name">域名，不能包含【端口号】。</param>
        /// <returns>【可能为空】返回Ctx。</returns>
        public static IntPtr FindCtxByServerName(string host_name)
        {
            // Lookup order for "a.b.example.com" is the exact name, then "*.b.example.com", then
            // "*.example.com". The last two labels are never replaced, so "example.com" is matched
            // only exactly, and a single-label name returns zero. When nothing matches, it returns
            // IntPtr.Zero, not DefaultCtx.
            if (string.IsNullOrEmpty(host_name)) return IntPtr.Zero;
            string[] parts = host_name.Split(new char[] { '.' });
            if (parts.Length < 2) return IntPtr.Zero;
            IntPtr ctx;
            if (_ctxByServerName.TryGetValue(host_name, out ctx)) return ctx;

            if (parts.Length == 2) return IntPtr.Zero;

            for (int i = 0; i < parts.Length - 2; i++)
            {
                // Overwriting parts[i] in place does no harm, because the join starts at i and
                // drops the labels before it.
                parts[i] = "*";
                string name = string.Join(".", parts, i, parts.Length - i);
                if (_ctxByServerName.TryGetValue(name, out ctx)) return ctx;
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// *Server Name Indication(SNI)回调：握手阶段从SSL Client Hello中读取servername，
        /// *据此在CTX缓存中查找匹配的CTX，并切换到该CTX，以便多个虚拟站点使用各自的证书。
        /// </summary>
        /// <param name="ssl">ssl object.</param>
        /// <param name="int_ad">alert信息</param>
        /// <param name="arg">ssl ctx. 这里没用着。</param>
        /// <returns></returns>
        private static SSL_TLSEXT_ERR SSL_ServerName_Cb(IntPtr ssl, IntPtr int_ad, IntPtr arg)
        {
            // The return codes steer the handshake: a fatal alert for a null SSL or a failed name
            // read, OK with the current context kept when the client sent no name, and NOACK when
            // no context matches.
            if (ssl == IntPtr.Zero) return SSL_TLSEXT_ERR.SSL_TLSEXT_ERR_ALERT_FATAL;
            string servername;
            try
            {
                servername = GetServerName(ssl); //*取得servername
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("* LibSslHelper.SSL_ServerName_Cb: Error Call GetServerName():\n{0}", ex.Message);
                return SSL_TLSEXT_ERR.SSL_TLSEXT_ERR_ALERT_FATAL;
            }
            if (string.IsNullOrEmpty(servername)) return SSL_TLSEXT_ERR.SSL_TLSEXT_ERR_OK;
            //*从ctx字典中查找对应的 SSL_CTX。
            IntPtr ctx = FindCtxByServerName(servername);
            if (ctx == IntPtr.Zero) return SSL_TLSEXT_ERR.SSL_TLSEXT_ERR_NOACK;

            //*以防servername与ctx不匹配。
            if (ctx != LibSslApis.SSL_get_SSL_CTX(ssl))
            {
                // Switching the context swaps the certificate and key; the verify settings and
                // options are copied by hand afterward, so the connection follows the new
                // context's settings as well.
                LibSslApis.SSL_set_SSL_CTX(ssl, ctx);
                LibSslApis.SSL_set_verify(ssl, LibSslApis.SSL_CTX_get_verify_mode(ctx), LibSslApis.SSL_CTX_get_verify_callback(ctx));
                LibSslApis.SSL_set_verify_depth(ssl, 10);
                unsafe
                {
                    // Clearing every bit first makes the connection's options equal to the
                    // context's, instead of a union of the old and new.
                    LibSslApis.SSL_clear_options(ssl, 0xffffffff);
                    LibSslApis.SSL_set_options(ssl, LibSslApis.SSL_CTX_get_options(ctx));
                }
            }
            return SSL_TLSEXT_ERR.SSL_TLSEXT_ERR_OK;
        }

        //*这个方法取得客户端请求的servername。
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetServerName(IntPtr ssl)
        {
            // Returns null when the client hello carried no server name; the string is read as
            // ANSI from OpenSSL-owned memory.
            IntPtr p = LibSslApis.SSL_get_servername(ssl, 0); //*0为host name类型。
            if (p == IntPtr.Zero) return null;
            return Marshal.PtrToStringAnsi(p);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FreeCtx(IntPtr ctx)
        {
            // A zero handle is ignored; after this call the caller must not use or free ctx again.
            if (ctx == IntPtr.Zero) return;
            LibSslApis.SSL_CTX_free(ctx);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CloseSslAndFree(IntPtr ssl)
        {
            // A zero handle is ignored; after this call the caller must not use or free ssl again.
            if (ssl == IntPtr.Zero) return;
            LibSslApis.SSL_free(ssl);
        }
        //*取得ssl处理手动流程中 出现的error字符串。
        internal static unsafe string GetErrString(ulong err)
        {
            // The 2048-byte buffer lives on the stack; ERR_error_string_n writes at most that many
            // bytes, including the terminator, so the string read back is always terminated.
            Byte* buf = stackalloc Byte[2048];
            LibSslApis.ERR_error_string_n(err, buf, 2048);
            return Marshal.PtrToStringAnsi((IntPtr)buf);
        }
    }
}
