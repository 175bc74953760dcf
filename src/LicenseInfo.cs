/*
 * Holds license fields as plain read-write properties with no validation. LicenseHelper.GetLicense
 * fills it from the license file, with SerialNumber already stripped of its first character and
 * trimmed, and UserInfo parsed from the stored key=value text.
 */
using System;

namespace EvaluateLib
{
    public class LicenseInfo
    {
        private string _serialNumber;
        private string _machineCode;
        private string _activeCode;
        private Int32 _userInfoSize;
        private UserInfo _userInfo;


        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public string MachineCode
        {
            get { return _machineCode; }
            set { _machineCode = value; }
        }

        public string ActiveCode
        {
            get { return _activeCode; }
            set { _activeCode = value; }
        }

        public Int32 UserInfoSize
        {
            get { return _userInfoSize; }
            set { _userInfoSize = value; }
        }

        public UserInfo UserInfo
        {
            get { return _userInfo; }
            set { _userInfo = value; }
        }




    }
}
