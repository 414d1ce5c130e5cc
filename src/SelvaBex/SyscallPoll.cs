using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace SelvaBex {
  /// <summary>
  /// Thin P/Invoke wrapper over libc poll.
  /// </summary>
  public static class SyscallPoll {
    private const string LIBC = "libc";

    /// <summary>
    ///   Waits for one of a set of file descriptors to become ready to perform I/O.
    /// </summary>
    /// <param name="fds">An array of Pollfd instances.</param>
    /// <param name="nfds">The number of items from the array to evaluate.</param>
    /// <param name="timeout">Num millisecs to wait or  -1  for infinite or 0 for immediate return.</param>
    /// <returns>
    ///   Returns a nonnegative value which is the number of elements in the pollfds array whose
    ///   revents fields have been set to a nonzero value (indicating an event or an error).
    ///   A return value of zero indicates that the system call timed out before any file
    ///   descriptors became ready.
    /// </returns>
    /// <remarks>
    ///   Also see poll man page.
    /// </remarks>
    [DllImport (LIBC, EntryPoint = "poll", SetLastError = true)]
    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int Poll (
       [In] [Out] [MarshalAs (UnmanagedType.LPArray)]
       Pollfd [] fds,
      uint nfds,
      int timeout
    );


    /// <summary>
    ///   Number of items to evaluate is based on the fds array length.
    /// </summary>
    /// <param name="fds">An array of Pollfd instances.</param>
    /// <param name="timeout">Num millisecs to wait or  -1  for infinite or 0 for immediate return.</param>
    /// <remarks>
    ///   Also see poll man page.
    /// </remarks>
    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    public static int Poll (Pollfd [] fds, int timeout) =>
      Poll (fds, (uint) fds.Length, timeout);


    /// <summary>
    ///   An array of Pollfd instances describe the file descriptors to be evaluated by Poll.
    /// </summary>
    [StructLayout (LayoutKind.Explicit, Size = 8, Pack = 1)]
    public struct Pollfd {
      /// <summary>
      ///   The file descriptor on which to wait.
      /// </summary>
      [FieldOffset (0)] public int fd;

      /// <summary>
      ///   The I/O events to watch for on fd.
      /// </summary>
      [FieldOffset (4)] public PollEvents events;

      /// <summary>
      ///   The events which occurred
      /// </summary>
      [FieldOffset (6)] public PollEvents revents;
    }


    /// <summary>
    /// Values follow the Linux poll bit layout; they are combined as flags in events and revents.
    /// </summary>
    [Flags]
    public enum PollEvents : short {
      /// <summary>
      ///   Data to read.
      /// </summary>
      POLLIN = 0x0001,

      /// <summary>
      ///   Urgent data to read.
      /// </summary>
      POLLPRI = 0x0002,

      /// <summary>
      ///   Writing now will not block.
      /// </summary>
      POLLOUT = 0x0004,

      /// <summary>
      ///   Error condition (only returned in revents;)
      /// </summary>
      POLLERR = 0x0008,

      /// <summary>
      ///   Hang up (only returned in revents)
      /// </summary>
      POLLHUP = 0x0010,

      /// <summary>
      ///   Invalid poll request (only returned in revents)
      /// </summary>
      POLLNVAL = 0x0020,

      /// <summary>
      ///   Equivalent to POLLIN
      /// </summary>
      POLLRDNORM = 0x0040,

      /// <summary>
      ///   Priority band data can be read
      /// </summary>
      POLLRDBAND = 0x0080,

      /// <summary>
      ///   Equivalent to POLLOUT
      /// </summary>
      POLLWRNORM = 0x0100,

      /// <summary>
      ///   Priority data can be written
      /// </summary>
      POLLWRBAND = 0x0200,

      /// <summary>
      ///   Stream socket peer closed connection, or shut down writing half of connection.
      /// </summary>
      POLLRDHUP = 0x2000
    }
  }
}
