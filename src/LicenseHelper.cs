/*
 * Reads and builds license records. GetLicense reads a TPhLicInfo struct from the license file
 * through StructHelper and maps it into a LicenseInfo. Along the way it turns the zero-padded
 * user-info char array into a UserInfo by parsing comma-separated key=value pairs. ToTphUserInfo
 * goes the other way: it packs a UserInfo back into that char layout and prefixes the serial
 * number with one character that GetLicense strips. The three extern methods call exports of
 * ActiveHelper.dll directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvaluateLib
{
    public class LicenseHelper
    {
        /// <summary>
        /// Static and shared: the constructor and every GetLicense call overwrite it, so
        /// GetLicenseInfo on any instance reads whichever path was set last.
        /// </summary>
        private static string _licFile;
        private static StructHelper _recMgr = new StructHelper();

        [DllImport("ActiveHelper.dll")]
        public static extern Int32 WriteSn(string sn, string datFile);

        [DllImport("ActiveHelper.dll")]
        public static extern Int32 WriteMcode(string mcode, string datFile);

        [DllImport("ActiveHelper.dll")]
        public static extern Int32 WriteActCode(string actCode, string datFile);

        public LicenseHelper(string licFile)
        {
            _licFile = licFile;
        }

        public LicenseInfo GetLicenseInfo()
        {
            return GetLicense(_licFile);
        }

        public static LicenseInfo GetLicense(string licFile)
        {
            _licFile = licFile;
            var tphLic = GetTphLicInfo(licFile);
            var licInfo = new LicenseInfo();
            licInfo.UserInfo = GetUserInfo(tphLic.UserInfo);
            licInfo.ActiveCode = tphLic.ActiveCode;
            licInfo.MachineCode = tphLic.MachineCode;
            // Drops the first character, the prefix ToTphUserInfo adds, then trims. A null or
            // empty serial number leaves SerialNumber null.
            if (!string.IsNullOrEmpty(tphLic.SerialNumber)) licInfo.SerialNumber = tphLic.SerialNumber.Substring(1).Trim();

            licInfo.UserInfoSize = tphLic.UserInfoSize;
            return licInfo;
        }

        private static TPhLicInfo ToTphUserInfo(LicenseInfo licInfo)
        {
            var retVal = new TPhLicInfo
            {
                SerialNumber = '\x1b' + licInfo.SerialNumber,
                ActiveCode = licInfo.ActiveCode,
                MachineCode = licInfo.MachineCode,
                UserInfo = ToUserInfoArray(licInfo.UserInfo)
            };
            return retVal;
        }

        private static TPhLicInfo GetTphLicInfo(string licFile)
        {
            if (!File.Exists(licFile))
            {
                // A missing file throws here, before any struct read is attempted.
                throw new FileNotFoundException("can't find license file!");
            }
            var retVal = _recMgr.GetStruct<TPhLicInfo>(licFile);
            return retVal;
        }

        private static UserInfo GetUserInfo(Char[] userArr)
        {
            var user = new UserInfo();
            if (userArr == null || userArr.Length == 0) return user;
            var userStrB = new StringBuilder();
            foreach (Char chr in userArr)
            {
                // Zero chars are skipped wherever they sit, so the odd-index layout written by
                // ToUserInfoArray reads back as the packed text, and trailing padding disappears.
                if (chr != 0)
                {
                    userStrB.Append(chr);
                }
            }
            var infoStr = userStrB.ToString();
            var infoVals = infoStr.Split(new String[] {","}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var infoVal in infoVals)
            {
                if (infoVal.Contains("="))
                {
                    // Only the text between the first and any second '=' is kept, so "_nam=Li"
                    // sets Name to "Li". Pairs with unknown keys are ignored, and a later
                    // duplicate key overwrites an earlier one.
                    var infoVals2 = infoVal.Split(new String[] {"="}, StringSplitOptions.None);
                    if (infoVals2[0] == "_nam") user.Name = infoVals2[1];
                    if (infoVals2[0] == "_age") user.Age = infoVals2[1];
                    if (infoVals2[0] == "_sex") user.Sex = infoVals2[1];
                    if (infoVals2[0] == "_occ") user.Occupation = infoVals2[1];
                    if (infoVals2[0] == "_tel") user.Telephone = infoVals2[1];
                    if (infoVals2[0] == "_mai") user.Mail = infoVals2[1];
                    if (infoVals2[0] == "_add") user.Adddate = infoVals2[1];
                }
            }
            return user;
        }



        private static Char[] ToUserInfoArray(UserInfo userInfo)
        {
            userInfo = userInfo ?? new UserInfo();

            var usertValDic = new Dictionary<string, string>();
            usertValDic.Add("_nam", userInfo.Name);
            usertValDic.Add("_age", userInfo.Age);
            usertValDic.Add("_sex", userInfo.Sex);
            usertValDic.Add("_occ", userInfo.Occupation);
            usertValDic.Add("_tel", userInfo.Telephone);
            usertValDic.Add("_mai", userInfo.Mail);
            usertValDic.Add("_add", userInfo.Adddate);

            var userInfoStrB = new StringBuilder();
            foreach (var item in usertValDic)
            {
                userInfoStrB.Append(string.Format("{0}={1}", item.Key, item.Value));
                userInfoStrB.Append(",");
            }

            // Since only odd indices receive text, the buffer holds up to 8192 text chars; longer
            // text is cut off.
            var charLen = 1024 * 8 * 2;
            var retVal = new Char[charLen];
            var pos = 0;
            // Each step writes one char at an odd index and advances a twice, leaving the even
            // slots zero. pos stops at Length - 1, so the final trailing comma is not copied:
            // "_nam=," puts its first five chars at 1, 3, 5, 7 and 9 and omits the comma.
            for (var a = 1; a < charLen; a++)
            {
                if (pos < userInfoStrB.Length - 1)
                {
                    var chr = userInfoStrB[pos];
                    retVal[a] = chr;
                    a++;
                    pos++;
                }
                else
                {
                    break;
                }
            }
            return retVal;
        }
    }

}
