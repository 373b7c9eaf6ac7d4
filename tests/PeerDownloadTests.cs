using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class PeerDownloadTests
    {
        static readonly byte[] Payload = TestRelease.Payload(1100000);
        int chunkRequests;

        /// <summary>Serves the page and the release with Range answers, as the download server does.</summary>
        void Serve(HttpListener listener)
        {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                byte[] body = System.Text.Encoding.UTF8.GetBytes("<!doctype html><title>p2p</title>");
                if (context.Request.Url.AbsolutePath.StartsWith("/downloads/")) {
                    Interlocked.Increment(ref chunkRequests);
                    Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d+)$");
                    int from = int.Parse(range.Groups[1].Value), to = int.Parse(range.Groups[2].Value);
                    body = Payload.Skip(from).Take(to - from + 1).ToArray();
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + Payload.Length);
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Runs the steps on one STA thread with a shown form, as the window hosts PeerDownload.</summary>
        static void OnForm(Func<Form, Task> steps)
        {
            Exception failure = null;
            Thread thread = new Thread(() => {
                Form form = new Form { ShowInTaskbar = false };
                form.Shown += async (s, e) => {
                    try { await steps(form); } catch (Exception error) { failure = error; }
                    form.Close();
                };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
            if (failure != null) throw failure;
        }

        static async Task<bool> Run(Form form, Release release, string directory, string page, Action<string> status)
        {
            using (PeerDownload peer = new PeerDownload(form, release, directory, status, total => { }, page))
                return await peer.Run(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
        }

        [Fact]
        public void CollaborativeDownloadAssemblesTheReleaseAndReusesStoredChunks()
        {
            EmbeddedWebView.Initialize();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using (HttpListener listener = new HttpListener()) {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() => Serve(listener)) { IsBackground = true }.Start();
                Release release = TestRelease.Make(Payload, "http://127.0.0.1:" + port + "/downloads/SKDesk-2.3.4-x64-portable.exe");
                string directory = TestRelease.Temp(), page = "http://127.0.0.1:" + port + "/installer/p2p.html";
                string shown = null, verified = Path.Combine(directory, "collaborative-verified.exe.part");
                bool first = false, second = false; int firstRequests = 0;
                OnForm(async form => {
                    first = await Run(form, release, directory, page, text => shown = shown ?? text);
                    firstRequests = chunkRequests;
                    Assert.Equal(Payload, File.ReadAllBytes(verified));
                    File.Delete(verified);
                    second = await Run(form, release, directory, page, text => { });
                });
                Assert.True(first && second);
                Assert.Equal("正在协同下载 · 0 个节点 + 服务器", shown);
                Assert.Equal(3, firstRequests);
                Assert.Equal(3, chunkRequests);
                Assert.True(ReleaseVerifier.VerifyFile(verified, release));
                Assert.Contains("Collaborative verified peerBytes=0 originBytes=" + Payload.Length, File.ReadAllText(SetupDiagnostics.LogPath));
            }
        }
    }
}
