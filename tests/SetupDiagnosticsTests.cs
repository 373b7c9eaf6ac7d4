/*
 * Tests SetupDiagnostics in two ways. Explain turns an exception, including causes nested in inner
 * exceptions, into a user message. Write appends timestamped lines to a log that moves to a
 * ".previous" file once it passes 256 KiB.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class SetupDiagnosticsTests
    {
        [Fact]
        public void ExplainNamesTheFirstKnownCause()
        {
            // Cancellation is reported as a timeout.
            Assert.Equal("网络连接或下载超时，请检查网络后重试", SetupDiagnostics.Explain(new OperationCanceledException()));
            // The WebException status and the SocketError are found beneath HttpRequestException
            // or IOException wrappers, up to two levels deep.
            Assert.Equal("无法解析下载地址，请检查网络或代理设置", SetupDiagnostics.Explain(
                new HttpRequestException("x", new WebException("x", WebExceptionStatus.NameResolutionFailure))));
            Assert.Equal("HTTPS 安全连接失败，请检查系统日期、证书及代理设置", SetupDiagnostics.Explain(
                new IOException("x", new WebException("x", WebExceptionStatus.TrustFailure))));
            Assert.Equal("下载连接被拒绝，请检查代理或防火墙设置", SetupDiagnostics.Explain(
                new HttpRequestException("x", new IOException("x", new SocketException((int)SocketError.ConnectionRefused)))));
            // An HttpRequestException with no recognised inner cause gets the general connection
            // message.
            Assert.Equal("无法连接下载服务，请检查网络或代理设置", SetupDiagnostics.Explain(new HttpRequestException("x")));
            Assert.Equal("下载连接已中断或超时，请检查网络后重试", SetupDiagnostics.Explain(new ObjectDisposedException("x")));
            // An exception type Explain does not know passes its own Message through unchanged.
            Assert.Equal("其他错误", SetupDiagnostics.Explain(new InvalidDataException("其他错误")));
        }

        [Fact]
        public void LogOver256KiBMovesToPrevious()
        {
            // The log folder may not exist yet on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(SetupDiagnostics.LogPath));
            // One byte over 256 KiB forces the move. The length check on ".previous" below shows
            // that the old log replaced the existing "older" file.
            File.WriteAllText(SetupDiagnostics.LogPath, new string('a', 256 * 1024 + 1));
            File.WriteAllText(SetupDiagnostics.LogPath + ".previous", "older");
            SetupDiagnostics.Write("fresh line");
            Assert.Equal(256 * 1024 + 1, new FileInfo(SetupDiagnostics.LogPath + ".previous").Length);
            string[] lines = File.ReadAllLines(SetupDiagnostics.LogPath);
            Assert.Single(lines);
            Assert.EndsWith(" fresh line", lines[0]);
            // The first space-separated token parses as a date-time, so each line is a timestamp,
            // a space, then the text.
            Assert.True(DateTimeOffset.TryParse(lines[0].Split(' ')[0], out _));
        }
    }
}
