/*
 * Counts open connections per IPv4 address held as a uint. It uses a fixed table of 2000 buckets,
 * each a doubly linked chain of nodes, and a single lock guards changes. Add files a fresh id
 * under the address and returns a tag that packs the id and the address. Del unpacks that tag to
 * find and remove the same id. Count is the total across all addresses.
 */
using System;
using System.Collections.Generic;
using SelvaBex;

namespace AlmeLio.Sockets
{
    /// <summary>
    /// 连接计数监视器
    /// </summary>
    public static class RenveroSocketConnCounter
    {

        /// <summary>
        /// One node per distinct address in a bucket: Count mirrors the number of ids in LstId, and
        /// Last/Next link the chain.
        /// </summary>
        private sealed class IpNode
        {
            public uint IpNumber;
            public int Count;
            public List<int> LstId;
            public IpNode Last;
            public IpNode Next;
        }

        private static readonly IpNode[] IpNodePool = new IpNode[LINK_POOL_MAX];
        private static readonly object _lock = new object();
        private const ushort LINK_POOL_MAX = 2000;

        public static int Count { get; private set; } = 0;

        public static long Add(uint numIpaddr)
        {
            // The bucket is the address modulo 2000; for example, addresses 1 and 2001 both land
            // in bucket 1 and share a chain.
            var hash = numIpaddr % LINK_POOL_MAX;
            var id = IdBuilder.AllocId();
            // The id goes in the high 32 bits and the address in the low 32. For example, id 5 and
            // address 0x0A000001 give 0x000000050A000001, which Del splits back into 5 and
            // 0x0A000001.
            long tag = ((long)id << 32) | numIpaddr;
            lock(_lock) {
                ++Count;
                var pnode = IpNodePool[hash];
                for(;pnode != null;pnode = pnode.Next) {
                    if(pnode.IpNumber == numIpaddr) {
                        pnode.LstId.Add(id);
                        ++pnode.Count;
                        return tag;
                    }
                }
                // A new address is pushed onto the head of its bucket's chain.
                var newNode = new IpNode { Count = 1,IpNumber = numIpaddr,Last = null,Next = null,LstId = new List<int>() { id } };
                var pn = IpNodePool[hash];
                if(pn != null) {
                    newNode.Next = pn;
                    pn.Last = newNode;
                }
                IpNodePool[hash] = newNode;
            }
            return tag;
        }

        public static void Del(long tag)
        {
            var numIpaddr = (uint)(tag & 0xFFFFffffL);
            var id = (int)(tag >> 32);
            var hash = numIpaddr % LINK_POOL_MAX;
            lock(_lock) {
                var p = IpNodePool[hash];
                // A tag whose address or id is not found changes nothing, Count included.
                if(p == null) { return; }
                for(;p != null;p = p.Next) {
                    if(p.IpNumber == numIpaddr && p.LstId.Contains(id)) {
                        p.LstId.Remove(id);
                        --p.Count;
                        --Count;
                        if(Count < 0) { Count = 0; }
                        if(p.Count < 0) { p.Count = 0; }
                        // The node itself stays in the chain with Count 0, so a later Add for that
                        // address reuses it.
                        if(p.LstId.Count < 1) p.LstId.Clear();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the chain without taking _lock and returns 0 for an address never added.
        /// </summary>
        public static int GetCountAsIpaddr(uint numIpaddr)
        {
            ushort hash = (ushort)(numIpaddr % LINK_POOL_MAX);
            for(var p = IpNodePool[hash];p != null;p = p.Next) {
                if(p.IpNumber == numIpaddr) return p.Count;
            }
            return 0;
        }

    }

}
