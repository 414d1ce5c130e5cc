/*
 * Reads a block of system constants once from a native function in the host process and exposes it
 * as a managed Defs value. The static constructor copies the native struct into a managed copy; if
 * the native call returns null it throws, and any later use of the type then fails with a type
 * initialization error.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaBex
{
    public static class OsDefs
    {
        const string LIB_NAME = "__Internal";       // 链接到宿主进程中的本地库。
        static readonly Defs? _defs = null;

        [DllImport(LIB_NAME, EntryPoint = "get_system_defines", SetLastError = true)]
        static extern IntPtr GetSystemDefines();  // 取得本地系统常量定义结构的指针。

        /// <summary>
        /// 返回从本地库读取的系统常量定义，Defs结构只读。
        /// </summary>
        public static Defs Defs
        {
            get
            {
                // Defs returns the copy made at initialization; this throw covers the case where
                // the field holds no value.
                if (!_defs.HasValue)
                    throw new Exception();
                return _defs.Value;
            }
        }
        /// <summary>
        /// //* 调用本地库取得系统中的常量，以数值存到当前结构中。
        /// </summary>
        static OsDefs()
        {           
            IntPtr ptr = GetSystemDefines();
            if (ptr == IntPtr.Zero) 
                throw new Exception();
            
            // 将非托管内存中的数据复制到新的托管结构中。
            _defs = Marshal.PtrToStructure<Defs>(ptr);              
        }
    }
}
