/*
 * Downloads the installer with help from other users through a hidden WebView2 page, which talks
 * to the setup in JSON web messages. The page sends hello and gets back a fresh nonce with the
 * signed release data. It then sends a plan whose chunk hashes must agree with the release, and
 * ChunkCache reports which chunks are already valid on disk. Each chunk the page delivers is
 * stored only after its length and SHA-256 match the plan, and on complete the chunks are joined
 * into one file that must pass the whole-file hash. A single TaskCompletionSource carries the
 * outcome, set by completion, error, failed navigation, cancellation or a 30-minute timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SKDesk.Setup
{
    /// <summary>
    /// Chunk hashes and chunk size for one download, made by Read from a proof or by
    /// PeerDownload.Message straight from the release's own chunk list.
    /// </summary>
    public sealed class DownloadPlan
    {
        public string[] Chunks;
        public int ChunkSize;

        /// <summary>
        /// Decodes the first dot-separated part of proof as base64url JSON and accepts it only if
        /// its type, nonce, sha256, version, size and a 524288-byte chunk size all match this run
        /// and release.
        /// </summary>
        public static DownloadPlan Read(string proof, Release release, string nonce)
        {
            if (proof == null || proof.Length > 128000) throw new InvalidDataException("协同下载任务过大");
            string[] parts = proof.Split('.');
            if (parts.Length != 2) throw new InvalidDataException("协同下载任务格式无效");
            // Turns base64url into standard base64 by mapping - and _ back, then pads with = to a
            // multiple of four; a 43-character payload gets (4 - 3) % 4 = 1 pad, a 44-character
            // one gets none.
            string payload = parts[0].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            string json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 128000 };
            Dictionary<string, object> value = serializer.Deserialize<Dictionary<string, object>>(json);
            if ((string)value["type"] != "installer-download" || (string)value["nonce"] != nonce ||
                (string)value["sha256"] != release.Sha256 || (string)value["version"] != release.Version ||
                Convert.ToInt64(value["size"]) != release.Size || Convert.ToInt32(value["chunkSize"]) != 524288)
                throw new InvalidDataException("协同下载任务与官方安装包不符");
            string[] chunks = serializer.ConvertToType<string[]>(value["chunks"]);
            // The chunk count is the size rounded up to whole 524288-byte blocks: a 1,200,000-byte
            // release needs (1200000 + 524287) / 524288 = 3 chunks.
            if (chunks.Length != (release.Size + 524287L) / 524288L) throw new InvalidDataException("协同下载文件块数量无效");
            foreach (string item in chunks) if (!Regex.IsMatch(item ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("协同下载校验值无效");
            // When the signed release has its own chunk list, each hash must match it position by
            // position; both lists were checked against the same count, so indexing is in range.
            if (release.Chunks != null) for (int i = 0; i < chunks.Length; i++) if (chunks[i] != release.Chunks[i])
                throw new InvalidDataException("文件块与官方签名清单不符");
            return new DownloadPlan { ChunkSize = 524288, Chunks = chunks };
        }
    }

    /// <summary>
    /// Keeps verified chunks as separate files in a folder named after the release hash, so a later
    /// run for the same release can reuse them; Prepare must run first because Save, Assemble and
    /// Length all read plan.
    /// </summary>
    public sealed class ChunkCache
    {
        readonly string root;
        readonly Release release;
        DownloadPlan plan;
        /// <summary>
        /// Lets only one Save at a time write and rename, so two copies of the same chunk cannot
        /// collide on the .new file.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        public ChunkCache(string parent, Release release) { this.release = release; root = Path.Combine(parent, "chunks-" + release.Sha256); }

        /// <summary>
        /// Zero-padded four-digit names: index 7 becomes 0007.chunk.
        /// </summary>
        string Filename(int index) { return Path.Combine(root, index.ToString("D4") + ".chunk"); }
        /// <summary>
        /// Every chunk is 524288 bytes except the last; for a 1,200,000-byte release, chunk 2 is
        /// 1200000 - 1048576 = 151424 bytes.
        /// </summary>
        int Length(int index) { return (int)Math.Min(plan.ChunkSize, release.Size - (long)index * plan.ChunkSize); }

        /// <summary>
        /// Lowercase hex, the same form the plan hashes are checked to have, so plain string
        /// comparison works.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Installs the plan, then rescans the cache on a worker thread and returns the indexes
        /// whose file has the expected length and hash. Missing or unreadable files throw
        /// IOException and are left out, and bad ones stay on disk for Save to overwrite.
        /// </summary>
        public async Task<int[]> Prepare(DownloadPlan value, CancellationToken token)
        {
            plan = value; Directory.CreateDirectory(root);
            List<int> valid = new List<int>();
            await Task.Run(() => {
                for (int i = 0; i < value.Chunks.Length; i++) {
                    token.ThrowIfCancellationRequested();
                    try {
                        string path = Filename(i); var file = new FileInfo(path);
                        if (file.Length == Length(i) && Hash(File.ReadAllBytes(path)) == value.Chunks[i]) valid.Add(i);
                    } catch (IOException) {}
                }
            }, token);
            return valid.ToArray();
        }

        /// <summary>
        /// Rejects any chunk whose index, length or hash disagrees with the plan before anything is
        /// written, so only matching bytes reach the cache.
        /// </summary>
        public async Task Save(int index, byte[] bytes, CancellationToken token)
        {
            if (plan == null || index < 0 || index >= plan.Chunks.Length || bytes.Length != Length(index) ||
                Hash(bytes) != plan.Chunks[index]) throw new InvalidDataException("安装包文件块校验失败");
            await gate.WaitAsync(token);
            try {
                // Writing to a .new file and renaming it afterwards means an interrupted write
                // never leaves a partial file under the real chunk name.
                string target = Filename(index), partial = target + ".new";
                using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    await output.WriteAsync(bytes, 0, bytes.Length, token);
                // File.Move in .NET Framework fails when the destination exists, so the older copy
                // is removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
            } finally { gate.Release(); }
        }

        /// <summary>
        /// Concatenates the chunks in order into target, hashing each one again because cached
        /// files may have changed since Save. It then hashes the whole file against the release and
        /// deletes it on mismatch, so no unmatched installer is left behind.
        /// </summary>
        public async Task Assemble(string target, CancellationToken token)
        {
            if (plan == null) throw new InvalidOperationException("下载任务尚未就绪");
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                for (int i = 0; i < plan.Chunks.Length; i++) {
                    token.ThrowIfCancellationRequested();
                    // A missing chunk file throws here and ends the assembly.
                    byte[] bytes = File.ReadAllBytes(Filename(i));
                    if (bytes.Length != Length(i) || Hash(bytes) != plan.Chunks[i]) throw new InvalidDataException("下载缓存有损坏，请重新下载");
                    await output.WriteAsync(bytes, 0, bytes.Length, token);
                }
            if (!await Task.Run(() => ReleaseVerifier.VerifyFile(target, release), token)) {
                File.Delete(target); throw new InvalidDataException("安装包完整校验失败，未执行文件");
            }
        }
    }

    /// <summary>
    /// Supplies the WebView2 managed assemblies and native loader from resources embedded in the
    /// setup executable.
    /// </summary>
    public static class EmbeddedWebView
    {
        static bool initialized;
        public static void Initialize()
        {
            // The flag stops the resolver from being registered twice.
            if (initialized) return; initialized = true;
            // AssemblyResolve runs only after normal probing fails; it answers the two WebView2
            // names and returns null so any other assembly fails as usual.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                string name = new AssemblyName(args.Name).Name;
                if (name == "Microsoft.Web.WebView2.Core") return Assembly.Load(Resource("WebView.Core.dll"));
                if (name == "Microsoft.Web.WebView2.WinForms") return Assembly.Load(Resource("WebView.WinForms.dll"));
                return null;
            };
        }

        static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                // A missing resource surfaces as FileNotFoundException carrying the resource name.
                using (MemoryStream memory = new MemoryStream()) { if (stream == null) throw new FileNotFoundException(name); stream.CopyTo(memory); return memory.ToArray(); }
            }
        }

        /// <summary>
        /// Writes the embedded native loader into a folder keyed by the first 16 hex digits of its
        /// SHA-256, rewrites it only when the existing file's hash differs, then loads it into the
        /// process and reports the Win32 error code on failure.
        /// </summary>
        public static void LoadNative(string cache)
        {
            byte[] bytes = Resource("WebView.Loader.dll");
            // Uppercase hex with no lowercasing, matching the comparison made on the file on disk
            // below.
            string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            string directory = Path.Combine(cache, "engine-" + hash.Substring(0, 16)); Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "WebView2Loader.dll"); bool current = false;
            try {
                using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(file))
                    current = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") == hash;
            } catch (IOException) {}
            if (!current) File.WriteAllBytes(file, bytes);
            if (LoadLibraryEx(file, IntPtr.Zero, 8) == IntPtr.Zero)
                throw new IOException("浏览器下载组件未就绪（" + Marshal.GetLastWin32Error() + "）");
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string filename, IntPtr file, uint flags);
    }

    /// <summary>
    /// One download session: Run hosts the hidden browser and waits, Message answers the page, and
    /// Dispose tells the page to stop and removes the control. Because done completes only once, an
    /// instance serves a single run.
    /// </summary>
    public sealed class PeerDownload : IDisposable
    {
        const string Page = "https://downloads.example/installer/p2p.html";
        readonly string page;
        readonly Control host;
        readonly Release release;
        readonly string directory;
        readonly string nonce;
        readonly Action<string> status;
        readonly Action<long> progress;
        readonly ChunkCache cache;
        /// <summary>
        /// The 2 MiB limit sits above the 800000-character cap that Message checks on each incoming
        /// message.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        /// <summary>
        /// Completes once with the session result; later TrySet calls are ignored.
        /// </summary>
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        WebView2 browser;
        CancellationToken token;
        /// <summary>
        /// These flags enforce message order: hello sets started, a plan sets planned, and chunks
        /// need both; closed silences Send after Dispose.
        /// </summary>
        bool planned, started, closed;

        public PeerDownload(Control host, Release release, string directory, Action<string> status,
            Action<long> progress, string pageUrl = Page)
        {
            Uri uri = new Uri(pageUrl);
            if (pageUrl != Page && (uri.Scheme != "http" || uri.Host != "127.0.0.1" || uri.AbsolutePath != "/installer/p2p.html"))
                throw new InvalidOperationException("下载页面来源无效");
            page = pageUrl; this.host = host; this.release = release;
            this.directory = directory; this.status = status; this.progress = progress;
            // 32 random bytes in unpadded base64url make 43 characters, and every message from the
            // page after hello must echo them.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
                byte[] bytes = new byte[32]; random.GetBytes(bytes);
                nonce = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
            cache = new ChunkCache(directory, release);
        }

        /// <summary>
        /// Drops messages after Dispose or before the browser core exists.
        /// </summary>
        void Send(object value)
        {
            if (!closed && browser?.CoreWebView2 != null) browser.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));
        }

        /// <summary>
        /// As an async void handler, it routes every failure into done in the catch below.
        /// </summary>
        async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Ignores messages once the result is set, and any message from a document other than
            // the exact page URL.
            if (closed || done.Task.IsCompleted || args.Source != page) return;
            // id stays -1 unless a chunk message is being handled, so only chunk failures get a
            // per-request error reply.
            int id = -1;
            try {
                string raw = args.WebMessageAsJson;
                if (raw.Length > 800000) throw new InvalidDataException("下载消息过大");
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(raw);
                string op = (string)data["op"];
                // Only the first hello is answered, with the nonce, the signed release fields and
                // an empty completed list.
                if (op == "hello" && !started) {
                    started = true;
                    Send(new { op = "start", nonce, release = new { version = release.Version, sha256 = release.Sha256,
                        size = release.Size, url = release.Url, chunks = release.Chunks, chunkSize = 524288 }, completed = new int[0] });
                    return;
                }
                if (!started || !data.ContainsKey("nonce") || (string)data["nonce"] != nonce)
                    throw new InvalidDataException("下载响应不属于本次安装");
                // plan carries a proof that DownloadPlan.Read checks, while origin-plan reuses the
                // signed release's chunk list and fails when the release has none.
                if (op == "plan" || op == "origin-plan") {
                    if (planned) throw new InvalidDataException("下载清单重复");
                    DownloadPlan value = op == "plan" ? DownloadPlan.Read((string)data["proof"], release, nonce)
                        : release.Chunks == null ? null : new DownloadPlan {
                            ChunkSize = 524288,
                            Chunks = release.Chunks
                        };
                    if (value == null) throw new InvalidDataException("没有可验证的服务器分块清单");
                    int[] stored = await cache.Prepare(value, token);
                    // planned is set only after Prepare has installed the plan, because Save reads
                    // it.
                    planned = true;
                    status("正在协同下载 · " + Convert.ToInt32(data["peers"]) + " 个节点 + 服务器");
                    // The reply with id 0 lists the chunks already valid on disk.
                    Send(new { op = "stored", id = 0, completed = stored });
                } else if (op == "chunk") {
                    // Read before Save so a failure can be answered with this request's id.
                    id = Convert.ToInt32(data["id"]);
                    if (!planned) throw new InvalidDataException("下载任务未就绪");
                    await cache.Save(Convert.ToInt32(data["index"]), Convert.FromBase64String((string)data["data"]), token);
                    Send(new { op = "stored", id });
                } else if (op == "progress") {
                    // The page's chunk count becomes bytes capped at the size, since the last
                    // chunk is shorter: 3 chunks of a 1,200,000-byte release give min(1200000,
                    // 1572864) = 1200000.
                    long completed = Math.Min(release.Size, Convert.ToInt32(data["completed"]) * 524288L);
                    progress(completed);
                    status("下载 v" + release.Version + " · " + (completed / 1048576.0).ToString("F1") + " / " +
                        (release.Size / 1048576.0).ToString("F1") + " MB · " + Convert.ToInt32(data["peers"]) + " 个协同节点");
                } else if (op == "complete") {
                    status("正在合并并校验安装包…");
                    // done succeeds only if Assemble returns without throwing, which means every
                    // chunk and the full hash matched.
                    await cache.Assemble(Path.Combine(directory, "collaborative-verified.exe.part"), token);
                    SetupDiagnostics.Write("Collaborative verified peerBytes=" + Convert.ToInt64(data["peerBytes"]) +
                        " originBytes=" + Convert.ToInt64(data["originBytes"]));
                    done.TrySetResult(true);
                } else if (op == "error") throw new IOException((string)data["message"]);
            } catch (Exception error) {
                SetupDiagnostics.Write("Collaborative download: " + error);
                if (id >= 0) Send(new { op = "stored", id, error = error.Message });
                done.TrySetException(error);
            }
        }

        /// <summary>
        /// Returns false before creating any control when no WebView2 runtime is found; otherwise
        /// returns true once the file is assembled and matched, or throws the error, cancellation
        /// or timeout recorded in done.
        /// </summary>
        public async Task<bool> Run(CancellationToken cancellation)
        {
            token = cancellation; EmbeddedWebView.LoadNative(directory);
            if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) return false;
            // A 1x1 control placed off-screen keeps the browser invisible while it stays hosted by
            // the form.
            browser = new WebView2 { Size = new Size(1, 1), Location = new Point(-10, -10), TabStop = false };
            host.Controls.Add(browser);
            // A user data folder inside the download directory keeps this browser profile
            // separate.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(directory, "browser-download"));
            token.ThrowIfCancellationRequested();
            await browser.EnsureCoreWebView2Async(environment); token.ThrowIfCancellationRequested();
            CoreWebView2 web = browser.CoreWebView2;
            web.Settings.AreDefaultContextMenusEnabled = false; web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreDefaultScriptDialogsEnabled = false;
            web.NewWindowRequested += (s, e) => e.Handled = true;
            web.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            // Only the download page and about:blank may load; every other navigation is
            // cancelled.
            web.NavigationStarting += (s, e) => { if (e.Uri != page && e.Uri != "about:blank") e.Cancel = true; };
            // The handler is attached before Navigate, so the page's hello cannot arrive unheard.
            web.WebMessageReceived += Message;
            web.NavigationCompleted += (s, e) => { if (!e.IsSuccess) done.TrySetException(
                new IOException("浏览器下载页面无法连接（" + e.WebErrorStatus + "）")); };
            web.Navigate(page);
            // Caller cancellation and the 30-minute limit both complete done, and disposing the
            // registrations at the end detaches them.
            using (CancellationTokenSource timer = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
            using (CancellationTokenRegistration stop = token.Register(() => done.TrySetCanceled()))
            using (CancellationTokenRegistration timeout = timer.Token.Register(() =>
                done.TrySetException(new IOException("协同下载超时")))) {
                // Waits up to 15 seconds; if there is no result by then and no hello has arrived,
                // the page is treated as unreachable, otherwise the wait continues on done alone.
                Task waiting = await Task.WhenAny(done.Task, Task.Delay(15000, token));
                if (waiting != done.Task && !started) throw new IOException("协同下载组件连接超时");
                return await done.Task;
            }
        }

        /// <summary>
        /// The same path that Message passes to Assemble.
        /// </summary>
        public string VerifiedFile { get { return Path.Combine(directory, "collaborative-verified.exe.part"); } }

        public void Dispose()
        {
            if (closed) return;
            // stop is sent before closed is set, because Send does nothing once closed is true.
            Send(new { op = "stop" }); closed = true;
            if (browser != null) { host.Controls.Remove(browser); browser.Dispose(); browser = null; }
        }
    }
}
