// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms / .Core), used by builds
// that are not on Windows, where the Edge WebView2 runtime cannot exist. It is a renderer and is not
// rebuilt: it renders nothing, keeps what the program hands it, and answers every script with JSON null.
using System;
using System.Collections.Generic;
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
        /// <summary>Virtual host name to folder, as the program mapped them.</summary>
        public Dictionary<string, string> VirtualHosts { get; } = new Dictionary<string, string>();
        /// <summary>Every message the program posted to the page, newest last.</summary>
        public List<string> PostedMessages { get; } = new List<string>();
        public string? Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => VirtualHosts[hostName] = folderPath;

        public void Navigate(string uri) => Source = uri;

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedMessages.Add(webMessageAsJson);

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>Lets a caller play the page's side: raises WebMessageReceived as the page's post() would.</summary>
        public void RaiseWebMessage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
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
