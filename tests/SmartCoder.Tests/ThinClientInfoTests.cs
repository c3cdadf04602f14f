using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using MelneVan.ThinClient.UI;
using Xunit;

namespace MelneVan.ThinClient.Tests
{
    public class ThinClientInfoTests
    {
        [Fact]
        public void Version_IsTheProgramsProductVersion()
        {
            var info = new JavaScriptInterop(new Browser()).ThinClientInfo;

            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(Main).Assembly.Location).ProductVersion, info.Version);
        }

        [Fact]
        public void DownloadAndInstall_StartsNothing_OnAWrongMd5OrAFailedDownload()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smartcoder-tests-server")).FullName;
            string file = Path.Combine(folder, "setup.exe");
            File.WriteAllText(file, "setup");
            string md5;
            using (var checksum = MD5.Create())
            {
                md5 = BitConverter.ToString(checksum.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLower();
            }
            var info = new ThinClientInfo();

            Assert.False(info.DownloadAndInstall(new Uri(file).AbsoluteUri, "0123456789abcdef0123456789abcdef"));
            Assert.False(info.DownloadAndInstall(new Uri(file + ".gone").AbsoluteUri, md5));
        }
    }
}
