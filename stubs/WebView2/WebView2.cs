// Stand-in for the WebView2 runtime, which cannot run here: no page is rendered. The page is the
// process's standard streams: each stdin line is a message from the page, raised on the UI thread,
// and each message posted to the page is written to stdout as one JSON line.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// Completes at once and ignores env, unlike the real control, which initializes
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _host;
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control host) => _host = host;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _folders[hostName] = folderPath;

        /// <summary>
        /// No page loads: this prints the URI, adding " (not found)" when the mapped file is
        /// missing, then starts another stdin reader thread on each call that raises every line as
        /// a message through BeginInvoke.
        /// </summary>
        public void Navigate(string uri)
        {
            var url = new Uri(uri);
            bool found = _folders.TryGetValue(url.Host, out string? folder)
                && File.Exists(Path.Combine(folder, url.AbsolutePath.TrimStart('/')));
            Console.WriteLine("navigate " + uri + (found ? "" : " (not found)"));
            Console.Out.Flush();
            new Thread(() =>
            {
                string? line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string json = line;
                    _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json))));
                }
            }) { IsBackground = true }.Start();
        }

        public void PostWebMessageAsJson(string json)
        {
            Console.WriteLine(json);
            Console.Out.Flush();
        }
    }
}
