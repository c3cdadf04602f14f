/*
 * Main window that hosts the browser control, chooses which server it loads and handles the menu
 * commands. Navigate turns a command-line environment name into a URL and window title, and every
 * choice ends in SetURL, which sets both the browser's address and its fixed ServerUrl. Page
 * scripts reach the application through the JavaScriptInterop object installed as the browser's
 * scripting object.
 */
using System;
using System.Windows.Forms;

using log4net;
using MelneVan.ThinClient.UI;

namespace MelneVan.ThinClient.UI
{
    public partial class Main : Form
    {
        ILog log = LogManager.GetLogger(typeof(Main));

        private JavaScriptInterop jsi;

        public Main()
        {
            InitializeComponent();

            jsi = new JavaScriptInterop(browser);
            // ObjectForScripting makes jsi reachable from page script as window.external.
            browser.ObjectForScripting = jsi;
        }

        /// <summary>
        /// Null or empty selects production; a value starting with "http" is used as the URL
        /// itself; known short names map to fixed servers, and an unrecognised name falls back to
        /// production. For example, "uat" loads the UAT server with its own window title.
        /// </summary>
        public void Navigate(string environment)
        {
            if (string.IsNullOrEmpty(environment))
            {
                SetProductionURL();
            }
            else if (environment.StartsWith("http"))
            {
                // The prefix test is case-sensitive and also accepts "https" addresses.
                SetURL(environment, "Smart Coder (custom)");
            }
            else
            {
                switch (environment)
                {
                    case "dev":
                        SetDevelopmentURL();
                        break;
                    case "superdev":
                        SetSuperDevURL();
                        break;
                    case "sprinttest":
                        SetSprintTestURL();
                        break;
                    case "uat":
                        SetUATURL();
                        break;
                    case "mc":
                        SetMultiCompanyURL();
                        break;
                    case "mechuat":
                        SetMechanicalUATURL();
                        break;
                    case "sstest":
                        SetSmartSupportTestURL();
                        break;
                    case "prodbr":
                        SetBrasilProductionURL();
                        break;
                    default:
                        SetProductionURL();
                        break;
                }
            }
        }

        private void printToolStripMenuItem_Click(object sender, EventArgs e)
        {
            log.Debug("Print requested");
            browser.ShowPrintDialog();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            log.Debug("Exit requested");

            Application.Exit();
        }

        private void restartAppToolStripMenuItem_Click(object sender, EventArgs e)
        {
            log.Debug("Restart requested");

            // Reloads the current page completely; the process and its objects are not restarted.
            browser.Refresh(WebBrowserRefreshOption.Completely);
        }

        private void SetDevelopmentURL()
        {
            SetURL("http://127.0.0.1:8888/SmartCoderDev.html?gwt.codesvr=127.0.0.1:9997", "Smart Coder (Development)");
        }

        private void SetSuperDevURL()
        {
            SetURL("http://127.0.0.1:8888/SmartCoderDev.html", "Smart Coder (Development)");
        }

        private void SetSprintTestURL()
        {
            SetURL("https://adfs2.coderportal.example/smartcoder", "Smart Coder (Sprint Test)");
        }

        private void SetUATURL()
        {
            SetURL("https://adfs3.coderportal.example/smartcoder", "Smart Coder (UAT)");
        }

        private void SetMultiCompanyURL()
        {
            SetURL("https://adfs4.coderportal.example/smartcoder", "Smart Coder (Multi-Company Test)");
        }

        private void SetMechanicalUATURL()
        {
            SetURL("https://adfs5.coderportal.example/smartcoder", "Smart Coder (Mechanical UAT)");
        }

        private void SetSmartSupportTestURL()
        {
            SetURL("https://adfs6.supportportal.example/smartcoder", "Smart Coder (SmartSupport Test)");
        }

        private void SetBrasilProductionURL()
        {
            SetURL("https://adfsbr.coderportal.example/smartcoder", "Smart Coder (Brasil)");
        }

        private void SetProductionURL()
        {
            SetURL("https://adfs.coderportal.example/smartcoder", "Smart Coder");
        }

        private void SetURL(string url, string title)
        {
            log.InfoFormat("Browser pointing to {0}", url);
            // ServerUrl keeps this starting address while Url changes as the user browses;
            // ThinClientInfo checks update downloads against ServerUrl.
            browser.Url = browser.ServerUrl = new Uri(url);
            this.Text = title;
        }
    }
}
