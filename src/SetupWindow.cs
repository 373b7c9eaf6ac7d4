/*
 * Runs an online install from a small window. Install takes a lock file in the cache root and
 * reads the release manifest through SetupNetwork, falling back to a bundled manifest when the
 * connection fails. It then checks the manifest with ReleaseVerifier and gets the client in one of
 * three ways: it reuses a verified cached file, accepts a file from PeerDownload, or resumes an
 * HTTP download into a part file that is hash-checked before it is launched. SetupNetwork runs
 * each request through Retry, which walks the route and endpoint combinations and remembers the
 * one that worked. The running flag, the shared cancellation source and closeAfterStop tie
 * together the pause button, window closing and the local-package import.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;

namespace SKDesk.Setup
{
/// <summary>
/// Writes the setup log and turns WebException, HttpRequestException and related
/// failures into user-facing messages.
/// </summary>
public static class SetupDiagnostics
{
    /// <summary>
    /// The log sits in the per-user local application data folder, so writing it needs no
    /// elevation.
    /// </summary>
    public static string LogPath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SKDesk", "OnlineSetup", "setup.log"); }
    }
    /// <summary>
    /// Once the log passes 256 KiB it is renamed to ".previous", replacing any older copy, and a
    /// new file is started, so at most two generations exist. Each line starts with a round-trip
    /// ("O") timestamp, and every exception is swallowed so a logging failure cannot interrupt
    /// setup.
    /// </summary>
    public static void Write(string text) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 256 * 1024) {
                if (File.Exists(LogPath + ".previous")) File.Delete(LogPath + ".previous");
                File.Move(LogPath, LogPath + ".previous");
            }
            File.AppendAllText(LogPath, DateTimeOffset.Now.ToString("O") + " " + text + Environment.NewLine, Encoding.UTF8);
        } catch { }
    }
    /// <summary>
    /// Cancellation is tested first because the timeouts inside SetupNetwork surface as
    /// OperationCanceledException. The loop then walks the InnerException chain, so a WebException
    /// or SocketException wrapped in another exception still maps to a specific message, and the
    /// first matching cause wins.
    /// </summary>
    public static string Explain(Exception error) {
        if (error is OperationCanceledException) return "网络连接或下载超时，请检查网络后重试";
        for (Exception cause = error; cause != null; cause = cause.InnerException) {
            WebException web = cause as WebException;
            if (web != null) {
                if (web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure) return "无法解析下载地址，请检查网络或代理设置";
                if (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure) return "HTTPS 安全连接失败，请检查系统日期、证书及代理设置";
                if (web.Status == WebExceptionStatus.Timeout) return "下载连接超时，请检查网络后重试";
            }
            System.Net.Sockets.SocketException socket = cause as System.Net.Sockets.SocketException;
            if (socket != null && socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused) return "下载连接被拒绝，请检查代理或防火墙设置";
        }
        // This line is reached only when no cause in the chain matched. An error of any other type
        // falls through to its own Message.
        if (error is System.Net.Http.HttpRequestException) return "无法连接下载服务，请检查网络或代理设置";
        if (error is ObjectDisposedException) return "下载连接已中断或超时，请检查网络后重试";
        return error.Message;
    }
}
/// <summary>
/// Time-limited retry around a single manifest or resumable download operation,
/// alternating between system-proxy and direct routes and primary and backup endpoints.
/// </summary>
public sealed class SetupNetwork
{
    /// <summary>
    /// Each constructor parameter can be replaced, and a null one falls back to the default built
    /// in the constructor.
    /// </summary>
    private readonly Func<bool, System.Net.Http.HttpClient> createClient;
    private readonly Action<string> notify;
    private readonly Action<string> log;
    private readonly Func<int, CancellationToken, Task> delay;
    private readonly TimeSpan headerTimeout;
    private readonly TimeSpan idleTimeout;
    /// <summary>
    /// These two fields hold the route and endpoint of the last successful call. They are shared by
    /// GetManifest and Download on the same instance, so a download starts on the combination the
    /// manifest fetch succeeded with.
    /// </summary>
    private bool preferAlternate;
    private bool preferProxy = true;
    public SetupNetwork(Func<bool, System.Net.Http.HttpClient> createClient = null, Action<string> notify = null, Action<string> log = null, Func<int, CancellationToken, Task> delay = null, TimeSpan? headerTimeout = null, TimeSpan? idleTimeout = null) {
        this.createClient = createClient ?? CreateClient;
        this.notify = notify ?? delegate { };
        this.log = log ?? SetupDiagnostics.Write;
        // The default delay grows linearly: no wait before attempt 1, then 500 ms, 1000 ms and
        // 1500 ms before attempts 2, 3 and 4.
        this.delay = delay ?? ((attempt, token) => Task.Delay(attempt * 500, token));
        this.headerTimeout = headerTimeout ?? TimeSpan.FromSeconds(20);
        this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(45);
    }
    private static System.Net.Http.HttpClient CreateClient(bool useProxy) {
        // Redirects are turned off, so a 3xx response is not followed and instead fails
        // CheckStatus as a retryable IOException.
        System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = useProxy });
        http.Timeout = TimeSpan.FromMinutes(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SKDesk-OnlineSetup/" + Assembly.GetExecutingAssembly().GetName().Version);
        return http;
    }
    /// <summary>
    /// Only the exact manifest URL, and release URLs of the form three numeric version parts plus
    /// the portable exe name, are rewritten to the same URL on port 2443. For example, version
    /// 1.2.3 matches and 1.2 does not. Any other URL is returned unchanged, so its backup attempts
    /// hit the same address.
    /// </summary>
    private static string Alternate(string url) {
        bool release = Regex.IsMatch(url, @"^https://downloads\.example/downloads/SKDesk-\d{1,4}\.\d{1,4}\.\d{1,4}-x64-portable\.exe$");
        return url == "https://downloads.example/updates/installer-latest.json" || release ? new UriBuilder(url) { Port = 2443 }.Uri.AbsoluteUri : url;
    }
    /// <summary>
    /// The route flips on every attempt and the endpoint flips after the first two. With
    /// preferProxy true and preferAlternate false, the four attempts are proxy/primary,
    /// direct/primary, proxy/backup and direct/backup.
    /// </summary>
    private async Task<T> Retry<T>(string stage, string url, Func<System.Net.Http.HttpClient, string, CancellationToken, Task<T>> operation, CancellationToken token) {
        Exception last = null;
        bool firstRoute = preferProxy;
        bool firstAlternate = preferAlternate;
        for (int attempt = 0; attempt < 4; attempt++) {
            token.ThrowIfCancellationRequested();
            bool proxy = attempt % 2 == 0 ? firstRoute : !firstRoute;
            bool alternate = attempt < 2 ? firstAlternate : !firstAlternate;
            string address = alternate ? Alternate(url) : url;
            if (attempt > 0) { notify(stage + "失败，正在" + (proxy ? "通过系统网络" : "直连") + "重试（" + (attempt + 1) + "/4）…"); await delay(attempt, token); }
            log(stage + " attempt=" + (attempt + 1) + " route=" + (proxy ? "system" : "direct") + " endpoint=" + (alternate ? "backup" : "primary"));
            try {
                using (System.Net.Http.HttpClient http = createClient(proxy)) {
                    T result = await operation(http, address, token);
                    // The winning combination is stored only on success, so a failed call leaves
                    // the next call's starting order unchanged.
                    preferProxy = proxy; preferAlternate = alternate;
                    return result;
                }
            } catch (Exception error) when (error is System.Net.Http.HttpRequestException || (error is IOException && !(error is InvalidDataException)) || error is OperationCanceledException || error is ObjectDisposedException) {
                token.ThrowIfCancellationRequested();
                last = error;
                log(stage + " failed: " + error);
            }
        }
        // After four failed attempts, the last error is wrapped together with the stage name and
        // its explained message.
        throw new IOException(stage + "失败：" + SetupDiagnostics.Explain(last), last);
    }
    /// <summary>
    /// The call returns as soon as the headers arrive, within headerTimeout or earlier if the
    /// caller cancels. The body is then read by the caller under its own timer.
    /// </summary>
    private async Task<System.Net.Http.HttpResponseMessage> Get(System.Net.Http.HttpClient http, System.Net.Http.HttpRequestMessage request, CancellationToken token) {
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            timeout.CancelAfter(headerTimeout);
            return await http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        }
    }
    /// <summary>
    /// Only 200 is accepted, plus 206 when allowRange is set. Every other status becomes an
    /// IOException, which Retry treats as retryable, and 407 adds a hint that the proxy needs a
    /// login.
    /// </summary>
    private static void CheckStatus(System.Net.Http.HttpResponseMessage response, bool allowRange) {
        if (response.StatusCode == HttpStatusCode.OK || (allowRange && response.StatusCode == HttpStatusCode.PartialContent)) return;
        throw new IOException("下载服务返回 HTTP " + (int)response.StatusCode + (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired ? "（代理需要登录）" : ""));
    }
    /// <summary>
    /// The whole manifest body must arrive within headerTimeout and may hold at most 64 KiB.
    /// </summary>
    public Task<string> GetManifest(string url, CancellationToken token) {
        return Retry("获取版本信息", url, async (http, address, active) => {
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, address))
            using (var response = await Get(http, request, active)) {
                CheckStatus(response, false);
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(active)) {
                    timeout.CancelAfter(headerTimeout);
                    // When the timer fires, the response is disposed, which tears down the body
                    // stream. The resulting ObjectDisposedException or IOException is among the
                    // types Retry retries.
                    using (CancellationTokenRegistration abortBodyRead = timeout.Token.Register(response.Dispose)) {
                        using (System.IO.Stream input = await response.Content.ReadAsStreamAsync())
                        using (MemoryStream output = new MemoryStream()) {
                            byte[] block = new byte[4096]; int read;
                            while ((read = await input.ReadAsync(block, 0, block.Length, timeout.Token)) > 0) {
                                // The size check runs before writing. After sixteen full 4096-byte
                                // blocks, output holds 65536 bytes, and any further read throws.
                                if (output.Length + read > 64 * 1024) throw new InvalidDataException("安装清单过大");
                                output.Write(block, 0, read);
                            }
                            // If the caller cancelled during the read, this reports cancellation
                            // instead of returning a partial manifest.
                            active.ThrowIfCancellationRequested();
                            // The text is only decoded here; ReleaseVerifier.Read in SetupWindow
                            // checks its content.
                            return Encoding.UTF8.GetString(output.ToArray());
                        }
                    }
                }
            }
        }, token);
    }
    /// <summary>
    /// Every attempt resumes from the part file's current length, so bytes kept by a failed attempt
    /// are not fetched again. The result is true once the file holds exactly release.Size bytes;
    /// every other outcome throws.
    /// </summary>
    public Task<bool> Download(Release release, string partial, Action<long> progress, CancellationToken token) {
        return Retry("下载客户端", release.Url, async (http, address, active) => {
            long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // A part file longer than the signed size cannot be resumed. InvalidDataException is
            // not retried, and Install deletes such files before calling.
            if (offset > release.Size) throw new InvalidDataException("下载缓存超过签名清单大小");
            // When the part is already complete, no request is sent, and the caller still checks
            // the hash.
            if (offset == release.Size) return true;
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, address)) {
                // An open-ended Range asks for everything from offset to the end of the file.
                if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
                using (var response = await Get(http, request, active)) {
                    CheckStatus(response, true);
                    // A 206 response must cover exactly offset through Size-1 of Size bytes: with
                    // Size 1000 and offset 400, only "bytes 400-999/1000" is accepted. A 200
                    // response carries the whole file, so offset resets to 0 and the part is
                    // recreated.
                    if (response.StatusCode == HttpStatusCode.PartialContent) {
                        var range = response.Content.Headers.ContentRange;
                        if (range == null || range.Unit != "bytes" || range.From != offset || range.To != release.Size - 1 || range.Length != release.Size) throw new InvalidDataException("续传范围与签名清单不符");
                    } else offset = 0;
                    // A Content-Length that is present must equal the remaining byte count. When
                    // it is absent, the count check in the loop and the final total check cover it
                    // instead.
                    if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != release.Size - offset) throw new InvalidDataException("下载文件大小与签名清单不符");
                    using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(active))
                    using (CancellationTokenRegistration abortBodyRead = idle.Token.Register(response.Dispose)) using (System.IO.Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(partial, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) {
                        byte[] block = new byte[65536]; long total = offset; progress?.Invoke(total);
                        while (true) {
                            // The idle timer restarts before every read, so it limits the stall
                            // between chunks rather than the total download time. When it fires,
                            // the response is disposed as well.
                            idle.CancelAfter(idleTimeout);
                            int read = await input.ReadAsync(block, 0, block.Length, idle.Token);
                            if (read == 0) break;
                            total += read;
                            // The check runs before the write, so the part file never grows past
                            // the signed size.
                            if (total > release.Size) throw new InvalidDataException("下载文件超出签名清单大小");
                            await output.WriteAsync(block, 0, read, active);
                            progress?.Invoke(total);
                        }
                        active.ThrowIfCancellationRequested();
                        // An early end of stream throws EndOfStreamException, an IOException, so
                        // Retry's next attempt resumes from the new length.
                        if (total != release.Size) throw new EndOfStreamException("下载连接中断，文件尚未完整接收");
                    }
                }
            }
            return true;
        }, token);
    }
}
/// <summary>
/// The window that runs the install and side tools. Only one operation at a time uses the running
/// flag and the cancellation source.
/// </summary>
public sealed class SetupWindow : Form
{
    private readonly Label heading = new Label(), status = new Label(), detail = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button action = new Button(), localPackage = new Button(), repair = new Button(), export = new Button();
    private readonly LinkLabel fullPackage = new LinkLabel(), diagnostics = new LinkLabel();
    /// <summary>
    /// The cancellation source is created at the start of Install or ImportLocal and disposed and
    /// set to null in their finally blocks, which is why handlers reach it with "?.".
    /// </summary>
    private CancellationTokenSource cancellation;
    private bool running;
    private bool closeAfterStop;
    private Release lastRelease;
    /// <summary>
    /// This starts from this assembly's three-part version. It is replaced by the manifest's URL
    /// once a release is read, and the browser link opens whichever value is current.
    /// </summary>
    private string downloadUrl = "https://downloads.example/downloads/SKDesk-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "-x64-portable.exe";

    public SetupWindow() : this(true) { }

    /// <summary>
    /// With autoStart false, the install waits for the action button; the parameterless constructor
    /// starts it when the window is first shown.
    /// </summary>
    public SetupWindow(bool autoStart) {
        Text = "速克远程 · 简易安装";
        ClientSize = new Size(560, 365);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.White;

        heading.Text = "正在为你准备速克远程";
        heading.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        heading.SetBounds(28, 24, 500, 40);
        status.SetBounds(30, 88, 500, 56);
        status.Text = "准备下载最新客户端…";
        progress.SetBounds(30, 150, 500, 12);
        progress.Style = ProgressBarStyle.Marquee;
        detail.SetBounds(30, 180, 360, 52);
        detail.ForeColor = Color.FromArgb(110, 125, 145);
        detail.Font = new Font(Font.FontFamily, 9F);
        detail.Text = "当前用户安装，无需管理员权限。\n仅锁屏服务首次安装 / 更新需确认管理员授权。";
        action.Text = "暂停";
        action.SetBounds(420, 183, 110, 34);
        // One button both pauses and starts. While running, it disables itself and cancels, and
        // Busy(false) enables it again. The part file stays, so the next click resumes the
        // download.
        action.Click += async (s, e) => { if (running) { action.Enabled = false; status.Text = "正在暂停，保留已下载进度…"; cancellation?.Cancel(); } else await Install(); };
        fullPackage.Text = "浏览器下载完整便携包";
        fullPackage.SetBounds(30, 240, 250, 28);
        // Any running install is cancelled before the browser opens the current downloadUrl, and
        // errors are shown in the status label.
        fullPackage.LinkClicked += (s, e) => { try { cancellation?.Cancel(); Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true }); } catch (Exception error) { status.Text = SetupDiagnostics.Explain(error); } };
        diagnostics.Text = "查看安装日志";
        diagnostics.SetBounds(390, 240, 140, 28);
        // Explorer opens with the log selected, but only if the log exists; all errors are
        // ignored.
        diagnostics.LinkClicked += (s, e) => { try { if (File.Exists(SetupDiagnostics.LogPath)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + SetupDiagnostics.LogPath + "\"") { UseShellExecute = true }); } catch { } };
        localPackage.Text = "使用本地完整包";
        localPackage.SetBounds(30, 288, 150, 34);
        localPackage.Click += async (s, e) => { await ImportLocal(); };
        repair.Text = "修复快捷方式";
        repair.SetBounds(205, 288, 150, 34);
        repair.Click += (s, e) => { try { SetupTools.RepairShortcuts(null, null, null); status.Text = "桌面和开始菜单快捷方式已修复"; } catch (Exception error) { status.Text = SetupDiagnostics.Explain(error); } };
        export.Text = "导出安装诊断";
        export.SetBounds(380, 288, 150, 34);
        export.Click += (s, e) => { using (SaveFileDialog dialog = new SaveFileDialog()) { dialog.Filter = "文本文件|*.txt"; dialog.FileName = "SKDesk-安装诊断.txt"; if (dialog.ShowDialog(this) == DialogResult.OK) try { File.WriteAllText(dialog.FileName, SetupTools.Diagnostics(), Encoding.UTF8); status.Text = "安装诊断已保存"; } catch (Exception error) { status.Text = error.Message; } } };
        Label note = new Label { Text = "自动校验 · 多节点协同加速 · 下载中断后可继续", ForeColor = Color.FromArgb(110, 125, 145) };
        note.SetBounds(30, 337, 500, 22);
        Controls.AddRange(new Control[] { heading, status, progress, detail, action, fullPackage, diagnostics, localPackage, repair, export, note });
        if (autoStart) Shown += async (s, e) => await Install();
        // Closing during an operation is deferred: the close is cancelled, the operation is
        // cancelled, and the operation's finally block calls Close once it has finished.
        FormClosing += (s, e) => { if (running) { e.Cancel = true; closeAfterStop = true; cancellation?.Cancel(); } };
    }

    /// <summary>
    /// The side buttons are disabled while an operation runs, but the action button stays enabled
    /// so it can pause, continue or retry.
    /// </summary>
    private void Busy(bool value) { running = value; localPackage.Enabled = repair.Enabled = export.Enabled = !value; action.Enabled = true; }
    /// <summary>
    /// The percentage uses integer arithmetic, capped at 100. For 30 MiB of 120 MiB,
    /// 31457280*100/125829120 gives 25. The MB figures divide by 1048576 and show one decimal.
    /// </summary>
    private void Report(Release release, long total) {
        if (IsDisposed) return;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Value = (int)Math.Min(100, total * 100 / release.Size);
        status.Text = "下载 v" + release.Version + " · " + (total / 1048576.0).ToString("F1") + " / " + (release.Size / 1048576.0).ToString("F1") + " MB";
    }
    private async Task Install() {
        Busy(true);
        action.Text = "暂停";
        status.Text = "正在获取最新版本…";
        progress.Style = ProgressBarStyle.Marquee;
        progress.Value = 0;
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        FileStream setupLock = null;
        try {
            SetupDiagnostics.Write("Start installer=" + Assembly.GetExecutingAssembly().GetName().Version + " Windows=" + Environment.OSVersion + " CLR=" + Environment.Version);
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("客户端需要 64 位 Windows 10/11");
            Directory.CreateDirectory(SetupTools.CacheRoot);
            // The lock file is opened with FileShare.None, so a second installer gets an
            // IOException and sees a message instead. The lock is held until finally.
            try {
                setupLock = new FileStream(Path.Combine(SetupTools.CacheRoot, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                throw new IOException("已有另一个安装器正在运行，请先关闭它再重试");
            }
            // This process-wide setting limits connections made through ServicePointManager to TLS
            // 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            SetupNetwork network = new SetupNetwork(null, delegate(string text) { if (!IsDisposed) status.Text = text; });
            string manifest;
            // On a connection failure, the bundled manifest is used instead. Cancellation and
            // InvalidDataException still propagate. The fallback passes through the same
            // ReleaseVerifier.Read and key below.
            try { manifest = await network.GetManifest("https://downloads.example/updates/installer-latest.json", token); }
            catch (Exception error) when (!(error is OperationCanceledException) && !(error is InvalidDataException)) { SetupDiagnostics.Write("Using signed bundled release after metadata connection failure: " + error); token.ThrowIfCancellationRequested(); manifest = SetupTools.FallbackManifest(); }
            // lastRelease is kept so ImportLocal can check a local package against the same
            // release.
            Release release = lastRelease = ReleaseVerifier.Read(manifest, SetupTools.Key()); downloadUrl = release.Url;
            string directory = Path.Combine(SetupTools.CacheRoot, release.Version);
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "SKDesk-" + release.Version + "-x64-portable.exe");
            // When the cached target already passes verification, both the peer download and the
            // HTTP download are skipped.
            if (!await Task.Run(() => ReleaseVerifier.VerifyFile(target, release), token)) {
                // The space check needs twice the release size plus 512 MiB: a 100 MiB release
                // requires 712 MiB free.
                SetupTools.CheckSpace(directory, release.Size * 2 + 512L * 1024 * 1024);
                // The part file is named by the expected SHA-256, so each distinct hash resumes
                // only its own bytes.
                string partial = Path.Combine(directory, release.Sha256 + ".download.part");
                // A part longer than the signed size is deleted here so that Download's size check
                // does not stop the resume.
                if (File.Exists(partial) && new FileInfo(partial).Length > release.Size) File.Delete(partial);
                bool collaborative = false;
                status.Text = "正在寻找协同下载节点…";
                try {
                    // The peer download is tried first, and on success its verified file replaces
                    // the target. Any failure other than cancellation is logged and falls through
                    // to the server download.
                    using (PeerDownload peer = new PeerDownload(this, release, directory, delegate(string text) { if (!IsDisposed) status.Text = text; }, total => Report(release, total), "https://downloads.example/installer/p2p.html")) {
                        collaborative = await peer.Run(token);
                        if (collaborative) {
                            if (File.Exists(target)) File.Delete(target);
                            File.Move(peer.VerifiedFile, target);
                        }
                    }
                } catch (OperationCanceledException) { throw; } catch (Exception peerError) {
                    SetupDiagnostics.Write("Using standard download fallback: " + peerError);
                    token.ThrowIfCancellationRequested();
                    status.Text = "正在切换服务器下载，已有文件块会保留…";
                }
                if (!collaborative) {
                    await network.Download(release, partial, total => Report(release, total), token);
                    status.Text = "正在校验客户端…";
                    progress.Style = ProgressBarStyle.Marquee;
                    // A part that fails the hash check is deleted, so the next attempt downloads
                    // from the start.
                    if (!await Task.Run(() => ReleaseVerifier.VerifyFile(partial, release), token)) { File.Delete(partial); throw new InvalidDataException("文件校验失败，未执行下载文件；请重试"); }
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(partial, target);
                }
            }
            token.ThrowIfCancellationRequested();
            // Launching still requires 512 MiB free in the release folder.
            SetupTools.CheckSpace(directory, 512L * 1024 * 1024);
            status.Text = "正在安装并打开速克远程…";
            SetupDiagnostics.Write("Verified complete payload version=" + release.Version + " SHA256=" + release.Sha256);
            // After launch, closeAfterStop makes the finally block close the window.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            closeAfterStop = true;
        } catch (OperationCanceledException) {
            if (!IsDisposed) { status.Text = "已暂停，下载进度已保留。点击继续即可恢复。"; action.Text = "继续下载"; }
        } catch (Exception error) {
            SetupDiagnostics.Write("Installation failed: " + error);
            if (!IsDisposed) { status.Text = SetupDiagnostics.Explain(error); action.Text = "重试"; }
        } finally {
            // The lock is released and the cancellation source disposed on every path, including
            // pause and failure.
            if (setupLock != null) setupLock.Dispose();
            cancellation.Dispose(); cancellation = null; Busy(false);
            if (!IsDisposed) progress.Style = ProgressBarStyle.Continuous;
            if (closeAfterStop && !IsDisposed) Close();
        }
    }
    /// <summary>
    /// Checks a user-chosen exe against the last manifest read, or the bundled one if none was
    /// read, and runs it only when it matches. The call does nothing while another operation is
    /// running.
    /// </summary>
    private async Task ImportLocal() {
        if (running) return;
        try {
            Release release = lastRelease ?? ReleaseVerifier.Read(SetupTools.FallbackManifest(), SetupTools.Key());
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "速克完整安装包|*.exe", Title = "选择官方完整便携包（v" + release.Version + "）" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Busy(true);
                cancellation = new CancellationTokenSource();
                status.Text = "正在核对本地安装包签名清单与 SHA256…";
                progress.Style = ProgressBarStyle.Marquee;
                if (!await Task.Run(() => ReleaseVerifier.VerifyFile(dialog.FileName, release), cancellation.Token)) throw new InvalidDataException("文件与官方 v" + release.Version + " 完整包不符，未执行文件");
                cancellation.Token.ThrowIfCancellationRequested();
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                status.Text = "已打开已校验的完整客户端";
            }
        } catch (Exception error) { status.Text = SetupDiagnostics.Explain(error); }
        finally { cancellation?.Dispose(); cancellation = null; Busy(false); progress.Style = ProgressBarStyle.Continuous; if (closeAfterStop && !IsDisposed) Close(); }
    }
    [STAThread]
    private static void Main() {
        // The embedded WebView is initialised before the message loop starts and the window is
        // created.
        EmbeddedWebView.Initialize();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow());
    }
}
}
