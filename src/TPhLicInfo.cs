/*
 * Mirrors a native licence record for interop. Sequential layout with Pack = 1 keeps the declared
 * field order and leaves no padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace EvaluateLib
{
    #region TPhLicInfo
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TPhLicInfo
    {
        /// <summary>
        /// ByValTStr SizeConst counts the terminating null, so SerialNumber holds at most 28
        /// characters inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 29)]
        public string SerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 29)]
        public string MachineCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
        public string ActiveCode;
        public Int32 UserInfoSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16384)]
        public char[] UserInfo;
    }
    #endregion
}
