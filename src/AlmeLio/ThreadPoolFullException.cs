using System;
using System.Collections.Concurrent;

namespace AlmeLio
{
	/// <summary>
	/// Exception type for a full thread pool.
	/// </summary>
	internal sealed class ThreadPoolFullException : Exception
	{
		public ThreadPoolFullException() { }
		public ThreadPoolFullException(string msg) : base(msg) { }
	}
}
