/*
 * Stand-in for Microsoft.Web.WebView2.WinForms: the WebView2 control that WolfAppRestoreLite uses,
 * over the CoreWebView2 stand-in. Headless Chromium draws nowhere, so the control shows only its
 * background colour. Windows builds use the real NuGet package.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        CoreWebView2Environment environment;

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            this.environment = environment;
            CoreWebView2 = await CoreWebView2.AttachAsync(environment);
        }

        /// <summary>The browser ends with the control, and without raising ProcessFailed.</summary>
        protected override void Dispose(bool disposing) {
            if (disposing && environment != null) environment.Close();
            base.Dispose(disposing);
        }
    }
}
