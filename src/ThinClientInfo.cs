/*
 * Reports the application version and downloads, checks and runs a software update on request.
 * DownloadAndInstall accepts only URLs with the same scheme, host and port as the browser's
 * starting server, saves the file under its own name in the temp folder, hashes it with MD5 and,
 * if the hash matches the expected one, starts it and ends the application.
 */
using log4net;
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using MelneVan.ThinClient.UI;

namespace MelneVan.ThinClient
{
    [ComVisible(true)]
    public class ThinClientInfo
    {
        private ILog log = LogManager.GetLogger(typeof(ThinClientInfo));
        private Browser browser;

        public ThinClientInfo(Browser browser)
        {
            this.browser = browser;
        }

        public string Version {
            get
            {
                log.DebugFormat("Returning version as: {0}", Application.ProductVersion);

                return Application.ProductVersion;
            }
        }

        public bool DownloadAndInstall(string url, string md5)
        {
            // Only a file from the server that the program was started on is run.
            string server = browser.ServerUrl.GetLeftPart(UriPartial.Authority) + "/";
            if (!url.StartsWith(server, StringComparison.OrdinalIgnoreCase))
            {
                log.ErrorFormat("Software download {0} is not from {1}.", url, server);
                return false;
            }

            bool result = false;
            string tempFilename = Path.Combine( Path.GetTempPath(),
                Path.GetFileName(url)
            );
            string downloadedMd5 = null;

            try
            {
                if (File.Exists(tempFilename))
                {
                    File.Delete(tempFilename);
                }

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(url, tempFilename);
                    using (var checksum = MD5.Create())
                    {
                        using (var stream = File.OpenRead(tempFilename))
                        {
                            // BitConverter gives dash-separated uppercase hex such as "0A-1B-...";
                            // the dashes are removed and the text lowercased to "0a1b...".
                            downloadedMd5 = BitConverter.ToString(checksum.ComputeHash(stream));
                            downloadedMd5 = downloadedMd5.Replace("-", "").ToLower();

                            log.DebugFormat("Download completed with MD5: {0}", downloadedMd5);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any download or hashing error is only logged; downloadedMd5 keeps whatever value
                // it had, and the comparison below decides what happens.
                log.Error(e.Message);
            }

            // The comparison ignores case, so an uppercase expected hash matches too.
            if (string.Equals(downloadedMd5, md5, StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(tempFilename);

                result = true;

                // The downloaded file is started first, then the message loop is asked to end; the
                // method still returns true to its caller.
                Application.Exit();
            }
            else
            {
                log.ErrorFormat("MD5 for software download {0} did not match expected {1}.", downloadedMd5, md5);
            }

            return result;
        }
    }
}
