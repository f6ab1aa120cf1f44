/*
 * Checks two settings readers. The first is the encrypted round trip of the supported display list
 * through XMLSerializerEx and XmlCryptography. The second is AccessIni's reading of INI values by
 * section and key, including letter case, padding, absent keys and a call that takes no path.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using WinISP.BaseClass;
using XMLSerialization;
using Xunit;

namespace WinISP.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EncryptedModelListReadsBackOnlyWithItsKey()
        {
            string file = Path.GetTempFileName();
            MonitorInfoXML models = new MonitorInfoXML();
            models.MonitorInfoList.Add(new MonitorInfo { ModelName = "VLT-27Q", Key = { 0x00123409, 0x80123408 } });
            using (Aes key = Aes.Create())
            using (Aes other = Aes.Create())
            {
                XMLSerializerEx.Serialize(models, file, key);

                // With a key, the file holds Base64 cipher text, so no XML tag shows in it.
                Assert.DoesNotContain("<", File.ReadAllText(file));
                // The decrypted text must hold no NUL characters alongside the XML.
                Assert.DoesNotContain("\0", XmlCryptography.DecryptXML(File.ReadAllText(file), key));
                MonitorInfo read = XMLSerializerEx.DeSerialize<MonitorInfoXML>(file, key).MonitorInfoList[0];
                Assert.Equal("VLT-27Q", read.ModelName);
                Assert.Equal(new List<uint> { 0x00123409, 0x80123408 }, read.Key);
                // A second, independent AES key must fail; ThrowsAny also accepts exceptions
                // derived from CryptographicException.
                Assert.ThrowsAny<CryptographicException>(() => XMLSerializerEx.DeSerialize<MonitorInfoXML>(file, other));
            }
        }

        [Fact]
        public void FwConfigValuesAreReadWithoutRegardToCase()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // Section and key names here differ in case from the lookups below. The UIType value
            // carries spaces that the read must not return.
            File.WriteAllText(Path.Combine(dir, AccessIni.pathfwconfig), "[Config]\r\n UIType = 1 \r\ntimeout=30\r\n[Customer Type]\r\nIs Check Tester=0\r\n");
            string inipath = dir + "\\" + AccessIni.pathfwconfig;

            Assert.Equal("1", AccessIni.GetProfileString("config", "uitype", inipath).ToString());
            Assert.Equal("30", AccessIni.GetProfileString("config", "timeout", inipath).ToString());
            // IsCheckTester takes no path, so it runs with dir as the current directory. The
            // finally block restores the previous directory for later tests.
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                Assert.False(AccessIni.IsCheckTester());
                // The file is rewritten with the section but without the key, and the answer
                // becomes true.
                File.WriteAllText(Path.Combine(dir, AccessIni.pathfwconfig), "[Customer Type]\r\n");
                AccessIni.IsShowErrorMsg = false;
                Assert.True(AccessIni.IsCheckTester());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void AMissingKeyReadsEmpty()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "[config]\nversion=1.5\n");
            AccessIni.IsShowErrorMsg = false;

            // An absent key in a present section reads as an empty string.
            Assert.Equal("", AccessIni.GetProfileString("config", "hw_name", file).ToString());
        }
    }
}
