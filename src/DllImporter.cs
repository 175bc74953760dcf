using System;
using System.Runtime.InteropServices;

namespace EvaluateLib
{
    public static class DllImporter
    {
        /// <summary>
        /// The path is marshalled as LPWStr so that paths with non-ANSI characters load. On failure
        /// the call returns IntPtr.Zero, and SetLastError lets Marshal.GetLastWin32Error read the
        /// cause.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)]String lpLibFileName); // Strings will be marshalled as LPWStr instead of LPStr :)

        /// <summary>
        /// kernel32 exports GetProcAddress only in ANSI form, so the name must stay LPStr.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]String lpProcName); // Still Ansi

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int FreeLibrary(IntPtr hLibModule);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr childPtr, IntPtr parentPtr);

        /// <summary> 
        /// 调用非托管方法
        /// </summary> 
        /// <param name="hLib">操作非托管DLL句柄对象</param> 
        /// <param name="funcName">函数名称</param> 
        public static Delegate InvokeMethod<T>(IntPtr hLib, String funcName)
        {
            IntPtr funPtr = GetProcAddress(hLib, funcName);
            // A library that failed to load (a zero handle) or a missing export gives a zero address.
            if (funPtr == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(string.Format(hLib == IntPtr.Zero ? "{0}: the library is not loaded" : "{0}: no such export", funcName));
            }
            return Marshal.GetDelegateForFunctionPointer(funPtr, typeof(T));
        }

        /// <summary> 
        /// 将Byte数组转换为IntPtr指针 
        /// </summary> 
        /// <param name="bytes">byte数组</param> 
        /// <param name="hObject">the pin on bytes: the caller frees it with Free() once the pointer is no longer used</param> 
        public static IntPtr BytesToPtr(byte[] bytes, out GCHandle hObject)
        {
            //该释放由外层方法来处理
            hObject = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            return hObject.AddrOfPinnedObject();
        }

        /// <summary> 
        /// 将Byte数组转换为IntPtr指针 
        /// </summary> 
        /// <param name="bytes">byte数组</param> 
        public static IntPtr BytesToPtr2(byte[] bytes)
        {
            //该释放由外层方法来处理
            IntPtr pObject = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pObject, bytes.Length);
            return pObject;
        }

        /// <summary> 
        /// 将IntPtr指针转换为Byte数组 
        /// </summary> 
        /// <param name="pPoint">IntPtr指针</param> 
        /// <param name="size">数据大小</param> 
        public static byte[] PtrToBytes(IntPtr pPoint, int size)
        {
            byte[] iData = new byte[size];
            Marshal.Copy(pPoint, iData, 0, size);
            return iData;
        }
    }
}
