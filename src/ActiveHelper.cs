/*
 * Loads a native library when an instance is built and calls its WriteSn export through a StdCall
 * delegate. The constructor keeps the library handle, and WriteSn looks the export up by name on
 * every call rather than caching it. The finalizer frees the handle when the object is collected,
 * so no explicit release call exists.
 */
using System;
using System.Runtime.InteropServices;


namespace EvaluateLib
{
    public class ActiveHelper
    {
        //定义变量
        private IntPtr _hLib = IntPtr.Zero;

        public ActiveHelper(string libFile)
        {
            _hLib = DllImporter.LoadLibraryW(libFile);
        }

        /// <summary>
        /// 函数声明
        /// </summary>        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcWriteSn(string snText, string dat);

        /// <summary>
        /// 根据函数名，得到函数所在的内存，然后转化成委托调用
        /// </summary>
        /// <param name="funcName"></param>
        /// <returns></returns>
        private Delegate InvokeMethod<T>(string funcName)
        {
            return DllImporter.InvokeMethod<T>(_hLib, funcName);
        }

        public void WriteSn(string sn, string datFile)
        {
            var proc = (ProcWriteSn)InvokeMethod<ProcWriteSn>("WriteSn");
            proc(sn, datFile);
        }

        ~ActiveHelper()
        {
            DllImporter.FreeLibrary(_hLib);
        }



    }
}
