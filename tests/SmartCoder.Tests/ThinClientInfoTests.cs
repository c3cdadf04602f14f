/*
 * Tests the ThinClientInfo object that JavaScriptInterop exposes. The first test checks that
 * Version equals the product version of the assembly that holds Main. The second test serves fixed
 * bytes from a local HttpListener on a free port. It gets the interop object from the Browser
 * inside a real Main, then checks that DownloadAndInstall returns false in three cases.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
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
        public void DownloadAndInstall_StartsNothing_OnAWrongMd5_AFailedDownload_OrAnotherServer()
        {
            byte[] setup = Encoding.ASCII.GetBytes("setup");
            string md5;
            using (var checksum = MD5.Create())
            {
                // The hash is written as lower-case hex with no dashes, in the same 32-character
                // form as the wrong checksum below.
                md5 = BitConverter.ToString(checksum.ComputeHash(setup)).Replace("-", "").ToLower();
            }
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Binding to port 0 lets the system pick a free port. It is released by Stop and then
            // reused by the HttpListener. Nothing listens on port + 1.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string server = "http://127.0.0.1:" + port + "/";
            string otherServer = "http://127.0.0.1:" + (port + 1) + "/";

            using (var listener = new HttpListener())
            using (var main = new Main())
            {
                listener.Prefixes.Add(server);
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        // Only /setup.exe gets status 200, but the same bytes are written for
                        // every path. So the failed download case depends on the status code, not
                        // the body.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/setup.exe" ? 200 : 404;
                        context.Response.OutputStream.Write(setup, 0, setup.Length);
                        context.Response.Close();
                    }
                });
                var info = ((JavaScriptInterop)main.Controls.OfType<Browser>().Single().ObjectForScripting).ThinClientInfo;

                main.Navigate(server + "SmartCoder.html");
                // Right path, wrong checksum.
                Assert.False(info.DownloadAndInstall(server + "setup.exe", "0123456789abcdef0123456789abcdef"));
                // Right checksum, but the path returns 404.
                Assert.False(info.DownloadAndInstall(server + "gone.exe", md5));
                main.Navigate(otherServer + "SmartCoder.html");
                // Right file and checksum, but Main has navigated to a page on the other port.
                Assert.False(info.DownloadAndInstall(server + "setup.exe", md5));
            }
        }
    }
}
