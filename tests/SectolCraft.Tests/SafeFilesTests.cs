using System.Formats.Tar;
using System.IO.Compression;

namespace Brarevex.Launcher.Tests;

public sealed class SafeFilesTests
{
    private static async Task<string> Extract(params TarEntry[] entries)
    {
        var folder = StubHost.NewFolder();
        var archive = Path.Combine(folder, "java.tar.gz");
        await using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
        await using (var tar = new TarWriter(gzip))
            foreach (var entry in entries) await tar.WriteEntryAsync(entry);
        await SafeFiles.ExtractTarGzip(archive, Path.Combine(folder, "out"), CancellationToken.None);
        return Path.Combine(folder, "out");
    }

    private static PaxTarEntry Regular(string name, string content = "") =>
        new(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)) };

    private static PaxTarEntry Link(TarEntryType type, string name, string target) => new(type, name) { LinkName = target };

    [Fact]
    public async Task TarLinks_BecomeCopies()
    {
        var folder = await Extract(
            Link(TarEntryType.SymbolicLink, "jdk/lib/java", "../bin/java"),
            Regular("jdk/bin/java", "java"),
            Link(TarEntryType.HardLink, "jdk/bin/java-copy", "jdk/bin/java"));
        foreach (var copy in new[] { "jdk/lib/java", "jdk/bin/java-copy" })
        {
            Assert.Null(File.ResolveLinkTarget(Path.Combine(folder, copy), false));
            Assert.Equal("java", File.ReadAllText(Path.Combine(folder, copy)));
        }
    }

    [Fact]
    public async Task UnsafeArchives_AreRefused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(Regular("../evil")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(Link(TarEntryType.SymbolicLink, "jdk/passwd", "../../etc/passwd")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(Link(TarEntryType.SymbolicLink, "a", "b"), Link(TarEntryType.SymbolicLink, "b", "a")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(Regular("bin/java"), Regular("./bin/java")));

        var folder = StubHost.NewFolder();
        var zip = Path.Combine(folder, "java.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("bin/javaw.exe").ExternalAttributes = unchecked((int)0xA1FF0000);
        await Assert.ThrowsAsync<InvalidDataException>(() => SafeFiles.ExtractZip(zip, Path.Combine(folder, "out"), false, CancellationToken.None));
    }

    [Fact]
    public void Within_RefusesPathsThatLeaveTheFolderOrDifferByPlatform()
    {
        var root = StubHost.NewFolder();
        Assert.All(new[] { "../x", "a/../../x", "a\\b", "NUL.txt", "a/b." }, path => Assert.Throws<InvalidDataException>(() => SafeFiles.Within(root, path)));
        Assert.Equal(Path.Combine(root, "a", "b"), SafeFiles.Within(root, "a/b"));
    }
}
