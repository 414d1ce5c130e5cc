/*
 * An immutable description of a socket address for three families (IPv4, Unix-domain path and
 * IPv6), each built by its own constructor, which also fills a printable Address string. The
 * family codes come from OsDefs, so first use of this type depends on the native system defines
 * being available.
 */
using System.Linq;

namespace SelvaBex
{
    /// <summary>
    /// Jws专属的 socket地址结构实体。成员属性都是只读设计。
    /// </summary>
    public struct RenveroSocketAddrInfo
    {
        public readonly ushort Family;
        public readonly ushort Port;
        public readonly string Address;
        public readonly uint Address_In;
        public readonly ushort[] Address_In6;
        //*socket的地址族常量，取自本机系统定义，各平台有差异。
        internal static readonly ushort AF_UNIX = (ushort)OsDefs.Defs.AF_UNIX_VALUE;
        internal static readonly ushort AF_LOCAL = (ushort)OsDefs.Defs.AF_LOCAL_VALUE;
        internal static readonly ushort AF_INET = (ushort)OsDefs.Defs.AF_INET_VALUE;
        internal static readonly ushort AF_INET_V6 = (ushort)OsDefs.Defs.AF_INET6_VALUE;

        public RenveroSocketAddrInfo(uint addr, ushort port)
        {
            // The address is stored as given; only its string form is produced by RenveroFuncs.
            Family = AF_INET;
            Port = port;
            Address_In = addr;
            Address_In6 = null;
            Address = RenveroFuncs.NetAddressToIpString(addr);
        }
        public RenveroSocketAddrInfo(string path)
        {
            // For a path address, Port and both numeric address fields are zero, and Address holds
            // the path.
            Family = AF_UNIX;
            Port = 0;
            Address = path;
            Address_In = 0;
            Address_In6 = null;
        }
        /// <summary>
        /// Reads exactly eight 16-bit groups from addr, so the caller must supply at least 16
        /// bytes.
        /// </summary>
        public unsafe RenveroSocketAddrInfo(ushort* addr, ushort port)
        {
            Family = AF_INET_V6;
            Port = port;
            Address_In = 0;
            Address_In6 = new ushort[8];
            string[] parts = new string[8];
            for (int i = 0; i < 8; i++)
            {
                // Each group is converted from network to host order and printed as lowercase hex
                // with no leading zeros and no "::" compression, so loopback prints as
                // "0:0:0:0:0:0:0:1".
                Address_In6[i] = Libc.N2HS(addr[i]);
                parts[i] = Address_In6[i].ToString("x");
            }
            Address = string.Join(":", parts);
        }
        /// <summary>
        /// Returns the string set in the constructor; for a default-initialized value this is null.
        /// </summary>
        public override string ToString()
        {
            return Address;
        }
    }
}
