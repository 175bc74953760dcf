/*
 * Binds the engine library's exports to managed stdcall delegates. The constructor loads each
 * dependency and then the engine, keeping every handle. Each public Ise method looks up its export
 * by name through DllImporter, casts it to the matching private delegate type and returns the
 * engine's code unchanged, so callers must check that code themselves. Methods that take a
 * StringBuilder pass its Capacity as the buffer size, so callers set the room when they create the
 * builder. Dispose frees the engine and then the dependencies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace EvaluateLib
{
    /// <summary>
    /// 评测引擎回调函数
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate Int32 ISECALLBACK(IntPtr hInst, Int32 eEventId, Int32 wParam, Int32 lParam, IntPtr pUserData);

    /// <summary>
    /// Wraps the engine library: loads its dependencies and then the engine, and calls each export
    /// by name. The libraries live until Dispose.
    /// </summary>
    public class IFlySE : IDisposable
    {
        //定义变量
        private IntPtr _hLib = IntPtr.Zero;
        /// <summary>
        /// Dependency handles in load order, kept so Dispose can free each one.
        /// </summary>
        private readonly List<IntPtr> _hDepends = new List<IntPtr>();

        public IFlySE(string iflyseDll, List<string> dependDlls)
        {
            // Dependencies load before the engine, in list order; an empty list loads only the
            // engine.
            foreach (var dependDll in dependDlls)
            {
                _hDepends.Add(DllImporter.LoadLibraryW(dependDll));
            }
            _hLib = DllImporter.LoadLibraryW(iflyseDll);
        }

        #region 函数声明

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcNoArgs();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcText(string text);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcTwoTexts(string text1, string text2);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcHandle(Int32 handle);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcData(byte[] data, Int32 length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcInputBegin(byte[] paper, Int32 paperLen, ISECALLBACK callback);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcGetResult(Int32 itemIndex, Int32 syllIndex, StringBuilder name, Int32 nameCap, ref Int32 confidence, ref Single score, ref Int32 beginPos, ref Int32 endPos);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcGetSerializeSize(ref Int32 size);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcLoadUserModel(string modelFile, ref Int32 handle, StringBuilder lastErr, Int32 lastErrCap);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate Int32 ProcAbout(string infoKey, StringBuilder msgBuf, Int32 msgBufCap);

        #endregion

        /// <summary>
        /// 根据函数名，得到函数所在的内存，然后转化成委托调用
        /// </summary>
        private Delegate InvokeMethod<T>(string funcName)
        {
            // The export is looked up on every call rather than cached, so each Ise method costs
            // one lookup per call.
            return DllImporter.InvokeMethod<T>(_hLib, funcName);
        }

        private Int32 CallNoArgs(string funcName)
        {
            return ((ProcNoArgs)InvokeMethod<ProcNoArgs>(funcName))();
        }

        public Int32 IseInitialize()
        {
            return CallNoArgs("IseInitialize");
        }

        public Int32 IseDecryptResource(string key)
        {
            return ((ProcText)InvokeMethod<ProcText>("IseDecryptResource"))(key);
        }

        public Int32 IseCreateInstance()
        {
            return CallNoArgs("IseCreateInstance");
        }

        public Int32 IseDestroyInstance()
        {
            return CallNoArgs("IseDestroyInstance");
        }

        public Int32 IseSetParam(string name, string value)
        {
            return ((ProcTwoTexts)InvokeMethod<ProcTwoTexts>("IseSetParam"))(name, value);
        }

        /// <summary>
        /// If the engine calls back after this returns, the caller must keep its own reference to
        /// the callback, because a delegate reachable only from native code may be collected.
        /// </summary>
        public Int32 IseInputBegin(byte[] paper, ISECALLBACK callback)
        {
            // paper.Length is read before the call, so a null paper throws NullReferenceException
            // without reaching the engine.
            return ((ProcInputBegin)InvokeMethod<ProcInputBegin>("IseInputBegin"))(paper, paper.Length, callback);
        }

        public Int32 IseInputAppend(byte[] data)
        {
            return ((ProcData)InvokeMethod<ProcData>("IseInputAppend"))(data, data.Length);
        }

        public Int32 IseInputFinish()
        {
            return CallNoArgs("IseInputFinish");
        }

        public Int32 IseCancel()
        {
            return CallNoArgs("IseCancel");
        }

        public Int32 IseFinalProcess()
        {
            return CallNoArgs("IseFinalProcess");
        }

        /// <summary>
        /// name, confidence, score and both positions are passed for the engine to fill; name's
        /// Capacity is passed as its size, e.g. new StringBuilder(64) allows 64.
        /// </summary>
        public Int32 IseGetResult(Int32 itemIndex, Int32 syllIndex, StringBuilder name, ref Int32 confidence, ref Single score, ref Int32 beginPos, ref Int32 endPos)
        {
            var proc = (ProcGetResult)InvokeMethod<ProcGetResult>("IseGetResult");
            return proc(itemIndex, syllIndex, name, name.Capacity, ref confidence, ref score, ref beginPos, ref endPos);
        }

        public Int32 IseGetSerializeSize(ref Int32 size)
        {
            return ((ProcGetSerializeSize)InvokeMethod<ProcGetSerializeSize>("IseGetSerializeSize"))(ref size);
        }

        /// <summary>
        /// size is passed as given rather than data.Length, so keeping data at least size bytes
        /// long is the caller's job; IseGetSerializeSize supplies that size by reference.
        /// </summary>
        public Int32 IseSerializeInstance(byte[] data, Int32 size)
        {
            return ((ProcData)InvokeMethod<ProcData>("IseSerializeInstance"))(data, size);
        }

        public Int32 IseSaveUserModel(string modelFile, string modelName)
        {
            return ((ProcTwoTexts)InvokeMethod<ProcTwoTexts>("IseSaveUserModel"))(modelFile, modelName);
        }

        /// <summary>
        /// lastErr's Capacity is passed as its room, and handle comes back by reference for use
        /// with IseBindUserModel and IseUnloadUserModel.
        /// </summary>
        public Int32 IseLoadUserModel(string modelFile, ref Int32 handle, StringBuilder lastErr)
        {
            var proc = (ProcLoadUserModel)InvokeMethod<ProcLoadUserModel>("IseLoadUserModel");
            return proc(modelFile, ref handle, lastErr, lastErr.Capacity);
        }

        public Int32 IseBindUserModel(Int32 handle)
        {
            return ((ProcHandle)InvokeMethod<ProcHandle>("IseBindUserModel"))(handle);
        }

        public Int32 IseUnloadUserModel(Int32 handle)
        {
            return ((ProcHandle)InvokeMethod<ProcHandle>("IseUnloadUserModel"))(handle);
        }

        /// <summary>
        /// msgBuf's Capacity is passed as its size, so a builder made with capacity 30 allows 30.
        /// </summary>
        public Int32 IseAbout(string infoKey, StringBuilder msgBuf)
        {
            return ((ProcAbout)InvokeMethod<ProcAbout>("IseAbout"))(infoKey, msgBuf, msgBuf.Capacity);
        }

        public void Dispose()
        {
            // The engine is freed before its dependencies, and its handle is zeroed, so later
            // lookups get a zero handle.
            DllImporter.FreeLibrary(_hLib);
            _hLib = IntPtr.Zero;
            foreach (var hDepend in _hDepends)
            {
                DllImporter.FreeLibrary(hDepend);
            }
            // Clearing the list keeps a second Dispose from freeing the dependency handles again.
            _hDepends.Clear();
        }
    }
}
