/*
 * Stand-in for the WebView2 WinForms control: an empty control whose core is the stand-in
 * CoreWebView2 from the Core stand-in assembly.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = CoreWebView2.Create(environment);
            return Task.FromResult(0);
        }
    }
}
