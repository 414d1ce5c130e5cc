using System.Text;

namespace SelvaBex
{
    public partial class RenveroNetAddress
    {
        /// <summary>
        /// A sockaddr of the inet, inet6 or unix family; any other gives the default (family 0).
        /// An abstract unix address is written with a leading '@'.
        /// </summary>
        public unsafe static RenveroSocketAddrInfo ParseAddressInfo(byte* addr, int len)
        {
            if (addr == null || len < 2) return default;
            ushort family = *(ushort*)addr;
            if (family == RenveroSocketAddrInfo.AF_INET && len >= 8)
                return new RenveroSocketAddrInfo(*(uint*)(addr + 4), Libc.N2HS(*(ushort*)(addr + 2)));
            if (family == RenveroSocketAddrInfo.AF_INET_V6 && len >= 24)
                return new RenveroSocketAddrInfo((ushort*)(addr + 8), Libc.N2HS(*(ushort*)(addr + 2)));
            if (family == RenveroSocketAddrInfo.AF_UNIX || family == RenveroSocketAddrInfo.AF_LOCAL)
            {
                if (len <= 2) return new RenveroSocketAddrInfo(string.Empty);
                if (addr[2] == 0)
                    return new RenveroSocketAddrInfo("@" + Encoding.ASCII.GetString(addr + 3, len - 3));
                int n = 0;
                while (2 + n < len && addr[2 + n] != 0) n++;
                return new RenveroSocketAddrInfo(Encoding.ASCII.GetString(addr + 2, n));
            }
            return default;
        }
    }
}
