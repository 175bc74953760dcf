/*
 * Converts between marshallable structures and raw bytes by staging them in unmanaged memory, and
 * reads or writes one structure as a whole file. GetStruct reads Marshal.SizeOf(T) bytes from the
 * start of a file and passes them to BytesToStruct. SaveStruct creates or truncates the file and
 * writes the output of StructToBytes. Each conversion allocates its own block and frees it before
 * returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using EvaluateLib.EvalResult;
using EvaluateLib.Interface;

namespace EvaluateLib
{
    public class StructHelper
    {
        public T GetStruct<T>(string recordFile)
        {
            using (Stream stream = new FileStream(recordFile, FileMode.Open, FileAccess.Read))
            {
                int size = Marshal.SizeOf(typeof(T));
                byte[] bytes = new byte[size];
                // The count returned by Read is not checked. If the file is shorter than the
                // structure, the unread tail of the buffer stays zero when it is converted.
                stream.Read(bytes, 0, size);
                return BytesToStruct<T>(bytes);
            }
        }

        public void SaveStruct<T>(T record, string saveFile)
        {
            using (Stream stream = new FileStream(saveFile, FileMode.Create, FileAccess.Write))
            {
                byte[] bytes = StructToBytes<T>(record);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary> 
        /// 将Byte数组转换为指定结构体对象 
        /// </summary> 
        /// <param name="bytes">Byte数组</param> 
        public T BytesToStruct<T>(byte[] bytes)
        {
            // The block is sized to the array. The array must hold at least Marshal.SizeOf(T)
            // bytes, because PtrToStructure reads that many from the block.
            IntPtr pObject = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pObject, bytes.Length);
            T myT = (T)Marshal.PtrToStructure(pObject, typeof(T));
            // PtrToStructure has already built a managed copy, so the block can be freed before
            // the value is returned.
            Marshal.FreeHGlobal(pObject);
            return myT;
        }

        /// <summary>
        /// 将结构体换为Byte数组
        /// </summary>
        public byte[] StructToBytes<T>(T record)
        {
            int size = Marshal.SizeOf(record);
            IntPtr pObject = Marshal.AllocHGlobal(size);
            // Zero-filled first: Mono writes a char array only up to its first NUL and would leave
            // the rest of the block as it was allocated.
            Marshal.Copy(new byte[size], 0, pObject, size);
            // The false argument tells the marshaller not to release anything already in the
            // block. That is correct here because the block holds only the zeros written just
            // above.
            Marshal.StructureToPtr(record, pObject, false);
            byte[] bytes = new byte[size];
            Marshal.Copy(pObject, bytes, 0, size);
            Marshal.FreeHGlobal(pObject);
            return bytes;
        }
    }
}
