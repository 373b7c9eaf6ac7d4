/*
 * Stand-in for the WebView2 Core assembly, where no WebView2 browser runtime exists. It has only
 * the members the setup uses. Navigate fetches the page for real, and once it has loaded, the
 * stand-in plays the page's part of the download protocol: hello, origin-plan with no peers,
 * chunks fetched from the release URL with Range requests, progress, complete or error, and it
 * stops on stop. Messages reach the host on the thread that created the control, like the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0.0.0-standin"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext context;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        readonly HttpClient http = new HttpClient();
        readonly CancellationTokenSource stopped = new CancellationTokenSource();
        string source, nonce, url;
        long size, originBytes;
        int count, nextId;
        readonly List<int> missing = new List<int>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        CoreWebView2() { context = SynchronizationContext.Current ?? new SynchronizationContext(); }

        internal static CoreWebView2 Create(CoreWebView2Environment environment) { return new CoreWebView2(); }

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var completed = new CoreWebView2NavigationCompletedEventArgs();
            try {
                using (HttpResponseMessage response = await http.GetAsync(uri, stopped.Token)) completed.IsSuccess = response.IsSuccessStatusCode;
            } catch (Exception) { completed.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect; }
            NavigationCompleted?.Invoke(this, completed);
            if (!completed.IsSuccess) return;
            source = uri;
            Post(new { op = "hello" });
        }

        /// <summary>
        /// What the page does with each message from the host.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(webMessageAsJson);
            string op = (string)data["op"];
            if (op == "stop") { stopped.Cancel(); return; }
            if (stopped.IsCancellationRequested) return;
            if (op == "start") {
                nonce = (string)data["nonce"];
                var release = (Dictionary<string, object>)data["release"];
                url = (string)release["url"]; size = Convert.ToInt64(release["size"]);
                if (release["chunks"] == null) { Post(new { op = "error", nonce, message = "release has no chunk list" }); return; }
                for (int i = 0; i < ((System.Collections.ArrayList)release["chunks"]).Count; i++) missing.Add(i);
                Post(new { op = "origin-plan", nonce, peers = 0 });
            } else if (op == "stored") {
                if (data.ContainsKey("error")) return;
                if (Convert.ToInt32(data["id"]) == 0) {
                    var stored = (System.Collections.ArrayList)data["completed"];
                    foreach (object index in stored) missing.Remove(Convert.ToInt32(index));
                    count = stored.Count;
                } else count++;
                Post(new { op = "progress", nonce, completed = count, peers = 0 });
                Next();
            }
        }

        async void Next()
        {
            if (missing.Count == 0) { Post(new { op = "complete", nonce, peerBytes = 0, originBytes }); return; }
            int index = missing[0]; missing.RemoveAt(0);
            long from = index * 524288L, to = Math.Min(size, from + 524288L) - 1;
            try {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, to);
                    using (HttpResponseMessage response = await http.SendAsync(request, stopped.Token)) {
                        response.EnsureSuccessStatusCode();
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                        originBytes += bytes.Length;
                        Post(new { op = "chunk", nonce, id = ++nextId, index, data = Convert.ToBase64String(bytes) });
                    }
                }
            } catch (Exception error) {
                if (!stopped.IsCancellationRequested) Post(new { op = "error", nonce, message = error.Message });
            }
        }

        void Post(object value)
        {
            string text = json.Serialize(value);
            context.Post(state => {
                if (!stopped.IsCancellationRequested)
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = text });
            }, null);
        }
    }
}
