using System.Windows.Forms;

namespace MelneVan.ThinClient.UI
{
    public class Browser : WebBrowser
    {
        public Browser()
        {
            ScriptDelegate = new InvokeScript(InvokeJS);
        }

        public delegate object InvokeScript(string method, object[] args);

        public InvokeScript ScriptDelegate;

        public object InvokeJS(string method, object[] args)
        {
            return Document.InvokeScript(method, args);
        }
    }
}
