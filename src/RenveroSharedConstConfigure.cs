/*
 * Collects compile-time constants shared across the program. These are identity strings,
 * file-system and socket locations, environment variable names and HTTP limits. It also defines
 * small types describing listeners, process notifications and log record kinds.
 */
using System;

//
// renvero ng shared const configure
//
internal sealed class RenveroSharedConstConfigure
{
    //----------------------------------------//
    public const string RenveroWebServerTitle = "Jexus";
    public const string RenveroWebServerVersion = "7.0.22.1226";

    // 如果是免费版,IS_FREE_VERSION应该设为true
    //否则设为false,既是商户版 
    public const bool IS_FREE_VERSION = false;

    public const string AuthorizationMessage = @"";
    
    //----------------------------------------//
    public const string RenveroAspNetTempDirTopBase = "/tmp/renvero-asp-temp";
    public const string RENVERO_ASPWORK_SCK_PATH = "/tmp/peltevex";

    //需保证的不变量,和iisnode一样（但名字里没有iis)
    public const string ENV_ASPD_SOCK_KEY = "ASPNET_BOUND_UNIX_PATH";
    public const string ENV_ASPD_NAME_KEY = "ASPNET_BOUND_SITE_NAME";
    public const string ENV_ASPD_SOCKFD_KEY = "ASPNET_BOUND_SCK_FD";
    public const string ENV_ASPD_ROOT_KEY = "ASPNET_BOUND_ROOT_PATH";
    public const Int32 MaxNoDataTransmission = 10;

    // HTTP/1.1允许同一个连接上重用
    public const Int32 KeepAliveMaxReuseCount = 128;
    public const Int32 MaxHttpFirstLineLength = 4096; // 首行最大的长度，不允许超过MaxHttpFirstLineLength个字节
    public const string DefaultHttpProtocol = "HTTP/1.1";    // 默认的协议
    //----------------------------------------//

    //----------------------------------------//
    public const string RenveroVarRunInfoDir = "/var/run/jexus/";

    // 专一用来给Jws Manager 发送消息
    // Renvero Manager 从这上面获得数据
    public const string RenveroMsgServerSocketAddress = "@jwsmsg_socket";

    // PHP Fast-CGI的socket文件名
    public const string RenveroPhpFastCgiSocketPathAndName = RenveroVarRunInfoDir + "phpsvr";


    // 专一用来给Jws接收log消息,当接受到log消息后,它会解析.
    // --version:jws刚收到消息的时间。
    // --site log部分需要：收到的日志对应的http的位置.
    public const string RenveroLogServerSocketAddress = "@jwslog_socket";

    // 记录当前运行中jws的pid
    public const string RenveroPIDFilePathAndName = RenveroSharedConstConfigure.RenveroVarRunInfoDir + "renvero.pid";
    //----------------------------------------//


    //----------------------------------------//
    public struct ListenerInfo
    {
        /// <summary>
        /// Port is an unsigned 16-bit value, matching the 0–65535 range of TCP and UDP port
        /// numbers.
        /// </summary>
        public Int32 Fd;
        public Boolean IsSsl;
        public UInt16 Port;
    };

    /// <summary>
    /// Each value is a distinct bit, so several notifications fit in one byte; for example,
    /// FileChanged | ReloadSite is 5. The bit 0x20 is not assigned, and ExitChild uses the top bit,
    /// 0x80.
    /// </summary>
    [FlagsAttribute]
    public enum ProcNotifyType : byte
    {
        // 无效的操作
        None = 0,
        // 有文件改变:ini,webconfig等
        FileChanged = 1,
        // 关闭一个站点
        CloseSite = 2,
        // 重新加载一个站点
        ReloadSite = 4,
        // 增加一个new port
        AddNewListener = 8,
        // 在AppHost中添加了一个新端口
        AddNewAppHostPort = 0x10,
        // 如果有64没有处理的消息,就自杀。
        Ping = 64,

        // 被JwsManager指定去死
        ExitChild = 0x80,
    }


    //---------------- 日志 ------------------//
    public enum LogDataType : byte
    {
        // 留守日志
        SYSLOG = 1,
        /// <summary>
        /// Backed by byte. No kind is defined for 0, so a default-initialized LogDataType is
        /// neither SYSLOG nor SITELOG.
        /// </summary>
        SITELOG = 2,
    }
    //----------------------------------------//


} // class-end
