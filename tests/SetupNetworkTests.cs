/*
 * Tests SetupNetwork against a fake HTTP handler that records each request and answers through a
 * supplied function, so no real network is touched. xUnit builds a new instance of this class for
 * every test, so each test gets its own log, its own temp folder and a freshly written part file.
 * Network wires every client to the same handler and logs into the shared list. The manifest tests
 * check the order of routes and endpoints, reuse of the winning route, error text and the size
 * cap. The download tests check Range resumption, restarts and refusal of sizes that disagree with
 * the release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class SetupNetworkTests
    {
        /// <summary>
        /// An answer that throws makes the request fail the way a transport error would.
        /// </summary>
        sealed class Handler : HttpMessageHandler
        {
            readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
            public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // The request is recorded before the answer runs, so failed attempts are counted
                // as well.
                Requests.Add(request); return Task.FromResult(answer(request));
            }
        }

        /// <summary>
        /// Collects every line SetupNetwork reports; the manifest tests count and filter the lines
        /// that contain "attempt=".
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>Each download test starts from a 1000-byte release and a part file of 400 bytes.</summary>
        readonly byte[] payload = TestRelease.Payload(1000);
        /// <summary>
        /// Each test gets a separate temp folder, so no two tests ever share a part file.
        /// </summary>
        readonly string part = Path.Combine(TestRelease.Temp(), "client.part");

        /// <summary>
        /// Leaves the first 400 of the 1000 payload bytes on disk as an interrupted download.
        /// </summary>
        public SetupNetworkTests() { File.WriteAllBytes(part, payload.Take(400).ToArray()); }

        SetupNetwork Network(Handler handler)
        {
            // The factory ignores the proxy it is given and passes false for disposal, so the one
            // handler survives every client built from it. The callback that takes an attempt and
            // a token returns a completed task, so anything awaited between attempts finishes at
            // once.
            return new SetupNetwork(proxy => new HttpClient(handler, false), null, log.Add, (attempt, token) => Task.CompletedTask);
        }

        /// <summary>
        /// Has no explicit port; the tests expect the backup endpoint to be this same URL on port
        /// 2443.
        /// </summary>
        const string ManifestUrl = "https://downloads.example/updates/installer-latest.json";

        [Fact]
        public async Task ManifestRetriesEachRouteAndTheBackupPortThenKeepsTheWinner()
        {
            Handler handler = new Handler(request => {
                // Only port 2443 succeeds, and only once four attempt lines are logged. Trace:
                // primary on the system route fails, primary on the direct route fails, backup on
                // the system route reaches 2443 with only three lines and fails, and backup on the
                // direct route succeeds.
                if (request.RequestUri.Port != 2443 || log.Count(line => line.Contains("attempt=")) < 4) throw new HttpRequestException("down");
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("manifest") };
            });
            Assert.Equal("manifest", await Network(handler).GetManifest(ManifestUrl, CancellationToken.None));
            // The system route is tried before the direct route on each endpoint, and the primary
            // endpoint is tried before the backup. Cutting each line at "route=" drops whatever
            // text comes before it.
            Assert.Equal(new[] { "route=system endpoint=primary", "route=direct endpoint=primary", "route=system endpoint=backup", "route=direct endpoint=backup" },
                log.Where(line => line.Contains("attempt=")).Select(line => line.Substring(line.IndexOf("route="))).ToArray());
            // The winning request keeps the manifest path and changes only the port.
            Assert.Equal("https://downloads.example:2443/updates/installer-latest.json", handler.Requests.Last().RequestUri.AbsoluteUri);
        }

        [Fact]
        public async Task WinningRouteStartsTheNextCall()
        {
            Handler handler = new Handler(request => request.RequestUri.Port == 2443
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("manifest") }
                : throw new HttpRequestException("down"));
            SetupNetwork network = Network(handler);
            await network.GetManifest(ManifestUrl, CancellationToken.None);
            // After the first call wins on the backup, the second call logs exactly one attempt on
            // the backup endpoint. The network therefore starts from the remembered winner rather
            // than from the primary endpoint.
            log.Clear();
            await network.GetManifest(ManifestUrl, CancellationToken.None);
            Assert.Single(log);
            Assert.Contains("endpoint=backup", log[0]);
        }

        [Fact]
        public async Task OtherUrlsKeepTheirPortAndFailuresAreExplained()
        {
            Handler handler = new Handler(request => new HttpResponseMessage(HttpStatusCode.ProxyAuthenticationRequired));
            IOException error = await Assert.ThrowsAsync<IOException>(() => Network(handler).GetManifest("https://downloads.example/other.json", CancellationToken.None));
            // The 407 status is turned into an IOException whose message names the code.
            Assert.Equal("获取版本信息失败：下载服务返回 HTTP 407（代理需要登录）", error.Message);
            Assert.Equal(4, handler.Requests.Count);
            // The four tries all stay on 443, because this URL is not the manifest URL and so has
            // no backup port.
            Assert.All(handler.Requests, request => Assert.Equal(443, request.RequestUri.Port));
        }

        [Fact]
        public async Task ManifestOver64KiBIsRefusedWithoutRetry()
        {
            Handler handler = new Handler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[64 * 1024 + 1]) });
            InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => Network(handler).GetManifest(ManifestUrl, CancellationToken.None));
            Assert.Equal("安装清单过大", error.Message);
            // An oversized manifest fails on the first request and is not retried.
            Assert.Single(handler.Requests);
            Handler exact = new Handler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[64 * 1024]) });
            // A body of exactly 65536 bytes is accepted, so the cap is inclusive.
            Assert.Equal(64 * 1024, (await Network(exact).GetManifest(ManifestUrl, CancellationToken.None)).Length);
        }

        /// <summary>
        /// Builds a 206 answer whose body is the payload from `from` onward. The Content-Range
        /// header is set separately from the body, so tests can send a range that disagrees with
        /// the release.
        /// </summary>
        static HttpResponseMessage Partial(byte[] payload, long from, long to, long length)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(payload.Skip((int)from).ToArray()) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, length);
            return response;
        }

        [Fact]
        public async Task DownloadResumesFromThePartWithARange()
        {
            Release release = TestRelease.Make(payload);
            // Echoes the start offset the request asked for, always ending at byte 999 of 1000.
            Handler handler = new Handler(request => Partial(payload, request.Headers.Range.Ranges.Single().From.Value, 999, 1000));
            long last = 0;
            Assert.True(await Network(handler).Download(release, part, total => last = total, CancellationToken.None));
            // The 400 bytes already in the part give an open-ended range starting at 400.
            Assert.Equal("bytes=400-", handler.Requests.Single().Headers.Range.ToString());
            // Progress reports the running total, so the last value is the full 1000.
            Assert.Equal(1000, last);
            Assert.Equal(payload, File.ReadAllBytes(part));
        }

        [Fact]
        public async Task WholeFileAnswerRestartsThePart()
        {
            // Zero bytes replace the real prefix. If a 200 answer appended instead of restarting,
            // the part would grow to 1400 bytes and no longer match.
            File.WriteAllBytes(part, new byte[400]);
            Handler handler = new Handler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(payload) });
            await Network(handler).Download(TestRelease.Make(payload), part, null, CancellationToken.None);
            Assert.Equal(payload, File.ReadAllBytes(part));
        }

        [Fact]
        public async Task DownloadRefusesRangesAndLengthsOutsideTheRelease()
        {
            Release release = TestRelease.Make(payload);
            // Starts at 300 while the part holds 400 bytes, so the range is refused.
            Handler wrongRange = new Handler(request => Partial(payload, 300, 999, 1000));
            Assert.Equal("续传范围与签名清单不符", (await Assert.ThrowsAsync<InvalidDataException>(() => Network(wrongRange).Download(release, part, null, CancellationToken.None))).Message);
            // A 999-byte whole-file answer falls short of the release size of 1000.
            Handler wrongLength = new Handler(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[999]) });
            Assert.Equal("下载文件大小与签名清单不符", (await Assert.ThrowsAsync<InvalidDataException>(() => Network(wrongLength).Download(release, part, null, CancellationToken.None))).Message);
            // A part of 1001 bytes is already larger than the release.
            File.WriteAllBytes(part, new byte[1001]);
            Assert.Equal("下载缓存超过签名清单大小", (await Assert.ThrowsAsync<InvalidDataException>(() => Network(wrongLength).Download(release, part, null, CancellationToken.None))).Message);
            // One request each from the first two calls and none from the third. The oversized
            // part is rejected before any request is sent, and no failure is retried.
            Assert.Equal(2, wrongRange.Requests.Count + wrongLength.Requests.Count);
        }
    }
}
