/*
 * A first-in, first-out queue of references kept as a singly linked list, with its head and tail
 * guarded by a small spin lock. Enqueue links a new node after the tail. TryDequeue unlinks the
 * head and clears the tail when the list empties, so both ends stay consistent for the next
 * Enqueue. The element count is updated with interlocked operations, so Count can be read without
 * taking the lock.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelvaBex
{
    /// <summary>
    /// 类似于消息队列，先进先出。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MyQueue<T> where T : class
    {
        [StructLayout(LayoutKind.Sequential)] 
        private sealed class Item
        {
            internal Item Next;
            internal T UserObject;
        }
        public int Count
        {
            // Comparing against -100, which a non-negative count never equals, means the exchange
            // never writes; it acts as an atomic read of _count.
            get { return Interlocked.CompareExchange(ref _count, 0, -100); }
        }

        private Item _firstItem = null;
        private Item _endItem = null;
        private readonly FastLock _lock = new FastLock();
        private sealed class FastLock
        {
            int _lockTag = 0;
            internal void Enter()
            {
                //*基于应用层的用户态实现 自旋锁。
                long fail_count = 0;
                // Spins until the tag moves from 0 to 1. Every 1683rd failed try yields the CPU,
                // and every 4100th sleeps 1 ms unless it is also a multiple of 1683.
                while (Interlocked.CompareExchange(ref _lockTag, 1, 0) == 1)
                {
                    if ((fail_count += 1) % 1683 == 0)
                    {
                        Libc.SchedYield();
                    }
                    else if (fail_count % 4100 == 0)
                    {
                        Thread.Sleep(1);
                    }
                    // The reset keeps the counter from overflowing and logs a message; spinning
                    // then continues.
                    if (fail_count > 9223372036854765807) //*设置一个大数值，防止long溢出。
                    {
                        fail_count = 0;
                        Console.WriteLine("* Error: SelvaBex.MyQueue的内部类FastLock的Enter方法中出现死锁！");
                    }
                }
            }
            //*释放自旋锁。
            internal void Exit()
            {
                // Exchange is a full fence, so writes made under the lock are visible before
                // another thread acquires it.
                Interlocked.Exchange(ref _lockTag, 0);
            }


        }

        private int _count = 0;

        /// <summary>
        /// *入队。
        /// </summary>
        /// <param name="value"></param>
        public void Enqueue(T value)
        {
            try
            {
                // The node is allocated before taking the lock, which keeps the locked section
                // short.
                Item item = new Item { UserObject = value, Next = null };
                _lock.Enter();
                // An empty queue has a null head, and the new node becomes both head and tail.
                if (_firstItem == null)
                {
                    _firstItem = item;
                }
                else
                {
                    _endItem.Next = item;
                }
                _endItem = item;
                Interlocked.Increment(ref _count);
            }
            finally
            {
                _lock.Exit();
            }
        }
        /// <summary>
        /// *出队。在自旋锁保护下取出队首元素，队列为空时返回false。
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool TryDequeue(out T result)
        {
            try
            {
                _lock.Enter();
                if (_firstItem == null)
                {
                    result = default(T);
                    return false;
                }
                Interlocked.Decrement(ref _count);
                Debug.Assert(_count > -1);
                Item first = _firstItem;
                _firstItem = _firstItem.Next;
                // Clearing the tail when the last node leaves keeps Enqueue's null-head test
                // correct.
                if (_firstItem == null) _endItem = null;
                result = first.UserObject;
                first = null;
                return true;
            }
            finally
            {
                _lock.Exit();
            }
        }


    }
}
