/*
 * Checks the parts of the library that do not involve audio. It marshals a TPhLicInfo struct to
 * bytes and to files with StructHelper, and reads licenses through LicenseHelper, including
 * trimming of the serial and parsing of the user info. It also covers the JSON form of evaluation
 * results with their AdditionalInfo field, and how EvalOptions sets the engine version. The last
 * test writes license fields through native helper functions, then checks that a later reader sees
 * them and that a refused write leaves the file untouched.
 */
using System;
using System.IO;
using EvaluateLib.EvalResult;
using Newtonsoft.Json;
using Xunit;

namespace EvaluateLib.Tests
{
    public class ResultAndStructTests
    {
        /// <summary>
        /// Empty subclass so the test can create an OREBase instance and use its option and result
        /// members.
        /// </summary>
        private class VersionedEngine : OREBase
        {
        }

        [Fact]
        public void StructRoundTripsThroughBytesAndFile()
        {
            var helper = new StructHelper();
            var lic = new TPhLicInfo { SerialNumber = "SN-1", MachineCode = "MC-2", ActiveCode = "AC-3", UserInfoSize = 7, UserInfo = new char[16384] };
            lic.UserInfo[0] = 'x';
            byte[] bytes = helper.StructToBytes(lic);
            // The byte count comes from the struct's marshalled layout, not from the lengths of
            // the strings stored in it.
            Assert.Equal(16482, bytes.Length);
            Assert.Equal("MC-2", helper.BytesToStruct<TPhLicInfo>(bytes).MachineCode);

            string file = Path.GetTempFileName();
            helper.SaveStruct(lic, file);
            var back = helper.GetStruct<TPhLicInfo>(file);
            Assert.Equal(new[] { "SN-1", "MC-2", "AC-3" }, new[] { back.SerialNumber, back.MachineCode, back.ActiveCode });
            Assert.Equal(7, back.UserInfoSize);
            Assert.Equal('x', back.UserInfo[0]);
        }

        [Fact]
        public void ResultSerializesAndKeepsAdditionalInfo()
        {
            var result = new EvaluatingResult { Score = 87.5f };
            result.DetailVeracity.Add(new SentEvalDetailVeracity { Txt = "Hello." });
            // A new result starts with an empty JSON object as its additional info.
            Assert.Equal("{}", result.AdditionalInfo);

            result.AdditionalInfo = "{\"speed\":\"fast\"}";
            // A blank value is ignored and the earlier JSON is kept, as the next assert shows.
            result.AdditionalInfo = "   ";
            Assert.Equal("fast", result.GetAdditionalInfo()["speed"]);
            // The setter rejects malformed JSON by throwing a JSON exception.
            Assert.ThrowsAny<JsonException>(() => result.AdditionalInfo = "{\"speed\":");

            string json = new ClientEvalResult { EvalJsonModel = result }.ToString();
            Assert.Contains("\"Score\":87.5", json);
            Assert.Contains("\"Txt\":\"Hello.\"", json);
            // AdditionalInfo is serialized as a string that holds JSON, so its inner quotes appear
            // escaped.
            Assert.Contains("\"AdditionalInfo\":\"{\\\"speed\\\":\\\"fast\\\"}\"", json);
        }

        [Fact]
        public void EvalOptionsSetEngineVersion()
        {
            var engine = new VersionedEngine();
            engine.EvalOptions = new EvalOptions { EngineVersion = "2.1" };
            Assert.Equal("2.1", engine.EngineVersion);
            // Setting EvalOptions also copies its EngineVersion to the engine and shares the same
            // options object with EvalResult.
            Assert.Same(engine.EvalOptions, engine.EvalResult.EvalOptions);
        }

        [Fact]
        public void LicenseIsReadFromTheFile()
        {
            // The serial has a leading escape character and a trailing space, and the reader is
            // expected to strip both.
            var lic = new TPhLicInfo { SerialNumber = "\u001bABCD-1234 ", MachineCode = "M1", ActiveCode = "A1", UserInfo = new char[16384] };
            "_nam=Tom,_age=20,".CopyTo(0, lic.UserInfo, 0, 17);
            string file = Path.GetTempFileName();
            new StructHelper().SaveStruct(lic, file);

            LicenseInfo info = LicenseHelper.GetLicense(file);
            Assert.Equal("ABCD-1234", info.SerialNumber);
            Assert.Equal("M1", info.MachineCode);
            // UserInfo is parsed from comma-separated key=value pairs, with _nam mapped to Name
            // and _age mapped to Age.
            Assert.Equal("Tom", info.UserInfo.Name);
            Assert.Equal("20", info.UserInfo.Age);
            Assert.Throws<FileNotFoundException>(() => LicenseHelper.GetLicense(file + ".missing"));
        }

        [Fact]
        public void LicenseFieldsWrittenNativelyReadBack()
        {
            string file = Path.Combine(TestAudio.NewTempDir(), "license.dat");
            // Each writer returns 0 on success. The file does not exist yet in the new directory,
            // so this first call creates it.
            Assert.Equal(0, LicenseHelper.WriteSn("OLD-SERIAL", file));
            Assert.Equal(0, LicenseHelper.WriteMcode("MACHINE-01", file));
            Assert.Equal(0, LicenseHelper.WriteActCode("ACTIVE-02", file));
            // The serial is then overwritten through ActiveHelper, loaded from the DLL next to the
            // tests, and the read below sees the new value.
            new ActiveHelper(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActiveHelper.dll")).WriteSn("NEW-SERIAL", file);

            LicenseInfo info = new LicenseHelper(file).GetLicenseInfo();
            Assert.Equal(new[] { "NEW-SERIAL", "MACHINE-01", "ACTIVE-02" }, new[] { info.SerialNumber, info.MachineCode, info.ActiveCode });

            byte[] before = File.ReadAllBytes(file);
            // A 28-character serial is refused with a non-zero code, and the file bytes must stay
            // exactly as before.
            Assert.NotEqual(0, LicenseHelper.WriteSn(new string('9', 28), file));
            Assert.Equal(before, File.ReadAllBytes(file));
        }
    }
}
