using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SKDesk.Setup;
using Xunit;

namespace SKDesk.Setup.Tests
{
    public class ChunkTests
    {
        static readonly byte[] Payload = TestRelease.Payload(1200000);
        static readonly Release Release = TestRelease.Make(Payload);

        static string Proof(string nonce, string[] chunks)
        {
            string json = new JavaScriptSerializer().Serialize(new { type = "installer-download", nonce, sha256 = Release.Sha256,
                version = Release.Version, size = Release.Size, chunkSize = 524288, chunks });
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".signature";
        }

        static byte[] Chunk(int index) { return Payload.Skip(index * 524288).Take(524288).ToArray(); }

        [Fact]
        public void PlanIsReadFromAMatchingProof()
        {
            DownloadPlan plan = DownloadPlan.Read(Proof("nonce", Release.Chunks), Release, "nonce");
            Assert.Equal(Release.Chunks, plan.Chunks);
            Assert.Equal(524288, plan.ChunkSize);
        }

        [Fact]
        public void PlanIsRefusedWhenItDisagreesWithTheRun()
        {
            Assert.Equal("协同下载任务格式无效", Assert.Throws<InvalidDataException>(() => DownloadPlan.Read("a.b.c", Release, "nonce")).Message);
            Assert.Equal("协同下载任务与官方安装包不符", Assert.Throws<InvalidDataException>(() => DownloadPlan.Read(Proof("other", Release.Chunks), Release, "nonce")).Message);
            Assert.Equal("协同下载文件块数量无效", Assert.Throws<InvalidDataException>(() => DownloadPlan.Read(Proof("nonce", Release.Chunks.Take(2).ToArray()), Release, "nonce")).Message);
            string[] swapped = { Release.Chunks[1], Release.Chunks[0], Release.Chunks[2] };
            Assert.Equal("文件块与官方签名清单不符", Assert.Throws<InvalidDataException>(() => DownloadPlan.Read(Proof("nonce", swapped), Release, "nonce")).Message);
        }

        [Fact]
        public async Task CacheKeepsValidChunksAndAssemblesTheRelease()
        {
            string directory = TestRelease.Temp();
            DownloadPlan plan = new DownloadPlan { ChunkSize = 524288, Chunks = Release.Chunks };
            ChunkCache cache = new ChunkCache(directory, Release);
            Assert.Empty(await cache.Prepare(plan, CancellationToken.None));
            await cache.Save(0, Chunk(0), CancellationToken.None);
            await cache.Save(2, Chunk(2), CancellationToken.None);
            File.WriteAllBytes(Path.Combine(directory, "chunks-" + Release.Sha256, "0002.chunk"), new byte[Chunk(2).Length]);
            ChunkCache later = new ChunkCache(directory, Release);
            Assert.Equal(new[] { 0 }, await later.Prepare(plan, CancellationToken.None));
            Assert.Equal("安装包文件块校验失败", (await Assert.ThrowsAsync<InvalidDataException>(() => later.Save(1, Chunk(2), CancellationToken.None))).Message);
            await Assert.ThrowsAsync<InvalidDataException>(() => later.Save(3, Chunk(2), CancellationToken.None));
            await later.Save(1, Chunk(1), CancellationToken.None);
            await later.Save(2, Chunk(2), CancellationToken.None);
            string target = Path.Combine(directory, "assembled.part");
            await later.Assemble(target, CancellationToken.None);
            Assert.Equal(Payload, File.ReadAllBytes(target));
        }

        [Fact]
        public async Task AssembleRefusesDamageAndDeletesAMismatchedFile()
        {
            string directory = TestRelease.Temp();
            Release wrongWhole = TestRelease.Make(Payload); wrongWhole.Sha256 = new string('0', 64);
            DownloadPlan plan = new DownloadPlan { ChunkSize = 524288, Chunks = Release.Chunks };
            ChunkCache cache = new ChunkCache(directory, wrongWhole);
            await Assert.ThrowsAsync<InvalidOperationException>(() => cache.Assemble(Path.Combine(directory, "x"), CancellationToken.None));
            await cache.Prepare(plan, CancellationToken.None);
            for (int i = 0; i < 3; i++) await cache.Save(i, Chunk(i), CancellationToken.None);
            string target = Path.Combine(directory, "assembled.part");
            Assert.Equal("安装包完整校验失败，未执行文件", (await Assert.ThrowsAsync<InvalidDataException>(() => cache.Assemble(target, CancellationToken.None))).Message);
            Assert.False(File.Exists(target));
            File.WriteAllBytes(Path.Combine(directory, "chunks-" + wrongWhole.Sha256, "0001.chunk"), new byte[524288]);
            Assert.Equal("下载缓存有损坏，请重新下载", (await Assert.ThrowsAsync<InvalidDataException>(() => cache.Assemble(target, CancellationToken.None))).Message);
        }
    }
}
