using System;
using System.Windows.Forms;

namespace MelneVan.ThinClient.UI
{
    /// <summary>
    /// A WebBrowser that also records the server it was first pointed at.
    /// </summary>
    public class Browser : WebBrowser
    {
        public Browser()
        {
            ScriptDelegate = new InvokeScript(InvokeJS);
        }

        public delegate object InvokeScript(string method, object[] args);

        public InvokeScript ScriptDelegate;

        /// <summary>
        /// The coder server that Main pointed the browser at; Url changes as the browser navigates.
        /// </summary>
        public Uri ServerUrl;

        /// <summary>
        /// Needs a loaded Document; before the first navigation Document is null.
        /// </summary>
        public object InvokeJS(string method, object[] args)
        {
            return Document.InvokeScript(method, args);
        }
    }
}
