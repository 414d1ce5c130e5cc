#region

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

#endregion

namespace SelvaBex {

  /// <summary>
  ///   Access posix complienced regex.h Linux C API.
  /// </summary>
  public static class SyscallRegex {
    /// <summary>
    /// Thin P/Invoke wrapper over the POSIX regcomp, regexec, regerror and regfree functions in
    /// libc.
    /// </summary>
    private const string LIBC = "libc";
    /// <summary>
    /// regexec returns this value when the text does not match; any other nonzero value is an
    /// error.
    /// </summary>
    public const int REG_NOMATCH = 1;

    /// <summary>
    ///   The regcomp() function compiles a regular expression into a buffer suitable for regexec().
    /// </summary>
    [DllImport (LIBC, EntryPoint = "regcomp", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegComp (
      IntPtr preg,
       [MarshalAs (UnmanagedType.LPStr)]
      string regex,
      REGCOMP_FLAGS flags
    );

    /// <summary>
    /// This overload takes the pattern as a raw byte pointer, so the caller must supply a
    /// NUL-terminated string.
    /// </summary>
    [DllImport (LIBC, EntryPoint = "regcomp", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegComp (
      IntPtr preg,
      byte* regex,
      REGCOMP_FLAGS cflags
    );

    /// <summary>
    ///   The regexec() function compares the NUL-terminated string specified by string with the compiled
    ///   regular expression preg previously compiled by a call to regcomp(). If REG_NOSUB was not
    ///   specified in cflags when preg was compiled and nmatch is greater than 0 and pmatch is non-NULL, then
    ///   it also provides the indices of the offset and length of the initial substring of string that
    ///   matches the entire regular expression and those of any subexpressions.
    /// </summary>
    /// <param name="preg">A regex expression buffer compiled by regcomp. Must call regfree after you are done with it.</param>
    /// <param name="text">String to search for regex in.</param>
    /// <param name="nmatch">Number of points to return in pmatch</param>
    /// <param name="pmatch">
    ///   When regexec() is called, matches is a pointer to an array of regmatch_t structures that can
    ///   store match location information, with a size of nmatch. When nmatch is zero or PATTERNMATCHER_FLAGS.NOSUB was specified when
    ///   preg was compiled, this argument is not used and should be
    ///   NULL
    /// </param>
    /// <param name="eflags">PATTERNMATCHER_EFLAGS specifing how pattern should be interpreted.</param>
    /// <returns>
    ///   Returns zero for a successful match or REG_NOMATCH for failure. See non-portable function
    ///   regerror() to obtain text of error.
    /// </returns>
    [DllImport (LIBC, EntryPoint = "regexec", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegExec (
      IntPtr preg,
       [MarshalAs (UnmanagedType.LPStr)]
      string text,
      int nmatch,
       [In] [Out]
       [MarshalAs (UnmanagedType.LPArray)]
      SyscallRegex.RegMatch [] pmatch
    , int eflags
    );

    /// <summary>
    /// The text must be NUL-terminated, because regexec reads until the terminator.
    /// </summary>
    [DllImport (LIBC, EntryPoint = "regexec", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegExec (
        IntPtr preg,
       [In]
      byte* text,
      int nmatch,
       [In] [Out]
       [MarshalAs (UnmanagedType.LPArray)]
      SyscallRegex.RegMatch [] pmatch
    , int eflags
    );

    /// <summary>
    ///   The RegFree() function frees any memory allocated by regcomp() associated with preg.
    /// </summary>
    /// <param name="preg">
    ///   A regex expression buffer compiled by regcomp. Must call regfree after you are done with it.
    /// </param>
    /// <returns>None</returns>
    [DllImport (LIBC, EntryPoint = "regfree", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegFree (IntPtr preg);

    /// <summary>
    ///   The regerror() function maps a nonzero error_code from either regcomp() or regexec() into errors.
    ///   This should only be called for non-zero error_codes.
    /// </summary>
    /// <param name="err_code">Error code returned by either regcomp() or regexec().</param>
    /// <param name="preg">Pointer to posix_regex buffer. This may be NULL for regcomp() error messages.</param>
    /// <param name="buff">String buffer to be filled with error message.</param>
    /// <param name="szbuf">Size in bytes of buffer.</param>
    /// <returns>
    ///   Return value is the size of the buffer passed into regerror() needed to contain the complete text
    ///   of the error.If return is greater than szbuf, the error string returned is truncated to fit.
    ///   One is with a compile or inside regcomp 0 - successful match 1 - could not find a match (For regexec) >1  -
    ///   error.
    /// </returns>
    [DllImport (LIBC, EntryPoint = "regerror", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RegError (int err_code, IntPtr preg, byte* buff, int szbuf);

    /// <summary>
    ///   Return an error message associated with a regex error. Regex error values are
    ///   simply 'int' types, so we need both.
    /// </summary>
    /// <param name="err_code">Error code returned by either regcomp() or regexec().</param>
    /// <param name="preg">Pointer to posix_regex buffer. This may be NULL for regcomp() error messages.</param>
    [MethodImpl (MethodImplOptions.AggressiveInlining)]
    public static unsafe string RegError (int err_code, IntPtr preg) {
      // A message longer than 2048 bytes is cut off by regerror to fit this buffer.
      var buff = stackalloc byte[2048]; //为指针静态分配内存
      var rv = RegError (err_code, preg, buff, 2048);
      // A non-positive length is returned as an empty string instead of reading the buffer.
      if (rv <= 0) return "";
      // rv counts the terminating NUL, so the returned string ends with that character.
      return Marshal.PtrToStringAnsi ((IntPtr) buff, rv);
    }

    public static unsafe bool IsMatch (string txt, string regex, bool ignore = false) {
      // The compiled pattern is kept in 128 bytes of stack, so regex_t must fit in that space; the
      // pattern is compiled again on every call.
      var buff = stackalloc byte[128];
      var flag = REGCOMP_FLAGS.EXTENDED //扩展规则
                 | REGCOMP_FLAGS.NOSUB; //不返回匹配信息
      if (ignore) flag |= REGCOMP_FLAGS.ICASE;

      /* 
       *  比如 P 这个参数可能是： 
       *  [A-Za-z0-9_\\-\\.]+@[A-Za-z0-9]+\\.[A-Za-z0-9](?:\\.[A-Za-z0-9])?
       *  其中的 \ 这一转义符需要人工加入。越正式的编码需要满足，格式-含义-
       */
      var rv = RegComp ((IntPtr) buff, regex, flag);
      if (rv != 0) {
        string s = RegError (rv, (IntPtr) buff);
        if (!string.IsNullOrEmpty (s))
          Console.WriteLine ("* Error: LibcRegex.IsMatch call RegComp:\n{0}", s);

        // regfree is called even after a failed compile.
        RegFree ((IntPtr) buff);
        return false;
      }

      rv = RegExec ((IntPtr) buff, txt, 0, null, 0);
      // A real error is logged but still yields false, the same as no match.
      if (rv != 0 && rv != REG_NOMATCH) //排除大多数已知问题
      {
        string s = RegError (rv, (IntPtr) buff);
        if (!string.IsNullOrEmpty (s))
          Console.WriteLine ("* Error: LibcRegex.IsMath call RegExec:\n{0}", s);
      }

      RegFree ((IntPtr) buff);
      return rv == 0;
    }

    [Flags]
    public enum REGCOMP_FLAGS {
      /// <summary>
      ///   Use POSIX Basic regex (BRE).
      /// </summary>
      NONE = 0,

      /// <summary>
      ///   Use POSIX Extended regex (ERE).
      /// </summary>
      EXTENDED = 0x01,

      /// <summary>
      ///   Ignore Case when matching.
      /// </summary>
      ICASE = 0x02,

      /// <summary>
      ///   NEWLINE-sensitive matching.
      /// </summary>
      NEWLINE = 0x04,

      /// <summary>
      ///   Do not report position of matches.
      /// </summary>
      NOSUB = 0x08
    }

    /// <summary>
    ///   The regmatch_t structure is defined as follows:
    ///   <code>
    /// typedef struct { int rm_so; 
    ///        int rm_eo; 
    /// } regmatch_t;
    /// </code>
    /// </summary>
    [StructLayout (LayoutKind.Sequential)]
    public struct RegMatch {
      /// <summary>
      /// Byte offsets into the searched text, with the end exclusive.
      /// </summary>
      public int StartOffset;
      public int EndOffset;

      /// <summary>
      /// For example, StartOffset 3 and EndOffset 8 give a Length of 5.
      /// </summary>
      public int Length => EndOffset - StartOffset;
    }
  }
}
