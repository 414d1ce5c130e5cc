using System;
using System.Collections.Concurrent;

namespace AlmeLio
{
	/// <summary>
	/// Exception type for a full thread pool.
	/// </summary>
	internal sealed class ThreadPollFullException : Exception
	{
		public ThreadPollFullException() { }
		public ThreadPollFullException(string msg) : base(msg) { }
	}
}
