/*
 * Collects the launch settings of one site process into a single shared instance, built once by
 * Init and read afterwards through Args, which throws until Init has run. The constructor parses
 * command-line options first, where --conf reads a site config file at its position. When no port
 * or unix path was given, it reads hosting environment variables; when no root path was given, it
 * resolves one from a site config, the renvero bin folder or the environment. It then fills
 * defaults and normalises the paths, reporting problems through OK and ErrorMessage rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelvaBex;

namespace PelteVex
{
    [Serializable]
    internal class StartupArgs
    {
        /// <summary>
        /// Double-checked creation: the unlocked test serves later calls, and the test inside the
        /// lock keeps two racing first calls from building two instances. Only the first call's
        /// arguments are used; later ones are ignored.
        /// </summary>
        public static StartupArgs Init(string[] main_args)
        {
            if (_startupArgs != null) return _startupArgs;

            // The string literal is interned, so every call locks the same object.
            lock ("_____startup_args_new____")
            {
                if (_startupArgs == null)
                    _startupArgs = new StartupArgs(main_args);
            }//-lock

            return _startupArgs;
        }//-Init

        public static StartupArgs Args
        {
            get
            {
                if (_startupArgs == null)
                    throw new Exception("Class 'StartupArgs' Is Not Initialized.");
                return _startupArgs;
            }
        }//-end public static StartupArgs Args

        //---> parsed command line args --------------------
        public string ListenIpaddress { get; private set; } = "0.0.0.0";
        /// <summary>
        /// -1 marks no TCP port; the constructor treats any value below 1 as unset.
        /// </summary>
        public int ListenPort { get; private set; } = -1;
        public string ListenUnixPath { get; private set; } = null;
        /// <summary>
        /// 0 marks no inherited socket descriptor; only a positive value from the environment is
        /// stored.
        /// </summary>
        public int ListenSocketFd { get; private set; } = 0;
        public string SiteName { get; private set; } = null;
        public string RootPath { get; private set; } = null;
        public string VirtualPath { get; private set; } = "/";
        /// <summary>
        /// Set to false together with ErrorMessage when parsing or resolution fails; the instance
        /// is still created and Init returns it.
        /// </summary>
        public bool OK { get; private set; } = true;
        /// <summary>
        /// True once any hosting environment variable was found: the URL list, the unix path or the
        /// socket descriptor.
        /// </summary>
        public bool HostAtRenvero { get; private set; } = false;

        /// <summary>
        /// Stays 1 unless a command-line value above 1 or any config value is read; both are capped
        /// at MAX_ASPWORKERS.
        /// </summary>
        public int WorkCount = 1;
        /// <summary>
        /// Config values above 128*1024*1024 are capped, and values below 72 are stored as 0.
        /// </summary>
        public int MaxMemory { get; private set; } = 0;
        /// <summary>
        /// Config values above 28800 (3600 * 8) are capped, and values below 100 become 0.
        /// </summary>
        public int MaxCpuTime = 0;
        public string ErrorMessage { get; private set; } = null;
        public string IndexPage { get; private set; } = null;
        public string UserName { get; private set; } = null;
        public bool KeepAlive { get; private set; } = true;

        public string OwinMainAssemblyName { get; private set; } = null;
        public string OwinMainTypeName { get; private set; } = null;
        //<--- parsed command line args --------------------

        private StartupArgs(string[] args)
        {
            // TryParseCommandLineArgs has already set OK and ErrorMessage when it fails.
            if (!TryParseCommandLineArgs(args))
                return;//exit

            // Consulted only when the arguments named neither a port nor a unix path. No option
            // sets a socket descriptor, so one can come only from the environment.
            if (ListenPort < 1 && string.IsNullOrEmpty(ListenUnixPath))
            {
                if (!TryFindListenerPortOrUnixPath())
                {
                    ErrorMessage = "The Socket Listening Port Is Not Set.";
                    OK = false;
                    return;//exit
                }
            }//-if

            // With a site name, TryFindSiteRootPath re-reads a config file of that name, which can
            // change other settings besides the root.
            if (string.IsNullOrEmpty(RootPath))
            {
                if (!TryFindSiteRootPath())
                {
                    ErrorMessage = "The website root path is not set.";
                    OK = false;
                    return;//exit
                }
            }//-if

            // Gives each unnamed process a distinct name from its pid, e.g. unknown_4312.
            if (string.IsNullOrEmpty(SiteName))
                SiteName = "unknown_" + Libc.GetPid().ToString();

            // Reached only when ASPNETCORE_URLS was set but gave no usable port or path: that
            // lookup still counts as success, so the port falls back to 9000 with a logged
            // warning.
            if (ListenPort < 1 
                && string.IsNullOrEmpty(ListenUnixPath) 
                && ListenSocketFd == 0)
            {
                ListenPort = 9000;

                string s = $" * Warning: The WebSite '{SiteName}' Listening Port Is Not Set:\n";
                s += (new string(' ',18)) + "Set It To Default Value: 9000";
                Common.LogHelper.WriteSystemLog(s);
            }//-if

            if (string.IsNullOrEmpty(RootPath))
            {
                ErrorMessage = "The website root path is not set.";
                OK = false;
                return;//exit
            }

            // Preprocess parsed parameters

            RootPath = RootPath.Replace('\\', '/');
            // Backslashes are already '/', so a relative root is joined to the current directory.
            // From /srv, "site/www" becomes "/srv/site/www". GetFullPath then folds any ".."
            // segments before the trailing '/' is added.
            if (RootPath[0] != '/')
            {
                string cd = Environment.CurrentDirectory;
                RootPath = Path.Combine(cd, RootPath);
            }//-if
            RootPath = Path.GetFullPath(RootPath);
            if (RootPath[RootPath.Length - 1] != '/')
                RootPath += "/";

            // A missing directory only logs a warning; OK stays true.
            if (!Directory.Exists(RootPath))
            {
                string s = $" * Warning: Asp.Net Root Path Does Not Exist: '{RootPath}'";
                Common.LogHelper.WriteSystemLog(s);
            }

            // Leaves the virtual path with a leading '/' and no trailing '/', except for the root
            // itself: "my/" becomes "/my/" and then "/my", while "" and "/" both end as "/".
            if (string.IsNullOrEmpty(VirtualPath))
                VirtualPath = "/";

            VirtualPath = VirtualPath.Replace('\\', '/');
            if (VirtualPath[0] != '/')
                VirtualPath = "/" + VirtualPath;

            if (VirtualPath != "/" && VirtualPath.Length > 1)
            {
                if (VirtualPath[VirtualPath.Length - 1] == '/')
                {
                    VirtualPath = VirtualPath.Substring(0, VirtualPath.Length - 1);
                }
            }//-if

            if (ListenPort > 0)
            {
                if (string.IsNullOrEmpty(ListenIpaddress))
                    ListenIpaddress = "0.0.0.0";
            }//-if
        }//-end StartupArgs

        //parse command: --port:9000 --bind:tcp:9000 --root:d:/web/ --works 3 --vpath:/my
        private bool TryParseCommandLineArgs(string[] args)
        {
            // No arguments is not an error; the environment and defaults then supply everything.
            if (args == null || args.Length < 1)
                return true;//exit

            int tt = 0;
            // Each option takes its value after a colon in the same item or as the next item. The
            // space form is recognised only when a next item exists, so a trailing "--port" is
            // skipped like any unknown item. Later options overwrite earlier ones. --conf applies
            // its file at its own position, so options after it override the file and the file
            // overrides options before it.
            while (tt < args.Length)
            {
                string arg = args[tt];

                string para = null;
                bool hasNextItem = tt < args.Length - 1;

                if (arg.StartsWith("--name:"))
                {
                    para = arg.Substring("--name:".Length);
                    SiteName = para;
                }
                else if (arg == "--name" && hasNextItem)
                {
                    para = args[++tt];
                    SiteName = para;
                }
                else if (arg == "--port" && hasNextItem)
                {
                    para = args[++tt];
                    // A non-numeric port stops parsing with OK false. A number is not
                    // range-checked, and a value below 1 leaves the constructor to look in the
                    // environment.
                    if (!Int32.TryParse(para, out int n))
                    {
                        ErrorMessage = "The port settings are illegal.";
                        OK = false;
                        return false;
                    }
                    ListenPort = n;
                }
                else if (arg.StartsWith("--port:"))
                {
                    para = arg.Substring("--port:".Length);
                    if (!Int32.TryParse(para, out int n))
                    {
                        ErrorMessage = "The port settings are illegal.";
                        OK = false;
                        return false;
                    }
                    ListenPort = n;
                }
                else
                {
                    // para doubles as a found flag: each later option is tried only while para is
                    // still empty, so "--bind:" with no value falls through every check and
                    // changes nothing.
                    if (arg == "--bind" && hasNextItem)
                    {
                        para = args[++tt];
                    }
                    else if (arg.StartsWith("--bind:"))
                    {
                        para = arg.Substring("--bind:".Length);
                    }

                    if (!string.IsNullOrEmpty(para))
                    {
                        // Only tcp: and unix: values take effect: --bind:tcp:8080 sets port 8080,
                        // and --bind:unix:/tmp/s.sock sets the unix path.
                        if (para.StartsWith("tcp:"))
                        {
                            para = para.Substring("tcp:".Length);
                            if (!Int32.TryParse(para, out int n))
                            {
                                ErrorMessage = "The port settings are illegal.";
                                OK = false;
                                return false;
                            }
                            ListenPort = n;
                        }
                        else if (para.StartsWith("unix:"))
                        {
                            para = para.Substring("unix:".Length);
                            if (string.IsNullOrEmpty(para))
                            {
                                ErrorMessage = "The unix socket path settings are illegal.";
                                OK = false;
                                return false;
                            }
                            ListenUnixPath = para;
                        }
                    }//if
                    else
                    {
                        if (arg == "--root" && hasNextItem)
                        {
                            para = args[++tt];
                        }
                        else if (arg.StartsWith("--root:"))
                        {
                            para = arg.Substring("--root:".Length);
                        }

                        if (!string.IsNullOrEmpty(para))
                        {

                            // Stored as given; the constructor makes it absolute and adds the
                            // trailing '/'.
                            RootPath = para;
                        }
                        else
                        {
                            if (arg == "--vpath" && hasNextItem)
                            {
                                para = args[++tt];
                            }
                            else if (arg.StartsWith("--vpath:"))
                            {
                                para = arg.Substring("--vpath:".Length);
                            }

                            if (!string.IsNullOrEmpty(para))
                            {
                                VirtualPath = para;
                            }
                            else
                            {
                                if (arg == "--conf" && hasNextItem)
                                {
                                    para = args[++tt];
                                }
                                else if (arg.StartsWith("--conf:"))
                                {
                                    para = arg.Substring("--conf:".Length);
                                }

                                if (!string.IsNullOrEmpty(para))
                                {
                                    // Reads the file immediately, so its root, name, workers and
                                    // other values replace those from earlier options.
                                    ParseConfigFile(para);
                                }
                                else
                                {
                                    if ((arg == "--workers" || arg == "--works") && hasNextItem)
                                    {
                                        para = args[++tt];
                                        // Only values above 1 are kept, capped at MAX_ASPWORKERS.
                                        // With 4 CPUs the cap is 9, so "--works 20" gives 9, while
                                        // "--works 1" or a non-number leaves WorkCount unchanged.
                                        if (Int32.TryParse(para, out int n))
                                        {
                                            if (n > 1)
                                            {
                                                if (n > MAX_ASPWORKERS)
                                                    n = MAX_ASPWORKERS;
                                                WorkCount = n;
                                            }
                                        }//-if
                                    }
                                }//-else
                            }//-else
                        }
                    }//-else
                }//if

                // Moves past the option; space-form options have already stepped over their value
                // with ++tt.
                tt++;
            }//-while

            return true;
        }//-TryParseCommandLineArgs

        /// <summary>
        /// Twice the CPU count plus one, e.g. 9 on a 4-CPU machine.
        /// </summary>
        static readonly int MAX_ASPWORKERS = SelvaBex.RenveroFuncs.CpuCount * 2 + 1;

        /// <summary>
        /// Set once by Init and shared by every caller through Args.
        /// </summary>
        static StartupArgs _startupArgs = null;


        /// <summary>
        /// Reads the global renvero.conf for the site-config folder and default user, then the site
        /// file. A missing site file is ignored without error.
        /// </summary>
        private void ParseConfigFile(string cfgpath)
        {
            if (string.IsNullOrEmpty(cfgpath)) return;

            string renveroRoot = RenveroFuncs.GetRenveroRootPath();

            string renveroConfPath = Path.Combine(renveroRoot, "renvero.conf");
            // The site-config folder defaults to siteconf under the renvero root. A SiteConfigDir
            // value replaces it, taken relative to that root unless it starts with '/'.
            string siteDir = Path.Combine(renveroRoot, "siteconf");

            if (File.Exists(renveroConfPath))
            {
                var renveroConfigMap = ConfigHandler.ParseConfig(renveroConfPath);
                string dir = ConfigHandler.ParseConfig(renveroConfigMap, "SiteConfigDir");
                if (!string.IsNullOrEmpty(dir))
                {
                    if (dir[0] != '/') dir = Path.Combine(renveroRoot, dir);
                    siteDir = Path.GetFullPath(dir);
                }

                // The global httpd.User is only a default; a user key in the site file replaces it
                // below.
                dir = ConfigHandler.ParseConfig(renveroConfigMap, "httpd.User");
                if (!string.IsNullOrEmpty(dir))
                    UserName = dir;
            }//-if

            // A bare file name is looked up in the site-config folder, and a relative path with a
            // '/' is taken from the renvero root, e.g. "a.conf" becomes siteDir/a.conf.
            if (cfgpath[0] != '/')
            {
                if (cfgpath.IndexOf('/') == -1)
                {
                    cfgpath = Path.Combine(siteDir, cfgpath);
                }
                else
                {
                    cfgpath = Path.Combine(renveroRoot, cfgpath);
                }

                cfgpath = Path.GetFullPath(cfgpath);
            }


            if(!File.Exists(cfgpath))
                return;

            // Each key below is applied only when its value is non-empty, so absent keys leave
            // current settings as they are.
            Dictionary<string, List<string>> configMap = ConfigHandler.ParseConfig(cfgpath);

            string root = ConfigHandler.ParseConfig(configMap, "root");
            if (!string.IsNullOrEmpty(root))
            {
                // A root value is either a bare path or a virtual path and a path split at the
                // first space: "/app /var/www/app" gives VirtualPath "/app" and RootPath
                // "/var/www/app".
                int tt = root.IndexOf(' ');
                if (tt == -1)
                {
                    RootPath = root;
                }
                else
                {
                    RootPath = root.Substring(tt + 1).Trim();
                    VirtualPath = root.Substring(0, tt).Trim();
                }
            }//-if

            if (!string.IsNullOrEmpty(RootPath))
            {
                // Names the site after the config file, e.g. "a.conf", whenever a root is known,
                // including one set before this file was read.
                SiteName = Path.GetFileName(cfgpath);
            }

            // aspnet.workers wins over aspnet.works. Unlike the command line, any parsed value up
            // to MAX_ASPWORKERS is kept, including 1 or less.
            string st_works = ConfigHandler.ParseConfig(configMap, "aspnet.workers");
            if (string.IsNullOrEmpty(st_works))
                st_works = ConfigHandler.ParseConfig(configMap, "aspnet.works");
            if (!string.IsNullOrEmpty(st_works))
            {
                if (Int32.TryParse(st_works, out int n))
                {
                    if (n > MAX_ASPWORKERS)
                        n = MAX_ASPWORKERS;
                    WorkCount = n;
                }
            }//-if

            #region read：maxcputime & maxmemory

            string st = ConfigHandler.ParseConfig(configMap, "AspNet.MaxCpuTime");
            if (!string.IsNullOrEmpty(st))
            {
                if (Int32.TryParse(st, out int n))
                {
                    // Clamped: 40000 becomes 28800 and 50 becomes 0, while values from 100 to
                    // 28800 pass unchanged.
                    if (n > 3600 * 8) n = 3600 * 8;
                    if (n < 100) n = 0;

                    MaxCpuTime = n;
                }
            }

            st = ConfigHandler.ParseConfig(configMap, "AspNet.MaxMemory");
            if (!string.IsNullOrEmpty(st))
            {
                if (Int32.TryParse(st, out int n))
                {
                    // Same clamping with the bounds 72 and 134217728: 64 becomes 0, and 200000000
                    // becomes 134217728.
                    if (n > 128*1024*1024) n = 128*1024*1024;
                    if (n < 72) n = 0;

                    MaxMemory = n;
                }
            }

            #endregion

            st = ConfigHandler.ParseConfig(configMap, "indexes");
            if (!string.IsNullOrEmpty(st))
            {
                // Strips leading dots, then leading slashes: "./default.aspx" becomes
                // "default.aspx". A value made only of these characters leaves IndexPage
                // unchanged.
                st = st.TrimStart('.').TrimStart('/');
                if (!string.IsNullOrEmpty(st))
                    IndexPage = st;
            }

            st = ConfigHandler.ParseConfig(configMap, "user");
            if (!string.IsNullOrEmpty(st))
                UserName = st;

            st = ConfigHandler.ParseConfig(configMap, "keep_alive");
            // keep_alive wins over keepalive. A case-insensitive false, no or off disables
            // keep-alive; any other value leaves KeepAlive as it was.
            if(string.IsNullOrEmpty(st))
                st = ConfigHandler.ParseConfig(configMap, "keepalive");
            if (!string.IsNullOrEmpty(st))
            {
                st = st.ToLower();
                if(st == "false" || st == "no" || st=="off")
                    KeepAlive = false;
            }

            #region owin

            //    owinmain          MyApp, MyApp.Startup       --> assemblyName & className
            //    owinmain          MyApp MyApp.Startup        --> assemblyName & className
            st = ConfigHandler.ParseConfig(configMap, "owinmain");
            if (!string.IsNullOrEmpty(st))
            {
                // A comma is preferred over a space as the separator. With neither, the whole
                // value becomes the assembly name and OwinMainTypeName is left unchanged.
                int tt = st.IndexOf(',');
                if (tt == -1) tt = st.IndexOf(' ');

                if (tt == -1)
                {
                    OwinMainAssemblyName = st;
                }
                else
                {
                    OwinMainAssemblyName = st.Substring(0, tt).Trim();
                    OwinMainTypeName = st.Substring(tt + 1).Trim();
                }
            }//-if

            #endregion
        }//-end ParseConfigFile

        /*
        Try read listening port & site name
        Key：
          - ASPNET_BOUND_SITE_NAME
          - ASPNETCORE_URLS
          - ASPNET_BOUND_UNIX_PATH
          - ASPNET_BOUND_SCK_FD
        */
        private bool TryFindListenerPortOrUnixPath()
        {
            // A site name already given on the command line or in a config file stays when the
            // variable is unset.
            string boundSiteName = Environment.GetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_NAME_KEY);
            if (!string.IsNullOrEmpty(boundSiteName))
            {
                this.SiteName = boundSiteName;
                // Each variable read here is removed from the process environment after use, so a
                // later read or a child process started afterwards does not see it.
                Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_NAME_KEY, null);
            }

            #region read : "ASPNETCORE_URLS"

            // Sources are tried in a fixed order: ASPNETCORE_URLS, then the unix path, then the
            // socket descriptor. The first one present ends the search, and the rest are not read.
            string addrs = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
            if (!string.IsNullOrEmpty(addrs))
            {
                this.HostAtRenvero = true;

                if (addrs.StartsWith("http://"))
                    addrs = addrs.Substring(7);
                else if (addrs.StartsWith("https://"))
                    addrs = addrs.Substring(8);

                if (!string.IsNullOrEmpty(addrs))
                {
                    int tt = addrs.IndexOf(':');
                    if (tt > 0)
                    {
                        string st = addrs.Substring(0, tt).Trim();
                        string st2 = addrs.Substring(tt + 1).Trim();

                        if (st == "unix" && !string.IsNullOrEmpty(st2))
                        {
                            this.ListenUnixPath = st2;
                        }
                        else if (!string.IsNullOrEmpty(st2))
                        {
                            if (Int32.TryParse(st2, out int n))
                            {
                                if (n > 0)
                                {
                                    this.ListenPort = n;

                                    if (!string.IsNullOrEmpty(st))
                                        this.ListenIpaddress = st;
                                }
                            }
                        }//-if
                    }//-if (tt > 0)
                }//-if (!string.IsNullOrEmpty(addrs))

                Environment.SetEnvironmentVariable("ASPNETCORE_URLS", null);
                // Returns true even when nothing usable was parsed; the constructor then defaults
                // the port to 9000.
                return true;
            }//-if (!string.IsNullOrEmpty(addrs))
            #endregion

            #region try read： ASPNET_BOUND_UNIX_PATH

            string st_unix = Environment.GetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_SOCK_KEY);
            if (!string.IsNullOrEmpty(st_unix))
            {
                this.HostAtRenvero = true;
                this.ListenUnixPath = st_unix;
                Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_SOCK_KEY, null);
                return true;
            }
            #endregion

            #region read：ASPNET_BOUND_SCK_FD

            string st_sck = Environment.GetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_SOCKFD_KEY);
            if (!string.IsNullOrEmpty(st_sck))
            {
                this.HostAtRenvero = true;

                // HostAtRenvero is set for any value, but success needs a positive descriptor. 0,
                // negatives or a non-number return false, and the constructor reports the port as
                // unset.
                bool b = Int32.TryParse(st_sck, out int n);
                if (b)
                {
                    if (n > 0)
                        this.ListenSocketFd = n;
                }

                Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_SOCKFD_KEY, null);
                return ListenSocketFd > 0;
            }

            #endregion

            return false;
        }//-TryFindListenerPortOrUnixPath

        /// <summary>
        /// A known site name is treated as a config file name and read through ParseConfigFile,
        /// which may also change VirtualPath, SiteName, workers and other values. Without a name,
        /// only the bin folder is tried. In both cases the environment is the last source.
        /// </summary>
        private bool TryFindSiteRootPath()
        {
            //------------------------------------------------------
            // SiteName 可能为用户直接给定
            //------------------------------------------------------
            if (string.IsNullOrEmpty(SiteName))
            {
                string s = RenveroFuncs.GetRenveroRootPath();

                // The check is case-sensitive for these two spellings only. Dropping the last four
                // characters removes "bin/": "/opt/site/bin/" gives "/opt/site/".
                bool b = s.EndsWith("/bin/") || s.EndsWith("/Bin/");
                if (b)
                {
                    RootPath = s.Substring(0, s.Length - 4);
                    return true;
                }
            }
            else
                ParseConfigFile(SiteName);

            //------------------------------------------------------
            // 从环境变量中取值
            //------------------------------------------------------
            if (string.IsNullOrEmpty(RootPath))
            {
                // Read only when the earlier sources gave no root; the variable is removed from
                // the environment once used.
                RootPath = Environment.GetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_ROOT_KEY);
                if (!string.IsNullOrEmpty(RootPath))
                {
                    Environment.SetEnvironmentVariable(RenveroSharedConstConfigure.ENV_ASPD_ROOT_KEY, null);
                }
            }//-if

            return !string.IsNullOrEmpty(RootPath);
        }//-end private bool TryFindSiteRootPath()

    }//-end class StartupArgs
}
