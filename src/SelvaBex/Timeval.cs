/*
 * Converts milliseconds into the seconds and microseconds pair of a native timeval and back.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaBex {
  [StructLayout (LayoutKind.Sequential)]
  public struct Timeval {
    /// <summary>
    ///  秒
    /// </summary>
    public IntPtr tv_sec;

    /// <summary>
    ///  微秒
    /// </summary>
    public IntPtr tv_usec;

    /// <summary>
    ///   以毫秒为单位的时间段
    /// </summary>
    public long Value => (long) tv_sec * 1000L + (long) tv_usec / 1000L;

    public Timeval (long ms) {
      // Negative input yields tv_sec 0 and tv_usec -1; 2500 ms gives 2 s and 500000 µs.
      if (ms < 0) {
        tv_sec = IntPtr.Zero;
        tv_usec = (IntPtr) (-1);
        return;
      }

      var tmp = ms;
      var sec = tmp / 1000;
      tmp -= sec * 1000;
      tv_sec = (IntPtr) sec;
      tv_usec = (IntPtr) (tmp * 1000);
    }
  }
}
