// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms / .Core), used by builds
// that are not on Windows, where the Edge WebView2 runtime cannot exist. It is a renderer and is not
// rebuilt: it renders nothing, ignores what the program hands it, and answers every script with JSON null.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
#pragma warning disable CS0067 // the stand-in has no page to send messages
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public void Navigate(string uri) { }

        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    }

    public static class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "stand-in";
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
